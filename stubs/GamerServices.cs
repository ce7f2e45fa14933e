// Stand-in for Microsoft.Xna.Framework.GamerServices, the console's sign-in and marketplace
// service, which MonoGame does not have. Only the members the game calls. One local profile,
// named after the OS user, signs in for PlayerIndex.One; it is never signed in to the online
// service. Trial mode is on (unpaid): only a test's own call may set IsTrialMode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("StackTests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        private static bool _isTrialMode = true;

        public static bool IsTrialMode
        {
            get { return _isTrialMode; }
            internal set { _isTrialMode = value; }
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (Gamer.SignedInGamers.Count > 0)
            {
                return;
            }
            SignedInGamer gamer = new SignedInGamer(Environment.UserName, PlayerIndex.One);
            Gamer.SignedInGamers.Add(gamer);
            SignedInGamer.OnSignedIn(gamer);
        }

        /// <summary>There is no store: nothing is bought and trial mode stays as it is.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }

    public class Gamer
    {
        public static readonly SignedInGamerCollection SignedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; protected set; }
    }

    public class SignedInGamerCollection : Collection<SignedInGamer>
    {
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get { return false; } }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;

        public SignedInGamer(string gamertag, PlayerIndex playerIndex)
        {
            Gamertag = gamertag;
            PlayerIndex = playerIndex;
            Privileges = new GamerPrivileges();
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public bool IsSignedInToLive { get { return false; } }

        public GamerPrivileges Privileges { get; private set; }

        internal static void OnSignedIn(SignedInGamer gamer)
        {
            EventHandler<SignedInEventArgs> handler = SignedIn;
            if (handler != null)
            {
                handler(null, new SignedInEventArgs(gamer));
            }
        }
    }
}

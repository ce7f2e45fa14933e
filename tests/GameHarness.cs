using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using StackGui;
using StackGameSettings;
using StackLog;
using Xunit;
using Stubs;

namespace StackTests
{
    /// <summary>
    /// Runs the real game frame by frame: pumps the window's events (as the game's own loop does,
    /// so the virtual pad is seen), then runs one Update and Draw. One game serves every test (the
    /// engine's sound system does not start twice in a process); Start puts it back on the title
    /// screen, as at a new start of the program, with nobody signed in and, unless kept, an empty
    /// storage folder.
    /// </summary>
    public sealed class GameHarness
    {
        private static GameHarness _shared;
        public readonly global::StackGame.StackGame Game = new global::StackGame.StackGame();
        private readonly object _platform;
        private readonly MethodInfo _pumpEvents;

        public static GameHarness Start(bool keepStorage = false)
        {
            if (!keepStorage)
            {
                string storage = Path.Combine(Path.GetTempPath(), "stacktests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(storage);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", storage);
            }
            if (_shared == null)
            {
                _shared = new GameHarness();
            }
            Gamer.SignedInGamers.Clear();
            StorageManager.CreateInstance();
            typeof(global::StackGame.StackGame).GetField("_sequencer", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(_shared.Game, new GuiSequencer(_shared.Game.GraphicsDevice, _shared.Game.Content, new StartButtonSequence()));
            _shared.Frames(3);
            return _shared;
        }

        private GameHarness()
        {
            _platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            _pumpEvents = _platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance);
            Frames(3);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _pumpEvents.Invoke(_platform, null);
                Game.RunOneFrame();
            }
        }

        /// <summary>Presses and releases a pad button; screens act on the release.</summary>
        public void Press(Buttons button, int framesAfter = 3)
        {
            VirtualGamePad.SetButton(button, true);
            Frames(2);
            VirtualGamePad.SetButton(button, false);
            Frames(framesAfter);
        }

        /// <summary>Holds a pad button down for some frames, then lets it go.</summary>
        public void Hold(Buttons button, int frames)
        {
            VirtualGamePad.SetButton(button, true);
            Frames(frames);
            VirtualGamePad.SetButton(button, false);
            Frames(2);
        }

        /// <summary>Holds a pad button down until done holds (a held direction repeats every 0.2 s).</summary>
        public void HoldUntil(Buttons button, Func<bool> done)
        {
            VirtualGamePad.SetButton(button, true);
            for (int i = 0; i < 600 && !done(); i++)
            {
                Frames(1);
            }
            VirtualGamePad.SetButton(button, false);
            Frames(2);
            Assert.True(done(), button + " did nothing");
        }

        /// <summary>
        /// Moves the current screen's menu highlight with the D-pad to the option with that text,
        /// then presses A.
        /// </summary>
        public void Choose(string text)
        {
            object menu = Field(Sequence, "_menu");
            List<MenuSettings.MenuOption> options = ((MenuSettings)Field(menu, "_settings")).Option;
            int target = options.FindIndex(o => o.Text.StartsWith(text));
            Assert.True(target >= 0, "no menu option " + text);
            int from = (int)Field(menu, "_currentSelection");
            if (from != target)
                HoldUntil(from < target ? Buttons.DPadDown : Buttons.DPadUp, () => (int)Field(menu, "_currentSelection") == target);
            Press(Buttons.A);
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }

        public IGuiSequence Sequence
        {
            get
            {
                return (IGuiSequence)typeof(GuiSequencer).GetField("_currentSequence", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(Game.Sequencer);
            }
            set
            {
                typeof(GuiSequencer).GetField("_currentSequence", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game.Sequencer, value);
            }
        }

        /// <summary>True once the game has asked to end its run.</summary>
        public bool ExitRequested
        {
            get { return (int)Field(_platform, "_isExiting") > 0; }
        }
    }
}

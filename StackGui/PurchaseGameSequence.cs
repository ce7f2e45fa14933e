/*
 * Runs the unlock/purchase screen. On start it loads the sequence's settings, copies the menu
 * options, and tries to open the marketplace for the signed-in gamer, appending a change-profile
 * option whenever that is not possible. The menu helper is then built from the copied settings and
 * drives Update, Draw and HasFinished. Next turns the chosen flow into the main menu, a profile
 * change or a fresh purchase attempt, and returns null for any other flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;
using StackLog;
using Microsoft.Xna.Framework.GamerServices;

namespace StackGui
{
    public class PurchaseGameSequence : IGuiSequence
    {
        SequenceSettings _settings;
        MenuSettings _menuSettings;
        Texture2D _background;
        bool _hasStarted;
        bool _finished;
        GuiSequencer _sequencer;
        MenuRenderHelper _menu;
        Rectangle _rectangle;

        public PurchaseGameSequence()
        { }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;

            _settings = content.Load<SequenceSettings>("sequence/PurchaseGameSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            // ContentManager hands back the same cached MenuSettings for the same asset name.
            // Options are therefore appended to a copied list rather than to the loaded asset, so
            // repeated visits do not pile up extra options.
            MenuSettings newsettings = new MenuSettings();
            newsettings.Option = new List<MenuSettings.MenuOption>(_menuSettings.Option.Count);
            newsettings.Option = _menuSettings.Option.ToList();
            _menuSettings = newsettings;

            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

            // Runs before MenuRenderHelper is constructed, so the helper receives the option list
            // with any failure option already appended.
            attemptToBuy();

            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont), sequencer.Player());
        }

        private void attemptToBuy()
        { 
            // Three outcomes are possible. A gamer signed in to Live with purchase privilege opens
            // the marketplace and adds nothing. Missing rights, or any exception while getting the
            // gamer, adds the profile-failure option, and nobody signed in adds the no-gamers
            // option.
            if (Gamer.SignedInGamers.Count > 0)
            {
                try
                {
                    // we have some signed in gamers, 1 presumably
                    SignedInGamer gamer = StackLog.StorageManager.Instance().getSignedInGamer();
                    if (gamer.IsSignedInToLive && gamer.Privileges.AllowPurchaseContent)// check for privilages required to purchase
                    {
                        // load market place
                        Guide.ShowMarketplace(gamer.PlayerIndex);
                    }
                    else
                    {
                        _menuSettings.Option.Add( new MenuSettings.MenuOption 
                            {
                                Text = "Unlock failed with this profile - %gamertag%, change profile?",
                                Flow = MenuSettings.FlowControl.ChangeProfile
                            });
                    }

                }
                catch
                {
                    // could not get a signed in gamer
                    _menuSettings.Option.Add(new MenuSettings.MenuOption
                        {
                            Text = "Unlock failed with this profile - %gamertag%, change profile?",
                            Flow = MenuSettings.FlowControl.ChangeProfile
                        });
                }
            }
            else
            {
                _menuSettings.Option.Add(new MenuSettings.MenuOption
                    {
                        Text = "No signed in gamers, change profile?",
                        Flow = MenuSettings.FlowControl.ChangeProfile
                    });
            }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);

            return false; // menu operation is under control
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
            // The helper is disposed before the reference is dropped.
            _menu.Dispose();
            _menu = null;
        }

        public bool HasFinished()
        {
            // Reads the helper, so startSequence must have run first.
            return _finished || _menu.IsFinished;
        }

        public IGuiSequence Next()
        {
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.MainMenu:
                    return new MainMenuSequence();
                case MenuSettings.FlowControl.ChangeProfile:
                    return new ChangeProfileSequence();
                case MenuSettings.FlowControl.PurchaseGame:
                    // Picking this flow starts a new sequence, which repeats the settings load and
                    // the purchase attempt.
                    return new PurchaseGameSequence();
                default:
                    return null;
            }
        }
    }
}

/*
 * Runs the in-game pause menu: it draws a vertical list of options over a background panel, keeps
 * the highlighted option in _mode, and turns gamepad input into moves between that list,
 * confirmation states and a scrolling saved-game list. Activate must run before Draw or input
 * handling. It records the control to hand focus back to, saves and blanks the microhelp's second
 * line, and builds the banner text components that Draw and BeNotifiedButtonJustPressed iterate.
 * ProcessGamePadState returns this control while the menu stays open. Once returnControl runs, it
 * returns the control passed to Activate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using StackLog;
using Microsoft.Xna.Framework.GamerServices;

namespace StackGui
{
    class IngameMenuControl : IGuiControl, IDisposable, IPieceOwner
    {
        /// <summary>
        /// Vertical distance in pixels between rows drawn by DrawNormalMenu.
        /// </summary>
        const int yGap = 80;

        bool _active;
        Race _race;
        Vector2 _position;

        Vector2 _bannerLocation;
        Vector2 _iconLocation;

        Texture2D _background;
        Texture2D _infoPane;
        Texture2D _highlight;
        Texture2D _blank;
        Texture2D _blankSelectionSurround;
        Texture2D _healthBar;
        Texture2D _selectionButton;

        Rectangle _targetBackground;
        Rectangle _highlightRectangle;
        SpriteFont _font;

        GamePadState _current;
        GamePadState _previous;

        MicroHelpControl _microhelp;
        /// <summary>
        /// Control passed to Activate; returnControl reactivates it and returns it as the next
        /// focused control.
        /// </summary>
        IGuiControl _cameFrom;

        /// <summary>
        /// Second microhelp line saved by Activate and put back by returnControl when the menu
        /// closes.
        /// </summary>
        string _microHelpLineTwoText;

        Dictionary<string, Texture2D> _icons;

        /// <summary>
        /// Banner text components built by Activate; DrawInfo and BeNotifiedButtonJustPressed
        /// iterate it, so Activate must run before either.
        /// </summary>
        List<MicroHelpControl.TextComponent> _summaryComponents;

        /// <summary>
        /// Scrolling list that takes over drawing and input while _mode is ChooseSavedGame.
        /// </summary>
        ScrollingListRenderHelper _savedGameControl;
        IngameSequence _sequence;

        Mode _mode;

        public Dictionary<string, Texture2D> Icons
        {
            // Forwards the icons to the saved-game list as well, which exists from construction,
            // so this may be set at any time afterwards.
            set 
            { 
                _icons = value;
                _savedGameControl.Icons = value;
            }
        }

        /// <summary>
        /// The first five members form the navigable list: up/down use ++ and -- between
        /// ReturnToGame and SaveAndExit, and DrawNormalMenu loops over that same range. They must
        /// stay first and in this order. The later members are states the stick cannot reach.
        /// </summary>
        enum Mode {ReturnToGame, AbandonCurrentGame, Load, Save, SaveAndExit, ConfirmAbandonGame, ConfirmGameSaved, ConfirmGameSavedThenExit, ChooseSavedGame };

        bool _enabled = true;

        /// <summary>
        /// Game time of the last accepted up/down step, used for the 0.2 second repeat throttle.
        /// </summary>
        TimeSpan _lastUpdateTime;

        public IngameMenuControl(GraphicsDevice graphics, ContentManager content, Race race, IngameSequence sequence)
        {
            _sequence = sequence;
            _race = race;

            loadContent(content);

            setupCoordinates(graphics);

            // Must follow setupCoordinates because it reads _targetBackground. The list starts 64
            // pixels below the panel top, and its height shrinks by 64, so its bottom edge matches
            // the panel's.
            _savedGameControl = new ScrollingListRenderHelper(new Rectangle(_targetBackground.X, _targetBackground.Y + 64, 
                _targetBackground.Width, _targetBackground.Height - 64), content);
        }

        /// <summary>
        /// Any mode that modeIsEnabled rejects gets the trial-mode label in place of its own text.
        /// </summary>
        string menuOption(Mode mode)
        {
            if (modeIsEnabled(mode))
            {
                switch (mode)
                {
                    case Mode.ReturnToGame: return "Return to game";
                    case Mode.AbandonCurrentGame: return "Exit current game";
                    case Mode.Load: return "Load Game";
                    case Mode.ChooseSavedGame: return "Choose game to load";
                    case Mode.Save: return "Save Game";
                    case Mode.SaveAndExit: return "Save Game and Exit";
                    case Mode.ConfirmAbandonGame: return "Confirm abandon game?";
                    case Mode.ConfirmGameSaved: return "Game successully saved";
                    case Mode.ConfirmGameSavedThenExit: return "Game successully saved";
                }
            }
            else
            {
                return "Disabled in trial mode";
            }
			// Reached only for a value not listed in the switch.
			return "Return to game";
        }

        void setupCoordinates(GraphicsDevice graphics)
        {
            _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top,
                graphics.Viewport.TitleSafeArea.Width, graphics.Viewport.TitleSafeArea.Height);
            // Inflate(-100,-100) moves each edge in by 100, and the Y shift lifts the panel 50.
            // For example, a 1152x648 safe area at (64,36) becomes 952x448 at (164,86).
            _targetBackground.Inflate(-100, -100);
            _targetBackground.Y -= 50;
            // Source window into the highlight texture, 64x32 at x=96; moveHighlightRectangle
            // scrolls it vertically.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);
        }

        void moveHighlightRectangle()
        {
            // Moves one pixel per call and wraps to the top when the window's bottom reaches the
            // texture height. With a 64-pixel-tall texture, Y runs 0 to 31 and then resets. It is
            // called once per draw of the selected row, so the scroll speed follows the frame
            // rate.
            _highlightRectangle.Y++;
            if (_highlightRectangle.Bottom >= _highlight.Height)
                _highlightRectangle.Y = 0;
        }

        void loadContent(ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/ingamemenudisplay");
            _infoPane = content.Load<Texture2D>("textures/controls/infopane");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _blank = content.Load<Texture2D>("textures/icons/blank");
            _blankSelectionSurround = content.Load<Texture2D>("textures/icons/blankselectionsurround");
            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            // The health bar shares the blank texture rather than loading its own.
            _healthBar = _blank;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Starts at _iconLocation, which Activate places 1.5 line heights below the last
            // banner component.
            Vector2 pos = _iconLocation;

            spriteBatch.Draw(_background, _targetBackground, Color.White);
            DrawInfo(gameTime, spriteBatch);

            switch (_mode)
            {
                case Mode.ConfirmGameSaved:
                case Mode.ConfirmGameSavedThenExit: DrawGameSuccessfullySaved(gameTime, spriteBatch, pos); break;
                case Mode.ConfirmAbandonGame: DrawConfirmAbandonGame(gameTime, spriteBatch, pos); break;
                case Mode.ChooseSavedGame: DrawChooseGameToLoad(gameTime, spriteBatch, pos); break;
                // Covers the five navigable modes, which show the full option list.
                default: pos = DrawNormalMenu(spriteBatch, pos); break;
            }
        }

        void DrawChooseGameToLoad(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
        {
            _savedGameControl.Draw(gameTime, spriteBatch);
        }

        void DrawGameSuccessfullySaved(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
        {
            spriteBatch.DrawString(_font, menuOption(_mode), pos, Color.Green);
        }

        /// <summary>
        /// Draws ReturnToGame through SaveAndExit, one row per yGap. The break stops before the
        /// confirmation states so they never appear as rows. It returns the position of the last
        /// row, not a position below it.
        /// </summary>
        Vector2 DrawNormalMenu(SpriteBatch spriteBatch, Vector2 pos)
        {
            for (Mode mode = Mode.ReturnToGame; ; mode++)
            {
                Color col = Color.DarkViolet;
                if (!modeIsEnabled(mode))
                    col = Color.DarkOliveGreen;

                spriteBatch.DrawString(_font, menuOption(mode), pos, col);
                if (_mode == mode)
                {
                    Color col2 = Color.Black;
                    if (!modeIsEnabled(mode))
                        col2 = Color.DarkOliveGreen;

                    // The selected row is drawn a second time in black over the violet text; after
                    // that the selection button and the scrolling highlight strip are drawn over
                    // it.
                    spriteBatch.DrawString(_font, menuOption(mode), pos, col2);
                    // The button rectangle starts 12 pixels above the text baseline position and
                    // spans the panel width minus 64.
                    Rectangle rect = new Rectangle((int)pos.X, (int)pos.Y - 12,
                        _targetBackground.Width - 64, _selectionButton.Height);
                    spriteBatch.Draw(_selectionButton, rect, Color.White);
                    spriteBatch.Draw(_highlight, rect, _highlightRectangle, Color.White);
                    moveHighlightRectangle();
                }

                if (mode == Mode.SaveAndExit)
                    break;

                pos.Y += yGap;
            }
            return pos;
        }

        /// <summary>
        /// Only Load, Save and SaveAndExit depend on trial mode; every other mode is enabled.
        /// </summary>
        bool modeIsEnabled(Mode m)
        {
            bool enabled = true;
            if (Guide.IsTrialMode)
            {
                if (m == Mode.Load || m == Mode.Save || m == Mode.SaveAndExit)
                {
                    enabled = false;
                }
            }
            return enabled;
        }

        void DrawConfirmAbandonGame(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
        {
            spriteBatch.DrawString(_font, menuOption(_mode), pos, Color.Red);
        }

        void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (MicroHelpControl.TextComponent component in _summaryComponents)
            {
                // Banner components are drawn in black with no shadow.
                component.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black,
                    MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
        }

        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl returnObj = this;

            // While the saved-game list is open, all input goes to it. Cancel returns to the Load
            // row. Finishing hands the chosen save to the sequence and closes the menu.
            if (_mode == Mode.ChooseSavedGame)
            {
                _savedGameControl.ProcessGamePadState(gameTime, current, previous);
                if (_savedGameControl.Cancelled)
                {
                    _mode = Mode.Load;
                }
                else if (_savedGameControl.IsFinished)
                {
                    _sequence.terminateWithLoadGame(_savedGameControl.SaveGame);

                    returnObj = returnControl(gameTime);
                }
            }
            else
            {
                // Stored so that buttonJustPressed can compare this update with the previous one.
                _current = current;
                _previous = previous;

                // only process if pressed more than 0.2 seconds ago, else the menu items will change rapidly
                if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
                {
                    // The timestamp resets whenever 0.2 seconds have passed, even with no stick
                    // input. A held stick therefore moves one row about every 0.2 seconds, and a
                    // new press may wait up to that long.
                    _lastUpdateTime = gameTime.TotalGameTime;

                    // move down a selection
                    if (current.IsButtonDown(Buttons.DPadDown) ||
                        current.ThumbSticks.Left.Y < 0.0f)
                    {
                        // Stops at SaveAndExit, so moving down never enters a confirmation state.
                        if (_mode < Mode.SaveAndExit)
                        {
                            _mode++;

                            setTextOnMode(gameTime);
                            SoundManager.Instance().PlaySound("menu_highlight");
                        }
                    }
                    // move up a selection
                    if (current.IsButtonDown(Buttons.DPadUp) ||
                        current.ThumbSticks.Left.Y > 0.0f)
                    {
                        // The upper bound keeps confirmation and load-selection states from being
                        // left by moving up.
                        if (_mode > Mode.ReturnToGame && _mode <= Mode.SaveAndExit)
                        {
                            _mode--;
                            SoundManager.Instance().PlaySound("menu_highlight");
                            setTextOnMode(gameTime);
                        }
                    }
                }

                // A button
                if (buttonJustPressed(Buttons.A))
                {
                    // A and B are both checked in the same update, so if both are released
                    // together, B's result is the one returned.
                    returnObj = processButtonAPressed(gameTime);
                }

                // B button
                if (buttonJustPressed(Buttons.B))
                {
                    returnObj = processButtonBPressed(gameTime);
                }
            }

            return returnObj;
        }

        IGuiControl processButtonAPressed(GameTime gameTime)
        {
            IGuiControl returnObj = this;
            // Stamps the press time on the banner's A components before the action runs.
            BeNotifiedButtonJustPressed(Buttons.A, gameTime);
            SignedInGamer signedInGamer = StorageManager.Instance().getSignedInGamer();

            if (modeIsEnabled(_mode))
            {
                SoundManager.Instance().PlaySound("menu_select");

                switch (_mode)
                {
                    case Mode.ReturnToGame: returnObj = returnControl(gameTime); break;
                    case Mode.AbandonCurrentGame:
                        _mode = Mode.ConfirmAbandonGame;
                        setTextOnMode(gameTime);
                        break;
                    case Mode.ConfirmAbandonGame:
                        _race.setQuit(); returnObj = returnControl(gameTime);
                        break;
                    case Mode.Save:
                        // With no signed-in gamer, nothing is saved and the menu stays on the Save
                        // row.
                        if (signedInGamer != null)
                        {
                            if (StorageManager.Instance().HasStorageDevice())
                            {
                                // Builds the save from the campaign state and the current
                                // voice-over stage, marks it as saved outside the menus, and
                                // writes it as a user save. The next A press on ConfirmGameSaved
                                // returns the selection to the top row.
                                SaveGameData s = new SaveGameData();
                                s.PlayerTag = signedInGamer.Gamertag;
                                _race.Map.Campaign.populateSaveGame(s);
                                s.VoiceOverStage = _sequence.currentVoiceOverStage();
                                s.InMenus = false;
                                StorageManager.Instance().persistGame(s, StorageManager.SaveType.UserSave);
                                _mode = Mode.ConfirmGameSaved;
                                setText(gameTime, "Game successfully saved |(A)|");
                                SoundManager.Instance().PlaySound("pickup_mana");
                            }
                            else
                            {
                                SoundManager.Instance().PlaySound("menu_back");
                                setText(gameTime, "Choose storage option then choose save game again");
                                // Without a storage device, the device selector opens and the user
                                // must choose Save again afterwards.
                                StorageManager.Instance().BeginShowSelector();
                            }
                        }
                        break;
                    case Mode.SaveAndExit:
                        if (signedInGamer != null)
                        {
                            if (StorageManager.Instance().HasStorageDevice())
                            {
                                SaveGameData s = new SaveGameData();
                                s.PlayerTag = signedInGamer.Gamertag;
                                _race.Map.Campaign.populateSaveGame(s);
                                s.VoiceOverStage = _sequence.currentVoiceOverStage();
                                s.InMenus = false;
                                StorageManager.Instance().persistGame(s, StorageManager.SaveType.UserSave);
                                // Unlike Save, this confirmation state quits the race on the next
                                // A press.
                                _mode = Mode.ConfirmGameSavedThenExit;
                                setText(gameTime, "Game successfully saved |(A)|");
                            }
                            else
                            {
                                setText(gameTime, "Choose storage option then choose save game again");
                                StorageManager.Instance().BeginShowSelector();
                            }
                        }
                        break;
                    case Mode.ConfirmGameSaved: _mode = Mode.ReturnToGame; break;
                    // The race is told to quit before focus goes back, so the previous control
                    // sees the quit state.
                    case Mode.ConfirmGameSavedThenExit: _race.setQuit(); returnObj = returnControl(gameTime); break;
                    case Mode.Load: 
                        _mode = Mode.ChooseSavedGame;
                        // From here, ProcessGamePadState sends input to the list until it is
                        // cancelled or finished.
                        _savedGameControl.Activate();
                        break;
                }
            }
            else
            {
                // Disabled rows, as in trial mode, only play the back sound.
                SoundManager.Instance().PlaySound("menu_back");
            }

            return returnObj;
        }

        IGuiControl processButtonBPressed(GameTime gameTime)
        {
            IGuiControl returnObj = this;
            BeNotifiedButtonJustPressed(Buttons.B, gameTime);

            // B backs out of the abandon confirmation to its menu row; in every other mode handled
            // here it closes the menu. ChooseSavedGame never reaches this because its input goes
            // to the list.
            switch (_mode)
            {
                case Mode.ConfirmAbandonGame: _mode = Mode.AbandonCurrentGame; setTextOnMode(gameTime); break;
                default: returnObj = returnControl(gameTime); break;
            }
            return returnObj;
        }

        void setTextOnMode(GameTime gameTime)
        {

            // Writes the microhelp hint for the current mode. ChooseSavedGame has no case, so its
            // text is left unchanged.
            switch (_mode)
            {
                case Mode.AbandonCurrentGame: setText(gameTime, "|(A)|Abandon the current game (no save), |(B)| to close menu"); break;
                case Mode.ReturnToGame: setText(gameTime, "|(A)|Return to the current game, |(B)| to close menu"); break;
                case Mode.Load: setText(gameTime, "Abandon current game and load a previously saved game |(A)|"); break;
                case Mode.Save: setText(gameTime, "|(A)|Save the current game, |(B)| to close menu"); break;
                case Mode.SaveAndExit:
                    setText(gameTime, "|(A)|Save the current game and then exit to campaign menu, |(B)| to close menu");
                    break;
                case Mode.ConfirmAbandonGame:
                    setText(gameTime, "|(A)|Confirm, abandon current game with no save, |(B)| return to ingame menu");
                    break;
                case Mode.ConfirmGameSaved:
                case Mode.ConfirmGameSavedThenExit: setText(gameTime, "Game successfully saved |(A)|"); break;

            }
        }

        IGuiControl returnControl(GameTime gameTime)
        {
            // Clears the active and enabled flags, reactivates the previous control, and restores
            // the saved microhelp line. The microhelp is then told B was pressed, whichever button
            // closed the menu.
            _active = false;
            _enabled = false;
            _cameFrom.Activate(null);
            _microhelp.setTextLineTwo(null, _microHelpLineTwoText);
            _microhelp.BeNotifiedButtonJustPressed(Buttons.B, gameTime);
            return _cameFrom;
        }

        bool buttonJustPressed(Buttons buttons)
        {
            // True only on release: previous state down and current state up. A button held
            // through both updates gives false.
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
                return true;
            return false;
        }

        public bool IsEnabled()
        {
            return _enabled;
        }

        public void Enable(bool newValue)
        {
            _enabled = newValue;
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
        }

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Drops references only. The textures stay with the ContentManager that loaded them, and
        /// the saved-game list is not released.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _font = null;
            _infoPane = null;
            _microhelp = null;
            _highlight = null;
            _blank = null;
        }

        public bool IsActive()
        {
            return _active;
        }

        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _enabled = true;
            _cameFrom = cameFrom;

            // Sets the first microhelp line; gameTime is null because Activate has no game time to
            // pass.
            setText(null, "|(B)| to close menu");

            // break the microhelp into its two component parts
            _microHelpLineTwoText = _microhelp.lineTwoText();
            // make microhelp empty
            _microhelp.setTextLineTwo(null, string.Empty);

            // Needs _font, so Font must be set before Activate.
            setupSecondaryCoordinates();

            _summaryComponents = new List<MicroHelpControl.TextComponent>(10);

            string text = "Choose from the following options";
            // _bannerLocation is passed by ref, so componentiseText may move it while it lays out
            // the banner.
            MicroHelpControl.componentiseText(text, _font, ref _summaryComponents, ref _bannerLocation, _icons,
                MicroHelpControl.Justification.Left);

            // Replaces the Y that setupSecondaryCoordinates set, placing the rows 1.5 line heights
            // below the last banner component. For example, a last component at Y=102 with a
            // 30-pixel line height gives 147. Last() throws if no components were produced.
            _iconLocation.Y = _summaryComponents.Last()._position.Y + _font.MeasureString("Wj").Y * 1.5f;

            // Each time the menu opens, the selection starts at the top row.
            _mode = Mode.ReturnToGame;

            setTextOnMode(null);
        }

        void setupSecondaryCoordinates()
        {
            // Measuring "Wj" gives a line height that covers both ascenders and descenders.
            Vector2 lineSize = _font.MeasureString("Wj");
            _bannerLocation = new Vector2(_targetBackground.X + 24, _targetBackground.Top + 16);
            _iconLocation = new Vector2(_bannerLocation.X, _bannerLocation.Y + lineSize.Y * 1.5f);
        }

        public MicroHelpControl MicroHelp
        {
            get { return _microhelp; }
            set { _microhelp = value; }
        }

        public void setText(GameTime gameTime, string text)
        {
            // Sets the microhelp's first line; the second line is handled separately through
            // setTextLineTwo.
            _microhelp.setText(gameTime, text);
        }

        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (MicroHelpControl.TextComponent comp in _summaryComponents)
            {
                // Records the press time in seconds on every banner component bound to the given
                // button.
                if (comp._button == buttons)
                    comp._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
            }
        }

        public void removePiece(Piece pieceToRemove)
        {
            // Piece removal is passed to the race's list of pieces waiting to be placed.
            _race.removeToBePlacedPiece(pieceToRemove);
        }

        public SpriteFont Font
        {
            get { return _font; }
            set 
            { 
                _font = value;
                // Also forwards the font to the saved-game list.
                _savedGameControl.Font = value;
            }
        }
    }
}

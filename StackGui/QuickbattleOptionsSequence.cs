/*
 * Runs the quick-battle setup screen: four race option columns side by side and a map-size
 * selector beneath them, all steered with the gamepad. _raceWithFocus holds the focused column, or
 * -1 while the map selector has focus, and _oldRaceWithFocus remembers which column to return to.
 * Draw recounts the local and total players on every frame. Update uses those counts to allow
 * Start only when there is a local player and more than one race takes part. Once HasFinished is
 * true, Next returns the main menu after B, or else an in-game sequence built from the chosen map
 * and races.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackGameSettings;
using StackLog;
using System.Collections.Generic;

namespace StackGui
{
    public class QuickbattleOptionsSequence : IGuiSequence
    {
        private SequenceSettings _settings;
        private Texture2D _background;
        private Texture2D _highlight;
        private bool _hasStarted;
        private bool _finished;
        private bool _cancel;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private Rectangle _safeRectangle;
        private Rectangle _backgroundRectangle;
        private Rectangle _highlightRectangle;
        private GamePadState _previous, _current;
        private int _raceWithFocus;
        /// <summary>
        /// Stays -1 until focus first drops from a column down to the map selector.
        /// </summary>
        private int _oldRaceWithFocus = -1;
        private List<QBRaceOptions> _race;
        private SubControl _map;
        /// <summary>
        /// Start of the current auto-repeat window, which lets held directions step every 0.2
        /// seconds.
        /// </summary>
        System.TimeSpan _lastUpdateTime;
        private SpriteFont _largeFont;
        private string _startPrompt = "Press Start Button to Play";
        private Vector2 _startPromptLocation;

        private bool _anyLocalPlayers;
        private int _playerCount;
        Campaign _campaign;

        public QuickbattleOptionsSequence()
        {
        }

        /// <summary>
        /// Must run before Draw or Update. It loads settings, textures and fonts, builds the
        /// columns and the map selector, and places the start prompt. The background rectangle is
        /// the title-safe area grown by 64 pixels on each side.
        /// </summary>
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;

            _sequencer = sequencer;

            _settings = content.Load<SequenceSettings>("sequence/QuickbattleSequence");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");

            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _safeRectangle = graphics.Viewport.TitleSafeArea;
            _backgroundRectangle = _safeRectangle;
            _backgroundRectangle.Inflate(64, 64);

            var font = content.Load<SpriteFont>(_settings.SmallFont);
            _largeFont = content.Load<SpriteFont>("fonts/verdana36");

            _race = new List<QBRaceOptions>(4);

            Rectangle[] targetRects = new Rectangle[4] { new Rectangle(), new Rectangle(), new Rectangle(), new Rectangle() };

            // Centres four 272-pixel columns by starting two column widths left of the centre.
            // With the centre at X 640, the columns start at 96, 368, 640 and 912, each 264 wide
            // for an 8-pixel gap, 128 below the safe top and 512 tall.
            const int columnWidth = 272;
            int left = _safeRectangle.Center.X - (columnWidth * 2);

            for (int index = 0; index != 4; ++index)
            {
                targetRects[index] = new Rectangle(left + index * columnWidth, _safeRectangle.Top + 128, columnWidth - 8, 512);
            }

            // Default setup: blue kingdom for the local player, green undead for the AI, and
            // yellow and red unused; the first column starts with focus.
            _race.Add(new QBRaceOptions(HexSettings.RaceColour.Blue, Race.QBPieceSelection.Kingdom, Race.QBPlayerType.Local, targetRects[0], content, font));
            _race.Add(new QBRaceOptions(HexSettings.RaceColour.Green, Race.QBPieceSelection.Undead, Race.QBPlayerType.AI, targetRects[1], content, font));
            _race.Add(new QBRaceOptions(HexSettings.RaceColour.Yellow, Race.QBPieceSelection.Kingdom, Race.QBPlayerType.none, targetRects[2], content, font));
            _race.Add(new QBRaceOptions(HexSettings.RaceColour.Red, Race.QBPieceSelection.Undead, Race.QBPlayerType.none, targetRects[3], content, font));

            _race[0].SetFocus();
            _raceWithFocus = 0;

            _highlightRectangle = new Rectangle(96, 0, 64, 32);
            // The order matters: generateIngameSequencefromOptions maps the selected index to a
            // map flow, from 0 for Tiny to 5 for Large.
            List<string> values = new List<string>();
            values.Add("Tiny (10x8)");
            values.Add("Small (12x10)");
            values.Add("Medium (18x15)");
            values.Add("Mountain Passes (18x15)");
            values.Add("Forest Showdown (18x15)");
            values.Add("Large (22x20)");
            // The selector sits 32 pixels below the bottom of the columns, with its prompt 132
            // pixels left of the centre and its value at the centre.
            _map = new SubControl(
                    new Vector2(_safeRectangle.Center.X - 132, _safeRectangle.Top + 128 + 512 + 32),
                    new Vector2(_safeRectangle.Center.X, _safeRectangle.Top + 128 + 512 + 32),
                    font,
                    "Map size:",
                    values,
                    content.Load<Texture2D>("textures/buttons/buttona"),
                    5);

            // Centres the prompt by taking half its measured width off the safe-area centre, so a
            // 600-pixel-wide string at centre 640 starts at X 340. It sits 64 pixels below the map
            // selector row.
            _startPromptLocation = _largeFont.MeasureString(_startPrompt);
            _startPromptLocation.X /= 2;
            _startPromptLocation.X = _safeRectangle.Center.X - _startPromptLocation.X;
            _startPromptLocation.Y = _safeRectangle.Top + 128 + 512 + 96;

            _campaign = new Campaign(@"Campaigns/Quickbattle", content);
        }

        /// <summary>
        /// Besides drawing, this refreshes _anyLocalPlayers and _playerCount, so Update checks
        /// Start against the counts from the latest Draw.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);

            // Starts empty; the selected column or the map selector writes its value area into it
            // by ref, and one scrolling highlight is then drawn there.
            Rectangle highlight = new Rectangle();

            _anyLocalPlayers = false;
            _playerCount = 0;
            foreach (QBRaceOptions race in _race)
            {
                race.Draw(gameTime, spriteBatch, ref highlight);
                if (race.playerType == Race.QBPlayerType.Local)
                {
                    _anyLocalPlayers = true;
                }
                if (race.playerType != Race.QBPlayerType.none)
                {
                    _playerCount++;
                }
            }

            // The map selector is drawn as selected only while no column has focus.
            _map.Draw(gameTime, spriteBatch, _raceWithFocus == -1, true, ref highlight);
            spriteBatch.Draw(_highlight, highlight, _highlightRectangle, Color.White);
            moveHighlightRectangle();

            if (_anyLocalPlayers && _playerCount > 1)
            {
                spriteBatch.DrawString(_largeFont, _startPrompt, _startPromptLocation, Color.White);
            }
        }

        private void moveHighlightRectangle()
        {
            ++_highlightRectangle.Y;

            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }

        /// <summary>
        /// Always returns false; completion is reported through HasFinished. Directions act on
        /// release, and a held D-pad or stick also turns into a step every 0.2 seconds.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            _current = GamePad.GetState(_sequencer.Player());

            bool left = buttonJustPressed(Buttons.DPadLeft);
            bool right = buttonJustPressed(Buttons.DPadRight);
            bool up = buttonJustPressed(Buttons.DPadUp);
            bool down = buttonJustPressed(Buttons.DPadDown);

            // Auto-repeat adds at most one direction per window: the first match among D-pad left,
            // right, up and down, then the left stick beyond 0.5 on X, then on Y. The timer
            // restarts whenever the window is reached, even if nothing is held.
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
            {
                if (_current.IsButtonDown(Buttons.DPadLeft))
                {
                    left = true;
                }
                else if (_current.IsButtonDown(Buttons.DPadRight))
                {
                    right = true;
                }
                else if (_current.IsButtonDown(Buttons.DPadUp))
                {
                    up = true;
                }
                else if (_current.IsButtonDown(Buttons.DPadDown))
                {
                    down = true;
                }
                else if (_current.ThumbSticks.Left.X > 0.5)
                {
                    right = true;
                }
                else if (_current.ThumbSticks.Left.X < -0.5)
                {
                    left = true;
                }
                else if (_current.ThumbSticks.Left.Y > 0.5)
                {
                    up = true;
                }
                else if (_current.ThumbSticks.Left.Y < -0.5)
                {
                    down = true;
                }

                _lastUpdateTime = gameTime.TotalGameTime;
            }

            // Focus is cleared first so that only the column focused at the end of this branch
            // gets SetFocus. Left and right wrap, so left from column 0 lands on column 3.
            if (_raceWithFocus >= 0)
            {
                _race[_raceWithFocus].LoseFocus();

                if (left)
                {
                    _raceWithFocus--;

                    if (_raceWithFocus < 0)
                    {
                        _raceWithFocus = _race.Count - 1;
                    }
                    SoundManager.Instance().PlaySound("menu_highlight");
                }

                if (right)
                {
                    _raceWithFocus++;

                    if (_raceWithFocus >= _race.Count)
                    {
                        _raceWithFocus = 0;
                    }
                    SoundManager.Instance().PlaySound("menu_highlight");
                }

                if (down)
                {
                    SoundManager.Instance().PlaySound("menu_highlight");
                    // A false result means the column can go no lower, so focus passes to the map
                    // selector and this column is remembered.
                    bool keepGoing = _race[_raceWithFocus].tryToMoveDown();

                    if (!keepGoing)
                    {
                        _oldRaceWithFocus = _raceWithFocus;
                        _raceWithFocus = -1;
                    }
                }

                if (up)
                {
                    SoundManager.Instance().PlaySound("menu_highlight");
                    _race[_raceWithFocus].tryToMoveUp();
                }

                if (_raceWithFocus >= 0)
                {
                    _race[_raceWithFocus].SetFocus();
                }
            }
            else if (up)
            {
                // While the map selector has focus, only up has an effect: it returns focus to the
                // column it came from.
                SoundManager.Instance().PlaySound("menu_highlight");
                _raceWithFocus = _oldRaceWithFocus;
                _race[_raceWithFocus].SetFocus();
            }

            // A goes to the focused column, or cycles the map size while the selector has focus.
            if (buttonJustPressed(Buttons.A))
            {
                if (_raceWithFocus >= 0)
                {
                    _race[_raceWithFocus].notifyAPressed(gameTime);
                }
                else
                {
                    _map.buttonAPressed(gameTime);
                }
            }

            // Start is accepted only under the same player conditions that make Draw show the
            // prompt.
            if (buttonJustPressed(Buttons.Start) && _anyLocalPlayers && _playerCount > 1)
            {
                SoundManager.Instance().PlaySound("menu_select");
                _finished = true;
            }

            if (buttonJustPressed(Buttons.B))
            {
                _cancel = true;
            }

            // Storing this state is what lets buttonJustPressed detect a release on the next call.
            _previous = _current;

            return false;
        }

        /// <summary>
        /// True on the frame a button goes from down to up, so actions fire on release.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
            {
                return true;
            }

            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
        }

        /// <summary>
        /// Cancel also counts as finished; Next tells the two apart.
        /// </summary>
        public bool HasFinished()
        {
            return _finished || _cancel;
        }

        public IGuiSequence Next()
        {
            if (_cancel)
            {
                return new MainMenuSequence();
            }
            else
            {
                return generateIngameSequencefromOptions();
            }
        }

        /// <summary>
        /// Index 0 to 4 picks the tiny, small, medium, mountain and forest maps; any other index, 5
        /// included, gives the large map. The campaign and race options pass on to the in-game
        /// sequence.
        /// </summary>
        private IGuiSequence generateIngameSequencefromOptions()
        {
            if (_map.Index == 0)
            {
                return new IngameSequence(MenuSettings.FlowControl.QuickbattleTinyMap, _campaign, _race);
            }

            if (_map.Index == 1)
            {
                return new IngameSequence(MenuSettings.FlowControl.QuickbattleSmallMap, _campaign, _race);
            }

            if (_map.Index == 2)
            {
                return new IngameSequence(MenuSettings.FlowControl.QuickbattleMediumMap, _campaign, _race);
            }

            if (_map.Index == 3)
            {
                return new IngameSequence(MenuSettings.FlowControl.QuickbattleMountainMap, _campaign, _race);
            }

            if (_map.Index == 4)
            {
                return new IngameSequence(MenuSettings.FlowControl.QuickbattleForestMap, _campaign, _race);
            }

            return new IngameSequence(MenuSettings.FlowControl.QuickbattleLargeMap, _campaign, _race);
        }
    }
}

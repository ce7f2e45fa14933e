/*
 * Renders a scrollable, selectable list of the signed-in gamer's saved games and turns gamepad
 * input into selection moves, a confirm or a cancel. Activate fetches the saves from the storage
 * manager and lays out each one as text components at fixed absolute positions, one row every yGap
 * pixels. Draw then shows only rows _startDisplay up to _endDisplay, shifted up by the scrolled
 * rows. ProcessGamePadState moves the selection and scroll window and sets _finished and
 * _cancelled, which the owner reads together with SaveGame. Font and icons have to be set before
 * Activate because layout uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static StackGui.MicroHelpControl;
using StackRen;
using StackLog;

namespace StackGui
{
    class ScrollingListRenderHelper : IDisposable
    {
        /// <summary>
        /// Vertical pitch of one list row in pixels; layout, the scroll offset and the visible row
        /// count all use it.
        /// </summary>
        const int yGap = 80;
        SpriteFont _font;
        Rectangle _targetRectangle;
        Rectangle _highlightRectangle;
        Vector2 _menuPosition;
        Vector2 _bigTextPosition;
        int _currentSelection;
        int _startDisplay;
        int _endDisplay;
        Dictionary<string, Texture2D> _icons;
        Color _selectedColour = Color.Goldenrod;
        Color _disabledColour = Color.DarkOliveGreen;
        Color _unselectedColour = Color.Gray;
        Color _promptColour = Color.GhostWhite;
        Texture2D _selectionButton;
        Texture2D _highlight;
        Texture2D _scrollDownArrow;
        Texture2D _scrollUpArrow;
        Vector2 _scrollUpPosition;
        Vector2 _scrollDownPosition;
        GamePadState _previousState;
        TimeSpan _lastUpdateTime;
        TimeSpan _lastScrollUpTime;
        TimeSpan _lastScrollDownTime;

        public int CurrentSelection { get { return _currentSelection; } }
        public bool IsFinished { get { return _finished; } }
        public bool Cancelled { get { return _cancelled; } }
        public SaveGameData SaveGame { get { return _savedGames[_currentSelection]; } }

        public ScrollingListRenderHelper(Rectangle target, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            _targetRectangle = target;
            _currentSelection = 0;
            _startDisplay = 0;
            // Provisional window; Activate recomputes it from the rectangle height and the save
            // count.
            _endDisplay = _startDisplay + 10;

            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _scrollUpArrow = content.Load<Texture2D>("textures/controls/scrolluparrow");
            _scrollDownArrow = content.Load<Texture2D>("textures/controls/scrolldownarrow");

            // Source rectangle into the highlight texture; Draw slides it down one pixel per frame
            // to animate the selected row.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);
            // Arrow icons sit 32 pixels in from the right edge, the up arrow near the top and the
            // down arrow at the bottom.
            _scrollDownPosition = new Vector2(_targetRectangle.Right-32, _targetRectangle.Bottom-32);
            _scrollUpPosition = new Vector2(_targetRectangle.Right-32, _targetRectangle.Top+32);
        }

        public Rectangle TargetBackground
        {
            get { return _targetRectangle; }
            set { _targetRectangle = value; }
        }

        public SpriteFont Font
        {
            set { _font = value; }
        }

        public Dictionary<string, Texture2D> Icons
        {
            set { _icons = value; }
        }

        public void Activate()
        {
            _finished = false;
            _cancelled = false;
            buildTextComponents();
        }

        private void buildTextComponents()
        {
            _textComponents = new List<List<TextComponent>>(10);
            // Rows are laid out at absolute positions from the list's top-left plus 32, so row n
            // sits n × yGap below row 0; Draw offsets them for scrolling.
            Vector2 position = new Vector2(_targetRectangle.X+32, _targetRectangle.Y+32);

            _startDisplay = 0;
            _currentSelection = 0;

            // Each call refetches the saves and rebuilds every row, resetting the selection and
            // scrolling to the top.
            _savedGames = StorageManager.Instance().signedInGamerSavedGames();

            if (_savedGames != null)
            {
                foreach (SaveGameData save in _savedGames)
                {
                    List<TextComponent> components = new List<TextComponent>();
                    // Saves made in menus show the campaign and the map just beaten; other saves
                    // also show the turn count. Only the last '/'-separated part of each settings
                    // path is shown.
                    if (save.InMenus)
                    {
                        MicroHelpControl.componentiseText(String.Format("(Autosave) Campaign: {0} Just beaten Map: {1}\nSaved: {2} {3}", save.CampaignSettings.Split(new char[] { '/' }).Last(), save.MapSettings.Split(new char[] { '/' }).Last(), save.SaveTime.ToLongDateString(), save.SaveTime.ToLongTimeString()), _font, ref components, ref position, _icons, Justification.Left);
                    }
                    else
                    {
                        MicroHelpControl.componentiseText(String.Format("Campaign: {0} Map: {1} Turn: {4}\nSaved: {2} {3}", save.CampaignSettings.Split(new char[] { '/' }).Last(), save.MapSettings.Split(new char[] { '/' }).Last(), save.SaveTime.ToLongDateString(), save.SaveTime.ToLongTimeString(), save.TurnCount), _font, ref components, ref position, _icons, Justification.Left);
                    }
                    _textComponents.Add(components);
                    position.Y += yGap;
                }

                // Visible rows are those that fit below a 32-pixel margin, capped by the save
                // count: a 464-pixel-high rectangle fits (464 - 32) / 80 = 5 rows, so 3 saves give
                // _endDisplay = 3.
                _endDisplay = _startDisplay + Math.Min((_targetRectangle.Height - 32) / yGap, _savedGames.Count);
            }
            else
                _endDisplay = _startDisplay + Math.Min((_targetRectangle.Height - 32) / yGap, 0);
        }

        private bool buttonJustPressed(GamePadState gps, Buttons buttons)
        {
            // Fires on release: the button is up now but was down in the state stored at the end
            // of the previous ProcessGamePadState call.
            return gps.IsButtonUp(buttons) && _previousState.IsButtonDown(buttons);
        }

        /// <summary>
        /// Moves the selection by step and scrolls the window one row when the selection leaves it;
        /// moves that would leave the list are ignored.
        /// </summary>
        private void checkAndMoveSelectedLine(int step, GameTime gametime)
        {
            int newSelection = _currentSelection + step;
            //bottom out
            if (newSelection < 0 || _savedGames == null)
                return;
            // upper end
            if (newSelection >= _savedGames.Count)
                return;
            //forward
            if (newSelection >= _endDisplay)
            {
                // Example: with window 0 to 5 and selection 4, a step of +1 gives 5, which is not
                // below _endDisplay, so the window shifts to 1 to 6. The stored time makes Draw
                // tint the down arrow.
                _startDisplay += 1;
                _endDisplay += 1;
                _lastScrollDownTime = gametime.TotalGameTime;
            }
            //back
            if (newSelection < _startDisplay)
            {
                _startDisplay -= 1;
                _endDisplay -= 1;
                _lastScrollUpTime = gametime.TotalGameTime;
            }
            _currentSelection = newSelection;
        }

        public void ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            // Navigation is limited to one step per 0.2 seconds while a direction is held. The
            // timer restarts each time the interval elapses, whether or not a direction was
            // pressed.
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
            {
                // The D-pad takes priority; the left thumbstick is read only when neither D-pad
                // direction is down, and it must pass half deflection. Positive Y is up and moves
                // the selection toward index 0.
                if (current.IsButtonDown(Buttons.DPadUp))
                {
                    checkAndMoveSelectedLine(-1, gameTime);
                }
                else if (current.IsButtonDown(Buttons.DPadDown))
                {
                    checkAndMoveSelectedLine(1, gameTime);
                }
                else
                {
                    if (current.ThumbSticks.Left.Y > 0.5)
                    {
                        checkAndMoveSelectedLine(-1, gameTime);
                    }
                    else if (current.ThumbSticks.Left.Y < -0.5)
                    {
                        checkAndMoveSelectedLine(1, gameTime);
                    }
                }
                _lastUpdateTime = gameTime.TotalGameTime;
            }
            if (buttonJustPressed(current, Buttons.A))
            {
                _finished = true;
                // A with no usable selection counts as a cancel, so the owner does not read
                // SaveGame from an empty list.
                if (_savedGames == null || _savedGames.Count == 0 || _currentSelection >= _savedGames.Count)
                {
                    _cancelled = true;
                }
            }
            if (buttonJustPressed(current, Buttons.B))
            {
                _finished = true;
                _cancelled = true;
            }
            // Stored after both button checks, so the next call's release detection compares
            // against this frame.
            _previousState = current;
        }

        bool _finished;
        List<List<TextComponent>> _textComponents;
        bool _cancelled;
        List<SaveGameData> _savedGames;

        public void Dispose()
        {
            _font = null;
        }

        internal void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            Vector2 position = new Vector2(_targetRectangle.X + 32, _targetRectangle.Y + 32);
            // Rows keep their layout positions, so they are shifted up by the scrolled rows: with
            // _startDisplay 2 the offset is -160, and row 2 draws where row 0 was laid out.
            Vector2 offset = new Vector2(0, -_startDisplay* yGap);
            for (int i = _startDisplay; i != _endDisplay; i++)
            {
                Color colour = Color.Black;
                TextComponent.RenderShadow shadow = TextComponent.RenderShadow.DoNotRender;
                if (i == _currentSelection)
                {
                    // The selection button spans the row width minus 32-pixel margins on each
                    // side, starts 12 pixels above the row's text and uses the button texture's
                    // own height.
                    Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y-12, _targetRectangle.Width - 64, _selectionButton.Height);
                    spriteBatch.Draw(_selectionButton, rectangle, Color.White);
                    spriteBatch.Draw(_highlight, rectangle, _highlightRectangle, Color.White);
                    // Called once per Draw and only for the selected row, so the highlight scrolls
                    // one pixel per drawn frame.
                    moveHighlightRectangle();
                }
                foreach (TextComponent comp in _textComponents[i])
                {
                    comp.DrawWithOffset(gameTime, spriteBatch, _font, colour, Color.White, shadow, offset);
                }

                position.Y += yGap;
            }

            int numberSaves = (_savedGames != null) ? _savedGames.Count : 0;

            // The down arrow shows while saves lie below the window, the up arrow while rows are
            // scrolled off the top. Each turns cyan for 0.2 seconds after a scroll in its
            // direction and is orange otherwise.
            if (_endDisplay < numberSaves)
            {
                Color downArrow = Color.Orange;
                TimeSpan downArrowSpan = gameTime.TotalGameTime - _lastScrollDownTime;
                if (downArrowSpan.TotalSeconds < 0.2)
                    downArrow = Color.Cyan;
                spriteBatch.Draw(_scrollDownArrow, _scrollDownPosition, downArrow);

            }
            if (_startDisplay > 0)
            {
                Color upArrow = Color.Orange;
                TimeSpan upArrowSpan = gameTime.TotalGameTime - _lastScrollUpTime;
                if (upArrowSpan.TotalSeconds < 0.2)
                    upArrow = Color.Cyan;
                spriteBatch.Draw(_scrollUpArrow, _scrollUpPosition, upArrow);

            }
        }

        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y += 1;
            // Wraps to the top once the source window's bottom would reach the texture's bottom
            // edge.
            if (_highlightRectangle.Bottom >= _highlight.Height)
                _highlightRectangle.Y = 0;
        }
    }
}

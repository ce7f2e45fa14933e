/*
 * Shows one queued message over a shrunken panel. addDesiredUserMessage stores it, and Activate
 * lays its text out in components centred on the panel, plays its sound if it asks for one, and
 * saves and blanks the microhelp's second line. Draw paints the panel and those components. On the
 * closing button release, ProcessGamePadState clears the active and enabled flags and restores the
 * microhelp line. It never hands focus to _cameFrom and always returns itself, so callers see the
 * close only through IsActive and IsEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StackLog;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace StackGui
{
    /// <summary>
    /// Modal overlay that shows one DesiredUserMessage centred in the title-safe area and closes
    /// when A, B or Start is released.
    /// </summary>
    class MessageDisplayControl : IGuiControl, IDisposable
    {
        bool _active;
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
        IGuiControl _cameFrom;

        Piece _piece;

        string _microHelpLineTwoText;

        Dictionary<string, Texture2D> _icons;
        List<Piece> _moveablePieces;

        List<MicroHelpControl.TextComponent> _summaryComponents;

        /// <summary>
        /// Dereferenced by Draw and Activate, so addDesiredUserMessage must run before Activate.
        /// </summary>
        DesiredUserMessage _currentDesiredMessage;

        public Dictionary<string, Texture2D> Icons
        {
            set { _icons = value; }
        }

        public Piece Piece
        {
            // Rebuilds the list from scratch on every set, keeping each occupant of the piece's
            // location that is not a settlement. It reads _piece.Location, so the piece must have
            // one.
            set { 
                _piece = value;
                _moveablePieces = new List<Piece>(10);
                foreach (Piece p in _piece.Location.Occupants)
                {
                    if (!p.IsSettlement)
                        _moveablePieces.Add(p);
                }
            }
        }

        enum Mode { SelectPiece, ConfirmDisband };

        Mode _mode;

        bool _enabled = true;

        public MessageDisplayControl(GraphicsDevice graphics, ContentManager content)
        {
            loadContent(content);

            setupCoordinates(graphics);
        }

        void setupCoordinates(GraphicsDevice graphics)
        {
            _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top,
                graphics.Viewport.TitleSafeArea.Width, graphics.Viewport.TitleSafeArea.Height);
            // Each edge moves in by 300, so width and height each lose 600; the panel is then
            // lifted 150.
            _targetBackground.Inflate(-300, -300);
            _targetBackground.Y -= 150;
            _highlightRectangle = new Rectangle(96, 0, 64, 32);

            _bannerLocation = new Vector2(_targetBackground.X + 32, _targetBackground.Y + 32);
        }

        void moveHighlightRectangle()
        {
            _highlightRectangle.Y++;
            // Scrolls the highlight source window one pixel per call and wraps to the top when its
            // bottom reaches the texture height.
            if (_highlightRectangle.Bottom >= _highlight.Height)
                _highlightRectangle.Y = 0;
        }

        void loadContent(ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/armydisplay");
            _infoPane = content.Load<Texture2D>("textures/controls/infopane");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _blank = content.Load<Texture2D>("textures/icons/blank");
            _blankSelectionSurround = content.Load<Texture2D>("textures/icons/blankselectionsurround");
            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            _healthBar = _blank;
        }

        public void addDesiredUserMessage(DesiredUserMessage message)
        {
            // Replaces any earlier message; the text is laid out only when Activate runs.
            _currentDesiredMessage = message;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            Vector2 headerPos = _font.MeasureString(_currentDesiredMessage.Text);

            // Only the background and the components built by Activate are drawn; the message text
            // is not laid out again here.
            spriteBatch.Draw(_background, _targetBackground, Color.White);

            DrawInfo(gameTime, spriteBatch);
        }

        void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (MicroHelpControl.TextComponent component in _summaryComponents)
            {
                component.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, 
                    MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
        }

        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            _current = current;
            _previous = previous;

            // Any one of the three buttons closes the message on its release edge, which is
            // previous down and current up.
            if (buttonJustPressed(Buttons.A) || buttonJustPressed(Buttons.B) || buttonJustPressed(Buttons.Start))
            {
                _active = false;
                // Restores the second microhelp line saved by Activate. Enable(false) then marks
                // the control as finished.
                _microhelp.setTextLineTwo(null, _microHelpLineTwoText);
                Enable(false);
            }

            return this;
        }

        void setTextOnMode(GameTime gameTime)
        {
            setText(gameTime, "|(A)| dismiss message");
        }

        bool buttonJustPressed(Buttons buttons)
        {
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

            // Sets the first microhelp line; it is not restored when the message closes.
            setText(null, "|(B)| to close menu");

            // break the microhelp into its two component parts
            _microHelpLineTwoText = _microhelp.lineTwoText();
            // make microhelp empty
            _microhelp.setTextLineTwo(null, string.Empty);

            _summaryComponents = new List<MicroHelpControl.TextComponent>(10);
            // The sound plays on every Activate of a message that asks for it, not once per
            // message.
            if (_currentDesiredMessage.wantsToPlaySound)
                SoundManager.Instance().PlaySound(_currentDesiredMessage.Sound);
            // The panel's centre is passed by ref with Centre justification, so componentiseText
            // centres the text around it and may move it.
            Vector2 center = new Vector2(_targetBackground.Center.X, _targetBackground.Center.Y);
            MicroHelpControl.componentiseText(_currentDesiredMessage.Text, _font, ref _summaryComponents, ref center, _icons, 
                MicroHelpControl.Justification.Centre);

            // Sits 1.5 line heights below the last text component; Last() throws if the message
            // produced no components.
            _iconLocation.Y = _summaryComponents.Last()._position.Y + _font.MeasureString("Wj").Y * 1.5f;

            // Resets the mode on every activation.
            _mode = Mode.SelectPiece;
        }

        public MicroHelpControl MicroHelp
        {
            get { return _microhelp; }
            set { _microhelp = value; }
        }

        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }

        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (MicroHelpControl.TextComponent comp in _summaryComponents)
            {
                // Records the press time in seconds on every text component bound to the given
                // button.
                if (comp._button == buttons)
                    comp._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
            }
        }

        public SpriteFont Font
        {
            get { return _font; }
            set { _font = value; }
        }
    }
}

/*
 * Shows an end-of-game summary panel: a winner announcement, then gold, recruitment and kill
 * statistics for the human race and the AI race, drawn in black over a background texture.
 * Textures load and the layout is worked out at construction, but the summary text is only built
 * in Activate. Activate needs MicroHelp, Font and Icons assigned first, and it must run before
 * Draw. Activate also takes over the shared micro-help bar by replacing line one and saving, then
 * blanking, line two. It plays a sound chosen by whether the winner is human.
 */
namespace StackGui
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using StackGameSettings;
    using StackLog;
    using System.Collections.Generic;
    using System.Linq;

    internal class GameSummaryControl : IGuiControl
    {
        private bool _active;
        private Campaign _campaign;
        private Vector2 _position;
        private Vector2 _extendedInfoBlockLocation;
        private Vector2 _bannerLocation;
        private Vector2 _iconLocation;
        private Texture2D _background;
        private Texture2D _infoPane;
        private Texture2D _highlight;
        private Texture2D _blank;
        private Texture2D _blankSelectionSurround;
        private Texture2D _healthBar;
        private Texture2D _selectionButton;
        private Rectangle _targetBackground;
        private Rectangle _highlightRectangle;
        private Color _targetUnitColourSelected;
        private Color _targetUnitColourNonSelected;
        private SpriteFont _font;
        private GamePadState _current, _previous;
        private bool _displayInfo;
        private MicroHelpControl _microhelp;
        private IGuiControl _cameFrom;
        private MapRenderer _mapRenderer;
        private double _buttonPressedAtTime;
        private System.TimeSpan _lastUpdateTime;
        private Piece _piece;
        private string _microHelpLineTwoText;
        private Dictionary<string, Texture2D> _icons;
        private int _currentSelection;
        private List<Piece> _selectionCollection;
        private List<Piece> _moveablePieces;
        private List<List<MicroHelpControl.TextComponent>> _textComponents;
        private List<MicroHelpControl.TextComponent> _summaryComponents;
        private enum Mode
        {
            SelectPiece,
            ConfirmDisband
        }
        private Mode _mode;
        public Dictionary<string, Texture2D> Icons { set => _icons = value; }
        /// <summary>
        /// Setting a piece also rebuilds the list of pieces at its location, keeping every occupant
        /// that is not a settlement.
        /// </summary>
        public Piece Piece
        {
            set
            {
                _piece = value;

                // The capacity of 10 only sizes the list up front; more occupants still fit.
                _moveablePieces = new List<Piece>(10);

                foreach (Piece p in _piece.Location.Occupants)
                {
                    if (!p.IsSettlement)
                    {
                        _moveablePieces.Add(p);
                    }
                }
            }
        }

        public GameSummaryControl(GraphicsDevice graphics, ContentManager content, Campaign campaign)
        {
            _campaign = campaign;

            loadContent(content);

            setupCoordinates(graphics);
        }

        /// <summary>
        /// Derives the panel from the title-safe area: Inflate with negative amounts shrinks it by
        /// 100 pixels on every side, and then it moves up 50. A safe area at (64,36) of 1152x648
        /// becomes (164,86) of 952x448, and the banner text starts 32 pixels in, at (196,118).
        /// </summary>
        private void setupCoordinates(GraphicsDevice graphics)
        {
            _targetBackground = new Rectangle(
                                    graphics.Viewport.TitleSafeArea.Left,
                                    graphics.Viewport.TitleSafeArea.Top,
                                    graphics.Viewport.TitleSafeArea.Width,
                                    graphics.Viewport.TitleSafeArea.Height);

            _targetBackground.Inflate(-100, -100);
            _targetBackground.Y -= 50;

            // A 64x32 source window into the highlight texture; moveHighlightRectangle scrolls its
            // Y.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);

            _bannerLocation = new Vector2(
                                    _targetBackground.X + 32,
                                    _targetBackground.Y + 32);
        }

        /// <summary>
        /// Scrolls the source window down one pixel per call and wraps to the top once its bottom
        /// edge reaches the texture height. With a 96-pixel-tall texture, Y runs 0 through 63.
        /// </summary>
        private void moveHighlightRectangle()
        {
            ++_highlightRectangle.Y;

            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }

        private void loadContent(ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/armydisplay");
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
            spriteBatch.Draw(_background, _targetBackground, Color.White);

            DrawInfo(gameTime, spriteBatch);
        }

        /// <summary>
        /// _summaryComponents is created in Activate, so this needs at least one activation first.
        /// </summary>
        private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (var summaryComponent in _summaryComponents)
            {
                summaryComponent.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
        }

        /// <summary>
        /// Ignores both pad states and returns itself, so input routed through here never switches
        /// to another control.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            return this;
        }

        /// <summary>
        /// Picks the micro-help prompt for the current mode; the confirmation prompt reports how
        /// many pieces are in the selection collection.
        /// </summary>
        private void setTextOnMode(GameTime gameTime)
        {
            switch (_mode)
            {
                case Mode.SelectPiece:
                    setText(gameTime, "Select and unselect using |(A)|");
                    break;
                case Mode.ConfirmDisband:
                    setText(gameTime, string.Format("Disband {0} pieces? |(A)| to confirm |(B)| to cancel", _selectionCollection.Count));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// True on the frame a button is released: it was down in _previous and is up in _current,
        /// so a held button stays false until it is let go.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
            {
                return true;
            }

            return false;
        }

        #region Implementation of IGuiControl

        bool _enabled = true;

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
        /// Only drops references to textures, the font and the micro-help control; nothing is
        /// unloaded from the content manager here.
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

        #endregion

        #region Implementation of IGuiControl

        public bool IsActive()
        {
            return _active;
        }

        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _enabled = true;
            _cameFrom = cameFrom;

            // Line two's current text is saved before it is blanked, so the save has to come
            // before the clear; a null GameTime is passed to both setters.
            setText(null, "|(B)| to close menu");
            _microHelpLineTwoText = _microhelp.lineTwoText();
            _microhelp.setTextLineTwo(null, string.Empty);

            _summaryComponents = new List<MicroHelpControl.TextComponent>(10);

            // The three blocks are joined into one string, and the |(Gold)| and |(Stack)| markers
            // are handed to componentiseText along with the icon dictionary.
            string announcement = string.Format("{0} wins!\n\n", _campaign.CurrentMap.Winner.Colour.ToString());
            string humanSummary = string.Format("  {0},\nTotal gold earnt {1}|(Gold)|\nTotal pieces recruited |(Stack)|{2}\nTotal enemies killed |(Stack)|{3}", _campaign.CurrentMap.HumanRace().Colour, _campaign.CurrentMap.HumanRace().statistics().Gold, _campaign.CurrentMap.HumanRace().statistics().Pieces, _campaign.CurrentMap.HumanRace().statistics().Kills);
            string aiSummary = string.Format("  \n\n{0},\nTotal gold earnt {1}|(Gold)|\nTotal pieces recruited |(Stack)|{2}\nTotal enemies killed |(Stack)|{3}", _campaign.CurrentMap.AIRace().Colour, _campaign.CurrentMap.AIRace().statistics().Gold, _campaign.CurrentMap.AIRace().statistics().Pieces, _campaign.CurrentMap.AIRace().statistics().Kills);
            // The layout starts at the banner location, which is passed by reference, so
            // componentiseText may change the stored value.
            MicroHelpControl.componentiseText(
                    announcement + humanSummary + aiSummary,
                    _font,
                    ref _summaryComponents,
                    ref _bannerLocation,
                    _icons,
                    MicroHelpControl.Justification.Left);

            // Puts the icon row one and a half line heights below the last component; "Wj"
            // measures both tall and descending letters. Last throws if no components were
            // produced.
            _iconLocation.Y = _summaryComponents.Last()._position.Y + (_font.MeasureString("Wj").Y * 1.5f);

            _currentSelection = 0;
            _mode = Mode.SelectPiece;

            // The winner's player type picks the sound: one for a human winner, another for any
            // other type.
            if (_campaign.CurrentMap.Winner.PlayerType == MapSettings.PlayerType.HUMAN)
            {
                SoundManager.Instance().PlaySound("extra_life");
            }
            else
            {
                SoundManager.Instance().PlaySound("cloud_death");
            }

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

        #endregion

        /// <summary>
        /// Stamps the current game time on each summary component bound to the given button and
        /// leaves the others unchanged; this needs the list built by Activate.
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (var summaryComponent in _summaryComponents)
            {
                if (summaryComponent._button == buttons)
                {
                    summaryComponent._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Must be assigned before Activate, which measures text with it.
        /// </summary>
        public SpriteFont Font
        {
            set { _font = value; }
            get { return _font; }
        }
    }
}

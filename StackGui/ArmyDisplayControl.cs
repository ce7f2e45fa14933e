/*
 * Shows the pieces at one map location as a list of rows, each with an icon, a health bar and a
 * line of stats. The player moves a highlighted row with the D-pad or left stick and uses A to add
 * or remove their own pieces from a shared selection. Back then A disbands that selection, and B
 * hands control back to the map renderer. The Icons, Font and MicroHelp setters and the Piece
 * setter must all run before Activate, because Activate measures text, reads the piece's name and
 * race, and builds the per-row text that DrawInfo indexes by row. ProcessGamePadState returns the
 * control that gets input next: this one, or the map renderer after closing.
 */
namespace StackGui
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Media;
    using StackLog;
    using StackRen;
    using StackGameSettings;

    internal class ArmyDisplayControl : IGuiControl, IDisposable, IPieceOwner
    {
        /// <summary>
        /// Vertical spacing in pixels between rows, added to the icon, the check mark and the text
        /// row alike, so row n sits 80 * n pixels below row 0.
        /// </summary>
        const int yGap = 80;

        bool _active;

        Race _race;

        Vector2 _position;

        Vector2 _extendedInfoBlockLocation;

        Vector2 _bannerLocation;

        Vector2 _iconLocation;

        // Rendered items
        Texture2D _background;

        Texture2D _infoPane;

        Texture2D _highlight;

        Texture2D _blank;

        Texture2D _blankSelectionSurround;

        Texture2D _healthBar;

        Texture2D _selectionButton;

        Rectangle _targetBackground;

        Rectangle _highlightRectangle;

        // Control state
        SpriteFont _font;

        /// <summary>
        /// Kept between calls so buttonJustPressed can compare this frame's pad state with the last
        /// one.
        /// </summary>
        GamePadState _current, _previous;

        /// <summary>
        /// SelectPiece browses and toggles rows; ConfirmDisband only waits for A to confirm or B to
        /// cancel, and up/down input is ignored in it.
        /// </summary>
        enum Mode
        {
            SelectPiece,
            ConfirmDisband
        }

        MicroHelpControl _microhelp;

        IGuiControl _cameFrom;

        MapRenderer _mapRenderer;

        /// <summary>
        /// Game time of the last accepted directional read, so up/down is taken at most once every
        /// 0.2 seconds.
        /// </summary>
        TimeSpan _lastUpdateTime;

        Piece _piece;

        /// <summary>
        /// Second micro-help line as it was when Activate ran, put back by
        /// returnControlToMapRenderer.
        /// </summary>
        string _microHelpLineTwoText;

        Dictionary<string, Texture2D> _icons;

        /// <summary>
        /// Index of the highlighted row; it is also the index into _moveablePieces and
        /// _textComponents.
        /// </summary>
        int _currentSelection;

        /// <summary>
        /// Supplied from outside and never created here; it persists after closing, and its count
        /// decides which mode the map renderer is put in.
        /// </summary>
        List<Piece> _selectionCollection;

        /// <summary>
        /// Non-settlement occupants in location order; row i on screen is element i here.
        /// </summary>
        List<Piece> _moveablePieces;

        /// <summary>
        /// One list of text components per moveable piece, in the same order, built by
        /// buildTextComponents.
        /// </summary>
        List<List<MicroHelpControl.TextComponent>> _textComponents;

        List<MicroHelpControl.TextComponent> _summaryComponents;

        Mode _mode;

        ExtendedInfoBlock _extendedInfoBlockItem;

        public Dictionary<string, Texture2D> Icons
        {
            set
            {
                _icons = value;
            }
        }

        /// <summary>
        /// Rebuilds the row list from the location's occupants, skipping settlements. For example,
        /// a location with a settlement and two armies gives two rows. Setting this to null throws,
        /// because the setter reads _piece.Location.
        /// </summary>
        public Piece Piece
        {
            set
            {
                _piece = value;
                _moveablePieces = new List<Piece>(10);
                foreach (Piece piece in _piece.Location.Occupants)
                {
                    if (!piece.IsSettlement)
                    {
                        _moveablePieces.Add(piece);
                    }
                }
            }
        }

        /// <summary>
        /// Lays out one stats line per moveable piece, starting 112 pixels right of the icon
        /// column. pos is passed by ref, so componentiseText may move it. yGap is added after each
        /// call, keeping the text rows in step with the icon rows drawn in DrawInfo.
        /// </summary>
        private void buildTextComponents()
        {
            _textComponents = new List<List<MicroHelpControl.TextComponent>>(10);
            Vector2 pos = _iconLocation;
            pos.X += 112;
            foreach (Piece piece in _moveablePieces)
            {
                List<MicroHelpControl.TextComponent> components = new List<MicroHelpControl.TextComponent>();
                MicroHelpControl.componentiseText(string.Format("{0} [|(Men)|{1} |(Attack)|{2} |(Defense)|{3} |(Movement)|{4} Upkeep |(Gold)|{5}]",
                    piece.Name(), piece.Health, piece.Attack(), piece.Defense(), piece.Movement(), piece.subtractsFromGold()), _font, ref components,
                    ref pos, _icons, MicroHelpControl.Justification.Left);
                _textComponents.Add(components);
                pos.Y += yGap;
            }
        }

        public List<Piece> SelectionCollection
        {
            get
            {
                return _selectionCollection;
            }
            set
            {
                _selectionCollection = value;
            }
        }

        bool _enabled = true;

        public ArmyDisplayControl(GraphicsDevice graphics, ContentManager content, Race race, MapRenderer mapRenderer)
        {
            _mapRenderer = mapRenderer;
            _race = race;
            loadContent(content);
            setupCoordinates(graphics);
            _extendedInfoBlockItem = new ExtendedInfoBlock();
        }

        /// <summary>
        /// Must run before DrawInfo, which sizes the selection button from _targetBackground.Width.
        /// </summary>
        private void setupCoordinates(GraphicsDevice graphics)
        {
            // This rectangle sits 25 pixels inside the title safe area
            _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top,
                graphics.Viewport.TitleSafeArea.Width, graphics.Viewport.TitleSafeArea.Height);
            // Inflate(-25, -25) trims 25 pixels from every side, and the next line moves the box
            // back up. With a safe area from y 64 to 656, the result runs from y 64 to 606: flush
            // with the safe top and 50 pixels above the safe bottom.
            _targetBackground.Inflate(-25, -25);
            _targetBackground.Y -= 25;
            // A 64x32 source window into the highlight texture at x 96; moveHighlightRectangle
            // scrolls it vertically.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);
        }

        /// <summary>
        /// Called once per drawn frame for the selected row, so the highlight scrolls down one
        /// pixel a frame. It wraps to y 0 when the window's bottom reaches the texture height,
        /// which keeps the source rectangle inside the texture.
        /// </summary>
        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y += 1;
            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }

        private void loadContent(ContentManager content)
        {
            _background = content.Load<Texture2D>(@"textures/controls/armydisplay");
            _infoPane = content.Load<Texture2D>(@"textures/controls/infopane");
            _highlight = content.Load<Texture2D>(@"textures/controls/highlight");
            _blank = content.Load<Texture2D>(@"textures/icons/blank");
            _blankSelectionSurround = content.Load<Texture2D>(@"textures/icons/blankselectionsurround");
            _selectionButton = content.Load<Texture2D>(@"textures/controls/selectionbutton");
            // The health bar reuses the blank icon texture, stretched to the bar's size and tinted
            // when drawn.
            _healthBar = _blank;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Drawing the background first puts it behind everything DrawInfo renders.
            spriteBatch.Draw(_background, _targetBackground, Color.White);
            DrawInfo(gameTime, spriteBatch);
        }

        /// <summary>
        /// Draws at the location chosen in setupSecondaryCoordinates, using whatever piece DrawInfo
        /// last passed to the block.
        /// </summary>
        private void DrawExtendedInfoBlock(GameTime gameTime, SpriteBatch spriteBatch)
        {
            if (_extendedInfoBlockItem != null)
            {
               _extendedInfoBlockItem.Draw(_extendedInfoBlockLocation, gameTime, spriteBatch, _font);
            }
        }

        /// <summary>
        /// Every icon key used here must be in _icons, including each piece's Settings.Icon and the
        /// checked and crossed marks, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (MicroHelpControl.TextComponent component in _summaryComponents)
            {
                component.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
            Vector2 iconLocation = _iconLocation;
            iconLocation.X += 32;
            Vector2 markLocation = _iconLocation;
            // Centres the check mark vertically on the selection button's height, then lifts it 8
            // pixels.
            markLocation.Y += (_selectionButton.Height/2 - _icons["textures/controls/checked"].Height/2) - 8;
            // Draw stack stuff
            int row = 0;
            foreach (Piece drawPiece in _moveablePieces)
            {
                Texture2D icon = _icons[drawPiece.Settings.Icon];
                // Only the highlighted row gets the button, the scrolling highlight and the
                // hand-off to the extended info block.
                if (row == _currentSelection)
                {
                    Rectangle rectangle = new Rectangle((int)markLocation.X, (int)iconLocation.Y - 12, _targetBackground.Width - 64, _selectionButton.Height);
                    spriteBatch.Draw(_selectionButton, rectangle, null, Color.White);
                    spriteBatch.Draw(_highlight, rectangle, _highlightRectangle, Color.White);
                    moveHighlightRectangle();
                    _extendedInfoBlockItem.Piece(drawPiece);
                }
                spriteBatch.Draw(_blank, iconLocation, Color.White);
                spriteBatch.Draw(icon, iconLocation, Color.White);
                foreach (MicroHelpControl.TextComponent component in _textComponents[row])
                {
                    component.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
                }
                // Check or cross marks appear only on rows of the player's own race; enemy rows
                // cannot be selected.
                if (drawPiece.Race == _race)
                {
                    if (_selectionCollection.Contains(drawPiece))
                    {                        
                        spriteBatch.Draw(_icons["textures/controls/checked"], markLocation, Color.White);
                    }
                    else
                    {
                        spriteBatch.Draw(_icons["textures/controls/crossed"], markLocation, Color.White);
                    }
                }
                // For example, 30 of 60 men gives a bar half the icon's width, coloured halfway
                // between red and green.
                float healthFraction = (float)drawPiece.Health / (float)drawPiece.StartingHealth;
                spriteBatch.Draw(_healthBar, new Rectangle((int)iconLocation.X, (int)(iconLocation.Y - 8), (int)(icon.Width * healthFraction), 8), Color.Lerp(Color.Red, Color.Green, healthFraction));
                iconLocation.Y += yGap;
                markLocation.Y += yGap;
                row++;
            }
        }


        #region IGuiControl Members

        /// <summary>
        /// Up/down is read only when more than 0.2 seconds have passed since the last accepted
        /// read. A held D-pad button therefore repeats at that rate, and the D-pad takes precedence
        /// over the thumbstick. A, Back and B are checked every call, after navigation.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl toReturn = this;
            _current = current;
            _previous = previous;
            bool upPressed = false;
            bool downPressed = false;
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2f)
            {
                // Take into account the button presses
                upPressed = buttonJustPressed(Buttons.DPadUp);
                downPressed = buttonJustPressed(Buttons.DPadDown);
                if (current.IsButtonDown(Buttons.DPadUp))
                {
                    upPressed = true;
                }
                else if (current.IsButtonDown(Buttons.DPadDown))
                {
                    downPressed = true;
                }
                else
                {
                    // The stick must pass half deflection, either way, to count as up or down.
                    if (current.ThumbSticks.Left.Y > 0.5f)
                    {

                        upPressed = true;
                    }
                    else if (current.ThumbSticks.Left.Y < -0.5f)
                    {
                        downPressed = true;
                    }
                }
                _lastUpdateTime = gameTime.TotalGameTime;
            }

            switch (_mode)
            {
                case Mode.SelectPiece:
               
                    if (downPressed)
                    {
                        // The lower bound comes from the location status's DestroyablePieceCount,
                        // not from the length of _moveablePieces.
                        if (_currentSelection < _piece.Location.status().DestroyablePieceCount - 1)
                        {
                            _currentSelection++;
                            SoundManager.Instance().PlaySound("menu_highlight");
                        }
                        // Refreshes the help text even when the highlight is already at an edge
                        // and did not move.
                        setShowInfoPieceText(gameTime);
                    }
                    if (upPressed)
                    {
                        if (_currentSelection > 0)
                        {
                            _currentSelection--;
                            SoundManager.Instance().PlaySound("menu_highlight");
                        }
                        setShowInfoPieceText(gameTime);
                    }
                    break;
            }
            if (buttonJustPressed(Buttons.A))
            {
                toReturn = processButtonAPressed(gameTime); 
            }
            
            if (buttonJustPressed(Buttons.Back))
            {
                // Disbanding is offered only for the player's own stack and only when something is
                // selected.
                if (_piece.Race == _race)
                {
                    BeNotifiedButtonJustPressed(Buttons.Back, gameTime);
                    if (_selectionCollection.Count > 0)
                    {
                        SoundManager.Instance().PlaySound("menu_select");
                        _mode = Mode.ConfirmDisband;
                        setTextOnMode(gameTime);
                    }
                }
            }
            if (buttonJustPressed(Buttons.B))
            {
                switch (_mode)
                {
                    case Mode.SelectPiece:
                        SoundManager.Instance().PlaySound("menu_select");
                        toReturn = returnControlToMapRenderer(gameTime);
                        break;
                    case Mode.ConfirmDisband:
                        SoundManager.Instance().PlaySound("menu_back");
                        _mode = Mode.SelectPiece;
                        setTextOnMode(gameTime);
                        break;
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Plays the select sound for every press, even on an enemy row where nothing is toggled.
        /// </summary>
        private IGuiControl processButtonAPressed(GameTime gameTime)
        {
            IGuiControl toReturn = this;
            this.BeNotifiedButtonJustPressed(Buttons.A, gameTime);
            SoundManager.Instance().PlaySound("menu_select");

            switch (_mode)
            {
                case Mode.SelectPiece:
                    {
                        // Select / unselect the piece
                        int row = 0;
                        // Walks to the highlighted row and toggles it only if it belongs to the
                        // player's race.
                        foreach (Piece drawPiece in _moveablePieces)
                        {
                            if (row == _currentSelection && drawPiece.Race == _race)
                            {
                                if (_selectionCollection.Contains(drawPiece))
                                {
                                    _selectionCollection.Remove(drawPiece);
                                }
                                else
                                {
                                    _selectionCollection.Add(drawPiece);
                                }
                                setShowInfoPieceText(gameTime);
                                _microhelp.BeNotifiedButtonJustPressed(Buttons.A, gameTime);
                                break;
                            }
                            row++;
                        }

                    }
                    
                    break;
                case Mode.ConfirmDisband:
                    
                    {
                        // The selection is copied and then cleared, so the loop works through the
                        // old members while _selectionCollection is already empty.
                        List<Piece> oldSelectionCopy = _selectionCollection.ToList();
                        _selectionCollection.Clear();
                        foreach (Piece disbandPiece in oldSelectionCopy)
                        {
                            _moveablePieces.Remove(disbandPiece);
                            disbandPiece.BecomeDead();
                        }
                        _mode = Mode.SelectPiece;
                        _currentSelection = 0;
                        // When every row has been disbanded, the control closes instead of showing
                        // an empty list.
                        if (_moveablePieces.Count == 0)
                        {
                            toReturn = returnControlToMapRenderer(gameTime);
                        }
                        else
                        {
                            setTextOnMode(gameTime);
                        }
                    }
                    
                    break;
            }
            return toReturn;
        }

        /// <summary>
        /// The format arguments are placed out of order: {5} is "select" or "unselect" and {4} is
        /// the name. An unselected piece therefore reads "|(A)| select", then the name, then its
        /// stats.
        /// </summary>
        private void setShowInfoPieceText(GameTime gameTime)
        {
            Piece piece = _moveablePieces[_currentSelection];
            string selectedBit = _selectionCollection.Contains(piece)? "unselect": "select";
            setText(gameTime, string.Format("|(A)| {5} {4} [|(Men)|{0} |(Attack)|{1} |(Defense)|{2} |(Movement)|{3}] |(B)| to close menu",
                            piece.Health, piece.Attack(), piece.Defense(), piece.Movement(), piece.Name(), selectedBit));
        }

        private void setTextOnMode(GameTime gameTime)
        {
            switch (_mode)
            {
                case Mode.ConfirmDisband:
                    setText(gameTime, String.Format(@"Disband {0} pieces? |(A)| to confirm |(B)| to cancel", _selectionCollection.Count));
                    break;
                case Mode.SelectPiece:
                    setText(gameTime, @"Select and unselect using |(A)|");
                    break;
            }
        }

        /// <summary>
        /// Tears down this control's state and re-activates the map renderer. The renderer is put
        /// in MovePiece mode when pieces remain selected and in SelectPiece mode otherwise. The
        /// returned renderer becomes the control that takes the next input.
        /// </summary>
        private IGuiControl returnControlToMapRenderer(GameTime gameTime)
        {
            _piece = null;
            _active = false;
            _enabled = false;
            // A fresh block drops the piece the old one last showed.
            _extendedInfoBlockItem = new ExtendedInfoBlock();
            _microhelp.setTextLineTwo(null, _microHelpLineTwoText);
            _mapRenderer.Activate(null);
            if (_selectionCollection.Count > 0)
            {
                _mapRenderer.SetMode(MapRenderer.Mode.MovePiece, null, null);
            }
            else
            {
                _mapRenderer.SetMode(MapRenderer.Mode.SelectPiece, null, null);
            }
            _microhelp.BeNotifiedButtonJustPressed(Buttons.B, gameTime);
            return _mapRenderer;
        }

        /// <summary>
        /// True only on the frame a button goes from down to up, so actions fire on release.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
            {
                return true;
            }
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

        #endregion

        #region IGuiControl Members

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        #endregion

        #region IDisposable Members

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
        #region IGuiControl Members
        public bool IsActive()
        {
            return _active;
        }

        /// <summary>
        /// Step order matters: setupSecondaryCoordinates needs _piece and _font, the row icons are
        /// placed below the summary text, and buildTextComponents then starts from that placed icon
        /// location.
        /// </summary>
        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _enabled = true;
            _cameFrom = cameFrom;
            setText(null, @"|(B)| to close menu");
            _microHelpLineTwoText = _microhelp.lineTwoText();
            _microhelp.setTextLineTwo(null, string.Empty);
            setupSecondaryCoordinates();
            _summaryComponents = new List<MicroHelpControl.TextComponent>(10);
            string topText = "Select pieces to move or disband\n|(Back)| will disband selected pieces";
            // Enemy stacks get a view-only banner without the disband instructions.
            if (_piece.Race != _race)
            {
                topText = "Examine enemy army";
            }
            MicroHelpControl.componentiseText(topText, _font, ref _summaryComponents,
                                ref _bannerLocation, _icons, MicroHelpControl.Justification.Left);
            // Measuring "Wj" gives a line height that covers ascenders and descenders; the first
            // row starts 1.5 such lines below the last summary component.
            _iconLocation.Y = _summaryComponents.Last()._position.Y + (_font.MeasureString("Wj").Y * 1.5f);
            buildTextComponents();
            _currentSelection = 0;
            _mode = Mode.SelectPiece;
        }

        /// <summary>
        /// Positions derive from the background rectangle and the height of the piece's name: the
        /// banner sits 24 pixels right of and 16 pixels below its corner, the icons 1.5 name
        /// heights lower and the extended block 8 name heights lower. Activate later overrides the
        /// icon Y.
        /// </summary>
        private void setupSecondaryCoordinates()
        {
            Vector2 nameSize = _font.MeasureString(_piece.Name());
            _bannerLocation = new Vector2(_targetBackground.X + 24, _targetBackground.Top + 16);
            _iconLocation = new Vector2(_bannerLocation.X, _bannerLocation.Y + (nameSize.Y * 1.5f));
            _extendedInfoBlockLocation = new Vector2(_bannerLocation.X, _bannerLocation.Y + (nameSize.Y * 8));
        }
        #endregion

        #region IGuiControl Members

        public MicroHelpControl MicroHelp
        {
            get
            {
                return _microhelp;
            }
            set
            {
                _microhelp = value;
            }
        }

        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }

        /// <summary>
        /// Stamps the press time only on summary components tagged with that button; the per-row
        /// stat texts are not touched.
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (MicroHelpControl.TextComponent component in _summaryComponents)
            {
                if (component._button == buttons)
                {
                    component._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
        }

        #endregion

        #region IPieceOwner Members

        /// <summary>
        /// Forwards the removal to the race's list of pieces waiting to be placed.
        /// </summary>
        public void removePiece(Piece pieceToRemove)
        {
            _race.removeToBePlacedPiece(pieceToRemove);
        }

        #endregion

        #region IGuiControl Members


        public SpriteFont Font
        {
            get
            {
                return _font;
            }
            set
            {
                _font = value;
            }
        }

        #endregion
    }
}

/*
 * Shows a settlement piece in a full-screen panel and lets its owner queue or cancel unit recruits
 * and settlement upgrades with the gamepad. The owner sets Font, Icons, MicroHelp and Piece, then
 * calls Activate. Each frame, ProcessGamePadState turns button edges and throttled D-pad or stick
 * input into selection moves, queue changes and mode switches, and Draw renders the panel for the
 * current mode. Two flags pick one of four icon rows, two indices pick the item in that row, and
 * drawing the selected icon also loads it into the extended info block. Pressing B writes both
 * queues back to the piece, clears it and hands control to the map renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StackRen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackLog;
using StackGameSettings;

namespace StackGui
{
    /// <summary>
    /// The settlement shown comes from the Piece setter, and the player whose gold is spent and
    /// refunded is the race passed to the constructor; a settlement counts as friendly only when
    /// its Race equals that race, which gates build mode and the highlight boxes.
    /// </summary>
    internal class SettlementControl : IGuiControl, IDisposable, IPieceOwner
    {    
        /// <summary>
        /// Keeps references to the piece's recruiting and upgrade queue lists, so queue edits made
        /// here act on whatever lists the piece returned; must be set before Activate or Draw, as
        /// both read _piece without a null check.
        /// </summary>
        public Piece Piece
        {
            set
            {
                _piece = value;
                _recruiting = _piece.RecruitingQueue;
                _upgrading = _piece.UpgradeQueue;
            }
        }
        public Dictionary<string, Texture2D> Icons
        {
            set { _icons = value; }
        }

        #region IGuiControlMethods

        /// <summary>
        /// Set false by returnControlToMapRenderer and true again by Activate.
        /// </summary>
        private bool _enabled = true;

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
            get
            {
                return _position;
            }
            set
            {
                _position = value;
            }
        }

        /// <summary>
        /// Only drops references; the textures came from the ContentManager, which owns and unloads
        /// its loaded assets, so nothing is disposed here.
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

        /// <summary>
        /// Resets the panel for the current piece so it opens in ShowInfo mode with the selection
        /// on the first garrisoned piece. Font, Icons, MicroHelp and Piece must all be set first,
        /// and setupCoordinates must have run (the constructor does it), since the layout below
        /// hangs off _targetBackground.
        /// </summary>
        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _enabled = true;
            _cameFrom = cameFrom;
            setText(null, "|(B)| to close menu");
            // The map's second help line is saved and blanked while the panel is open;
            // returnControlToMapRenderer puts the saved text back.
            _microHelpLineTwoText = _microhelp.lineTwoText();
            _microhelp.setTextLineTwo(null, String.Empty);
            // Must run before componentiseText, which starts from the _incomeLocation computed
            // here and takes it by ref.
            setupSecondaryCoordinates();
            _mode = State.ShowInfo;
            bool isFriendlySettlement = _piece.Race == _race;
            // Net income is gold added minus gold subtracted, e.g. 12 added and 2 subtracted shows
            // 10; only a friendly settlement gets the second line of X and Y prompts.
            string summaryText = String.Format("Income from settlement |(Gold)|: {0}, defensive bonus: |(Defense)|X{1}\n|(X)|Show settlement detail |(Y)| Choose Upgrade or Recruit Unit", _piece.addsToGold() - _piece.subtractsFromGold(), _piece.DefenseMultiplier());
            if (!isFriendlySettlement)
            {
                summaryText = String.Format("Income from settlement |(Gold)|: {0}, defensive bonus: |(Defense)|X{1}", _piece.addsToGold() - _piece.subtractsFromGold(), _piece.DefenseMultiplier());
            }
            // Splits the summary into drawable components, with icon markers resolved through
            // _icons, centred around _incomeLocation; Draw renders this list and
            // BeNotifiedButtonJustPressed stamps it.
            MicroHelpControl.componentiseText(summaryText, _font, ref _summaryComponents, ref _incomeLocation, _icons, MicroHelpControl.Justification.Centre);
            // Only the recruiting list is re-read here; _upgrading keeps what the Piece setter
            // stored.
            _recruiting = _piece.RecruitingQueue;
            _selectionOnNewRecruits = true;
            _currentSelection = 0;
            _currentRecruitingSelection = 0;
            _selectionOnNewRecruits = true;
            _selectionOnUpgrades = false;

            // The highlight boxes are built from components 6 and 7 and from components 8 and 9 of
            // the friendly summary, so rewording that text or its icon markers moves them onto
            // other words; for an enemy settlement they keep their old values and Draw does not
            // use them.
            if (isFriendlySettlement)
            {
                _highlightRectangleInfo = new Rectangle((int)_summaryComponents[6]._position.X, (int)(_summaryComponents[6]._position.Y), (int)(_summaryComponents[6]._width + _summaryComponents[7]._width), (int)(_summaryComponents[6]._height));
                _highlightRectangleBuild = isFriendlySettlement ? new Rectangle((int)_summaryComponents[8]._position.X, (int)(_summaryComponents[8]._position.Y), (int)(_summaryComponents[8]._width + _summaryComponents[9]._width), (int)(_summaryComponents[6]._height)) : _highlightRectangleInfo;
            }

        }

        /// <summary>
        /// Lays out the panel in two columns below the settlement name, with vertical offsets in
        /// multiples of the font height measured on the name. The left column, 24 px inside the
        /// background, holds garrison or recruit options and then settlement upgrades or the
        /// recruiting queue; the right column, from the horizontal centre, holds upgrade options
        /// and then the upgrade queue. Each label row has its icon row one line lower, and the
        /// lower rows sit 96 px below the upper icon rows.
        /// </summary>
        private void setupSecondaryCoordinates()
        {
            Vector2 fontMeasure = _font.MeasureString(_piece.Name());
            // Centres the name by subtracting half its measured width from the background's centre
            // X, e.g. centre 640 and width 200 put it at 540.
            _namePosition = new Vector2(_targetBackground.Center.X - fontMeasure.X / 2f, _targetBackground.Top + 16);
            _incomeLocation = new Vector2(_targetBackground.Center.X, _namePosition.Y + fontMeasure.Y);
            // The garrison row starts three name-heights below the name, which leaves room for the
            // summary lines drawn in between.
            _garrisonLocation = new Vector2(_targetBackground.X + 24, _namePosition.Y + fontMeasure.Y * 3);
            _iconLocation = new Vector2(_garrisonLocation.X, _garrisonLocation.Y + fontMeasure.Y);
            _upgradedLocation = new Vector2(_targetBackground.X + 24, _iconLocation.Y + 96);
            _upgradedIconLocation = new Vector2(_upgradedLocation.X, _upgradedLocation.Y + fontMeasure.Y);

            _upgradesLocation = new Vector2(_targetBackground.Center.X, _garrisonLocation.Y);
            _upgradesIconLocation = new Vector2(_upgradesLocation.X, _upgradesLocation.Y + fontMeasure.Y);
            _upgradesCurrentQueueLocation = new Vector2(_upgradesLocation.X, _upgradesIconLocation.Y + 96);
            _upgradesCurrentQueueIconLocation = new Vector2(_upgradesCurrentQueueLocation.X, _upgradesCurrentQueueLocation.Y + fontMeasure.Y);

            // The extended info block sits two lines below the upgrade queue icons, back in the
            // left column.
            _extendedInfoBlockLocation = new Vector2(_garrisonLocation.X, _upgradesCurrentQueueIconLocation.Y + fontMeasure.Y * 2);
        }
    
        /// <summary>
        /// Takes the title-safe area, shrinks it by 100 px on every side and raises it 50 px; e.g.
        /// a safe area at (0,0) sized 1280x720 becomes (100,50) sized 1080x520.
        /// </summary>
        private void setupCoordinates(GraphicsDevice graphics)
        {
            _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left,
              graphics.Viewport.TitleSafeArea.Top,
              graphics.Viewport.TitleSafeArea.Width,
              graphics.Viewport.TitleSafeArea.Height);
            _targetBackground.Inflate(-100, -100);
            _targetBackground.Y -= 50;
            // Source window into the highlight texture: 64x32 px taken from x 96, whose Y
            // moveHighlightRectangle scrolls to animate the highlight.
            _highlightRectangle = new Rectangle(96, 0, 64,32);
        } 

        public MicroHelpControl MicroHelp
        {
            set { _microhelp = value; }
            get { return _microhelp; }
        }

        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }

        /// <summary>
        /// Stores the press time on every summary component whose _button matches, for that
        /// component to read; called for A, X and Y alongside the same call on the micro help.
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

        /// <summary>
        /// Part of IPieceOwner: the removal goes to the player's race, not to the settlement.
        /// </summary>
        public void removePiece(Piece pieceToRemove)
        {
            _race.removeToBePlacedPiece(pieceToRemove);
        }

        #endregion
        public SpriteFont Font
        {
            set { _font = value; }
            get { return _font; }
        }

        /// <summary>
        /// Loads textures and fixes the background rectangle now; everything that depends on the
        /// piece or the font waits until Activate.
        /// </summary>
        public SettlementControl(GraphicsDevice graphics, ContentManager content, Race race, MapRenderer mapRenderer)
        {
            _mapRenderer = mapRenderer;
            _race = race;
            loadContent(content);
            setupCoordinates(graphics);
            _extendedInfoBlockItem = new ExtendedInfoBlock();
        }

        private void loadContent(ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/settlement");
            _infoPane = content.Load<Texture2D>("textures/controls/infopane");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _blank = content.Load<Texture2D>("textures/icons/blank");
            _blankSelectionSurround = content.Load<Texture2D>("textures/icons/blankselectionsurround");
            // Health bars reuse the blank icon texture, stretched to a rectangle and tinted.
            _healthBar = _blank;
            _healthRecharge = content.Load<Texture2D>("textures/icons/healthsprite");
        }



        /// <summary>
        /// Draws the background, name and summary, then the body for _mode, then the extended info
        /// block. Drawing the body also loads the selected item into the info block and advances
        /// the highlight scroll, so it changes state as well as pixels; ChooseUpgrade and
        /// ShowIncomeDetail draw no body.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _targetBackground, Color.White);
            spriteBatch.DrawString(_font, _piece.Name(), _namePosition, Color.Black);
            foreach (MicroHelpControl.TextComponent component in _summaryComponents)
            {
                component.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }

            bool isFriendlySettlement = _piece.Race == _race;

            switch (_mode)
            {
                case State.ShowInfo:
                    DrawInfo(gameTime, spriteBatch);
                    if (isFriendlySettlement)
                    {
                        spriteBatch.Draw(_highlight, _highlightRectangleInfo, _highlightRectangle, Color.White);
                        // Each moveHighlightRectangle call advances the shared scroll by one
                        // pixel, so the animation runs faster on frames that draw more highlighted
                        // items.
                        moveHighlightRectangle();
                    }
                    break;
                case State.ChooseBuildPiece:
                    DrawChooseBuildPiece(gameTime, spriteBatch);
                    if (isFriendlySettlement)
                    {
                        spriteBatch.Draw(_highlight, _highlightRectangleBuild, _highlightRectangle, Color.White);
                        moveHighlightRectangle();
                    }
                    break;
                case State.ChooseUpgrade:
                    break;
            }
            // Drawn after the body so it shows whatever entry the body's selected icon just loaded
            // into it.
            DrawExtendedInfoBlock(gameTime, spriteBatch);
        }

        private void DrawExtendedInfoBlock(GameTime gameTime, SpriteBatch spriteBatch)
        {
            if (_extendedInfoBlockItem != null)
            {
                _extendedInfoBlockItem.Draw(_extendedInfoBlockLocation, gameTime, spriteBatch, _font);
            }
        }

        /// <summary>
        /// Draws all four rows of build mode; the two selection flags let at most one of these rows
        /// draw a selected icon.
        /// </summary>
        private void DrawChooseBuildPiece(GameTime gameTime, SpriteBatch spriteBatch)
        {
            DrawRecruitmentOptions(spriteBatch);
            DrawCurrentlyRecruiting(spriteBatch);
            DrawUpgradeOptions(spriteBatch);
            DrawCurrentlyUpgrading(spriteBatch);
        }

        /// <summary>
        /// Draws the recruiting queue in the left lower row, 80 px apart, in queue order.
        /// </summary>
        private void DrawCurrentlyRecruiting(SpriteBatch spriteBatch)
        {
            if (_recruiting.Count > 0)
            {
                spriteBatch.DrawString(_font, String.Format("Currently recruiting:"), _upgradedLocation, Color.Black);
                Vector2 iconPosition = _upgradedIconLocation;
                int count = 0;
                foreach (Piece.BuildQueueEntry q in _recruiting)
                {
                    Color iconColor = Color.White;
                    // Entries past the settlement's recruitsPerTurn are drawn at alpha 128; e.g.
                    // with 2 per turn and 3 queued, the third icon is faded.
                    if (count >= _piece.recruitsPerTurn())
                    {
                        iconColor.A = 128;
                    }
                        spriteBatch.Draw(_blank, iconPosition, iconColor);
                        spriteBatch.Draw(_icons[q.settings.Icon], iconPosition, iconColor);

                        // Selected only when the queue row (_selectionOnNewRecruits false) of the
                        // left column is active; the entry goes to the info block so its details
                        // show.
                        if (count == _currentRecruitingSelection && !_selectionOnNewRecruits && !_selectionOnUpgrades)
                        {
                            spriteBatch.Draw(_blankSelectionSurround, iconPosition, Color.White);
                            Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                            spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                            moveHighlightRectangle();
                             _extendedInfoBlockItem.BuildQueueEntry(q);
                        }
                    iconPosition.X += 80;
                    count++;
                }
            }
        }

        /// <summary>
        /// Draws the upgrade queue in the right lower row, with build progress under each icon.
        /// </summary>
        private void DrawCurrentlyUpgrading(SpriteBatch spriteBatch)
        {
            if (_upgrading.Count > 0)
            {
                spriteBatch.DrawString(_font, String.Format("Currently upgrading:"), _upgradesCurrentQueueLocation, Color.Black);
                Vector2 iconPosition = _upgradesCurrentQueueIconLocation;
                int count = 0;
                foreach (Piece.BuildQueueUpgradeEntry q in _upgrading)
                {
                    Color iconColor = Color.White;
                    spriteBatch.Draw(_blank, iconPosition, iconColor);
                    spriteBatch.Draw(_icons[q.Upgrade.Settings.Icon], iconPosition, iconColor);

                    // Progress text is turns built over turns needed, e.g. 1/3, centred under the
                    // blank icon by subtracting half its measured width.
                    string text = String.Format("{0}/{1}", q.AmountBuilt, q.Upgrade.Settings.TurnsToBuild);
                    Vector2 fontSize = _font.MeasureString(text);
                    spriteBatch.DrawString(_font, text, new Vector2(iconPosition.X + _blank.Width/2 - fontSize.X/2, iconPosition.Y + _blank.Height), Color.Black);

                    // Uses the same _currentRecruitingSelection index as the recruiting queue;
                    // only the _selectionOnUpgrades flag tells which queue owns it.
                    if (count == _currentRecruitingSelection && !_selectionOnNewRecruits && _selectionOnUpgrades)
                    {
                        spriteBatch.Draw(_blankSelectionSurround, iconPosition, Color.White);
                        Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                        spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                        moveHighlightRectangle();
                        _extendedInfoBlockItem.BuildQueueUpgradeEntry(q);
                    }
                    iconPosition.X += 80;
                    count++;
                }
            }
        }

        /// <summary>
        /// Draws every option from the piece's racialAbleToRecruit list in the left upper row,
        /// narrowing the spacing when needed so every icon starts left of the right column.
        /// </summary>
        private void DrawRecruitmentOptions(SpriteBatch spriteBatch)
        {
            spriteBatch.DrawString(_font, String.Format("Recruitment Options:"), _garrisonLocation, Color.Black);
            Vector2 iconPosition = _iconLocation;
            float iconSpacer = 80;
            int amountToDrawInRecruitOptions = _piece.racialAbleToRecruit().Count;
            if (amountToDrawInRecruitOptions > 0)
            {
                // Example: 476 px available fits 5.95 icons at 80 px, so 7 options get 476/7 = 68
                // px spacing, while up to 5 options keep 80 px.
                float availableSpace = _upgradesIconLocation.X - _iconLocation.X;
                float maxPossibleRecruitOptions = availableSpace/iconSpacer;
                if (amountToDrawInRecruitOptions > maxPossibleRecruitOptions)
                {
                    iconSpacer = availableSpace/amountToDrawInRecruitOptions;
                }

                int count = 0;
                foreach (PieceSettings p in _piece.racialAbleToRecruit())
                {
                    
                    Color iconColor = Color.White;
                    // Options the race cannot recruit now are faded, and the selection surround
                    // below is faded with them.
                    if (!_race.IsAbleToRecruit(p))
                    {
                        iconColor.A = 128;
                    }
                    spriteBatch.Draw(_blank, iconPosition, iconColor);
                    spriteBatch.Draw(_icons[p.Icon], iconPosition, iconColor);
                    // A temporary queue entry carries the settings, so the info block shows an
                    // option the same way as a queued unit.
                    if (count == _currentSelection && _selectionOnNewRecruits && !_selectionOnUpgrades )
                    {
                        spriteBatch.Draw(_blankSelectionSurround, iconPosition, iconColor);
                        Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                        spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                        moveHighlightRectangle();
                        _extendedInfoBlockItem.BuildQueueEntry(new Piece.BuildQueueEntry() {settings = p});
                    }
                    iconPosition.X += iconSpacer;
                    count++;
                }
            }

        }

        /// <summary>
        /// Upgrade options go in the right upper row at a fixed 80 px spacing.
        /// </summary>
        private void DrawUpgradeOptions(SpriteBatch spriteBatch)
        {
            spriteBatch.DrawString(_font, String.Format("Upgrade Options:"), _upgradesLocation, Color.Black);
            Vector2 iconPosition = _upgradesIconLocation;
            if (_piece.AvailableUpgrades.Count > 0)
            {
                int count = 0;
                foreach (PieceUpgrade p in _piece.AvailableUpgrades)
                {
                    
                    Color iconColor = Color.White;
                    // Faded when the race cannot take the upgrade or the upgrade is already in
                    // this settlement's queue.
                    if (!_race.IsAbleToUpgrade(p.Settings) || hasMatchingBuildQueueEntry(p.Settings))
                    {
                        iconColor.A = 128;
                    }
                    spriteBatch.Draw(_blank, iconPosition, iconColor);
                    spriteBatch.Draw(_icons[p.Settings.Icon], iconPosition, iconColor);
                    if (count == _currentSelection && _selectionOnNewRecruits && _selectionOnUpgrades)
                    {
                        spriteBatch.Draw(_blankSelectionSurround, iconPosition, iconColor);
                        Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                        spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                        moveHighlightRectangle();
                        _extendedInfoBlockItem.PieceUpgrade(p);
                    }
                    iconPosition.X += 80;
                    count++;
                }
            }

        }

        /// <summary>
        /// ShowInfo body: the garrison (each occupant of the settlement's location other than the
        /// settlement itself) in the left upper row, and the settlement's finished upgrades in the
        /// left lower row.
        /// </summary>
        private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.DrawString(_font, String.Format("Currently Garrisoned"), _garrisonLocation, Color.Black);
            Vector2 iconPosition = _iconLocation;
            int count = 0;

            foreach (Piece p in _piece.Location.Occupants)
            {
                // The settlement is skipped and does not advance count, so _currentSelection
                // indexes the garrison without it, using the same filtering as
                // setShowInfoTextOnGarrisonedPiece.
                if (p != _piece)
                {
                    Texture2D icon = _icons[p.Settings.Icon];
                    spriteBatch.Draw(_blank, iconPosition, Color.White);
                    spriteBatch.Draw(icon, iconPosition, Color.White);
                    if (count == _currentSelection && _selectionOnNewRecruits && !_selectionOnUpgrades)
                    {
                        spriteBatch.Draw(_blankSelectionSurround, iconPosition, Color.White);
                        Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                        spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                        moveHighlightRectangle();
                        _extendedInfoBlockItem.Piece(p);
                    }

                    string text = String.Format("{0}", p.Health);
                    Vector2 fontSize = _font.MeasureString(text);

                    // Health as a fraction of starting health, e.g. 30 of 60 gives 0.5: an 8 px
                    // bar just above the icon, half the icon's width, coloured halfway from red to
                    // green.
                    float percentHealth = (float) p.Health/(float) p.StartingHealth;
                    
                    spriteBatch.Draw(_healthBar, 
                        new Rectangle((int)iconPosition.X, (int)(iconPosition.Y - 8), (int)(icon.Width * percentHealth), 8), 
                        Color.Lerp(Color.Red, Color.Green, percentHealth));
                        
                    spriteBatch.DrawString(_font, text, new Vector2(iconPosition.X + icon.Width/2 - fontSize.X/2, iconPosition.Y + icon.Height), Color.Black);

                    // Eligible pieces get a pulsing sprite whose top-left starts at the icon's
                    // centre.
                    if (p.isEligibleForHealthRecharge())
                    {
                        const int scale = 4;
                        Rectangle rechargeDestination = new Rectangle((int) iconPosition.X + _blank.Width/2, (int) iconPosition.Y + _blank.Height/2, _healthRecharge.Width, _healthRecharge.Height);
                        // The sine of total game seconds drives both size and tint, giving one
                        // cycle about every 6.28 seconds.
                        float timeMultiplier = (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds);
                        // Inflate grows each side by up to a quarter of the sprite size and
                        // shrinks it while the sine is negative; e.g. a 32 px sprite spans 48 px
                        // at sine 1 and 16 px at sine -1.
                        rechargeDestination.Inflate((int)(timeMultiplier * _healthRecharge.Width / scale), (int)(timeMultiplier * _healthRecharge.Height / scale));
                        spriteBatch.Draw(_healthRecharge, rechargeDestination, Color.Multiply(Color.White, timeMultiplier));
                    }                 

                    // Steps by 110% of the icon width, e.g. 70.4 px for a 64 px icon; the fraction
                    // stays in the float position and is dropped only in the int rectangles.
                    iconPosition.X += icon.Width*1.1f;
                    count++;
                }
            }

            spriteBatch.DrawString(_font, String.Format("Settlement Upgrades"), _upgradedLocation, Color.Black);
            iconPosition = _upgradedIconLocation;
            count = 0;

            // The settlement upgrades row is the selected row in ShowInfo while
            // _selectionOnUpgrades is true.
            foreach (PieceUpgrade p in _piece.Upgrades)
            {

                Texture2D icon = _icons[p.Settings.Icon];
                spriteBatch.Draw(_blank, iconPosition, Color.White);
                spriteBatch.Draw(icon, iconPosition, Color.White);
                if (count == _currentSelection && _selectionOnNewRecruits && _selectionOnUpgrades)
                {
                    spriteBatch.Draw(_blankSelectionSurround, iconPosition, Color.White);
                    Rectangle overlayRectangle = new Rectangle((int) iconPosition.X, (int) iconPosition.Y, _blank.Width, _blank.Height);
                    spriteBatch.Draw(_highlight, overlayRectangle, _highlightRectangle, Color.White);
                    moveHighlightRectangle();
                    _extendedInfoBlockItem.PieceUpgrade(p);
                }
                iconPosition.X += icon.Width*1.1f;
                count++;
            }
        }
        #region Private Methods
        #region buttonprocessing
        /// <summary>
        /// Handles one frame of gamepad input and returns the control that should get the next
        /// frame: this one, or the map renderer after B. Directions are sampled at most once per
        /// 0.2 s; horizontal moves are tried first, and up or down are handled only when no
        /// horizontal move happened. Face buttons use buttonJustPressed, which fires when the
        /// button is released.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl nextControl = this;
            _current = current;
            _previous = previous;

            bool selectionMoved = false;
            bool leftpad = false;
            bool rightpad = false;
            bool uppad = false;
            bool downpad = false;

            // Outside the window every direction stays false; inside it the window restarts
            // whether or not anything was pressed, so holding a direction repeats roughly every
            // 0.2 s.
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
            {
                leftpad = buttonJustPressed(Buttons.DPadLeft);
                rightpad = buttonJustPressed(Buttons.DPadRight);
                uppad = buttonJustPressed(Buttons.DPadUp);
                downpad = buttonJustPressed(Buttons.DPadDown);

                // Held input counts as well as releases; only one held source is taken, in the
                // order left, right, up, down, then the stick past half deflection.
                if (current.IsButtonDown(Buttons.DPadLeft))
                {
                    leftpad = true;
                }
                else if (current.IsButtonDown(Buttons.DPadRight))
                {
                    rightpad = true;
                }
                else if (current.IsButtonDown(Buttons.DPadUp))
                {
                    uppad = true;
                }
                else if (current.IsButtonDown(Buttons.DPadDown))
                {
                    downpad = true;
                }
                else if (current.ThumbSticks.Left.X > 0.5f)
                {
                    rightpad = true;
                }
                else if (current.ThumbSticks.Left.X < -0.5f)
                {
                    leftpad = true;
                }
                else if (current.ThumbSticks.Left.Y > 0.5f)
                {
                    uppad = true;
                }
                else if (current.ThumbSticks.Left.Y < -0.5f)
                {
                    downpad = true;
                }
                _lastUpdateTime = gameTime.TotalGameTime;
            }
            // Only ShowInfo and ChooseBuildPiece have horizontal navigation.
            if (leftpad)
            {
                switch (_mode)
                {
                    case State.ShowInfo:
                        selectionMoved = moveCorrectSelectionLeftShowInfo(gameTime);
                        break;
                    case State.ChooseBuildPiece:
                        selectionMoved = moveCorrectSelectionLeft(gameTime);
                        break;
                }
            }

            // A left and a right in the same frame both apply, and |= keeps a move made by either.
            if (rightpad)
            {
                switch (_mode)
                {
                    case State.ShowInfo:
                        selectionMoved |= moveCorrectSelectionRightShowInfo(gameTime);
                        break;
                    case State.ChooseBuildPiece:
                        selectionMoved |= moveCorrectSelectionRight(gameTime);
                        break;
                }
            }

            // Vertical input is ignored on a frame where the selection moved sideways; down and up
            // play the sound even when they change nothing.
            if (selectionMoved)
            {
                SoundManager.Instance().PlaySound("menu_highlight");
            } else
            {
                if (downpad)
                {
                    SoundManager.Instance().PlaySound("menu_highlight");
                    if (_mode == State.ChooseBuildPiece)
                    {
                        // Down moves from an options row to the queue below it only when that
                        // queue has entries, keeping the column.
                        if (_selectionOnNewRecruits && !_selectionOnUpgrades && _recruiting.Count > 0)
                        {
                            _selectionOnNewRecruits = false;
                            // Both queues share one index, so it is clamped to this queue.
                            if (_currentRecruitingSelection >= _recruiting.Count)
                            {
                                _currentRecruitingSelection = _recruiting.Count - 1;
                            }
                            setBuildPieceText(gameTime);
                        } else if (_selectionOnNewRecruits && _selectionOnUpgrades && _upgrading.Count > 0)
                        {
                            _selectionOnNewRecruits = false;
                            if (_currentRecruitingSelection >= _upgrading.Count)
                            {
                                _currentRecruitingSelection = _upgrading.Count - 1;
                            }
                            setBuildPieceText(gameTime);
                        }
                    } else if (_mode == State.ShowInfo)
                    {
                        // In ShowInfo, down moves from the garrison row to the upgrades row and
                        // clamps to that row's last index; with no upgrades the index becomes -1,
                        // and the range check in setShowInfoPieceTextOnUpgrades then leaves the
                        // text as it was.
                        if (!_selectionOnUpgrades)
                        {
                            _selectionOnUpgrades = true;
                            if (_currentSelection >= _piece.Upgrades.Count - 1)
                            {
                                _currentSelection = _piece.Upgrades.Count - 1;
                            }
                            setShowInfoPieceText(gameTime);
                        }
                    }
                }
                if (uppad)
                {
                    SoundManager.Instance().PlaySound("menu_highlight");
                    if (_mode == State.ChooseBuildPiece)
                    {
                        // Up returns from a queue row to the options row above it in the same
                        // column and clamps _currentSelection to that row's length.
                        if (!_selectionOnNewRecruits && !_selectionOnUpgrades)
                        {
                            _selectionOnNewRecruits = true;
                            if (_currentSelection >= _piece.racialAbleToRecruit().Count)
                            {
                                _currentSelection = _piece.racialAbleToRecruit().Count - 1;
                            }
                            setBuildPieceText(gameTime);
                        }
                        else if (!_selectionOnNewRecruits && _selectionOnUpgrades)
                        {
                            _selectionOnNewRecruits = true;
                            if (_currentSelection >= _piece.AvailableUpgrades.Count)
                            {
                                _currentSelection = _piece.AvailableUpgrades.Count - 1;
                            }
                            setBuildPieceText(gameTime);
                        }
                    }
                    else if (_mode == State.ShowInfo)
                    {
                        if (_selectionOnUpgrades)
                        {
                            _selectionOnUpgrades = false;
                            // The garrison row's bound is the location's DestroyablePieceCount,
                            // while drawing counts the Occupants other than the settlement.
                            if (_currentSelection >= _piece.Location.status().DestroyablePieceCount - 1)
                            {
                                _currentSelection = _piece.Location.status().DestroyablePieceCount - 1;
                            }
                            setShowInfoPieceText(gameTime);
                        }
                    }
                }
            }

            // In ShowInfo, A only notifies the summary of the press; in build mode it queues or
            // cancels the selected item.
            if (buttonJustPressed(Buttons.A))
            {
                SoundManager.Instance().PlaySound("menu_select");
                switch (_mode)
                {
                    case State.ShowInfo:
                        _microhelp.BeNotifiedButtonJustPressed(Buttons.A, gameTime);
                        BeNotifiedButtonJustPressed(Buttons.A, gameTime);
                        break;
                    case State.ChooseBuildPiece:
                        processBuildPieceAPressed(gameTime);
                        break;
                }
            }

            // B closes the panel from any mode, and nextControl becomes the map renderer.
            if (buttonJustPressed(Buttons.B))
            {
                SoundManager.Instance().PlaySound("menu_back");
                nextControl = returnControlToMapRenderer(gameTime);
            }

            // X returns to ShowInfo with the selection reset to the first item.
            if (buttonJustPressed(Buttons.X))
            {
                SoundManager.Instance().PlaySound("menu_select");
                setText(null, "|(B)| to close menu");
                _currentSelection = 0;
                _currentRecruitingSelection = 0;
                _selectionOnNewRecruits = true;
                BeNotifiedButtonJustPressed(Buttons.X, gameTime);
                _mode = State.ShowInfo;
            }

            // Y opens build mode only for a friendly settlement and resets the selection only when
            // entering it, so pressing Y again in build mode keeps the current selection.
            if (buttonJustPressed(Buttons.Y))
            {
                if (_piece.Race == _race)
                {
                    SoundManager.Instance().PlaySound("menu_select");
                    BeNotifiedButtonJustPressed(Buttons.Y, gameTime);
                    if (_mode != State.ChooseBuildPiece)
                    {
                        _mode = State.ChooseBuildPiece;
                        _currentSelection = 0;
                        _currentRecruitingSelection = 0;
                        _selectionOnNewRecruits = true;
                        _selectionOnUpgrades = false;
                        setBuildPieceText(gameTime);
                    }
                }
            }
            return nextControl;
        }     

        /// <summary>
        /// Applies A in build mode to the selected cell. In an options row it queues the item and
        /// charges gold; in a queue row it cancels the entry and refunds its full cost. The help
        /// text is then rebuilt for the possibly moved selection.
        /// </summary>
        private void processBuildPieceAPressed(GameTime gameTime)
        {
            if (_selectionOnNewRecruits)
            {
                if (!_selectionOnUpgrades)
                {
                    // Recruiting needs a valid index, a race able to recruit the option, and a
                    // queue below Piece.MaxRecruits; if any of these fails, the press only
                    // produces the sound and the notices.
                    if (_currentSelection >= 0 && _currentSelection < _piece.racialAbleToRecruit().Count
                        && _race.IsAbleToRecruit(_piece.racialAbleToRecruit()[_currentSelection]) && _recruiting.Count < Piece.MaxRecruits)
                    {
                        _recruiting.Add(new Piece.BuildQueueEntry() { AmountBuilt = 0, settings = _piece.racialAbleToRecruit()[_currentSelection] });
                        // Gold is taken when the unit is queued, not as it is built.
                        _race.removeGold(_piece.racialAbleToRecruit()[_currentSelection].RecruitmentCost);
                    }
                }
                else
                {
                    // An upgrade is queued only if it is affordable, the upgrade queue is below
                    // Piece.MaxUpgrades, the settlement lacks it, and it is not already queued,
                    // which matches the message chosen in setBuildPieceTextOnUpgrades.
                    if (_race.IsAbleToUpgrade(_piece.AvailableUpgrades[_currentSelection].Settings) 
                        && _upgrading.Count < Piece.MaxUpgrades
                        && !_piece.hasUpgrade(_piece.AvailableUpgrades[_currentSelection].Settings))
                    {
                        var candidate = new Piece.BuildQueueUpgradeEntry() {AmountBuilt = 0, Upgrade = _piece.AvailableUpgrades[_currentSelection]};

                        if (!hasMatchingBuildQueueEntry(candidate.Upgrade.Settings))
                        {
                            _upgrading.Add(candidate);
                            _race.removeGold(_piece.AvailableUpgrades[_currentSelection].Settings.UpgradeCost);
                        }
                    }
                }
            }
            else
            {
                if (!_selectionOnUpgrades)
                {
                    if (_currentRecruitingSelection < _recruiting.Count)
                    {
                        // The refund is the full RecruitmentCost, whatever AmountBuilt the entry
                        // reached.
                        _race.addGold(_recruiting[_currentRecruitingSelection].settings.RecruitmentCost);
                        _recruiting.RemoveAt(_currentRecruitingSelection);
                        // An empty queue sends the selection back up to the options row, which
                        // keeps the queue-row text methods from indexing an empty list; otherwise
                        // the index is clamped, e.g. cancelling entry 2 of 3 leaves 2 entries and
                        // index 1.
                        if (_recruiting.Count == 0)
                        {
                            _selectionOnNewRecruits = true;
                        }
                        else
                        {
                            if (_currentRecruitingSelection > _recruiting.Count - 1)
                            {
                                _currentRecruitingSelection = _recruiting.Count - 1;
                            }
                        }
                    }
                } else
                {
                    // The same cancel and refund for the upgrade queue, using its UpgradeCost.
                    if (_currentRecruitingSelection < _upgrading.Count)
                    {
                        _race.addGold(_upgrading[_currentRecruitingSelection].Upgrade.Settings.UpgradeCost);
                        _upgrading.RemoveAt(_currentRecruitingSelection);
                        if (_upgrading.Count == 0)
                        {
                            _selectionOnNewRecruits = true;
                        }
                        else
                        {
                            if (_currentRecruitingSelection > _upgrading.Count - 1)
                            {
                                _currentRecruitingSelection = _upgrading.Count - 1;
                            }
                        }
                    }
                }
            }
            // The text refresh and the A notices run whether or not the press changed anything.
            setBuildPieceText(gameTime);
            _microhelp.BeNotifiedButtonJustPressed(Buttons.A, gameTime);
            BeNotifiedButtonJustPressed(Buttons.A, gameTime);
        }

        /// <summary>
        /// Tells whether an upgrade with these settings is already queued here, by a linear scan of
        /// _upgrading comparing with ==.
        /// </summary>
        private bool hasMatchingBuildQueueEntry(PieceUpgradeSettings ps)
        {
            foreach (var bq in _upgrading)
            {
                if (bq.Upgrade.Settings == ps) return true;
            }

            return false;
        }

        /// <summary>
        /// Moves one step right in build mode and reports whether anything moved. From the last
        /// recruit option the selection wraps to the first upgrade option, and from the last
        /// recruiting entry to the first upgrade-queue entry; the right-hand rows stop at their
        /// ends. The help text is refreshed even when nothing moved.
        /// </summary>
        private bool moveCorrectSelectionRight(GameTime gameTime)
        {
            bool moved = false;
            if (_selectionOnNewRecruits)
            {
                if (!_selectionOnUpgrades)
                {
                    if (_currentSelection < _piece.racialAbleToRecruit().Count - 1)
                    {
                        _currentSelection++;
                        moved = true;
                    } else if (_piece.AvailableUpgrades != null && _piece.AvailableUpgrades.Count > 0)
                    {
                        _currentSelection = 0;
                        _selectionOnUpgrades = true;
                        moved = true;
                    }
                } else
                {
                    if (_currentSelection < _piece.AvailableUpgrades.Count - 1)
                    {
                        _currentSelection++;
                        moved = true;
                    } 
                }
            } else
            {
                if (!_selectionOnUpgrades)
                {
                    // The queue rows read the upgrade count from _piece.UpgradeQueue, while
                    // drawing and cancelling use _upgrading.
                    if (_currentRecruitingSelection < _recruiting.Count - 1)
                    {
                        _currentRecruitingSelection++;
                        moved = true;
                    } 
                    else if (_piece.UpgradeQueue.Count > 0)
                    {
                        _currentRecruitingSelection = 0;
                        _selectionOnUpgrades = true;
                        moved = true;
                    }
                } else
                {
                    if (_currentRecruitingSelection < _piece.UpgradeQueue.Count - 1)
                    {
                        _currentRecruitingSelection++;
                        moved = true;
                    }
                }
            }

            setBuildPieceText(gameTime);
            return moved;
        }

        /// <summary>
        /// Mirror of moveCorrectSelectionRight: from the first item of a right-hand row the
        /// selection jumps to the last item of the left-hand row in the same row pair, if that row
        /// has any; the left-hand rows stop at index 0.
        /// </summary>
        private bool moveCorrectSelectionLeft(GameTime gameTime)
        {
            bool moved = false;
                if (_selectionOnNewRecruits)
                {
                    if (!_selectionOnUpgrades)
                    {
                        if (_currentSelection > 0)
                        {
                            _currentSelection--;
                            moved = true;
                        }
                    } else
                    {
                        if (_currentSelection > 0)
                        {
                            _currentSelection--;
                            moved = true;
                        } else if (_piece.racialAbleToRecruit().Count > 0)
                        {
                            _currentSelection = _piece.racialAbleToRecruit().Count - 1;
                            _selectionOnUpgrades = false;
                            moved = true;
                        }
                    }
                }
                else
                {
                    if (!_selectionOnUpgrades)
                    {
                        if (_currentRecruitingSelection > 0)
                        {
                            _currentRecruitingSelection--;
                            moved = true;
                        }
                    } else
                    {
                        if (_currentRecruitingSelection > 0)
                        {
                            _currentRecruitingSelection--;
                            moved = true;
                        } 
                        else if (_recruiting.Count > 0)
                        {
                            _currentRecruitingSelection = _recruiting.Count - 1;
                            _selectionOnUpgrades = false;
                            moved = true;
                        }
                    }
                }

            setBuildPieceText(gameTime);
            return moved;
        }

        /// <summary>
        /// ShowInfo has one index for both rows; left only decrements it and stops at 0.
        /// </summary>
        private bool moveCorrectSelectionLeftShowInfo(GameTime gameTime)
        {
            bool moved = false;
            if (_currentSelection > 0)
            {
                _currentSelection--;
                moved = true;
            }

            setShowInfoPieceText(gameTime);
            return moved;
        }

        /// <summary>
        /// Right stops at the last upgrade, or at DestroyablePieceCount - 1 in the garrison row;
        /// e.g. with 3 destroyable pieces the index stops at 2.
        /// </summary>
        private bool moveCorrectSelectionRightShowInfo(GameTime gameTime)
        {
            bool moved = false;
            if (_selectionOnUpgrades)
            {
                if (_currentSelection < _piece.Upgrades.Count - 1)
                {
                    _currentSelection++;
                    moved = true;
                }
            } else
            {
                if (_currentSelection < _piece.Location.status().DestroyablePieceCount - 1)
                {
                    _currentSelection++;
                    moved = true;
                }
            }

            setShowInfoPieceText(gameTime);
            return moved;
        }

        /// <summary>
        /// Picks the help text for the selected cell of the build grid: _selectionOnUpgrades
        /// chooses the column and _selectionOnNewRecruits chooses the options row over the queue
        /// row.
        /// </summary>
        private void setBuildPieceText(GameTime gameTime)
        {
            if (_selectionOnUpgrades)
            {
                if (_selectionOnNewRecruits)
                {
                    setBuildPieceTextOnUpgrades(gameTime);
                } else
                {
                    setBuildPieceTextOnUpgradeQueue(gameTime);
                }
            } else
            {
                if (_selectionOnNewRecruits)
                {
                    setBuildPieceTextOnNewRecruits(gameTime);
                } else
                {
                    setBuildPieceTextOnRecruitmentQueue(gameTime);
                }                  
            }
        }

        private void setShowInfoPieceText(GameTime gameTime)
        {
            if (_selectionOnUpgrades)
            {
                setShowInfoPieceTextOnUpgrades(gameTime);
            } else
            {
                setShowInfoTextOnGarrisonedPiece(gameTime);
            }
        }

        /// <summary>
        /// Walks the occupants with the same skip of the settlement as DrawInfo, so the counted
        /// position matches the drawn icon; if _currentSelection matches no piece, the text is left
        /// unchanged.
        /// </summary>
        private void setShowInfoTextOnGarrisonedPiece(GameTime gameTime)
        {
            int count = 0;
            for (int i = 0; i != _piece.Location.Occupants.Count; ++i)
            {
                Piece p = _piece.Location.Occupants[i];
                if (p != _piece)
                {
                    if (count == _currentSelection)
                    {
                        setText(gameTime, String.Format("{4} [|(Men)|{0} |(Attack)|{1} |(Defense)|{2} |(Movement)|{3}] |(B)| to close menu", p.Health, p.Attack(), p.Defense(), p.Movement(), p.Name()));
                    }
                    count++;
                }
            }

        }

        /// <summary>
        /// Out-of-range indices, including -1 from an empty upgrade list, leave the text unchanged.
        /// </summary>
        private void setShowInfoPieceTextOnUpgrades(GameTime gameTime)
        {
            if (_currentSelection >= 0 && _currentSelection < _piece.Upgrades.Count)
            {
                setText(gameTime, String.Format("{0} |(B)| to close menu", _piece.Upgrades[_currentSelection].Settings.Name));
            }
        }

        /// <summary>
        /// Text for a recruit option: a full queue shows only the close prompt; otherwise it
        /// describes an affordable or unaffordable option with its cost and stats.
        /// </summary>
        private void setBuildPieceTextOnNewRecruits(GameTime gameTime)
        {
            if (_piece.racialAbleToRecruit().Count > 0)
            {
                if (_recruiting.Count >= Piece.MaxRecruits)
                {
                    setText(gameTime, "|(B)| to close menu");
                    return;
                }
                // Indexes without a range check, so _currentSelection must lie inside the list
                // whenever this row is selected.
                PieceSettings ps = _piece.racialAbleToRecruit()[_currentSelection];
                if (_race.IsAbleToRecruit(ps))
                {
                    setText(gameTime, String.Format("|(A)| to recruit {0} [|(Gold)|{1} |(Attack)|{2} |(Defense)|{3} |(Movement)|{4}] |(B)| to close menu", ps.Name, ps.RecruitmentCost, ps.Attack, ps.Defense, ps.Movement));
                }
                else
                {
                    setText(gameTime, String.Format("You cannot afford {0} [|(Gold)|{1} |(Attack)|{2} |(Defense)|{3} |(Movement)|{4}] |(B)| to close menu", ps.Name, ps.RecruitmentCost, ps.Attack, ps.Defense, ps.Movement));
                }
            }
            else
            {
                setText(gameTime, "There are no available recruitment options. |(B)| to close menu");
            }
        }

        /// <summary>
        /// Text for an upgrade option, where the queue-full case takes priority over every other
        /// message.
        /// </summary>
        private void setBuildPieceTextOnUpgrades(GameTime gameTime)
        {
            if (_piece.AvailableUpgrades.Count > 0)
            {
                if (_upgrading.Count >= Piece.MaxUpgrades)
                {
                    setText(gameTime, "|(B)| to close menu");
                    return;
                }
                PieceUpgradeSettings ps = _piece.AvailableUpgrades[_currentSelection].Settings;
                // An upgrade already owned or queued gets the "already has" message, whatever the
                // gold, as A does nothing for it.
                if (_race.IsAbleToUpgrade(ps) && !_piece.hasUpgrade(ps) && !hasMatchingBuildQueueEntry(ps))
                {
                    setText(gameTime, String.Format("|(A)| to upgrade {0} with {1} [|(Gold)|{2}] |(B)| to close menu", _piece.Name(), ps.Name, ps.UpgradeCost));
                } else if (_piece.hasUpgrade(ps) || hasMatchingBuildQueueEntry(ps))
                {
                    setText(gameTime, String.Format("{0} already has {1} |(B)| to close menu", _piece.Name(), ps.Name));
                }
                else
                {
                    setText(gameTime, String.Format("You cannot afford {0} [|(Gold)|{1}] |(B)| to close menu", ps.Name, ps.UpgradeCost));
                }
            }
            else
            {
                setText(gameTime, "There are no available upgrade options. |(B)| to close menu");
            }
        }

        /// <summary>
        /// Reached only while a queue row is selected, which the down move, the sideways jumps and
        /// the cancel path allow only for a non-empty queue; _currentRecruitingSelection must be in
        /// range here and in setBuildPieceTextOnUpgradeQueue.
        /// </summary>
        private void setBuildPieceTextOnRecruitmentQueue(GameTime gameTime)
        {
            PieceSettings ps = _recruiting[_currentRecruitingSelection].settings;
            setText(gameTime, String.Format("|(A)| to cancel recruitment of {0} [|(Gold)|{1} |(Attack)|{2} |(Defense)|{3} |(Movement)|{4}] |(B)| to close menu", ps.Name, ps.RecruitmentCost, ps.Attack, ps.Defense, ps.Movement));
        }

        private void setBuildPieceTextOnUpgradeQueue(GameTime gameTime)
        {
            PieceUpgradeSettings ps = _upgrading[_currentRecruitingSelection].Upgrade.Settings;
            setText(gameTime, String.Format("|(A)| to cancel {0} [|(Gold)|{1}] |(B)| to close menu", ps.Name, ps.UpgradeCost));
        }







        #endregion

        /// <summary>
        /// Closes the panel and hands input back to the map. The working queue lists are assigned
        /// back to the piece before _piece is cleared, so Piece must be set and Activate called
        /// again before the next Draw. The info block is replaced so the next opening starts empty,
        /// and the help line saved in Activate is restored.
        /// </summary>
        private IGuiControl returnControlToMapRenderer(GameTime gameTime)
        {

            _piece.RecruitingQueue = _recruiting;
            _piece.UpgradeQueue = _upgrading;
            _piece = null;
            _active = false;
            _enabled = false;
            _extendedInfoBlockItem = new ExtendedInfoBlock();
            _microhelp.setTextLineTwo(null, _microHelpLineTwoText);
            _mapRenderer.Activate(null);
            _mapRenderer.SetMode(MapRenderer.Mode.SelectPiece, null, null);
            _microhelp.BeNotifiedButtonJustPressed(Buttons.B, gameTime);
            return _mapRenderer;
        }

        /// <summary>
        /// True on the frame a button goes from down to up, so face buttons act on release.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scrolls the highlight source window down one pixel per call and wraps it to the top when
        /// its bottom reaches the texture's height; e.g. with a 128 px texture, Y runs from 0 to
        /// 95.
        /// </summary>
        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y += 1;
            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }
        #endregion

        #region Instance Variables


        /// <summary>
        /// True while this panel owns input; set by Activate and cleared when control returns to
        /// the map.
        /// </summary>
        private bool _active;
        /// <summary>
        /// The player's race, compared with the piece's race to decide friendliness and charged or
        /// refunded for queue changes.
        /// </summary>
        private Race _race;

        private Vector2 _position;
        private Vector2 _namePosition;
        private Vector2 _incomeLocation;
        private Vector2 _garrisonLocation;
        private Vector2 _iconLocation;
        private Vector2 _upgradedLocation;
        private Vector2 _upgradedIconLocation;
        private Vector2 _upgradesLocation;
        private Vector2 _upgradesIconLocation;
        private Vector2 _upgradesCurrentQueueLocation;
        private Vector2 _upgradesCurrentQueueIconLocation;
        private Vector2 _extendedInfoBlockLocation;
        private Texture2D _background;
        private Texture2D _infoPane;
        private Texture2D _highlight;
        private Texture2D _blank;
        private Texture2D _blankSelectionSurround;
        private Texture2D _healthBar;
        private Texture2D _healthRecharge;
        /// <summary>
        /// Panel area from setupCoordinates, from which every layout position is derived.
        /// </summary>
        private Rectangle _targetBackground;
        private Rectangle _highlightRectangle;
        /// <summary>
        /// Screen boxes built in Activate from summary components and drawn in ShowInfo and build
        /// mode respectively.
        /// </summary>
        private Rectangle _highlightRectangleInfo;
        private Rectangle _highlightRectangleBuild;

        private SpriteFont _font;
        private GamePadState _current;
        private GamePadState _previous;

        private MicroHelpControl _microhelp;
        private IGuiControl _cameFrom;
        private MapRenderer _mapRenderer;
        private Piece _piece;
        /// <summary>
        /// Second help line of the micro help, saved by Activate and restored on close.
        /// </summary>
        private string _microHelpLineTwoText;
        private Dictionary<string, Texture2D> _icons;
        private List<MicroHelpControl.TextComponent> _summaryComponents;
        /// <summary>
        /// Item index in an options row in build mode, and the only index in ShowInfo.
        /// </summary>
        private int _currentSelection;
        /// <summary>
        /// Item index in the recruiting or upgrade queue row, clamped whenever the selection enters
        /// a queue row.
        /// </summary>
        private int _currentRecruitingSelection;
        /// <summary>
        /// Together with _selectionOnNewRecruits, picks one cell of the two-by-two build grid:
        /// false is the left recruit column and true the right upgrade column. In ShowInfo, true
        /// means the settlement upgrades row.
        /// </summary>
        private bool _selectionOnUpgrades;
        /// <summary>
        /// True for the options rows and false for the queue rows; it stays true throughout
        /// ShowInfo.
        /// </summary>
        private bool _selectionOnNewRecruits = true;
        /// <summary>
        /// Working queues edited by A presses; they are the lists the piece handed out, assigned
        /// back to it on close.
        /// </summary>
        private List<Piece.BuildQueueEntry> _recruiting;
        private List<Piece.BuildQueueUpgradeEntry>  _upgrading;
        /// <summary>
        /// Game time of the last directional sample, used for the 0.2 s throttle.
        /// </summary>
        private TimeSpan _lastUpdateTime;
        private State _mode;
        /// <summary>
        /// Draw has a body only for ShowInfo and ChooseBuildPiece, and input handles only those two
        /// modes.
        /// </summary>
        private enum State {ShowInfo, ChooseBuildPiece, ChooseUpgrade, ShowIncomeDetail}
        /// <summary>
        /// Shows details of the item whose icon was last drawn selected; it is replaced with a
        /// fresh block on close.
        /// </summary>
        private ExtendedInfoBlock _extendedInfoBlockItem;
        #endregion

    }
}

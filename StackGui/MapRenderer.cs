/*
 * Draws a hex map and the pieces on it through SpriteBatch, and turns gamepad input into cursor
 * movement, zooming, piece selection, placement, movement and attacks. Screen placement is cached
 * in _dest, one rectangle per hex, which is rebuilt on zoom and shifted as a whole whenever the
 * current race's cursor hex leaves _targetRect. A mode field drives both input and drawing:
 * SelectPiece picks a stack, MovePiece tracks a start hex and a target, ProcessAttackPiece hands
 * the fight to an attack animation, and DisplayAttackResults returns to selection after two
 * seconds. Input handlers return the control that should take the next input, so the renderer can
 * hand over to settlement, army or building-queue panels and get control back through Activate.
 * _targetRect and the zoom limits come from scaleRequired, _dest and the screen origin from
 * setDestinationRectangles, and the per-race cursors from setInitialXandYandScale, while
 * MicroHelp, Font and the per-race panels are assigned from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackGameSettings;
using StackLog;
using PlayerType = StackGameSettings.MapSettings.PlayerType;


namespace StackGui
{
  internal class MapRenderer : IGuiControl, IDisposable
    {
    /// <summary>
    /// Returns the live dictionary rather than a copy, so panels that receive it through the
    /// setters below see every icon loaded into it and are affected when Dispose clears it.
    /// </summary>
    public Dictionary<string, Texture2D> Icons
    {
        get { return _icons; }
    }

    /// <summary>
    /// Chooses how far checkAndOffsetDestinationRectangles shifts the map: JustOnScreen moves the
    /// cursor hex only as far as the nearest edge of _targetRect, while CentreOnScreen uses the
    /// centre point of _targetRect as both the left and right limits, and as both top and bottom.
    /// </summary>
    public enum ScrollToCentre
    {
      JustOnScreen=0,
      CentreOnScreen=1
    }

    /// <summary>
    /// The per-race panels are looked up with the dictionary indexer, so each race must have its
    /// panel set through the matching setter before X, Y, the shoulder buttons or Start are pressed
    /// on its turn, or the lookup throws.
    /// </summary>
    public SettlementControl settlementControl(Race r) { return _settlementControl[r]; }
    /// <summary>
    /// Besides storing the panel, hands it the shared icon dictionary so panel and map draw from
    /// the same set of icons.
    /// </summary>
    public void settlementControl(Race r, SettlementControl value) { _settlementControl[r] = value; value.Icons = _icons; }
    public ArmyDisplayControl armyDisplayControl(Race r) { return _armyDisplayControl[r]; }
    public void armyDisplayControl(Race r, ArmyDisplayControl value) { _armyDisplayControl[r] = value; value.Icons = _icons; }
    public BuildingQueueControl buildingQueueControl(Race r) { return _buildingQueueControl[r]; }
    public void buildingQueueControl(Race r, BuildingQueueControl value) { _buildingQueueControl[r] = value; value.Icons = _icons; }

    public List<Piece> Selected { get { return _selectedPieces; } }
    public Rectangle ControlRectangle { get { return _targetRect; } }

    /// <summary>
    /// Current zoom factor applied to every hex and icon; zoomIn and zoomOut change it in steps of
    /// 0.05 within _minScale and _maxScale.
    /// </summary>
    private float _scale = 1f;
    private float _minScale=1;
    private float _maxScale = 1;
    /// <summary>
    /// A hex cell in the hex texture is 64 by 56 pixels at scale 1; columns sit 48 pixels apart,
    /// which is this width less offsetWidth, so neighbouring columns overlap by 16 pixels.
    /// </summary>
    private const int baseWidth = 64;
    private const int offsetWidth = 16;
    private const int baseHeight = 56;
    private const int baseHeightDiv2 = 28;
    private Texture2D _hexTexture, _blank, _arrowTexture, _arrowTextureInside,_arrowTextureHighlight;
    private Texture2D _attackHighlight, _defendHighlight;
    private Rectangle _arrowSourceRect,_arrowHighlightSourceRect;
    private Vector2 _arrowOrigin;
    private Dictionary<string, Texture2D> _icons;
    /// <summary>
    /// Source rectangles into the hex texture, indexed by terrain value for base hexes and by fixed
    /// indices for the cursor, ownership overlay and placement states.
    /// </summary>
    private Rectangle[] _rectangle;
    private Map _map;
    /// <summary>
    /// Screen rectangle of every hex, indexed as [column][row]; drawing, scroll checks and the move
    /// arrow all read it, and it has to be rebuilt whenever the scale or screen origin changes.
    /// </summary>
    private Rectangle[][] _dest;
    private Rectangle _targetRect;
    private bool _active;
    /// <summary>
    /// Centre of a 64 by 56 hex cell, used as the rotation and scaling origin when the pulsing
    /// cursor is drawn at a hex centre.
    /// </summary>
    private Vector2 _origin = new Vector2(baseWidth / 2, baseHeight / 2);
    private Vector2 _originIcon = new Vector2(baseWidth / 2, baseWidth / 2);
    private MicroHelpControl _microHelp;
    private IGuiControl _cameFrom;
    private Piece _activePiece;
    /// <summary>
    /// Cursor column and row kept separately for each race, so every race returns to its own cursor
    /// hex when its turn comes round; most lookups index these with _map.WhosTurn.
    /// </summary>
    private Dictionary<Race, int> _x, _y;
    /// <summary>
    /// _startx and _starty hold the hex a selected stack moves from, captured on entering
    /// MovePiece; _currentRectangle is both the cursor's source-rectangle index and a flag, where
    /// 11 and 12 let A or X carry out a move or attack and draw the arrow, and 13 blocks them.
    /// </summary>
    private int _startx, _starty, _currentRectangle;
    private Mode _mode=Mode.SelectPiece;
    private bool _selected;
    private List<Piece> _selectedPieces;
    private GamePadState _current, _previous;
    private float _rotation;
    private Vector2 _positionOnScreen,_originAttackHighlight;
    /// <summary>
    /// Game time in seconds of the last cursor step, used to throttle stick and D-pad repeats;
    /// processAttackAnimationResults reuses it as the start of the two-second results display.
    /// </summary>
    private float _lastUpdateTime;
    private IPieceOwner _pieceOwner;
    private SpriteFont _font;
    private AttackAnimation _attackAnimation;
    private Dictionary<Race, SettlementControl> _settlementControl;
    private Dictionary<Race, ArmyDisplayControl> _armyDisplayControl;
    private Dictionary<Race, BuildingQueueControl> _buildingQueueControl;
    private bool _showDebug;


    /// <summary>
    /// Only the per-race dictionaries are created here, empty; the panels, the cursors, MicroHelp
    /// and Font are all filled in later, and both input and SetMode dereference _microHelp.
    /// </summary>
    public MapRenderer(Map map, ContentManager content)
    {
      _map = map;
      _hexTexture = content.Load<Texture2D>("textures/hexes");
      _blank = content.Load<Texture2D>("textures/icons/blank");
      _arrowTexture = content.Load<Texture2D>("textures/arrow2");
      _arrowTextureHighlight = content.Load<Texture2D>("textures/arrow2highlight");
      _arrowTextureInside = content.Load<Texture2D>("textures/arrow2inside");
      _attackHighlight = content.Load<Texture2D>("textures/icons/attack_highlight");
      _defendHighlight = content.Load<Texture2D>("textures/icons/defend_highlight");
      this._icons = new Dictionary<string, Texture2D>(10);
      MicroHelpControl.addIconsToDictionary(content, this._icons);
      this.setSourceRectangles();
      // Replaces the field initialiser with the real centre of the blank icon, so piece icons
      // scale and centre around their own middle.
      _originIcon = new Vector2(_blank.Width/2,_blank.Height/2);
      _selectedPieces = new List<Piece>(10);
      _attackAnimation = new AttackAnimation( _icons, content.Load<SpriteFont>("fonts/shruti36"));
      // Sized by race count as a capacity only; no entries exist until the setters or
      // setInitialXandYandScale add them.
      _settlementControl = new Dictionary<Race, SettlementControl>(map.Race.Count);
      _armyDisplayControl = new Dictionary<Race, ArmyDisplayControl>(map.Race.Count);
      _buildingQueueControl = new Dictionary<Race, BuildingQueueControl>(map.Race.Count);
      _x = new Dictionary<Race, int>(map.Race.Count);
      _y = new Dictionary<Race, int>(map.Race.Count);
      _originAttackHighlight = new Vector2(_attackHighlight.Width / 2, _attackHighlight.Height / 2);
    }

    /// <summary>
    /// Stores the screen origin for later rebuilds and computes one rectangle per hex from it;
    /// unlike resetDestinationRectangles it does not scroll to keep the cursor visible.
    /// </summary>
    public void setDestinationRectangles(Vector2 positionOnScreen, float scale)
    {
      _positionOnScreen = positionOnScreen;
      _dest = new Rectangle[_map.Width][];
      for (int i = 0; i != _map.Width; i++)
      {
        _dest[i] = new Rectangle[_map.Height];
        for (int j = 0; j != _map.Height; j++)
        {
          _dest[i][j] = this.correctDestinationRectangle(i, j, positionOnScreen,scale);
        }
      }
      // Multiplying and dividing by 56f leaves the scale as it was or one float step off.
      this._scale = scale * 56f / 56f;
    }

    /// <summary>
    /// Rebuilds every hex rectangle from the stored origin and current _scale, then shifts the
    /// whole map if the current race's cursor hex is no longer inside _targetRect; zoomIn, zoomOut
    /// and setAttackText call this.
    /// </summary>
    public void resetDestinationRectangles(ScrollToCentre scrollBehaviour)
    {
      _dest = new Rectangle[_map.Width][];
      for (int i = 0; i != _map.Width; i++)
      {
        _dest[i] = new Rectangle[_map.Height];
        for (int j = 0; j != _map.Height; j++)
        {
          _dest[i][j] = this.correctDestinationRectangle(i, j, _positionOnScreen,_scale);
        }
      }
      this.checkAndOffsetDestinationRectangles(scrollBehaviour);
    }

    /// <summary>
    /// Uses strict comparisons, so a hex whose edge lies exactly on an edge of _targetRect already
    /// counts as off screen and triggers a scroll.
    /// </summary>
    private bool scrollRequired()
    {
      int column = this._x[this._map.WhosTurn];
      int row = this._y[this._map.WhosTurn];
      bool onScreen = this._dest[column][row].Left > this._targetRect.Left && this._dest[column][row].Right < this._targetRect.Right &&
                  this._dest[column][row].Top > this._targetRect.Top && this._dest[column][row].Bottom < this._targetRect.Bottom;
      return !onScreen;
    }

    /// <summary>
    /// Works out one offset from the cursor hex and adds it to every rectangle, so the map moves
    /// rigidly. With CentreOnScreen and a centre X of 640, a hex spanning 900 to 966 fails the Left
    /// test, passes the Right test, and gets offset 640 - 966 = -326, ending with its right edge on
    /// the centre line.
    /// </summary>
    private void checkAndOffsetDestinationRectangles(ScrollToCentre scrollBehaviour)
    {
      if (scrollRequired())
      {
        int column = this._x[this._map.WhosTurn];
        int row = this._y[this._map.WhosTurn];
        Vector2 offset = Vector2.Zero;
        int left = scrollBehaviour == ScrollToCentre.JustOnScreen ? this._targetRect.Left : this._targetRect.Center.X;
        int right = scrollBehaviour == ScrollToCentre.JustOnScreen ? this._targetRect.Right : this._targetRect.Center.X;
        int top = scrollBehaviour == ScrollToCentre.JustOnScreen ? this._targetRect.Top : this._targetRect.Center.Y;
        int bottom = scrollBehaviour == ScrollToCentre.JustOnScreen ? this._targetRect.Bottom : this._targetRect.Center.Y;
        if (this._dest[column][row].Left < left)
          offset.X = left - this._dest[column][row].Left;
        else if (this._dest[column][row].Right > right)
          offset.X = right - this._dest[column][row].Right;
        if (this._dest[column][row].Top < top)
          offset.Y = top - this._dest[column][row].Top;
        else if (this._dest[column][row].Bottom > bottom)
          offset.Y = bottom - this._dest[column][row].Bottom;
        // The offset is applied to all hexes, not only the cursor hex, so relative positions of
        // the whole map stay intact.
        for (int i = 0; i != this._map.Width; ++i)
        {
          for (int j = 0; j != this._map.Height; ++j)
          {
            this._dest[i][j].X += (int) offset.X;
            this._dest[i][j].Y += (int) offset.Y;
          }
        }
      }
    }

    /// <summary>
    /// Fills all 18 slots with 64 by 56 cells stacked down the left column, then overwrites slots 0
    /// to 5 with cells four times larger taken from two further columns. Slot 2, for example,
    /// becomes (256, 448, 256, 224), and slot 5 becomes (512, 224, 256, 224).
    /// </summary>
    private void setSourceRectangles()
    {
      this._rectangle = new Rectangle[18];
      for (int index = 0; index != 18; ++index)
        this._rectangle[index] = new Rectangle(0, baseHeight * index, baseWidth, baseHeight);
      for (int index = 0; index != 4; ++index)
        this._rectangle[index] = new Rectangle(baseWidth * 4, baseHeight * index * 4, baseWidth * 4, baseHeight * 4);
      for (int index = 4; index != 6; ++index)
        this._rectangle[index] = new Rectangle(baseWidth * 8, baseHeight * (index - 4) * 4, baseWidth * 4, baseHeight * 4);

      // The arrow sheet holds two 56 by 44 frames side by side; the origin sits at the left edge,
      // halfway down, so a rotated arrow starts at the start hex centre.
      this._arrowSourceRect = new Rectangle(0, 0,56,44);
      this._arrowHighlightSourceRect = new Rectangle(56, 0, 56, 44);
      this._arrowOrigin = new Vector2(0, _arrowTexture.Height / 2);

    }

    /// <summary>
    /// Steps the highlight frame one pixel to the left each call and wraps from 0 back to 56, so X
    /// cycles through 56, 55, down to 1 and round again.
    /// </summary>
    private void moveArrowSourceRect()
    {
      this._arrowHighlightSourceRect.X = this._arrowHighlightSourceRect.X - 1;
      if (this._arrowHighlightSourceRect.X == 0)
      {
        this._arrowHighlightSourceRect.X = 56;
      }
    }

    /// <summary>
    /// Places column i at 48 pixels per column and row j at 56 pixels per row, both scaled, and
    /// drops even columns half a row. For i=2, j=1, origin (10,20) and scale 1.5: x=154,
    /// y=104+42=146, size 96 by 84; Inflate(2,2) then gives (152,144,100,88), a two-pixel overlap
    /// that hides seams between hexes.
    /// </summary>
    private Rectangle correctDestinationRectangle(int i, int j, Vector2 positionOnScreen, float scale)
    {
      int originX = (int)positionOnScreen.X;
      int originY = (int)positionOnScreen.Y;
      int columnSpacing = 48;
      int x = (int)(originX + (i * columnSpacing * scale));
      int y = (int)(originY + (j * baseHeight * scale));
      if (i % 2 == 0)
        y += (int)((baseHeight / 2) * scale);
      Rectangle destinationRectangle = new Rectangle(x, y, (int)((double)baseWidth * (double)scale), (int)((double)baseHeight * (double)scale));
      destinationRectangle.Inflate(2, 2);
      return destinationRectangle;
    }

    /// <summary>
    /// Casts the hex's terrain to int and uses it directly as an index into the source rectangle
    /// table.
    /// </summary>
    private Rectangle? correctSourceRectangle(int i, int j)
    {
      return this._rectangle[(int) this._map.hex(i, j).Terrain];
    }

    private Rectangle? correctRaceSourceRectangle(int i, int j)
    {
      return this._rectangle[14];
    }

    /// <summary>
    /// Picks the cursor image: while placing, slot 9 where deployment is allowed and slot 10 where
    /// it is not; while moving, whatever setTextOnHexMovePiece left in _currentRectangle; otherwise
    /// slot 8.
    /// </summary>
    private Rectangle? correctSelectedSourceRectangle(int i, int j)
    {
      switch (this._mode)
      {
        case Mode.PlacePiece:
          return !_map.hex(i, j).IsDeployAllowed(_map.WhosTurn) ? this._rectangle[10] : this._rectangle[9];
        case Mode.MovePiece:
          return this._rectangle[this._currentRectangle];
        default:
          return this._rectangle[8];
      }
    }

    private Rectangle? correctPlacePieceSourceRectangle(int i, int j)
    {
      return this._rectangle[9];
    }

    /// <summary>
    /// Full map size in pixels at the given scale, placed at (0,0); it counts Height rows without
    /// the half-row shift of even columns.
    /// </summary>
    private Rectangle rectangleRequired(float scale)
    {
      return new Rectangle(0, 0, (int)((double) (this._map.Width * baseWidth) * (double) scale), (int)((double) (this._map.Height * baseHeight) * (double) scale));
    }

    /// <summary>
    /// Picks the largest scale at which the map fits the given area, rewrites targetRect to the
    /// map's pixel size at (0,0) and keeps the original corner in _targetRect. For a 1280 by 720
    /// area and a 20 by 12 map: width scale 1280/1280 = 1.0, height scale 720/728 ≈ 0.989, so
    /// fitScale ≈ 0.989, min zoom is that value and max zoom is 4.
    /// </summary>
    public float scaleRequired(ref Rectangle targetRect)
    {
      var targetX = targetRect.X;
      var targetY = targetRect.Y;
      float widthScale = (float) targetRect.Width/(float) (this._map.Width*baseWidth);
      // Counts one row more than the map has, which leaves room for the half-row downward shift of
      // even columns.
      float heightScale = (float) targetRect.Height/(float) ((this._map.Height + 1)*baseHeight);
      float fitScale = Math.Min(widthScale, heightScale);
      targetRect = this.rectangleRequired(fitScale);
      // Both branches give the same limits: the fit scale is the minimum zoom, and the maximum is
      // 4 or the fit scale if that is larger.
      if (fitScale > 1.0)
      {
        this._minScale = fitScale;
        this._maxScale = Math.Max(4f, fitScale);
      }
      else 
      {
        this._maxScale = 4f;
        this._minScale = fitScale;
      }
      this._targetRect = targetRect;
      this._targetRect.X = targetX;
      this._targetRect.Y = targetY;
      // Parks the attack animation horizontally centred and 32 pixels above the bottom of the map
      // area, spanning its full width.
      _attackAnimation.Centre = new Vector2(_targetRect.Center.X, _targetRect.Bottom - 32);
      _attackAnimation.TotalWidth = _targetRect.Width;
      return fitScale;
    }

    public bool IsEnabled()
    {
      return true;
    }

    public void Enable(bool newValue)
    {
    }

    public bool IsActive()
    {
      return this._active;
    }

    /// <summary>
    /// Resetting _lastUpdateTime lets the first stick or D-pad input after activation move the
    /// cursor at once, and the map recentres on the cursor if it scrolled out of view while another
    /// control had input.
    /// </summary>
    public void Activate(IGuiControl cameFrom)
    {
      this._active = true;
      this._cameFrom = cameFrom;
      this._lastUpdateTime = 0.0f;
      // Keeps a selection that survives from before, for example one made through the army panel,
      // marked as selected on return.
      this._selected = this._selectedPieces.Count > 0;
      if (scrollRequired())
      {
        this.resetDestinationRectangles(ScrollToCentre.CentreOnScreen);
      }
    }

    /// <summary>
    /// Used while an attack plays out: triggers still zoom, and each face button press goes both to
    /// the help text and to the attack animation, but no map action is taken.
    /// </summary>
    internal void ProcessAttackAnimationGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
    {
      this._current = current;
      this._previous = previous;
      this.processTriggers();

      if (this.buttonJustPressed(Buttons.B))
      {
        _microHelp.BeNotifiedButtonJustPressed( Buttons.B, gameTime);
        _attackAnimation.BeNotifiedButtonJustPressed(Buttons.B, gameTime);
      }

      if (this.buttonJustPressed(Buttons.A))
      {
        _microHelp.BeNotifiedButtonJustPressed( Buttons.A, gameTime);
        _attackAnimation.BeNotifiedButtonJustPressed(Buttons.A, gameTime);
      }

      if (this.buttonJustPressed(Buttons.X))
      {
        _microHelp.BeNotifiedButtonJustPressed( Buttons.X, gameTime);
        _attackAnimation.BeNotifiedButtonJustPressed(Buttons.X, gameTime);
      }

      if (this.buttonJustPressed(Buttons.Y))
      {
        this._microHelp.BeNotifiedButtonJustPressed( Buttons.Y, gameTime);
        this._attackAnimation.BeNotifiedButtonJustPressed(Buttons.Y, gameTime);
      }

    }



    /// <summary>
    /// Returns the control that should get the next input: this renderer, the control it was
    /// activated from, a panel it has just activated, or null when the right shoulder is pressed.
    /// Button branches are exclusive in the order B, A, X, Y, shoulders, Start, and cursor movement
    /// is processed after them on every call in the three map modes.
    /// </summary>
    public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
    {
      IGuiControl nextControl = this;
      this._current = current;
      this._previous = previous;
      this.processTriggers();
      if (this._mode == Mode.MovePiece || this._mode == Mode.PlacePiece || this._mode == Mode.SelectPiece)
      {
        if (this.buttonJustPressed(Buttons.B))
        {
          // B leaves the renderer only while placing a piece; in MovePiece it drops the selection
          // through SetMode(SelectPiece), and in SelectPiece it does nothing.
          if (this._cameFrom != null && this._mode == Mode.PlacePiece)
          {
            this._active = false;
            this._cameFrom.Activate(this);
            this._microHelp.BeNotifiedButtonJustPressed( Buttons.B, gameTime);
            nextControl = this._cameFrom;
            SoundManager.Instance().PlaySound("menu_back");
          }
          else if (this._mode == Mode.MovePiece)
          {
            SetMode( Mode.SelectPiece,null,null);
          }
        }
        else if (this.buttonJustPressed(Buttons.A))
        {
          this._microHelp.BeNotifiedButtonJustPressed( Buttons.A, gameTime);
          switch (this._mode)
          {
            case Mode.ProcessAttackPiece:
              break;
            case Mode.PlacePiece:
              this.processPlacePiece(gameTime);
              // processPlacePiece clears _activePiece only when the hex allows deployment, so a
              // rejected placement keeps the renderer in PlacePiece and the piece in its owner.
              if (this._activePiece == null)
              {
                SoundManager.Instance().PlaySound("menu_select");
                this._active = false;
                this._cameFrom.Activate(this);
                nextControl = this._cameFrom;
              }
              break;
            case Mode.SelectPiece:
              this.processSelectPieces(gameTime);
              break;
            case Mode.MovePiece:
              // A moves or attacks only when every selected piece can still move; when some are
              // spent, A plays the back sound and the partial move is left to X.
              List<Piece> pieces = this.anyPiecesCanMoveMore(this._selectedPieces);
              if (pieces.Count == this._selectedPieces.Count)
              {
                SoundManager.Instance().PlaySound("menu_select");
                this.processMovePieces(gameTime);
              }
              else
              {
                SoundManager.Instance().PlaySound("menu_back");
              }
              break;
          }
        }
        else if (this.buttonJustPressed(Buttons.X))
        {
          SoundManager.Instance().PlaySound("menu_select");
          this._microHelp.BeNotifiedButtonJustPressed( Buttons.X, gameTime);
          switch (this._mode)
          {
            case Mode.ProcessAttackPiece:
            case Mode.PlacePiece:
              break;
            case Mode.SelectPiece:
              this._microHelp.BeNotifiedButtonJustPressed( Buttons.X, gameTime);
              var actualOccupants = this.getSelectedHexOccupantsForCurrentRace();
              if (actualOccupants.Count > 0)
              {
                // The army panel gets the first occupant and the live selection list, so
                // selections made there are seen here when it hands control back.
                ArmyDisplayControl armyDisplay = this._armyDisplayControl[this._map.WhosTurn];
                armyDisplay.Piece = actualOccupants[0];
                armyDisplay.SelectionCollection = this._selectedPieces;
                armyDisplay.Activate(this);
                this._active = false;
                nextControl = armyDisplay;
              }

              break;
            case Mode.MovePiece:
              // X carries out a partial move only onto a move target (slot 12) and only when some
              // selected pieces are out of moves; a full stack has to use A instead.
              if (this._currentRectangle == 12)
              {
                var movingPieces = this.anyPiecesCanMoveMore(this._selectedPieces);
                if (movingPieces.Count != this._selectedPieces.Count)
                {
                  this.processMovePieces(gameTime);
                }
              }
              break;
          }
        }
        else if (this.buttonJustPressed(Buttons.Y))
        {
          SoundManager.Instance().PlaySound("menu_select");
          this._microHelp.BeNotifiedButtonJustPressed( Buttons.Y, gameTime);
          // Y opens the current race's settlement panel for whatever settlement is on the cursor
          // hex, whichever race owns it.
          Hex.OccupancyStatus occupyStatus = this.getSelectedHexForCurrentRace().status();
          if (occupyStatus.HasSettlement)
          {
            SettlementControl settlementPanel = this._settlementControl[this._map.WhosTurn];
            settlementPanel.Piece = occupyStatus.Settlement;
            settlementPanel.Activate(this);
            this._active = false;
            nextControl = settlementPanel;
          }
        }
        else if (this.buttonJustPressed(Buttons.RightShoulder))
        {
          nextControl = null;
        }
        else if (this.buttonJustPressed(Buttons.LeftShoulder))
        {
          SoundManager.Instance().PlaySound("menu_select");
          this._active = false;
          this._buildingQueueControl[this._map.WhosTurn].Activate(this);
          this._microHelp.BeNotifiedButtonJustPressed( Buttons.LeftShoulder, gameTime);
          nextControl = this._buildingQueueControl[this._map.WhosTurn];
        }
        else if (this.buttonJustPressed(Buttons.Start))
        {
          SoundManager.Instance().PlaySound("menu_select");
          this._active = false;
          this._buildingQueueControl[this._map.WhosTurn].Activate(this);
          this._microHelp.BeNotifiedButtonJustPressed( Buttons.Start, gameTime);
          // Start opens the building queue and immediately forwards this frame's pad state to it,
          // returning whatever control the queue picks.
          nextControl = this._buildingQueueControl[this._map.WhosTurn].ProcessGamePadState(gameTime, current, previous);
        }
        processDPadandThumbSticks(gameTime, current);
      }
      else if (this._mode == Mode.ProcessAttackPiece)
      {
        //UI is still active
        this.ProcessAttackAnimationGamePadState(gameTime, current, previous);
      }

      return nextControl;
    }

    private List<Piece> getSelectedHexOccupantsForCurrentRace()
    {
      return this._map.hex(this._x[this._map.WhosTurn], this._y[this._map.WhosTurn]).Occupants;
    }

    private Hex getSelectedHexForCurrentRace()
    {
      return this._map.hex(this._x[this._map.WhosTurn], this._y[this._map.WhosTurn]);
    }

    /// <summary>
    /// Both triggers are read every call with no throttle, so holding one changes the zoom by 0.05
    /// each frame, and holding both zooms in and then out in the same call.
    /// </summary>
    private void processTriggers()
    {
      if (this._current.Triggers.Left > 0.0)
        this.zoomIn();
      if (this._current.Triggers.Right <= 0.0)
        return;
      this.zoomOut();
    }

    /// <summary>
    /// Allows at most one cursor step per 0.2 seconds of game time. The stick counts only beyond
    /// 0.4 in either direction, the D-pad is read afterwards so it overrides the stick, and pushing
    /// up gives y = -1 so the row index falls.
    /// </summary>
    private void processDPadandThumbSticks(GameTime gameTime, GamePadState current)
    {
      float repeatDelay = 0.2f;
      int x, y;
      if (gameTime.TotalGameTime.TotalSeconds - _lastUpdateTime <= repeatDelay) return;//SlowDown
      x = 0;
      y = 0;
      if (current.ThumbSticks.Left.X < -0.4) x = -1;
      if (current.ThumbSticks.Left.X > 0.4) x = 1;
      if (current.ThumbSticks.Left.Y < -0.4) y = 1;
      if (current.ThumbSticks.Left.Y > 0.4) y = -1;
      if (current.IsButtonDown(Buttons.DPadLeft)) x = -1;
      if (current.IsButtonDown(Buttons.DPadRight)) x = 1;
      if (current.IsButtonDown(Buttons.DPadUp)) y = -1;
      if (current.IsButtonDown(Buttons.DPadDown)) y = 1;
      int column = this._x[this._map.WhosTurn] + x;
      int row =this._y[this._map.WhosTurn] + y;


      // The clamped column and row are computed but not used. The actual step goes through
      // HexAtOffset, and a null result leaves the cursor where it was.
      if (column < 0) column = 0;
      if (row < 0) row = 0;
      if (column >= this._map.Width) column = this._map.Width - 1;
      if (row >= this._map.Height) row = this._map.Height - 1;
      if (x != 0 || y != 0)
      {
        // The neighbour is found by the hex itself rather than by adding x and y to the indices;
        // when a neighbour exists the cursor moves there and the map scrolls just enough to keep
        // it visible.
        Hex hex = this.getSelectedHexForCurrentRace().HexAtOffset(x, y);
        if (hex != null)
        {
          this._x[this._map.WhosTurn] = hex.X;
          this._y[this._map.WhosTurn] = hex.Y;
          this.checkAndOffsetDestinationRectangles(ScrollToCentre.JustOnScreen);
        }
        // Help text and the repeat timer are refreshed whenever a direction is held, even if no
        // neighbouring hex was found.
        this.setTextOnHexBasedOnMode();
        this._lastUpdateTime = (float)gameTime.TotalGameTime.TotalSeconds;
      }
    }

    /// <summary>
    /// The limit is checked before the step, then the rectangles are rebuilt and the cursor kept on
    /// screen whether or not the scale changed.
    /// </summary>
    private void zoomOut()
    {
      if (this._scale > this._minScale)
        this._scale -= 0.05f;
      this.resetDestinationRectangles(ScrollToCentre.JustOnScreen);
    }

    private void zoomIn()
    {
      if (this._scale < this._maxScale)
        this._scale += 0.05f;
      this.resetDestinationRectangles(ScrollToCentre.JustOnScreen);
    }

    /// <summary>
    /// Selects only when the cursor hex holds at least one destroyable piece and its first occupant
    /// belongs to the current race; non-destroyable pieces such as settlements are left out, and
    /// the selection becomes a new list before MovePiece records the start hex.
    /// </summary>
    private void processSelectPieces(GameTime gameTime)
    {
      List<Piece> occupants = this.getSelectedHexOccupantsForCurrentRace();
      int destroyableCount = destroyablePieceCount(occupants);
      if (destroyableCount > 0 && occupants.Count > 0 && occupants[0].Race == this._map.WhosTurn)
      {
        this._selected = true;
        this._selectedPieces = new List<Piece>(destroyableCount);
        foreach (Piece piece in occupants)
        {
          if (piece.Settings.CanBeDestroyedInAttack)
            this._selectedPieces.Add(piece);
        }
        this.SetMode( Mode.MovePiece,null,null);
      }

      // The sound reflects whether any selection exists after the call, so an earlier selection
      // that is still held gets the select sound even if this hex selected nothing.
      if (this._selectedPieces != null && this._selectedPieces.Count > 0)
      {

        SoundManager.Instance().PlaySound("menu_select");
      }
      else {

        SoundManager.Instance().PlaySound("menu_back");

      }
    }

    /// <summary>
    /// Acts only when setTextOnHexMovePiece marked the cursor hex as a move or attack target. An
    /// empty or friendly target gets every selected piece that can still move, and then MovePiece
    /// is entered again so the start hex becomes the new position and the selection is kept.
    /// </summary>
    private void processMovePieces(GameTime gameTime)
    {
      if (_currentRectangle == 11 || _currentRectangle == 12)
      {
        List<Piece> occupants = getSelectedHexOccupantsForCurrentRace();
        int destroyablePieceCount = this.destroyablePieceCount(occupants);
        // The || short-circuits, so an empty hex never reaches occupants[0]; an occupied hex of
        // another race with destroyable pieces goes to an attack.
        if (destroyablePieceCount == 0 || occupants[0].Race == this._map.WhosTurn)
        {
          foreach (Piece p in this._selectedPieces)
          {
            if (p.IsAbleToMove())
            {
              p.assignTo(getSelectedHexForCurrentRace());
            }
          }
          SetMode(Mode.MovePiece, null, null);
        }
        else 
        {
          processAttack(gameTime,_selectedPieces, occupants);
        }
      }
    }

    /// <summary>
    /// Needs at least one attacker, since the first attacker's race starts the attack; entering
    /// ProcessAttackPiece then sets the attack text and hands the two lists to the animation.
    /// </summary>
    public void processAttack(GameTime gameTime,List<Piece> attackers, List<Piece> defenders)
    {
      attackers[0].Race.beginAttack(attackers, defenders);
      SetMode(Mode.ProcessAttackPiece, null, null);
    }

    /// <summary>
    /// Needs a piece set through SetMode(PlacePiece); on success the piece is put on the hex, taken
    /// from its owner, and both references are cleared to show placement is done.
    /// </summary>
    private void processPlacePiece(GameTime gameTime)
    {

      Hex hex = this.getSelectedHexForCurrentRace();
      if (hex.IsDeployAllowed(this._map.WhosTurn))
      {
        this._activePiece.assignTo(hex);
        this._pieceOwner.removePiece(this._activePiece);
        this._activePiece = null;
        this._pieceOwner = null;
      }
    }

    /// <summary>
    /// Returns true only when the button was down in the previous state and is up in the current
    /// one, so actions fire when a button is released, not when it is pressed.
    /// </summary>
    private bool buttonJustPressed(Buttons buttons)
    {
        if (!this._current.IsButtonUp(buttons) || !this._previous.IsButtonDown(buttons))
            return false;
        return true;
    }

    public void ProcessClick(GameTime gameTime, Vector2 position)
    {
    }

    public Vector2 Position
    {
      get { return Vector2.Zero; }
      set { }
    }

    /// <summary>
    /// Hexes are drawn before pieces so icons and labels sit on top; afterwards the mode decides
    /// whether the attack animation is drawn or the results display is timed out.
    /// </summary>
    public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
      DrawHexes(spriteBatch);
      DrawPieces(gameTime,spriteBatch);
      switch (_mode)
      {
        case Mode.ProcessAttackPiece:
          this.SetMode(Mode.ProcessAttackPiece,null,null);
          DrawAttackAnimationDetails(gameTime, spriteBatch);
          break;
        case Mode.DisplayAttackResults:
          // The results stay on screen for two seconds after processAttackAnimationResults stored
          // the time, then SelectPiece clears the selection and checks for a win.
          if (gameTime.TotalGameTime.TotalSeconds > _lastUpdateTime + 2)
          {
            this.SetMode(Mode.SelectPiece,null,null);
          }
          break;
          
      }
    }


    /// <summary>
    /// Highlights only the first attacker's and the first defender's hexes, so both lists must be
    /// non-empty while an attack plays; the animation reports when it has finished and only then
    /// are the results applied.
    /// </summary>
    private void DrawAttackAnimationDetails(GameTime gameTime, SpriteBatch spriteBatch)
    {

      this.DrawPiecesInvolvedInAttackMapAnimation(gameTime, spriteBatch, _map.WhosTurn.Attackers[0], _map.WhosTurn.Defenders[0]);
      bool finished = this._attackAnimation.Draw(gameTime, spriteBatch);
      if (_map.WhosTurn.PlayerType == PlayerType.HUMAN)
      {
        //player is not AI so computer cannot change queue!!
        _buildingQueueControl[_map.WhosTurn].supressDrawingOneFrame();
      }
      if (finished)
      {
        processAttackAnimationResults(gameTime);
      }
    }

    /// <summary>
    /// Takes the losses from the animation, kills those pieces and credits the kills. If no
    /// destroyable defender remains, the living non-settlement attackers move onto the defenders'
    /// hex; otherwise every attacker has its moved amount increased. Finally it enters
    /// DisplayAttackResults, ends the attack and starts the two-second timer.
    /// </summary>
    private void processAttackAnimationResults(GameTime gameTime)
    {
      List<Piece> attackersToRemove = new List<Piece>(10);
      List<Piece> defendersToRemove = new List<Piece>(10);
      _attackAnimation.result(ref attackersToRemove, ref defendersToRemove);
      
      _microHelp.setText(null, String.Format("Attackers |(Attack)| lose {0} pieces, defenders |(Defense)| lose {1} pieces", attackersToRemove.Count, defendersToRemove.Count));
      // The defenders' hex is read from the first defender before any piece is marked dead, and
      // the surviving attackers move there later.
      Hex hexWhereDefendingPieceWasKilled = _map.WhosTurn.Defenders[0].Location;
      foreach (Piece p in attackersToRemove)
      {
        p.BecomeDead();
        Race raceKilled = p.Race;
        Race raceGettingKill = raceKilled.Map.otherRace(raceKilled);
        // Each dead piece scores a kill for the side that otherRace returns: the human race for
        // an AI piece, the AI race otherwise. One kill is counted per piece.
        raceGettingKill.statistics().Kills = raceGettingKill.statistics().Kills+1;
      }
      foreach (Piece p in defendersToRemove)
      {
        p.BecomeDead();
        Race raceKilled = p.Race;
        Race raceGettingKill = raceKilled.Map.otherRace(raceKilled);
        raceGettingKill.statistics().Kills = raceGettingKill.statistics().Kills+1;
      }
      //Take left over pieces and move them onto the defenders HEX.
      int defendingPieceCount = destroyablePieceCount(_map.WhosTurn.Defenders);
      if (defendingPieceCount == 0 && _map.WhosTurn.Attackers.Count>0)
      {
        // Iterating over a copy means any change that assignTo makes to the Attackers list cannot
        // disturb this loop.
        var remainingAttackers = _map.WhosTurn.Attackers.ToList();
        foreach (Piece p in remainingAttackers)
        {
          if (p.IsAlive && p.IsSettlement==false)
          {
            p.assignTo(hexWhereDefendingPieceWasKilled);
          }
        }
      }
      else
      {
        foreach (Piece p in _map.WhosTurn.Attackers)
        {
          p.incrementMovedAmount();
        }
      }
      this.SetMode(Mode.DisplayAttackResults,null,null);
      this._map.WhosTurn.stopAttack();
      this._lastUpdateTime = (float)gameTime.TotalGameTime.TotalSeconds;

    }

    /// <summary>
    /// Helper method.
    /// </summary>
    /// <remarks>Only pieces that can be destroyed in attack are counted, all other counted at zero.</remarks>
    private int destroyablePieceCount(List<Piece> pieces)
    {
      int count = 0;
      foreach (Piece p in pieces)
      {
        if (p.Settings.CanBeDestroyedInAttack)
        {
          count++;
        }
      }
      return count;
    }

    /// <summary>
    /// Sorts the caller's list in place with the comparer, then collects living destroyable pieces,
    /// adding their defence until the total reaches points, and kills all of them. With points 5
    /// and defences 2, 2, 3 it stops at 7 and kills three; the check runs after the first piece, so
    /// points of 0 can still kill that piece.
    /// </summary>
    private void removePiecesFromCollection(List<Piece> pieces, int points, IComparer<Piece> comparer)
    {
      pieces.Sort(comparer);
      int currentAmount = 0;
      List<Piece> removals = new List<Piece>(pieces.Count);
      foreach (Piece p in pieces)
      {
        if (p.IsAlive && p.Settings.CanBeDestroyedInAttack)
        {
          currentAmount += p.Defense();
          removals.Add(p);
        }

        if (currentAmount >= points)
        {
          break;
        }
      }
      foreach (Piece p in removals)
      {
        p.BecomeDead();
      }
    }

    /// <summary>
    /// For each hex it draws dead pieces first, greyed at half alpha, then visible living pieces
    /// with colour, icon and upgrade icons. Each further piece is drawn 2 pixels up and left of the
    /// one before, so a stack fans out. Then come the pulsing cursor and move arrow, and finally
    /// the settlement name and a count and multiplier label.
    /// </summary>
    private void DrawPieces(GameTime gameTime, SpriteBatch spriteBatch)
    {
      for (int i = 0; i != this._map.Width; ++i)
      {
        for (int j = 0; j != this._map.Height; ++j)
        {
          int totalOccupantsDrawn = 0;
          int attack = 0;
          int defence = 0;
          int healthTotal = 0;
          float multiplier = 1.0f;
          bool piecesAlive = false;
          List<Piece> piecesToRemove = new List<Piece>(10);
          foreach (Piece p in this._map.hex(i, j).DeadOccupants)
          {
            Vector2 scaleVector = new Vector2(_scale / 2);
            Color deadColour = Color.DarkGray;
            deadColour.A = 128;
            spriteBatch.Draw(_blank, new Vector2(_dest[i][j].Center.X - totalOccupantsDrawn * 2,_dest[i][j].Center.Y - totalOccupantsDrawn * 2), null, deadColour, 0f, _originIcon, scaleVector, SpriteEffects.None, 0f);
            if (String.IsNullOrEmpty(p.Settings.HiresIcon))
            {
              if (this._icons.ContainsKey(p.Settings.Icon))
                spriteBatch.Draw(this._icons[p.Settings.Icon], new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, Color.White, 0f, _originIcon, scaleVector, SpriteEffects.None, 0f);
            }
            else
            {
              // Scales a high-resolution icon by 64 over its own size, so it matches a 64-pixel
              // icon drawn at half the map scale; a 256-pixel icon at scale 2 gets 0.25 and ends
              // up 64 pixels wide.
              Vector2 scaleVectorHighRes = new Vector2( ((float) 64 / (float) _icons[p.Settings.HiresIcon].Width) * this._scale / 2, ((float) 64/(float) _icons[p.Settings.HiresIcon].Height) * this._scale / 2);
              spriteBatch.Draw(this._icons[p.Settings.HiresIcon], new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, Color.White, 0f, new Vector2(_icons[p.Settings.HiresIcon].Width/2,_icons[p.Settings.HiresIcon].Height/2), scaleVectorHighRes, SpriteEffects.None, 0f);
            }
            // Each dead piece counts its rendered frames and is queued for removal once it reports
            // no visibility; pieces are removed after the loop rather than while DeadOccupants is
            // being enumerated.
            if (p.incrementFramesRenderedDead() == Piece.Visibility.None)
            {
              piecesToRemove.Add(p);
            }
            
            totalOccupantsDrawn++;
          }
          foreach (Piece p in piecesToRemove)
          {
            p.removeFromHex();
            p.Dispose();
          }
          // Living occupants are drawn only where the hex is visible to the current race's colour,
          // so hidden armies get neither icons nor labels.
          if (_map.hex(i,j).status().IsVisibleTo(_map.WhosTurn.Colour))
          {
            //only show actual occupants
            foreach (Piece p in this._map.hex(i, j).Occupants)
            {
              piecesAlive = true;
              attack += p.Attack();
              defence += p.Defense();
              multiplier *= p.DefenseMultiplier();
              healthTotal += p.Health;
              Vector2 scaleVector = new Vector2(_scale / 2);
              // Pieces that can't be destroyed in attack are drawn larger, at scale/1.6 instead of
              // scale/2, and without the coloured blank backing.
              if (p.Settings.CanBeDestroyedInAttack == false)
              {
                scaleVector = new Vector2(this._scale / 1.6f);
              }
              // Race colour shows a piece that can still move, the race's other colour shows one
              // that can't, and both are halved while the renderer is inactive.
              Color colour = p.IsAbleToMove() ? p.Race.AsColor : p.Race.UnableToMoveColor;
              if (!this._active) colour = Color.Multiply(colour, 0.5f);
              if (p.Settings.CanBeDestroyedInAttack)
              {
                 spriteBatch.Draw(_blank, new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, colour, 0f, _originIcon, scaleVector, SpriteEffects.None, 0f);
              }
              if (String.IsNullOrEmpty(p.Settings.HiresIcon))
              {
                if (this._icons.ContainsKey(p.Settings.Icon))
                  spriteBatch.Draw(this._icons[p.Settings.Icon], new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, Color.White, 0f, _originIcon, scaleVector, SpriteEffects.None, 0f);
              }
              else 
              {
                Vector2 scaleVectorHighRes = new Vector2( ((float) 64 / (float) _icons[p.Settings.HiresIcon].Width) * this._scale / 2, ((float) 64/(float) _icons[p.Settings.HiresIcon].Height) * this._scale / 2);
                spriteBatch.Draw(this._icons[p.Settings.HiresIcon], new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, Color.White, 0f, new Vector2(_icons[p.Settings.HiresIcon].Width/2,_icons[p.Settings.HiresIcon].Height/2), scaleVectorHighRes, SpriteEffects.None, 0f);
              }
              foreach (PieceUpgrade upgrade in p.Upgrades)
              {
                if (!String.IsNullOrEmpty(upgrade.Settings.MapIcon))
                {
                  spriteBatch.Draw(this._icons[upgrade.Settings.MapIcon], new Vector2(_dest[i][j].Center.X-totalOccupantsDrawn * 2,_dest[i][j].Center.Y-totalOccupantsDrawn * 2), null, Color.White, 0f, _originIcon, scaleVector, SpriteEffects.None, 0f);
                }
              }
              totalOccupantsDrawn++;
            }
          }
          if (this._active && this._map.WhosTurn.PlayerType == PlayerType.HUMAN && i == this._x[this._map.WhosTurn] && j == this._y[this._map.WhosTurn])
          {
            // The cursor size pulses between scale - 0.25 and scale + 0.25 following a sine of
            // time times pi/2, so one full pulse takes four seconds.
            this._rotation = (float) gameTime.TotalGameTime.TotalSeconds*MathHelper.PiOver2;
            Vector2 size = new Vector2(this._scale) + Vector2.Multiply(new Vector2(0.25f), (float) Math.Sin(this._rotation));
            spriteBatch.Draw(this._hexTexture, new Vector2(this._dest[i][j].Center.X,this._dest[i][j].Center.Y), this.correctSelectedSourceRectangle(i, j), this.correctRaceColour(), 0.0f, this._origin, size, SpriteEffects.None, 0.0f);
            if (_currentRectangle == 12 || _currentRectangle == 11)
            {
              if (_mode == Mode.MovePiece)
              {
                // The arrow points from the start hex centre to the cursor hex centre; Atan2 takes
                // the screen Y difference first, giving the angle in radians for SpriteBatch
                // rotation.
                float angle = (float) Math.Atan2((_dest[i][j].Center.Y - _dest[_startx][_starty].Center.Y),
                                                 (_dest[i][j].Center.X - _dest[_startx][_starty].Center.X));
                spriteBatch.Draw(this._arrowTexture,
                                 new Vector2(_dest[_startx][_starty].Center.X,
                                             _dest[_startx][_starty].Center.Y),
                                 _arrowSourceRect,
                                 correctRaceColour(),
                                 angle,
                                 _arrowOrigin,
                                 new Vector2(_scale),
                                 SpriteEffects.None,
                                 0);
                // The inner arrow is drawn over the outline with the race colour multiplied by the
                // same sine, so it fades in and out with the cursor pulse.
                spriteBatch.Draw(this._arrowTextureInside,
                                 new Vector2(_dest[_startx][_starty].Center.X,
                                             _dest[_startx][_starty].Center.Y),
                                 _arrowSourceRect,
                                 Color.Multiply(correctRaceColour(), (float) Math.Sin(_rotation)),
                                 angle,
                                 _arrowOrigin,
                                 new Vector2(_scale),
                                 SpriteEffects.None,
                                 0);
              }
            }
          }
          //Draw cities name
          if (piecesAlive)
          {
            // nameHeight pushes the count and multiplier label below the settlement name when
            // there is one, and stays 0 otherwise.
            float nameHeight = 0;
            if (this._map.hex(i, j).status().HasSettlement)
            {
              string settlementName = _map.hex(i, j).status().Settlement.Name();
              Vector2 nameSize = this._font.MeasureString(settlementName);
              nameHeight = nameSize.Y;
              // Each string is drawn twice, first in black offset by one pixel and then in white,
              // giving a drop shadow.
              spriteBatch.DrawString(this._font, settlementName, new Vector2(1 + _dest[i][j].Center.X - (nameSize.X / 2), 1 + _dest[i][j].Center.Y + (nameSize.Y / 2)), Color.Black);
              spriteBatch.DrawString(this._font, settlementName, new Vector2(_dest[i][j].Center.X -(nameSize.X/2),_dest[i][j].Center.Y + (nameSize.Y/2)), Color.White);
            }
            string label = String.Format("{0} {1}", _map.hex(i, j).status().DestroyablePieceCount, multiplier);
            Vector2 labelSize = this._font.MeasureString(label);
            spriteBatch.DrawString(this._font, label, new Vector2(1 + _dest[i][j].Center.X - (labelSize.X / 2), nameHeight + 1 + _dest[i][j].Center.Y + (labelSize.Y / 2)), Color.Black);
            spriteBatch.DrawString(this._font, label, new Vector2(_dest[i][j].Center.X - (labelSize.X / 2), nameHeight + _dest[i][j].Center.Y + (labelSize.Y / 2)), Color.White);
          }
        }
      }
    }

    /// <summary>
    /// Draws four copies of each highlight at the same point, turning at 1, 1.8, -1 and -1.7
    /// radians per second of game time, so the layers spin against each other.
    /// </summary>
    private void DrawPiecesInvolvedInAttackMapAnimation(GameTime gameTime, SpriteBatch spriteBatch, Piece attacker,Piece defender)
    {
      Hex hexToDrawAttacker = attacker.Location;
      Hex hexToDrawDefender = defender.Location;
      Vector2 size = new Vector2(_scale / 2);
      Color tint = Color.White;
      Point location = _dest[hexToDrawAttacker.X][hexToDrawAttacker.Y].Center;
      Vector2 position = new Vector2(location.X, location.Y);

      spriteBatch.Draw(_attackHighlight, position, null, tint, (float) gameTime.TotalGameTime.TotalSeconds, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_attackHighlight, position, null, tint, (float)gameTime.TotalGameTime.TotalSeconds*1.8f, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_attackHighlight, position, null, tint, -(float)gameTime.TotalGameTime.TotalSeconds, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_attackHighlight, position, null, tint, -(float)gameTime.TotalGameTime.TotalSeconds*1.7f, _originAttackHighlight, size, SpriteEffects.None, 0f);

      location = _dest[hexToDrawDefender.X][hexToDrawDefender.Y].Center;
      position = new Vector2(location.X, location.Y);

      spriteBatch.Draw(_defendHighlight, position, null, tint, (float)gameTime.TotalGameTime.TotalSeconds, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_defendHighlight, position, null, tint, (float)gameTime.TotalGameTime.TotalSeconds*1.8f, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_defendHighlight, position, null, tint, -(float)gameTime.TotalGameTime.TotalSeconds, _originAttackHighlight, size, SpriteEffects.None, 0f);
      spriteBatch.Draw(_defendHighlight, position, null, tint, -(float)gameTime.TotalGameTime.TotalSeconds*1.7f, _originAttackHighlight, size, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// The first pass draws every hex by terrain, with the cursor hex white while active. The
    /// second pass tints ownership overlays after all terrain is down, so overlays are never
    /// covered by a later base hex.
    /// </summary>
    private void DrawHexes(SpriteBatch spriteBatch)
    {
      var hexColor = this._active ? Color.LightGray : Color.DarkGray;
      var borderColor = this._active ? Color.DarkGray : Color.White;
      for (int i = 0; i != this._map.Width; ++i)
      {
        for (int j = 0; j != this._map.Height; ++j)
        {
          var selectedColor = i == this._x[this._map.WhosTurn] && j == this._y[this._map.WhosTurn] && this._active ? Color.White : hexColor;
          spriteBatch.Draw(this._hexTexture,this._dest[i][j],this.correctSourceRectangle(i, j),selectedColor);
          if (_showDebug)
          {
            spriteBatch.DrawString(_font,String.Format("{0},{1}",i,j),new Vector2(_dest[i][j].X,_dest[i][j].Y),Color.Wheat);
          }
        }
      }
      for (int i = 0; i != this._map.Width; ++i)
      {
        for (int j = 0; j != this._map.Height; ++j)
        {
          if (this._map.hex(i, j).status().IsVisibleTo(this._map.WhosTurn.Colour))
          {
            // Overlays appear on visible hexes that are occupied, or, while placing a piece, on
            // any owned hex, showing where the owner's territory lies.
            if (this._map.hex(i, j).IsOccupied || (this._mode == Mode.PlacePiece && this._map.hex(i, j).OwnedBy != null))
            {
              spriteBatch.Draw(this._hexTexture, this._dest[i][j], this.correctRaceSourceRectangle(i, j), Color.Multiply(this._map.hex(i, j).OwnedBy.AsColor,this._active?1f:0.5f));
            }
          }
        }
      }
    }

    private Color correctRaceColour()
    {
      return this._map.WhosTurn.AsColor;
    }

    /// <summary>
    /// Falls back to white for a hex with no owner.
    /// </summary>
    private Color correctRaceColour(int i, int j)
    {
      Color color = Color.White;
      var race = this._map.hex(i, j).OwnedBy;
      if (race != null)
      {
        color = race.AsColor;
      }
      return color;
    }

    public MicroHelpControl MicroHelp
    {
      get { return this._microHelp; }
      set { this._microHelp = value; }
    }

    public void setText(GameTime gameTime, string text)
    {
    }

    /// <summary>
    /// Drops references rather than disposing the textures, which were loaded through the
    /// ContentManager; it clears the shared icon dictionary, which panels given that dictionary
    /// also see, and disposes the attack animation.
    /// </summary>
    public void Dispose()
    {
        this._hexTexture = null;
        this._blank = null;
        this._icons.Clear();
        this._font = null;
        this._attackHighlight = null;
        this._defendHighlight = null;
        _attackAnimation.Dispose();
    }

    /// <summary>
    /// Input and drawing both switch on this value; DisplayAttackResults is entered only after an
    /// attack and left by Draw after two seconds.
    /// </summary>
    public enum Mode
    {
      PlacePiece,
      SelectPiece,
      MovePiece,
      ProcessAttackPiece,
      DisplayAttackResults
    }

    public Mode GetMode()
    {
      return _mode;
    }


    /// <summary>
    /// Sets the mode and runs the matching entry step. PlacePiece needs a non-null piece for its
    /// help text, SelectPiece clears the selection and checks for a win, MovePiece takes the cursor
    /// hex as start, and ProcessAttackPiece prepares the attack text and animation.
    /// </summary>
    internal void SetMode(Mode mode,Piece piece,IPieceOwner pieceOwner)
    {
      this._mode = mode;
      switch (_mode)
      {
        case Mode.PlacePiece:
          this._activePiece = piece;
          this._pieceOwner = pieceOwner;
          this._microHelp.setText(null, String.Format("|(A)| to place {0} [|(Attack)|{1} |(Defense)|{2} |(Movement)|{3}]  |(B)| Cancel",piece.Name(),piece.Attack(),piece.Defense(),piece.Movement()));
          break;
        case Mode.SelectPiece:
          this._selected = false;
          this._selectedPieces.Clear();
          this.setTextOnHexSelectPiece();
          _map.checkForWin();
          break;
        case Mode.MovePiece:
          this._startx = this._x[this._map.WhosTurn];
          this._starty = this._y[this._map.WhosTurn];
          this.setTextOnHexMovePiece();
          break;
        case Mode.ProcessAttackPiece:
          this.setAttackText();
          break;
        case Mode.DisplayAttackResults:
          break;
      }
    }

    /// <summary>
    /// Attack and defence figures are total health of non-settlement pieces. On an AI turn the
    /// cursor jumps to the first attacker and the map centres there; the animation then gets both
    /// lists with the two totals.
    /// </summary>
    void setAttackText()
    {
      int attackStrength = totalArmyHealth(_map.WhosTurn.Attackers);
      int defenseStrength = totalArmyHealth(_map.WhosTurn.Defenders);
      this._microHelp.setText(null, String.Format("Race {0} is attacking! [|(Men)|{1} vs |(Men)|{2}]", _map.WhosTurn.Colour.ToString(), attackStrength,defenseStrength));
      if (_map.WhosTurn.PlayerType == PlayerType.AI)
      {
        this._x[this._map.WhosTurn] = _map.WhosTurn.Attackers[0].Location.X;
        this._y[this._map.WhosTurn] = _map.WhosTurn.Attackers[0].Location.Y;
        this.resetDestinationRectangles(ScrollToCentre.CentreOnScreen);
      }
      _attackAnimation.safeSetAttackersAndDefenders(_map.WhosTurn.Attackers,_map.WhosTurn.Defenders,attackStrength,defenseStrength);
    }

    /// <summary>
    /// Moves the current race's cursor without scrolling or refreshing the help text; callers that
    /// need either must do it themselves.
    /// </summary>
    internal void SetActiveHex(int x, int y)
    {
      this._x[this._map.WhosTurn] = x;
      this._y[this._map.WhosTurn] = y;
    }

    internal void setTextOnHexBasedOnMode()
    {
      switch (_mode)
      {
        case Mode.SelectPiece:
          this.setTextOnHexSelectPiece();
          break;
        case Mode.MovePiece:
          this.setTextOnHexMovePiece();
          break;
      }
    }

    /// <summary>
    /// Help depends on who holds the cursor hex: for the current race it offers A for a stack,
    /// adding Y when non-destroyable pieces such as a settlement share the hex; for any other race
    /// it describes an enemy or allied army or settlement; an empty hex shows its terrain.
    /// </summary>
    internal void setTextOnHexSelectPiece()
    {
      var occupants = getSelectedHexOccupantsForCurrentRace();
      int destroyableCount = getSelectedHexForCurrentRace().status().DestroyablePieceCount;
      Race whosTurn = this._map.WhosTurn;
      if (occupants.Count > 0)
      {
        if (occupants[0].Race == this._map.WhosTurn)
        {
          if (destroyableCount > 0)
          {
            if (destroyableCount == occupants.Count)
            {
              if (destroyableCount>1)
                this._microHelp.setText(null, String.Format("|(A)| to select (|(Stack)|{0} |(Men)|{1}) |(X)| to select individual pieces", destroyableCount, totalArmyHealth(occupants)));
              else 
                this._microHelp.setText(null,"|(A)| to select piece");
            }
            else {
              this._microHelp.setText(null, String.Format("|(A)| to select (|(Stack)|{0} |(Men)|{1}) |(X)| to select individual pieces |(Y)| to select settlement", destroyableCount, totalArmyHealth(occupants)));
            }
          }
          else
          {
            this._microHelp.setText(null, String.Format("|(Y)| to select settlement", occupants.Count));
          }
        }
        else
        {
          String allyEnemyString = "Enemy";
          if (whosTurn.isAlly(occupants[0].Race))
          {
            allyEnemyString = "Ally";
          }
          if (getSelectedHexForCurrentRace().status().HasSettlement)
          {
            // The stack count leaves out one occupant, taken to be the settlement itself.
            this._microHelp.setText(null, String.Format("{2} controlled settlement of {0} [Examine |(Y)|] |(Stack)|{1} [Examine |(X)|]", getSelectedHexForCurrentRace().status().Settlement.Name(), (occupants.Count-1),allyEnemyString));
          }
          else
          {
            this._microHelp.setText(null, String.Format("{2} army [|(Stack)|{0} |(Men)|{1}] - Examine |(X)|", occupants.Count, totalArmyHealth(occupants),allyEnemyString));
          }

        }
      }
      else
      {
        this._microHelp.setText(null, String.Format("Terrain {0}\n", getSelectedHexForCurrentRace().Terrain.ToString()));
      }
    }

    /// <summary>
    /// Settlement pieces are left out, so a hex holding only a settlement totals 0 men.
    /// </summary>
    private int totalArmyHealth(List<Piece> occupants)
    {
      int health = 0;
      foreach (Piece p in occupants)
      {
        if (!p.IsSettlement)
        {
          health += p.Health;
        }
      }
      return health;
    }

    /// <summary>
    /// Decides both the help text and _currentRectangle for the cursor hex while a stack is
    /// selected, and needs a non-empty selection because the room check reads its first piece.
    /// Checks run in order: no moves left, same hex, move not allowed, enemy target, then stack
    /// room.
    /// </summary>
    private void setTextOnHexMovePiece()
    {
      var canMove = anyPiecesCanMoveMore(_selectedPieces);
      var canAttack = anyPiecesCanAttackMore(_selectedPieces);
      var isMovable = _map.hex(_startx, _starty).IsMoveAllowed(_x[_map.WhosTurn], _y[_map.WhosTurn]);
      var targetOccupants = getSelectedHexOccupantsForCurrentRace();
      Race whosTurn = this._map.WhosTurn;
      if (targetOccupants.Count > 0 && whosTurn.isAlly(targetOccupants[0].Race)) isMovable = false;//Can move pieces to ally hexes, thus can't attack them.
      var roomForStack = getSelectedHexForCurrentRace().IsMovePiecesToMeAllowed(
        _selectedPieces[0].Race,
        canMove.Count);
      bool samehex = this._x[this._map.WhosTurn] == _startx && this._y[this._map.WhosTurn] == _starty;
      // A partial move exists only for races whose stacks move together. With 5 selected and 3
      // able to move, the move text offers X to move the 3 and says 2 remain behind.
      bool movingPart = canMove.Count != _selectedPieces.Count && _map.WhosTurn.StackMovesTogether;
      int numDestroyable = destroyablePieceCount(targetOccupants);
      // Counts as an enemy only if the hex holds destroyable pieces and the first occupant is
      // neither the current race nor an ally.
      bool isEnemy = numDestroyable > 0 && targetOccupants[0].Race != whosTurn && !whosTurn.isAlly(targetOccupants[0].Race);

      if (canMove.Count == 0)
      {
        //no movement remaining
        this._microHelp.setText(null, String.Format("All pieces ({0}) in stack have run out of moves |(B)| to cancel current selection", _selectedPieces.Count));
        this._currentRectangle = 13;
      }
      else if (samehex)
      {
        //moving on the same hex, no movement allowed.
        this._microHelp.setText(null, String.Format("Move selection to a new location and press |(A)| |(B)| to cancel current selection"));
        this._currentRectangle = 13;
      }
      else if (isMovable)
      {
        if (isEnemy)
        {
          //attack
          if (canAttack.Count == 0)
          {
            this._microHelp.setText(null, String.Format("All pieces ({0}) in stack have attacked this turn |(B)| to cancel current selection", _selectedPieces.Count));
            this._currentRectangle = 13;
          }
          else
          {
            this._currentRectangle = 11;

            if (movingPart)
            {
              this._microHelp.setText(null, String.Format("{1} piece(s) cannot attack. Attack would be |(Stack)|{0} [|(Men)|{2} vs |(Men)|{3} |(Defense)|x{4}] |(B)| to cancel current selection", canMove.Count, _selectedPieces.Count - canMove.Count, totalArmyHealth(canMove), totalArmyHealth(targetOccupants),getSelectedHexForCurrentRace().status().Multiplier));
            }
            else
            {
              this._microHelp.setText(null, String.Format("|(A)| attack with |(Stack)|{0} [|(Men)|{1} vs |(Men)|{2} |(Defense)|x{3}] |(B)| to cancel current selection", canMove.Count, totalArmyHealth(canMove), totalArmyHealth(targetOccupants),getSelectedHexForCurrentRace().status().Multiplier));
            }
          }
          
        }
        else
        {
          if (roomForStack)
          {
            //movement allowed
            if (movingPart)
            {
              this._microHelp.setText(null, String.Format("|(X)| Move |(Stack)|{0} ({1} remain behind) |(B)| to cancel current selection", canMove.Count, _selectedPieces.Count - canMove.Count));
              this._currentRectangle = 12;

            }
            else
            {
              this._microHelp.setText(null, String.Format("|(A)| Move |(Stack)|{0} |(B)| to cancel current selection", canMove.Count));
              this._currentRectangle = 12;
            }
          }
          else 
          {
            this._microHelp.setText(null, String.Format("Army size limit would be reached. Move not allowed. |(B)| to cancel current selection"));
            this._currentRectangle = 13;
          }
        }
      }
      else
      {
        //moving to a hex that isn't allowed
        this._microHelp.setText(null, String.Format("|(B)| to cancel current selection", canMove.Count));
        this._currentRectangle = 13;
      }

    }

    /// <summary>
    /// Returns the subset that can still move, not a yes or no answer; callers compare its count
    /// with the selection to tell a full stack from a partial one.
    /// </summary>
    private List<Piece> anyPiecesCanMoveMore(List<Piece> considerPieces)
    {
      List<Piece> stillCanMove = new List<Piece>(considerPieces.Count);
      foreach (Piece p in considerPieces)
      {
        if (p.IsAbleToMove())
        {
          stillCanMove.Add(p);
        }
      }
      return stillCanMove;
    }

    private List<Piece> anyPiecesCanAttackMore(List<Piece> considerPieces)
    {
      List<Piece> stillCanAttack = new List<Piece>(considerPieces.Count);
      foreach (Piece p in considerPieces)
      {
        if (p.IsAbleToAttack())
        {
          stillCanAttack.Add(p);
        }
      }
      return stillCanAttack;
    }

    private void computeMoveAttackCurrentRectangle(int i, int j)
    {
      if (i == this._startx && j == this._starty)
        this._currentRectangle = 13;
      else if (this._map.hex(this._startx, this._starty).IsMoveAllowed(i, j))
      {
        if (destroyablePieceCount(this._map.hex(i, j).Occupants) > 0 && this._map.hex(i, j).Occupants[0].Race.PlayerType == PlayerType.AI)
        {
          this._currentRectangle = 11;
        }
        this._currentRectangle = 12;
      }
      else
        this._currentRectangle = 13;
    }

    /// <summary>
    /// Adds defences and multiplies the multipliers, then rounds up: defences 3 and 4 with
    /// multipliers 1.5 and 1.2 give 7 × 1.8 = 12.6, returned as 13.
    /// </summary>
    private int totalDefenseStrength(List<Piece> defenders)
    {
      int total = 0;
      float multiplier = 1;
      foreach (Piece p in defenders)
      {
        multiplier *= p.DefenseMultiplier();
        total += p.Defense();
      }
      return (int) Math.Ceiling(total * multiplier);
    }

    /// <summary>
    /// Sums the attack values of the attackers.
    /// </summary>
    private int totalAttackStrength(List<Piece> attackers, List<Piece> defenders)
    {
      int total = 0;
      foreach (Piece p in attackers)
      {
        total += p.Attack();
      }
      return total;
    }

    public SpriteFont Font
    {
      get {
        return _font;
      }
      // Passes the same font to the attack animation, so map labels and animation text always
      // match.
      set {
        _font = value;
        this._attackAnimation.displayFont(_font);
      }
    }

    public void BeNotifiedButtonJustPressed(Buttons buttons,GameTime gameTime)
    {
      
    }

    /// <summary>
    /// Starts every race's cursor at (0,0), then moves it to the last hex the race owns in a
    /// column-by-column scan, so the highest column wins and then the highest row within it. It
    /// then calls zoomIn 19 times, raising the scale by up to 0.95 within the maximum, and each
    /// call rebuilds and scrolls the map around the new cursor.
    /// </summary>
    internal void setInitialXandYandScale()
    {
      foreach (Race r in this._map.Race)
      {
        _x[r] = 0;
        _y[r] = 0;
      }

      for (int i = 0; i != this._map.Width; ++i)
        for (int j = 0; j != this._map.Height; ++j)
        {
          Race r = this._map.hex(i, j).OwnedBy;
          if (r != null)
          {
            _x[r] = i;
            _y[r] = j;
          }
        }

      for (int i = 1; i != 20; i++) this.zoomIn();
    }

    /// <summary>
    /// Positions the animation like scaleRequired does, centred and 32 pixels above the bottom of
    /// the given rectangle, without changing the map's own target area.
    /// </summary>
    internal void SetAttackAnimationRectangle(Rectangle rectangle)
    {
      this._attackAnimation.Centre = new Vector2(rectangle.Center.X, rectangle.Bottom - 32);
      this._attackAnimation.TotalWidth = rectangle.Width;
    }
  } 
}

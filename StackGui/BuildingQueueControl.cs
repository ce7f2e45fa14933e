/*
 * Draws and drives the left-hand panel that lists the race's pieces still waiting to be placed.
 * Once that list is empty, the panel offers three buttons instead: hand focus to the map, open the
 * in-game menu, or end the turn. The constructor loads textures and fixes the screen layout.
 * Activate builds the button text from the font and icons set through Font and Icons, so both must
 * be assigned first. Each frame ProcessGamePadState updates the selection or focus and returns the
 * control that gets the next input. Draw renders from the same state and re-reads the race's
 * pending list.
 */
using System;
using StackLog;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Linq;

namespace StackGui
{
	/// <summary>
	/// Management panel that shows the currently ready to be placed units
	/// </summary>
	internal class BuildingQueueControl : IGuiControl, IPieceOwner
	{
		/// <summary>
		/// Set by Activate and cleared when the swap-focus button hands control to the map; the
		/// button highlight is drawn only while it is true.
		/// </summary>
		private bool _active = false;
		/// <summary>
		/// Set by Activate when it is entered from somewhere other than the map with no pieces
		/// pending; it makes the next input pass act as if swap focus was pressed.
		/// </summary>
		private bool _bounceControl = false;
		/// <summary>
		/// Number of upcoming Draw calls to skip; each skipped call decrements it.
		/// </summary>
		private int _supressDrawingFrames = 0;
		/// <summary>
		/// Buttons of the empty-queue panel in top-to-bottom screen order; up and down input step
		/// through them with ++ and --, so this order must match the layout.
		/// </summary>
		private enum Focus
		{
			SwapFocus,
			OptionsMenu,
			EndTurn
		}

		private Race _race;

		private Vector2 _position;
		private Texture2D _background;
		private Texture2D _hotkey;
		private Texture2D _readylabel;
		private Texture2D _unitbox;
		private Texture2D _unitPressedBox;
		private Texture2D _infoPane;
		private Texture2D _highlight;

		private Rectangle _targetBackground;
		private Rectangle _targetHotkey;
		private Rectangle _targetReadylabel;
		private Rectangle _targetUnitbox;
		private Rectangle _highlightRectangle;
		private Rectangle _highlightChangeFocusRectangle;
		private Rectangle _highlightEndTurnRectangle;
		private Rectangle _optionsMenuRectangle;

		private Color _targetUnitColourSelected;
		private Color _targetUnitColourNonSelected;

		private SpriteFont _font;

		/// <summary>
		/// Index into the race's pending list, clamped to the last entry whenever the list shrinks;
		/// the three-box window drawn on screen is derived from it.
		/// </summary>
		private int _selectedReadyUnit = 0;

		private GamePadState _current;
		private GamePadState _previous;
		private bool _displayInfo = false;
		MicroHelpControl _microhelp;
		IGuiControl _cameFrom;
		MapRenderer _mapRenderer;
		IngameMenuControl _ingameMenuControl;
		/// <summary>
		/// Game time in seconds of the last A press on a unit; the pressed-box art is drawn for 0.1
		/// s after it.
		/// </summary>
		double _buttonPressedAtTime;
		List<MicroHelpControl.TextComponent> _focusComponents;
		List<MicroHelpControl.TextComponent> _endTurnComponents;
		List<MicroHelpControl.TextComponent> _optionsComponents;
		Dictionary<String, Texture2D> _icons;
	
		public Dictionary<String, Texture2D> Icons
		{
			set { _icons = value; }
		}
		
		public IngameMenuControl IngameMenuControl
		{
			set {_ingameMenuControl = value; }
		}
		
		Focus _focus = Focus.SwapFocus;
		
		TimeSpan _lastUpdateTime;

		public BuildingQueueControl (GraphicsDevice graphics, ContentManager content, Race race, MapRenderer mapRenderer)
		{
			_mapRenderer = mapRenderer;
			
			_race = race;
			
			setupCoordinates(graphics, content);
		}
		
		
		private bool _enabled = true;

		/// <summary>
		/// Loads every texture and lays out the panel from the viewport. The help texts are laid
		/// out later in setupSecondaryCoordinates because they need the font and icons.
		/// </summary>
		private void setupCoordinates (GraphicsDevice graphics, ContentManager content)
		{
			_background = content.Load<Texture2D> ("textures/controls/buildingqueue");
			_hotkey = content.Load<Texture2D> ("textures/buttons/buttonlb");
			_readylabel = content.Load<Texture2D> ("textures/controls/readylabel");
			_unitbox = content.Load<Texture2D> ("textures/controls/unitbox");
			_unitPressedBox = content.Load<Texture2D> ("textures/controls/unitpressedbox");
			_infoPane = content.Load<Texture2D> ("textures/controls/infopane");
			_highlight = content.Load<Texture2D> ("textures/controls/highlight");
			
			// calculated from screen dimensions at start of game
			_targetBackground = new Rectangle (graphics.Viewport.X, graphics.Viewport.Y, 194 + graphics.Viewport.TitleSafeArea.Left - graphics.Viewport.X, graphics.Viewport.Height);
			// The background covers from the viewport's left edge to 194 pixels past the
			// title-safe left edge (viewport X 0 and safe left 64 give width 258). The hotkey sits
			// half a unit box right of the safe edge, and the ready label starts one and a half
			// hotkey heights below the safe top.
			_targetHotkey = new Rectangle (graphics.Viewport.TitleSafeArea.Left + _unitbox.Width / 2, graphics.Viewport.TitleSafeArea.Top, _hotkey.Width, _hotkey.Height);
			_targetReadylabel = new Rectangle (graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top + (int)(_targetHotkey.Height * 1.5), _readylabel.Width, _readylabel.Height);
			_targetUnitbox = new Rectangle (graphics.Viewport.TitleSafeArea.Left, _targetReadylabel.Bottom, _unitbox.Width, _unitbox.Height);
			
			_targetUnitColourSelected = new Color (255, 255, 255, 255);
			// Half-intensity, half-alpha tint used for every box other than the selected one.
			_targetUnitColourNonSelected = new Color (128, 128, 128, 128);

			// Source rectangle inside the highlight texture; moveHighlightRectangle slides it down
			// one pixel per call to animate it.
			_highlightRectangle = new Rectangle (96, 0, 64, 32);
			
			// End turn sits against the bottom of the title-safe area, and the options button is
			// stacked one label height above it.
			_highlightEndTurnRectangle = new Rectangle (_targetReadylabel.X, graphics.Viewport.TitleSafeArea.Bottom - _readylabel.Height, _readylabel.Width, _readylabel.Height);
			_optionsMenuRectangle = new Rectangle (_highlightEndTurnRectangle.X, _highlightEndTurnRectangle.Y - _readylabel.Height, _readylabel.Width, _readylabel.Height);
		}
		
		/// <summary>
		/// Runs on every Activate, so the font and icons must already be set. Rebuilding the lists
		/// also restores the swap-focus text that ProcessGamePadState rewrites on handover.
		/// </summary>
		private void setupSecondaryCoordinates() // some coordinates relys on loaded ContentManagers
		{
			_focusComponents = new List<MicroHelpControl.TextComponent> (10);
			Vector2 initialPosition = new Vector2 (_targetHotkey.X + 32, _targetHotkey.Y + 16);
			
			MicroHelpControl.componentiseText ("Swap focus\nto Map\n|(LB)|", _font, ref _focusComponents, ref initialPosition, _icons, MicroHelpControl.Justification.Centre);
			
			// Moves the ready label 32 pixels below the last line of the swap-focus text and the
			// unit boxes directly under it, replacing the positions set in setupCoordinates.
			_targetReadylabel.Y = (int)_focusComponents.Last()._position.Y + 32;
			_targetUnitbox.Y = _targetReadylabel.Bottom;
			
			// The swap-focus box starts 8 pixels above the first text line; its height is the
			// distance from the first line to the bottom of the last one.
			_highlightChangeFocusRectangle = new Rectangle (_targetReadylabel.X, (int) _focusComponents [0]._position.Y - 8, _targetReadylabel.Width, (int)_focusComponents.Last()._position.Y - (int)_focusComponents[0]._position.Y + (int) _focusComponents.Last()._height);
			
			
			_endTurnComponents = new List<MicroHelpControl.TextComponent> (10);
			initialPosition = new Vector2 (_highlightEndTurnRectangle.X + 16, _highlightEndTurnRectangle.Y + 8);
			
			MicroHelpControl.componentiseText ("End Turn\n|(RB)|", _font, ref _endTurnComponents, ref initialPosition, _icons, MicroHelpControl.Justification.Left);
			
			_optionsComponents = new List<MicroHelpControl.TextComponent> (10);
			initialPosition = new Vector2 (_optionsMenuRectangle.X + 16, _optionsMenuRectangle.Y + 8);
			
			MicroHelpControl.componentiseText ("Ingame\nMenu|(Start)|", _font, ref _optionsComponents, ref initialPosition, _icons, MicroHelpControl.Justification.Left);
		
		}

		#region IGuiControl implementation
		public void Draw (GameTime gameTime, SpriteBatch spriteBatch)
		{
			// While frames are suppressed nothing is drawn, and each skipped call uses up one
			// suppressed frame.
			if (_supressDrawingFrames <= 0)
			{
				spriteBatch.Draw (_background, _targetBackground, Color.White);
	
				drawReadyToBePlaced (gameTime, spriteBatch);
				
				// The three buttons appear only when no pieces remain; otherwise the queue owns
				// the panel.
				if (_race.toBePlacedPieces().Count == 0)
				{
					// draw change focus panel (and highlight if selected)
					spriteBatch.Draw(_unitbox, _highlightChangeFocusRectangle, Color.White);
					spriteBatch.Draw(_unitbox, _highlightEndTurnRectangle, Color.White);
					spriteBatch.Draw(_unitbox, _optionsMenuRectangle, Color.White);
					
					_focusComponents.ForEach( (tc) => {tc.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);});
					_endTurnComponents.ForEach( (tc) => {tc.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);});
					_optionsComponents.ForEach( (tc) => {tc.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);});
					
					if (_active) {
					
						// The queue path animates the highlight only when pieces are pending,
						// while this path needs none, so the highlight advances once per frame.
						moveHighlightRectangle();
						
						switch (_focus)
						{
							case Focus.SwapFocus:
								spriteBatch.Draw (_highlight, _highlightChangeFocusRectangle, _highlightRectangle, Color.White);
								break;
							case Focus.EndTurn:
								spriteBatch.Draw (_highlight, _highlightEndTurnRectangle, _highlightRectangle, Color.White);
								break;	
							case Focus.OptionsMenu:
								spriteBatch.Draw (_highlight, _optionsMenuRectangle, _highlightRectangle, Color.White);
								break;								
						}
					}
				}
			}
			else
				_supressDrawingFrames--;
		}
		#endregion
		
		/// <summary>
		/// Calls accumulate: n calls hide the panel for the next n Draw calls.
		/// </summary>
		public void supressDrawingOneFrame()
		{
			_supressDrawingFrames++;
		}

		private void drawReadyToBePlaced (GameTime gameTime, SpriteBatch spriteBatch)
		{
			List<Piece> readyToBePlaced = _race.toBePlacedPieces ();

			if (readyToBePlaced.Count > 0)
			{
				spriteBatch.Draw (_readylabel, _targetReadylabel, Color.White);
	
				Rectangle target;

				// draw the boxes
				int BoxesDrawn;
				// Draws no more than three boxes; past the third unit they show the three that end at
				// the selected one.
				int first = Math.Max(0, _selectedReadyUnit - 2);
				// With five pieces and index 3 selected, first is 1, and boxes for indexes 1, 2
				// and 3 are stacked one unit box height apart. With index 0 selected they show 0,
				// 1 and 2.
				for (BoxesDrawn = 0, target = _targetUnitbox; first + BoxesDrawn < readyToBePlaced.Count && BoxesDrawn < 3; target.Y += _unitbox.Height, BoxesDrawn++)
				{
					// The highlight and the name fitting use a fixed 162 by 68 area inset 8 pixels
					// from the box's left edge.
					Rectangle highlightTarget = target;
					highlightTarget.X += 8;
					highlightTarget.Height = 68;
					highlightTarget.Width = 162;
					
					if (first + BoxesDrawn == _selectedReadyUnit)
					{
						spriteBatch.Draw (_unitbox, target, _targetUnitColourSelected);
						spriteBatch.Draw (_highlight, highlightTarget, _highlightRectangle, Color.White);
						moveHighlightRectangle();
						if (gameTime.TotalGameTime.TotalSeconds < _buttonPressedAtTime + 0.1)
							spriteBatch.Draw (_unitPressedBox, target, _targetUnitColourSelected);
					}
					else
						spriteBatch.Draw (_unitbox, target, _targetUnitColourNonSelected);

					// Stretches or shrinks the name to fill 141 pixels; a name measuring 282
					// pixels is drawn at scale 0.5.
					float scale = (highlightTarget.Width -21) / _font.MeasureString (readyToBePlaced [first + BoxesDrawn].Name ()).X;
					spriteBatch.DrawString (_font, readyToBePlaced [first + BoxesDrawn].Name (), new Vector2 (target.X + 20, target.Y + 13), Color.Black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
					
					// The stat pane opens to the right of the selected box, showing attack,
					// defense and movement at fixed offsets inside the pane art.
					if (_displayInfo && first + BoxesDrawn == _selectedReadyUnit)
					{
						Rectangle InfoTarget = new Rectangle(target.Right, target.Y, _infoPane.Width, _infoPane.Height);
						spriteBatch.Draw(_infoPane, InfoTarget, Color.White);
						
						spriteBatch.DrawString(_font, readyToBePlaced[first + BoxesDrawn].Attack().ToString(), new Vector2(InfoTarget.X + 72, InfoTarget.Y + 22), Color.Black);
						spriteBatch.DrawString(_font, readyToBePlaced[first + BoxesDrawn].Defense().ToString(), new Vector2(InfoTarget.X + 72, InfoTarget.Y + 57), Color.Black);
						spriteBatch.DrawString(_font, readyToBePlaced[first + BoxesDrawn].Movement().ToString(), new Vector2(InfoTarget.X + 72, InfoTarget.Y + 96), Color.Black);
					}
				}
			}
			else
				spriteBatch.Draw (_readylabel, _targetReadylabel, Color.DarkGray);
		}
		
		/// <summary>
		/// Wraps once the source rectangle's bottom reaches the texture height. With a 128-pixel
		/// texture and a 32-pixel window, Y runs 0 to 95 and then restarts.
		/// </summary>
		private void moveHighlightRectangle()
		{
			_highlightRectangle.Y++;
			
			if (_highlightRectangle.Bottom >= _highlight.Height)
				_highlightRectangle.Y = 0;
		}
		
		#region IGuiControl implementation
		/// <summary>
		/// Returns this to keep input, the map renderer or in-game menu to hand input over, or null
		/// to end the turn. With pieces pending, up/down move the selection, Y toggles the stat
		/// pane and A sends the selected piece to the map. With none pending, the same input moves
		/// between the three buttons and presses them.
		/// </summary>
		public IGuiControl ProcessGamePadState (GameTime gameTime, GamePadState current, GamePadState previous)
		{
			IGuiControl returnControl = this;
			
			#region hack stick support
			// Kept for buttonJustPressed, which compares these two states.
			_current = current;
			_previous = previous;
			List<Piece> readyToBePlaced = _race.toBePlacedPieces ();
			
			bool downNow = buttonJustPressed(Buttons.DPadDown);
			bool upNow = buttonJustPressed(Buttons.DPadUp);
			
			// Held input repeats: once more than 0.2 s have passed, a held D-pad or any left-stick
			// tilt gives one step, up checked before down, about five steps a second. The timer
			// restarts whether or not anything was held.
			TimeSpan sinceLastUpdate = gameTime.TotalGameTime - _lastUpdateTime;
			if (sinceLastUpdate.TotalSeconds > 0.2)
			{
				if(current.IsButtonDown(Buttons.DPadUp))
					upNow = true;
				else if(current.IsButtonDown(Buttons.DPadDown))
					downNow = true;
				else if (current.ThumbSticks.Left.Y > 0.0f)
					upNow = true;
				else if (current.ThumbSticks.Left.Y < 0.0f)
					downNow = true;
				
				_lastUpdateTime = gameTime.TotalGameTime;
			}
			#endregion
			
			#region Ready to be Played Control
			if (readyToBePlaced.Count > 0)
			{
				// The list shrinks as pieces are placed, so the selection is pulled back onto the
				// last entry before it is used as an index.
				if (_selectedReadyUnit >= readyToBePlaced.Count)
					_selectedReadyUnit = readyToBePlaced.Count -1;
				
				if(downNow)
				{
					if (_selectedReadyUnit < (readyToBePlaced.Count -1))
					{
						_selectedReadyUnit ++;
						SoundManager.Instance().PlaySound("menu_highlight");
					}
				}
				
				if(upNow)
				{
					if (_selectedReadyUnit > 0)
					{
						_selectedReadyUnit --;
						SoundManager.Instance().PlaySound("menu_highlight");
					}
				}
					
				// Refreshed every pass so the help text always names the currently selected piece.
				setText(gameTime, "|(A)| Deploy " + readyToBePlaced[_selectedReadyUnit].Name() + " on the map.  |(Y)| " + (_displayInfo ? "Hide" : "Show") + " details");
				
				if(buttonJustPressed(Buttons.Y))
				{
					SoundManager.Instance().PlaySound("menu_select");
					_displayInfo = ! _displayInfo;
					setText(gameTime, "|(A)| Deploy " + readyToBePlaced[_selectedReadyUnit].Name() + " on the map.  |(Y)| " + (_displayInfo ? "Hide" : "Show") + " details");
					_microhelp.BeNotifiedButtonJustPressed(Buttons.Y, gameTime);
				}
				
				if(buttonJustPressed(Buttons.A))
				{
					SoundManager.Instance().PlaySound("menu_select");
					_buttonPressedAtTime = gameTime.TotalGameTime.TotalSeconds;
					_microhelp.BeNotifiedButtonJustPressed(Buttons.A, gameTime);	
					_mapRenderer.Activate(this);
					// The map receives this control as the owner of the piece being placed, and
					// becomes the control that gets the next input.
					_mapRenderer.SetMode(MapRenderer.Mode.PlacePiece, readyToBePlaced[_selectedReadyUnit], this);
					
					returnControl = _mapRenderer;
					
					BeNotifiedButtonJustPressed(Buttons.A, gameTime);
				}
				
				
			}
			#endregion
			#region SwapFocusControl
			else
			{
				// && binds tighter than ||, so this fires on LB, on A while swap focus is focused,
				// or whenever the bounce flag is set.
				if(buttonJustPressed(Buttons.LeftShoulder) || (buttonJustPressed(Buttons.A) && _focus == Focus.SwapFocus  || _bounceControl))
				{
					SoundManager.Instance().PlaySound("menu_select");
					BeNotifiedButtonJustPressed(Buttons.LeftShoulder, gameTime);
					// Control is handed over only while active. Clearing _active stops the button
					// highlight, and the relabelled text lasts until the next Activate rebuilds
					// it.
					if (_active)
					{
						_active = false;
						_focusComponents[1]._text = "to Info panel";
						_focusComponents[1]._position.X = _focusComponents[0]._position.X - 16;
						_mapRenderer.Activate(this);
						_mapRenderer.SetMode(MapRenderer.Mode.SelectPiece, null, null);
						returnControl = _mapRenderer;
					}
				}
				
				if(buttonJustPressed(Buttons.RightShoulder) || (buttonJustPressed(Buttons.A) && _focus == Focus.EndTurn))
				{
					SoundManager.Instance().PlaySound("menu_select");
					BeNotifiedButtonJustPressed(Buttons.RightShoulder, gameTime);
					
					returnControl = null; // null makes the map handle an endturn
				}


				// Each branch overwrites returnControl, so when several buttons are released in
				// one frame the last match wins; RB and Start together open the menu.
				if (buttonJustPressed(Buttons.Start) || (buttonJustPressed(Buttons.A) && _focus == Focus.OptionsMenu))
				{
					SoundManager.Instance().PlaySound("menu_select");
	
					BeNotifiedButtonJustPressed(Buttons.Start, gameTime);
					_ingameMenuControl.Activate(this);
					returnControl = _ingameMenuControl;
				}
				
				// Down steps toward EndTurn and up toward SwapFocus, stopping at either end of the
				// enum order.
				if (downNow)
				{
					if (_focus != Focus.EndTurn)
					{
						_focus++;
						SoundManager.Instance().PlaySound("menu_highlight");
					}
				}
				
				if (upNow)
				{
					if (_focus != Focus.SwapFocus)
					{
						_focus--;
						SoundManager.Instance().PlaySound("menu_highlight");
					}
				}
				
			}
			#endregion
 
			return returnControl;			
		}
		
		/// <summary>
		/// True on the frame a button is released: down in the previous state, up in the current
		/// one.
		/// </summary>
		bool buttonJustPressed (Buttons buttons)
		{
			if (_current.IsButtonUp (buttons) && _previous.IsButtonDown (buttons))
				return true;
			else
				return false;
		}
		
		public bool IsEnabled ()
		{
			return _enabled;
		}
		public void Enable (bool newValue)
		{
			_enabled = newValue;
		}
		
		public void ProcessClick (GameTime gameTime, Vector2 position)
		{
			throw new NotImplementedException ();
		}
		
		public Vector2 Position
		{
			get {
				return _position;
			}
			set {
				_position = value;
			}
		}
		
		/// <summary>
		/// Only drops this control's references; nothing is unloaded from the content manager.
		/// </summary>
		public void Dispose()
		{
			_background = null;
			_hotkey = null;
			_readylabel = null;
			_unitbox = null;
			_font = null;
			_infoPane = null;
			_microhelp = null;
			_unitPressedBox = null;
			_highlight = null;
		}
		
		#region IMicroHelpRequester
		
		public bool IsActive()
		{
			return _active;
		}
		
		public void Activate (IGuiControl cameFrom)
		{
			// Cleared before being rechecked below, so a bounce from an earlier activation never
			// carries over.
			_bounceControl = false;
			_active = true;
			_cameFrom = cameFrom;
			setupSecondaryCoordinates();
			setText(null, "Swap focus to Map |(LB)|, end turn |(RB)|");
			
			if (_cameFrom != _mapRenderer && _race.toBePlacedPieces().Count == 0)
			{
				_bounceControl = true; // if no units to be played, drag back to the mapRenderer (we can't do anything)
			}
		}
		
		public MicroHelpControl MicroHelp 
		{
			get {return _microhelp;}
			set {_microhelp = value;}
		}
		#endregion
		
		public void setText(GameTime gameTime, String text)
		{
			_microhelp.setText(gameTime, text);
		}
		
		/// <summary>
		/// Records the press time on each text component bound to that button, across all three
		/// lists built by Activate.
		/// </summary>
		public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
		{
			_focusComponents.ForEach( (tc) => { if(tc._button == buttons) tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds; });
			_endTurnComponents.ForEach((tc) => { if(tc._button == buttons) tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds; });
			_optionsComponents.ForEach((tc) => { if(tc._button == buttons) tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds; });
		}
		
		/// <summary>
		/// Removes the piece from the race's pending list, which Draw and ProcessGamePadState
		/// re-read on their next call.
		/// </summary>
		public void removePiece(Piece pieceToRemove)
		{
			_race.removeToBePlacedPiece(pieceToRemove);
		}
		
		public SpriteFont Font
		{
			get {return _font;}
			set {_font = value;}
		}
		#endregion
	}
}

/*
 * Shows a credits page over a background, with paging arrows driven by the gamepad. startSequence
 * loads the textures and fixes the layout, so it must precede Draw and Update. Update turns D-pad
 * and left-stick input into page steps and stamps their times for Draw's 0.2 s cyan highlight. A
 * left step from the first page marks the screen finished, and Next then returns a main menu
 * sequence.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace StackGui
{
	public class ShowCreditsSequence : IGuiSequence
	{
		private StackGameSettings.SequenceSettings _settings;
		private Texture2D _background;
		private bool _hasStarted;
		private bool _finished;
		private GuiSequencer _sequencer;
		private Rectangle _rectangle, _safeRectangle;
		private GamePadState _previous;
		/// <summary>
		/// Current page index, kept within the bounds of _instructions by Update.
		/// </summary>
		private int _screen;
		private Texture2D _nextButton, _prevButton;
		private List<Texture2D> _instructions;
		private Vector2 _nextButtonPosition,_prevButtonPosition;
		private Vector2 _origin;
		/// <summary>
		/// Last time the 0.2 s held-input window elapsed; it limits repeats while a direction is
		/// held.
		/// </summary>
		private TimeSpan _lastUpdateTime;
		private TimeSpan _lastScrollLeftTime,_lastScrollRightTime;
		public ShowCreditsSequence()
		{

		}

		public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;
			_sequencer = sequencer;
			_settings = content.Load<StackGameSettings.SequenceSettings>("sequence/CreditsSequence");
			_background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_nextButton = content.Load<Texture2D>("textures/buttons/nextscreen");
			_prevButton = content.Load<Texture2D>("textures/buttons/prevscreen");
			_rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
			_safeRectangle = graphics.Viewport.TitleSafeArea;
			SpriteFont font;
			// Width below 1920 pixels selects SmallFont, otherwise ControlFont; the loaded font
			// stays in this local.
			if(graphics.Viewport.Width<1920)
			{
				font = content.Load<SpriteFont>(_settings.SmallFont);
			}
			else
			{
				font = content.Load<SpriteFont>(_settings.ControlFont);
			}

			// Only the credits page is added, so the next arrow is hidden and any left step ends
			// the screen.
			_instructions = new List<Texture2D>(3);
			_instructions.Add(content.Load<Texture2D>("textures/instructions/credits"));

			// Centred origin plus a half-size inset aligns the arrow's right and bottom edges with
			// the title-safe area at scale 1. The previous arrow sits at the left edge at the same
			// height.
			_nextButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - _nextButton.Width/2,graphics.Viewport.TitleSafeArea.Bottom - _nextButton.Height/2);
			_prevButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left + _nextButton.Width/2,_nextButtonPosition.Y);

			_origin = new Vector2(_nextButton.Width/2,_nextButton.Height/2);
		}

		#region IGuiSequence implementation
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw(_background,_rectangle,Color.White);
			spriteBatch.Draw(_instructions[_screen],_safeRectangle,Color.White);
			// Sine pulse between 0.90 and 1.00 scale, peaking near 1.57 s.
			float scale = 0.95f + (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds)*0.05f;
			if(_screen < (_instructions.Count - 1))
			{
				var nextColour = Color.White;
				if((gameTime.TotalGameTime-_lastScrollRightTime).TotalSeconds<0.2)
				{
					nextColour = Color.Cyan;
				}
				spriteBatch.Draw(_nextButton,_nextButtonPosition,null,nextColour,0.0f,_origin,scale,SpriteEffects.None,0.0f);
			}

			var prevColour = Color.White;
			if((gameTime.TotalGameTime-_lastScrollLeftTime).TotalSeconds<0.2)
			{
				prevColour = Color.Cyan;
			}
			
			// Always drawn, because a left step is the way out of this screen.
			spriteBatch.Draw(_prevButton,_prevButtonPosition,null,prevColour,0.0f,_origin,scale,SpriteEffects.None,0.0f);
		}

		bool buttonJustPressed(GamePadState gps,Buttons buttons)
		{
			// Fires on release, when the previous frame held the button and this one does not.
			return gps.IsButtonUp(buttons) && _previous.IsButtonDown(buttons);
		}

		public bool Update(GameTime gameTime)
		{
			var gps = GamePad.GetState(_sequencer.Player());
			bool pressLeft = buttonJustPressed(gps,Buttons.LeftThumbstickLeft);
			bool pressRight = buttonJustPressed(gps,Buttons.LeftThumbstickRight);
			// After more than 0.2 s, a held D-pad direction or sideways stick tilt counts as a
			// step, with the D-pad checked first. With the last reset at 2.0 s, the next held step
			// comes just after 2.2 s.
			if((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
			{
				if(gps.IsButtonDown(Buttons.DPadLeft))
				{
					pressLeft = true;
				}
				else if(gps.IsButtonDown(Buttons.DPadRight))
				{
					pressRight = true;
				}
				else
				{
					if(gps.ThumbSticks.Left.X>0)
					{
						pressRight = true;
					}
					else if(gps.ThumbSticks.Left.X<0)
					{
						pressLeft = true;
					}
				}
				_lastUpdateTime = gameTime.TotalGameTime;
			}

			// Checked before left, so opposing inputs in one frame step forward and then back.
			if(pressRight)
			{
				if(_screen < (_instructions.Count - 1))
				{
					_screen++;
					_lastScrollRightTime = gameTime.TotalGameTime;

				}

			}

			if(pressLeft)
			{
				if(_screen>0)
				{
					_screen--;
					_lastScrollLeftTime = gameTime.TotalGameTime;

				}
				else
				{
					_finished = true;
				}
			}
			// Saved last so the next frame's release test sees this frame's state.
			_previous = gps;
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

		public bool HasFinished()
		{
			return _finished;
		}

		public IGuiSequence Next()
		{
			return new MainMenuSequence();
		}
		#endregion
	}
}

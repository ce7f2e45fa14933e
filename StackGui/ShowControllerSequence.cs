/*
 * Shows paged instructions over a background, with the current page filling the title-safe area
 * and pulsing arrow buttons in its lower corners. Update reads the player's gamepad each frame and
 * turns D-pad and left-stick input into left or right page steps. It records when each step
 * happened, so Draw can tint the matching arrow cyan for 0.2 s. Stepping left from the first page
 * sets the finished flag, after which Next returns a main menu sequence. startSequence must run
 * before Draw or Update, as it loads the textures and fixes the layout.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace StackGui
{
	public class ShowControllerSequence : IGuiSequence
	{
		private StackGameSettings.SequenceSettings _settings;
		private Texture2D _background;
		private bool _hasStarted;
		private bool _finished;
		private GuiSequencer _sequencer;
		private Rectangle _rectangle, _safeRectangle;
		private GamePadState _previous;
		/// <summary>
		/// Index into _instructions of the page on show; Update keeps it between 0 and Count - 1.
		/// </summary>
		private int _screen;
		private Texture2D _nextButton, _prevButton;
		private List<Texture2D>_instructions;
		private Vector2 _nextButtonPosition,_prevButtonPosition;
		private Vector2 _origin;
		/// <summary>
		/// When the 0.2 s repeat window for held input last elapsed.
		/// </summary>
		private TimeSpan _lastUpdateTime;
		private TimeSpan _lastScrollLeftTime,_lastScrollRightTime;

		public ShowControllerSequence()
		{

		}

		public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;
			_sequencer = sequencer;
			_settings = content.Load<StackGameSettings.SequenceSettings>("sequence/HowToPlaySequence");
			_background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_nextButton = content.Load<Texture2D>("textures/buttons/nextscreen");
			_prevButton = content.Load<Texture2D>("textures/buttons/prevscreen");
			_rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
			_safeRectangle = graphics.Viewport.TitleSafeArea;
			SpriteFont font;
			// Viewports narrower than 1920 pixels load SmallFont, otherwise ControlFont; the font
			// is kept only in this local.
			if(graphics.Viewport.Width<1920)
			{
				font = content.Load<SpriteFont>(_settings.SmallFont);
			}
			else
			{
				font = content.Load<SpriteFont>(_settings.ControlFont);
			}

			// Only the control layout page is added, so _screen stays 0, the next arrow is never
			// drawn and any left step finishes the screen.
			_instructions = new List<Texture2D>(3);
			_instructions.Add(content.Load<Texture2D>("textures/instructions/controllayout"));

			// With _origin at the button centre, subtracting half the size puts the arrow's right
			// and bottom edges on the title-safe bounds at scale 1. The previous arrow mirrors
			// this on the left edge, at the same height and sized from the next button's width.
			_nextButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - _nextButton.Width/2,graphics.Viewport.TitleSafeArea.Bottom - _nextButton.Height/2);
			_prevButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left + _nextButton.Width/2,_nextButtonPosition.Y);

			_origin = new Vector2(_nextButton.Width/2,_nextButton.Height/2);
		}

		#region IGuiSequence implementation
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw(_background,_rectangle,Color.White);
			spriteBatch.Draw(_instructions[_screen],_safeRectangle,Color.White);
			// Pulses arrows between 0.90 and 1.00: 0.95 at 0 s, 1.00 near 1.57 s, one cycle about
			// 6.28 s.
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

			// Drawn even on the first page, since stepping left there leaves the screen.
			var prevColour = Color.White;
			if((gameTime.TotalGameTime-_lastScrollLeftTime).TotalSeconds<0.2)
			{
				prevColour = Color.Cyan;
			}
			
			spriteBatch.Draw(_prevButton,_prevButtonPosition,null,prevColour,0.0f,_origin,scale,SpriteEffects.None,0.0f);
		}

		bool buttonJustPressed(GamePadState gps,Buttons buttons)
		{
			// True only on the frame a button goes from down to up, so a stick flick counts once,
			// on release.
			return gps.IsButtonUp(buttons) && _previous.IsButtonDown(buttons);
		}

		public bool Update(GameTime gameTime)
		{
			var gps = GamePad.GetState(_sequencer.Player());
			bool pressLeft = buttonJustPressed(gps,Buttons.LeftThumbstickLeft);
			bool pressRight = buttonJustPressed(gps,Buttons.LeftThumbstickRight);
			// Held D-pad directions, with the D-pad taking priority, or any sideways stick tilt
			// count as a step once more than 0.2 s has passed. For example, if the window reset at
			// 1.0 s, holding right steps again on the first frame after 1.2 s.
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
				// Reset even when nothing is held, so the held-input path may lag a fresh press by
				// up to 0.2 s; the release edge works in between.
				_lastUpdateTime = gameTime.TotalGameTime;
			}

			// Right is handled before left, so a frame with both flags set can step forward and
			// then back.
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
			// Stored after the checks so the next frame's release test compares against this one.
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

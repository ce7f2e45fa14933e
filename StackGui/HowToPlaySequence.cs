/*
 * Shows a series of instruction pages over a background and lets the sequencer's player page
 * through them with the gamepad. startSequence loads the settings, textures and button layout, and
 * must run before Update or Draw because both read what it sets. Update moves _screen on an A
 * release, on the D-pad or on the stick, and records when each scroll happened. Draw shows the
 * current page and pulsing arrows, flashing the matching arrow cyan just after a scroll. Releasing
 * B, or paging left from the first page, finishes the sequence, and Next then returns to the main
 * menu.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using StackGameSettings;
using StackLog;
using StackRen;

namespace StackGui
{
    public class HowToPlaySequence : IGuiSequence
    {
        private SequenceSettings _settings;
        private Texture2D _background;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private Rectangle _safeRectangle;

        /// <summary>
        /// Gamepad state from the previous Update; buttonJustPressed compares against it, so a
        /// button counts when it is released, not when it goes down.
        /// </summary>
        private GamePadState _previous;
        /// <summary>
        /// Zero-based index of the page shown; Update keeps it between 0 and _instructions.Count -
        /// 1.
        /// </summary>
        private int _screen;

        private Texture2D _nextButton;
        private Texture2D _prevButton;

        private List<Texture2D> _instructions;

        private Vector2 _nextButtonPosition;
        private Vector2 _prevButtonPosition;
        private Vector2 _origin;

        /// <summary>
        /// Time of the last 0.2-second poll of the D-pad and stick in Update; it throttles paging
        /// while a direction is held.
        /// </summary>
        private TimeSpan _lastUpdateTime;
        /// <summary>
        /// Set when paging happens; Draw tints the matching arrow cyan for 0.2 seconds after these
        /// times.
        /// </summary>
        private TimeSpan _lastScrollLeftTime;
        private TimeSpan _lastScrollRightTime;
        
        public HowToPlaySequence()
        {

        }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/HowToPlaySequence");

            _background = content.Load<Texture2D>(_settings.BackgroundTexture);

            _nextButton = content.Load<Texture2D>(@"textures/buttons/nextscreen");
            _prevButton = content.Load<Texture2D>(@"textures/buttons/prevscreen");


            // _rectangle covers the whole viewport for the background, while instruction pages are
            // stretched into the title-safe area.
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _safeRectangle = graphics.Viewport.TitleSafeArea;

            // figure out font
            if (graphics.Viewport.Width < 1920)
            {
                content.Load<SpriteFont>(_settings.SmallFont);
            }
            else
            {
                content.Load<SpriteFont>(_settings.ControlFont);
            }

            _instructions = new List<Texture2D>(3);
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplayone"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplaytwo"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplaythree"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplayfour"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplayfive"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplaysix"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplayseven"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplayeight"));
            _instructions.Add(content.Load<Texture2D>(@"textures/instructions/howtoplaynine"));

            // Arrow positions are button centres, set half a button in from the title-safe
            // corners; _origin at the texture centre makes Draw place and scale each arrow around
            // that point. Both arrows use _nextButton's size, so the two textures are treated as
            // the same size.
            _nextButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - _nextButton.Width/2, 
                graphics.Viewport.TitleSafeArea.Bottom  - _nextButton.Height/2);

            _prevButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left + _nextButton.Width / 2, _nextButtonPosition.Y);
            _origin = new Vector2(_nextButton.Width/2,_nextButton.Height/2);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);

            spriteBatch.Draw(_instructions[_screen], _safeRectangle, Color.White);

            // Pulses the arrows between 0.90 and 1.00 of their size, one cycle about every 6.28
            // seconds; for example, at 1.57 seconds sin is 1 and the scale is 1.00.
            float scaleFactor = 0.95f + (float) Math.Sin(gameTime.TotalGameTime.TotalSeconds)*0.05f;

            // The next arrow is hidden on the last page, where paging right does nothing; the
            // previous arrow always shows because paging left on the first page leaves the screen.
            if (_screen < _instructions.Count-1) {
                Color nextColour = Color.White;
                TimeSpan sinceScrollRight = gameTime.TotalGameTime - _lastScrollRightTime;
                if (sinceScrollRight.TotalSeconds < 0.2)
                {
                    nextColour = Color.Cyan;
                }
                spriteBatch.Draw(_nextButton, _nextButtonPosition, null, nextColour, 0, _origin, scaleFactor, SpriteEffects.None, 0);
            }
 

            Color prevColour = Color.White;
            TimeSpan sinceScrollLeft = gameTime.TotalGameTime - _lastScrollLeftTime;
            if (sinceScrollLeft.TotalSeconds < 0.2)
            {
                prevColour = Color.Cyan;
            }
            spriteBatch.Draw(_prevButton, _prevButtonPosition, null, prevColour, 0, _origin, scaleFactor, SpriteEffects.None, 0);
        }

        private bool buttonJustPressed(GamePadState gps, Buttons buttons)
        {
            return (gps.IsButtonUp(buttons) && _previous.IsButtonDown(buttons));
        }

        public bool Update(GameTime gameTime)
        {
            GamePadState state = GamePad.GetState(_sequencer.Player());

            // _finished is overwritten on each call, so it is true only for the update in which B
            // was released or left was taken on the first page.
            _finished = buttonJustPressed(state, Buttons.B); // for now
            bool left = false;
            bool right = buttonJustPressed(state, Buttons.A);


            // Only one direction is taken per poll, with left before right and the D-pad before
            // the stick; any nonzero stick X counts. The timer restarts even when nothing is held,
            // so a new press can wait up to 0.2 seconds. A release of A pages right outside this
            // throttle.
            if (((gameTime.TotalGameTime - _lastUpdateTime)).TotalSeconds > 0.2)
            {
                if (state.IsButtonDown(Buttons.DPadLeft))
                {
                    left = true;
                }
                else if (state.IsButtonDown(Buttons.DPadRight))
                {
                    right = true;
                }
                else if (state.ThumbSticks.Left.X > 0)
                {
                    right = true;
                }
                else if (state.ThumbSticks.Left.X < 0)
                {
                    left = true;
                }
                _lastUpdateTime = gameTime.TotalGameTime;
            }

            // With nine pages, _screen stops at 8, and a right press there changes nothing.
            if (right && _screen < _instructions.Count - 1)
            {
                _screen++;
                _lastScrollRightTime = gameTime.TotalGameTime;
            }

            if (left)
            {
                if (_screen > 0)
                {
                    _screen--;
                    _lastScrollLeftTime = gameTime.TotalGameTime;
                }
                else
                {
                    _finished = true; // can't scroll any more left
                }
            }
            // Stored last so that the next call's release checks compare against this frame.
            _previous = state;
            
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
    }
}

/*
 * Lets the player set the sound effects and music volumes with two slider rows. The volumes are
 * read from and written to the SoundManager singleton. ProcessGamePadState turns D-pad and stick
 * input into focus moves between the two rows and into volume steps of 0.1, clamped to 0 through
 * 1, with a click sound on each step. Releasing A or B saves both volumes through StorageManager
 * and marks the control finished. Draw reads the live volumes each frame, so it always shows the
 * current levels. Font must be set before Draw, and Activate() clears the finished and cancelled
 * flags for reuse.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using StackLog;
using StackRen;


namespace StackGui
{

    class OptionsDataControl : IGuiControl
    {
        /// <summary>
        /// Set when A or B is released in ProcessGamePadState and cleared by Activate(); the owning
        /// sequence polls it through IsFinished.
        /// </summary>
        private bool _finished;
        private bool _cancelled;

        public bool IsFinished
        {
            get
            {
                return _finished;
            }
        }

        public bool Cancelled
        {
            get
            {
                return _cancelled;
            }
        }

        private Vector2 _position;
        private Vector2 _sfxVolumeLabelPosition;
        private Vector2 _musicVolumeLabelPosition;
        private Vector2 _sfxVolumePosition;
        private Vector2 _musicVolumePosition;

      
        private Texture2D _background;
        private Texture2D _selectionButton;
        private Texture2D _highlight;
        private Texture2D _slider;

        private Rectangle _targetBackground;
        private Rectangle _highlightRectangle;

        private SpriteFont _font;

        private MicroHelpControl _microhelp;
        private IGuiControl _cameFrom;

        /// <summary>
        /// Which row has focus: 0 is the sound effects volume and 1 is the music volume. Draw
        /// colours and highlights that row, and left and right change its volume.
        /// </summary>
        private int focus;

        /// <summary>
        /// Copies of the states passed to ProcessGamePadState, kept so that buttonJustPressed can
        /// compare them.
        /// </summary>
        private GamePadState _current;
        private GamePadState _previous;
        /// <summary>
        /// Time of the last D-pad press or repeat; it starts at zero.
        /// </summary>
        private TimeSpan _lastUpdateTime = new TimeSpan();
       
        private bool _enabled = true;


        public OptionsDataControl(Rectangle rect, ContentManager content)
        {
            setupCoordinates(rect, content);
        }

        private void setupCoordinates(Rectangle rect, ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/options");
            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _slider = content.Load<Texture2D>("textures/controls/slider");
            _targetBackground = rect;

            // A 64 by 32 window into the highlight texture, starting 96 pixels in;
            // moveHighlightRectangle slides it down to animate the focus box.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);

            // Each label and its slider share a position, and Draw shifts the slider right by the
            // measured label width. The rows sit 32 pixels apart, 16 pixels in from the panel's
            // corner.
            _sfxVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 16);
            _sfxVolumePosition = new Vector2(rect.X + 16, rect.Y + 16);
            
            _musicVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 48);
            _musicVolumePosition = new Vector2(rect.X + 16, rect.Y + 48);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Volumes are read from SoundManager on every draw, so the sliders show whatever level
            // it holds, expected to be between 0 and 1.
            float sfx = SoundManager.Instance().SfxVolume();
            float music = SoundManager.Instance().MusicVolume();

            string label = "Sound FX Volume";

            Vector2 size = _font.MeasureString(label);
            Color textColor = focus == 0 ? Color.Goldenrod : Color.Black;

            spriteBatch.DrawString(_font, label, _sfxVolumeLabelPosition, textColor, 0, Vector2.Zero, 1 , SpriteEffects.None, 0);

            // draw left version of slider
            Rectangle left = new Rectangle(0, 0, (int)(_slider.Width * sfx), _slider.Height);
            // The slider texture is split at the volume fraction: the left part is drawn white and
            // the rest red, each stretched to twice its width. With a 100-pixel slider and volume
            // 0.3, the left source is 30 pixels drawn 60 wide, and the right source starts at 30,
            // is 70 wide and is drawn 140 wide starting 60 pixels later, so the bar is 200 pixels
            // in total.
            Rectangle right = new Rectangle((int)(_slider.Width * sfx),0, (int)(_slider.Width * (1 - sfx)), _slider.Height);
            Rectangle leftTarget = new Rectangle((int)_sfxVolumePosition.X + (int) size.X, (int)_sfxVolumePosition.Y, (int)(_slider.Width * sfx * 2), _slider.Height);
            Rectangle rightTarget = new Rectangle((int)_sfxVolumePosition.X + (int)(_slider.Width * sfx * 2) + (int) size.X,
            (int)_sfxVolumePosition.Y, (int)(_slider.Width * (1 - sfx) * 2), _slider.Height);

            spriteBatch.Draw(_slider, leftTarget, left, Color.White);
            spriteBatch.Draw(_slider, rightTarget, right, Color.Red);


            if (focus == 0)
            {
                // The focus box spans the label, the doubled slider and 8 more pixels, and is as
                // tall as the text.
                Rectangle focusRect = new Rectangle((int) _sfxVolumeLabelPosition.X, (int) _sfxVolumeLabelPosition.Y,
                    (int) size.X + _slider.Width * 2 + 8, (int) size.Y);
                spriteBatch.Draw(_highlight, focusRect, _highlightRectangle, Color.White);
                // Advanced only while the focused row is drawn, so the animation moves one pixel
                // per frame.
                moveHighlightRectangle();
            }


            string musicLabel = "Music Volume";

            size = _font.MeasureString(label);
            textColor = focus == 1 ? Color.Goldenrod : Color.Black;

            spriteBatch.DrawString(_font, musicLabel, _musicVolumeLabelPosition, textColor, 0, Vector2.Zero, 1, SpriteEffects.None, 0);

            // draw left version of slider
            Rectangle musicLeft = new Rectangle(0, 0, (int)(_slider.Width * music), _slider.Height);
            Rectangle musicRight = new Rectangle((int)(_slider.Width * music), 0, (int)(_slider.Width * (1 - music)), _slider.Height);
            Rectangle musicLeftTarget = new Rectangle((int)_musicVolumePosition.X + (int)size.X, (int)_musicVolumePosition.Y, (int)(_slider.Width * music * 2), _slider.Height);
            Rectangle musicRightTarget = new Rectangle((int)_musicVolumePosition.X + (int)(_slider.Width * music * 2) + (int) size.X, (int) _musicVolumePosition.Y, 
                (int) (_slider.Width * (1 - music) * 2), _slider.Height);

            spriteBatch.Draw(_slider, musicLeftTarget, musicLeft, Color.White);
            spriteBatch.Draw(_slider, musicRightTarget, musicRight, Color.Red);

            if (focus == 1)
            {
                Rectangle focusRect = new Rectangle((int)_musicVolumeLabelPosition.X, (int)_musicVolumeLabelPosition.Y, 
                    (int)size.X + _slider.Width * 2 +8, (int)size.Y);
                spriteBatch.Draw(_highlight, focusRect, _highlightRectangle, Color.White);
                moveHighlightRectangle();
            }
        }


        /// <summary>
        /// Moves the highlight window down one pixel and wraps it to the top once its bottom
        /// reaches the texture's bottom. With a 64-pixel-tall texture, the window reaches Y 32, its
        /// bottom is 64, and Y returns to 0, so the drawn offsets run from 0 to 31.
        /// </summary>
        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y += 1;
         
            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }
    

        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl result = this;

            // Stored before the buttonJustPressed calls below, which read these fields.
            _current = current;
            _previous = previous;

            // D-pad presses are caught on the way down, unlike A and B, which buttonJustPressed
            // catches on release.
            bool left = current.IsButtonDown(Buttons.DPadLeft) && previous.IsButtonUp(Buttons.DPadLeft);
            bool right = current.IsButtonDown(Buttons.DPadRight) && previous.IsButtonUp(Buttons.DPadRight);
            bool up = current.IsButtonDown(Buttons.DPadUp) && previous.IsButtonUp(Buttons.DPadUp);
            bool down = current.IsButtonDown(Buttons.DPadDown) && previous.IsButtonUp(Buttons.DPadDown);

            // A D-pad press counts once, when it goes down, and restarts the repeat delay; held
            // D-pad or stick then repeats every 0.2 seconds; only one direction counts per repeat.
            if (left || right || up || down)
            {
                _lastUpdateTime = gameTime.TotalGameTime;
            }
            if (((gameTime.TotalGameTime - _lastUpdateTime)).TotalSeconds > 0.2)
            {

                if (current.IsButtonDown(Buttons.DPadLeft))
                {
                    left = true;
                }
                else if (current.IsButtonDown(Buttons.DPadRight))
                {
                    right = true;
                }
                else if (current.IsButtonDown(Buttons.DPadUp))
                {
                    up = true;
                }
                else if (current.IsButtonDown(Buttons.DPadDown))
                {
                    down = true;
                }
                else if (current.ThumbSticks.Left.X > 0.5)
                {
                    right = true;
                }
                else if (current.ThumbSticks.Left.X < -0.5)
                {
                    left = true;
                }
                else if (current.ThumbSticks.Left.Y > 0.5)
                {
                    up = true;
                }
                else if (current.ThumbSticks.Left.Y < -0.5)
                {
                    down = true;
                }
                _lastUpdateTime = gameTime.TotalGameTime;
            }

            // There are only two rows, so down on row 1 or up on row 0 changes nothing.
            if (down && focus == 0)
            {
                focus = 1;
            }
            if (up && focus == 1)
            {
                focus = 0;
            }
            // Each step is 0.1, clamped at 0; for example, 0.05 becomes -0.05 and is set to 0. The
            // click sound plays even when the volume was already at the limit.
            if (left)
            {
                switch (focus)
                {
                    case 0:
                        float v = SoundManager.Instance().SfxVolume();
                        v -= 0.1f;
                        if (v < 0.0f)
                        {
                            v = 0.0f;
                        }
                        SoundManager.Instance().SfxVolume(v);
                        SoundManager.Instance().PlaySound("menu_select");
                        break;
                    case 1:
                        v = SoundManager.Instance().MusicVolume();
                        v -= 0.1f;
                        if (v < 0.0f)
                        {
                            v = 0.0f;
                        }
                        SoundManager.Instance().MusicVolume(v);
                        SoundManager.Instance().PlaySound("menu_select");
                        break;
                }
            }
            // Raises the volume by 0.1 and clamps it at 1, which also absorbs float drift from
            // repeated 0.1 steps; for example, 0.95 becomes 1.0 rather than 1.05.
            if (right)
            {
                switch (focus)
                {
                    case 0:
                        float v = SoundManager.Instance().SfxVolume();
                        v += 0.1f;
                        if (v > 1.0f)
                        {
                            v = 1.0f;
                        }
                        SoundManager.Instance().SfxVolume(v);
                        SoundManager.Instance().PlaySound("menu_select");
                        break;
                    case 1:
                        v = SoundManager.Instance().MusicVolume();
                        v += 0.1f;
                        if (v > 1.0f)
                        {
                            v = 1.0f;
                        }
                        SoundManager.Instance().MusicVolume(v);
                        SoundManager.Instance().PlaySound("menu_select");
                        break;
                }
            }

            // A and B both save and finish. The saved options take both volumes from SoundManager
            // and set PlayMusic to true.
            if (buttonJustPressed(Buttons.A) || buttonJustPressed(Buttons.B))
            {
                // save options as we set it
                StorageManager.Instance().persistOptions(new OptionsData()
                {
                    MusicVolume = SoundManager.Instance().MusicVolume(),
                    SfxVolume = SoundManager.Instance().SfxVolume(),
                    PlayMusic = true
                });

                _finished = true;
            }
            // result is never reassigned, so the control returns itself and keeps receiving input.
            return result;
        }

        /// <summary>
        /// True only in the update where the button was down before and is up now.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {

            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons) )
            {
                return true;
            }
            return false;
        }

        public bool IsEnabled()
        {
            return true;
        }

        public void Enable(bool newValue)
        {
            _enabled = newValue;
        }

        /// <summary>
        /// Pointer input is not supported by this control.
        /// </summary>
        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
            throw new System.NotSupportedException();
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

        public void Dispose()
        {

            _background = null;
        }

        public bool IsActive()
        {
            return false;
        }

        public void Activate(IGuiControl cameFrom)
        {
            _cameFrom = cameFrom;
        }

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

        /// <summary>
        /// Forwards to the MicroHelp control, which must be assigned before this is called.
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }

        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Resets the finished and cancelled flags so the control can be run again.
        /// </summary>
        public void Activate()
        {
            _finished = false;
            _cancelled = false;
        }

        public SpriteFont Font
        {
            get { return _font; }
            set { _font = value; }
        }
    }
}

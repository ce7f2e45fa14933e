/*
 * Presents an options panel with two rows, sound-effect volume and music volume, which it reads
 * and writes through the SoundManager singleton. ProcessGamePadState turns gamepad input into
 * focus moves between the rows. It also changes the focused row's volume in steps of 0.1, clamped
 * to 0–1. Releasing A or B saves both volumes through StorageManager and raises IsFinished. Draw
 * reads the current volumes every frame, so the sliders follow every change. The constructor loads
 * textures and positions but not the font, so Font must be assigned before the first Draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using StackLog;
using StackRen;

namespace StackGui
{
    class QuickbattleOptionsControl : IGuiControl, IDisposable
    {
        public bool IsFinished { get { return _finished; } }
        public bool Cancelled { get { return _cancelled; } }

        private bool _enabled = true;
        private bool _finished, _cancelled;
        private Vector2 _position;
        private Vector2 _sfxVolumeLabelPosition, _musicVolumeLabelPosition;
        private Vector2 _sfxVolumePosition, _musicVolumePosition;
        private Texture2D _background, _selectionButton, _highlight, _slider;
        /// <summary>
        /// _highlightRectangle is a source rectangle inside the highlight texture; it scrolls down
        /// one pixel each frame the highlight is drawn.
        /// </summary>
        private Rectangle _targetBackground, _highlightRectangle;

        private SpriteFont _font;
        MicroHelpControl _microhelp;

        private IGuiControl _cameFrom;

        /// <summary>
        /// 0 selects the sound-effect row, 1 the music row; no other values are set here.
        /// </summary>
        private int focus = 0;

        /// <summary>
        /// Kept so buttonJustPressed can compare the two states without taking them as parameters.
        /// </summary>
        private GamePadState _current, _previous;
        /// <summary>
        /// Time of the last accepted D-pad or stick step, used for the 0.2-second repeat delay.
        /// </summary>
        private TimeSpan _lastUpdateTime;


        public QuickbattleOptionsControl(Rectangle rect, ContentManager content)
        {
            setupCoordinates(rect, content);
        }

        /// <summary>
        /// Setup button rectangles for drawing and mouse pick detection.
        /// </summary>
        private void setupCoordinates(Rectangle rect, ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/options");
            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _slider = content.Load<Texture2D>("textures/controls/slider");
            _targetBackground = rect;
            // Starts at x 96, y 0 in the highlight texture and covers a 64×32 area of it.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);
            // Each label and its slider share one anchor; Draw shifts the slider right by the
            // label's measured width. The two rows sit 32 pixels apart.
            _sfxVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 16);
            _sfxVolumePosition = new Vector2(rect.X + 16, rect.Y + 16);
            _musicVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 48);
            _musicVolumePosition = new Vector2(rect.X + 16, rect.Y + 48);

        }       

        //
        // IGuiControl
        //

        /// <summary>
        /// Draws the sound effect and music volume labels and sliders.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            float sfx = SoundManager.Instance().SfxVolume();
            float music = SoundManager.Instance().MusicVolume();

            String sfxText = "Sound FX Volume";
            Vector2 textSize = _font.MeasureString(sfxText);

            // show SFX & music volume level slider bar
            Color textColor = focus == 0 ? Color.Goldenrod : Color.Black;
            spriteBatch.DrawString(_font, sfxText, _sfxVolumeLabelPosition, textColor);

            // show SFX & music volume level indicator bar
            var left = new Rectangle(0, 0,
                (int)(_slider.Width * sfx),
                _slider.Height);
            var right = new Rectangle(
                (int)(_slider.Width * sfx),
                0, (int)(_slider.Width * (1 - sfx)),
                _slider.Height);
            // Destinations are stretched to twice the source width and start after the label. In
            // the same example the left part is 60 wide and the red part 140 wide, so the bar is
            // always about twice the slider's width.
            var leftTarget = new Rectangle(
                (int)_sfxVolumePosition.X+(int)textSize.X,
                (int)_sfxVolumePosition.Y,
                (int)(_slider.Width * sfx*2),
                _slider.Height);
            var rightTarget = new Rectangle(
                (int)_sfxVolumePosition.X + (int)(_slider.Width * sfx * 2)+(int)textSize.X,
                (int)_sfxVolumePosition.Y,
                (int)(_slider.Width * (1 - sfx)*2),
                _slider.Height);

            spriteBatch.Draw(_slider, leftTarget, left, Color.White);
            spriteBatch.Draw(_slider, rightTarget, right, Color.Red);

            if (focus == 0)
            {
                // Spans the label, the doubled slider width and 8 extra pixels, at the label's
                // height.
                var highlightPosition = new Rectangle((int)_sfxVolumeLabelPosition.X,
                    (int)_sfxVolumeLabelPosition.Y,
                    (int)textSize.X + _slider.Width*2 +8,
                    (int)textSize.Y);
                spriteBatch.Draw(_highlight, highlightPosition, _highlightRectangle, Color.White);
                // Called only for the focused row, so the highlight scrolls once per frame.
                moveHighlightRectangle();
            }

            String musText = "Music Volume";
            textSize = _font.MeasureString(sfxText);

            // show SFX & music volume level slider bar
            textColor = focus == 1 ? Color.Goldenrod : Color.Black;
            spriteBatch.DrawString(_font, musText, _musicVolumeLabelPosition, textColor);

            // show SFX & music volume level indicator bar
            left = new Rectangle(0, 0,
                (int)(_slider.Width * music),
                _slider.Height);
            right = new Rectangle(
                (int)(_slider.Width * music),
                0, (int)(_slider.Width * (1 - music)),
                _slider.Height);
            leftTarget = new Rectangle(
                (int)_musicVolumePosition.X + (int)textSize.X,
                (int)_musicVolumePosition.Y,
                (int)(_slider.Width * music * 2),
                _slider.Height);
            rightTarget = new Rectangle(
                (int)_musicVolumePosition.X + (int)(_slider.Width * music * 2) + (int)textSize.X,
                (int)_musicVolumePosition.Y,
                (int)(_slider.Width * (1 - music) * 2),
                _slider.Height);

            spriteBatch.Draw(_slider, leftTarget, left, Color.White);
            spriteBatch.Draw(_slider, rightTarget, right, Color.Red);

            if (focus == 1)
            {
                var highlightPosition = new Rectangle((int)_musicVolumeLabelPosition.X,
                    (int)_musicVolumeLabelPosition.Y,
                    (int)textSize.X + _slider.Width * 2 + 8,
                    (int)textSize.Y);
                spriteBatch.Draw(_highlight, highlightPosition, _highlightRectangle, Color.White);
                moveHighlightRectangle();
            }
        }

        /// <summary>
        /// Highlight rectangle moving vertically
        /// </summary>
        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y++;
            // The source rectangle wraps to the top when its bottom reaches the texture's height.
            // With a 64-pixel-tall texture, Y cycles through 0–31.
            if (_highlightRectangle.Bottom >= _highlight.Height)
            {
                _highlightRectangle.Y = 0;
            }
        }

        #region IGuiControl Members

        /// <summary>
        /// Always returns this control, so focus never passes to another control from here.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl toReturn = this;

            _current = current;
            _previous = previous;

            // A D-pad press counts once, when it goes down, and restarts the repeat delay, so a
            // tap is not counted again by the repeat or on release.
            bool left = current.IsButtonDown(Buttons.DPadLeft) && previous.IsButtonUp(Buttons.DPadLeft);
            bool right = current.IsButtonDown(Buttons.DPadRight) && previous.IsButtonUp(Buttons.DPadRight);
            bool up = current.IsButtonDown(Buttons.DPadUp) && previous.IsButtonUp(Buttons.DPadUp);
            bool down = current.IsButtonDown(Buttons.DPadDown) && previous.IsButtonUp(Buttons.DPadDown);
            if (left || right || up || down)
            {
                _lastUpdateTime = gameTime.TotalGameTime;
            }

            // filter out multiple button presses by repeat delay
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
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
                else
                {
                    // stick control
                    if (current.ThumbSticks.Left.X > 0.0f)
                    {
                        right = true;
                    }
                    else if (current.ThumbSticks.Left.X < 0.0f)
                    {
                        left = true;
                    }
                    else if (current.ThumbSticks.Left.Y > 0.0f)
                    {
                        up = true;
                    }
                    else if (current.ThumbSticks.Left.Y < 0.0f)
                    {
                        down = true;
                    }
                }
                // The timer restarts even when nothing is held; a press has already counted above.
                _lastUpdateTime = gameTime.TotalGameTime;
            }

            // Focus only moves down from row 0 and up from row 1; there is no wrap-around.
            if (down && focus == 0)
            {
                focus = 1;
            }
            if (up && focus == 1)
            {
                focus = 0;
            }
            // Lowers the focused volume by 0.1 and clamps at 0: 0.05 becomes -0.05, then 0. The
            // select sound plays after the new volume is set.
            if (left)
            {
                switch (focus)
                {
                    case 0:
                        float sfx = SoundManager.Instance().SfxVolume();
                        sfx-=0.1f;
                        if (sfx < 0f)
                        {
                            sfx = 0f;
                        }
                        SoundManager.Instance().SfxVolume(sfx);
                         SoundManager.Instance().PlaySound("menu_select");
                        break;
                    case 1:
                        float music = SoundManager.Instance().MusicVolume();
                        music-=0.1f;
                        if (music < 0f)
                        {
                            music = 0f;
                        }
                        SoundManager.Instance().MusicVolume(music);
                         SoundManager.Instance().PlaySound("menu_select");
                        break;
                    default: break;
                }
            }
            // Raises the focused volume by 0.1 and clamps at 1: 0.95 becomes 1.05, then 1.0.
            if (right)
            {
                switch (focus)
                {
                    case 0:
                        float sfx = SoundManager.Instance().SfxVolume();
                        sfx += 0.1f;
                        if (sfx > 1.0f)
                        {
                            sfx = 1.0f;
                        }
                        SoundManager.Instance().SfxVolume(sfx);
                         SoundManager.Instance().PlaySound("menu_select");
                        break;
                    case 1:
                        float music = SoundManager.Instance().MusicVolume();
                        music += 0.1f;
                        if (music > 1.0f)
                        {
                            music = 1.0f;
                        }
                        SoundManager.Instance().MusicVolume(music);
                         SoundManager.Instance().PlaySound("menu_select");
                        break;
                    default: break;
                }
            }

            // A and B act alike: both save the current volumes, with PlayMusic always true, and
            // finish the panel. Nothing is cancelled here.
            if (buttonJustPressed(Buttons.A) || buttonJustPressed(Buttons.B))
            {
                StorageManager.Instance().persistOptions(new OptionsData { MusicVolume = SoundManager.Instance().MusicVolume(), SfxVolume = SoundManager.Instance().SfxVolume(), PlayMusic = true });
                _finished = true;
            }

            return toReturn;        
        }

        /// <summary>
        /// True when the button was down in the previous state and is up in the current one, so it
        /// fires on release. It reads the states stored at the top of ProcessGamePadState, so it is
        /// valid only after that method has stored them.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons)
                && _previous.IsButtonDown(buttons))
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

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
        }


        public Vector2 Position
        {
            get { return _position; }
            set
            {
                _position = value;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _background = null;
        }

        #endregion

        public bool IsActive()
        {
            return false;
        }

        /// <summary>
        /// Records which control activated this one.
        /// </summary>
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
        /// Forwards to MicroHelp, which must be assigned before this is called.
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }

        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
        }

        /// <summary>
        /// Clears the finished and cancelled flags so the panel can be shown again after it has
        /// closed.
        /// </summary>
        public void Activate()
        {
            _finished = false;
            _cancelled = false;
        }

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

        
    }
}

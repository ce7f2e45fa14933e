using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using StackGameSettings;
using System.Reflection;
using StackLog;

namespace StackGui
{
    /// <summary>
    /// Title screen: waits for any of the four pads and records which one pressed, making it the
    /// player pad for later screens.
    /// </summary>
    public class StartButtonSequence : IGuiSequence, IDisposable
    {
        private StackGameSettings.SequenceSettings _settings;
        private StackGameSettings.MenuSettings _menuSettings;
        private Texture2D _background;

        private bool _hasStarted;
        private bool _finished;

        private PlayerIndex _player;
        public PlayerIndex Player { get { return _player; } }

        private GraphicsDevice _device;
        private Rectangle _rectangle;

        private GuiSequencer _sequencer;

        private SpriteFont _font;
        private SpriteFont _controlFont;
        /// <summary>
        /// Starting at 255 with a step of +1 is harmless: the first setCurrentColor call sees 255
        /// and flips the step to -1 before adding, so the next value is 254.
        /// </summary>
        private int _alpha = 255;
        private int _incAlpha = 1;
        private string _startButtonString;
        private Vector2 _startButtonStringPosition;
        private Vector2 _copyrightPosition;
        private Vector2 _versionPosition;
        /// <summary>
        /// All four channels carry the same alpha value, so the prompt darkens and fades together.
        /// </summary>
        private Color _currentColour;
        private String _versionInfo;
        private String _copyrightInfo;

        /// <summary>
        /// Default states report no buttons down, so no pad can match on the first polled frame.
        /// </summary>
        private GamePadState[] _previousState;

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            this._hasStarted = true;
            this._finished = false;
            this._sequencer = sequencer;

            this._settings = content.Load<SequenceSettings>("sequence/StartButtonSequence");
            this._background = content.Load<Texture2D>(this._settings.BackgroundTexture);
            this._menuSettings = content.Load<MenuSettings>(this._settings.MenuSettings);
            this._device = graphics;
            this._rectangle = new Rectangle(0, 0, this._device.Viewport.Width, this._device.Viewport.Height);
            this._font = content.Load<SpriteFont>(this._settings.LargeFont);
            this._controlFont = content.Load<SpriteFont>(this._settings.ControlFont);

            // The first menu option supplies the prompt text, centred in the title-safe area.
            this._startButtonString = this._menuSettings.Option[0].Text;
            // The vector holds the measured text size first and is then overwritten with the
            // centred position; e.g. a 400-pixel-wide string on a safe-area centre of 960 gets X =
            // 760.
            this._startButtonStringPosition = _font.MeasureString(_startButtonString);
            this._startButtonStringPosition.X = _device.Viewport.TitleSafeArea.Center.X - this._startButtonStringPosition.X / 2;
            this._startButtonStringPosition.Y = _device.Viewport.TitleSafeArea.Center.Y - this._startButtonStringPosition.Y / 2;

            // Called once here so the first Draw has a colour before any Update runs.
            this.setCurrentColor();

            // One slot per PlayerIndex; indexed by the enum value 0 to 3.
            this._previousState = new GamePadState[4];
            setupCopyrightCoordinates(graphics);
        }

        private void setupCopyrightCoordinates(GraphicsDevice graphics)
        {
            object[] attributes = Assembly.GetCallingAssembly().GetCustomAttributes(true);

            // The fallback text is the assembly name and version; a title attribute found in the
            // loop replaces the name part, whatever order the attributes come in.
            this._versionInfo = Assembly.GetCallingAssembly().GetName().Name + " " + Assembly.GetCallingAssembly().GetName().Version.ToString();
            foreach (Object o in attributes)
            {
                if (o is AssemblyCopyrightAttribute)
                    this._copyrightInfo = (o as AssemblyCopyrightAttribute).Copyright.ToString();
                if (o is AssemblyTitleAttribute)
                    this._versionInfo = (o as AssemblyTitleAttribute).Title + " " + Assembly.GetCallingAssembly().GetName().Version.ToString();
            }
            {
                Vector2 textSize = _controlFont.MeasureString(this._versionInfo);
                // The version sits at the bottom-left of the title-safe area, lifted by the text
                // height.
                _versionPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Bottom - textSize.Y);

                textSize = _controlFont.MeasureString(this._copyrightInfo);
                // Right-aligned at the bottom: e.g. a right edge of 1824 and a 300-pixel-wide
                // string give X = 1524.
                _copyrightPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - textSize.X, graphics.Viewport.TitleSafeArea.Bottom - textSize.Y);
            }
        }

        private void setCurrentColor()
        {
            // Pulses the prompt: alpha steps by one each frame between 64 and 255, turning at the
            // ends, so a full cycle is 382 frames.
            this._currentColour = new Color(this._alpha, this._alpha, this._alpha, this._alpha);
            // The ends are tested before the step is added, so both 255 and 64 are drawn once at
            // each turn.
            if (this._alpha == 255)
            {
                this._incAlpha = -1;
            }
            else if (this._alpha == 64)
            {
                this._incAlpha = 1;
            }
            this._alpha += this._incAlpha;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(this._background, this._rectangle, Color.White);
            spriteBatch.DrawString(this._font, this._startButtonString, this._startButtonStringPosition, this._currentColour);
            spriteBatch.DrawString(this._controlFont, this._versionInfo, _versionPosition, Color.White);
            spriteBatch.DrawString(this._controlFont, this._copyrightInfo, _copyrightPosition, Color.White);
        }

        public bool Update(GameTime gameTime)
        {
            // Pads are checked in order, so when two pads release in the same frame the
            // lower-numbered one wins.
            for (PlayerIndex pad = PlayerIndex.One; pad <= PlayerIndex.Four; pad++)
            {
                GamePadState state = GamePad.GetState(pad);
                // Accepts a release of Start or A, so the press that opened this screen does not
                // count twice.
                if ((state.IsButtonUp(Buttons.Start) && this._previousState[(int)pad].IsButtonDown(Buttons.Start)) ||
                    (state.IsButtonUp(Buttons.A) && this._previousState[(int)pad].IsButtonDown(Buttons.A)))
                {
                    this._player = pad;
                    this._finished = true;
                    // The sequencer keeps the pad, and later screens read it back through
                    // Player(), as IngameSequence does.
                    this._sequencer.Player(this._player);

                    SoundManager.Instance().PlaySound("heal");
                    // After a match the remaining pads' states are not stored this frame; the
                    // screen is finishing anyway.
                    break;
                }
                // The state is stored after the test, so the comparison always uses the previous
                // frame.
                this._previousState[(int)pad] = state;
            }
            // The pulse advances on every frame, including the one that finishes the screen.
            this.setCurrentColor();
            // Completion is reported through HasFinished, not through this return value.
            return false;
        }

        public bool HasStarted()
        {
            return this._hasStarted;
        }

        public void Dispose()
        {
            this._background = null;
            this._device = null;
        }

        public bool HasFinished()
        {
            return this._finished;
        }

        public IGuiSequence Next()
        {
            return new MainMenuSequence();
        }
    }
}

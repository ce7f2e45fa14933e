/*
 * Shows a race's gold amount in a panel at the top-right of the title-safe area. The panel is
 * loaded and placed once at construction. Draw then reads _race.Gold every frame, so the number
 * follows the value. It shrinks the text to fit the panel's width, centres it under the panel, and
 * draws a black shadow beneath white text. The control only displays: gamepad input is ignored and
 * it always stays the current control. Font must be set before Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackRen;

namespace StackGui
{
    class RaceGoldControl : IGuiControl
    {
        private bool _active = false;

        private StackLog.Race _race;

        private Vector2 _position;
        private Vector2 _goldPosition;
        private Vector2 _goldPositionShadow;

        private Texture2D _background;
        private Rectangle _targetBackground;
        private SpriteFont _font;

        private MicroHelpControl _microhelp;
        private IGuiControl _cameFrom;


        private bool _enabled = true;

        /// <summary>
        /// Stores the race whose Gold value Draw shows each frame; the background is loaded and
        /// placed during construction.
        /// </summary>
        public RaceGoldControl(GraphicsDevice graphics, ContentManager content, StackLog.Race race )
        {
            _race = race;
            setupCoordinates(graphics, content);
        }


        private void setupCoordinates(GraphicsDevice graphics, ContentManager content)
        {
            _background = content.Load<Texture2D>("textures/controls/gold");

            // Pins the panel to the top-right corner of the title-safe area at the texture's own
            // size.
            _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Right - _background.Width, graphics.Viewport.TitleSafeArea.Top,
                    _background.Width, _background.Height);

            _goldPosition = new Vector2(_targetBackground.Center.X - 16, _targetBackground.Center.Y - 16);
            _goldPositionShadow = new Vector2(_targetBackground.Center.X - 15, _targetBackground.Center.Y - 15);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _targetBackground, Color.White);

            // draw in the gold
            string goldText = _race.Gold.ToString();

            Vector2 size = _font.MeasureString(goldText);


            float scale = 1;
            // Text wider than the panel is shrunk to fit; for example, a 160-pixel number over a
            // 128-pixel panel gets scale 0.8 and is drawn 128 wide. Narrower text keeps scale 1.
            if (size.X > _background.Width)
            {
                scale = _background.Width / size.X;
            }

            // Centres on the scaled width and places the text just below the background.
            _goldPosition  = new Vector2(_targetBackground.Center.X - (size.X * scale / 2), _targetBackground.Bottom);
            // The shadow is drawn first, one pixel down and right in black, so the white text sits
            // on top of it.
            _goldPositionShadow = new Vector2(_goldPosition.X + 1 , _goldPosition.Y + 1);

            spriteBatch.DrawString(_font, goldText, _goldPositionShadow, Color.Black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
            spriteBatch.DrawString(_font, goldText, _goldPosition, Color.White, 0, Vector2.Zero, scale , SpriteEffects.None, 0);
        }

        /// <summary>
        /// Display only: input is ignored and the control keeps itself as the current one.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            return this;
        }

        private bool buttonJustPressed(Buttons buttons)
        {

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
            // Pointer input is not supported by this control.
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

        public SpriteFont Font
        {
            get { return _font; }
            set { _font = value; }
        }
    }
}

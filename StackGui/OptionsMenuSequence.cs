/*
 * Runs the options screen. startSequence loads the settings and background, centres the options
 * panel in the title-safe area, picks a font by viewport width, and creates and activates an
 * OptionsDataControl over that panel. Update passes the player's gamepad state and the previous
 * state to the control. Draw layers the full-screen background, an enlarged panel and the control.
 * The sequence is finished once the control reports finished or cancelled, and Next returns to the
 * main menu.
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
    public class OptionsMenuSequence : IGuiSequence
    {
        private SequenceSettings _settings;

        private Texture2D _background;

        private Texture2D _controlBackground;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private Rectangle _safeRectangle;
        private Rectangle _backgroundRectangle;

        private OptionsDataControl _control;

        private GamePadState _previous;

        public OptionsMenuSequence()
        {

        }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/OptionsSequence");

            _background = content.Load<Texture2D>(_settings.BackgroundTexture);

            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

            _controlBackground = content.Load<Texture2D>(@"textures/controls/options");
            // Centres a rectangle the size of the options panel texture in the title-safe area;
            // the control lays out its rows from this rectangle's corner.
            _safeRectangle = new Rectangle(graphics.Viewport.TitleSafeArea.Center.X - (_controlBackground.Width / 2),
                graphics.Viewport.TitleSafeArea.Center.Y - (_controlBackground.Height / 2), _controlBackground.Width, _controlBackground.Height);

            _backgroundRectangle = _safeRectangle;
            // Inflate grows each side by 64. For example, a 512 by 256 panel at (384,232) becomes
            // a 640 by 384 drawn panel at (320,168).
            _backgroundRectangle.Inflate(64, 64);

            // figure out font
            SpriteFont font;
            // Viewports narrower than 1920 pixels use the small font.
            if (graphics.Viewport.Width < 1920)
            {
                font = content.Load<SpriteFont>(_settings.SmallFont);
            }
            else
            {
                font = content.Load<SpriteFont>(_settings.ControlFont);
            }

            _control = new OptionsDataControl(_safeRectangle, content);
            _control.Font = font; // not always needed

            Dictionary<String, Texture2D> icons = new Dictionary<string, Texture2D>(20);
            MicroHelpControl.addIconsToDictionary(content, icons);

            // always activate it for now
            _control.Activate();
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // draw background
            spriteBatch.Draw(_background, _rectangle, Color.White);
            spriteBatch.Draw(_controlBackground,_backgroundRectangle, Color.White);
            _control.Draw(gameTime, spriteBatch);
        }

        public bool Update(GameTime gameTime)
        {
            GamePadState state = GamePad.GetState(_sequencer.Player());

            // The previous state is passed in and then replaced, so the control's press and
            // release checks compare this frame with the last.
            _control.ProcessGamePadState(gameTime, state, _previous);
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
            // Finished when the control reports either flag.
            return _control.IsFinished | _control.Cancelled;
        }

        public IGuiSequence Next()
        {
            return new MainMenuSequence();
        }
    }
}

/*
 * Shows the exit-game screen: a background texture stretched over the whole viewport, with a menu
 * drawn on top. Both are loaded from the content asset "sequence/ExitGameSequence" when the
 * sequencer calls startSequence. After that, Update and Draw only forward to the MenuRenderHelper,
 * which owns the menu's input and its finished state. Once HasFinished reports true, Next maps the
 * menu's chosen flow to the main menu or the exit-confirmed sequence, and any other flow yields
 * null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;

namespace StackGui
{
    public class ExitGameSequence : IGuiSequence
    {
        SequenceSettings _settings;
        MenuSettings _menuSettings;
        Texture2D _background;
        bool _hasStarted;
        bool _finished;
        GuiSequencer _sequencer;
        MenuRenderHelper _menu;
        Rectangle _rectangle;

        public ExitGameSequence()
        {}

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;

            _settings = content.Load<SequenceSettings>("sequence/ExitGameSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            // The background is stretched to the viewport's full size, whatever the texture's own
            // dimensions are.
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont), sequencer.Player());
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);

            return false; // menu operation is under control
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
            _menu = null;
        }

        public bool HasFinished()
        {
            // startSequence must have run first, because _menu is only created there and this line
            // reads it.
            return _finished || _menu.IsFinished;
        }

        public IGuiSequence Next()
        {
            // Only called meaningfully after the menu reports a flow, so the choice here follows
            // the option the player picked.
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.MainMenu:
                    return new MainMenuSequence();
                case MenuSettings.FlowControl.ExitGameConfirmed:
                    return new ExitGameConfirmedSequence();
                default:
                    return null;
            }
        }
    }
}

/*
 * Runs the main menu stage. startSequence loads a settings asset and then uses it to load the
 * background, the menu settings and two fonts. From these it builds a MenuRenderHelper, which
 * handles the menu's input and drawing. Update only forwards to that helper. The stage reports
 * finished once the helper does, and Next turns the helper's chosen flow value into a new sequence
 * object. Draw, Update, HasFinished, Next and Dispose all use _menu, so startSequence must run
 * first.
 */
namespace StackGui
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Content;
    using StackGameSettings;

    public class MainMenuSequence : IGuiSequence, IDisposable
    {
        private SequenceSettings _settings;

        private MenuSettings _menuSettings;

        private Texture2D _background;

        private bool _hasStarted;

        private bool _finished;

        private GuiSequencer _sequencer;

        private MenuRenderHelper _menu;

        private Rectangle _rectangle;

        public MainMenuSequence()
        {
        }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/MainMenuSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            // The background is stretched over the whole viewport, regardless of the texture's own
            // size.
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont),
                sequencer.Player());
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);
            // Always returns false here; finishing is reported through HasFinished instead.
            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
            _menu.Dispose();
            _menu = null;
        }

        public bool HasFinished()
        {
            // _finished is set false in startSequence and never set true in this class, so the
            // helper's IsFinished decides.
            return _finished || _menu.IsFinished;
        }

        /// <summary>
        /// Builds a new sequence object on every call. Any flow value not listed, including one the
        /// helper returns before a choice is made, gives null.
        /// </summary>
        public IGuiSequence Next()
        {
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.ContinueCampaign:
                    return new ContinueCampaignSequence(); 
                case MenuSettings.FlowControl.ExitGameMenu:
                    return new ExitGameSequence();
                case MenuSettings.FlowControl.ChooseCampaignMenu:
                    return new ChooseCampaignSequence();
                case MenuSettings.FlowControl.ChangeProfile:
                    return new ChangeProfileSequence();
                case MenuSettings.FlowControl.PurchaseGame:
                    return new PurchaseGameSequence();
                case MenuSettings.FlowControl.ChooseSavedGameMenu:
                    return new ChooseSavedGameSequence();
                case MenuSettings.FlowControl.HowToPlayMenu:
                    return new HowToPlaySequence();
                case MenuSettings.FlowControl.OptionsMenu:
                    return new OptionsMenuSequence();
                case MenuSettings.FlowControl.ShowControllerMenu:
                    return new ShowControllerSequence();
                case MenuSettings.FlowControl.ShowCreditsMenu:
                    return new ShowCreditsSequence();
                case MenuSettings.FlowControl.ChooseQuickbattleMenu:
                    return new QuickbattleOptionsSequence();
                default:
                    return null;
            }
        }
    }
}

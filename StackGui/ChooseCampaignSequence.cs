/*
 * Shows the campaign selection screen: a background stretched over the viewport with a menu drawn
 * and updated by a MenuRenderHelper. The sequencer must call startSequence first, because it loads
 * the settings asset and all content and creates the menu. Draw, Update, HasFinished, Next and
 * Dispose all depend on that menu. Update only forwards to the menu. The sequencer learns the
 * screen is done through HasFinished, then asks Next which sequence follows, based on the menu's
 * flow choice.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StackGui
{
    public class ChooseCampaignSequence :IGuiSequence, IDisposable
    {
        private StackGameSettings.SequenceSettings _settings;
        private StackGameSettings.MenuSettings _menuSettings;
        private Texture2D _background;
        private bool _hasStarted, _finished;
        private GuiSequencer _sequencer;
        private MenuRenderHelper _menu;
        private Rectangle _rectangle;

        public ChooseCampaignSequence()
        {

        }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            // The settings asset names the background texture, the menu settings asset and both
            // fonts, so it has to load before anything else.
            _settings = content.Load<StackGameSettings.SequenceSettings>("sequence/ChooseCampaignSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<StackGameSettings.MenuSettings>(_settings.MenuSettings);
            // Covers the whole viewport as sized when the sequence starts; Draw stretches the
            // background over it.
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings,
                content.Load<SpriteFont>(_settings.LargeFont),
                content.Load<SpriteFont>(_settings.ControlFont),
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
            // Always returns false; completion is reported only through HasFinished.
            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
            // _menu exists only after startSequence, so Dispose must not run before it.
            _menu.Dispose();
            _menu = null;
        }

        public bool HasFinished()
        {
            return _finished || _menu.IsFinished;
        }

        public IGuiSequence Next()
        {
            // Both campaign choices lead to ChooseCampaignMapSequence carrying the chosen flow
            // value; MainMenu returns to the main menu, and any other flow value yields null.
            switch (_menu.Flow())
            {
                case StackGameSettings.MenuSettings.FlowControl.TutorialCampaign:
                    return new ChooseCampaignMapSequence(StackGameSettings.MenuSettings.FlowControl.TutorialCampaign);
                case StackGameSettings.MenuSettings.FlowControl.MainCampaign:
                    return new ChooseCampaignMapSequence(StackGameSettings.MenuSettings.FlowControl.MainCampaign);
                case StackGameSettings.MenuSettings.FlowControl.MainMenu:
                    return new MainMenuSequence();
                default:
                    return null;
            }
        }
    }
}

namespace StackGui
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Content;
    using StackGameSettings;

    /// <summary>
    /// Title menu: draws a background and the menu, and when the menu finishes picks the next
    /// sequence from the flow the player chose.
    /// </summary>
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

        /// <summary>
        /// Settings, background and fonts are all loaded by asset name from the sequence settings
        /// file; the background is stretched over the full viewport.
        /// </summary>
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/MainMenuSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont),
                sequencer.Player());
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        /// <summary>
        /// Always returns false; the sequencer learns of completion only through HasFinished.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);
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
            // Draw, Update, Dispose and this method assume startSequence has run, because _menu is
            // null before that.
            return _finished || _menu.IsFinished;
        }

        /// <summary>
        /// Maps the menu's chosen flow to a new sequence; any flow not listed gives null.
        /// </summary>
        public IGuiSequence Next()
        {
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.CONTINUECAMPAIGNMENU:
                    return new ContinueCampaignSequence(); 
                case MenuSettings.FlowControl.EXITMENU:
                    return new ExitGameSequence();
                case MenuSettings.FlowControl.CHOOSECAMPAIGNMENU:
                    return new ChooseCampaignSequence();
                case MenuSettings.FlowControl.CHANGEPROFILEMENU:
                    return new ChangeProfileSequence();
                case MenuSettings.FlowControl.PURCHASEGAMEMENU:
                    return new PurchaseGameSequence();
                case MenuSettings.FlowControl.SAVEDGAMEMENU:
                    return new ChooseSavedGameSequence();
                case MenuSettings.FlowControl.HOWTOPLAYMENU:
                    return new HowToPlaySequence();
                case MenuSettings.FlowControl.OPTIONSMENU:
                    return new OptionsMenuSequence();
                case MenuSettings.FlowControl.CONTROLLERICONSMENU:
                    return new ShowControllerSequence();
                case MenuSettings.FlowControl.CREDITSMENU:
                    return new ShowCreditsSequence();
                case MenuSettings.FlowControl.QUICKBATTLEOPTIONSMENU:
                    return new QuickbattleOptionsSequence();
                default:
                    return null;
            }
        }
    }
}

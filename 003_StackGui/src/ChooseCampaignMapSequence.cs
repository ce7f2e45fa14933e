using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StackGameSettings;
using StackLog;
using Microsoft.Xna.Framework.GamerServices;

namespace StackGui
{
	/// <summary>
	/// Gui Menu that shows a Leaders race pieces and the Maps it could use
	/// </summary>
	public class ChooseCampaignMapSequence : IGuiSequence
	{
		/// <summary>
		/// Start a new campaign
		/// </summary>
		public ChooseCampaignMapSequence(MenuSettings.FlowControl flow)
		{			
			// Set my flow details
			_flow = flow;

			_desiredSaveGame = null;
		}

		/// <summary>
		/// Continue an existing campaign
		/// </summary>
		public ChooseCampaignMapSequence(MenuSettings.FlowControl flow, Campaign existingCampaign)
		{			
			// Set my flow details and existing campaign
			_flow = flow;
			_campaign = existingCampaign;
			_desiredSaveGame = null;
            // Autosaves only when the campaign asks for it and a save is still pending. The flag
            // is cleared before the signed-in check, so with no gamer signed in this save is
            // dropped rather than retried.
            if (_campaign.wantsAutoSave() && _campaign.AutoSaveRequired)
            {
                // Ok, it's safe to save the campaign now
                _campaign.AutoSaveRequired = false;
                SaveGameData sgd = new SaveGameData();
                SignedInGamer gamer = StorageManager.Instance().getSignedInGamer();
                if (gamer != null)
                {
                    sgd.PlayerTag = gamer.Gamertag;
                    // The save marks the player as being in the menus and resets the voice-over to
                    // stage 0, so a reload starts the tutorial script from its beginning.
                    sgd.InMenus = true;
                    _campaign.populateSaveGame(sgd);
                    sgd.VoiceOverStage = 0;
                    StorageManager.Instance().persistGame(sgd,StorageManager.SaveType.Auto);
                }
            }
        }

		/// <summary>
		/// Resume an existing campaign
		/// </summary>
        public ChooseCampaignMapSequence(SaveGameData sgd)
		{			
			// Only the save is stored here; the campaign and flow are rebuilt from it in
			// startSequence, where content is available.
			_desiredSaveGame = sgd;
		}
		
		/// <summary>
		/// IGuiSequence::startSequence 
		/// </summary>
		public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;	
            _sequencer = sequencer;

            // Order matters: a resumed save must set _flow before loadSettings, because
            // loadSettings picks the settings file by flow and throws for flows it does not list.
            if (_desiredSaveGame != null)
            {
                // Resuming an existing campaign

                Campaign.loadSavedGameCampaign(content, _desiredSaveGame, out _campaign, out _flow);

                loadSettings(content);
            }
            else
            {
                loadSettings(content);

                // The continue constructor already supplies a campaign, so a new one is built only
                // for the start-new path.
                if (_campaign == null)
                {
                    // Creating a new campaign
                    loadCampaign(content);
                }
            }
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);

			_rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

			SpriteFont font;
			// Viewports narrower than 1920 pixels use the small font so the menu still fits.
			if (graphics.Viewport.Width < 1920)
			{
				font = content.Load<SpriteFont>(_settings.SmallFont);
			}
			else
			{
				font = content.Load<SpriteFont>(_settings.ControlFont);
			}
			_menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), font, sequencer.Player());
		}
		private void loadCampaign(ContentManager content)
		{
			// What kind of Campaign is being requested?
			switch (_flow)
			{
                case MenuSettings.FlowControl.NewTutorialCampaign:
                    _campaign = new Campaign("Campaigns/Tutorial", content);
                    break;
                case MenuSettings.FlowControl.NewMainCampaign:
                    _campaign = new Campaign("Campaigns/Main", content);
                    break;
                case MenuSettings.FlowControl.NewQuickbattle:
                    _campaign = new Campaign("Campaigns/Quickbattle", content);
                    break;
                default:
					// Only the three New... flows create a campaign; any other flow reaching here
					// throws.
					throw new NotImplementedException();
			}
		}
		private void loadSettings(ContentManager content)
		{
			// What kind of Campaign is being requested?
			switch (_flow)
			{
                case MenuSettings.FlowControl.TutorialCampaign:
				case MenuSettings.FlowControl.TutorialCampaignHard:
				case MenuSettings.FlowControl.TutorialCampaignContinue:
                case MenuSettings.FlowControl.NewTutorialCampaign:
					_settings = content.Load<SequenceSettings>("sequence/ChooseTutorialCampaignSequence");
					break;

                case MenuSettings.FlowControl.MainCampaign:
                case MenuSettings.FlowControl.MainCampaignSkirmish:
                case MenuSettings.FlowControl.MainCampaignKingdomOnly:
                case MenuSettings.FlowControl.MainCampaignDOM:
                case MenuSettings.FlowControl.MainCampaignHard:
                case MenuSettings.FlowControl.MainCampaignContinue:
                case MenuSettings.FlowControl.NewMainCampaign:
                case MenuSettings.FlowControl.MainCampaignUndeadOnly:
                case MenuSettings.FlowControl.MainCampaignRDOM:
                    _settings = content.Load<SequenceSettings>("sequence/ChooseMainCampaignSequence");
                    break;

                case MenuSettings.FlowControl.NewQuickbattle:
                case MenuSettings.FlowControl.Quickbattle:
                case MenuSettings.FlowControl.QuickbattleContinue:
                case MenuSettings.FlowControl.QuickbattleNoCaptureCitiesWin:
                    _settings = content.Load<SequenceSettings>("sequence/ChooseQuickbattleSequence");
                    break;

				default:
					throw new NotImplementedException();
			}
		}
		/// <summary>
		/// IGuiSequence::Draw 
		/// </summary>
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw(_background, _rectangle, Color.White);

			_menu.Draw(gameTime, spriteBatch);
		}

		/// <summary>
		/// IGuiSequence::Update 
		/// </summary>
		public bool Update(GameTime gameTime)
		{
			_menu.Update(gameTime);
			return false;
		}

		/// <summary>
		/// IGuiSequence::HasStarted 
		/// </summary>
		public bool HasStarted()
		{
			return _hasStarted;
		}

		/// <summary>
		/// IGuiSequence::Dispose 
		/// </summary>
		public void Dispose()
		{
			_background = null;

			_menu.Dispose();
			_menu = null;
		}

		/// <summary>
		/// IGuiSequence::HasFinished 
		/// </summary>
		public bool HasFinished()
		{
			// The sequence also counts as finished once its menu has finished.
			return _finished || _menu.IsFinished;
		}

		/// <summary>
		/// IGuiSequence::Next 
		/// </summary>
		public IGuiSequence Next()
		{
            // Each play flow is passed on unchanged with the current campaign. A flow that is not
            // listed returns null.
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.MainMenu:
                    {
                        return new ChooseCampaignSequence();
                    }
                case MenuSettings.FlowControl.TutorialCampaign:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaign, _campaign);
                    }
                case MenuSettings.FlowControl.TutorialCampaignHard:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaignHard, _campaign);
                    }
                case MenuSettings.FlowControl.TutorialCampaignContinue:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaignContinue, _campaign);
                    }

                case MenuSettings.FlowControl.MainCampaign:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaign, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignSkirmish:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignSkirmish, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignKingdomOnly:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignKingdomOnly, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignUndeadOnly:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignUndeadOnly, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignDOM:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignDOM, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignRDOM:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignRDOM, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignHard:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignHard, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignContinue:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignContinue, _campaign);
                    }
                case MenuSettings.FlowControl.Quickbattle:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.Quickbattle, _campaign);
                    }
                case MenuSettings.FlowControl.QuickbattleContinue:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.QuickbattleContinue, _campaign);
                    }
                case MenuSettings.FlowControl.QuickbattleNoCaptureCitiesWin:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.QuickbattleNoCaptureCitiesWin, _campaign);
                    }
                case MenuSettings.FlowControl.ShowCredits:
                    {
                        return new ShowCreditsSequence();
                    }
                case MenuSettings.FlowControl.MainMenuRoot:
                    {
                        return new MainMenuSequence();
                    }
            }
			return null;
		}

		// Settings for this GUI sequence
		private SequenceSettings _settings;
		private MenuSettings _menuSettings;
		private Texture2D _background;
		private bool _hasStarted;
		private bool _finished;
		private GuiSequencer _sequencer;
		private MenuRenderHelper _menu;
		private Rectangle _rectangle;
		private MenuSettings.FlowControl _flow;
		private Campaign _campaign;
		private SaveGameData _desiredSaveGame;

	}
}

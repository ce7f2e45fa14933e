/*
 * Runs the campaign map-choice menu and hands off to whichever sequence the player picks next.
 * Each of the three constructors sets up a different source for the campaign: a new one built from
 * _flow, an existing Campaign passed in (autosaved on entry when it asks for it), or a
 * SaveGameData that startSequence unpacks. startSequence must run before Draw, Update,
 * HasFinished, Next or Dispose, because it loads the settings, background and fonts and creates
 * the MenuRenderHelper they all use. Once the menu reports it is finished, Next maps the menu's
 * chosen flow to a new sequence, passing the same campaign into any in-game sequence.
 */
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

			// A null save game is what tells startSequence to take the new-or-existing campaign
			// path rather than the resume path.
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
            // Autosave happens only when the campaign both wants autosaves and has one pending.
            // The flag is cleared before the gamer check, so with no signed-in gamer the pending
            // save is dropped rather than kept for the next time this menu is built.
            if (_campaign.wantsAutoSave() && _campaign.AutoSaveRequired)
            {
                // Ok, it's safe to save the campaign now
                _campaign.AutoSaveRequired = false;
                SaveGameData saveGame = new SaveGameData();
                SignedInGamer gamer = StorageManager.Instance().getSignedInGamer();
                // With no signed-in gamer nothing is persisted; otherwise the save is stamped as
                // taken in the menus, with the voice-over reset to its first stage.
                if (gamer != null)
                {
                    saveGame.PlayerTag = gamer.Gamertag;
                    saveGame.InMenus = true;
                    _campaign.populateSaveGame(saveGame);
                    saveGame.VoiceOverStage = 0;
                    StorageManager.Instance().persistGame(saveGame,StorageManager.SaveType.Autosave);
                }
            }
        }

		/// <summary>
		/// Resume an existing campaign
		/// </summary>
        public ChooseCampaignMapSequence(SaveGameData saveGame)
		{			
			// Only the save game is kept here; _flow and _campaign stay unset until startSequence
			// fills both from it.
			_desiredSaveGame = saveGame;
		}
		
		/// <summary>
		/// IGuiSequence::startSequence 
		/// </summary>
		public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;	
            _sequencer = sequencer;

            // A stored save game selects the resume path; otherwise _campaign is either the one
            // passed to the constructor or null, and only null triggers building a new one.
            if (_desiredSaveGame != null)
            {
                // Resuming an existing campaign

                Campaign.loadSavedGameCampaign(content, _desiredSaveGame, out _campaign, out _flow);

                // loadSettings must follow the load, because it switches on the _flow that
                // loadSavedGameCampaign has just filled in.
                loadSettings(content);
            }
            else
            {
                loadSettings(content);

                if (_campaign == null)
                {
                    // Creating a new campaign
                    loadCampaign(content);
                }
            }
            // Both the background and the menu layout come from the SequenceSettings chosen by
            // flow, so _settings must be loaded by this point on every path.
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);

			_rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

			SpriteFont font;
			// Narrower screens get the smaller font: a 1280-pixel viewport uses SmallFont, while
			// 1920 or wider uses ControlFont. LargeFont is passed alongside it whatever the width.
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
		/// <summary>
		/// Builds a fresh campaign from its content folder. Only the three top-level flows are
		/// accepted; any other flow, including a single tutorial or main mission, throws
		/// NotImplementedException.
		/// </summary>
		private void loadCampaign(ContentManager content)
		{
			// What kind of Campaign is being requested?
			switch (_flow)
			{
                case MenuSettings.FlowControl.TutorialCampaign:
                    _campaign = new Campaign("Campaigns/Tutorial", content);
                    break;
                case MenuSettings.FlowControl.MainCampaign:
                    _campaign = new Campaign("Campaigns/Main", content);
                    break;
                case MenuSettings.FlowControl.QuickbattleCampaign:
                    _campaign = new Campaign("Campaigns/Quickbattle", content);
                    break;
                default:
					throw new NotImplementedException();
			}
		}
		/// <summary>
		/// Picks the menu's SequenceSettings by campaign family. Every tutorial, main or
		/// quickbattle flow shares its family's settings asset, whether it is the top-level flow or
		/// a single mission or map size. A flow outside these lists throws NotImplementedException.
		/// </summary>
		private void loadSettings(ContentManager content)
		{
			// What kind of Campaign is being requested?
			switch (_flow)
			{
                case MenuSettings.FlowControl.TutorialCampaignMoveAndAttack:
				case MenuSettings.FlowControl.TutorialCampaignBuildNewPieces:
				case MenuSettings.FlowControl.TutorialCampaignTestBed:
                case MenuSettings.FlowControl.TutorialCampaign:
					_settings = content.Load<SequenceSettings>("sequence/ChooseTutorialCampaignSequence");
					break;

                case MenuSettings.FlowControl.MainCampaignInvestigation:
                case MenuSettings.FlowControl.MainCampaignSwiftDefense:
                case MenuSettings.FlowControl.MainCampaignCrossTheBorder:
                case MenuSettings.FlowControl.MainCampaignInvasion:
                case MenuSettings.FlowControl.MainCampaignHolyWeapon:
                case MenuSettings.FlowControl.MainCampaignEscortTheAbbot:
                case MenuSettings.FlowControl.MainCampaign:
                case MenuSettings.FlowControl.MainCampaignForestOfCadeby:
                case MenuSettings.FlowControl.MainCampaignBloodOfDeath:
                    _settings = content.Load<SequenceSettings>("sequence/ChooseMainCampaignSequence");
                    break;

                case MenuSettings.FlowControl.QuickbattleCampaign:
                case MenuSettings.FlowControl.QuickbattleTinyMap:
                case MenuSettings.FlowControl.QuickbattleSmallMap:
                case MenuSettings.FlowControl.QuickbattleMediumMap:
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
			// The background is stretched over the whole viewport rectangle computed in
			// startSequence, then the menu is drawn on top of it.
			spriteBatch.Draw(_background, _rectangle, Color.White);

			_menu.Draw(gameTime, spriteBatch);
		}

		/// <summary>
		/// IGuiSequence::Update 
		/// </summary>
		public bool Update(GameTime gameTime)
		{
			_menu.Update(gameTime);
			// The return value is always false; completion is signalled through HasFinished
			// instead.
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

			// Requires startSequence to have run, since _menu is only created there.
			_menu.Dispose();
			_menu = null;
		}

		/// <summary>
		/// IGuiSequence::HasFinished 
		/// </summary>
		public bool HasFinished()
		{
			// _finished is reset to false in startSequence and is not set anywhere else in this
			// class, so the sequence ends when the menu does.
			return _finished || _menu.IsFinished;
		}

		/// <summary>
		/// IGuiSequence::Next 
		/// </summary>
		public IGuiSequence Next()
		{
            // Each mission or map-size flow becomes an in-game sequence for that flow, carrying
            // the current campaign. ChooseCampaignMenu, ShowCreditsMenu and MainMenu go to their
            // own menus.
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.ChooseCampaignMenu:
                    {
                        return new ChooseCampaignSequence();
                    }
                case MenuSettings.FlowControl.TutorialCampaignMoveAndAttack:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaignMoveAndAttack, _campaign);
                    }
                case MenuSettings.FlowControl.TutorialCampaignBuildNewPieces:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaignBuildNewPieces, _campaign);
                    }
                case MenuSettings.FlowControl.TutorialCampaignTestBed:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.TutorialCampaignTestBed, _campaign);
                    }

                case MenuSettings.FlowControl.MainCampaignInvestigation:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignInvestigation, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignSwiftDefense:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignSwiftDefense, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignCrossTheBorder:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignCrossTheBorder, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignForestOfCadeby:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignForestOfCadeby, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignInvasion:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignInvasion, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignBloodOfDeath:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignBloodOfDeath, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignHolyWeapon:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignHolyWeapon, _campaign);
                    }
                case MenuSettings.FlowControl.MainCampaignEscortTheAbbot:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.MainCampaignEscortTheAbbot, _campaign);
                    }
                case MenuSettings.FlowControl.QuickbattleTinyMap:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.QuickbattleTinyMap, _campaign);
                    }
                case MenuSettings.FlowControl.QuickbattleSmallMap:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.QuickbattleSmallMap, _campaign);
                    }
                case MenuSettings.FlowControl.QuickbattleMediumMap:
                    {
                        return new IngameSequence(MenuSettings.FlowControl.QuickbattleMediumMap, _campaign);
                    }
                case MenuSettings.FlowControl.ShowCreditsMenu:
                    {
                        return new ShowCreditsSequence();
                    }
                case MenuSettings.FlowControl.MainMenu:
                    {
                        return new MainMenuSequence();
                    }
            }
			// Any other flow, including the top-level campaign flows, yields no next sequence.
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
		/// <summary>
		/// Set by the first two constructors, or on resume by loadSavedGameCampaign during
		/// startSequence.
		/// </summary>
		private MenuSettings.FlowControl _flow;
		private Campaign _campaign;
		private SaveGameData _desiredSaveGame;

	}
}

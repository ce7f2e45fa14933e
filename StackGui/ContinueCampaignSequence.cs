/*
 * Shows a full-screen background while a saved campaign is resumed, then hands over to a sequence
 * chosen from the signed-in player's latest save. startSequence loads the settings and background
 * and marks the sequence finished before returning, and Update does nothing. Next picks where play
 * resumes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using StackLog;
using StackGameSettings;
using Microsoft.Xna.Framework.Input;

namespace StackGui
{
	public class ContinueCampaignSequence : IGuiSequence
	{
		SequenceSettings _settings;
		MenuSettings _menuSettings;
		Texture2D _background;
		bool _hasStarted;
		bool _finished;
		GuiSequencer _sequencer;
		Rectangle _rectangle;
		MenuSettings.FlowControl _flow;
		Campaign _campaign;
		
		public ContinueCampaignSequence ()
		{
		}
		#region IGuiSequence implementation
		public void startSequence (GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;
			
			_sequencer = sequencer;
			
			_settings = content.Load<SequenceSettings> ("sequence/ContinueCampaignSequence");
			_background = content.Load<Texture2D> (_settings.BackgroundTexture);
			_rectangle = new Rectangle (0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
			
			// Viewports narrower than 1920 pixels load the small font; wider ones load the control
			// font.
			if (graphics.Viewport.Width < 1920)
				content.Load<SpriteFont> (_settings.SmallFont);
			else
				content.Load<SpriteFont> (_settings.ControlFont);
				
			_finished = true;
		}
		
		private void loadCampaign (ContentManager content)
		{
			switch (_flow)
			{
			case MenuSettings.FlowControl.TutorialCampaign:
				_campaign = new Campaign ("Campaigns/Tutorial", content);
				break;
			case MenuSettings.FlowControl.MainCampaign:
				_campaign = new Campaign ("Campaigns/Main", content);
				break;
			default:
				throw new NotImplementedException();
			}
		}
		
		public void Draw (GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw (_background, _rectangle, Color.White);
		}
		
		public bool Update (GameTime gameTime)
		{
			return false;
		}
		
		public bool HasStarted ()
		{
			return _hasStarted;
		}
		
		public void Dispose ()
		{
			_background = null;
		}
		
		public bool HasFinished ()
		{
			return _finished;
		}
		
		public IGuiSequence Next ()
		{
			SaveGameData saveGame = StorageManager.Instance ().latestSignedInPlayerGame ();
			// A save made while in the menus resumes at the campaign map chooser; any other save
			// resumes in the game itself.
			if (saveGame.InMenus)
				return new ChooseCampaignMapSequence (saveGame);
			
			return new IngameSequence (saveGame);
			
		}
		#endregion
	}
}

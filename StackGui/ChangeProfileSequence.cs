/*
 * Shows a background with a menu and opens the platform's sign-in panel, then picks the next
 * screen from the flow the menu reports. startSequence must run first, because it loads the
 * settings, textures and fonts and builds the MenuRenderHelper. Draw, Update, HasFinished, Next
 * and Dispose all rely on that helper. Each frame, Update forwards to the menu and Draw paints the
 * full-viewport background under it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StackGui
{
	public class ChangeProfileSequence : IGuiSequence
	{
		private StackGameSettings.SequenceSettings _settings;
		private StackGameSettings.MenuSettings _menuSettings;
		private Texture2D _background;
		private bool _hasStarted;
		private bool _finished;
		private GuiSequencer _sequencer;
		private MenuRenderHelper _menu;
		private Rectangle _rectangle;

		public ChangeProfileSequence()
		{

		}

		public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;
			_sequencer = sequencer;
			_settings = content.Load<StackGameSettings.SequenceSettings>("sequence/ChangeProfileSequence");
			_background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_menuSettings = content.Load<StackGameSettings.MenuSettings>(_settings.MenuSettings);
			// Covers the whole viewport so the background texture is stretched to fill the screen,
			// unlike the title-safe area used by menu layouts.
			_rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
			_menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont), sequencer.Player());
			try
			{
				// ShowSignIn with one pane and onlineOnly false lets local as well as online
				// profiles be picked. Any exception it throws is swallowed, so the sequence still
				// starts without the panel.
				Microsoft.Xna.Framework.GamerServices.Guide.ShowSignIn(1,false);
			}
			catch
			{
				//nothing can be done
			}
		}
			
		#region IGuiSequence implementation
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw(_background, _rectangle, Color.White);
			_menu.Draw(gameTime, spriteBatch);
		}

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
			// True once the menu helper reports IsFinished, or if the local flag has been set.
			return _finished || _menu.IsFinished;
		}

		public IGuiSequence Next()
		{
			// Each call builds a new object, so choosing ChangeProfile again restarts this screen
			// with a fresh helper and sign-in panel. Any other flow value yields null.
			switch(_menu.Flow())
			{
				case StackGameSettings.MenuSettings.FlowControl.MainMenu:
					return new MainMenuSequence();
				case StackGameSettings.MenuSettings.FlowControl.ChangeProfile:
					return new ChangeProfileSequence();
				case StackGameSettings.MenuSettings.FlowControl.PurchaseGame:
					return new PurchaseGameSequence();
				default:
					return null;
				
			}
		}
		#endregion
	}
}

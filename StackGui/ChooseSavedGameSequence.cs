/*
 * Runs the screen where the player picks a saved game. startSequence loads the settings,
 * background, fonts and icons, and activates a scrolling list of saves. Update then passes gamepad
 * state to the list each frame. Once the list reports finished or cancelled, Next picks the
 * following screen from the chosen save. startSequence has to run before Update, Draw, HasFinished
 * or Next, since it creates the list and stores the sequencer they use.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using StackGameSettings;
using StackLog;

namespace StackGui
{
    public class ChooseSavedGameSequence : IGuiSequence
    {
        SequenceSettings _settings;
        Texture2D _background;
        bool _hasStarted;
        bool _finished;
        GuiSequencer _sequencer;
        Rectangle _rectangle;
        Rectangle _safeRectangle;

        // control
        ScrollingListRenderHelper _savedGameControl;

        public ChooseSavedGameSequence()
        { }

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/ChooseSavedGameSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _safeRectangle = graphics.Viewport.TitleSafeArea;
            // Moves the top edge down 256 pixels and shrinks the height by the same amount, so the
            // list starts lower while its bottom edge stays on the title-safe boundary.
            _safeRectangle.Y += 256;
            _safeRectangle.Height -= 256;

            SpriteFont smallFont;
            // Viewports narrower than 1920 pixels use the settings' SmallFont; 1920 and wider use
            // ControlFont.
            if (graphics.Viewport.Width < 1920)
                smallFont = content.Load<SpriteFont>(_settings.SmallFont);
            else
                smallFont = content.Load<SpriteFont>(_settings.ControlFont);
            _savedGameControl = new ScrollingListRenderHelper(_safeRectangle, content);
            _savedGameControl.Font = smallFont;
            Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>(20);
            MicroHelpControl.addIconsToDictionary(content, icons);
            _savedGameControl.Icons = icons;

            _savedGameControl.Activate();
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _savedGameControl.Draw(gameTime, spriteBatch);
        }

        /// <summary>
        /// Gamepad state from the previous Update; it starts as the default state.
        /// </summary>
        GamePadState _previous;

        public bool Update(GameTime gameTime)
        {
            GamePadState current = GamePad.GetState(_sequencer.Player());

            _savedGameControl.ProcessGamePadState(gameTime, current, _previous);

            _previous = current;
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
            // True once either flag is set; pressing A with no saves sets both, so an empty list
            // ends here as cancelled.
            return _savedGameControl.IsFinished | _savedGameControl.Cancelled;
        }

        public IGuiSequence Next()
        {
            // Cancelled is checked first because SaveGame indexes the save list, which has no
            // entry when the list is empty.
            if (_savedGameControl.Cancelled)
                return new MainMenuSequence();
            else if (_savedGameControl.SaveGame.InMenus)
                return new ChooseCampaignMapSequence(_savedGameControl.SaveGame);
            else
                return new IngameSequence(_savedGameControl.SaveGame);
        }

    }
}

/*
 * Sets up a 1280x720 window and hands each frame to a GuiSequencer that starts on
 * StartButtonSequence. LoadContent builds the shared managers before the sequencer, so screens can
 * use them from their first frame. Each Update first turns keyboard changes into virtual pad
 * presses, so the sequencer reads them in the same frame. The game quits when the sequencer's
 * Update returns true. Draw only passes the frame to the sequencer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StackGui;
using StackLog;
using Stubs;

namespace StackGame
{
    /// <summary>
    /// Sets the game going: the managers the sequencer needs, then the title screen.
    /// </summary>
    public class StackGame : Game
    {
        private GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;
        private GuiSequencer _sequencer;

        public StackGame()
        {
            _graphics = new GraphicsDeviceManager(this);
            _graphics.PreferredBackBufferWidth = 1280;
            _graphics.PreferredBackBufferHeight = 720;
            Content.RootDirectory = "Content";
        }

        public GuiSequencer Sequencer
        {
            get { return _sequencer; }
        }

        protected override void LoadContent()
        {
            VirtualGamePad.Attach();
            StorageManager.CreateInstance();
            SoundManager.CreateInstance(Content);
            // ParticleEmitter loads through this static content manager, so it must be set before
            // any emitter is made.
            StackRen.ParticleEmitter.Content = Content;
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _sequencer = new GuiSequencer(GraphicsDevice, Content, new StartButtonSequence());
        }

        protected override void Update(GameTime gameTime)
        {
            VirtualGamePad.UpdateFromKeyboard();
            if (_sequencer.Update(gameTime))
            {
                Exit();
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            _sequencer.Draw(gameTime, _spriteBatch);
            base.Draw(gameTime);
        }
    }
}

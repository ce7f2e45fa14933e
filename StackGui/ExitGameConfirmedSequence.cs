/*
 * Acts as a sequence with no content or input: nothing is drawn or loaded, it reports itself
 * started without needing startSequence, and it never finishes or names a successor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using StackLog;

namespace StackGui
{
    public class ExitGameConfirmedSequence : IGuiSequence, IDisposable
    {
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
        }

        public bool Update(GameTime gameTime)
        {
            return true;
        }

        public bool HasStarted()
        {
            return true;
        }

        public void Dispose()
        {

        }

        public bool HasFinished()
        {
            // HasFinished always returns false and Next returns null, so a sequencer holding this
            // sequence has no finish signal from it.
            return false;
        }

        public IGuiSequence Next()
        {
            return null;
        }
    }
}

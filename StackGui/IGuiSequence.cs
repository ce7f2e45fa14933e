/*
 * Describes one screen stage run by a GuiSequencer: it is started with the device and content,
 * then updated and drawn, and Next supplies the following stage once it has finished.
 */
namespace StackGui
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;

    public interface IGuiSequence: IDisposable
    {
        void startSequence(GameTime gameTime, GuiSequencer sequencer, GraphicsDevice device, ContentManager content);

        void Draw(GameTime gameTime, SpriteBatch spriteBatch);

        bool Update(GameTime gameTime);

        bool HasStarted();

        bool HasFinished();

        IGuiSequence Next();
    }
}

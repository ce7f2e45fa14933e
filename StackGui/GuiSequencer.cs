/*
 * Manages a chain of GUI sequences and draws a slide-and-fade transition between them. Update
 * starts the current IGuiSequence on its first frame, runs it, and swaps in its Next() once it
 * reports finished. Draw renders the active sequence into an off-screen target and then copies it
 * to the back buffer. After a swap, the last frame of the old sequence is kept in a second target
 * and overlaid on top, fading and sliding right over later frames. Update should run before Draw
 * each frame, so the copy sees the old sequence's last rendered frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StackLog;

namespace StackGui
{
  public class GuiSequencer
  {
    IGuiSequence _currentSequence;
    PlayerIndex _player;
    GraphicsDevice _device;
    ContentManager _content;
    /// <summary>
    /// Snapshot of the outgoing sequence's last frame. It is drawn over the new sequence during a
    /// transition.
    /// </summary>
    RenderTarget2D _previousSequenceTexture;
    /// <summary>
    /// The current sequence renders here rather than to the back buffer, so its final frame is
    /// still available to copy when a swap happens.
    /// </summary>
    RenderTarget2D _currentSequenceTexture;
    Rectangle _previousSequenceTarget;
    /// <summary>
    /// An alpha of zero means no transition overlay is drawn. Until the first swap, Draw skips the
    /// overlay entirely.
    /// </summary>
    Color _previousSequenceColor = new Color(0, 0, 0, 0);
    /// <summary>
    /// Horizontal pixels the overlay moves on the next frame. It grows by 1.5x each frame.
    /// </summary>
    int _slideStep;
    /// <summary>
    /// Set when the sequence changes. The snapshot copy is done in Draw because only Draw has a
    /// SpriteBatch.
    /// </summary>
    bool _copyToPreviousRequired;

    /// <summary>
    /// Both render targets are sized to the back buffer at construction. Loads GUI options and
    /// starts music as side effects.
    /// </summary>
    public GuiSequencer(GraphicsDevice graphics, ContentManager content, IGuiSequence startSequence)
    {
      _currentSequence = startSequence;
      _device = graphics;
      _content = content;
      _previousSequenceTexture = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth,
        _device.PresentationParameters.BackBufferHeight);
      _currentSequenceTexture = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth,
        _device.PresentationParameters.BackBufferHeight);

      // options are gui oriented rathert than game oriented, so
      // load them here
      StorageManager.Instance().loadOptions();

      // Queues the music list in order, then starts the first track.
      SoundManager.Instance().addNewSongToList("music/Speak My Mind");
      SoundManager.Instance().addNewSongToList("music/War Muzik");
      SoundManager.Instance().addNewSongToList("music/Take em to church - sb");
      SoundManager.Instance().addNewSongToList("music/Wild to the west");
      SoundManager.Instance().PlayMusicTrack(0);
    }

    /// <summary>
    /// For each frame, draw the current squence
    /// </summary>
    /// <param name="gameTime"></param>
    /// <param name="spriteBatch"></param>
    public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
      // copy previous backbuffer to other bit of memory
      // to make transitions smoother
      if (_copyToPreviousRequired == true)
      {
        // The current target still holds the old sequence's last frame, since the new sequence has
        // not drawn yet. _previousSequenceTarget was just reset to the full viewport, so the copy
        // is unshifted.
        spriteBatch.GraphicsDevice.SetRenderTarget(_previousSequenceTexture);
        spriteBatch.Begin();
        spriteBatch.Draw(_currentSequenceTexture, _previousSequenceTarget, Color.White);
        spriteBatch.End();

        _copyToPreviousRequired = false;
      }

      spriteBatch.GraphicsDevice.SetRenderTarget(_currentSequenceTexture);

      // A sequence that is null or not yet started leaves only this black clear in the frame.
      _device.Clear(Color.Black);
      spriteBatch.Begin();
      if (_currentSequence != null && _currentSequence.HasStarted())
      {
        _currentSequence.Draw(gameTime, spriteBatch);
      }
      spriteBatch.End();

      // Switches back to the back buffer to show the composed frame.
      spriteBatch.GraphicsDevice.SetRenderTarget(null);

      spriteBatch.Begin();
      spriteBatch.Draw(_currentSequenceTexture, _device.Viewport.Bounds, Color.White);
      if (_previousSequenceColor.A > 0)
      {
        // Alpha drops by 10 per frame: 255, 245, … 5, then clamps to 0 on the 26th draw. The slide
        // step runs 10, 15, 22, 33, 49, so X offsets accumulate as 10, 25, 47, 80, 129.
        spriteBatch.Draw(_previousSequenceTexture, _previousSequenceTarget, Color.White * (_previousSequenceColor.A / 255f));
        _previousSequenceColor.A = (byte)Math.Max(0, _previousSequenceColor.A - 10);
        _previousSequenceTarget.X += _slideStep;
        _slideStep = (int)(1.5 * _slideStep);
      }
      spriteBatch.End();
    }

    public bool Update(GameTime gameTime)
    {
      bool ret = false;
      if (_currentSequence != null)
      {
        if (_currentSequence.HasStarted() == false)
        {
          // Lazy start: the sequence gets this sequencer, the device and the content manager on
          // its first Update.
          _currentSequence.startSequence(gameTime, this, _device, _content);
        }

        // Returns whatever the sequence's Update reports. Returns false when there is no sequence.
        ret = _currentSequence.Update(gameTime);

        // switch to next sequence?
        if (_currentSequence.HasFinished())
        {
          // A finished sequence is replaced in the same Update. The new one starts on the next
          // Update call.
          getNextSequence(_currentSequence);
        }
      }

      return ret;
    }

    void getNextSequence(IGuiSequence currentSequence)
    {
      // Arms the transition: copy the snapshot, start fully opaque at full-viewport position,
      // slide step 10.
      _copyToPreviousRequired = true;
      _previousSequenceColor = Color.White;
      _previousSequenceTarget = _device.Viewport.Bounds;
      _slideStep = 10;

      // Next() is called before Dispose so the old sequence can still build its successor. A null
      // result stops all further updates and drawing of sequences.
      _currentSequence = currentSequence.Next();
      currentSequence.Dispose();
    }

    /// <summary>
    /// set the player index to be used by everything
    /// </summary>
    /// <param name="player"></param>
    internal void Player(PlayerIndex player)
    {
      _player = player;
      // The player index is also pushed to StorageManager so storage follows the same controller.
      StorageManager.Instance().Player = player;
    }

    /// <summary>
    /// Return the player index used by everything
    /// </summary>
    /// <returns></returns>
    internal PlayerIndex Player()
    {
      return _player;
    }
  }
}

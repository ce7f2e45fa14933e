/*
 * Sets the contract shared by GUI controls: enabled and active state, gamepad and click input,
 * drawing, and micro-help text. ProcessGamePadState returns the control that should handle the
 * next input, which may be the same control or another one.
 */
namespace StackGui
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    interface IGuiControl: IDisposable
    {
        bool IsEnabled();

        void Enable(bool newValue);

        bool IsActive();

        void Activate(IGuiControl cameFrom);

        IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous);

        void ProcessClick(GameTime gameTime, Vector2 position);

        Vector2 Position { get; set; }

        void Draw(GameTime gameTime, SpriteBatch spriteBatch);

        MicroHelpControl MicroHelp { get; set; }

        void setText(GameTime gameTime, string text);

        void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime);

        SpriteFont Font { get;  set; }

    }
}

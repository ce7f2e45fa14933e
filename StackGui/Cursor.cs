/*
 * Draws a cursor sprite from a sheet described by cursor settings, with one row of frames per
 * cursor type. Animated types cycle through four frames, advancing at most once every 0.2 seconds
 * during Draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StackGameSettings;

namespace StackGui
{
    class Cursor
    {
        double _animationRate = 0.2;
        Texture2D _texture;
        CursorSettings _settings;
        double _nextFrameAdvanceTime;
        Vector2 _position;
        CursorSettings.CursorType _type;
        int _frame, _lineTop, _width, _height;
        bool _isAnimated;

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public Cursor(ContentManager content, Vector2 position)
        {
            _settings = content.Load<CursorSettings>("settings/cursors");
            _texture = content.Load<Texture2D>(_settings.Texture);
            _position = position;
            // Starts as the Move type, so the frame size and row are set before the first Draw.
            Type(CursorSettings.CursorType.Move);
        }

        public void Draw(GameTime gameTime, SpriteBatch sp)
        {
            sp.Draw(_texture, _position, correctSourceRectangle(), Color.White);

            if (_isAnimated)
            {
                if (gameTime.TotalGameTime.TotalSeconds > _nextFrameAdvanceTime)
                {
                    _frame++;
                    // Frames run 0 to 3 and wrap, so each animated row is read as four frames.
                    if (_frame > 3)
                        _frame = 0;
                    _nextFrameAdvanceTime = gameTime.TotalGameTime.TotalSeconds + _animationRate;
                }
            }
        }

        private Rectangle correctSourceRectangle()
        {
            return new Rectangle(_frame * _width, _lineTop, _width, _height);
        }

        public CursorSettings.CursorType Type()
        {
            return _type;
        }

        public void Type(CursorSettings.CursorType newType)
        {
            _type = newType;
            CursorSettings.CursorAnimation animation = _settings.Cursor[_type];
            _frame = 0;
            _width = animation.Width;
            _height = animation.Height;
            _lineTop = animation.line * _height;
            _isAnimated = animation.IsAnimated;
            // Zero makes the first animated Draw after a type change advance the frame right away.
            _nextFrameAdvanceTime = 0;
        }
    }
}

/*
 * Draws a labelled choice from a fixed list of strings and moves to the next one, wrapping to the
 * first, each time buttonAPressed is called. When drawn as selected, it shows an A-button icon
 * right of the widest value. The icon is tinted cyan for a quarter second after a press, and the
 * value area is reported through a ref rectangle for the caller's highlight.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Linq;

namespace StackGui
{
    class SubControl
    {
        private Vector2 _promptLocation;
        private Vector2 _valueLocation;
        private Vector2 _AButtonLocation;
        private SpriteFont _font;

        public Vector2 PromptLocation { set => _promptLocation = value; }
        /// <summary>
        /// Puts the A-button 16 pixels past the widest value, so _valueSize has to be measured
        /// before this setter runs, as the constructor does.
        /// </summary>
        public Vector2 ValueLocation
        {
            set
            {
                _valueLocation = value;
                _AButtonLocation = new Vector2(value.X + _valueSize.X + 16, value.Y);
            }
        }

        private List<string> _displayValue;
        private int _index;
        public int Index
        {
            get => _index;
            set => _index = value;
        }
        private string _prompt;
        public Vector2 _valueSize;
        private Texture2D _AButton;
        private double _buttonPressedTime;
        public int _id;

        public SubControl(Vector2 promptLocation, Vector2 valueLocation, SpriteFont font, string prompt, List<string> values, Texture2D AButton, int id)
        {
            _index = 0;
            _displayValue = values;
            _font = font;

            _valueSize = Vector2.Zero;
            // Keeps the largest width and the largest height separately: sizes 80x20 and 120x18
            // give 120x20.
            foreach (string value in _displayValue)
            {
                Vector2 size = _font.MeasureString(value);

                if (size.X > _valueSize.X)
                {
                    _valueSize.X = size.X;
                }
                if (size.Y > _valueSize.Y)
                {
                    _valueSize.Y = size.Y;
                }
            }

            _prompt = prompt;
            PromptLocation = promptLocation;
            ValueLocation = valueLocation;
            _AButton = AButton;
            _id = id;
        }

        public void Draw(GameTime gt, SpriteBatch sp, bool selected, bool enabled, ref Rectangle highlight)
        {
            // Selected wins over enabled: orange, otherwise white when enabled, else dark grey.
            Color colour = selected ? Color.Orange : enabled ? Color.White : Color.DarkGray;

            sp.DrawString(_font, _prompt, _promptLocation, colour);
            sp.DrawString(_font, _displayValue[_index], _valueLocation, colour);

            if (selected)
            {
                colour = gt.TotalGameTime.TotalSeconds - _buttonPressedTime < 0.25 ? Color.Cyan : Color.White;
                highlight = new Rectangle((int)_valueLocation.X, (int)_valueLocation.Y, (int)_valueSize.X, (int)_valueSize.Y);
                sp.Draw(_AButton, _AButtonLocation, colour);
            }
        }

        public void buttonAPressed(GameTime gt)
        {
            _buttonPressedTime = gt.TotalGameTime.TotalSeconds;

            ++_index;
            // Wraps to the first value; with six values, index 5 goes back to 0.
            if (_index >= _displayValue.Count)
            {
                _index = 0;
            }

            StackLog.SoundManager.Instance().PlaySound("menu_select");
        }
    }
}

/*
 * Draws a help strip of one or two lines anchored at the right of a background rectangle, where
 * each line mixes plain text with controller-button and game icons. setText and setTextLineTwo
 * hand the string to componentiseText. That method splits it on newlines and '|', swaps tokens
 * such as "(A)" for icon textures from the shared dictionary, and right-justifies each line
 * against the title-safe right edge. Draw paints the background and then every TextComponent, and
 * BeNotifiedButtonJustPressed stamps a time on matching button icons so they flash cyan briefly.
 * Font must be set before any text, because all layout measures with it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackLog;
using Microsoft.Xna.Framework.Content;

namespace StackGui
{
    /// <summary>
    /// Fixed answers to the control interface make it a display-only element: it reports itself
    /// enabled and not active, returns null from gamepad processing, and ignores clicks and enable
    /// requests.
    /// </summary>
    class MicroHelpControl : IGuiControl
    {
        Vector2 _position;
        /// <summary>
        /// Layout start for each line: X is the right-hand anchor _xmax and Y is the rectangle's
        /// top, and line two's Y ends one line height lower.
        /// </summary>
        Vector2 _textPosition;
        Vector2 _textPosition2;
        string _text;
        string _text2;
        Texture2D _microhelpbackground;
        Rectangle _microhelpbackgroundRect;
        SpriteFont _font;
        /// <summary>
        /// Right edge of the title-safe area; right-justified lines end 32 pixels to the left of
        /// it.
        /// </summary>
        float _xmax;
        /// <summary>
        /// Laid-out pieces of line one and line two; each stays null until its setter runs, which
        /// is why Draw checks for null.
        /// </summary>
        List<TextComponent> _components;
        List<TextComponent> _components2;
        /// <summary>
        /// Texture cache keyed by content path, plus "_big" variants; componentiseText looks tokens
        /// up here by exact key.
        /// </summary>
        Dictionary<string, Texture2D> _icons;
        /// <summary>
        /// Vertical offset of line two below line one; it is 32 until Font is set and then becomes
        /// the font's measured line height.
        /// </summary>
        float _lineHeightOffset = 32;

        public Dictionary<string, Texture2D> Icons
        {
            get
            {
                return _icons;
            }
        }

        public MicroHelpControl(GraphicsDevice graphics, ContentManager content, Rectangle rect)
        {
            _microhelpbackgroundRect = rect;
            _microhelpbackground = content.Load<Texture2D>("textures/controls/microhelpbackground");
            _icons = new Dictionary<string, Texture2D>(10);
            // Loads every icon up front; Dictionary.Add throws on a repeated key, so each path may
            // appear only once in the list.
            addIconsToDictionary(content, _icons);
            _xmax = graphics.Viewport.TitleSafeArea.Right;
        }

        public bool IsEnabled()
        {
            return true;
        }

        public void Enable(bool newValue)
        {}

        public bool IsActive()
        {
            return false;
        }

        public void Activate(IGuiControl cameFrom)
        {}

        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            return null;
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {}

        public Vector2 Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
            }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // The background is drawn first so the text pieces land over it; no shadows are
            // requested here, so _shadowPosition is not read.
            spriteBatch.Draw(_microhelpbackground, _microhelpbackgroundRect, Color.White);
            if (_components != null)
            {
                foreach (TextComponent c in _components)
                {
                    c.Draw(gameTime, spriteBatch, _font, Color.WhiteSmoke, Color.DarkGray, TextComponent.RenderShadow.DoNotRender);
                }
            }
            if (_components2 != null)
            {
                foreach (TextComponent c in _components2)
                {
                    c.Draw(gameTime, spriteBatch, _font, Color.WhiteSmoke, Color.DarkGray, TextComponent.RenderShadow.DoNotRender);
                }
            }
        }

        /// <summary>
        /// Has no micro-help of its own: the getter always yields null and any assigned value is
        /// dropped.
        /// </summary>
        public MicroHelpControl MicroHelp
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// Lays line two out with the same anchor as line one, then shifts every piece down by
        /// _lineHeightOffset. Example: with a font line height of 30 and the rectangle's top at
        /// 620, line two's pieces start at Y 650.
        /// </summary>
        public void setTextLineTwo(GameTime gameTime, string text)
        {
            _text2 = text;
            _textPosition2.X = _xmax;
            _textPosition2.Y = _microhelpbackgroundRect.Y;
            componentiseText(text, _font, ref _components2, ref _textPosition2, _icons, Justification.Right);

            // move down a bit...
            foreach (TextComponent c in _components2)
            {
                c._position.Y += _lineHeightOffset;
            }
            _textPosition2.Y += _lineHeightOffset;
        }

        /// <summary>
        /// Replaces line one entirely; componentiseText builds a new list, so earlier components
        /// and their press times are discarded.
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _text = text;
            _textPosition.X = _xmax;
            _textPosition.Y = _microhelpbackgroundRect.Y;
            componentiseText(text, _font, ref _components, ref _textPosition, _icons, Justification.Right);
        }

        /// <summary>
        /// Always assigns a fresh list to components, replacing the caller's list. Each
        /// '\n'-separated line is trimmed and becomes one row, and each row is split on '|' into
        /// pieces that are either a recognised icon token or literal text. startPosition is only
        /// read, while the local cursor t moves right across pieces and down one row height per
        /// line. Shadow coordinates are generated for every component at the end.
        /// </summary>
        public static void componentiseText(string text, SpriteFont font, ref List<TextComponent> components, ref Vector2 startPosition, Dictionary<string, Texture2D> icons, Justification justify)
        {
            Vector2 size = font.MeasureString(text);
            Vector2 t = startPosition;
            components = new List<TextComponent>(10);
            // Empty text skips the loop, so components ends up as an empty list.
            if (text.Length > 0)
            {
                string[] lines = text.Split('\n');
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    size = font.MeasureString(line);
                    // A blank line measures zero, so it borrows the height of "Wj" to keep its row
                    // from collapsing.
                    if (size == Vector2.Zero)
                    {
                        size.Y = font.MeasureString("Wj").Y;
                    }
                    // Provisional start is the line's measured width plus 32 to the left of the
                    // anchor, and the justification step below moves it to its final place. The
                    // measured width includes the '|' characters and token spellings, so it
                    // generally differs from the pieces' real total.
                    t.X = startPosition.X - size.X - 32;
                    
                    // A leading, trailing or doubled '|' produces empty pieces, which become
                    // zero-width text components.
                    string[] pipelinecomponents = line.Split('|');
                    float offsetforthisline = 0;
                    List<TextComponent> lineComponents = new List<TextComponent>(10);
                    foreach (string s in pipelinecomponents)
                    {
                        // Each token needs its exact key in icons, and a missing key makes the
                        // indexer throw KeyNotFoundException. Button tokens also set _button so
                        // that later presses can be highlighted.
                        if (s == "(A)")
                        {
                            Texture2D button = icons["textures/buttons/buttona"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.A, _height = size.Y, _width = button.Width});
                            t.X += button.Width;
                            offsetforthisline += button.Width;
                        }
                        else if (s == "(B)")
                        {
                            Texture2D button = icons["textures/buttons/buttonb"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.B, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(X)")
                        {
                            Texture2D button = icons["textures/buttons/buttonx"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.X, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Y)")
                        {
                            Texture2D button = icons["textures/buttons/buttony"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.Y, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(RB)")
                        {
                            Texture2D button = icons["textures/buttons/buttonrb"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.RightShoulder, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(LB)")
                        {
                            Texture2D button = icons["textures/buttons/buttonlb"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.LeftShoulder, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Back)")
                        {
                            Texture2D button = icons["textures/buttons/buttonback"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.Back, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Start)")
                        {
                            Texture2D button = icons["textures/buttons/buttonstart"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _button = Buttons.Start, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Attack)")
                        {
                            // Game-symbol icons leave _button at its default value, since no
                            // controller button is attached to them.
                            Texture2D button = icons["textures/buttons/sword"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Defense)")
                        {
                            Texture2D button = icons["textures/buttons/shield"];
                            lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                            t.X += button.Width;
                            offsetforthisline += button.Width; 
                        }
                        else if (s == "(Movement)")
                        {
                           Texture2D button = icons["textures/buttons/movement"];
                           lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                           t.X += button.Width;
                           offsetforthisline += button.Width;
                        }
                        else if (s == "(Gold)")
                        {
                           Texture2D button = icons["textures/buttons/gold"];
                           lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                           t.X += button.Width;
                           offsetforthisline += button.Width;
                        }
                        else if (s == "(Men)")
                        {
                           Texture2D button = icons["textures/buttons/men"];
                           lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                           t.X += button.Width;
                           offsetforthisline += button.Width;
                        }
                        else if (s == "(Stack)")
                        {
                           Texture2D button = icons["textures/buttons/stack"];
                           lineComponents.Add(new TextComponent { _icon = button, _position = t, _text = string.Empty, _height = size.Y, _width = button.Width });
                           t.X += button.Width;
                           offsetforthisline += button.Width;
                        }
                        else
                        {
                            // normal text...
                            Vector2 pieceSize = font.MeasureString(s);
                            // Text pieces take the row's height but their own measured width, so
                            // the cursor advances by that width.
                            lineComponents.Add(new TextComponent { _icon = null, _position = t, _text = s, _height = size.Y, _width = pieceSize.X });
                            t.X += pieceSize.X;
                            offsetforthisline += pieceSize.X;
                        }
                    }
                    // Every piece in a line moves by one shift amount; a justify value matching no
                    // case leaves that line's pieces out of components.
                    switch (justify)
                    {
                        case Justification.Right:
                            {
                                // Right: the final start is anchor − 32 − piece total, so the line
                                // ends 32 pixels left of the anchor. Example: anchor 1200,
                                // measured width 300, pieces total 200 gives a provisional start
                                // of 868, a shift of 100, and pieces spanning 968 to 1168.
                                float shift = size.X - offsetforthisline;

                                foreach (TextComponent c in lineComponents)
                                {
                                    c._position.X += shift;
                                    components.Add(c);
                                }
                            }
                            break;
                        case Justification.Centre:
                            {
                                // Centre: the start becomes anchor − 32 − total/2, which centres
                                // the pieces on anchor − 32. Example: a total of 200 at anchor
                                // 1200 spans 1068 to 1268.
                                float shift = size.X - (offsetforthisline / 2);
                                
                                foreach (TextComponent c in lineComponents)
                                {
                                    c._position.X += shift;
                                    components.Add(c);
                                }
                            }
                            break;
                        case Justification.Left:
                            {
                                // Left: adding the width and the 32 cancels the provisional
                                // offset, so the pieces start exactly at the anchor.
                                float shift = size.X + 32;

                                foreach (TextComponent c in lineComponents)
                                {
                                    c._position.X += shift;
                                    components.Add(c);
                                }
                            }
                            break;
                    }

                    // The next row starts one row height lower, and X is recomputed from the
                    // anchor for each line.
                    t.Y += size.Y;
                }
            }
            // Shadows are computed from the final positions after justification; any Draw that
            // asks for shadows depends on this step.
            foreach (TextComponent c in components)
            {
                c.generateShadowCoordinates();
            }
        }

        public enum Justification
        {
            Left, Right, Centre
        };

        /// <summary>
        /// Drops references only; the textures stay with the ContentManager that loaded them.
        /// </summary>
        public void Dispose()
        {
            _microhelpbackground = null;
            _font = null;
            _icons = null;
        }

        /// <summary>
        /// One drawable piece: an icon when _icon is set, otherwise _text. Its fields are public
        /// and are changed directly by the layout code and by BeNotifiedButtonJustPressed.
        /// </summary>
        public class TextComponent
        {
            public Texture2D _icon;
            public string _text;
            public Vector2 _position;
            public Vector2[] _shadowPosition;
            public Buttons _button;
            /// <summary>
            /// Total game seconds of the last matching button press; the icon is tinted cyan while
            /// less than 0.1 s has passed since then.
            /// </summary>
            public double _pressedAtTime;
            /// <summary>
            /// Row height rather than the icon's own height; autoResizeRectangle uses it to find
            /// the bottom edge.
            /// </summary>
            public float _height;
            public float _width;

            /// <summary>
            /// Three shadow positions, each one pixel down: offset right, directly below, and
            /// offset left.
            /// </summary>
            public void generateShadowCoordinates()
            {
                _shadowPosition = new Vector2[3];
                _shadowPosition[0].X = _position.X + 1;
                _shadowPosition[0].Y = _position.Y + 1;

                _shadowPosition[1].X = _position.X;
                _shadowPosition[1].Y = _position.Y + 1;

                _shadowPosition[2].X = _position.X-1;
                _shadowPosition[2].Y = _position.Y + 1;
            }

            public enum RenderShadow
            {
                Render, DoNotRender
            };



            internal void Draw(GameTime gameTime, SpriteBatch spriteBatch, SpriteFont font, Color mainColour, Color shadowColour, RenderShadow render)
            {
                DrawWithOffset(gameTime, spriteBatch, font, mainColour, shadowColour, render, Vector2.Zero);
            }

            /// <summary>
            /// Icons are drawn plain, then drawn again tinted cyan on top for 0.1 s after a press.
            /// Text draws its shadows first, only when asked, so the main text lands on top; the
            /// shadow path needs generateShadowCoordinates to have run.
            /// </summary>
            internal void DrawWithOffset(GameTime gameTime, SpriteBatch spriteBatch, SpriteFont font, Color mainColour, Color shadowColour, RenderShadow render, Vector2 offset)
            {
                if (_icon != null)
                {
                    spriteBatch.Draw(_icon, _position+offset, Color.White);
                    // Example: a press stamped at 12.00 s keeps the cyan overlay until the game
                    // time reaches 12.10 s.
                    if (gameTime.TotalGameTime.TotalSeconds < _pressedAtTime + 0.1)
                    {
                        spriteBatch.Draw(_icon, _position+offset, Color.Cyan);
                    }
                }
                else
                {
                if (render.Equals(RenderShadow.Render))
                {
                    for (int i = 0; i != _shadowPosition.Length; i++)
                    {
                        spriteBatch.DrawString(font, _text, _shadowPosition[i]+offset, shadowColour);
                    }
                }
                spriteBatch.DrawString(font, _text, _position+offset, mainColour);
            }

        } }

        /// <summary>
        /// Highlights matching button icons in line one only, because line-two components are not
        /// searched. _components must already exist, so setText has to have run first.
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (TextComponent t in _components)
            {
                if (t._button == buttons)
                {
                    t._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
        }

        public SpriteFont Font
        {
            get
            {
                return _font;
            }
            set
            {
                _font = value;
                // Keeps the line-two offset in step with the font; assigning null throws here when
                // the font is measured.
                _lineHeightOffset = _font.MeasureString("Wj").Y;
            }
        }

        /// <summary>
        /// Fits the background to line one while keeping its right and top edges. The left edge
        /// moves to the leftmost component, and the bottom moves to the lowest component bottom but
        /// never above the current top. Example: right 1200 and top 600, with pieces from X 900 of
        /// height 30 at Y 600, gives X 900, width 300 and height 30. An empty _components shrinks
        /// the rectangle to zero size at its top-right corner.
        /// </summary>
        internal void autoResizeRectangle()
        {
            Vector2 bottomLeft = new Vector2(_microhelpbackgroundRect.Right, _microhelpbackgroundRect.Top);
            Vector2 topRight = new Vector2(_microhelpbackgroundRect.Right, _microhelpbackgroundRect.Top);
            foreach (TextComponent c in _components)
            {
                if (c._position.X < bottomLeft.X)
                {
                    bottomLeft.X = c._position.X;
                }
                if (c._position.Y + c._height > bottomLeft.Y)
                {
                    bottomLeft.Y = c._position.Y + c._height;
                }
            }
            _microhelpbackgroundRect.X = (int)bottomLeft.X;
            _microhelpbackgroundRect.Y = (int)topRight.Y;
            _microhelpbackgroundRect.Width = (int)(topRight.X - bottomLeft.X);
            _microhelpbackgroundRect.Height = (int)(bottomLeft.Y - topRight.Y);
        }

        internal string lineTwoText()
        {
            return _text2;
        }

        /// <summary>
        /// Lookup order doesn't matter, but each path must be unique and loadable, and entries
        /// flagged true also need a "_big" asset.
        /// </summary>
        internal static void addIconsToDictionary(ContentManager content, Dictionary<string, Texture2D> icons)
        {
            addTextureToIcons(content, icons, "textures/icons/spearmen", true);
            addTextureToIcons(content, icons, "textures/icons/mountedknight", true);
            addTextureToIcons(content, icons, "textures/icons/levy", true);
            addTextureToIcons(content, icons, "textures/icons/monk", false);
            addTextureToIcons(content, icons, "textures/icons/tower", false);
            addTextureToIcons(content, icons, "textures/icons/village", true);
            addTextureToIcons(content, icons, "textures/icons/scouts", true);
            addTextureToIcons(content, icons, "textures/icons/zspearmen", true);
            addTextureToIcons(content, icons, "textures/icons/town", true);
            addTextureToIcons(content, icons, "textures/icons/wolves", true);
            addTextureToIcons(content, icons, "textures/icons/archers", true);
            addTextureToIcons(content, icons, "textures/icons/sarchers", true);
            addTextureToIcons(content, icons, "textures/icons/footknight", true);
            addTextureToIcons(content, icons, "textures/icons/wraith", true);
            addTextureToIcons(content, icons, "textures/icons/paladin", true);
            addTextureToIcons(content, icons, "textures/icons/spider", true);
            addTextureToIcons(content, icons, "textures/icons/bat", true);
            addTextureToIcons(content, icons, "textures/icons/vampire", true);
                                   
            addTextureToIcons(content, icons, "textures/icons/armourer", false);
            addTextureToIcons(content, icons, "textures/icons/castle", false);
            addTextureToIcons(content, icons, "textures/icons/church", false);
            addTextureToIcons(content, icons, "textures/icons/churchupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/fletcher", false);
            addTextureToIcons(content, icons, "textures/icons/garrison", false);
            addTextureToIcons(content, icons, "textures/icons/monastery", false);
            addTextureToIcons(content, icons, "textures/icons/pallisade", false);
            addTextureToIcons(content, icons, "textures/icons/pallisadeupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/cavalryyard", false);
            addTextureToIcons(content, icons, "textures/icons/stable", false);
            addTextureToIcons(content, icons, "textures/icons/tavern", false);
            addTextureToIcons(content, icons, "textures/icons/temple", false);
            addTextureToIcons(content, icons, "textures/icons/tavernupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/windmill", false);
            addTextureToIcons(content, icons, "textures/icons/windmillupgradeicon", false);

            addTextureToIcons(content, icons, "textures/icons/blank", false);
            addTextureToIcons(content, icons, "textures/icons/arrow", false);
            addTextureToIcons(content, icons, "textures/icons/skull", false);
            addTextureToIcons(content, icons, "textures/icons/blood", false);

            // buttons
            addTextureToIcons(content, icons, "textures/buttons/buttona", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonx", false);
            addTextureToIcons(content, icons, "textures/buttons/buttony", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonb", false);

            addTextureToIcons(content, icons, "textures/buttons/buttonrb", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonlb", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonback", false);

            addTextureToIcons(content, icons, "textures/buttons/buttondpadleft", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpadright", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpadup", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpaddown", false);

            addTextureToIcons(content, icons, "textures/buttons/sword", false);
            addTextureToIcons(content, icons, "textures/buttons/shield", false);
            addTextureToIcons(content, icons, "textures/buttons/movement", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonstart", false);
            addTextureToIcons(content, icons, "textures/buttons/gold", false);
            addTextureToIcons(content, icons, "textures/buttons/men", false);
            addTextureToIcons(content, icons, "textures/buttons/stack", false);

            addTextureToIcons(content, icons, "textures/controls/checked", false);
            addTextureToIcons(content, icons, "textures/controls/crossed", false);

            addTextureToIcons(content, icons, "textures/dice", false);

            addTextureToIcons(content, icons, "textures/controls/attackanimationbackground", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgrounddesert", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgroundforest", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgroundbarrow", false);

        }

        /// <summary>
        /// Loads path, and path + "_big" as well when addBigVersion is set; Dictionary.Add throws
        /// ArgumentException on a repeated key, and a missing asset fails at Load.
        /// </summary>
        private static void addTextureToIcons(ContentManager content, Dictionary<string, Texture2D> icons, string path, bool addBigVersion)
        {
            icons.Add(path, content.Load<Texture2D>(path));
            if (addBigVersion)
            {
                string bigPath = path + "_big";
                icons.Add(bigPath, content.Load<Texture2D>(bigPath));
            }
        }


        /// <summary>
        /// Builds the "(Attack) n (Defense) m" strip, left-justified from position. The new list
        /// created here is replaced by componentiseText.
        /// </summary>
        internal static List<TextComponent> createPieceComponentisedText(Piece p, Vector2 position, SpriteFont font, Dictionary<string, Texture2D> icons)
        {
            List<TextComponent> components = new List<TextComponent>(4);
            // For Attack 5 and Defense 3 the string is "|(Attack)|5|(Defense)|3". That yields an
            // empty leading piece, the sword icon, "5", the shield icon and "3", laid out from
            // position.
            componentiseText(
                "|(Attack)|" + p.Attack().ToString() + "|(Defense)|" + p.Defense().ToString(),
                font,
                ref components,
                ref position,
                icons,
                Justification.Left);

            return components;
        }
    }
}

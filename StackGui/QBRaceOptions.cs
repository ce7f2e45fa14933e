/*
 * Holds the quickbattle setup panel for one race. Its colour and piece set are fixed when it is
 * built, while the player type and AI difficulty are chosen through two SubControl rows. The
 * caller moves focus with tryToMoveUp and tryToMoveDown, where a false result means focus is
 * already on the edge row. A presses come in through notifyAPressed, after which the chosen row
 * indexes are read back into the public properties. Draw dims the whole panel when the race has no
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StackGameSettings;
using Microsoft.Xna.Framework.Graphics;

namespace StackGui
{
    public class QBRaceOptions
    {
        //
        // Index of the focused sub-control
        //
        private int _focusedControl;

        /// <summary>
        /// Set by SetFocus and cleared by LoseFocus; a row is drawn focused only while this is true
        /// and that row is at _focusedControl.
        /// </summary>
        private bool _hasFocus;

        //
        // User settable settings
        //
        private StackLog.Race.QBPlayerType _playerType;
        private HexSettings.RaceColour _colour;
        /// <summary>
        /// Holds the enum's default value until the first A press copies the sub-control indexes
        /// back.
        /// </summary>
        private StackLog.Race.QBAIDifficulty _AIDifficulty;
        private StackLog.Race.QBPieceSelection _pieceSelection;
        private Rectangle _area;
        private Texture2D _background;
        private Texture2D _kingdomPieces;
        private Texture2D _undeadPieces;
        private Texture2D _blank;
        private Texture2D _icon;
        private Texture2D _AButton;
        private Vector2 _iconLocation;
        private Vector2 _lineGap;
        private SpriteFont _font;

        //
        // My controls
        //
        private List<SubControl> _controls;

        public StackLog.Race.QBPlayerType playerType
        {
            get { return _playerType; }
        }

        public StackLog.Race.QBAIDifficulty aiDifficulty
        {
            get { return _AIDifficulty; }
        }

        public HexSettings.RaceColour Colour
        {
            get { return _colour; }
        }


        public QBRaceOptions(HexSettings.RaceColour colour, StackLog.Race.QBPieceSelection pieceSelection,  StackLog.Race.QBPlayerType type, Rectangle area, Microsoft.Xna.Framework.Content.ContentManager content,
            SpriteFont font)
        {
            _colour = colour;
            _pieceSelection = pieceSelection;

            // Load textures
            _kingdomPieces = content.Load<Texture2D>("textures/controls/kingdompieces");
            _undeadPieces = content.Load<Texture2D>("textures/controls/undeadpieces");
            _background = content.Load<Texture2D>("textures/controls/qbrace");
            _AButton = content.Load<Texture2D>("textures/buttons/buttona");

            // Set my style
            _font = font;

            // Set areas
            _area = area;
            _playerType = type;

            // Calculate icon location
            _lineGap = font.MeasureString("Wj");

            // kingdom or undead?
            switch (_pieceSelection)
            {
                // Only Kingdom and Undead assign an icon, and the row positions below are computed
                // from its height.
                case StackLog.Race.QBPieceSelection.Kingdom:
                    _icon = _kingdomPieces;
                    break;
                case StackLog.Race.QBPieceSelection.Undead:
                    _icon = _undeadPieces;
                    break;
            }
            // The icon sits 64 pixels right of and 32 pixels below the panel's top-left corner.
            // The first row goes one line height below the icon's bottom and the second row one
            // more line below that, with each row's value column 120 pixels right of its label.
            _iconLocation = new Vector2(area.Left + 64, area.Top + 32);

            // Create child controls
            _controls = new List<SubControl>(4);
            // 0
            _controls.Add(new SubControl(new Vector2(_area.Left + 16, _iconLocation.Y + _icon.Height + _lineGap.Y), new Vector2(_area.Left + 16 + 120, _iconLocation.Y + _icon.Height + _lineGap.Y), font, "Player:", new List<string> { "Local", "AI", "none" }, _AButton, 0));
            // The row's options are listed as Local, AI, none, so this sets index 0, 1 or 2 to
            // show the starting type.
            switch (type)
            {
                case StackLog.Race.QBPlayerType.Local:
                    _controls[0].Index = 0;
                    break;
                case StackLog.Race.QBPlayerType.AI:
                    _controls[0].Index = 1;
                    break;
                case StackLog.Race.QBPlayerType.none:
                    _controls[0].Index = 2;
                    break;
            }
            // 1
            _controls.Add(new SubControl(new Vector2(_area.Left + 16, _iconLocation.Y + _icon.Height + _lineGap.Y + _lineGap.Y), new Vector2(_area.Left + 16 + 120, _iconLocation.Y + _icon.Height + _lineGap.Y + _lineGap.Y), font, "Difficulty:", new List<string> { "Normal", "Hard" }, _AButton, 1));
        }

        public void Draw(GameTime gt, SpriteBatch sp, ref Rectangle highlightRectangle)
        {
            // background
            Color col = HexSettings.getRenderColorFromColour(_colour, false);
            // A race with no player is drawn with grey text and its colour scaled to 20%, so an
            // unused slot looks switched off.
            Color textCol = (_playerType != StackLog.Race.QBPlayerType.none) ? Color.White : Color.DarkGray;
            if (_playerType == StackLog.Race.QBPlayerType.none)
            {
                col = Color.Multiply(col, 0.2f);
            }

            sp.Draw(_background, _area, col);



            // Images
            sp.Draw(_icon, _iconLocation, null, textCol);

            // Piece selection type
            string typeString = (_pieceSelection == StackLog.Race.QBPieceSelection.Kingdom) ? "(Kingdom)" : "(Undead)";
            // Centres the label on a point 64 pixels right of the icon's left edge and 128 pixels
            // below its top. For example, an 80-pixel-wide label starts at iconX + 64 - 40 = iconX
            // + 24.
            Vector2 typePos = _font.MeasureString(typeString);
            typePos.X /= 2;
            typePos.X = _iconLocation.X + 64 - typePos.X;
            typePos.Y = _iconLocation.Y + 128;

            sp.DrawString(_font, typeString, typePos, textCol);

            bool focus = _hasFocus && (_focusedControl == 0);
            // The player row is enabled unless the type is none; the difficulty row is enabled
            // only for an AI player.
            _controls[0].Draw(gt, sp, focus, (_playerType != StackLog.Race.QBPlayerType.none), ref highlightRectangle);

            focus = _hasFocus && (_focusedControl == 1);
            _controls[1].Draw(gt, sp, focus, (_playerType == StackLog.Race.QBPlayerType.AI), ref highlightRectangle);
        }

        internal void SetFocus()
        {
            _hasFocus = true;
        }

        internal void LoseFocus()
        {
            _hasFocus = false;
        }

        internal void notifyAPressed(GameTime gameTime)
        {
            // The focused row handles the press first, then both indexes are copied back, so the
            // properties match the rows.
            _controls[_focusedControl].buttonAPressed(gameTime);
            extractValuesfromSubControls();
        }


        private void extractValuesfromSubControls()
        {
            // The direct casts rely on each option list following its enum's value order, such as
            // 0 Local, 1 AI, 2 none. Reordering either one would read back the wrong setting.
            _playerType = (StackLog.Race.QBPlayerType)(_controls[0].Index);
            _AIDifficulty = (StackLog.Race.QBAIDifficulty)(_controls[1].Index);
        }
        /// <summary>
        /// With two rows, moving down from row 1 gives 2, which is clamped back to 1 and reported
        /// as false.
        /// </summary>
        internal bool tryToMoveDown()
        {
            bool ret = true;

            // Move our focus down
            _focusedControl++;
            if (_focusedControl >= _controls.Count)
            {
                _focusedControl = _controls.Count - 1;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Moving up from row 0 is clamped at 0 and returns false, mirroring tryToMoveDown.
        /// </summary>
        internal bool tryToMoveUp()
        {
            bool ret = true;

            // Move our focus up
            _focusedControl--;
            if (_focusedControl < 0)
            {
                _focusedControl = 0;
                ret = false;
            }

            return ret;
        }
    }
}

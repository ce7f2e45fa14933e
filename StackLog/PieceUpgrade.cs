/*
 * Holds the upgrade settings for one piece, plus a table of which pieces each race may recruit.
 * The Piece property must be set before racialAbleToRecruit is called, because the lookup uses
 * that piece's race.
 */
using System.Collections.Generic;
using System.Linq;

namespace StackLog
{
    public class PieceUpgrade
    {
        private StackGameSettings.PieceUpgradeSettings _settings;
        /// <summary>
        /// When this is created, set up as follows:
        /// { key = your race,
        ///   value = Races you can recruit from }
        /// </summary>
        private Dictionary<Race, List<StackGameSettings.PieceSettings>> _ableToRecruit;

        public StackGameSettings.PieceUpgradeSettings Settings
        {
            get { return _settings; }
        }

        private Piece _piece;
        public Piece Piece
        {
            get { return _piece; }
            set { _piece = value; }
        }
        /// <summary>
        /// The dictionary is kept as passed in, so later changes the caller makes to it show up
        /// here.
        /// </summary>
        public PieceUpgrade(StackGameSettings.PieceUpgradeSettings settings, Dictionary<Race, List<StackGameSettings.PieceSettings>> ableToRecruit)
        {
            _ableToRecruit = ableToRecruit;
            _settings = settings;
        }

        /// <summary>
        /// Looks up the list for the current piece's race. This throws a NullReferenceException if
        /// Piece was never set, and a KeyNotFoundException if that race has no entry.
        /// </summary>
        public List<StackGameSettings.PieceSettings> racialAbleToRecruit()
        {
            return _ableToRecruit[_piece.Race];
        }
    }
}

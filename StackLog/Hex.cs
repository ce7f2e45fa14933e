namespace StackLog
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using StackGameSettings;

    using Pathfind;

    /// <summary>
    /// A map tile that holds its own pieces, its recently killed pieces, its owner and links to up
    /// to six neighbours, and keeps a per-turn cached summary of those pieces.
    /// </summary>
    public class Hex
    {
        public enum MoveDirection { NORTH, NORTH_EAST, SOUTH_EAST, SOUTH, SOUTH_WEST, NORTH_WEST, NUM_MAX };
        public enum LeavingReason { Moving, BecomeDead, Purged };

        private HexSettings _settings;
        private Hex[] _borderHex;
        private List<Piece> _occupants;
        private List<Piece> _deadOccupants;
        private Map _map;
        private int _x, _y;
        private Beacon _beacon;
        private Race _ownedBy;
        private OccupancyStatus _occupancyStatus;
        private PieceStack _pieceStack;

        public HexSettings.TerrainType Terrain { get { return _settings.Terrain; } }
        public bool IsOccupied { get { return _occupants.Count > 0; } }
        /// <summary>
        /// Reads the first occupant, so it throws on an empty hex; check IsOccupied first.
        /// </summary>
        public Race OccupiedBy { get { return _occupants[0].Race; } }
        public Race OwnedBy { get { return _ownedBy; } }
        public int X { get { return _x; } }
        public int Y { get { return _y; } }
        public List<Piece> Occupants { get { return _occupants; } }
        public List<Piece> DeadOccupants { get { return _deadOccupants; } }
        public HexSettings.RaceColour OwnedByColour() { if (_ownedBy != null) return _ownedBy.Colour; return HexSettings.RaceColour.NONE; }

        public Hex(HexSettings settings, int x, int y, Map map)
        {
            _settings = settings;
            // One slot per MoveDirection; a slot stays null where there is no neighbour.
            _borderHex = new Hex[(int)MoveDirection.NUM_MAX];
            _occupants = new List<Piece>(10);
            _deadOccupants = new List<Piece>(10);
            _map = map;
            // The starting owner comes from the hex colour in the settings and can be null, which
            // OwnedByColour reports as NONE.
            _ownedBy = map.convertColourToRace(_settings.Colour);
            _x = x;
            _y = y;
            _occupancyStatus = new OccupancyStatus();
        }

        /// <summary>
        /// OccupationStatus provides a an amalgamation of the attributes of the Hexes Occupants.
        /// Values are cached to avoid recomputation each time they are required.
        /// </summary>
        public class OccupancyStatus
        {
            public int Attack, Defense;
            public float Multiplier;
            public bool IsOccupied;
            public bool HasSettlement, HasDefender;
            public Piece Settlement;
            public int DestroyablePieceCount;
            public int Health;
            public int Power;

            /// <summary>
            /// A value of -1 never equals a real turn count, so it forces status() to recompute on
            /// its next call.
            /// </summary>
            public int LastUpdatedTurn = -1;
            private bool[] _isVisible = new bool[(int)HexSettings.RaceColour.MAX];

            /// <summary>
            /// notify this OccupancyStatus that it no longer matches the Occupants it represents.
            /// </summary>
            internal void dirty()
            {
                LastUpdatedTurn = -1;
            }

            public bool IsVisibleTo(HexSettings.RaceColour colour)
            {
                return _isVisible[(int)colour];
            }
            public void IsVisibleTo(HexSettings.RaceColour colour, bool newValue)
            {
                _isVisible[(int)colour] = newValue;
            }
        }

        /// <summary>
        /// Determine the final details for how this Hex looks. This entails some processing on each of the pieces occupying this hex space.
        /// </summary>
        public OccupancyStatus status()
        {
            // The cache is keyed only on the turn number, so every change to the occupants within
            // a turn must call dirty() or stale totals are returned.
            if (_occupancyStatus.LastUpdatedTurn == _map.TurnCount)
            {
                return _occupancyStatus;
            }
            _occupancyStatus.LastUpdatedTurn = _map.TurnCount;

            _occupancyStatus.Attack = 0;
            _occupancyStatus.Health = 0;
            _occupancyStatus.Defense = 0;
            _occupancyStatus.Power = 0;
            _occupancyStatus.Multiplier = 1;
            _occupancyStatus.IsOccupied = false;
            _occupancyStatus.HasSettlement = false;
            _occupancyStatus.HasDefender = false;
            _occupancyStatus.Settlement = null;
            _occupancyStatus.DestroyablePieceCount = 0;

            foreach (Piece piece in _occupants)
            {
                _occupancyStatus.IsOccupied = true;
                _occupancyStatus.Attack += piece.Attack();
                _occupancyStatus.Defense += piece.Defense();
                _occupancyStatus.Multiplier *= piece.DefenseMultiplier();
                _occupancyStatus.Health += piece.Health;
                // Power starts as summed health and is scaled by total attack at the end. For
                // example, one ranged piece with health 10 and attack 3 gives 10 + 10*(2+3) = 60,
                // then 60*3 = 180.
                _occupancyStatus.Power += piece.Health;
                if (piece.Settings.hasRangedWeapon)
                {
                    _occupancyStatus.Power += (int)(piece.Health * (2f + piece.Attack()));
                }

                if (piece.IsSettlement)
                {
                    _occupancyStatus.HasSettlement = true;
                    _occupancyStatus.Settlement = piece;
                }
                else
                {
                    _occupancyStatus.HasDefender = true;
                    ++_occupancyStatus.DestroyablePieceCount;
                }
            }
            // An empty hex, or one whose total attack is zero, ends with zero power.
            _occupancyStatus.Power *= _occupancyStatus.Attack;
            // Every race sees every hex by default; only Forest terrain limits visibility.
            for (int raceIndex = 0; raceIndex != (int)HexSettings.RaceColour.MAX; ++raceIndex)
            {
                _occupancyStatus.IsVisibleTo((HexSettings.RaceColour)raceIndex, true);
            }
            // On Forest terrain a human race always sees the hex, while a computer race sees it only
            // when it holds an adjacent hex.
            if (_settings.Terrain == HexSettings.TerrainType.Forest)
            {
                for (int raceIndex = 0; raceIndex != (int)HexSettings.RaceColour.MAX; ++raceIndex)
                {
                    _occupancyStatus.IsVisibleTo((HexSettings.RaceColour)raceIndex, false);
                    Race raceInQuestion = _map.convertColourToRace((HexSettings.RaceColour)raceIndex);
                    if (raceInQuestion != null)
                    {
                        if (raceInQuestion.PlayerType == MapSettings.PlayerType.HUMAN)
                        {
                            _occupancyStatus.IsVisibleTo((HexSettings.RaceColour)raceIndex, true);
                        }
                        else
                        {
                            _occupancyStatus.IsVisibleTo((HexSettings.RaceColour)raceIndex, borderHexContainsRacialPiece(raceInQuestion));
                        }
                    }
                }
                // The race that occupies a forest hex always sees it, whatever the neighbour check
                // gave.
                if (_occupancyStatus.IsOccupied)
                {
                    _occupancyStatus.IsVisibleTo(_occupants[0].Race.Colour, true);
                }
            }
            return _occupancyStatus;
        }

        private bool borderHexContainsPieceOfType(MapSettings.PlayerType playerType)
        {
            foreach (Hex testingHex in _borderHex)
            {
                if (testingHex != null && testingHex.IsOccupied && 
                    testingHex.OccupiedBy.PlayerType == playerType)
                {
                    return true;
                }
            }
            return false;
        }

        private bool borderHexContainsRacialPiece(Race r)
        {
            foreach (Hex testingHex in _borderHex)
            {
                if (testingHex != null && testingHex.IsOccupied && testingHex.OccupiedBy == r)
                {
                    return true;
                }
            }
            return false;
        }
        #region Hex locations
        /// <summary>
        /// Determine whether a peice can move in a particular direction.
        /// </summary>
        public bool IsMoveAllowed(MoveDirection md)
        {
            bool retVal = true;
            // A null slot is the map edge, so a move that way is refused.
            if (_borderHex[(int)md] == null)
            {
                retVal = false;
            }
            else
            {
                retVal = _borderHex[(int)md].IsMoveAllowed();
            }
            return retVal;
        }

        /// <summary>
        /// Determine whether this Hex allows entry of moveable pieces.
        /// </summary>
        private bool IsMoveAllowed()
        {
            // Water and mountain hexes can never be entered; every other terrain can.
            return !(Terrain == HexSettings.TerrainType.Sea
                || Terrain == HexSettings.TerrainType.Mountain);
        }

        /// <summary>
        /// Set the hex in the given direction, and ensure our beacon knows it too.
        /// </summary>
        /// <param name="hex">the neighbouring hex.</param>
        /// <param name="direction">the direction of the neighbour.</param>
        internal void setBorderHex(Hex hex, MoveDirection direction)
        {
            // A pathfinding arc is added only when both hexes can be entered, but the neighbour
            // link is stored either way so that adjacency checks still see water and mountains.
            if (hex != null && IsMoveAllowed() && hex.IsMoveAllowed())
            {
                // Efficiency requirement! Arcs are bidirectional, so this will otherwise end up running
                // twice for each hex in the map!
                bool hexAlreadyOurs = false;
                // The arc search relies on hex.Beacon already being set; this method must run
                // after the beacons are assigned.
                foreach (Arc testArc in hex.Beacon.Arcs())
                {
                    if (testArc.toBeacon() == Beacon)
                    {
                        hexAlreadyOurs = true;
                        break;
                    }
                }
                if (!hexAlreadyOurs)
                {
                    _beacon.Graph.addArc(_beacon, hex.Beacon);
                }
            }
            _borderHex[(int)direction] = hex;

        }
        #endregion

        #region Hex pieces
        /// <summary>
        /// Someone is leaving this area.
        /// </summary>
        /// <param name="piece"></param>
        internal void pieceLeaving(Piece piece, LeavingReason reason)
        {
            switch (reason)
            {
                case LeavingReason.Moving:
                    _occupants.Remove(piece);
                    break;
                case LeavingReason.BecomeDead:
                    _occupants.Remove(piece);
                    // The piece is taken out of its race's list here so that loops over race
                    // pieces don't have to deal with removal. It stays in _deadOccupants until a
                    // Purged call removes it.
                    _ownedBy.RemovePiece(piece);    // Technique to avoid propagating changing to loops over pieces.
                    _deadOccupants.Add(piece);
                    break;
                case LeavingReason.Purged:
                    _deadOccupants.Remove(piece);
                    break;
            }
            _occupancyStatus.dirty();
        }

        /// <summary>
        /// Handler for when a piece is moved into this hex.
        /// </summary>
        /// <param name="piece">the new arrival.</param>
        internal void pieceAdded(Piece piece)
        {
            // Pieces already in the hex are moved over to the arriving piece's race, so a hex
            // never holds more than one race and OccupiedBy can read occupant zero.
            foreach (Piece existingPiece in _occupants)
            {
                if (existingPiece != piece)
                {
                    existingPiece.safeChangeRacialOwnership(piece.Race);
                }
            }
            _occupants.Add(piece);
            _ownedBy = piece.Race;
            _occupancyStatus.dirty();
        }

        /// <summary>
        /// Lookup hexes relative to this one, so for example direction (0,-1) will return the neighbour above this hex.
        /// </summary>
        /// <param name="incx">The offset in x by which to search.</param>
        /// <param name="incy">The offset in y by which to search.</param>
        /// <returns>The hex in the moving direction, or null.</returns>
        public Hex HexAtOffset(int incx, int incy)
        {
            // Odd and even columns are offset, so a purely sideways step means a different
            // diagonal in each. For example, (-1,0) gives NORTH_WEST in an even column and
            // SOUTH_WEST in an odd one.
            MoveDirection md = generateMoveDirection(incx, incy, (_x % 2) == 0);
            return _borderHex[(int)md];
        }
        private MoveDirection generateMoveDirection(int incx, int incy, bool even)
        {
            if (incx == 0 && incy == 0)
            {
                throw new InvalidOperationException("one of incx or incy must be set to compute a move direction");
            }
            // Any vertical offset other than -1 is treated as SOUTH.
            if (incx == 0)
            {
                if (incy == -1)
                {
                    return MoveDirection.NORTH;
                }
                else
                {
                    return MoveDirection.SOUTH;
                }
            }
            if (incy == -1 && incx == -1)
            {
                return MoveDirection.NORTH_WEST;
            }
            if (incy == -1 && incx == 1)
            {
                return MoveDirection.NORTH_EAST;
            }
            if (incy == 1 && incx == -1)
            {
                return MoveDirection.SOUTH_WEST;
            }
            if (incy == 1 && incx == 1)
            {
                return MoveDirection.SOUTH_EAST;
            }
            if (incx == -1)
            {
                if (!even)
                {
                    return MoveDirection.SOUTH_WEST;
                }
                else
                {
                    return MoveDirection.NORTH_WEST;
                }
            }
            if (!even)
            {
                return MoveDirection.SOUTH_EAST;
            }
            else
            {
                return MoveDirection.NORTH_EAST;
            }
        }
        public bool IsDeployAllowed(Race race)
        {
            return IsMoveAllowed() && OwnedBy == race && Occupants.Count < MaximumOccupancy();
        }
        public bool IsMovePiecesToMeAllowed(Race race, int extraPieceCount)
        {
            if (!IsMoveAllowed())
            {
                return false;
            }
            // Allow the move if the hex is ours, unowned, empty, or holds only an enemy settlement, provided the maximum occupancy is not exceeded.
            if (OwnedBy == race || OwnedBy == null || Occupants.Count == 0
                || (Occupants.Count == 1 && Occupants[0].IsSettlement && !race.isAlly(Occupants[0].Race)))
            {
                return Occupants.Count + extraPieceCount <= MaximumOccupancy();
            }
            return false;
        }

        public int MaximumOccupancy()
        {
            // At most eight pieces may share a hex.
            return 8;
        }
        public bool IsMoveAllowed(int x, int y)
        {
            bool retVal = false;
            foreach (Hex neighbour in _borderHex)
            {
                if (neighbour != null && neighbour.X == x && neighbour.Y == y)
                {
                    retVal = neighbour.IsMoveAllowed();
                    break;
                }
            }
            return retVal;
        }

        internal Hex randomLegalMoveNeighbour()
        {
            List<Hex> legalNeighbour = new List<Hex>(6);
            foreach (Hex testHex in _borderHex)
            {
                if (testHex != null && testHex.IsMoveAllowed())
                {
                    legalNeighbour.Add(testHex);
                }
            }
            // Random.Next(0) returns 0, so this throws when no neighbour can be entered.
            return legalNeighbour[_map.Random.Next(legalNeighbour.Count)];
        }
        internal Hex randomLegalMoveNeighbourWithSpace(Race race)
        {
            List<Hex> legalNeighbour = new List<Hex>(6);
            foreach (Hex testHex in _borderHex)
            {
                // Add two to include this piece being moved in.
                if (testHex != null && testHex.IsMovePiecesToMeAllowed(race, 2))
                {
                    legalNeighbour.Add(testHex);
                }
            }
            // Returns null when no neighbour has space.
            if (legalNeighbour.Count > 0)
                return legalNeighbour[_map.Random.Next(legalNeighbour.Count)];
            return null;
        }

        public Beacon Beacon
        {
            get { return _beacon; }
            set { _beacon = value; }
        }

        internal Hex randomLegalMoveNeighbourWithEnemy()
        {
            List<Hex> legalNeighbour = new List<Hex>(6);
            foreach (Hex testHex in _borderHex)
            {
                // OccupiedBy is read from this hex as well, so the caller must be standing on an
                // occupied hex.
                if (testHex != null && testHex.IsMoveAllowed() && testHex.IsOccupied && testHex.OccupiedBy != OccupiedBy)
                    legalNeighbour.Add(testHex);
            }
            // Returns null when no enemy is adjacent. Callers rely on this and fall back to a
            // random move.
            if (legalNeighbour.Count > 0)
                return legalNeighbour[_map.Random.Next(legalNeighbour.Count)];
            return null;
        }
        internal bool IsBorderHex(Hex location)
        {
            foreach (Hex testHex in _borderHex)
            {
                if (testHex == location) return true;
            }
            return false;
        }
        #endregion

        #region Hex PieceStack
        internal void setPieceStack(PieceStack pieceStack)
        {
            _pieceStack = pieceStack;
        }
        internal bool hasPieceStack()
        {
            return _pieceStack != null;
        }
        internal PieceStack pieceStack()
        {
            return _pieceStack;
        }
        internal void clearPieceStack()
        {
            _pieceStack = null;
        }
        internal float sqrDistanceTo(Hex start)
        {
            // This is squared grid distance on raw coordinates and ignores the column offset, so
            // it suits comparisons only and is not a count of hex steps.
            return (start.X - _x) * (start.X - _x) + (start.Y - _y) * (start.Y - _y);
        }
        #endregion

        internal IEnumerable<Hex> borderHexes()
        {
            return _borderHex;
        }
        public override string ToString()
        {
            return string.Format("Hex: {0},{1}", _x, _y);
        }
    }
}

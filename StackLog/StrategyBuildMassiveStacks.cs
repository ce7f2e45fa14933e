/*
 * Runs an AI strategy that gathers pieces into large stacks and sends them at enemy settlements,
 * or at any enemy hex when no settlement is held by another race. Race.Update calls
 * determinePieceAction repeatedly, and each call moves a three-state machine forward by one piece.
 * In the first pass each piece recruits and picks a target. In the second pass each piece with a
 * target steps toward it and may start an attack through the race. When a pass ends with no piece
 * still wanting to move, the machine resets and the call returns true. While the race is
 * attacking, a call does nothing and returns false.
 */
using StackGameSettings;
using static StackGameSettings.MapSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StackLog
{
    public class StrategyBuildMassiveStacks : IStrategy
    {
        Race _race;
        State _state;
        /// <summary>
        /// Index into _piece shared across calls; each call handles at most one piece.
        /// </summary>
        int _pieceIndex;
        /// <summary>
        /// The race's own list, taken from Race.Piece, so pieces added or removed during a cycle
        /// change Count mid-pass.
        /// </summary>
        List<Piece> _piece;
        Random _random = new Random();

        private enum State { StartStrategy, DeterminePieceActions, ProcessPieceActions }

        public void spendCurrentGold()
        {
        }

        public bool determinePieceAction(int maximumPieces)
        {
            bool done = false;
            if (!_race.isAttacking)
                switch (_state)
                {
                    case State.StartStrategy:
                        _pieceIndex = 0;
                        _state = State.DeterminePieceActions;
                        _piece = _race.Piece;
                        break;
                    case State.DeterminePieceActions:
                        if (_pieceIndex >= _piece.Count)
                        {
                            _pieceIndex = 0;
                            _state = State.ProcessPieceActions;
                        }
                        else
                        {
                            determinePieceAction(_piece[_pieceIndex]);
                            _pieceIndex++;
                        }
                        break;
                    case State.ProcessPieceActions:
                        // At the end of a pass the index wraps to 0; another movement pass follows
                        // unless no piece still wants to move.
                        if (_pieceIndex >= _piece.Count)
                        {
                            _pieceIndex = 0;
                            if (!anyPiecesStillWantToMove())
                            {
                                _state = State.StartStrategy;
                                done = true;
                            }
                        }
                        else
                        {
                            // A piece is stepped only if it has a target and can move. A false
                            // result with a hex returned means that hex stands in the way. If the
                            // hex is held by another race, the stack attacks it without advancing
                            // the index, so the same piece is revisited after the battle. If this
                            // race holds the hex, the target is dropped.
                            if (_piece[_pieceIndex].hasTargetLocation())
                                if (_piece[_pieceIndex].IsAbleToMove())
                                {
                                    Hex possibleHex = null;
                                    if (!_piece[_pieceIndex].moveTowardsTargetLocation(ref possibleHex))
                                        if (possibleHex != null)
                                        {
                                            possibleHex.status();
                                            if (possibleHex.OccupiedBy != _race)
                                            {
                                                bool allCanAttack = true;
                                                foreach (Piece p in _piece[_pieceIndex].Location.Occupants)
                                                    if (!p.canAttack())
                                                        allCanAttack = false;
                                                // A stack that cannot attack together gives up this
                                                // target and the next piece goes on.
                                                if (!allCanAttack)
                                                {
                                                    _piece[_pieceIndex].TargetLocation = null;
                                                    _pieceIndex++;
                                                    break;
                                                }
                                                _race.beginAttack(_piece[_pieceIndex].Location.Occupants, possibleHex.Occupants);
                                                break;
                                            }
                                            else
                                                _piece[_pieceIndex].TargetLocation = null;
                                        }
                                }
                            _pieceIndex++;
                        }
                        break;
                }
            return done;
        }

        /// <summary>
        /// A piece needs a target, the ability to move and the ability to attack to keep the
        /// movement passes going.
        /// </summary>
        private bool anyPiecesStillWantToMove()
        {
            bool result = false;
            foreach (Piece p in _piece)
                if (p.hasTargetLocation() && p.IsAbleToMove() && p.canAttack())  //Cannot Count 'Partially Moved' Pieces - may become infinite loop
                {
                    result = true;
                    break;
                }
            return result;
        }


        /// <summary>
        /// Recruitment: if the piece can recruit and its queue has room, it picks a random
        /// affordable setting, queues it and pays at once. Movement: a piece with no target whose
        /// hex is within 2 of full sends its stack via findTargetForStack. For example, 8 occupants
        /// with a maximum of 10 triggers this. Otherwise a piece off a settlement heads for a
        /// settlement with space, or else for a hex of its own that accepts pieces. A piece that
        /// already has a target switches its stack to an adjacent enemy hex when one is a legal
        /// move.
        /// </summary>
        private void determinePieceAction(Piece piece)
        {
            if (piece.racialAbleToRecruit().Count > 0)
                if (piece.RecruitingQueue.Count < piece.recruitsPerTurn())
                {
                    List<PieceSettings> affordableToRecruit = new List<PieceSettings>(10);
                    foreach (PieceSettings ps in piece.racialAbleToRecruit())
                        if (_race.IsAbleToRecruit(ps))
                            affordableToRecruit.Add(ps);
                    if (affordableToRecruit.Count > 0)
                    {
                        int index = _random.Next(affordableToRecruit.Count);
                        piece.AddToRecruitmentQueue(affordableToRecruit[index]);
                        _race.removeGold(affordableToRecruit[index].RecruitmentCost);
                    }
                }
            if (piece.Movement() > 0)
                if (!piece.hasTargetLocation())
                {
                    if (piece.Location.Occupants.Count >= piece.Location.MaximumOccupancy() - 2)
                    {
                        findTargetForStack(piece.Location.Occupants);
                        return;
                    }
                    if (!piece.Location.status().HasSettlement)
                    {
                        Hex targetLocation = StrategyHelper.findNearestSettlementWithSpace(_race, _random, piece.Location);
                        piece.TargetLocation = targetLocation;
                        if (!piece.hasTargetLocation())
                        {
                            targetLocation = findNearestStackWithSpaceNearestEnemy();
                            piece.TargetLocation = targetLocation;
                        }

                    }
                }
                else
                {
                    Hex target = piece.Location.randomLegalMoveNeighbourWithEnemy();
                    if (target != null)
                        setMoveablePiecesNewLocation(piece.Location, target);
                }
        }

        /// <summary>
        /// Only occupants whose settings allow them to be destroyed in an attack are redirected;
        /// the others keep their targets.
        /// </summary>
        private void setMoveablePiecesNewLocation(Hex hex, Hex target)
        {
            List<Piece> moveablePieces = new List<Piece>(hex.Occupants.Count);
            foreach (Piece p in hex.Occupants)
                if(p.Settings.CanBeDestroyedInAttack)
                    moveablePieces.Add(p);
            foreach (Piece p in moveablePieces)
                    p.TargetLocation = target;
            
        }

        private void findTargetForStack(List<Piece> occupants)
        {
            List<Piece> stack = new List<Piece>(occupants.Count);
            // Settlement hexes keep 2 non-settlement pieces back as a garrison. For example, 8
            // occupants on a settlement, one of them the settlement, send at most 5.
            int spacesRemaining = occupants.Count;
            // Reads occupants[0], so occupants must not be empty.
            bool onSettlement = occupants[0].Location.status().HasSettlement;
            if (onSettlement)
                spacesRemaining = occupants.Count(p => !p.IsSettlement) - 2;
            foreach (Piece p in occupants)
                if (!p.IsSettlement)
                    if (spacesRemaining-- > 0)
                        stack.Add(p);
            if (stack.Count == 0)
                return;
            List<Hex> myHex = new List<Hex>(10);
            List<Hex> enemyHex = new List<Hex>(10);
            List<Hex> enemySettlement = new List<Hex>(10);
            for (int i = 0; i != _race.Map.Width; i++)
                for (int j = 0; j != _race.Map.Height; j++)
                {
                    Hex hex = _race.Map.hex(i, j);
                    if (hex.IsOccupied && hex.OccupiedBy == _race)
                        myHex.Add(hex);
                    else
                        if (hex.IsOccupied && hex.OccupiedBy != _race)
                        {
                            enemyHex.Add(hex);
                            if (hex.status().HasSettlement)
                                enemySettlement.Add(hex);
                        }
                }
            // A random hex held by any other race, allies included, is chosen: a settlement if any
            // exists, else any such hex. With neither, the stack keeps no new target.
            if (enemySettlement.Count > 0)
            {
                Hex target = enemySettlement[_random.Next(enemySettlement.Count)];
                foreach (Piece p in stack)
                    p.TargetLocation = target;
            }
            else
                if (enemyHex.Count > 0)
                {
                    Hex target = enemyHex[_random.Next(enemyHex.Count)];
                    foreach (Piece p in stack)
                        p.TargetLocation = target;
                }
        }

        /// <summary>
        /// Scans the map column by column and returns the first own hex that accepts more pieces
        /// under IsMovePiecesToMeAllowed with 2. Failing that, it returns a random legal neighbour
        /// of an own hex that accepts them, and otherwise null. Enemy positions are gathered but
        /// play no part in the choice.
        /// </summary>
        private Hex findNearestStackWithSpaceNearestEnemy()
        {
            List<Hex> myHex = new List<Hex>(10);
            List<Hex> enemyHex = new List<Hex>(10);
            for (int i = 0; i != _race.Map.Width; i++)
                for (int j = 0; j != _race.Map.Height; j++)
                {
                    Hex hex = _race.Map.hex(i, j);
                    if (hex.IsOccupied && hex.OccupiedBy == _race)
                        myHex.Add(hex);
                    else
                        if (hex.IsOccupied && hex.OccupiedBy != _race)
                            enemyHex.Add(hex);
                }
            foreach (Hex h in myHex)
                if (h.IsMovePiecesToMeAllowed(_race,2))
                    return h;
            foreach (Hex h in myHex)
            {
                Hex neighbour = h.randomLegalMoveNeighbour();
                if (neighbour.IsMovePiecesToMeAllowed(_race,2))
                    return neighbour;
            }
            return null;
        }

        public void processPiecesActions()
        {
        }

        public Strategy StrategyType()
        {
            // Reports BuildMassiveStacks, so a saved game restores this race with this strategy.
            return Strategy.BuildMassiveStacks;
        }

        /// <summary>
        /// Race.setNewStrategy sets this when the strategy is attached.
        /// </summary>
        public Race Race
        {
            get
            {
                return _race;
            }
            set
            {
                _race = value;
            }
        }

    }
}

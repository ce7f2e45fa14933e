/*
 * Drives a computer race's turn with random moves, advancing one step per call to
 * determinePieceAction. It first takes the race's piece list, then chooses a target for one piece
 * per call, then moves one piece per call toward its target, starting an attack when the target is
 * held by another race. Passes over the pieces repeat until no piece still has a target it can
 * move and attack toward, and calls made during an attack do nothing.
 */
namespace StackLog
{
    using System;
    using System.Collections.Generic;
    using StackGameSettings;

    public class StrategyRandomMoves : IStrategy
    {
        enum State { StartStrategy, DeterminePieceActions, ProcessPieceActions }
        private Race _race;
        private Random _random = new Random();
        private State _state;
        private int _pieceIndex;
        private List<Piece> _piece;

        public StrategyRandomMoves()
        {
        }

        public void spendCurrentGold()
        {
        }

        public bool determinePieceAction(int maximumPieces)
        {
            bool done = false;
            if (!_race.isAttacking)
            {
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
                            break;
                        }
                        determinePieceAction(_piece[_pieceIndex]);
                        ++_pieceIndex;
                        break;

                    case State.ProcessPieceActions:
                        // At the end of each pass, another pass from index 0 follows while any
                        // piece still wants to move; otherwise the turn is done and the state
                        // resets.
                        if (_pieceIndex >= _piece.Count)
                        {
                            _pieceIndex = 0;
                            if (!anyPiecesStillWantToMove())
                            {
                                _state = State.StartStrategy;
                                done = true;
                            }
                            break;
                        }

                        // A piece is only moved when it has a target and can still move; otherwise
                        // it is skipped for this pass.
                        if (_piece[_pieceIndex].hasTargetLocation() && _piece[_pieceIndex].IsAbleToMove())
                        {
                            Hex targetHex = null;
                            if (!_piece[_pieceIndex].moveTowardsTargetLocation(ref targetHex))
                            {
                                if (targetHex != null)
                                {
                                    // See whether was an invalid target
                                    targetHex.status();
                                    if (targetHex.OccupiedBy != _race)
                                    {
                                        // The index is not advanced, so once the attack ends the
                                        // same piece is processed again.
                                        _race.beginAttack(_piece[_pieceIndex].Location.Occupants, targetHex.Occupants);
                                        break;
                                    }
                                    else
                                    {
                                        // Invalid piece targets will be reset and the piece can determine a new behaviour for
                                        // next time.
                                        _piece[_pieceIndex].TargetLocation = null;
                                    }
                                }
                            }
                        }
                        ++_pieceIndex;
                        break;
                }
            }
            return done;
        }

        private bool anyPiecesStillWantToMove()
        {
            bool result = false;
            foreach (Piece piece in _piece)
            {
                // A piece that cannot attack is not counted, so it cannot keep the passes running.
                if (piece.hasTargetLocation() && piece.IsAbleToMove() && piece.canAttack())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        private void determinePieceAction(Piece piece)
        {
            if (piece.IsSettlement)
            {
                return;
            }
            if (piece.Movement() > 0)
            {
                // A neighbour held by a different race than this hex's occupants takes priority,
                // and then every non-settlement piece on the hex gets it as target, not just this
                // one.
                Hex targetHex = piece.Location.randomLegalMoveNeighbourWithEnemy();
                if (targetHex != null)
                {
                    setMoveablePiecesNewLocation(piece.Location, targetHex);
                    return;
                }
                // Otherwise a piece wanders with 30 percent chance: Next(100) yields 0 to 99, and
                // 30 of those values are below 30.
                if (_random.Next(100) < 30)
                {
                    targetHex = piece.Location.randomLegalMoveNeighbour();
                    // The target is kept only if the hex has room for this one piece and allows
                    // this race in.
                    if (targetHex.IsMovePiecesToMeAllowed(_race, 1))
                    {
                        piece.TargetLocation = targetHex;
                    }
                }
            }
        }

        private void setMoveablePiecesNewLocation(Hex hex, Hex target)
        {
            List<Piece> moveablePieces = new List<Piece>(hex.Occupants.Count);
            foreach (Piece piece in hex.Occupants)
            {
                // Settlements are left behind; the hex's other pieces all move together toward the
                // target.
                if (!piece.IsSettlement)
                {
                    moveablePieces.Add(piece);
                }
            }
            foreach (Piece moveablePiece in moveablePieces)
            {
                moveablePiece.TargetLocation = target;
            }
        }

        public void processPiecesActions()
        {
        }

        /// <summary>
        /// Configure a Strategy instance for a particular race.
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


        public MapSettings.Strategy StrategyType()
        {
            return MapSettings.Strategy.RandomMoves;
        }
    }
}

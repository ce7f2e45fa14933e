/*
 * Drives a computer race's turn as a three-step state machine over stacks of its pieces, one step
 * per call to determinePieceAction. The first step builds a stack for every hex the race occupies,
 * the second computes each stack's threat level on the map, and the third lets stacks move until
 * none report movement. Calls made while the race is attacking do nothing, so the machine pauses
 * and resumes in the same state.
 */
namespace StackLog
{
    using System;
    using System.Collections.Generic;
    using StackGameSettings;

    public class StrategyBeClever : IStrategy
    {
        enum State { StartStrategy, ComputeStackThreats, ProcessPieceActions }
        private Race _race;
        private Random _random = new Random();
        private State _state;
        private int _pieceIndex;
        private List<PieceStack> _stacks;

        public StrategyBeClever()
        {
        }

        public void spendCurrentGold()
        {
        }

        public bool determinePieceAction(int maximumPieces)
        {
            bool done = false;
            // While an attack is in progress the state is left unchanged and false is returned, so
            // the caller keeps calling until the attack ends.
            if (!_race.isAttacking)
            {
                switch (_state)
                {
                    case State.StartStrategy:
                        _pieceIndex = 0;
                        _state = State.ComputeStackThreats;
                        
                        buildAllStacks();
                        break;

                    case State.ComputeStackThreats:
                        _stacks.ForEach(s => s.computeThreatLevel(_race.Map));

                        _state = State.ProcessPieceActions;
                        break;

                    case State.ProcessPieceActions:
                        bool stacksStillMoving = false;
                        foreach (PieceStack stack in _stacks)
                        {
                            stack.computeCollections();
                            // The OR keeps the flag true once any stack reports it is still
                            // moving.
                            stacksStillMoving |= stack.movePieces(_race.Map);
                            if (_race.isAttacking)
                            {
                                // Stopping here keeps the state at ProcessPieceActions, so after
                                // the attack the next call restarts the loop from the first stack.
                                stacksStillMoving = true;
                                break;
                            }
                        }
                        if (!stacksStillMoving)
                        {
                            _state = State.StartStrategy;
                            // True is returned only after a full pass in which no stack moved, and
                            // the state resets for the next turn.
                            done = true;
                        }
                        break;
                }
            }
            return done;
        }

        private void buildAllStacks()
        {
            _stacks = new List<PieceStack>(10);
            // Scans every hex column by column; a hex counts only if its occupants belong to this
            // race, judged by the first occupant.
            for (int xIndex = 0; xIndex != _race.Map.Width; ++xIndex)
            {
                for (int yIndex = 0; yIndex != _race.Map.Height; ++yIndex)
                {
                    Hex hex = _race.Map.hex(xIndex, yIndex);
                    if (hex.IsOccupied && hex.OccupiedBy == _race)
                    {
                        // Hex is occupied by us, so record it as one of our stacks.
                        PieceStack stack = new PieceStack();
                        stack.Location(hex);
                        _stacks.Add(stack);
                    }
                }
            }
        }

        private void setMoveablePiecesNewLocation(Hex hex, Hex target)
        {
            List<Piece> moveablePieces = new List<Piece>(hex.Occupants.Count);
            foreach (Piece piece in hex.Occupants)
            {
                if (piece.Settings.CanBeDestroyedInAttack)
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
            return MapSettings.Strategy.BeClever;
        }
    }
}

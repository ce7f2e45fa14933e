/*
 * Steers a race's non-settlement pieces towards the nearest settlement that has room, without
 * attacking. Planning runs as a resumable state machine in which each determinePieceAction call
 * does one step. It first snapshots the race's piece list, then gives one piece per call a target
 * hex, then moves one piece per call towards its target. Move passes repeat until no piece still
 * has a target, can move and can attack; that call returns true and the state resets. _state,
 * _pieceIndex and _piece carry progress between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace StackLog
{
    public class StrategyMoveToSettlement : IStrategy
   {
      private enum State
      {
         StartStrategy,
         DeterminePieceActions,
         ProcessPieceActions

      }

      public void spendCurrentGold()
      {
      }

      /// <summary>
      /// Nothing happens and false is returned while the race is attacking. For example, with three
      /// pieces: call 1 starts, calls 2 to 4 plan pieces 0 to 2, and call 5 switches to processing.
      /// Calls 6 to 8 then move pieces, and call 9 returns true if none still wants to move;
      /// otherwise the move pass starts again from index 0.
      /// </summary>
      public bool determinePieceAction(int maximumPieces)
      {
         bool done = false;

         // don't attack, just move towards a settlement
         if (_race.isAttacking == false)
         {
            switch (_state)
            {
               case State.StartStrategy:
                  {
                     _pieceIndex = 0;
                     _state = State.DeterminePieceActions;
                     _piece = _race.Piece; 
                  } break;

               case State.DeterminePieceActions:
                  {
                     // go around all pieces and determine what to do
                     if (_pieceIndex >= _piece.Count)
                     {
                        _pieceIndex = 0;
                        _state = State.ProcessPieceActions;
                     }
                     else
                     {
                        determinePieceAction(_piece[_pieceIndex]);
                        ++_pieceIndex;
                     }

                  } break;

               case State.ProcessPieceActions:
                  {
                     if (_pieceIndex >= _piece.Count)
                     {
                        _pieceIndex = 0;
                        if (anyPiecesStillWantToMove() == false)
                        {
                           _state = State.StartStrategy;

                           done = true;
                        }
                     }
                     else
                     {
                        if (_piece[_pieceIndex].hasTargetLocation() &&
                             _piece[_pieceIndex].IsAbleToMove())
                        {
                           Hex nextHex = null;
                           if (_piece[_pieceIndex].moveTowardsTargetLocation(ref nextHex) == false)
                           {
                              if (nextHex != null)
                              {
                                 nextHex.status();
                                 if (nextHex.OccupiedBy != _race)
                                 {
                                    // this piece can't reach the target location so just clear it as a target
                                    _piece[_pieceIndex].TargetLocation = null;
                                    // This break leaves the switch without advancing _pieceIndex,
                                    // so the next call looks at the same piece again, now with its
                                    // target cleared.
                                    break;
                                 }
                                 else
                                 {
                                    // the target has been occupied by one of our pieces, so clear it
                                    _piece[_pieceIndex].TargetLocation = null;
                                 }
                              }
                           }
                        }

                        // move onto next piece so as not to get stuck on this piece
                        ++_pieceIndex;
                     }
                  } break;
                  default: break;
            }
         }

         return done;
      }

      /// <summary>
      /// Because canAttack is required as well as a target and movement, a piece that can still
      /// move but cannot attack does not keep the move pass repeating.
      /// </summary>
      private bool anyPiecesStillWantToMove()
      {
         bool stillMoving = false;
         foreach (Piece p in _piece)
         {
            if (p.hasTargetLocation() && 
                p.IsAbleToMove() && 
                p.canAttack())
            {
               stillMoving = true;
               break;
            }
         }

         return stillMoving;
      }


      /// <summary>
      /// Settlements never get a target, and a piece with no movement left or already standing on a
      /// settlement hex keeps whatever target it had.
      /// </summary>
      private void determinePieceAction(Piece piece)
      {
         if (piece.IsSettlement == true)
         {
            return;
         }

         // is there a settlement anywhere that we can get to this turn - and has space
         if (piece.Movement() > 0 &&
             piece.Location.status().HasSettlement == false)
         {
            Hex hex = StrategyHelper.findNearestSettlementWithSpace(_race, _random, piece.Location);
            piece.TargetLocation = hex;
            // For example, on turn 10 a piece last moved on turn 8 gives 2, which is over 1, so
            // its next pathfind ignores ally-occupied beacons.
            if (_race.Map.TurnCount - piece.LastMovedTurn > 1)
            {
               piece.DisableAllyOccupiedBeaconsOnNextPathfind = true;
            }
         }
      }

      private void setMoveablePiecesNewLocation(Hex hex, Hex target)
      {
         List<Piece> moveablePieces = new List<Piece>(hex.Occupants.Count);
         foreach (Piece p in hex.Occupants)
         {
            if (p.IsSettlement == false)
            {
               moveablePieces.Add(p);
            }
         }

         foreach (Piece p in moveablePieces)
         {
             p.TargetLocation = target;
         }
      }

      public void processPiecesActions()
      {
      }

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
      public StackGameSettings.MapSettings.Strategy StrategyType()
      {
         return StackGameSettings.MapSettings.Strategy.MoveToTown;
      }

      private Race _race;
      private State _state;
      private int _pieceIndex;
      private List<Piece> _piece;

      /// <summary>
      /// One generator is kept for the strategy's lifetime and passed to the nearest-settlement
      /// search.
      /// </summary>
      private Random _random = new Random();
   }
}

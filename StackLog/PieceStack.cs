/*
 * Groups the pieces on one hex into a stack that an AI drives each turn. Location binds the stack
 * to a hex and rebuilds the lists of pieces that may move and attack. computeThreatLevel then
 * weighs hostile and friendly hexes within three hexes and picks a purpose and target hex,
 * possibly queuing recruits and upgrades at a settlement or pulling nearby friendly stacks in
 * through chooseResponseToSOS. movePieces then steps the movable pieces toward that target and may
 * start an attack. The purpose and target persist between calls and change only in the branches
 * that set them; Dispose detaches the stack from its hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StackGameSettings;

namespace StackLog
{
    class PieceStack : IDisposable
    {
        /// <summary>
        /// Purpose changes only in computeThreatLevel's helpers and in chooseResponseToSOS; a stack
        /// that is moving towards a target or already answering an SOS ignores later SOS calls.
        /// </summary>
        public enum Purpose { DoNothing, RespondingToSOS, MoveTowardsTarget, HuntingEnemy, };

        /// <summary>
        /// Pieces in the stack; an empty list until Location(Hex) replaces it with the hex's
        /// occupants.
        /// </summary>
        private List<Piece> _piece;
        /// <summary>
        /// Rebuilt by computeCollections; on a settlement the last three movable pieces are kept
        /// out of this list so they stay on the hex.
        /// </summary>
        private List<Piece> _piecesThatCanMove;
        /// <summary>
        /// Every piece able to attack, with no settlement reduction.
        /// </summary>
        private List<Piece> _piecesThatCanAttack;
        private Hex _location;
        private Race _race;
        private Purpose _purpose;
        private Random _random;

        /// <summary>
        /// With no location and an empty list, computeCollections leaves both derived lists empty,
        /// and movePieces does nothing because target and location are both null until
        /// Location(Hex) is called.
        /// </summary>
        public PieceStack()
        {
            _piece = new List<Piece>(10);
            _purpose = Purpose.DoNothing;
            _random = new Random();

            computeCollections();
        }

        public Hex Location()
        {
            return _location;
        }

        public Purpose StackPurpose
        {
            get { return _purpose; }
        }

        //  most of the time this will get called immediately after
        //  the constructor
        public void Location(Hex hex)
        {
            // The stack is registered on the hex first; the race is read from the first occupant,
            // so the hex must already hold at least one piece or the indexer throws.
            _location = hex;
            hex.setPieceStack(this);
            _piece = _location.Occupants;
            _race = _piece[0].Race;

            // Rerun because HasSettlement can now see a location and the piece list has been
            // replaced.
            computeCollections();
        }

        /// <summary>
        /// Allocates fresh lists on each call, so it can be rerun after pieces gain or lose
        /// movement.
        /// </summary>
        public void computeCollections()
        {
            _piecesThatCanMove = new List<Piece>(10);
            _piecesThatCanAttack = new List<Piece>(10);

            int moveCount = _piece.Count(p => p.IsAbleToMove());

            if (HasSettlement())
            {
                // With a settlement, three movable pieces stay behind: five movable pieces give
                // moveCount 2, so only the first two in list order are added below; three or fewer
                // give zero or less and none move.
                moveCount -= 3;
            }

            _piece.ForEach(
                p =>
                {
                    if (p.IsAbleToAttack())
                    {
                        _piecesThatCanAttack.Add(p);
                    }
                    if (p.IsAbleToMove())
                    {
                        // The post-decrement compares before subtracting, so exactly moveCount
                        // pieces pass when it starts positive.
                        if (moveCount-- > 0)
                            _piecesThatCanMove.Add(p);
                    }
                }
                );
        }

        public bool HasSettlement()
        {
            // False for a stack with no location, which keeps the constructor's call to
            // computeCollections from touching a hex.
            return _location != null && _location.status().HasSettlement;
        }

        public override string ToString()
        {
            // Reads _location.X and Y, so a location must be set first.
            return String.Format("Stack {0},{1}  pieces:{2}, canmove:{3}, canattack:{4}",
                _location.X, _location.Y, _piece.Count, _piecesThatCanMove.Count, _piecesThatCanAttack.Count);
        }

        //  look at the cells in the surrounding area and work out what our response to them should be
        public void computeThreatLevel(Map map)
        {
            // Radius 3 bounds both the threat score and the stacks this one may hunt or call on
            // for help.
            List<Hex> affectedCells = map.hexesWithinRadius(_location, 3);

            List<Hex> consider = new List<Hex>(affectedCells.Count);
            List<Hex> friendly = new List<Hex>(affectedCells.Count);
            affectedCells.ForEach(
                h =>
                {
                    // Hostile means occupied by another race that is not its ally; hexes of our
                    // own race go to friendly instead, and allied hexes go to neither list.
                    if (h.IsOccupied && 
                        (h.OccupiedBy != _race) && 
                        !h.OccupiedBy.isAlly(_race))
                    {
                        consider.Add(h);
                    }
                    if (h.IsOccupied &&
                        h.OccupiedBy == _race )
                    {
                        friendly.Add(h);
                    }

                });

            int threatLevel = 0;
            bool immediateThreat = false;
            // ourPower is this hex alone; totalOurPower adds every friendly hex in range and is
            // used only by the helpers.
            int ourPower = _location.status().Power;
            int totalOurPower = ourPower;

            friendly.ForEach(
                h =>
                {
                    totalOurPower += h.status().Power;
                });

            consider.ForEach(
                h =>
                {
                    int power = h.status().Power;
                    // A hostile hex is an immediate threat only if it borders ours and its power
                    // scaled by 1.2 exceeds ours: with ourPower 10, a bordering power of 9 gives
                    // 10.8 and triggers it, while 8 gives 9.6 and does not. Every hostile hex's
                    // power, bordering or not, is summed into threatLevel.
                    if (power * 1.2f > ourPower && !immediateThreat && h.IsBorderHex(_location))
                    {
                        immediateThreat = true;
                    }
                    threatLevel += power;
                });

            //  figure out what to do
            bool nothingDone = true;
            // The lesser branch compares the summed threat with this hex's own power, not
            // totalOurPower; with no immediate threat and threatLevel at or below ourPower,
            // neither helper runs.
            if (immediateThreat)
            {
                nothingDone = determineImmediateThreatPurpose(friendly, threatLevel, totalOurPower);
            }
            else if (threatLevel > ourPower)
            {
                nothingDone = determineLesserThreatPurpose(threatLevel, totalOurPower);
            }

            // Runs when no helper ran or when a helper left the purpose at HuntingEnemy; either
            // way it picks the hex to hunt.
            if (nothingDone)
            {
                //  nothing else to do, let's hunt
                if (consider.Count > 0)
                {
                    // A reachable neighbouring enemy is preferred; otherwise any hostile hex in
                    // range is picked at random.
                    Hex landHex = _location.randomLegalMoveNeighbourWithEnemy();
                    if (landHex != null)
                    {
                        _targetHex = landHex;
                        _purpose = Purpose.HuntingEnemy;
                    }
                    else
                    {
                        _targetHex = consider[_random.Next(consider.Count)];
                        _purpose = Purpose.HuntingEnemy;
                    }
                }
                else
                {
                    // With no hostile hex nearby the target comes from StrategyHelper; if that
                    // returns null the target is cleared but the previous purpose is kept.
                    _targetHex = StrategyHelper.findTargetForStack(_race, _random, _location);
                    if (_targetHex != null)
                    {
                        _purpose = Purpose.HuntingEnemy;
                    }


                    //  this hack is needed because the AI will end up waiting around until the initial phase 
                    //  where the player is nearby is finished before withdrawing to its main city to recruit and upgrade
                    if (HasSettlement())
                    {
                        chooseUpgrade();
                        chooseRecruitment(RecruitmentChoice.ExpensiveBest);
                    }
                }
            }
        }

        /// <summary>
        /// Settlements recruit their cheapest units, queue an upgrade and, when
        /// IsMovePiecesToMeAllowed(_race, 2) is false, send the stack to a random neighbour with
        /// space; other stacks hunt when their combined power beats the threat. The result reads
        /// _purpose, which is not reset first, so a settlement stack still hunting from an earlier
        /// turn returns true.
        /// </summary>
        private bool determineLesserThreatPurpose(int threatLevel, int totalOurPower)
        {
            if (HasSettlement())
            {
                chooseRecruitment(RecruitmentChoice.CheapestBest);
                chooseUpgrade();

                if (!_location.IsMovePiecesToMeAllowed(_race, 2))
                {
                    _targetHex = _location.randomLegalMoveNeighbourWithSpace(_race);
                    _purpose = Purpose.MoveTowardsTarget;
                }

            }
            else if (totalOurPower > threatLevel)
            {
                //  I'm always ready to fight, in case I'm a hunter...
                _purpose = Purpose.HuntingEnemy;
            }

            return _purpose == Purpose.HuntingEnemy;
        }

        /// <summary>
        /// Needs a settlement on the hex, so callers check HasSettlement first. At most one upgrade
        /// is queued per call: the first remaining option the race is able to upgrade, with its
        /// cost taken from the race's gold at once.
        /// </summary>
        private void chooseUpgrade()
        {
            Piece town = _location.status().Settlement;
            List<PieceUpgrade> options = town.AvailableUpgrades.ToList();
            //  remove ones already queued
            foreach (Piece.BuildQueueUpgradeEntry entry in town.UpgradeQueue)
            {
                foreach (PieceUpgrade possibleUpgrade in options)
                {
                    if (possibleUpgrade.Settings == entry.Upgrade.Settings)
                    {
                        // Breaking right after Remove is required, since continuing a foreach over
                        // a list just modified throws InvalidOperationException; it also limits
                        // removal to one option per queued entry.
                        options.Remove(possibleUpgrade);
                        break;
                    }
                }
            }

            foreach (PieceUpgrade possibleUpgrade in options)
            {
                if (_race.IsAbleToUpgrade(possibleUpgrade.Settings))
                {
                    Piece.BuildQueueUpgradeEntry entry = new Piece.BuildQueueUpgradeEntry()
                    {
                        AmountBuilt = 0,
                        Upgrade = possibleUpgrade
                    };
                    town.UpgradeQueue.Add(entry);
                    _race.removeGold(possibleUpgrade.Settings.UpgradeCost);
                    break;
                }
            }


        }

        /// <summary>
        /// Every friendly stack in range is asked for help before this stack decides. A settlement
        /// stack recruits its most expensive units and holds with DoNothing, which returns false
        /// and skips hunting. A weaker stack without help heads for the nearest settlement with
        /// space; if none is found, or help is coming, its purpose stays as it was.
        /// </summary>
        private bool determineImmediateThreatPurpose(List<Hex> friendly, int threatLevel, int totalOurPower)
        {
            bool reinforcementsComing = false;
            friendly.ForEach(h =>
            {
                if (h.hasPieceStack())
                {
                    // The compound OR keeps the call on every stack, where a short-circuiting OR
                    // would stop asking after the first stack that agreed.
                    reinforcementsComing |= h.pieceStack().chooseResponseToSOS(this);
                }
            });

            if (HasSettlement())
            {
                chooseRecruitment(RecruitmentChoice.ExpensiveBest);
                _purpose = Purpose.DoNothing;
            }
            else
            {
                if (totalOurPower > threatLevel)
                {
                    //  I'm always ready to fight, in case I'm a hunter...
                    _purpose = Purpose.HuntingEnemy;
                }
                else if (!reinforcementsComing)
                {
                    //  We can't handle this situation!  Where's our home?
                    Hex settlement = StrategyHelper.findNearestSettlementWithSpace(_race, _random, _location);
                    if (settlement != null)
                    {
                        _purpose = Purpose.MoveTowardsTarget;
                        _targetHex = settlement;
                    }
                }
            }
            return _purpose == Purpose.HuntingEnemy;
        }


        //  a friend is asking for reinforcements
        private bool chooseResponseToSOS(PieceStack pieceStack)
        {
            // Only idle or hunting stacks answer; it returns true exactly when this stack switched
            // to RespondingToSOS with the caller's hex as target.
            bool reinforcementsComing = false;

            //  don't break off a previous strat to respond to simple cries of help
            if (_purpose == Purpose.DoNothing || _purpose == Purpose.HuntingEnemy)
            {
                _purpose = Purpose.RespondingToSOS;
                _targetHex = pieceStack.Location();
                reinforcementsComing = true;
            }
            return reinforcementsComing;
        }

        private enum RecruitmentChoice { ExpensiveBest, CheapestBest }
        /// <summary>
        /// Needs a settlement on the hex. Recruitable types are walked in cost order, and the first
        /// one the race is able to recruit sets addedToQueue, after which later types are skipped.
        /// </summary>
        private void chooseRecruitment(RecruitmentChoice choice)
        {
            List<PieceSettings> recruitable = _location.status().Settlement.racialAbleToRecruit().ToList();
            // Comparing y with x sorts by cost from highest down, e.g. costs 5, 20, 10 become 20,
            // 10, 5, and CheapestBest reverses this to 5, 10, 20.
            recruitable.Sort(
                delegate(PieceSettings x, PieceSettings y) 
                { return y.RecruitmentCost.CompareTo(x.RecruitmentCost);});

            if (choice == RecruitmentChoice.CheapestBest)
            {
                recruitable.Reverse();
            }

            bool addedToQueue = false;
            recruitable.ForEach(
                ps =>
                {
                    if (!addedToQueue)
                    {
                        if (_race.IsAbleToRecruit(ps))
                        {
                            _location.status().Settlement.AddToRecruitmentQueue(ps);
                            addedToQueue = true;
                        }
                        if (_race.IsAbleToRecruit(ps))
                        {
                            _location.status().Settlement.AddToRecruitmentQueue(ps);
                        }
                    }
                });
        }

        /// <summary>
        /// Detaches the stack from its hex; a second call finds _location null and does nothing
        /// more.
        /// </summary>
        public void Dispose()
        {
            if (_location != null)
            {
                _location.clearPieceStack();
            }
            _location = null;
        }

        /// <summary>
        /// Returns true when an attack was started or a piece moved and can still move; it returns
        /// true at once, skipping the remaining pieces, if the race is already attacking when a
        /// hostile hex blocks the way.
        /// </summary>
        internal bool movePieces(Map map)
        {
            bool foundAction = false;
            // A stack already on its target, including one whose target and location are both
            // null, moves nothing.
            if (_targetHex != _location)
            {
                foreach (Piece piece in _piecesThatCanMove)
                {
                    // Every movable piece is retargeted to the stack's target on each call.
                    piece.TargetLocation = _targetHex;
                    if (piece.hasTargetLocation() && piece.IsAbleToMove())
                    {
                        Hex failedHex = null;
                        if (!piece.moveTowardsTargetLocation(ref failedHex))
                        {
                            //  wasn't able to move there, is there an enemy there?
                            if (failedHex != null)
                            {
                                Hex.OccupancyStatus status = failedHex.status();
                                if (failedHex.OccupiedBy != _race && !_race.isAlly(failedHex.OccupiedBy))
                                {
                                    //  we only want to do this if every other stack member is also able to attack... otherwise should stop here
                                    if (_race.isAttacking)
                                    {
                                        return true;
                                    }

                                    // The attack starts only if every occupant of the blocked
                                    // piece's hex can attack; either way the loop stops at the
                                    // first hostile block, so later pieces wait.
                                    bool allCanAttack = true;
                                    foreach (Piece p in piece.Location.Occupants)
                                    {
                                        if (!p.canAttack())
                                        {
                                            allCanAttack = false;
                                            break;
                                        }
                                    }
                                    if (allCanAttack && !_race.isAttacking)
                                    {
                                        _race.beginAttack(piece.Location.Occupants, failedHex.Occupants);
                                        foundAction = true;
                                    }
                                    break;
                                }
                                else if (_race.Map.TurnCount - piece.LastMovedTurn > 1)
                                {
                                    // A piece blocked by a friendly or allied hex that has not
                                    // moved for more than one turn, e.g. turn 7 with its last move
                                    // on turn 5, sets DisableAllyOccupiedBeaconsOnNextPathfind for
                                    // its next pathfind.
                                    piece.DisableAllyOccupiedBeaconsOnNextPathfind = true;
                                }
                                else
                                {
                                    foundAction = false;
                                }
                            }
                        }
                        else
                        {
                            // After a successful step the piece counts only if it still has
                            // movement left.
                            foundAction |= piece.IsAbleToMove();
                        }
                    }
                }
            }

            return foundAction;
        }

        /// <summary>
        /// Hex the current purpose aims at; set alongside _purpose, and movePieces sends the
        /// movable pieces there.
        /// </summary>
        Hex _targetHex;
    }
}

/*
 * Keeps one side of the game: its pieces, gold, win conditions, scripted actions, allies and the
 * strategy that plays it when it is an AI. BeginTurn runs at the start of a turn. It collects
 * income, pays upkeep, creates queued recruits and upgrades and fires actions whose conditions
 * hold. Update runs afterwards: an AI race drops its waiting pieces onto random legal hexes and
 * then hands control to its strategy. checkForWin tests the configured conditions against this
 * race and the others on the map, and beginAttack and stopAttack bracket a battle by holding the
 * two stacks. populateSaveGame writes this state out, and the constructor reads it back from a
 * RaceSaveGameData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StackGameSettings;
using Microsoft.Xna.Framework;
using static StackGameSettings.MapSettings;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Storage;
using Pathfind;

namespace StackLog
{
    public class Race
    {
        /// <summary>
        /// Every piece of the race; pieces still waiting to be placed are in both this list and
        /// _toBePlacedPiece.
        /// </summary>
        List<Piece> _piece;
        List<Piece> _toBePlacedPiece;
        HexSettings.RaceColour _colour;
        Color _renderColor;
        Color _renderUnableToMoveColor;
        Color _diceColor;
        MapSettings.PlayerType _playerType;
        Map _map;
        /// <summary>
        /// In checkForWin each listed condition overwrites _hasWon in turn, so the last one that
        /// assigns decides the result; StillAlive never assigns.
        /// </summary>
        List<WinCondition> _winCondition;
        int _gold;
        /// <summary>
        /// Stays -1 until the first BeginTurn records the piece count; AllStartersAtSettlement
        /// compares against it.
        /// </summary>
        int _startingPieceCount;
        IStrategy _strategy;
        bool _quit;
        bool _hasWon;
        RaceStatistics _statistics;
        /// <summary>
        /// A non-null value means a battle is in progress (isAttacking); beginAttack sets it and
        /// stopAttack clears it.
        /// </summary>
        List<Piece> _attackers;
        List<Piece> _defenders;
        List<Action> _actions;
        /// <summary>
        /// Holds actions added while checkActions is iterating _actions, since adding to a List
        /// during foreach throws.
        /// </summary>
        List<Action> _newActions;
        List<Race> _allies;
        bool _hasDetectedTheEnemy;
        /// <summary>
        /// True only while checkActions loops over _actions; addActionWithCondition reads it to
        /// choose the buffer.
        /// </summary>
        bool _inCheckActions;

        #region Display Properties
        public Color AsColor { get { return _renderColor; } }
        public Color UnableToMoveColor { get { return _renderUnableToMoveColor; } }
        
        public Color DiceColor { get { return _diceColor; } }
        public Map Map { get { return _map; } }
        #endregion
        public bool StackMovesTogether { get { return true; } }
        #region Attacking Defending Properties
        public List<Piece> Attackers { get { return _attackers; } }
        public List<Piece> Defenders { get { return _defenders; } }
        public bool isAttacking { get { return _attackers != null; } }
        #endregion
        public bool wantsToQuit { get { return _quit; } }
        public bool hasWon { get { return _hasWon; } }
        public HexSettings.RaceColour Colour { get { return _colour; } }
        public MapSettings.PlayerType PlayerType { get { return _playerType; } }

		public Race(HexSettings.RaceColour raceColour, MapSettings.PlayerType playerType, Map map, IStrategy strategy,RaceSaveGameData rsgd)
		{
            _colour = raceColour;
            _renderColor = HexSettings.getRenderColorFromColour(_colour, false);
            _diceColor = HexSettings.getRenderColorFromColour(_colour, true);
            // The colour for pieces that cannot move is the dice colour with every channel halved.
            _renderUnableToMoveColor = Color.Multiply(_diceColor, 0.5f);
            _playerType = playerType;
            _piece = new List<Piece>(100);
            _toBePlacedPiece = new List<Piece>(100);
            _map = map;
            _winCondition = new List<WinCondition>(10);
            // setNewStrategy also points the strategy back at this race.
            setNewStrategy(strategy);
            _startingPieceCount = -1;
            _actions = new List<Action>(10);
            _newActions = new List<Action>(5);
            _quit = false;
            _statistics = new RaceStatistics();
            _allies = new List<Race>(10);
            // Saved data overrides the fresh defaults: the saved player type replaces the
            // argument, and the map builds a new strategy from the saved type in place of the one
            // passed in.
            if (rsgd != null)
            {
                _playerType = rsgd.PlayerType;
                // _gold starts at 0 here, so adding the saved amount restores it exactly.
                addGold(rsgd.Gold);
                detectedTheEnemy(rsgd.HasDetectedTheEnemy);
                if (rsgd.Actions != null)
                    foreach (MapSettings.Action a in rsgd.Actions)
                        addActionWithCondition(a);
                setNewStrategy(map.createAppropriateStrategy(rsgd.CurrentStrategy));
                _startingPieceCount = rsgd.StartingPieceCount;
                _hasWon = rsgd.HasWon;
            }
		}

        public void addAlly(Race r)
        {
            _allies.Add(r);
        }

        public bool isAlly(Race r)
        {
            return _allies.Contains(r);
        }

        internal void addPieceWithoutHex(Piece piece)
        {
            _piece.Add(piece);
            _toBePlacedPiece.Add(piece);
        }

        internal void addPieceWithHex(Piece piece)
        {
            _piece.Add(piece);
            _statistics.Pieces++;
        }

		/// <summary>
		/// For an AI race the result is whatever the strategy's determinePieceAction reports; a
		/// human race always returns true.
		/// </summary>
		public bool Update(GameTime gameTime)
		{
            bool continueProcessing = true;
			if (_playerType == MapSettings.PlayerType.AI)
	        {
                placeAIPieces();
		        continueProcessing = _strategy.determinePieceAction(10);
	        }
            lookForCutOffPieces();
            return continueProcessing;
		}

        private void lookForCutOffPieces()
        {

        }

        /// <summary>
        /// Each waiting piece is assigned a random legal hex from the map; the list is cleared
        /// after the loop because removing during foreach would throw.
        /// </summary>
        private void placeAIPieces()
        {
            foreach (Piece p in _toBePlacedPiece)
            {
                p.assignTo(_map.randomLegalHexForPiece(p));
            }
            _toBePlacedPiece.Clear();
        }

        public List<Piece> toBePlacedPieces()
        {
            return _toBePlacedPiece;
        }

        public List<Piece> Piece {
            get { return _piece; }
        }

		public void removeToBePlacedPiece(Piece p)
		{
            _toBePlacedPiece.Remove(p);
		}

		/// <summary>
		/// Once _hasWon is true it is returned without re-checking; a race with no pieces evaluates
		/// nothing and returns false.
		/// </summary>
		public bool checkForWin()
		{
            if (!_hasWon)
				if (hasPiecesLeft())
					foreach (MapSettings.WinCondition wc in _winCondition)
						switch (wc)
						{
							case MapSettings.WinCondition.MostHexes:
								_hasWon = (remainingHexCount() > otherRace().remainingHexCount());
								break;
							case MapSettings.WinCondition.NoEnemy:
                                bool enemyLeft = false;
                                // Any race other than this one that still has pieces counts as an
                                // enemy unless that race lists this one among its own allies.
                                foreach (Race r in _map.Race)
                                    if (r != this && !r.isAlly(this) && r.hasPiecesLeft())
                                        enemyLeft = true;
_hasWon = !enemyLeft;
								break;
							case MapSettings.WinCondition.NoEnemyHexes:
								_hasWon = (otherRace().remainingHexCount() == 0);
								break;
							case MapSettings.WinCondition.StillAlive:
								break;
							case MapSettings.WinCondition.AllAtSettlement:
								_hasWon = hasPiecesLeft() && allPiecesInSettlement();
								break;
                            case MapSettings.WinCondition.AllyWin:
                                // Own pieces must all be in settlements; the flag is set first so an
                                // ally that asks back about this race gets an answer.
                                _hasWon = allPiecesInSettlement();
                                // The loop stops at the first failing ally; with no allies the
                                // result is just allPiecesInSettlement.
                                foreach(Race r in _allies)
                                    if (!_hasWon || !r.checkForWin())
                                    {
                                        _hasWon = false;
                                        break;
                                    }
                                break;
                            case MapSettings.WinCondition.AllStartersAtSettlement:
                                // Any change in count fails this test: a race that started with 5
                                // pieces and recruited one has 6, so it cannot win until it is
                                // back to 5.
                                _hasWon = _piece.Count == _startingPieceCount && allPiecesInSettlement();
                                break;
						}
            return _hasWon;
		}

		/// <summary>
		/// A piece counts as settled if it is a settlement itself or stands on a hex whose status
		/// reports one; an empty list gives true.
		/// </summary>
		private bool allPiecesInSettlement()
		{
            bool result = true;
            foreach (Piece p in _piece)
                if (!p.IsSettlement && !p.Location.status().HasSettlement)
                {
                    result = false;
                    break;
                }
            return result;
		}

		private bool hasPiecesLeft()
		{
            return _piece.Count > 0;
		}

		internal void addWinCondition(MapSettings.WinCondition winCondition)
		{
            _winCondition.Add(winCondition);
		}

		internal void RemovePiece(Piece piece)
		{
            _piece.Remove(piece);
		}

		private int remainingHexCount()
		{
            return _map.hexCountForRace(this);
		}

		/// <summary>
		/// A HUMAN race faces the map's AI race and an AI race faces the human one; any other
		/// player type gets null.
		/// </summary>
		private Race otherRace()
		{
            switch (_playerType)
            {
                case MapSettings.PlayerType.HUMAN:
                    return _map.AIRace();
                case MapSettings.PlayerType.AI:
                    return _map.HumanRace();
                default:
                    return null;
            }
		}

        public int Gold { get { return _gold; } }

		/// <summary>
		/// Per piece, income is added first and upkeep is taken only if gold covers it and the turn
		/// count is above 1. For example, gold 3 plus income 2 gives 5; an upkeep of 6 is then
		/// skipped for that piece. Statistics track gross income only. Pieces with a build queue
		/// are collected and their recruits created after the loop over _piece ends.
		/// </summary>
		internal void BeginTurn()
		{
            List<Piece> buildingPiece = new List<Piece>(10);
			foreach (Piece p in _piece)
			{
                int gold = p.addsToGold();
                _gold += gold;
                _statistics.Gold += gold;
                int amountToSubtract = p.subtractsFromGold();
                if (_gold >= amountToSubtract && _map.TurnCount > 1)
                    removeGold(amountToSubtract);
                if (p.hasActiveBuildQueue())
                    buildingPiece.Add(p);
                p.instantiateNewUpgrades();
                if (p.isEligibleForHealthRecharge())
                    p.rechargeHealth();
			}
            foreach (Piece p in buildingPiece)
                p.instantiateNewRecruits();
            checkActions();
            // The starting count is fixed on the first BeginTurn, after that turn's recruits are
            // created, so it includes them.
            if (_startingPieceCount == -1)
                _startingPieceCount = _piece.Count;
		}

		/// <summary>
		/// Merges buffered actions, fires each enabled action whose condition holds, and removes
		/// the fired ones after the loop. Actions added while firing land in _newActions. They are
		/// merged and checked by a recursive call in the same turn, and the recursion ends once a
		/// pass adds nothing.
		/// </summary>
		public void checkActions()
		{
            List<Action> removeActions = new List<Action>(10);
            if (_newActions != null && _newActions.Count > 0)
            {
                _newActions.ForEach(a => _actions.Add(a));
                _newActions.Clear();
            }
            _inCheckActions = true;
            foreach (Action a in _actions)
                if (a.IsEnabled && a.checkForCondition())
                {
                    a.fire();
                    removeActions.Add(a);
                }
            _inCheckActions = false;
            foreach (Action a in removeActions)
                _actions.Remove(a);
            removeActions.Clear();
            if (_newActions != null && _newActions.Count > 0)
            {
                _newActions.ForEach(a => _actions.Add(a));
                _newActions.Clear();
                checkActions();
            }
		}

		/// <summary>
		/// Enables every action with a matching name, not only the first.
		/// </summary>
		public void enableActionWithName(string name)
		{
            foreach (Action a in _actions)
                if (a.hasName() && a.Name() == name)
                    a.enable();
		}

		public bool IsAbleToRecruit(PieceSettings ps)
		{
            return _gold >= ps.RecruitmentCost && ps.CanBeRecruited;
		}

		public void removeGold(int amount)
		{
            _gold -= amount;
		}

        public void addGold(int amount)
        {
            _gold += amount;
        }

		/// <summary>
		/// Marks both stacks for this turn and flags detection for this race and for the race that
		/// owns the first defender, so defenders must not be empty.
		/// </summary>
		public void beginAttack(List<Piece> attackers, List<Piece> defenders)
		{
            _attackers = attackers;
            foreach (Piece p in _attackers)
                p.setAttackedThisTurn();
            _defenders = defenders;
            foreach (Piece p in _defenders)
                p.setDefendedThisTurn();
            _hasDetectedTheEnemy = true;
            _defenders[0].Race.detectedTheEnemy(true);
		}

		public void stopAttack()
		{
            _attackers = null;
            _defenders = null;
		}

		public bool IsAbleToUpgrade(PieceUpgradeSettings ps)
		{
            return _gold >= ps.UpgradeCost;
		}

        internal void addActionWithCondition(MapSettings.Action action)
        {
            // The saved setting is wrapped in a Condition bound to this race, then in a runtime
            // Action.
            Condition c = new Condition(this, action.Condition);
            Action a = new Action(c, action);
            if (_inCheckActions)
            {
                _newActions.Add(a);
            }
            else
                _actions.Add(a);
        }

        internal void setNewStrategy(IStrategy strategy)
        {
            _strategy = strategy;
            if (_strategy != null)
                _strategy.Race = this;
        }

		public void setQuit()
		{
            _quit = true;
		}

		/// <summary>
		/// Placed pieces go to rsgd.Piece and waiting ones to ToBePlacedPiece. Actions stay null
		/// when there are none, which matches the null check in the constructor.
		/// </summary>
		internal void populateSaveGame(RaceSaveGameData rsgd)
		{
			rsgd.PlayerType = _playerType;
			rsgd.Colour = _colour;
			rsgd.Gold = _gold;
            rsgd.StartingPieceCount = _startingPieceCount;
			_piece.Except(_toBePlacedPiece).ToList().ForEach(p =>
			                   	{
									PieceSaveGameData d = new PieceSaveGameData();
									p.populatePieceSaveGameData(d);
									rsgd.Piece.Add(d);
			                   	});
            _toBePlacedPiece.ForEach(p =>
                                {
						            PieceSaveGameData d = new PieceSaveGameData();
                                    p.populatePieceSaveGameData(d);
						            rsgd.ToBePlacedPiece.Add(d);
					            });
            rsgd.Statistics = _statistics;
            rsgd.HasDetectedTheEnemy = _hasDetectedTheEnemy;
            rsgd.Actions = null;
            if (_actions.Count > 0)
            {
                rsgd.Actions = new List<MapSettings.Action>(10);
                foreach (Action a in _actions)
                    rsgd.Actions.Add(a.ActionSettings);
            }
            rsgd.CurrentStrategy = safeStrategyType();
			rsgd.HasWon = _hasWon;
		}

        /// <summary>
        /// A race without a strategy, such as one set to Local, is saved as Strategy.Null.
        /// </summary>
        private MapSettings.Strategy safeStrategyType()
        {
            if (_strategy == null)
                return Strategy.Null;
            else
                return _strategy.StrategyType();
        }
        
        public RaceStatistics statistics()
        {
            return _statistics;
        }

		internal void statistics(RaceStatistics raceStatistics)
		{
            _statistics = raceStatistics;
		}

        internal bool detectedTheEnemy()
        {
            return _hasDetectedTheEnemy;
        }

        internal void detectedTheEnemy(bool detected)
        {
            _hasDetectedTheEnemy = detected;
        }

        internal void setHasWon()
        {
            _hasWon = true;
        }

        public enum QBPlayerType { Local, AI, none }
        public enum QBAIDifficulty { Normal, Hard}
        public enum QBPieceSelection { Kingdom, Undead}

        /// <summary>
        /// none: every piece goes to the first race with colour NONE and is reassigned to its
        /// current hex, then this race becomes an AI that does nothing. Local clears the strategy
        /// directly. AI picks a strategy by difficulty.
        /// </summary>
        public void applyQBOptions(QBPlayerType type, QBAIDifficulty difficulty)
        {
            switch (type)
            {
                case QBPlayerType.none:
                    if (_colour != HexSettings.RaceColour.NONE)
                    {
                        foreach (Race r in _map.Race)
                            if (r.Colour == HexSettings.RaceColour.NONE)
                            {
                                // Iterates a copy, so the loop does not depend on _piece staying
                                // unchanged while ownership moves.
                                List<Piece> pieceList = new List<Piece>(_piece);
                                foreach (Piece p in pieceList)
                                {
                                    p.safeChangeRacialOwnership(r);
                                    p.assignTo(p.Location);
                                }
                                break;
                            }
                    }
                    setNewStrategy(_map.createAppropriateStrategy(Strategy.DoNothing));
                    _playerType = PlayerType.AI;
                    break;
                case QBPlayerType.Local:
                    _playerType = PlayerType.HUMAN;
                    _strategy = null;
                    break;
                case QBPlayerType.AI:
                    _playerType = PlayerType.AI;
                    switch (difficulty)
                    {
                        case QBAIDifficulty.Normal:
                            setNewStrategy(_map.createAppropriateStrategy(Strategy.BuildMassiveStacks));
                            break;
                        case QBAIDifficulty.Hard:
                            setNewStrategy(_map.createAppropriateStrategy(Strategy.BeClever));
                            break;
                    }
                    break;

            }
        }
	}
}

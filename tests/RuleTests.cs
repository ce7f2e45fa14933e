/*
 * Checks game rules on maps built from the real content through one shared harness. It covers win
 * conditions, scripted map actions and their conditions, the strategy factory, quick-battle side
 * options, hex radius, settlement recruiting and parts of the AI's stack handling. Each test
 * builds a new Map and changes races and pieces directly by moving, killing or allying them.
 * Results are read from public calls or, where needed, from private fields and methods through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;
using StackLog;
using Xunit;
using AT = StackGameSettings.MapSettings.Action.ActionType;
using Check = StackGameSettings.MapSettings.Condition.Check;
using Strategy = StackGameSettings.MapSettings.Strategy;
using WC = StackGameSettings.MapSettings.WinCondition;

namespace StackTests
{
    /// <summary>
    /// The game rules, run on maps of the real content. On the first tutorial map Red (race 0,
    /// computer) holds (3,4), (4,3) and (4,4); Blue (race 1, human) holds its hamlet Millbrook at
    /// (0,0), Archers and Levy at (0,1) and two Spearmen at (1,0).
    /// </summary>
    public class RuleTests
    {
        // Started once: each Start restarts the music, and a restart that meets a blank track
        // ending on the streaming thread can hang the engine.
        private static readonly GameHarness Harness = GameHarness.Start();

        /// <summary>
        /// Each call constructs a new Map, reading the map and its campaign from the shared game's
        /// content under the "maps/" and "Campaigns/" folders.
        /// </summary>
        private static Map Load(string campaign, string map)
        {
            ContentManager content = Harness.Game.Content;
            return new Map("maps/" + map, content, new Campaign("Campaigns/" + campaign, content));
        }

        private static Map Tutorial()
        {
            return Load("Tutorial", "TutorialCampaignMoveAndAttack");
        }

        /// <summary>
        /// Loops over a copy of the piece list, so moves that change race.Piece do not disturb the
        /// loop. Pieces already on the target are left alone.
        /// </summary>
        private static void MoveAll(Race race, Hex to)
        {
            foreach (Piece p in race.Piece.ToList())
                if (p.Location != to)
                    p.assignTo(to);
        }

        /// <summary>
        /// The copy matters here too, since dying pieces may leave race.Piece while the loop runs.
        /// </summary>
        private static void KillAll(Race race)
        {
            foreach (Piece p in race.Piece.ToList())
                p.BecomeDead();
        }

        /// <summary>
        /// Clearing the private list first means checkForWin judges the race by this one rule
        /// alone.
        /// </summary>
        private static void OnlyWinCondition(Race race, WC wc)
        {
            ((List<WC>)GameHarness.Field(race, "_winCondition")).Clear();
            race.addWinCondition(wc);
        }

        [Theory]
        [InlineData(WC.MostHexes, "")]
        [InlineData(WC.NoEnemy, "killed")]
        [InlineData(WC.NoEnemy, "allied")]
        [InlineData(WC.NoEnemyHexes, "")]
        [InlineData(WC.StillAlive, "")]
        [InlineData(WC.AllAtSettlement, "")]
        [InlineData(WC.AllyWin, "")]
        [InlineData(WC.AllStartersAtSettlement, "")]
        public void EachWinConditionWinsOnlyOnceItsRuleHolds(WC wc, string route)
        {
            Map map = Tutorial();
            Race red = map.Race[0], blue = map.Race[1];
            // This is Millbrook's hex.
            Hex home = map.hex(0, 0);
            OnlyWinCondition(blue, wc);
            // Every case except StillAlive ends in a state where Blue should win.
            bool wins = true;
            switch (wc)
            {
                case WC.MostHexes:
                    Assert.False(blue.checkForWin()); // 3 hexes each
                    // The Archers stay on (0,1), so Levy's move to (1,2) gives Blue a fourth hex
                    // against Red's three.
                    blue.Piece.First(p => p.Name() == "Levy").assignTo(map.hex(1, 2));
                    break;
                case WC.NoEnemy when route == "killed":
                    // Killing every Red piece except the first leaves one enemy, which is still
                    // enough to block the win.
                    foreach (Piece p in red.Piece.Skip(1).ToList())
                        p.BecomeDead();
                    Assert.False(blue.checkForWin());
                    KillAll(red);
                    break;
                case WC.NoEnemy:
                    // Only an ally that lists Blue as its own ally stops being an enemy.
                    blue.addAlly(red);
                    Assert.False(blue.checkForWin());
                    red.addAlly(blue);
                    break;
                case WC.NoEnemyHexes:
                    Piece levy = blue.Piece.First(p => p.Name() == "Levy");
                    // Taking two of Red's three hexes is not enough while Red still holds (4,4).
                    levy.assignTo(map.hex(3, 4));
                    levy.assignTo(map.hex(4, 3));
                    Assert.False(blue.checkForWin());
                    levy.assignTo(map.hex(4, 4));
                    break;
                case WC.StillAlive:
                    KillAll(red);
                    // With Red dead and Blue gathered at home, the test still expects no win under
                    // this rule.
                    MoveAll(blue, home);
                    wins = false;
                    break;
                case WC.AllAtSettlement:
                    // At the start, Blue's other pieces stand on (0,1) and (1,0), away from
                    // Millbrook.
                    Assert.False(blue.checkForWin());
                    MoveAll(blue, home);
                    break;
                case WC.AllyWin:
                    // Allies that both wait on each other win only with their own pieces in settlements.
                    blue.addAlly(red);
                    red.addAlly(blue);
                    OnlyWinCondition(red, WC.AllyWin);
                    // With each side waiting on the other's win, neither one wins.
                    Assert.False(blue.checkForWin());
                    Assert.False(red.checkForWin());
                    // Red switches to a different rule and is marked as won, yet Blue still fails
                    // until its own pieces reach home.
                    OnlyWinCondition(red, WC.StillAlive);
                    red.setHasWon();
                    Assert.False(blue.checkForWin());
                    MoveAll(blue, home);
                    break;
                case WC.AllStartersAtSettlement:
                    // A reinforcement still to place counts once among the starters.
                    Piece reinforcement = map.createPieceFromSettingsPath("pieces/levy", blue, null, null);
                    blue.BeginTurn(); // counts the 6 starters
                    // The five pieces on the map plus this reinforcement make the six starters.
                    // The reinforcement is then taken off the waiting list and set down at (0,1),
                    // outside Millbrook.
                    blue.removeToBePlacedPiece(reinforcement);
                    reinforcement.assignTo(map.hex(0, 1));
                    Assert.False(blue.checkForWin());
                    MoveAll(blue, home);
                    // This levy is created after BeginTurn has taken its count. Although it stands
                    // at home, the check stays false until it dies.
                    Piece recruit = map.createPieceFromSettingsPath("pieces/levy", blue, home, null);
                    Assert.False(blue.checkForWin());
                    recruit.BecomeDead();
                    break;
            }
            // In every case, the final check must match wins.
            Assert.Equal(wins, blue.checkForWin());
        }

        [Theory]
        [InlineData(AT.SetStrategy)]
        [InlineData(AT.SetVariables)]
        [InlineData(AT.EnableAction)]
        [InlineData(AT.AddReinforcements)]
        [InlineData(AT.DisplayUserMessage)]
        [InlineData(AT.SuicideAllAllyPieces)]
        [InlineData(AT.SignalAllyWin)]
        [InlineData(AT.SignalEnemyWin)]
        [InlineData(AT.CreateSpecialBarrowHex)]
        [InlineData(AT.SignalWin)]
        public void EachActionTypeTakesItsEffectWhenItsConditionIsMet(AT type)
        {
            // The barrow action needs the test-bed map; every other action runs on the first
            // tutorial map.
            Map map = type == AT.CreateSpecialBarrowHex ? Load("Tutorial", "TutorialCampaignTestBed") : Tutorial();
            Race red = map.Race[0], blue = map.Race[1];
            StorageManager storage = StorageManager.Instance();
            // A turn-count condition of 0 is met at once, so the action fires on the first check.
            MapSettings.Action action = new MapSettings.Action
            {
                ActionToApply = type,
                Condition = new MapSettings.Condition { CheckType = Check.TurnCount, IntValue = 0 }
            };
            // Each case fills in the action's fields before calling Fire, which registers the
            // action and checks actions once.
            void Fire()
            {
                blue.addActionWithCondition(action);
                blue.checkActions();
            }
            // Drains the map's message queue and joins text and sound so that each message
            // compares as one string. The queue is left empty.
            List<string> Messages()
            {
                List<string> texts = new List<string>();
                while (map.hasUserMessage())
                {
                    DesiredUserMessage m = map.popDesiredUserMessage();
                    texts.Add(m.Text + "|" + m.Sound);
                }
                return texts;
            }
            switch (type)
            {
                case AT.SetStrategy:
                    action.NewStrategy = Strategy.BeClever;
                    Fire();
                    // The new strategy is stored in Blue's private field and bound to Blue.
                    IStrategy strategy = Assert.IsType<StrategyBeClever>(GameHarness.Field(blue, "_strategy"));
                    Assert.Same(blue, strategy.Race);
                    break;
                case AT.SetVariables:
                    // The variable is set to true beforehand, so clearing it is visible.
                    storage.setGlobalVariable("TutorialMap2Won", true);
                    action.SetVariableTrue = "TutorialMap1Won";
                    action.SetVariableFalse = "TutorialMap2Won";
                    Fire();
                    Assert.True(storage.globalVariable("TutorialMap1Won"));
                    Assert.False(storage.globalVariable("TutorialMap2Won"));
                    break;
                case AT.EnableAction:
                    // Enabling turns the named action's relative turn delay into a deadline.
                    map.NextPlayersTurn();
                    map.NextPlayersTurn();
                    // Ambush starts disabled and has a one-turn delay, so it cannot fire until it
                    // is enabled and the delay has run out.
                    blue.addActionWithCondition(new MapSettings.Action
                    {
                        Name = "Ambush",
                        DisabledAtStart = true,
                        ActionToApply = AT.SignalWin,
                        Condition = new MapSettings.Condition { CheckType = Check.TurnCount, IntValue = 1 }
                    });
                    // For this action type, SetVariableTrue names the action to enable.
                    action.SetVariableTrue = "Ambush";
                    Fire();
                    // Actions are checked again at once; the deadline is still ahead, so there is
                    // no win yet.
                    blue.checkActions();
                    Assert.False(blue.hasWon);
                    // Two more turn changes carry play past the deadline, and Ambush's SignalWin
                    // fires.
                    map.NextPlayersTurn();
                    map.NextPlayersTurn();
                    blue.checkActions();
                    Assert.True(blue.hasWon);
                    break;
                case AT.AddReinforcements:
                    // Both pieces join Blue's piece list and wait for placement, in the order
                    // given.
                    action.ReinforcementsPiecesSettings = new List<string> { "pieces/knights", "pieces/levy" };
                    Fire();
                    Assert.Equal(new[] { "Knights", "Levy" }, blue.toBePlacedPieces().Select(p => p.Name()));
                    Assert.All(blue.toBePlacedPieces(), p => Assert.Contains(p, blue.Piece));
                    break;
                case AT.DisplayUserMessage:
                    // This action type reads its text from SetVariableTrue and its sound from
                    // SetVariableFalse.
                    action.SetVariableTrue = "It isn't here.";
                    action.SetVariableFalse = "spell_run_out";
                    Fire();
                    blue.checkActions(); // fired actions are one-shot
                    // Only one message is expected, even though actions were checked twice.
                    Assert.Equal(new[] { "It isn't here.|spell_run_out" }, Messages());
                    break;
                case AT.SuicideAllAllyPieces:
                    // Red lists Blue as an ally, so the action sets Red's wantsToQuit and not
                    // Blue's.
                    red.addAlly(blue);
                    Fire();
                    Assert.True(red.wantsToQuit);
                    Assert.False(blue.wantsToQuit);
                    break;
                case AT.SignalAllyWin:
                    // Red lists Blue as an ally, so Blue's signal marks Red as won and not Blue.
                    red.addAlly(blue);
                    Fire();
                    Assert.True(red.hasWon);
                    Assert.False(blue.hasWon);
                    break;
                case AT.SignalEnemyWin:
                    // With no alliance, Red is Blue's enemy and takes the win.
                    Fire();
                    Assert.True(red.hasWon);
                    Assert.False(blue.hasWon);
                    break;
                case AT.CreateSpecialBarrowHex:
                    // One barrow, chosen at random, holds the prize; the others say so.
                    Fire();
                    Assert.False(blue.hasWon);
                    // The first piece that is not a settlement walks from barrow to barrow.
                    Piece walker = blue.Piece.First(p => !p.IsSettlement);
                    List<string> found = new List<string>();
                    // Every hex is scanned. At each barrow the walker steps on, actions are
                    // checked, and any messages are collected.
                    for (int x = 0; x != map.Width; ++x)
                        for (int y = 0; y != map.Height; ++y)
                            if (map.hex(x, y).Terrain == HexSettings.TerrainType.Barrow)
                            {
                                walker.assignTo(map.hex(x, y));
                                blue.checkActions();
                                found.AddRange(Messages());
                            }
                    Assert.True(blue.hasWon);
                    // Two messages are expected in all: one for the prize and one for a miss.
                    Assert.Equal(2, found.Count);
                    Assert.Contains("You found it!|magic_birth", found);
                    Assert.Contains("It isn't here. Keep looking!|spell_run_out", found);
                    break;
                case AT.SignalWin:
                    // The message goes out through the map's queue along with the win.
                    action.WithMessage = new MapSettings.Action.MessageToUser { Text = "Victory", Sound = "fanfare" };
                    Fire();
                    Assert.True(blue.hasWon);
                    Assert.False(red.hasWon);
                    Assert.Equal(new[] { "Victory|fanfare" }, Messages());
                    break;
            }
        }

        [Theory]
        [InlineData(Check.TurnCount)]
        [InlineData(Check.HasWon)]
        [InlineData(Check.HexOwned)]
        [InlineData(Check.DetectTheEnemy)]
        [InlineData(Check.NoActorWithName)]
        [InlineData(Check.ActorWithNameAtSettlement)]
        public void EachConditionIsMetOnlyOnceItsStateHolds(Check check)
        {
            Map map = Tutorial();
            Race red = map.Race[0], blue = map.Race[1];
            Piece levy = blue.Piece.First(p => p.Name() == "Levy");
            // One settings object serves every check type: turn 1, hex (0,2) and a piece name. The
            // name is "Millbrook" only for the check on a missing name.
            Condition condition = new Condition(blue, new MapSettings.Condition
            {
                CheckType = check,
                IntValue = 1,
                XValue = 0,
                YValue = 2,
                StringValue = check == Check.NoActorWithName ? "Millbrook" : "Levy"
            });
            // None of the states holds on a freshly loaded map.
            Assert.False(condition.checkForCondition());
            switch (check)
            {
                case Check.TurnCount:
                    // The test expects two turn changes to meet a turn count of 1.
                    map.NextPlayersTurn();
                    map.NextPlayersTurn();
                    break;
                case Check.HasWon:
                    blue.setHasWon();
                    break;
                case Check.HexOwned:
                    levy.assignTo(map.hex(0, 2)); // (2,0) stays unowned
                    break;
                case Check.DetectTheEnemy:
                    // Red starts and stops an attack on Levy with all of its pieces that are not
                    // settlements; that contact is what Blue's check detects.
                    red.beginAttack(red.Piece.Where(p => !p.IsSettlement).ToList(), new List<Piece> { levy });
                    red.stopAttack();
                    break;
                case Check.NoActorWithName:
                    // With Millbrook dead, no Blue piece carries that name.
                    blue.Piece.First(p => p.Name() == "Millbrook").BecomeDead();
                    break;
                case Check.ActorWithNameAtSettlement:
                    // Levy moves onto Millbrook's hex.
                    levy.assignTo(map.hex(0, 0));
                    break;
            }
            Assert.True(condition.checkForCondition());
        }

        [Theory]
        [InlineData(Strategy.Null, null)]
        [InlineData(Strategy.DoNothing, typeof(StrategyDoNothing))]
        [InlineData(Strategy.BuildMassiveStacks, typeof(StrategyBuildMassiveStacks))]
        [InlineData(Strategy.BeClever, typeof(StrategyBeClever))]
        [InlineData(Strategy.RandomMoves, typeof(StrategyRandomMoves))]
        [InlineData(Strategy.MoveToTown, typeof(StrategyMoveToSettlement))]
        [InlineData(Strategy.TakeOverEmptyHexes, typeof(ArgumentOutOfRangeException))]
        public void EachStrategyNameGivesItsStrategyWhichReportsThatName(Strategy name, Type expected)
        {
            Map map = Tutorial();
            // ArgumentOutOfRangeException in the type column marks the one name that the factory
            // rejects.
            if (expected == typeof(ArgumentOutOfRangeException))
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => map.createAppropriateStrategy(name));
                return;
            }
            // Strategy.Null gives no strategy, so GetType through ?. compares null with null.
            IStrategy strategy = map.createAppropriateStrategy(name);
            Assert.Equal(expected, strategy?.GetType());
            if (strategy != null)
                Assert.Equal(name, strategy.StrategyType());
        }

        [Theory]
        [InlineData(Race.QBPlayerType.Local, Race.QBAIDifficulty.Hard, HexSettings.RaceColour.Green, MapSettings.PlayerType.HUMAN, null)]
        [InlineData(Race.QBPlayerType.AI, Race.QBAIDifficulty.Normal, HexSettings.RaceColour.Blue, MapSettings.PlayerType.AI, typeof(StrategyBuildMassiveStacks))]
        [InlineData(Race.QBPlayerType.AI, Race.QBAIDifficulty.Hard, HexSettings.RaceColour.Blue, MapSettings.PlayerType.AI, typeof(StrategyBeClever))]
        [InlineData(Race.QBPlayerType.none, Race.QBAIDifficulty.Hard, HexSettings.RaceColour.Blue, MapSettings.PlayerType.AI, typeof(StrategyDoNothing))]
        public void QuickBattleOptionsGiveTheSideItsPlayerAndStrategy(Race.QBPlayerType type, Race.QBAIDifficulty difficulty,
            HexSettings.RaceColour colour, MapSettings.PlayerType player, Type strategy)
        {
            Map map = Load("Quickbattle", "QuickbattleTinyMap");
            // Sides are found by colour rather than by index.
            Race race = map.Race.Single(r => r.Colour == colour);
            // The list is copied before the options run, since switching a side off empties it.
            List<Piece> pieces = race.Piece.ToList();
            race.applyQBOptions(type, difficulty);
            // Per the data rows, Local gives a human side with no strategy. AI gives
            // BuildMassiveStacks on Normal and BeClever on Hard. none gives an AI side that runs
            // DoNothing.
            Assert.Equal(player, race.PlayerType);
            Assert.Equal(strategy, GameHarness.Field(race, "_strategy")?.GetType());
            if (type == Race.QBPlayerType.none)
            {
                // A side switched off hands its pieces and home to the neutral side and passes.
                Race neutral = map.Race.Single(r => r.Colour == HexSettings.RaceColour.NONE);
                Assert.Empty(race.Piece);
                Assert.All(pieces, p => Assert.Same(neutral, p.Race));
                Assert.All(pieces, p => Assert.Contains(p, neutral.Piece));
                // The test takes (0,0) as the home of the side that was switched off.
                Assert.Same(neutral, map.hex(0, 0).OwnedBy);
                // Update on a default GameTime reports the turn as done at once.
                Assert.True(race.Update(new GameTime()));
            }
        }

        [Fact]
        public void HexesWithinRadiusHoldEveryHexThatFewStepsAway()
        {
            Map map = Load("Main", "MainCampaignBloodOfDeath");
            Hex centre = map.hex(4, 4);
            HashSet<Hex> expected = new HashSet<Hex> { centre };
            // Three rounds of adding every neighbour of every hex found so far give all hexes up
            // to three steps away. Null neighbours past the map edge are dropped.
            for (int step = 0; step < 3; step++)
                foreach (Hex h in expected.ToList())
                    expected.UnionWith(h.borderHexes().Where(b => b != null));
            // Sorting by X*100+Y, which stays unique while Y is below 100, lets both sets compare
            // as ordered lists; (4,4) sorts as 404.
            Assert.Equal(expected.OrderBy(h => h.X * 100 + h.Y), map.hexesWithinRadius(centre, 3).OrderBy(h => h.X * 100 + h.Y));
        }

        [Fact]
        public void ASettlementBuildsUpToItsCapAndEveryQueuedRecruitAdvances()
        {
            Map map = Tutorial();
            Race blue = map.Race[1];
            Piece millbrook = blue.Piece.First(p => p.Name() == "Millbrook");
            PieceSettings levy = blue.Piece.First(p => p.Name() == "Levy").Settings;
            // Queues two more levies than the settlement can finish in one turn.
            for (int i = 0; i < millbrook.recruitsPerTurn() + 2; i++)
                millbrook.AddToRecruitmentQueue(levy);
            // Each entry is set one step short of done.
            millbrook.RecruitingQueue.ForEach(e => e.AmountBuilt = levy.TurnsToBuild - 1);
            millbrook.instantiateNewRecruits();
            // The hex holds Millbrook plus one new piece per recruit slot; with 2 slots it would
            // hold 3.
            Assert.Equal(1 + millbrook.recruitsPerTurn(), map.hex(0, 0).Occupants.Count);
            // The two extra entries stay queued, advanced to a full build count but not placed.
            Assert.Equal(2, millbrook.RecruitingQueue.Count);
            Assert.All(millbrook.RecruitingQueue, e => Assert.Equal(levy.TurnsToBuild, e.AmountBuilt));
        }

        /// <summary>The AI's stacks: Red's camp Grimhollow at (4,4), its spearmen at (3,4) and (4,3).</summary>
        [Fact]
        public void AnAIStackOnASettlementKeepsThreeMoversBackAndLeavesAnAllyAlone()
        {
            Map map = Tutorial();
            Race red = map.Race[0], blue = map.Race[1];
            // Play is advanced twice before the stacks are built.
            map.NextPlayersTurn();
            map.NextPlayersTurn();
            // The camp now holds Grimhollow and five spearmen.
            for (int i = 0; i < 5; i++)
                map.createPieceFromSettingsPath("pieces/zspearmen", red, map.hex(4, 4), null);
            PieceStack camp = new PieceStack();
            camp.Location(map.hex(4, 4));
            // Of the five movers, three stay back, leaving two free to move.
            Assert.Equal(2, ((List<Piece>)GameHarness.Field(camp, "_piecesThatCanMove")).Count);

            // Red allies with Blue, and Levy stands at (2,4), beside Red's spearmen at (3,4).
            red.addAlly(blue);
            blue.Piece.First(p => p.Name() == "Levy").assignTo(map.hex(2, 4));
            PieceStack stack = new PieceStack();
            stack.Location(map.hex(3, 4));
            // The target is set through the private field, so movePieces heads for the allied
            // piece.
            typeof(PieceStack).GetField("_targetHex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(stack, map.hex(2, 4));
            stack.movePieces(map);
            Assert.False(red.isAttacking);
        }

        [Fact]
        public void TheMassiveStacksAIFinishesItsTurnWhenABlockedStackCannotAttack()
        {
            Map map = Tutorial();
            Race red = map.Race[0], blue = map.Race[1];
            map.NextPlayersTurn();
            map.NextPlayersTurn();
            // These are Red's pieces at (4,3).
            List<Piece> stack = map.hex(4, 3).Occupants.ToList();
            // In this test, marking the first piece as having attacked this turn is what blocks
            // the stack.
            stack[0].setAttackedThisTurn();
            blue.Piece.First(p => p.Name() == "Levy").assignTo(map.hex(3, 3));
            // Every piece aims at Levy's hex, (3,3).
            stack.ForEach(p => p.TargetLocation = map.hex(3, 3));
            red.setNewStrategy(map.createAppropriateStrategy(Strategy.BuildMassiveStacks));
            // Update is called until it returns true; the assertion fails if 500 calls pass
            // without that.
            Assert.Contains(Enumerable.Range(0, 500), i => red.Update(new GameTime()));
            Assert.False(red.isAttacking);
        }

        [Fact]
        public void AnAIPieceLooksForRoomBesideFullHexes()
        {
            Map map = Tutorial();
            Race red = map.Race[0];
            // No neighbour of Millbrook has room for Red.
            Assert.Null(map.hex(0, 0).randomLegalMoveNeighbourWithSpace(red));
            // Red holds only its full camp, so the room it finds is beside it.
            foreach (Piece p in red.Piece.Where(p => !p.IsSettlement).ToList())
                p.BecomeDead();
            // Fills the camp up to seven pieces, which the test treats as full.
            while (map.hex(4, 4).Occupants.Count < 7)
                map.createPieceFromSettingsPath("pieces/zspearmen", red, map.hex(4, 4), null);
            // The strategy is bound to Red by hand before its private search is run through
            // reflection.
            StrategyBuildMassiveStacks strategy = (StrategyBuildMassiveStacks)map.createAppropriateStrategy(Strategy.BuildMassiveStacks);
            strategy.Race = red;
            Hex room = (Hex)typeof(StrategyBuildMassiveStacks).GetMethod("findNearestStackWithSpaceNearestEnemy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(strategy, null);
            // The hex found borders the camp and lets Red move two pieces in.
            Assert.True(map.hex(4, 4).IsBorderHex(room));
            Assert.True(room.IsMovePiecesToMeAllowed(red, 2));
        }
    }
}

/*
 * Drives the game through a GameHarness: each test presses pad buttons frame by frame and reads
 * private fields of screens and the map by reflection to steer and check them. The first two tests
 * start from the start screen and go through the menus; the others put a tutorial map on screen
 * directly with startMap. Helpers end a turn and wait for it to return, step the map cursor one
 * hex at a time, stage the spearmen's attack on the first tutorial map, and time taps against the
 * options screen's repeat. Waiting loops have frame caps, so a stuck state fails an assertion
 * instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using StackGameSettings;
using StackGui;
using StackLog;
using Xunit;

namespace StackTests
{
    public class CampaignTests
    {
        [Fact]
        public void TutorialMapPlayedToAWinIsSavedAndOpensTheNextMap()
        {
            GameHarness h = GameHarness.Start();
            h.Press(Buttons.Start);
            h.Choose("Change Profile");
            h.Hold(Buttons.B, 15);
            h.Choose("New Campaign");
            h.Choose("Tutorial");
            h.Choose("Move and Attack");
            IngameSequence seq = Assert.IsType<IngameSequence>(h.Sequence);
            Map m = map(seq);
            Race blue = m.HumanRace();
            // The undead army has fallen but for its camp, and the spearmen stand beside the camp.
            foreach (Piece p in m.AIRace().Piece.Where(p => !p.IsSettlement).ToList())
            {
                p.BecomeDead();
            }
            foreach (Piece p in m.hex(1, 0).Occupants.ToList())
            {
                p.assignTo(m.hex(4, 3));
            }
            // Ending the turn lets the undead, now only their camp, play their turn; endTurn waits
            // for Blue's turn to come back.
            endTurn(h, m);
            // From the second turn the voice-over takes a button for each of its lines.
            h.Press(Buttons.B);
            h.Press(Buttons.B);
            // Stage 2 checks that both B presses went to the voice-over before the cursor is
            // moved.
            Assert.Equal(2, ((VoiceOverControl)GameHarness.Field(seq, "_voiceOverControl")).Stage);
            // The spearmen at (4,3) are selected and sent against (4,4); with the other undead
            // dead, this leaves Blue as the winner the assertion expects.
            cursorTo(h, 4, 3);
            h.Press(Buttons.A);
            h.Press(Buttons.A);
            cursorTo(h, 4, 4);
            h.Press(Buttons.A);
            h.Press(Buttons.B);
            Assert.Same(blue, m.Winner);
            Assert.True(((IGuiControl)GameHarness.Field(seq, "_gameSummaryControl")).IsActive());
            // A dismisses the game summary and returns to the campaign map menu.
            h.Press(Buttons.A);
            Assert.IsType<ChooseCampaignMapSequence>(h.Sequence);
            // The win must have been autosaved with this map's settings path and the
            // TutorialMap1Won flag. The test then checks that Build New Pieces can be chosen and
            // carries its own flow value.
            SaveGameData autosave = StorageManager.Instance().latestSignedInPlayerGame();
            Assert.NotNull(autosave);
            Assert.Equal("maps/TutorialCampaignMoveAndAttack", autosave.MapSettings);
            Assert.Contains("TutorialMap1Won", autosave.SetVariablesToTrue);
            h.Choose("Build New Pieces");
            Assert.Equal(MenuSettings.FlowControl.TutorialCampaignBuildNewPieces, GameHarness.Field(h.Sequence, "_flow"));
        }

        [Fact]
        public void QuickBattleStartsFromItsOptionsAndEndsBackAtThem()
        {
            GameHarness h = GameHarness.Start();
            h.Press(Buttons.Start);
            h.Choose("Quick Battle");
            // Blue plays, Green is an AI on Normal; the third column, Yellow, is switched from
            // none to an AI on Hard; Red stays switched off.
            foreach (Buttons b in new[] { Buttons.DPadRight, Buttons.DPadRight, Buttons.A, Buttons.A, Buttons.DPadDown, Buttons.A, Buttons.Start })
            {
                // A plain Press could overlap a repeat and move twice; the final tap, Start,
                // launches the battle.
                tapBetweenRepeats(h, b);
            }
            IngameSequence seq = Assert.IsType<IngameSequence>(h.Sequence);
            Map m = map(seq);
            // Finds each side by colour; Single throws if a colour is missing or appears twice.
            Func<HexSettings.RaceColour, Race> side = c => m.Race.Single(r => r.Colour == c);
            Assert.Equal(MapSettings.PlayerType.HUMAN, side(HexSettings.RaceColour.Blue).PlayerType);
            // Normal and Hard AIs are told apart by their strategy's type in the private _strategy
            // field.
            Assert.IsType<StrategyBuildMassiveStacks>(GameHarness.Field(side(HexSettings.RaceColour.Green), "_strategy"));
            Assert.IsType<StrategyBeClever>(GameHarness.Field(side(HexSettings.RaceColour.Yellow), "_strategy"));
            // A side that is switched off still exists but has no pieces.
            Assert.Empty(side(HexSettings.RaceColour.Red).Piece);
            // The player abandons the battle from the in-game menu.
            h.Press(Buttons.Start);
            object menu = Assert.IsType<IngameMenuControl>(GameHarness.Field(seq, "_activeControl"));
            // Down is held until the menu mode reads AbandonCurrentGame, so the test does not
            // depend on how many rows come before it.
            h.HoldUntil(Buttons.DPadDown, () => GameHarness.Field(menu, "_mode").ToString() == "AbandonCurrentGame");
            // After two A presses the map has a winner; a third A returns to the quick battle
            // options.
            h.Press(Buttons.A);
            h.Press(Buttons.A);
            Assert.True(m.HasWinner);
            h.Press(Buttons.A);
            Assert.IsType<QuickbattleOptionsSequence>(h.Sequence);
        }

        [Fact]
        public void AnAttackIsFoughtOutWithTheDiceAndItsResultShown()
        {
            GameHarness h = GameHarness.Start();
            Piece zombie = spearmenAttack(h, out IngameSequence seq);
            Map m = map(seq);
            // The list is taken before the fight, so it still holds any spearmen the fight kills.
            List<Piece> spearmen = m.hex(1, 0).Occupants.ToList();
            Assert.True(m.HumanRace().isAttacking);
            // A skips the dice tumbling.
            h.Press(Buttons.A);
            // Gives the battle up to 3000 frames and stops as soon as the human race is no longer
            // attacking.
            for (int i = 0; i < 3000 && m.HumanRace().isAttacking; i++)
            {
                h.Frames(1);
            }
            Assert.False(m.HumanRace().isAttacking);
            Assert.True(zombie.Health < zombie.Settings.Health);
            // Every spearman has spent its attack for the turn, and the micro-help line now
            // reports the result.
            Assert.All(spearmen, p => Assert.False(p.IsAbleToAttack()));
            Assert.StartsWith("Attackers", (string)GameHarness.Field(GameHarness.Field(seq, "_microHelp"), "_text"));
        }

        [Fact]
        public void TheLastCombatTurnsDiceAreResolvedBeforeTheBattleEnds()
        {
            GameHarness h = GameHarness.Start();
            spearmenAttack(h, out IngameSequence seq);
            // The battle animation is reached through private fields of the sequence and its map
            // renderer.
            object battle = GameHarness.Field(GameHarness.Field(seq, "_mapRenderer"), "_attackAnimation");
            // Steps frames until _stage reads the named stage or 3000 frames pass; it never fails
            // by itself.
            void until(string stage)
            {
                for (int i = 0; i < 3000 && GameHarness.Field(battle, "_stage").ToString() != stage; i++)
                {
                    h.Frames(1);
                }
            }
            // Sums the health of every icon on both sides of the battle.
            Func<int> health = () => new[] { "_attackerIcons", "_defenderIcons" }
                .Sum(side => ((System.Collections.IEnumerable)GameHarness.Field(battle, side)).Cast<object>().Sum(pd => (int)GameHarness.Field(pd, "_health")));
            until("DiceTumbling");
            // The first exchange becomes the turn before the last.
            battle.GetType().GetField("_turnCount", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(battle, 26);
            until("MoveAndFight");
            // Health is read when the final exchange's units move and fight, then again at
            // Finished; a drop proves that exchange's dice were applied before the battle closed.
            int before = health();
            until("Finished");
            Assert.True(health() < before);
        }

        [Fact]
        public void TheSettlementPanelKeepsItsSelectionOnEntriesThatExist()
        {
            GameHarness h = GameHarness.Start();
            IngameSequence seq = startMap(h, "Campaigns/Tutorial", MenuSettings.FlowControl.TutorialCampaignBuildNewPieces);
            Map m = map(seq);
            // Three A pairs place the three reinforcements, as the next test does, before the
            // settlement is reached.
            for (int i = 0; i < 3; i++)
            {
                h.Press(Buttons.A);
                h.Press(Buttons.A);
            }
            h.Press(Buttons.LeftShoulder);
            cursorTo(h, 1, 1);
            // Oakvale has three recruits and one upgrade queued.
            Piece oakvale = m.hex(1, 1).status().Settlement;
            // Three recruits and one upgrade make the recruit queue longer than the upgrade queue,
            // which the final moves rely on.
            for (int i = 0; i < 3; i++)
            {
                oakvale.AddToRecruitmentQueue(oakvale.racialAbleToRecruit()[0]);
            }
            oakvale.UpgradeQueue.Add(new Piece.BuildQueueUpgradeEntry { Upgrade = oakvale.AvailableUpgrades[0] });
            // Y opens the settlement panel, which becomes the sequence's active control.
            h.Press(Buttons.Y);
            object panel = Assert.IsType<SettlementControl>(GameHarness.Field(seq, "_activeControl"));
            Func<string, object> field = name => GameHarness.Field(panel, name);
            // Y from the info panel's upgrade row starts building on the first recruit.
            h.HoldUntil(Buttons.DPadDown, () => (bool)field("_selectionOnUpgrades"));
            h.Press(Buttons.Y);
            Assert.False((bool)field("_selectionOnUpgrades"));
            // The third queued recruit, up, across to the upgrades and down into their shorter queue.
            h.HoldUntil(Buttons.DPadDown, () => !(bool)field("_selectionOnNewRecruits"));
            h.HoldUntil(Buttons.DPadRight, () => (int)field("_currentRecruitingSelection") == 2);
            h.HoldUntil(Buttons.DPadUp, () => (bool)field("_selectionOnNewRecruits"));
            h.HoldUntil(Buttons.DPadRight, () => (bool)field("_selectionOnUpgrades"));
            h.HoldUntil(Buttons.DPadDown, () => !(bool)field("_selectionOnNewRecruits"));
            // The test expects the index clamped to 0, the only upgrade entry, rather than keeping
            // 2 from the recruit queue.
            Assert.Equal(0, (int)field("_currentRecruitingSelection"));
        }

        [Fact]
        public void ASettlementRecruitsAndUpgradesOnceTheReinforcementsAreDeployed()
        {
            GameHarness h = GameHarness.Start();
            IngameSequence seq = startMap(h, "Campaigns/Tutorial", MenuSettings.FlowControl.TutorialCampaignBuildNewPieces);
            Map m = map(seq);
            Race blue = m.HumanRace();
            // Each reinforcement is picked in the panel and placed on the levy's hex under the cursor.
            for (int i = 0; i < 3; i++)
            {
                h.Press(Buttons.A);
                h.Press(Buttons.A);
            }
            // All reinforcements are placed: none remain, and the levy's hex at (2,1) holds four
            // pieces.
            Assert.Empty(blue.toBePlacedPieces());
            Assert.Equal(4, m.hex(2, 1).Occupants.Count);
            h.Press(Buttons.LeftShoulder);
            cursorTo(h, 1, 1);
            h.Press(Buttons.Y);
            h.Press(Buttons.Y);
            object panel = Assert.IsType<SettlementControl>(GameHarness.Field(seq, "_activeControl"));
            h.Press(Buttons.A);
            Piece oakvale = m.hex(1, 1).status().Settlement;
            // chosen gives the name of the selected upgrade while the selection is on the upgrade
            // list, and null anywhere else.
            Func<string> chosen = () => (bool)GameHarness.Field(panel, "_selectionOnUpgrades")
                ? oakvale.AvailableUpgrades[(int)GameHarness.Field(panel, "_currentSelection")].Settings.Name : null;
            // Steps right at most 8 times until Fletcher is selected; each hold ends as soon as
            // the name or index changes, so one hold moves one entry.
            for (int i = 0; i < 8 && chosen() != "Fletcher"; i++)
            {
                string before = chosen() + GameHarness.Field(panel, "_currentSelection");
                h.HoldUntil(Buttons.DPadRight, () => chosen() + GameHarness.Field(panel, "_currentSelection") != before);
            }
            // A queues Fletcher and B closes the panel. After the turn ends, the assertions expect
            // two Levies with Oakvale on (1,1) and the Fletcher upgrade built.
            h.Press(Buttons.A);
            h.Press(Buttons.B);
            endTurn(h, m);
            Assert.Equal(new[] { "Oakvale", "Levy", "Levy" }, m.hex(1, 1).Occupants.Select(p => p.Name()));
            Assert.Contains(oakvale.Upgrades, u => u.Settings.Name == "Fletcher");
        }

        [Fact]
        public void TheAITakesItsTurnAttacksAndHandsTheTurnBack()
        {
            GameHarness h = GameHarness.Start();
            IngameSequence seq = startMap(h, "Campaigns/Tutorial", MenuSettings.FlowControl.TutorialCampaignMoveAndAttack);
            Map m = map(seq);
            // The archers and levy stand next to both undead stacks when the turn ends.
            List<Piece> bait = m.hex(0, 1).Occupants.ToList();
            // Moving the bait to (3,3) gives the AI a target for its turn.
            bait.ForEach(p => p.assignTo(m.hex(3, 3)));
            // RightShoulder ends the turn as in endTurn, but here the test waits for the AI's
            // attack rather than for the turn to return.
            h.Press(Buttons.RightShoulder);
            for (int i = 0; i < 600 && !m.AIRace().isAttacking; i++)
            {
                h.Frames(1);
            }
            // A skips the dice as in the attack test; then up to 6000 frames are allowed for the
            // AI to finish and hand the turn back.
            h.Press(Buttons.A);
            for (int i = 0; i < 6000 && m.WhosTurn != m.HumanRace(); i++)
            {
                h.Frames(1);
            }
            Assert.Same(m.HumanRace(), m.WhosTurn);
            Assert.Equal(1, m.TurnCount);
            Assert.Contains(bait, p => p.Health < p.Settings.Health);
        }

        [Fact]
        public void TheLeftTriggerZoomsTheMapInAndTheRightOneOutOnlyWhileHeld()
        {
            GameHarness h = GameHarness.Start();
            IngameSequence seq = startMap(h, "Campaigns/Tutorial", MenuSettings.FlowControl.TutorialCampaignMoveAndAttack);
            Func<float> scale = () => (float)GameHarness.Field(GameHarness.Field(seq, "_mapRenderer"), "_scale");
            float resting = scale();
            h.Frames(5);
            // Five idle frames leave the scale unchanged, so any zoom comes only from the
            // triggers.
            Assert.Equal(resting, scale());
            h.Hold(Buttons.LeftTrigger, 5);
            float zoomed = scale();
            Assert.True(zoomed > resting);
            // Three frames of the right trigger must bring the scale below the zoomed value,
            // though not necessarily below resting.
            h.Hold(Buttons.RightTrigger, 3);
            Assert.True(scale() < zoomed);
        }

        private static Map map(IGuiSequence seq)
        {
            // Every map lookup in these tests goes through the sequence's private _campaign field.
            return ((Campaign)GameHarness.Field(seq, "_campaign")).CurrentMap;
        }

        /// <summary>Puts a map of a campaign on screen as the map menu does.</summary>
        private static IngameSequence startMap(GameHarness h, string campaign, MenuSettings.FlowControl flow)
        {
            IngameSequence seq = new IngameSequence(flow, new Campaign(campaign, h.Game.Content));
            h.Sequence = seq;
            // Three frames are run so the new sequence has been updated before the first press.
            h.Frames(3);
            return seq;
        }

        /// <summary>
        /// On the first tutorial map, after a turn, the spearmen at (1,0) attack an undead piece
        /// put at (2,0); returns that piece.
        /// </summary>
        private static Piece spearmenAttack(GameHarness h, out IngameSequence seq)
        {
            seq = startMap(h, "Campaigns/Tutorial", MenuSettings.FlowControl.TutorialCampaignMoveAndAttack);
            Map m = map(seq);
            endTurn(h, m);
            // The first undead piece that is not a settlement is moved to (2,0), beside the
            // spearmen at (1,0), so they can attack it without moving.
            Piece zombie = m.AIRace().Piece.First(p => !p.IsSettlement);
            zombie.assignTo(m.hex(2, 0));
            // Two buttons for the voice-over's lines, select the spearmen, one for its next line.
            h.Press(Buttons.B);
            h.Press(Buttons.B);
            h.Press(Buttons.A);
            h.Press(Buttons.A);
            cursorTo(h, 2, 0);
            // A at (2,0) starts the attack; callers then find the human race attacking.
            h.Press(Buttons.A);
            return zombie;
        }

        private static void endTurn(GameHarness h, Map m)
        {
            h.Press(Buttons.RightShoulder);
            // Waits up to 3000 frames for the other races' turns to pass, then three more frames
            // before checking that the turn is Blue's again.
            for (int i = 0; i < 3000 && m.WhosTurn != m.HumanRace(); i++)
            {
                h.Frames(1);
            }
            h.Frames(3);
            Assert.Same(m.HumanRace(), m.WhosTurn);
        }

        /// <summary>
        /// The options screen moves once more for a direction held over its 0.2 s repeat, so the
        /// tap follows a repeat check.
        /// </summary>
        private static void tapBetweenRepeats(GameHarness h, Buttons button)
        {
            // _lastUpdateTime changes each time the screen makes its repeat check. Waiting up to
            // 60 frames for a change puts the tap just after a check, so it is released before the
            // next one.
            object last = GameHarness.Field(h.Sequence, "_lastUpdateTime");
            for (int i = 0; i < 60 && GameHarness.Field(h.Sequence, "_lastUpdateTime").Equals(last); i++)
            {
                h.Frames(1);
            }
            h.Press(button);
        }

        /// <summary>Steps the map cursor with the D-pad; sideways steps keep the row.</summary>
        private static void cursorTo(GameHarness h, int x, int y)
        {
            object renderer = GameHarness.Field(h.Sequence, "_mapRenderer");
            // The cursor is stored per race, so the entries of the race whose turn it is are read.
            Race race = map(h.Sequence).WhosTurn;
            Func<int> cx = () => ((Dictionary<Race, int>)GameHarness.Field(renderer, "_x"))[race];
            Func<int> cy = () => ((Dictionary<Race, int>)GameHarness.Field(renderer, "_y"))[race];
            // Each hold ends as soon as the coordinate changes, so one hold moves one hex; these
            // loops have no frame cap of their own.
            while (cx() != x)
            {
                int from = cx();
                h.HoldUntil(from < x ? Buttons.DPadRight : Buttons.DPadLeft, () => cx() != from);
            }
            while (cy() != y)
            {
                int from = cy();
                h.HoldUntil(from < y ? Buttons.DPadDown : Buttons.DPadUp, () => cy() != from);
            }
        }
    }
}

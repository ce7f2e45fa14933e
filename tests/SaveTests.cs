/*
 * Drives the game through the pad harness to check that options, games in progress, won campaign
 * maps and unplaced pieces survive a save and a later load. Most tests start the game once with
 * storage not kept, change or save something, then start again with storage kept and check what
 * was read back. Shared helpers sign in, open the first main campaign map and save from the
 * in-game menu, while test state is read through GameHarness.Field on named private fields. The
 * constructor and Dispose switch trial mode off and back on around each test.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using StackGameSettings;
using StackGui;
using StackLog;
using Xunit;

namespace StackTests
{
    public class SaveTests : IDisposable
    {
        public SaveTests()
        {
            // Saving and loading in game are shut in trial mode; only a test turns it off.
            Guide.IsTrialMode = false;
        }

        public void Dispose()
        {
            // xUnit disposes the class instance after each test, so trial mode is off only while a
            // test runs and is on again for whatever runs next.
            Guide.IsTrialMode = true;
        }

        private static string storage
        {
            // Save files are searched under this folder; if XDG_DATA_HOME is unset, Path.Combine
            // receives null and throws.
            get { return Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "StackStorage"); }
        }

        /// <summary>A start of the game, signed in through Change Profile, back at the main menu.</summary>
        private static GameHarness signedInAtMainMenu(bool keepStorage)
        {
            // keepStorage is false for each test's first start and true for the restart that must
            // find what the first start wrote.
            GameHarness h = GameHarness.Start(keepStorage);
            h.Press(Buttons.Start);
            h.Choose("Change Profile");
            // Fails early if Change Profile left no storage device, since every later save and
            // load in these tests needs one.
            Assert.True(StorageManager.Instance().HasStorageDevice());
            h.Press(Buttons.B);
            Assert.IsType<MainMenuSequence>(h.Sequence);
            return h;
        }

        private static Map playFirstMainCampaignMap(GameHarness h)
        {
            h.Choose("New Campaign");
            h.Choose("Main Campaign");
            h.Choose("Investigation");
            // Ten frames let the chosen map open before the sequence type is checked.
            h.Frames(10);
            Assert.IsType<IngameSequence>(h.Sequence);
            return ((Campaign)GameHarness.Field(h.Sequence, "_campaign")).CurrentMap;
        }

        private static void saveFromTheIngameMenu(GameHarness h)
        {
            h.Press(Buttons.Start);
            object menu = Assert.IsType<IngameMenuControl>(GameHarness.Field(h.Sequence, "_activeControl"));
            // DPadDown is held until the menu's mode reads Save, so the helper does not depend on
            // how many entries lie above Save.
            h.HoldUntil(Buttons.DPadDown, () => GameHarness.Field(menu, "_mode").ToString() == "Save");
            h.Press(Buttons.A);
            Assert.Equal("ConfirmGameSaved", GameHarness.Field(menu, "_mode").ToString());
        }

        [Fact]
        public void OptionsAreWrittenAndReadBackAtTheNextStart()
        {
            GameHarness h = signedInAtMainMenu(false);
            float before = SoundManager.Instance().SfxVolume();
            h.Choose("Options");
            h.Press(Buttons.DPadLeft);
            float changed = SoundManager.Instance().SfxVolume();
            h.Press(Buttons.A);
            Assert.NotEqual(before, changed);
            // Puts the in-memory volume back, so the check after the restart passes only if the
            // changed value was read from storage.
            SoundManager.Instance().SfxVolume(before);

            signedInAtMainMenu(true);
            Assert.Equal(changed, SoundManager.Instance().SfxVolume());
        }

        [Fact]
        public void AGameInProgressIsSavedAndLoaded()
        {
            GameHarness h = signedInAtMainMenu(false);
            Map map = playFirstMainCampaignMap(h);
            h.Press(Buttons.RightShoulder, 120);
            int turn = map.TurnCount;
            int gold = map.HumanRace().Gold;
            saveFromTheIngameMenu(h);
            // Exactly one .sav file must exist before the copies are made.
            string saved = Assert.Single(Directory.GetFiles(storage, "*.sav", SearchOption.AllDirectories));
            // Twelve copies (i from 10 to 21) give the load list enough entries that scrolling
            // down raises _startDisplay above zero; they are identical, so any entry chosen loads
            // the same turn and gold.
            for (int i = 10; i < 22; i++)
            {
                File.Copy(saved, Path.Combine(Path.GetDirectoryName(saved), "HordeOfTheDamned-200001" + i + "T000000.sav"));
            }

            h = signedInAtMainMenu(true);
            h.Choose("Load Game");
            Assert.IsType<ChooseSavedGameSequence>(h.Sequence);
            // Ten frames after A let the chosen save load into an in-game sequence.
            h.Press(Buttons.A, 10);
            Assert.IsType<IngameSequence>(h.Sequence);
            Map loaded = ((Campaign)GameHarness.Field(h.Sequence, "_campaign")).CurrentMap;
            Assert.Equal(turn, loaded.TurnCount);
            Assert.Equal(gold, loaded.HumanRace().Gold);

            // The in-game load list, scrolled down, left and opened again, shows its selection.
            h.Press(Buttons.Start);
            object menu = GameHarness.Field(h.Sequence, "_activeControl");
            h.HoldUntil(Buttons.DPadDown, () => GameHarness.Field(menu, "_mode").ToString() == "Load");
            h.Press(Buttons.A);
            object list = GameHarness.Field(menu, "_savedGameControl");
            h.HoldUntil(Buttons.DPadDown, () => (int)GameHarness.Field(list, "_startDisplay") > 0);
            h.Press(Buttons.B);
            h.Press(Buttons.A);
            Assert.Equal("ChooseSavedGame", GameHarness.Field(menu, "_mode").ToString());
            int selected = (int)GameHarness.Field(list, "_currentSelection");
            // _endDisplay is exclusive, so the selection must lie from _startDisplay to
            // _endDisplay - 1; with start 3 and end 8, entries 3 through 7 are visible.
            Assert.InRange(selected, (int)GameHarness.Field(list, "_startDisplay"), (int)GameHarness.Field(list, "_endDisplay") - 1);
        }

        [Fact]
        public void ContinueResumesTheNewestSave()
        {
            GameHarness h = signedInAtMainMenu(false);
            Map map = playFirstMainCampaignMap(h);
            saveFromTheIngameMenu(h);
            // Up on the saved confirmation does not step into the abandon confirmation.
            IngameMenuControl menu = (IngameMenuControl)GameHarness.Field(h.Sequence, "_activeControl");
            // The menu is called directly with DPadUp down in the current state and no buttons in
            // the previous state, so Up counts as a fresh press on this frame.
            menu.ProcessGamePadState(new Microsoft.Xna.Framework.GameTime(TimeSpan.FromHours(1), TimeSpan.Zero),
                new GamePadState(Microsoft.Xna.Framework.Vector2.Zero, Microsoft.Xna.Framework.Vector2.Zero, 0, 0, Buttons.DPadUp), new GamePadState());
            h.Press(Buttons.A);
            Assert.Equal("ReturnToGame", GameHarness.Field(menu, "_mode").ToString());
            // wantsToQuit stays false only if A returned to the game rather than confirming an
            // abandon.
            Assert.False(map.HumanRace().wantsToQuit);

            h = signedInAtMainMenu(true);
            h.Choose("Continue");
            h.Frames(10);
            Assert.IsType<IngameSequence>(h.Sequence);
            // The gold of the map saved in the first start must match the gold of the map that
            // Continue opens.
            Assert.Equal(map.HumanRace().Gold, ((Campaign)GameHarness.Field(h.Sequence, "_campaign")).CurrentMap.HumanRace().Gold);
        }

        [Fact]
        public void AWonCampaignMapIsAutosavedAndResumesInTheMenus()
        {
            GameHarness h = signedInAtMainMenu(false);
            Map map = playFirstMainCampaignMap(h);
            // Marks the human side as winner and runs the win check at once, without playing the
            // map out.
            map.HumanRace().setHasWon();
            map.checkForWin();
            // Up to 40 presses of A, ten frames each, step through the screens after the win; the
            // limit makes a stuck flow fail at the assert below instead of looping forever.
            for (int i = 0; i < 40 && !(h.Sequence is ChooseCampaignMapSequence); i++)
            {
                h.Press(Buttons.A, 10);
            }
            Assert.IsType<ChooseCampaignMapSequence>(h.Sequence);
            Assert.Single(Directory.GetFiles(storage, "autosave.sav", SearchOption.AllDirectories));

            h = signedInAtMainMenu(true);
            h.Choose("Continue");
            // Continue after a won map resumes at the campaign map choice rather than inside a
            // map.
            Assert.IsType<ChooseCampaignMapSequence>(h.Sequence);
            h.Choose("Swift Defense");
            h.Frames(10);
            Assert.IsType<IngameSequence>(h.Sequence);
        }

        [Fact]
        public void ASideWithPiecesStillToPlaceIsSavedAndLoaded()
        {
            // Nothing here touches storage: the save round trip goes through a SaveGameData object
            // held in memory.
            GameHarness h = GameHarness.Start();
            Campaign campaign = new Campaign("Campaigns/Tutorial", h.Game.Content);
            // The tutorial step for building new pieces leaves the human side with pieces still to
            // place, as the next assert requires.
            campaign.setMapOnFlow(MenuSettings.FlowControl.TutorialCampaignBuildNewPieces, h.Game.Content);
            Race human = campaign.CurrentMap.HumanRace();
            Assert.NotEmpty(human.toBePlacedPieces());
            SaveGameData save = new SaveGameData();
            campaign.populateSaveGame(save);
            Assert.NotEmpty(save.Race.SelectMany(r => r.ToBePlacedPiece));

            Campaign loadedCampaign;
            MenuSettings.FlowControl flow;
            Campaign.loadSavedGameCampaign(h.Game.Content, save, out loadedCampaign, out flow);
            Race loaded = loadedCampaign.CurrentMap.HumanRace();
            // Names are compared in order, so the loaded side must list its pieces still to place
            // in the same order.
            Assert.Equal(human.toBePlacedPieces().Select(p => p.Name()), loaded.toBePlacedPieces().Select(p => p.Name()));
            // Loaded pieces still to place must come back without a location.
            Assert.All(loaded.toBePlacedPieces(), p => Assert.Null(p.Location));
            Assert.Equal(human.Piece.Count, loaded.Piece.Count);
        }
    }
}

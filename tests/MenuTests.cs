/*
 * Drives the real game through its menus with the shared harness, starting each test from a fresh
 * title screen and pressing Start to reach the main menu. Each test then picks options by their
 * text, sends pad presses, and reads the active screen's type or private fields through reflection
 * to check where navigation led.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StackGui;
using StackLog;
using Xunit;

namespace StackTests
{
    public class MenuTests
    {
        /// <summary>
        /// Start gives a fresh storage folder and nobody signed in, so every test that uses this
        /// begins from the same state.
        /// </summary>
        private static GameHarness atMainMenu()
        {
            GameHarness h = GameHarness.Start();
            h.Press(Buttons.Start);
            Assert.IsType<MainMenuSequence>(h.Sequence);
            return h;
        }

        [Theory]
        [InlineData("How To Play", typeof(HowToPlaySequence), Buttons.B)]
        [InlineData("Controls", typeof(ShowControllerSequence), Buttons.DPadLeft)]
        [InlineData("Credits", typeof(ShowCreditsSequence), Buttons.DPadLeft)]
        [InlineData("Options", typeof(OptionsMenuSequence), Buttons.B)]
        [InlineData("Change Profile", typeof(ChangeProfileSequence), Buttons.B)]
        [InlineData("Unlock Full Game", typeof(PurchaseGameSequence), Buttons.B)]
        [InlineData("Exit", typeof(ExitGameSequence), Buttons.B)]
        [InlineData("New Campaign", typeof(ChooseCampaignSequence), Buttons.B)]
        public void MainMenuReachesEachScreenAndBack(string option, Type screen, Buttons back)
        {
            GameHarness h = atMainMenu();
            h.Choose(option);
            Assert.IsType(screen, h.Sequence);
            h.Frames(5);
            // Some screens close with B and others with D-pad left, as the data rows give. The
            // button is held for 15 frames, then two more frames run before the check.
            h.Hold(back, 15);
            Assert.IsType<MainMenuSequence>(h.Sequence);
        }

        [Fact]
        public void ChooseSavedGameOpensAnEmptyListOnceSignedIn()
        {
            GameHarness h = atMainMenu();
            h.Choose("Load Game");
            // With nobody signed in, choosing Load Game leaves the main menu in place.
            Assert.IsType<MainMenuSequence>(h.Sequence);
            // The test expects that going into Change Profile and backing out with B lets Load
            // Game open its list.
            h.Choose("Change Profile");
            h.Press(Buttons.B);
            h.Choose("Load Game");
            Assert.IsType<ChooseSavedGameSequence>(h.Sequence);
            h.Frames(5);
            h.Press(Buttons.B);
            Assert.IsType<MainMenuSequence>(h.Sequence);
        }

        [Fact]
        public void HowToPlayTurnsItsNinePages()
        {
            GameHarness h = atMainMenu();
            h.Choose("How To Play");
            // Eleven presses against pages 0 to 8: the check passes only if the two extra presses
            // leave the index on the last page.
            for (int page = 1; page < 12; page++)
            {
                h.Press(Buttons.A);
            }
            Assert.Equal(8, (int)GameHarness.Field(h.Sequence, "_screen"));
        }

        [Fact]
        public void OptionsChangesAVolumeAndKeepsIt()
        {
            GameHarness h = atMainMenu();
            h.Choose("Options");
            float before = SoundManager.Instance().SfxVolume();
            // A tap that meets the screen's 0.2 s repeat check steps once.
            OptionsDataControl control = (OptionsDataControl)GameHarness.Field(h.Sequence, "_control");
            GamePadState left = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.DPadLeft);
            // A total time of one hour puts the tap far beyond any earlier step, so the repeat
            // check passes on the first call.
            TimeSpan later = TimeSpan.FromHours(1);
            control.ProcessGamePadState(new GameTime(later, TimeSpan.Zero), left, new GamePadState());
            // This call comes 0.05 s later with the two states swapped and stands for the release.
            // The check for a single 0.1 drop shows that the release adds no second step.
            control.ProcessGamePadState(new GameTime(later + TimeSpan.FromSeconds(0.05), TimeSpan.Zero), new GamePadState(), left);
            float after = SoundManager.Instance().SfxVolume();
            Assert.Equal(before - 0.1f, after, 3);
            // Pressing A on the options screen returns to the main menu, and the new volume must
            // survive the move.
            h.Press(Buttons.A);
            Assert.IsType<MainMenuSequence>(h.Sequence);
            Assert.Equal(after, SoundManager.Instance().SfxVolume());
        }

        [Fact]
        public void ExitConfirmedEndsTheRun()
        {
            GameHarness h = atMainMenu();
            h.Choose("Exit");
            // Exit opens a confirmation menu, and Yes is picked from it the same way as from the
            // main menu.
            h.Choose("Yes");
            Assert.IsType<ExitGameConfirmedSequence>(h.Sequence);
            h.Frames(2);
            Assert.True(h.ExitRequested);
        }
    }
}

using Microsoft.Xna.Framework.Input;
using StackGui;
using Xunit;

namespace StackTests
{
    public class StartTests
    {
        [Fact]
        public void StartOnThePadLeadsFromTheTitleToTheMainMenu()
        {
            GameHarness h = GameHarness.Start();
            Assert.IsType<StartButtonSequence>(h.Sequence);
            h.Press(Buttons.Start);
            Assert.IsType<MainMenuSequence>(h.Sequence);
        }
    }
}

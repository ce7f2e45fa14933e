/*
 * Checks the first screens: Start on the pad leads from the title to the main menu while the title
 * fades out over the menu. The test reads the sequencer's fade colour, slide rectangle and both
 * render targets, draws one frame, and compares sampled back-buffer pixels with a blend of the two
 * targets. It then checks that the menu's help background covers its text.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
            h.Press(Buttons.Start, 6);
            Assert.IsType<MainMenuSequence>(h.Sequence);

            // The title fades out over the menu: each pixel mixes the two by the fade's alpha.
            GuiSequencer sequencer = h.Game.Sequencer;
            // The fade's alpha in 0..1 comes from the byte alpha of the previous sequence colour;
            // the range 0.5 to 0.95 means the title is still mostly visible.
            float alpha = ((Color)GameHarness.Field(sequencer, "_previousSequenceColor")).A / 255f;
            Rectangle slid = (Rectangle)GameHarness.Field(sequencer, "_previousSequenceTarget");
            Assert.InRange(alpha, 0.5f, 0.95f);
            sequencer.Draw(new GameTime(), new SpriteBatch(h.Game.GraphicsDevice));
            Color[] shown = new Color[slid.Width * slid.Height];
            h.Game.GraphicsDevice.GetBackBufferData(shown);
            Color[] title = new Color[shown.Length], menu = new Color[shown.Length];
            ((RenderTarget2D)GameHarness.Field(sequencer, "_previousSequenceTexture")).GetData(title);
            ((RenderTarget2D)GameHarness.Field(sequencer, "_currentSequenceTexture")).GetData(menu);
            // Every ninth pixel in each direction is sampled to keep the loop short.
            for (int y = 0; y < slid.Height; y += 9)
                for (int x = slid.X; x < slid.Width; x += 9)
                {
                    // The back buffer is read as rows of slid.Width pixels; the title texture is
                    // shifted by slid.X, hence title[i - slid.X].
                    int i = y * slid.Width + x;
                    // Lerp by alpha: with alpha 0.8, a menu channel of 0 and a title channel of 1
                    // blend to 0.8; the 0.03 tolerance allows for rounding to bytes.
                    Vector3 mixed = Vector3.Lerp(menu[i].ToVector3(), title[i - slid.X].ToVector3(), alpha);
                    Assert.InRange(Vector3.Distance(mixed, shown[i].ToVector3()), 0f, 0.03f);
                }

            // The menu's help background reaches below its help text.
            object help = GameHarness.Field(GameHarness.Field(h.Sequence, "_menu"), "_microHelp");
            Rectangle background = (Rectangle)GameHarness.Field(help, "_microhelpbackgroundRect");
            // Each text component's bottom, Y plus height, must not pass the background's bottom
            // edge.
            Assert.All((List<MicroHelpControl.TextComponent>)GameHarness.Field(help, "_components"),
                c => Assert.True(c._position.Y + c._height <= background.Bottom));
        }
    }
}

/*
 * Drives the mod end to end through the Play helper: the load log, the four settings, the collect
 * button that right-clicking a container adds, its hover colour, a click that pours water,
 * closing, and the debug output. Results are read back as button texts and palettes, as
 * millilitres of items picked by their index in the loaded shop, and as captured output. Settings
 * are static and shared by every test, so any test that flips one restores it in a finally block.
 */
using System.Linq;
using Xunit;
using static RenderHandler.ColorPalette;

namespace DorbeZo.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoadingLogsTheSettingsAndTheFivePatches()
        {
            Assert.Contains("選單上的水：Ghostwater；掛上 5 個攔截", Play.LoadLog);
            Assert.DoesNotContain("WARNING", Play.LoadLog);
        }

        [Fact]
        public void SettingsHoldFourSwitchesThatPickTheButtons()
        {
            var entries = ModConfig.For(CollectAllWaterMod.ModId).Entries;
            Assert.Equal(new[] { "Right-click menu" }, entries.Select(e => e.Section).Distinct());
            // Only the first switch is on by default, which is why the other tests see a single
            // Ghost Water button.
            Assert.Equal(new[] { true, false, false, false }, entries.Select(e => e.Value));
            Assert.Equal(new[] { "Collect Ghost Water", "Collect Base Water", "Collect High-Quality Water", "Collect Pure Water" },
                entries.Select(e => e.Label()));
            Assert.Contains("all Pure Water from your moisture farms", entries[3].Tip());

            var jug = Play.Shop()[0];
            Play.Set("CollectGhostwater", false);
            Play.Set("CollectPureWater", true);
            try
            {
                // With Ghost Water off and Pure Water on, the jug's only collect button is the
                // Pure one.
                Assert.Equal(new[] { "Inspect", "Empty", "Collect Pure Water (400ml)" }, Play.Column(Play.Open(jug)).Select(b => b.Text));
            }
            finally
            {
                Play.Set("CollectGhostwater", true);
                Play.Set("CollectPureWater", false);
            }
        }

        [Fact]
        public void RightClickOnAnOwnedContainerAddsACollectButton()
        {
            // All three are White, so each button starts enabled and not hovered.
            Assert.Equal(new[] { ("Inspect", White), ("Empty", White), ("Collect Ghost Water (3100ml)", White) },
                Play.Column(Play.Open(Play.Shop()[0])));
        }

        [Fact]
        public void HoverPaintsTheButtonAndLeavingPaintsItBack()
        {
            var menu = Play.Open(Play.Shop()[0]);
            menu.Hover(Play.Button(menu, 2));
            Assert.Equal(Yellow, Play.Column(menu)[2].Palette);
            menu.Hover(null);
            Assert.Equal(White, Play.Column(menu)[2].Palette);
        }

        [Fact]
        public void ClickPoursTheFullestFarmsFirstUntilTheTargetIsFull()
        {
            var items = Play.Shop();
            var menu = Play.Open(items[0]);
            var log = Play.Click(menu, 2);
            Assert.False(menu.IsOpen);
            // The jug goes from 200 to 3000 ml, so 2800 ml moved: 1500, then 900, then 400 of the
            // 700, and the 3100 available less 2800 leaves 300.
            Assert.Equal(3000, Play.Ml(items[0]));
            // The pitcher (1500) and the 900 bottle empty, the 700 bottle keeps what didn't fit
            Assert.Equal(new[] { 0, 300, 0 }, new[] { items[2], items[4], items[6] }.Select(Play.Ml));
            Assert.Contains("♪ water filter", log);
            Assert.DoesNotContain("♪ pour water", log);

            Play.Set("CollectPureWater", true);
            try
            {
                // With Pure Water also on, the Pure button is index 3, after the Ghost Water
                // button.
                log = Play.Click(Play.Open(items[21]), 3);
            }
            finally
            {
                Play.Set("CollectPureWater", false);
            }

            Assert.Equal(400, Play.Ml(items[21]));
            Assert.Contains("♪ pour water", log);
        }

        [Fact]
        public void ClosingPutsTheGamesColumnBack()
        {
            var menu = Play.Open(Play.Shop()[0]);
            menu.Stop(true);
            // Stop removes the added button, leaving only the two that the stub itself builds.
            Assert.Equal(new[] { "Inspect", "Empty" }, Play.Column(menu).Select(b => b.Text));
        }

        [Fact]
        public void DebugFileLogsTheScanAndTheMenu()
        {
            var items = Play.Shop();
            // Only output written while Open runs is captured, so each checked line comes from
            // opening the menu.
            var log = Play.Capture(() => Play.Open(items[0]));
            Assert.Contains("#4 損壞", log);
            Assert.Contains("#5 容器 water_bottle 不是自己的", log);
            Assert.Contains("#8 在販賣噴泉裡", log);
            Assert.Contains("右鍵 water_jug（200 ml）：Ghostwater 3 台 3100 ml", log);
        }
    }
}

/*
 * Pins the rules one at a time: which farms and targets count, when a button is disabled, a click
 * right after opening, a menu of unexpected shape, and the Rules helpers for labels, millilitres,
 * fullness and source order. The first half goes through Play and shop indices. The second half
 * calls Rules and WaterSources directly with hand-made values and restores the static settings and
 * name table it touches.
 */
using System.Linq;
using System.Reflection;
using Xunit;
using static RenderHandler.ColorPalette;

namespace DorbeZo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FarmsThatDontCount()
        {
            var items = Play.Shop();
            // Beside the broken farm, the container not owned and the fountain's farm, the clicked container's own
            Assert.Equal("Collect Ghost Water (2200ml)", Play.Column(Play.Open(items[2]))[2].Text);
        }

        [Fact]
        public void ButtonsAreDisabledWhenFullOrDry()
        {
            var items = Play.Shop();
            var full = Play.Open(items[16]);
            // Gray is the disabled colour: a full target still gets the button, but the button
            // cannot pour.
            Assert.Equal(("Collect Ghost Water (3100ml)", Gray), Play.Column(full)[2]);
            // A disabled button does nothing; the game's own buttons still do their own thing
            Assert.Equal("", Play.Click(full, 2));
            Assert.True(full.IsOpen);
            Assert.Contains("♪ splash", Play.Click(full, 1));
            Assert.Equal(0, Play.Ml(items[16]));

            Play.Set("CollectBasewater", true);
            try
            {
                // The Base Water button is switched on, but with no Base Water found it shows 0ml
                // and is disabled as well.
                Assert.Equal(("Collect Base Water (0ml)", Gray), Play.Column(Play.Open(items[0]))[3]);
            }
            finally
            {
                Play.Set("CollectBasewater", false);
            }
        }

        [Fact]
        public void ItemsThatAreNoTargetGetNoButton()
        {
            var items = Play.Shop();
            // Not owned, a drain, a faucet, a wine container whose liquid can't change, no water container
            foreach (var i in new[] { 17, 18, 19, 20, 22 })
            {
                Assert.DoesNotContain(Play.Column(Play.Open(items[i])), b => b.Text.StartsWith("Collect"));
            }

            Assert.Contains(Play.Column(Play.Open(items[21])), b => b.Text.StartsWith("Collect"));
        }

        [Fact]
        public void AClickRightAfterTheMenuOpensIsIgnored()
        {
            var items = Play.Shop();
            var menu = Play.Open(items[0]);
            // menu.Click is called straight after Open, unlike the Play.Click used elsewhere, so
            // nothing pours and the menu stays open.
            var log = Play.Capture(() => menu.Click(Play.Button(menu, 2)));
            Assert.Contains("剛按下右鍵就放開", log);
            Assert.True(menu.IsOpen);
            Assert.Equal(200, Play.Ml(items[0]));
        }

        [Fact]
        public void AMenuThatIsNotOneColumnOfTextGetsOneWarningAndNoButton()
        {
            var menu = Play.Open(Play.Shop()[0]);
            var log = Play.Capture(() =>
            {
                // Two columns, then one column with a slot in it
                for (var i = 0; i < 2; i++)
                {
                    // With i = 0 the grid is 2 by 1 and holds two texts; with i = 1 it is 1 by 2
                    // and its second cell is a slot. The grid must be left in place either way.
                    var grid = new GridPixelElement(2 - i, 1 + i);
                    grid.Attach(new RichTextElement(true));
                    grid.Attach(i == 0 ? new RichTextElement(true) : new GameSlotInventory());
                    var window = new PixelWindow();
                    window.Attach(grid);
                    // The private field and method are reached by name, so renaming either in
                    // ItemContextHandler breaks this test.
                    typeof(ItemContextHandler).GetField("contextWindow", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, window);
                    typeof(ItemContextHandler).GetMethod("EqualizeButtonWidths", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, null);
                    Assert.Same(grid, menu.Window.childElement);
                }
            });
            // Two bad layouts give exactly one WARNING line, so the warning is given once, not
            // once per call.
            Assert.Contains("右鍵選單的結構和預期的不同", Assert.Single(log.Split('\n'), l => l.Contains("WARNING")));
        }

        [Fact]
        public void LabelFallsBackToTheDefault()
        {
            // A name is trimmed and a blank one becomes "?". A format with no placeholder, or with
            // one past {1}, falls back to the English default.
            Assert.Equal("Sammle Pure: 5", Rules.Label("Sammle {0}: {1}", " Pure ", 5));
            Assert.Equal("Collect ? (5ml)", Rules.Label("Collect {0} ({1}ml)", "  ", 5));
            Assert.Equal("Collect Pure (5ml)", Rules.Label("button", "Pure", 5));
            Assert.Equal("Collect Pure (5ml)", Rules.Label("Sammle {2}", "Pure", 5));
        }

        [Fact]
        public void MlAndFullAtTheirEdges()
        {
            // ToMl clamps -1000 parts to 0, floors 2999 to 2 at 1000 parts a ml, and clamps
            // long.MaxValue to int.MaxValue. IsFull turns false between 999 and 1000.
            Assert.Equal(0, Rules.ToMl(-1000));
            Assert.Equal(2, Rules.ToMl(2999));
            Assert.Equal(int.MaxValue, Rules.ToMl(long.MaxValue));
            Assert.True(Rules.IsFull(999));
            Assert.False(Rules.IsFull(1000));
        }

        [Fact]
        public void FullestFirstDropsEmptySourcesAndKeepsTies()
        {
            // Amounts of 0 or less are dropped and the rest go largest first, while a and b, tied
            // at 5, keep their input order.
            Assert.Equal(new[] { "c", "a", "b" },
                Rules.FullestFirst(new[] { ("a", 5L), ("empty", 0L), ("b", 5L), ("negative", -1L), ("c", 9L) }));
        }

        [Fact]
        public void WaterNameFallsBackToTheGradeId()
        {
            var grade = Rules.Grades[0];
            var name = LocHelper.Mechanics[grade.NameKey];
            try
            {
                // Missing, untranslated and blank names all fall back to the grade id
                // "Ghostwater", even though the stub's lookup hands back the key itself when the
                // key is missing.
                LocHelper.Mechanics.Remove(grade.NameKey);
                Assert.Equal("Ghostwater", WaterSources.WaterName(grade));
                LocHelper.Mechanics[grade.NameKey] = "Translation Error: " + grade.NameKey;
                Assert.Equal("Ghostwater", WaterSources.WaterName(grade));
                LocHelper.Mechanics[grade.NameKey] = " ";
                Assert.Equal("Ghostwater", WaterSources.WaterName(grade));
            }
            finally
            {
                LocHelper.Mechanics[grade.NameKey] = name;
            }
        }
    }
}

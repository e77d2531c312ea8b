using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The mod patches once per process and keeps static state: one load for the run, one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeZo.Tests
{
    /// <summary>
    /// Loads the mod from the test folder once, as the game does, with a debug file beside it, and plays the
    /// stand-in game as a player would.
    /// </summary>
    internal static class Play
    {
        internal static readonly string LoadLog;

        static Play()
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "debug"), "");
            LoadLog = Capture(() => ModLoader.Load(AppContext.BaseDirectory));
        }

        // The example shop, in its file's order
        internal static List<GameItem> Shop() =>
            EmporiumEntry.Load(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "shop.txt"))).Select(x => x.Item).ToList();

        internal static string Capture(Action action)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }

            return log.ToString();
        }

        internal static ItemContextHandler Open(GameItem item)
        {
            var menu = new ItemContextHandler();
            menu.Open(item);
            return menu;
        }

        internal static List<(string Text, RenderHandler.ColorPalette Palette)> Column(ItemContextHandler menu) =>
            menu.Column.Select(b => (b.text, b.palette)).ToList();

        internal static RichTextElement Button(ItemContextHandler menu, int index) => menu.Column[index];

        // A click a moment after the menu opened, with the mouse moved onto the button
        internal static string Click(ItemContextHandler menu, int index)
        {
            Time.unscaledTime += 1f;
            Input.mousePosition = new Vector3(Input.mousePosition.x + 10f, Input.mousePosition.y, 0f);
            return Capture(() => menu.Click(Button(menu, index)));
        }

        internal static void Set(string key, bool on) =>
            ModConfig.For(CollectAllWaterMod.ModId).Entries.Single(e => e.Key == key).Value = on;

        internal static int Ml(GameItem item) => WaterHelper.GetCurrentCapacityML(item);
    }
}

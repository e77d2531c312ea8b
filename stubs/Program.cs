// Stand-in for the game, which can't be had here: the short host program that does the game's part. It loads the mod
// from its folder, builds a shop from a text file and takes typed commands; see README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Game <mod folder> <shop file>");
            return 2;
        }

        var clock = Stopwatch.StartNew();
        ModLoader.Load(args[0]);
        var items = EmporiumEntry.Load(File.ReadAllLines(args[1]));
        var menu = new ItemContextHandler();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Unity advances Time.unscaledTime itself, and code cannot set it there; this host
            // writes it before each command as the seconds since startup, so time moves only
            // between typed lines.
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                Run(words, items, menu);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }

        return 0;
    }

    private static void Run(string[] words, List<(GameItem Item, int Depth)> items, ItemContextHandler menu)
    {
        switch (words[0])
        {
            case "items":
                var fountain = EmporiumEntry.Instance.vendingFountainElement;
                var inFountain = fountain == null ? new List<GameItem>() : GraphUtils.FindAllChildrenType<GameItem>(fountain, null, null);
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i].Item;
                    var capacity = item.GetTagReadonly("LIQUID_CONTAINER_CAPACITY");
                    Console.WriteLine($"{i,3} {new string(' ', 2 * items[i].Depth)}{item.identifier} {item.outputQuality}" +
                        (capacity == null ? "" : $"{WaterHelper.GetCurrentCapacityML(item)}/{capacity.GetInt() / WaterHelper.PartsPerMl}ml") +
                        (inFountain.Contains(item) ? " (vending fountain)" : ""));
                }

                return;
            case "menu":
                menu.Open(items[Index(words, items.Count)].Item);
                break;
            case "hover" when words.Length == 1:
                var window = OpenWindow(menu).handler.transform.localPosition;
                // Unity's Input.mousePosition is read-only and follows the real pointer, while
                // this host writes it: 20 pixels left of and 20 above the window's corner, outside
                // the buttons, which are laid out rightward and downward from that corner.
                Input.mousePosition = new Vector3(window.x - 20f, window.y + 20f, 0f);
                menu.Hover(null);
                break;
            case "hover":
                menu.Hover(PointAt(menu, words));
                break;
            case "click":
                menu.Click(PointAt(menu, words));
                break;
            case "close":
                menu.Stop(true);
                break;
            case "settings":
                foreach (var e in ModConfig.All.Values.SelectMany(c => c.Entries))
                {
                    Console.WriteLine($"[{e.Section}] {e.Key} = {e.Value}: {e.Label()} ({e.Tip()})");
                }

                return;
            case "set" when words.Length == 3:
                ModConfig.All.Values.SelectMany(c => c.Entries).Single(e => e.Key == words[1]).Value = bool.Parse(words[2]);
                return;
            default:
                throw new FormatException("commands: items, menu N, hover [N], click N, close, settings, set KEY true|false");
        }

        if (menu.Window == null) return;
        Console.WriteLine(menu.IsOpen ? "menu:" : "menu closed, its column:");
        var column = menu.Column;
        for (var i = 0; i < column.Count; i++)
        {
            Console.WriteLine($"  {i}: {column[i].text} [{column[i].palette}]");
        }
    }

    // The mouse onto button N of the open menu
    private static RichTextElement PointAt(ItemContextHandler menu, string[] words)
    {
        var window = OpenWindow(menu).handler.transform.localPosition;
        var column = menu.Column;
        var button = column[Index(words, column.Count)];
        var at = button.handler.transform.localPosition;
        Input.mousePosition = new Vector3(window.x + at.x + button.widthPixels / 2f, window.y + at.y - GridPixelElement.RowHeight / 2f, 0f);
        return button;
    }

    private static PixelWindow OpenWindow(ItemContextHandler menu) =>
        menu.IsOpen ? menu.Window : throw new InvalidOperationException("no menu is open");

    private static int Index(string[] words, int count)
    {
        var i = words.Length == 2 ? int.Parse(words[1]) : -1;
        if (i < 0 || i >= count) throw new ArgumentException($"give a number from 0 to {count - 1}");
        return i;
    }
}

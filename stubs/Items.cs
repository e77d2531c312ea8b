// Stand-in for the game, which can't be had here: its items, water, shop and sounds. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class TagState
{
    private readonly int _value;

    internal TagState(int value)
    {
        _value = value;
    }

    public int GetInt() => _value;
}

public sealed class GameItem : PixelElement
{
    internal const int SlotCount = 4;

    public string identifier;
    public PixelWindow contentWindow;
    internal readonly Dictionary<string, TagState> tags = new Dictionary<string, TagState>();
    internal int liquid;
    internal bool owned = true;
    internal bool drain;
    internal bool faucet;
    internal bool liquidLocked;
    internal string outputQuality;

    internal GameItem(string identifier)
    {
        this.identifier = identifier;
    }

    public bool IsTag(string tag) => tags.ContainsKey(tag);

    public TagState GetTagReadonly(string tag) => tags.TryGetValue(tag, out var state) ? state : null;

    // The machine's window of slots is built when something is first put into one
    internal void PutInSlot(int index, GameItem item)
    {
        if (contentWindow == null)
        {
            var grid = new GridPixelElement(1, SlotCount);
            for (var i = 0; i < SlotCount; i++) grid.Attach(new GameSlotInventory());
            contentWindow = new PixelWindow();
            contentWindow.Attach(grid);
        }

        ((GameSlotInventory)MachineHelper.GetSlot(this, index)).childItem = item;
    }

    internal override IEnumerable<PixelElement> Children => contentWindow == null ? base.Children : new[] { contentWindow };
}

public sealed class GameSlotInventory : PixelElement
{
    public GameItem childItem;

    internal override IEnumerable<PixelElement> Children => childItem == null ? base.Children : new[] { childItem };
}

public sealed class EmporiumEntry
{
    public static EmporiumEntry Instance { get; private set; }

    public GameSlotInventory vendingFountainElement;
    private readonly List<GameItem> _floor = new List<GameItem>();

    // Every owned item: on the floor, and unless topOnly in their slots too; with the fountain's when asked
    public List<GameItem> GetAllOwnedItems(bool topOnly, bool includeFountain)
    {
        var all = topOnly
            ? new List<GameItem>(_floor)
            : _floor.SelectMany(x => GraphUtils.FindAllChildrenType<GameItem>(x, null, new List<GameItem> { x })).ToList();
        if (includeFountain && vendingFountainElement != null) GraphUtils.FindAllChildrenType(vendingFountainElement, null, all);
        return all.Where(GeneralHelper.IsItemOwned).ToList();
    }

    /// <summary>
    /// Builds the shop from its text: one item a line, "identifier word word=value ...". An item in a slot of the
    /// line above is indented under it as "N: identifier ..."; the item standing in the vending fountain is
    /// indented under a line "fountain". Returns every item with its depth, in the file's order.
    /// </summary>
    internal static List<(GameItem Item, int Depth)> Load(IEnumerable<string> lines)
    {
        var shop = new EmporiumEntry();
        var listed = new List<(GameItem, int)>();
        var open = new List<(int Indent, PixelElement Element)>();
        foreach (var raw in lines)
        {
            var line = raw.Split('#')[0].TrimEnd();
            if (line.Trim().Length == 0) continue;
            var indent = line.Length - line.TrimStart().Length;
            while (open.Count > 0 && open[open.Count - 1].Indent >= indent) open.RemoveAt(open.Count - 1);
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var parent = open.Count == 0 ? null : open[open.Count - 1].Element;
            if (parent == null && words[0] == "fountain")
            {
                shop.vendingFountainElement = new GameSlotInventory();
                open.Add((indent, shop.vendingFountainElement));
                continue;
            }

            var slot = words[0].EndsWith(":") ? int.Parse(words[0].TrimEnd(':')) : -1;
            var item = Parse(slot < 0 ? words : words.Skip(1).ToArray());
            if (parent == null) shop._floor.Add(item);
            else if (parent is GameSlotInventory fountain) fountain.childItem = item;
            else if (slot >= 0) ((GameItem)parent).PutInSlot(slot, item);
            else throw new FormatException("an item under another needs its slot, as \"2: " + line.Trim() + "\"");
            listed.Add((item, open.Count));
            open.Add((indent, item));
        }

        Instance = shop;
        return listed;
    }

    // capacity and water in ml; quality with "_" for spaces; notowned, broken, drain, faucet, wine, sealed
    private static GameItem Parse(string[] words)
    {
        var item = new GameItem(words[0]);
        foreach (var word in words.Skip(1))
        {
            var kv = word.Split('=', 2);
            switch (kv[0])
            {
                case "capacity":
                    item.tags["LIQUID_CONTAINER_TAG"] = new TagState(1);
                    item.tags["LIQUID_CONTAINER_CAPACITY"] = new TagState(int.Parse(kv[1]) * WaterHelper.PartsPerMl);
                    break;
                case "water": item.liquid = int.Parse(kv[1]) * WaterHelper.PartsPerMl; break;
                case "quality": item.outputQuality = kv[1].Replace('_', ' '); break;
                case "notowned": item.owned = false; break;
                case "broken": item.tags["BROKEN_MACHINE_TAG"] = new TagState(1); break;
                case "drain": item.drain = true; break;
                case "faucet": item.faucet = true; break;
                case "wine": item.tags["WINE_CONTAINER_TAG"] = new TagState(1); break;
                case "sealed": item.liquidLocked = true; break;
                default: throw new FormatException("unknown word in the shop file: " + word);
            }
        }

        return item;
    }
}

public static class GraphUtils
{
    // Every T below the element that passes the filter, added to the list given (a new one when null)
    public static List<T> FindAllChildrenType<T>(PixelElement element, Predicate<T> filter, List<T> into) where T : PixelElement
    {
        into = into ?? new List<T>();
        foreach (var child in element.Children)
        {
            if (child is T t && (filter == null || filter(t))) into.Add(t);
            FindAllChildrenType(child, filter, into);
        }

        return into;
    }
}

public static class MachineHelper
{
    public static PixelElement GetSlot(GameItem machine, int index) =>
        ((GridPixelElement)machine.contentWindow.childElement).GetElement(0, index);
}

public static class MachineMoistureFarm
{
    public static string GetOutputQuality(GameItem farm) => farm.outputQuality;
}

public static class GeneralHelper
{
    public static bool IsItemOwned(GameItem item) => item.owned;
}

public static class WineHelper
{
    public static bool CanModifyLiquid(GameItem item) => !item.liquidLocked;
}

public static class WaterHelper
{
    internal const int PartsPerMl = 1000;

    // Free space in parts
    public static int GetFreeCapacity(GameItem item)
    {
        var capacity = item.GetTagReadonly("LIQUID_CONTAINER_CAPACITY");
        return capacity == null ? 0 : Math.Max(0, capacity.GetInt() - item.liquid);
    }

    public static int GetCurrentCapacityML(GameItem item) => item.liquid / PartsPerMl;

    public static bool IsDrain(GameItem item) => item.drain;

    public static bool IsFaucet(GameItem item) => item.faucet;

    // Moves as much water as fits
    public static void TransferLiquid(GameItem from, GameItem to)
    {
        var parts = Math.Min(from.liquid, GetFreeCapacity(to));
        from.liquid -= parts;
        to.liquid += parts;
    }

    public static void UpdateWaterBottleSound(GameItem item) =>
        AudioHelper.Play($"{item.identifier} sloshes ({GetCurrentCapacityML(item)}ml)");
}

public static class AudioHelper
{
    public static void PourWater() => Play("pour water");

    public static void UseWaterFilter() => Play("water filter");

    /// <summary>
    /// Sounds are only printed as a line starting with ♪, which the tests look for in captured
    /// output, where the game would play audio instead.
    /// </summary>
    internal static void Play(string sound) => Console.WriteLine("♪ " + sound);
}

public static class LocHelper
{
    // The game's own texts
    internal static readonly Dictionary<string, string> Mechanics = new Dictionary<string, string>
    {
        ["mech_condition_ghostwater"] = "Ghost Water",
        ["mech_condition_basewater"] = "Base Water",
        ["mech_condition_high_quality_water"] = "High-Quality Water",
        ["mech_condition_pure_water"] = "Pure Water",
    };

    public static string GetLocalizedMechanic(string key) => Mechanics.TryGetValue(key, out var text) ? text : key;
}

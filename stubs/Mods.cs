// Stand-in for the game, which can't be had here: its mod API (loading, log, strings, settings). Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

public interface IMod
{
    void Init(ModManifest manifest);

    void OnEnable();

    void OnDisable();
}

public sealed class ModManifest
{
    public string ID { get; set; }

    public string DLL { get; set; }
}

public sealed class ModLog
{
    private readonly string _id;

    public ModLog(ModManifest manifest)
    {
        _id = manifest.ID;
    }

    public void Log(string msg) => Console.WriteLine($"[{_id}] {msg}");

    public void Warning(string msg) => Console.WriteLine($"[{_id}] WARNING: {msg}");

    public void Error(string msg) => Console.WriteLine($"[{_id}] ERROR: {msg}");
}

internal static class ModLoader
{
    // The game's part: the manifest and strings from the mod's folder, its DLL, the IMod found there, Init and OnEnable
    internal static IMod Load(string folder)
    {
        folder = Path.GetFullPath(folder);
        var manifest = JsonSerializer.Deserialize<ModManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
        var strings = Path.Combine(folder, "en.json");
        ModHelper.Folders[manifest.ID] = folder;
        ModHelper.Strings[manifest.ID] = File.Exists(strings)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(strings))
            : new Dictionary<string, string>();
        var type = Assembly.LoadFrom(Path.Combine(folder, manifest.DLL)).GetTypes()
            .First(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract);
        var mod = (IMod)Activator.CreateInstance(type);
        mod.Init(manifest);
        mod.OnEnable();
        return mod;
    }
}

public static class ModHelper
{
    internal static readonly Dictionary<string, string> Folders = new Dictionary<string, string>();
    internal static readonly Dictionary<string, Dictionary<string, string>> Strings = new Dictionary<string, Dictionary<string, string>>();

    public static string GetModFolder(string id) => Folders.TryGetValue(id, out var folder) ? folder : null;

    public static bool ModFileExists(string id, string name)
    {
        var folder = GetModFolder(id);
        return folder != null && File.Exists(Path.Combine(folder, name));
    }

    // The mod's string for the key, formatted with the arguments; the key itself when the mod has no such string
    public static string GetLocalized(string id, string key, params object[] args)
    {
        if (!Strings.TryGetValue(id, out var table) || !table.TryGetValue(key, out var text)) return key;
        return args.Length == 0 ? text : string.Format(text, args);
    }
}

public sealed class ModConfig
{
    internal static readonly Dictionary<string, ModConfig> All = new Dictionary<string, ModConfig>();
    internal readonly List<ConfigEntry<bool>> Entries = new List<ConfigEntry<bool>>();

    public static ModConfig For(string id)
    {
        if (!All.TryGetValue(id, out var config)) All[id] = config = new ModConfig();
        return config;
    }

    // The settings screen calls label and tip each time it shows them
    public ConfigEntry<bool> Define(string key, bool defaultValue, string section, Func<string> label, Func<string> tip)
    {
        var entry = new ConfigEntry<bool> { Key = key, Section = section, Label = label, Tip = tip, Value = defaultValue };
        Entries.Add(entry);
        return entry;
    }
}

public sealed class ConfigEntry<T>
{
    internal string Key;
    internal string Section;
    internal Func<string> Label;
    internal Func<string> Tip;

    public T Value { get; set; }
}

/*
 * Sets the mod up when it loads and gives the other classes logging and a debug switch. Init
 * creates the logger, defines the grade settings, applies every Harmony patch in the assembly,
 * then logs the enabled grades along with how many methods were patched. The log helpers do
 * nothing until Init has stored the logger. Debug reads a marker file the first time it is asked
 * and reuses that answer afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DorbeZo
{
    public sealed class CollectAllWaterMod : IMod
    {
        internal const string ModId = "dalvito.collect-all-water";
        private const string HarmonyId = "mod.dalvito.collect-all-water";

        /// <summary>
        /// Null until Init runs, so the null-conditional helpers below drop any message sent
        /// earlier.
        /// </summary>
        private static ModLog _log;

        public void Init(ModManifest manifest)
        {
            _log = new ModLog(manifest);
            // Defined before patching, so the summary logged next and any menu built later read
            // the configured grades.
            Settings.Init();
            new Harmony(HarmonyId).PatchAll(typeof(CollectAllWaterMod).Assembly);
            Log($"{Settings.Describe()}；掛上 {CountPatches()} 個攔截");
        }

        public void OnEnable()
        {
        }

        public void OnDisable()
        {
        }

        /// <summary>
        /// Warns when the patched-method count differs from CollectMenu.PatchCount. The names are
        /// sorted ordinally so the warning lists them in a stable order. Returns -1 instead of
        /// throwing when the listing fails.
        /// </summary>
        private static int CountPatches()
        {
            try
            {
                var patches = new Harmony(HarmonyId).GetPatchedMethods();
                var names = new List<string>();
                foreach (var m in patches)
                {
                    names.Add(m.DeclaringType.Name + "." + m.Name);
                }
                names.Sort(StringComparer.Ordinal);
                if (names.Count != CollectMenu.PatchCount)
                {
                    Warning($"攔截的方法和預期的不同（預期 {CollectMenu.PatchCount} 個）：{string.Join("、", names)}");
                }

                return names.Count;
            }
            catch (Exception e)
            {
                Warning("列出攔截的方法失敗：" + e.Message);
                return -1;
            }
        }

        internal static void Log(string msg) => _log?.Log(msg);

        internal static void Warning(string msg) => _log?.Warning(msg);

        internal static void Error(string msg) => _log?.Error(msg);

        private static bool _debugKnown;
        private static bool _debug;

        internal static bool Debug
        {
            get
            {
                if (_debugKnown) return _debug;
                try
                {
                    // With no mod folder this returns before _debugKnown is set, so the check runs
                    // again on the next access.
                    if (ModHelper.GetModFolder(ModId) == null) return false;
                    _debug = ModHelper.ModFileExists(ModId, "debug");
                }
                catch (Exception e)
                {
                    _debug = false;
                    Warning("讀不到除錯標記，當作關：" + e.Message);
                }

                // Also set after a failed read, so a failing check is tried and warned about only
                // once.
                _debugKnown = true;
                if (_debug) Log($"除錯模式（mod 資料夾裡有 debug 檔）；{Settings.Describe()}");
                return _debug;
            }
        }

        internal static void DebugLog(string msg)
        {
            if (Debug) Log(msg);
        }
    }
}

/*
 * Registers one boolean config entry per water grade in the menu section. Each entry's label and
 * tooltip are localized on demand from that grade's water name. Enabled returns the switched-on
 * grades in Rules.Grades order, falling back to each grade's DefaultOn where no entry exists, such
 * as before Init.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorbeZo
{
    internal static class Settings
    {
        private const string Section = "Right-click menu";

        private static readonly Dictionary<Rules.Grade, ConfigEntry<bool>> _entries =
            new Dictionary<Rules.Grade, ConfigEntry<bool>>();

        internal static void Init()
        {
            var cfg = ModConfig.For(CollectAllWaterMod.ModId);
            foreach (var g in Rules.Grades)
            {
                _entries[g] = cfg.Define(
                    g.ConfigKey, g.DefaultOn, Section,
                    () => ModHelper.GetLocalized(CollectAllWaterMod.ModId, "cfg_collect", WaterSources.WaterName(g)),
                    () => ModHelper.GetLocalized(CollectAllWaterMod.ModId, "cfg_collect_tip", WaterSources.WaterName(g)));
            }
        }

        internal static List<Rules.Grade> Enabled =>
            Rules.Grades.Where(g => _entries.TryGetValue(g, out var e) && e != null ? e.Value : g.DefaultOn).ToList();

        internal static string Describe()
        {
            var on = Enabled;
            // Grades are joined through their ToString, which is their Id.
            return on.Count == 0
                ? "四種水都關了（選單不會多出按鈕）"
                : "選單上的水：" + string.Join("、", on);
        }
    }
}

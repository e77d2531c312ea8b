/*
 * Holds the fixed list of water grades and the pure rules the menu uses. These cover the button
 * label, whether a button may collect, conversions between the game's water parts and millilitres
 * at 1000 parts per ml, and ordering sources by how much water they hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeZo
{
    internal static class Rules
    {
        internal const string DefaultLabel = "Collect {0} ({1}ml)";

        internal sealed class Grade
        {
            public readonly string Id;
            public readonly string ConfigKey;
            public readonly string NameKey;
            public readonly bool DefaultOn;

            public Grade(string id, string configKey, string nameKey, bool defaultOn)
            {
                Id = id;
                ConfigKey = configKey;
                NameKey = nameKey;
                DefaultOn = defaultOn;
            }

            public override string ToString() => Id;
        }

        /// <summary>
        /// This order is the order of Settings.Enabled and of the extra buttons; only Ghostwater is
        /// on by default.
        /// </summary>
        internal static readonly Grade[] Grades =
        {
            new Grade("Ghostwater", "CollectGhostwater", "mech_condition_ghostwater", true),
            new Grade("Basewater", "CollectBasewater", "mech_condition_basewater", false),
            new Grade("High Quality Water", "CollectHighQualityWater", "mech_condition_high_quality_water", false),
            new Grade("Pure Water", "CollectPureWater", "mech_condition_pure_water", false),
        };

        internal const int PartsPerMl = 1000;

        internal static string Label(string template, string waterName, int ml)
        {
            // A blank water name is shown as "?".
            var name = string.IsNullOrWhiteSpace(waterName) ? "?" : waterName.Trim();
            // A malformed localized pattern throws FormatException; fall back
            // to the default label then
            if (!string.IsNullOrWhiteSpace(template) && template != "button")
            {
                try
                {
                    return string.Format(template, name, ml);
                }
                catch (FormatException)
                {
                }
            }

            return string.Format(DefaultLabel, name, ml);
        }

        // A full target must win: GameItem.Pour has no early-out and
        // PourAmountLimit returns 0 there, so a tap-spawned chunk would still
        // be consumed and its parts discarded
        internal static bool CanCollect(bool targetFull, int availableMl)
        {
            return !targetFull && availableMl > 0;
        }

        /// <summary>
        /// Negative amounts become 0 and integer division truncates. 2,500 parts give 2 ml and 999
        /// give 0. Very large amounts are capped at int.MaxValue.
        /// </summary>
        internal static int ToMl(long parts) =>
            (int)Math.Min(int.MaxValue, Math.Max(0L, parts) / PartsPerMl);

        /// <summary>
        /// Less than one millilitre of room counts as full, so 999 free parts is full.
        /// </summary>
        internal static bool IsFull(long freeParts) => freeParts < PartsPerMl;

        // The pairs are (source, its water in parts)
        internal static List<T> FullestFirst<T>(IEnumerable<(T Source, long Parts)> sources)
        {
            return sources.Where(s => s.Parts > 0)
                .OrderByDescending(s => s.Parts)
                .Select(s => s.Source)
                .ToList();
        }
    }
}

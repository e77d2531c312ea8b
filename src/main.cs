/*
 * Decides which grades of water a right-click "collect" action may gather, from which sources and
 * in what order, and builds its button and settings text. Rules holds the pure logic: purity
 * grading, mapping an object's location flags to a source or a skip reason, collection order, ml
 * conversion and label formatting with fallback templates. Settings registers one boolean config
 * entry per grade and per source switch, then answers Enabled and IsOn from those entries. Before
 * Settings.Init fills the dictionaries, both fall back to each rule's DefaultOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Cache;
using Computer;
using Data.Cache;
using HarmonyLib;
using IO.Loader;
using UI.Label;

namespace DorbeZo {
	internal static class Rules {

		/// <summary>
		/// Each threshold is a lower bound compared with &gt;= in GradeOf, so a grade covers
		/// purities from its value up to the next higher threshold.
		/// </summary>
		internal const int PurityPure = 9990;
		internal const int PurityHighQuality = 9900;
		internal const int PurityBase = 9800;
		internal const int PurityGhost = 9600;

		// 偵測不到水塔 mod 時的預設句型：{0} 是開關原本的標籤。
		internal const string DefaultWaterTowerMissingLabel = "{0} (no water tower mod detected)";

		// 跳過原因。
		internal const string SkipFountainOff = "在自動售水機裡（沒開這個水源）";
		internal const string SkipFountainMachine = "在自動售水機裡的其他機器";
		internal const string SkipOtherMachine = "在其他機器裡";
		internal const string SkipCounter = "在櫃台上";

		// 按鈕文字的預設句型，語系檔沒有或句型不對時用。
		internal const string DefaultLabel = "Collect {0} ({1}ml)";
		internal const string DefaultNoSourceLabel = "Collect {0} (no water sources)";

		// 1 ml = PartsPerMl 份。
		internal const int PartsPerMl = 1000;

		// 依純度取符合的最高等級；都不符合時回傳 null。
		internal static Grade GradeOf(int purity) {
			// Example: purity 9950 passes Ghost (9600), Base (9800) and HighQuality (9900) but not
			// Pure (9990), so HighQuality wins as the highest passing MinPurity; 9500 passes none
			// and yields null. Because every grade is compared, the order of Grades does not
			// matter here.
			Grade best = null;
			foreach (var g in Grades) {
				if (purity >= g.MinPurity && (best == null || g.MinPurity > best.MinPurity)) {
					best = g;
				}
			}
			return best;
		}

		// 水源的顯示名稱。
		internal static string SourceName(Source s) {
			switch (s) {
				case Source.MoistureFarm: return "水分收集器";
				case Source.Purifier: return "淨水器";
				case Source.WaterTower: return "水塔";
				case Source.TrashCan: return "垃圾桶";
				case Source.Inventory: return "物品欄";
				case Source.Fridge: return "冰箱";
				case Source.VendingFountain: return "自動售水機";
				case Source.DisplayCase: return "展示櫃";
				default: return s.ToString();
			}
		}

		// 水分收集器、淨水器、水塔先收量多的，其餘來源先收量少的。
		internal static bool FullestFirst(Source s) {
			return s == Source.MoistureFarm || s == Source.Purifier || s == Source.WaterTower;
		}

		// 只留有水（份數大於 0）的來源，依來源種類排序，同種類再依 FullestFirst 決定量的先後，回傳收集順序。
		internal static List<T> CollectOrder<T>(IEnumerable<(T Unit, Source Kind, long Parts)> sources) {
			// Entries with zero or negative parts are dropped. The primary key is the Source
			// enum's integer value, so farms come before purifiers and so on. Within a kind,
			// negating parts gives descending order: farms holding 5000 and 8000 parts yield 8000
			// first, while fridges holding the same amounts yield 5000 first.
			return sources.Where(s => s.Parts > 0).OrderBy(s => (int)s.Kind)
				.ThenBy(s => FullestFirst(s.Kind) ? -s.Parts : s.Parts).Select(s => s.Unit).ToList();
		}

		// 內建的來源開關加上依賴其他 mod 的來源開關。
		internal static IEnumerable<SourceSwitch> AllSwitches => Switches.Concat(ModSwitches);

		// 偵測不到來源 mod 時的開關標籤；句型無效時用預設句型。
		internal static string MissingLabel(string template, string missingKey, string name) {
			// A blank name becomes "?" so the formatted label never has an empty slot.
			name = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim();
			// A template equal to its own lookup key is treated as an unresolved translation and
			// skipped, like a blank one.
			if (!string.IsNullOrWhiteSpace(template) && template != missingKey) {
				try {
					return string.Format(template, name);
				} catch (FormatException) {
					// 語系檔的句型不對就用標準句
				}
			}
			// Reached when the template is blank, unresolved or malformed.
			return string.Format(DefaultWaterTowerMissingLabel, name);
		}

		// 沒有上層物品，或上層物品就是水塔，都算在水塔槽裡。
		internal static bool IsTowerTank(bool hasParentItem, bool parentIsTower) => !hasParentItem || parentIsTower;

		/// <summary>
		/// Built-in sources; only moisture farms default to on. Array order sets registration order
		/// only, not collection order.
		/// </summary>
		internal static readonly SourceSwitch[] Switches = {
			new SourceSwitch(Source.MoistureFarm, "SourceMoistureFarms", "cfg_src_farm", true),
			new SourceSwitch(Source.Purifier, "SourcePurifiers", "cfg_src_purifier", false),
			new SourceSwitch(Source.VendingFountain, "SourceVendingFountain", "cfg_src_fountain", false),
			new SourceSwitch(Source.Fridge, "SourceFridges", "cfg_src_fridge", false),
			new SourceSwitch(Source.Inventory, "SourceInventory", "cfg_src_inventory", false),
			new SourceSwitch(Source.DisplayCase, "SourceDisplayCase", "cfg_src_showcase", false),
			new SourceSwitch(Source.TrashCan, "SourceTrashCan", "cfg_src_trash", false),
		};

		// 水塔開關依賴的 mod；都偵測不到時開關標籤會註明。
		internal static readonly string[] WaterTowerModIds = { "watertower", "watertowerplus" };

		// 依賴其他 mod 的來源開關。
		internal static readonly SourceSwitch[] ModSwitches = {
			new SourceSwitch(Source.WaterTower, "SourceWaterTowers", "cfg_src_watertower", true, WaterTowerModIds),
		};

		// 開關的來源統一對照到這個列舉，方便用 == 比較。
		internal enum Source {
			/// <summary>
			/// Member order is the primary sort key in CollectOrder, so reordering these members
			/// changes which source is drained first.
			/// </summary>
			MoistureFarm,
			Purifier,
			WaterTower,
			TrashCan,
			Inventory,
			Fridge,
			VendingFountain,
			DisplayCase,
		}

		/// <summary>
		/// One collectable water grade; ToString returns Id, which is what Describe shows when
		/// joining enabled grades.
		/// </summary>
		internal sealed class Grade {
			public readonly string Id;
			public readonly string ConfigKey;
			public readonly string NameKey;
			public readonly int MinPurity;
			public readonly bool DefaultOn;
			public Grade(string id, string configKey, string nameKey, int minPurity, bool defaultOn) {
				Id = id; ConfigKey = configKey; NameKey = nameKey; MinPurity = minPurity; DefaultOn = defaultOn;
			}
			public override string ToString() { return Id; }
		}

		/// <summary>
		/// A source toggle; a null ModIds means no dependency, so ModSwitchLabel never appends the
		/// missing-mod note for it.
		/// </summary>
		internal sealed class SourceSwitch {
			public readonly Source Source;
			public readonly string ConfigKey;
			public readonly string LabelKey;
			public readonly bool DefaultOn;
			public readonly string[] ModIds;
			public SourceSwitch(Source source, string configKey, string labelKey, bool defaultOn, string[] modIds = null) {
				Source = source; ConfigKey = configKey; LabelKey = labelKey; DefaultOn = defaultOn; ModIds = modIds;
			}
			/// <summary>
			/// Tip and missing-mod keys are derived from LabelKey by suffix, so the locale file
			/// must use these exact suffixes.
			/// </summary>
			public string TipKey { get { return LabelKey + "_tip"; } }
			public string MissingKey { get { return LabelKey + "_missing"; } }
			public override string ToString() { return ConfigKey; }
		}

		// 按鈕的兩種文字：有水源時顯示水量，沒有水源時說明沒有水源。
		internal enum LabelKind {
			Amount,
			NoSource,
		}

		// 物件所在位置的旗標，由呼叫端填好再交給 <see cref="LayerOf"/>。
		internal struct Where {
			/// <summary>
			/// Several flags may be true at once; LayerOf resolves them by a fixed priority.
			/// </summary>
			public bool InFountain;
			public bool InTowerTank;
			public bool InFarmSlot;
			public bool InPurifierSlot;
			public bool InFridge;
			public bool InMachine;
			public bool InMachineButFountain;
			public bool OnCounter;
			public bool InTrash;
			public bool InShowcase;
		}

		// 依物件所在位置回傳它的來源；要跳過時回傳 null，並在 skip 寫上原因。
		internal static Source? LayerOf(Where w, bool fountainOn, out string skip) {
			// Priority trace: the fountain is checked first, so a farm-slot item inside the
			// fountain counts as VendingFountain, not MoistureFarm. A tower tank outranks farm and
			// purifier slots. A fridge outranks InMachine, and the counter outranks trash. With no
			// flag set the object counts as Inventory.
			skip = null;
			if (w.InFountain) {
				if (!fountainOn) { skip = SkipFountainOff; return null; }
				if (!w.InFarmSlot && !w.InPurifierSlot && w.InMachineButFountain) {
					skip = SkipFountainMachine;
					return null;
				}
				return Source.VendingFountain;
			}
			if (w.InTowerTank) return Source.WaterTower;
			if (w.InFarmSlot) return Source.MoistureFarm;
			if (w.InPurifierSlot) return Source.Purifier;
			if (w.InFridge) return Source.Fridge;
			if (w.InMachine) { skip = SkipOtherMachine; return null; }
			if (w.OnCounter) { skip = SkipCounter; return null; }
			if (w.InTrash) return Source.TrashCan;
			if (w.InShowcase) return Source.DisplayCase;
			return Source.Inventory;
		}

		// 依各來源的開關加總找到的水源數；自動售水機最多算一個。
		internal static int SourceCount(int farms, int purifiers, int towers, int fridges, bool hasFountain, int inventory, int displayCase, int trashCan, Func<Source, bool> isOn) {
			// Example: farms 3, inventory 2 and a fountain present, with only farms and the
			// fountain switched on, gives 3 + 1 = 4; the fountain adds one however many units it
			// holds.
			int total =
				(isOn(Source.MoistureFarm) ? farms : 0) +
				(isOn(Source.Purifier) ? purifiers : 0) +
				(isOn(Source.WaterTower) ? towers : 0) +
				(isOn(Source.VendingFountain) && hasFountain ? 1 : 0) +
				(isOn(Source.Fridge) ? fridges : 0) +
				(isOn(Source.Inventory) ? inventory : 0) +
				(isOn(Source.DisplayCase) ? displayCase : 0) +
				(isOn(Source.TrashCan) ? trashCan : 0);
			return total;
		}

		// 沒有水源時按鈕改寫成說明文字。
		internal static LabelKind KindOf(int sourcesFound) => sourcesFound > 0 ? LabelKind.Amount : LabelKind.NoSource;

		/// <summary>
		/// The same key serves both to look up the template and, in Label, to detect an unresolved
		/// lookup.
		/// </summary>
		internal static string KeyOf(LabelKind kind) => kind == LabelKind.NoSource ? "button_no_source" : "button";
		internal static string DefaultOf(LabelKind kind) => kind == LabelKind.NoSource ? DefaultNoSourceLabel : DefaultLabel;

		// 按鈕的文字；句型無效時用預設句型。
		internal static string Label(string template, string waterName, int ml) => Label(LabelKind.Amount, template, waterName, ml);
		internal static string Label(LabelKind kind, string template, string waterName, int ml) {
			// The water name fills {0} and ml fills {1}; a template using only {0} still formats,
			// while one referring to {2} throws FormatException and falls back to the default.
			string name = string.IsNullOrWhiteSpace(waterName) ? "?" : waterName.Trim();
			if (!string.IsNullOrWhiteSpace(template) && template != KeyOf(kind)) {
				try {
					return string.Format(template, name, ml);
				} catch (FormatException) {
					// Locale 檔的自訂語法不對就用標準句
				}
			}
			return string.Format(DefaultOf(kind), name, ml);
		}

		// 目標沒滿而且有水可收時才收。
		internal static bool CanCollect(bool targetFull, int availableMl) => !targetFull && availableMl > 0;

		// 份換成 ml；負數當 0，超過 int 上限就截斷。
		internal static int ToMl(long parts) => (int)Math.Min(int.MaxValue, Math.Max(0L, parts) / PartsPerMl);

		// 剩餘空間不到 1 ml 時視為收滿。
		internal static bool IsFull(long freeParts) => freeParts < PartsPerMl;

		/// <summary>
		/// Array order is the order Enabled returns and Describe lists; only Ghostwater defaults to
		/// on.
		/// </summary>
		internal static readonly Grade[] Grades = {
			new Grade("Ghostwater", "CollectGhostwater", "mech_condition_ghostwater", PurityGhost, true),
			new Grade("Basewater", "CollectBasewater", "mech_condition_basewater", PurityBase, false),
			new Grade("High Quality Water", "CollectHighQualityWater", "mech_condition_high_quality_water", PurityHighQuality, false),
			new Grade("Pure Water", "CollectPureWater", "mech_condition_pure_water", PurityPure, false),
		};
	}

	internal static class Settings {

		// 各來源開關的 ConfigEntry。
		static readonly Dictionary<Rules.Source, ConfigEntry<bool>> _sources = new Dictionary<Rules.Source, ConfigEntry<bool>>();

		/// <summary>
		/// Config section headings that group grade, built-in source and mod source entries.
		/// </summary>
		const string Section = "Right-click menu";
		const string SourcesSection = "Water sources";
		const string ModSourcesSection = "Mod water sources";

		static readonly Dictionary<Rules.Grade, ConfigEntry<bool>> _entries = new Dictionary<Rules.Grade, ConfigEntry<bool>>();

		// Warn once per mod: the query runs every time the right-click menu opens, so an
		// unqueryable mod list would otherwise be logged continuously.
		static bool _detectWarned;

		internal static void Init() {
			// Labels and tips are passed as lambdas, so localized text is read each time the
			// config asks for it rather than once at Init.
			var config = ModConfig.For("dalvito.collect-all-water");
			foreach (var grade in Rules.Grades) {
				// Each lambda captures the grade of its own iteration, so every entry shows its
				// own water name.
				var g = grade;
				_entries[g] = config.Define(
					g.ConfigKey, g.DefaultOn, Section,
					() => ModHelper.GetLocalized("dalvito.collect-all-water", "cfg_collect", WaterSources.WaterName(g)),
					() => ModHelper.GetLocalized("dalvito.collect-all-water", "cfg_collect_tip", WaterSources.WaterName(g)));
			}
			// 標籤跟提示取自本 mod 的語系字串。
			foreach (var src in Rules.Switches) {
				var s = src;
				// Built-in and mod switches share one dictionary keyed by Source; a kind appearing
				// in both lists would keep the later entry.
				_sources[src.Source] = config.Define(
					src.ConfigKey, src.DefaultOn, SourcesSection,
					() => ModHelper.GetLocalized("dalvito.collect-all-water", s.LabelKey),
					() => ModHelper.GetLocalized("dalvito.collect-all-water", s.TipKey));
			}
			foreach (var src in Rules.ModSwitches) {
				var s = src;
				// 標籤依是否偵測到來源 mod 而定。
				_sources[src.Source] = config.Define(
					src.ConfigKey, src.DefaultOn, ModSourcesSection,
					() => ModSwitchLabel(s),
					() => ModHelper.GetLocalized("dalvito.collect-all-water", s.TipKey));
			}
		}

		// 偵測不到來源 mod 時，標籤加上說明。
		static string ModSwitchLabel(Rules.SourceSwitch sw) {
			var label = ModHelper.GetLocalized("dalvito.collect-all-water", sw.LabelKey);
			// The plain label is kept when there is no dependency or any listed mod is running;
			// otherwise the missing-mod template is applied.
			if (sw.ModIds == null || AnyModRunning(sw.ModIds)) return label;
			var miss = ModHelper.GetLocalized("dalvito.collect-all-water", sw.MissingKey);
			return Rules.MissingLabel(miss, sw.MissingKey, label);
		}

		// 任一個 id 的 mod 已載入並啟用就算有；讀不到清單時當作有。
		static bool AnyModRunning(string[] ids) {
			try {
				// A null list is turned into an exception so it takes the same
				// warn-and-assume-present path as other failures.
				var mods = ModLoader.Mods ?? throw new InvalidOperationException("ModLoader.Mods 是 null");
				return mods.ToList().Any(m => m != null && m.IsEnabled && m.Manifest != null &&
					ids.Any(id => string.Equals(id, m.Manifest.ID, StringComparison.OrdinalIgnoreCase)));
			} catch (Exception e) {
				// 只警告一次。
				if (!_detectWarned) {
					_detectWarned = true;
					CollectAllWaterMod.Warning($"讀不到已載入的 mod 清單，當作有偵測到 {string.Join("／", ids)}：" + e.Message);
				}
				// Assuming the mod is present leaves the label without the missing-mod note when
				// detection fails.
				return true;
			}
		}

		/// <summary>
		/// A grade with no entry, as before Init, uses its DefaultOn; the result keeps the order of
		/// Grades.
		/// </summary>
		internal static List<Rules.Grade> Enabled =>
			Rules.Grades.Where(g => _entries.TryGetValue(g, out var e) && e != null ? e.Value : g.DefaultOn).ToList();

		// 來源開關的目前值；沒有設定項時用開關的預設值。
		internal static bool IsOn(Rules.Source source) =>
			_sources.TryGetValue(source, out var e) && e != null ? e.Value
			: Rules.AllSwitches.FirstOrDefault(x => x.Source == source)?.DefaultOn == true;

		// 目前啟用的水與水源摘要。
		internal static string Describe() {
			// Builds one summary line: enabled grades by Id and switched-on sources by display
			// name, each with its own text for the all-off case.
			var g = Enabled;
			var parts = g.Count == 0 ? "四種水都關了（選單不會多出按鈕）" : "選單上的水：" + string.Join("、", g);
			var s = Rules.AllSwitches.Where(x => IsOn(x.Source)).Select(x => Rules.SourceName(x.Source)).ToList();
			return parts + "；水源：" + (s.Count == 0 ? "開關全關（按鈕會寫沒有水源）" : string.Join("、", s));
		}
	}
}

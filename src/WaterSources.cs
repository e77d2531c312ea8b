/*
 * Collects water from the player's own moisture-farm machines into a container the player
 * right-clicked, grouped by water quality. Scan walks every owned shop item, keeps working farms
 * that hold an owned water container, and groups them by output quality with a snapshot of how
 * many parts each holds. Collect rescans, orders one quality's farms fullest first, and pours each
 * into the target until it fills. TotalMl and WaterName give the amount and display name for a
 * quality, and debug text is built only when the mod's debug flag is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DorbeZo
{
    /// <summary>
    /// 找店裡的集水器，依水質把水收進右鍵的容器。
    /// </summary>
    internal static class WaterSources
    {
        /// <summary>
        /// Scan treats an item as a farm only when its identifier exactly equals this value.
        /// </summary>
        private const string FarmId = "moisture_farm";

        private const string LiquidTag = "LIQUID_CONTAINER_TAG";
        private const string CapacityTag = "LIQUID_CONTAINER_CAPACITY";
        /// <summary>
        /// Index of the machine slot that ContainerOf reads for the farm's water container.
        /// </summary>
        private const int FarmContainerSlot = 2;

        /// <summary>
        /// 這容器裡有幾份水
        /// </summary>
        /// <param name="container">要量的容器。</param>
        /// <returns>份數（容量減去剩餘空間）。</returns>
        private static long PartsOf(GameItem container)
        {
            // Parts held is capacity minus free space, floored at zero; for example, capacity 10
            // with 3 free gives 7, and a missing capacity tag gives 0.
            TagState cap = container.GetTagReadonly(CapacityTag);
            return cap == null ? 0 : Math.Max(0, cap.GetInt() - WaterHelper.GetFreeCapacity(container));
        }

        /// <summary>
        /// 容器滿了沒~
        /// </summary>
        internal static bool IsFull(GameItem container) => Rules.IsFull(WaterHelper.GetFreeCapacity(container));

        /// <summary>
        /// 能收水的容器：自己的、是水容器、不是排水口、也不是水龍頭。
        /// </summary>
        internal static bool IsTarget(GameItem item)
        {
            // The null check must come first because the other checks dereference the item.
            return item != null
                && GeneralHelper.IsItemOwned(item)
                && IsWaterContainer(item)
                && !WaterHelper.IsDrain(item)
                && !WaterHelper.IsFaucet(item);
        }

        /// <summary>
        /// 有水容器標籤、有容量才算；酒容器要能改液體才算。
        /// </summary>
        private static bool IsWaterContainer(GameItem item)
        {
            if (!item.IsTag(LiquidTag)) return false;
            // A wine container counts only while its liquid can still be changed.
            if (item.IsTag("WINE_CONTAINER_TAG") && !WineHelper.CanModifyLiquid(item)) return false;
            TagState capacity = item.GetTagReadonly(CapacityTag);
            return capacity != null && capacity.GetInt() > 0;
        }

        /// <summary>
        /// 找店裡每一台集水器的現在水質與水量~
        /// </summary>
        /// <param name="target">右鍵的容器；掃到它自己就跳過。</param>
        /// <returns>水質 id → 那水質的集水器。</returns>
        internal static Dictionary<string, List<Farm>> Scan(GameItem target)
        {
            var farms = new Dictionary<string, List<Farm>>(StringComparer.Ordinal);
            // The debug list stays null when debugging is off, so every debug?.Add and Skip call
            // does nothing.
            List<string> debug = CollectAllWaterMod.Debug ? new List<string>() : null;
            List<GameItem> items = AllItems(debug, out HashSet<GameItem> inFountain);
            int found = 0;
            foreach (GameItem farm in items)
            {
                if (farm.identifier != FarmId) continue;
                // The counter includes farms that are later skipped, so the "#n" labels number
                // every farm seen.
                found++;
                void Skip(string why) { debug?.Add("#" + found + " " + why); }
                if (!GeneralHelper.IsItemOwned(farm)) { Skip("不是自己的"); continue; }
                if (farm.IsTag("BROKEN_MACHINE_TAG")) { Skip("損壞"); continue; }
                // 販賣噴泉裡的集水器跳過
                if (inFountain.Contains(farm)) { Skip("在販賣噴泉裡"); continue; }
                GameItem container = ContainerOf(farm, debug);
                if (container == null) { Skip("沒有水容器"); continue; }
                if (!GeneralHelper.IsItemOwned(container)) { Skip("容器 " + container.identifier + " 不是自己的"); continue; }
                // Skipping the target's own container keeps it from being listed as a source for
                // pouring into itself.
                if (container == target) { Skip("容器就是右鍵的那個"); continue; }
                string quality = MachineMoistureFarm.GetOutputQuality(farm);
                if (string.IsNullOrEmpty(quality)) { Skip("讀不到水質"); continue; }
                long parts = PartsOf(container);
                // Farms are grouped under their exact quality string, and a list is created the
                // first time a quality appears.
                if (!farms.TryGetValue(quality, out List<Farm> list)) farms[quality] = list = new List<Farm>();
                list.Add(new Farm { Container = container, Parts = parts });
                debug?.Add("#" + found + " " + quality + " " + container.identifier + " " + parts + " 份");
            }
            if (debug != null)
            {
                // When no farm matched, up to 40 distinct item identifiers are logged to help spot
                // a wrong farm identifier.
                if (found == 0) debug.Add("物品種類：" + string.Join(",", items.Select(x => x.identifier).Distinct().Take(40)));
                CollectAllWaterMod.DebugLog("掃描：" + string.Join("；", debug) + "；集水器 " + found + " 台");
            }
            return farms;
        }

        /// <summary>
        /// 店裡擁有的物品（不重複），和販賣噴泉底下的物品集合（要跳過）。
        /// </summary>
        private static List<GameItem> AllItems(List<string> debug, out HashSet<GameItem> inFountain)
        {
            var result = new List<GameItem>();
            inFountain = new HashSet<GameItem>();
            EmporiumEntry emp = EmporiumEntry.Instance;
            // With no shop instance or no owned list, both an empty list and an empty fountain set
            // are returned, so Scan finds nothing.
            if (emp == null) { debug?.Add("EmporiumEntry.Instance 是 null"); return result; }
            List<GameItem> owned = emp.GetAllOwnedItems(false, true);
            if (owned == null) { debug?.Add("GetAllOwnedItems 回傳 null"); return result; }
            var seen = new HashSet<GameItem>();
            // Duplicates and nulls are dropped while keeping the first occurrence's order.
            foreach (GameItem x in owned) if (x != null && seen.Add(x)) result.Add(x);
            GameSlotInventory fountain = emp.vendingFountainElement;
            if (fountain != null)
                foreach (GameItem x in GraphUtils.FindAllChildrenType<GameItem>(fountain, null, null))
                    if (x != null) inFountain.Add(x);
            debug?.Add("店裡的物品 " + owned.Count + " 件（不重複 " + result.Count + "）、販賣噴泉裡 " + inFountain.Count + " 件");
            return result;
        }

        /// <summary>
        /// 這台集水器格子裡的水容器
        /// </summary>
        private static GameItem ContainerOf(GameItem farm, List<string> debug)
        {
            // A farm whose content window has not been built yet has no slot to read.
            if (farm.contentWindow == null) { debug?.Add("視窗還沒建"); return null; }
            GameItem child;
            // A slot read that throws is logged and treated as an empty slot, so one bad farm does
            // not stop the scan.
            try { child = (MachineHelper.GetSlot(farm, FarmContainerSlot) as GameSlotInventory)?.childItem; }
            catch (Exception e) { debug?.Add("讀不到容器格（" + e.GetType().Name + ": " + e.Message + "）"); return null; }
            // An empty slot returns null without its own debug line, and Scan then logs it as
            // having no water container.
            if (child == null) return null;
            if (!child.IsTag(LiquidTag) || !IsWaterContainer(child)) { debug?.Add("容器格裡的 " + child.identifier + " 不是水容器"); return null; }
            return child;
        }

        /// <summary>
        /// 這水質的集水器總共有多少水（毫升）
        /// </summary>
        internal static int TotalMl(Dictionary<string, List<Farm>> farms, Rules.Grade grade)
            => Rules.ToMl(farms.TryGetValue(grade.Id, out List<Farm> list) ? list.Sum(f => f.Parts) : 0);

        /// <summary>
        /// 把這水質的集水器倒進目的地容器，最滿的先倒，目的地滿了就停。
        /// </summary>
        /// <returns>倒了幾台。</returns>
        internal static int Collect(GameItem target, Rules.Grade grade)
        {
            // A container that fails IsTarget gets nothing, and 0 is returned.
            if (!IsTarget(target)) return 0;
            // Each farm is paired with its scanned parts so Rules.FullestFirst can order them, and
            // a quality with no farms gives an empty list.
            List<Farm> farms = Rules.FullestFirst(Scan(target).TryGetValue(grade.Id, out List<Farm> list)
                ? list.Select(f => (f, f.Parts))
                : Enumerable.Empty<(Farm, long)>());

            long before = PartsOf(target);
            int poured = 0;
            bool needsFilter = false;
            foreach (Farm source in farms)
            {
                // The fullness check runs before each pour, so pouring stops as soon as the target
                // has no room.
                if (IsFull(target)) break;
                WaterHelper.TransferLiquid(source.Container, target);
                // 沒倒出水的不算
                if (PartsOf(source.Container) == source.Parts) continue;
                WaterHelper.UpdateWaterBottleSound(source.Container);
                // The filter sound is used if any source that actually poured was a water pitcher.
                needsFilter |= source.Container.identifier == "water_pitcher";
                poured++;
            }
            // 有倒才響一次
            if (poured > 0)
            {
                WaterHelper.UpdateWaterBottleSound(target);
                if (needsFilter) AudioHelper.UseWaterFilter(); else AudioHelper.PourWater();
            }
            long after = PartsOf(target);
            CollectAllWaterMod.DebugLog("收" + grade + "：" + farms.Count + " 台有水、倒了 " + poured + " 台；"
                + target.identifier + " " + before + " → " + after + " 份（+" + (after - before) + "）");
            return poured;
        }

        /// <summary>
        /// 水質的名字
        /// </summary>
        /// <remarks>
        /// 查不到就回水質 id。
        /// </remarks>
        internal static string WaterName(Rules.Grade grade)
        {
            try
            {
                string name = LocHelper.GetLocalizedMechanic(grade.NameKey);
                // A lookup result is rejected if it is blank, echoes the key back, or contains
                // "Translation Error".
                if (!string.IsNullOrWhiteSpace(name) && name != grade.NameKey && !name.Contains("Translation Error")) return name;
            }
            catch (Exception e)
            {
                CollectAllWaterMod.DebugLog("查不到「" + grade.NameKey + "」的名稱：" + e.Message);
            }
            // Any failed or rejected lookup falls back to the quality id.
            return grade.Id;
        }

        /// <summary>
        /// Pairs a farm's water container with the part count read during Scan; Parts is not
        /// refreshed afterwards.
        /// </summary>
        internal sealed class Farm
        {
            public GameItem Container;
            public long Parts;
        }
    }
}

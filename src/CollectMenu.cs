/*
 * Adds one extra button per enabled water grade to an item's right-click menu and handles clicks
 * on those buttons. Five Harmony patches on ItemContextHandler drive it. Before
 * EqualizeButtonWidths the extras are labelled and moved into a taller grid, and after it all
 * buttons get one width. The color postfixes repaint the extras. TriggerButton's prefix collects
 * water and keeps the game from handling an extra. OnEventReset's postfix puts the original grid
 * back. A single State, cached per window, is shared by all of them. Each patch catches its own
 * exceptions and logs a given message once per stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DorbeZo
{
    internal static class CollectMenu
    {
        /// <summary>
        /// Compared against the number of patched methods in CountPatches; the nested patch classes
        /// below patch five methods.
        /// </summary>
        internal const int PatchCount = 5;
        private const string NodeTag = "ContextMenuNode";

        /// <summary>
        /// Only one window is tracked at a time. A different PixelWindow replaces this state, and
        /// with it the pooled buttons and grids.
        /// </summary>
        private static State _state;
        /// <summary>
        /// Keys join a stage name with the exception message, so the same message raised in two
        /// stages is logged once for each stage.
        /// </summary>
        private static readonly HashSet<string> _errorsLogged = new HashSet<string>();

        // Dedupe the error log so a per-frame failure can't spam
        private static void LogOnce(string key, string msg)
        {
            if (_errorsLogged.Add(key)) CollectAllWaterMod.Warning(msg);
        }

        /// <summary>
        /// Either returns the cached State or captures the game's menu. The window's child must be
        /// a one-column grid whose every cell is a RichTextElement; a height-3 grid fills
        /// Buttons[0..2]. Any other shape, or an empty cell, logs once and returns null, leaving
        /// _state null so the next call tries the capture again. The scales captured here are the
        /// ones SetLayout puts back after reattaching.
        /// </summary>
        private static State StateFor(PixelWindow window)
        {
            if (window == null) return null;
            if (_state != null && _state.Window == window) return _state;

            // Cleared before capturing, so a failed capture leaves no state tied to the previous
            // window.
            _state = null;
            var original = window.childElement as GridPixelElement;
            RichTextElement[] buttons = null;
            if (original != null && original.gridWidth == 1 && original.gridHeight >= 1)
            {
                buttons = new RichTextElement[original.gridHeight];
                for (var i = 0; i < buttons.Length; i++)
                {
                    buttons[i] = original.GetElement(0, i) as RichTextElement;
                    if (buttons[i] == null)
                    {
                        buttons = null;
                        break;
                    }
                }
            }

            if (buttons == null)
            {
                LogOnce("layout", "右鍵選單的結構和預期的不同（遊戲改版了？），不加收水的按鈕");
                return null;
            }

            _state = new State
            {
                Window = window, Original = original, Buttons = buttons,
                GridScale = original.handler.transform.localScale,
                ButtonScale = buttons[0].handler.transform.localScale,
            };
            CollectAllWaterMod.DebugLog(
                $"右鍵選單原本有 {buttons.Length} 顆按鈕；縮放：格子 {_state.GridScale}、按鈕 {_state.ButtonScale}（世界 {buttons[0].handler.transform.lossyScale}）");
            return _state;
        }

        /// <summary>
        /// Unlike StateFor this never captures, so the postfixes and the trigger act only on a
        /// window the prefix has already set up.
        /// </summary>
        private static State Existing(PixelWindow window)
        {
            return _state != null && window != null && _state.Window == window ? _state : null;
        }

        // The grade's extra button, keeping its game object between windows
        private static Extra ExtraFor(State s, Rules.Grade g)
        {
            // Reusing the element for each grade means reopening the menu creates no new game
            // objects.
            if (s.Pool.TryGetValue(g, out var e)) return e;
            var el = new RichTextElement(false);
            // The name is used in SetLayout's attach error to identify the button.
            el.handler.gameObject.name = "CollectAllWater_" + g.ConfigKey;
            s.Pool[g] = e = new Extra
            {
                Grade = g, El = el,
            };
            return e;
        }

        private sealed class Extra
        {
            public Rules.Grade Grade;
            public RichTextElement El;
            /// <summary>
            /// Text and Enabled are recomputed on every EqualizePrefix call; Paint and
            /// TriggerPrefix read them.
            /// </summary>
            public string Text;
            public bool Enabled;
        }

        private sealed class State
        {
            public PixelWindow Window;
            public GridPixelElement Original;
            public RichTextElement[] Buttons;
            public Vector3 GridScale;
            public Vector3 ButtonScale;
            /// <summary>
            /// Keyed by how many extras are shown, so each grid height is built once and reused.
            /// </summary>
            public readonly Dictionary<int, GridPixelElement> Grids = new Dictionary<int, GridPixelElement>();
            public readonly Dictionary<Rules.Grade, Extra> Pool = new Dictionary<Rules.Grade, Extra>();
            /// <summary>
            /// Extras in the current menu, in Rules.Grades order; an empty list means only the
            /// game's buttons are present.
            /// </summary>
            public List<Extra> Shown = new List<Extra>();
            /// <summary>
            /// An empty string means the original grid is attached. SetLayout sets it to null while
            /// swapping, and null never matches a computed key.
            /// </summary>
            public string Layout = "";
        }

        /// <summary>
        /// The handler's four text palettes, copied from its private fields so Paint can choose one
        /// per button.
        /// </summary>
        internal struct Palette
        {
            public RenderHandler.ColorPalette Normal;
            public RenderHandler.ColorPalette Disabled;
            public RenderHandler.ColorPalette Select;
            public RenderHandler.ColorPalette SelectDisabled;
        }

        /// <summary>
        /// Runs before EqualizeButtonWidths. Items that WaterSources does not target get no extras.
        /// Otherwise each enabled grade gets an extra with a label and an enabled flag, which is
        /// true only when the item is not full and the grade has more than 0 ml. The extras are
        /// painted unselected and the grid is swapped. An empty list still goes through SetLayout,
        /// which reattaches the original grid if extras were shown last time.
        /// </summary>
        private static void EqualizePrefix(
            PixelWindow window, GameItem item, Palette colors)
        {
            State s = null;
            try
            {
                // Recorded before any early return, so every menu build restarts the quick-click
                // window even when no extras are added.
                _pressTime = Time.unscaledTime;
                _pressMouse = Input.mousePosition;
                s = StateFor(window);
                if (s == null) return;

                var grades = WaterSources.IsTarget(item) ? Settings.Enabled : new List<Rules.Grade>();
                var shown = new List<Extra>();
                if (grades.Count > 0)
                {
                    // Scanned once per menu; the result is reused for every grade's total and for
                    // the debug line.
                    var farms = WaterSources.Scan(item);
                    var full = WaterSources.IsFull(item);
                    var template = ModHelper.GetLocalized(CollectAllWaterMod.ModId, "button");
                    foreach (var g in grades)
                    {
                        var e = ExtraFor(s, g);
                        var ml = WaterSources.TotalMl(farms, g);
                        e.Text = Rules.Label(template, WaterSources.WaterName(g), ml);
                        e.Enabled = Rules.CanCollect(full, ml);
                        shown.Add(e);
                    }

                    CollectAllWaterMod.DebugLog(
                        $"右鍵 {item.identifier}（{WaterHelper.GetCurrentCapacityML(item)} ml" +
                        $"{(full ? "，滿了" : "")}）：" +
                        string.Join("；", grades.Select(g =>
                            $"{g} {(farms.TryGetValue(g.Id, out var fs) ? fs.Count : 0)} 台 {WaterSources.TotalMl(farms, g)} ml")));
                }

                s.Shown = shown;
                // Text is set before the buttons are attached, so they already have content when
                // the game measures the grid.
                Paint(s, colors, null);
                // Removing the extras from the grid is what takes them off the
                // screen; SortButtons hides anything whose grid slot is missing
                SetLayout(s);
            }
            catch (Exception e)
            {
                LogOnce($"press:{e.Message}", $"準備收水按鈕時出錯，這次不加按鈕：{e}");
                // Better none than a stale list the trigger would act on
                if (s != null)
                {
                    s.Shown = new List<Extra>();
                    // Forced, so the original grid is reattached even though the layout key may
                    // not have changed.
                    TryRestore(s);
                }
            }
        }

        // Runs after the game renders, so EqualizeWidthForItem's pass over the
        // grid has already measured the buttons
        private static void EqualizePostfix(PixelWindow window)
        {
            try
            {
                var s = Existing(window);
                // With no extras the game's own widths are left as they are.
                if (s == null || s.Shown.Count == 0) return;
                var all = s.Buttons.Concat(s.Shown.Select(x => x.El)).ToList();
                // Give every button one width. EqualizeWidthForItem only equalizes
                // past five, and its own early-outs otherwise leave the buttons
                // their natural sizes (SetLocalSize false)
                foreach (var el in all) el.SetFixedSize(-1, -1);
                var w = all.Max(el => el.widthPixels);
                foreach (var el in all) el.SetFixedSize(w, -1);
                // Revalidates whichever grid the current layout uses, so the new widths are
                // applied.
                Grid(s, s.Layout).Validate();
            }
            catch (Exception e)
            {
                LogOnce($"width:{e.Message}", $"調整按鈕寬度時出錯：{e}");
            }
        }

        // Runs after UpdateSelectButtonColor, which colors only the game's
        // own buttons
        private static void SelectPostfix(
            PixelWindow window, RichTextElement selectedButton, Palette colors)
        {
            if (_state == null || _state.Shown.Count == 0) return;
            try
            {
                var s = Existing(window);
                // Only the extra that is the same object as selectedButton gets a selected
                // palette; the others get normal or disabled.
                if (s != null) Paint(s, colors, selectedButton);
            }
            catch (Exception e)
            {
                LogOnce($"paint:{e.Message}", $"收水按鈕上色時出錯：{e}");
            }
        }

        // Likewise runs after ResetButtonColor
        private static void ResetColorPostfix(PixelWindow window, Palette colors)
        {
            if (_state == null || _state.Shown.Count == 0) return;
            try
            {
                var s = Existing(window);
                if (s != null) Paint(s, colors, null);
            }
            catch (Exception e)
            {
                LogOnce($"paint:{e.Message}", $"收水按鈕上色時出錯：{e}");
            }
        }

        // Returns false for the buttons without a game slot, so the game's
        // own handling never runs for them
        private static bool TriggerPrefix(
            ItemContextHandler handler, PixelWindow window, GameItem item, RichTextElement button)
        {
            Extra e = null;
            try
            {
                var s = Existing(window);
                if (s == null || button == null) return true;
                // Matched by reference against the extras currently shown.
                e = s.Shown.FirstOrDefault(x => x.El == button);
                if (e == null) return true;
                if (!e.Enabled) return false;
                // The first frame's mouse-up still counts as a Down, which would
                // run it with no Pressed (the menu has just been recreated)
                if (IsQuickClick())
                {
                    CollectAllWaterMod.DebugLog($"剛按下右鍵就放開在「{e.Text}」上，不收水");
                    return false;
                }

                handler.Stop(false);
                WaterSources.Collect(item, e.Grade);
                return false;
            }
            catch (Exception ex)
            {
                LogOnce($"collect:{ex.Message}", $"收水時出錯：{ex}");
                // A button we own must never reach the game's handling
                return e == null;
            }
        }

        /// <summary>
        /// How soon after the menu is built a release still counts as the click that opened it.
        /// </summary>
        private const float QuickClickSeconds = 0.15f;
        private static float _pressTime;
        private static Vector3 _pressMouse;

        /// <summary>
        /// Both conditions must hold: less than 0.15 s since EqualizePrefix and less than 3 pixels
        /// of mouse travel (squared distance compared with 9). A release after 0.1 s with 2 pixels
        /// of travel is quick; one after 0.1 s with 5 pixels of travel is not.
        /// </summary>
        private static bool IsQuickClick()
        {
            return Time.unscaledTime - _pressTime < QuickClickSeconds &&
                   (Input.mousePosition - _pressMouse).sqrMagnitude < 3f * 3f;
        }

        private static void ResetPostfix(PixelWindow window)
        {
            // An empty Layout means the original grid is already attached, so there is nothing to
            // undo.
            if (_state == null || _state.Layout == "") return;
            try
            {
                var s = Existing(window);
                if (s == null) return;
                // With Shown cleared, SetLayout computes the empty key and reattaches the original
                // grid.
                s.Shown = new List<Extra>();
                SetLayout(s);
            }
            catch (Exception e)
            {
                LogOnce($"reset:{e.Message}", $"換回原本的右鍵選單時出錯：{e}");
            }
        }

        // The layout key is the shown grades' ids; an empty key means the
        // game's original grid
        private static void SetLayout(State s, bool force = false)
        {
            var layout = string.Join(",", s.Shown.Select(x => x.Grade.Id));
            if (layout == s.Layout && !force) return;

            // Before the old grid loses its slots, so UnregisterElement pulls
            // only that grid's buttons out of the render lists
            s.Layout = null;
            s.Original.DetachAll();
            foreach (var g in s.Grids.Values) g.DetachAll();

            var grid = Grid(s, layout);
            var all = s.Buttons.Concat(s.Shown.Select(x => x.El)).ToList();
            foreach (var el in all)
            {
                // Any failure throws, so the caller's catch can clear the extras and restore the
                // original menu.
                if (!grid.Attach(el))
                {
                    throw new InvalidOperationException(
                        $"按鈕 {el.handler.gameObject.name} 掛不進右鍵選單的格子");
                }
            }

            if (!s.Window.Attach(grid))
            {
                throw new InvalidOperationException("格子掛不進右鍵選單的視窗");
            }

            if (CollectAllWaterMod.Debug)
            {
                CollectAllWaterMod.DebugLog(
                    $"換格子（{(layout.Length == 0 ? "原本的" : layout)}）：設回前 格子縮放 {grid.handler.transform.localScale}、" +
                    $"位置 {grid.handler.transform.localPosition}；按鈕縮放 {all[0].handler.transform.localScale}、" +
                    $"位置 {all[0].handler.transform.localPosition}；視窗世界縮放 {s.Window.handler.transform.lossyScale}");
            }

            // Put the grid and the buttons back to the original scale and depth
            Restore(grid.handler.transform, s.GridScale);
            // The scales captured in StateFor are reapplied after reattaching; Restore also zeroes
            // each local depth.
            foreach (var el in all) Restore(el.handler.transform, s.ButtonScale);
            grid.Validate();

            // Tag every extra button, including the children of its composites,
            // as a context menu node
            foreach (var x in s.Shown)
            {
                foreach (var t in x.El.handler.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.tag = NodeTag;
                }
            }

            // Stored last, so a throw above leaves Layout null and the next call rebuilds instead
            // of returning early.
            s.Layout = layout;

            if (CollectAllWaterMod.Debug)
            {
                CollectAllWaterMod.DebugLog(
                    $"換格子後：按鈕世界縮放 {all[0].handler.transform.lossyScale}、" +
                    $"啟用 {all[0].handler.gameObject.activeInHierarchy}、位置 {all[0].handler.transform.localPosition}；共 {all.Count} 顆");
            }
        }

        /// <summary>
        /// Enabled and selected uses Select, enabled alone uses Normal, disabled and selected uses
        /// SelectDisabled, and disabled alone uses Disabled. A null selected means no extra is
        /// highlighted.
        /// </summary>
        private static void Paint(State s, Palette c, RichTextElement selected)
        {
            foreach (var e in s.Shown)
            {
                var on = selected != null && e.El == selected;
                var pal = e.Enabled
                    ? (on ? c.Select : c.Normal)
                    : (on ? c.SelectDisabled : c.Disabled);
                e.El.SetText(e.Text, 10000, pal);
            }
        }

        private static Palette Colors(
            RenderHandler.ColorPalette normal, RenderHandler.ColorPalette disabled,
            RenderHandler.ColorPalette select, RenderHandler.ColorPalette selectDisabled)
        {
            return new Palette
            {
                Normal = normal,
                Disabled = disabled,
                Select = select,
                SelectDisabled = selectDisabled,
            };
        }

        /// <summary>
        /// Sets the scale and zeroes only the local z, leaving x and y as they are.
        /// </summary>
        private static void Restore(Transform t, Vector3 scale)
        {
            t.localScale = scale;
            var p = t.localPosition;
            if (p.z != 0f) t.localPosition = new Vector3(p.x, p.y, 0f);
        }

        // One grid per count, so nothing is destroyed to change it. The
        // original always holds the count the window was built with
        private static GridPixelElement Grid(State s, string layout)
        {
            if (string.IsNullOrEmpty(layout)) return s.Original;
            var n = layout.Split(',').Length;
            if (!s.Grids.TryGetValue(n, out var g))
            {
                s.Grids[n] = g = new GridPixelElement(1, s.Buttons.Length + n);
            }

            return g;
        }

        /// <summary>
        /// Called from the prefix's catch; a failure here is logged once and swallowed so nothing
        /// escapes into the game.
        /// </summary>
        private static void TryRestore(State s)
        {
            try
            {
                SetLayout(s, force: true);
            }
            catch (Exception e)
            {
                LogOnce($"restore:{e.Message}", $"換回原本的右鍵選單失敗：{e}");
            }
        }

        /// <summary>
        /// Triple-underscore parameters are Harmony's injection of the handler's private fields by
        /// name.
        /// </summary>
        [HarmonyPatch(typeof(ItemContextHandler), "EqualizeButtonWidths")]
        private static class EqualizePatch
        {
            private static void Prefix(
                PixelWindow ___contextWindow,
                GameItem ___currentItem,
                RenderHandler.ColorPalette ___textColor,
                RenderHandler.ColorPalette ___textDisabledColor,
                RenderHandler.ColorPalette ___textSelectColor,
                RenderHandler.ColorPalette ___textSelectDisabledColor)
            {
                EqualizePrefix(___contextWindow, ___currentItem,
                    Colors(___textColor, ___textDisabledColor, ___textSelectColor, ___textSelectDisabledColor));
            }

            private static void Postfix(PixelWindow ___contextWindow)
            {
                EqualizePostfix(___contextWindow);
            }
        }

        [HarmonyPatch(typeof(ItemContextHandler), "UpdateSelectButtonColor")]
        private static class SelectColorPatch
        {
            private static void Postfix(
                PixelWindow ___contextWindow,
                RichTextElement selectedButton,
                RenderHandler.ColorPalette ___textColor,
                RenderHandler.ColorPalette ___textDisabledColor,
                RenderHandler.ColorPalette ___textSelectColor,
                RenderHandler.ColorPalette ___textSelectDisabledColor)
            {
                if (_state == null || _state.Shown.Count == 0) return;
                SelectPostfix(___contextWindow, selectedButton,
                    Colors(___textColor, ___textDisabledColor, ___textSelectColor, ___textSelectDisabledColor));
            }
        }

        [HarmonyPatch(typeof(ItemContextHandler), "ResetButtonColor")]
        private static class ResetColorPatch
        {
            private static void Postfix(
                PixelWindow ___contextWindow,
                RenderHandler.ColorPalette ___textColor,
                RenderHandler.ColorPalette ___textDisabledColor,
                RenderHandler.ColorPalette ___textSelectColor,
                RenderHandler.ColorPalette ___textSelectDisabledColor)
            {
                if (_state == null || _state.Shown.Count == 0) return;
                ResetColorPostfix(___contextWindow,
                    Colors(___textColor, ___textDisabledColor, ___textSelectColor, ___textSelectDisabledColor));
            }
        }

        [HarmonyPatch(typeof(ItemContextHandler), "TriggerButton")]
        private static class TriggerPatch
        {
            /// <summary>
            /// Returning false skips the original TriggerButton.
            /// </summary>
            private static bool Prefix(
                ItemContextHandler __instance,
                PixelWindow ___contextWindow,
                GameItem ___currentItem,
                RichTextElement button)
            {
                return TriggerPrefix(__instance, ___contextWindow, ___currentItem, button);
            }
        }

        [HarmonyPatch(typeof(ItemContextHandler), "OnEventReset")]
        private static class ResetPatch
        {
            private static void Postfix(PixelWindow ___contextWindow)
            {
                ResetPostfix(___contextWindow);
            }
        }
    }
}

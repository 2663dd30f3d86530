using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using LanlaNia.Inv;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Hides TalmeVik's crafting panel, falling back to the vanilla one, while PoV's Runic Anvil or
    /// hall map windows are open; the anvil also hides TalmeVik's chest panel. When the windows close
    /// (or the hook breaks) the fallback is released and the craft view is marked dirty.
    /// </summary>
    internal static partial class CraftPanelWindows
    {
        private static readonly AccessTools.FieldRef<RectTransform> AnvilWindow =
            AccessTools.StaticFieldRefAccess<RectTransform>(
                AccessTools.Field(typeof(PassiveTree.UI.RunicAnvilWindow), "window"));
        private static readonly AccessTools.FieldRef<Container> AnvilShown =
            AccessTools.StaticFieldRefAccess<Container>(
                AccessTools.Field(typeof(PassiveTree.UI.RunicAnvilWindow), "shown"));
        private static readonly Color Usable = new Color(1f, 0.8f, 0.42f);
        private static readonly Color Unusable = new Color(0.55f, 0.55f, 0.55f);
        private static readonly List<Button> Buttons = new List<Button>();

        private static MethodInfo _fallback, _show;
        private static FieldInfo _vanilla, _applied, _foreign, _fallbackHide;
        private static bool _active;
        private static CanvasGroup _chestGroup;
        private static bool _broken;
        private static float _nextScan;

        internal static string Patch(Harmony harmony)
        {
            var viewType = typeof(CraftView);
            _fallback = AccessTools.Method(viewType, "Fallback", new[] { typeof(bool), typeof(bool) });
            _show = AccessTools.Method(viewType, "Show", new[] { typeof(bool) });
            _vanilla = AccessTools.Field(viewType, "_vanilla");
            _applied = AccessTools.Field(viewType, "_applied");
            _foreign = AccessTools.Field(viewType, "_foreign");
            _fallbackHide = AccessTools.Field(viewType, "_fallbackHide");
            var tick = AccessTools.Method(viewType, "Tick", new[] { typeof(bool), typeof(bool) });
            if (_fallback == null || _show == null || _vanilla == null || _applied == null || _foreign == null
                || _fallbackHide == null || tick == null) return "TalmeVik CraftView fallback members";
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(CraftPanelWindows), nameof(TickPostfix)));
            return null;
        }

        private static void TickPostfix(CraftView __instance, bool open)
        {
            Plugin.Guard(ref _broken, "Runic Anvil / Book of the Halls windows",
                         () => Tick(__instance, open));
            // Once the guard has marked this hook broken, the fallback is released here, so the
            // vanilla panel is not left in place.
            if (_broken && _active) Release(__instance);
        }

        private static void Tick(CraftView view, bool open)
        {
            // TalmeVik owns the panel only when its layout is applied and not handed to another
            // mod; Release checks the same pair.
            var mine = (bool)_applied.GetValue(view) && !(bool)_foreign.GetValue(view);
            bool anvil = AnvilOpen();
            // Only while TalmeVik owns the open panel and one of PoV's windows is up.
            if (mine && open && (anvil || HallMapWindow.IsOpen || HallMapShopWindow.IsOpen))
            {
                _active = true;
                // The TalmeVik panel is hidden first and the vanilla fallback turned on after it;
                // this runs every tick while the windows stay open.
                _show.Invoke(view, new object[] { false });
                _fallback.Invoke(view, new object[] { true, false });
                // Only the anvil hides the chest panel; with a hall map window open, the chest is
                // shown again.
                SetChestHidden(anvil);
            }
            else if (_active) Release(view);
            // Tinting runs whenever the panel is open, whether or not the fallback is active.
            if (open) TintButtons();
        }

        // PoV's anvil buttons in the crafting panel are tinted by whether they can be used; the
        // button list is rescanned at most twice a second.
        private static void TintButtons()
        {
            var crafting = InventoryGui.instance ? InventoryGui.instance.m_crafting : null;
            if (!crafting) return;
            if (Time.unscaledTime >= _nextScan)
            {
                // Unscaled time keeps the 0.5 s rescan going while the game is paused or slowed.
                _nextScan = Time.unscaledTime + 0.5f;
                // This overload fills the shared list, clearing it first, and includes inactive
                // children, so hidden anvil buttons are kept between scans.
                crafting.GetComponentsInChildren(true, Buttons);
                Buttons.RemoveAll(b => b.name != "PT_AnvilButton");
            }
            foreach (var button in Buttons)
            {
                if (!button || !button.image) continue;
                var wanted = button.interactable ? Usable : Unusable;
                // The color is only set when it differs, so it is not written again every frame.
                if (button.image.color != wanted) button.image.color = wanted;
            }
        }

        private static void Release(CraftView view)
        {
            _active = false;
            SetChestHidden(false);
            // When TalmeVik no longer owns the panel, only the chest is restored and its fallback
            // state is left alone.
            if (!(bool)_applied.GetValue(view) || (bool)_foreign.GetValue(view)) return;
            var panel = (CanvasGroup)_vanilla.GetValue(view);
            if (panel)
            {
                panel.alpha = 0f;
                panel.blocksRaycasts = false;
                panel.interactable = false;
            }
            // -1 in _fallbackHide and the Dirty flag make CraftView lay out its own panel again.
            _fallbackHide.SetValue(view, -1);
            CraftView.Dirty = true;
        }

        /// <summary>
        /// Hides or shows TalmeVik's chest panel through a CanvasGroup on it. The group is only added
        /// when the panel is to be hidden; without one there is nothing to show again.
        /// </summary>
        private static void SetChestHidden(bool hide)
        {
            var container = LanlaNia.Patches.InventoryGuiPatches.Chest;
            if (container == null || !container.Panel) return;
            if (!_chestGroup)
            {
                // With no group yet, the panel was never hidden by this class, so there is nothing
                // to undo.
                if (!hide) return;
                // An existing CanvasGroup is used before one is added.
                _chestGroup = container.Panel.GetComponent<CanvasGroup>()
                           ?? container.Panel.gameObject.AddComponent<CanvasGroup>();
            }
            _chestGroup.alpha = hide ? 0f : 1f;
            _chestGroup.blocksRaycasts = !hide;
            _chestGroup.interactable = !hide;
        }
    }
}

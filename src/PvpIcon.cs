/*
 * Switches the icon on SeneaL UI's fifth tab to a Phosphor shield while InventoryGui's PvP toggle
 * is off, and back to the tab's own sprite while it is on. The switch runs in a postfix on
 * TabsView.Tick(bool, bool, float) whenever the tabs are open. The first run saves the existing
 * sprite as _on, and the sprite is only reassigned when it differs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Inv;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

/// <summary>Shows a shield on the PvP tab while PvP is off; the tab's own sword returns
/// while PvP is on.</summary>
internal static class PvpIcon
{
    private const int Tab = 4;
    private static Sprite _on;
    private static Sprite _off;
    private static bool _broken;
    /// <summary>
    /// A reflected accessor for TabsView's private _tabIcons list.
    /// </summary>
    private static readonly AccessTools.FieldRef<TabsView, List<Image>> Icons =
        AccessTools.FieldRefAccess<TabsView, List<Image>>("_tabIcons");

    internal static string Patch(Harmony harmony)
    {
        System.Reflection.MethodInfo tick = AccessTools.Method(typeof(TabsView), "Tick",
            new[] { typeof(bool), typeof(bool), typeof(float) });
        if (tick == null) return "SeneaL TabsView.Tick";
        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(PvpIcon), nameof(TickPostfix)));
        return null;
    }

    private static void TickPostfix(TabsView __instance, bool open)
    {
        if (!open) return;
        Plugin.Guard(ref _broken, "PvP tab icon", () =>
        {
            InventoryGui gui = InventoryGui.instance;
            List<Image> icons = Icons(__instance);
            // The postfix skips the call without a GUI, without a PvP toggle, or when the icon
            // list is too short.
            if (!gui || !gui.m_pvp || icons.Count <= Tab || !icons[Tab]) return;
            Image image = icons[Tab];
            if (!_off)
            {
                // The sprite captured here is taken as the PvP-on icon. If no shield sprite loads,
                // the capture repeats on the next Tick.
                _on = image.sprite;
                _off = Phosphor.Get(Phosphor.Has("shield-check") ? "shield-check" : "shield");
                if (!_off) return;
            }
            Sprite want = gui.m_pvp.isOn ? _on : _off;
            if (image.sprite != want) image.sprite = want;
        });
    }
}

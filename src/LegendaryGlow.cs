/*
 * Adds a coloured frame glow to the shared tooltip panel when the shown item's rarity is above
 * Rare, and removes it otherwise. Patch resolves the optional glow method and the tooltip's panel
 * and body fields, then hooks the tooltip build. Each build calls Step, which stores the tip that
 * Run reads and passes Run and Clear to Plugin.Guard. Made records the glows Run creates so Clear
 * can destroy them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using TMPro;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// <summary>
/// Puts the passive tree's legendary frame glow on our tooltip panel when the shown item's rarity is above
/// the threshold, and removes it otherwise.
/// </summary>
/// <remarks>The glow's <c>Attach</c> is looked up by reflection; when it is absent nothing is patched.</remarks>
internal static class LegendaryGlow
{
    // The name of the glow object the game's Attach creates under the panel.
    private const string Name = "LegendaryFrameGlow";

    /// <summary>
    /// This stays null when the glow type or its Attach is absent, and then Patch returns without
    /// hooking anything.
    /// </summary>
    private static Action<Transform, Vector2, Vector2, float, Color> _attach;
    private static AccessTools.FieldRef<RectTransform> _panel;
    private static AccessTools.FieldRef<TextMeshProUGUI> _body;
    static Tip _tip;

    /// <summary>Looks up the glow and the tooltip's fields and hooks the tooltip build. Returns an error, or null.</summary>
    internal static string Patch(Harmony harmony)
    {
        // The panel and body lookups are marked required and the glow lookups optional.
        // Reflect.Missing is returned as the error.
        Reflect.Begin();
        var g = Reflect.Type("PassiveTree.UI.LegendaryFrameGlow", false);
        _attach = g == null ? null : Reflect.Call<Action<Transform, Vector2, Vector2, float, Color>>(
            g, "Attach", new[] { typeof(Transform), typeof(Vector2), typeof(Vector2), typeof(float), typeof(Color) }, false);
        _panel = Reflect.Static<RectTransform>(typeof(Tooltip), "_panel", true);
        _body = Reflect.Static<TextMeshProUGUI>(typeof(Tooltip), "_body", true);
        if (Reflect.Missing != null) return Reflect.Missing;
        if (_attach == null) return null;
        // AfterBuild is hooked only when HookItem succeeds, and _broken is cleared only when both
        // succeed.
        string error = TooltipHost.HookItem(harmony) ?? TooltipHost.AfterBuild(harmony, 2, Step);
        if (error == null) _broken = false;
        return error;
    }

    static void Step(Tip tip) { _tip = tip; Plugin.Guard(ref _broken, "legendary glow", Run, Clear); }

    /// <summary>The glow colour for the item's rarity, or clear when the item has none worth a glow.</summary>
    static Color Colour(global::ItemDrop.ItemData item)
    {
        if (item == null) return Color.clear;
        var rarity = PassiveTree.Rarity.Of(item);
        // Rare and anything below give a clear colour, which Run treats as no glow.
        return rarity <= PassiveTree.ItemRarity.Rare ? Color.clear : PassiveTree.Rarity.Of(rarity).Name;
    }

    static readonly List<GameObject> Made = new List<GameObject>(2);

    /// <summary>
    /// Starts true and becomes false only after a successful Patch.
    /// </summary>
    static bool _broken = true;

    static readonly Action Run = () =>
    {
        var panel = _panel();
        // Find searches only the panel's direct children.
        var existing = panel.Find(Name) as RectTransform;
        var colour = Colour(TooltipHost.ItemOf(_tip));
        // Kept as is while a glow is wanted and it still matches the panel's size.
        if (existing && colour.a > 0 && existing.sizeDelta == panel.sizeDelta) return;
        // A glow that is no longer wanted, or whose size no longer matches the panel, is destroyed
        // before any replacement is made.
        if (existing)
            UnityEngine.Object.Destroy(existing.gameObject);
        if (colour.a > 0)
        {
            _attach(panel, Vector2.zero, panel.sizeDelta, _body().fontSize, colour);
            // Takes the panel's last child as the glow that Attach just created.
            Made.Add(panel.GetChild(panel.childCount - 1).gameObject);
        }
    };

    static readonly Action Clear = () =>
    {
        // Destroys every recorded glow that is still alive, then empties the list.
        for (int i = 0; i < Made.Count; i++)
            if (Made[i])
                UnityEngine.Object.Destroy(Made[i]);
        Made.Clear();
    };
}

/*
 * Sets ghost icons on TalmeVik UI equipment cells through a postfix on InventoryView.PlaceAzu. It
 * also fills in missing icons on slot definitions through a postfix on CustomSlots.Add. Both load
 * sprites from the assembly's embedded PNG resources through Icon. The placement postfix is
 * required; the slot postfix is optional and only warns when absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TalmeVik.API;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// Gives PoV's wisp, wishbone and lantern belt slots in TalmeVik UI's equipment grid their own
/// ghost icons, and dresses earring and tome slots other mods add without an icon.
internal static class CellIcons
{
    private const string Part = "PoV cell icons";
    private const int BeltLantern = 60;

    private static readonly Dictionary<string, Sprite> Sprites = new();
    /// <summary>
    /// Starts true so no postfix acts before the PlaceAzu patch is in place.
    /// </summary>
    private static bool _broken = true;

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        MethodInfo place = Reflect.Method(typeof(LanlaNia.Inv.InventoryView), "PlaceAzu",
            new[] { typeof(LanlaNia.Inv.GridSkin.Cellv) });
        if (Reflect.Missing != null) return Reflect.Missing;
        harmony.Patch(place, postfix: new HarmonyMethod(typeof(CellIcons), nameof(PlacePostfix)));
        _broken = false;

        Reflect.Begin();
        MethodInfo add = Reflect.Method(typeof(CustomSlots), "Add", new[] { typeof(string), typeof(SlotDef) });
        if (Reflect.Missing != null)
        {
            Plugin.Log.LogWarning("PoV cell icons: " + Reflect.Missing + " is missing; other mods' slots keep TalmeVik UI's icons.");
            return null;
        }
        harmony.Patch(add, postfix: new HarmonyMethod(typeof(CellIcons), nameof(AddPostfix)));
        // Slots registered before the Add postfix existed are dressed once from a snapshot.
        Plugin.Guard(ref _broken, Part, () =>
        {
            foreach (SlotDef def in CustomSlots.Snapshot()) Dress(def);
        }, null);
        return null;
    }

    private static void PlacePostfix(LanlaNia.Inv.GridSkin.Cellv c, ref LanlaNia.Inv.Placement __result)
    {
        // Dead placements and layouts without PoV slots are left alone.
        if (_broken || __result.Dead || !LanlaNia.Inv.AzuModel.Pov) return;
        Sprite icon = null;
        Plugin.Guard(ref _broken, Part, () =>
        {
            LanlaNia.Mods.AzuSlot slot = LanlaNia.Inv.AzuModel.At(c.X, c.Y);
            if (slot == null) return;
            // The slot's Pov value picks the icon; any other value keeps TalmeVik UI's ghost
            // sprite.
            switch (slot.Pov)
            {
                case 43:
                    icon = Icon("wisp");
                    break;
                case 44:
                    icon = Icon("wishbone");
                    break;
                case BeltLantern:
                    icon = Icon("lantern");
                    break;
            }
        }, null);
        // The sprite is assigned outside the guard, and only when one was found.
        if (icon) __result.GhostSprite = icon;
    }

    private static void AddPostfix(SlotDef slot)
    {
        Plugin.Guard(ref _broken, Part, () => Dress(slot), null);
    }

    private static void Dress(SlotDef def)
    {
        // Slots that already have a sprite or an icon name keep them.
        if (def == null || def.Icon || !string.IsNullOrEmpty(def.IconName)) return;
        string name = def.Id == "Earring" ? "earrings" : def.Id == "Tome" || def.Id == "$tome_DO" ? "tome" : null;
        if (name == null) return;
        Sprite icon = Icon(name);
        if (icon) def.Icon = icon;
    }

    private static Sprite Icon(string name)
    {
        if (Sprites.TryGetValue(name, out Sprite sprite)) return sprite;
        using (Stream stream = typeof(CellIcons).Assembly.GetManifestResourceStream("LanlaNia.PovSkills.icons." + name + ".png"))
        {
            if (stream != null)
            {
                // The resource is copied into memory because Decode is given a byte array.
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                sprite = LanlaNia.Theme.Icons.Decode(buffer.ToArray());
            }
        }
        // The result is cached even when the resource is missing, so a missing icon is looked for
        // only once and then returns null.
        return Sprites[name] = sprite;
    }
}

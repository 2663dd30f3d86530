/*
 * Lets BowsBeforeHoes quivers sit in Path of Valheiman's quiver cell. PatchEquipment resolves
 * BowsBeforeHoes' GetEquippedQuiver, IsQuiverSlot and QuiverList and PoV's QuiverSlot.Get by
 * reflection and turns the methods into delegates. It then postfixes ZNetScene.Awake to register
 * each BowsBeforeHoes quiver prefab with EquipmentApi, and Humanoid.EquipItem so that only one
 * quiver stays worn. NewCells also calls Worn to place slot 7 at the worn quiver.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// <summary>BowsBeforeHoes's quivers in Path of Valheiman's quiver.</summary>
internal static class Quivers
{
    private const string Bbh = "Azumatt.BowsBeforeHoes";

    private static FieldInfo _prefabs;
    private static Func<Humanoid, ItemDrop.ItemData> _bbhWorn;
    private static Func<Humanoid, ItemDrop.ItemData> _povWorn;
    private static Func<ItemDrop.ItemData, bool> _isBbh;

    /// <summary>
    /// Returns null when BowsBeforeHoes is not patched in, when no quiver is worn, or when the worn
    /// quiver is no longer in the player's inventory.
    /// </summary>
    internal static ItemDrop.ItemData Worn(Player player)
    {
        ItemDrop.ItemData worn = _bbhWorn?.Invoke(player);
        return worn != null && player.GetInventory().ContainsItem(worn) ? worn : null;
    }

    internal static string PatchEquipment(Harmony harmony)
    {
        PluginInfo mod;
        if (!Chainloader.PluginInfos.TryGetValue(Bbh, out mod)) return "BowsBeforeHoes absent";

        Type functions = mod.Instance.GetType().Assembly.GetType("BowsBeforeHoes.Util.Functions");
        MethodInfo worn = functions == null ? null : AccessTools.Method(functions, "GetEquippedQuiver");
        MethodInfo bbh = functions == null ? null : AccessTools.Method(functions, "IsQuiverSlot", new[] { typeof(ItemDrop.ItemData) });
        MethodInfo pov = AccessTools.Method(typeof(QuiverSlot), "Get");
        _prefabs = AccessTools.Field(mod.Instance.GetType(), "QuiverList");
        // Every reflection lookup is checked before any delegate is built or patch made.
        if (worn == null || bbh == null || pov == null || _prefabs == null) return "quiver equipment contract";

        _bbhWorn = (Func<Humanoid, ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<Humanoid, ItemDrop.ItemData>), worn);
        _povWorn = (Func<Humanoid, ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<Humanoid, ItemDrop.ItemData>), pov);
        _isBbh = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), bbh);

        // Priority.Last together with after Bbh makes these postfixes run after BowsBeforeHoes'
        // own ones on the same methods.
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(typeof(Quivers), nameof(Register)) { priority = Priority.Last, after = new[] { Bbh } });
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)),
            postfix: new HarmonyMethod(typeof(Quivers), nameof(OneQuiver)) { priority = Priority.Last, after = new[] { Bbh } });
        return null;
    }

    /// <summary>
    /// Keeps each prefab name registered once, even when Awake runs again.
    /// </summary>
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);

    private static void Register(ZNetScene __instance)
    {
        // Only prefabs that the scene can resolve by name are registered. The equip callback
        // succeeds when the item is already worn, or when EquipItem succeeds and the item is worn
        // afterwards.
        foreach (GameObject prefab in (IEnumerable<GameObject>)_prefabs.GetValue(null))
            if (prefab && __instance.GetPrefab(prefab.name) && Registered.Add(prefab.name))
                EquipmentApi.RegisterQuiver(prefab.name, 3,
                    (player, item) => Worn(player) == item || (player.EquipItem(item, true) && Worn(player) == item),
                    (player, item) => player.UnequipItem(item, true), (player, item) => Worn(player) == item);
    }

    /// <summary>Keeps one quiver worn: equipping a quiver of one mod takes off the other
    /// mod's worn quiver.</summary>
    private static void OneQuiver(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // Only successful equips by a player count.
        if (!__result || item == null || __instance is not Player player) return;
        ItemDrop.ItemData bbh = Worn(player), pov = _povWorn(player);
        if (bbh == null || pov == null || bbh == pov) return;
        // When a BowsBeforeHoes quiver was just equipped while a PoV quiver was worn, the PoV one
        // comes off. When the PoV one was just equipped, the BowsBeforeHoes one comes off instead.
        if (bbh == item && _isBbh(item)) { player.UnequipItem(pov, false); return; }
        if (pov == item) player.UnequipItem(bbh, false);
    }
}

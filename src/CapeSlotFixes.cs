/*
 * Patches CapeSlot.IsCape, Humanoid.GetSetCount, CapeSlot.Set and CapeSlot.Clear. Each patch runs
 * a guarded cached delegate that reads its inputs from static fields, which are set just before
 * the call and cleared after it. _broken starts true and is cleared only after every member has
 * been found and patched, so no patch acts on a partial setup.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Mods;

namespace LanlaNia.PovSkills;

// TalmeVik stores the cape outside the game's shoulder item, but its equip, count and
// inventory callbacks still inspect ItemData fields before using the stored item.
// This component keeps items that are not capes out of the cape check, counts the
// stored cape towards its set and refreshes the equipment effects when it changes.
internal static class CapeSlotFixes {
    private const string Name = "TalmeVik cape slot fixes";
    private const string HunterGuid = "Dreanegade.Hunter_Legacy";
    private static AccessTools.FieldRef<Humanoid> _owner;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _shoulder;
    private static Action<Humanoid> _updateEffects;
    private static HashSet<string> _quivers;
    private static ItemDrop.ItemData _checkItem;
    private static bool _notCape;
    private static Humanoid _setWho;
    private static string _setName;
    private static bool _addSet;
    private static Humanoid _refreshWho;
    private static bool _broken = true;

    internal static string Patch(Harmony harmony) {
        Reflect.Begin();
        var isCape = Reflect.Method(typeof(CapeSlot), "IsCape", new[] { typeof(ItemDrop.ItemData) });
        // The prefix writes a bool __result for a static method, so any other shape returns a
        // message instead of being patched.
        if (isCape != null && (!isCape.IsStatic || isCape.ReturnType != typeof(bool)))
            return "TalmeVik LanlaNia.Mods.CapeSlot.IsCape (signature)";
        // Set and Clear are patched to refresh the equipment effects.
        var setCape = Reflect.Method(typeof(CapeSlot), "Set", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) });
        var clearCape = Reflect.Method(typeof(CapeSlot), "Clear", new[] { typeof(Humanoid), typeof(bool) });
        _owner = Reflect.Static<Humanoid>(typeof(CapeSlot), "_owner");
        _shoulder = Reflect.Field<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        var setCount = Reflect.Method(typeof(Humanoid), "GetSetCount", new[] { typeof(string) });
        _updateEffects = Reflect.Call<Action<Humanoid>>(typeof(Humanoid), "UpdateEquipmentStatusEffects");
        if (Reflect.Missing != null) return Reflect.Missing;
        // With Hunter Legacy loaded, its quiver prefabs are read so those items are
        // not taken for capes.
        if (Chainloader.PluginInfos.ContainsKey(HunterGuid)) {
            var registry = Reflect.Type("Hunter_Legacy.CustomSlotSystem", false);
            var field = registry == null
                ? null
                : Reflect.Static<Dictionary<string, HashSet<string>>>(registry, "LocalSlotPrefabs", false);
            var prefabs = field?.Invoke();
            if (prefabs != null && prefabs.TryGetValue("quiver", out var quivers) && quivers != null)
                _quivers = quivers;
            else
                Plugin.Log.LogWarning(Name + ": Hunter Legacy quiver list unavailable; falling back to TalmeVik custom slots.");
        }
        harmony.Patch(isCape, prefix: new HarmonyMethod(typeof(CapeSlotFixes), nameof(IsCapePrefix)));
        harmony.Patch(setCount, postfix: new HarmonyMethod(typeof(CapeSlotFixes), nameof(GetSetCountPostfix)));
        harmony.Patch(setCape, postfix: new HarmonyMethod(typeof(CapeSlotFixes), nameof(SetPostfix)));
        harmony.Patch(clearCape,
            prefix: new HarmonyMethod(typeof(CapeSlotFixes), nameof(ClearPrefix)),
            postfix: new HarmonyMethod(typeof(CapeSlotFixes), nameof(ClearPostfix)));
        _broken = false;
        return null;
    }

    private static bool IsCapePrefix(ItemDrop.ItemData item, ref bool __result) {
        // Only Shoulder items are examined. Everything else goes straight to the original IsCape.
        if (_broken || item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)
            return true;
        _checkItem = item;
        _notCape = false;
        Plugin.Guard(ref _broken, Name, CheckNotCape);
        _checkItem = null;
        // Returning false skips the original and reports that the item is not a cape. Returning
        // true lets the original decide.
        if (!_notCape) return true;
        __result = false;
        return false;
    }

    private static readonly Action CheckNotCape = () => {
        var item = _checkItem;
        // A backpack returns with _notCape still false, so the original IsCape decides for it.
        if (Backpacks.IsBackpack(item)) return;
        if (_quivers != null && item.m_dropPrefab && _quivers.Contains(item.m_dropPrefab.name)) {
            _notCape = true;
            return;
        }
        // An item that has a custom-store target is reported as not a cape.
        if (Inv.CustomStore.UseTarget(item) != null) _notCape = true;
    };

    // The stored cape is not in the shoulder slot, so the vanilla count misses it;
    // it is added once when its owner asks for its set.
    private static void GetSetCountPostfix(Humanoid __instance, string setName, ref int __result) {
        // A null or empty set name, or no stored cape, leaves the vanilla count unchanged.
        if (_broken || string.IsNullOrEmpty(setName) || CapeSlot.Item == null)
            return;
        _setWho = __instance;
        _setName = setName;
        _addSet = false;
        Plugin.Guard(ref _broken, Name, CheckSetCount);
        _setWho = null;
        _setName = null;
        // For example, if vanilla counts two pieces of a set and the stored cape belongs to the
        // same set and owner, the result becomes three.
        if (_addSet) __result++;
    }

    private static readonly Action CheckSetCount = () => {
        var cape = CapeSlot.Item;
        if (cape == null || cape.m_shared == null || cape.m_shared.m_setName != _setName) return;
        var owner = _owner();
        // Only the stored cape's own owner gets the extra count, so other humanoids asking for the
        // same set are not affected.
        if (owner == null || owner != _setWho) return;
        if (_shoulder(_setWho) == cape) return; // vanilla already owns and counts it
        _addSet = true;
    };

    private static void SetPostfix(Humanoid h) {
        // Only a live Player gets its equipment effects refreshed after a cape is set.
        if (_broken || h is not Player p || !p) return;
        _refreshWho = p;
        Plugin.Guard(ref _broken, Name, RefreshEffects);
        _refreshWho = null;
    }

    private static void ClearPrefix(out bool __state) {
        // Records whether a cape was stored before Clear ran, so the postfix refreshes effects
        // only when a cape was actually present to remove.
        __state = CapeSlot.Item != null;
    }

    private static void ClearPostfix(Humanoid h, bool __state) {
        if (_broken || !__state || h is not Player p || !p) return;
        _refreshWho = p;
        Plugin.Guard(ref _broken, Name, RefreshEffects);
        _refreshWho = null;
    }

    /// <summary>
    /// Reads _refreshWho, which the postfixes set just before the guarded call and clear right
    /// after it.
    /// </summary>
    private static readonly Action RefreshEffects = () => _updateEffects(_refreshWho);
}

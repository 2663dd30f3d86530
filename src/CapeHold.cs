/*
 * Installs one prefix on Humanoid.EquipItem, ordered first and ahead of the listed Harmony id. The
 * prefix clears CapeSlot's stored owner through CapeSlot.Clear when that owner is a different
 * object from the equipping Player and is not the live local player.
 */
using System;
using HarmonyLib;
using LanlaNia.Mods;

namespace LanlaNia.PovSkills;

// TalmeVik's Humanoid.EquipItem requests a hold reset after every successful local
// equip. If TalmeVik's cape owns a character whose Humanoid object is not the local
// Player component PovSkills checks here, that reset clears the cape later in the
// same pipeline and refreshes the Inventory back onto TalmeVik's cape slot.
// This prefix runs first, before TalmeVik's own, so it recognises that stale owner
// and removes it before TalmeVik queues its reset.
internal static class CapeHold {
    private const string Name = "TalmeVik cape hold reset";
    private static AccessTools.FieldRef<Humanoid> _owner;
    private static Action<Humanoid, bool> _clear;
    private static bool _broken;
    private static Player _player;

    internal static string Patch(Harmony harmony) {
        Reflect.Begin();
        var cape = typeof(CapeSlot);
        _owner = Reflect.Static<Humanoid>(cape, "_owner");
        _clear = Reflect.Call<Action<Humanoid, bool>>(
            cape, "Clear", new[] { typeof(Humanoid), typeof(bool) });
        var equip = Reflect.Method(typeof(Humanoid), "EquipItem",
                                   new[] { typeof(ItemDrop.ItemData), typeof(bool) });
        if (Reflect.Missing != null) return Reflect.Missing;
        harmony.Patch(equip,
            prefix: new HarmonyMethod(typeof(CapeHold), nameof(EquipPrefix))
                { priority = Priority.First, before = new[] { "seneaL.valheim.ui" } });
        return null;
    }

    private static void EquipPrefix(Humanoid __instance) {
        // Acts only while a cape is stored and the equipping Humanoid is a Player.
        if (_broken || CapeSlot.Item == null || __instance is not Player player) return;
        // _player hands the instance to the cached Reset delegate and is cleared right after, so
        // no reference is kept between calls.
        _player = player;
        Plugin.Guard(ref _broken, Name, Reset);
        _player = null;
    }

    private static readonly Action Reset = () => {
        var owner = _owner();
        // `is null` compares by reference, so a destroyed owner gets past this check. The
        // equipping Player itself never triggers a clear.
        if (owner is null || owner == _player) return;
        // A destroyed owner, or one that is not the local player, leads to Clear being called with
        // the equipping Player and false.
        if (!owner || owner != Player.m_localPlayer)
            _clear(_player, false);
    };
}

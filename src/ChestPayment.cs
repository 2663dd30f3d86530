/*
 * Hooks the player's resource consumption so that a chest-payment routine reached by reflection
 * also accounts for items taken from a backpack. The prefix stores the call's arguments in static
 * fields, runs that routine's Prefix to get a bill object, and counts each required item in the
 * backpack. The postfix acts only when the original method was skipped. It adds what left the
 * backpack to the bill's Before counts, then runs the routine's Finalizer with that bill. The
 * static fields hold one call's state from prefix to postfix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    internal static class ChestPayment
    {
        private const string Part = "chest payment with a backpack";

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var consume = Reflect.Method(typeof(Player), "ConsumeResources", null, true);
            var host = Reflect.Inner(Reflect.Type("PassiveTree.Conveniences", true), "Player_ConsumeResources_Chests", true);
            var bill = Reflect.Inner(host, "Bill", true);
            // Reflect.Missing is checked after each batch of lookups. A non-null value is returned
            // as the reason nothing was patched.
            if (Reflect.Missing != null) return Reflect.Missing;
            _povBefore = Reflect.Method(host, "Prefix", null, true);
            _povAfter = Reflect.Method(host, "Finalizer", null, true);
            _billBefore = Reflect.Info(bill, "Before", true);
            if (Reflect.Missing != null) return Reflect.Missing;

            // Only the parameters this class fills or reads are checked: Player first,
            // requirements second, a bool sixth, and the bill as an out parameter seventh. A
            // mismatch returns a description and leaves the method unpatched.
            ParameterInfo[] pb = _povBefore.GetParameters();
            if (pb.Length != 7 || pb[0].ParameterType != typeof(Player) || pb[1].ParameterType != typeof(Piece.Requirement[])
                || pb[5].ParameterType != typeof(bool) || !pb[6].IsOut || pb[6].ParameterType.GetElementType() != bill)
                return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Prefix (signature)";
            ParameterInfo[] pa = _povAfter.GetParameters();
            if (pa.Length != 2 || pa[0].ParameterType != typeof(Player) || pa[1].ParameterType != bill)
                return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Finalizer (signature)";
            if (_billBefore.FieldType != typeof(Dictionary<string, int>)) return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Bill.Before (type)";

            // Harmony runs higher priorities first. So this prefix runs before default-priority
            // prefixes, and this postfix runs after default-priority postfixes.
            harmony.Patch(consume, prefix: new HarmonyMethod(typeof(ChestPayment), "ConsumePrefix") { priority = 800 },
                postfix: new HarmonyMethod(typeof(ChestPayment), "ConsumePostfix") { priority = 0 });
            return null;
        }

        private static readonly Dictionary<string, int> InPack = new Dictionary<string, int>();
        /// <summary>
        /// These arrays are shared by every call. Each slot is written before every Invoke, and
        /// slot 6 is reset to null so no earlier bill is read back as the out value.
        /// </summary>
        private static readonly object[] BeforeArgs = new object[7];
        private static readonly object[] AfterArgs = new object[2];

        private static readonly Action Open = delegate
        {
            // While Core.Stock.On is set, or when the player has no pack, nothing happens and
            // _bill stays null, so the postfix does nothing either.
            if (Core.Stock.On) return;
            _pack = Core.Stock.Pack(_player);
            if (_pack == null) return;
            BeforeArgs[0] = _player;
            BeforeArgs[1] = _requirements;
            BeforeArgs[2] = _quality;
            BeforeArgs[3] = _itemQuality;
            BeforeArgs[4] = _multiplier;
            BeforeArgs[5] = true;
            BeforeArgs[6] = null;
            _povBefore.Invoke(null, BeforeArgs);
            _bill = BeforeArgs[6];
            InPack.Clear();
            foreach (Piece.Requirement q in _requirements)
            {
                if (q == null || !q.m_resItem) continue;
                string key = q.m_resItem.m_itemData.m_shared.m_name;
                // Counts are taken before consumption and keyed by item name. A name required
                // twice is counted once.
                if (!InPack.ContainsKey(key)) InPack[key] = _pack.CountItems(key, _itemQuality, true);
            }
        };

        private static readonly Action Close = delegate
        {
            var beforeMap = (Dictionary<string, int>)_billBefore.GetValue(_bill);
            foreach (var item in InPack)
            {
                // Example: 10 in the pack before and 4 now means 6 were spent, and 6 is added to
                // the bill's Before entry. Names missing from that map, and counts that did not
                // drop, are left alone.
                int spent = item.Value - _pack.CountItems(item.Key, _itemQuality, true);
                if (spent > 0 && beforeMap.ContainsKey(item.Key)) beforeMap[item.Key] += spent;
            }
            AfterArgs[0] = _player;
            AfterArgs[1] = _bill;
            _povAfter.Invoke(null, AfterArgs);
        };

        private static MethodInfo _povBefore;
        private static MethodInfo _povAfter;
        private static FieldInfo _billBefore;
        private static bool _broken;
        private static Player _player;
        private static Piece.Requirement[] _requirements;
        private static int _quality;
        private static int _itemQuality;
        private static int _multiplier;
        private static object _bill;
        private static Inventory _pack;

        private static void ConsumePrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Cleared first so a bill from an earlier call never reaches the postfix. Only the
            // local player's calls that carry requirements are handled.
            _bill = null;
            if (_broken || __instance != Player.m_localPlayer || requirements == null) return;
            _player = __instance;
            _requirements = requirements;
            _quality = qualityLevel;
            _itemQuality = itemQuality;
            _multiplier = multiplier;
            // Guard receives _broken by reference. Once it is set, both the prefix and the postfix
            // stop acting.
            Plugin.Guard(ref _broken, Part, Open);
        }

        private static void ConsumePostfix(bool __runOriginal)
        {
            if (_bill == null) return;
            // The bill is completed only when the original method did not run. Otherwise it is
            // dropped without calling the Finalizer.
            if (__runOriginal || _broken) { _bill = null; return; }
            Plugin.Guard(ref _broken, Part, Close);
            _bill = null;
        }
    }
}

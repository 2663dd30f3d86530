/*
 * Makes the other mod's quiver prefabs usable in the PassiveTree quiver slot. Patch runs once at
 * load: it reads the prefab names by reflection and installs Harmony hooks. The first ObjectDB
 * postfix then fixes the policy, registers the quivers and retypes them, and the other hooks act
 * only while that policy (_ours) is on. Callbacks pass their inputs through static fields to
 * cached delegates run under Plugin.Guard, and clear those fields afterwards. The other mod's own
 * slot visibility follows Shown, reapplied after every CustomStore.Resync.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Inv;
using UnityEngine;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Hunter Legacy's quivers in PoV's quiver slot: registers them with PoV, moves their
    /// item type, and hides Hunter Legacy's own quiver slot while PoV takes them.
    /// Stands aside when Path of Bumin Fixes is installed.
    /// </summary>
    internal static class HunterLegacyInPovQuiverCell
    {
        /// <summary>
        /// Passed to every Plugin.Guard call and used in the log line written when standing aside.
        /// </summary>
        private const string Name = "PoV quiver cell for Hunter Legacy";
        /// <summary>
        /// Plugin GUIDs looked up in Chainloader.PluginInfos: Patch does nothing unless the first
        /// is present, and Dress stands aside when the second is present.
        /// </summary>
        private const string HunterGuid = "Dreanegade.Hunter_Legacy";
        private const string BuminGuid = "pathofbumin.fixes";
        /// <summary>
        /// Passed to RegisterQuiver for every registered prefab.
        /// </summary>
        private const int ArrowCells = 3;

        /// <summary>
        /// Drop prefab names of the other mod's quivers, filled in Patch and matched by IsHunters.
        /// </summary>
        private static readonly HashSet<string> Prefabs = new HashSet<string>();

        /// <summary>
        /// Starts true, so Shown keeps the other slot visible until Patch reaches its last step and
        /// clears it.
        /// </summary>
        private static bool Broken = true;

        // The policy for this host's mod list, fixed once.
        private static bool _decided;
        /// <summary>
        /// Set only when the fixes mod is absent; while it is false the equip, put and test hooks
        /// return early and Dress leaves item types alone.
        /// </summary>
        private static bool _ours;

        /// <summary>Depth of PoV's own quiver-slot code on the stack.</summary>
        private static int _inPov;

        /// <summary>The item IsPostfix asks about.</summary>
        private static ItemDrop.ItemData _asked;

        /// <summary>IsHunters' verdict while the callback runs.</summary>
        private static bool _hunter;

        // The player and item Put and EquipItem ran on, for the callbacks.
        private static Player _who;
        private static ItemDrop.ItemData _put;

        /// <summary>
        /// Prefix on PassiveTree's own quiver handlers; the depth counts only once _ours is set, so
        /// IsPostfix can tell calls made from inside that code.
        /// </summary>
        private static void EnterPov()
        {
            if (_ours)
                Plugin.Guard(ref Broken, Name, Enter);
        }

        /// <summary>
        /// Runs as a Harmony finalizer, so the depth is lowered even when the patched handler
        /// throws.
        /// </summary>
        private static void LeavePov()
        {
            if (_ours)
                Plugin.Guard(ref Broken, Name, Leave);
        }

        /// <summary>
        /// Hunter Legacy's quivers are told apart by drop prefab name (Prefabs).
        /// </summary>
        private static bool IsHunters(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && Prefabs.Contains(item.m_dropPrefab.name);

        /// <summary>
        /// Reads Hunter Legacy's quiver prefabs and patches ObjectDB, PoV's quiver slot,
        /// equipping and CustomStore.Resync. Does nothing without the mod; returns what
        /// is missing, or null.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            // Without the other mod nothing is patched, and null reports that nothing is missing.
            if (!Chainloader.PluginInfos.ContainsKey(HunterGuid))
                return null;

            // Every lookup is made before Reflect.Missing is read, so any failed lookup is
            // returned before a single patch is applied.
            Reflect.Begin();
            Type local = Reflect.Type("Hunter_Legacy.CustomSlotSystem", true);
            AccessTools.FieldRef<Dictionary<string, HashSet<string>>> prefabs =
                local == null ? null : Reflect.Static<Dictionary<string, HashSet<string>>>(
                    local, "LocalSlotPrefabs", true);
            MethodInfo awake = Reflect.Method(typeof(ObjectDB), "Awake", null, true);
            MethodInfo copy = Reflect.Method(typeof(ObjectDB), "CopyOtherDB", null, true);
            MethodInfo isQuiver = Reflect.Method(typeof(PassiveTree.Quivers), "Is",
                new Type[] { typeof(ItemDrop.ItemData) }, true);
            // These are PassiveTree's Equip prefix, Check postfix and Tooltip postfix, wrapped
            // below so _inPov counts while they run.
            MethodInfo equipPrefix = Reflect.Method(
                Reflect.Inner(typeof(PassiveTree.QuiverSlot), "Equip", true), "Prefix", null, true);
            MethodInfo checkPostfix = Reflect.Method(
                Reflect.Inner(typeof(PassiveTree.QuiverSlot), "Check", true), "Postfix", null, true);
            MethodInfo tip = Reflect.Method(
                Reflect.Inner(typeof(PassiveTree.Quivers), "Tooltip", true), "Postfix", null, true);
            MethodInfo put = Reflect.Method(typeof(PassiveTree.QuiverSlot), "Put",
                new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) }, true);
            MethodInfo equip = Reflect.Method(typeof(Humanoid), "EquipItem",
                new Type[] { typeof(ItemDrop.ItemData), typeof(bool) }, true);
            MethodInfo resync = Reflect.Method(typeof(CustomStore), "Resync", null, true);
            if (Reflect.Missing != null)
                return Reflect.Missing;
            // Invokes the field ref to read the other mod's static dictionary; its "quiver" entry
            // holds the prefab names.
            Dictionary<string, HashSet<string>> slots = prefabs();
            HashSet<string> quiverPrefabs;
            if (slots == null || !slots.TryGetValue("quiver", out quiverPrefabs) || quiverPrefabs == null)
                return "Hunter Legacy Hunter_Legacy.CustomSlotSystem.LocalSlotPrefabs[\"quiver\"]";
            Prefabs.UnionWith(quiverPrefabs);

            // Last priority runs this postfix after the other postfixes on Awake and CopyOtherDB,
            // so it sees the prefabs as they leave them.
            var late = new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell),
                nameof(DbPostfix))
                { priority = HarmonyLib.Priority.Last };
            harmony.Patch(awake, postfix: late);
            harmony.Patch(copy, postfix: late);
            // Each handler gets EnterPov as prefix and LeavePov as finalizer, so the two pair up
            // on every call.
            foreach (MethodInfo method in new MethodInfo[] { equipPrefix, checkPostfix, tip })
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(EnterPov)),
                    finalizer: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(LeavePov)));
            harmony.Patch(isQuiver,
                postfix: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(IsPostfix)));
            harmony.Patch(put,
                postfix: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(PutPostfix)));
            harmony.Patch(equip,
                postfix: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(EquipPostfix))
                { priority = HarmonyLib.Priority.Last });
            harmony.Patch(resync,
                postfix: new HarmonyMethod(typeof(HunterLegacyInPovQuiverCell), nameof(ResyncPostfix)));
            // Reached only after every patch call has been made.
            Broken = false;
            return null;
        }

        /// <summary>The slot owners Hunter Legacy's quiver slot may be registered under.</summary>
        private static readonly string[] SlotOwners =
            { "AzuEPI.emulated", "Azumatt.AzuExtendedPlayerInventory" };

        // After every CustomStore.Resync, Hunter Legacy's quiver slot follows Shown.
        private static void ResyncPostfix()
        {
            Plugin.Guard(ref Broken, Name, delegate
            {
                // The slot may be registered under either owner, and each one found gets the Shown
                // delegate itself rather than a value computed now.
                foreach (string mod in SlotOwners)
                {
                    SlotDef cell = CustomSlots.Find(mod, HunterSlot);
                    if (cell != null)
                        cell.Visible = Shown;
                }
            });
        }

        /// <summary>Hunter Legacy's quiver prefabs' item type moves to PoV's quiver type.</summary>
        private static void DbPostfix(ObjectDB __instance)
        {
            Plugin.Guard(ref Broken, Name, delegate { Dress(__instance); });
        }

        /// <summary>
        /// Decides the policy once, retypes the quiver prefabs and reads from the first
        /// one whether PoV takes them.
        /// </summary>
        private static void Dress(ObjectDB db)
        {
            // The policy is fixed on the first database postfix, not in Patch.
            if (!_decided)
            {
                _decided = true;
                // With the fixes mod present nothing is registered and _ours stays false, so the
                // quivers keep their type and only _hide is still read below.
                if (Chainloader.PluginInfos.ContainsKey(BuminGuid))
                    Plugin.Log.LogInfo(Name +
                        ": Path of Bumin Fixes is installed, so this part stands aside (Hunter Legacy keeps its own Quiver cell"
                        + " unless Path of Bumin Fixes takes its quivers).");
                else
                {
                    RegisterWithPov();
                    _ours = true;
                }
            }
            // Unity's bool check stops a missing or destroyed ObjectDB here, after the policy is
            // already fixed.
            if (!db)
                return;
            bool first = false;
            foreach (string name in Prefabs)
            {
                GameObject prefab = db.GetItemPrefab(name);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                // Names absent from this database, and prefabs without an ItemDrop or shared data,
                // are skipped.
                ItemDrop.ItemData.SharedData shared = drop ? drop.m_itemData?.m_shared : null;
                if (shared == null)
                    continue;
                // Changing the shared data retypes every item built from this prefab; only
                // Shoulder items move, so a later pass leaves the Utility ones alone.
                if (_ours && shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                // _hide comes from the first prefab found in each pass, HashSet order decides
                // which one that is, and later passes overwrite it.
                if (!first)
                {
                    first = true;
                    _hide = TakenByPov(prefab, drop.m_itemData);
                }
            }
        }

        /// <summary>Would Valheiman's quiver slot accept a copy of this quiver?</summary>
        private static bool TakenByPov(GameObject prefab, ItemDrop.ItemData template)
        {
            // The clone keeps the template untouched, and setting m_dropPrefab gives it the prefab
            // that IsHunters reads.
            ItemDrop.ItemData probe = template.Clone();
            probe.m_dropPrefab = prefab;
            return Equipment.Accepts("quiver", probe);
        }

        /// <summary>
        /// Registers every Hunter Legacy quiver prefab with PoV: equip, unequip and the
        /// equipped test.
        /// </summary>
        private static void RegisterWithPov()
        {
            foreach (string name in Prefabs)
                PassiveTree.Gear.EquipmentApi.RegisterQuiver(name, ArrowCells,
                    delegate (Player p, ItemDrop.ItemData item)
                    {
                        // Succeeds at once if the item is already on; otherwise the result is
                        // EquipItem's own.
                        return p.IsItemEquiped(item) || p.EquipItem(item, true);
                    },
                    delegate (Player p, ItemDrop.ItemData item) { p.UnequipItem(item, true); },
                    delegate (Player p, ItemDrop.ItemData item)
                    {
                        // Unity's bool check makes a destroyed player count as not equipped.
                        return (bool)p && item != null && p.IsItemEquiped(item);
                    });
        }

        private static readonly Action Enter = delegate { _inPov++; };

        /// <summary>
        /// Never lowers the depth below zero, so a finalizer without a counted prefix, such as when
        /// _ours turned on mid-call, leaves it at zero.
        /// </summary>
        private static readonly Action Leave = delegate { if (_inPov > 0) _inPov--; };

        /// <summary>
        /// Reads _asked and writes _hunter; IsPostfix sets both around the Guard call.
        /// </summary>
        private static readonly Action Ask = delegate { _hunter = IsHunters(_asked); };

        /// <summary>
        /// Reused buffer for ClearHunters, emptied after each use so it keeps no items.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Bag = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Every other equipped Hunter Legacy quiver comes off when one is put in.
        /// </summary>
        private static readonly Action ClearHunters = delegate
        {
            Player who = _who;
            ItemDrop.ItemData keep = _put;
            // The loop walks a copy, so items are never unequipped while the inventory's own list
            // is being enumerated.
            Bag.Clear();
            Bag.AddRange(who.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData item in Bag)
            {
                // Example: quivers A and B are equipped and A is put in; A is kept as _put and B
                // comes off.
                if (item != keep && IsHunters(item) && who.IsItemEquiped(item))
                    who.UnequipItem(item, true);
            }
            Bag.Clear();
        };

        /// <summary>
        /// When a Hunter Legacy quiver is equipped, the quiver PoV's slot holds comes off.
        /// </summary>
        private static readonly Action ClearPov = delegate
        {
            Player who = _who;
            ItemDrop.ItemData quiver = _put;
            // Nothing happens unless the item is one of the other mod's quivers and the equip took
            // effect.
            if (!IsHunters(quiver) || !who.IsItemEquiped(quiver))
                return;
            ItemDrop.ItemData held = PassiveTree.QuiverSlot.Get(who);
            // Example: the slot holds quiver X and quiver Y is equipped, so X comes off; if the
            // slot already holds Y, nothing is removed.
            if (held != null && held != quiver)
                who.UnequipItem(held, true);
        };

        /// <summary>Hunter Legacy's custom slot that holds the Quiver.</summary>
        private const string HunterSlot = "$quiver_DO";

        private static void PutPostfix(Humanoid h, ItemDrop.ItemData it)
        {
            // The cached ClearHunters takes no arguments, so the player and item go through _who
            // and _put, which are cleared once it returns.
            if (!_ours || !(h is Player p))
                return;
            _who = p;
            _put = it;
            Plugin.Guard(ref Broken, Name, ClearHunters);
            _who = null;
            _put = null;
        }

        private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Acts only after a successful equip by a player.
            if (!__result || !_ours || !(__instance is Player p) || item == null)
                return;
            _who = p;
            _put = item;
            Plugin.Guard(ref Broken, Name, ClearPov);
            _who = null;
            _put = null;
        }

        private static void IsPostfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns a false answer true, and never inside PassiveTree's own quiver code,
            // which still gets the original answer; only Utility items, the type Dress gives these
            // quivers, are checked.
            if (__result || !_ours || _inPov > 0 || item?.m_shared == null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
                return;
            _asked = item;
            // Reset first, so a failed Ask leaves the answer false.
            _hunter = false;
            Plugin.Guard(ref Broken, Name, Ask);
            _asked = null;
            if (_hunter)
                __result = true;
        }

        /// <summary>Whether PoV takes Hunter Legacy's quivers, read once from the ObjectDB.</summary>
        private static bool _hide;

        /// <summary>The PoV state last read by ReadPov.</summary>
        private static bool _pov;

        private static readonly Action ReadPov = delegate { _pov = AzuModel.Pov; };

        /// <summary>Hunter Legacy's quiver slot shows unless PoV takes its quivers and PoV is on.</summary>
        private static readonly Func<bool> Shown = delegate
        {
            // Example: with _hide true and AzuModel.Pov true the result is false and the slot
            // hides; with _hide false or Broken set it always shows.
            if (Broken || !_hide)
                return true;
            Plugin.Guard(ref Broken, Name, ReadPov);
            // Broken is read again after the Guard call, so if it is now set the slot stays shown.
            return Broken || !_pov;
        };
    }
}

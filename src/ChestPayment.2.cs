/*
 * Wraps Player.ConsumeResources for the local player by calling PoV's chest prefix and finalizer
 * itself through reflection. The prefix stores the call's arguments in static fields, opens PoV's
 * bill and counts how many of each required item the backpack holds. If the original method was
 * skipped, the postfix subtracts the new backpack counts from the old ones and adds the difference
 * to the bill's Before dictionary, then calls PoV's finalizer with the bill. The signature checks
 * in Patch ensure the fixed seven and two slot argument arrays match PoV's methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

#pragma warning disable IDE0019

namespace LanlaNia.PovSkills {
  // When PoV pays resources from nearby chests, what was taken from the player's
  // backpack is added to the bill PoV settles.
  internal static class ChestPayment {

    /// <summary>
    /// Name of this part, passed to each Guard call.
    /// </summary>
    private const string Part = "chest payment with a backpack";
    private static MethodInfo _povBefore, _povAfter;
    private static FieldInfo _billBefore;
    private static bool _broken;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      MethodInfo method = Reflect.Method(typeof(Player), "ConsumeResources", null, true);
      Type chests = Reflect.Inner(Reflect.Type("PassiveTree.Conveniences", true), "Player_ConsumeResources_Chests", true);
      Type bill = Reflect.Inner(chests, "Bill", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      _povBefore = Reflect.Method(chests, "Prefix", null, true);
      _povAfter = Reflect.Method(chests, "Finalizer", null, true);
      _billBefore = Reflect.Info(bill, "Before", true);
      // The signature checks below only run once all three lookups have succeeded.
      if (Reflect.Missing != null) return Reflect.Missing;
      ParameterInfo[] pre = _povBefore.GetParameters();
      // Only the parameter slots filled by Open are checked by type; slot 6 must be an out
      // parameter of the bill type, so it can carry the bill back.
      if (pre.Length != 7 || pre[0].ParameterType != typeof(Player) || pre[1].ParameterType != typeof(Piece.Requirement[])
          || pre[5].ParameterType != typeof(bool) || !pre[6].IsOut || pre[6].ParameterType.GetElementType() != bill)
        return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Prefix (signature)";
      ParameterInfo[] post = _povAfter.GetParameters();
      if (post.Length != 2 || post[0].ParameterType != typeof(Player) || post[1].ParameterType != bill)
        return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Finalizer (signature)";
      // Close casts this field to Dictionary<string, int>, so any other type is refused here.
      if (_billBefore.FieldType != typeof(Dictionary<string, int>))
        return "PoV PassiveTree.Conveniences.Player_ConsumeResources_Chests.Bill.Before (type)";
      // Ahead of PoV's own prefix, or its decision comes to nothing.
      harmony.Patch(method,
        prefix: new HarmonyMethod(typeof(ChestPayment), "ConsumePrefix") { priority = Priority.First },
        postfix: new HarmonyMethod(typeof(ChestPayment), "ConsumePostfix") { priority = Priority.Last });
      // A null result means both patches were attached.
      return null;
    }

    // The state of one consumption, from the prefix to the postfix.
    private static Player _player;
    private static Piece.Requirement[] _requirements;
    private static int _quality, _itemQuality, _multiplier;
    private static object _bill;
    private static Inventory _pack;
    /// <summary>
    /// Item name mapped to the backpack's count when the bill was opened.
    /// </summary>
    private static readonly Dictionary<string, int> InPack = new Dictionary<string, int>();
    private static readonly object[] BeforeArgs = new object[7];
    private static readonly object[] AfterArgs = new object[2];
    // Opens PoV's bill and notes how much of each required item the backpack holds.
    private static readonly Action Open = () => {
      // When Stock.On is true, or there is no backpack, _bill stays null and the postfix does
      // nothing.
      if (Stock.On) return;
      _pack = Stock.Pack(_player);
      if (_pack == null) return;
      BeforeArgs[0] = _player;
      BeforeArgs[1] = _requirements;
      BeforeArgs[2] = _quality;
      BeforeArgs[3] = _itemQuality;
      BeforeArgs[4] = _multiplier;
      BeforeArgs[5] = true;
      BeforeArgs[6] = null;
      // Reflection copies the out parameter back into the argument array, so slot 6 holds the bill
      // after the call.
      _povBefore.Invoke(null, BeforeArgs);
      _bill = BeforeArgs[6];
      InPack.Clear();
      foreach (Piece.Requirement requirement in _requirements) {
        if (requirement == null || !requirement.m_resItem) continue;
        string name = requirement.m_resItem.m_itemData.m_shared.m_name;
        // Each distinct name is counted once, at the call's item quality, even if several
        // requirements name it.
        if (!InPack.ContainsKey(name)) InPack[name] = _pack.CountItems(name, _itemQuality, true);
      }
    };
    // Adds what left the backpack to the bill, then lets PoV settle it.
    private static readonly Action Close = () => {
      var before = (Dictionary<string, int>)_billBefore.GetValue(_bill);
      foreach (KeyValuePair<string, int> entry in InPack) {
        // For example, a backpack that held 10 wood and now holds 7 gives 3 taken; if the bill's
        // Before had 5 wood, it becomes 8.
        int taken = entry.Value - _pack.CountItems(entry.Key, _itemQuality, true);
        // Only names already in Before are raised; a name that is missing there is not added.
        if (taken > 0 && before.ContainsKey(entry.Key)) before[entry.Key] += taken;
      }
      AfterArgs[0] = _player;
      AfterArgs[1] = _bill;
      _povAfter.Invoke(null, AfterArgs);
    };
    private static void ConsumePrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier) {
      // Cleared first, so every early return leaves the postfix with nothing to close.
      _bill = null;
      // Only the local player's consumption with a requirements array is handled.
      if (_broken || __instance != Player.m_localPlayer || requirements == null) return;
      _player = __instance;
      _requirements = requirements;
      _quality = qualityLevel;
      _itemQuality = itemQuality;
      _multiplier = multiplier;
      Plugin.Guard(ref _broken, Part, Open);
    }
    private static void ConsumePostfix(bool __runOriginal) {
      if (_bill == null) return;
      // Close only runs when the original method was skipped; if it ran, or the part is broken,
      // the bill is dropped unsettled.
      if (__runOriginal || _broken) { _bill = null; return; }
      Plugin.Guard(ref _broken, Part, Close);
      // Cleared again so a later consumption cannot close this bill.
      _bill = null;
    }
  }
}

/*
 * Extends Stack's quick stack to anvils and rune chests. Patch hooks Stack.Nearby to drop both
 * kinds from Stack's own candidates. It also hooks Stack.QuickStack to run Store afterwards and
 * add Store's moved-item count to Stack's result. It registers a lock that keeps locked inventory
 * slots out. Store walks every container in Core.Stock.All, keeps the reachable, permitted ones
 * and stores into each; if either postfix breaks, Disable lifts the slot lock.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Net;
using LanlaNia.Mods;
using UnityEngine;
using PassiveTree;
using RunicCraft = PassiveTree.RunicCraft;

namespace LanlaNia.PovSkills {
  // Quick stack for the anvil and the rune chest. Stack's Nearby() set leaves both out. After
  // Stack.QuickStack, our own pass stores into each one in range that the player may open. The
  // anvil takes items through its own StackNear. The rune chest takes them through StackAll when
  // it already holds one of the items, or when an item is its currency. A rune chest that is
  // open is skipped. Locked inventory slots are kept out of quick stack.
  internal static class QuickStackStations {
    private const string Name = "PoV station quick stack";
    /// <summary>
    /// Key under which the slot lock is registered and later removed.
    /// </summary>
    private const string Owner = "synedor.lanlania.povskills";
    internal static ConfigEntry<float> Range;
    private static Func<Player, List<ItemDrop.ItemData>> _movable;
    private static AccessTools.FieldRef<HashSet<Container>> _asked;
    private static AccessTools.FieldRef<int> _moved;
    private static AccessTools.FieldRef<int> _chests;
    private static AccessTools.FieldRef<InventoryGui, Container> _open;
    private static bool _broken;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      var nearby = Reflect.Method(typeof(Stack), "Nearby", new[] { typeof(Vector3) }, true);
      var quick = Reflect.Method(typeof(Stack), "QuickStack", new[] { typeof(Player) }, true);
      _movable = Reflect.Call<Func<Player, List<ItemDrop.ItemData>>>(typeof(QuickStack), "Movable", new[] { typeof(Player) }, true);
      _asked = Reflect.Static<HashSet<Container>>(typeof(QuickStack), "asked", true);
      _moved = Reflect.Static<int>(typeof(QuickStack), "moved", true);
      _chests = Reflect.Static<int>(typeof(QuickStack), "chests", true);
      _open = Reflect.Field<InventoryGui, Container>("m_currentContainer", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(nearby, postfix: new HarmonyMethod(typeof(QuickStackStations), "NearbyPostfix"));
      harmony.Patch(quick, postfix: new HarmonyMethod(typeof(QuickStackStations), "QuickStackPostfix"));
      // Locked inventory slots stay out of every quick stack.
      Valheiman.Api.QuickStack.Lock(Owner, (pl, at) => LanlaNia.Inv.Slots.Locked(at.x, at.y));
      return null;
    }

    // Stack's own candidate set, minus the anvil and the rune chest, which Store handles.
    private static void NearbyPostfix(List<Container> __result) {
      if (_broken) return;
      Plugin.Guard(ref _broken, Name, () => {
        // Removes in place from the list Nearby returns, so Stack never visits these containers
        // itself.
        __result.RemoveAll(c => RunicCraft.Anvil.Is(c) || RuneChest.Is(c));
      }, Disable);
    }

    // Our pass over the anvil and the rune chest. The items it moves are added to the count that
    // Stack reports.
    private static void QuickStackPostfix(Player p, ref int __result) {
      if (p == null || !Policy.CanQuickStack) return;
      if (_broken) return;
      int added = 0;
      Plugin.Guard(ref _broken, Name, () => added = Store(p), Disable);
      // added starts at 0, so Stack's count grows only by what Store returned.
      __result += added;
    }

    private static int Store(Player p) {
      float range = Range.Value;
      var inv = p.GetInventory();
      long playerId = p.GetPlayerID();
      var movable = _movable(p);
      if (movable.Count == 0) return 0;
      // The container the inventory screen has open, read from its m_currentContainer field; null
      // when there is no screen.
      var open = InventoryGui.instance != null ? _open(InventoryGui.instance) : null;
      bool fresh = false;
      int moved = 0;
      foreach (var c in Core.Stock.All) {
        if (c == null) continue;
        // Only the anvil and the rune chest; Nearby() keeps them out of Stack's own pass.
        if (!RunicCraft.Anvil.Is(c) && !RuneChest.Is(c)) continue;
        var nview = Core.Stock.Nview(c);
        if (nview == null || !nview.IsValid() || c.GetInventory() == null) continue;
        var piece = c.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) continue;
        if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
        if (!Core.Stock.CanAccess(c, playerId)) continue;
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0, false, false)) continue;
        // A container in use is skipped unless the player has it open. An open rune chest is still
        // skipped below, so only an open anvil passes.
        if (c.IsInUse() && c != open) continue;
        if (RuneChest.Is(c) && c == open) continue;
        int before = inv.NrOfItems();
        if (RunicCraft.Anvil.Is(c)) RunicCraft.Anvil.StackNear(c, p, movable);
        else if (movable.Exists(it => RuneChest.Currency(it)
            || c.GetInventory().ContainsItemByName(it.m_shared.m_name))) {
          // QuickStack's moved and chests counters are zeroed once per pass, before the first rune
          // chest. Each chest is added to its asked set before StackAll.
          if (!fresh) { _moved() = 0; _chests() = 0; fresh = true; }
          _asked().Add(c);
          c.StackAll();
        }
        // Counts the drop in the player's item count across this container: 12 before and 9 after
        // adds 3.
        moved += before - inv.NrOfItems();
      }
      return moved;
    }

    /// <summary>
    /// Lifts the slot lock when either postfix breaks.
    /// </summary>
    private static readonly Action Disable = () => Valheiman.Api.QuickStack.Unlock(Owner);
  }
}

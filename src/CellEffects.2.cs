/*
 * Runs as a postfix after each InventoryGrid.UpdateGui. It stores the grid in a static field and
 * runs the prebuilt Draw action through Guard, with Undo as the second action. Draw looks up the
 * item in each element's cell, passes it to PoV's DimSlot, and then, when PoV's influence effect
 * was found, syncs that effect and lifts its root one sibling up. Undo resets the alpha of every
 * element's CanvasGroup to 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

#pragma warning disable IDE0019

namespace LanlaNia.PovSkills {
  // On each refresh of an inventory grid, dims its cells through PoV's slot dimming
  // and keeps PoV's influence overlay above the dim; on failure the cells are undimmed.
  internal static class CellEffects {

    private static Action<InventoryElement, ItemDrop.ItemData> _dim;
    private static Action<InventoryElement, ItemDrop.ItemData> _influence;
    private static Type _influenceType;
    private static FieldInfo _influenceRoot;
    /// <summary>
    /// Reflection handle to the grid's element list; it is read both when drawing and when undoing.
    /// </summary>
    private static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> _elements;
    /// <summary>
    /// Grid of the current refresh; Draw and Undo are parameterless actions, so they read it from
    /// here.
    /// </summary>
    private static InventoryGrid _grid;
    private static bool _broken;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      MethodInfo method = Reflect.Method(typeof(InventoryGrid), "UpdateGui", null, true);
      _elements = Reflect.Field<InventoryGrid, List<InventoryElement>>("m_elements", true);
      _dim = Reflect.Call<Action<InventoryElement, ItemDrop.ItemData>>(typeof(PassiveTree.Identify), "DimSlot", new[] { typeof(InventoryElement), typeof(ItemDrop.ItemData) }, true);
      // The update method, element list and dimming call are required; the influence parts below
      // are optional.
      if (Reflect.Missing != null) return Reflect.Missing;
      _influenceType = Reflect.Type("PassiveTree.UI.InfluenceSlotFx", false);
      if (_influenceType != null) {
        _influence = Reflect.Call<Action<InventoryElement, ItemDrop.ItemData>>(_influenceType, "Sync", new[] { typeof(InventoryElement), typeof(ItemDrop.ItemData) }, false);
        _influenceRoot = Reflect.Info(_influenceType, "root", false);
      }
      // Both the Sync call and the root field are needed, so if either is missing the influence
      // step is switched off and Draw only dims.
      if (_influence == null || _influenceRoot == null) {
        _influence = null;
        Plugin.Log.LogWarning("PoV's cell effects: " + (Reflect.Missing ?? "PassiveTree.UI.InfluenceSlotFx") + " is missing; influenced items show plain cells");
      }
      harmony.Patch(method, postfix: new HarmonyMethod(typeof(CellEffects), "UpdatePostfix"));
      return null;
    }
    private static void UpdatePostfix(InventoryGrid __instance) {
      // Once _broken is set, later refreshes return here without touching the cells.
      if (_broken) return;
      _grid = __instance;
      Plugin.Guard(ref _broken, "PoV's cell effects", Draw, Undo);
    }
    // PoV's own cell overlay, moved over the dim.
    private static void Influence(InventoryElement e, ItemDrop.ItemData item) {
      _influence(e, item);
      var mark = e.GetComponent(_influenceType);
      var root = mark ? _influenceRoot.GetValue(mark) as RectTransform : null;
      // UI siblings draw in order, later ones on top; moving the root from index 0 to 1 draws it
      // after the first sibling. A root that is already further up, or that has no sibling, stays
      // put.
      if (root && root.GetSiblingIndex() == 0 && root.parent.childCount > 1) root.SetSiblingIndex(1);
    }
    private static readonly Action Draw = () => {
      Inventory inventory = _grid.GetInventory();
      List<InventoryElement> elements = _elements(_grid);
      // An inventory or element list that is null leaves the cells untouched.
      if (inventory == null || elements == null) return;
      foreach (InventoryElement e in elements) {
        // Elements without a button are passed over.
        if (!e || !e.m_button) continue;
        // The item at the element's cell position goes to DimSlot and Sync.
        ItemDrop.ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
        _dim(e, item);
        if (_influence != null) Influence(e, item);
      }
    };
    private static readonly Action Undo = () => {
      // The grid is checked first, since Undo may run for a grid that was destroyed.
      List<InventoryElement> elements = _grid ? _elements(_grid) : null;
      if (elements == null) return;
      foreach (InventoryElement e in elements) {
        var group = e ? e.GetComponent<CanvasGroup>() : null;
        if (group) group.alpha = 1f;
      }
    };
  }
}

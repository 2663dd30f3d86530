/*
 * Shares one postfix on the rune vault window's Refresh among any number of steps, and adds one
 * step that swaps each slot's hover tip for TalmeVik's. On each refresh that step turns every
 * slot's game tooltip off or on to match whether TalmeVik's tips are on. It binds slots to a tip
 * builder only when the window or the slot count has changed. The tip itself is built at hover
 * time from the open container: the target slot's first item, or a sample for a rune slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PassiveTree;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using Valheiman.Api;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.PovSkills {
  // The rune vault's slots get TalmeVik's item tips, and the game's own hover tip on them gives way
  // while TalmeVik's tips are on.
  internal static class RuneChestTips {
    // Every step that follows the vault window's refresh hangs from one patch instead of one each.
    static readonly List<Action> Steps = new List<Action>();

    internal static string AfterRefresh(Harmony harmony, Action step) {
      // Only the first step installs the patch, so a missing Refresh is reported only then; later
      // steps simply join the list.
      if (Steps.Count == 0) {
        Reflect.Begin();
        MethodInfo refresh = Reflect.Method(typeof(RuneChestWindow), nameof(RuneChestWindow.Refresh), new[] { typeof(InventoryGui) });
        if (Reflect.Missing != null) return Reflect.Missing;
        harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(RuneChestTips), nameof(RefreshPostfix)));
      }
      Steps.Add(step);
      return null;
    }

    /// <summary>
    /// Steps run in the order they were added.
    /// </summary>
    static void RefreshPostfix() { foreach (Action s in Steps) s(); }

    static AccessTools.FieldRef<List<RuneChestWindow.Cell>> _cells;
    static AccessTools.FieldRef<RuneChestWindow.Cell, string> _id;
    static AccessTools.FieldRef<RuneChestWindow.Cell, global::UITooltip> _tip;
    static AccessTools.FieldRef<global::InventoryGui, global::Container> _container;
    static Func<global::Container, string, global::ItemDrop.ItemData> _sample;
    static readonly Tip Empty = new Tip();
    static bool _broken;

    // The window whose slots were last bound, and how many: slots are bound again only when
    // either changes.
    static Transform _boundWindow;
    static int _boundCount;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      _cells = Reflect.Static<List<RuneChestWindow.Cell>>(typeof(RuneChestWindow), nameof(RuneChestWindow.cells));
      _id = Reflect.Field<RuneChestWindow.Cell, string>(nameof(RuneChestWindow.Cell.Id));
      _tip = Reflect.Field<RuneChestWindow.Cell, global::UITooltip>(nameof(RuneChestWindow.Cell.Tip));
      _container = Reflect.Field<global::InventoryGui, global::Container>("m_currentContainer");
      _sample = Reflect.Call<Func<global::Container, string, global::ItemDrop.ItemData>>(
        typeof(RuneChest), nameof(RuneChest.Sample), new[] { typeof(global::Container), typeof(string) });
      // Every lookup must succeed before the step is added, since TipStep and TipOf call each
      // accessor without a null check.
      if (Reflect.Missing != null) return Reflect.Missing;
      return AfterRefresh(harmony, TipStep);
    }

    static void TipStep() {
      Plugin.Guard(ref _broken, "rune vault tooltips", () => {
        List<RuneChestWindow.Cell> cells = _cells();
        // The first slot's parent stands for the window; with no slots, or a destroyed first slot,
        // there is no window.
        Transform window = cells.Count > 0 && cells[0] ? cells[0].transform.parent : null;
        // Binding is skipped only when the same window, with the same count, was fully bound last
        // time.
        bool same = window && ReferenceEquals(window, _boundWindow) && cells.Count == _boundCount;
        bool whole = window != null;
        for (int i = 0; i < cells.Count; i++) {
          RuneChestWindow.Cell cell = cells[i];
          // A destroyed slot marks this pass incomplete, so the window is not remembered and the
          // next refresh binds again.
          if (!cell) { whole = false; continue; }
          bool tips = BridgeTips.On || Prefs.Tooltips.Active;
          // The game's own hover tip is off while TalmeVik's tips are on.
          UITooltip t = _tip(cell);
          // Written only when the value differs, so the setter is not called on every refresh.
          if (t && t.enabled == tips) t.enabled = !tips;
          // Slots that BridgeTips already has are not bound a second time.
          if (!same && !BridgeTips.Has(cell)) Bind(cell);
        }
        _boundWindow = whole ? window : null;
        _boundCount = cells.Count;
      }, null);
    }

    // The tip is built when it is shown, from what the slot holds then.
    static void Bind(RuneChestWindow.Cell cell) {
      BridgeTips.Bind((RectTransform)cell.transform, () => TipOf(cell));
    }

    // The target slot shows the item in it, or a hint while it is empty; a rune slot shows a
    // sample of its rune.
    static Tip TipOf(RuneChestWindow.Cell cell) {
      global::InventoryGui gui = global::InventoryGui.instance;
      global::Container chest = gui ? _container(gui) : null;
      // No tip is shown without an inventory window, an open container and a live slot.
      if (!cell || !chest) return null;
      string rune = _id(cell);
      // A slot with no rune id is the target slot, read from the container's first cell.
      global::ItemDrop.ItemData it = rune == null ? chest.GetInventory().GetItemAt(0, 0) : _sample(chest, rune);
      if (it == null) {
        // A rune with no sample shows no tip; only the target slot shows a hint when it is empty.
        if (rune != null) return null;
        return BridgeTips.Text(Empty, Kit.Clean(Texts.Get("ui.runevault.target", "Place an item here")), "");
      }
      return rune == null
        ? BridgeTips.Item(it, new[] { BridgeTips.Lmb, "Pick up" })
        : BridgeTips.Item(it, new[] { BridgeTips.Lmb, "To the bag", BridgeTips.Rmb, "Use" });
    }
  }
}

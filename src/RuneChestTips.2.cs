/*
 * Replaces the rune vault window's native cell tooltips with BridgeTips tooltips built from the
 * vault's items. It also owns a single Harmony postfix on RuneChestWindow.Refresh that runs a list
 * of steps, which other features join through AfterRefresh. Patch resolves the cell list, the cell
 * fields, the open container and RuneChest.Sample, then registers TipStep. On each refresh TipStep
 * toggles the native tooltip and binds a bridge tip to each cell that lacks one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanlaNia.PovSkills
{
    internal static class RuneChestTips
    {
        private static readonly Tip Empty = new Tip();

        private static AccessTools.FieldRef<List<RuneChestWindow.Cell>> _cells;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, string> _id;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, UITooltip> _tip;
        private static AccessTools.FieldRef<InventoryGui, Container> _container;
        private static Func<Container, string, ItemDrop.ItemData> _sample;

        private static bool _broken;

        private static readonly List<Action> Steps = new List<Action>();

        internal static string AfterRefresh(Harmony harmony, Action step)
        {
            // Only the first registration patches Refresh. A failed lookup returns before the step
            // is added, which leaves Steps empty so the next caller tries again.
            if (Steps.Count == 0)
            {
                Reflect.Begin();
                var refresh = Reflect.Method(typeof(RuneChestWindow), "Refresh", new[] { typeof(InventoryGui) });
                if (Reflect.Missing != null)
                    return Reflect.Missing;

                harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(RuneChestTips), nameof(RefreshPostfix)));
            }

            Steps.Add(step);
            return null;
        }

        private static void RefreshPostfix()
        {
            // Steps run in registration order on every refresh.
            foreach (var step in Steps)
                step();
        }

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _cells = Reflect.Static<List<RuneChestWindow.Cell>>(typeof(RuneChestWindow), "cells");
            _id = Reflect.Field<RuneChestWindow.Cell, string>("Id");
            _tip = Reflect.Field<RuneChestWindow.Cell, UITooltip>("Tip");
            _container = Reflect.Field<InventoryGui, Container>("m_currentContainer");
            _sample = Reflect.Call<Func<Container, string, ItemDrop.ItemData>>(typeof(RuneChest), "Sample",
                new[] { typeof(Container), typeof(string) });
            // Any required miss stops here, before TipStep is registered.
            if (Reflect.Missing != null)
                return Reflect.Missing;

            return AfterRefresh(harmony, TipStep);
        }

        private static void TipStep()
        {
            Plugin.Guard(ref _broken, "rune vault tooltips", () =>
            {
                foreach (var cell in _cells())
                {
                    if (!cell)
                        continue;

                    var on = BridgeTips.On || Prefs.Tooltips.Active;
                    var tip = _tip(cell);
                    // Keeps the native UITooltip enabled exactly when neither bridge tips nor the
                    // tooltip pref is active, and writes only when the value differs.
                    if (tip && tip.enabled == on)
                        tip.enabled = !on;

                    // Each cell is bound once. The bound lambda calls TipOf, which reads the
                    // cell's item at the time of the call rather than at refresh time.
                    if (!BridgeTips.Has(cell))
                    {
                        var held = cell;
                        BridgeTips.Bind((RectTransform)cell.transform, () => TipOf(held));
                    }
                }
            });
        }

        private static Tip TipOf(RuneChestWindow.Cell cell)
        {
            var window = InventoryGui.instance;
            var container = window ? _container(window) : null;
            // A destroyed cell or no open container window gives no tip.
            if (!cell || !container)
                return null;

            var id = _id(cell);
            // A cell with no Id is the placement target and shows the container's slot (0,0).
            // Every other cell looks up its item through Sample by its Id.
            var item = id == null ? container.GetInventory().GetItemAt(0, 0) : _sample(container, id);
            if (item == null)
            {
                // An empty target shows the localized placement hint. A cell that has an Id but no
                // item gives no tip.
                return id != null ? null
                    : BridgeTips.Text(Empty, Kit.Clean(L.Id("ui.runevault.target", "Place an item here")), "");
            }

            // The target cell offers left click to pick up. Vault cells offer left click to move
            // the item to the bag and right click to use it.
            return id == null
                ? BridgeTips.Item(item, BridgeTips.Lmb, "Pick up")
                : BridgeTips.Item(item, BridgeTips.Lmb, "To the bag", BridgeTips.Rmb, "Use");
        }
    }
}

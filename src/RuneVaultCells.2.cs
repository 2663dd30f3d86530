/*
 * Dresses the rune vault window's cells as Slot widgets and makes them reachable with a gamepad.
 * Step joins the Refresh postfix owned by RuneChestTips and runs Dress. Dress creates a Slot for
 * each active cell the first time it sees that cell, then fills the Slot from the cell's number or
 * from the container's first slot. Undress tears the Slots down. When RuneChestWindow.Click and
 * InventoryView.PadButtons both resolve, a PadButtons postfix adds dressed cells to the pad list,
 * and Make forwards pad presses to Click.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanlaNia.PovSkills
{
    internal static class RuneVaultCells
    {
        /// <summary>
        /// Holds cells weakly, so a collected cell does not keep its Slot alive. Add throws on a
        /// key that already exists, which is why Make runs only after TryGetValue misses.
        /// </summary>
        private static readonly ConditionalWeakTable<RuneChestWindow.Cell, Slot> Slots = new ConditionalWeakTable<RuneChestWindow.Cell, Slot>();

        private static AccessTools.FieldRef<List<RuneChestWindow.Cell>> _cells;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, string> _id;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, TMP_Text> _number;
        private static AccessTools.FieldRef<InventoryGui, Container> _container;
        /// <summary>
        /// The last parent whose fonts were restyled, so VanillaSkin.Fonts runs once for each new
        /// parent.
        /// </summary>
        private static Transform _styled;

        private static bool _broken;
        /// <summary>
        /// Hides or restores the number label of the cell that shows the container's item.
        /// </summary>
        private static Unseen _count;
        private static System.Action<RuneChestWindow.Cell, PointerEventData.InputButton> _click;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _cells = Reflect.Static<List<RuneChestWindow.Cell>>(typeof(RuneChestWindow), "cells");
            _id = Reflect.Field<RuneChestWindow.Cell, string>("Id");
            _number = Reflect.Field<RuneChestWindow.Cell, TMP_Text>("Number");
            _container = Reflect.Field<InventoryGui, Container>("m_currentContainer");

            // The required lookups stop here. The click and pad lookups below are optional and do
            // not set Missing.
            if (Reflect.Missing != null)
                return Reflect.Missing;

            _click = Reflect.Call<System.Action<RuneChestWindow.Cell, PointerEventData.InputButton>>(typeof(RuneChestWindow), "Click",
                new[] { typeof(RuneChestWindow.Cell), typeof(PointerEventData.InputButton) }, need: false);
            var pad = Reflect.Method(typeof(InventoryView), "PadButtons", new[] { typeof(List<RectTransform>) }, need: false);

            // Pad targets are added only when Click exists to act on them.
            if (_click != null && pad != null)
                harmony.Patch(pad, postfix: new HarmonyMethod(typeof(RuneVaultCells), nameof(PadTargets)));

            return RuneChestTips.AfterRefresh(harmony, Step);
        }

        private static void PadTargets(List<RectTransform> into)
        {
            Plugin.Guard(ref _broken, "rune vault cells", () =>
            {
                var window = InventoryGui.instance;
                // Nothing is added unless a container is open.
                if (!window || !_container(window))
                    return;

                foreach (var cell in _cells())
                {
                    // Only active cells that Dress has already given a Slot become pad targets.
                    if (cell && cell.gameObject.activeInHierarchy && Slots.TryGetValue(cell, out _))
                        into.Add((RectTransform)cell.transform);
                }
            }, Undress);
        }

        private static void Step()
        {
            Plugin.Guard(ref _broken, "rune vault cells", Dress, Undress);
        }

        private static Slot Make(RuneChestWindow.Cell cell)
        {
            var rect = (RectTransform)cell.transform;
            // The Slot spans the cell's width, rounded, at height 38, with icon, quality and
            // durability turned off.
            var slot = new Slot(rect, Mathf.RoundToInt(rect.rect.width), 38, null, icon: false, quality: false, durability: false);
            Slots.Add(cell, slot);

            var input = cell.GetComponent<UIInputHandler>() ?? cell.gameObject.AddComponent<UIInputHandler>();
            // Delegate.Combine appends to the existing handlers, so the cell's own pointer
            // handlers still run.
            input.m_onPointerEnter = (System.Action<UIInputHandler>)System.Delegate.Combine(input.m_onPointerEnter,
                new System.Action<UIInputHandler>(_ => slot.SetHover(true)));
            input.m_onPointerExit = (System.Action<UIInputHandler>)System.Delegate.Combine(input.m_onPointerExit,
                new System.Action<UIInputHandler>(_ => slot.SetHover(false)));
            // A click is forwarded only while Pad.Down reports OK for a left click or Use for a
            // right click; otherwise the handler does nothing.
            input.m_onLeftClick = (System.Action<UIInputHandler>)System.Delegate.Combine(input.m_onLeftClick,
                new System.Action<UIInputHandler>(_ => { if (Pad.Down(Pad.Btn.OK)) _click?.Invoke(cell, PointerEventData.InputButton.Left); }));
            input.m_onRightClick = (System.Action<UIInputHandler>)System.Delegate.Combine(input.m_onRightClick,
                new System.Action<UIInputHandler>(_ => { if (Pad.Down(Pad.Btn.Use)) _click?.Invoke(cell, PointerEventData.InputButton.Right); }));

            var parent = rect.parent;
            // Fonts are restyled only when a cell under a new parent is dressed for the first
            // time.
            if (parent && parent != _styled)
            {
                _styled = parent;
                VanillaSkin.Fonts(parent);
            }

            return slot;
        }

        private static readonly Action Dress = () =>
        {
            var window = InventoryGui.instance;
            var container = window ? _container(window) : null;
            // With no open container, nothing is dressed on this refresh.
            if (!container)
                return;

            foreach (var cell in _cells())
            {
                if (!cell || !cell.gameObject.activeInHierarchy)
                    continue;

                if (!Slots.TryGetValue(cell, out var slot))
                    slot = Make(cell);

                var count = _number(cell);
                // For vault cells with an Id, a non-empty number text shows the Slot with no icon,
                // and an empty number clears it.
                if (_id(cell) != null)
                {
                    if (count && count.text.Length > 0)
                        slot.SetIcon(null, false);
                    else
                        slot.Clear();
                    continue;
                }

                // The cell with no Id shows whatever item sits in the container's slot (0,0).
                var item = container.GetInventory().GetItemAt(0, 0);
                if (item == null)
                {
                    slot.Clear();
                    continue;
                }

                slot.Set(item);
                // A stackable item hides the cell's own number label; a single-item type restores
                // it.
                if (item.m_shared.m_maxStackSize > 1)
                    _count.Hide(count);
                else
                    _count.Restore();
            }
        };

        private static readonly Action Undress = () =>
        {
            // The hidden number is restored first. Each Slot found is then destroyed and its entry
            // removed, so the next Dress rebuilds it through Make.
            _count.Restore();
            var cells = _cells();
            // A null cell list leaves nothing to undo.
            if (cells == null)
                return;

            foreach (var cell in cells)
            {
                if (cell && Slots.TryGetValue(cell, out var slot))
                {
                    slot.Destroy();
                    Slots.Remove(cell);
                }
            }
        };
    }
}

/*
 * Finds the rune vault's private cell list, the cells' id and number fields and the inventory's
 * open container by reflection, then wraps each active cell in a Slot kept in a weak table keyed
 * by the cell. Dress runs after every vault refresh: it tints first, then makes any missing slot
 * and sets each slot's icon from the cell or the open box. PadTargets reads the same table, so the
 * pad is only offered cells that are already dressed. Both hooks go through Plugin.Guard with
 * _broken and Undress, which destroys every look, veil and slot and restores what was hidden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // The rune vault's cells, dressed with our slots: the icon of
    // what they hold, hover, pad clicks handed to the vault's own
    // Click, and a veil behind the window at a chest or an anvil.
    internal static class RuneVaultCells
    {
        /// <summary>
        /// All four accessors are required lookups, so a miss in any of them ends Patch before
        /// anything is hooked.
        /// </summary>
        private static AccessTools.FieldRef<List<RuneChestWindow.Cell>>   _cells;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, string> _id;
        private static AccessTools.FieldRef<RuneChestWindow.Cell, TMP_Text> _number;
        private static AccessTools.FieldRef<InventoryGui, Container>        _container;

        // The cells' parent that was last given the vanilla fonts.
        private static Transform _styled;

        // Set once the dressing has failed, so it stops trying.
        private static bool _broken;

        /// <summary>
        /// Holds the vault's number label that Dress hides, so Restore, here and in Undress, can
        /// bring it back.
        /// </summary>
        private static Unseen _count;

        /// <summary>
        /// Optional lookup; when it is null, cells ignore pad presses and PadTargets is never
        /// patched in.
        /// </summary>
        private static Action<RuneChestWindow.Cell, PointerEventData.InputButton> _click;

        /// <summary>
        /// _kind is the station read for _tintBox; _lit records whether Look showed anything last
        /// time, so Tint still calls Look once after the station becomes None, and that call hides
        /// the veils.
        /// </summary>
        private static BeyondPersonal.Station _kind = BeyondPersonal.Station.None;
        private static bool _lit;

        /// <summary>
        /// Order matters: the required lookups first, then the BeyondPersonal patch, the optional
        /// click and pad hooks, and last the refresh hook that drives Step. The refresh hook's
        /// result is passed back as Patch's own result.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _cells     = Reflect.Static<List<RuneChestWindow.Cell>>(typeof(RuneChestWindow), "cells", true);
            _id        = Reflect.Field<RuneChestWindow.Cell, string>("Id", true);
            _number    = Reflect.Field<RuneChestWindow.Cell, TMP_Text>("Number", true);
            _container = Reflect.Field<InventoryGui, Container>("m_currentContainer", true);
            // A non-null Missing is returned as the reason, and nothing after this line runs.
            if (Reflect.Missing != null) return Reflect.Missing;

            BeyondPersonal.Patch();
            _click = Reflect.Call<Action<RuneChestWindow.Cell, PointerEventData.InputButton>>(
                typeof(RuneChestWindow), "Click",
                new[] { typeof(RuneChestWindow.Cell), typeof(PointerEventData.InputButton) }, false);

            MethodInfo pad = Reflect.Method(typeof(InventoryView), "PadButtons",
                new[] { typeof(List<RectTransform>) }, false);
            // A targeted cell with no Click could not be pressed, so pad targeting needs both
            // lookups.
            if (_click != null && pad != null)
                harmony.Patch(pad, postfix: new HarmonyMethod(typeof(RuneVaultCells),
                    nameof(PadTargets)));

            return RuneChestTips.AfterRefresh(harmony, Step);
        }

        // The dressed cells that are live, offered to the pad as
        // targets while a container is open.
        private static void PadTargets(List<RectTransform> into)
        {
            // Postfix to PadButtons: it adds to the list the pad already built, and only while a
            // container is open.
            Plugin.Guard(ref _broken, "rune vault cells", () =>
            {
                InventoryGui gui = InventoryGui.instance;
                if (!gui || !_container(gui)) return;
                foreach (RuneChestWindow.Cell cell in _cells())
                {
                    if (!cell || !cell.gameObject.activeInHierarchy) continue;
                    if (Slots.TryGetValue(cell, out _)) into.Add((RectTransform)cell.transform);
                }
            }, Undress);
        }

        /// <summary>
        /// Weak keys: a cell the vault destroys takes its entry with it, so the table never keeps
        /// dead cells alive.
        /// </summary>
        private static readonly ConditionalWeakTable<RuneChestWindow.Cell, Slot> Slots =
            new ConditionalWeakTable<RuneChestWindow.Cell, Slot>();

        private static void Step()
        {
            Plugin.Guard(ref _broken, "rune vault cells", Dress, Undress);
        }

        private static Slot Make(RuneChestWindow.Cell cell)
        {
            RectTransform rt = (RectTransform)cell.transform;
            // Sized to the cell's current width, rounded to whole pixels, and 38 high.
            Slot slot = new Slot(rt, Mathf.RoundToInt(rt.rect.width), 38, null, false, false, false);
            Slots.Add(cell, slot);

            // An existing handler is reused and its events are added to. Make only runs for a cell
            // with no table entry, so each cell gets these handlers once.
            UIInputHandler input = cell.GetComponent<UIInputHandler>()
                ?? cell.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter += h => slot.SetHover(true);
            input.m_onPointerExit  += h => slot.SetHover(false);
            // Left click reaches the vault's Click here only while pad A is held, and right click
            // only while X is held.
            input.m_onLeftClick    += h =>
            {
                if (Pad.Down(Pad.Btn.A)) _click?.Invoke(cell, PointerEventData.InputButton.Left);
            };
            input.m_onRightClick   += h =>
            {
                if (Pad.Down(Pad.Btn.X)) _click?.Invoke(cell, PointerEventData.InputButton.Right);
            };

            // Once per window, not once per cell.
            Transform parent = rt.parent;
            // Comparing against the last styled parent means a replacement window parent gets the
            // fonts again.
            if (parent && parent != _styled)
            {
                _styled = parent;
                VanillaSkin.Fonts(parent);
            }
            return slot;
        }

        private static readonly Action Dress = () =>
        {
            InventoryGui gui = InventoryGui.instance;
            Container box = gui ? _container(gui) : null;
            // Tint runs before the early return, so closing the container still lets Look switch
            // the veils off.
            Tint(box);
            if (!box) return;

            foreach (RuneChestWindow.Cell cell in _cells())
            {
                if (!cell || !cell.gameObject.activeInHierarchy) continue;

                if (!Slots.TryGetValue(cell, out Slot slot))
                    slot = Make(cell);

                TMP_Text amount = _number(cell);

                // A cell with an Id keeps an empty icon while its number has text, and is cleared
                // when it has none.
                if (_id(cell) != null)
                {
                    if (amount != null && amount.text.Length > 0)
                        slot.SetIcon(null, false);
                    else
                        slot.Clear();
                }
                else
                {
                    ItemDrop.ItemData item = box.GetInventory().GetItemAt(0, 0);
                    if (item == null)
                    {
                        slot.Clear();
                    }
                    else
                    {
                        slot.Set(item);

                        // The vault's own number only goes where
                        // the item stacks.
                        if (item.m_shared.m_maxStackSize <= 1) _count.Hide(amount, false);
                        else        _count.Restore();
                    }
                }
            }
        };

        // Which station the open box is, read again only when the
        // box changes or goes.
        private static void Tint(Container box)
        {
            // Unity's overloaded equality treats a destroyed box as null. If the remembered box is
            // destroyed and box is null, the first test is false, so the second clause forces the
            // re-read.
            if (box != _tintBox || (_kind != BeyondPersonal.Station.None && !box))
            {
                _tintBox = box;
                _kind = BeyondPersonal.Kind(box);
            }

            // No station and nothing showing: Look is skipped entirely.
            if (_kind == BeyondPersonal.Station.None && !_lit) return;

            ContainerView chest = InventoryGuiPatches.Chest;
            List<RuneChestWindow.Cell> cells = _cells();
            // The window is the first cell's parent. With no cells it is null, so Look shows
            // nothing.
            RectTransform window = cells != null && cells.Count > 0 && cells[0]
                ? (RectTransform)cells[0].transform.parent
                : null;
            _lit = Look(chest?.Panel, window, _kind);
        }

        private static Container _tintBox;

        /// <summary>
        /// Look's cache. A new window destroys the look and the vault veil, and a new panel
        /// destroys the chest veil; each is rebuilt when next needed.
        /// </summary>
        private static RectTransform _lookPanel;
        private static RectTransform _lookWindow;
        private static Image         _chestVeil;
        private static RectTransform _look;
        private static Image         _vaultVeil;
        private static RectTransform _beyondFrame;

        // The vault's own frame, hidden while our look is over it.
        private static Unseen _frame;

        // window is the vault's own row views. The look and its
        // veil go on at an anvil, the chest's veil at a chest.
        private static bool Look(RectTransform panel, RectTransform window, BeyondPersonal.Station kind)
        {
            if (window != _lookWindow)
            {
                if (_look)      UnityEngine.Object.Destroy(_look.gameObject);
                if (_vaultVeil) UnityEngine.Object.Destroy(_vaultVeil.gameObject);
                _look        = null;
                _vaultVeil   = null;
                _beyondFrame = null;
                _lookWindow  = window;
            }

            if (panel != _lookPanel)
            {
                if (_chestVeil) UnityEngine.Object.Destroy(_chestVeil.gameObject);
                _chestVeil = null;
                _lookPanel = panel;

                // The panel's own frame, just above its background.
                Transform f  = panel ? panel.Find("frame") : null;
                Transform bg = f ? f.Find("bg") : null;
                if (bg)
                {
                    // Made hidden, just above bg in sibling order, so it draws over the panel's
                    // background but under the rest of the frame.
                    _chestVeil = BeyondPersonal.Veil(
                        (RectTransform)f, "beyond veil", bg.GetSiblingIndex() + 1);
                    _chestVeil.gameObject.SetActive(false);
                }
            }

            bool anvil = kind == BeyondPersonal.Station.Anvil && window;
            // The frame is fetched again when missing or moved. beyond holds only if the frame it
            // returns sits directly under this window.
            if (anvil && (!_beyondFrame || _beyondFrame.parent != window))
                _beyondFrame = BeyondPersonal.ChestFrame();
            bool beyond = anvil && _beyondFrame && _beyondFrame.parent == window;
            bool chest  = kind == BeyondPersonal.Station.Chest && window && _chestVeil;

            if (beyond)
            {
                _frame.Hide(_beyondFrame, false);
                if (!_look)
                {
                    // Later siblings draw on top, so the look goes just after the frame and its
                    // veil after the look.
                    int behind = _beyondFrame.GetSiblingIndex() + 1;
                    _look      = BeyondPersonal.Panel(window, "beyond look", behind);
                    _vaultVeil = BeyondPersonal.Veil(window, "beyond veil", behind + 1);
                }
            }
            else _frame.Restore();

            Show(_look,      beyond);
            Show(_vaultVeil, beyond);
            Show(_chestVeil, chest);

            return beyond || chest;
        }

        private static void Show(Component x, bool on)
        {
            // Toggles only on a real change, and does nothing for a null or destroyed component.
            if (x && x.gameObject.activeSelf != on) x.gameObject.SetActive(on);
        }

        // Puts the cells back the way Valheim made them.
        private static void Undress()
        {
            // Every cached reference is cleared along with its object, so the next Dress rebuilds
            // from scratch.
            _frame.Restore();
            if (_look)      UnityEngine.Object.Destroy(_look.gameObject);
            if (_vaultVeil) UnityEngine.Object.Destroy(_vaultVeil.gameObject);
            if (_chestVeil) UnityEngine.Object.Destroy(_chestVeil.gameObject);
            _look        = null;
            _vaultVeil   = null;
            _chestVeil   = null;
            _beyondFrame = null;
            _lookWindow  = null;
            _lookPanel   = null;
            _tintBox     = null;
            _kind        = BeyondPersonal.Station.None;
            _lit         = false;

            _count.Restore();

            List<RuneChestWindow.Cell> cells = _cells();
            if (cells == null) return;
            foreach (RuneChestWindow.Cell cell in cells)
            {
                if (!cell) continue;
                // The slot is destroyed and its entry removed, so a later Dress calls Make for
                // this cell again.
                if (Slots.TryGetValue(cell, out Slot slot))
                {
                    slot.Destroy();
                    Slots.Remove(cell);
                }
            }
        }
    }
}

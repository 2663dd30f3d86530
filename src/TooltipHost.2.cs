/*
 * Lets several features share one Harmony patch on each of three sites: after Tips.ForItem, before
 * Tooltip.Tick and after Tooltip.Tick. The first registration for a site patches it, and later
 * ones only add their step to that site's list. Item and after-tick steps are kept sorted by order
 * number. Before-tick steps run in the order they were added, and if any returns true, Tick's bool
 * argument is set to true.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaNia.Components;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // One patch site per method, shared: each site runs its registered steps in their own order.
    internal static class TooltipHost
    {
        private static bool _itemHooked;                    // Tips.ForItem
        private static bool _tickHooked;                    // Tooltip.Tick, after its own pass
        private static bool _beforeHooked;                  // Tooltip.Tick, before any pass

        /// <summary>
        /// Order numbers for the item and after-tick lists. Each list is sorted on its own, so
        /// equal numbers in different lists never affect each other.
        /// </summary>
        internal const int RowsStep       = 0;
        internal const int CompareKeyStep = 1;
        internal const int ComparePanelStep = 0;
        internal const int LinksStep      = 1;

        // Steps run in ascending order; steps of equal order run in the order they were added.
        private struct Step<T> { public int Order; public T Run; }

        private static readonly List<Step<Action<Tip, ItemDrop.ItemData>>> ItemSteps = new List<Step<Action<Tip, ItemDrop.ItemData>>>();
        private static readonly List<Step<Action>> TickSteps = new List<Step<Action>>();
        /// <summary>
        /// Before-tick steps have no order number and run in the order they were added.
        /// </summary>
        private static readonly List<Func<bool>> BeforeSteps = new List<Func<bool>>();

        internal static string AfterItem(Harmony harmony, int order, Action<Tip, ItemDrop.ItemData> step)
        {
            // If the method is missing, the step is not added and the flag stays false, so the
            // next registration tries the patch again.
            if (!_itemHooked)
            {
                Reflect.Begin();
                MethodInfo forItem = Reflect.Method(typeof(Tips), nameof(Tips.ForItem));
                if (Reflect.Missing != null) return Reflect.Missing;
                // Priority.Last makes this postfix run after the other postfixes on ForItem, so
                // the steps see the tip those postfixes leave behind.
                harmony.Patch(forItem, postfix: new HarmonyMethod(typeof(TooltipHost), nameof(ItemPostfix)) { priority = Priority.Last });
                _itemHooked = true;
            }
            Insert(ItemSteps, order, step);
            return null;
        }

        internal static string AfterTick(Harmony harmony, int order, Action step)
        {
            if (!_tickHooked)
            {
                Reflect.Begin();
                MethodInfo tick = Reflect.Method(typeof(Tooltip), "Tick", new[] { typeof(bool) });
                if (Reflect.Missing != null) return Reflect.Missing;
                harmony.Patch(tick, postfix: new HarmonyMethod(typeof(TooltipHost), nameof(TickPostfix)));
                _tickHooked = true;
            }
            Insert(TickSteps, order, step);
            return null;
        }

        internal static string BeforeTick(Harmony harmony, Func<bool> step)
        {
            if (!_beforeHooked)
            {
                Reflect.Begin();
                MethodInfo tick = Reflect.Method(typeof(Tooltip), "Tick", new[] { typeof(bool) });
                if (Reflect.Missing != null) return Reflect.Missing;
                harmony.Patch(tick, prefix: new HarmonyMethod(typeof(TooltipHost), nameof(TickPrefix)));
                _beforeHooked = true;
            }
            BeforeSteps.Add(step);
            return null;
        }

        /// <summary>
        /// Inserts the step before the first step with a higher order, so equal orders keep the
        /// order they were added in. With orders [0,1,1], a new 1 finds no higher order and is
        /// added at the end, while a new 0 goes in at index 1.
        /// </summary>
        private static void Insert<T>(List<Step<T>> steps, int order, T run)
        {
            int before = steps.FindIndex(s => s.Order > order);
            var step = new Step<T> { Order = order, Run = run };
            if (before < 0) steps.Add(step);
            else steps.Insert(before, step);
        }

        private static void ItemPostfix(Tip __result, ItemDrop.ItemData __0)
        {
            for (int i = 0; i < ItemSteps.Count; i++) ItemSteps[i].Run(__result, __0);
        }

        private static void TickPrefix(ref bool __0)
        {
            // Each step runs even after an earlier one has returned true, so every step gets its
            // turn on each tick.
            for (int i = 0; i < BeforeSteps.Count; i++) if (BeforeSteps[i]()) __0 = true;
        }

        private static void TickPostfix()
        {
            for (int i = 0; i < TickSteps.Count; i++) TickSteps[i].Run();
        }
    }
}

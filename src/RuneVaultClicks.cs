/*
 * Adds a postfix to InventoryGui.Update that, on each frame the left mouse button goes down,
 * raycasts the UI under the pointer and calls Identify.MarkHandled when the topmost hit sits
 * inside a rune chest cell whose Id is null. Patch must run first, since it resolves the delegates
 * and field accessor that the postfix calls.
 */
using System;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using CellId = PassiveTree.UI.RuneChestWindow.Cell;

namespace LanlaNia.PovSkills
{
    // While identification is armed, a left click on an empty rune chest cell marks it as handled.
    internal static class RuneVaultClicks
    {
        /// <summary>
        /// Reused for every click and cleared before each raycast.
        /// </summary>
        static readonly System.Collections.Generic.List<RaycastResult> Hits = new System.Collections.Generic.List<RaycastResult>();
        static Func<bool> _armed;
        static Action _mark;
        static AccessTools.FieldRef<CellId, string> _id;
        static bool _broken;

        internal static string Patch(HarmonyLib.Harmony harmony)
        {
            Reflect.Begin();
            _armed = Reflect.Call<Func<bool>>(typeof(Identify), "get_Armed");
            _mark = Reflect.Call<Action>(typeof(Identify), "MarkHandled");
            _id = Reflect.Field<CellId, string>("Id");
            var m = Reflect.Method(typeof(InventoryGui), "Update");
            // A non-null result reports what could not be resolved, and then no patch is applied;
            // null means success.
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(RuneVaultClicks), nameof(After)));
            return null;
        }

        static void After()
        {
            // Once _broken is set, the postfix returns at once on every later frame.
            if (_broken || !Input.GetMouseButtonDown(0)) return;
            Plugin.Guard(ref _broken, "rune vault clicks", () =>
            {
                var es = EventSystem.current;
                if (es == null || !_armed()) return;
                Hits.Clear();
                es.RaycastAll(new PointerEventData(es) { position = Input.mousePosition }, Hits);
                // Only the first raycast result is checked, and a cell component on any parent of
                // it counts.
                var c = Hits.Count > 0 ? Hits[0].gameObject.GetComponentInParent<CellId>() : null;
                if (c != null && _id(c) == null) _mark();
            });
        }
    }
}

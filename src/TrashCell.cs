/*
 * Adds a postfix to InventoryView.PlaceTrash that moves the trash slot after the view has placed
 * it. The view's mode, its row positions and its tool and arrow counts are reached through
 * reflected accessors set up in Patch.
 */
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // In PoV mode, a trash slot placed on the tools row over a tool cell but past the arrow cells is moved onto the first PoV row.
    internal static class TrashCell
    {
        /// <summary>
        /// Cell n on the tools row starts at x = Left + n·Step. For example, with 3 arrows and 5
        /// tools the arrows cover x &lt; 232 and the tools x &lt; 372. A trash slot at x 300 is
        /// moved, and one at x 400 stays.
        /// </summary>
        const float Left = 22f;
        const float Step = 70f;

        static AccessTools.FieldRef<InventoryView, int> _tools;
        static AccessTools.FieldRef<InventoryView, int> _arrows;
        static System.Func<bool> _povMode;
        static System.Func<float> _toolsTop;
        static System.Func<int, float> _rowTop;
        static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var view = typeof(InventoryView);
            var place = Reflect.Method(view, "PlaceTrash");
            _povMode = Reflect.Call<System.Func<bool>>(view, "get_PovMode");
            _toolsTop = Reflect.Call<System.Func<float>>(view, "get_ActionTop");
            _rowTop = Reflect.Call<System.Func<int, float>>(view, "PovRowTop", new[] { typeof(int) });
            _tools = Reflect.Field<InventoryView, int>("_actionN");
            _arrows = Reflect.Field<InventoryView, int>("_arrowN");
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(place, postfix: new HarmonyMethod(typeof(TrashCell), nameof(PlacePostfix)));
            return null;
        }

        static void PlacePostfix(InventoryView __instance)
        {
            Plugin.Guard(ref _broken, "Trash cell place", delegate
            {
                var trash = __instance.TrashRt;
                if (!trash || !_povMode()) return;
                var at = trash.anchoredPosition;
                // The slot counts as on the tools row only when its y is within 1 unit of minus
                // the row's top.
                if (Mathf.Abs(at.y + _toolsTop()) > 1f) return;
                if (at.x >= Left + _tools(__instance) * Step) return;
                var arrows = _arrows(__instance);
                // Without arrow cells, or with the slot over an arrow cell, it is left where it
                // is.
                if (arrows <= 0 || at.x < Left + arrows * Step) return;
                // Keeps x and moves only y, onto the top of PoV row 0.
                trash.anchoredPosition = new Vector2(at.x, -_rowTop(0));
            }, null);
        }
    }
}

using System;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // InventoryGui.PlaceTrash sets the trash cell on every build, and it runs after TickPov.
    // This postfix runs after it. When the cell sits at the top of the action shelf, past
    // the arrow slots but left of the last tool slot, it is moved down to the first row.
    internal static class TrashCell
    {
        private const float Left = 22f, Step = 70f;

        private static AccessTools.FieldRef<InventoryView, int> _tools;
        private static AccessTools.FieldRef<InventoryView, int> _arrows;
        private static Func<bool> _povMode;
        private static Func<float> _toolsTop;
        private static Func<int, float> _rowTop;
        private static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            Type view = typeof(InventoryView);
            var place = Reflect.Method(view, "PlaceTrash", null, true);
            _povMode = Reflect.Call<Func<bool>>(view, "get_PovMode", routed: true);
            _toolsTop = Reflect.Call<Func<float>>(view, "get_ActionTop", routed: true);
            _rowTop = Reflect.Call<Func<int, float>>(view, "PovRowTop", new[] { typeof(int) }, routed: true);
            _tools = Reflect.Field<InventoryView, int>("_actionN", true);
            _arrows = Reflect.Field<InventoryView, int>("_arrowN", true);
            // If any lookup failed, nothing is patched and the name of what is missing is returned
            // instead.
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(place, postfix: new HarmonyMethod(typeof(TrashCell), nameof(PlacePostfix)));
            return null;
        }

        private static void PlacePostfix(InventoryView __instance)
        {
            Plugin.Guard(ref _broken, "Trash cell place", () =>
            {
                var rt = __instance.TrashRt;
                if (!rt || !_povMode()) return;
                var pos = rt.anchoredPosition;
                // Only a cell on the action shelf's top row moves, taken as within 1 unit of minus
                // ActionTop, since y grows negative downward.
                if (Mathf.Abs(pos.y + _toolsTop()) > 1f) return;
                // only a cell left of the last tool slot and past the arrow slots moves
                if (pos.x >= Left + _tools(__instance) * Step) return;
                int arrows = _arrows(__instance);
                // With no arrow slots the cell never moves. With Left 22, Step 70, 2 arrows and 5
                // tools, x from 162 up to just under 372 is moved.
                if (arrows <= 0 || pos.x < Left + arrows * Step) return;
                // Only y changes; the cell keeps its column and drops to the top of row 0.
                rt.anchoredPosition = new Vector2(pos.x, -_rowTop(0));
            }, null);
        }
    }

    internal static class VneiWindow
    {
        internal static string Patch(Harmony harmony)
        {
            // An absent or unloaded plugin is not a fault, so null is returned and nothing is
            // patched.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.maxsch.valheim.vnei",
                    out var info) || info.Instance == null) return null;
            Reflect.Begin();
            Type type = Reflect.Type("VNEI.UI.BaseUI", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            var method = Reflect.Method(type, "SetVisibility", new[] { typeof(bool) }, true);
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(VneiWindow), nameof(Prefix)));
            return null;
        }

        private static void Prefix(Component __instance, ref bool visible)
        {
            // Only show requests are turned off, and only for a browser parented directly under
            // the player panel.
            if (!visible || !Mods.Vnei.Native) return;
            var gui = global::InventoryGui.instance;
            if (gui && __instance.transform.parent == gui.m_player)
                visible = false;
        }
    }
}

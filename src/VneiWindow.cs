/*
 * Adds a prefix to VNEI's BaseUI.SetVisibility that turns a show request into a hide while the
 * window sits directly under the inventory's player panel. It is set up only when that plugin is
 * loaded with a live instance.
 */
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // When VNEI runs natively, its window is kept from being shown while it sits directly under the game's inventory player panel.
    internal static class VneiWindow
    {
        internal static string Patch(Harmony harmony)
        {
            // A missing or unloaded plugin is not an error, so null is returned and nothing is
            // patched.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.maxsch.valheim.vnei", out var info) || info.Instance == null) return null;
            Reflect.Begin();
            var ui = Reflect.Type("VNEI.UI.BaseUI");
            if (Reflect.Missing != null) return Reflect.Missing;
            var set = Reflect.Method(ui, "SetVisibility", new[] { typeof(bool) });
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(set, prefix: new HarmonyMethod(typeof(VneiWindow), nameof(Prefix)));
            return null;
        }

        static void Prefix(Component __instance, ref bool visible)
        {
            // Hide requests always pass through. Only show requests are changed, and only while
            // Mods.Vnei.Native is set.
            if (!visible || !Mods.Vnei.Native) return;
            var game = global::InventoryGui.instance;
            if (game && __instance.transform.parent == game.m_player) visible = false;
        }
    }
}

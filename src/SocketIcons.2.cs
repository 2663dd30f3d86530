/*
 * Harmony postfixes on Slot.Set and Slot.Clear draw socketed-gem icons on the slot's own overlay
 * host through ItemSockets.Sync, and hide the game cell's "PT_Sockets" ring. Patch resolves every
 * member by reflection and returns Reflect.Missing without patching if any lookup fails, which
 * leaves the postfixes inert. Per-slot Seen records the last item and socket string, so repeated
 * Set calls with the same data skip the resync. An exception in either postfix sets _broken and
 * logs, switching the feature off for the rest of the session.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using LanlaNia.Components;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Socketed gems on the UI's own slots; the game cell's own socket
    /// ring underneath is hidden.
    /// </summary>
    internal static class SocketIcons
    {
        /// <summary>
        /// Starts true so both postfixes do nothing until Patch has succeeded.
        /// </summary>
        private static bool _broken = true;
        private static Action<Transform, ItemDrop.ItemData> _sync;
        private static AccessTools.FieldRef<Slot, RectTransform> _host;

        /// <summary>
        /// Weak keys: an entry lives only as long as its Slot does.
        /// </summary>
        private static readonly ConditionalWeakTable<Slot, Seen> Cells =
            new ConditionalWeakTable<Slot, Seen>();

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var sync = Reflect.Call<Action<Transform, ItemDrop.ItemData, InventoryElement>>(
                typeof(ItemSockets), "Sync", new[] { typeof(Transform), typeof(ItemDrop.ItemData), typeof(InventoryElement) }, true);
            MethodInfo setItem = Reflect.Method(typeof(Slot), "Set", new[] { typeof(ItemDrop.ItemData) }, true);
            MethodInfo clear = Reflect.Method(typeof(Slot), "Clear", Type.EmptyTypes, true);
            _host = Reflect.Field<Slot, RectTransform>("_ovHost", true);
            if (Reflect.Missing != null) return Reflect.Missing;

            // Wraps the reflected Sync, always passing null for its InventoryElement argument.
            _sync = (host, item) => sync(host, item, null);
            harmony.Patch(setItem, postfix: new HarmonyMethod(typeof(SocketIcons), nameof(SetPostfix)));
            harmony.Patch(clear, postfix: new HarmonyMethod(typeof(SocketIcons), nameof(ClearPostfix)));
            _broken = false;
            return null;
        }

        private sealed class Seen
        {
            public ItemDrop.ItemData Item;
            public string Sockets;
            public bool Empty;
            public Transform GameCell, GameIcon, GameRing;
        }

        private static void HideGameRings(RectTransform host, Seen seen)
        {
            // Re-resolves the cached game objects when none are known or when the host no longer
            // sits under the cached cell.
            if (seen.GameIcon == null || seen.GameCell == null || !host.IsChildOf(seen.GameCell))
            {
                InventoryElement cell = host.GetComponentInParent<InventoryElement>();
                seen.GameCell = cell != null ? cell.transform : null;
                seen.GameIcon = cell != null && cell.m_icon != null
                    ? cell.m_icon.transform : null;
                seen.GameRing = null;
                // With no game icon there is no ring to hide.
                if (seen.GameIcon == null) return;
            }
            if (seen.GameRing == null)
                seen.GameRing = seen.GameIcon.Find("PT_Sockets");
            if (seen.GameRing != null && seen.GameRing.gameObject.activeSelf)
                seen.GameRing.gameObject.SetActive(false);
        }

        private static void SetPostfix(Slot __instance, ItemDrop.ItemData __0)
        {
            if (_broken) return;
            try
            {
                RectTransform host = _host(__instance);
                if (host == null) return;   // unpainted
                Seen seen = Cells.GetOrCreateValue(__instance);
                HideGameRings(host, seen);
                string sockets = null;
                // sockets stays null when the item has no custom data or no socket entry.
                if (__0.m_customData != null)
                    __0.m_customData.TryGetValue("pt.sockets", out sockets);

                // Nothing changed since the last call: skip the rebuild.
                if (!seen.Empty && seen.Item == __0 && seen.Sockets == sockets) return;
                seen.Empty = false;
                seen.Item = __0;
                seen.Sockets = sockets;
                // Sync runs when the item has sockets, or when an earlier sockets node on the host
                // must be updated.
                if (sockets != null || host.Find("PT_Sockets") != null)
                    _sync(host, __0);
            }
            catch (Exception e) { _broken = true; Plugin.Log.LogError("socket icons turned off: " + e); }
        }

        private static void ClearPostfix(Slot __instance)
        {
            if (_broken) return;
            try
            {
                RectTransform host = _host(__instance);
                if (host == null) return;
                Seen seen = Cells.GetOrCreateValue(__instance);
                // Clearing runs once per empty state; repeated Clear calls only re-hide the game
                // ring below.
                if (!seen.Empty)
                {
                    seen.Empty = true;
                    seen.Item = null;
                    seen.Sockets = null;
                    Transform mine = host.Find("PT_Sockets");
                    if (mine != null && mine.gameObject.activeSelf)
                        mine.gameObject.SetActive(false);
                }
                HideGameRings(host, seen);
            }
            catch (Exception e) { _broken = true; Plugin.Log.LogError("socket icons turned off: " + e); }
        }
    }
}

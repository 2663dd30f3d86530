/*
 * Installs Harmony hooks that keep a socket overlay called "PT_Sockets" in step with the item in
 * each inventory slot. Patch resolves all targets through Reflect and patches nothing if any is
 * missing. Only after every patch succeeds does it clear the _broken flag that gates every hook.
 * Set and Clear postfixes remember per slot what was last drawn, to avoid redundant Sync calls.
 * Two further hooks hide the icon's copy of the overlay and replace hit-testing for slots that
 * carry a "slov" child. Any exception in a hook logs once and disables all of them.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Loot;
using LanlaNia.Components;
using UnityEngine;

namespace LanlaNia.PovSkills;

internal static class SocketIcons
{
	/// <summary>
	/// Starts true so no hook acts before Patch has fully succeeded.
	/// </summary>
	private static bool _broken = true;
	private static Action<Transform, ItemDrop.ItemData> _sync;
	private static AccessTools.FieldRef<Slot, RectTransform> _host;

	private sealed class Seen
	{
		public ItemDrop.ItemData Item;
		public string Sockets, Sigils;
		public bool Empty;
	}

	/// <summary>
	/// The weak table ties each cache entry to its slot, so entries disappear with their slots.
	/// </summary>
	private static readonly ConditionalWeakTable<Slot, Seen> Cells = new();

	internal static string Patch(Harmony harmony)
	{
		Reflect.Begin();
		MethodInfo mirror = Reflect.Method(typeof(ItemSockets), "Sync", new[] { typeof(Transform), typeof(ItemDrop.ItemData), typeof(InventoryElement) });
		Action<Transform, ItemDrop.ItemData, InventoryElement> call = Reflect.Call<Action<Transform, ItemDrop.ItemData, InventoryElement>>(typeof(ItemSockets), "Sync", new Type[] { typeof(Transform), typeof(ItemDrop.ItemData), typeof(InventoryElement) });
		MethodInfo hit = Reflect.Method(typeof(ItemSockets), "SocketUnderMouse", new[] { typeof(InventoryElement) });
		MethodInfo set = Reflect.Method(typeof(Slot), "Set", new[] { typeof(ItemDrop.ItemData) });
		MethodInfo clear = Reflect.Method(typeof(Slot), "Clear", Type.EmptyTypes);
		_host = Reflect.Field<Slot, RectTransform>("_ovHost", true);
		if (Reflect.Missing != null) { return Reflect.Missing; }
		// The element argument is always passed as null when Sync is called from these hooks.
		_sync = (host, item) => call(host, item, null);

		harmony.Patch(set, postfix: new(typeof(SocketIcons), nameof(SetPostfix)));
		harmony.Patch(clear, postfix: new(typeof(SocketIcons), nameof(ClearPostfix)));
		harmony.Patch(mirror, postfix: new(typeof(SocketIcons), nameof(PovSyncPostfix)));
		harmony.Patch(hit, prefix: new(typeof(SocketIcons), nameof(UnderMousePrefix)));
		_broken = false;
		return null;
	}

	private static bool UnderMousePrefix(InventoryElement e, ref int __result)
	{
		// For elements with a "slov" overlay holding an active socket row, this runs its own
		// hit-test over the sockets and skips the original. Otherwise, or on error, the original
		// runs.
		if (_broken || !e) { return true; }
		try
		{
			Transform slv = e.transform.Find("slov");
			Transform host = slv ? slv.Find("PT_Sockets") : null;
			if (!host || !host.gameObject.activeInHierarchy) { return true; }
			Canvas canvas = host.GetComponentInParent<Canvas>();
			// Screen-space overlay canvases need a null camera for RectangleContainsScreenPoint.
			// Other render modes use the root canvas camera.
			Camera cam = canvas && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
			// -1 is returned when the pointer is over no active socket child. Otherwise the result
			// is the index of the first one hit.
			__result = -1;
			for (int i = 0; i < host.childCount; i++)
			{
				if (host.GetChild(i) is RectTransform rt && rt.gameObject.activeSelf
					&& RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam))
				{
					__result = i;
					break;
				}
			}
			return false;
		}
		catch (Exception ex) { OnFail(ex); return true; }
	}

	private static void PovSyncPostfix(Transform host)
	{
		if (_broken || !host) { return; }
		try
		{
			InventoryElement e = host.GetComponentInParent<InventoryElement>();
			// Only acts when Sync ran on the element's own icon and the element also has a "slov"
			// child. In that case the icon's socket row is hidden.
			if (!e || !e.m_icon || e.m_icon.transform != host) { return; }
			if (!e.transform.Find("slov")) { return; }
			Transform t = host.Find("PT_Sockets");
			if (t && t.gameObject.activeSelf) { t.gameObject.SetActive(false); }
		}
		catch (Exception ex) { OnFail(ex); }
	}

	// Re-read only when the item's own sockets string changed since the last read.
	private static void SetPostfix(Slot __instance, ItemDrop.ItemData __0)
	{
		if (_broken) { return; }
		try
		{
			RectTransform host = _host(__instance);
			if (!host) { return; }
			// Sigils are read only when sockets exist, so a socketless item is cached with both
			// values null.
			Seen seen = Cells.GetOrCreateValue(__instance);
			string sockets = null, sigils = null;
			__0.m_customData?.TryGetValue("pt.sockets", out sockets);
			if (sockets != null) { __0.m_customData.TryGetValue("pt.sigils", out sigils); }
			// Skips when the same item instance is set again with unchanged custom data, so
			// re-setting an item does not call Sync.
			bool same = !seen.Empty && ReferenceEquals(seen.Item, __0)
				&& seen.Sockets == sockets && seen.Sigils == sigils;
			if (same) { return; }
			seen.Empty = false; seen.Item = __0; seen.Sockets = sockets; seen.Sigils = sigils;
			// Sync also runs for a socketless item when an old socket row exists, so stale icons
			// from the previous item are updated.
			if (sockets != null || host.Find("PT_Sockets"))
			{
				_sync(host, __0);
			}
		}
		catch (Exception ex) { OnFail(ex); }
	}

	private static void ClearPostfix(Slot __instance)
	{
		if (_broken) { return; }
		try
		{
			RectTransform host = _host(__instance);
			if (!host) { return; }
			Seen seen = Cells.GetOrCreateValue(__instance);
			// Repeated clears return early. Marking the entry empty forces the next Set to Sync,
			// even for the same item.
			if (seen.Empty) { return; }
			seen.Empty = true; seen.Item = null;
			seen.Sockets = seen.Sigils = null;
			Transform socketRow = host.Find("PT_Sockets");
			if (socketRow && socketRow.gameObject.activeSelf) { socketRow.gameObject.SetActive(false); }
		}
		catch (Exception ex) { OnFail(ex); }
	}

	private static void OnFail(Exception ex)
	{
		_broken = true;
		Plugin.Log.LogError("socket icons turned off: " + ex);
	}
}

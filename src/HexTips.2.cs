using System;
using System.Reflection;
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Components;
using UnityEngine;

namespace LanlaNia.PovSkills {
	// Gem board hexes: after PoV's Tip the game's tooltip on the hex is
	// switched off and a TalmeVik tip is bound in its place, built from the
	// hex's item or from the game tooltip
	internal static class HexTips {
		internal static void Patch (Harmony harmony) {
			Reflect.Begin ();
			var hex = Reflect.Type ("PassiveTree.Gems.HexView", true);
			// Without the hex type nothing else can be looked up, so the gem board tooltips stay
			// off.
			if (hex == null) {
				Plugin.Log.LogError ("gem board tooltips: off (" + Reflect.Missing + ")");
				return;
			}
			var tip = Reflect.Method (hex, "Tip");
			_tip = Reflect.Info (hex, "tip", true);
			_owner = Reflect.Call<Func<UITooltip, ItemDrop.ItemData>> (
				typeof (ItemTooltip), "OwnerOf", new Type[] { typeof (UITooltip) });
			if (Reflect.Missing != null) {
				Plugin.Log.LogError ("gem board tooltips: off (" + Reflect.Missing + ")");
				return;
			}
			// A failed patch is only logged and does not throw.
			try {
				harmony.Patch (tip, null, new HarmonyMethod (typeof (HexTips), "TipPostfix"));
			} catch (Exception failed) {
				Plugin.Log.LogError ("gem board tooltips: off (" + failed.Message + ")");
			}
		}

		private static FieldInfo _tip;
		private static Func<UITooltip, ItemDrop.ItemData> _owner;
		private static bool _broken;

		private static void TipPostfix (MonoBehaviour __instance) {
			// After one failure inside Guard the postfix stays idle.
			if (_broken) return;
			Plugin.Guard (ref _broken, "gem board tooltips", delegate {
				// The game's tooltip is only switched off, not removed
				var original = _tip.GetValue (__instance) as UITooltip;
				if (original && original.enabled) original.enabled = false;
				// A hex that is already bound keeps its tip
				if (BridgeTips.Has (__instance)) return;
				var hex = __instance;
				// Each hex gets one Tip that is reused on every later build of its tooltip.
				var cache = new Tip ();
				BridgeTips.Bind ((RectTransform) hex.transform,
					() => Of (hex, cache));
				return;
			}, null);
		}

		// Item hexes show their item's tooltip with the click actions; the
		// others the game tooltip's text
		private static Tip Of (MonoBehaviour hex, Tip cache) {
			// The hex or its game tooltip may be gone by the time the tip is built; then no tip is
			// shown.
			var original = hex ? _tip.GetValue (hex) as UITooltip : null;
			if (!original) return null;
			var item = _owner (original);
			if (item == null) return BridgeTips.FromGame (cache, original);
			return BridgeTips.Item (item, new string[] {
				BridgeTips.Lmb, "Switch on or off",
				BridgeTips.Rmb, "Take on the cursor" });
		}
	}
}

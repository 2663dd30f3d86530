using System;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;
using UI = UnityEngine.UI;
namespace LanlaNia.PovSkills;

// Beyond's trader window while IT is the store on screen.
//
// BridgeTips asks StandsDown whether to stay out of the way. When it stood down, the next TabScan holds HudRoot's tab state on (TabOn reads true) for as long as the window keeps it standing down.
internal static class BeyondStore
{
	private const string TraderObject = "modmaker.beyond.trader-data";
	private static AccessTools.FieldRef<StoreGui, Trader> _trader;
	private static bool _broken, _off, _seenBeyond;
	private static Trader _seen;
	private static AccessTools.FieldRef<bool> _tabAll;
	private static bool _down, _faded, _fadeBroken;

	internal static string Patch(Harmony harmony)
	{
		Reflect.Begin();
		_trader = Reflect.Field<StoreGui, Trader>("m_trader");
		if (Reflect.Missing != null) return Reflect.Missing;
		var hook = BridgeTips.HookActive(harmony);
		// The bridge hook must be in place before StoreOff means anything. If it fails, so does
		// the whole patch.
		if (hook != null) return hook;
		BridgeTips.StoreOff = StandsDown;
		Reflect.Begin();
		var tab = Reflect.Method(typeof(HudRoot), "TabScan", null, true);
		var fade = Reflect.Getter(typeof(HudRoot), "TabOn", true);
		_tabAll = Reflect.Static<bool>(typeof(HudRoot), "_tabAll");
		// Without these members only the HUD fade is lost. Standing down still works, so this is a
		// warning and not a failure.
		if (Reflect.Missing != null)
		{
			Plugin.Log.LogWarning($"Beyond's trader window: HUD fade off ({Reflect.Missing})");
			return null;
		}
		harmony.Patch(tab, postfix: new(typeof(BeyondStore), nameof(TabScanPostfix)));
		harmony.Patch(fade, postfix: new(typeof(BeyondStore), nameof(TabOnPostfix)));
		return null;
	}

	private static bool StandsDown()
	{
		// Reset first, so a thrown test or a tripped guard answers false.
		_off = false;
		Plugin.Guard(ref _broken, "Beyond's trader window", Test, null);
		// Latched until the next TabScan consumes it.
		if (_off) _down = true;
		return _off;
	}

	// The name test runs once per trader instance; later calls read the remembered answer.
	private static readonly Action Test = () =>
	{
		var gui = StoreGui.instance;
		// With no window open, or the window hidden, the answer stays false.
		if (!gui || !gui.m_rootPanel.activeSelf) return;
		var traded = _trader(gui);
		if (!ReferenceEquals(traded, _seen))
		{
			_seen = traded;
			_seenBeyond = traded && traded.name == TraderObject;
		}
		_off = _seenBeyond;
	};

	private static void TabScanPostfix() => Plugin.Guard(ref _fadeBroken, "Beyond's trader HUD fade", Fade, Unfade);

	private static void TabOnPostfix(ref bool __result) { if (_faded) __result = true; }

	private static readonly Action Fade = () =>
	{
		// Consumes the latch. One TabScan without a stand-down since the last one releases the
		// hold.
		_faded = _down;
		_down = false;
		if (_faded) _tabAll() = true;
	};
	/// <summary>
	/// Once the guard trips, TabOn is no longer forced.
	/// </summary>
	private static readonly Action Unfade = () => _faded = false;
}

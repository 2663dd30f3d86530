/*
 * Raises crafting station maximum levels by adding a per-station extra from the static MaxLevels
 * dictionary, keyed by station name, to a postfix on MaxLevel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.PovSkills;

internal static class StationLevel
{
	private static AccessTools.FieldRef<Dictionary<string, int>> _cache;
	private static bool _broken;
	private static CraftingStation _station;
	private static int _r;

	internal static string Patch(Harmony harmony)
	{
		Reflect.Begin();
		MethodInfo maxLevel = Reflect.Method(typeof(CraftData), "MaxLevel", new[] { typeof(CraftingStation) });
		_cache = Reflect.Static<Dictionary<string, int>>(typeof(CraftData), "MaxLevels");
		if (Reflect.Missing != null) { return Reflect.Missing; }

		harmony.Patch(maxLevel, postfix: new(typeof(StationLevel), nameof(MaxLevelPostfix)));
		return null;
	}

	private static void MaxLevelPostfix(CraftingStation station, ref int __result)
	{
		// The station and result go through static fields because Guard is given a parameterless
		// Action. This assumes calls are not interleaved.
		_station = station;
		_r = __result;
		Plugin.Guard(ref _broken, "Station max level", Raise, null);
		__result = _r;
	}

	private static readonly Action Raise = () =>
	{
		if (!_station || !_cache().TryGetValue(_station.m_name, out int extra)) { return; }
		// Level without extensions. For example, level 5 with 2 extensions and an extra of 3 gives
		// base 3, so the maximum becomes at least 3 + 3 - 1 = 5.
		int baseLevel = _station.GetLevel(true) - _station.GetExtentionCount(false);
		// Max means the original result is never lowered.
		_r = Mathf.Max(_r, baseLevel + extra - 1);
	};
}

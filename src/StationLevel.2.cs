/*
 * A Harmony postfix on CraftData.MaxLevel raises a station's maximum level using the tier counts
 * in CraftData's static MaxLevels dictionary, keyed by station name. Patch returns
 * Reflect.Missing, without patching, when either member cannot be found.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Inv;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Each station's real max level, reached through CraftData's cache
    /// of per-station tier counts.
    /// </summary>
    internal static class StationLevel
    {
        private static AccessTools.FieldRef<Dictionary<string, int>> _cache;
        private static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            MethodInfo max = Reflect.Method(typeof(CraftData), "MaxLevel", new[] { typeof(CraftingStation) }, true);
            _cache = Reflect.Static<Dictionary<string, int>>(typeof(CraftData), "MaxLevels", true);
            if (Reflect.Missing != null) return Reflect.Missing;

            harmony.Patch(max, postfix: new HarmonyMethod(typeof(StationLevel), nameof(MaxLevelPostfix)));
            return null;
        }

        private static void MaxLevelPostfix(CraftingStation station, ref int __result)
        {
            // Copied to a local because C# lambdas cannot capture ref parameters; the value is
            // written back after the guarded block.
            int saved = __result;
            Plugin.Guard(ref _broken, "Station max level", () =>
            {
                if (station == null) return;
                int tiers;
                // Stations absent from the cache keep the original result.
                if (!_cache().TryGetValue(station.m_name, out tiers)) return;
                // Kept max()ed with the original result.
                int clientMax = station.GetLevel(true) - station.GetExtentionCount(false);
                // Example: GetLevel(true) = 3 with 2 extensions gives clientMax 1; with 4 tiers
                // that is 1 + 4 - 1 = 4, and max with an original 3 yields 4.
                saved = Mathf.Max(saved, clientMax + tiers - 1);
            }, null);
            __result = saved;
        }
    }
}

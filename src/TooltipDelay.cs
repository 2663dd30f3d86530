using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // The configured tooltip delay. Before each tooltip tick the hover timer is moved forward so that the tip
    // shows after the configured delay instead of the built-in 0.12 seconds; 0 shows it at once.
    internal static class TooltipDelay
    {
        private const float Talmevik = 0.12f;        // the built-in pause

        internal static ConfigEntry<float> Delay;

        private static AccessTools.FieldRef<float> _timer;
        private static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _timer = Reflect.Static<float>(typeof(Tooltip), "_timer");
            if (Reflect.Missing != null) return Reflect.Missing;
            if (Delay == null) return "the Tooltips / ShowDelay setting";

            return TooltipHost.BeforeTick(harmony, Step);
        }

        private static bool Step()
        {
            Plugin.Guard(ref _broken, "tooltip delay", () =>
            {
                // This only ever raises the timer. With a 0.05 delay, fire is 0.12 - 0.05 = 0.07.
                // A delay of 0 gives 0.12, so the built-in pause is used up at once.
                float fire = Talmevik - Delay.Value;
                if (_timer() < fire) _timer() = fire;
            });
            // Always false, so this step never forces Tick's argument to true.
            return false;
        }
    }
}

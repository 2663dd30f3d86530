using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Map;
using UnityEngine;
using static Minimap;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// PoV's hall gate pins keep the icon PoV gave them: TalmeVik's pin sync asks this class for the
    /// icon, which skips TalmeVik's own lookup for those pins.
    /// </summary>
    internal static class HallsPins
    {
        private const string GatePrefix = "pov_hallsgate_";

        // PoV's named pins, read once from Pins.shown.
        private static Dictionary<string, PinData> _shown;
        private static MethodInfo _iconFor;

        internal static string Patch(Harmony harmony)
        {
            var pins = AccessTools.TypeByName("PassiveTree.Encounters.Pins");
            var mapPins = AccessTools.TypeByName("LanlaNia.Map.MapPins");
            // Pins.shown is a static field; the same dictionary object is kept, so pins PoV adds
            // later are seen too.
            _shown = (pins == null ? null : AccessTools.Field(pins, "shown")?.GetValue(null))
                     as Dictionary<string, PinData>;
            if (_shown == null || mapPins == null) return "PoV/TalmeVik pin registry";
            var sync = AccessTools.Method(mapPins, "Sync");
            _iconFor = AccessTools.Method(mapPins, "IconFor");
            if (sync == null || _iconFor == null) return "TalmeVik map rendering";
            harmony.Patch(sync,
                transpiler: new HarmonyMethod(typeof(HallsPins), nameof(UseOriginalIcon)));
            return null;
        }

        // Sync's single IconFor call is redirected to this class's IconFor, with the pin local
        // (loaded three instructions before the call) pushed again as its extra argument.
        private static IEnumerable<CodeInstruction> UseOriginalIcon(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Sync must hold exactly one IconFor call, with the pin local loaded three
            // instructions before it and its m_type read two before; any other shape throws rather
            // than patching the wrong call.
            int at = code.FindIndex(i => i.Calls(_iconFor));
            var iconType = AccessTools.Field(typeof(PinData), nameof(PinData.m_type));
            if (at < 3
             || (code.FindLastIndex(i => i.Calls(_iconFor)) != at
              || !code[at - 2].LoadsField(iconType) || !code[at - 3].IsLdloc() || code[at].blocks.Count > 0))
                throw new InvalidOperationException("TalmeVik pin icon call changed");
            // The pushed copy takes the call's labels, so a jump to the call also runs the extra
            // load and the stack stays balanced.
            var carry = new CodeInstruction(code[at - 3].opcode, code[at - 3].operand);
            carry.labels.AddRange(code[at].labels);
            code[at].labels.Clear();
            // The same call instruction now points at IconFor here, which takes the pin as its
            // third argument.
            code[at].operand = AccessTools.Method(typeof(HallsPins), nameof(IconFor));
            code.Insert(at, carry);
            return code;
        }

        private static string IconFor(PinType type, int custom, PinData pin)
        {
            // Null leaves the PoV icon in place; only unsaved Icon3 pins that have an icon and are
            // found under a pov_hallsgate_ key get it.
            if (pin.m_icon && type == PinType.Icon3 && !pin.m_save)
                foreach (var owned in _shown)
                    if (owned.Key.StartsWith(GatePrefix, StringComparison.Ordinal) && ReferenceEquals(owned.Value, pin))
                        return null;
            return MapPins.IconFor(type, custom);
        }
    }
}

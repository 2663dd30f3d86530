/*
 * Patches MapPins.Sync with a transpiler. The transpiler swaps its single call to
 * MapPins.IconFor(type, custom) for IconFor here, which also takes the pin loaded three
 * instructions earlier. For an unsaved Icon3 pin that has an icon and is one of the values in
 * Pins.shown, IconFor returns null; for every other pin it defers to MapPins.IconFor. Patch
 * returns text naming what is missing, or null once patched.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using LanlaNia.Map;
using UnityEngine;

namespace LanlaNia.PovSkills
{
  // Keep the original icon for PoV's own unsaved pins.
  internal static class HallsPins
  {
    const string Part = "PoV map icons";

    static Dictionary<string, Minimap.PinData> _shown;
    static MethodInfo _iconFor;
    static FieldInfo _pinType;
    static bool _broken;
    static Minimap.PinData _pin;
    static Minimap.PinType _type;
    static bool _pov;

    internal static string Patch(HarmonyLib.Harmony harmony)
    {
      Reflect.Begin();
      FieldInfo shown = Reflect.Info(typeof(Pins), "shown");
      MethodInfo sync = Reflect.Method(typeof(MapPins), "Sync");
      _iconFor = Reflect.Method(typeof(MapPins), "IconFor");
      _pinType = Reflect.Info(typeof(Minimap.PinData), "m_type");
      if (Reflect.Missing != null)
      {
        return Reflect.Missing;
      }
      // Reads the static field once and keeps that dictionary object.
      _shown = shown.GetValue(null) as Dictionary<string, Minimap.PinData>;
      if (_shown == null)
      {
        return "PoV PassiveTree.Encounters.Pins.shown (not a pin dictionary)";
      }
      harmony.Patch(sync, transpiler: new HarmonyLib.HarmonyMethod(typeof(HallsPins), nameof(UseOriginalIcon)));
      return null;
    }

    static IEnumerable<HarmonyLib.CodeInstruction> UseOriginalIcon(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
      List<HarmonyLib.CodeInstruction> code = new List<HarmonyLib.CodeInstruction>(instructions);
      int at = code.FindIndex(instruction => instruction.Calls(_iconFor));
      // Requires exactly one call, at index 3 or later, with the m_type load two before it, a
      // local load three before it, and no exception block on the call. Any other shape throws
      // rather than editing the wrong code.
      if (at < 3 || code.FindLastIndex(instruction => instruction.Calls(_iconFor)) != at ||
          !code[at - 2].LoadsField(_pinType) || !code[at - 3].IsLdloc() || code[at].blocks.Count != 0)
      {
        throw new System.InvalidOperationException("TalmeVik pin icon call changed");
      }
      // A copy of the local load is pushed right before the call, so the stack holds type, custom
      // and then the pin. Moving the labels makes jumps that targeted the call land on the new
      // load.
      HarmonyLib.CodeInstruction load = new HarmonyLib.CodeInstruction(code[at - 3].opcode, code[at - 3].operand);
      load.labels.AddRange(code[at].labels);
      code[at].labels.Clear();
      code[at].operand = new System.Func<Minimap.PinType, int, Minimap.PinData, string>(IconFor).Method;
      code.Insert(at, load);
      return code;
    }

    /// <summary>
    /// The pin and type go through _pin and _type because IsPov is a parameterless Action run by
    /// Plugin.Guard. After a failure, every pin takes the plain path.
    /// </summary>
    static string IconFor(Minimap.PinType type, int custom, Minimap.PinData pin)
    {
      if (!_broken && pin != null)
      {
        _pin = pin;
        _type = type;
        Plugin.Guard(ref _broken, Part, IsPov);
        if (!_broken && _pov)
        {
          return null;
        }
      }
      return MapPins.IconFor(type, custom);
    }

    static readonly System.Action IsPov = () =>
    {
      _pov = false;
      // Cheap checks come first; the scan then compares references against every value in shown.
      if (!_pin.m_icon || _type != Minimap.PinType.Icon3 || _pin.m_save)
      {
        return;
      }
      foreach (KeyValuePair<string, Minimap.PinData> pin in _shown)
      {
        if (pin.Value == _pin)
        {
          _pov = true;
          break;
        }
      }
    };
  }
}

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using LanlaNia.Map;

namespace LanlaNia.PovSkills {
	// PoV restyles the icons of its own pins, which it keeps in Pins.shown.
	// TalmeVik's map sync would give them its own icon, so the IconFor call in
	// Sync is also handed the pin: PoV's pins keep their icon (null), every
	// other pin falls back to TalmeVik's icon.
	internal static class HallsPins {
		internal static string Patch (Harmony harmony) {
			Reflect.Begin ();
			var shown = Reflect.Info (typeof (Pins), "shown", true);
			var sync = Reflect.Method (typeof (MapPins), "Sync");
			_iconFor = Reflect.Method (typeof (MapPins), "IconFor");
			_pinType = Reflect.Info (typeof (Minimap.PinData), "m_type", true);
			// Reflect.Missing names the first member not found; nothing is patched once any lookup
			// fails.
			if (Reflect.Missing != null) return Reflect.Missing;
			_shown = shown.GetValue (null) as Dictionary<string, Minimap.PinData>;
			if (_shown == null) return "PoV PassiveTree.Encounters.Pins.shown (not a pin dictionary)";
			harmony.Patch (sync, transpiler: new HarmonyMethod (typeof (HallsPins), "UseOriginalIcon"));
			return null;
		}

		private static MethodInfo _iconFor;
		private static FieldInfo _pinType;

		private static IEnumerable<CodeInstruction> UseOriginalIcon (IEnumerable<CodeInstruction> instructions) {
			var list = new List<CodeInstruction> (instructions);
			int call = list.FindIndex (instruction => instruction.Calls (_iconFor));
			// IconFor (pin.m_type, custom): the pin local and its type are
			// loaded just before the only call, or this pass gives up.
			if (call < 3 || list.FindLastIndex (instruction => instruction.Calls (_iconFor)) != call
				|| !list[call - 2].LoadsField (_pinType) || !list[call - 3].IsLdloc (null)
				|| list[call].blocks.Count != 0)
				throw new System.InvalidOperationException ("TalmeVik pin icon call changed");
			// The pin local is loaded once more as the new last argument,
			// taking over the call's labels.
			var loadPin = new CodeInstruction (list[call - 3].opcode, list[call - 3].operand);
			// Jumps that targeted the call must land on the new load, or they would reach the call
			// one argument short.
			loadPin.labels.AddRange (list[call].labels);
			list[call].labels.Clear ();
			// The replacement keeps IconFor's first two parameters and return type, so only the
			// added pin argument changes the stack.
			list[call].operand = ((System.Func<Minimap.PinType, int, Minimap.PinData, string>) IconFor).Method;
			list.Insert (call, loadPin);
			return list;
		}

		private static string IconFor (Minimap.PinType type, int custom, Minimap.PinData pin) {
			// Once a failure sets _broken, or when no pin is given, every pin gets TalmeVik's
			// icon.
			if (!_broken && pin != null) {
				// Guard runs an argumentless action, so the pin and type are handed over in static
				// fields.
				_pin = pin;
				_type = type;
				Plugin.Guard (ref _broken, Part, IsPov);
				if (!_broken && _pov) return null;
			}
			return MapPins.IconFor (type, custom);
		}

		// Whether this pin is one of PoV's restyled ones: an unsaved Icon3
		// pin with an icon that is listed in Pins.shown
		private static readonly System.Action IsPov = delegate {
			_pov = false;
			if (!_pin.m_icon || _type != Minimap.PinType.Icon3 || _pin.m_save) return;
			// Matching is by reference, so only the very pin objects PoV holds count as its own.
			foreach (var entry in _shown)
				if (entry.Value == _pin) {
					_pov = true;
					return;
				}
		};
		private const string Part = "PoV map icons";
		private static Dictionary<string, Minimap.PinData> _shown;
		private static bool _broken;
		private static Minimap.PinData _pin;
		private static Minimap.PinType _type;
		private static bool _pov;
	}
}

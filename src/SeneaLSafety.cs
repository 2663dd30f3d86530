/*
 * Resets leftover SeneaL state when a world is left and the title screen loads. Patch looks up the
 * needed members and installs two hooks. A prefix on Player.SetLocalPlayer empties the live-mark
 * table and removes its pins from the minimap. A postfix on the title screen's Awake nulls the
 * gamepad ring fields and resets the slot fields. Each part is skipped on its own when its members
 * are missing, and the mark and slot resets stand down while the standalone plugin is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia;
using LanlaNia.Hud;
using LanlaNia.Inv;

namespace LanlaNia.PovSkills {
	// Exiting world is not a title-screen navigation path. SeneaL's own cursor
	// and menu-key patches name the title Awake, so an ordinary mod that does
	// not know those names leaves enough SeneaL state alive for the next
	// SeneaL menus to draw on that title screen. Live marks also live on the
	// minimap instance, so the destroyed HUD cannot take their pins with it.
	static class SeneaLSafety {
		const string Name = "SeneaL relog safety";
		const string PadName = "SeneaL relog safety (gamepad focus)";

		// When this plugin is loaded it owns the live-mark and slot cleanup,
		// and this fallback leaves both alone.
		internal const string StandaloneGuid = "synedor.lanlania.livemarksbugfix";

		static FieldInfo _tracks, _pin, _quick, _pouch, _rowKey, _invOff;
		static bool _broken, _padBroken;

		internal static string Patch(Harmony harmony) {
			Reflect.Begin();
			var awake = Reflect.Method(typeof(FejdStartup), "Awake");
			// Without the title Awake neither hook has a place to run, so the missing name is
			// returned at once.
			if (Reflect.Missing != null) {
				return Reflect.Missing;
			}

			// Each ring field is optional: a missing one is logged and left out, and the others
			// are still cleared.
			foreach (string field in new[] { "_ring", "_craftRing", "_tabsScope" }) {
				Reflect.Begin();
				FieldInfo info = Reflect.Info(typeof(PadNav), field);
				if (Reflect.Missing != null) {
					Plugin.Log.LogWarning(PadName + ": " + Reflect.Missing +
						" is missing; it is not cleared after a logout.");
				} else {
					PadRings.Add(info);
				}
			}

			Reflect.Begin();
			Type liveMarks = Reflect.Type("LanlaNia.Map.LiveMarks");
			_tracks = Reflect.Info(liveMarks, "Tracks");
			_pin = Reflect.Info(Reflect.Inner(liveMarks, "Track"), "Pin");
			Type slots = Reflect.Type("LanlaNia.Patches.PlayerSlotPatches");
			_quick = Reflect.Info(slots, "_quick");
			_pouch = Reflect.Info(slots, "_pouch");
			_rowKey = Reflect.Info(slots, "_rowKey");
			_invOff = Reflect.Info(slots, "_invOff");
			var setLocal = Reflect.Method(typeof(Player), "SetLocalPlayer");

			// One check covers every lookup since the Begin above. Any gap sets _broken for the
			// mark and slot part and is returned to the caller.
			string setLocalMissing = Reflect.Missing;
			if (setLocalMissing == null) {
				// Clear both lingering maps and pins before this player builds
				// replacements, while still ordering before SeneaL's slot share.
				harmony.Patch(setLocal,
					prefix: new HarmonyMethod(typeof(SeneaLSafety), nameof(ClearTracks)) {
						priority = Priority.First,
						before = new[] { "seneaL.valheim.ui" }
					});
			} else {
				_broken = true;
			}

			// The Awake postfix is installed whenever either part is usable.
			if (setLocalMissing == null || PadRings.Count > 0) {
				harmony.Patch(awake,
					postfix: new HarmonyMethod(typeof(SeneaLSafety), nameof(MainMenu)));
			}
			if (setLocalMissing != null && PadRings.Count > 0) {
				Plugin.Log.LogInfo(PadName + ": on");
			}
			return setLocalMissing;
		}

		static bool Standalone {
			get { return Chainloader.PluginInfos.ContainsKey(StandaloneGuid); }
		}

		static void ClearTracks() {
			if (Standalone) {
				return;
			}
			Plugin.Guard(ref _broken, Name, delegate {
				// The pins are gathered before the table is cleared, then removed only if a
				// minimap exists.
				IDictionary tracks = (IDictionary)_tracks.GetValue(null);
				var pins = new List<Minimap.PinData>();
				foreach (object track in tracks.Values) {
					var pin = _pin.GetValue(track) as Minimap.PinData;
					if (pin != null) {
						pins.Add(pin);
					}
				}
				tracks.Clear();

				if (Minimap.instance) {
					foreach (Minimap.PinData pin in pins) {
						Minimap.instance.RemovePin(pin);
					}
				}
			});
		}

		// Runs when the title screen wakes, before its next menus read these
		// fields.
		static void MainMenu() {
			// The ring fields are cleared even while the standalone plugin is loaded, since it
			// owns only the marks and slots.
			Plugin.Guard(ref _padBroken, PadName, delegate {
				foreach (var field in PadRings) {
					field.SetValue(null, null);
				}
			});
			if (Standalone) {
				return;
			}
			Plugin.Guard(ref _broken, Name, delegate {
				// The slot fields go back to their start values: 0, -1, -1 and false.
				_quick.SetValue(null, 0);
				_pouch.SetValue(null, -1);
				_rowKey.SetValue(null, -1);
				_invOff.SetValue(null, false);
			});
		}

		// SeneaL's gamepad rings are static and outlive the HUD that is
		// destroyed on leaving the world. Patch fills this list before the
		// patches are enabled.
		static readonly List<FieldInfo> PadRings = new List<FieldInfo>();
	}
}

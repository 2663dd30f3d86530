/*
 * Adds each of the plugin's options to the shared settings menu. Bool options go in a separate
 * group whose title says they apply after a restart.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaL.API;

namespace LanlaNia.PovSkills {
	// Values still live in BepInEx's settings file.
	static class SettingsRows {
		internal static string Patch(Harmony harmony) {
			foreach (var entry in Plugin.Options) {
				// The label is the option's text with its first letter upper-cased, captured for
				// each entry's delegate.
				string label = char.ToUpperInvariant(entry.Value[0]) + entry.Value.Substring(1);
				// Parts restart with the world, so their footnote says when
				// they take effect.
				bool part = entry.Key.SettingType == typeof(bool);
				ModSettings.Add(
					part ? "synedor.lanlania.povskills.parts" : "synedor.lanlania.povskills",
					part
						? "SeneaL PoV Bridge parts · after a restart"
						: "SeneaL PoV Bridge",
					entry.Key,
					delegate {
						return label;
					},
					null);
			}
			// Null reports that nothing was missing, as the other Patch methods do.
			return null;
		}
	}
}

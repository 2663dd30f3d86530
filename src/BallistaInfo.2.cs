using HarmonyLib;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
namespace LanlaNia.PovSkills;

// "Ballistas 1/2" on the build menu when a ballista is picked.
//
// BuildInfoView writes its text inside its own Tick, so a Postfix has the final say. It strips the line it wrote last time when that line is still at the end, adds it again for a ballista, and assigns only when the text changed.
internal static class BallistaInfo
{
	/// <summary>
	/// Matched by prefix, so any prefab name that starts with this text counts as a ballista.
	/// </summary>
	private const string BallistaPrefab = "PT_Ballista";
	private static AccessTools.FieldRef<BuildInfoView, TextMeshProUGUI> Desc;
	private static AccessTools.FieldRef<BuildInfoView, Piece> Shown;
	private static AccessTools.FieldRef<BuildInfoView, float> DescH;
	private static string _line;
	private static bool _broken;

	internal static string Patch(Harmony harmony)
	{
		Reflect.Begin();
		var tick = Reflect.Method(typeof(BuildInfoView), "Tick", [typeof(Player)]);
		Desc = Reflect.Field<BuildInfoView, TextMeshProUGUI>("_desc");
		Shown = Reflect.Field<BuildInfoView, Piece>("_piece");
		DescH = Reflect.Field<BuildInfoView, float>("_descH");
		// All lookups run before this check, so one message can name every missing member. A
		// non-null return means nothing was patched.
		if (Reflect.Missing != null) return Reflect.Missing;
		if (!Valheiman.Api.Pov.Has("ballistas")) return "PoV ballistas feature";
		harmony.Patch(tick, postfix: new(typeof(BallistaInfo), nameof(TickPostfix)));
		return null;
	}

	private static void TickPostfix(BuildInfoView __instance)
	{
		Plugin.Guard(ref _broken, "Ballista count", () =>
		{
			var piece = Shown(__instance);
			var text = Desc(__instance);
			if (!text) return;
			var here = text.text;
			// Strip only when our line is still the tail. If Tick rewrote the text this frame, the
			// line is already gone and nothing is cut.
			if (_line != null && here.EndsWith(_line)) here = here.Substring(0, here.Length - _line.Length);
			// Cleared first, so any other piece ends up with no line.
			_line = null;
			if (piece && piece.name.StartsWith(BallistaPrefab))
			{
				// The newline goes in only after existing text, so an empty description gets no
				// blank first line.
				_line = (here.Length > 0 ? "\n" : "") + "<color=#E0B53F>" +
					string.Format(Valheiman.Api.Texts.Get("ballista.menu.limit", "Ballistas {0}/{1}"), Valheiman.Api.Ballistas.Count, Valheiman.Api.Ballistas.Limit) +
					"</color>";
				here += _line;
			}
			if (here != text.text)
			{
				text.text = here;
				DescH(__instance) = -1;
			}
		});
	}
}

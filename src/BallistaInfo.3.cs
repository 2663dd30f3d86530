/*
 * Appends a line such as "Ballistas 3/5" in gold to the description of TalmeVik's build preview
 * whenever the shown piece's name starts with the ballista prefix, using Ballistas.Count and
 * Ballistas.Limit. The postfix on BuildInfoView.Tick keeps the line it last added in _line and
 * strips it at the start of each tick before deciding again, so the line never stacks up. Patch
 * returns a reason string when the hook or the PoV feature is missing, and null once patched.
 */
using System;
using HarmonyLib;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// <summary>"Ballistas n/limit" on TalmeVik's build preview.</summary>
    internal static class BallistaInfo
    {
        private static readonly AccessTools.FieldRef<BuildInfoView, TextMeshProUGUI> Desc =
            AccessTools.FieldRefAccess<BuildInfoView, TextMeshProUGUI>("_desc");
        private static readonly AccessTools.FieldRef<BuildInfoView, Piece> Shown =
            AccessTools.FieldRefAccess<BuildInfoView, Piece>("_piece");
        private static readonly AccessTools.FieldRef<BuildInfoView, float> DescH =
            AccessTools.FieldRefAccess<BuildInfoView, float>("_descH");
        private const string BallistaPrefab = "PT_Ballista";

        private static string _line;
        private static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            var tick = AccessTools.Method(typeof(BuildInfoView), "Tick", new[] { typeof(Player) });
            if (tick == null) return "TalmeVik BuildInfoView.Tick";
            if (!Pov.Has("ballistas")) return "PoV ballistas feature";
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(BallistaInfo), nameof(TickPostfix)));
            return null;
        }

        private static void TickPostfix(BuildInfoView __instance)
        {
            Plugin.Guard(ref _broken, "Ballista count", () =>
            {
                var piece = Shown(__instance);
                var text = Desc(__instance);
                if (!text) return;
                var body = text.text;
                // The old line is cut only if the text still ends with it; if the view rewrote the
                // description, nothing is cut.
                if (_line != null && body.EndsWith(_line)) body = body.Substring(0, body.Length - _line.Length);
                _line = null;
                if (piece && piece.name.StartsWith(BallistaPrefab))
                {
                    // The newline is left out when the description is empty, so the line does not
                    // start with a blank.
                    _line = (body.Length > 0 ? "\n" : "") + "<color=#E0B53F>"
                          + string.Format(Texts.Get("ballista.menu.limit", "Ballistas {0}/{1}"),
                                          Ballistas.Count, Ballistas.Limit) + "</color>";
                    body += _line;
                }
                // The text and _descH are written only when the result differs, so ticks with
                // nothing to add or remove change neither.
                if (body != text.text) { text.text = body; DescH(__instance) = -1f; }
            });
        }
    }
}

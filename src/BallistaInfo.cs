/*
 * Adds a live ballista count line to the build hover's description text. Patch looks up the hover
 * view's Tick method and three private fields, checks that the ballistas feature exists, and only
 * then attaches a postfix. On every Tick the postfix hands AddLine to Plugin.Guard, and AddLine
 * rewrites the description. The line written on one frame is remembered in _line so that the next
 * frame can strip it before writing a fresh one.
 */
using System;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // PoV ballista count on the build hover's description.
    internal static class BallistaInfo
    {
        private const string BallistaPrefab = "PT_Ballista";

        private static AccessTools.FieldRef<BuildInfoView, TMPro.TextMeshProUGUI> Desc;
        private static AccessTools.FieldRef<BuildInfoView, global::Piece> Shown;
        private static AccessTools.FieldRef<BuildInfoView, float> DescH;

        // the line this adds to the description, taken back off on the
        // next Tick; null while the hover shows no ballista
        private static string _line;
        private static bool _broken;
        private static BuildInfoView _view;

        /// <summary>
        /// Returns null when the postfix is attached. Otherwise it returns a short name for what
        /// was not found, and the Tick method stays unpatched.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var tick = Reflect.Method(typeof(BuildInfoView), "Tick", new[] { typeof(global::Player) }, true);
            Desc = Reflect.Field<BuildInfoView, TMPro.TextMeshProUGUI>("_desc", true);
            Shown = Reflect.Field<BuildInfoView, global::Piece>("_piece", true);
            DescH = Reflect.Field<BuildInfoView, float>("_descH", true);
            // All four lookups run before this check, so a non-null Missing reports whatever the
            // lookups did not find.
            if (Reflect.Missing != null)
            {
                return Reflect.Missing;
            }

            if (!Valheiman.Api.Pov.Has("ballistas"))
            {
                return "PoV ballistas feature";
            }

            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(BallistaInfo), nameof(TickPostfix)));
            return null;
        }

        private static void TickPostfix(BuildInfoView __instance)
        {
            // AddLine takes no arguments, so the hovered view is passed to it through this static
            // field.
            _view = __instance;
            Plugin.Guard(ref _broken, "Ballista count", AddLine);
        }

        // re-reads the count on every frame of the hover, so the number
        // is the live one, not a copy
        private static readonly Action AddLine = () =>
        {
            Piece shown = Shown(_view);
            TMPro.TextMeshProUGUI desc = Desc(_view);
            if (!desc)
            {
                return;
            }

            // one line a frame can never compound: last frame's line comes
            // off the end, with the newline that carried it, before this
            // frame's goes on
            string res = desc.text;
            // If the view has rewritten the text since the last frame, the old line is no longer
            // at the end and nothing is cut off.
            if (_line != null && res.EndsWith(_line))
            {
                res = res.Substring(0, res.Length - _line.Length);
            }

            _line = null;
            // The name is matched by prefix, so a name that carries a suffix after PT_Ballista
            // still matches.
            if (shown && shown.name.StartsWith(BallistaPrefab))
            {
                // For a count of 3 and a limit of 5, the line is a newline followed by "Ballistas
                // 3/5" in brass. The newline is left out when the description is empty.
                _line = (res.Length > 0 ? "\n" : "") + "<color=#E0B53F>"
                    + string.Format(Valheiman.Api.Texts.Get("ballista.menu.limit", "Ballistas {0}/{1}"),
                        Valheiman.Api.Ballistas.Count, Valheiman.Api.Ballistas.Limit)
                    + "</color>";
                res += _line;
            }

            // The text is written, and a new measurement forced, only on frames where the result
            // actually differs.
            if (res != desc.text)
            {
                desc.text = res;

                // -1 makes the view measure the new text again
                DescH(_view) = -1f;
            }
        };
    }
}

/*
 * Adds a console command that writes every bag item's tooltip sources to one text file for
 * side-by-side comparison. Patch puts a postfix on Terminal.InitTerminal, and Register then adds
 * the command the first time that postfix runs. When the command runs, it passes the local player
 * to TipDump.All and writes the returned text to the BepInEx root folder. For each item, All
 * writes the PoV model twice (plain and detailed) through the reflective Walk, then the game's
 * localized tooltip, then the TalmeVik tooltip's title, rows and footer keys.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    internal static class TestCommands
    {
        // A console command, registered once after the game sets up its terminal commands.
        private static bool _registered;

        /// <summary>
        /// Returns the name of the missing member when InitTerminal cannot be found, and null once
        /// the postfix is in place.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            MethodInfo init = Reflect.Method(typeof(Terminal), "InitTerminal");
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(init, postfix: new HarmonyMethod(typeof(TestCommands), nameof(Register)));
            return null;
        }

        private static void Register()
        {
            // InitTerminal can run again later, so the flag keeps the command to one registration.
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand("pov_tip_dump",
                "- writes PoV's and TalmeVik's tooltip contents for every bag item to BepInEx/povtip-dump.txt",
                args =>
                {
                    // With no local player, such as outside a world, the command writes nothing
                    // and prints no reply.
                    var p = Player.m_localPlayer;
                    if (!p) return;
                    string path = Path.Combine(Paths.BepInExRootPath, "povtip-dump.txt");
                    // WriteAllText replaces the file on each run, so the file only ever holds the
                    // latest dump.
                    File.WriteAllText(path, TipDump.All(p));
                    args.Context.AddString("written: " + path);
                },
                isCheat: false);
        }
    }

    // Writes both sides' tooltip source text for every bag item, so the two can be compared row for row.
    internal static class TipDump
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Builds the whole dump in memory and returns it as one string; an empty bag gives an
        /// empty string.
        /// </summary>
        internal static string All(Player p)
        {
            var sb = new System.Text.StringBuilder();
            PovModel.Resolve();
            foreach (var it in p.GetInventory().GetAllItems())
            {
                // The header shows the item's name and its drop prefab's name, or "?" when the
                // item has no drop prefab.
                sb.AppendLine("==== " + it.m_shared.m_name + " (" + (it.m_dropPrefab ? it.m_dropPrefab.name : "?") + ")");
                foreach (bool details in new[] { false, true })
                {
                    sb.AppendLine(details ? "-- PoV model, details" : "-- PoV model");
                    Walk(sb, PovModel.Raw(it, details), 1);
                }
                // Newlines become a literal \n, so the whole game tooltip stays on one line of the
                // dump.
                sb.AppendLine("-- game text: " + Localization.instance.Localize(it.GetTooltip()).Replace("\n", "\\n"));
                sb.AppendLine("-- TalmeVik tooltip");
                // Tips.ForItem is the method TooltipHost patches, so any item steps registered
                // there have already changed this tip.
                var tip = LanlaNia.Inv.Tips.ForItem(it, 0, false);
                sb.AppendLine("  Title: " + tip.Title + " | Sub: " + tip.Sub + " | Source: " + tip.Source);
                // Head rows print only their label in brackets; other rows print label = value,
                // adding "~ small" only when Small is not empty.
                foreach (var r in tip.Rows)
                    sb.AppendLine(r.Head ? "  [" + r.Label + "]" : "  " + r.Label + " = " + r.Value + (string.IsNullOrEmpty(r.Small) ? "" : " ~ " + r.Small));
                foreach (var f in tip.Footer)
                    sb.AppendLine("  key " + f.Keys + ": " + f.Text);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints an object's instance fields, public and private, recursing into nested objects.
        /// The depth starts at 1 and anything past 4 is cut off, which also stops loops between
        /// objects; each level adds two spaces, so depth 3 is padded by six.
        /// </summary>
        private static void Walk(System.Text.StringBuilder sb, object o, int depth)
        {
            if (o == null || depth > 4) return;
            string pad = new string(' ', depth * 2);
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object v = f.GetValue(o);
                if (v == null) continue;
                if (v is UnityEngine.Object) continue;
                // Nulls, Unity objects, empty strings, false bools and plain numbers are skipped.
                // In a list, strings are printed by index, and other non-primitive entries print
                // an indexed header and are walked one level deeper.
                if (v is string s)                    { if (s.Length > 0) sb.AppendLine(pad + f.Name + ": " + s.Replace("\n", "\\n")); }
                else if (v is bool b)                 { if (b) sb.AppendLine(pad + f.Name + ": true"); }
                else if (v is System.Collections.IEnumerable en) { int i = 0; foreach (object e in en) { if (e is string es) sb.AppendLine(pad + f.Name + "[" + i + "]: " + es); else if (e != null && !e.GetType().IsPrimitive) { sb.AppendLine(pad + f.Name + "[" + i + "]"); Walk(sb, e, depth + 1); } i++; } }
                else if (f.FieldType.IsEnum)          { sb.AppendLine(pad + f.Name + ": " + v); }
                else if (f.FieldType.IsClass)         Walk(sb, v, depth + 1);
            }
        }
    }
}

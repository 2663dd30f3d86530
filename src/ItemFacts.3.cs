/*
 * Shows PoV's item facts inside TalmeVik item tooltips while the details key is held. A postfix on
 * Tips.PovRows calls PoV's ItemTooltip.Build with its probeDetails flag forced on, then reads the
 * returned model's Kind text, its Main, Usage and Facts lists and each section's Rows by
 * reflection. Rows whose normalized labels the tip does not already have are appended under a
 * heading. A prefix on Tips.ForItem watches for the held state flipping. Label matching throughout
 * goes through Plain, which strips rich-text tags, and Norm, which keeps only lowercase letters,
 * digits, '+', '-' and '%'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Inv;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// PoV item facts inside TalmeVik item tooltips while details are held: the rows of PoV's
    /// tooltip model that TalmeVik's tooltip does not already show are added under their own heading.
    /// </summary>
    internal static class ItemFacts
    {
        // Row labels PoV and TalmeVik spell differently for the same fact.
        private static readonly Dictionary<string, string> SameRow =
            new Dictionary<string, string>
        { { "usestamina", "stamina" }, { "blockarmour", "block" }, { "blockarmor", "block" },
          { "blockforce", "knockbackforce" }, { "parrybonus", "parry" }, { "parryadrenaline", "adrenaline" } };

        /// <summary>
        /// Bound to TalmeVik's static DetailsHeld getter; both patches read it on every call.
        /// </summary>
        private static Func<bool> _held;
        private static FieldInfo _itemTip;
        /// <summary>
        /// The held state ForItemPrefix last saw; it starts false, so the first call made while
        /// held resets the tip.
        /// </summary>
        private static bool _wasHeld;

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static MethodInfo _build;                  // PassiveTree.UI.ItemTooltip.Build(ItemData)
        private static FieldInfo _details;                 // + its probeDetails flag
        private static Type _model;                        // nested Model { Main, Usage.., Sections }
        private static readonly string[] CoreLists = { "Main", "Usage", "Facts" };
        private static readonly string[] KindBreaks = { "  ·  ", "\n" };
        /// <summary>
        /// Matches tags such as "&lt;color=#fff&gt;" or "&lt;/b&gt;"; a lone '&lt;' followed by a
        /// space is left alone.
        /// </summary>
        private static readonly Regex Tags = new Regex("</?[A-Za-z#][^<>\\n]*>", RegexOptions.Compiled);

        private static bool _broken;

        internal static string Patch(Harmony harmony)
        {
            var tips = AccessTools.Method(typeof(Tips), "PovRows");
            if (tips == null) return "TalmeVik Tips.PovRows";
            var itemTooltip = AccessTools.TypeByName("PassiveTree.UI.ItemTooltip");
            _build = itemTooltip == null ? null : AccessTools.Method(itemTooltip, "Build", new[] { typeof(ItemDrop.ItemData) });
            _model = itemTooltip != null ? itemTooltip.GetNestedType("Model", Any) : null;
            // Kind is required because Add reads it from every model; the lists and sections are
            // optional and are skipped when absent.
            if (_build == null || _model == null || _model.GetField("Kind", Any) == null)
                return "PoV ItemTooltip.Build";
            // probeDetails may be missing; Add then calls Build without forcing it.
            _details = itemTooltip.GetField("probeDetails", Any);
            var getter = AccessTools.PropertyGetter(typeof(Tips), "DetailsHeld");
            if (getter == null) return "TalmeVik Tips.DetailsHeld";
            _held = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
            harmony.Patch(tips, postfix: new HarmonyMethod(typeof(ItemFacts), nameof(RowsPostfix)));

            // A change of the held state resets the item tip's version, so its rows are rebuilt.
            var showItem = AccessTools.Method(typeof(Tips), "ForItem");
            _itemTip = AccessTools.Field(typeof(Tips), "ItemTip");
            if (showItem != null && _itemTip != null)
                harmony.Patch(showItem, prefix: new HarmonyMethod(typeof(ItemFacts), nameof(ForItemPrefix)));
            return null;
        }

        private static void ForItemPrefix()
        {
            // Once _broken is set, this stops tracking the held state.
            if (_broken || _held() == _wasHeld) return;
            _wasHeld = !_wasHeld;
            if (_itemTip.GetValue(null) is Tip tip) tip.Version = 0;
        }

        private static void RowsPostfix(Tip __0, ItemDrop.ItemData __1)
        {
            Plugin.Guard(ref _broken, "PoV rows in item tooltips", () => Add(__0, __1));
        }

        private static void Add(Tip tip, ItemDrop.ItemData item)
        {
            if (tip == null || item == null || !_held()) return;
            object model;
            bool before = _details != null && (bool)_details.GetValue(null);
            try { _details?.SetValue(null, true); model = _build.Invoke(null, new object[] { item }); }
            finally { _details?.SetValue(null, before); }   // restored even if Build throws
            if (model == null) return;

            // The empty key is seeded so that rows and Kind parts whose label normalizes to
            // nothing are never added.
            var have = new HashSet<string> { "" };
            foreach (var row in tip.Rows)
            {
                var key = Norm(row.Label);
                have.Add(key);
                // TalmeVik's spelling of a label also blocks PoV's name for the same fact, e.g.
                // "Block armor" normalizes to "blockarmor", which adds "block".
                if (SameRow.TryGetValue(key, out var same)) have.Add(same);
            }
            var body = Norm(tip.Sub);  // the tooltip's sub text; Kind parts already in it are skipped

            var extra = new List<KeyValuePair<string, string>>();
            // For example, a Kind of "Sword  ·  Two-handed" splits into "Sword" and "Two-handed".
            // A part is skipped if its normalized form already occurs in the normalized sub text.
            foreach (var part in (Text(model, "Kind") ?? "").Split(KindBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = Norm(part);
                // Kind parts go into the same set as labels, so a later row with that label is
                // dropped, and they carry an empty value.
                if (key.Length > 0 && !body.Contains(key) && have.Add(key)) extra.Add(new KeyValuePair<string, string>(Plain(part), ""));
            }
            // The lists are read in this order, then the sections; the first place a label appears
            // is the one that is kept.
            foreach (var listName in CoreLists)
                Take(_model.GetField(listName, Any)?.GetValue(model) as IEnumerable, have, extra);

            var sections = _model.GetField("Sections", Any)?.GetValue(model) as IEnumerable;
            if (sections != null)
                foreach (var section in sections)
                    if (section != null)
                        Take(section.GetType().GetField("Rows", Any)?.GetValue(section) as IEnumerable, have, extra);

            // When every fact is already shown, the heading is not added either.
            if (extra.Count == 0) return;
            tip.Rows.Add(new Tip.Row { Head = true, Label = "PATH OF VALHEIMAN" });
            foreach (var row in extra) tip.AddRow(row.Key, row.Value);
        }

        // Adds each row whose normalized label is not seen yet, with its value and second value joined.
        private static void Take(IEnumerable rows, HashSet<string> seen, List<KeyValuePair<string, string>> found)
        {
            if (rows == null) return;
            foreach (var row in rows)
            {
                if (row == null) continue;
                var label = Plain(Text(row, "Label"));
                // Labels are deduplicated on their normalized form, so "Block Armor" and "block
                // armor" count as one row.
                if (!seen.Add(Norm(label))) continue;
                var value = Plain(Text(row, "Value"));
                var rest = Plain(Text(row, "Second"));
                // For example, a value of "12" with a second value of "(+3)" gives "12 (+3)"; with
                // no second value, only "12" is kept.
                found.Add(new KeyValuePair<string, string>(label, rest.Length > 0 ? value + " " + rest : value));
            }
        }

        /// <summary>
        /// Returns null when the field is missing or is not a string; Plain and Norm turn that into
        /// "".
        /// </summary>
        private static string Text(object from, string field) => from.GetType().GetField(field, Any)?.GetValue(from) as string;

        private static string Plain(string s) => string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "").Trim();

        /// <summary>
        /// For example, "&lt;b&gt;+10% Speed&lt;/b&gt;" becomes "+10%speed", and "Block armor"
        /// becomes "blockarmor".
        /// </summary>
        private static string Norm(string s)
        {
            var b = new StringBuilder();
            foreach (char c in Plain(s))
                if (char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '%') b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }
    }
}

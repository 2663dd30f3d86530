/*
 * Converts an item's tooltip model from the PassiveTree.UI.ItemTooltip type into plain fields that
 * can be read without that type's nested classes. Resolve runs the reflection lookups once,
 * caching each field under a "Type.Field" key in F together with a builder delegate. Build then
 * has Raw run the builder for one item and copies the result field by field through small readers.
 * Build returns null until Resolve has found everything, since _build stays unset otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Path of Valheiman's item tooltip model, read through reflection and
    /// converted to the plain class this mod uses. Nothing is set but the
    /// tooltip's probeDetails flag, which is put back around the builder's
    /// call (see Raw).
    /// </summary>
    internal sealed class PovModel
    {
        internal string Kind;
        internal string Total;
        internal string Bonus;
        internal string Range;
        internal string Tags;
        internal string UseHint;
        internal bool BonusBad;
        internal bool Corrupted;
        internal bool Legacy;
        /// <summary>
        /// Filled from the model's Core entries; Build always assigns a list, which is empty when
        /// the model's list is null.
        /// </summary>
        internal List<Row> Types;
        internal List<Row> Main;
        internal List<Row> Usage;
        internal List<Row> Facts;
        internal List<Row> Meta;
        /// <summary>
        /// Each section holds the model's rows with their Tone; null sections and null rows are
        /// skipped.
        /// </summary>
        internal readonly List<Section> Sections = new List<Section>();
        internal List<Affix> Implicits;
        internal List<Affix> Affixes;
        /// <summary>
        /// Only the string entries of the model's lists are kept.
        /// </summary>
        internal readonly List<string> AttackTags = new List<string>();
        internal readonly List<string> Unknown = new List<string>();

        /// <summary>
        /// One shape for two sources. Core entries fill Token, Label, Value, Second and SecondBad
        /// and leave Tone null. Section rows fill Token, Label, Value and Tone.
        /// </summary>
        internal struct Row
        {
            public string Token;
            public string Label;
            public string Value;
            public string Second;
            public bool SecondBad;
            public Color? Tone;
        }

        internal sealed class Section
        {
            public string Title;
            public List<Row> Rows;
        }

        internal struct Affix
        {
            public string Name;
            public string Effect;
            public bool Modified;
            public bool Warn;
            public bool PlainEffect;
        }

        /// <summary>
        /// Keyed as type name, dot, field name, for example "Model.Kind" or "Affix.Warn". Need
        /// fills it and every reader looks up here, so a key that Need never added throws
        /// KeyNotFoundException when read.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> F =
            new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Set only when Resolve found everything, so while it is null, Raw and Build return null.
        /// </summary>
        private static Func<ItemDrop.ItemData, object> _build;
        /// <summary>
        /// Points to the tooltip's static probeDetails flag. Raw accepts it being null and then
        /// calls the builder without touching the flag.
        /// </summary>
        private static AccessTools.FieldRef<bool> _details;
        /// <summary>
        /// Sentinel text meaning Resolve has not run yet. After the first run it holds null or the
        /// missing names, so later calls return at once without looking anything up again.
        /// </summary>
        private static string _missing = "not looked up";

        /// <summary>
        /// Looks up the tooltip model's fields and its builder once, and returns
        /// the names found missing, or null when all were found.
        /// </summary>
        internal static string Resolve()
        {
            if (_build != null || _missing != "not looked up") return _missing;
            Type tooltip = typeof(PassiveTree.UI.ItemTooltip);
            Reflect.Begin();
            // every field the conversion below reads
            Need(tooltip, "Model", "Kind", "Total", "Bonus", "Range", "Tags", "UseHint",
                "BonusBad", "Corrupted", "Legacy", "Types", "Main", "Usage", "Facts",
                "Meta", "Right", "Sections", "Implicits", "Affixes", "AttackTags", "Unknown");
            Need(tooltip, "Core", "Token", "Label", "Value", "Second", "SecondBad");
            Need(tooltip, "Row", "Token", "Label", "Value", "Tone");
            Need(tooltip, "Section", "Title", "Rows");
            Need(tooltip, "Affix", "Name", "Effect", "Modified", "Warn", "PlainEffect");
            Func<ItemDrop.ItemData, object> build = Reflect.Call<Func<ItemDrop.ItemData, object>>(
                tooltip, "Build", new[] { typeof(ItemDrop.ItemData) }, true);
            _details = Reflect.Static<bool>(tooltip, "probeDetails", false);
            _missing = Reflect.Missing;
            if (_missing == null) _build = build;
            return _missing;
        }

        /// <summary>
        /// When the nested type is found, each field is looked up on it by its plain name;
        /// otherwise it is looked up by the dotted name on the tooltip type itself. Either way it
        /// is stored under the same key, e.g. Need(tooltip, "Core", "Token") stores
        /// F["Core.Token"].
        /// </summary>
        private static void Need(Type tooltip, string type, params string[] fields)
        {
            Type nested = Reflect.Inner(tooltip, type, false);
            foreach (string name in fields)
                F[type + "." + name] = nested == null
                    ? Reflect.Info(tooltip, type + "." + name, true)
                    : Reflect.Info(nested, name, true);
        }

        /// <summary>
        /// The game's own Model object, filled by its own builder, with the
        /// tooltip's probeDetails flag set to the caller's details state for
        /// the call and put back afterwards.
        /// </summary>
        internal static object Raw(ItemDrop.ItemData item, bool details)
        {
            if (_build == null) return null;
            // Saved so the flag can be restored afterwards; it reads false when there is no flag
            // reference.
            bool flag = _details != null && _details();
            try
            {
                if (_details != null) _details() = details;
                return _build(item);
            }
            finally
            {
                // In finally, so the flag is restored even when the builder throws. Example: with
                // the flag false and details true, the flag is set true, the builder runs, and the
                // flag is reset to false.
                if (_details != null) _details() = flag;
            }
        }

        internal static PovModel Build(ItemDrop.ItemData item, bool details)
        {
            object model = Raw(item, details);
            if (model == null) return null;
            PovModel m = new PovModel
            {
                Kind = S(model, "Model.Kind"),
                Total = S(model, "Model.Total"),
                Bonus = S(model, "Model.Bonus"),
                Range = S(model, "Model.Range"),
                Tags = S(model, "Model.Tags"),
                UseHint = S(model, "Model.UseHint"),
                BonusBad = B(model, "Model.BonusBad"),
                Corrupted = B(model, "Model.Corrupted"),
                Legacy = B(model, "Model.Legacy"),
                Types = Cores(model, "Model.Types"),
                Main = Cores(model, "Model.Main"),
                Usage = Cores(model, "Model.Usage"),
                Facts = Cores(model, "Model.Facts"),
                Meta = Cores(model, "Model.Meta"),
                Implicits = Affixes_(model, "Model.Implicits"),
                Affixes = Affixes_(model, "Model.Affixes")
            };
            // the right-hand row goes with Meta
            object right = F["Model.Right"].GetValue(model);
            // Appended after the Meta entries, so it is always the last Meta row.
            if (right != null) m.Meta.Add(Core(right));
            foreach (object rawSection in List(model, "Model.Sections"))
            {
                if (rawSection == null) continue;
                Section section = new Section { Title = S(rawSection, "Section.Title"), Rows = new List<Row>() };
                foreach (object row in List(rawSection, "Section.Rows"))
                {
                    if (row == null) continue;
                    section.Rows.Add(new Row
                    {
                        Token = S(row, "Row.Token"),
                        Label = S(row, "Row.Label"),
                        Value = S(row, "Row.Value"),
                        Tone = (Color)F["Row.Tone"].GetValue(row)
                    });
                }
                m.Sections.Add(section);
            }
            foreach (object tag in List(model, "Model.AttackTags"))
                if (tag is string s) m.AttackTags.Add(s);
            foreach (object code in List(model, "Model.Unknown"))
                if (code is string s) m.Unknown.Add(s);
            return m;
        }

        /// <summary>
        /// The as cast turns a non-string value into null rather than throwing.
        /// </summary>
        private static string S(object o, string field)
        {
            return F[field].GetValue(o) as string;
        }

        private static bool B(object o, string field)
        {
            return (bool)F[field].GetValue(o);
        }

        /// <summary>
        /// A null or non-enumerable value yields an empty sequence, so the loops in Build, Cores
        /// and Affixes_ need no null check.
        /// </summary>
        private static IEnumerable List(object o, string field)
        {
            return F[field].GetValue(o) as IEnumerable ?? Array.Empty<object>();
        }

        private static Row Core(object c)
        {
            return new Row
            {
                Token = S(c, "Core.Token"),
                Label = S(c, "Core.Label"),
                Value = S(c, "Core.Value"),
                Second = S(c, "Core.Second"),
                SecondBad = B(c, "Core.SecondBad")
            };
        }

        private static List<Row> Cores(object o, string field)
        {
            List<Row> rows = new List<Row>();
            foreach (object c in List(o, field))
                if (c != null) rows.Add(Core(c));
            return rows;
        }

        private static List<Affix> Affixes_(object o, string field)
        {
            List<Affix> rows = new List<Affix>();
            foreach (object a in List(o, field))
                if (a != null) rows.Add(new Affix
                {
                    Name = S(a, "Affix.Name"),
                    Effect = S(a, "Affix.Effect"),
                    Modified = B(a, "Affix.Modified"),
                    Warn = B(a, "Affix.Warn"),
                    PlainEffect = B(a, "Affix.PlainEffect")
                });
            return rows;
        }
    }
}

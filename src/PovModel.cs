/*
 * Copies the other mod's item tooltip model into a PovModel of plain strings, flags, rows and
 * affixes, reading every member by name through reflection. Resolve must run first: it fills the
 * field table F and the Build, probeDetails and AltHeld accessors. Build then takes a model that
 * Built captured earlier in the same frame for the same item and detail state, or asks Raw to
 * build a fresh one. It copies that model member by member into a new PovModel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace LanlaNia.PovSkills;

// =================================================================
//  POV Hotbar - read the structured tooltip model
//
//  PassiveTree.UI.ItemTooltip.Build(ItemData) returns the model as a loose
//  object; every member read here is looked up by name through reflection.
//  Stats, type lines, usage, facts and meta arrive as Core rows; affixes are
//  structured with an optional source and a modified flag. The Right column
//  is appended to Meta last.
//  Reflection is resolved lazily on the first call.
// =================================================================

/// <summary>
/// Copy of one tooltip model.
/// Plain fields only, so the adapter can compare two frames without references.
/// </summary>
internal sealed class PovModel
{
    /// <summary>
    /// One titled group of rows from the model's Sections; its rows carry Tone but never Second or
    /// SecondBad.
    /// </summary>
    internal sealed class Section
    {
        public string Title;
        public List<PovModel.Row> Rows;

        public Section()
        {
        }
    }

    /// <summary>
    /// Reflected and Source are read through May, so they stay false and null when the source Affix
    /// lacks them; Source is kept as the raw object.
    /// </summary>
    internal struct Affix
    {
        public string Name;
        public string Effect;
        public bool Modified;
        public bool Warn;
        public bool PlainEffect;
        public bool Reflected;
        public object Source;
    }

    /// <summary>
    /// Shared by Core rows (Token to SecondBad) and Section rows (Token, Label, Value, Tone);
    /// fields a source does not fill keep their defaults.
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

    /// <summary>
    /// Keyed by "Type.Field", for example "Affix.Name"; filled once by Need and May during Resolve,
    /// with May storing null for absent optional fields.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, FieldInfo> F
        = new System.Collections.Generic.Dictionary<string, FieldInfo>();

    /// <summary>
    /// This sentinel text marks that Resolve has not run; afterwards it holds Reflect.Missing,
    /// which is null when every required lookup succeeded.
    /// </summary>
    private static string _missing = "not looked up";

    /// <summary>
    /// Set only when Resolve finished with nothing missing, so a null here makes Raw and Build
    /// return null.
    /// </summary>
    private static Func<ItemDrop.ItemData, object> _build;
    private static AccessTools.FieldRef<bool> _details;
    private static Func<bool> _alt;

    internal string Kind;
    internal string Total;
    internal string Bonus;
    internal string Range;
    internal string Tags;
    internal string UseHint;
    internal bool BonusBad;
    internal bool Corrupted;
    internal bool Legacy;
    internal string Inactive;
    internal bool Reflected;
    internal List<PovModel.Row> Types;
    internal List<PovModel.Row> Main;
    internal List<PovModel.Row> Usage;
    internal List<PovModel.Row> Facts;
    internal List<PovModel.Row> Meta;
    internal List<PovModel.Affix> Implicits;
    internal List<PovModel.Affix> Affixes;
    internal readonly List<PovModel.Section> Sections = new List<PovModel.Section>();
    internal readonly List<string> AttackTags = new List<string>();
    internal readonly List<string> Unknown = new List<string>();

    // Model captured by Built; reused by Build within the same frame for the
    // same item and the same detail state.
    private static object _shared;
    private static ItemDrop.ItemData _sharedItem;
    /// <summary>
    /// Starts at -1 so no frame can match before Built has run at least once.
    /// </summary>
    private static int _sharedFrame = -1;
    private static bool _sharedDetails;

    /// <summary>
    /// Skipped while the detail accessors are unresolved, because the detail state could not be
    /// recorded; it stores details OR alt, the same combination Build compares against.
    /// </summary>
    internal static void Built(ItemDrop.ItemData item, object model)
    {
        if (_alt == null || _details == null)
        {
            return;
        }

        _shared = model;
        _sharedItem = item;
        _sharedFrame = Time.frameCount;
        _sharedDetails = _details() || _alt();
    }

    internal static string Resolve()
    {
        // The lookup runs at most once: after the first call either _build is set or _missing no
        // longer equals the sentinel, even when it became null.
        if (_build != null || _missing != "not looked up")
        {
            return _missing;
        }

        Type tt = typeof(ItemTooltip);
        Reflect.Begin();
        Need(tt, "Model", "Kind", "Total", "Bonus", "Range", "Tags", "UseHint",
            "BonusBad", "Corrupted", "Legacy", "Types", "Main", "Usage",
            "Facts", "Meta", "Right", "Sections", "Implicits", "Affixes",
            "AttackTags", "Unknown");
        Need(tt, "Core", "Token", "Label", "Value", "Second", "SecondBad");
        Need(tt, "Row", "Token", "Label", "Value", "Tone");
        Need(tt, "Section", "Title", "Rows");
        Need(tt, "Affix", "Name", "Effect", "Modified", "Warn", "PlainEffect");
        // Optional fields.
        May(tt, "Model", "Inactive", "Reflected");
        May(tt, "Affix", "Reflected", "Source");
        // Required lookups and optional lookups are all done before Reflect.Missing is read, so
        // one failure among them leaves _build unset.
        Func<ItemDrop.ItemData, object> build = Reflect.Call<Func<ItemDrop.ItemData, object>>(
            tt, "Build", new[] { typeof(ItemDrop.ItemData) }, true);
        _details = Reflect.Static<bool>(tt, "probeDetails", false);
        _alt = Reflect.Call<Func<bool>>(
            Reflect.Getter(tt, "AltHeld", false), false);
        _missing = Reflect.Missing;
        if (_missing == null)
        {
            _build = build;
        }

        return _missing;
    }

    private static void Need(Type tooltip, string type, params string[] fields)
    {
        // When the name is not a nested type, the dotted name such as "Core.Token" is looked up on
        // ItemTooltip itself.
        Type inner = Reflect.Inner(tooltip, type, false);
        foreach (string f in fields)
        {
            F[type + "." + f] = inner == null
                ? Reflect.Info(tooltip, type + "." + f, true)
                : Reflect.Info(inner, f, true);
        }
    }

    // Absent fields become null.
    private static void May(Type tooltip, string type, params string[] fields)
    {
        Type inner = Reflect.Inner(tooltip, type, false);
        foreach (string f in fields)
        {
            // A missing nested type makes every listed field null, which S and B turn into null
            // and false.
            F[type + "." + f] = inner == null ? null : Reflect.Info(inner, f, false);
        }
    }

    // Sets ItemTooltip.probeDetails around the game's own Build call and
    // restores it afterwards.
    internal static object Raw(ItemDrop.ItemData item, bool details)
    {
        if (_build == null)
        {
            return null;
        }

        // The previous flag is read before it is overwritten; the finally block puts it back even
        // if the game's Build throws.
        bool was = _details != null && _details();
        try
        {
            if (_details != null)
            {
                _details() = details;
            }

            return _build(item);
        }
        finally
        {
            if (_details != null)
            {
                _details() = was;
            }
        }
    }

    internal static PovModel Build(ItemDrop.ItemData item, bool details)
    {
        // Example: Built captured item A in frame 100 with probeDetails false and AltHeld true, so
        // it stored true. Build(A, false) in that same frame, with Alt still held, compares true
        // with true and reuses the model instead of building again.
        object m = _shared != null && item != null && item == _sharedItem
            && _sharedFrame == Time.frameCount
            && _sharedDetails == (details || _alt())
            ? _shared
            : Raw(item, details);
        // Null when Resolve has not succeeded or the game's Build returned nothing.
        if (m == null)
        {
            return null;
        }

        PovModel model = new PovModel
        {
            Kind = S(m, "Model.Kind"),
            Total = S(m, "Model.Total"),
            Bonus = S(m, "Model.Bonus"),
            Range = S(m, "Model.Range"),
            Tags = S(m, "Model.Tags"),
            UseHint = S(m, "Model.UseHint"),
            BonusBad = B(m, "Model.BonusBad"),
            Corrupted = B(m, "Model.Corrupted"),
            Legacy = B(m, "Model.Legacy"),
            Inactive = S(m, "Model.Inactive"),
            Reflected = B(m, "Model.Reflected"),
            Types = Cores(m, "Model.Types"),
            Main = Cores(m, "Model.Main"),
            Usage = Cores(m, "Model.Usage"),
            Facts = Cores(m, "Model.Facts"),
            Meta = Cores(m, "Model.Meta"),
            Implicits = Affixes_(m, "Model.Implicits"),
            Affixes = Affixes_(m, "Model.Affixes")
        };

        // Right is a single Core object, not a list; Meta always comes back from Cores as a list,
        // so this Add has a list to add to.
        object right = F["Model.Right"].GetValue(m);
        if (right != null)
        {
            // The Right column goes last in Meta.
            model.Meta.Add(Core(right));
        }

        // Null section entries are skipped; each kept section gets its own new row list.
        foreach (object sec in List(m, "Model.Sections"))
        {
            if (sec == null)
            {
                continue;
            }

            Section s = new Section { Title = S(sec, "Section.Title"), Rows = new List<PovModel.Row>() };
            foreach (object r in List(sec, "Section.Rows"))
            {
                if (r != null)
                {
                    s.Rows.Add(new PovModel.Row
                    {
                        Token = S(r, "Row.Token"),
                        Label = S(r, "Row.Label"),
                        Value = S(r, "Row.Value"),
                        Tone = (Color)F["Row.Tone"].GetValue(r)
                    });
                }
            }
            model.Sections.Add(s);
        }

        // Only string entries are copied; other objects in the collection are dropped. The same
        // rule applies to Unknown below.
        foreach (object t in List(m, "Model.AttackTags"))
        {
            if (t is string ts)
            {
                model.AttackTags.Add(ts);
            }
        }

        foreach (object u in List(m, "Model.Unknown"))
        {
            if (u is string us)
            {
                model.Unknown.Add(us);
            }
        }

        return model;
    }

    /// <summary>
    /// Null both when the field was an absent optional one and when the value is not a string.
    /// </summary>
    private static string S(object o, string field)
    {
        return F[field]?.GetValue(o) as string;
    }

    private static bool B(object o, string field)
    {
        // False for absent fields, non-bool values and false itself.
        return F[field]?.GetValue(o) is bool b && b;
    }

    private static IEnumerable List(object o, string field)
    {
        // A null or non-enumerable member becomes an empty sequence, so the caller's loop simply
        // does not run.
        return F[field].GetValue(o) as IEnumerable ?? Array.Empty<object>();
    }

    private static PovModel.Row Core(object c)
    {
        return new PovModel.Row
        {
            Token = S(c, "Core.Token"),
            Label = S(c, "Core.Label"),
            Value = S(c, "Core.Value"),
            Second = S(c, "Core.Second"),
            SecondBad = B(c, "Core.SecondBad")
        };
    }

    /// <summary>
    /// Turns each non-null entry into a Core row; an empty or missing collection yields an empty
    /// list rather than null.
    /// </summary>
    private static List<PovModel.Row> Cores(object o, string field)
    {
        List<PovModel.Row> list = new List<PovModel.Row>();
        foreach (object c in List(o, field))
        {
            if (c != null)
            {
                list.Add(Core(c));
            }
        }
        return list;
    }

    private static List<PovModel.Affix> Affixes_(object o, string field)
    {
        List<PovModel.Affix> list = new List<PovModel.Affix>();
        foreach (object a in List(o, field))
        {
            if (a == null)
            {
                continue;
            }

            // Source stays null when the Affix type has no such field, since May stored null under
            // that key.
            list.Add(new PovModel.Affix
            {
                Name = S(a, "Affix.Name"),
                Effect = S(a, "Affix.Effect"),
                Modified = B(a, "Affix.Modified"),
                Warn = B(a, "Affix.Warn"),
                PlainEffect = B(a, "Affix.PlainEffect"),
                Reflected = B(a, "Affix.Reflected"),
                Source = F["Affix.Source"]?.GetValue(a)
            });
        }
        return list;
    }
}

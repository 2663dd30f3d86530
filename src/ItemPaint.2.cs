namespace LanlaNia.PovSkills;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;

/// <summary>
/// Text normalizing and colouring for tooltip rows. Rows are compared in Norm form, so markup,
/// bullets and case never stop a match.
/// </summary>
internal static class ItemPaint
{
    // Paints the numbers in an affix's text; a modified value reads bright blue.
    internal static Func<string, Color, string> PaintNumbers;
    private static readonly Color NumModified = new Color(0.56f, 0.83f, 1f);

    /// <summary>
    /// A tag must start with a letter or '#', so "&lt; 5" stays text, and a newline ends any match.
    /// </summary>
    private static readonly Regex Tags = new Regex("</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
    private static readonly Color Magic = (Color)new Color32(120, 199, 244, 255);

    // the colours of a bonus that adds and of one that takes away
    internal static readonly Color Plus = (Color)new Color32(155, 211, 106, 255);
    internal static readonly Color Bad = (Color)new Color32(216, 104, 84, 255);

    /// <summary>
    /// When false, Paint returns the text without colour.
    /// </summary>
    internal static bool RichValues;

    // Every affix row without a colour of its own wears the item's title
    // tint, or the magic blue when the title is pale.
    internal static void Tint(Tip tip)
    {
        // Compared exactly, not by Norm, so only a heading in this upper-case form opens the affix
        // section.
        var head = Loc.TipPovAffixes.ToUpperInvariant();
        var magic = tip.TitleColor.HasValue && !Pale(tip.TitleColor.Value) ? tip.TitleColor.Value : Magic;
        var into = false;
        for (var i = 0; i < tip.Rows.Count; i++)
        {
            var row = tip.Rows[i];
            if (row.Head)
            {
                into = row.Label == head;
                continue;
            }
            if (!into || row.Muted) continue;
            if (row.LabelColor == null || Pale(row.LabelColor.Value))
            {
                row.LabelColor = magic;
                // Rows are values, so the changed copy must be written back.
                tip.Rows[i] = row;
            }
        }
    }

    /// <summary>
    /// Every channel must be above 0.93: (0.95, 0.95, 0.95) is pale, (1, 1, 0.9) is not.
    /// </summary>
    internal static bool Pale(Color c) => c.r > 0.93f && c.g > 0.93f && c.b > 0.93f;

    internal static void Colours(Tip tip, PovModel model)
    {
        foreach (var list in new[] { model.Implicits, model.Affixes })
            foreach (var affix in list)
            {
                // Painting is asked for only when PaintNumbers exists, so Recolour never calls it
                // while null.
                var measured = PaintNumbers != null && affix.Modified && !affix.Warn;
                Recolour(tip, affix.Name, measured);
                Recolour(tip, affix.Effect, measured && !affix.PlainEffect);
            }
    }

    /// <summary>
    /// Gives the rich text to the first non-heading row whose label equals raw without tags. A
    /// result without a colour tag changes nothing.
    /// </summary>
    internal static void Recolour(Tip tip, string raw, bool paint)
    {
        if (string.IsNullOrEmpty(raw)) return;
        var coloured = Rich(paint ? PaintNumbers(raw, NumModified) : raw);
        if (coloured.IndexOf("<color", StringComparison.OrdinalIgnoreCase) < 0) return;
        var plain = Plain(raw);
        for (var i = 0; i < tip.Rows.Count; i++)
        {
            var row = tip.Rows[i];
            if (row.Head || row.Label != plain) continue;
            row.Label = coloured;
            tip.Rows[i] = row;
            return;
        }
    }

    // A damage type's bonus joins its row, painted by whether it adds or
    // takes away; a type the tooltip lacks gets a row after the last found.
    internal static void Bonuses(Tip tip, PovModel model)
    {
        var range = Plain(model.Range);
        // last is the furthest row matched so far, and missing types go in after it in model
        // order. A missing type met before any match, or one with no bonus, is dropped.
        var last = -1;
        foreach (var row in model.Types)
        {
            var key = row.Token ?? "";
            var mod = Plain(row.Second);
            var elemental = TintOf != null && Elemental.Contains(key);
            var label = Norm(row.Label);
            var game = Game(key);
            var plain = Plain(row.Value);
            var at = tip.Rows.FindIndex(r => !r.Head && (Norm(r.Label) == label || Norm(r.Label) == game));
            if (at < 0)
            {
                if (last < 0 || mod.Length == 0) continue;
                // The increment keeps later inserted rows below this one.
                tip.Rows.Insert(++last, new Tip.Row
                {
                    Label = Words(row.Label),
                    Value = plain + " " + Paint(mod, row.SecondBad ? Bad : Plus),
                    LabelColor = elemental ? TintOf(key) : null
                });
                continue;
            }
            last = Math.Max(last, at);
            var it = tip.Rows[at];
            if (elemental) it.LabelColor = TintOf(key);
            // The range text replaces a row's small text only for a lone damage type; with several
            // it is cleared.
            if (range.Length > 0 && !string.IsNullOrEmpty(it.Small))
                it.Small = model.Types.Count == 1 ? range : null;
            // The bonus goes right after the base number: value "12 / 20", plain "12" and bonus
            // "+3" give "12 +3 / 20".
            if (mod.Length > 0 && it.Value != null
                    && (it.Value == plain || it.Value.StartsWith(plain + " ", StringComparison.Ordinal)))
                it.Value = plain + " " + Paint(mod, row.SecondBad ? Bad : Plus) + it.Value.Substring(plain.Length);
            tip.Rows[at] = it;
        }
    }

    internal static string Paint(string s, Color c)
    {
        if (!RichValues) return s;
        return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + s + "</color>";
    }

    internal static Func<string, Color> TintOf;
    /// <summary>
    /// Labels of these tokens take TintOf's colour, and only while TintOf is set.
    /// </summary>
    private static readonly HashSet<string> Elemental = new HashSet<string>
    {
        "$inventory_fire", "$inventory_frost", "$inventory_lightning",
        "$inventory_poison", "$inventory_spirit"
    };

    internal static string Rich(string s)
    {
        // Null or empty gives "", and the result is trimmed.
        if (string.IsNullOrEmpty(s)) return "";
        // only colour survives, and links while the bridges keep them
        return Tags.Replace(s,
            t => t.Value.StartsWith("<color", StringComparison.OrdinalIgnoreCase)
              || t.Value.StartsWith("</color", StringComparison.OrdinalIgnoreCase)
              || (BridgeTips.KeepLinks() && (t.Value.StartsWith("<link", StringComparison.OrdinalIgnoreCase)
                  || t.Value.StartsWith("</link", StringComparison.OrdinalIgnoreCase)))
                ? t.Value : "").Trim();
    }

    // $key → text for display; without a localization the text stays as it is
    internal static string Words(string s) =>
        s == null || s.IndexOf('$') < 0 || Localization.instance == null
            ? s : Localization.instance.Localize(s);
    // a token as the tooltip shows it, normalized
    internal static string Game(string token) => Norm(Words(token));
    // a token's text up to its first ':' or parameter, normalized
    internal static string Lead(string token)
    {
        var s = Plain(Words(token));
        // Tags are stripped before the cut, so a colon inside a tag cuts nothing. "Spoils in {0}"
        // gives "spoilsin".
        var cut = s.IndexOfAny(new[] { ':', '{' });
        return Norm(cut >= 0 ? s.Substring(0, cut) : s);
    }

    internal static string Plain(string s) =>
        string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "").Trim();

    // Lowercase letters, digits and + - % only, in order — bullets and
    // spacing are left out.
    internal static string Norm(string s)
    {
        var b = new StringBuilder();
        var p = Plain(s);
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            // "• Armor: +12%" becomes "armor+12%".
            if (char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '%') b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString();
    }
}

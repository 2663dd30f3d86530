/*
 * Tints and rewrites tooltip rows after layout, and supplies the text helpers that layout matches
 * on. Plain strips markup, Rich keeps only colour and optional link tags, and Norm reduces text to
 * a lowercase key. Tint, Colours, Legendary, Recolour and Bonuses each find rows by label and
 * write back a changed copy of the row. Their matches work only when the helpers turn the model's
 * text into the same form the rows show.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.PovSkills;

static class ItemPaint
{
    internal static readonly Color Magic = new Color32(120, 199, 244, 255);

    internal static readonly Color Plus = new Color32(155, 211, 106, 255);

    internal static readonly Color Bad = new Color32(216, 104, 84, 255);
    private static readonly Color NumModified = new Color(0.56f, 0.83f, 1f);

    /// <summary>
    /// Matches a tag that starts with a letter, '#' or '/' and stops at a newline or another angle
    /// bracket, so "&lt;b&gt;5&lt;/b&gt;" gives "5" while "a &lt; b" stays as it is.
    /// </summary>
    private static readonly Regex Tags = new(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);


    /// <summary>
    /// Elemental damage labels are tinted only when this function is set.
    /// </summary>
    internal static Func<string, Color> TintOf;

    /// <summary>
    /// Colours passes paint as true only when this is set, so Recolour never calls it when null.
    /// </summary>
    internal static Func<string, Color, string> PaintNumbers;

    private static readonly HashSet<string> Elemental = ["$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit"];

    /// <summary>
    /// When false, Paint returns the text without a colour tag.
    /// </summary>
    internal static bool RichValues;

    internal static void Tint(Tip tip)
    {
        // The header is compared as plain text and not with Norm, so the affixes header must match
        // this uppercase text exactly.
        var affixes = Loc.TipPovAffixes.ToUpperInvariant();
        // Uses the title colour unless it is missing or near white.
        var titleMagic = tip.TitleColor is Color hold && !Pale(hold) ? hold : Magic;

        var inAffixes = false;
        for (var i = 0; i < tip.Rows.Count; i++)
        {
            var row = tip.Rows[i];
            if (row.Head) { inAffixes = row.Label == affixes; continue; }
            if (!inAffixes || row.Muted) continue;
            // Keeps label colours that are already set and not pale.
            if (row.LabelColor is Color c && !Pale(c)) continue;
            row.LabelColor = titleMagic;
            tip.Rows[i] = row;
        }
    }

    /// <summary>
    /// Near white means every channel is above 0.93.
    /// </summary>
    internal static bool Pale(Color c) => c.r > 0.93f && c.g > 0.93f && c.b > 0.93f;

    internal static void Colours(Tip tip, PovModel model)
    {
        foreach (var group in new[] { model.Implicits, model.Affixes })
            foreach (var affix in group)
            {
                var paint = PaintNumbers != null && affix.Modified && !affix.Warn;
                Recolour(tip, affix.Name, paint);
                Recolour(tip, affix.Effect, paint && !affix.PlainEffect);
                // Only the first row whose normalised label matches gets the legendary colour.
                if (affix.Reflected) Legendary(tip, affix.Name);
            }
    }

    private static void Legendary(Tip tip, string raw)
    {
        var label = Norm(raw);
        var at = tip.Rows.FindIndex((r) => !r.Head && Norm(r.Label) == label);
        if (at < 0) return;
        var kept = tip.Rows[at];
        kept.LabelColor = PassiveTree.Rarity.Of(PassiveTree.ItemRarity.Legendary).Name;
        tip.Rows[at] = kept;
    }

    internal static void Recolour(Tip tip, string? raw, bool paint)
    {
        if (string.IsNullOrEmpty(raw)) return;

        // Nothing changes unless the result contains a colour tag. The first non-header row whose
        // label equals Plain(raw) exactly gets the coloured text.
        var want = Rich(paint ? PaintNumbers(raw, NumModified) : raw);
        if (want.IndexOf("<color", StringComparison.OrdinalIgnoreCase) < 0) return;

        var label = Plain(raw);
        for (var i = 0; i < tip.Rows.Count; i++)
        {
            var row = tip.Rows[i];
            if (row.Head || row.Label != label) continue;
            row.Label = want;
            tip.Rows[i] = row;
            return;
        }
    }

    internal static void Bonuses(Tip tip, PovModel model)
    {
        var accuracy = Plain(model.Range);

        // Anchor holds the highest index of a row matched so far. A type with no row but with a
        // second value is inserted right after it, and ++anchor keeps later types in order.
        var anchor = -1;
        foreach (var type in model.Types)
        {
            var token = type.Token ?? "";
            var second = Plain(type.Second);
            var elemental = TintOf != null && Elemental.Contains(token);
            var label = Norm(type.Label);

            var game = Game(token);
            var first = Plain(type.Value);

            var at = tip.Rows.FindIndex((r) => !r.Head && (Norm(r.Label) == label || Norm(r.Label) == game));
            if (at < 0)
            {
                if (anchor >= 0 && second.Length > 0)
                {
                    tip.Rows.Insert(++anchor, new Tip.Row { Label = Words(type.Label), Value = $"{first} {Paint(second, type.SecondBad ? Bad : Plus)}", LabelColor = elemental ? TintOf(token) : null });
                }
                continue;
            }

            anchor = Math.Max(anchor, at);
            var row = tip.Rows[at];
            if (elemental) row.LabelColor = TintOf(token);

            // With one damage type the small text becomes the accuracy; with several it is
            // cleared.
            if (accuracy.Length > 0 && !string.IsNullOrEmpty(row.Small))
                row.Small = model.Types.Count == 1 ? accuracy : null;

            if (second.Length > 0 && row.Value != null && (row.Value == first || row.Value.StartsWith(first + " ", StringComparison.Ordinal)))
                row.Value = $"{first} {Paint(second, type.SecondBad ? Bad : Plus)}{row.Value.Substring(first.Length)}";

            tip.Rows[at] = row;
        }
    }

    internal static string Paint(string s, Color c)
        => RichValues ? $"<color=#{ColorUtility.ToHtmlStringRGB(c)}>{s}</color>" : s;

    #region Plain-row wording

    /// <summary>
    /// Drops every tag except colour tags, and link tags when KeepLinks is true.
    /// </summary>
    internal static string Rich(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.IndexOf('<') < 0 ? s.Trim()
            : Tags.Replace(s, (t) => t.Value.StartsWith("<color", StringComparison.OrdinalIgnoreCase)
                || t.Value.StartsWith("</color", StringComparison.OrdinalIgnoreCase)
                || (BridgeTips.KeepLinks() && (t.Value.StartsWith("<link", StringComparison.OrdinalIgnoreCase) || t.Value.StartsWith("</link", StringComparison.OrdinalIgnoreCase)))
                ? t.Value : "").Trim();

    internal static string Words(string? s)
        => s == null || s.IndexOf('$') < 0 || Localization.instance == null ? s! : Localization.instance.Localize(s);
    internal static string Game(string token) => Norm(Words(token));
    /// <summary>
    /// For example, "Label: {0}" becomes "label".
    /// </summary>
    internal static string Lead(string token)
    {
        var s = Plain(Words(token));
        var cut = s.IndexOfAny([':', '{']);
        return Norm(cut < 0 ? s : s.Substring(0, cut));
    }

    internal static string Plain(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.IndexOf('<') < 0 ? s.Trim() : Tags.Replace(s, "").Trim();

    /// <summary>
    /// The same builder is reused on every call, and ToString copies the result before the next
    /// call clears it.
    /// </summary>
    private static readonly StringBuilder NormBuf = new();
    /// <summary>
    /// For example, "Fire Damage: +12%" becomes "firedamage+12%".
    /// </summary>
    internal static string Norm(string? s)
    {
        var b = NormBuf.Clear();
        var v = Plain(s);
        for (var i = 0; i < v.Length; i++)
        {
            var ch = v[i];
            if (char.IsLetterOrDigit(ch) || ch is '+' or '-' or '%') b.Append(char.ToLowerInvariant(ch));
        }
        return b.ToString();
    }

    #endregion
}

/*
 * Sorts the tooltip's rows into the buckets of a Sheet and then writes them back into tip.Rows in
 * a new two-column order. Sort walks the rows once, using header rows to decide which section each
 * following row belongs to. Put applies the rules that hold in every section: no-teleport rows,
 * lock rows and Own rows. Emit then splices the buckets around the left column's headers, joins
 * the right-hand material and sets Split. A fresh Sheet has to go through Sort before Emit,
 * because Sort also fills Locks, which Put reads.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using Valheiman.Api;

namespace LanlaNia.PovSkills;

static class ItemLayout
{
    /// <summary>
    /// When set, its text is normalised and stored as a lock with an empty suffix, so it matches
    /// any label that starts with it.
    /// </summary>
    internal static Func<string> NotWorthy;

    /// <summary>
    /// Each function is called with Mark, and the text around Mark in its result becomes a prefix
    /// and suffix pair.
    /// </summary>
    internal static Func<string, string>[] Needs;

    private const string Mark = "\x01";

    /// <summary>
    /// Fills Locks with normalised prefix and suffix pairs. Any exception throws away pairs that
    /// were already added, and an empty result falls back to two built-in prefixes.
    /// </summary>
    private static void ReadLocks(Sheet sheet)
    {
        try
        {
            if (NotWorthy != null) sheet.Locks.Add((ItemPaint.Norm(NotWorthy()), ""));
            foreach (Func<string, string> need in Needs ?? Array.Empty<Func<string, string>>())
            {
                // For example, "Requires " + Mark + " skill" gives ("requires", "skill"). A result
                // without Mark is skipped.
                string full = need(Mark);
                int i = full.IndexOf(Mark, StringComparison.Ordinal);
                if (i >= 0) sheet.Locks.Add((ItemPaint.Norm(full.Substring(0, i)), ItemPaint.Norm(full.Substring(i + 1))));
            }
        }
        catch (Exception) { sheet.Locks.Clear(); }

        if (sheet.Locks.Count == 0)
        {
            sheet.Locks.Add(("youarenotworthy", ""));
            sheet.Locks.Add(("defeat", ""));
        }
    }

    #region Catalogue

    /// <summary>
    /// Bucket set for one tooltip. Left and Right are the two columns, and Emit splices each other
    /// list into them at a fixed place.
    /// </summary>
    internal sealed class Sheet
    {
        public readonly List<Tip.Row> Left = [], Right = [], Flat = [], Meta = [], Second = [], Worthy = [],
            Implicit = [], Food = [], Defence = [], Own = [], Teleport = [], Crit = [], Speed = [], Draw = [], Reload = [], Bolts = [];

        /// <summary>
        /// Emit concatenates these six lists in array order into one minion block.
        /// </summary>
        public readonly List<Tip.Row>[] MinionBy = [[], [], [], [], [], []];
        public readonly List<(Tip.Row Row, List<Tip.Row> Nest)> Pov = [];

        public readonly List<(string Label, string Value)> Locks = [];

        /// <summary>
        /// Single rows that are inserted only when set: CritDamage only if Crit has rows, and
        /// Projectiles only if some combat row exists. When Crafter is true, Sort drops the crafter
        /// line.
        /// </summary>
        public Tip.Row? Total, CritDamage, Projectiles;
        public bool Crafter;

        /// <summary>
        /// Builds a new array on every read, but the lists inside it are the sheet's own.
        /// </summary>
        public List<Tip.Row>[] Under => [Crit, Speed, Draw, Reload, Bolts];
    }

    #endregion

    #region The three routing passes

    /// <summary>
    /// Labels are compared only after Norm, so markup, case and punctuation differences don't
    /// matter. A header under base properties or affixes switches later rows to Right, and the
    /// defence header turns on shielding until the next header.
    /// </summary>
    internal static void Sort(Tip tip, Sheet sheet)
    {
        var affixes = ItemPaint.Norm(Loc.TipPovAffixes);
        var baseProps = ItemPaint.Norm(Valheiman.Api.Texts.Get("ui.item.implicits", "Base properties"));
        var defence = ItemPaint.Norm(Loc.Defense);
        var crafter = ItemPaint.Game("$item_crafter");
        // Lead keys stop at ':' or '{', so the text inside a placeholder doesn't change the match.
        var diet = ItemPaint.Lead("$finedining_diet_tooltip_chef_choice");
        var spoil = ItemPaint.Lead("$finedining_tooltip_spoils_in");
        var second = ItemPaint.Lead("$sa_item_tooltip_secondary_attack");
        var guard = new HashSet<string>();
        foreach (var token in ItemFacts.Defence) guard.Add(ItemPaint.Game(token));
        var inRight = false;
        var shielding = false;
        ReadLocks(sheet);

        for (var i = 0; i < tip.Rows.Count; i++)
        {
            var row = tip.Rows[i];
            var label = ItemPaint.Norm(row.Label);
            if (row.Head)
            {
                inRight = label == baseProps || label == affixes;
                shielding = label == defence;
                (inRight ? sheet.Right : sheet.Left).Add(row);
                continue;
            }

            if (label == crafter && sheet.Crafter) continue;

            // The length check is needed because an empty spoil prefix would make StartsWith match
            // every label.
            if (label == diet || (spoil.Length > 0 && label.StartsWith(spoil, StringComparison.Ordinal)))
            {
                sheet.Food.Add(row);
                continue;
            }

            if (label == second)
            {
                sheet.Second.Add(row);
                // A secondary attack row takes the next row with it when that row has no value and
                // isn't a header, and ++i keeps the loop from routing that row again.
                if (i + 1 < tip.Rows.Count && !tip.Rows[i + 1].Head && string.IsNullOrEmpty(tip.Rows[i + 1].Value))
                    sheet.Second.Add(tip.Rows[++i]);
                continue;
            }

            if (inRight)
            {
                Put(sheet, row, sheet.Right, label);
                continue;
            }

            // Long rows with no value go to Second, along with a short row with no value placed
            // right before one, such as a title above its description.
            if (Paragraph(row) || (string.IsNullOrEmpty(row.Value) && row.Label != null && i + 1 < tip.Rows.Count && Paragraph(tip.Rows[i + 1])))
            {
                Put(sheet, row, sheet.Second, label);
                continue;
            }

            // Defence stats found outside the defence section are collected for Emit to move.
            // Under the defence header they stay where they are.
            Put(sheet, row, guard.Contains(label) && !shielding ? sheet.Defence : sheet.Left, label);
        }
    }

    /// <summary>
    /// Treats a row as a paragraph when it has no value and its label is longer than 40 characters.
    /// </summary>
    private static bool Paragraph(Tip.Row row)
        => !row.Head && string.IsNullOrEmpty(row.Value) && row.Label != null && row.Label.Length > 40;

    /// <summary>
    /// Headers bypass routing, and a header already present in Right is not added again. Other rows
    /// are checked in this order: no-teleport, lock, Own, then the given list.
    /// </summary>
    internal static void Put(Sheet sheet, Tip.Row row, List<Tip.Row> to, string label)
    {
        if (row.Head)
        {
            if (to == sheet.Right && sheet.Right.Exists((Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == label)) return;
            to.Add(row);
            return;
        }

        if (label == ItemPaint.Game("$item_noteleport"))
        {
            sheet.Teleport.Add(row);
            return;
        }

        // A pair whose two parts are both empty is skipped, because it would match every label.
        if (sheet.Locks.Exists((k) => k.Label.Length + k.Value.Length > 0 && label.StartsWith(k.Label, StringComparison.Ordinal) && label.EndsWith(k.Value, StringComparison.Ordinal)))
        {
            sheet.Worthy.Add(row);
            return;
        }

        if (ItemFacts.Own.Contains(label))
        {
            sheet.Own.Add(row);
            return;
        }

        to.Add(row);
    }

    /// <summary>
    /// Each FindIndex runs again after the insertions before it, so the order of these blocks
    /// decides where every later block lands.
    /// </summary>
    internal static void Emit(Tip tip, Sheet sheet)
    {
        var left = sheet.Left;
        var right = sheet.Right;

        bool IsDefence(Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Defense);
        bool IsStats(Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Stats);

        if (sheet.Total.HasValue)
            left.Insert(left.FindIndex((Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Damage)) + 1, sheet.Total.Value);

        const int LabelSizePercent = 115;
        // Wraps a label in a TextMeshPro size tag at LabelSizePercent percent.
        static string Cap(string? raw) => $"<size={LabelSizePercent}%>{raw}</size>";

        // Creates a defence header before the Stats header, or at the end, when none exists.
        // Defence rows go right after that header and Own rows at the end of its section.
        if (sheet.Defence.Count > 0 || sheet.Own.Count > 0)
        {
            var defIdx = left.FindIndex(IsDefence);
            if (defIdx < 0)
            {
                defIdx = left.FindIndex(IsStats);
                if (defIdx < 0) defIdx = left.Count;
                left.Insert(defIdx, new Tip.Row { Head = true, Label = Loc.Defense.ToUpperInvariant() });
            }

            left.InsertRange(defIdx + 1, sheet.Defence);
            var afterDef = left.FindIndex(defIdx + 1, (Tip.Row r) => r.Head);
            left.InsertRange(afterDef < 0 ? left.Count : afterDef, sheet.Own);
        }

        if (sheet.Implicit.Count > 0)
        {
            var affixes = ItemPaint.Norm(Loc.TipPovAffixes);
            var afxIdx = right.FindIndex((Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == affixes);
            // A blank header is added after the implicits as a separator, but only when Right
            // already holds ordinary rows. With no affixes header, afxIdx + 1 is 0.
            if (right.Exists((Tip.Row r) => !r.Head)) sheet.Implicit.Add(new Tip.Row { Head = true, Label = "" });
            right.InsertRange(afxIdx + 1, sheet.Implicit);
        }

        var combat = new List<Tip.Row>(sheet.Crit);
        if (sheet.Crit.Count > 0 && sheet.CritDamage.HasValue)
            combat.Add(sheet.CritDamage.Value);
        combat.AddRange(sheet.Speed);
        combat.AddRange(sheet.Draw);
        combat.AddRange(sheet.Reload);
        combat.AddRange(sheet.Bolts);

        if (sheet.Projectiles.HasValue && combat.Count > 0) combat.Add(sheet.Projectiles.Value);

        var minion = new List<Tip.Row>();
        foreach (var by in sheet.MinionBy) minion.AddRange(by);
        var minions = ItemPaint.Plain(Valheiman.Api.Texts.Get("ui.preview.minions", "Minions")).ToUpperInvariant();
        // With a damage header, minion rows join the end of its section. Otherwise a minions
        // header is put first and the rows follow it.
        if (minion.Count > 0)
        {
            var dmgIdx = left.FindIndex((Tip.Row r) => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Damage));
            if (dmgIdx < 0) left.InsertRange(0, [new Tip.Row { Head = true, Label = minions }]);
            var mIdx = dmgIdx < 0 ? 0 : dmgIdx;
            var after = left.FindIndex(mIdx + 1, (Tip.Row r) => r.Head);
            left.InsertRange(after < 0 ? left.Count : after, minion);
        }

        if (combat.Count > 0)
        {
            // Combat rows go to the end of the damage or minions section. When neither exists,
            // they go directly under a COMBAT header, which is found or appended.
            var dmgIdx = left.FindIndex((Tip.Row r) => r.Head && (ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Damage) || (minion.Count > 0 && r.Label == minions)));
            if (dmgIdx >= 0)
            {
                var after = left.FindIndex(dmgIdx + 1, (Tip.Row r) => r.Head);
                left.InsertRange(after < 0 ? left.Count : after, combat);
            }
            else
            {
                var combatHead = ItemPaint.Plain(Valheiman.Api.Texts.Get("ui.item.combat", "COMBAT"));
                var at1 = left.FindIndex((Tip.Row r) => r.Head && ItemPaint.Plain(r.Label) == combatHead);
                if (at1 < 0) { left.Add(new Tip.Row { Head = true, Label = combatHead }); at1 = left.Count - 1; }
                left.InsertRange(at1 + 1, combat);
            }
        }

        for (var i = 0; i < right.Count; i++)
        {
            // Set-title and empty labels keep their size. Setting RichText makes the size tags
            // render.
            if (right[i].Head || string.IsNullOrEmpty(right[i].Label) || right[i].Label == Loc.SetTitle) continue;

            var row = right[i];
            row.Label = Cap(row.Label);
            right[i] = row;
            tip.RichText = true;
        }

        var fare = new List<Tip.Row>();
        fare.AddRange(sheet.Food);
        fare.AddRange(right);
        fare.AddRange(sheet.Second);
        fare.AddRange(sheet.Flat);
        // The blank header goes in only when something comes before Meta.
        if (sheet.Meta.Count > 0 && fare.Count > 0) fare.Add(new Tip.Row { Head = true, Label = "" });
        fare.AddRange(sheet.Meta);
        fare.AddRange(sheet.Worthy);

        // Final order is left column, then right-hand material, with no-teleport rows always last.
        tip.Rows.Clear();
        tip.Rows.AddRange(left);
        tip.Rows.AddRange(fare);

        tip.Rows.AddRange(sheet.Teleport);

        // With nothing on the right, Split keeps its previous value.
        if (fare.Count == 0) return;

        // Split becomes the index of the first right-hand row, or -1 when the left column has no
        // headers and there is no food.
        if (!left.Exists((Tip.Row r) => r.Head) && sheet.Food.Count == 0) { tip.Split = -1; return; }
        if (left.Count > 0) tip.Split = left.Count;
    }

    #endregion
}

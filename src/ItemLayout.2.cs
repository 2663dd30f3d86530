/*
 * Splits a tooltip's rows into the cards of a two-column item layout and writes them back in a
 * fixed order. Sort walks the rows once and uses headings to track which section it is in. It
 * files each row into one list of a Sheet, and Put routes special rows by their label. Emit then
 * joins the lists and sets the split point between the columns. Labels are compared only in
 * normalized form, so spacing, markup and case do not matter.
 */
namespace LanlaNia.PovSkills;

using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;

internal static class ItemLayout
{
    // Each requirement text is asked for with a sentinel in place of its
    // argument; the parts before and after the sentinel are what a locked
    // row starts and ends with.
    internal static Func<string> NotWorthy;
    internal static Func<string, string>[] Needs;

    private const string Mark = "\u0001";

    /// <summary>
    /// An exception from any text source discards every pattern read so far. If nothing is left,
    /// two built-in prefixes are used instead. A need whose text has no sentinel adds nothing.
    /// </summary>
    private static void ReadLocks(Sheet sheet)
    {
        try
        {
            if (NotWorthy != null) sheet.Locks.Add((ItemPaint.Norm(NotWorthy()), ""));
            foreach (var need in Needs ?? Array.Empty<Func<string, string>>())
            {
                var request = need(Mark);
                // Example: a need returning "Needs " + sentinel + " skill" yields the pair
                // ("needs", "skill"); gap + 1 skips the one-character sentinel.
                var gap = request.IndexOf(Mark, StringComparison.Ordinal);
                if (gap >= 0)
                    sheet.Locks.Add((ItemPaint.Norm(request.Substring(0, gap)),
                        ItemPaint.Norm(request.Substring(gap + 1))));
            }
        }
        catch (Exception) { sheet.Locks.Clear(); }
        if (sheet.Locks.Count == 0)
            sheet.Locks.AddRange(new (string, string)[]
            {
                ("youarenotworthy", ""), ("defeat", "")
            });
    }

    /// <summary>
    /// Sort and Put fill these lists and Emit reads them. Total, when set, goes right after the
    /// Damage heading, and Crafter makes Sort drop the crafter row.
    /// </summary>
    internal sealed class Sheet
    {
        public readonly List<Tip.Row> Left = new();
        public readonly List<Tip.Row> Right = new();
        public readonly List<Tip.Row> Flat = new();
        public readonly List<Tip.Row> Meta = new();
        public readonly List<Tip.Row> Second = new();
        public readonly List<Tip.Row> Worthy = new();
        public readonly List<Tip.Row> Implicit = new();
        public readonly List<Tip.Row> Food = new();
        public readonly List<Tip.Row> Defence = new();
        public readonly List<Tip.Row> Own = new();
        public readonly List<Tip.Row> Teleport = new();
        public readonly List<(Tip.Row Row, List<Tip.Row> Nest)> Pov = new();
        /// <summary>
        /// Normalized (prefix, suffix) pairs that mark a row as a requirement.
        /// </summary>
        public readonly List<(string, string)> Locks = new();
        public Tip.Row? Total;
        public bool Crafter;
    }

    internal static void Sort(Tip tip, Sheet sheet)
    {
        var affixes = ItemPaint.Norm(Loc.TipPovAffixes);
        var implicits = ItemPaint.Norm(PassiveTree.L.Id("ui.item.implicits", "Base properties"));
        var defence = ItemPaint.Norm(Loc.Defense);
        var crafted = ItemPaint.Game("$item_crafter");
        var recipe = ItemPaint.Lead("$finedining_diet_tooltip_chef_choice");
        var spoils = ItemPaint.Lead("$finedining_tooltip_spoils_in");
        var second = ItemPaint.Lead("$sa_item_tooltip_secondary_attack");
        var gear = new HashSet<string>();
        foreach (var stat in ItemFacts.Defence) gear.Add(ItemPaint.Game(stat));

        // inRight holds while under the implicits or affixes heading. left holds while under the
        // defence heading, so defence stats found there stay where they are.
        var inRight = false;
        var left = false;
        ReadLocks(sheet);
        var rows = tip.Rows;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var label = ItemPaint.Norm(row.Label);
            if (row.Head)
            {
                inRight = label == implicits || label == affixes;
                left = label == defence;
                (inRight ? sheet.Right : sheet.Left).Add(row);
            }
            // crafter joins the magic card
            else if (label == crafted && sheet.Crafter)
            {
            }
            else if (label == recipe || (spoils.Length > 0 && label.StartsWith(spoils, StringComparison.Ordinal)))
                sheet.Food.Add(row);
            // off-hand swing keeps both of its cards
            else if (label == second)
            {
                sheet.Second.Add(row);
                // The next row joins the secondary attack only if it is a body row with no value.
                // ++i stops the loop from filing it a second time.
                if (i + 1 < rows.Count && !rows[i + 1].Head && string.IsNullOrEmpty(rows[i + 1].Value))
                    sheet.Second.Add(rows[++i]);
            }
            else if (inRight) Put(sheet, row, sheet.Right, label);
            else if (string.IsNullOrEmpty(row.Value) && row.Label != null && row.Label.Length > 40)
                Put(sheet, row, sheet.Second, label);
            else Put(sheet, row, gear.Contains(label) && !left ? sheet.Defence : sheet.Left, label);
        }
    }

    /// <summary>
    /// Checks run in order: heading, no-teleport, lock pattern, owner stat, and finally the given
    /// list. The first match wins.
    /// </summary>
    internal static void Put(Sheet sheet, Tip.Row row, List<Tip.Row> to, string label)
    {
        if (row.Head)
        {
            // a section is never added twice to the magic card
            if (to == sheet.Right && sheet.Right.Exists(r => r.Head && ItemPaint.Norm(r.Label) == label)) return;
            to.Add(row);
            return;
        }
        if (label == ItemPaint.Game("$item_noteleport"))
        {
            sheet.Teleport.Add(row);
            return;
        }
        // Example: the pair ("ab", "cd") catches "abxcd". The length test stops a ("", "") pair,
        // which every label starts and ends with, from catching every row.
        if (sheet.Locks.Exists(k => k.Item1.Length + k.Item2.Length > 0
                && label.StartsWith(k.Item1, StringComparison.Ordinal)
                && label.EndsWith(k.Item2, StringComparison.Ordinal)))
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
    /// Without a Damage heading, FindIndex gives -1, so the total lands at index 0.
    /// </summary>
    internal static void Emit(Tip tip, Sheet sheet)
    {
        var left = sheet.Left;
        var right = sheet.Right;
        Predicate<Tip.Row> defence = r => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Defense);
        Predicate<Tip.Row> stats = r => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Stats);
        if (sheet.Total.HasValue)
            left.Insert(left.FindIndex(r => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.Damage)) + 1,
                sheet.Total.Value);
        if (sheet.Defence.Count > 0 || sheet.Own.Count > 0)
        {
            // With no defence heading, an uppercase one is created just before Stats, or at the
            // end if Stats is missing. The defence rows follow it directly.
            var at = left.FindIndex(defence);
            if (at < 0)
            {
                at = left.FindIndex(stats);
                if (at < 0) at = left.Count;
                left.Insert(at, new Tip.Row { Head = true, Label = Loc.Defense.ToUpperInvariant() });
            }
            left.InsertRange(at + 1, sheet.Defence);
            // Owner rows close the defence section: they go before the next heading, or at the end
            // of the list.
            var end = left.FindIndex(at + 1, r => r.Head);
            left.InsertRange(end < 0 ? left.Count : end, sheet.Own);
        }
        if (sheet.Implicit.Count > 0)
        {
            // If the affixes heading is missing, at is -1 and the implicits go to the top of the
            // card.
            var at = right.FindIndex(r => r.Head && ItemPaint.Norm(r.Label) == ItemPaint.Norm(Loc.TipPovAffixes));
            // with rows already on the magic card, the implicits close with
            // an empty heading of their own
            if (right.Exists(r => !r.Head))
                sheet.Implicit.Add(new Tip.Row { Head = true, Label = "" });
            right.InsertRange(at + 1, sheet.Implicit);
        }
        // Right-column order: meta, food, magic card, secondary attack, flat rows, requirements.
        // Teleport rows come after all of them.
        var meta = new List<Tip.Row>();
        meta.AddRange(sheet.Meta);
        meta.AddRange(sheet.Food);
        meta.AddRange(right);
        meta.AddRange(sheet.Second);
        meta.AddRange(sheet.Flat);
        meta.AddRange(sheet.Worthy);
        tip.Rows.Clear();
        tip.Rows.AddRange(left);
        tip.Rows.AddRange(meta);
        tip.Rows.AddRange(sheet.Teleport);
        // With nothing for the right column, Split is left as it was.
        if (meta.Count == 0) return;
        // Split is -1 when the left column has no heading and there is no food. Otherwise it is
        // the index of the first right-column row, so 7 left rows give 7. An empty left column
        // with food also leaves Split unchanged.
        if (!left.Exists(r => r.Head) && sheet.Food.Count == 0) tip.Split = -1;
        else if (left.Count > 0) tip.Split = left.Count;
    }
}

/*
 * Adds rows from PovModel, and requirement reasons from an optional external type, to the game's
 * item tooltip through Harmony patches that Patch installs. When Inv.Tips builds its PoV rows,
 * RowsPostfix runs Build_: it strips rows, queues model rows into an ItemLayout.Sheet through Read
 * and Take, and emits them. Once the whole tooltip is finished, ItemStep runs Finish_, which swaps
 * the details key to Alt and settles the set bonus block. The patched details getter makes Alt
 * count as the details key, and ForItemPrefix re-lays the tooltip when that state flips. The hooks
 * pass their arguments through static fields and share _broken, which stays set until Patch
 * reaches its end, so every hook does nothing unless all patches went in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using LKit = PassiveTree.L;

namespace LanlaNia.PovSkills;

// PoV rows and You Are Not Worthy reasons join the item tooltip.
internal static class ItemFacts
{
    private static readonly Action AltHeld = () =>
    {
        // Runs after HeldPostfix has put the original answer in _heldNow. Details count as held
        // while either Alt key is down, or while the original said held and Kit.Shift is false.
        _heldNow = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || (_heldNow && !Kit.Shift);
    };
    private static readonly Action MakeRich = () =>
    {
        // Reads the row UI's Value member by reflection; a null or non-TMP_Text value is left
        // alone.
        var v = _rowValue.GetValue(_rowUi) as TMPro.TMP_Text;
        if (v != null && !v.richText) v.richText = true;
    };
    private static readonly Action Refresh = () =>
    {
        // _held goes through the patched getter, so Alt is already folded in. Only a change from
        // the last seen state acts. Zeroing the item tip's Version and forgetting _doneTip keeps
        // Finish_'s same-tip-and-version check from skipping the next pass.
        if (_held() == _wasHeld) return;
        _wasHeld = !_wasHeld;
        _itemTip().Version = 0;
        _doneTip = null;
    };
    /// <summary>
    /// Build and Finish read their arguments from _tip and _item, which each hook sets just before
    /// Guard runs them, so the cached delegates capture nothing.
    /// </summary>
    private static readonly Action Build = () => Build_(_tip, _item);
    private static readonly Action Finish = () => Finish_(_tip);

    /// <summary>
    /// Tokens of the game's own defence and combat rows. Take drops a PoV row with one of these
    /// tokens when the game's row is already shown, and Strip never removes Defence rows.
    /// </summary>
    internal static readonly string[] Defence = { "$item_blockarmor", "$item_blockforce", "$item_parrybonus", "$item_parryadrenaline" };
    private static readonly string[] Combat = { "$item_staminause", "$item_movement_modifier", "$item_knockback" };
    /// <summary>
    /// Separators that split model.Kind into parts in Read.
    /// </summary>
    private static readonly string[] KindBreaks = { "  ·  ", "\n" };
    private static Func<bool> _held;
    private static AccessTools.FieldRef<Components.Tip> _itemTip;
    private static bool _wasHeld;
    /// <summary>
    /// Cleared only as Patch's last step, so every hook stays inert if Patch returned early.
    /// </summary>
    private static bool _broken = true;
    private static FieldInfo _rowValue;
    private static Components.Tip _tip;
    private static ItemDrop.ItemData _item;
    private static object _rowUi;
    private static bool _heldNow;
    private const string Name = "PoV rows in item tooltips";
    /// <summary>
    /// Normalised label and label+value keys of PoV's evasion and shield rows, refilled by each
    /// Build_. Finish_ and SetLines use it to tell PoV's rows from the game's.
    /// </summary>
    internal static readonly HashSet<string> Own = new();
    /// <summary>
    /// Filled by SetLines during Build_, then used and cleared by Finish_.
    /// </summary>
    private static readonly List<string> _setLines = new();
    /// <summary>
    /// Together with _doneVersion, remembers the last tip Finish_ handled, so a repeat call on an
    /// unchanged tip does nothing.
    /// </summary>
    private static Components.Tip _doneTip;
    private static int _doneVersion;
    /// <summary>
    /// Matches opening and closing color tags in any case; SetLines uses it to track which colours
    /// are still open across lines.
    /// </summary>
    private static readonly Regex ColourTag = new(@"</?color[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns null on success, or text naming what could not be found or patched.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
        string missing = PovModel.Resolve();
        if (missing != null) return missing;
        Reflect.Begin();
        Type pot = typeof(PassiveTree.UI.ItemTooltip);
        var row = Reflect.Method(typeof(Inv.Tips), "PovRows", null, true);
        var item = Reflect.Method(typeof(Inv.Tips), "ForItem", null, true);
        var held = Reflect.Getter(typeof(Inv.Tips), "DetailsHeld", true);
        _itemTip = Reflect.Static<Components.Tip>(typeof(Inv.Tips), "ItemTip", true);
        ItemPaint.TintOf = Reflect.Call<Func<string, Color>>(pot, "TintOf", new[] { typeof(string) }, false);
        ItemPaint.PaintNumbers = Reflect.Call<Func<string, Color, string>>(pot, "PaintNumbers", new[] { typeof(string), typeof(Color) }, false);
        // Rich values lose their colour to redrawn columns: pin it back.
        var layRow = Reflect.Method(typeof(Components.Tooltip), "LayRow", null, false);
        Type rowUi = Reflect.Inner(typeof(Components.Tooltip), "RowUi", false);
        // _rowValue is found only when both LayRow and its RowUi type exist, and it alone decides
        // ItemPaint.RichValues and whether LayRow is patched below.
        _rowValue = layRow == null || rowUi == null ? null : Reflect.Info(rowUi, "Value", false);
        // You Are Not Worthy's reasons.
        Type yanw = Reflect.Type("YouAreNotWorthy.RequirementTranslations", false);
        // Everything in this block is optional; without the type, ItemLayout's NotWorthy and Needs
        // are not set here.
        if (yanw != null)
        {
            ItemLayout.NotWorthy = Reflect.Call<Func<string>>(yanw, "FormatBlocked", Type.EmptyTypes, false);
            var needs = new List<Func<string, string>>();
            foreach (string f in new[] { "FormatDefeat", "FormatDefeatEither", "FormatFind", "FormatObtain" })
            {
                // Only formatters that were found join Needs, so fewer than four means at least
                // one is missing, and the warning below fires.
                Func<string, string> fn = Reflect.Call<Func<string, string>>(yanw, f, new[] { typeof(string) }, false);
                if (fn != null) needs.Add(fn);
            }
            ItemLayout.Needs = needs.ToArray();
            if (ItemLayout.NotWorthy == null || ItemLayout.Needs.Length < 4)
                Plugin.Log.LogWarning("PoV rows in item tooltips: You Are Not Worthy's texts cannot all be read; its lines are matched in English");
        }
        _held = Reflect.Call<Func<bool>>(held, true);
        // Any failed lookup reported in Reflect.Missing ends Patch here, before any patch is
        // applied and with _broken still set.
        if (Reflect.Missing != null) return Reflect.Missing;
        harmony.Patch(row, postfix: new HarmonyMethod(typeof(ItemFacts), nameof(RowsPostfix)));
        harmony.Patch(item, prefix: new HarmonyMethod(typeof(ItemFacts), nameof(ForItemPrefix)));
        harmony.Patch(held, postfix: new HarmonyMethod(typeof(ItemFacts), nameof(HeldPostfix)));
        ItemPaint.RichValues = _rowValue != null;
        if (ItemPaint.RichValues)
        {
            // One method serves as both prefix and postfix of LayRow, so rich text is switched on
            // both before and after the row is laid out.
            var keep = new HarmonyMethod(typeof(ItemFacts), nameof(RichValue));
            harmony.Patch(layRow, prefix: keep, postfix: keep);
        }
        // If attaching ItemStep fails, its text is returned; the patches already applied stay
        // inert because _broken is still set.
        string wrap = TooltipHost.AfterItem(harmony, 0, ItemStep);
        if (wrap != null) return wrap;
        _broken = false;
        return null;
    }

    // Alt makes its mark before the tooltip asks whether to show details.
    private static void HeldPostfix(ref bool __result)
    {
        if (_broken) return;
        // The original answer is kept in _heldNow for AltHeld, whose result replaces it.
        _heldNow = __result;
        Plugin.Guard(ref _broken, Name, AltHeld);
        __result = _heldNow;
    }

    // A change of the details key re-lays the open tooltip.
    private static void ForItemPrefix()
    {
        if (_broken) return;
        Plugin.Guard(ref _broken, Name, Refresh);
    }

    // On the finished tooltip.
    private static void ItemStep(Components.Tip __result, ItemDrop.ItemData item)
    {
        // __result is the built tip; a null tip is ignored.
        if (__result == null || _broken) return;
        _tip = __result;
        Plugin.Guard(ref _broken, Name, Finish);
    }

    private static void RowsPostfix(Components.Tip __0, ItemDrop.ItemData __1)
    {
        // Harmony binds __0 and __1 by position to the first two arguments of PovRows, the tip and
        // the item.
        if (__0 == null || __1 == null || _broken) return;
        _tip = __0;
        _item = __1;
        Plugin.Guard(ref _broken, Name, Build);
    }

    // Rich values keep their colour on the laid-out row.
    private static void RichValue(Components.Tip.Row row, object r)
    {
        // Only a row whose value carries a colour tag needs rich text; r is LayRow's row UI
        // object, handed to MakeRich through _rowUi.
        if (_broken || row.Value == null || row.Value.IndexOf("<color", StringComparison.Ordinal) < 0) return;
        _rowUi = r;
        Plugin.Guard(ref _broken, Name, MakeRich);
    }

    private static void Finish_(Components.Tip tip)
    {
        if (ReferenceEquals(tip, _doneTip) && tip.Version == _doneVersion) return;
        _doneTip = tip;
        _doneVersion = tip.Version;
        string details = Loc.TipDetails;
        for (int i = 0; i < tip.Footer.Count; i++)
        {
            Components.Tip.Key k = tip.Footer[i];
            // The details entry keeps its text and has its key changed from Shift to Alt; the
            // changed copy is written back into the footer.
            if (k.Text == details && k.Keys == "Shift") { k.Keys = "Alt"; tip.Footer[i] = k; }
        }
        // A footer with keys but no details entry gets an Alt one; an empty footer stays empty.
        if (tip.Footer.Count > 0 && !tip.Footer.Exists(k => k.Text == details)) tip.AddKey("Alt", details);
        // The set bonus keeps the tooltip's own lines; PoV's duplicate rows go.
        string setHead = Loc.TipSetBonus.ToUpperInvariant();
        int head = tip.Rows.FindIndex(r => r.Head && r.Label == setHead);
        // The set block starts at the set-title row directly above the bonus header. head must be
        // above 0 for that row to exist; otherwise start is -1.
        int start = head > 0 && !tip.Rows[head - 1].Head && tip.Rows[head - 1].Label == Loc.SetTitle ? head - 1 : -1;
        if (start >= 0 && _setLines.Count > 0)
        {
            // Everything from the title to the end is replaced by the gathered member lines, which
            // carry their own colour tags, hence RichText.
            tip.Rows.RemoveRange(start, tip.Rows.Count - start);
            foreach (string line in _setLines) tip.AddRow(line, "");
            tip.RichText = true;
            _setLines.Clear();
            return;
        }
        // With nothing gathered, only duplicates below the header are trimmed.
        if (head < 0) return;
        var seen = new HashSet<string>();
        for (int i = 0; i < head; i++)
            if (!tip.Rows[i].Head) seen.Add(ItemPaint.Norm(tip.Rows[i].Label + tip.Rows[i].Value));
        // Walking backwards lets RemoveAt drop rows without shifting those still to check. A row
        // goes only if its label is in Own and its label+value already appears above the header.
        for (int i = tip.Rows.Count - 1; i > head; i--)
        {
            Components.Tip.Row r = tip.Rows[i];
            if (!r.Head && Own.Contains(ItemPaint.Norm(r.Label)) && seen.Contains(ItemPaint.Norm(r.Label + r.Value)))
                tip.Rows.RemoveAt(i);
        }
    }

    private static void Build_(Components.Tip tip, ItemDrop.ItemData item)
    {
        // Own and _setLines belong to one tooltip and must be emptied before Read refills them.
        Own.Clear();
        _setLines.Clear();
        var sheet = new ItemLayout.Sheet();
        ItemPaint.Tint(tip);
        bool held = _held();
        PovModel model = PovModel.Build(item, held);
        // With no model, only the tooltip's own rows are sorted and emitted.
        if (model != null) Read(tip, item, model, held, sheet);
        ItemLayout.Sort(tip, sheet);
        foreach (var slot in sheet.Pov)
        {
            Components.Tip.Row r = slot.Item1;
            List<Components.Tip.Row> to = slot.Item2;
            // Rows bound for sheet.Implicit skip Put and are appended in queue order.
            if (to == sheet.Implicit) to.Add(r);
            else ItemLayout.Put(sheet, r, to, ItemPaint.Norm(r.Label));
        }
        ItemLayout.Emit(tip, sheet);
    }

    private static void Read(Components.Tip tip, ItemDrop.ItemData item, PovModel model, bool held, ItemLayout.Sheet sheet)
    {
        ItemPaint.Bonuses(tip, model);
        ItemPaint.Colours(tip, model);
        // Link names keep their hover glow.
        if (BridgeTips.KeepLinks())
            foreach (PovModel.Affix a in model.Affixes)
            {
                string name = ItemPaint.Words(a.Name);
                if (name == null || name.IndexOf("<link=", StringComparison.Ordinal) < 0) continue;
                string key = ItemPaint.Norm(name);
                // Each non-head row whose normalised label matches gets the rich name, link tag
                // included.
                for (int i = 0; i < tip.Rows.Count; i++)
                    if (!tip.Rows[i].Head && ItemPaint.Norm(tip.Rows[i].Label) == key)
                    {
                        Components.Tip.Row r = tip.Rows[i]; r.Label = ItemPaint.Rich(name); tip.Rows[i] = r;
                        tip.RichText = true;
                    }
            }
        // Combat cues follow the key: Alt slims the header, the fold comes back.
        Strip(tip, held ? model : PovModel.Build(item, true) ?? model, held);
        // What the header already says fits nowhere else.
        var seen = new HashSet<string> { "" };
        foreach (Components.Tip.Row r in tip.Rows) { seen.Add(ItemPaint.Norm(r.Label)); seen.Add(ItemPaint.Norm(r.Label + r.Value)); }
        string desc = ItemPaint.Plain(ItemPaint.Words(item.m_shared.m_description));
        string lead = ItemPaint.Norm(tip.Body);
        // When the body is not the description and both texts are among the model's unknown lines,
        // the body moves into Sub as a cue and the description takes its place. For example, Body
        // "[Bow]" with Sub "Rare" becomes Sub "Rare · Bow".
        if (desc.Length > 0 && lead.Length > 0 && lead != ItemPaint.Norm(desc) &&
            model.Unknown.Exists(l => ItemPaint.Norm(ItemPaint.Words(l)) == lead) &&
            model.Unknown.Exists(l => ItemPaint.Norm(ItemPaint.Words(l)) == ItemPaint.Norm(desc)))
        {
            seen.Add(lead); seen.Add(ItemPaint.Norm(desc));
            string cue = tip.Body.Trim('[', ']', ' ');
            tip.Sub = string.IsNullOrEmpty(tip.Sub) ? cue : tip.Sub + " · " + cue;
            tip.Body = desc;
        }
        string rest = ItemPaint.Norm(tip.Sub);
        foreach (string part in (model.Kind ?? "").Split(KindBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            string key = ItemPaint.Norm(part);
            // A kind part already inside Sub, or already seen, adds nothing.
            if (key.Length > 0 && !rest.Contains(key) && seen.Add(key))
                sheet.Pov.Add((KindRow(part), sheet.Meta));
        }
        foreach (PovModel.Row r in model.Main)
        {
            // Only evasion and shield rows are recorded in Own.
            if (r.Token != "pov_evasion" && r.Token != "pov_shield") continue;
            Own.Add(ItemPaint.Norm(ItemPaint.Words(r.Label)));
            Own.Add(ItemPaint.Norm(ItemPaint.Words(r.Label) + r.Value));
        }
        Take(model.Main, seen, sheet, sheet.Flat);
        Take(model.Usage, seen, sheet, sheet.Flat);
        Take(model.Facts, seen, sheet, sheet.Flat);
        // details tracks the last list that received rows: Flat, then the last non-empty section's
        // Left, then Right once affixes exist. The trailing rows below go there.
        List<Components.Tip.Row> details = sheet.Flat;
        foreach (PovModel.Section sec in model.Sections)
        {
            int mark = sheet.Pov.Count;
            sheet.Pov.Add((new Components.Tip.Row { Head = true, Label = ItemPaint.Plain(sec.Title) }, sheet.Left));
            Take(sec.Rows, seen, sheet, sheet.Left);
            // A section head that Take left without rows is taken back out.
            if (sheet.Pov.Count == mark + 1) sheet.Pov.RemoveAt(mark);
            else details = sheet.Left;
        }
        // right marks where the affix header is inserted, ahead of the first implicit, once any
        // implicit was queued.
        int right = sheet.Pov.Count;
        foreach (PovModel.Affix a in model.Implicits)
        {
            string name = ItemPaint.Words(a.Name);
            if (!string.IsNullOrEmpty(name) && seen.Add(ItemPaint.Norm(name)))
                sheet.Pov.Add((new Components.Tip.Row { Label = ItemPaint.Rich(name), Value = "" }, sheet.Implicit));
        }
        if (sheet.Pov.Count > right)
        {
            sheet.Pov.Insert(right, (new Components.Tip.Row { Head = true, Label = Loc.TipPovAffixes.ToUpperInvariant() }, sheet.Right));
            details = sheet.Right;
        }
        string total = ItemPaint.Plain(model.Total);
        if (total.Length > 0)
        {
            string extra = ItemPaint.Plain(model.Bonus);
            string range = ItemPaint.Plain(model.Range);
            if (extra.Length > 0) total += " " + ItemPaint.Paint(extra, model.BonusBad ? ItemPaint.Bad : ItemPaint.Plus);
            // The label joins the total word with the lower-cased damage word, e.g. "Total
            // damage"; the value is the total, then its painted bonus, then the range.
            sheet.Total = new Components.Tip.Row { Label = LKit.Id("ui.item.total", "Total") + " " + Kit.Clean(LKit.Id("ui.item.damage", "DAMAGE")).ToLowerInvariant(), Value = range.Length > 0 ? total + " " + range : total };
        }
        if (model.Corrupted)
            sheet.Pov.Add((new Components.Tip.Row { Label = "<color=#EB3B42>" + LKit.Id("ui.item.corrupted", "Corrupted") + "</color>", Value = "" }, details));
        if (model.Legacy) sheet.Pov.Add((new Components.Tip.Row { Label = "Legacy", Value = "" }, details));
        bool tagged = false;
        if (held)
            foreach (string tag in model.AttackTags)
            {
                string clean = ItemPaint.Words(tag);
                if (seen.Add(ItemPaint.Norm(clean)))
                { sheet.Pov.Add((new Components.Tip.Row { Label = ItemPaint.Rich(clean), Value = "" }, sheet.Meta)); tagged = true; }
            }
        // The plain Tags row appears only when details are held and no attack tag became its own
        // row, including when every tag was already seen.
        string tags = held && !tagged ? ItemPaint.Rich(model.Tags) : "";
        if (tags.Length > 0) sheet.Pov.Add((new Components.Tip.Row { Label = LKit.Id("ui.item.tags", "Tags") + ": " + tags, Value = "" }, sheet.Meta));
        Take(model.Meta, seen, sheet, sheet.Meta);
        // The set member list belongs below Details beside the bonus.
        string setHead = string.IsNullOrEmpty(item.m_shared.m_setName) ? "" : ItemPaint.Game("$item_seteffect");
        bool member = false;
        foreach (string line in model.Unknown)
        {
            string clean = ItemPaint.Words(line);
            // member latches: once a line starts with the set head, that line and every later
            // unknown line are left for SetLines.
            member |= setHead.Length > 0 && ItemPaint.Norm(clean).StartsWith(setHead, StringComparison.Ordinal);
            if (member) continue;
            if (seen.Add(ItemPaint.Norm(clean))) sheet.Pov.Add((new Components.Tip.Row { Label = ItemPaint.Rich(clean), Value = "" }, details));
        }
        if (member) SetLines(item, setHead);
        string hint = ItemPaint.Words(model.UseHint);
        if (!string.IsNullOrEmpty(hint) && seen.Add(ItemPaint.Norm(hint)))
            sheet.Pov.Add((new Components.Tip.Row { Label = ItemPaint.Rich(hint), Value = "" }, details));
        // Link tags render only with RichText on.
        if (sheet.Pov.Exists(p => p.Item1.Label.IndexOf("<link=", StringComparison.Ordinal) >= 0))
            tip.RichText = true;
    }

    private static void Take(List<PovModel.Row> rows, HashSet<string> seen, ItemLayout.Sheet sheet, List<Components.Tip.Row> to)
    {
        foreach (PovModel.Row r in rows)
        {
            string label = ItemPaint.Words(r.Label);
            // Read before the label is marked, so a label in the game's own words does not count
            // as the game's row.
            bool shown = seen.Contains(ItemPaint.Game(r.Token));
            // A label already used drops the whole row.
            if (!seen.Add(ItemPaint.Norm(label))) continue;
            if ((Array.IndexOf(Defence, r.Token) >= 0 || Array.IndexOf(Combat, r.Token) >= 0)
                && shown) continue;
            string value = ItemPaint.Words(r.Value);
            value = ItemPaint.RichValues ? ItemPaint.Rich(value) : ItemPaint.Plain(value);
            // With an empty value, the label+value key equals the label just added, so Add fails;
            // the length test keeps such label-only rows.
            if (!seen.Add(ItemPaint.Norm(label + value)) && value.Length > 0) continue;
            // Also skips a row whose value and label already appear in reverse order as one text.
            if (value.Length > 0 && seen.Contains(ItemPaint.Norm(value + label))) continue;
            string delta = ItemPaint.Plain(r.Second);
            if (delta.Length > 0) value += " " + ItemPaint.Paint(delta, r.SecondBad ? ItemPaint.Bad : ItemPaint.Plus);
            sheet.Pov.Add((new Components.Tip.Row { Label = ItemPaint.Rich(label), Value = value, ValueColor = r.Tone }, to));
            // Crafter records whether any row came from the crafter token.
            sheet.Crafter |= r.Token == "$item_crafter";
        }
    }

    // From the set head on: the member lines PoV dropped, in their own colours.
    private static void SetLines(ItemDrop.ItemData item, string setHead)
    {
        var opens = new List<string>();
        bool inSet = false;
        // The game's tooltip is localised and read line by line; inSet latches at the first line
        // starting with the set head.
        foreach (string raw in Localization.instance.Localize(item.GetTooltip()).Split('\n'))
        {
            string rich = ItemPaint.Rich(raw);
            string clean = ItemPaint.Norm(rich);
            inSet |= clean.StartsWith(setHead, StringComparison.Ordinal);
            // open holds the colour tags left open by earlier lines, taken before this line's own
            // tags count. After "<color=orange>A", the line "B</color>" is stored as
            // "<color=orange>B</color>".
            string open = string.Concat(opens);
            foreach (Match tag in ColourTag.Matches(rich))
                if (tag.Value[1] != '/') opens.Add(tag.Value);
                else if (opens.Count > 0) opens.RemoveAt(opens.Count - 1);
            if (inSet && clean.Length != 0 && !Own.Contains(clean)) _setLines.Add(open + rich);
        }
    }

    private static Components.Tip.Row KindRow(string part)
    {
        // The tone comes from the first six- or eight-digit hex colour tag in the raw part. The
        // plain text splits at the first whitespace followed by a digit: "Weight 1.5" gives label
        // "Weight" and value "1.5". Text without one stays a label.
        string text = ItemPaint.Plain(part);
        Color? tone = null;
        System.Text.RegularExpressions.Match c = System.Text.RegularExpressions.Regex.Match(part, "<color=(#[0-9A-Fa-f]{6,8})>");
        if (c.Success && ColorUtility.TryParseHtmlString(c.Groups[1].Value, out Color rgb)) tone = rgb;
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"^(.*?)\s+(\d.*)$");
        return m.Success
            ? new Components.Tip.Row { Label = m.Groups[1].Value.Trim(), Value = m.Groups[2].Value.Trim(), ValueColor = tone }
            : new Components.Tip.Row { Label = text, Value = "", ValueColor = tone };
    }

    private static void Strip(Components.Tip tip, PovModel details, bool held)
    {
        // The COMBAT section is found by its plain title. Its non-defence row labels, plus the
        // game's label for Combat tokens, are the tooltip rows to strip.
        string combat = ItemPaint.Plain(LKit.Id("ui.item.combat", "COMBAT"));
        var cues = new HashSet<string> { ItemPaint.Game("$item_repairlevel") }; // the header shows it already
        foreach (PovModel.Section sec in details.Sections)
            if (ItemPaint.Plain(sec.Title) == combat)
                foreach (PovModel.Row r in sec.Rows)
                    if (Array.IndexOf(Defence, r.Token) < 0)
                    { cues.Add(ItemPaint.Norm(r.Label)); if (Array.IndexOf(Combat, r.Token) >= 0) cues.Add(ItemPaint.Game(r.Token)); }
        // Unless details are held, the two-handed row goes too.
        if (!held) cues.Add(ItemPaint.Game("$item_twohanded"));
        for (int i = tip.Rows.Count - 1; i >= 0; i--)
            if (!tip.Rows[i].Head && cues.Contains(ItemPaint.Norm(tip.Rows[i].Label)))
                tip.Rows.RemoveAt(i);
        for (int i = tip.Rows.Count - 1; i >= 0; i--) // heads left without rows go
            if (tip.Rows[i].Head && (i == tip.Rows.Count - 1 || tip.Rows[i + 1].Head))
                tip.Rows.RemoveAt(i);
    }
}

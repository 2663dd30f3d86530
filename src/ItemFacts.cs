/*
 * Merges the item facts computed by PovModel into the host tooltip card. The game rows that the
 * model speaks for are removed, and the model's rows, sections, affixes, totals and notes are
 * queued onto a sheet that ItemLayout sorts into columns. Patch resolves every host member by
 * reflection and only then installs Harmony hooks. Those hooks run in a fixed chain: RowsPostfix
 * runs Build_, which fills Own, _setLines and _tabletImplicits. ItemStep then runs Finish_, which
 * reads those sets, and TipLaidOut runs Fit to re-split tall tablet cards. Hook arguments travel
 * through static fields, because Plugin.Guard only takes a parameterless Action.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using UnityEngine;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Fuses PoV's item facts into TalmeVik's item tooltips: her rows, sections
    /// and affixes in her order, the game's own rows where she has none.
    /// </summary>
    internal static class ItemFacts
    {
        private const string Name = "PoV rows in item tooltips";
        /// <summary>
        /// Starts true so every hook returns at once until Patch has succeeded. Guard receives it
        /// by reference, so it can switch the whole chain off from inside a call.
        /// </summary>
        private static bool _broken = true;
        private static Func<bool> _held;
        /// <summary>
        /// Gives the stat set the item would produce if worn. Read uses it for the projectile and
        /// crit-damage rows, and both are skipped when it is null.
        /// </summary>
        private static Func<ItemDrop.ItemData, PassiveTree.StatSet> _asIfWorn;
        /// <summary>
        /// The held state that Refresh last acted on, so it reacts only to a change.
        /// </summary>
        private static bool _wasHeld;
        private static AccessTools.FieldRef<Tip> _itemTip;
        /// <summary>
        /// The Value member of the host's RowUi. When this is null, RichValues stays false and the
        /// two layout hooks are never installed.
        /// </summary>
        private static FieldInfo _rowValue;

        /// <summary>
        /// Matches a value that reads as zero: an optional sign (plus, hyphen or the minus sign),
        /// then 0 with optional zero decimals, then an optional % or s. "+0", "−0.00%" and "0 s"
        /// match; "+0.5%" does not.
        /// </summary>
        private static readonly Regex ZeroBonus =
            new Regex(@"^\s*[+\-−]?0(\.0+)?\s*(%|s)?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Defence tokens are kept as game rows by Strip, and Take skips them when the game's own
        /// word for them is already shown.
        /// </summary>
        internal static readonly string[] Defence = {"$item_blockarmor", "$item_blockforce",
            "$item_parrybonus", "$item_parryadrenaline"};

        /// <summary>
        /// For these tokens, Strip also removes the row carrying the game's word for the token, not
        /// just PoV's label.
        /// </summary>
        private static readonly string[] Combat = {"$item_staminause",
            "$item_movement_modifier", "$item_knockback"};

        /// <summary>
        /// Positions pair with sheet.Under by index in Take, so this array and that list must stay
        /// in the same order and length.
        /// </summary>
        private static readonly string[] UnderDamage = {"$item_crit", "$item_attackspeed",
            "pt_draw_time", "pt_reload_time", "pt_loaded_bolts"};

        /// <summary>
        /// Paired by index with sheet.MinionBy in the same way as UnderDamage with sheet.Under.
        /// </summary>
        internal static readonly string[] MinionTokens = {"pov_minion_damage", "pov_root_damage",
            "pov_minion_health", "pov_root_health", "pov_minion_life", "pov_minion_reserve"};

        /// <summary>
        /// Normalised labels, and label-plus-value texts, of the evasion and shield rows. Finish_
        /// drops set-block rows only when their label is in here, and SetLines skips lines equal to
        /// one of them. Build_ clears it for each card.
        /// </summary>
        internal static readonly HashSet<string> Own = new HashSet<string>();

        /// <summary>
        /// Returns null on success or a message naming what could not be resolved. When a message
        /// is returned, _broken stays true and every hook stays inert.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            // Bails out before any lookup when the model's own members cannot be resolved.
            var missing = PovModel.Resolve();
            if (missing != null) return missing;
            Reflect.Begin();
            var tip = typeof(PassiveTree.UI.ItemTooltip);
            // The lookups flagged true are required ones. They are checked together through
            // Reflect.Missing before anything is patched.
            var povRows = Reflect.Method(typeof(Tips), "PovRows", null, true);
            var forItem = Reflect.Method(typeof(Tips), "ForItem", null, true);
            var held = Reflect.Getter(typeof(Tips), "DetailsHeld", true);
            _itemTip = Reflect.Static<Tip>(typeof(Tips), "ItemTip", true);
            // These delegates bind static helpers of the host's item tooltip type for ItemPaint to
            // use.
            ItemPaint.TintOf = Reflect.Call<Func<string, Color>>(tip, "TintOf", new[] {typeof(string)}, false);
            _asIfWorn = Reflect.Call<Func<ItemDrop.ItemData, PassiveTree.StatSet>>(tip,
                "AsIfWorn", new[] {typeof(ItemDrop.ItemData)}, false);
            ItemPaint.PaintNumbers = Reflect.Call<Func<string, Color, string>>(tip,
                "PaintNumbers", new[] {typeof(string), typeof(Color)}, false);
            // TalmeVik's row cells, read to turn their rich text on
            var laid = Reflect.Method(typeof(Tooltip), "LayRow", null, false);
            var rowUi = Reflect.Inner(typeof(Tooltip), "RowUi", false);
            // Both the layout method and the row type must exist before the Value member is looked
            // up.
            _rowValue = laid == null || rowUi == null ? null : Reflect.Info(rowUi, "Value", false);
            // You Are Not Worthy's requirement lines — read live, in its own
            // words, in whichever language it wears
            var yawType = Reflect.Type("YouAreNotWorthy.RequirementTranslations", false);
            // The type is looked up by name, so this block runs only when that assembly is loaded.
            if (yawType != null)
            {
                ItemLayout.NotWorthy = Reflect.Call<Func<string>>(yawType, "FormatBlocked", Type.EmptyTypes, false);
                var needs = new List<Func<string, string>>();
                // Each formatter that cannot be bound is skipped, so Needs can end up shorter than
                // four. The warning below then reports it.
                foreach (var name in new[] {"FormatDefeat", "FormatDefeatEither", "FormatFind", "FormatObtain"})
                {
                    var f = Reflect.Call<Func<string, string>>(yawType, name, new[] {typeof(string)}, false);
                    if (f != null) needs.Add(f);
                }
                ItemLayout.Needs = needs.ToArray();
                if (ItemLayout.NotWorthy == null || ItemLayout.Needs.Length < 4)
                    Plugin.Log.LogWarning(Name + ": You Are Not Worthy's texts cannot all be read; its lines are matched in English");
            }
            _held = Reflect.Call<Func<bool>>(held, true);
            // Optional: when Build cannot be found, PovBuilt is simply never installed.
            var build = Reflect.Method(tip, "Build", new[] {typeof(ItemDrop.ItemData)}, false);
            // The relayout delegate, the card height and the root transform together let Fit
            // measure a laid-out card and lay it out again.
            _relayout = Reflect.Call<Action<Tip>>(Reflect.Method(typeof(Tooltip), "Build", new[] {typeof(Tip)}, false), false);
            _tipHeight = Reflect.Static<float>(typeof(Tooltip), "_height", false);
            _tipRoot = Reflect.Static<RectTransform>(typeof(Tooltip), "_root", false);
            BeyondPersonal.Patch();
            // Returning here leaves Harmony untouched, so a missing member never produces a
            // half-patched tooltip.
            if (Reflect.Missing != null)
                return Reflect.Missing;

            harmony.Patch(povRows, postfix: new HarmonyMethod(typeof(ItemFacts), "RowsPostfix"));
            harmony.Patch(forItem, prefix: new HarmonyMethod(typeof(ItemFacts), "ForItemPrefix"));
            harmony.Patch(held, postfix: new HarmonyMethod(typeof(ItemFacts), "HeldPostfix"));
            if (build != null)
                harmony.Patch(build, postfix: new HarmonyMethod(typeof(ItemFacts), "PovBuilt"));
            // Fit needs all three layout pieces plus the after-build hook. AfterBuild returning
            // null is taken as success. Without _fits, Build_ never narrows a tablet card.
            _fits = _relayout != null && _tipHeight != null && _tipRoot != null &&
                TooltipHost.AfterBuild(harmony, 0, TipLaidOut) == null;
            if (!_fits)
                Plugin.Log.LogWarning(Name + ": TalmeVik's tooltip layout cannot be read; Rift tablets keep TalmeVik's own columns");
            // Rich values are used only when the row cell can be reached. Without it, Take
            // flattens values to plain text and crit deltas are left unpainted.
            ItemPaint.RichValues = _rowValue != null;
            if (ItemPaint.RichValues)
                harmony.Patch(laid, prefix: new HarmonyMethod(typeof(ItemFacts), "RichValue"),
                    postfix: new HarmonyMethod(typeof(ItemFacts), "RichValueAfter"));
            // Registered last. If it fails, its message is returned before _broken is cleared.
            var error = TooltipHost.AfterItem(harmony, 0, ItemStep);
            if (error != null) return error;
            _broken = false;
            return null;
        }

        /// <summary>
        /// The card's details state follows the Alt key as well as TalmeVik's own.
        /// </summary>
        private static void HeldPostfix(ref bool __result)
        {
            // The host's answer is copied into _heldNow, AltHeld adjusts it, and the result is
            // written back. With the host false and Alt down the result is true. With the host
            // true, Shift down and no Alt, it is false.
            if (_broken) return;
            _heldNow = __result;
            Plugin.Guard(ref _broken, Name, AltHeld);
            __result = _heldNow;
        }

        private static void PovBuilt(ItemDrop.ItemData __0, object __result)
        {
            // Passes the item and the host's built object to PovModel.Built through the two slot
            // fields.
            if (_broken || __0 == null || __result == null) return;
            _builtFor = __0;
            _built = __result;
            Plugin.Guard(ref _broken, Name, Built);
        }

        /// <summary>
        /// Separators that split model.Kind into parts in Read, each part becoming its own kind
        /// row.
        /// </summary>
        private static readonly string[] KindBreaks = {"  ·  ", "\n"};

        /// <summary>
        /// Runs Refresh before the host builds the item card, so a changed held state is seen
        /// first.
        /// </summary>
        private static void ForItemPrefix()
        {
            if (_broken) return;
            Plugin.Guard(ref _broken, Name, Refresh);
        }

        private static void ItemStep(Tip __result, ItemDrop.ItemData item)
        {
            // Stores the card and item in slots for Finish, which cannot take parameters.
            if (__result == null || _broken) return;
            _tip = __result;
            _finishItem = item;
            Plugin.Guard(ref _broken, Name, Finish);
        }

        private static bool _fits;
        /// <summary>
        /// Game set lines gathered by SetLines during Read, consumed and cleared by Finish_. Build_
        /// also clears them so that a card without a set block never reuses stale lines.
        /// </summary>
        private static readonly List<string> _setLines = new List<string>();
        /// <summary>
        /// Matches both opening and closing color tags, with or without attributes.
        /// </summary>
        private static readonly Regex ColourTag = new Regex(@"</?color[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Normalised names of a tablet's implicits, collected in Build_ only after its tier line
        /// was found. Finish_ cuts only when this is non-empty.
        /// </summary>
        private static readonly HashSet<string> _tabletImplicits = new HashSet<string>();
        private static bool _beyondTextWarned;
        private static Action<Tip> _relayout;
        private static AccessTools.FieldRef<float> _tipHeight;
        private static AccessTools.FieldRef<RectTransform> _tipRoot;
        /// <summary>
        /// Finish_ runs once per card version. Refresh nulls _doneTip so that the next pass runs
        /// again.
        /// </summary>
        private static Tip _doneTip;
        private static int _doneVersion;
        /// <summary>
        /// Marks the one tablet card, at the version it was built, that TipLaidOut may refit.
        /// </summary>
        private static Tip _tabletTip;
        private static int _tabletVersion;
        private static Tip _laidOut;
        private const string TierMark = "\u0001";
        /// <summary>
        /// Fit re-lays a tablet card once its height passes this fraction of the root's height.
        /// With a root 1000 high, that limit is about 694.
        /// </summary>
        private const float TwoColumnsAbove = 0.6944444f;

        private static void TipLaidOut(Tip tip)
        {
            // Width has a value only where Build_ set it to 256, so a card already refit with a
            // null width is not refit again.
            if (_broken || tip == null || tip != _tabletTip || tip.Version != _tabletVersion ||
                !tip.Width.HasValue) return;
            _laidOut = tip;
            Plugin.Guard(ref _broken, Name, Fit);
        }

        /// <summary>
        /// A Rift tablet's card laid out taller than the screen allows is laid
        /// out again at TalmeVik's own width, split at its base properties header.
        /// </summary>
        private static void Fit()
        {
            // Cards within the limit keep the narrow single-column layout.
            if (_tipHeight() <= _tipRoot().rect.height * TwoColumnsAbove) return;
            var tip = _laidOut;
            var head = ItemPaint.Norm(Texts.Get("ui.item.implicits", "Base properties"));
            // the second column starts at the base properties header
            int split = tip.Rows.FindIndex(r => r.Head && ItemPaint.Norm(r.Label) == head);
            tip.Width = null;
            if (split > 0) tip.Split = split;
            _relayout(tip);
        }

        /// <summary>
        /// The game's own tooltip lines from the set effect's header on, each
        /// one prefixed with the colour tags still open before it.
        /// </summary>
        private static void SetLines(ItemDrop.ItemData item, string setHead)
        {
            // Holds the colour tags still open. Opening tags are pushed and closing tags pop the
            // latest one.
            var openTags = new List<string>();
            var inEffect = false;
            foreach (var raw in Localization.instance.Localize(item.GetTooltip(-1)).Split('\n'))
            {
                var line = ItemPaint.Rich(raw);
                var norm = ItemPaint.Norm(line);
                // Once the set header has been seen, every later line counts as part of the
                // effect.
                inEffect |= norm.StartsWith(setHead, StringComparison.Ordinal);
                // Taken before this line's own tags are applied, so the prefix reflects what was
                // open when the line began. For example, with "<color=#fff>A" then "B</color>", B
                // gets the open tag as a prefix.
                var open = string.Concat(openTags);
                foreach (Match colour in ColourTag.Matches(line))
                    if (colour.Value[1] != '/') openTags.Add(colour.Value);
                    else if (openTags.Count > 0) openTags.RemoveAt(openTags.Count - 1);
                // Empty lines and lines matching an evasion or shield row are skipped.
                if (inEffect && norm.Length > 0 && !Own.Contains(norm)) _setLines.Add(open + line);
            }
        }

        /// <summary>
        /// The pass after the card is built: the details key is advertised on
        /// Alt, the set block is replaced by the game's own set lines or rid
        /// of rows already shown above it, and a Rift tablet's base properties
        /// that repeat its attunements are cut.
        /// </summary>
        private static void Finish_(Tip tip, ItemDrop.ItemData item)
        {
            // Returns early for a card version already finished, since the host may call this step
            // repeatedly.
            if (tip == _doneTip && tip.Version == _doneVersion) return;
            _doneTip = tip;
            _doneVersion = tip.Version;
            var hold = Loc.TipDetails;
            // the details key is held with Alt, not Shift
            for (int i = 0; i < tip.Footer.Count; i++)
            {
                var key = tip.Footer[i];
                if (key.Text == hold && key.Keys == "Shift") { key.Keys = "Alt"; tip.Footer[i] = key; }
            }
            // When the footer has keys but none for details, an Alt entry is added. An empty
            // footer stays empty.
            if (tip.Footer.Count > 0 && !tip.Footer.Exists(k => k.Text == hold))
                tip.AddKey("Alt", hold);
            // where the game's set lines were read, they replace the set block
            // from its title on; otherwise PoV's own rows that repeat one
            // already shown above the set block are dropped from it
            var setHead = Loc.TipSetBonus.ToUpperInvariant();
            var setAt = tip.Rows.FindIndex(r => r.Head && r.Label == setHead);
            // The row just above the header must be a plain row carrying the set's title;
            // otherwise setKind is -1.
            var setKind = setAt > 0 && !tip.Rows[setAt - 1].Head &&
                tip.Rows[setAt - 1].Label == Loc.SetTitle ? setAt - 1 : -1;
            if (setKind >= 0 && _setLines.Count > 0)
            {
                // Everything from the title row to the end is dropped and replaced by the game's
                // lines as label-only rows. Rich text is on because those lines carry colour tags.
                tip.Rows.RemoveRange(setKind, tip.Rows.Count - setKind);
                foreach (var line in _setLines) tip.AddRow(line, "", null);
                tip.RichText = true;
                _setLines.Clear();
            }
            else if (setAt >= 0)
            {
                // Label plus value of every plain row above the header, normalised, is what counts
                // as already shown.
                var shown = new HashSet<string>();
                for (int i = 0; i < setAt; i++)
                    if (!tip.Rows[i].Head)
                        shown.Add(ItemPaint.Norm(tip.Rows[i].Label + tip.Rows[i].Value));
                // Walks backwards so each RemoveAt leaves the rows still to visit at their
                // indices.
                for (int i = tip.Rows.Count - 1; i > setAt; i--)
                {
                    var row = tip.Rows[i];
                    if (!row.Head && Own.Contains(ItemPaint.Norm(row.Label)) &&
                        shown.Contains(ItemPaint.Norm(row.Label + row.Value))) tip.Rows.RemoveAt(i);
                }
            }

            // The cut needs implicits collected by Build_, which happens only when CutTabletText
            // found the tier line.
            if (_tabletImplicits.Count > 0 && IsTablet(item)) CutTabletImplicits(tip);
        }

        /// <summary>
        /// Beyond's literal texts — the hold's advert and the rift tier line —
        /// read through its own translation, in whichever language the game
        /// wears. The advert's block is cut, and the text row under the tier
        /// line goes.
        /// </summary>
        private static bool CutTabletText(Tip tip)
        {
            // Both texts come through BeyondPersonal. When either is null the card is left alone,
            // a warning is logged only once, and false keeps Build_ from collecting implicits.
            var hold = BeyondPersonal.Text("Hold Alt to see both roll ranges.");
            // Formatted with a marker in place of the tier, so the text before and after the tier
            // can be found even when translated.
            var tierLine = BeyondPersonal.Format("Rift Tier: T{0}", TierMark);
            if (hold == null || tierLine == null)
            {
                if (!_beyondTextWarned)
                    Plugin.Log.LogWarning(Name + ": Beyond's texts cannot be read; a Rift tablet's text lines stay");
                _beyondTextWarned = true;
                return false;
            }
            var rows = tip.Rows;
            var holdKey = ItemPaint.Norm(hold);
            var at = rows.FindIndex(r => !r.Head && ItemPaint.Norm(r.Label + r.Value) == holdKey);
            // the advert's line goes down with the rest of its block
            if (at >= 0)
            {
                // The block ends at the next header row; if there is none, it runs to the last
                // row.
                var end = rows.FindIndex(at, r => r.Head);
                rows.RemoveRange(at, (end < 0 ? rows.Count : end) - at);
            }

            // the tier line hides behind its tier token: find the first text
            // row whose normalised text runs from the line's first piece to
            // its last, and drop the text row under it
            var i = tierLine.IndexOf(TierMark, StringComparison.Ordinal);
            if (i < 0) return false;
            var start = ItemPaint.Norm(tierLine.Substring(0, i));
            var last = ItemPaint.Norm(tierLine.Substring(i + TierMark.Length));
            // With both pieces empty every row would match, so nothing is done.
            if (start.Length + last.Length == 0) return false;
            var tierAt = rows.FindIndex(r =>
            {
                if (r.Head) return false;
                var n = ItemPaint.Norm(r.Label + r.Value);
                // Requiring a longer text ensures something, the tier itself, lies between the two
                // pieces.
                return n.Length > start.Length + last.Length &&
                    n.StartsWith(start, StringComparison.Ordinal) && n.EndsWith(last, StringComparison.Ordinal);
            });
            if (tierAt < 0) return false;
            // Only a plain row directly under the tier line is removed. True is returned whenever
            // the tier line was found, even when no row followed it.
            if (tierAt + 1 < rows.Count && !rows[tierAt + 1].Head) rows.RemoveAt(tierAt + 1);
            return true;
        }

        /// <summary>
        /// Removes every plain row named as a tablet implicit. A "Base properties" header directly
        /// above the first one goes as well.
        /// </summary>
        private static void CutTabletImplicits(Tip tip)
        {
            var rows = tip.Rows;
            var first = rows.FindIndex(r => !r.Head && _tabletImplicits.Contains(ItemPaint.Norm(r.Label)));
            if (first < 0) return;
            // Later matches are removed from the end first, so `first` still points at the first
            // match.
            for (int i = rows.Count - 1; i > first; i--)
                if (!rows[i].Head && _tabletImplicits.Contains(ItemPaint.Norm(rows[i].Label)))
                    rows.RemoveAt(i);
            rows.RemoveAt(first);
            // After the first match is removed, the row at first - 1 is the one that sat above it.
            if (first > 0 && rows[first - 1].Head &&
                ItemPaint.Norm(rows[first - 1].Label) == ItemPaint.Norm(Texts.Get("ui.item.implicits", "Base properties")))
                rows.RemoveAt(first - 1);
        }

        /// <summary>
        /// Runs after TalmeVik's card rows are built, so the rows read here
        /// match what is on screen.
        /// </summary>
        private static void RowsPostfix(Tip __0, ItemDrop.ItemData __1)
        {
            // Store card and item for Build, then run Build_ under the guard.
            if (__0 == null || __1 == null || _broken) return;
            _tip = __0;
            _item = __1;
            Plugin.Guard(ref _broken, Name, Build);
        }

        private static Tip _tip;
        private static ItemDrop.ItemData _item;

        /// <summary>
        /// The RowUi instance being laid out, shared by MakeRich and Remeasure.
        /// </summary>
        private static object _rowUi;

        /// <summary>
        /// A value cell holding colour markup gets its renderer's rich-text
        /// mode turned on before TalmeVik lays the row out.
        /// </summary>
        private static void RichValue(Tip.Row row, object r)
        {
            // Only values carrying a color tag need their renderer switched.
            if (_broken || row.Value == null || row.Value.IndexOf("<color", StringComparison.Ordinal) < 0) return;
            _rowUi = r;
            Plugin.Guard(ref _broken, Name, MakeRich);
        }

        private static readonly Action MakeRich = () =>
        {
            // Reads the row's value cell through reflection; a cell that is not a TMP_Text is left
            // alone.
            var value = _rowValue.GetValue(_rowUi) as TMPro.TMP_Text;
            if (value != null && !value.richText) value.richText = true;
        };

        private static bool _heldNow;
        private static float _colW;
        /// <summary>
        /// The running column height returned by the host's layout, adjusted by Remeasure and
        /// handed back.
        /// </summary>
        private static float _layY;

        /// <summary>
        /// After the row is laid out, a wrapping value cell still without rich
        /// text is switched to it, measured again at the column width, and the
        /// running column height follows the change.
        /// </summary>
        private static void RichValueAfter(Tip.Row row, object r, float colW, ref float __result)
        {
            // Same color-tag test as RichValue; the adjusted height is written back into the
            // host's return value.
            if (_broken || row.Value == null || row.Value.IndexOf("<color", StringComparison.Ordinal) < 0) return;
            _rowUi = r;
            _colW = colW;
            _layY = __result;
            Plugin.Guard(ref _broken, Name, Remeasure);
            __result = _layY;
        }

        private static readonly Action Remeasure = () =>
        {
            // A cell already in rich mode, such as one switched in the prefix, is not touched
            // again.
            var value = _rowValue.GetValue(_rowUi) as TMPro.TextMeshProUGUI;
            if (value == null || value.richText) return;
            value.richText = true;
            // Non-wrapping cells only get the flag; their height is left as laid out.
            if (value.textWrappingMode != TMPro.TextWrappingModes.Normal) return;
            // Heights are compared with a floor of 1.3 times the value font size, and 4 is the
            // padding added around the text. With size 14 the floor is 18.2. An old height of 22.2
            // gives an old cap of 18.2, so a remeasured 36 adds 17.8 to the column.
            var floor = TextStyles.TipValue.Size * 1.3f;
            var oldCap = value.rectTransform.sizeDelta.y - 4f;
            var h = Ui.Measure(value, value.text, _colW, 0).y;
            value.rectTransform.sizeDelta = new Vector2(_colW, h + 4f);
            _layY += Mathf.Max(h, floor) - Mathf.Max(oldCap, floor);
        };

        /// <summary>
        /// TalmeVik holds the card behind its own key; the advertised Alt reads
        /// as held too, and a held state lasts until Shift.
        /// </summary>
        private static readonly Action AltHeld = () =>
        {
            // Alt forces held, and otherwise the host's own state is kept unless Shift is down.
            _heldNow = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                       (_heldNow && !Kit.Shift);
        };

        /// <summary>
        /// The card's own held state changed: drop the cached one and run the
        /// host's pass again so the toggles read the new state on their draw.
        /// </summary>
        private static readonly Action Refresh = () =>
        {
            // Flipping _wasHeld is enough because it differs from `now` at this point. Zeroing the
            // item tip's Version invalidates its cached build, and nulling _doneTip lets Finish_
            // run again.
            var now = _held();
            if (now == _wasHeld) return;
            _wasHeld = !_wasHeld;
            _itemTip().Version = 0;
            _doneTip = null;
        };

        /// <summary>
        /// These three delegates read their arguments from the slot fields just set by the hooks.
        /// </summary>
        private static readonly Action Build = () => Build_(_tip, _item);

        private static readonly Action Built = () => PovModel.Built(_builtFor, _built);

        private static readonly Action Finish = () => Finish_(_tip, _finishItem);

        private static ItemDrop.ItemData _builtFor;
        private static object _built;

        private static void Build_(Tip tip, ItemDrop.ItemData item)
        {
            // Beyond's text rows are cut from the host's rows before any PoV rows are added.
            var tablet = IsTablet(item);
            var cut = tablet && CutTabletText(tip);
            _tabletTip = tablet ? tip : null;
            // Recorded for every card; TipLaidOut still rejects non-tablets because _tabletTip is
            // null for them.
            _tabletVersion = tip.Version;
            _tabletImplicits.Clear();

            // Own and _setLines are refilled by Read for this card only.
            Own.Clear();
            _setLines.Clear();

            var sheet = new ItemLayout.Sheet();
            ItemPaint.Tint(tip);
            // Read once, so the brief or detailed model and the strip agree for this card.
            bool held = _held();
            var model = PovModel.Build(item, held);
            if (model != null) Read(tip, item, model, held, sheet);
            // Implicit names are gathered only when the tier line was found; Finish_ later cuts
            // those names from the card.
            if (cut && model != null)
                foreach (var affix in model.Implicits)
                {
                    var t = ItemPaint.Words(affix.Name);
                    if (!string.IsNullOrEmpty(t)) _tabletImplicits.Add(ItemPaint.Norm(t));
                }

            // After sorting, each queued row is placed: implicit rows are appended in order, and
            // any other row goes through Put under its normalised label.
            ItemLayout.Sort(tip, sheet);
            foreach (var group in sheet.Pov)
            {
                var row = group.Item1;
                var list = group.Item2;
                if (list == sheet.Implicit) { list.Add(row); continue; }
                ItemLayout.Put(sheet, row, list, ItemPaint.Norm(row.Label));
            }
            // A tablet's left column is moved as a whole to the top of the second column.
            if (tablet)
            {
                // a tablet's rows open the second column under a base
                // properties header
                sheet.Second.InsertRange(0, sheet.Left);
                sheet.Second.Insert(0, new Tip.Row { Head = true,
                    Label = Texts.Get("ui.item.implicits", "Base properties").ToUpperInvariant() });
                sheet.Left.Clear();
            }
            ItemLayout.Emit(tip, sheet);
            // only where the layout can be read back; otherwise TalmeVik's own
            // split and width stay
            if (tablet && _fits) tip.Width = 256;
        }

        /// <summary>
        /// Reads PoV's model into the sheet: the game's rows she speaks for
        /// are stripped, then her facts, sections, affixes, totals and notes
        /// are queued in her order, each said once.
        /// </summary>
        private static void Read(Tip tip, ItemDrop.ItemData item, PovModel model, bool held, ItemLayout.Sheet sheet)
        {
            ItemPaint.Bonuses(tip, model);
            ItemPaint.Colours(tip, model);
            // Affix names carrying link tags replace the host's plain label wherever the
            // normalised text matches, and rich text is switched on so the links work.
            if (BridgeTips.KeepLinks())
                foreach (var affix in model.Affixes)
                {
                    var words = ItemPaint.Words(affix.Name);
                    if (words == null || words.IndexOf("<link=", StringComparison.Ordinal) < 0) continue;
                    var norm = ItemPaint.Norm(words);
                    for (int i = 0; i < tip.Rows.Count; i++)
                    {
                        if (tip.Rows[i].Head || ItemPaint.Norm(tip.Rows[i].Label) != norm) continue;
                        var row = tip.Rows[i];
                        row.Label = ItemPaint.Rich(words);
                        tip.Rows[i] = row;
                        tip.RichText = true;
                    }
                }
            // the strip reads the detailed model, whose sections name every
            // row PoV speaks for
            var details = held ? model : PovModel.Build(item, true) ?? model;
            Strip(tip, details, held);
            // Holding the empty string means empty labels count as already said.
            var seen = new HashSet<string> {""};
            foreach (var row in tip.Rows)
            {
                seen.Add(ItemPaint.Norm(row.Label));
                seen.Add(ItemPaint.Norm(row.Label + row.Value));
            }
            // When the host's body line is neither the description nor absent, and both the body
            // and the description appear among the model's unknown lines, the description becomes
            // the body. The old body moves into Sub. For example, body "[Rift]" with Sub "Tablet"
            // gives Sub "Tablet · Rift".
            var desc = ItemPaint.Plain(ItemPaint.Words(item.m_shared.m_description));
            var lead = ItemPaint.Norm(tip.Body);
            if (desc.Length > 0 && lead.Length > 0 && lead != ItemPaint.Norm(desc) &&
                model.Unknown.Exists(l => ItemPaint.Norm(ItemPaint.Words(l)) == lead) &&
                model.Unknown.Exists(l => ItemPaint.Norm(ItemPaint.Words(l)) == ItemPaint.Norm(desc)))
            {
                seen.Add(lead);
                seen.Add(ItemPaint.Norm(desc));
                var kind = tip.Body.Trim('[', ']', ' ');
                tip.Sub = string.IsNullOrEmpty(tip.Sub) ? kind : tip.Sub + " · " + kind;
                tip.Body = desc;
            }
            var sub = ItemPaint.Norm(tip.Sub);
            // Tablets get no kind rows; each other kind part is added unless Sub already contains
            // it or it was seen.
            var kinds = (IsTablet(item) ? null : model.Kind) ?? "";
            foreach (var part in kinds.Split(KindBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                var norm = ItemPaint.Norm(part);
                if (norm.Length > 0 && !sub.Contains(norm) && seen.Add(norm))
                    sheet.Pov.Add((KindRow(part), sheet.Meta));
            }
            // Evasion and shield rows are remembered so Finish_ and SetLines can spot their
            // repeats in the set block.
            foreach (var row in model.Main)
                if (row.Token == "pov_evasion" || row.Token == "pov_shield")
                {
                    Own.Add(ItemPaint.Norm(ItemPaint.Words(row.Label)));
                    Own.Add(ItemPaint.Norm(ItemPaint.Words(row.Label) + row.Value));
                }
            Take(model.Main, seen, sheet, sheet.Flat);
            Take(model.Usage, seen, sheet, sheet.Flat);
            Take(model.Facts, seen, sheet, sheet.Flat);
            // Notes follow the last column that received content: Flat at first, Left after a kept
            // section, Right once affixes exist.
            var notes = sheet.Flat;
            foreach (var section in model.Sections)
            {
                int at = sheet.Pov.Count;
                sheet.Pov.Add((new Tip.Row { Head = true, Label = ItemPaint.Plain(section.Title) }, sheet.Left));
                Take(section.Rows, seen, sheet, sheet.Left);
                // a header left with only rows that move under the damage or
                // to the minions goes again
                if (sheet.Pov.FindIndex(at + 1, p => Array.IndexOf(sheet.Under, p.Item2) < 0 &&
                        Array.IndexOf(sheet.MinionBy, p.Item2) < 0) < 0)
                    sheet.Pov.RemoveAt(at);
                else
                    notes = sheet.Left;
            }
            // In the brief view the damage-related and minion rows still come from the detailed
            // model, routed by Take through their tokens.
            if (!held)
                foreach (var section in details.Sections)
                    Take(section.Rows.FindAll(r => Array.IndexOf(UnderDamage, r.Token) >= 0 ||
                        Array.IndexOf(MinionTokens, r.Token) >= 0), seen, sheet, sheet.Crit);

            var attack = item.m_shared.m_attack;
            // Projectile figures appear only for projectile attacks and only when some row went
            // under crit.
            if (_asIfWorn != null && attack != null && PassiveTree.ProjectileMods.IsProjectileAttack(attack) &&
                sheet.Pov.Exists(p => p.Item2 == sheet.Crit))
            {
                var weapon = PassiveTree.WeaponAffixes.For(item, true, false, null).Kind;
                if (weapon != PassiveTree.WeaponKind.None)
                {
                    var stats = _asIfWorn(item);
                    var chance = PassiveTree.ProjectileMods.AdditionalChance(weapon, stats, null);
                    // Whole chances become extra projectiles and the remainder a chance. Flat that
                    // counts as 1, with a chance of 1.35, gives "+2  +35% chance for one more".
                    int extra = PassiveTree.Discrete.Count(PassiveTree.ProjectileMods.AdditionalFlat(weapon, stats, null)) +
                        Mathf.FloorToInt(chance);
                    chance -= Mathf.Floor(chance);
                    var value = "+" + extra;
                    if (chance > 0.001f)
                        value += "  " + string.Format(Texts.Get("ui.item.loaded-bolts-chance", "+{0}% chance for one more"),
                            Mathf.RoundToInt(chance * 100f));
                    // No row when both the extra count and the remaining chance are zero.
                    if (extra > 0 || chance > 0.001f)
                        sheet.Projectiles = new Tip.Row
                        {
                            Label = PassiveTree.StatText.ShortName(PassiveTree.Stat.AdditionalProjectiles), Value = value
                        };
                }
            }
            if (_asIfWorn != null && sheet.Pov.Exists(p => p.Item2 == sheet.Crit))
            {
                // Only the multiplier is used, shown against a 150% base. A multiplier of 1.8
                // gives "150% +30%". Changes under 0.05 points add no row.
                PassiveTree.Preview.Crit(item, _asIfWorn(item), out _, out var multiplier, null);
                var change = (multiplier - 1.5f) * 100f;
                var value = "150%";
                if (Mathf.Abs(change) >= 0.05f)
                {
                    var delta = (change > 0f ? "+" : "−") + Mathf.Abs(change).ToString("0.#") + "%";
                    value += " " + (ItemPaint.RichValues ? ItemPaint.Paint(delta, change > 0f ? ItemPaint.Plus : ItemPaint.Bad) : delta);
                    sheet.CritDamage = new Tip.Row
                    {
                        Label = PassiveTree.StatText.ShortName(PassiveTree.Stat.CritDamage), Value = value
                    };
                }
            }

            // The affix header is inserted ahead of the first affix, and only when at least one
            // affix was added.
            int affixesAt = sheet.Pov.Count;
            foreach (var affix in model.Implicits)
            {
                var words = ItemPaint.Words(affix.Name);
                if (!string.IsNullOrEmpty(words) && seen.Add(ItemPaint.Norm(words)))
                    sheet.Pov.Add((new Tip.Row { Label = ItemPaint.Rich(words), Value = "" }, sheet.Implicit));
            }
            if (sheet.Pov.Count > affixesAt)
            {
                sheet.Pov.Insert(affixesAt, (new Tip.Row { Head = true, Label = Loc.TipPovAffixes.ToUpperInvariant() }, sheet.Right));
                notes = sheet.Right;
            }

            // Label "Total damage" from texts. The bonus is coloured by BonusBad, and the range is
            // appended when present.
            var total = ItemPaint.Plain(model.Total);
            if (total.Length > 0)
            {
                var bonus = ItemPaint.Plain(model.Bonus);
                var range = ItemPaint.Plain(model.Range);
                if (bonus.Length > 0)
                    total += " " + ItemPaint.Paint(bonus, model.BonusBad ? ItemPaint.Bad : ItemPaint.Plus);
                sheet.Total = new Tip.Row
                {
                    Label = Texts.Get("ui.item.total", "Total") + " " + Kit.Clean(Texts.Get("ui.item.damage", "DAMAGE")).ToLowerInvariant(),
                    Value = range.Length > 0 ? total + " " + range : total
                };
            }
            // Inactive, corrupted, reflected and legacy marks go as single-cell rows into the
            // current notes column.
            if (!string.IsNullOrEmpty(model.Inactive))
                sheet.Pov.Add((new Tip.Row { Label = "<color=#D96B66>" + ItemPaint.Rich(model.Inactive) + "</color>", Value = "" }, notes));
            if (model.Corrupted)
                sheet.Pov.Add((new Tip.Row { Label = "<color=#EB3B42>" + Texts.Get("ui.item.corrupted", "Corrupted") + "</color>", Value = "" }, notes));
            if (model.Reflected)
                sheet.Pov.Add((new Tip.Row { Label = "<color=#8CBFFF>" + Texts.Get("ui.item.reflected", "Reflected") + "</color>", Value = "" }, notes));
            if (model.Legacy)
                sheet.Pov.Add((new Tip.Row { Label = "Legacy", Value = "" }, notes));

            var tagged = false;
            // Attack tags appear only in the detailed view; the combined Tags line is used there
            // only when no attack tag was new.
            if (held)
                foreach (var tag in model.AttackTags)
                {
                    var words = ItemPaint.Words(tag);
                    if (!seen.Add(ItemPaint.Norm(words))) continue;
                    sheet.Pov.Add((new Tip.Row { Label = ItemPaint.Rich(words), Value = "" }, sheet.Meta));
                    tagged = true;
                }
            var tags = held && !tagged ? ItemPaint.Rich(model.Tags) : "";
            if (tags.Length > 0)
                sheet.Pov.Add((new Tip.Row { Label = Texts.Get("ui.item.tags", "Tags") + ": " + tags, Value = "" }, sheet.Meta));
            Take(model.Meta, seen, sheet, sheet.Meta);

            // from the set effect's line on, the game's own set lines are used
            var setHead = string.IsNullOrEmpty(item.m_shared.m_setName) ? "" : ItemPaint.Game("$item_seteffect");
            var inSet = false;
            // Unknown lines before the set header become notes. From the header on they are
            // skipped, and the game's own lines are read instead.
            foreach (var line in model.Unknown)
            {
                var words = ItemPaint.Words(line);
                inSet |= setHead.Length > 0 && ItemPaint.Norm(words).StartsWith(setHead, StringComparison.Ordinal);
                if (!inSet && seen.Add(ItemPaint.Norm(words)))
                    sheet.Pov.Add((new Tip.Row { Label = ItemPaint.Rich(words), Value = "" }, notes));
            }
            if (inSet) SetLines(item, setHead);
            var hint = ItemPaint.Words(model.UseHint);
            if (!string.IsNullOrEmpty(hint) && seen.Add(ItemPaint.Norm(hint)))
                sheet.Pov.Add((new Tip.Row { Label = ItemPaint.Rich(hint), Value = "" }, notes));
            // Any link tag in a queued label needs rich text on the card.
            if (sheet.Pov.Exists(p => p.Item1.Label.IndexOf("<link=", StringComparison.Ordinal) >= 0))
                tip.RichText = true;
        }

        private static LanlaNia.Components.Tip.Row KindRow(string part)
        {
            // The first color tag sets the value's colour. The plain text is split at the earliest
            // whitespace followed by a digit: "Tier 3" gives label "Tier" and value "3", and
            // "Level 2 of 5" gives "Level" and "2 of 5".
            var plain = ItemPaint.Plain(part);
            Color? tone = null;
            var tag = Regex.Match(part, @"<color=(#[0-9A-Fa-f]{6,8})>");
            if (tag.Success && ColorUtility.TryParseHtmlString(tag.Groups[1].Value, out Color c)) tone = c;
            var m = Regex.Match(plain, @"^(.*?)\s+(\d.*)$");
            return m.Success
                ? new Tip.Row { Label = m.Groups[1].Value.Trim(), Value = m.Groups[2].Value.Trim(), ValueColor = tone }
                : new Tip.Row { Label = plain, Value = "", ValueColor = tone };
        }

        /// <summary>
        /// Drops the game's rows that PoV's combat section speaks for, the
        /// repair level, and the two-handed line outside the details view;
        /// then the headers left with nothing under them.
        /// </summary>
        private static void Strip(Tip tip, PovModel details, bool held)
        {
            // Collects labels to remove: every combat-section row except defence ones, plus the
            // game word for combat tokens. The repair level is always removed, and the two-handed
            // line only outside the detailed view.
            var combat = ItemPaint.Plain(Texts.Get("ui.item.combat", "COMBAT"));
            var gone = new HashSet<string> {ItemPaint.Game("$item_repairlevel")};
            foreach (var section in details.Sections)
            {
                if (ItemPaint.Plain(section.Title) != combat) continue;
                foreach (var row in section.Rows)
                {
                    if (Array.IndexOf(Defence, row.Token) >= 0) continue;
                    gone.Add(ItemPaint.Norm(row.Label));
                    if (Array.IndexOf(Combat, row.Token) >= 0) gone.Add(ItemPaint.Game(row.Token));
                }
            }
            if (!held) gone.Add(ItemPaint.Game("$item_twohanded"));
            // Backwards removal keeps unvisited indices stable.
            for (int i = tip.Rows.Count - 1; i >= 0; i--)
                if (!tip.Rows[i].Head && gone.Contains(ItemPaint.Norm(tip.Rows[i].Label)))
                    tip.Rows.RemoveAt(i);
            // A header that is last or followed by another header has nothing under it. Going
            // backwards, a run such as three empty headers at the end collapses completely.
            for (int i = tip.Rows.Count - 1; i >= 0; i--)
                if (tip.Rows[i].Head && (i == tip.Rows.Count - 1 || tip.Rows[i + 1].Head))
                    tip.Rows.RemoveAt(i);
        }

        /// <summary>
        /// Queues the model's rows not yet said: its label and value words
        /// flattened or kept rich, zero bonuses skipped, its second figure
        /// painted by its change, and each row sent to its column.
        /// </summary>
        private static void Take(List<PovModel.Row> rows, HashSet<string> seen, ItemLayout.Sheet sheet, List<Tip.Row> to)
        {
            foreach (var m in rows)
            {
                var label = ItemPaint.Words(m.Label);
                // Read before the label is marked, so a label in the game's own words does not
                // count as the game's row.
                var shown = seen.Contains(ItemPaint.Game(m.Token));
                // The label is marked as said even if the row is then skipped, so a skipped zero
                // row's label blocks later rows with that label.
                if (!seen.Add(ItemPaint.Norm(label))) continue;
                // a defence or combat row the page already shows in the
                // game's own words is not said twice
                if ((Array.IndexOf(Defence, m.Token) >= 0 || Array.IndexOf(Combat, m.Token) >= 0) &&
                    shown) continue;
                var value = ItemPaint.Words(m.Value);
                // Zero values are dropped unless a second figure gives them meaning.
                if (ZeroBonus.IsMatch(ItemPaint.Plain(value)) && ItemPaint.Plain(m.Second).Length == 0) continue;
                value = ItemPaint.RichValues ? ItemPaint.Rich(value) : ItemPaint.Plain(value);
                // When the value is empty, label plus value equals the label already added, so the
                // length test keeps such rows.
                if (!seen.Add(ItemPaint.Norm(label + value)) && value.Length > 0) continue;
                // Also skipped when the same text appears with value and label in reverse order.
                if (value.Length > 0 && seen.Contains(ItemPaint.Norm(value + label))) continue;
                var second = ItemPaint.Plain(m.Second);
                if (second.Length > 0)
                    value = value + " " + ItemPaint.Paint(second, m.SecondBad ? ItemPaint.Bad : ItemPaint.Plus);
                var under = Array.IndexOf(UnderDamage, m.Token);
                var minion = Array.IndexOf(MinionTokens, m.Token);
                // The token decides the column: an UnderDamage or MinionTokens position picks the
                // matching list, otherwise `to`.
                sheet.Pov.Add((new Tip.Row { Label = ItemPaint.Rich(label), Value = value, ValueColor = m.Tone },
                    under >= 0 ? sheet.Under[under] : minion >= 0 ? sheet.MinionBy[minion] : to));
                // Records on the sheet that a crafter row was queued.
                sheet.Crafter |= m.Token == "$item_crafter";
            }
        }

        /// <summary>
        /// A tablet is recognised by its drop prefab name plus a custom-data key.
        /// </summary>
        private static bool IsTablet(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "DragonEgg" &&
            item.m_customData != null && item.m_customData.ContainsKey("tabletauthor.beyond.tablet");

        /// <summary>
        /// Item slot read by Finish, set by ItemStep.
        /// </summary>
        private static ItemDrop.ItemData _finishItem;
    }
}

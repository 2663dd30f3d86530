/*
 * Replaces PoV's GemCutWindow with a restyled dialog. Patch looks up PoV's private fields and
 * methods by reflection, then hooks Fill and ApplyFilter with postfixes that hide PoV's root,
 * empty its entries list and flag a rebuild. TickOpen does that rebuild on the dialog's own tick:
 * it shows the blank stone, the gem rows and up to four raise rows. When V71 is set, each row
 * mirrors one of PoV's Cut entries. PoV's filter decides which entries are active, and Layout
 * copies that, places the section heads and redraws the category bands. Choosing, picking a
 * category and typing a search all go back through PoV's own methods. All state sits on the single
 * instance It, which the static postfixes share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheiman.Api;
using ItemData = ItemDrop.ItemData;

namespace LanlaNia.PovSkills
{
    // PoV's gem cutting window, drawn as one of our dialogs.
    //
    // PoV builds its window in Fill; the postfix hides PoV's own root, clears
    // its entries and marks our list for a rebuild. From v71 the window also
    // has categories down the left and a chosen gem to confirm with Cut.
    internal sealed class GemCutDialog : Window
    {
        // One row: name, why not, and its gem icon.
        private const float RowH        = 44f;
        private const float RowGap      = 4f;
        private const float ColGap      = 8f;
        private const float HeadH       = 56f;
        private const float FootH       = 80f;   // the raise row under the list
        private const float FootGap     = 12f;
        const TextAlignmentOptions Left = TextAlignmentOptions.MidlineLeft;

        /// <summary>
        /// Getter for PoV's static "inst" window. Every handler reads it fresh and checks for null,
        /// because the window can be closed between calls.
        /// </summary>
        static AccessTools.FieldRef<GemCutWindow> _pov;
        static AccessTools.FieldRef<GemCutWindow, ItemData> _blank;
        static AccessTools.FieldRef<GemCutWindow, GameObject> _root;
        static FieldInfo _entries;
        static Func<IEnumerable<GemDef>> _all;
        static Func<GemDef, int, int> _levelOfTier;
        static AccessTools.FieldRef<GemDef, bool> _hiddenGem;
        /// <summary>
        /// True when GemCutWindow has a "chosen" member. It selects the category layout over the
        /// two-column list and widens the dialog in Patch.
        /// </summary>
        static bool V71;
        static AccessTools.FieldRef<object, IList> _cuts;
        static AccessTools.FieldRef<object, IList> _catRows;
        static AccessTools.FieldRef<object, IList> _sections;
        static AccessTools.FieldRef<object, object> _chosen;
        static AccessTools.FieldRef<object, object> _cutE;
        static AccessTools.FieldRef<object, GemDef> _cutDef;
        static AccessTools.FieldRef<object, GemDef> _secTarget;
        static AccessTools.FieldRef<object, int> _cutSection;
        static AccessTools.FieldRef<object, int> _cat;
        static AccessTools.FieldRef<object, int> _rowC;
        static AccessTools.FieldRef<object, int> _rowCount;
        static AccessTools.FieldRef<object, GameObject> _entryGo;
        static AccessTools.FieldRef<object, string> _entryWhy;
        static AccessTools.FieldRef<GemCutWindow, bool> _lockedShown;
        static AccessTools.FieldRef<GemCutWindow, string> _query;
        static AccessTools.FieldRef<GemCutWindow, int> _escFrame;
        static MethodInfo _choose, _pick, _catName;
        static Type _catType;
        static Action<GemCutWindow, string> _onTyped;
        /// <summary>
        /// Integer value of PoV's Cat.Suitable. Layout compares it with PoV's current category to
        /// decide whether section heads show, and Bands uses it to choose which bands stay
        /// undimmed.
        /// </summary>
        static int _suitable;

        /// <summary>
        /// Holds PoV's root while it is hidden. Every close path and Forgot call Restore on it.
        /// </summary>
        Unseen _hidden;
        /// <summary>
        /// Set by Filled and consumed by TickOpen, so the rebuild runs on the dialog's tick and not
        /// inside PoV's Fill.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Set by Filtered or by a change of PoV's locked toggle. TickOpen then redoes the layout.
        /// </summary>
        bool _filtered;
        /// <summary>
        /// The frame in which Fill last ran. TickOpen ignores a right-click in that frame and in
        /// the one after it.
        /// </summary>
        int _filledFrame;

        /// <summary>
        /// The one instance. The static postfixes and the actions below reach its state only
        /// through this field.
        /// </summary>
        internal static readonly GemCutDialog It = new GemCutDialog();
        GemCutDialog() {
            Name   = "Gem cutting window";
            W      = 640f;
            H      = 640f;
            TipKey = "gem.cut.title";
            TipWord = "Cut";
        }

        internal override bool Badge { get { return false; } }

        /// <summary>
        /// Returns null once everything is patched, or else a message naming what is missing. A
        /// message is returned before any Harmony patch is applied, so a failure leaves PoV's
        /// window untouched.
        /// </summary>
        internal static string Patch(Harmony harmony) {
            Reflect.Begin();
            var fill = Reflect.Method(typeof(GemCutWindow), "Fill", new[] { typeof(string) }, true);
            _pov       = Reflect.Static<GemCutWindow>(typeof(GemCutWindow), "inst", true);
            _blank     = Reflect.Field<GemCutWindow, ItemData>("blank", true);
            _root      = Reflect.Field<GemCutWindow, GameObject>("root", true);
            _entries   = Reflect.Info(typeof(GemCutWindow), "entries", true);
            // GemCatalog.All is tried first as a static GemDef[] field, then as a property
            // returning IReadOnlyList. Either way _all yields an IEnumerable.
            var all = Reflect.Static<GemDef[]>(typeof(GemCatalog), "All", false);
            _all = all != null ? (Func<IEnumerable<GemDef>>)(() => all())
                               : Reflect.Call<Func<IReadOnlyList<GemDef>>>(Reflect.Getter(typeof(GemCatalog), "All", true), true);
            _hiddenGem = Reflect.Field<GemDef, bool>("Hidden", false);
            // LevelOfTier is required exactly when GemDef has a Hidden field; without that field
            // it may be absent, and Gems then keeps the stone's rank as it is.
            bool filter = _hiddenGem != null;
            _levelOfTier =
                Reflect.Call<Func<GemDef, int, int>>(typeof(GemItems), "LevelOfTier", new[] { typeof(GemDef), typeof(int) }, filter);
            var applyFilter = Reflect.Method(typeof(GemCutWindow), "ApplyFilter", Type.EmptyTypes, false);
            // ApplyFilter is optional. Its postfix is only attached when the method exists.
            bool post = applyFilter != null;

            // The category window, from v71.
            V71 = Reflect.Info(typeof(GemCutWindow), "chosen", false) != null;
            if (V71) {
                var cutT = Reflect.Inner(typeof(GemCutWindow), "Cut", true);
                var entryT = Reflect.Inner(typeof(GemCutWindow), "Entry", true);
                _cuts   = Reflect.Field<IList>(typeof(GemCutWindow), "cuts", true);
                _chosen = Reflect.Field<object>(typeof(GemCutWindow), "chosen", true);
                _cutDef = Reflect.Field<GemDef>(cutT, "Def", true);
                _cutE = Reflect.Field<object>(cutT, "E", true);
                _cutSection = Reflect.Field<int>(cutT, "Section", true);
                _entryGo = Reflect.Field<GameObject>(entryT, "Go", true);
                _entryWhy = Reflect.Field<string>(entryT, "Why", true);
                _choose = cutT == null ? null : Reflect.Method(typeof(GemCutWindow), "Choose", new[] { cutT }, true);
                Type catT, rowT, secT;
                catT = Reflect.Inner(typeof(GemCutWindow), "Cat", true);
                rowT = Reflect.Inner(typeof(GemCutWindow), "CatRow", true);
                secT = Reflect.Inner(typeof(GemCutWindow), "Section", true);
                _catRows    = Reflect.Field<IList>(typeof(GemCutWindow), "catRows", true);
                _sections   = Reflect.Field<IList>(typeof(GemCutWindow), "sections", true);
                _cat        = Reflect.Field<int>(typeof(GemCutWindow), "cat", true);
                _rowC       = Reflect.Field<int>(rowT, "C", true);
                _rowCount   = Reflect.Field<int>(rowT, "Count", true);
                _secTarget  = Reflect.Field<GemDef>(secT, "Target", true);
                _lockedShown = Reflect.Field<GemCutWindow, bool>("lockedShown", true);
                _query       = Reflect.Field<GemCutWindow, string>("query", true);
                _escFrame    = Reflect.Field<GemCutWindow, int>("escFrame", true);
                _pick = catT == null ? null
                    : Reflect.Method(typeof(GemCutWindow), "Pick", new[] { catT }, true);
                _catName = catT == null ? null
                    : Reflect.Method(typeof(GemCutWindow), "CatName", new[] { catT }, true);
                _onTyped = Reflect.Call<Action<GemCutWindow, string>>(typeof(GemCutWindow), "OnTyped", new[] { typeof(string) }, true);
                // PoV's Cat enum must define Suitable. Without it Patch stops and names the
                // member.
                if (catT != null) {
                    if (!Enum.IsDefined(catT, "Suitable"))
                        return "PoV " + typeof(GemCutWindow).FullName + ".Cat.Suitable";
                    _catType = catT;
                    _suitable = Convert.ToInt32(Enum.Parse(catT, "Suitable"));
                }
                // The extra width makes room for the category column; Build subtracts CatW plus 8
                // from the list.
                It.W = 816f;
            }

            // Both checks must pass before patching. Reflect.Missing reports a required lookup
            // that failed, and entries must be an IList because ClearEntries casts it.
            var problem = Reflect.Missing ?? (typeof(IList).IsAssignableFrom(_entries.FieldType)
                ? null : "PoV PassiveTree.Gems.GemCutWindow.entries (not a list)");
            if (problem != null) return problem;
            {
                // A non-null return from WindowGroup.Add also aborts before Fill is patched.
                var error = WindowGroup.Add(harmony, It);
                if (error != null) return error;
                {
                harmony.Patch(fill, null, new HarmonyMethod(typeof(GemCutDialog), "FillPostfix"));
                if (post) harmony.Patch(applyFilter, null, new HarmonyMethod(typeof(GemCutDialog), "ApplyFilterPostfix"));
                if (V71) {
                    // PoV's rectangles for the list and the Cut button name ours
                    // while the dialog is up.
                    var listA = Reflect.Getter(typeof(GemCutWindow), "ListBox", false);
                    var cutA = Reflect.Getter(typeof(GemCutWindow), "CutButtonRect", false);
                    if (listA != null)
                        harmony.Patch(listA, null,
                            new HarmonyMethod(typeof(GemCutDialog), "ListBoxPostfix"));
                    if (cutA != null)
                        harmony.Patch(cutA, null,
                            new HarmonyMethod(typeof(GemCutDialog), "CutButtonRectPostfix"));
                }
                }
            }
            return null;
        }

        static RectTransform _ringAt;

        // Our list's rectangle while the dialog is up.
        static void ListBoxPostfix(ref RectTransform __result) {
            if (It.Broken) return;
            _ringAt = null;
            Plugin.Guard(ref It.Broken, It.Name, ListAt, delegate { It.Retire(); });
            if (_ringAt) __result = _ringAt;
        }

        // Our Cut button's rectangle while the dialog is up.
        static void CutButtonRectPostfix(ref RectTransform __result) {
            if (It.Broken) return;
            _ringAt = null;
            Plugin.Guard(ref It.Broken, It.Name, CutAt, delegate { It.Retire(); });
            if (_ringAt) __result = _ringAt;
        }

        /// <summary>
        /// Empties PoV's entries list through reflection. Callers must only run this while the
        /// window instance exists.
        /// </summary>
        static void ClearEntries() {
            ((IList)_entries.GetValue(_pov())).Clear();
        }

        /// <summary>
        /// Runs Filled under Plugin.Guard; the retire callback is handed over with It.Broken.
        /// </summary>
        static void FillPostfix() {
            if (It.Broken) return;
            Plugin.Guard(ref It.Broken, It.Name, Filled, delegate { It.Retire(); });
        }

        /// <summary>
        /// Ignored unless the dialog is wanted, so PoV's entries are only cleared while our dialog
        /// stands in for its window.
        /// </summary>
        static void ApplyFilterPostfix() {
            if (It.Broken || !It.Want) return;
            Plugin.Guard(ref It.Broken, It.Name, Filtered, delegate { It.Retire(); });
        }

        protected override void Build() {
            // The dialog's own background is made clear and click-through. A shade slightly
            // smaller than the dialog, inset by FootGap, is put first among the root's children so
            // it draws behind everything.
            var back = Dlg.Root.GetComponent<Image>();
            if (back) { back.raycastTarget = false; back.color = Palette.Clear; }
            var scrim = Ui.Center(Dlg.Root, "back", 0f, 0f, W - FootGap, H - FootGap);
            Ui.Img(scrim, null, Palette.Shade(0.9f)).raycastTarget = false;
            scrim.SetSiblingIndex(0);

            _w = Dlg.InnerW;
            _h = Dlg.ContentH;
            _card = Skin.Sliced(40, Styles.SkillRow);
            _hover = Skin.Sliced(40, Styles.RowHover);

            _page = Ui.TL(Dlg.Panel, "page", 28f, Dlg.ContentTop, _w, _h);
            // The slot's tooltip is only built once Refill has stored a blank; before that the
            // callback returns null.
            _slot = new Slot(_page, "blank", 0f, 0f, 44, 30);
            BridgeTips.Bind(Kit.Clicks(_slot.Root), _slot.Root,
                delegate { return _shownBlank != null ? BridgeTips.Item(_shownBlank) : null; });
            var head = TextStyles.Heading;
            _name = Ui.Label(_page, "name", head, 0f, HeadH,
                (RowH - head.Size * 1.3f) * .5f + head.Baseline(1.3f), _w - HeadH, Left);
            Kit.OneLine(_name);

            // The list gets the content height minus the header and footer. For example, a content
            // height of 500 gives 500 - 56 - 80 = 364.
            float h = _h - HeadH - FootH;
            // v71 puts the categories down the left and the gems to their
            // right. Before v71 the one list gets the whole width.
            float leftW = V71 ? CatW + 8f : 0f;
            _listW = _w - leftW - 11f;
            _box = new ScrollBox(_page, "gems", _listW, h, 96f);
            _box.Place(leftW, HeadH, _listW, h, 8f);
            _rows = Ui.TL(_box.Content, "rows", 0f, 0f, _listW, 0f);
            var legend = TextStyles.Legend;
            _raiseLabel = Ui.Label(_page, "rl", legend, 0f, 0f,
                _h - FootH + -2f + 12f + legend.Baseline(1.3f), _w, Left);
            // The raise strip is pinned to the bottom RowH of the page; Refill fills it.
            _raise = Ui.TL(_page, "raise", 0f, _h - RowH, _w, RowH);

            // PoV's keys, under the list.
            var hint = _hint = Ui.Label(Dlg.Panel, "hint", legend, 0f, 28f,
                H - 28f - 50f + (50f - legend.Size * 1.3f) * .5f + legend.Baseline(1.3f), 320f, Left);
            hint.text = Kit.Clean(Texts.Get("gem.cut.keys", "Esc or right-click: close"));
            hint.color = Palette.Ash;
            // BuildCut runs last because it places its controls against _page, _name and _w, which
            // are all set above.
            if (V71) BuildCut(h);
        }

        /// <summary>
        /// True only while the search field exists and has focus. The field only exists when
        /// WindowGroup.Mutes held during BuildCut.
        /// </summary>
        internal override bool Typing { get { return _search != null && _search.Focused; } }
        internal override bool CanType { get { return true; } }

        /// <summary>
        /// Opening while PoV's window is open hides its root and returns before the try, so the
        /// hide stays in place. Opening without PoV's window sets Want to false. Closing closes
        /// PoV's window if it is open. The finally block restores PoV's root on both of those
        /// paths.
        /// </summary>
        protected override void Opened(bool on) {
            bool open = GemCutWindow.IsOpen;
            if (on && open) { _hidden.Hide(_root(_pov()).transform, false); return; }
            try {
                if (on) { Want = false; return; }
                if (open) GemCutWindow.Close();
            } finally { _hidden.Restore(); }
        }

        /// <summary>
        /// Drops every reference to the built UI, so later checks against null see that it is gone
        /// until Build runs again.
        /// </summary>
        protected override void Forgot() {
            _hidden.Restore();
            _box = null;
            _slot = null;
            _shownBlank = null;
            _hint = null;
            _cutBtn = null;
            _search = null;
            _cutRows.Clear();
            _heads.Clear();
        }

        protected override void TickOpen(Player player) {
            _box.Tick(_page);
            GemCutWindow pov;
            if (_search != null) {
                // The search field's Tick is told whether the pad is active or a mouse button, Esc
                // or Enter went down this frame.
                bool any = LanlaNia.Core.Pad.On || Input.GetMouseButtonDown(0)
                    || Input.GetMouseButtonDown(1) || Kit.Pressed(KeyCode.Escape)
                    || Kit.Pressed(KeyCode.Return) || Kit.Pressed(KeyCode.KeypadEnter);
                _search.Tick(any);
            }
            // Refill runs before the filter check, so a new fill and a filter change in the same
            // tick are both laid out.
            if (_dirty) Refill();
            pov = _pov();
            // A change of PoV's locked toggle does not always go through ApplyFilter, so comparing
            // it with what the bands were last drawn under forces a relayout.
            if (V71 && pov != null && _lockedShown(pov) != _lockDrawn) _filtered = true;
            if (_filtered) Filter();
            // A right-click inside the panel closes PoV's window. Clicks in the frame Fill ran and
            // the one after it are skipped.
            if (Input.GetMouseButtonDown(1) && Time.frameCount > _filledFrame + 1) {
                // A Screen Space Overlay canvas has no event camera.
                var canvas = Dlg.Panel.GetComponentInParent<Canvas>();
                var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                if (RectTransformUtility.RectangleContainsScreenPoint(
                    Dlg.Panel, Input.mousePosition, cam))
                    GemCutWindow.Close();
            }
        }

        void Refill() {
            // The flag is cleared first, so an early return for a missing blank or a missing
            // OpenFor does not retry on every frame.
            _dirty = false;
            var pov = _pov();
            var blank = pov ? _blank(pov) : null;
            string uncut = GemCutWindow.OpenFor;
            if (blank == null || uncut == null) return;
            _shownBlank = blank;

            int rank = GemItems.RankOf(blank);
            string kind = Localization.instance.Localize(blank.m_shared.m_name);
            // For a blank named "Ruby" at rank 3 and the default format, the title becomes "CUT:
            // RUBY (RANK 3)".
            Dlg.SetTitle(Kit.Clean(string.Format(Texts.Get("gem.cut.title", "Cut: {0} (rank {1})"),
                kind, rank)).ToUpperInvariant(), Loc.CloseBtn);
            _slot.Set(blank);
            _name.text = kind;

            // Object.Destroy takes effect at the end of the frame, so the old rows still count as
            // children until then. Children are removed from the last index down.
            for (int i = _rows.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);
            if (V71) Cuts(rank); else Gems(blank, uncut, rank);

            for (int i = _raise.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_raise.GetChild(i).gameObject);
            var raisable = GemCut.RaisableFor(uncut, rank);
            _raiseLabel.text = Kit.Clean(raisable.Count > 0
                ? Texts.Get("gem.cut.raise", "Or raise a gem by one rank:")
                : Texts.Get("gem.cut.raise-none", "No gem of this kind below this rank to raise."));

            // Four columns with three 8 px gaps: (_w - 24) / 4 each, so four columns plus gaps
            // span exactly _w.
            float cw = (_w - 24f) / 4;
            int ri = 0;
            // At most four raise rows are shown even when more gems qualify.
            foreach (var r in raisable.Take(4)) {
                var raise = r;
                // When the raise entry carries no item, the tooltip item is built from the
                // player's gem state at that entry's cell.
                var tipItem = raise.Item ?? GemItems.ItemOf(GemPlayer.State.At(raise.Cell));
                Row(_raise, "r" + ri, ri * (cw + 8f), 0f, cw, 40,
                    null, GemCatalog.Name(raise.Def) + " " + raise.Rank + "→" + (raise.Rank + 1), null, tipItem,
                    delegate { if (GemCut.Raise(blank, raise) == null) GemCutWindow.Close(); });
                ri++;
            }
        }

        // Before v71: the gems the stone opens, two to a row.
        void Gems(ItemData blank, string uncut, int rank) {
            float contentW = _w - 11f;
            float cw = (contentW - ColGap) / 2f;
            int i = 0;
            foreach (var g in _all().Where(g =>
                (_hiddenGem == null || !_hiddenGem(g)) && GemItems.Opens(uncut, g))) {
                var gem = g;
                var why = GemCut.WhyNot(gem);
                string label = "<color=" + GemCatalog.Hex(GemCatalog.Colour(gem)) + ">" + GemCatalog.Name(gem) + "</color>";
                // The preview gem is built only for its tooltip. With LevelOfTier, the stone's
                // rank is mapped through it and Rev is 2; otherwise the rank is used as it is and
                // Rev is 1.
                var ins = _levelOfTier != null
                    ? new GemInstance { Def = gem, Iid = "preview", Rank = _levelOfTier(gem, rank), Rev = 2 }
                    : new GemInstance { Def = gem, Iid = "preview", Rank = rank, Rev = 1 };
                var tipItem = GemItems.ItemOf(ins);
                // Gem i goes in column i % 2 and row i / 2, so gems 0 and 1 share the first row.
                Row(_rows, "g" + i, (i % 2) * (cw + ColGap), (i / 2) * (RowH + RowGap), cw, RowH,
                    GemArt.Cut(gem), label, why, tipItem,
                    delegate { if (GemCut.Cut(blank, gem) == null) GemCutWindow.Close(); });
                i++;
            }
            // Five gems make 3 rows: 3 × 48 - 4 = 140. No gems still gives one row's height: 44.
            float ch = Mathf.Max(1, (i + 1) / 2) * (RowH + RowGap) - RowGap;
            _rows.sizeDelta = new Vector2(contentW, ch);
            _box.SetContentHeight(ch);
            _box.ScrollTop();
        }

        /// <summary>
        /// Builds one clickable card with a card background and a hover layer. The optional CutRow
        /// receives the root and hover layer, so Paint can keep the chosen row lit.
        /// </summary>
        void Row(RectTransform parent, string name, float x, float y, float w, float h,
            Sprite icon, string label, string why, ItemData tipItem, Action act, CutRow cr = null) {
            var row = Ui.TL(parent, name, x, y, w, h);
            Ui.Img(Ui.Stretch(row, "bg"), _card, Color.white).type = Image.Type.Sliced;
            var lit = Ui.Img(Ui.Stretch(row, "hv"), _hover, Color.white);
            lit.type = Image.Type.Sliced;
            lit.enabled = false;
            if (cr != null) { cr.Root = row; cr.Lit = lit; }
            float inset = FootGap;
            // A row with an icon indents its text to 48; a row without one, such as a raise row,
            // uses FootGap.
            if (icon) {
                Ui.Icon(row, "i", icon, Color.white, 0f, .5f, FootGap * .5f, 0f, SecH).preserveAspect = true;
                inset = 48f;
            }
            var style = TextStyles.RowName;
            var legend = TextStyles.Legend;
            // Without a reason the name is centred vertically. With one, the name sits near the
            // top and the reason near the bottom.
            float ny = why == null ? (h - style.Size * 1.3f) * .5f : 5f;
            var t = Ui.Label(row, "n", style, 0f, inset,
                ny + style.Baseline(1.3f), w - inset - 8f, Left);
            t.richText = true;
            t.text = label;
            Kit.OneLine(t);
            // A row with a reason is drawn at 60% alpha. Unless it is a cut row, it gets no hover
            // highlight and no click handler.
            if (why != null) {
                var n = Ui.Label(row, "w", legend, 0f, inset,
                    h - legend.Size * 1.3f + -4f + legend.Baseline(1.3f), w - inset - 8f, Left);
                n.text = Kit.Clean(why);
                n.color = new Color32(255, 138, 106, 255);
                Kit.OneLine(n);
                row.gameObject.AddComponent<CanvasGroup>().alpha = 0.6f;
            }
            var click = Kit.Clicks(row);
            var tip = new Tip();
            click.m_onPointerEnter = delegate(UIInputHandler hh) {
                lit.enabled = why == null || cr != null;
                BridgeTips.Show(row, delegate {
                    if (tipItem == null) return BridgeTips.Text(tip, Kit.Clean(label), why);
                    // The click verb on the tooltip follows the row's kind: "Choose" for cut rows,
                    // "Cut" for gem rows (which have an icon but no CutRow), and "Raise" for rows
                    // with no icon.
                    return why != null ? BridgeTips.Item(tipItem)
                        : BridgeTips.Item(tipItem, BridgeTips.Lmb, icon != null ? cr != null ? "Choose" : "Cut" : "Raise");
                });
            };
            // On exit, only the chosen cut row stays lit.
            click.m_onPointerExit = delegate(UIInputHandler hh) { lit.enabled = cr != null && cr.On; Tooltip.Exit(row); };
            if (why == null || cr != null)
                click.m_onLeftClick = delegate(UIInputHandler hh) {
                    Tooltip.Exit(row); Click.Play(); act();
                };
        }

        // The v71 window: a column of categories down the left, its gems to
        // the right. A gem's tooltip is its stone at its passive rank.
        void BuildCut(float listH) {
            _on = Skin.Sliced(40, Styles.RowOn);
            _catOn = Skin.Sliced(30, Styles.RowOn);
            _catHover = Skin.Sliced(30, Styles.RowHover);

            _cats = Ui.TL(_page, "cats", 0f, HeadH, CatW, listH);
            // The bands belong to the old _cats object, so they are dropped here and NewBand
            // creates fresh ones.
            _bands.Clear();

            // Cut sits in the dialog's footer.
            _cutBtn = new GoldButton(Dlg.Panel, "cut", 200f,
                delegate { CutChosenGem(); }, 50);
            _cutBtn.SetLabel(Kit.Clean(Texts.Get("gem.cut.cut", "Cut")));
            Dlg.LayoutFooter(_cutBtn, FootGap);

            // Without Mutes there is no search field, and Typing stays false.
            if (!WindowGroup.Mutes) return;
            _search = new SearchBox(_page, "search", SearchW, "search");
            _search.Root.anchoredPosition = new Vector2(_w - SearchW, -6f);
            _search.SetPlaceholder(Kit.Clean(
                Texts.Get("gem.cut.search", "Search gems: name, tag, text")));
            _search.Changed += delegate(string s) {
                var pov = _pov();
                // Every change of text goes to PoV's OnTyped, so PoV's own filter does the
                // searching.
                if (pov) _onTyped(pov, s);
            };
            // Submitting calls Escaped, which only acts when Esc went down this frame; submitting
            // with Enter changes nothing.
            _search.Submitted += delegate(string s) { Escaped(); };
            // The name label shrinks so it ends before the search field.
            _name.rectTransform.sizeDelta = new Vector2(
                _w - HeadH - SearchW - FootGap, _name.rectTransform.sizeDelta.y);
        }

        // Esc in the search field: stamp PoV's escFrame so its own Esc does
        // not close the window this frame, then blur the field and clear it.
        void Escaped() {
            // Any other key reaching here leaves both the field and PoV untouched.
            if (!Kit.Pressed(KeyCode.Escape)) return;
            var pov = _pov();
            if (pov) _escFrame(pov) = Time.frameCount;
            _search.Blur();
            if (_search.Text.Length > 0) _search.Clear();
        }

        void Cuts(int rank) {
            var pov = _pov();
            _hint.text = Kit.Clean(ZInput.IsGamepadActive()
                ? Texts.Get("gem.cut.pad2", "A: choose, again: cut    B: close")
                : Texts.Get("gem.cut.keys2", "Click a gem, then Cut. Esc or right-click: close"));
            _hint.rectTransform.sizeDelta = new Vector2(
                _cutBtn.Root.anchoredPosition.x - 28f - FootGap, _hint.rectTransform.sizeDelta.y);
            // The field shows PoV's current query, so it matches PoV's filter after a refill.
            if (_search != null) _search.SetText(_query(pov));
            _cutRows.Clear();
            _heads.Clear();
            // Builds one hidden head per PoV section, in PoV's order, so Layout can index _heads
            // by a cut's Section.
            float cw = (_listW - ColGap) / 2f;
            var secs = _sections(pov);
            string secFmt = Kit.Clean(Texts.Get("gem.cut.section", "For {0}"));
            for (int s = 0; s < secs.Count; s++) {
                var t = _secTarget(secs[s]);
                var head = Ui.TL(_rows, "s" + s, 0f, 0f, _listW, SecH);
                Ui.Icon(head, "i", GemArt.Cut(t), Color.white, 0f, .5f, 2f, 0f, BandH)
                    .preserveAspect = true;
                Kit.RowText(head, SecH, TextStyles.CardLabel,
                    string.Format(secFmt, "<color=" + GemCatalog.Hex(GemCatalog.Colour(t))
                        + ">" + GemCatalog.Name(t) + "</color>"),
                    38f, _listW - 40f);
                head.gameObject.SetActive(false);
                _heads.Add(head);
            }
            // Each row starts at the origin; Layout places it.
            int k = 0;
            foreach (var item in _cuts(pov)) {
                var def = _cutDef(item);
                var row = new CutRow { Cut = item };
                string label = "<color=" + GemCatalog.Hex(GemCatalog.Colour(def)) + ">" + GemCatalog.Name(def) + "</color>";
                // The tooltip shows the gem at the rank LevelOfTier maps the stone's rank to.
                var tipItem = GemItems.ItemOf(new GemInstance {
                    Def = def, Iid = "preview", Rank = _levelOfTier(def, rank), Rev = 2 });
                Row(_rows, "g" + k, 0f, 0f, cw, RowH,
                    GemArt.Cut(def), label, _entryWhy(_cutE(item)), tipItem,
                    delegate { ClickCut(row.Cut); }, row);
                _cutRows.Add(row);
                k++;
            }
            var legend = TextStyles.Legend;
            _none = Ui.Label(_rows, "none", legend, 0f, 0f,
                (SecH - legend.Size * 1.3f) * .5f + legend.Baseline(1.3f), _listW, TextAlignmentOptions.Midline);
            _none.text = Kit.Clean(Texts.Get("gem.cut.none", "No gems match"));
            _none.color = Palette.Ash;
            // The first layout runs right away, so the rows appear before any filter change.
            Layout();
        }

        // Runs once PoV's filter or its locked toggle changed; only v71 has
        // a layout to redo.
        void Filter() {
            _filtered = false;
            if (V71) Layout();
        }

        // Shows the rows PoV's own filter left active, two to a row, with a
        // section head before a section's first row while Suitable is the
        // category, and the empty line when none match.
        void Layout() {
            _filtered = false;
            var pov = _pov();
            if (pov == null || _none == null) return;
            int cat = _cat(pov);
            // Section heads only show in the Suitable category, and only when PoV has any
            // sections.
            bool head = cat == _suitable && _sections(pov).Count > 0;
            float cw = (_listW - ColGap) / 2f;
            float y = 0f;
            bool left = false;
            // Starting at -2 makes the first valid section always count as a change.
            int curSec = -2, n = 0;
            RectTransform firstIn = null, firstOut = null;
            foreach (var h in _heads) h.gameObject.SetActive(false);
            foreach (var row in _cutRows) {
                // A row is shown exactly when PoV's own entry object is active; PoV's filter
                // decides that.
                bool show = _entryGo(_cutE(row.Cut)).activeSelf;
                if (row.Root.gameObject.activeSelf != show) row.Root.gameObject.SetActive(show);
                if (!show) continue;
                if (!firstIn) firstIn = row.Root;
                // Pad focus prefers the first row with no reason, and falls back to the first
                // visible row.
                if (!firstOut && _entryWhy(_cutE(row.Cut)) == null) firstOut = row.Root;
                int sec = _cutSection(row.Cut);
                // A cut whose Section is negative or out of range gets no head and stays in the
                // current run.
                if (head && sec != curSec && sec >= 0 && sec < _heads.Count) {
                    if (left) y += RowH + RowGap;
                    left = false;
                    _heads[sec].gameObject.SetActive(true);
                    _heads[sec].anchoredPosition = new Vector2(0f, -y);
                    y += SecH;
                    curSec = sec;
                }
                row.Root.anchoredPosition = new Vector2(left ? cw + ColGap : 0f, -y);
                if (left) y += RowH + RowGap;
                left = !left;
                n++;
            }
            if (left) y += RowH + RowGap;
            _none.gameObject.SetActive(n == 0);
            // With nothing shown, the height is one head's height, which fits the "No gems match"
            // line.
            float ch = n == 0 ? SecH : y - RowGap;
            _rows.sizeDelta = new Vector2(_listW, ch);
            _box.SetContentHeight(ch);
            _box.ScrollTop();
            Dlg.PadDefault = firstOut ? firstOut : firstIn;
            Bands(pov, cat);
            Paint();
        }

        /// <summary>
        /// Redraws one band per PoV category row, creating bands as needed and hiding any extras.
        /// It also records the locked state the bands were drawn under.
        /// </summary>
        void Bands(GemCutWindow pov, int cat) {
            bool showLocked = _lockDrawn = _lockedShown(pov);
            var rows = _catRows(pov);
            for (int i = 0; i < rows.Count; i++) {
                if (i == _bands.Count) _bands.Add(NewBand(i));
                var b = _bands[i];
                int count = _rowCount(rows[i]);
                b.C = _rowC(rows[i]);
                b.On = b.C == cat;
                b.Bg.sprite = b.On ? _catOn : _catHover;
                b.Bg.enabled = b.On;
                // While locked gems are shown, every category except Suitable is dimmed to 0.45.
                b.Dim.alpha = !showLocked || b.C == _suitable ? 1f : 0.45f;
                // CatName takes the category as PoV's own enum, boxed.
                _catArg[0] = Enum.ToObject(_catType, b.C);
                b.Name.text = Kit.Clean((string)_catName.Invoke(null, _catArg));
                // The shared argument array is cleared after the call so it holds no boxed value.
                _catArg[0] = null;
                // A category with no gems is greyed; otherwise it takes back the colour
                // Kit.RowText gave it.
                b.Name.color = count > 0 ? b.Ink : Palette.Ash;
                b.Count.text = count.ToString();
                if (!b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(true);
            }
            for (int i = rows.Count; i < _bands.Count; i++)
                if (_bands[i].Root.gameObject.activeSelf) _bands[i].Root.gameObject.SetActive(false);
        }

        // One category band: its name on the left, its count on the right.
        CatBand NewBand(int k) {
            var b = new CatBand();
            var style = TextStyles.StatLabel;
            float pad = 10f;
            UIInputHandler click;
            // Band k sits k × 32 down the column: 30 px of band and a 2 px gap.
            b.Root = Kit.Band(_cats, k * BandStep, CatW, BandH, _catOn, _catHover, false, false, null, out click);
            b.Bg = b.Root.Find("bg").GetComponent<Image>();
            b.Dim = b.Root.GetComponent<CanvasGroup>();
            click.m_onPointerExit =
                delegate(UIInputHandler x) { b.Bg.enabled = b.On; };
            click.m_onLeftClick =
                delegate(UIInputHandler x) { PickCat(b.C); };
            Kit.RowText(b.Root, BandH, style, "", pad, 120f);
            Kit.RowText(b.Root, BandH, style, "", 130f, 36f, TextAlignmentOptions.MidlineRight, Palette.Ash);
            var texts = b.Root.GetComponentsInChildren<TextMeshProUGUI>(true);
            // The name and count are found by child order: the first RowText is the name, the
            // second the count.
            b.Name = texts[0];
            b.Count = texts[1];
            b.Ink = b.Name.color;
            return b;
        }

        // Runs PoV's own Pick for the category.
        void PickCat(int c) {
            var pov = _pov();
            if (!pov) return;
            LanlaNia.Core.Click.Play();
            _catArg[0] = Enum.ToObject(_catType, c);
            // Runs PoV's Pick for the category. When ApplyFilter is patched, its postfix sets
            // _filtered, and the next tick redoes the layout.
            _pick.Invoke(pov, _catArg);
            _catArg[0] = null;
        }

        // With the pad, pressing the row that is already chosen cuts it;
        // otherwise the row is chosen through PoV's own Choose.
        void ClickCut(object cut) {
            var pov = _pov();
            if (!pov) return;
            // The cut only happens with the pad active, no left mouse button released this frame,
            // and the same Cut already chosen. Everything else chooses through PoV's Choose.
            if (LanlaNia.Core.Pad.On && !Input.GetMouseButtonUp(0) && _chosen(pov) == cut)
                CutChosenGem();
            else { _one[0] = cut; _choose.Invoke(pov, _one); _one[0] = null; }
            Paint();
        }

        // The Cut button: cuts the blank into the chosen gem and closes the
        // window when that succeeds.
        void CutChosenGem() {
            var pov = _pov();
            var chosen = pov ? _chosen(pov) : null;
            var blank = pov ? _blank(pov) : null;
            if (chosen != null && blank != null
                && GemCut.Cut(blank, _cutDef(chosen)) == null) GemCutWindow.Close();
        }

        /// <summary>
        /// Lights exactly the row whose Cut is PoV's chosen one, and only touches rows whose state
        /// changed.
        /// </summary>
        void Paint() {
            var pov = _pov();
            var chosen = pov ? _chosen(pov) : null;
            foreach (var row in _cutRows) {
                bool on = row.Cut == chosen;
                if (row.On != on) { row.On = on; row.Lit.sprite = on ? _on : _hover; row.Lit.enabled = on; }
            }
            if (_cutBtn != null) _cutBtn.SetEnabled(chosen != null);
        }

        RectTransform _page, _rows, _raise;
        ScrollBox _box;
        Slot _slot;
        TextMeshProUGUI _name, _raiseLabel, _hint;
        Sprite _card, _hover;
        float _w, _h, _listW;
        ItemData _shownBlank;          // the blank stone the panel is showing

        // v71 cutting
        const float CatW        = 176f;
        const float BandH       = 30f;   // a category band's height
        const float BandStep    = 32f;   // a band and the gap under it
        const float SecH        = 34f;   // a section head's height
        const float SearchW     = 300f;
        GoldButton _cutBtn;
        SearchBox _search;
        RectTransform _cats;
        TextMeshProUGUI _none;
        Sprite _on, _catOn, _catHover;
        /// <summary>
        /// Compared with PoV's lockedShown in TickOpen; a difference triggers a relayout.
        /// </summary>
        bool _lockDrawn;                // what the cats were last drawn under
        /// <summary>
        /// Points PoV at our scroll box only while the dialog is wanted, shown and built.
        /// </summary>
        static readonly Action ListAt = () => {
            if (It.Want && It.Dlg != null && It.Dlg.Shown && (object)It._box != null)
                _ringAt = It._box.Root;
        };
        static readonly Action CutAt = () => {
            if (It.Want && It.Dlg != null && It.Dlg.Shown && (object)It._cutBtn != null)
                _ringAt = It._cutBtn.Root;
        };
        /// <summary>
        /// Does nothing unless PoV's window is open. Otherwise it hides PoV's root, empties its
        /// entries, marks the dialog wanted, and asks TickOpen to rebuild, remembering the frame.
        /// </summary>
        static readonly Action Filled = () => {
            if (!GemCutWindow.IsOpen) return;
            It._hidden.Hide(_root(_pov()).transform, false);
            ClearEntries();
            It.Want = true;
            It._dirty = true;
            It._filledFrame = Time.frameCount;
        };
        /// <summary>
        /// Empties PoV's entries again and asks TickOpen to redo the layout.
        /// </summary>
        static readonly Action Filtered = () => {
            ClearEntries();
            It._filtered = true;
        };
        readonly List<CutRow> _cutRows = new List<CutRow>();
        readonly List<CatBand> _bands = new List<CatBand>();
        readonly List<RectTransform> _heads = new List<RectTransform>();
        // Reused argument arrays for the reflected calls.
        readonly object[] _one = new object[1];
        readonly object[] _catArg = new object[1];
        /// <summary>
        /// Links one drawn row to PoV's Cut entry. On tracks whether it is PoV's chosen cut, so
        /// Paint only touches rows that changed.
        /// </summary>
        sealed class CutRow {
            public object Cut;      // PoV's Cut entry
            public RectTransform Root;
            public Image Lit;
            public bool On;
        }
        /// <summary>
        /// One drawn category. C is PoV's category as an int, and On says whether it is PoV's
        /// current one.
        /// </summary>
        sealed class CatBand {
            public RectTransform Root;
            public Image Bg;
            public CanvasGroup Dim;
            public TextMeshProUGUI Name, Count;
            public Color Ink;
            public int C;
            public bool On;
        }
    }
}

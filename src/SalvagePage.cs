/*
 * Draw runs every frame. It lights the tab, advances a pending salvage and follows the tab strip's
 * layout. Then, when dirty or every 0.2 seconds, it asks SalvageTab for the salvageable items and
 * their recipes. The left rows are rebuilt only when that list or the selection changes; the right
 * side is refilled on every refresh from the selection, its gains and its cost. A press works the
 * item at once, or, when SalvageTab.Rune is on, starts a half-second fill that Busy completes.
 * Released cancels any fill and clears SalvageTab.PageView.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanlaNia.Components.Ui;

namespace LanlaNia.PovSkills
{
    // The salvage page: a selectable list on the left, the selected
    // thing on the right with what it yields, what it asks, and the
    // one button.
    internal sealed class SalvagePage : ICraftPage
    {
        /// <summary>
        /// Pixel sizes: the list's width and row height, and the band under the detail that holds
        /// the cost line and the button.
        /// </summary>
        private const float ListW   = 400f;
        private const float RowH    = 40f;
        private const float BottomH = 114f;
        private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
        private const TextAlignmentOptions Mid  = TextAlignmentOptions.Top;

        // What may be salvaged now, rebuilt when marked dirty or
        // on the poll, not every frame.
        private readonly List<global::Recipe>        _recipes = new List<global::Recipe>();
        /// <summary>
        /// _found is filled alongside _recipes, and Side reads _recipes at an item's index in
        /// _found. _items is the copy the rows were built from.
        /// </summary>
        private readonly List<global::ItemDrop.ItemData> _found = new List<global::ItemDrop.ItemData>();
        private readonly List<global::ItemDrop.ItemData> _items = new List<global::ItemDrop.ItemData>();
        private readonly List<bool>                  _can    = new List<bool>();
        private readonly Dictionary<global::ItemDrop.ItemData, string> _why =
            new Dictionary<global::ItemDrop.ItemData, string>();

        private readonly CraftHost.TabLight _light = new CraftHost.TabLight();
        private readonly CraftView _view;
        private readonly RectTransform _panel, _root, _divider, _side, _rows;
        private readonly float _w;

        private readonly ScrollBox _box;
        private readonly Slot _slot;
        private readonly TextMeshProUGUI _name, _gives, _ask, _empty;
        private readonly GoldButton _button;
        private readonly List<ReqChip> _chips = new List<ReqChip>();

        private readonly Sprite _rowOn, _rowHover;
        private bool _built;
        private float _h, _top, _next;
        /// <summary>
        /// _builtSel is the selection the rows were drawn with, so a new selection rebuilds them to
        /// move the highlight.
        /// </summary>
        private global::ItemDrop.ItemData _sel;
        private global::ItemDrop.ItemData _builtSel;

        // The last thing the detail was dressed for, so the slot
        // is not set again every frame.
        private global::ItemDrop.ItemData _slotItem;

        // What is being worked while the button fills.
        private global::ItemDrop.ItemData _busyItem;
        /// <summary>
        /// The unscaled time the fill began, or -1 while idle; every busy check tests _busyFrom
        /// &gt;= 0.
        /// </summary>
        private float _busyFrom = -1f;

        /// <summary>
        /// Reused on each refresh; each pair is a yielded item prefab and its amount, as passed to
        /// the chips.
        /// </summary>
        private readonly List<System.Collections.Generic.KeyValuePair<
            global::ItemDrop, int>> _gains =
                new List<System.Collections.Generic.KeyValuePair<global::ItemDrop, int>>();

        // First frame always.
        private bool _dirty = true;
        private const float Delay = 0.5f;

        internal SalvagePage(CraftView view, CraftCover cover)
        {
            // _w is the panel's width less 44, which matches the 22 inset Layout gives the root on
            // each side.
            _view = view; _panel = view.Panel; _w = _panel.sizeDelta.x - 44f;
            _root = cover.Root;
            _rowOn    = Theme.Skin.Sliced(40, Theme.Styles.RowOn, -1);
            _rowHover = Theme.Skin.Sliced(40, Theme.Styles.RowHover, -1);

            _box   = new ScrollBox(_root, "list", ListW, 100f, 96f);
            _rows  = TL(_box.Content, "rows", 0f, 0f, ListW, 0f);
            _empty = Wrapped(Label(_root, "empty", Theme.TextStyles.Legend, 0f, 10f,
                10f + Theme.TextStyles.Legend.Baseline(1.3f), 380f, Left), 380f);
            _empty.color = Palette.Ash;

            _divider = TL(_root, "div", 418f, 0f, 1f, 100f);
            Img(_divider, null, Palette.BrassLine14);
            // The list ends at 400, the divider sits at 418 and the side starts at 437. Example: a
            // 1000-wide panel gives _w 956, a side 519 wide, and the 64-wide slot at x (519 - 64)
            // / 2 = 227.5.
            float sideX = 437f;
            float sideW = _w - sideX;
            _side  = TL(_root, "side", sideX, 0f, sideW, 100f);
            _slot  = new Slot(_side, "item", (sideW - 64f) * 0.5f, 6f, 64, 40, null, false);

            float textX = 0f;

            TextStyle name = TextStyles.Heading;
            TextStyle body = TextStyles.CardLabel;
            float nameTop  = 84f;
            float lineTop  = 124f;
            _name  = Label(_side, "name", name, textX, 0f,
                nameTop + name.Baseline(1.3f), sideW, Mid);
            Kit.OneLine(_name);
            _gives = Label(_side, "gives", body, textX, 0f,
                lineTop + body.Baseline(1.3f), sideW, Left);

            RectTransform bottom = BL(_side, "bottom", 0f, 0f, sideW, BottomH);

            // The cost line, above the button.
            TextStyle hint = TextStyle.Body(14f, Alerts.RedTint);
            _ask = Wrapped(Label(bottom, "ask", hint, textX, 0f,
                hint.Baseline(1.3f), sideW, Mid), sideW);

            // Placed 64 below the top of the bottom band, under the cost line.
            _button = new GoldButton(bottom, "go", sideW, Press, 50, false, null);
            _button.Root.anchoredPosition = new Vector2(textX, -64f);
        }

        // A wrapping label of a fixed width and height.
        private static TextMeshProUGUI Wrapped(TextMeshProUGUI label, float w)
        {
            // The height is fixed at 64, so longer text wraps into that box.
            label.textWrappingMode = TextWrappingModes.Normal;
            label.rectTransform.sizeDelta = new Vector2(w, 64f);
            return label;
        }

        private void Press()
        {
            // A second press while one is filling cancels it.
            if (_busyFrom >= 0f) { StopBusy(); return; }

            // With no selection or no local player, a press does nothing.
            Player player = Player.m_localPlayer;
            if (_sel == null || !player) return;

            // Without runes it is worked at once; with them the
            // button fills first.
            if (!SalvageTab.Rune)
            {
                SalvageTab.Work(player, _sel);
                // Dirty makes the next Draw reread the list at once, not after the poll.
                _dirty = true;
                return;
            }
            // Only the start is recorded here. Busy, called from Draw, finishes the fill, and
            // _busyItem pins what was pressed so a change of selection can be noticed.
            _busyFrom = UnityEngine.Time.unscaledTime;
            _busyItem = _sel;
            _dirty = true;
        }

        private void StopBusy()
        {
            _busyFrom = -1f;
            _button.SetProgress(-1f);
            // StopBusy also ends a finished fill, so dirty makes the list reread after the item is
            // worked.
            _dirty = true;
        }

        private void Busy()
        {
            if (_busyFrom < 0f) return;

            // f runs from 0 to 1 over half a second; 0.3 s after the press, f is 0.6 and that is
            // what SetProgress gets.
            float f = (UnityEngine.Time.unscaledTime - _busyFrom) / Delay;

            // Choosing something else abandons it.
            if (_sel != _busyItem) { StopBusy(); return; }

            if (f < 1f) { _button.SetProgress(f); return; }

            // The item is held before StopBusy clears the busy state, and the state is idle again
            // before Work runs.
            global::ItemDrop.ItemData item = _busyItem;
            StopBusy();
            Player player = Player.m_localPlayer;
            if (player) SalvageTab.Work(player, item);
        }

        public float Fit { get { return 0f; } }

        public void Released()
        {
            // Leaving the page cancels a fill, so nothing is worked while the page is not drawn.
            if (_busyFrom >= 0f) StopBusy();
            _light.Off();
            SalvageTab.PageView = null;
        }

        public void Dropped() { _light.Drop(); }

        public void Draw()
        {
            // Set on every Draw and cleared by Released, so it names this view only while the page
            // is shown.
            SalvageTab.PageView = _view;

            _light.Light(_view, SalvageTab.TabIndex(_view));
            Busy();

            _box.Tick(_root);

            // Below the station tabs, not just the title.
            float top = CraftHost.TabTop(_view);

            // Height left below the tabs, less 22 at the foot.
            float h   = _panel.sizeDelta.y - top - 22f;
            // Layout runs only when the tab top or the height has moved.
            if (top != _top || h != _h) Layout(top, h);

            // Without a dirty mark, the list is reread at most every 0.2 seconds of unscaled time.
            if (!_dirty && UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 0.2f;
            _dirty = false;

            Player player = Player.m_localPlayer;
            _recipes.Clear();
            _found.Clear(); _can.Clear(); _why.Clear();
            SalvageTab.Self.List(player, _recipes, _found, _can, _why);

            // The selection is kept while it is still listed; otherwise the first item is chosen,
            // or null when the list is empty.
            if (_sel == null || _found.IndexOf(_sel) < 0)
                _sel = _found.Count > 0 ? _found[0] : null;

            // The rows are only remade when the list or the
            // selection changed.
            if (!_built || _sel != _builtSel || !Same(_found, _items)) Rebuild();

            Side();
        }

        /// <summary>
        /// Compares by reference and in order, so a reordered list counts as a change.
        /// </summary>
        private static bool Same(List<global::ItemDrop.ItemData> a, List<global::ItemDrop.ItemData> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private void Layout(float top, float h)
        {
            _top = top; _h = h;
            _root.anchoredPosition = new Vector2(22f, -top);
            _root.sizeDelta = new Vector2(_w, h);
            _box.Place(0f, 0f, ListW, h, 8f);
            _divider.sizeDelta = new Vector2(1f, h);
            _side.sizeDelta    = new Vector2(_side.sizeDelta.x, h);
        }

        // The rows, made once per list.
        private void Rebuild()
        {
            _built = true; _builtSel = _sel;

            // A copy, not the station's own list, so comparing it
            // next time round is comparing this time round.
            _items.Clear();
            _items.AddRange(_found);

            // Destroy is deferred to the end of the frame, so the old rows still count as children
            // during this loop.
            for (int i = _rows.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);

            float y = 0f;
            foreach (global::ItemDrop.ItemData item in _items)
            {
                global::ItemDrop.ItemData it = item;
                UIInputHandler ui;
                // Clicking a row only sets the selection and marks dirty; the next Draw's rebuild
                // moves the highlight.
                RectTransform row = Kit.Band(_rows, y, ListW, RowH, _rowOn, _rowHover,
                    true, it == _sel, () => { _sel = it; _dirty = true; }, out ui);
                BridgeTips.Bind(ui, row, () => LanlaNia.Inv.Tips.ForItem(it, 1, false, 0));

                // 28, matching the inventory's own list rows.
                Icon(row, "i", it.GetIcon(), UnityEngine.Color.white, 0f, 0.5f,
                    10f, 0f, 28f).preserveAspect = true;
                Kit.RowText(row, RowH, TextStyles.RowName, Loc.Item(it.m_shared.m_name),
                    48f, 342f, Left, null);

                // The selected row becomes the pad's default target.
                if (it == _sel) CraftHost.PadDefault = row;

                y += RowH;
            }

            // Example: 5 items give rows 200 high and a scroll content 204 high.
            _rows.sizeDelta = new Vector2(ListW, y);
            _box.SetContentHeight(y + 4f);

            bool none = _items.Count == 0;
            // The empty label is shown only when the list has no items.
            if (none) _empty.text = SalvageTab.Word("PageEmpty");
            if (_empty.gameObject.activeSelf != none) _empty.gameObject.SetActive(none);
        }

        private void Side()
        {
            // i indexes _found, and through it _recipes, for the gains lookup.
            int i = _sel == null ? -1 : _found.IndexOf(_sel);
            bool any = i >= 0;

            // The slot is only set again when the selection changes.
            if (_sel != _slotItem)
            {
                _slotItem = _sel;
                if (any) _slot.Set(_sel);
                else     _slot.Clear();
            }
            _name.text = any ? Loc.Item(_sel.m_shared.m_name) : "";
            _gives.text = any ? SalvageTab.Word("RecycleGives") : "";

            _gains.Clear();
            if (any) SalvageTab.Self.Gains(_sel, _recipes[i], _gains);

            // Chips stack down from 152, each one chip height plus 6 below the last; chips left
            // over from a longer earlier list are hidden, not destroyed.
            const float ChipsTop = 152f;
            float y = ChipsTop; float sideW = _side.sizeDelta.x;
            for (int c = 0; c < _gains.Count; c++)
            {
                if (c == _chips.Count)
                {
                    ReqChip made = new ReqChip(_side, "chip" + c, false, false);
                    made.Stretch(sideW);
                    _chips.Add(made);
                }

                ReqChip chip = _chips[c];
                chip.Show(true);
                global::ItemDrop.ItemData gain = _gains[c].Key.m_itemData;

                chip.Gain(gain.GetIcon(), gain.m_shared.m_name, _gains[c].Value);
                chip.Root.anchoredPosition = new Vector2(0f, -y);
                y += chip.H + 6f;
            }
            for (int c = _gains.Count; c < _chips.Count; c++) _chips[c].Show(false);

            // A cost is only looked up when SalvageTab.Rune is on; otherwise it stays 0 and the
            // cost line is blank.
            int cost = any && SalvageTab.Rune ? SalvageTab.Sigils(_sel) : 0;

            _ask.text = cost > 0
                ? SalvageTab.Word("RecycleAsk")
                : "";

            // The button is enabled whenever something is selected, and its label shows whether a
            // fill is running.
            _button.SetEnabled(any);
            _button.SetLabel(SalvageTab.Word(_busyFrom >= 0f ? "RecyclingNow" : "RecycleBtn"));
        }
    }
}

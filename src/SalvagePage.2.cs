/*
 * Runs the salvage page of a craft view. Each Draw relists salvageable items through
 * SalvageTab.Self.List, at most every 0.2 s unless _dirty is set. It rebuilds the left rows only
 * when that list or the selection changes, and refreshes the right pane every time. Row clicks and
 * button presses set _dirty to force the next relist. When SalvageTab.Rune is set, a press starts
 * a half-second timer that Draw advances through Busy and that salvages only if the selection is
 * unchanged. Released cancels that timer and clears SalvageTab.PageView.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // Two panes: the list on the left, the chosen item and what it breaks into on
    // the right. The page keeps its own rows and only rebuilds them when the list
    // or the selection changes.
    internal sealed class SalvagePage : ICraftPage
    {
        private const float ListW = 400f;
        private const float RowH = 40f;
        private const float BottomH = 114f;
        private const TextAlignmentOptions Left = TextAlignmentOptions.Left;
        private const TextAlignmentOptions Mid = TextAlignmentOptions.Center;

        private readonly CraftView _view;
        private readonly RectTransform _panel;
        private readonly RectTransform _root;
        private readonly RectTransform _divider;
        private readonly RectTransform _side;
        private readonly RectTransform _rows;
        private readonly float _w;
        private readonly ScrollBox _box;
        private readonly Slot _slot;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _gives;
        private readonly TextMeshProUGUI _ask;
        private readonly TextMeshProUGUI _empty;
        private readonly GoldButton _button;
        private readonly Sprite _rowOn;
        private readonly Sprite _rowHover;
        private bool _built;
        private float _h;
        private float _top;
        private float _next;
        /// <summary>
        /// Starts true so the first Draw lists and builds even though _next is still zero.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// _sel is the current choice, _builtSel the choice the rows were drawn for, and _slotItem
        /// the item last placed in the slot, so Slot.Set runs only on change.
        /// </summary>
        private ItemDrop.ItemData _sel;
        private ItemDrop.ItemData _builtSel;
        private ItemDrop.ItemData _slotItem;
        private readonly CraftHost.TabLight _light = new CraftHost.TabLight();
        private readonly List<ReqChip> _chips = new List<ReqChip>();
        private readonly List<Recipe> _recipes = new List<Recipe>();
        private readonly List<ItemDrop.ItemData> _found = new List<ItemDrop.ItemData>();
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
        private readonly List<bool> _can = new List<bool>();
        private readonly Dictionary<ItemDrop.ItemData, string> _why =
            new Dictionary<ItemDrop.ItemData, string>();
        private readonly List<KeyValuePair<ItemDrop, int>> _gains =
            new List<KeyValuePair<ItemDrop, int>>();
        private const float Delay = .5f;
        /// <summary>
        /// A negative value means no salvage is pending; otherwise it holds the unscaled time the
        /// press happened.
        /// </summary>
        private float _busyFrom = -1f;
        private ItemDrop.ItemData _busyItem;

        internal SalvagePage(CraftView view, CraftCover cover)
        {
            _view = view;
            _panel = view.Panel;
            // Leaves 22 units on each side of the panel; Layout places _root at x 22 to match.
            _w = _panel.sizeDelta.x - 44f;
            _root = cover.Root;
            _rowOn = Skin.Sliced(40, Styles.RowOn);
            _rowHover = Skin.Sliced(40, Styles.RowHover);
            _box = new ScrollBox(_root, "list", ListW, 100f);
            _rows = Ui.TL(_box.Content, "rows", 0f, 0f, ListW, 0f);
            TextStyle legend = TextStyles.Legend;
            _empty = Wrapped(Ui.Label(_root, "empty", legend, 0f, 10f, 10f + legend.Baseline(1.3f), 380f, Left), 380f);
            _empty.color = Palette.Ash;
            _divider = Ui.TL(_root, "div", 418f, 0f, 1f, 100f);
            Ui.Img(_divider, null, Palette.BrassLine14);
            float sideX = 437f;
            float sw = _w - sideX;
            _side = Ui.TL(_root, "side", sideX, 0f, sw, 100f);
            // Centres the 64-wide slot: with sw 300 it sits at x 118.
            _slot = new Slot(_side, "item", (sw - 64f) * .5f, 6f, 64, 40, null, false);
            TextStyle nameStyle = TextStyles.Heading;
            _name = Ui.Label(_side, "name", nameStyle, 0f, 0f, 84f + nameStyle.Baseline(1.3f), sw, Mid);
            Kit.OneLine(_name);
            TextStyle givesStyle = TextStyles.CardLabel;
            _gives = Ui.Label(_side, "gives", givesStyle, 0f, 0f, 124f + givesStyle.Baseline(1.3f), sw, Left);
            RectTransform bottom = Ui.BL(_side, "bottom", 0f, 0f, sw, BottomH);
            TextStyle askStyle = TextStyle.Body(14f, Alerts.RedTint);
            _ask = Wrapped(Ui.Label(bottom, "ask", askStyle, 0f, 0f, askStyle.Baseline(1.3f), sw, Mid), sw);
            _button = new GoldButton(bottom, "go", sw, delegate { Press(); });
            _button.Root.anchoredPosition = new Vector2(0f, -64f);
        }

        private static TextMeshProUGUI Wrapped(TextMeshProUGUI label, float w)
        {
            label.textWrappingMode = TextWrappingModes.Normal;
            // Both wrapped labels get BottomH minus 50, so 64 units of height.
            label.rectTransform.sizeDelta = new Vector2(w, BottomH - 50f);
            return label;
        }

        private void Press()
        {
            // A second press while a salvage is pending cancels it instead of queuing another.
            if (_busyFrom >= 0f) { StopBusy(); return; }
            Player local = Player.m_localPlayer;
            if (_sel == null || !local) return;
            // Without Rune the salvage happens at once, and _dirty makes the next Draw relist.
            if (!SalvageTab.Rune) { SalvageTab.Work(local, _sel); _dirty = true; return; }
            _busyFrom = Time.unscaledTime;
            _busyItem = _sel;
            _dirty = true;
        }

        private void StopBusy()
        {
            _busyFrom = -1f;
            _button.SetProgress(-1f);
            _dirty = true;
        }

        private void Busy()
        {
            if (_busyFrom < 0f) return;
            // Fraction of the delay elapsed: 0.25 s after the press gives 0.5, which fills the
            // button half way.
            float r = (Time.unscaledTime - _busyFrom) / Delay;
            // Switching selection cancels the pending salvage, so it never applies to a different
            // item.
            if (_sel != _busyItem) { StopBusy(); return; }
            if (r < 1f) { _button.SetProgress(r); return; }
            ItemDrop.ItemData item = _busyItem;
            // The button resets and the page is marked dirty before the work runs, so the next
            // Draw shows the result.
            StopBusy();
            Player local = Player.m_localPlayer;
            if (local) SalvageTab.Work(local, item);
        }

        public float Fit { get { return 0f; } }

        public void Released()
        {
            if (_busyFrom >= 0f) StopBusy();
            _light.Off();
            SalvageTab.PageView = null;
        }

        public void Dropped() { _light.Drop(); }

        public void Draw()
        {
            SalvageTab.PageView = _view;
            _light.Light(_view, SalvageTab.TabIndex(_view));
            Busy();
            _box.Tick(_root);
            float top = CraftHost.TabTop(_view);
            // Height below the tab strip, keeping a 22-unit bottom margin.
            float h = _panel.sizeDelta.y - top - 22f;
            // Layout only reruns when the tab top or available height actually changed.
            if (top != _top || h != _h) Layout(top, h);
            // Throttle: a relist at time 10.0 sets _next to 10.2, and later draws before that
            // return here unless something set _dirty.
            if (!_dirty && Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + .2f;
            _dirty = false;
            Player local = Player.m_localPlayer;
            // List fills _recipes and _found side by side, so an index into _found also picks that
            // item's recipe in Side.
            _recipes.Clear(); _found.Clear(); _can.Clear(); _why.Clear();
            SalvageTab.Self.List(local, _recipes, _found, _can, _why);
            // Keeps the selection while it is still listed; otherwise falls back to the first
            // item, or null when nothing is listed.
            if (_sel == null || _found.IndexOf(_sel) < 0) _sel = _found.Count > 0 ? _found[0] : null;
            if (!_built || _sel != _builtSel || !Same(_found, _items)) Rebuild();
            Side();
        }

        /// <summary>
        /// Compares by reference and position, so the same items in a new order still count as a
        /// change and force a rebuild.
        /// </summary>
        private static bool Same(List<ItemDrop.ItemData> a, List<ItemDrop.ItemData> b)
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
            _side.sizeDelta = new Vector2(_side.sizeDelta.x, h);
        }

        private void Rebuild()
        {
            _built = true;
            _builtSel = _sel;
            _items.Clear();
            _items.AddRange(_found);
            // Iterates backwards over the children; Unity destroys them at the end of the frame,
            // so the new rows are added alongside them for this frame.
            for (int i = _rows.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);
            float y = 0f;
            foreach (ItemDrop.ItemData item in _items)
            {
                // A per-iteration copy, so each row's click and tooltip delegates capture their
                // own item.
                ItemDrop.ItemData keep = item;
                // Clicking a row only records the choice and sets _dirty; the next Draw sees a new
                // _sel and rebuilds the rows to move the highlight.
                RectTransform row = Kit.Band(_rows, y, ListW, RowH, _rowOn, _rowHover, true, keep == _sel,
                    delegate { _sel = keep; _dirty = true; }, out UIInputHandler input);
                BridgeTips.Bind(input, row, delegate { return Tips.ForItem(keep, 1, false, 0); });
                Image icon = Ui.Icon(row, "i", item.GetIcon(), Color.white, 0f, .5f, 10f, 0f, 28f);
                icon.preserveAspect = true;
                Kit.RowText(row, RowH, TextStyles.RowName, Loc.Item(item.m_shared.m_name), 48f, 342f, Left);
                // Records the selected row as CraftHost.PadDefault.
                if (keep == _sel) CraftHost.PadDefault = row;
                y += RowH;
            }
            _rows.sizeDelta = new Vector2(ListW, y);
            // Adds 4 units of slack below the last row.
            _box.SetContentHeight(y + 4f);
            bool empty = _items.Count == 0;
            if (empty) _empty.text = SalvageTab.Word("PageEmpty");
            if (_empty.gameObject.activeSelf != empty) _empty.gameObject.SetActive(empty);
        }

        private void Side()
        {
            // idx also indexes _recipes, which are parallel to _found; -1 blanks the pane.
            int idx = _sel == null ? -1 : _found.IndexOf(_sel);
            bool on = idx >= 0;
            if (_sel != _slotItem)
            {
                _slotItem = _sel;
                if (on) _slot.Set(_sel); else _slot.Clear();
            }
            _name.text = on ? Loc.Item(_sel.m_shared.m_name) : "";
            _gives.text = on ? SalvageTab.Word("RecycleGives") : "";
            _gains.Clear();
            // Gains fills _gains with the yield of the selected item's recipe.
            if (on) SalvageTab.Self.Gains(_sel, _recipes[idx], _gains);
            float sw = _side.sizeDelta.x;
            float chipY = 152f;
            for (int i = 0; i < _gains.Count; i++)
            {
                // Chips are pooled: one is created only when the list grows past the pool. Surplus
                // chips are hidden below rather than destroyed.
                if (i == _chips.Count)
                {
                    ReqChip fresh = new ReqChip(_side, "chip" + i, false, false);
                    fresh.Stretch(sw);
                    _chips.Add(fresh);
                }
                ReqChip chip = _chips[i];
                chip.Show(true);
                ItemDrop.ItemData data = _gains[i].Key.m_itemData;
                chip.Gain(data.GetIcon(), data.m_shared.m_name, _gains[i].Value);
                chip.Root.anchoredPosition = new Vector2(0f, -chipY);
                // Stacks chips downward from y 152 with a 6-unit gap, each taking its own height.
                chipY += chip.H + 6f;
            }
            for (int i = _gains.Count; i < _chips.Count; i++) _chips[i].Show(false);
            // The red notice appears only in Rune mode, and only when Sigils reports a positive
            // count for the item.
            int sigils = on && SalvageTab.Rune ? SalvageTab.Sigils(_sel) : 0;
            _ask.text = sigils > 0 ? SalvageTab.Word("RecycleAsk") : "";
            _button.SetEnabled(on);
            // The label shows the in-progress wording while a press is pending.
            _button.SetLabel(SalvageTab.Word(_busyFrom >= 0f ? "RecyclingNow" : "RecycleBtn"));
        }
    }
}

/*
 * Builds and runs the loot filter page as two layers under one root, the group cards and an item
 * picker, with only one of them active at a time. The constructor builds the fixed widgets once.
 * Tick is driven from outside every frame; it rebuilds the cards when _dirty is set and the picker
 * grid when _pickDirty is set. Clicks and the filter's Changed event only set those flags, so
 * their effect appears on the next tick. A card's plus slot opens the picker for that group,
 * picker clicks reassign items and redraw the picker, and closing the picker marks the cards for a
 * rebuild.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

// The Skills window's loot filter page. Everything it shows is read from
// PassiveTree.LootFilter; everything it does is a call into it, and the
// filter's own PassiveTree.LootFilter.Changed event tells it when to look again.
namespace LanlaNia.PovSkills {

    /// <summary>
    /// One instance per dialog. _main and _pick are siblings that both fill _root, and OpenPicker
    /// and ClosePicker swap which one is active.
    /// </summary>
    internal sealed class LootPage {
        // 44 px cells, 50 px advance
        const float HeadH = 44f;
        /// <summary>
        /// Height of a card's header area (title and note). Item cells start at this offset inside
        /// each card.
        /// </summary>
        const float CardTop = 68f;   // rows start below it
        const float Cell = 44f;
        /// <summary>
        /// A cell plus a 6 px gap. The per-row counts in Refill add the 6 back so the last cell in
        /// a row needs no trailing gap.
        /// </summary>
        const float Step = 50f;

        const TMPro.TextAlignmentOptions Left = TMPro.TextAlignmentOptions.TopLeft;
        const TMPro.TextAlignmentOptions Right = TMPro.TextAlignmentOptions.TopRight;

        readonly RectTransform _root;   // the page, filling the body like the other two
        readonly RectTransform _main;   // master + groups
        readonly RectTransform _pick;   // item picker
        readonly RectTransform _cards;
        readonly RectTransform _heads;
        readonly float _w, _h;
        readonly ScrollBox _box, _grid;
        /// <summary>
        /// Shows a master volume value on the slider and percentage without writing it back. Refill
        /// uses this to mirror PassiveTree.LootFilter.Master.
        /// </summary>
        readonly Action<float> _master;     // Action<float> show
        readonly SwitchBox _on;
        /// <summary>
        /// Every SwitchBox on the page, so Tick can tick them. The master switch stays for the
        /// page's life, and the card switches are replaced on each Refill.
        /// </summary>
        readonly List<SwitchBox> _switches = new List<SwitchBox>();
        readonly TMPro.TextMeshProUGUI _pickTitle;
        readonly SearchBox _search;
        /// <summary>
        /// Filled once, on the first OpenPicker, then filtered by FillPicker on every search
        /// change.
        /// </summary>
        readonly List<Entry> _catalog = new List<Entry>();
        /// <summary>
        /// Pool of picker tiles. It only grows; tiles past the current result count are hidden
        /// rather than destroyed.
        /// </summary>
        readonly List<PickSlot> _slots = new List<PickSlot>();
        readonly Tip _onTip = new Tip();
        /// <summary>
        /// Built once in the constructor and shared by every card and tile.
        /// </summary>
        readonly Sprite _card, _slotBg, _slotOn;
        /// <summary>
        /// The group that picker clicks assign items to. Set by OpenPicker.
        /// </summary>
        PassiveTree.LootFilter.Group _pickFor;
        /// <summary>
        /// _dirty starts true, so the first Tick fills the cards.
        /// </summary>
        bool _dirty = true, _pickDirty;

        /// <summary>
        /// True only while the most recent page still exists, its picker is shown and the search
        /// box has focus. Being static, it can be queried without a page reference. The Unity bool
        /// check on _root turns false once the page is destroyed.
        /// </summary>
        internal static bool Typing => _current != null && _current._root
            && _current._pick.gameObject.activeInHierarchy && _current._search.Focused;
        static LootPage _current;

        internal LootPage(Dialog dlg) {
            _w = dlg.InnerW;
            _h = dlg.ContentH;
            _root = Ui.TL(dlg.Panel, "page", 28f, dlg.ContentTop, _w, _h);
            _card = Skin.Sliced(40, Styles.SkillRow);
            _slotBg = Skin.Box(48, 48, Styles.SlotHas);
            _slotOn = Skin.Box(48, 48, Styles.SlotEq);

            TextStyle t = TextStyles.StatLabel;
            // Vertically centres a single line, taken as 1.3 × the font size tall, in a 30 px row,
            // then shifts it by the style's baseline. The same pattern with 36 px or 22 px rows
            // appears below.
            float cn = (30f - t.Size * 1.3f) * 0.5f + t.Baseline();

            _main = Ui.TL(_root, "main", 0f, 0f, _w, _h);
            {
                // label, then the volume bar, then the switch at the right edge
                TMPro.TextMeshProUGUI lb = Ui.Label(_main, "ml", t, 0f, 0f, cn, 230f, Left);
                lb.text = Texts.Get("ui.lootfilter.master", "Loot filter volume");
                // Slider at x 240, 200 px wide. The percentage label sits 8 px after it, ending at
                // 494.
                _master = Volume(_main, 240f, 4f, 200f, () => PassiveTree.LootFilter.Master, v => PassiveTree.LootFilter.Master = v);
                // The switch takes the last 40 px. Its label is right-aligned in the 200 px that
                // end 10 px before the switch.
                _on = Switch(_main, _w - 40f, 4f, v => PassiveTree.LootFilter.On = v);
                TMPro.TextMeshProUGUI onl = Ui.Label(_main, "ol", t, 0f, _w - 40f - 10f - 200f, cn, 200f, Right);
                onl.text = Texts.Get("ui.lootfilter.on", "Filter on");
                Hint(_on.Root, _onTip, onl.text,
                    Texts.Get("ui.lootfilter.on-tip", "Turns the whole loot filter on or off. Off: ignored items are picked up and drop again, nothing is marked. The groups stay as they are and work again when you turn it back on."));
            }

            // Leaves the 44 px top row for the master controls. The 11 px taken off the width is
            // kept for the scroll bar throughout the page.
            _box = new ScrollBox(_main, "groups", _w - 11f, _h - HeadH);
            _box.Place(0f, HeadH, _w - 11f, _h - HeadH);
            _cards = Ui.TL(_box.Content, "cards", 0f, 0f, _w - 11f, 0f);

            _pick = Ui.TL(_root, "pick", 0f, 0f, _w, _h);
            {
                Tb back = new Tb(_pick, "back", "x", ClosePicker, title: TipOf(Loc.CloseBtn));
                back.SetLabel(null);
                TextStyle th = TextStyles.Heading;
                _pickTitle = Ui.Label(_pick, "t", th, 0f, back.Width + 14f, (36f - th.Size * 1.3f) * 0.5f + th.Baseline(), _w - 420f, Left);
                Kit.OneLine(_pickTitle);
                _search = new SearchBox(_pick, "search", 260f, "search");
                // Right-aligned: its 260 px width ends at the page edge.
                _search.Root.anchoredPosition = new Vector2(_w - 260f, -2f);
                _search.SetLimit(40);
                _search.SetPlaceholder(Texts.Get("ui.lootfilter.search", "Search items…"));
                // Only flags the grid, so several text changes within one frame cost a single
                // rebuild.
                _search.Changed += _ => _pickDirty = true;
                _grid = new ScrollBox(_pick, "items", _w - 11f, _h - HeadH);
                _grid.Place(0f, HeadH, _w - 11f, _h - HeadH);
                _heads = Ui.TL(_grid.Content, "heads", 0f, 0f, _w - 11f, 0f);
            }
            _pick.gameObject.SetActive(false);
            // Declared before it is assigned so the lambda can refer to itself when it
            // unsubscribes.
            Action changed = null;
            changed = () => {
                // this page is created for the life of the dialog; if it ever
                // goes away, so does the listener
                if (_root) _dirty = true; else PassiveTree.LootFilter.Changed -= changed;
            };
            PassiveTree.LootFilter.Changed += changed;
            // Makes this page the one Typing reports on.
            _current = this;
        }

        // ticked by the window's Update: every switch, then the visible page
        internal void Tick() {
            // Read before the switches tick, so a switch callback that changes the active page
            // does not alter this frame's branch.
            bool pick = _pick.gameObject.activeSelf;
            // Switches tick even on the hidden page.
            for (int i = 0; i < _switches.Count; i++) _switches[i].Tick();
            if (pick) {
                _grid.Tick(_root);
                // a click anywhere that is not the search box drops its
                // caret, like the craft dialog does for its own
                bool clk = Pad.On || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)
                    || Kit.Pressed(KeyCode.Escape) || Kit.Pressed(KeyCode.Return) || Kit.Pressed(KeyCode.KeypadEnter);
                _search.Tick(clk);
                // The picker redraws only while it is shown. Flags set while it is hidden wait for
                // the next time it opens.
                if (_pickDirty) FillPicker();
            } else {
                _box.Tick(_root);
                if (_dirty) Refill();
            }
        }

        /// <summary>
        /// Leaving the picker open would make the dialog reopen on it. Closing it also flags the
        /// cards for a rebuild.
        /// </summary>
        internal void Closed() { if (_pick.gameObject.activeSelf) ClosePicker(); }

        // escape inside the dialog: back from the picker to the groups
        // instead of closing the whole window
        internal bool Back() {
            // Returns false when the picker is not shown, so the caller handles escape itself.
            if (!_pick.gameObject.activeSelf) return false;
            ClosePicker();
            return true;
        }

        // volume row: a slider and the live percentage; returns the action
        // that shows a value without setting it
        static Action<float> Volume(Transform parent, float x, float y, float w, Func<float> get, Action<float> set) {
            TextStyle ps = TextStyles.Legend;
            TMPro.TextMeshProUGUI pct = Ui.Label(parent, "vv", ps, 0f, x + w + 8f, y + 11f - ps.Size * 0.65f + ps.Baseline(), 46f, Left);
            SliderBar bar = null;
            // Captures bar before it is assigned. That is fine because show is first called at the
            // end of this method, after the assignment.
            Action<float> show = v => {
                bar.Set(v);
                pct.text = Mathf.RoundToInt(v * 100f) + "%";
            };
            bar = new SliderBar(parent, "vol", w, 0f, 3f, v => {
                // Snaps to steps of 0.05: 0.437 × 20 = 8.74, which rounds to 9, giving 0.45, shown
                // as "45%".
                v = Mathf.Round(v * 20f) / 20f;
                set(v);
                show(v);
            });
            bar.Root.anchoredPosition = new Vector2(x, -y);
            show(get());
            return show;
        }

        // an em dash in grey where a group has no drop sound or no map mark
        static RectTransform Dash(Transform parent, float x, float y, float w) {
            TextStyle ds = TextStyles.Legend;
            RectTransform r = Ui.TL(parent, "none", x, y, w, 30f);
            // Centres the dash in a 30 px row using the Legend style's size and baseline.
            TMPro.TextMeshProUGUI d = Ui.Label(r, "t", ds, 0f, 0f, 15f - ds.Size * 0.65f + ds.Baseline(), w, TMPro.TextAlignmentOptions.Top);
            d.text = "—";
            d.color = Palette.Ash;
            return r;
        }

        SwitchBox Switch(Transform parent, float x, float y, Action<bool> set) {
            // Registers the switch in _switches so it gets ticked. Refill removes the card
            // switches again before it rebuilds.
            SwitchBox s = new SwitchBox(parent, "sw", v => set(v));
            s.Root.anchoredPosition = new Vector2(x, -y);
            _switches.Add(s);
            return s;
        }

        // binds a tooltip with title and body to the target, giving it a
        // clear raycast graphic if it has none
        static void Hint(RectTransform rt, Tip cache, string title, string body) {
            // Without a Graphic the target would get no pointer events, so a clear image that
            // accepts raycasts is added first.
            if (!rt.GetComponent<Graphic>()) Ui.Img(rt, null, Palette.Clear).raycastTarget = true;
            // Reuses an existing UIInputHandler so the target keeps its click handlers. The Tip
            // passed in is kept in the closure and filled when the tooltip is shown.
            BridgeTips.Bind(rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>(), rt,
                () => BridgeTips.Text(cache, title, body));
        }

        /// <summary>
        /// Any value other than the five named groups gets the Legendary title.
        /// </summary>
        static string Title(PassiveTree.LootFilter.Group g) {
            switch (g) {
                case PassiveTree.LootFilter.Group.Ignore: return Texts.Get("ui.lootfilter.ignore", "Ignore");
                case PassiveTree.LootFilter.Group.Normal: return Texts.Get("ui.lootfilter.normal", "Normal");
                case PassiveTree.LootFilter.Group.Rare: return Texts.Get("ui.lootfilter.rare", "Rare");
                case PassiveTree.LootFilter.Group.Uber: return Texts.Get("ui.lootfilter.uber", "Very rare");
                case PassiveTree.LootFilter.Group.Unique: return Texts.Get("ui.lootfilter.unique", "Unique");
                default: return Texts.Get("ui.lootfilter.legendary", "Legendary");
            }
        }

        /// <summary>
        /// Same fallback as Title: any unnamed group gets the Legendary note.
        /// </summary>
        static string Note(PassiveTree.LootFilter.Group g) {
            switch (g) {
                case PassiveTree.LootFilter.Group.Ignore: return Texts.Get("ui.lootfilter.ignore-note", "Not marked in any way and never picked up automatically.");
                case PassiveTree.LootFilter.Group.Normal: return Texts.Get("ui.lootfilter.normal-note", "Not marked, picked up as usual. Every item not placed in another group.");
                case PassiveTree.LootFilter.Group.Rare: return Texts.Get("ui.lootfilter.rare-note", "Marked on the map, plays a sound when it drops.");
                case PassiveTree.LootFilter.Group.Uber: return Texts.Get("ui.lootfilter.uber-note", "Its own map mark and its own drop sound.");
                case PassiveTree.LootFilter.Group.Unique: return Texts.Get("ui.lootfilter.unique-note", "Every unique item. Set by rarity, cannot be edited.");
                default: return Texts.Get("ui.lootfilter.legendary-note", "Every legendary item. Set by rarity, cannot be edited.");
            }
        }

        // the main page: master + switch, one card per group with its map
        // mark, its drop sound and its items
        void Refill() {
            // Cleared first, so a Changed event raised while building sets it again and triggers
            // another rebuild on the next tick.
            _dirty = false;
            _master(PassiveTree.LootFilter.Master);
            _on.Set(PassiveTree.LootFilter.On, false);
            // Destroy takes effect at the end of the frame, but the loop only walks children that
            // existed before the rebuild began.
            for (int i = _cards.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_cards.GetChild(i).gameObject);
            // the switches of the destroyed cards go too; only the master switch stays
            _switches.RemoveAll(s => !ReferenceEquals(s, _on));
            float w = _w - 11f, y = 0f;
            // cells per row across the card
            int per = Mathf.Max(1, Mathf.FloorToInt((w - 28f + 6f) / Step));
            TextStyle head = TextStyles.Heading;
            TextStyle lbl = TextStyles.Legend;
            // Casts the numbers 1 to 6 to groups. The same number is printed in front of each card
            // title and on the picker tiles.
            for (int g = 1; g <= 6; g++) {
                PassiveTree.LootFilter.Group gr = (PassiveTree.LootFilter.Group)g;
                bool ed = PassiveTree.LootFilter.Editable(gr);
                // Normal lists no items here and shows only its plus slot. Groups that are not
                // editable get no cells at all.
                List<string> mine = ed && gr != PassiveTree.LootFilter.Group.Normal ? PassiveTree.LootFilter.In(gr) : new List<string>();
                // One cell per item plus a trailing plus slot.
                int n = ed ? mine.Count + 1 : 0;
                // Card height from its rows. For example, 3 items give n = 4 and one row at per =
                // 11, so 68 + 50 + 8 = 126. A group that is not editable is only 68 px high.
                float ch = CardTop + (n > 0 ? Mathf.Ceil((float)n / per) * Step + 8f : 0f);
                RectTransform rt = Ui.TL(_cards, "g" + g, 0f, y, w, ch);
                Ui.Img(Ui.Stretch(rt, "bg", 0f), _card, Color.white).type = Image.Type.Sliced;
                // Controls are placed right to left from here, each step reducing right by the
                // width it takes.
                float right = w - 14f;

                // play button for the drop sound at the right edge, a dash
                // on groups without one
                string snd = PassiveTree.LootFilter.SoundOf(gr);
                if (snd != null) {
                    PassiveTree.LootFilter.Group g0 = gr;
                    Tb play = new Tb(rt, "play", "play", () => PassiveTree.LootMarks.Preview(g0), title: TipOf(Texts.Get("ui.lootfilter.play", "Play the drop sound")));
                    right -= play.Root.sizeDelta.x;
                    play.Root.anchoredPosition = new Vector2(right, -14f);
                } else {
                    right -= 30f;
                    Dash(rt, right, 17f, 30f);
                }
                // 30 px for the map mark plus 12 px of spacing.
                right -= 42f;
                {
                    Sprite icon = PassiveTree.LootFilter.MapIcon(gr);
                    if (icon) {
                        // keeps the icon's aspect
                        Image im = Ui.Icon(rt, "mark", icon, Color.white, 0f, 1f, right, -17f, 30f);
                        im.preserveAspect = true;
                        im.raycastTarget = true;
                        Hint(im.rectTransform, new Tip(), Title(gr), Texts.Get("ui.lootfilter.mark", "Map mark of this group"));
                    } else {
                        // a dash on groups without one
                        Hint(Dash(rt, right, 17f, 30f), new Tip(), Title(gr), Texts.Get("ui.lootfilter.no-mark", "No map mark"));
                    }
                }
                right -= 14f;

                if (snd != null) {
                    PassiveTree.LootFilter.Group g0 = gr;
                    // 174 px is the 120 px slider plus the 8 px gap and the 46 px percentage label
                    // that Volume adds after it.
                    right -= 174f;
                    // The returned show action is not kept, because the whole card is rebuilt on
                    // every Refill.
                    Volume(rt, right, 21f, 120f, () => PassiveTree.LootFilter.VolumeOf(g0), v => PassiveTree.LootFilter.SetVolume(g0, v));
                }

                // the Ignore group's switch that keeps its items from
                // dropping, with its label to the left of it
                if (gr == PassiveTree.LootFilter.Group.Ignore) {
                    right -= 40f;
                    SwitchBox nd = Switch(rt, right, 21f, v => PassiveTree.LootFilter.NoDrop = v);
                    // Shows the current NoDrop value. Because the switch is rebuilt on each
                    // Refill, it follows outside changes.
                    nd.Set(PassiveTree.LootFilter.NoDrop, false);
                    string ndTitle = Texts.Get("ui.lootfilter.no-drop", "Disable drop");
                    // Right-aligned in the 160 px that end 10 px before the switch.
                    TMPro.TextMeshProUGUI ndl = Ui.Label(rt, "nd", lbl, 0f, right - 10f - 160f,
                        14f + (36f - lbl.Size * 1.3f) * 0.5f + lbl.Baseline(), 160f, Right);
                    ndl.text = ndTitle;
                    Hint(nd.Root, new Tip(), ndTitle, Texts.Get("ui.lootfilter.no-drop-tip", "Items of this group do not drop at all from your kills, chopping, mining and gathering. Other players still get them. They are still rolled as usual, so the drop chances of other items do not change."));
                }

                // The title and note end 26 px before the leftmost control. For Ignore, another
                // 170 px (the 160 px label and its 10 px gap) is taken off for the no-drop label.
                float textW = right - 14f - 12f - (gr == PassiveTree.LootFilter.Group.Ignore ? 170f : 0f);
                TMPro.TextMeshProUGUI title = Ui.Label(rt, "t", head, 0f, 14f, 10f + head.Baseline(), textW, Left);
                title.text = g + " · " + Title(gr);
                TMPro.TextMeshProUGUI note = Ui.Label(rt, "n", lbl, 0f, 14f, 40f + lbl.Baseline(), textW, Left);
                note.text = Note(gr);
                Kit.OneLine(note);
                // The note is kept to one line. A clear 24 px area laid over it shows the full
                // note as a tooltip.
                Hint(Ui.TL(rt, "nh", 14f, 36f, textW, 24f), new Tip(), Title(gr), Note(gr));

                for (int idx = 0; idx < n; idx++) {
                    // Wraps by per. For example, at per = 11, idx 12 lands at cx = 14 + 1 × 50 =
                    // 64 and cy = 68 + 1 × 50 = 118.
                    float cx = 14f + idx % per * Step, cy = CardTop + idx / per * Step;
                    Slot slot = new Slot(rt, "c" + idx, cx, cy, 44, 30, null, false);
                    UIInputHandler bg = Kit.Clicks(slot.Root);
                    PassiveTree.LootFilter.Group g0 = gr;
                    // Indexes below mine.Count are items; the single index past them is the plus
                    // slot.
                    if (idx < mine.Count) {
                        string pre = mine[idx];
                        ItemDrop prefab = Kit.Drop(pre);
                        // When no prefab is found the slot stays without an icon, and the tooltip
                        // shows the raw prefab name instead of the item name.
                        if (prefab) slot.SetIcon(prefab.m_itemData.GetIcon(), false);
                        // Moving the item to Normal removes it from this card. The filter's
                        // Changed event then triggers a rebuild.
                        bg.m_onLeftClick = h => PassiveTree.LootFilter.Set(pre, PassiveTree.LootFilter.Group.Normal);
                        Hint(slot.Root, new Tip(), prefab ? Loc.Item(prefab.m_itemData.m_shared.m_name) : pre, Texts.Get("ui.lootfilter.click-remove", "click - back to Normal"));
                    } else {
                        slot.SetIcon(Icons.Get("plus"), false);
                        slot.SetTint(Palette.Ash);
                        bg.m_onLeftClick = h => OpenPicker(g0);
                        Hint(slot.Root, new Tip(), string.Format(Texts.Get("ui.lootfilter.add", "Add items to «{0}»"), Title(gr)), null);
                    }
                }
                // 10 px gap between cards.
                y += ch + 10f;
            }
            _cards.sizeDelta = new Vector2(w, y);
            // The scroll area's height follows the summed card heights.
            _box.SetContentHeight(y);
        }

        /// <summary>
        /// Each call gets its own Tip, kept in the closure and reused for every showing of that
        /// tooltip.
        /// </summary>
        static Func<Tip> TipOf(string title) { Tip cache = new Tip(); return () => BridgeTips.Text(cache, title, null); }

        class PickSlot {
            public RectTransform Root;
            public Image Bg, Icon;
            public TMPro.TextMeshProUGUI Mark;
            /// <summary>
            /// Rewritten by FillPicker when the tile is reused. The click and tooltip closures read
            /// it at the time of use, so they always act on the entry currently shown.
            /// </summary>
            public Entry Item;
            public readonly Tip Tip = new Tip();
        }

        // one item of the picker with the section it is listed under
        struct Entry {
            public string Prefab, Name;
            public Sprite Icon;
            public int Order;      // section order: -1 jewels, 50 trophies
            public string Section;
        }

        void OpenPicker(PassiveTree.LootFilter.Group g) {
            // Read by every tile click and by FillPicker's highlight until the next OpenPicker.
            _pickFor = g;
            _pickTitle.text = string.Format(Texts.Get("ui.lootfilter.add", "Add items to «{0}»"), Title(g));
            // The catalog is built once and kept for the page's life.
            if (_catalog.Count == 0) Catalog();
            _search.Clear();
            _main.gameObject.SetActive(false);
            _pick.gameObject.SetActive(true);
            // The new grid is drawn from the top rather than at the previous group's scroll
            // position.
            _grid.ScrollTop();
            _pickDirty = true;
            // Focus after the layer is active. While the picker is open with focus, Typing reports
            // true.
            _search.Focus();
        }

        void ClosePicker() {
            // Blurring first makes Typing turn false as soon as the picker closes.
            _search.Blur();
            _pick.gameObject.SetActive(false);
            _main.gameObject.SetActive(true);
            // Picker clicks change the filter, so the cards are rebuilt.
            _dirty = true;
        }

        // one pass over the item database, one entry per localized name,
        // sorted by section order and then by name
        void Catalog() {
            // Deduplicates by localized name, so the first prefab in ObjectDB order with a given
            // name is the only one listed.
            HashSet<string> done = new HashSet<string>();
            foreach (GameObject go in ObjectDB.instance.m_items) {
                ItemDrop item = go ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData sh = item ? item.m_itemData?.m_shared : null;
                // Items without an icon are left out, since tiles show only an icon.
                if (sh?.m_icons == null || sh.m_icons.Length == 0) continue;
                string name = Localization.instance.Localize(sh.m_name);
                // Skips empty names, names that still begin with "$" after localization, and names
                // already listed.
                if (string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal) || !done.Add(name)) continue;
                ItemDrop.ItemData data = item.m_itemData;
                int order; string section;
                if (Items.IsJewel(data)) { order = -1; section = Texts.Get("ui.lootfilter.sec.jewels", "Jewels"); }
                else if (sh.m_itemType == ItemDrop.ItemData.ItemType.Trophy) { order = 50; section = Texts.Get("ui.lootfilter.sec.trophies", "Trophies"); }
                else {
                    (int Order, string Section) c = PassiveTree.UI.CraftCategories.SectionOf(data);
                    order = c.Order; section = c.Section;
                }
                // go.name is the prefab key that FillPicker and the tile click pass to the filter.
                _catalog.Add(new Entry { Prefab = go.name, Name = name, Icon = data.GetIcon(), Order = order, Section = section });
            }
            // Jewels (−1) sort first and trophies (50) fall wherever 50 lands among the craft
            // section orders. Within one order, items sort by name, case-insensitive in the
            // current culture.
            _catalog.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        // rebuilt on every search change: section heads between the
        // filtered items, the slots reused
        void FillPicker() {
            _pickDirty = false;
            // Only section heads live under _heads. The item tiles are children of _grid.Content,
            // so they survive this and are reused.
            for (int i = _heads.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_heads.GetChild(i).gameObject);
            // A null search is treated as empty, and an empty search lists the whole catalog.
            string s = (_search.Text ?? "").Trim();
            float w = _w - 11f, y = 0f;
            // Tiles per row. For example, w = 600 gives (600 + 6) / 54 = 11.2, so 11 tiles.
            int per = Mathf.Max(1, Mathf.FloorToInt((w + 6f) / PickStep));
            int n = 0, colN = 0;
            string section = null;
            TextStyle h = TextStyles.CardLabel;
            foreach (Entry e in _catalog) {
                // Case-insensitive substring match anywhere in the localized name.
                if (s.Length > 0 && e.Name.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                // A head is drawn whenever an entry's section differs from the one before it.
                if (e.Section != section) {
                    if (section != null) y += Mathf.Ceil((float)colN / per) * PickStep + 6f; // close the row
                    section = e.Section;
                    colN = 0;
                    // A 28 px head with a 1 px line at 24 px; the rows below start 30 px down.
                    RectTransform rt = Ui.TL(_heads, "h", 0f, y, w, 28f);
                    TMPro.TextMeshProUGUI l = Ui.Label(rt, "t", h, 0f, 2f, 4f + h.Baseline(), w, Left);
                    l.text = e.Section;
                    l.color = Palette.Ash;
                    Ui.Img(Ui.TL(rt, "l", 0f, 24f, w, 1f), null, Palette.BrassLine14);
                    y += 30f;
                }
                // The pool grows only when the results exceed every earlier count.
                if (n == _slots.Count) _slots.Add(NewPickSlot(n));
                PickSlot slot = _slots[n++];
                PassiveTree.LootFilter.Group g = PassiveTree.LootFilter.OfPrefab(e.Prefab);
                slot.Item = e;
                slot.Root.gameObject.SetActive(true);
                // For example, the 14th tile of a section (colN = 13) at per = 11 sits at x = 2 ×
                // 54 = 108, one 54 px row below the section's first.
                slot.Root.anchoredPosition = new Vector2(colN % per * PickStep, -(y + colN / per * PickStep));
                // The highlighted background marks items already in the group being edited.
                slot.Bg.sprite = g == _pickFor ? _slotOn : _slotBg;
                slot.Icon.sprite = e.Icon;
                // Shows the item's group number, matching the numbers on the cards. Items in
                // Normal show no number.
                slot.Mark.text = g == PassiveTree.LootFilter.Group.Normal ? "" : ((int)g).ToString();
                colN++;
            }
            // Closes the last section's rows, without the 6 px gap used between sections.
            if (colN > 0) y += Mathf.Ceil((float)colN / per) * PickStep;
            // Tiles beyond this search's results are hidden, not destroyed, so they can be reused.
            for (int i = n; i < _slots.Count; i++) _slots[i].Root.gameObject.SetActive(false);
            _heads.sizeDelta = new Vector2(w, y);
            // 4 px of padding below the last row.
            _grid.SetContentHeight(y + 4f);
        }

        PickSlot NewPickSlot(int n) {
            PickSlot s = new PickSlot();
            // Placed under _grid.Content rather than _heads, so clearing the heads never destroys
            // tiles.
            s.Root = Ui.TL(_grid.Content, "i" + n, 0f, 0f, PickCell, PickCell);
            s.Bg = Ui.Skinned(s.Root, _slotBg, Styles.SlotHas.Pad, false);
            // A clear layer over the whole tile that catches clicks anywhere on it.
            Ui.Img(s.Root, null, Palette.Clear).raycastTarget = true;
            s.Icon = Ui.Icon(s.Root, "icon", null, Color.white, 0.5f, 0.5f, 0f, 0f, 34f);
            s.Icon.preserveAspect = true;
            TextStyle num = TextStyles.SlotNum;
            s.Mark = Ui.Label(s.Root, "g", num, 0f, 6f, 3f + num.Baseline(), 20f, Left);
            UIInputHandler box = s.Root.gameObject.AddComponent<UIInputHandler>();
            // Reads s.Item and _pickFor at click time, so a reused tile always acts on its current
            // entry and the current target group.
            box.m_onLeftClick = h => {
                // pin the item to the group being edited; the picker stays
                // open and redraws its marks
                PassiveTree.LootFilter.Set(s.Item.Prefab, _pickFor);
                _pickDirty = true;
            };
            BridgeTips.Bind(box, s.Root, () => {
                // The group is looked up each time the tooltip opens, so it reflects picks made
                // since the grid was drawn.
                PassiveTree.LootFilter.Group g = PassiveTree.LootFilter.OfPrefab(s.Item.Prefab);
                return BridgeTips.Text(s.Tip, s.Item.Name, g == PassiveTree.LootFilter.Group.Normal ? null : Title(g));
            });
            return s;
        }

        /// <summary>
        /// A 48 px tile with a 6 px gap, giving a 54 px advance.
        /// </summary>
        const float PickCell = 48f, PickStep = 54f;   // tile and advance, on the picker only
    }
}

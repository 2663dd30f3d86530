/*
 * Builds and runs the loot filter page, which has two views under one root: the main view with the
 * master volume, the on switch and one card per group, and a picker view with a search box over a
 * grid of catalog items. Only one of `_main` and `_pick` is active at a time. `Tick` drives both
 * views each frame, but it only ticks the visible scroll box and rebuilds it when its dirty flag
 * is set. `_dirty` is raised by the `LootFilter.Changed` subscription and by `ClosePicker`, and
 * `_pickDirty` by search edits and picker clicks. The catalog is built on the first `OpenPicker`
 * and kept, and picker squares are pooled and reused across rebuilds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using PassiveTree;
using PassiveTree.UI;
using LanlaNia;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

/// <summary>
/// "Loot filter" - a page of the skill-tree window. The groups of the loot filter:
/// Ignore, Normal, Rare, Very rare, each with its own map mark and drop sound, and Unique and Legendary,
/// whose membership is set by the item's rarity and cannot be edited.
/// A second view of the page picks items for one group from a searchable catalog.
/// </summary>
internal sealed class LootPage {
    /// <summary>
    /// `Step` is a 44 px square plus a 6 px gap, and `CardTop` is the y where squares start inside
    /// a card. The row counts add 6 back because the last square in a row needs no trailing gap.
    /// </summary>
    private const float HeadH = 44f, CardTop = 68f, Cell = 44f, Step = 50f;
    /// <summary>
    /// The picker squares follow the same pattern, with `PickStep` 54 = 48 px square + 6 px gap.
    /// </summary>
    private const float PickCell = 48f, PickStep = 54f;
    private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft, Right = TextAlignmentOptions.TopRight;
    // The latest page shown - takes the key away from the game while typing in that page's search.
    private static LootPage _current;
    /// <summary>
    /// This is true only while the latest page still exists (Unity's bool check on `_root`), its
    /// picker is shown in the hierarchy and the search box has focus.
    /// </summary>
    internal static bool Typing => _current != null && _current._root && _current._pick.gameObject.activeInHierarchy
        && _current._search.Focused;
    /// <summary>One catalog record</summary>
    private struct Entry {
        /// <summary>
        /// `Prefab` is the key passed to the filter; `Name` is the localized name used for search,
        /// sorting and the tooltip; `Order` is the sort key that keeps each `Section` together.
        /// </summary>
        public string Prefab, Name, Section;
        public Sprite Icon;
        public int Order;
    }
    /// <summary>One square in the picker - its tooltip is cached in it</summary>
    private sealed class PickSlot {
        public RectTransform Root;
        public Image Bg, Icon;
        public TextMeshProUGUI Mark;
        public Entry Item;
        /// <summary>
        /// The tooltip cache stays with the square while the square is reused for other entries.
        /// </summary>
        public readonly Tip Tip = new Tip();
    }
    /// <summary>
    /// `_cards` is emptied and refilled by `Refill`, and `_heads` holds only the picker section
    /// headings. The picker squares sit directly in `_grid.Content`, so clearing `_heads` leaves
    /// the pool intact.
    /// </summary>
    private readonly RectTransform _root, _main, _pick, _cards, _heads;
    private readonly float _w, _h;
    private readonly ScrollBox _box, _grid;
    /// <summary>
    /// This is the view callback returned by `Volume`: it moves the slider and the percentage
    /// without writing to the filter.
    /// </summary>
    private readonly Action<float> _master;
    private readonly SwitchBox _on;
    private readonly TextMeshProUGUI _pickTitle;
    private readonly SearchBox _search;
    private readonly List<Entry> _catalog = new List<Entry>();
    private readonly List<PickSlot> _slots = new List<PickSlot>();
    /// <summary>
    /// Every switch in this list is ticked each frame; `Refill` drops all of them except `_on`,
    /// because their cards are destroyed.
    /// </summary>
    private readonly List<SwitchBox> _switches = new List<SwitchBox>();
    private readonly Sprite _card, _slotBg, _slotOn;
    private readonly Tip _onTip = new Tip();
    /// <summary>
    /// This is the group the picker adds to; clicked squares are moved into it.
    /// </summary>
    private PassiveTree.LootFilter.Group _pickFor;
    /// <summary>
    /// `_dirty` starts true so the first `Tick` builds the cards.
    /// </summary>
    private bool _dirty = true, _pickDirty;

    internal LootPage(Dialog dlg) {
        _w = dlg.InnerW;
        _h = dlg.ContentH;
        _root = Ui.TL(dlg.Panel, "page", 28f, dlg.ContentTop, _w, _h);
        _card = Skin.Sliced(40, Styles.SkillRow);
        _slotBg = Skin.Box(48, 48, Styles.SlotHas);
        _slotOn = Skin.Box(48, 48, Styles.SlotEq);

        TextStyle legend = TextStyles.StatLabel;
        // Centres a line of 1.3 line height in a 30 px row, then shifts it down by the style's
        // baseline.
        float textY = (30f - legend.Size * 1.3f) * 0.5f + legend.Baseline(1.3f);

        // main: master volume and filter on
        _main = Ui.TL(_root, "main", 0, 0, _w, _h);
        Ui.Label(_main, "ml", legend, 0, 0, textY, 230, Left).text = L.Id("ui.lootfilter.master", "Loot filter volume");
        _master = Volume(_main, 240, 4, 200,
            () => PassiveTree.LootFilter.Master,
            v => PassiveTree.LootFilter.Master = v);
        _on = Switch(_main, _w - 40, 4, v => PassiveTree.LootFilter.On = v);
        // The label is right-aligned so that it ends 10 px left of the switch: `_w - 40 - 10 -
        // 200`.
        TextMeshProUGUI onLbl = Ui.Label(_main, "ol", legend, 0, _w - 40 - 10 - 200, textY, 200, Right);
        onLbl.text = L.Id("ui.lootfilter.on", "Filter on");
        Hint(_on.Root, _onTip, onLbl.text, L.Id("ui.lootfilter.on-tip",
            "Turns the whole loot filter on or off. Off: ignored items are picked up and drop again, "
            + "nothing is marked. The groups stay as they are and work again when you turn it back on."));

        _box = new ScrollBox(_main, "groups", _w - 11f, _h - HeadH, 96);
        _box.Place(0, HeadH, _w - 11f, _h - HeadH, 8f);
        _cards = Ui.TL(_box.Content, "cards", 0, 0, _w - 11f, 0);

        // pick: the item picker with a back button, its title and a search box
        _pick = Ui.TL(_root, "pick", 0, 0, _w, _h);
        Tb back = new Tb(_pick, "back", "x", ClosePicker, TipOf(Loc.CloseBtn));
        back.SetLabel(null);
        TextStyle heading = TextStyles.Heading;
        _pickTitle = Ui.Label(_pick, "t", heading, 0, back.Width + 14, (36f - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f), _w - 420, Left);
        Kit.OneLine(_pickTitle);
        // The search box is 260 px wide, flush with the right edge of the page.
        _search = new SearchBox(_pick, "search", 260, "search") { Root = { anchoredPosition = new Vector2(_w - 260, -2) } };
        _search.SetLimit(40);
        _search.SetPlaceholder(L.Id("ui.lootfilter.search", "Search items…"));
        // An edit only raises the flag; the grid is rebuilt on the next `Tick`.
        _search.Changed += delegate { _pickDirty = true; };
        _grid = new ScrollBox(_pick, "items", _w - 11f, _h - HeadH, 96);
        _grid.Place(0, HeadH, _w - 11f, _h - HeadH, 8f);
        _heads = Ui.TL(_grid.Content, "heads", 0, 0, _w - 11f, 0);
        _pick.gameObject.SetActive(false);

        // marks the page for a rebuild; unsubscribes itself once the page is destroyed
        Action changed = null;
        // `changed` is declared first so that the delegate can remove itself. After the page is
        // destroyed, it unsubscribes on the next `Changed` event instead of marking the page.
        changed = delegate {
            if (_root) {
                _dirty = true;
            } else {
                PassiveTree.LootFilter.Changed -= changed;
            }
        };
        PassiveTree.LootFilter.Changed += changed;
        // Only the most recently constructed page drives `Typing`.
        _current = this;
    }

    /// <summary>
    /// Runs each frame. Rebuilds are deferred to here, and only the visible view is refreshed, so
    /// changes made under the other view wait until it is shown again.
    /// </summary>
    internal void Tick() {
        bool picker = _pick.gameObject.activeSelf;
        foreach (SwitchBox sw in _switches) {
            sw.Tick();
        }
        if (picker) {
            _grid.Tick(_root);
            // Any mouse click, or Escape or Enter, is folded into one flag for the search box's
            // tick.
            bool key = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)
                || Pressed(KeyCode.Escape) || Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter);
            _search.Tick(key);
            if (_pickDirty) {
                FillPicker();
            }
        } else {
            _box.Tick(_root);
            if (_dirty) {
                Refill();
            }
        }
    }

    internal void Closed() {
        if (_pick.gameObject.activeSelf) {
            ClosePicker();
        }
    }

    /// <summary>
    /// Reads the key with `CraftView.Probe` set true. The previous value is restored in `finally`,
    /// even if the read throws.
    /// </summary>
    internal static bool Pressed(KeyCode key) {
        bool saved = CraftView.Probe;
        CraftView.Probe = true;
        try {
            return Input.GetKeyDown(key);
        } finally {
            CraftView.Probe = saved;
        }
    }

    /// <summary>Closes the picker if it is open; false when there was nothing to close</summary>
    internal bool Back() {
        if (!_pick.gameObject.activeSelf) {
            return false;
        }
        ClosePicker();
        return true;
    }

    /// <summary>A volume slider of this page with its percentage shown to its right.</summary>
    private static Action<float> Volume(Transform parent, float x, float y, float w, Func<float> get, Action<float> set) {
        TextStyle style = TextStyles.Legend;
        TextMeshProUGUI show = Ui.Label(parent, "vv", style, 0,
            x + w + 8, y + 11 - style.Size * 0.65f + style.Baseline(1.3f), 46, Left);
        // `bar` is assigned after `view` is created, because `view` captures it.
        SliderBar bar = null;
        Action<float> view = delegate(float v) {
            bar.Set(v);
            show.text = Mathf.RoundToInt(v * 100) + "%";
        };
        bar = new SliderBar(parent, "vol", w, 0, 3f, delegate(float v) {
            // Snaps to 5 % steps: 0.437 × 20 = 8.74 rounds to 9, so 0.45 is stored and "45%" is
            // shown.
            v = Mathf.Round(v * 20) / 20;
            set(v);
            view(v);
        });
        bar.Root.anchoredPosition = new Vector2(x, -y);
        // Shows the current value once, without writing it back.
        view(get());
        return view;
    }

    /// <summary>An empty group shows a dash instead of a sound and a mark</summary>
    private static RectTransform Dash(Transform parent, float x, float y, float w) {
        TextStyle style = TextStyles.Legend;
        RectTransform row = Ui.TL(parent, "none", x, y, w, 30);
        TextMeshProUGUI t = Ui.Label(row, "t", style, 0, 0, 15 - style.Size * 0.65f + style.Baseline(1.3f), w, TextAlignmentOptions.Top);
        t.text = "—";
        t.color = Palette.Ash;
        return row;
    }

    /// <summary>
    /// The switch is registered in `_switches` so that `Tick` reaches it.
    /// </summary>
    private SwitchBox Switch(Transform parent, float x, float y, Action<bool> set) {
        SwitchBox s = new SwitchBox(parent, "sw", v => set(v));
        s.Root.anchoredPosition = new Vector2(x, -y);
        _switches.Add(s);
        return s;
    }

    /// <summary>Gives a rect a tooltip, adding an invisible raycast target when it has no graphic</summary>
    private static void Hint(RectTransform rt, Tip cache, string title, string body) {
        // Pointer events need a raycast target, so a clear image is added when the rect has no
        // graphic. An existing `UIInputHandler` is reused.
        if (!rt.GetComponent<Graphic>()) {
            Ui.Img(rt, null, Palette.Clear).raycastTarget = true;
        }
        BridgeTips.Bind(rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>(),
            rt, delegate { return BridgeTips.Text(cache, title, body); });
    }

    /// <summary>Group caption and its description - plain language on the page itself</summary>
    private static string Title(PassiveTree.LootFilter.Group g) {
        // Any value outside the first five groups falls through to the Legendary caption, and
        // `Note` does the same for its text.
        switch (g) {
            case PassiveTree.LootFilter.Group.Ignore:
                return L.Id("ui.lootfilter.ignore", "Ignore");
            case PassiveTree.LootFilter.Group.Normal:
                return L.Id("ui.lootfilter.normal", "Normal");
            case PassiveTree.LootFilter.Group.Rare:
                return L.Id("ui.lootfilter.rare", "Rare");
            case PassiveTree.LootFilter.Group.Uber:
                return L.Id("ui.lootfilter.uber", "Very rare");
            case PassiveTree.LootFilter.Group.Unique:
                return L.Id("ui.lootfilter.unique", "Unique");
            default:
                return L.Id("ui.lootfilter.legendary", "Legendary");
        }
    }

    private static string Note(PassiveTree.LootFilter.Group g) {
        switch (g) {
            case PassiveTree.LootFilter.Group.Ignore:
                return L.Id("ui.lootfilter.ignore-note", "Not marked in any way and never picked up automatically.");
            case PassiveTree.LootFilter.Group.Normal:
                return L.Id("ui.lootfilter.normal-note", "Not marked, picked up as usual. Every item not placed in another group.");
            case PassiveTree.LootFilter.Group.Rare:
                return L.Id("ui.lootfilter.rare-note", "Marked on the map, plays a sound when it drops.");
            case PassiveTree.LootFilter.Group.Uber:
                return L.Id("ui.lootfilter.uber-note", "Its own map mark and its own drop sound.");
            case PassiveTree.LootFilter.Group.Unique:
                return L.Id("ui.lootfilter.unique-note", "Every unique item. Set by rarity, cannot be edited.");
            default:
                return L.Id("ui.lootfilter.legendary-note", "Every legendary item. Set by rarity, cannot be edited.");
        }
    }

    /// <summary>Rebuilds all group cards from the filter itself.</summary>
    private void Refill() {
        // The flag is cleared first, so a change raised during the rebuild schedules another one.
        _dirty = false;
        // Resyncs the master slider and the on switch from the filter, without writing to it.
        _master(PassiveTree.LootFilter.Master);
        _on.Set(PassiveTree.LootFilter.On);
        // Destroys the children back to front, so the indices stay valid while the loop runs.
        for (int i = _cards.childCount - 1; i >= 0; i--) {
            UnityEngine.Object.Destroy(_cards.GetChild(i).gameObject);
        }
        // Drops the switches that lived on the destroyed cards; only `_on` survives.
        _switches.RemoveAll(s => s != _on);
        float width = _w - 11f;
        float y = 0;
        // 14 px padding on each side, plus 6 for the missing last gap. For width 600: (600 − 28 +
        // 6) / 50 = 11.56, which gives 11 per row, never fewer than 1.
        int perRow = Mathf.Max(1, Mathf.FloorToInt((width - 28f + 6f) / Step));
        TextStyle heading = TextStyles.Heading;
        TextStyle legend = TextStyles.Legend;
        // Groups are walked as the enum values 1 to 6, and `n` is also the number shown in each
        // caption.
        for (int n = 1; n <= 6; n++) {
            PassiveTree.LootFilter.Group group = (PassiveTree.LootFilter.Group)n;
            bool editable = PassiveTree.LootFilter.Editable(group);
            // Normal holds no ids at all: everything that is not in another group
            List<string> list = editable && group != PassiveTree.LootFilter.Group.Normal
                ? PassiveTree.LootFilter.In(group)
                : new List<string>();
            // One square per item plus a trailing plus square; a group that cannot be edited gets
            // none, and an editable Normal gets only the plus.
            int n2 = editable ? list.Count + 1 : 0;
            // Example: 11 items + 1 = 12 squares at 11 per row gives 2 rows, so 100 px; the card
            // height is 68 + 100 + 8 = 176.
            float square = Mathf.Ceil(n2 / (float)perRow) * Step;
            float h = CardTop + (n2 > 0 ? square + 8f : 0);
            RectTransform card = Ui.TL(_cards, "g" + n, 0, y, width, h);
            Ui.Img(Ui.Stretch(card, "bg"), _card, Color.white).type = Image.Type.Sliced;
            // sound
            float x = width - 14f;
            // A group without a sound gets a dash instead of a play button, and no volume slider.
            string sound = PassiveTree.LootFilter.SoundOf(group);
            if (sound != null) {
                Tb play = new Tb(card, "play", "play",
                    delegate { PassiveTree.LootMarks.Preview(group); },
                    TipOf(L.Id("ui.lootfilter.play", "Play the drop sound")));
                x -= play.Root.sizeDelta.x;
                play.Root.anchoredPosition = new Vector2(x, -14);
            } else {
                x -= 30;
                Dash(card, x, 17, 30);
            }
            // on the map
            x -= 42;
            Sprite mark = PassiveTree.LootFilter.MapIcon(group);
            if (mark) {
                Image icon = Ui.Icon(card, "mark", mark, Color.white, 0, 1, x, -17, 30);
                icon.preserveAspect = true;
                icon.raycastTarget = true;
                Hint(icon.rectTransform, new Tip(), Title(group), L.Id("ui.lootfilter.mark", "Map mark of this group"));
            } else {
                Hint(Dash(card, x, 17, 30), new Tip(), Title(group), L.Id("ui.lootfilter.no-mark", "No map mark"));
            }
            x -= 14;
            if (sound != null) {
                PassiveTree.LootFilter.Group gr = group;
                // 174 = a 120 px slider + 8 px gap + the 46 px percentage label that `Volume`
                // places to its right.
                x -= 174;
                Volume(card, x, 21, 120,
                    () => PassiveTree.LootFilter.VolumeOf(gr),
                    v => PassiveTree.LootFilter.SetVolume(gr, v));
            }
            // Ignore only: whether its items still drop at all
            if (group == PassiveTree.LootFilter.Group.Ignore) {
                // Only the Ignore card gets the no-drop switch.
                x -= 40;
                SwitchBox nd = Switch(card, x, 21, v => PassiveTree.LootFilter.NoDrop = v);
                nd.Set(PassiveTree.LootFilter.NoDrop);
                string ndTitle = L.Id("ui.lootfilter.no-drop", "Disable drop");
                // The 160 px label ends 10 px left of the switch.
                Ui.Label(card, "nd", legend, 0, x - 10 - 160, 14 + (36 - legend.Size * 1.3f) * 0.5f + legend.Baseline(1.3f), 160, Right).text = ndTitle;
                Hint(nd.Root, new Tip(), ndTitle, L.Id("ui.lootfilter.no-drop-tip",
                    "Items of this group do not drop at all from your kills, chopping, mining and gathering. "
                    + "Other players still get them. They are still rolled as usual, so the drop chances of "
                    + "other items do not change."));
            }
            // caption and description on the left
            float w = x - 14 - 12 - (group == PassiveTree.LootFilter.Group.Ignore ? 170 : 0);
            Ui.Label(card, "t", heading, 0, 14, 10 + heading.Baseline(1.3f), w, Left)
              .text = n + " · " + Title(group);
            TextMeshProUGUI note = Ui.Label(card, "n", legend, 0, 14, 40 + legend.Baseline(1.3f), w, Left);
            note.text = Note(group);
            Kit.OneLine(note);
            // The note is forced onto one line, so a clear rect over it shows the full note as a
            // tooltip.
            Hint(Ui.TL(card, "nh", 14, 36, w, 24), new Tip(), Title(group), Note(group));
            // squares
            for (int i = 0; i < n2; i++) {
                // Example: square 12 at 11 per row lands in column 1, row 1, so `cx` = 64 and `cy`
                // = 68 + 50 = 118.
                float cx = 14f + i % perRow * Step;
                float cy = CardTop + i / perRow * Step;
                Slot bg = new Slot(card, "c" + i, cx, cy, 44, 30, null);
                UIInputHandler h2 = Kit.Clicks(bg.Root);
                PassiveTree.LootFilter.Group g = group;
                if (i < list.Count) {
                    string prefab = list[i];
                    // When no drop is found, the square stays without an icon and the tooltip
                    // falls back to the prefab name.
                    ItemDrop it = Kit.Drop(prefab);
                    if (it) {
                        bg.SetIcon(it.m_itemData.GetIcon());
                    }
                    // This only calls `Set`; the card rebuild comes through `_dirty`.
                    h2.m_onLeftClick = delegate { PassiveTree.LootFilter.Set(prefab, PassiveTree.LootFilter.Group.Normal); };
                    Hint(bg.Root, new Tip(), it ? Loc.Item(it.m_itemData.m_shared.m_name) : prefab,
                        L.Id("ui.lootfilter.click-remove", "click - back to Normal"));
                } else {
                    bg.SetIcon(Icons.Get("plus"));
                    bg.SetTint(Palette.Ash);
                    h2.m_onLeftClick = delegate { OpenPicker(g); };
                    Hint(bg.Root, new Tip(), string.Format(L.Id("ui.lootfilter.add", "Add items to «{0}»"), Title(group)), null);
                }
            }
            // Leaves a 10 px gap between cards.
            y += h + 10;
        }
        _cards.sizeDelta = new Vector2(width, y);
        // The total of all card heights and gaps sets the scroll range.
        _box.SetContentHeight(y);
    }

    /// <summary>
    /// Each call makes its own tooltip cache, captured by the returned delegate.
    /// </summary>
    private static Func<Tip> TipOf(string title) {
        Tip cache = new Tip();
        return delegate { return BridgeTips.Text(cache, title, null); };
    }

    /// <summary>Opens the item picker for one group</summary>
    private void OpenPicker(PassiveTree.LootFilter.Group g) {
        _pickFor = g;
        _pickTitle.text = string.Format(L.Id("ui.lootfilter.add", "Add items to «{0}»"), Title(g));
        if (_catalog.Count == 0) {
            Catalog();
        }
        // The search is cleared on each open, and the flag below forces a rebuild either way.
        _search.Clear();
        _main.gameObject.SetActive(false);
        _pick.gameObject.SetActive(true);
        _grid.ScrollTop();
        _pickDirty = true;
        _search.Focus();
    }

    private void ClosePicker() {
        // Focus is dropped before the picker is hidden, so `Typing` stops holding the keys.
        _search.Blur();
        _pick.gameObject.SetActive(false);
        _main.gameObject.SetActive(true);
        _dirty = true; // under the picker Set does no rebuild at all
    }

    /// <summary>
    /// Every item once, counted by the names the game shows: ObjectDB.m_items can hold an item twice.
    /// Jewels get the first section and trophies the last, everything else goes by its crafting section.
    /// </summary>
    private void Catalog() {
        // Deduplicates by localized name: the first prefab with a given name wins, and later
        // prefabs with the same name never appear in the picker.
        HashSet<string> names = new HashSet<string>();
        foreach (GameObject go in ObjectDB.instance.m_items) {
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sd = drop ? drop.m_itemData?.m_shared : null;
            // Items without icons are left out.
            if (sd?.m_icons == null || sd.m_icons.Length == 0) {
                continue;
            }
            string name = Localization.instance.Localize(sd.m_name);
            if (string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal) || !names.Add(name)) {
                continue; // an untranslated "$key" name is not an item the player can read
            }
            ItemDrop.ItemData data = drop.m_itemData;
            int order;
            string section;
            if (PassiveTree.Jewels.Is(data)) {
                order = -1;
                section = L.Id("ui.lootfilter.sec.jewels", "Jewels");
            } else if (sd.m_itemType == ItemDrop.ItemData.ItemType.Trophy) {
                order = 50;
                section = L.Id("ui.lootfilter.sec.trophies", "Trophies");
            } else {
                (int idx, string title) = PassiveTree.UI.CraftCategories.SectionOf(data);
                order = idx;
                section = title;
            }
            _catalog.Add(new Entry { Prefab = go.name, Name = name, Icon = data.GetIcon(), Order = order, Section = section });
        }
        // Sorts by `Order`, then by name ignoring case. `FillPicker` starts a heading whenever
        // `Section` changes, so each section shows as one block only while each order maps to one
        // title.
        _catalog.Sort((a, b) => a.Order != b.Order
            ? a.Order.CompareTo(b.Order)
            : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Rebuilds the picker from the search text and the sections</summary>
    private void FillPicker() {
        _pickDirty = false;
        // Only the headings are destroyed; the squares are hidden or reused below.
        for (int i = _heads.childCount - 1; i >= 0; i--) {
            UnityEngine.Object.Destroy(_heads.GetChild(i).gameObject);
        }
        // An empty or null search shows the whole catalog.
        string text = (_search.Text ?? "").Trim();
        float width = _w - 11f;
        float y = 0;
        // 6 is added back for the missing last gap: (600 + 6) / 54 = 11.2 gives 11 per row.
        int perRow = Mathf.Max(1, Mathf.FloorToInt((width + 6f) / PickStep));
        int slot = 0, inRow = 0;
        string cat = null;
        TextStyle heading = TextStyles.CardLabel;
        foreach (Entry e in _catalog) {
            // Matches any part of the localized name, ignoring case.
            if (text.Length > 0 && e.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) < 0) {
                continue;
            }
            // When the section changes, the previous section's rows are closed first: 12 items at
            // 10 per row is 2 rows, which adds 108 + 6.
            if (e.Section != cat) {
                if (cat != null) {
                    y += Mathf.Ceil(inRow / (float)perRow) * PickStep + 6;
                }
                cat = e.Section;
                inRow = 0;
                RectTransform hr = Ui.TL(_heads, "h", 0, y, width, 28);
                TextMeshProUGUI h = Ui.Label(hr, "t", heading, 0, 2, 4 + heading.Baseline(1.3f), width, Left);
                h.text = e.Section;
                h.color = Palette.Ash;
                Ui.Img(Ui.TL(hr, "l", 0, 24, width, 1), null, Palette.BrassLine14);
                y += 30;
            }
            // The pool grows by one square when needed and never shrinks.
            if (slot == _slots.Count) {
                _slots.Add(NewPickSlot(slot));
            }
            PickSlot s = _slots[slot++];
            PassiveTree.LootFilter.Group g = PassiveTree.LootFilter.OfPrefab(e.Prefab);
            s.Item = e;
            s.Root.gameObject.SetActive(true);
            // Column is `inRow % perRow` and row is `inRow / perRow`, under the current heading.
            // `_heads` sits at the origin of the same content, so both share one y axis.
            s.Root.anchoredPosition = new Vector2(inRow % perRow * PickStep, -(y + inRow / perRow * PickStep));
            // Squares already in the target group get the highlighted background.
            s.Bg.sprite = g == _pickFor ? _slotOn : _slotBg;
            s.Icon.sprite = e.Icon;
            // Shows the group number, the same one as the card captions; Normal shows nothing.
            s.Mark.text = g == PassiveTree.LootFilter.Group.Normal ? "" : ((int)g).ToString();
            inRow++;
        }
        // Closes the rows of the last section.
        if (inRow > 0) {
            y += Mathf.Ceil(inRow / (float)perRow) * PickStep;
        }
        // Hides the pooled squares this search did not use.
        for (int i = slot; i < _slots.Count; i++) {
            _slots[i].Root.gameObject.SetActive(false);
        }
        _heads.sizeDelta = new Vector2(width, y);
        // Adds 4 px below the last row.
        _grid.SetContentHeight(y + 4f);
    }

    /// <summary>
    /// The click and tooltip handlers read `s.Item` when they fire, so they stay right after the
    /// square is reused for another entry.
    /// </summary>
    private PickSlot NewPickSlot(int n) {
        PickSlot s = new PickSlot();
        s.Root = Ui.TL(_grid.Content, "i" + n, 0, 0, PickCell, PickCell);
        s.Bg = Ui.Skinned(s.Root, _slotBg, Styles.SlotHas.Pad);
        // A clear image over the whole square makes all of it catch clicks and hovers.
        Ui.Img(s.Root, null, Palette.Clear).raycastTarget = true;
        s.Icon = Ui.Icon(s.Root, "icon", null, Color.white, 0.5f, 0.5f, 0, 0, 34);
        s.Icon.preserveAspect = true;
        TextStyle num = TextStyles.SlotNum;
        s.Mark = Ui.Label(s.Root, "g", num, 0, 6, 3 + num.Baseline(1.3f), 20, Left);
        UIInputHandler h = s.Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onLeftClick = delegate {
            PassiveTree.LootFilter.Set(s.Item.Prefab, _pickFor);
            // The cards are not rebuilt here; `ClosePicker` marks them when the main view comes
            // back.
            _pickDirty = true; // the group number on the square changes
        };
        BridgeTips.Bind(h, s.Root, delegate {
            // The group is read live, so the tooltip names the group the item is currently in,
            // with no body for Normal.
            PassiveTree.LootFilter.Group g = PassiveTree.LootFilter.OfPrefab(s.Item.Prefab);
            return BridgeTips.Text(s.Tip, s.Item.Name, g == PassiveTree.LootFilter.Group.Normal ? null : Title(g));
        });
        return s;
    }
}

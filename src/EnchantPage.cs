// Enchanting as a jewel-bench drawer. Writes to the
// PassiveTree.UI.EnchantWindow state, renders with TalmeVik-UI.
using System;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using L = PassiveTree.L;
using Loc = LanlaNia.Core.Loc;

namespace LanlaNia.PovSkills;

/// <summary>
/// Draws an enchanting page inside a crafting view. It has a tab chip bar, a scrolling list of
/// enchantment rows under prefix and suffix heads with expandable tier lines, and a side panel
/// holding an item slot, the chosen tier, requirement chips and a hold-to-confirm button. All
/// shared selection state (target item, shown tab, picked row and tier, expanded row, toast) lives
/// in EnchantWindow's static fields, reached through references that Resolve must fill before any
/// other member runs. Each frame, Draw handles drops, advances the hold, re-lays out on resize,
/// rebuilds the list only when a composite state key changes, and refreshes the side panel. Clicks
/// write the shared state and call Changed so the next Draw rebuilds.
/// </summary>
internal sealed class EnchantPage : ICraftPage {
    /// <summary>
    /// The list column is 400 wide; the divider at 418 and the side panel at 437 sit to its right.
    /// </summary>
    const float ListW = 400f;
    const float RowH = 40f;
    const float TierH = 34f;
    const float HeadH = 28f;
    /// <summary>
    /// Height of the side panel's bottom group (Requires label, chips, button); the warning label
    /// is placed just below this offset.
    /// </summary>
    const float BottomH = 190f;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
    const TextAlignmentOptions Right = TextAlignmentOptions.TopRight;
    const TextAlignmentOptions Mid = TextAlignmentOptions.Top;

    // --- resolved PassiveTree internals ---
    static AccessTools.FieldRef<ItemDrop.ItemData> _target;
    static AccessTools.FieldRef<Enchants.Tab> _shownTab;
    static AccessTools.FieldRef<Enchants.Row> _pickRow;
    static AccessTools.FieldRef<int> _pickTier;
    static AccessTools.FieldRef<string> _expanded, _builtKey, _toast;
    static AccessTools.FieldRef<float> _toastUntil;
    static AccessTools.FieldRef<Color> _toastColor;
    /// <summary>
    /// Delegates bound by Resolve to EnchantWindow methods; _onButton runs when a hold completes,
    /// and _place puts a dragged item in the slot.
    /// </summary>
    static Action _onButton;
    static Action<ItemDrop.ItemData> _place;
    static Func<Enchants.Row, int, string> _range;
    static Func<Enchants.Row, Sprite> _themeIcon;
    static AccessTools.FieldRef<InventoryGui, Inventory> _dragInv;
    static Action<InventoryGui, ItemDrop.ItemData, Inventory, int> _setupDrag;

    /// <summary>
    /// Opens a Reflect batch, binds every EnchantWindow field and method by name, plus
    /// InventoryGui's drag inventory field and SetupDragItem, then returns Reflect.Missing for this
    /// batch.
    /// </summary>
    internal static string Resolve() {
        Reflect.Begin();
        var b = typeof(EnchantWindow);
        _target      = Reflect.Static<ItemDrop.ItemData>(b, "target", true);
        _shownTab    = Reflect.Static<Enchants.Tab>(b, "shownTab", true);
        _pickRow     = Reflect.Static<Enchants.Row>(b, "pickRow", true);
        _pickTier    = Reflect.Static<int>(b, "pickTier", true);
        _expanded    = Reflect.Static<string>(b, "expanded", true);
        _builtKey    = Reflect.Static<string>(b, "builtKey", true);
        _toast       = Reflect.Static<string>(b, "toast", true);
        _toastUntil  = Reflect.Static<float>(b, "toastUntil", true);
        _toastColor  = Reflect.Static<Color>(b, "toastColor", true);
        _onButton    = Reflect.Call<Action>(b, "OnButton");
        _place       = Reflect.Call<Action<ItemDrop.ItemData>>(b, "Place");
        _range       = Reflect.Call<Func<Enchants.Row, int, string>>(b, "Range");
        _themeIcon   = Reflect.Call<Func<Enchants.Row, Sprite>>(b, "ThemeIcon");
        _dragInv     = Reflect.Field<InventoryGui, Inventory>("m_dragInventory", true);
        _setupDrag   = Reflect.Call<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                           typeof(InventoryGui), "SetupDragItem");
        return Reflect.Missing;
    }

    // The native hints row.
    internal static void PadHints(CraftHost.HintFill h) {
        // Pad A places; X, which takes the item back, is listed only while an item sits in the
        // slot.
        h.Add(Loc.HintPlace, Core.Pad.Btn.A, null, "+");
        h.Add(Loc.HintPlace, Core.Pad.UpDown);
        if (_target.Invoke() != null) h.Add(Loc.Take, Core.Pad.Btn.X, null, "+");
    }

    internal static int PadPhase() => _target.Invoke() != null ? 1 : 0;   // slot hand / list hand

    internal static void KeyHints(CraftHost.HintFill h) {
        // Right click to take is listed only while the slot holds an item.
        h.Add(Loc.HintQuickMove, "Ctrl", Loc.LMB);
        if (_target.Invoke() != null) h.Add(Loc.Take, Loc.RMB);
    }

    /// <summary>
    /// Id of the row last clicked, or row id + "#" + tier for a tier line; Rebuild makes the
    /// matching line the pad default.
    /// </summary>
    string _padAt;   // pad highlight

    readonly CraftView _view;
    readonly RectTransform _panel;

    // page
    readonly RectTransform _root;       // fills the cover, at the tab top
    readonly CraftHost.TabLight _light = new();
    readonly ChipBar _kinds;
    readonly RectTransform _divider;
    readonly RectTransform _side;
    readonly ScrollBox _box;
    readonly RectTransform _rows;
    readonly float _w;                  // inner width
    /// <summary>
    /// Cleared by Released; the first Draw afterwards forces a rebuild.
    /// </summary>
    bool _shown;

    // right side
    readonly Slot _slot;
    readonly TextMeshProUGUI _name, _pick, _why, _req;
    readonly ReqChip[] _chips = new ReqChip[2];
    readonly GoldButton _button;
    readonly Tip _slotTip = new();

    // styles
    readonly Sprite _rowOn, _rowHover;

    // --- build state ---
    string _key;
    /// <summary>
    /// Tab top and height last applied by Layout; a change in either marks the page dirty.
    /// </summary>
    float _h, _top;
    float _kindsH;
    /// <summary>
    /// Earliest time a non-dirty Draw may rebuild again.
    /// </summary>
    float _next;
    bool _dirty = true;
    /// <summary>
    /// Top and bottom of the expanded row group to scroll into view after a rebuild; -1 means
    /// nothing to reveal.
    /// </summary>
    float _revealTop = -1f, _revealBottom;
    /// <summary>
    /// Item last pushed into the slot, so Set or Clear runs only when the target changes.
    /// </summary>
    ItemDrop.ItemData _slotItem;

    // --- enchant hold ---
    float _busyFrom = -1f;                     // Time.unscaledTime the hold began, or < 0
    /// <summary>
    /// Target, row and tier captured at Press; Busy cancels the hold if any of them differ later.
    /// </summary>
    ItemDrop.ItemData _busyItem;
    Enchants.Row _busyRow;
    int _busyTier;
    /// <summary>
    /// Hold length in seconds: 0.25 s after a press gives progress 0.25 / 0.5 = 0.5.
    /// </summary>
    const float Delay = 0.5f;

    internal EnchantPage(CraftView view, CraftCover cover) {
        _view = view;
        _panel = view.Panel;
        // Inner width leaves 22 on each side, matching the 22 x offset Layout gives the root.
        _w = _panel.sizeDelta.x - 44f;
        _root = cover.Root;

        _rowOn = Skin.Sliced(40, Styles.RowOn);
        _rowHover = Skin.Sliced(40, Styles.RowHover);

        // Created with one empty label per tab, because Draw fills the names. A click shows that
        // tab, collapses any expanded row and marks the page changed.
        _kinds = new ChipBar(_root, "kinds", new string[Enchants.Tabs.Count], i => {
            _shownTab.Invoke() = Enchants.Tabs[i];
            _expanded.Invoke() = null;
            Changed();
        }) { MaxWidth = _w };

        _box = new ScrollBox(_root, "list", ListW, 100f, 96f);
        _rows = Ui.TL(_box.Content, "rows", 0f, 0f, ListW, 0f);

        // The divider starts 18 past the 400-wide list.
        _divider = Ui.TL(_root, "div", 418f, 0f, 1f, 100f);
        Ui.Img(_divider, color: Palette.BrassLine14);

        float sx = 437f;
        float sw = _w - sx;
        _side = Ui.TL(_root, "side", sx, 0f, sw, 100f);

        // Centres the 64 slot horizontally: side width 300 gives x = 118.
        _slot = new Slot(_side, "item", (sw - 64f) * 0.5f, 6f, size: 64);
        var sh = Kit.Clicks(_slot.Root);
        sh.m_onLeftClick  = _ => Put();
        // A right click clears the shared target only when one is set, plays the lift sound and
        // forces a rebuild.
        sh.m_onRightClick = _ => { if (_target.Invoke() == null) return; _target.Invoke() = null; JewelSfx.Lift(); Changed(); };
        // The tooltip shows the item's own tip when the slot is filled, and otherwise a hint on
        // how to fill it.
        BridgeTips.Bind(sh, _slot.Root, () => _target.Invoke() != null
            ? Inv.Tips.ForItem(_target.Invoke())
            : BridgeTips.Text(_slotTip, L.Id("enchant.ui.tab", "Enchant"),
                                       L.Id("enchant.ui.cell", "Drag an item here or Ctrl+click it in your bag")));

        var reqCard = Theme.TextStyles.CardLabel;
        var head    = Theme.TextStyles.Heading;
        float h1 = head.Baseline(1.3f);
        // The name sits below the slot, whose 64 height starts at 6.
        _name = Ui.Label(_side, "name", head, 0f, 0f, 84f + h1, sw, Mid);
        Kit.OneLine(_name);

        var sub = Theme.TextStyles.Legend;
        float h2 = sub.Baseline(1.3f);
        _pick = Wrapped(Ui.Label(_side, "pick", sub, 0f, 0f, 118f + h2, sw, Mid), sw);

        var warn = Theme.TextStyle.Body(14f, Theme.Alerts.RedTint);
        float h3 = warn.Baseline(1.3f);
        _why = Wrapped(Ui.Label(_side, "why", warn, 0f, 0f, BottomH + h3, sw, Mid), sw);

        // Bottom group: Requires, the two rows, then the button.
        var bottom = Ui.BL(_side, "bottom", 0f, 0f, sw, BottomH);
        float h4 = reqCard.Baseline(1.3f);
        // Side shows this label only when a chip is visible, and moves it just above the top chip.
        _req = Ui.Label(bottom, "req", reqCard, 0f, 0f, h4, sw, Left);
        _req.text = Loc.Requires;
        for (int i = 0; i < _chips.Length; i++) {
            _chips[i] = new ReqChip(bottom, "chip" + i);
            _chips[i].Stretch(sw);
            _chips[i].Show(false);
        }
        _button = new GoldButton(bottom, "go", sw, Press);

        // The button keeps a fixed offset inside the bottom group, so chip changes never shift it.
        _button.Root.anchoredPosition = new Vector2(0f, -140f);
    }

    /// <summary>
    /// Turns on wrapping and fixes the box at w by 64, so two-line texts such as tier plus range
    /// fit.
    /// </summary>
    static TextMeshProUGUI Wrapped(TextMeshProUGUI label, float w) {
        label.textWrappingMode = TextWrappingModes.Normal;
        label.rectTransform.sizeDelta = new Vector2(w, 64f);
        return label;
    }

    // --- input ---------------------------------------------------------------

    void Press() {
        // A second press during a hold cancels it; otherwise the current target, row and tier are
        // snapshotted.
        if (_busyFrom >= 0f) { StopBusy(); return; }
        _busyFrom = Time.unscaledTime;
        _busyItem = _target.Invoke();
        _busyRow = _pickRow.Invoke();
        _busyTier = _pickTier.Invoke();
        _dirty = true;
    }

    /// <summary>
    /// Resets the progress bar with -1 and marks dirty so Side restores the normal button label.
    /// </summary>
    void StopBusy() {
        _busyFrom = -1f;
        _button.SetProgress(-1f);
        _dirty = true;
    }

    // The hold runs to its end unless the item or the choice changed under it.
    void Busy() {
        // Runs every frame. Example: pressed at 10.0, at 10.3 t = 0.6 and the bar shows 0.6; at
        // 10.5 t reaches 1, the hold stops, _onButton fires and the page is marked changed.
        if (_busyFrom < 0f) return;
        float t = (Time.unscaledTime - _busyFrom) / Delay;
        if (_target.Invoke() != _busyItem || _pickRow.Invoke() != _busyRow || _pickTier.Invoke() != _busyTier) {
            StopBusy();
            return;
        }
        if (t < 1f) { _button.SetProgress(t); return; }
        StopBusy();
        _onButton();
        Changed();
    }

    /// <summary>
    /// Nulls the shared builtKey and sets _dirty, so the next Draw skips the 0.2 s throttle.
    /// </summary>
    void Changed() {
        _builtKey.Invoke() = null;
        _dirty = true;
    }

    void Put() {
        var gui = InventoryGui.instance;
        var p = Player.m_localPlayer;
        var dragged = CraftHost.Dragged;      // read before anything clears it
        // Accepts only a drag whose source inventory is the local player's.
        if (gui == null || p == null || dragged == null || _dragInv.Invoke(gui) != p.GetInventory()) return;
        // Clears the drag via SetupDragItem with null item and inventory before the item is
        // placed.
        _setupDrag.Invoke(gui, null, null, 1);
        _place.Invoke(dragged);
        _dirty = true;
    }

    // --- page body -----------------------------------------------------------

    public float Fit => 0f;               // sized below PlanHeight: no height ask

    /// <summary>
    /// Leaving the page cancels a running hold and turns the tab light off.
    /// </summary>
    public void Released() { _shown = false; if (_busyFrom >= 0f) StopBusy(); _light.Off(); }
    public void Dropped()  { _light.Drop(); }

    public void Draw() {
        var p = Player.m_localPlayer;

        // First frame after a release: forces a rebuild.
        if (!_shown) { _shown = true; _dirty = true; }
        _light.Light(_view, EnchantTab.TabIndex(_view));

        // Vanilla owns the mouse: release lands on the skin, not the slot, so
        // the slot reads it here.
        if (Input.GetMouseButtonUp(0) && CraftHost.TakesDrops && CraftHost.Dragged != null && Kit.Over(_slot.Root))
            Put();

        // Runs before the throttle so hold progress advances every frame.
        Busy();
        _box.Tick(_root);

        float top = CraftHost.TabTop(_view);
        // Height below the tab top, leaving a 22 bottom margin.
        float h = _panel.sizeDelta.y - top - 22f;
        if (top != _top || h != _h) _dirty = true;        // the resize, applied at once
        // Nothing changed, so the last frame's rows are still standing -- skip
        // the rebuild.
        if (!_dirty && Time.unscaledTime < _next) return;
        // Without changes, state is rechecked at most every 0.2 s.
        _next = Time.unscaledTime + 0.2f;
        _dirty = false;

        // The target may have been taken from the bag.
        var target = _target.Invoke();
        // Clears the shared target if it left the player's inventory.
        if (target != null && !p.GetInventory().ContainsItem(target)) target = _target.Invoke() = null;

        // With no tab chosen, uses the target's tab, else the first tab, and writes the choice
        // back.
        var shown = _shownTab.Invoke() ?? (_shownTab.Invoke() = Enchants.TabOf(target) ?? Enchants.Tabs[0]);
        var names = new string[Enchants.Tabs.Count];
        for (int i = 0; i < names.Length; i++) names[i] = Enchants.TabName(Enchants.Tabs[i]);
        _kinds.SetLabels(names);
        _kinds.SetOn(Enchants.Tabs.IndexOf(shown));

        Layout(top, h);

        string mine = null, gear = null;
        // Raw custom-data strings go into the key, so learning an enchantment or changing the
        // gear's own data triggers a rebuild.
        p.m_customData?.TryGetValue("pt.enchants", out mine);
        if (target != null) target.m_customData?.TryGetValue("pt.gear", out gear);
        var pickRow = _pickRow.Invoke();
        int pickTier = _pickTier.Invoke();

        // Joins tab, expanded row, target hash, picked row id with tier, and both strings; the
        // list is rebuilt only when this differs from the last key.
        var key  = shown.Id + "|" + _expanded.Invoke() + "|" + (target != null ? target.GetHashCode() : 0)
                 + "|" + pickRow?.Id + pickTier + "|" + mine + "|" + gear;
        if (key != _key) {
            _key = key;
            Rebuild(p, shown, target, pickRow, pickTier);
        }
        // Runs after Rebuild has set the content height, so the reveal can scroll to the expanded
        // group.
        if (_revealTop >= 0f) {
            _box.Reveal(_revealTop, _revealBottom, 8f);
            _revealTop = -1f;
        }

        // Side refreshes on every pass that gets past the throttle, rebuilt or not.
        Side(p, target, pickRow, pickTier);
    }

    // --- the list: prefix / suffix heads, rows with boss cards expanding ---

    void Rebuild(Player p, Enchants.Tab shown, ItemDrop.ItemData target, Enchants.Row pickRow, int pickTier) {
        // Clears old rows back to front before new lines are laid out from y = 0.
        for (int i = _rows.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);

        // Bosses last, then by place and by theme.
        var list = Enchants.Rows.Where(r => Enchants.OnTab(r, shown, target))
                                .OrderBy(r => r.Boss != null ? 1 : 0).ThenBy(r => r.Place)
                                .ThenBy(r => r.Theme == null ? 99 : Enchants.Themes.IndexOf(r.Theme)).ToList();

        float y = 0f;

        // An empty tab shows one head line and sizes the box to it.
        if (list.Count == 0) { Head(ref y, L.Id("enchant.ui.empty", "No enchantments for this kind of item")); _box.SetContentHeight(y + 4f); return; }

        string expanded = _expanded.Invoke();
        // Starts at -1 so the first row always emits a head; a head is written each time place
        // changes between 0 (prefix) and nonzero (suffix).
        int section = -1;
        int td = 0, th = 0;
        foreach (var r in list) {
            int place = r.Place != 0 ? 1 : 0;
            if (section != place) {
                section = place;
                Head(ref y, place == 0
                    ? L.Id("enchant.ui.prefixes", "PREFIXES") : L.Id("enchant.ui.suffixes", "SUFFIXES"));
            }
            // With no target in the slot, every row counts as fitting.
            bool fits = target == null || Enchants.Fits(r, target);
            bool open = Enchants.AnyOpen(p, r) && fits;
            bool exp  = expanded == r.Id;

            int floor = -1;
            // Highest open tier, searching 5 down to 0: with tiers 0 to 2 open, floor is 2; -1
            // hides the gold label.
            for (int t = 5; t >= 0 && floor < 0; t--) if (Enchants.Open(p, r, t)) floor = t;

            string title = PassiveTree.RunicCraft.EnchantLoot.RowName(r);
            // Tint: white for boss rows, the theme colour for themed rows, a fixed beige
            // otherwise.
            Color head = r.Boss != null ? Color.white : r.Theme != null ? r.Theme.Color : new Color(0.85f, 0.82f, 0.75f);

            // The row shows as selected only when it is picked with no tier (pickTier < 0); a
            // click toggles its expansion.
            var row = Line(y, RowH, title, open,
                           pickRow == r && pickTier < 0,
                           () => { _expanded.Invoke() = _expanded.Invoke() == r.Id ? null : r.Id; _padAt = r.Id; Changed(); });
            if (_padAt == r.Id) CraftHost.PadDefault = row;   // identity, rebuilt or not
            Ui.Icon(row, "i", _themeIcon(r), head, 0f, 0.5f, 10f, 0f, 24f).preserveAspect = true;
            Kit.RowText(row, RowH, Theme.TextStyles.RowName, title, 42f, 274f, Left);
            if (floor >= 0) Kit.RowText(row, RowH, Theme.TextStyles.Legend, Enchants.Labels[floor], 320f, 48f,
                                        Right, Palette.Gold);
            Ui.Icon(row, "f", Theme.Icons.Get(exp ? "up" : "down"),
                    Palette.Ash, 1f, 0.5f, -10f, 0f, 12f).preserveAspect = true;
            float lineFrom = y;
            y += RowH;

            if (!exp) continue;

            // Tier lines run from tier 5 down, skipping tiers the row lacks.
            for (int t = 5; t >= 0; t--) {
                if (r.Tiers[t] == null) continue;
                // A copy of t for the click closure, since t keeps changing in the loop.
                int tier = t;
                bool o = Enchants.Open(p, r, t) && fits;
                string range = _range(r, t);
                var tline = Line(y, TierH, Enchants.Labels[t] + " · " + title + "\n" + range, o,
                                 pickRow == r && pickTier == t,
                                 () => { _pickRow.Invoke() = r; _pickTier.Invoke() = tier; _padAt = r.Id + "#" + tier; JewelSfx.Place(); Changed(); });
                if (_padAt == r.Id + "#" + t) CraftHost.PadDefault = tline;
                Kit.RowText(tline, TierH, Theme.TextStyles.Legend, Enchants.Labels[t], HeadH, TierH, Left, Palette.Gold);
                Kit.RowText(tline, TierH, Theme.TextStyles.StatLabel, range, 66f, 210f, Left);
                // Divine dust takes cost slot 0 if needed, and plain dust the next free slot.
                Enchants.CostOf(t, ref td, ref th);
                int i = 0;
                if (th > 0) Cost(tline, i++, "PT_DivineAzuriteDust", th);
                if (td > 0) Cost(tline, i,   "PT_AzuriteDust",       td);
                y += TierH;
            }
            // The reveal covers the row head and all its tier lines.
            _revealTop = lineFrom;
            _revealBottom = y;
        }

        _rows.sizeDelta = new Vector2(ListW, y);
        // 4 extra units of scroll padding below the last line.
        _box.SetContentHeight(y + 4f);
    }

    void Head(ref float y, string text) {
        var st = Theme.TextStyles.CardLabel;
        // Centres a label of height size × 1.3 in the 28 head band.
        float h = st.Size * 1.3f;
        var l = Ui.Label(Ui.TL(_rows, "h", 0f, y, ListW, HeadH), "t", st, 0f, 10f, (HeadH - h) * 0.5f + st.Baseline(1.3f), 380f, Left);
        l.text = text;
        l.color = Palette.Ash;
        y += HeadH;
    }

    RectTransform Line(float y, float h, string tip, bool on, bool selected, Action click) {
        var line = Kit.Band(_rows, y, ListW, h, _rowOn, _rowHover, on, selected, click, out var hand);
        // The tooltip splits at the first newline into title and body; with no newline the body is
        // empty.
        int cut = tip.IndexOf('\n');              // the second line carries the roll range
        var cache = new Tip();
        BridgeTips.Bind(hand, line, () =>
            BridgeTips.Text(cache, cut < 0 ? tip : tip.Substring(0, cut), cut < 0 ? "" : tip.Substring(cut + 1)));
        return line;
    }

    /// <summary>
    /// Places the n-th cost from the right edge in steps of 58: n = 1 gives right = 68, with the
    /// amount in a 32-wide box ending 22 left of the icon.
    /// </summary>
    static void Cost(RectTransform line, int n, string prefab, int amount) {
        float right = 10f + n * 58f;
        var drop = Kit.Drop(prefab);
        if (drop) Ui.Icon(line, "c", drop.m_itemData.GetIcon(), Color.white, 1f, 0.5f, -right, 0f, 18f).preserveAspect = true;
        Kit.RowText(line, TierH, Theme.TextStyles.Legend, amount.ToString(), ListW - right - 22f - 32f, 32f,
                    Right);
    }

    // --- side: the selected item, the chosen tier, and the button -----------

    void Layout(float top, float h) {
        // Also tracks the chip bar's height, because the list starts 12 below it.
        if (top == _top && h == _h && _kinds.Height == _kindsH) return;   // no tab move: no resize
        _top = top;
        _h = h;
        _kindsH = _kinds.Height;

        float listTop = _kindsH + 12f;
        _root.anchoredPosition = new Vector2(22f, -top);
        _root.sizeDelta = new Vector2(_w, h);
        _box.Place(0f, listTop, ListW, h - listTop, 8f);
        _divider.anchoredPosition = new Vector2(418f, -listTop);
        _divider.sizeDelta = new Vector2(1f, h - listTop);
        _side.anchoredPosition = new Vector2(437f, -listTop);
        // The side panel keeps the width it got at construction; only its height follows the tab.
        _side.sizeDelta = new Vector2(_side.sizeDelta.x, h - listTop);
    }

    void Side(Player p, ItemDrop.ItemData target, Enchants.Row pickRow, int pickTier) {
        bool held = target != null;
        if (target != _slotItem) {
            _slotItem = target;
            if (held) _slot.Set(target); else _slot.Clear();
        }

        _name.text = held ? Loc.Item(target.m_shared.m_name) : "";
        // A picked row without a tier (tier < 0) does not count as a pick.
        bool havePick = pickRow != null && pickTier >= 0;
        _pick.text = havePick
            ? Enchants.Labels[pickTier] + " · " + PassiveTree.RunicCraft.EnchantLoot.RowName(pickRow) + "\n" + _range(pickRow, pickTier)
            : "";

        // An enchanted item switches the button to removal, which costs RemoveCost plain dust and
        // no divine dust.
        bool hasEnch = held && Enchants.Of(target) != null;

        int needDrops = 0, needDust = 0;
        string why;
        if (hasEnch) {
            needDrops = Enchants.RemoveCost;
            _button.SetLabel(L.Id("enchant.ui.remove-short", "Remove enchantment"));
            why = Enchants.Pay(needDrops, 0);
        } else {
            _button.SetLabel(L.Id("enchant.ui.apply", "Enchant"));
            if (havePick) {
                Enchants.CostOf(pickTier, ref needDrops, ref needDust);
                // The reason from Why wins; the payment check only runs when it returns null, and
                // null from both means ready.
                why = Enchants.Why(p, target, pickRow, pickTier) ?? Enchants.Pay(needDrops, needDust);
            } else why = held ? "Open an enchantment on the left and choose its tier" : null;
        }
        // Enabled only with an item, no blocking reason, and either removal or a picked row.
        _button.SetEnabled(held && why == null && (hasEnch || pickRow != null));
        if (_busyFrom >= 0f) _button.SetLabel(hasEnch ? "Removing…" : "Enchanting…");

        // A bottom group, so the button's place never moves: the hidden chip
        // frees its own height and the group sits flush.
        bool shown = held || pickRow != null;
        // Chips stack up from 128. With chip height 30: chip 1 goes at -98 and returns 92, chip 0
        // at -62 returns 56, and Requires lands at -36. Untouched 128 means no chip shows.
        float y = 128f;
        y = Chip(1, shown ? needDust  : 0, "PT_DivineAzuriteDust", p, y);
        y = Chip(0, shown ? needDrops : 0, "PT_AzuriteDust",       p, y);
        bool anyChip = y < 128f;
        if (_req.gameObject.activeSelf != anyChip) _req.gameObject.SetActive(anyChip);
        _req.rectTransform.anchoredPosition = new Vector2(0f, -(y - 20f));

        // The toast overrides the reason until toastUntil; keeping _dirty set stops the throttle
        // from delaying its removal.
        if (Time.unscaledTime < _toastUntil.Invoke()) {
            _why.text = _toast.Invoke();
            _why.color = _toastColor.Invoke();
            _dirty = true;
        } else if (held) {
            _why.text = why ?? "";
            // Red for a real blocking reason; ash for the pick-a-tier hint.
            _why.color = (havePick || hasEnch) ? Alerts.RedTint : Palette.Ash;
        } else {
            _why.text = L.Id("enchant.ui.cell", "Drag an item here or Ctrl+click it in your bag");
            _why.color = Palette.Ash;
        }
    }

    // One requirement row; a hidden chip keeps the height it was given.
    float Chip(int i, int need, string prefab, Player p, float y) {
        // No chip when nothing is needed or the prefab is not found; y passes through unchanged.
        var drop = need > 0 ? Kit.Drop(prefab) : null;
        if (!drop) { _chips[i].Show(false); return y; }
        // Counts dust in the bag plus dust near the player.
        int have = PassiveTree.RunicCraft.Anvil.InBag(prefab) + PassiveTree.RunicCraft.Anvil.NearDust(p, prefab);
        _chips[i].Fill(drop.m_itemData.GetIcon(), drop.m_itemData.m_shared.m_name,
                       need, have, have >= need, false, Loc.Have);
        // Places the chip, then returns the next y above it with a 6 gap.
        _chips[i].Root.anchoredPosition = new Vector2(0f, -(y - _chips[i].H));
        return y - _chips[i].H - 6f;
    }
}

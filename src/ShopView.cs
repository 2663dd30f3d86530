/*
 * Draws a merchant page over the hall shop window. It reads that window's private static state
 * through reflected field refs and calls its private Pick, Buy, ToggleSell and Renew through
 * delegates. Patch must run first: it binds those refs, registers the page with the craft host and
 * hooks InventoryGui.Update for the gamepad Y toggle. The host then builds the page and calls Draw
 * every frame. Draw lays out again when the height changes, refreshes at most every 0.2 seconds
 * unless marked dirty, and rebuilds the rows only when a signature of mode, selection, coins and
 * rows changes. Clicks and buttons never change shop state here; they call the window's verbs and
 * set the dirty flag so the next Draw reads the result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;
using Pad = LanlaNia.Core.Pad;

namespace LanlaNia.PovSkills {
  /// <summary>A hall shop dressed as one of the craft pages: the merchant's column with its
  /// list of goods or sellable items on the right, the purchase card on the left, and choosing
  /// a row shows its sprite and text. Draws what the mod puts on screen; everything it actually
  /// does stays the mod's code.</summary>
  internal sealed class ShopView : ICraftPage {
    const string Name = "Merchant window";

    /// <summary>
    /// The card gets the panel width less StoreW and Gap; a 900-wide panel gives a 508-wide card.
    /// </summary>
    const float StoreW = 380f, Gap = 12f;             // the merchant, then the card
    const float Inset = 22f, StoreInner = 336f;       // store column padding and wrap width
    /// <summary>
    /// RowStep is 4 more than RowH, which leaves a 4-unit gap between rows; Rebuild subtracts that
    /// gap once after the last row.
    /// </summary>
    const float RowW = 326f, RowH = 48f, RowStep = 52f;
    const float BarRoom = 11f, ActGap = 12f, EndPad = 4f;
    const float Leading = 1.3f;
    const float PurseY = 60f, RuleY = 84f;            // the purchase panel's heading rows
    /// <summary>
    /// DetailsY works out to 96, just under the rule at 84.
    /// </summary>
    const float DetailsY = RuleY + 12f;               // …and the scroll box under them
    const float SlotY = 6f, NameY = SlotY + 78f;
    const float PriceY = 116f;
    const float InfoY = 150f;
    const float TextGap = 10f;                        // between the info and the status text
    const int ActH = 44, RenewH = 50, PanelSprite = 64, RuleSprite = 128;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft,
      Right = TextAlignmentOptions.TopRight, Mid = TextAlignmentOptions.Top;

    /// <summary>
    /// All bound fields are static on the window, so these refs are bound once in Patch and read
    /// with no instance.
    /// </summary>
    static readonly Type Win = typeof(HallMapShopWindow);
    static AccessTools.FieldRef<ShopSource> _src;
    static AccessTools.FieldRef<List<ShopRow>> _rowsShown;
    static AccessTools.FieldRef<int> _sel;
    static AccessTools.FieldRef<bool> _selling, _saleBusy;
    static AccessTools.FieldRef<bool> _toastBad;
    static AccessTools.FieldRef<ItemDrop.ItemData> _armed;
    static AccessTools.FieldRef<string> _toast;
    static AccessTools.FieldRef<float> _toastUntil;
    static Action<int> _pick;          // the window's private Pick / Buy / ToggleSell / Renew,
    static Action _buy;               // reflected in Patch
    static Action _toggleSell;
    static Action _renew;
    /// <summary>
    /// Set only when CraftHost.Add succeeds; SellPad does nothing while it is null or marked
    /// broken.
    /// </summary>
    static CraftHost.Window _window;   // the shop's own entry, for failure reporting

    /// <summary>
    /// Cleared and refilled on each refresh to build the row signature compared against _key.
    /// </summary>
    readonly StringBuilder _sig = new StringBuilder();
    readonly RectTransform _root, _card, _store, _rows, _infoAt, _statusAt;
    readonly float _cardW, _boxW, _listY;
    readonly TextMeshProUGUI _title, _sub, _label, _info, _coins, _purse, _name, _price, _status;
    readonly ChipBar _modes;
    readonly ScrollBox _list, _box;
    readonly Slot _slot;
    readonly GoldButton _go, _renewBtn;
    readonly Sprite _rowOn, _rowHover, _frame;

    /// <summary>
    /// Last row signature; setting it to null forces a Rebuild on the next refresh.
    /// </summary>
    string _key;
    /// <summary>
    /// _h is the last page height seen; _next is the unscaled time before which a clean Draw skips
    /// its refresh.
    /// </summary>
    float _h, _next;
    /// <summary>
    /// Double-click tracking: the last clicked row index, or -1 after a double so a third press
    /// starts over.
    /// </summary>
    int _clickRow = -1;
    float _clickAt;
    /// <summary>
    /// Starts dirty so the first Draw fills every text and button.
    /// </summary>
    bool _dirty = true, _renewShown;
    /// <summary>
    /// What the slot now shows, so the slot is reset only when the chosen row's item or icon
    /// changes.
    /// </summary>
    ItemDrop.ItemData _slotItem;
    Sprite _slotIcon;

    /// <summary>Binds the shop window's fields and verbs, registers the page with the craft
    /// host and hooks the gamepad toggle; returns what is missing or refused, else null.</summary>
    internal static string Patch(Harmony harmony) {
      // Every bind below passes true, and the check after them returns Reflect.Missing before
      // registration, so the page is never added with part of its bindings.
      Reflect.Begin();
      _src = Reflect.Static<ShopSource>(Win, "src", true);
      _rowsShown = Reflect.Static<List<ShopRow>>(Win, "shown", true);
      _sel = Reflect.Static<int>(Win, "sel", true);
      _selling = Reflect.Static<bool>(Win, "selling", true);
      _saleBusy = Reflect.Static<bool>(Win, "saleBusy", true);
      _toastBad = Reflect.Static<bool>(Win, "toastBad", true);
      _armed = Reflect.Static<ItemDrop.ItemData>(Win, "armed", true);
      _toast = Reflect.Static<string>(Win, "toast", true);
      _toastUntil = Reflect.Static<float>(Win, "toastUntil", true);
      _pick = Reflect.Call<Action<int>>(Win, "Pick", new[] { typeof(int) }, true);
      _buy = Reflect.Call<Action>(Win, "Buy", Type.EmptyTypes, true);
      _toggleSell = Reflect.Call<Action>(Win, "ToggleSell", Type.EmptyTypes, true);
      _renew = Reflect.Call<Action>(Win, "Renew", Type.EmptyTypes, true);
      if (Reflect.Missing != null) return Reflect.Missing;
      // Wanted shows the page only while the host reports the shop open and the window has a
      // source; PadPhase packs purse as 1 and selling as 2, so a purse while selling gives 3.
      var window = new CraftHost.Window {
        Name = Name, Id = "povshop", Pov = PovWindow.Shop, Bare = true,
        Wanted = view => CraftHost.Open(PovWindow.Shop) && _src() != null,
        Make = (view, cover) => new ShopView(view, cover),
        PadHints = h => {
          h.Add(Loc.HintPlace, Pad.UpDown);
          // The X hint names the current action: the Sell word while selling, else the plain Buy
          // word.
          h.Add(_selling() ? ModeWords()[1] : BuyWord, Pad.Btn.X, null, "+");
          // Y is hinted only with a purse, the same condition under which Draw shows the mode
          // chips.
          if (HasPurse()) h.Add(ModeWords()[0] + " / " + ModeWords()[1], Pad.Btn.Y, null, "+");
        },
        PadPhase = () => (HasPurse() ? 1 : 0) + (_selling() ? 2 : 0)
      };
      // Looked up as optional: without it the page still registers, only the gamepad toggle is
      // absent.
      var update = Reflect.Method(typeof(InventoryGui), "Update", null, false);
      if (update != null) harmony.Patch(update, new HarmonyMethod(typeof(ShopView), nameof(SellPad)));
      string error = CraftHost.Add(harmony, window);
      if (error == null) _window = window;
      return error;
    }

    /// <summary>Builds the merchant's column on the right of the craft panel and the purchase
    /// card on its left.</summary>
    ShopView(CraftView view, CraftCover cover) {
      // Both faces are parented to the cover's root, whose height Draw follows.
      _root = cover.Root;
      float panelW = view.Panel.sizeDelta.x, panelH = view.Panel.sizeDelta.y;
      _cardW = panelW - Gap - StoreW;
      _rowOn = Skin.Sliced(48, Styles.RowOn);
      _rowHover = Skin.Sliced(48, Styles.RowHover);
      // One frame sprite, ActH square, shared by every row's icon backdrop.
      _frame = Skin.Box(ActH, ActH, Styles.SlotHas, 0);

      // The merchant's column: title, trader line, coins, the list heading and the rows.
      _store = PanelAt(_root, "store", panelW - StoreW, StoreW, panelH);
      var headS = TextStyle.Display(24f, Palette.Gold, 6f);
      _title = Ui.Label(_store, "t", headS, 0f, Inset, Inset + headS.Baseline(1.1f), 196f, Left);
      Kit.OneLine(_title);
      var standS = TextStyle.SemiBold(BarRoom, Palette.Brass, 3f);
      // With a 24-point title this is 22 + 26.4 + 2 = 50.4, the top of the trader line.
      float bannerTop = Inset + headS.Size * 1.1f + 2f;
      _sub = Ui.Label(_store, "s", standS, 0f, Inset, bannerTop + standS.Baseline(Leading), StoreInner, Left);
      _sub.fontStyle = FontStyles.UpperCase;
      var wealthS = TextStyle.Bold(20f, Palette.Gold);
      // Anchored right at -52 so the coin icon placed next can sit in the corner beside it.
      _coins = Ui.Label(_store, "c", wealthS, 1f, -52f, 26f + wealthS.Baseline(1.2f), 120f, Right);
      var coinDrop = Kit.Drop("Coins");
      // The icon is null when the Coins drop is not found, so the line still builds.
      Ui.Icon(_store, "ci", coinDrop ? coinDrop.m_itemData.GetIcon() : null, Color.white, 1f, 1f,
        -(13f + 9f), -(13f + 15f), 24f).preserveAspect = true;
      var warnS = TextStyles.CardLabel;
      // Moves down past the trader line: 50.4 + 11 × 1.3 + 16 = 80.7 for the list heading.
      bannerTop += standS.Size * Leading + 16f;
      _label = Ui.Label(_store, "g", warnS, 0f, Inset, bannerTop + warnS.Baseline(Leading), StoreInner, Left);
      // The list starts under the heading; Layout later sizes it to the page height.
      _listY = bannerTop + warnS.Size * Leading + 6f;
      _list = new ScrollBox(_store, "list", RowW, 312f, 104f);
      _rows = Ui.TL(_list.Content, "rows", 0f, 0f, RowW, 0f);

      // The purchase card, left of the merchant's column.
      _card = PanelAt(_root, "card", 0f, _cardW, panelH);
      // A 508-wide card gives innerW 464 and _boxW 453.
      float innerW = _cardW - Inset * 2f;
      _boxW = innerW - BarRoom;
      // (i == 1) != selling is true only when the pressed chip differs from the current mode, so
      // pressing the active chip just marks dirty.
      _modes = new ChipBar(_card, "modes", new string[2], i => { if (i == 1 != _selling()) _toggleSell(); _dirty = true; });
      _modes.Show = new[] { true, true };   // both stay, but only once there is a purse to sell to
      _modes.Root.anchoredPosition = new Vector2(Inset, -Inset);
      var ruleS = TextStyles.Legend;
      _purse = Ui.Label(_card, "purse", ruleS, 0f, Inset, PurseY + ruleS.Baseline(Leading), innerW, Left);
      Kit.OneLine(_purse);
      Ui.Img(Ui.TL(_card, "rule", Inset, RuleY, innerW, 1f),
        Skin.HGradient(RuleSprite, Palette.Brass55, Palette.Clear), Color.white);
      // The details box: the chosen item's slot, name, price, info and status.
      _box = new ScrollBox(_card, "details", _boxW, 100f, DetailsY);
      var box = _box.Content;
      // Centres the 64-wide slot in the details box.
      _slot = new Slot(box, "item", (_boxW - 64f) / 2f, SlotY, PanelSprite, 40, null, false);
      // A clear image makes the whole slot catch the pointer for its tooltip.
      Ui.Img(_slot.Root, null, Palette.Clear).raycastTarget = true;
      var slotTip = new Tip();
      // The tooltip is resolved on each hover from Chosen, so it follows the current selection.
      BridgeTips.Bind(_slot.Root.gameObject.AddComponent<UIInputHandler>(), _slot.Root, () => TipOf(Chosen(), slotTip));
      var nameS = TextStyles.Heading;
      _name = Ui.Label(box, "name", nameS, 0f, 0f, NameY + nameS.Baseline(Leading), _boxW, Mid);
      Kit.OneLine(_name);
      _price = Ui.Label(box, "price", ruleS, 0f, 0f, PriceY + ruleS.Baseline(Leading), _boxW, Mid);
      _price.color = Palette.Gold;
      var textS = TextStyle.Body(14f, Palette.Ash);
      // Info and status both start at InfoY; Stack moves the status under the info once both are
      // measured.
      _infoAt = Ui.TL(box, "info", 0f, InfoY, _boxW, 0f);
      _info = Wrapped(_infoAt, textS, Left);
      _statusAt = Ui.TL(box, "status", 0f, InfoY, _boxW, 0f);
      _status = Wrapped(_statusAt, textS, Mid);
      // The renew and buy/sell buttons, docked at the card's foot by Layout.
      _renewBtn = new GoldButton(_card, "renew", innerW, () => { _renew(); _dirty = true; }, RenewH, true, TextStyles.BtnDarkText);
      _go = new GoldButton(_card, "go", innerW, () => { _buy(); _dirty = true; }, ActH);
    }

    /// <summary>One of the shop's two faces: a framed panel with its own sliced skin that
    /// catches the pointer.</summary>
    static RectTransform PanelAt(RectTransform parent, string name, float x, float w, float h) {
      var p = Ui.TL(parent, name, x, 0f, w, h);
      Ui.Panel(p, Skin.Sliced(PanelSprite, Styles.Panel), Styles.Panel, true);
      Kit.Clicks(p);
      return p;
    }

    static TextMeshProUGUI Wrapped(RectTransform at, TextStyle style, TextAlignmentOptions align) {
      // The label takes its holder's width, and wrapping is turned on so measuring gives a height
      // over several lines.
      var t = Ui.Label(at, "text", style, 0f, 0f, style.Baseline(Leading), at.sizeDelta.x, align);
      t.textWrappingMode = TextWrappingModes.Normal;
      return t;
    }

    /// <summary>Sizes both faces to the page height, docks the buttons at the card's foot and
    /// gives the details box what is left above them, less the renew button while it shows.</summary>
    void Layout(float h) {
      _card.sizeDelta = new Vector2(_cardW, h);
      _store.sizeDelta = new Vector2(StoreW, h);
      // The list fills from _listY down to Inset above the foot, clamped at zero; a 600-high page
      // with _listY near 101 gives about 477.
      _list.Place(Inset, _listY, RowW, Mathf.Max(0f, h - _listY - Inset), 7f);
      // Top of the buy button: 600 − 22 − 44 = 534.
      float go = h - Inset - ActH;
      _go.Root.anchoredPosition = new Vector2(Inset, -go);
      // Renew sits one gap above buy: 534 − 12 − 50 = 472.
      _renewBtn.Root.anchoredPosition = new Vector2(Inset, -(go - ActGap - RenewH));
      float extra = _renewShown ? RenewH + ActGap : 0f;
      // The box ends a gap above the buttons: 534 − 12 − 62 − 96 = 364 with renew showing, 426
      // without, never below zero.
      _box.Place(Inset, DetailsY, _boxW, Mathf.Max(0f, go - ActGap - extra - DetailsY), 8f);
    }

    /// <summary>Stacks the info and the status text under the price and ends the box at the
    /// last of them plus a little room.</summary>
    void Stack() {
      float y = InfoY;
      // Each FitText returns its block's height plus a gap, so status starts right under info, or
      // at InfoY when info is empty.
      y += FitText(_infoAt, _info, y);
      y += FitText(_statusAt, _status, y);
      _box.SetContentHeight(y + EndPad);
    }

    /// <summary>A wrapped text block pinned at <paramref name="y"/>: measured at the box's
    /// width so the laid-out height is the real one, and an empty block keeps none.</summary>
    float FitText(RectTransform at, TextMeshProUGUI text, float y) {
      float h = string.IsNullOrEmpty(text.text) ? 0f
        : Mathf.Ceil(Ui.Measure(text, text.text, _boxW, 0f).y);   // never half a pixel of drift
      at.anchoredPosition = new Vector2(0f, -y);
      text.rectTransform.sizeDelta = new Vector2(_boxW, h);
      // Non-empty blocks add TextGap after them; an empty block adds nothing, so no stray gap
      // appears.
      return h <= 0f ? 0f : h + TextGap;
    }

    /// <summary>The selected row, or null when nothing valid is selected.</summary>
    ShopRow Chosen() {
      var shown = _rowsShown();
      int sel = _sel();
      // The index is checked against the live list because the window may have shortened it since
      // the selection was made.
      return shown == null || sel < 0 || sel >= shown.Count ? null : shown[sel];
    }

    /// <summary>A row's tooltip: its item's real item tooltip when it carries one, else the
    /// mod's description of it.</summary>
    static Tip TipOf(ShopRow row, Tip cache) {
      if (row == null) return null;
      // Rows without an item get a plain text tip built into the reused cache.
      if (row.Item == null) return BridgeTips.Text(cache, row.Name, row.Tip);
      var lmb = BridgeTips.Lmb;
      // The buy list also advertises a double click, matching the row handler, which buys on a
      // double only when not selling.
      return _selling()
        ? BridgeTips.Item(row.Item, new[] { lmb, "Choose" })
        : BridgeTips.Item(row.Item, new[] { lmb, "Choose", "2 x " + lmb, "Buy" });
    }

    public float Fit => 0f;
    /// <summary>
    /// Removes the keyboard-mode cover from the HUD and bag when the page goes away.
    /// </summary>
    public void Released() { CraftHost.CoverHud(Name, false); CraftHost.CoverBag(Name, false); }
    public void Dropped() => Released();

    /// <summary>Per frame: follow the page height, and while dirty or past the interval key
    /// the rows off exactly what the window shows and keep the two buttons truthful.</summary>
    public void Draw() {
      // The HUD and bag are covered only with keyboard and mouse and left showing on gamepad.
      bool kb = !ZInput.IsGamepadActive();
      CraftHost.CoverHud(Name, kb);
      CraftHost.CoverBag(Name, kb);
      _list.Tick(_store);
      _box.Tick(_card);

      float h = _root.sizeDelta.y;
      // A height change lays both faces out again and forces a full refresh.
      if (h != _h) { _h = h; _dirty = true; Layout(h); }
      // Throttle: a clean page refreshed at 10.0 skips work until 10.2.
      if (!_dirty && Time.unscaledTime < _next) return;
      _next = Time.unscaledTime + 0.2f;
      _dirty = false;

      var p = Player.m_localPlayer;
      var src = _src();
      // A null list is treated as empty so the counts below never fail.
      var shown = _rowsShown() ?? new List<ShopRow>();
      bool selling = _selling();
      int sel = _sel();
      var chosen = sel >= 0 && sel < shown.Count ? shown[sel] : null;
      _title.text = src.Title;
      _info.text = src.Info;
      _coins.text = Merchants.Coins(p).ToString();
      _sub.text = Loc.StoreTrader;
      _label.text = selling ? Loc.StoreSell : Loc.StoreGoods;
      // -1 means no purse; a negative reading shows as "..." and, when selling, sets no limit on
      // the quote.
      int purse = src.PurseZid.IsNone() ? -1 : Merchants.PurseOf(src.PurseZid);
      _purse.text = src.PurseZid.IsNone() ? ""
        : string.Format(Texts.Get("enc.sell.purse", "Merchant's purse: {0}"), purse >= 0 ? purse.ToString() : "...");
      // The mode switch only exists once there is something to sell to: no purse, no choice.
      bool open = !src.PurseZid.IsNone();
      // Both chips follow the purse, and the bar's object is toggled only when its state differs.
      _modes.Show[0] = _modes.Show[1] = open;
      _modes.SetLabels(ModeWords());
      _modes.SetOn(selling ? 1 : 0);
      if (_modes.Root.gameObject.activeSelf != open) _modes.Root.gameObject.SetActive(open);

      // With buying, selection 2 and 150 coins this starts "False2|150", then adds name, price and
      // sold flag per row; any change rebuilds the rows.
      _sig.Length = 0; _sig.Append(selling).Append(sel).Append('|').Append(Merchants.Coins(p));
      foreach (var r in shown) _sig.Append('|').Append(r.Name).Append(r.Price).Append(r.Sold);
      string key = _sig.ToString();
      if (key != _key) { _key = key; Rebuild(shown, sel, selling, Merchants.Coins(p)); }
      // The slot shows the chosen row's item, or its bare icon when it has no item.
      if (!ReferenceEquals(chosen?.Item, _slotItem) || chosen?.Icon != _slotIcon) {
        _slotItem = chosen?.Item; _slotIcon = chosen?.Icon;
        if (_slotItem != null) _slot.Set(_slotItem); else { _slot.Clear(); if (_slotIcon) _slot.SetIcon(_slotIcon, false); }
      }
      // The chosen row, read larger underneath the choices.
      _name.text = chosen?.Name ?? "";
      _name.color = chosen?.Colour ?? TextStyles.Heading.Color;
      _price.text = chosen == null ? "" : chosen.Sold ? Texts.Get("enc.hmap.shop-sold", "sold") : chosen.Price;
      // The status line: a live toast, else the mode's own hint,
      // colour-matched to what happened. A toast holds until its time runs out.
      string status = ""; var statusCol = Palette.Ash;
      // While a toast is live it replaces the hint, and dirty stays set so the status refreshes
      // every frame until it runs out.
      bool toast = Time.unscaledTime < _toastUntil();
      if (toast) { status = _toast(); statusCol = _toastBad() ? Alerts.RedTint : Palette.Moss; _dirty = true; }
      if (selling) {
        var quote = chosen != null ? MerchantSale.Of(p, chosen.Item) : null;
        // Payable when no purse is known or the total fits; a 120 quote against a purse of 100
        // gives the red shortfall line.
        bool payable = quote != null && (purse < 0 || quote.Total <= purse);
        // True when the window has armed this very item after a first Sell press, which turns the
        // label into the confirm prompt.
        bool arm = chosen != null && _armed() != null && ReferenceEquals(_armed(), chosen.Item);
        // Sell is enabled whenever a quote exists and no sale is under way.
        _go.SetEnabled(quote != null && !_saleBusy());
        _go.SetLabel(quote == null ? Texts.Get("enc.sell.tab", "Sell")
          : arm ? Texts.Get("enc.sell.confirm", "Sure?")
          : string.Format(Texts.Get("enc.sell.btn", "Sell for {0}"), quote.Total));
        // Renewing belongs to buying only.
        _renewBtn.Root.gameObject.SetActive(false);
        if (!toast) {
          if (shown.Count == 0) status = Texts.Get("enc.sell.none", "You carry nothing this merchant buys: gear with a rarity, uniques, runes and currency, jewels, skill gems.");
          else if (quote != null && !payable) { status = string.Format(Texts.Get("enc.sell.short", "The merchant cannot pay that: {0} coins in the purse"), purse); statusCol = Alerts.RedTint; }
          else if (arm) { status = string.Format(Texts.Get("enc.sell.confirm-hint", "Click Sell again to part with {0} for {1} coins"), MerchantSale.NameOf(chosen.Item), quote.Total); statusCol = Palette.Gold; }
          else status = Texts.Get("enc.sell.hint", "Equipped and locked items are not offered.");
        }
      } else {
        // With nothing chosen the cost is zero, so the shortfall line cannot appear.
        int cost = chosen?.Cost ?? 0, cash = Merchants.Coins(p);
        // Coins are not checked here; a shortfall is only shown in the status and on the rows.
        _go.SetEnabled(chosen != null && !chosen.Sold && !src.Busy);
        // A row's own button text wins over the priced Buy label.
        _go.SetLabel(chosen?.Button ?? (chosen == null ? BuyWord : string.Format(Texts.Get("enc.hmap.shop-buy", "Buy for {0}"), cost)));
        bool renew = src.RenewTarget != null;
        _renewBtn.Root.gameObject.SetActive(renew);
        // Renew is shown whenever the source has a target but is enabled only while the player
        // holds a rune.
        if (renew) { _renewBtn.SetLabel(Texts.Get("enc.hmap.shop-renew", "New wares (rune)")); _renewBtn.SetEnabled(HallMapShop.HasRune(p)); }
        if (!toast && chosen != null && cash < cost) { status = Texts.Get("enc.hmap.shop-poor", "Not enough coins"); statusCol = Alerts.RedTint; }
      }
      _status.text = status;
      _status.color = statusCol;
      // The renew button takes room from the details box only while it shows.
      if (_renewBtn.Root.gameObject.activeSelf != _renewShown) { _renewShown = !_renewShown; Layout(_h); }
      // Runs last so the texts just set are the ones measured.
      Stack();
    }

    static string BuyWord => Texts.Get("enc.hmap.shop-buy-none", "Buy");

    /// <summary>The two lists' own words: the goods to buy and the items to sell.</summary>
    static string[] ModeWords() => new[] { Texts.Get("enc.finds.tab-goods", "Goods"), Texts.Get("enc.sell.tab", "Sell") };

    static bool HasPurse() => _src() != null && !_src().PurseZid.IsNone();

    /// <summary>Gamepad Y switches between buying and selling while the shop is open in
    /// the inventory's group 3.</summary>
    static void SellPad(InventoryGui __instance) {
      // A failed or unregistered page leaves the inventory's update alone.
      if (_window == null || _window.Broken) return;
      try {
        // Acts only on a fresh Y press with gamepad active, the inventory visible in group 3, and
        // the shop page open with a source.
        if (!ZInput.IsGamepadActive() || !InventoryGui.IsVisible() || __instance.ActiveGroup != 3
          || !CraftHost.Open(PovWindow.Shop) || _src() == null || !ZInput.GetButtonDown("JoyButtonY")) return;
        // The press is reset before toggling so the same press is not read again.
        ZInput.ResetButtonStatus("JoyButtonY");
        _toggleSell();
      } catch (Exception e) { CraftHost.Fail(_window, _window.View, e); }
    }

    /// <summary>Rebuilds the rows: each with its fill and hover looks, a frame and icon, the
    /// name and the price, and the window's own Pick and Buy behind a click.</summary>
    void Rebuild(List<ShopRow> shown, int sel, bool selling, int coins) {
      // Old rows are destroyed from the end, so the child indices still to visit stay valid.
      for (int i = _rows.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);
      var nameS = TextStyles.RowName;
      var priceS = TextStyle.Bold(15f, Palette.Gold);
      // Centres a line in the 48-high row: half the spare height plus the baseline.
      float nameY = (RowH - nameS.Size * Leading) / 2f + nameS.Baseline(Leading);
      float priceY = (RowH - priceS.Size * Leading) / 2f + priceS.Baseline(Leading);
      for (int i = 0; i < shown.Count; i++) {
        var row = shown[i];
        int index = i;
        bool on = i == sel;
        // Nothing can be bought now: the backpack is short of coins. Marked so the player
        // sees the shop's answer where they click, not only after the refused buy.
        bool poor = !selling && !row.Sold && row.Cost > coins;

        // Row i sits at i × 52, so row 3 starts at 156.
        var r = Ui.TL(_rows, "r" + i, 0f, i * RowStep, RowW, RowH);
        // One sprite is chosen at build time; the image shows only while selected or hovered.
        var bg = Ui.Img(Ui.Stretch(r, "bg", 0f), on ? _rowOn : _rowHover, Color.white);
        bg.type = Image.Type.Sliced;
        bg.enabled = on;
        Ui.Img(r, null, Palette.Clear).raycastTarget = true;   // receives the whole row's pointer
        // Sold rows are dimmed but still take clicks.
        if (row.Sold) r.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;

        var fr = Ui.Node(r.transform, "fr");
        // A 38-square frame at x 6, centred vertically, behind the icon.
        Ui.Img(Ui.Place(fr, 0f, .5f, 6f, 0f, 38f, 38f), _frame, Color.white);
        if (row.Icon) Ui.Icon(r, "i", row.Icon, Color.white, 0f, .5f, TextGap, 0f, 30f).preserveAspect = true;
        // The name starts at 54, right of the frame.
        var name = Ui.Label(r, "n", nameS, 0f, ActH + 10f, nameY, 152f, Left);
        Kit.OneLine(name);
        // Item rows may carry rarity colour tags in their names.
        name.richText = true;
        name.text = row.Name;
        // The poor tint overrides the row's own colour.
        name.color = poor ? Palette.Hex(0x8C8070) : row.Colour ?? nameS.Color;
        var price = Ui.Label(r, "p", priceS, 1f, -12f, priceY, 110f, Right);
        price.text = row.Sold ? Texts.Get("enc.hmap.shop-sold", "sold") : row.Price;
        if (poor) price.color = Palette.Hex(0xB0705F);

        // Row verbs run the mod's own Pick / Buy; hovering lights the row.
        var h = r.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => bg.enabled = true;
        // Leaving restores the selection state captured at build time.
        h.m_onPointerExit = _ => bg.enabled = on;
        h.m_onLeftClick = _ => {
          // The backing list is re-read first: a rebuild since this press has
          // moved or emptied it, and the press is dropped rather than misused.
          var now = _rowsShown();
          _dirty = true;
          // A mismatch in name or price means the row no longer matches the list; clearing _key
          // makes the next Draw rebuild.
          if (now == null || index >= now.Count || now[index].Name != row.Name || now[index].Price != row.Price) { _key = null; return; }
          // A double is a second press on the same row within 0.25 seconds.
          bool dbl = index == _clickRow && Time.unscaledTime - _clickAt < 0.25f;
          _clickRow = dbl ? -1 : index;   // a third press is not a second double
          _clickAt = Time.unscaledTime;
          // Picking first makes the following Buy act on this row.
          _pick(index);
          if (dbl && !_selling()) _buy();
          _dirty = true;
        };   // a double click on a buy list buys, as the mod's own list does
        var tip = new Tip();
        BridgeTips.Bind(h, r, () => TipOf(row, tip));
      }
      // The list's full height: every row step, less the gap after the last row.
      float full = Mathf.Max(0f, shown.Count * RowStep - 4f);
      _rows.sizeDelta = new Vector2(RowW, full);
      _list.SetContentHeight(full);
    }
  }
}

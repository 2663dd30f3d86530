/*
 * Draws a merchant page inside a crafting panel by reading and driving the static state of
 * HallMapShopWindow through reflection, keeping no copy of its own. Patch binds field refs and
 * method delegates to that window, registers the page with CraftHost, and adds a prefix on
 * InventoryGui.Update for the gamepad Y toggle. Patch must run before any view is made, since the
 * instance members read those statics. Draw refreshes at most every 0.2 s unless marked dirty, and
 * rebuilds the row list only when a signature of mode, selection and rows changes. Row clicks,
 * chips and buttons call the window's Pick, Buy, ToggleSell and Renew, then mark the view dirty so
 * the next Draw shows the result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using LanlaNia;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills {
	// A merchant, two ways: buy from what they have and sell from your bags.
	internal sealed class ShopView : ICraftPage {
		/// <summary>
		/// Layout in pixels: the ware list is ListW wide and starts ListTop down, each row is RowH
		/// tall, and BottomH is the height of the button block under the side panel.
		/// </summary>
		const float ListW = 360f;
		const float RowH = 44f;
		const float ListTop = 104f;
		const float BottomH = 112f;
		const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
		const TextAlignmentOptions Right = TextAlignmentOptions.TopRight;
		const TextAlignmentOptions Mid = TextAlignmentOptions.Top;

		static readonly Type Win = typeof(HallMapShopWindow);
		/// <summary>
		/// Refs into HallMapShopWindow's static fields, bound once in Patch; the view owns none of
		/// this state and reads it fresh on each refresh.
		/// </summary>
		static AccessTools.FieldRef<ShopSource> _src;
		static AccessTools.FieldRef<List<ShopRow>> _rowsShown;
		static AccessTools.FieldRef<int> _sel;
		static AccessTools.FieldRef<bool> _selling;
		static AccessTools.FieldRef<bool> _saleBusy;
		static AccessTools.FieldRef<bool> _toastBad;
		static AccessTools.FieldRef<ItemDrop.ItemData> _armed;
		static AccessTools.FieldRef<string> _toast;
		static AccessTools.FieldRef<float> _toastUntil;
		/// <summary>
		/// Delegates to the window's own handlers; buttons, chips and row clicks act through these
		/// rather than by writing the fields.
		/// </summary>
		static Action<int> _pick;
		static Action _buy, _toggleSell, _renew;
		/// <summary>
		/// Set only once CraftHost.Add succeeds; SellPad does nothing while it is null.
		/// </summary>
		static CraftHost.Window _window;

		static string BuyWord { get { return L.Id("enc.hmap.shop-buy-none", "Buy"); } }
		static string[] ModeWords() { return new[] { L.Id("enc.finds.tab-goods", "Goods"), L.Id("enc.sell.tab", "Sell") }; }

		/// <summary>
		/// A purse exists only when there is a source and its PurseZid is not none; the Y hint and
		/// the mode chips both depend on it.
		/// </summary>
		static bool HasPurse() { return _src.Invoke() != null && !_src.Invoke().PurseZid.IsNone(); }

		readonly RectTransform _root, _divider, _side, _bottom, _rows;
		readonly float _w;
		readonly TextMeshProUGUI _title, _info, _coins, _purse;
		readonly TextMeshProUGUI _name, _price, _status;
		readonly ChipBar _modes;
		readonly ScrollBox _box;
		readonly Slot _slot;
		readonly GoldButton _go, _renewBtn;
		/// <summary>
		/// Cleared and refilled on each refresh to build the row signature; _key holds the last one
		/// built.
		/// </summary>
		readonly StringBuilder _sig = new StringBuilder();
		readonly Sprite _rowOn, _rowHover;
		string _key;
		/// <summary>
		/// _h is the root height last laid out for; _next is the unscaled time of the next timed
		/// refresh.
		/// </summary>
		float _h, _next;
		bool _dirty = true;
		int _clickRow = -1;        // double-click buys in the Goods tab; one click chooses in Sell
		float _clickAt;
		/// <summary>
		/// What the big slot currently shows, compared by reference so the slot is only reset when
		/// the row changes.
		/// </summary>
		ItemDrop.ItemData _slotItem;
		Sprite _slotIcon;

		/// <summary>
		/// Returns null on success, else an error message: the first reflected member that failed
		/// to bind, or whatever CraftHost.Add reports.
		/// </summary>
		internal static string Patch(Harmony harmony) {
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
			// Returns before registering anything if any member failed to bind, so the view is
			// never made with a null delegate.
			if (Reflect.Missing != null) return Reflect.Missing;

			var window = new CraftHost.Window {
				Name = "Merchant window",
				Id = "povshop",
				Pov = PovWindow.Shop,
				Wanted = v => CraftHost.Open(PovWindow.Shop) && _src.Invoke() != null,
				Make = (v, c) => new ShopView(v, c),
				PadHints = h => {
					h.Add(Loc.HintPlace, Pad.UpDown);
					// The A hint names what a press does in the current mode: Sell while selling,
					// otherwise Buy.
					h.Add(_selling() ? ModeWords()[1] : BuyWord, Pad.Btn.A, null, "+");
					// PadPhase packs the purse as 1 and selling as 2, so a purse while selling
					// gives 3, and a change in either gives a new value.
					if (HasPurse()) h.Add(ModeWords()[0] + " / " + ModeWords()[1], Pad.Btn.Y, null, "+");
				},
				// The mode chips appear with the purse, so the hints do too.
				PadPhase = () => (HasPurse() ? 1 : 0) + (_selling() ? 2 : 0),
			};

			// The gamepad's Y switches between Goods and Sell.
			var update = Reflect.Method(typeof(InventoryGui), "Update");
			// Without InventoryGui.Update the Y toggle is skipped but the page still registers;
			// SellPad goes in the prefix slot, so it runs before Update.
			if (update != null)
				harmony.Patch(update, new HarmonyMethod(typeof(ShopView), nameof(SellPad)));
			string err = CraftHost.Add(harmony, window);
			if (err == null) _window = window;
			return err;
		}

		/// <summary>
		/// Toggles Goods/Sell on a fresh gamepad Y press, only with the inventory visible,
		/// ActiveGroup at 3, and the shop page open with a source. Exceptions go to CraftHost.Fail
		/// instead of escaping Update.
		/// </summary>
		static void SellPad(InventoryGui __instance) {
			if (_window == null || _window.Broken) return;
			try {
				if (!ZInput.IsGamepadActive() || !InventoryGui.IsVisible() || __instance.ActiveGroup != 3
					|| !CraftHost.Open(PovWindow.Shop) || _src() == null || !ZInput.GetButtonDown("JoyButtonY")) return;
				// The press is cleared before Update itself runs, so the same press is not acted
				// on twice.
				ZInput.ResetButtonStatus("JoyButtonY");
				_toggleSell();
			} catch (Exception e) {
				CraftHost.Fail(_window, _window.View, e);
			}
		}

		// ---------- instance ----------

		ShopView(CraftView view, CraftCover cover) {
			_root = cover.Root;
			// Usable width is the panel width minus one row height; the header splits it into a
			// left block and a 240-wide right block for coins and purse.
			_w = view.Panel.sizeDelta.x - RowH;
			_rowOn = Skin.Sliced(44, Styles.RowOn, -1);
			_rowHover = Skin.Sliced(44, Styles.RowHover, -1);

			TextStyle heading = TextStyles.Heading, legend = TextStyles.Legend, stat = TextStyles.StatLabel;
			float aside = _w - 240f;
			_title = Ui.Label(_root, "title", heading, 0, 0, heading.Baseline(1.3f), aside, Left);
			_info = Ui.Label(_root, "info", legend, 0, 0, 28 + legend.Baseline(1.3f), aside, Left);
			_coins = Ui.Label(_root, "coins", stat, 0, aside, 2 + stat.Baseline(1.3f), 240, Right);
			_purse = Ui.Label(_root, "purse", legend, 0, aside, 28 + legend.Baseline(1.3f), 240, Right);
			Ui.Img(Ui.TL(_root, "rule", 0, 54, _w, 1), null, Palette.BrassLine14);
			// Chips start with blank labels that Draw fills from ModeWords. Chip 1 means Sell, and
			// ToggleSell is called only when that differs from the current mode, so clicking the
			// active chip changes nothing.
			_modes = new ChipBar(_root, "modes", new string[2], i => {
				if ((i == 1) != _selling()) _toggleSell();
				_dirty = true;
			});
			_modes.Show = new[] { true, true };
			_modes.Root.anchoredPosition = new Vector2(0, -64);

			// A placeholder height: the first Draw sees a new root height and resizes the list,
			// divider and side panel to the real one.
			float body = 100f;
			_box = new ScrollBox(_root, "wares", ListW, body, 96);
			_rows = Ui.TL(_box.Content, "rows", 0, 0, ListW, 0);

			_divider = Ui.TL(_root, "div", ListW + 18, ListTop, 1, body);
			Ui.Img(_divider, null, Palette.BrassLine14);
			const float sideX = ListW + 37;
			// The side panel fills the width right of the list, from x = 397 (360 + 37) to the
			// usable width.
			float sw = _w - sideX;
			_side = Ui.TL(_root, "side", sideX, ListTop, sw, body);

			// Stacked down the right: the item, its name, then what it costs.
			_slot = new Slot(_side, "item", (sw - 64) * 0.5f, 6, 64, 40, null);
			Ui.Img(_slot.Root, null, Palette.Clear).raycastTarget = true;   // what the tooltip hangs off
			var tip = new Tip();
			// The tooltip is built on hover from whichever row is selected at that moment, reusing
			// one Tip object.
			BridgeTips.Bind(_slot.Root.gameObject.AddComponent<UIInputHandler>(), _slot.Root, () => TipOf(Chosen(), tip));
			_name = Ui.Label(_side, "name", heading, 0, 0, 84 + heading.Baseline(1.3f), sw, Mid);
			Kit.OneLine(_name);
			_price = Ui.Label(_side, "price", legend, 0, 0, 116 + legend.Baseline(1.3f), sw, Mid);
			_price.color = Palette.Gold;
			var notes = TextStyle.Body(14f, Palette.Ash);
			_status = Ui.Label(_side, "status", notes, 0, 0, 150 + notes.Baseline(1.3f), sw, Mid);
			_status.textWrappingMode = TextWrappingModes.Normal;
			_status.rectTransform.sizeDelta = new Vector2(sw, 110);
			_bottom = Ui.BL(_side, "bottom", 0, 0, sw, BottomH);
			// Both buttons call the window and mark the view dirty; Go sits 62 below the renew
			// button in the bottom block.
			_renewBtn = new GoldButton(_bottom, "renew", sw, () => { _renew(); _dirty = true; },
				50, true, TextStyles.BtnDarkText);
			_go = new GoldButton(_bottom, "go", sw, () => { _buy(); _dirty = true; });
			_go.Root.anchoredPosition = new Vector2(0, -62);
		}

		// ---------- refresh ----------

		ShopRow Chosen() {
			// Returns null when there is no list or the index is out of range, as with sel -1 or
			// sel equal to the count.
			var shown = _rowsShown();
			int sel = _sel();
			return shown != null && sel >= 0 && sel < shown.Count ? shown[sel] : null;
		}

		// A hoverable service names itself; the rest is the generic item tip,
		// buy or sell as the screen is.
		static Tip TipOf(ShopRow row, Tip cache) {
			if (row == null) return null;
			if (row.Item == null) return BridgeTips.Text(cache, row.Name, row.Tip);
			string m = BridgeTips.Lmb;
			// Hint pairs are input then action; the Goods double-click buy matches the row click
			// handler.
			return _selling() ? BridgeTips.Item(row.Item, new[] { m, "Choose" })
				: BridgeTips.Item(row.Item, new[] { m, "Choose", "2 x " + m, "Buy" });
		}

		public float Fit { get { return 0; } }
		public void Released() { }
		public void Dropped() { }

		public void Draw() {
			_box.Tick(_root);
			float rootH = _root.sizeDelta.y;
			// A height change lays out the list, divider and side panel again and forces a
			// refresh.
			if (rootH != _h) {
				_h = rootH;
				_dirty = true;
				_box.Place(0, ListTop, ListW, rootH - ListTop, 8);
				_divider.sizeDelta = new Vector2(1, rootH - ListTop);
				_side.sizeDelta = new Vector2(_side.sizeDelta.x, rootH - ListTop);
			}
			// Without the dirty flag, text refreshes at most once per 0.2 s of unscaled time,
			// which Time.timeScale does not slow.
			if (!_dirty && Time.unscaledTime < _next) return;
			_next = Time.unscaledTime + 0.2f;
			_dirty = false;

			var me = Player.m_localPlayer;
			var src = _src();
			var shown = _rowsShown() ?? new List<ShopRow>();
			bool selling = _selling();
			int sel = _sel();
			var row = sel >= 0 && sel < shown.Count ? shown[sel] : null;
			bool hasPurse = !src.PurseZid.IsNone();
			int coins = Merchants.Coins(me);
			// -1 marks no purse; the sell checks below treat a negative purse as unknown and skip
			// the shortfall test.
			int purse = hasPurse ? Merchants.PurseOf(src.PurseZid) : -1;

			_title.text = src.Title;
			_info.text = src.Info;
			_coins.text = L.Id("enc.hmap.shop-purse", "Coins") + ": " + coins;
			_purse.text = hasPurse ? string.Format(L.Id("enc.sell.purse", "Merchant's purse: {0}"),
				purse >= 0 ? purse.ToString() : "...") : "";

			_modes.Show[0] = _modes.Show[1] = hasPurse;
			_modes.SetLabels(ModeWords());
			_modes.SetOn(selling ? 1 : 0);
			if (_modes.Root.gameObject.activeSelf != hasPurse) _modes.Root.gameObject.SetActive(hasPurse);

			// Membership and the displayed line both feed the key: a purchase or a
			// sale with the same window open must redraw.
			_sig.Length = 0;
			// Booleans append as True or False, so selling on row 2 gives a key starting True2,
			// then one block per ware; any change of mode, selection, membership, price or sold
			// flag alters it.
			_sig.Append(selling).Append(sel);
			foreach (var r in shown) _sig.Append('|').Append(r.Name).Append(r.Price).Append(r.Sold);
			string key = _sig.ToString();
			if (key != _key) {
				_key = key;
				// Row highlights are fixed when the rows are built, so a new selection needs a
				// rebuild; the key covers that through sel.
				Rebuild(shown, sel);
			}

			// The stack: whatever the row holds, else its icon.
			if (row?.Item != _slotItem || row?.Icon != _slotIcon) {
				_slotItem = row?.Item;
				_slotIcon = row?.Icon;
				if (_slotItem != null) _slot.Set(_slotItem);
				else {
					_slot.Clear();
					// Unity's bool test on a Sprite is false for null or destroyed sprites.
					if (_slotIcon) _slot.SetIcon(_slotIcon);
				}
			}
			_name.text = row != null ? row.Name : "";
			_name.color = row?.Colour ?? TextStyles.Heading.Color;
			_price.text = row == null ? "" : row.Sold ? L.Id("enc.hmap.shop-sold", "sold") : row.Price;

			string note = "";
			var noteColour = Palette.Ash;
			// While a toast runs it takes the line outright.
			bool toasting = Time.unscaledTime < _toastUntil();
			if (toasting) {
				note = _toast();
				noteColour = _toastBad() ? Alerts.RedTint : Palette.Moss;
				_dirty = true;                          // its text ends on no refreshed timer
			}

			if (selling) {
				// With no row or a null quote, Go is disabled and reads plain Sell.
				var quote = row != null ? MerchantSale.Of(me, row.Item) : null;
				// Short only when the purse is known: a purse of 30 against a total of 45 is
				// short, while a purse of -1 never is.
				bool short_ = quote != null && purse >= 0 && purse < quote.Total;
				// Armed means the window holds this row's item waiting for a second Sell click, so
				// Go reads Sure?.
				bool armed = row != null && _armed() != null && _armed() == row.Item;
				_go.SetEnabled(quote != null && !_saleBusy());
				_go.SetLabel(quote == null ? L.Id("enc.sell.tab", "Sell")
					: armed ? L.Id("enc.sell.confirm", "Sure?")
					: string.Format(L.Id("enc.sell.btn", "Sell for {0}"), quote.Total));
				_renewBtn.Root.gameObject.SetActive(false);

				// Notes in priority order: nothing to sell, purse too small, confirm pending, then
				// the general hint.
				if (!toasting) {
					if (shown.Count == 0) note = L.Id("enc.sell.none",
						"You carry nothing this merchant buys: gear with a rarity, uniques, runes and currency, jewels, skill gems.");
					else if (short_) {
						note = string.Format(L.Id("enc.sell.short", "The merchant cannot pay that: {0} coins in the purse"), purse);
						noteColour = Alerts.RedTint;
					} else if (armed) {
						note = string.Format(L.Id("enc.sell.confirm-hint", "Click Sell again to part with {0} for {1} coins"),
							MerchantSale.NameOf(row.Item), quote.Total);
						noteColour = Palette.Gold;
					} else note = L.Id("enc.sell.hint", "Equipped and locked items are not offered.");
				}
			} else {
				int cost = row?.Cost ?? 0;
				// Buying is blocked for sold rows and while the source is busy; too few coins only
				// shows a note and leaves Go enabled.
				_go.SetEnabled(row != null && !row.Sold && !src.Busy);
				// A row's own Button text overrides the standard Buy for N label.
				_go.SetLabel(row?.Button ?? (row != null
					? string.Format(L.Id("enc.hmap.shop-buy", "Buy for {0}"), cost) : BuyWord));
				// Renew shows only when the source has a renew target, and works only if the
				// player holds a rune.
				bool renewable = src.RenewTarget != null;
				_renewBtn.Root.gameObject.SetActive(renewable);
				if (renewable) {
					_renewBtn.SetLabel(L.Id("enc.hmap.shop-renew", "New wares (rune)"));
					_renewBtn.SetEnabled(HallMapShop.HasRune(me));
				}
				if (!toasting && row != null && coins < cost) {
					note = L.Id("enc.hmap.shop-poor", "Not enough coins");
					noteColour = Alerts.RedTint;
				}
			}
			_status.text = note;
			_status.color = noteColour;
		}

		void Rebuild(List<ShopRow> shown, int sel) {
			for (int i = _rows.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);
			TextStyle name = TextStyles.RowName, price = TextStyles.Legend;
			// Name and price are centred in the row.
			float nameY = (RowH - name.Size * 1.3f) * 0.5f + name.Baseline(1.3f);
			// Centring is half the spare height plus the baseline; a 16 px font gives (44 - 20.8)
			// / 2 = 11.6 before the baseline.
			float priceY = (RowH - price.Size * 1.3f) * 0.5f + price.Baseline(1.3f);
			float y = 0;
			for (int i = 0; i < shown.Count; i++) {
				var r = shown[i];
				int idx = i;
				bool on = i == sel;

				var row = Ui.TL(_rows, "r" + i, 0, y, ListW, RowH);
				// Only the selected row shows its background until hovered; the others hold the
				// hover sprite, so hover just enables it.
				var bg = Ui.Img(Ui.Stretch(row, "bg"), on ? _rowOn : _rowHover, Color.white);
				bg.type = Image.Type.Sliced;
				bg.enabled = on;
				// A clear image catches pointer events across the whole row for clicks, hover and
				// the tooltip.
				Ui.Img(row, null, Palette.Clear).raycastTarget = true;
				// Sold rows stay listed but fade to 45% opacity.
				if (r.Sold) row.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;

				var slot = new Slot(row, "s", 4, 4, 36, 26, null);
				if (r.Icon) slot.SetIcon(r.Icon);
				var nm = Ui.Label(row, "n", name, 0, 50, nameY, 194, Left);
				Kit.OneLine(nm);
				nm.text = r.Name;
				if (r.Colour != null) nm.color = r.Colour.Value;
				// Price sits at x = 248 with a width of 104, ending at 352 inside the 360-wide
				// row.
				var pr = Ui.Label(row, "p", price, 0, 248, priceY, ListTop, Right);
				pr.text = r.Sold ? L.Id("enc.hmap.shop-sold", "sold") : r.Price;
				if (!r.Sold) pr.color = Palette.Gold;

				var h = row.gameObject.AddComponent<UIInputHandler>();
				h.m_onPointerEnter = _ => bg.enabled = true;
				// On exit the background returns to the selection state captured when the row was
				// built.
				h.m_onPointerExit = _ => bg.enabled = on;
				// One click chooses, two buy.
				h.m_onLeftClick = _ => {
					// The row is gone if the merchant redrew while the screen was open.
					var now = _rowsShown();
					// Marked dirty before the stale check, so even a rejected click refreshes.
					_dirty = true;
					// A name or price mismatch at the clicked index clears _key, so the next Draw
					// rebuilds the rows from the current list.
					if (now == null || idx >= now.Count || now[idx].Name != r.Name || now[idx].Price != r.Price) { _key = null; return; }
					// One buy per pair of clicks, and every other click lands in the
					// reset branch: a triple-click buys once.
					bool twice = idx == _clickRow && Time.unscaledTime - _clickAt < 0.25f;
					_clickRow = twice ? -1 : idx;
					_clickAt = Time.unscaledTime;
					// Pick runs first so the clicked row is selected before Buy is called; in Sell
					// a double click only chooses.
					_pick(idx);
					if (twice && !_selling()) _buy();
					_dirty = true;
				};
				var tip = new Tip();
				// Each row's tooltip is bound to its own captured ShopRow, not to the selection.
				BridgeTips.Bind(h, row, () => TipOf(r, tip));
				y += RowH;
			}
			_rows.sizeDelta = new Vector2(ListW, y);
			// Content is 4 px taller than the rows: five rows give 220 for the rows and 224 for
			// the scroll content.
			_box.SetContentHeight(y + 4);
		}
	}
}

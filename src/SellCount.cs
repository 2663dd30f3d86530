/*
 * Cuts a chosen count off the selected stack on the merchant's Sell page just before the page
 * sells it, and holds back the uncut rest in static state and in a note on the stack. Patch wires
 * the page's members in, Build creates the count row, Refresh and Label keep the row and the
 * button text in step, and BeforePress makes the cut. The rest comes back as its own stack when
 * the sale event reports the cut stack sold. The per-frame watch merges it back when no sale
 * follows, and on load any note left in a save is turned back into items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Encounters;
using LanlaNia;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills {
	// The merchant page sells whole stacks. This row cuts the chosen count off
	// the selected stack for the page's own sale and puts the rest back.
	static class SellCount {
		const string Name = "Haldor shop extras: selling part of a stack";
		const string Selling = "pt.merch.selling";
		const string Held = "seneal.bridge.sell.rest";
		/// <summary>
		/// Seconds of unscaled time Watch gives a cut with no sale in progress before it merges the
		/// rest back.
		/// </summary>
		const float Wait = 8f;
		/// <summary>
		/// Upper bound in seconds for a sale that stays in progress while the store is open; past
		/// it the rest is merged back anyway.
		/// </summary>
		const float Late = 60f;

		// The static reflection tables below are written once by Patch() on
		// the main thread before any patch or Harmony instance can call them.
		// They remain non-readonly as repeatable initialization slots.
		static System.Reflection.FieldInfo _meta;
		static AccessTools.FieldRef<object, ItemDrop.ItemData> _rowItem;
		static AccessTools.FieldRef<int> _selected;
		static Action _refresh;
		static Func<bool> _busy;
		static AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> _items;
		static Action<Inventory, bool, bool> _changed;

		internal static bool Ready;
		static bool _broken;

		internal const float H = 38f;

		static RectTransform _row;
		static TMPro.TextMeshProUGUI _val;
		static Sprite _off, _hover;

		static int _qty;                  // chosen count, the page's amount
		static ItemDrop.ItemData _for;    // stack `_qty` was chosen for

		// The bench's single held stack, with enough bookkeeping to put an
		// unsold rest back if anything else ends that stay.
		static ItemDrop.ItemData _split;  // the stack the rest was cut from
		static int _rest;                 // items held back from the sale
		static Vector2i _home;            // where _split sat
		static float _splitAt;            // when the cut happened
		static bool _sawSale;             // a sale was on while the window was open
		/// <summary>
		/// The stack's Selling note as it was at the cut, or null. A sale counts as begun only once
		/// the note differs from this value, so a note left from an earlier sale is not taken for
		/// the current one.
		/// </summary>
		static string _markAtCut;

		internal static void Patch(Harmony harmony) {
			var page = typeof(MerchantsUi);
			// Begin starts a fresh check, so Reflect.Missing names only what the lookups below
			// fail to find.
			Reflect.Begin();
			_meta = Reflect.Info(page, "meta");
			_rowItem = Reflect.Field<ItemDrop.ItemData>(Reflect.Inner(page, "Row"), "Item");
			_selected = Reflect.Static<int>(page, "selected");
			_refresh = Reflect.Call<Action>(page, "Refresh", Type.EmptyTypes);
			_busy = Reflect.Call<Func<bool>>(Reflect.Getter(page, "Busy"));
			_items = Reflect.Field<Inventory, List<ItemDrop.ItemData>>("m_inventory");
			{
				// Missing is read before Begin clears it. If a required member is absent, Ready
				// stays false and every entry point returns early.
				string missing = Reflect.Missing;
				Reflect.Begin();
				if (missing != null) {
					Plugin.Log.LogWarning(Name + " is off (" + missing + ")");
					return;
				}
			}
			// This lookup is not covered by the check above; if it yields null, Changed falls back
			// to Slots.Changed.
			_changed = Reflect.Call<Action<Inventory, bool, bool>>(typeof(Inventory), "Changed", null, false);

			Reflect.Begin();
			try {
				harmony.Patch(AccessTools.Method(typeof(Player), "Update"),
					postfix: new HarmonyMethod(typeof(SellCount), nameof(UpdatePostfix)));
				harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Load), new[] { typeof(ZPackage) }),
					postfix: new HarmonyMethod(typeof(SellCount), nameof(LoadPostfix)));
				MerchantSale.Sold += OnSold;
				// Ready is set only after both patches and the sale subscription succeed, so a
				// throw above leaves the feature off.
				Ready = true;
			} catch (Exception e) {
				Plugin.Log.LogError(Name + " is off: " + e.Message);
			}
		}

		// The count row on the Sell card: hidden until the selected stack can
		// be split.
		internal static void Build(RectTransform card, float inner) {
			if (!_off) {
				_off = Skin.Sliced(38, new BoxStyle(9f, new Color(0f, 0f, 0f, 0.3f), Palette.Rgba(214, 178, 110, 0.22f), 1f), -1);
			}
			if (!_hover) {
				_hover = Skin.Sliced(38, Styles.RowHover, -1);
			}
			_row = Ui.TL(card, "count", 0f, 0f, inner, H);
			// free = inner − 138 (three 46-wide buttons) − 32 (four 8-wide gaps); the plate takes
			// 40% of it, rounded, and the Max button the remainder. For inner 400: free 230, plate
			// 92, max 138, and 54 + 92 + 8 + 54 + 138 + 8 + 46 = 400.
			float free = inner - 138f - 32f;
			float plate = Mathf.Round(free * 0.4f);
			float max = free - plate;
			Mini("m", 0f, 46f, "−", null, delegate { Step(-1); });
			RectTransform box = Ui.TL(_row, "plate", 54f, 0f, plate, H);
			Ui.Img(box, _off, Color.white).type = Image.Type.Sliced;
			TextStyle style = TextStyle.Bold(18f, Palette.Gold);
			_val = Ui.Label(box, "v", style, 0.5f, 0f, (H - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), 200f,
				TMPro.TextAlignmentOptions.Top);
			float x = 54f + plate + 8f;
			Mini("p", x, 46f, "+", null, delegate { Step(1); });
			x += 54f;
			Mini("x", x, max, Loc.StoreMax, null, delegate { _qty = Total(_for); });
			Mini("r", x + max + 8f, 46f, null, Icons.Get("reset"), delegate { _qty = 1; });
			// The row starts hidden and unbound, so a rebuilt card never shows a count chosen for
			// a stale item.
			_row.gameObject.SetActive(false);
			_for = null;
		}

		static void Mini(string name, float x, float w, string label, Sprite icon, Action click) {
			RectTransform button = Ui.TL(_row, name, x, 0f, w, H);
			Image bg = Ui.Img(button, _off, Color.white);
			bg.type = Image.Type.Sliced;
			bg.raycastTarget = true;
			if (icon != null) {
				Image glyph = Ui.Icon(button, "i", icon, Palette.Gold, 0.5f, 0.5f, 0f, 0f, 18f);
				glyph.preserveAspect = true;
				glyph.raycastTarget = false;
			} else {
				TextStyle style = TextStyle.SemiBold(16f, Palette.Gold, 0f);
				TMPro.TextMeshProUGUI text = Ui.Label(button, "l", style, 0.5f, 0f,
					(H - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), 200f, TMPro.TextAlignmentOptions.Top);
				text.raycastTarget = false;
				text.text = label;
			}
			UIInputHandler input = button.gameObject.AddComponent<UIInputHandler>();
			input.m_onPointerEnter = delegate { bg.sprite = _hover; };
			input.m_onPointerExit = delegate { bg.sprite = _off; };
			input.m_onLeftClick = delegate {
				Click.Play();
				click();
			};
		}

		/// <summary>
		/// A false sell unbinds the row. A newly selected stack starts at its full count, so by
		/// default the whole stack is sold and nothing is cut. Returns whether the row is visible.
		/// </summary>
		internal static bool Refresh(bool sell) {
			if (!Ready || _broken || !_row) {
				return false;
			}
			ItemDrop.ItemData item = sell ? Selected() : null;
			if (item != _for) {
				_for = item;
				_qty = Total(item);
			}
			int total = Total(item);
			// A stack of one cannot be split, so the row appears only for totals of 2 or more.
			bool show = item != null && total > 1;
			if (_row.gameObject.activeSelf != show) {
				_row.gameObject.SetActive(show);
			}
			if (show) {
				// While the cut stack is being sold, the count is pinned to what was actually cut,
				// so the plate matches the sale.
				if (item == _split && UnderWay()) {
					_qty = item.m_stack;
				}
				// Total includes any held rest, so after cutting 5 from 20 the player can still
				// pick up to 20.
				_qty = Mathf.Clamp(_qty, 1, total);
				string text = _qty.ToString();
				if (_val.text != text) {
					_val.text = text;
				}
			}
			return show;
		}

		internal static string Label() {
			// Null keeps the page's own button text. A custom label is given only for a partial
			// count on a stack that has not been cut yet.
			if (!Ready || _broken || !_row || !_row.gameObject.activeSelf || _for == null || _for == _split) {
				return null;
			}
			int total = Total(_for);
			if (_qty >= total) {
				return null;
			}
			MerchantSale.Quote quote = MerchantSale.Of(Player.m_localPlayer, _for);
			if (quote != null) {
				// The price is the quote's unit times the count; for example, 5 at 3 coins reads
				// "Sell 5 for 15 coins".
				return Valheiman.Api.Texts.Get("enc.sell.tab", "Sell") + " " + _qty + " for " + (quote.Unit * _qty) + " coins";
			}
			return null;
		}

		internal static void Place(float x, float y) {
			if (_row) {
				_row.anchoredPosition = new Vector2(x, y);
			}
		}

		static void Step(int dir) {
			// StepKeys.Mult scales each press, and the result stays between 1 and the total
			// including any held rest.
			_qty = Mathf.Clamp(_qty + dir * StepKeys.Mult, 1, Total(_for));
		}

		/// <summary>
		/// Runs before the page's sell press. It returns true to let the press go on, and false
		/// once the guarded Cut has marked the feature broken.
		/// </summary>
		internal static bool BeforePress() {
			if (!Ready || _broken) {
				return true;
			}
			Plugin.Guard(ref _broken, Name, Cut, Rescue);
			return !_broken;
		}

		/// <summary>
		/// The rest is remade only when the nonce equals the cut stack's Selling note, that note
		/// changed since the cut, and the stack has left the bag. Together these mean this sale
		/// took the cut stack.
		/// </summary>
		static void OnSold(string nonce, int coins) {
			if (_split == null || _broken) {
				return;
			}
			Plugin.Guard(ref _broken, Name, delegate {
				string mark;
				_split.m_customData.TryGetValue(Selling, out mark);
				Inventory bag = Bag();
				if (bag != null && !bag.ContainsItem(_split) && mark != null && mark == nonce && mark != _markAtCut) {
					Remake(bag);
				}
			}, Rescue);
		}

		static void UpdatePostfix(Player __instance) {
			// Only the local player's frames drive the watch, and only while a rest is held.
			if (_split == null || _broken || __instance != Player.m_localPlayer) {
				return;
			}
			Plugin.Guard(ref _broken, Name, Watch, Rescue);
		}

		static bool UnderWay() {
			if (_split == null) {
				return false;
			}
			string mark;
			_split.m_customData.TryGetValue(Selling, out mark);
			// A sale counts as in progress while the page reports busy, or once the Selling note
			// differs from the one seen at the cut.
			return _busy() || mark != null && mark != _markAtCut;
		}

		// The cut stack was sold: the held rest becomes a stack of its own.
		static void Remake(Inventory inv) {
			// The clone is unequipped and stripped of both notes, so it is not taken for a held or
			// selling stack. Clear runs before Place, so a failing Place cannot let Rescue give
			// the rest back again.
			ItemDrop.ItemData rest = _split.Clone();
			rest.m_stack = _rest;
			rest.m_equipped = false;
			rest.m_customData.Remove(Selling);
			rest.m_customData.Remove(Held);
			Vector2i home = _home;
			Clear();
			Place(inv, rest, home);
		}

		static void Place(Inventory inv, ItemDrop.ItemData item, Vector2i cell) {
			// A free original cell takes the item straight into the list at that spot, and x below
			// 0 skips this step. Otherwise AddItem looks for room, and failing that the item is
			// dropped one unit ahead of and above the player.
			if (cell.x >= 0 && inv.GetItemAt(cell.x, cell.y) == null) {
				item.m_gridPos = cell;
				_items(inv).Add(item);
				Changed(inv);
				return;
			}
			if (inv.AddItem(item)) {
				return;
			}
			Player player = Player.m_localPlayer;
			if (player) {
				ItemDrop.DropItem(item, item.m_stack,
					player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
			}
			Plugin.Log.LogWarning(Name + ": no room in the bag for the rest of the stack; dropped at the player's feet");
		}

		static void GiveBack(Inventory inv, ItemDrop.ItemData item, int n) {
			// The stack is filled up to its max size and the overflow becomes a new stack anywhere
			// in the bag. For stack 20, max 50 and n 40: fits 30, the stack becomes 50 and 10 go
			// to a new stack.
			int fits = Mathf.Min(n, Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack));
			item.m_stack += fits;
			if (n - fits <= 0 || inv == null) {
				return;
			}
			ItemDrop.ItemData over = item.Clone();
			over.m_stack = n - fits;
			over.m_equipped = false;
			over.m_customData.Remove(Selling);
			over.m_customData.Remove(Held);
			Place(inv, over, new Vector2i(-1, -1));
		}

		static void Merge() {
			Inventory bag = Bag();
			// Removing the Held note is the gate: once the note is gone, this path does not give
			// the rest back a second time. The state is cleared in every case.
			if (_split != null && _split.m_customData.Remove(Held)) {
				GiveBack(bag, _split, _rest);
				if (bag != null) {
					Changed(bag);
					if (StoreView.Open) {
						_refresh();
					}
				}
			}
			Clear();
		}

		// A save taken while a rest was held keeps the count in the stack's
		// note; give it back on load.
		static void LoadPostfix(Player __instance) {
			// Any held state is dropped first, since a freshly loaded player has no cut in
			// progress.
			if (_broken) {
				return;
			}
			Plugin.Guard(ref _broken, Name, delegate {
				Clear();
				Inventory inv = __instance ? __instance.GetInventory() : null;
				if (inv == null) {
					return;
				}
				bool changed = false;
				// The loop iterates a copy because GiveBack can add overflow stacks to the same
				// list. The note is removed even when its count does not parse, and only positive
				// counts are given back.
				foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray()) {
					string held;
					if (item.m_customData.TryGetValue(Held, out held)) {
						item.m_customData.Remove(Held);
						int n;
						if (int.TryParse(held, out n) && n > 0) {
							GiveBack(inv, item, n);
						}
						changed = true;
					}
				}
				if (changed) {
					Changed(inv);
				}
			});
		}

		static void Changed(Inventory inv) {
			if (_changed != null) {
				_changed(inv, false, false);
				return;
			}
			Slots.Changed(inv);
		}

		static void Clear() {
			_split = null;
			_rest = 0;
			_sawSale = false;
			_markAtCut = null;
		}

		/// <summary>
		/// Used by callers outside this class. A failed merge is logged and the held state dropped,
		/// so later frames stop watching.
		/// </summary>
		internal static void Undo() {
			if (_split == null) {
				return;
			}
			try {
				Merge();
			} catch (Exception e) {
				Plugin.Log.LogError(Name + ": " + e);
				Clear();
			}
		}

		static Inventory Bag() {
			Player player = Player.m_localPlayer;
			if (!player) {
				return null;
			}
			return player.GetInventory();
		}

		static ItemDrop.ItemData Selected() {
			// Only Sell mode has a stack to cut. Another mode, a missing list or an index out of
			// range gives null.
			if (MerchantsUi.Now != MerchantsUi.Mode.Sell) {
				return null;
			}
			IList rows = _meta.GetValue(null) as IList;
			int index = _selected();
			if (rows == null || index < 0 || index >= rows.Count) {
				return null;
			}
			return _rowItem(rows[index]);
		}

		static int Total(ItemDrop.ItemData item) {
			if (item == null) {
				return 0;
			}
			// The cut stack counts its held rest; 5 left on the stack with 15 held gives 20.
			return item == _split ? item.m_stack + _rest : item.m_stack;
		}

		static readonly Action Cut = delegate {
			ItemDrop.ItemData item = Selected();
			// Only the stack the row was set up for is cut, so a selection change between Refresh
			// and the press does nothing.
			if (item == null || item != _for) {
				return;
			}
			// Pressing again on the same cut stack keeps the cut if the count still matches or a
			// sale is in progress. Otherwise the rest is merged back and a new cut is made, and a
			// cut on another stack is merged back first.
			if (_split == item) {
				if (_qty == item.m_stack || UnderWay()) {
					return;
				}
				Merge();
			} else if (_split != null) {
				Merge();
			}
			// After any merge the stack holds its full count again, so choosing all of it leaves
			// nothing to cut.
			if (_qty >= item.m_stack) {
				return;
			}
			Inventory bag = Bag();
			if (bag == null) {
				return;
			}
			_split = item;
			// For a stack of 20 with 5 chosen, the rest is 15, the note records "15" and the stack
			// drops to 5. A save taken now is restored by LoadPostfix.
			_rest = item.m_stack - _qty;
			_home = item.m_gridPos;
			_splitAt = Time.unscaledTime;
			_sawSale = false;
			item.m_customData.TryGetValue(Selling, out _markAtCut);
			item.m_customData[Held] = _rest.ToString();
			item.m_stack = _qty;
			Changed(bag);
			_refresh();
		};

		/// <summary>
		/// While a rest is held, a stack that left the bag keeps its note and is let go. A sale in
		/// progress with the store open is waited on for up to Late seconds. Otherwise the rest
		/// merges back once a sale was seen, Wait seconds pass, the store closes or another stack
		/// is selected.
		/// </summary>
		static readonly Action Watch = delegate {
			Inventory bag = Bag();
			if (bag == null) {
				Clear();
				return;
			}
			if (!bag.ContainsItem(_split)) {
				Plugin.Log.LogWarning(Name + ": the cut stack left the bag unsold; its note keeps the held count");
				Clear();
				return;
			}
			float age = Time.unscaledTime - _splitAt;
			if (UnderWay() && StoreView.Open) {
				_sawSale = true;
				if (age > Late) {
					Merge();
				}
				return;
			}
			if (_sawSale || age > Wait || !StoreView.Open || Selected() != _split) {
				Merge();
			}
		};

		/// <summary>
		/// Merges what it can and clears the held state even if the merge throws.
		/// </summary>
		static readonly Action Rescue = delegate {
			try {
				Merge();
			} finally {
				Clear();
			}
		};
	}
}

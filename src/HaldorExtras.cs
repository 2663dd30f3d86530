/*
 * Adds a card to the left of the store view's root that mirrors MerchantsUi's tab, purse text and
 * details, and the store's buy button. Patch resolves private members by reflection and hooks
 * StoreView.Tick, StoreView.Buy and, when the rows fields exist, Trader.GetAvailableItems. Every
 * store tick runs Tick under Plugin.Guard with Cleanup. Tick builds or shows the card, hides the
 * store's own buy button off the Goods tab, lays the card out again when the height changes, and
 * refreshes text at most every RefreshEvery seconds. Static flags such as _shown and _block carry
 * state from Tick into the Buy prefix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using Valheiman.Api;
using TMPro;
using UnityEngine;

namespace LanlaNia.PovSkills
{
  // Shows an extra card beside Haldor's store sheet with Merchants' tabs, purse, details and action button.
  internal static class HaldorExtras
  {
    const string Name = "Haldor shop extras";

    /// <summary>
    /// Pixel sizes: the card is CardW wide and sits Gap to the left of the shop, and Pad is its
    /// inner margin. Inner is CardW less two Pad (360 - 44 = 316), and BoxW is Inner less BarRoom
    /// (316 - 11 = 305).
    /// </summary>
    const float CardW = 360f, Gap = 12f, Pad = 22f, Inner = 316f, BarRoom = 11f, BoxW = 305f;
    /// <summary>
    /// Vertical offsets from the card's top: the purse line at 60, a one-pixel rule at 84, and the
    /// details box from 96 down.
    /// </summary>
    const float PurseY = 60f, RuleY = 84f,
                DetailsY = 96f, ActGap = 12f, EndPad = 4f;
    const float Leading = 1.3f, BodyFont = 14f, RefreshEvery = 0.1f;
    const int ActH = 44, PanelSprite = 64, RuleSprite = 128;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;

    /// <summary>
    /// Chip order of the tab bar; a clicked chip index maps to a mode through this array, and Tick
    /// maps the current mode back with Array.IndexOf.
    /// </summary>
    static readonly PassiveTree.Encounters.MerchantsUi.Mode[] Modes =
      { MerchantsUi.Mode.Buy, MerchantsUi.Mode.Finds, MerchantsUi.Mode.Sell };

    /// <summary>
    /// Bound once in Patch; every required one is non-null whenever Patch has returned null.
    /// </summary>
    static Func<string> _details, _purse;
    static Action<MerchantsUi.Mode> _setTab;
    static AccessTools.FieldRef<GameObject> _panel;
    static AccessTools.FieldRef<StoreView> _instance;
    static AccessTools.FieldRef<StoreView, RectTransform> _root;
    static AccessTools.FieldRef<StoreView, int> _sig;
    static AccessTools.FieldRef<StoreView, bool> _picked;
    static AccessTools.FieldRef<StoreView, GoldButton> _buy;

    static RectTransform _card;
    static ChipBar _tabs;
    static TextMeshProUGUI _purseLabel, _detail;
    static ScrollBox _box;
    static GoldButton _act;
    static Unseen _talmeVikBuy;

    /// <summary>
    /// Optional: both stay null when a field isn't found, and ItemsPostfix is then never patched.
    /// </summary>
    static AccessTools.FieldRef<List<global::Trader.TradeItem>> _rows;
    static AccessTools.FieldRef<global::StoreGui, global::Trader> _traderOf;

    /// <summary>
    /// Returns null once everything is patched, or the Reflect.Missing text, in which case no patch
    /// at all is applied, SellCount's included.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
      Reflect.Begin();
      Type merchants = typeof(MerchantsUi);
      _details = Reflect.Call<Func<string>>(Reflect.Getter(merchants, "Details", true), true);
      _purse = Reflect.Call<Func<string>>(Reflect.Getter(merchants, "PurseLabelText", true), true);
      _setTab = Reflect.Call<Action<MerchantsUi.Mode>>(merchants, "SetTab", new[] { typeof(MerchantsUi.Mode) }, true);
      _panel = Reflect.Static<GameObject>(merchants, "panel", true);
      _instance = Reflect.Static<StoreView>(typeof(StoreView), "_instance", true);
      _root = Reflect.Field<StoreView, RectTransform>("_root", true);
      _sig = Reflect.Field<StoreView, int>("_sig", true);
      _picked = Reflect.Field<StoreView, bool>("_picked", true);
      _buy = Reflect.Field<StoreView, GoldButton>("_buy", true);
      MethodInfo tick = Reflect.Method(typeof(StoreView), "Tick", new[] { typeof(global::StoreGui) }, true);
      MethodInfo buy = Reflect.Method(typeof(StoreView), "Buy", Type.EmptyTypes, true);
      // Every required lookup is made before the first harmony.Patch, so a missing member leaves
      // the game's methods untouched.
      if (Reflect.Missing != null)
      {
        return Reflect.Missing;
      }
      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(HaldorExtras), nameof(TickPostfix)));
      harmony.Patch(buy, prefix: new HarmonyMethod(typeof(HaldorExtras), nameof(BuyPrefix)));
      SellCount.Patch(harmony);

      // Optional: only hand the trader Merchants' rows when both fields are there.
      _rows = Reflect.Static<List<global::Trader.TradeItem>>(typeof(MerchantsUi), "rows", false);
      _traderOf = Reflect.Field<global::StoreGui, global::Trader>("m_trader", false);
      if (_rows != null && _traderOf != null)
      {
        MethodInfo items = AccessTools.Method(typeof(global::Trader), "GetAvailableItems");
        HarmonyMethod itemsPostfix = new HarmonyMethod(typeof(HaldorExtras), nameof(ItemsPostfix));
        // Ordered last and after the patches under that id, so the list set here is the final
        // result.
        itemsPostfix.priority = Priority.Last;
        itemsPostfix.after = new[] { "treextr.pathofvalheiman" };
        harmony.Patch(items, postfix: itemsPostfix);
      }
      return null;
    }

    static void TickPostfix()
    {
      Plugin.Guard(ref _broken, Name, Tick, Cleanup);
    }

    /// <summary>
    /// Returning false skips StoreView.Buy. _block is reset on every press, and only TestSell sets
    /// it, to true on the Sell tab. If Cleanup runs during this call, it sets _block true, so that
    /// press is skipped as well.
    /// </summary>
    static bool BuyPrefix()
    {
      // While the card is shown, the store's own buy is blocked on the Sell tab.
      _block = false;
      if (_shown)
      {
        Plugin.Guard(ref _broken, Name, TestSell, Cleanup);
      }
      return !_block;
    }

    // On any tab but Goods, hand the store's trader the rows Merchants currently lists.
    static void ItemsPostfix(global::Trader __instance, ref List<global::Trader.TradeItem> __result)
    {
      if (_broken || MerchantsUi.Now == MerchantsUi.Mode.Buy)
      {
        return;
      }
      global::StoreGui store = global::StoreGui.instance;
      if (!store || _traderOf.Invoke(store) != __instance)
      {
        return;
      }
      List<global::Trader.TradeItem> next = _rows.Invoke();
      if (next != null && __result != null)
      {
        // A copy, so the list handed back is not Merchants' own list object.
        __result = new List<global::Trader.TradeItem>(next);
      }
    }

    // --- Game tabs ------------------------------------------------------------

    // Switch Merchants back to Goods and make the store view refresh and pick again.
    static void ToGoods(StoreView view)
    {
      if (MerchantsUi.Now == MerchantsUi.Mode.Buy)
      {
        return;
      }
      _setTab(MerchantsUi.Mode.Buy);
      // Checks the mode again, so the view is only reset when SetTab actually switched.
      if (view != null && MerchantsUi.Now == MerchantsUi.Mode.Buy)
      {
        _sig.Invoke(view) = int.MinValue;
        _picked.Invoke(view) = false;
      }
    }

    // --- Buy button -----------------------------------------------------------

    // Bring back the store view's own buy button after it was hidden.
    static void Unhide(StoreView view)
    {
      // Nothing to do unless the button is currently hidden. Toggling SetEnabled false and then
      // true runs the button through both states, so it ends enabled.
      if (!_talmeVikBuy.On)
      {
        return;
      }
      _talmeVikBuy.Restore();
      GoldButton gold = view != null ? _buy.Invoke(view) : null;
      if (gold == null)
      {
        return;
      }
      gold.SetEnabled(false);
      gold.SetEnabled(true);
    }

    // --- Build ----------------------------------------------------------------

    static void Build(RectTransform storeRoot)
    {
      // Build runs when the card is missing or parented to another root; the old one is destroyed
      // first, so a root carries one card.
      if (_card)
      {
        UnityEngine.Object.Destroy(_card.gameObject);
      }
      // The extra sheet, anchored to the shop's top-left and as tall as the shop.
      _card = Ui.TL(storeRoot, "LanlaNia_PovHaldor", -(Gap + CardW), 0f, CardW, storeRoot.sizeDelta.y);
      Ui.Panel(_card, Skin.Sliced(PanelSprite, Styles.Panel), Styles.Panel);
      Kit.Clicks(_card);

      // The labels start empty and are filled on the first refresh; a chip click calls SetTab with
      // Modes[i].
      _tabs = new ChipBar(_card, "tabs", new string[3], i => _setTab(Modes[i]));
      _tabs.Show = new[] { true, true, true };
      _tabs.Root.anchoredPosition = new Vector2(Pad, -Pad);

      TextStyle gold = TextStyles.Legend;
      _purseLabel = Ui.Label(_card, "purse", gold, 0f, Pad, PurseY + gold.Baseline(Leading), Inner, Left);
      Kit.OneLine(_purseLabel);
      Ui.Img(Ui.TL(_card, "rule", Pad, RuleY, Inner, 1f), Skin.HGradient(RuleSprite, Palette.Brass55, Palette.Clear), UnityEngine.Color.white);

      _box = new ScrollBox(_card, "details", BoxW, 100f, DetailsY);
      TextStyle detail = TextStyle.Body(BodyFont, Palette.Linen);
      _detail = Ui.Label(_box.Content, "text", detail, 0f, 0f, detail.Baseline(Leading), BoxW, Left);
      _detail.richText = true;                             // Merchants' icons and coloured item lines.
      _detail.textWrappingMode = TextWrappingModes.Normal;

      // The card's button presses the store's m_buyButton through Press rather than calling
      // StoreView.Buy directly.
      _act = new GoldButton(_card, "act", Inner, () => Press(global::StoreGui.instance ? global::StoreGui.instance.m_buyButton : null), ActH);
      SellCount.Build(_card, Inner);
      // Clearing these makes the next Tick lay the card out (-1 never equals a real height),
      // reapply the tab state and refresh at once.
      _count = false;
      _h = -1f;
      _lastNow = null;
      _next = 0f;
    }

    // Place the action button, sell count and details box for the given card height.
    static void Layout(float h)
    {
      _card.sizeDelta = new Vector2(CardW, h);
      _act.Root.anchoredPosition = new Vector2(Pad, -(h - Pad - ActH));

      float extra = _count ? 50f : 0f;
      SellCount.Place(Pad, -(h - Pad - ActH - ActGap - 38f));
      _box.Place(Pad, DetailsY, BoxW, Mathf.Max(0f, h - DetailsY - Pad - ActH - ActGap - extra), 8f);
    }

    // Invoke the original when Merchants can act.
    static void Press(UnityEngine.UI.Button b)
    {
      // Clicks only an active, interactable button; on the Sell tab, SellCount.BeforePress must
      // also agree. Zeroing _next makes the next Tick refresh at once.
      if (b && b.gameObject.activeSelf && b.interactable)
      {
        if (MerchantsUi.Now != MerchantsUi.Mode.Sell || SellCount.BeforePress())
        {
          b.onClick.Invoke();
        }
      }
      _next = 0f;
    }

    static bool _block;

    static bool _shown;
    static bool _count;
    static readonly Action TestSell = () =>
      _block = MerchantsUi.Now == MerchantsUi.Mode.Sell;
    static MerchantsUi.Mode? _lastNow;
    static float _h, _next;
    static bool _broken;
    static readonly Action Tick = () =>
    {
      StoreView view = _instance.Invoke();
      RectTransform root = view != null ? _root.Invoke(view) : null;
      // The card is only open with a root, an open store, a truthy MerchantsUi.Haldor and no
      // active gamepad; otherwise it is hidden.
      bool open = (bool)root && StoreView.Open && (bool)MerchantsUi.Haldor && !ZInput.IsGamepadActive();
      if (open && (!_card || _card.parent != root))
      {
        Build(root);
      }
      if (_card && _card.gameObject.activeSelf != open)
      {
        _card.gameObject.SetActive(open);
      }

      MerchantsUi.Mode shown = MerchantsUi.Now;
      bool bare = open && shown != MerchantsUi.Mode.Buy;
      if (bare)
      {
        // On Finds or Sell, the store's own buy button is hidden and the card's button stands in
        // for it.
        _talmeVikBuy.Hide(_buy.Invoke(view).Root);
      }
      else
      {
        Unhide(view);
      }
      _shown = open;
      if (!open)
      {
        // Clearing _lastNow makes the next open tick reset the view and the chip highlight.
        _lastNow = null;
        return;
      }

      // A tab change makes the store view refresh its list.
      if (_lastNow != shown)
      {
        _lastNow = shown;
        _sig.Invoke(view) = int.MinValue;
        _picked.Invoke(view) = false;
        _tabs.SetOn(Array.IndexOf(Modes, shown));
        _next = 0f;
      }

      // Layout runs only when the store root's height changes.
      float h = root.sizeDelta.y;
      if (h != _h)
      {
        _h = h;
        Layout(h);
      }
      _box.Tick(_card);

      // Everything below runs at most once every 0.1 s of unscaled time, so it keeps going while
      // the game is paused.
      if (Time.unscaledTime < _next)
      {
        return;
      }
      _next = Time.unscaledTime + RefreshEvery;

      _tabs.SetLabels(new[] { Texts.Get("enc.finds.tab-goods", "Goods"), Texts.Get("enc.finds.tab", "Finds"), Texts.Get("enc.sell.tab", "Sell") });
      _purseLabel.text = Kit.Clean(_purse());

      GameObject panel = _panel();
      // The details box is shown only while Merchants' panel is active.
      bool mChrome = panel && panel.activeSelf;
      _box.SetActive(mChrome);
      bool count = SellCount.Refresh(shown == MerchantsUi.Mode.Sell);
      // The count row appearing or going changes the box height by 50, so the layout is redone.
      if (count != _count)
      {
        _count = count;
        Layout(_h);
      }

      if (mChrome)
      {
        string text = Kit.Clean(_details());
        _detail.text = text;
        // The text height is rounded up, and EndPad is added so the scroll range reaches past the
        // last line.
        float height = Mathf.Ceil(Ui.Measure(_detail, text, BoxW).y);
        _detail.rectTransform.sizeDelta = new Vector2(BoxW, height);
        _box.SetContentHeight(height + EndPad);
      }

      // Mirror the store's buy button; the sell countdown may replace its label.
      global::StoreGui store = global::StoreGui.instance;
      Kit.Mirror(_act, store ? store.m_buyButton : null, null, bare);
      // The label is replaced only off the Goods tab, and only when SellCount supplies one.
      string label = bare ? SellCount.Label() : null;
      if (label != null)
      {
        _act.SetLabel(label);
      }
    };

    /// <summary>
    /// The nested finally blocks run each step even if an earlier one throws, so the card is always
    /// hidden last.
    /// </summary>
    static readonly Action Cleanup = () =>
    {
      _shown = false;
      SellCount.Undo();
      _block = true;
      StoreView view = _instance.Invoke();
      try
      {
        ToGoods(view);
      }
      finally
      {
        try
        {
          Unhide(view);
        }
        finally
        {
          if (_card)
          {
            _card.gameObject.SetActive(false);
          }
        }
      }
    };
  }
}

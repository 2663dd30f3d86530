using System;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills;

/* An extra card beside the store at Haldor: tabs for the shop's three lists (Goods, Finds, Sell), the purse, the selected item's details and a buy button. Selling through the store view is blocked while the card is shown on the Sell tab. */
internal static class HaldorExtras
{
    private const string Name = "Haldor shop extras";

    private const float CardW = 360f;
    private const float Gap = 12f;
    private const float Pad = 22f;
    private const float Inner = 316f;
    private const float BarRoom = 11f;
    private const float BoxW = 305f;
    private const float PurseY = 60f;
    private const float RuleY = 84f;
    private const float DetailsY = 96f;

    private const float ActGap = 12f;
    private const float EndPad = 4f;
    private const float Leading = 1.30f;
    private const float BodyFont = 14f;
    private const float RefreshEvery = 0.1f;
    private const int ActH = 44;
    private const int PanelSprite = 64;
    private const int RuleSprite = 128;
    private const TextAlignmentOptions Left =
        TextAlignmentOptions.TopLeft;

    /// <summary>
    /// Order matches the chip indices and the tab labels.
    /// </summary>
    private static readonly MerchantsUi.Mode[] Modes = new[]
    {
        MerchantsUi.Mode.Buy,
        MerchantsUi.Mode.Missions,
        MerchantsUi.Mode.Sell
    };

    private static Func<string> _details, _purse;
    private static Action<MerchantsUi.Mode> _setTab;
    private static AccessTools.FieldRef<GameObject> _panel;
    private static AccessTools.FieldRef<StoreView> _instance;
    private static AccessTools.FieldRef<StoreView, RectTransform> _root;
    private static AccessTools.FieldRef<StoreView, int> _sig;
    private static AccessTools.FieldRef<StoreView, bool> _picked;
    private static AccessTools.FieldRef<StoreView, GoldButton> _buy;

    private static RectTransform _card;
    private static ChipBar _tabs;
    private static TextMeshProUGUI _purseLabel, _detail;
    private static ScrollBox _box;
    private static GoldButton _act;
    private static Unseen _talmeVikBuy;
    private static MerchantsUi.Mode? _lastNow;
    private static float _h;
    private static float _next;
    private static bool _broken, _shown;

    /// <summary>
    /// Blocks only on the Sell tab.
    /// </summary>
    private static readonly Action TestSell = () =>
    {
        _block = MerchantsUi.Now == MerchantsUi.Mode.Sell;
    };

    private static readonly Action Tick = () =>
    {
        StoreView view = _instance();
        RectTransform storeRoot = view != null ? _root(view) : null;

        /* Shown while the store is open at Haldor and no gamepad is in use. */
        bool show = storeRoot && StoreView.Open &&
            MerchantsUi.Haldor && !ZInput.IsGamepadActive();

        // Rebuilt when missing or when the store's root has changed.
        if (show && (!_card || _card.transform.parent != storeRoot))
        {
            Build(storeRoot);
        }

        if (_card && _card.gameObject.activeSelf != show)
        {
            _card.gameObject.SetActive(show);
        }

        /* Off the first tab the store view's own buy button is hidden. */
        MerchantsUi.Mode mode = MerchantsUi.Now;
        bool bare = show && mode != MerchantsUi.Mode.Buy;
        if (bare)
        {
            // The card's own button mirrors it in its place.
            _talmeVikBuy.Hide(_buy(view).Root);
        }
        else
        {
            Unhide(view);
        }

        _shown = show;
        if (!show)
        {
            // Cleared so the next showing re-applies the current tab.
            _lastNow = null;
            return;
        }

        /* A new tab resets the store view's signature and selection and lights its chip. */
        if (_lastNow != mode)
        {
            _lastNow = mode;
            _sig(view) = int.MinValue;
            _picked(view) = false;
            // A mode not in Modes gives -1.
            _tabs.SetOn(Array.IndexOf(Modes, mode));
            _next = 0f;
        }

        float h = storeRoot.sizeDelta.y;
        // Build sets _h to -1, so the first tick after it always lays out.
        if (h != _h)
        {
            _h = h;
            Layout(h);
        }

        /* Labels, purse and details refresh a few times a second. */
        _box.Tick(_card);
        if (Time.unscaledTime < _next)
        {
            return;
        }

        _next = Time.unscaledTime + RefreshEvery;
        _tabs.SetLabels(new[]
        {
            L.Id("enc.finds.tab-goods", "Goods"),
            L.Id("enc.finds.tab", "Finds"),
            L.Id("enc.sell.tab", "Sell")
        });
        _purseLabel.text = Kit.Clean(_purse());

        GameObject panel = _panel();
        bool on = panel && panel.activeSelf;
        // Details show only while the panel exists and is active.
        _box.SetActive(on);
        if (on)
        {
            string copy = Kit.Clean(_details());
            _detail.text = copy;
            Vector2 m = Ui.Measure(_detail, copy, BoxW, 0f);
            // Rounded up: 123.2 gives 124, and the content gets 128 with EndPad.
            float lines = Mathf.Ceil(m.y);
            _detail.rectTransform.sizeDelta = new Vector2(BoxW, lines);
            _box.SetContentHeight(lines + EndPad);
        }

        // The card's button takes on the state of the store's buy button.
        Kit.Mirror(_act, StoreGui.instance ? StoreGui.instance.m_buyButton : null, null, bare);
    };

    /* On failure: the store's button comes back and the card goes away. */
    private static readonly Action Cleanup = () =>
    {
        // Cleared first, so buying stops being blocked even if the restore throws.
        _shown = false;
        try
        {
            Unhide(_instance());
        }
        finally
        {
            if (_card)
            {
                _card.gameObject.SetActive(false);
            }
        }
    };

    /* Reflection hooks. */
    internal static string Patch(Harmony harmony)
    {
        // Collects missing members; if any is missing, nothing is patched and its message is
        // returned.
        Reflect.Begin();
        Type haldor = typeof(MerchantsUi);
        _details = Reflect.Call<Func<string>>(
            Reflect.Getter(haldor, "Details"));
        _purse = Reflect.Call<Func<string>>(
            Reflect.Getter(haldor, "PurseLabelText"));
        _setTab = Reflect.Call<Action<MerchantsUi.Mode>>(
            haldor, "SetTab", new[] { typeof(MerchantsUi.Mode) });
        _panel = Reflect.Static<GameObject>(haldor, "panel");
        _instance = Reflect.Static<StoreView>(typeof(StoreView), "_instance");
        _root = Reflect.Field<StoreView, RectTransform>("_root");
        _sig = Reflect.Field<StoreView, int>("_sig");
        _picked = Reflect.Field<StoreView, bool>("_picked");
        _buy = Reflect.Field<StoreView, GoldButton>("_buy");
        var tick = Reflect.Method(typeof(StoreView), "Tick", new[]
        {
            typeof(StoreGui)
        });
        var buy = Reflect.Method(typeof(StoreView), "Buy", Type.EmptyTypes);
        if (Reflect.Missing != null)
        {
            return Reflect.Missing;
        }

        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(HaldorExtras),
            nameof(TickPostfix)));
        harmony.Patch(buy, prefix: new HarmonyMethod(
            typeof(HaldorExtras), nameof(BuyPrefix)));
        return null;
    }

    private static void TickPostfix()
    {
        Plugin.Guard(ref _broken, Name, Tick, Cleanup);
    }

    private static bool _block;

    /// <summary>
    /// Reset on every call. If the guarded test fails, the buy goes ahead.
    /// </summary>
    private static bool BuyPrefix()
    {
        _block = false;
        if (_shown)
        {
            Plugin.Guard(ref _broken, Name, TestSell, Cleanup);
        }

        return !_block;
    }

    private static void Unhide(StoreView view)
    {
        // Nothing was hidden, so the button is left as it is.
        if (!_talmeVikBuy.On)
        {
            return;
        }

        _talmeVikBuy.Restore();

        /* Toggle the button so it redraws its state. */
        GoldButton g = view != null ? _buy(view) : null;
        if (g == null)
        {
            return;
        }

        g.SetEnabled(false);
        g.SetEnabled(true);
    }

    /* The card: panel skin, tab chips at the top left, the purse, a rule, the scrolling details and the buy button at the bottom. */
    private static void Build(RectTransform storeRoot)
    {
        // A rebuild replaces the old card.
        if (_card)
        {
            Object.Destroy(_card.gameObject);
        }

        /* The card sits left of the store, a gap apart. */
        _card = Ui.TL(
            storeRoot, "LanlaNia_PovHaldor", -CardW - Gap, 0, CardW,
            storeRoot.sizeDelta.y);
        Ui.Panel(_card, Skin.Sliced(PanelSprite, Styles.Panel), Styles.Panel, true);
        Kit.Clicks(_card);
        // A chip's index picks its mode from Modes.
        _tabs = new ChipBar(_card, "tabs", new string[3], i =>
        {
            _setTab(Modes[i]);
        });
        _tabs.Show = new[]
        {
            true,
            true,
            true
        };
        _tabs.Root.anchoredPosition = new Vector2(Pad, -Pad);
        var legend = TextStyles.Legend;
        _purseLabel = Ui.Label(_card, "purse", legend, 0, Pad, PurseY + legend.Baseline(Leading),
            Inner, Left);
        Kit.OneLine(_purseLabel);
        Ui.Img(Ui.TL(_card, "rule", Pad, RuleY, Inner, 1),
            Skin.HGradient(RuleSprite, Palette.Brass55, Palette.Clear), Color.white);
        _box = new ScrollBox(_card, "details", BoxW, 100f, DetailsY);
        TextStyle line = TextStyle.Body(BodyFont, Palette.Linen);
        _detail = Ui.Label(
            _box.Content, "text", line, 0, 0, line.Baseline(Leading), BoxW, Left);
        _detail.richText = true;
        _detail.textWrappingMode = TextWrappingModes.Normal;
        _act = new GoldButton(_card, "act", Inner, () =>
        {
            Press(StoreGui.instance ? StoreGui.instance.m_buyButton : null);
        }, ActH);

        /* Everything measured: the first refresh sizes it. */
        _h = -1f;
        _lastNow = null;
        _next = 0;
    }

    /* The store's height moved: tabs ride the top, the button the bottom, and the box takes the rest between. */
    private static void Layout(float h)
    {
        _card.sizeDelta = new Vector2(CardW, h);
        // A 600 tall card puts the button top 600 - 22 - 44 = 534 below the card's top.
        _act.Root.anchoredPosition = new Vector2(Pad, -(h - Pad - ActH));
        // The same 600 leaves the box 600 - 96 - 22 - 44 - 12 = 426. Short stores clamp it at 0.
        _box.Place(Pad, DetailsY, BoxW, Mathf.Max(0f, h - DetailsY - Pad - ActH - ActGap), 8f);
    }

    /* Presses the store's own buy button when it is usable, and refreshes right after. */
    private static void Press(Button b)
    {
        // An inactive or non-interactable button is not pressed.
        if (b && b.gameObject.activeSelf && b.interactable)
        {
            b.onClick.Invoke();
        }

        // Refreshes on the next tick rather than waiting out the interval.
        _next = 0;
    }
}

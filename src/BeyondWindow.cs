/*
 * Replaces the Beyond mod's trader shop panel with a themed dialog while Valheim's StoreGui is
 * trading with a Beyond trader. Patch resolves private StoreGui members and Beyond's shop, view
 * and bank fields by reflection, then postfixes BeyondShop.Open and StoreGui.Update. Read captures
 * Beyond's live widgets when a shop opens. Each Update, Tick builds the dialog on demand, hides
 * Beyond's own panel and runs Refresh. Refresh rebuilds item rows when StoreGui's list, selection
 * or affordability changes, and copies Beyond's texts and button states into the dialog every
 * tenth of a second. Clicks on the dialog invoke Beyond's or StoreGui's own buttons, so game and
 * mod logic still do the work.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills {

internal static class BeyondWindow {
        const string Name = "Beyond trader TalmeVik window";
        const string BeyondGuid = "brom8.beyond";
        const string Ns = "Beyond.Plugin.Integration.";
        const string CompareRoot = "LanlaNia_TooltipCompare";

        /// <summary>
        /// Accessors into StoreGui private state, bound once in Patch and used every frame by Tick,
        /// Refresh and Rebuild.
        /// </summary>
        static AccessTools.FieldRef<StoreGui, Trader> _trader;
        static AccessTools.FieldRef<StoreGui, List<GameObject>> _itemList;
        static AccessTools.FieldRef<StoreGui, Trader.TradeItem> _selected;
        static Action<StoreGui, int, bool> _selectItem;
        static Func<StoreGui, Trader.TradeItem, bool> _canAfford;

        /// <summary>
        /// Accessors into Beyond's shop objects, bound by name under Ns. The two chat accessors are
        /// optional and may stay null.
        /// </summary>
        static AccessTools.FieldRef<object, object> _shopView;
        static AccessTools.FieldRef<object, object> _shopBank;
        static AccessTools.FieldRef<object, object> _chatView;
        static AccessTools.FieldRef<object, Trader> _shopTrader;
        static AccessTools.FieldRef<object, GameObject> _viewPanel;
        static AccessTools.FieldRef<object, GameObject> _chatPanel;
        static BaseUnityPlugin _beyondPlugin;

        /// <summary>
        /// Accessors into Beyond's view and bank widgets. Read uses them once per shop open to fill
        /// the captured widget fields below.
        /// </summary>
        static AccessTools.FieldRef<object, Button[]> _viewTabs;
        static AccessTools.FieldRef<object, Button[]> _viewAmmo;
        static AccessTools.FieldRef<object, Button[]> _viewCrafting;
        static AccessTools.FieldRef<object, Button[]> _bankButtons;
        static AccessTools.FieldRef<object, List<Button>> _viewFloors;
        static AccessTools.FieldRef<object, Button> _viewBuyTen;
        static AccessTools.FieldRef<object, Text> _viewDescription;
        static AccessTools.FieldRef<object, Text> _viewCarried;
        static AccessTools.FieldRef<object, Text> _viewEmpty;
        static AccessTools.FieldRef<object, Text> _bankBalance;
        static AccessTools.FieldRef<object, Text> _bankStatus;
        static AccessTools.FieldRef<object, Text[]> _viewHeaders;
        static AccessTools.FieldRef<object, List<int>> _viewColumns;

        /// <summary>
        /// Trader captured by the last successful Read. Tick shows the dialog only while StoreGui's
        /// current trader is this one.
        /// </summary>
        static Trader _beyondTrader;

        /// <summary>
        /// Beyond's own widgets, captured by Read. The dialog mirrors their text and state and
        /// presses them on click.
        /// </summary>
        static GameObject _panel;
        static Button[] _tabs;
        static Button[] _subs;
        static Button[] _bankBtns;
        static Text[] _tabTexts;
        static Text[] _subTexts;
        static Text[] _headers;
        static Button _buyTen;

        static Text _description;
        static Text _carried;
        static Text _empty;
        static Text _balance;
        static Text _status;

        /// <summary>
        /// Beyond's column index for each row. Rebuild uses it only when its count equals the
        /// available item count.
        /// </summary>
        static List<int> _columns;
        static Unseen _beyond;
        /// <summary>
        /// Passed by reference to Plugin.Guard together with Name and Cleanup.
        /// </summary>
        static bool _broken;
        /// <summary>
        /// True only while the dialog is built, shown and open. The lambda given to
        /// TooltipHost.BeforeTick reads it.
        /// </summary>
        static bool _shown;
        /// <summary>
        /// Forces the next Refresh to rebuild rows even when the row objects match. It stays set
        /// while rows and trader items can't be paired.
        /// </summary>
        static bool _retry;

        static Dialog _dlg;
        static RectTransform _canvas;
        static RectTransform _page;
        static RectTransform _rows;
        static RectTransform _ul;
        static RectTransform _subRow;
        static RectTransform _chosen;
        static RectTransform[] _pills;
        static ScrollBox _box;

        static Tab[] _tabUi;
        static TextMeshProUGUI[] _pillTexts;
        /// <summary>
        /// Visibility and highlight last seen for each sub-tab button. Read resizes both arrays to
        /// match _subs, and Pills compares against them to decide when to rebuild.
        /// </summary>
        static bool[] _subOn = Array.Empty<bool>();
        static bool[] _subLit = Array.Empty<bool>();
        /// <summary>
        /// Index of the Beyond tab whose button counts as lit, or -1 when none does.
        /// </summary>
        static int _lit = -1;
        /// <summary>
        /// A negative value makes TickTabs snap the underline instead of easing it.
        /// </summary>
        static float _ulX = -1f;

        static bool _pillsDirty;
        static TextMeshProUGUI[] _heads;
        static TextMeshProUGUI _descLabel;
        static TextMeshProUGUI _emptyLabel;
        static TextMeshProUGUI _carriedLabel;
        static TextMeshProUGUI _balanceLabel;
        static TextMeshProUGUI _statusLabel;

        static TextMeshProUGUI _chosenName;
        static TextMeshProUGUI _chosenQty;
        static TextMeshProUGUI _chosenPrice;
        static GoldButton[] _bankUi;
        static GoldButton _buy;
        static GoldButton _ten;
        static Slot _chosenSlot;
        static Image _chosenCoin;

        static Sprite _rowOn;
        static Sprite _rowHover;
        static Sprite _pillOn;
        static Sprite _pillHover;
        static Sprite _coin;
        static TextStyle _priceStyle;
        static ItemDrop.ItemData _chosenItem;
        /// <summary>
        /// Snapshot of StoreGui's row objects used to build the current rows. Items and Affords are
        /// parallel lists, one entry per drawn row.
        /// </summary>
        static readonly List<GameObject> BuiltRows = new List<GameObject>();
        static readonly List<Trader.TradeItem> Items = new List<Trader.TradeItem>();
        static readonly List<bool> Affords = new List<bool>();
        /// <summary>
        /// Unscaled time of the next periodic refresh. Setting it to 0 forces that refresh on the
        /// next frame.
        /// </summary>
        static float _next;
        static float _ulW;
        /// <summary>
        /// Selection the rows were last built for. A different selection triggers Rebuild.
        /// </summary>
        static Trader.TradeItem _builtSel;

        /// <summary>
        /// Layout sizes in unscaled dialog units. Fit scales the whole panel afterwards.
        /// </summary>
        const float W = 1120f, H = 760f, Margin = 40f;
        const float TabH = 38f, TabPad = 32f, TabGap = 36f;
        const float RuleY = 40f;
        const float UlY = 38f, UlH = 3f;
        const float UnderlineEase = 16f;
        const float BalanceFont = 18f;
        const float NameFont = 18f;
        const float RefreshEvery = 0.1f;
        const float ChatGap = 12f;

        const float SubY = 50f, SubH = 28f, SubGap = 6f, SubPad = 20f, PillGap = 6f;
        const float DescY = 118f, DescH = 56f;
        const float BodyY = 178f, BodyH = 412f;
        const float ListW = 708f, ListInset = 4f, ListTopInset = 6f, BarGap = 6f;
        const float ListInner = 690f;
        /// <summary>
        /// RowPitch exceeds RowH by 4, which leaves a gap between stacked rows.
        /// </summary>
        const float RowH = 52f, RowPitch = 56f, ColGap = 8f, HeadH = 30f;
        const float PriceW = 90f, CoinSize = 18f;
        const int SlotSize = 44, SlotIcon = 30, ChosenSize = 52, ChosenIcon = 36;

        const float SideW = 340f, SideGap = 14f;
        const float BankH = 204f, BankPad = 12f, BankBtnW = 154f, BankGap = 8f;
        const float BankRowY = 48f;
        const int BankBtnH = 40;
        const int BuyH = 50, BuyTenH = 44;
        const float StatusY = 144f, ChosenH = 72f;
        const float LineY = 42f, LineH = 20f;
        const float TabInitW = 120f, TabLabelW = 220f, RuleH = 1f, UlInitW = 40f, UlLine = 1.5f;
        const float BoxRadius = 10f;
        const int RuleSprite = 128, UlSprite = 3, BoxSprite = 40;
        const int BankCols = 2;
        const float EmptyInset = 20f, EmptyLines = 3f;
        const float ListEndPad = 4f;
        const float CarriedW = 600f;
        const float RowInset = 4f, RowPadR = 8f, RowTextGap = 10f;
        const float RowLineY = 7f;
        const float NameGap = 8f;
        const float CoinGap = 4f;
        const float ChosenTextGap = 12f, ChosenNameY = 10f;
        const float ChosenQtyW = 80f, QtyGap = 8f;
        /// <summary>
        /// Line height as a multiple of font size, used by Centre and by the label placement in
        /// Build and Row.
        /// </summary>
        const float Leading = 1.3f;
        const float TabFont = 15f;
        const float TabSpacing = 1f;
        const float PriceFont = 15f;
        const float BodyFont = 14f, NoteFont = 13f;
        const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
        const TextAlignmentOptions Right = TextAlignmentOptions.TopRight;
        const TextAlignmentOptions Mid = TextAlignmentOptions.Top;

        /// <summary>
        /// Tab hover colour, 55% of the way from linen to gold.
        /// </summary>
        static readonly Color TabHover = Color.Lerp(Palette.Linen, Palette.Gold, 0.55f);
        static readonly Color BoxFill = new Color(0f, 0f, 0f, 0.26f);
        static readonly Color CardFill = new Color(0f, 0f, 0f, 0.20f);
        static readonly Color BoxLine = Palette.Rgba(214, 178, 110, 0.10f);
        static readonly Color CardLine = Palette.Rgba(214, 178, 110, 0.08f);

        /// <summary>
        /// Returns null when Beyond isn't loaded or when patching succeeds. Otherwise it returns
        /// the non-null Reflect.Missing or clash value as the failure result, and no Harmony patch
        /// is applied.
        /// </summary>
        internal static string Patch(Harmony harmony) {
            if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) {
                return null;
            }

            Reflect.Begin();
            _trader = Reflect.Field<StoreGui, Trader>("m_trader", true);
            _itemList = Reflect.Field<StoreGui, List<GameObject>>("m_itemList", true);
            _selected = Reflect.Field<StoreGui, Trader.TradeItem>("m_selectedItem", true);
            _selectItem = Reflect.Call<Action<StoreGui, int, bool>>(typeof(StoreGui), "SelectItem",
                new[] { typeof(int), typeof(bool) }, true);
            _canAfford = Reflect.Call<Func<StoreGui, Trader.TradeItem, bool>>(typeof(StoreGui), "CanAfford",
                new[] { typeof(Trader.TradeItem) }, true);
            MethodInfo update = Reflect.Method(typeof(StoreGui), "Update", null, true);

            // The three types are checked before their fields are resolved, because the field
            // lookups below need the Type objects.
            Type bshop = Reflect.Type(Ns + "BeyondShop", true);
            Type bview = Reflect.Type(Ns + "TraderShopView", true);
            Type bank = Reflect.Type(Ns + "TraderBankView", true);
            if (Reflect.Missing != null) {
                return Reflect.Missing;
            }

            MethodInfo open = Reflect.Method(bshop, "Open", null, true);
            _shopView = Reflect.Field<object>(bshop, "_view", true);
            _shopBank = Reflect.Field<object>(bshop, "_bank", true);
            _shopTrader = Reflect.Field<Trader>(bshop, "_trader", true);
            _viewPanel = Reflect.Field<GameObject>(bview, "_panel", true);
            _viewTabs = Reflect.Field<Button[]>(bview, "_categories", true);
            _viewAmmo = Reflect.Field<Button[]>(bview, "_ammoCategories", true);
            _viewCrafting = Reflect.Field<Button[]>(bview, "_craftingCategories", true);
            _viewFloors = Reflect.Field<List<Button>>(bview, "_floorButtons", true);
            _viewBuyTen = Reflect.Field<Button>(bview, "_buyTenButton", true);
            _viewDescription = Reflect.Field<Text>(bview, "_description", true);
            _viewCarried = Reflect.Field<Text>(bview, "_carried", true);
            _viewEmpty = Reflect.Field<Text>(bview, "_empty", true);
            _viewHeaders = Reflect.Field<Text[]>(bview, "_runeHeaders", true);
            _viewColumns = Reflect.Field<List<int>>(bview, "_rowColumns", true);
            _bankBalance = Reflect.Field<Text>(bank, "_balance", true);
            _bankStatus = Reflect.Field<Text>(bank, "_status", true);
            _bankButtons = Reflect.Field<Button[]>(bank, "_buttons", true);
            if (Reflect.Missing != null) {
                return Reflect.Missing;
            }

            // Chat lookups pass false and Fit checks them for null, so the dialog still fits the
            // screen when the chat panel can't be found.
            _beyondPlugin = Chainloader.PluginInfos[BeyondGuid].Instance;
            Type chat = Reflect.Type(Ns + "GlobalChatView", false);
            _chatView = _beyondPlugin != null ? Reflect.Field<object>(_beyondPlugin.GetType(), "_globalChatView", false) : null;
            _chatPanel = Reflect.Field<GameObject>(chat, "_panel", false);

            // Registers _shown with the tooltip host before any patch is applied, so a clash
            // returns early and leaves StoreGui unpatched.
            string clash = TooltipHost.BeforeTick(harmony, () => _shown);
            if (clash != null) {
                return clash;
            }

            harmony.Patch(update, postfix: new HarmonyMethod(typeof(BeyondWindow), nameof(UpdatePostfix)));
            harmony.Patch(open,
                postfix: new HarmonyMethod(typeof(BeyondWindow), nameof(OpenPostfix)));
            return null;
        }

        /// <summary>
        /// Runs after Beyond's Open. Need throws when a widget is absent, and Read runs through
        /// Plugin.Guard with the shared _broken flag and Cleanup.
        /// </summary>
        static void OpenPostfix(object __instance) {
            Plugin.Guard(ref _broken, Name, () => {
            Read(__instance);
            }, Cleanup);
        }

        /// <summary>
        /// Captures widgets only when StoreGui is open and already trading with this shop's trader.
        /// Otherwise the earlier capture stays in place. Sub-tabs are flattened in a fixed order:
        /// ammo, then crafting, then floor buttons. Pills and _subTexts rely on that order through
        /// shared indices.
        /// </summary>
        static void Read(object shop) {
            StoreGui gui = StoreGui.instance;
            Trader ours = _shopTrader(shop);
            if (!gui || !gui.m_rootPanel.activeSelf || !ours || _trader(gui) != ours) {
                return;
            }

            object view = Need(_shopView(shop), "shop view");
            object bank = Need(_shopBank(shop), "bank view");
            _panel = Need(_viewPanel(view), "trader panel");
            _tabs = Need(_viewTabs(view), "tabs");

            var subs = new List<Button>(Need(_viewAmmo(view), "ammo tabs"));
            subs.AddRange(Need(_viewCrafting(view), "crafting tabs"));
            subs.AddRange(Need(_viewFloors(view), "floor tabs"));
            _subs = subs.ToArray();
            _tabTexts = Labels(_tabs);
            _subTexts = Labels(_subs);

            _buyTen = Need(_viewBuyTen(view), "Buy 10 button");
            _description = Need(_viewDescription(view), "description");
            _carried = Need(_viewCarried(view), "carried coins");
            _empty = Need(_viewEmpty(view), "empty list text");
            _headers = Need(_viewHeaders(view), "rune headers");
            _columns = Need(_viewColumns(view), "rune columns");

            _balance = Need(_bankBalance(bank), "bank balance");
            _status = Need(_bankStatus(bank), "bank status");
            _bankBtns = Need(_bankButtons(bank), "bank buttons");
            _subOn = new bool[_subs.Length];
            _subLit = new bool[_subs.Length];
            _beyondTrader = ours;
            Reset();
        }

        /// <summary>
        /// Finds each button's first child Text, including inactive children. The result is
        /// parallel to the buttons array.
        /// </summary>
        static Text[] Labels(Button[] buttons) {
            var result = new Text[buttons.Length];
            for (int i = 0; i < buttons.Length; i++) {
                result[i] = Need(Need(buttons[i], "tab").GetComponentInChildren<Text>(true), "tab label");
            }

            return result;
        }

        /// <summary>
        /// Accepts a value that is non-null and, for Unity objects, not destroyed, because Unity's
        /// bool conversion is false for destroyed objects. Anything else throws with the given
        /// description.
        /// </summary>
        private static T Need<T>(T value, string what) where T : class {
            if (value != null && (!(value is UnityEngine.Object u) || u)) {
                return value;
            }

            throw new InvalidOperationException("Beyond's " + what + " is missing");
        }

        /// <summary>
        /// Sets every lazy state so the next frame repaints completely: rows rebuild, pills
        /// rebuild, the periodic refresh runs, and the underline snaps.
        /// </summary>
        private static void Reset() {
            _retry = true;
            _pillsDirty = true;
            BuiltRows.Clear();
            _next = 0f;
            _ulX = -1f;
        }

        private static void UpdatePostfix() {
            Plugin.Guard(ref _broken, Name, Tick, Cleanup);
        }

        /// <summary>
        /// The scale is the smaller of the preferred HUD scale and the largest scale that fits the
        /// canvas minus Margin. For a 1920×1080 canvas the fit terms are 1880/1120≈1.68 and
        /// 1040/760≈1.37, so the cap is about 1.37. When Beyond's chat panel is visible and
        /// overlaps the centred dialog, the dialog is shrunk to fit the remaining width and shifted
        /// right of the chat.
        /// </summary>
        private static void Fit() {
            Vector2 screen = _canvas.rect.size;
            float scale = Mathf.Min(
                HudRoot.Scale * Prefs.Store.Scale,
                Mathf.Min((screen.x - Margin) / W, (screen.y - Margin) / H));
            float shift = 0f;
            GameObject chat = null;
            if (_chatView != null && _chatPanel != null && _beyondPlugin) {
                object view = _chatView(_beyondPlugin);
                if (view != null) {
                    chat = _chatPanel(view);
                }
            }

            // Corners[2] is the chat panel's top-right corner. Adding half the canvas width turns
            // its canvas-local x into a distance from the left edge, assuming a centred canvas
            // pivot.
            if (chat != null && chat.activeInHierarchy) {
                ((RectTransform) chat.transform).GetWorldCorners(Corners);
                float clear = _canvas.InverseTransformPoint(Corners[2]).x + screen.x * 0.5f + ChatGap;
                float budget = screen.x - Margin * 0.5f - clear;
                // Example: screen 1920, scale 1, chat edge at 500. clear is 512, so the left edge
                // at 400 overlaps. The budget is 1920−20−512=1388, so the scale stays 1, and the
                // shift is 512+560−960=112, which puts the left edge exactly at 512.
                if (screen.x * 0.5f - W * scale * 0.5f < clear && budget > 0f) {
                    scale = Mathf.Min(scale, budget / W);
                    shift = clear + W * scale * 0.5f - screen.x * 0.5f;
                }
            }

            // Transform values are written only when they change.
            if (_dlg.Panel.localScale.x != scale) {
                _dlg.Panel.localScale = new Vector3(scale, scale, 1f);
            }
            Vector2 at = _dlg.Panel.anchoredPosition;
            if (at.x != shift) {
                _dlg.Panel.anchoredPosition = new Vector2(shift, at.y);
            }
        }

        /// <summary>
        /// Passed to Dialog as its close action, and hides the real store.
        /// </summary>
        static void Close() {
            if (StoreGui.instance) {
                StoreGui.instance.Hide();
            }
        }

        /// <summary>
        /// Presses a mirrored button only when it is alive, active and interactable. Either way the
        /// next frame re-mirrors at once, so the press shows up without waiting for the 0.1 s
        /// refresh.
        /// </summary>
        static void Press(Button button) {
            if (button && button.gameObject.activeSelf && button.interactable) {
                button.onClick.Invoke();
            }

            _next = 0f;
        }

        /// <summary>
        /// The index refers to the trader's available item list. That index matches StoreGui's row
        /// order only because Rebuild draws rows solely when the two counts match.
        /// </summary>
        static void Pick(int index) {
            if (StoreGui.instance) {
                _selectItem(StoreGui.instance, index, false);
            }

            _next = 0f;
        }

        /// <summary>
        /// A button counts as selected when its normal colour isn't white.
        /// </summary>
        static bool Lit(Button button) {
            return button.colors.normalColor != Color.white;
        }

        /// <summary>
        /// Returns the top offset that vertically centres one line of the style in height h.
        /// Example: h=38 with a 15 pt font gives a line of 19.5, so the offset is (38−19.5)/2=9.25
        /// plus the style's baseline.
        /// </summary>
        static float Centre(float h, TextStyle style) {
            return (h - style.Size * Leading) * 0.5f + style.Baseline(Leading);
        }

        /// <summary>
        /// Creates the whole dialog under the store's root canvas. Tabs, pills and rows are later
        /// filled by Tabs, Pills and Rebuild, which read Beyond's widgets captured by Read. So
        /// Build requires a prior successful Read, and Tick calls it only once _beyondTrader is
        /// set.
        /// </summary>
        static void Build(StoreGui gui) {
            _canvas = (RectTransform) gui.m_rootPanel.GetComponentInParent<Canvas>(true).rootCanvas.transform;
            _dlg = new Dialog(_canvas, "LanlaNia_PovBeyond", W, H, Close);

            _dlg.FooterRight = true;
            _dlg.SetTitle(Localization.instance.Localize(_beyondTrader.m_name).ToUpperInvariant(), Loc.CloseBtn);

            float inner = _dlg.InnerW;
            _page = Ui.TL(_dlg.Panel, "page", SubH, _dlg.ContentTop, inner, _dlg.ContentH);

            _rowOn = Skin.Sliced(ChosenSize, Styles.RowOn);
            _rowHover = Skin.Sliced(ChosenSize, Styles.RowHover);
            _pillOn = Skin.Sliced(28, Styles.RowOn);
            _pillHover = Skin.Sliced(28, Styles.RowHover);

            ItemDrop coins = Kit.Drop("Coins");
            _coin = coins ? coins.m_itemData.GetIcon() : null;
            _priceStyle = TextStyle.SemiBold(PriceFont, Palette.Gold, 0f);
            TextStyle tabStyle = TextStyle.SemiBold(TabFont, Palette.Linen, TabSpacing);

            _tabUi = new Tab[_tabs.Length];
            for (int i = 0; i < _tabs.Length; i++) {
                // The loop variable is copied because every lambda would otherwise share the one
                // loop variable and press the wrong tab.
                int at = i;
                // Starts at TabInitW wide. Tabs sets the real position and width on the first
                // refresh.
                Tab tab = _tabUi[i] = new Tab {
                    Root = Ui.TL(_page, "tab" + i, 0f, 0f, TabInitW, TabH)
                };

                tab.Label = Ui.Label(tab.Root, "l", tabStyle, 0f, 0f, Centre(TabH, tabStyle),
                    TabLabelW, Left);

                UIInputHandler handler = Kit.Clicks(tab.Root);
                handler.m_onPointerEnter = h => tab.Hover = true;
                handler.m_onPointerExit = h => tab.Hover = false;
                handler.m_onLeftClick = h => Press(_tabs[at]);
            }

            Ui.Img(Ui.TL(_page, "rule", 0f, RuleY, inner, RuleH),
                Skin.HGradient(RuleSprite, Palette.Brass55, Palette.Clear), Color.white);
            _ul = Ui.TL(_page, "ul", 0f, UlY, UlInitW, UlH);
            Ui.Img(_ul, Skin.Sliced(UlSprite, new BoxStyle(UlLine, Palette.Gold, Palette.Clear, 0f)), Color.white).type = Image.Type.Sliced;

            // Tall enough for two rows of sub-tab pills.
            _subRow = Ui.TL(_page, "subs", 0f, SubY, inner, 2f * SubH + SubGap);

            TextStyle desc = TextStyle.Body(BodyFont, Palette.Linen);
            _descLabel = Ui.Label(_page, "desc", desc, 0f, 0f, DescY + desc.Baseline(Leading), inner, Left);
            _descLabel.textWrappingMode = TextWrappingModes.Normal;
            _descLabel.rectTransform.sizeDelta = new Vector2(inner, DescH);

            var body = new BoxStyle(BoxRadius, BoxFill, BoxLine, 1f);
            Ui.Skinned(Ui.TL(_page, "lbox", 0f, BodyY, ListW, BodyH), Skin.Sliced(BoxSprite, body), 0, true);
            float listH = BodyH - 2f * ListTopInset;
            // Column headers are parented to the scroll content, so they scroll with the rows.
            _box = new ScrollBox(_page, "list", ListInner, listH, RowPitch);
            _box.Place(ListInset, BodyY + ListTopInset, ListInner, listH, ListTopInset);
            _rows = Ui.TL(_box.Content, "rows", 0f, 0f, ListInner, 0f);

            int columnCount = _headers.Length;
            // Header width per column. Example: three headers give (690−2×8)/3≈224.7 each.
            float colW = (ListInner - (columnCount - 1) * ColGap) / columnCount;
            _heads = new TextMeshProUGUI[columnCount];
            for (int i = 0; i < columnCount; i++) {
                _heads[i] = Ui.Label(_box.Content, "h" + i, tabStyle, 0f,
                    i * (colW + ColGap), Centre(HeadH, tabStyle), colW, Left);
                Kit.OneLine(_heads[i]);
                _heads[i].gameObject.SetActive(false);
            }

            TextStyle none = TextStyle.Body(BodyFont, Palette.Ash);
            // The label is placed so its first line sits just above the vertical middle of the
            // list box, with EmptyLines lines of room for wrapped text.
            _emptyLabel = Ui.Label(_page, "empty", none, 0f, EmptyInset,
                BodyY + BodyH / 2f - none.Size * Leading + none.Baseline(Leading), ListW - 2f * EmptyInset, Mid);
            _emptyLabel.textWrappingMode = TextWrappingModes.Normal;
            _emptyLabel.rectTransform.sizeDelta = new Vector2(ListW - 2f * EmptyInset, none.Size * Leading * EmptyLines);
            _emptyLabel.gameObject.SetActive(false);

            RectTransform side = Ui.TL(_page, "side", inner - SideW, BodyY, SideW, BodyH);
            RectTransform bank = Ui.TL(side, "bank", 0f, 0f, SideW, BankH);
            Ui.Skinned(bank, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f)), 0, true);

            TextStyle balStyle = TextStyle.Bold(BalanceFont, Palette.Gold);
            const float bankInner = SideW - 2f * BankPad;
            _balanceLabel = Ui.Label(bank, "bal", balStyle, 0f, BankPad,
                BankPad + balStyle.Baseline(Leading), bankInner, Mid);
            Kit.OneLine(_balanceLabel);

            _bankUi = new GoldButton[_bankBtns.Length];
            // Bank buttons form a BankCols-wide grid. Example: index 3 lands in column 1, row 1,
            // at x=12+162=174 and y=−96.
            for (int i = 0; i < _bankBtns.Length; i++) {
                int at = i;
                (_bankUi[i] = new GoldButton(bank, "b" + i, BankBtnW, () => Press(_bankBtns[at]), BankBtnH, true, TextStyles.BtnDarkText))
                    .Root.anchoredPosition = new Vector2(BankPad + (i % BankCols) * (BankBtnW + BankGap), -(BankRowY + (i / BankCols) * BankRowY));
            }

            TextStyle note = TextStyle.Body(NoteFont, Palette.Ash);
            _statusLabel = Ui.Label(bank, "st", note, 0f, BankPad,
                StatusY + note.Baseline(Leading), bankInner, Mid);
            _statusLabel.textWrappingMode = TextWrappingModes.Normal;
            _statusLabel.rectTransform.sizeDelta = new Vector2(bankInner, 60f);

            _chosen = Ui.TL(side, "chosen", 0f, BankH + SideGap, SideW, ChosenH);
            // The chosen card is hidden until Chosen receives a selection with a live prefab.
            _chosenSlot = new Slot(_chosen, "s", 0f, (ChosenH - ChosenSize) / 2f, ChosenSize, ChosenIcon);
            // The tooltip shows the chosen preview, or nothing when _chosenItem is null.
            BridgeTips.Bind(Kit.Clicks(_chosenSlot.Root), _chosenSlot.Root, () => _chosenItem == null ? null : BridgeTips.Item(_chosenItem));

            TextStyle qty = TextStyles.Legend;
            const float textX = ChosenSize + ChosenTextGap;
            TextStyle name = TextStyle.Medium(NameFont, Palette.Parchment);
            _chosenName = Ui.Label(_chosen, "n", name, 0f, textX, ChosenNameY + name.Baseline(Leading),
                SideW - textX, Left);
            Kit.OneLine(_chosenName);
            _chosenQty = Ui.Label(_chosen, "q", qty, 0f, textX, LineY + Centre(LineH, qty),
                ChosenQtyW, Left);
            _chosenQty.color = Palette.Ash;
            // The coin icon is optional. Without a Coins drop, price labels appear without an
            // icon.
            if (_coin) {
                _chosenCoin = Ui.Icon(_chosen, "c", _coin, Color.white, 0f, 1f, textX,
                    -(LineY + (LineH - CoinSize) / 2f), CoinSize);
            }

            if (_chosenCoin) {
                _chosenCoin.preserveAspect = true;
            }

            _chosenPrice = Ui.Label(_chosen, "p", _priceStyle, 0f, textX, LineY + Centre(LineH, _priceStyle),
                PriceW, Left);
            _chosen.gameObject.SetActive(false);

            // Buy presses StoreGui's own buy button, read at click time, so the game performs the
            // purchase.
            _buy = new GoldButton(side, "buy", SideW, () => Press(StoreGui.instance ? StoreGui.instance.m_buyButton : null), BuyH);
            _buy.Root.anchoredPosition = new Vector2(0f, -(BankH + SideGap + ChosenH + SideGap));
            _ten = new GoldButton(side, "ten", SideW, () => Press(_buyTen), BuyTenH, true, TextStyles.BtnDarkText);
            _ten.Root.anchoredPosition = new Vector2(0f, -(BankH + SideGap + ChosenH + SideGap + BuyH + SideGap));

            // Placed on the dialog panel, not the page, within a SubY-high band whose top is
            // SubY+SubH above the panel bottom (682 units down).
            _carriedLabel = Ui.Label(_dlg.Panel, "carried", balStyle, 0f,
                SubH
                , H - SubY - SubH + Centre(SubY, balStyle), CarriedW, Left);
            Kit.OneLine(_carriedLabel);

            // Reset also runs in Read. Running it here covers a dialog rebuilt after its root was
            // destroyed.
            _lit = -1;
            Reset();
        }

        /// <summary>
        /// Rows are rebuilt at once when StoreGui's row objects or selection change. An
        /// affordability check runs only on refresh ticks, because each check calls CanAfford for
        /// every item. Mirrored texts, tabs, pills and buttons update at most every RefreshEvery
        /// seconds. Tab colours, the underline and the scroll box update every frame.
        /// </summary>
        static void Refresh(StoreGui gui) {
            List<GameObject> rows = _itemList(gui);
            bool same = !_retry && SameRows(rows);

            if (!same || _selected(gui) != _builtSel || (Time.unscaledTime >= _next && AffordChanged(gui))) {
                // fresh is true only when the row objects differ, so a selection or affordability
                // change keeps the scroll position.
                Rebuild(gui, rows, !same);
            }

            if (Time.unscaledTime >= _next) {
                _next = Time.unscaledTime + RefreshEvery;
                Tabs();
                Pills();
                Kit.Copy(_descLabel, _description);
                Kit.Copy(_emptyLabel, _empty);
                Kit.Copy(_carriedLabel, _carried);
                Kit.Copy(_balanceLabel, _balance);
                Kit.Copy(_statusLabel, _status);
                for (int i = 0; i < _heads.Length; i++) {
                    Kit.Copy(_heads[i], _headers[i]);
                    _heads[i].color = _headers[i].color;
                }

                for (int i = 0; i < _bankUi.Length; i++) {
                    Kit.Mirror(_bankUi[i], _bankBtns[i], copyLabel: true);
                }

                Kit.Mirror(_buy, gui.m_buyButton, copyLabel: true);
                Kit.Mirror(_ten, _buyTen, copyLabel: true);
            }

            TickTabs();
            _box.Tick(_page);
        }

        /// <summary>
        /// Compares the row objects by reference and in order, so a reorder counts as a change.
        /// </summary>
        static bool SameRows(List<GameObject> rows) {
            if (rows.Count != BuiltRows.Count) {
                return false;
            }

            for (int i = 0; i < rows.Count; i++) {
                if (rows[i] != BuiltRows[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Items and Affords are indexed together. Both are filled only by Rebuild's loop.
        /// </summary>
        static bool AffordChanged(StoreGui gui) {
            for (int i = 0; i < Items.Count; i++) {
                if (_canAfford(gui, Items[i]) != Affords[i]) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the row list from the trader's available items. Each StoreGui row is paired
        /// with the item at the same index. When the counts differ or the trader is gone, no rows
        /// are drawn and _retry stays set, so the next frame tries again.
        /// </summary>
        static void Rebuild(StoreGui gui, List<GameObject> rows, bool fresh) {
            _retry = false;
            BuiltRows.Clear();
            BuiltRows.AddRange(rows);
            _builtSel = _selected(gui);
            Items.Clear();
            Affords.Clear();

            // Destroy is deferred to frame end, so the new rows are created alongside the dying
            // ones for one frame.
            for (int i = _rows.childCount - 1; i >= 0; i--) {
                Object.Destroy(_rows.GetChild(i).gameObject);
            }

            Chosen(_builtSel);

            Trader shop = _trader(gui);
            List<Trader.TradeItem> available = shop ? shop.GetAvailableItems() : null;
            bool pair = available != null && available.Count == rows.Count;
            if (!pair) {
                _retry = true;
            }

            int columnCount = _headers.Length;
            // Column layout is used only when Beyond's first rune header is visible and its column
            // list covers every item. Otherwise a single full-width list is drawn.
            bool split = pair && _headers[0].gameObject.activeSelf && _columns.Count == available.Count;
            for (int c = 0; c < _heads.Length; c++) {
                bool live = split;
                if (_heads[c].gameObject.activeSelf != live) {
                    _heads[c].gameObject.SetActive(live);
                }
            }

            // The empty text shows only for a confirmed empty pairing, not while a retry is
            // pending.
            bool empty = pair && available.Count == 0;
            if (_emptyLabel.gameObject.activeSelf != empty) {
                _emptyLabel.gameObject.SetActive(empty);
            }

            float colW = split ? (ListInner - (columnCount - 1) * ColGap) / columnCount : ListInner;
            float head = split ? HeadH : 0f;
            float contentH = head;
            var column = new int[columnCount];
            // In column layout each column stacks its own rows. Example: columns [0,0,1] put the
            // second item at y=30+56=86 in column 0 and the third at y=30 in column 1, giving a
            // content height of 86+52=138.
            for (int i = 0; pair && i < available.Count; i++) {
                Trader.TradeItem item = available[i];
                bool affords = _canAfford(gui, item);
                Items.Add(item);
                Affords.Add(affords);
                int c = split ? _columns[i] : 0;
                float y = head + (split ? column[c]++ : i) * RowPitch;
                Row(i, item, c * (colW + ColGap), y, colW, affords, item == _builtSel);
                contentH = Mathf.Max(contentH, y + RowH);
            }

            _rows.sizeDelta = new Vector2(ListInner, contentH);
            // ListEndPad leaves space below the last row inside the scroll area.
            _box.SetContentHeight(contentH + ListEndPad);

            if (fresh) {
                _box.ScrollTop();
            }
        }

        /// <summary>
        /// Builds a display-only item from a clone of the prefab's item data, so setting the stack
        /// doesn't touch the prefab. A missing drop prefab is filled from the offer's prefab for
        /// the slot and tooltip.
        /// </summary>
        static ItemDrop.ItemData Preview(Trader.TradeItem offer) {
            ItemDrop.ItemData item = offer.m_prefab.m_itemData.Clone();
            item.m_stack = offer.m_stack;
            if (!item.m_dropPrefab) {
                item.m_dropPrefab = offer.m_prefab.gameObject;
            }
            return item;
        }

        /// <summary>
        /// The price is right-aligned in a PriceW box, and the coin sits just left of the measured
        /// price text. Example: w=690 and a price 27 wide give textEnd=690−8−27−4−18=633. The name
        /// runs from x=58 up to NameGap before the coin. Stacked offers put the name on a top line
        /// and ×count on a bottom line. Single items centre the name.
        /// </summary>
        static void Row(int index, Trader.TradeItem offer, float x, float y, float w, bool lit, bool selected) {
            ItemDrop.ItemData preview = Preview(offer);

            // affords goes into Band's lit argument, and selected marks the chosen row. A click
            // selects this index in StoreGui.
            var band = Kit.Band(_rows, y, w, RowH, _rowOn, _rowHover, lit, selected, () => Pick(index),
                out UIInputHandler handler);
            band.anchoredPosition = new Vector2(x, -y);

            new Slot(band, "s", RowInset, RowInset, SlotSize, SlotIcon).Set(preview);

            const float pad = RowPadR;
            TextMeshProUGUI price = Ui.Label(band, "p", _priceStyle, 0f,
                w - pad - PriceW, Centre(RowH, _priceStyle), PriceW, Right);
            price.text = offer.m_price.ToString();
            float textEnd = w - pad - Mathf.Ceil(Ui.Measure(price, price.text).x)
                                   - CoinGap - CoinSize;

            if (_coin) {
                Image coin = Ui.Icon(band, "c", _coin, Color.white, 0f, 0.5f,
                    textEnd, 0f, CoinSize);
                coin.preserveAspect = true;
            }

            float nameX = RowInset + SlotSize + RowTextGap;
            float nameW = textEnd - NameGap - nameX;
            bool stacked = offer.m_stack > 1;
            TextStyle name = TextStyles.RowName;
            TextMeshProUGUI nameLabel = Ui.Label(band, "n", name, 0f, nameX,
                stacked ? RowLineY + name.Baseline(Leading) : Centre(RowH, name), nameW, Left);
            Kit.OneLine(nameLabel);
            nameLabel.text = Localization.instance.Localize(offer.m_prefab.m_itemData.m_shared.m_name);

            if (stacked) {
                TextStyle qty = TextStyles.Legend;
                TextMeshProUGUI q = Ui.Label(band, "q", qty, 0f, nameX,
                    RowH - RowLineY - qty.Size * Leading + qty.Baseline(Leading), nameW, Left);
                q.text = "×" + offer.m_stack;
                q.color = Palette.Ash;
            }

            BridgeTips.Bind(handler, band, () => BridgeTips.Item(preview));
        }

        /// <summary>
        /// Shows the card only for a selection with a live prefab. When the quantity is shown, the
        /// coin and price move right past its measured width. Example: "×5" measuring 17 puts the
        /// coin at 52+12+17+8=89 and the price at 111.
        /// </summary>
        static void Chosen(Trader.TradeItem offer) {
            bool any = offer != null && offer.m_prefab;
            _chosenItem = any ? Preview(offer) : null;
            if (_chosen.gameObject.activeSelf != any) {
                _chosen.gameObject.SetActive(any);
            }

            if (!any) {
                return;
            }

            _chosenSlot.Set(_chosenItem);
            _chosenName.text = Localization.instance.Localize(offer.m_prefab.m_itemData.m_shared.m_name);
            _chosenQty.text = offer.m_stack > 1 ? "×" + offer.m_stack : "";
            float x = ChosenSize + ChosenTextGap + (offer.m_stack > 1
                ? Mathf.Ceil(Ui.Measure(_chosenQty, _chosenQty.text).x) + QtyGap : 0f);
            if (_chosenCoin) {
                Vector2 at = _chosenCoin.rectTransform.anchoredPosition;
                _chosenCoin.rectTransform.anchoredPosition = new Vector2(x, at.y);
            }

            _chosenPrice.text = offer.m_price.ToString();
            Vector2 pos = _chosenPrice.rectTransform.anchoredPosition;
            _chosenPrice.rectTransform.anchoredPosition = new Vector2(
                x + (_chosenCoin ? CoinGap + CoinSize : 0f), pos.y);
        }

        /// <summary>
        /// Copies and measures each Beyond tab label and lays the tabs out left to right. Each tab
        /// is TabPad wider than its label, and the cursor advances by label width plus TabGap.
        /// Example: labels 60 and 80 wide give tabs at x=0 (width 92) and x=96. When several tabs
        /// count as lit, the last one wins.
        /// </summary>
        static void Tabs() {
            float cursor = 0f;
            _lit = -1;
            for (int i = 0; i < _tabUi.Length; i++) {
                Tab tab = _tabUi[i];
                Kit.Copy(tab.Label, _tabTexts[i]);
                tab.W = Mathf.Ceil(Ui.Measure(tab.Label, tab.Label.text).x);

                tab.Root.anchoredPosition = new Vector2(cursor, 0f);
                tab.Root.sizeDelta = new Vector2(tab.W + TabPad, TabH);
                cursor += tab.W + TabGap;

                if (Lit(_tabs[i])) {
                    _lit = i;
                }
            }
        }

        /// <summary>
        /// Colours are written only on change. The underline tracks the lit tab's x and label
        /// width. The first frame after Reset snaps it. Later frames ease it with k=1−e^(−16·dt),
        /// about 0.23 per frame at 60 fps, independent of frame rate.
        /// </summary>
        static void TickTabs() {
            for (int i = 0; i < _tabUi.Length; i++) {
                Color want = i == _lit ? Palette.Gold
                    : _tabUi[i].Hover ? TabHover : Palette.Linen;
                if (_tabUi[i].Label.color != want) {
                    _tabUi[i].Label.color = want;
                }
            }

            bool lit = _lit >= 0;
            if (_ul.gameObject.activeSelf != lit) {
                _ul.gameObject.SetActive(lit);
            }

            if (!lit) {
                return;
            }

            Tab tab = _tabUi[_lit];
            float target = tab.Root.anchoredPosition.x;

            if (_ulX < 0f) {
                _ulX = target;
                _ulW = tab.W;
            } else {
                float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * UnderlineEase);

                _ulX = Mathf.Lerp(_ulX, target, k);
                _ulW = Mathf.Lerp(_ulW, tab.W, k);
            }

            _ul.anchoredPosition = new Vector2(_ulX, -UlY);
            _ul.sizeDelta = new Vector2(_ulW, UlH);
        }

        /// <summary>
        /// Pills are recreated only when some sub-tab's visibility or highlight changed, or after
        /// Reset. Inactive sub-tabs leave null slots, keeping indices aligned with _subs. Every
        /// call re-copies labels and re-flows the pills, wrapping to a new row when the next pill
        /// would pass the row width.
        /// </summary>
        static void Pills() {
            bool rebuild = _pillsDirty;
            for (int i = 0; i < _subs.Length; i++) {
                bool on = _subs[i].gameObject.activeSelf;
                bool lit = on && Lit(_subs[i]);
                if (on != _subOn[i] || lit != _subLit[i]) {
                    _subOn[i] = on;
                    _subLit[i] = lit;
                    rebuild = true;
                }
            }

            if (rebuild) {
                _pillsDirty = false;

                for (int i = _subRow.childCount - 1; i >= 0; i--) {
                    Object.Destroy(_subRow.GetChild(i).gameObject);
                }

                // Fresh arrays drop references to the pills destroyed above, which Unity removes
                // at frame end.
                _pills = new RectTransform[_subs.Length];
                _pillTexts = new TextMeshProUGUI[_subs.Length];
                TextStyle style = TextStyles.Tab;

                for (int i = 0; i < _subs.Length; i++) {
                    if (!_subOn[i]) {
                        continue;
                    }

                    int at = i;
                    RectTransform pill = _pills[i] = Kit.Band(_subRow, 0f, SubPad, SubH,
                        _pillOn, _pillHover, true, _subLit[i], () => Press(_subs[at]),
                        out UIInputHandler handler);

                    // The 20-unit label width is temporary. The layout loop below widens it to
                    // match the pill.
                    _pillTexts[i] = Ui.Label(pill, "t", style, 0f, 0f, Centre(SubH, style), 20f, Mid);
                }
            }

            float cursor = 0f, row = 0f;
            float reach = _subRow.sizeDelta.x;
            for (int i = 0; i < _pills.Length; i++) {
                if (!_pills[i]) {
                    continue;
                }

                TextMeshProUGUI label = _pillTexts[i];
                Kit.Copy(label, _subTexts[i]);
                float w = Mathf.Ceil(Ui.Measure(label, label.text).x) + SubPad;

                // The cursor > 0 test keeps a pill wider than the row from wrapping forever.
                // Example: reach 680, cursor 600 and w 100 starts a new row 34 units lower.
                if (cursor > 0f && cursor + w > reach) {
                    cursor = 0f;
                    row += SubH + SubGap;
                }

                _pills[i].anchoredPosition = new Vector2(cursor, -row);
                _pills[i].sizeDelta = new Vector2(w, SubH);
                label.rectTransform.sizeDelta = new Vector2(w, label.rectTransform.sizeDelta.y);
                cursor += w + PillGap;
            }
        }

        /// <summary>
        /// Reused by Fit every frame so GetWorldCorners needs no new array.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Runs each StoreGui.Update through Plugin.Guard. A Dialog whose root object was destroyed
        /// is dropped and rebuilt on the next open. The dialog is open only for the captured
        /// trader, with the plugin active and no gamepad in use. In every other case Beyond's panel
        /// is restored.
        /// </summary>
        static readonly Action Tick = () => {
            if (_dlg != null && !_dlg.Root) {
                _dlg.Show(false);
                _dlg = null;
            }

            StoreGui gui = StoreGui.instance;
            bool open = _beyondTrader && gui != null && gui.m_rootPanel.activeSelf
                && _trader(gui) == _beyondTrader
                && LanlaNia.Plugin.Active && !ZInput.IsGamepadActive();

            if (open && _dlg == null) {
                Build(gui);
            }

            if (_dlg != null) {
                _dlg.Show(open);
                _dlg.Tick();
                Fit();
            }

            if (open) {
                _beyond.Hide(_panel.transform);

                Tooltip.Attach(_canvas);

                // The dialog is moved to the top of the canvas, but just below the compare tooltip
                // root when that root is present and not last. Removing the dialog shifts later
                // siblings down by one, hence end−1. Example: 10 children, dialog at 3, compare
                // root at 7: the dialog moves to 6, the compare root slides to 7, and the dialog
                // ends up directly beneath it.
                int end = _canvas.childCount - 1;
                int me = _dlg.Root.GetSiblingIndex();
                Transform hint = _canvas.Find(CompareRoot);
                if (hint && hint.GetSiblingIndex() < end) {
                    end = hint.GetSiblingIndex();
                }

                int to = me < end ? end - 1 : end;
                if (me != to) {
                    _dlg.Root.SetSiblingIndex(to);
                }

                Refresh(gui);
            } else {
                _beyond.Restore();
            }

            // Feeds the lambda registered with TooltipHost.BeforeTick.
            _shown = (_dlg != null && _dlg.Shown) && open;
        };

        /// <summary>
        /// Given to Plugin.Guard alongside Tick and Read. The finally block hides and deactivates
        /// the dialog even when restoring Beyond's panel throws.
        /// </summary>
        static readonly Action Cleanup = () => {
            _shown = false;
            try {
                _beyond.Restore();
            } finally {
                _dlg?.Show(false);
                if (_dlg != null && _dlg.Root) {
                    _dlg.Root.gameObject.SetActive(false);
                }
            }
        };

        /// <summary>
        /// Per-tab UI state. W is the measured label width, used for layout and for the underline.
        /// Hover is set by the pointer handlers in Build and read by TickTabs.
        /// </summary>
        private sealed class Tab {
            internal RectTransform Root;
            internal TextMeshProUGUI Label;
            internal float W;
            internal bool Hover;
        }
    }
}

/*
 * Redraws an upstream marketplace window as a restyled overlay dialog while the upstream window
 * keeps every rule. Patch resolves upstream's static fields by reflection and hooks its Tick and
 * Open methods, so each upstream tick runs Tick here under a guard. Tick notices when upstream's
 * panel object changes and re-reads its widgets (Read). It builds the overlay once per panel
 * (Build), then every frame hides upstream's visuals, copies geometry and hover state, and at most
 * ten times a second copies texts, colours, rows, filter choices and backpack cells. Every press
 * on the overlay is routed through Press to the matching upstream Button. All state is static:
 * Forget drops it when the panel changes, and Unhide or Cleanup hand the screen back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static HarmonyLib.AccessTools;
using Object = UnityEngine.Object;
using Shadow = LanlaNia.Theme.Shadow;
using Ui = LanlaNia.Components.Ui;

namespace LanlaNia.PovSkills;

/// Beyond's marketplace, redrawn in the UI's own style. Upstream's window stays open underneath
/// and keeps every rule: this overlay copies its texts, tabs, rows, cards, filters, backpack and
/// sale dialog each refresh, follows its geometry, and hands every press back to its buttons.
internal static class MarketWindow
{
    /// Scale of the item cards; their layout is measured in unscaled units.
    private const float CardText = 1.2f;

    /// <summary>
    /// Key passed to Plugin.Guard and CraftHost.CoverHud, so both treat this window as one entry.
    /// </summary>
    private const string Name = "Beyond Market TalmeVik window";
    /// <summary>
    /// BepInEx GUID of the upstream plugin; when Chainloader has not loaded it, Patch returns null
    /// and hooks nothing.
    /// </summary>
    private const string BeyondGuid = "brom8.beyond";
    /// <summary>
    /// Namespace prefix for the upstream view, style and button-visual types looked up in Patch.
    /// </summary>
    private const string Ns = "Beyond.Plugin.Runtime.";
    /// <summary>
    /// Name shared by the overlay canvas and the dialog built on it.
    /// </summary>
    private const string Root = "LanlaNia_PovMarket";
    private const string IntNs = "Beyond.Plugin.Integration.";

    /// <summary>
    /// Size of the overlay dialog in its own unscaled units; the hover-card clamp and the filter
    /// host use the same width.
    /// </summary>
    private const float W = 1440f;
    private const float H = 936f;
    /// <summary>
    /// Height used to clamp the hover card and to centre the filter card, in upstream's panel
    /// units.
    /// </summary>
    private const float BeyondH = 900f;
    /// <summary>
    /// Sort order of the overlay canvas; lifted fields sit two above it and the hover card and drag
    /// ghost three above, so they draw over the overlay.
    /// </summary>
    private const int CanvasOrder = 2002;
    private const int FieldOrder = 2004;
    private const int HoverOrder = 2005;
    private const float HoverW = 448f;
    /// <summary>
    /// Exact counts of upstream's tab, row and header banks; Count and Kit.Others reject any other
    /// number.
    /// </summary>
    private const int Tabs = 4;
    private const int Rows = 20;
    private const int Headers = 5;
    /// <summary>
    /// Layout offsets in the dialog panel's units, measured from the top-left with y counted
    /// downward, which is how Ui.TL and Box take them.
    /// </summary>
    private const float StatusX = 24f;
    private const float StatusY = 62f;
    private const float StatusW = 916f;
    private const float TopH = 30f;
    private const float CurrencyX = 956f;
    private const float CurrencyW = 460f;
    private const float RuleX = 24f;
    private const float RuleGap = 4f;
    private const float RuleW = 1392f;
    private const float RuleH = 1f;
    private const float UlX = 12f;
    private const float UlY = 35f;
    private const float UlW = 312f;
    private const float UlH = 2f;
    private const float EmptyX = 32f;
    private const float EmptyY = 180f;
    private const float EmptyH = 160f;
    private const float AvailX = 28f;
    /// <summary>
    /// Availability line and footer strip sit near the bottom of the 936-unit dialog: 834 + 20 ends
    /// above the footer at 858.
    /// </summary>
    private const float AvailY = 834f;
    private const float AvailW = 1384f;
    private const float AvailH = 20f;
    private const float FootY = 858f;
    private const float FootH = 50f;
    private const float FootBtnY = 863f;
    private const float FootGap = 12f;
    private const float PrevX = 28f;
    private const float PageX = 156f;
    private const float PageW = 104f;
    private const float NextX = 268f;
    /// <summary>
    /// Width of the previous and next page buttons; the page label between them starts at 156 = 28
    /// + 120 + 8.
    /// </summary>
    private const float PagerW = 120f;
    private const float RefreshX = 404f;
    private const float RefreshW = 132f;
    private const float CheckedX = 552f;
    private const float CheckedW = 210f;
    /// <summary>
    /// Sign-in and cancel widths; PlaceSignIn stacks them leftward from the close button with
    /// FootGap between.
    /// </summary>
    private const float SignInW = 222f;
    private const float CancelW = 254f;
    private const int FootBtnH = 40;
    private const int DetailBtnH = 28;
    private const int ActionH = 42;
    private const float DetailBtnW = 76f;
    private const float ActionW = 476f;
    private const float KindPad = 8f;
    /// <summary>
    /// Alpha of a mirrored result row whose upstream button is not interactable.
    /// </summary>
    private const float Dimmed = 0.45f;
    private const float BoxRadius = 10f;
    /// <summary>
    /// Seconds between text and colour copies in Refresh; Press and several builders zero _next to
    /// force the next copy at once.
    /// </summary>
    private const float RefreshEvery = 0.1f;
    private const int BoxSprite = 40;
    private const int RowSprite = 28;
    private const int RuleSprite = 128;
    /// <summary>
    /// Scale put on upstream's panel while the overlay shows; Fit scales the dialog by the same
    /// factor so both cover the same screen area.
    /// </summary>
    private const float MarketScale = 0.8f;

    /// <summary>
    /// Indices into TextFields, _texts and _labels; they must follow the order of TextFields
    /// exactly.
    /// </summary>
    private const int TStatus = 0;
    private const int TCurrency = 1;
    private const int TEmpty = 2;
    private const int TName = 3;
    private const int TKind = 4;
    private const int TDesc = 5;
    private const int TPager = 6;
    private const int TPriceLabel = 7;
    private const int TPrice = 8;
    private const int TPriceHelp = 9;
    private const int TPage = 10;
    private const int TChecked = 11;
    private const int TAvail = 12;
    private const int TSummary = 13;
    private const int TBackpack = 14;
    private const int TBlocker = 15;
    private const int TSalePrompt = 16;
    private const int TSaleItem = 17;
    private const int TSaleAmount = 18;

    /// <summary>
    /// Indices into ButtonFields, _btnSrc and _btnUi; 10 and 11 have no names here and are reached
    /// only through the BRarity to BClear loop.
    /// </summary>
    private const int BClose = 0;
    private const int BDetailPrev = 1;
    private const int BDetailNext = 2;
    private const int BAction = 3;
    private const int BPrevious = 4;
    private const int BNext = 5;
    private const int BRefresh = 6;
    private const int BSignIn = 7;
    private const int BCancelSignIn = 8;
    private const int BRarity = 9;
    private const int BApply = 12;
    private const int BClear = 13;
    private const int BConfirmSale = 14;
    private const int BCancelSale = 15;

    /// <summary>
    /// Getters for upstream's static fields; each call reads the current value, so Read always sees
    /// the live objects.
    /// </summary>
    private static FieldRef<Canvas> _overlayRef;
    private static FieldRef<GameObject> _panelRef;
    private static FieldRef<GameObject> _detailsRef;
    private static FieldRef<GameObject> _previewRef;
    private static FieldRef<GameObject> _hoverRef;
    private static FieldRef<GameObject> _tableRef;
    private static FieldRef<Button[]> _tabsRef;
    private static FieldRef<Button[]> _rowsRef;
    private static FieldRef<Image[]> _underlinesRef;
    /// <summary>
    /// One getter per RowTextFields column, each yielding that column's Text bank across all rows.
    /// </summary>
    private static FieldRef<Text[]>[] _rowTextRefs;
    private static FieldRef<Text>[] _textRefs;
    private static FieldRef<Button>[] _buttonRefs;
    private static FieldRef<int> _selectedRef;
    private static FieldRef<Color> _goldRef;
    private static FieldRef<Color> _inkRef;
    private static FieldRef<Color> _mutedRef;
    private static FieldRef<Text> _hoverNameRef;
    private static FieldRef<Text> _hoverDescRef;
    private static FieldRef<Text> _capacityRef;

    /// <summary>
    /// Optional pieces for reading upstream's damage projection; _damageOn is set only when every
    /// one of them but _lifeLang resolved.
    /// </summary>
    private static Type _lifeType;
    private static FieldRef<object, object> _lifeDamage;
    private static FieldRef<object, GameObject> _lifeCard;
    private static FieldRef<object, string> _lifeDesc;
    private static FieldRef<object, int> _lifeLang;
    private static FieldRef<object, float[]> _resValues;
    private static FieldRef<object, float> _resTotal;
    private static bool _damageOn;
    /// <summary>
    /// Colour lookup for elemental damage tokens; may be null, in which case those rows use the
    /// plain row colour.
    /// </summary>
    private static Func<string, Color> _tintOf;
    /// <summary>
    /// Lifetime components cached per panel from the preview and hover objects; Forget clears them.
    /// </summary>
    private static Component _selLife;
    private static Component _hoverLife;
    /// <summary>
    /// Number of damage channels read from the projection; DamageTokens and DamageNames have this
    /// length and a values array shorter than this is ignored.
    /// </summary>
    private const int DamageChannels = 11;
    /// <summary>
    /// Channels from this index on get their label tint from _tintOf.
    /// </summary>
    private const int FirstElemental = 6;

    /// <summary>
    /// Last panel reference seen from upstream, compared by reference so a change triggers Forget
    /// and Read even if the new panel is null.
    /// </summary>
    private static GameObject _seen;
    /// <summary>
    /// Panel that Read completed for; it stays null when Read throws, which turns the overlay off.
    /// </summary>
    private static GameObject _panel;
    private static GameObject _details;
    private static GameObject _preview;
    private static GameObject _hover;
    private static GameObject _table;
    private static Canvas _overlay;
    private static Text[] _texts;
    private static Text[] _headers;
    private static Text[] _tabTexts;
    private static Text[][] _rowTexts;
    private static Text _title;
    private static Text _hoverName;
    private static Text _hoverDesc;
    private static Text _capacity;
    private static Button[] _btnSrc;
    private static Button[] _tabSrc;
    private static Button[] _rowSrc;
    private static Image[] _underlines;
    private static Lifted[] _lifted;
    /// <summary>
    /// Hides upstream's own visuals under the overlay while shown and puts them back on Restore.
    /// </summary>
    private static Unseen _beyond;
    /// <summary>
    /// Flag handed to Plugin.Guard together with Tick and Cleanup.
    /// </summary>
    private static bool _broken;
    /// <summary>
    /// True while the dialog is actually on screen; Unhide uses it to decide whether to return
    /// focus to upstream.
    /// </summary>
    private static bool _shown;
    private static Dialog _dlg;
    /// <summary>
    /// Overlay canvas kept across rebuilds; only the dialog under it is destroyed and rebuilt.
    /// </summary>
    private static RectTransform _canvas;
    private static RectTransform _tableCard;
    private static RectTransform _detailsCard;
    private static Canvas _ourCanvas;
    private static CanvasGroup _group;
    private static TextMeshProUGUI[] _labels;
    private static TextMeshProUGUI[] _headerUi;
    private static TextMeshProUGUI[] _tabUi;
    private static TextMeshProUGUI _capacityUi;
    private static TextMeshProUGUI[][] _rowUi;
    private static GoldButton[] _btnUi;
    /// <summary>
    /// Per-row overlay state, indexed like upstream's Rows bank; hover flags come from the relays
    /// and selection from upstream's _selected.
    /// </summary>
    private static RectTransform[] _rows;
    private static RectTransform[] _tabUl;
    private static Image[] _rowBg;
    private static CanvasGroup[] _rowGroup;
    private static bool[] _rowHover;
    private static bool[] _rowSel;
    private static bool[] _tabHover;
    /// <summary>
    /// Per-tab state: whether upstream shows that tab's underline, as copied in Refresh.
    /// </summary>
    private static bool[] _lit;
    private static Sprite _rowOn;
    private static Sprite _rowHoverSprite;
    /// <summary>
    /// Overlay rects that copy upstream's position, and when Size is set its size too, every frame
    /// in Geometry.
    /// </summary>
    private static Pair[] _pairs;
    private static ItemCard _selCard;
    private static ItemCard _hoverCard;
    private static Canvas _hoverCanvas;
    /// <summary>
    /// Last cleaned title passed to SetTitle; Build nulls it so the first Refresh always sets it.
    /// </summary>
    private static string _titleText;
    /// <summary>
    /// Unscaled time before which Refresh does nothing; zero forces the next tick to copy.
    /// </summary>
    private static float _next;

    private const int QueryBtnH = 36;
    private const int FieldSprite = 32;
    private const int PanelSprite = 64;
    private const float ChoicePad = 10f;
    private const float FilterShade = 0.16f;
    private static FieldRef<InputField> _searchRef;
    private static FieldRef<GameObject> _queryBackingRef;
    private static GameObject _queryBacking;
    private static FieldRef<GameObject> _filterBackdropRef;
    private static FieldRef<GameObject> _filterPanelRef;
    private static FieldRef<List<Button>> _choicesRef;
    private static FieldRef<Color> _selFillRef;
    private static InputField _search;
    private static Color _selFill;
    /// <summary>
    /// Hides upstream's filter backdrop visuals while the overlay draws its own filter card.
    /// </summary>
    private static Unseen _filterCover;
    private static RectTransform _queryCard;
    /// <summary>
    /// Shade over the whole dialog while filters are open; _host inside it follows the panel's
    /// scale and position.
    /// </summary>
    private static RectTransform _shield;
    private static RectTransform _host;
    private static RectTransform _filterCard;
    private static Sprite _fieldOff;
    private static Sprite _fieldOn;
    /// <summary>
    /// Backdrop object the filter card was built for; TickQuery rebuilds whenever upstream's
    /// backdrop reference differs.
    /// </summary>
    private static GameObject _builtFor;
    private static Button _fbButton;
    private static Button[] _choiceSrc;
    private static Button[] _popupSrc;
    private static Text[] _choiceText;
    private static TextMeshProUGUI[] _choiceUi;
    private static Image[] _choiceBg;
    private static bool[] _choiceHover;
    private static bool[] _choiceSel;
    private static GoldButton[] _popupUi;

    /// <summary>
    /// Upper bound on backpack cells created per tick, so a large backpack is built over several
    /// frames.
    /// </summary>
    private const int CellsPerFrame = 16;
    /// <summary>
    /// Icon side as a fraction of the cell side.
    /// </summary>
    private const float CellIcon = 0.7f;
    private const float SaleShade = 0.45f;
    private const float SaleScale = 0.75f;
    private const int GhostSprite = 64;
    private static FieldRef<InputField> _sellPriceRef;
    private static FieldRef<GameObject> _backpackRef;
    private static FieldRef<GameObject> _ghostRef;
    private static FieldRef<GameObject> _saleRef;
    private static FieldRef<Button[]> _cellBtnRef;
    private static FieldRef<Image[]> _cellIconRef;
    private static FieldRef<Text[]> _cellAmountRef;
    private static FieldRef<int> _builtRef;
    private static Type _visualType;
    private static FieldRef<object, Graphic> _frameRef;
    private static FieldRef<Color> _goldBorderRef;
    private static Color _goldBorder;

    /// <summary>
    /// Returns null when upstream is absent or everything hooked, otherwise the text from
    /// Reflect.Missing naming what could not be found; no patch is applied in that case.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
        // Lookups passed true are required: any that fails leaves Reflect.Missing set, which is
        // checked before anything is hooked.
        Reflect.Begin();
        Type type = Reflect.Type(Ns + "MarketplaceView", true);
        Type style = Reflect.Type(Ns + "MarketplaceVisualStyle", true);
        _visualType = Reflect.Type(Ns + "MarketplaceButtonVisual", true);
        if (Reflect.Missing != null) return Reflect.Missing;

        // Tick is required; Open is optional, and without it the overlay first appears on the next
        // Tick.
        MethodInfo tick = Reflect.Method(type, "Tick", Type.EmptyTypes, true);
        MethodInfo open = Reflect.Method(type, "Open",
            new[] { typeof(Func<bool>) }, false);
        // Required upstream statics; every one of these must resolve or Patch returns before
        // hooking.
        _overlayRef = Reflect.Static<Canvas>(type, "_overlay", true);
        _panelRef = Reflect.Static<GameObject>(type, "_panel", true);
        _detailsRef = Reflect.Static<GameObject>(type, "_detailsPanel", true);
        _previewRef = Reflect.Static<GameObject>(type, "_selectedPreview", true);
        _hoverRef = Reflect.Static<GameObject>(type, "_hoverPanel", true);
        _tableRef = Reflect.Static<GameObject>(type, "_tablePanel", true);
        _tabsRef = Reflect.Static<Button[]>(type, "Tabs", true);
        _rowsRef = Reflect.Static<Button[]>(type, "Rows", true);
        _underlinesRef = Reflect.Static<Image[]>(type, "TabUnderlines", true);
        _rowTextRefs = new FieldRef<Text[]>[RowTextFields.Length];
        for (int i = 0; i < RowTextFields.Length; i++)
            _rowTextRefs[i] = Reflect.Static<Text[]>(type, RowTextFields[i], true);
        _textRefs = new FieldRef<Text>[TextFields.Length];
        for (int i = 0; i < TextFields.Length; i++)
            _textRefs[i] = Reflect.Static<Text>(type, TextFields[i], true);
        _buttonRefs = new FieldRef<Button>[ButtonFields.Length];
        for (int i = 0; i < ButtonFields.Length; i++)
            _buttonRefs[i] = Reflect.Static<Button>(type, ButtonFields[i], true);
        _selectedRef = Reflect.Static<int>(type, "_selected", true);
        _searchRef = Reflect.Static<InputField>(type, "_search", true);
        _queryBackingRef = Reflect.Static<GameObject>(type, "_queryBacking", true);
        _filterBackdropRef = Reflect.Static<GameObject>(type, "_filterBackdrop", true);
        _filterPanelRef = Reflect.Static<GameObject>(type, "_filterPanel", true);
        _choicesRef = Reflect.Static<List<Button>>(type, "ChoiceButtons", true);
        _selFillRef = Reflect.Static<Color>(style, "Selected", true);
        _sellPriceRef = Reflect.Static<InputField>(type, "_sellPrice", true);
        _backpackRef = Reflect.Static<GameObject>(type, "_backpackPanel", true);
        _ghostRef = Reflect.Static<GameObject>(type, "_dragGhost", true);
        _saleRef = Reflect.Static<GameObject>(type, "_saleBackdrop", true);
        _cellBtnRef = Reflect.Static<Button[]>(type, "BackpackButtons", true);
        _cellIconRef = Reflect.Static<Image[]>(type, "BackpackIcons", true);
        _cellAmountRef = Reflect.Static<Text[]>(type, "BackpackAmounts", true);
        _builtRef = Reflect.Static<int>(type, "_backpackBuilt", true);
        _frameRef = Reflect.Field<Graphic>(_visualType, "Frame", true);
        _goldBorderRef = Reflect.Static<Color>(style, "GoldBorder", true);
        // Optional style colours and hover texts; Tone, Read and Build check these getters for
        // null.
        _goldRef = Reflect.Static<Color>(style, "Gold", false);
        _inkRef = Reflect.Static<Color>(style, "Ink", false);
        _mutedRef = Reflect.Static<Color>(style, "Muted", false);
        _hoverNameRef = Reflect.Static<Text>(type, "_hoverName", false);
        _hoverDescRef = Reflect.Static<Text>(type, "_hoverDescription", false);
        _capacityRef = Reflect.Static<Text>(type, "_capacity", false);
        BeyondPersonal.Patch();
        // Optional damage projection pieces; none of them can fail Patch, only switch the damage
        // rows off.
        _lifeType = Reflect.Type(IntNs + "MarketplacePovHoverLifetime", false);
        _lifeDamage = Reflect.Field<object>(_lifeType, "_damage", false);
        _lifeCard = Reflect.Field<GameObject>(_lifeType, "Card", false);
        _lifeDesc = Reflect.Field<string>(_lifeType, "_description", false);
        _lifeLang = Reflect.Field<int>(_lifeType, "_language", false);
        Type result = Reflect.Inner(Reflect.Type(IntNs + "MarketplaceDamageProjection", false), "Result", false);
        _resValues = Reflect.Field<float[]>(result, "_values", false);
        // The projection's total is an auto-property, so its compiler-named backing field is read
        // directly.
        _resTotal = Reflect.Field<float>(result, "<Total>k__BackingField", false);
        _tintOf = Reflect.Call<Func<string, Color>>(
            typeof(PassiveTree.UI.ItemTooltip), "TintOf", new[] { typeof(string) }, false);
        // Names the first missing damage piece, checked in this order; null means damage rows are
        // available.
        string why =
        _lifeType == null ? "MarketplacePovHoverLifetime"
        : _lifeDamage == null ? "_damage"
        : _lifeCard == null ? "Card"
        : _lifeDesc == null ? "_description"
        : result == null ? "MarketplaceDamageProjection.Result"
        : _resValues == null ? "_values" : _resTotal == null ? "Total" : null;
        _damageOn = why == null;
        if (why != null)
            Plugin.Log.LogWarning("Market cards: Beyond's damage is unreadable (" + why +
                                  " missing); damage stays as text");
        // Checked again because the second batch of required lookups may have failed.
        if (Reflect.Missing != null) return Reflect.Missing;
        CraftHost.Hook(harmony);

        // Runs TickPostfix right after a successful Open so the overlay shows in the same frame as
        // upstream's window.
        if (open != null)
            harmony.Patch(open, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(MarketWindow), nameof(OpenPostfix))));
        harmony.Patch(tick, postfix: new HarmonyMethod(
            AccessTools.Method(typeof(MarketWindow), nameof(TickPostfix))));
        return null;
    }

    /// <summary>
    /// Receives Open's return value; false means upstream did not open and nothing is done.
    /// </summary>
    private static void OpenPostfix(bool __result)
    {
        if (__result) TickPostfix();
    }

    /// <summary>
    /// Runs Tick inside Plugin.Guard with the window name, the _broken flag and Cleanup; the cached
    /// delegates avoid building a new one on every call.
    /// </summary>
    private static void TickPostfix()
    {
        Plugin.Guard(ref _broken, Name, TickStored, CleanupStored);
    }

    private static void Tick()
    {
        // The dialog's root can be destroyed from outside; then the wrapper is dropped so Build
        // makes a new one.
        if (_dlg != null && !_dlg.Root)
        {
            _dlg.Show(false);
            _dlg = null;
        }

        GameObject panel = _panelRef();
        // Casting to object compares references and skips Unity's overloaded equality, so a
        // destroyed panel still counts as the same one; the second test catches a destroyed panel
        // separately.
        if ((object)panel != (object)_seen ||
            ((object)_panel != null && !_panel))
        {
            // Everything tied to the old panel is restored and dropped before the new one is read.
            Forget();
            _seen = panel;
            if (panel) Read(panel);
        }

        // The overlay shows only while upstream's panel is active, the plugin is active and no
        // gamepad is in use; otherwise upstream's own window is left alone.
        bool on = _panel && _panel.activeSelf && LanlaNia.Plugin.Active && !ZInput.IsGamepadActive();
        if (on && _dlg == null) Build();
        if (_dlg != null)
        {
            // Show runs before the dialog's Tick, and Fit runs only once the dialog counts as
            // shown.
            _dlg.Show(on);
            _dlg.Tick();
            if (_dlg.Shown) Fit();
        }
        if (on)
        {
            // Upstream's visuals are hidden again every frame, so children it adds later are
            // covered too.
            _beyond.Hide(_panel.transform, true);
            Vector3 target = new Vector3(MarketScale, MarketScale, 1f);
            if (_panel.transform.localScale != target) _panel.transform.localScale = target;
            // Order matters: Lift reads the dialog's alpha and dialog state, Geometry places rects
            // before Refresh fills them, TickQuery builds the filter card before RefreshQuery
            // reads it, and TickSell creates cells before RefreshSell fills them.
            Lift(true);
            ClearSelection();
            Geometry();
            TickHover();
            TickTabs();
            TickQuery();
            TickSell();
            Refresh();
        }
        else
        {
            Unhide();
        }
        // Recomputed after the steps above, so CoverHud follows whether the dialog really showed
        // this frame.
        _shown = _dlg != null && _dlg.Shown && on;
        CraftHost.CoverHud(Name, _shown);
    }

    /// <summary>
    /// Hands the screen back to upstream's window; safe to call repeatedly because every step
    /// restores to the same state.
    /// </summary>
    private static void Unhide()
    {
        // When the overlay was showing and upstream's panel stays open, focus goes to upstream's
        // close button if nothing else holds it, so its window has a selected control.
        if (_shown && _panel && _panel.activeSelf)
        {
            EventSystem events = EventSystem.current;
            if (events && !events.currentSelectedGameObject && _btnSrc[BClose])
                events.SetSelectedGameObject(_btnSrc[BClose].gameObject);
        }
        _beyond.Restore();
        _filterCover.Restore();
        Lift(false);
        Unscale();
        // The hover card sits on its own canvas, so it is hidden explicitly.
        if (_hoverCard != null && _hoverCard.Root) Show(_hoverCard.Root, false);
    }

    /// Takes back only the resize this window put on it. Upstream does no scaling of its own, so
    /// a plain Vector3.one acknowledges that instead of what it was before us.
    private static void Unscale()
    {
        if (_panel && _panel.transform.localScale != Vector3.one) _panel.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Drops everything built for the current panel; the overlay canvas stays and is reused by the
    /// next Build.
    /// </summary>
    private static void Forget()
    {
        Unhide();
        _dlg?.Show(false);
        if (_dlg != null && _dlg.Root) Object.Destroy(_dlg.Root.gameObject);
        _dlg = null;
        _panel = null;
        _lifted = null;
        _hoverLife = null;
        _selLife = null;
        // Damage caches are cleared so a projection object from the old panel cannot satisfy the
        // cache in Damage.
        Reset(_selDamage);
        Reset(_hoverDamage);
    }

    /// <summary>
    /// Clears the cache keys Damage compares (Key, Source, Stripped); the label lists are left and
    /// are cleared on the next real parse.
    /// </summary>
    private static void Reset(CardDamage d)
    {
        d.Key = null;
        d.Source = d.Stripped = null;
    }

    /// <summary>
    /// Called through Plugin.Guard; the finally block restores upstream's panel, fields and scale
    /// even if CoverHud or Unhide throws, and deactivates the dialog root rather than destroying
    /// it.
    /// </summary>
    private static void Cleanup()
    {
        try
        {
            CraftHost.CoverHud(Name, false);
            Unhide();
        }
        finally
        {
            _shown = false;
            _beyond.Restore();
            _filterCover.Restore();
            Lift(false);
            Unscale();
            _dlg?.Show(false);
            if (_dlg != null && _dlg.Root) _dlg.Root.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Reads every upstream widget the overlay mirrors; Need and Count throw on anything missing or
    /// miscounted, which aborts before _panel is set.
    /// </summary>
    private static void Read(GameObject panel)
    {
        _overlay = Need(_overlayRef(), "_overlay");
        _details = Need(_detailsRef(), "_detailsPanel");
        _preview = Need(_previewRef(), "_selectedPreview");
        _hover = Need(_hoverRef(), "_hoverPanel");
        _table = Need(_tableRef(), "_tablePanel");
        _texts = new Text[TextFields.Length];
        for (int i = 0; i < _texts.Length; i++)
            _texts[i] = Need(_textRefs[i](), TextFields[i]);
        _btnSrc = new Button[ButtonFields.Length];
        for (int i = 0; i < _btnSrc.Length; i++)
            _btnSrc[i] = Need(_buttonRefs[i](), ButtonFields[i]);
        // Tab buttons and underlines must both number exactly Tabs; each tab's label is its first
        // Text child, inactive ones included.
        _tabSrc = Count(_tabsRef(), Tabs, "Tabs");
        _underlines = Count(_underlinesRef(), Tabs, "TabUnderlines");
        _tabTexts = new Text[Tabs];
        for (int t = 0; t < Tabs; t++)
            _tabTexts[t] = Need(_tabSrc[t].GetComponentInChildren<Text>(true), "tab label");
        _rowSrc = Count(_rowsRef(), Rows, "Rows");
        _rowTexts = new Text[RowTextFields.Length][];
        for (int f = 0; f < RowTextFields.Length; f++)
            _rowTexts[f] = Count(_rowTextRefs[f](), Rows, RowTextFields[f]);
        // The capacity text is optional; when upstream has no such field it stays null and no
        // label is built.
        _capacity = _capacityRef == null ? null : Need(_capacityRef(), "_capacity");
        // The title is taken as the one text under the panel that is none of the listed known
        // labels.
        _title = Kit.Others(panel.transform, 1, _texts[TCurrency], _texts[TStatus],
            _texts[TSummary], _texts[TPage], _texts[TChecked],
            _texts[TAvail], _capacity)[0];
        // The five column headers are the texts under the table other than the empty-list message.
        _headers = Kit.Others(_table.transform, Headers, _texts[TEmpty]).ToArray();
        _search = Need(_searchRef(), "_search");
        _queryBacking = Need(_queryBackingRef(), "_queryBacking");
        _selFill = _selFillRef();
        // Must run before _lifted is built, which uses the sell field, drag ghost and ghost skin
        // it reads.
        ReadSell();
        _hoverName = _hoverNameRef == null ? null : _hoverNameRef();
        _hoverDesc = _hoverDescRef == null ? null : _hoverDescRef();
        // Search and sell-price fields are lifted at FieldOrder; the drag ghost at HoverOrder with
        // Hover set, so it stays visible under dialogs and never blocks raycasts.
        _lifted = new[]
        {
            new Lifted
            {
                Go = _search.gameObject,
                Order = FieldOrder,
                Field = new FieldSkin(_search, Palette.Parchment),
            },
            new Lifted { Go = _sellPrice.gameObject, Order = FieldOrder,
                Field = new FieldSkin(_sellPrice, Palette.Gold) },
            new Lifted { Go = _ghost, Order = HoverOrder, Hover = true, Own = _ghostOwn, Node = _ghostSkin },
        };
        // Set last, so a Read that throws leaves _panel null and the overlay off.
        _panel = panel;
        _next = 0f;
    }

    /// Bounds a fixed bank read into upstream. Any drift here is a real contract change, so the
    /// page leaves instead of wearing stale indices.
    private static T[] Count<T>(T[] all, int n, string what) where T : class
    {
        // A bank of a different length means upstream's layout changed; throwing stops the window
        // instead of mirroring wrong indices.
        if (Need(all, what).Length != n) throw new InvalidOperationException($"Beyond's {what} count changed");
        var result = new T[n];
        for (int i = 0; i < n; i++) result[i] = Need(all[i], what + " entry");
        return result;
    }

    private static T Need<T>(T value, string what) where T : class
    {
        // Destroyed Unity objects are not C# null, so the implicit bool conversion catches them as
        // missing too.
        if (value == null || (value is Object unity && !unity))
            throw new InvalidOperationException($"Beyond's {what} is missing");
        return value;
    }

    /// <summary>
    /// Clears EventSystem focus when it sits on an upstream control under the overlay, so a hidden
    /// button does not stay selected; the search and sell-price fields keep focus so typing
    /// continues.
    /// </summary>
    private static void ClearSelection()
    {
        EventSystem events = EventSystem.current;
        GameObject focus = events ? events.currentSelectedGameObject : null;
        if (focus && focus.transform.IsChildOf(_overlay.transform) &&
            (!_search || focus != _search.gameObject) &&
            (!_sellPrice || focus != _sellPrice.gameObject))
            events.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Scales the dialog to match upstream's panel on screen. Example: upstream overlay scale
    /// factor 1.5, our canvas 1.0, gives 1.5 * 0.8 / 1.0 = 1.2.
    /// </summary>
    private static void Fit()
    {
        if (!_overlay || !_ourCanvas) return;

        float fit = _overlay.scaleFactor * MarketScale / _ourCanvas.scaleFactor;
        if (_dlg.Panel.localScale.x != fit)
            _dlg.Panel.localScale = new Vector3(fit, fit, 1f);

        Vector2 at = _dlg.Panel.anchoredPosition;
        // The vertical offset scales with the dialog, so it stays 18 of upstream's units at any
        // scale.
        float y = -18f * fit;
        if (at.x != 0f || at.y != y) _dlg.Panel.anchoredPosition = new Vector2(0f, y);
    }

    /// Beyond's input fields and drag ghost get a canvas of their own while the window is up, so
    /// they draw above our overlay; under an open filter or sale dialog they fade out and stop
    /// taking input, apart from the ghost.
    private static void Lift(bool on)
    {
        // Null until Read completes, and after Forget.
        if (_lifted == null) return;
        // Lifted objects fade with the dialog's CanvasGroup while on, and return to full alpha
        // when off.
        float alpha = on ? _group.alpha : 1f;
        bool covered = on && (FilterUp() || SaleUp());
        foreach (Lifted l in _lifted)
        {
            if (on && !l.Canvas)
            {
                if (!l.Go) continue;
                // A field that already carries a canvas is refused; the canvas and raycaster added
                // here are kept for good and only their sorting is toggled.
                if (l.Go.GetComponent<Canvas>())
                    throw new InvalidOperationException($"Beyond's {l.Go.name} has a canvas of its own");
                l.Canvas = l.Go.AddComponent<Canvas>();
                l.Go.AddComponent<GraphicRaycaster>();
                l.Group = l.Go.GetComponent<CanvasGroup>();
                if (!l.Group) l.Group = l.Go.AddComponent<CanvasGroup>();
                // The ghost's own image colour is saved once, when its canvas is first added, and
                // restored from that when the overlay goes away.
                if (l.Own) l.Saved = l.Own.color;
            }
            if (!l.Canvas) continue;
            // Without override sorting the added canvas draws in its parent's order again, which
            // is the state when off.
            if (l.Canvas.overrideSorting != on) l.Canvas.overrideSorting = on;
            if (on && l.Canvas.sortingOrder != l.Order) l.Canvas.sortingOrder = l.Order;
            // Ignoring parent groups makes alpha and raycast state come from this group alone, not
            // from upstream's hidden panel.
            if (l.Group.ignoreParentGroups != on) l.Group.ignoreParentGroups = on;
            // Under an open filter or sale dialog, fields vanish while the hover-type ghost stays
            // visible.
            float a = covered && !l.Hover ? 0f : alpha;
            if (l.Group.alpha != a) l.Group.alpha = a;
            // Off always blocks as before; on, the ghost never blocks so drops reach what lies
            // under it, and covered fields stop taking clicks.
            bool blocks = !on || (!l.Hover && !covered);
            if (l.Group.blocksRaycasts != blocks) l.Group.blocksRaycasts = blocks;
            l.Field?.Set(on);
            if (l.Node && l.Node.gameObject.activeSelf != on) l.Node.gameObject.SetActive(on);
            if (l.Own)
            {
                // The ghost's own image turns transparent while on, so only the skin node drawn
                // behind its children shows.
                Color c = on ? new Color(l.Saved.r, l.Saved.g, l.Saved.b, 0f) : l.Saved;
                if (l.Own.color != c) l.Own.color = c;
            }
        }
    }

    /// <summary>
    /// Presses an upstream button only when it is active in the hierarchy and interactable, then
    /// forces the next Refresh so the result shows at once.
    /// </summary>
    private static void Press(Button b)
    {
        if (b && b.gameObject.activeInHierarchy && b.IsInteractable()) b.onClick.Invoke();
        _next = 0f;
    }

    /// Maps upstream's style colours onto the UI's palette; anything else stays as it is.
    private static Color Tone(Color c)
    {
        // Exact colour equality: only upstream's three style colours are remapped, any tinted
        // variant passes through unchanged.
        if (_goldRef != null && c == _goldRef()) return Palette.Gold;
        if (_inkRef != null && c == _inkRef()) return Palette.Parchment;
        if (_mutedRef != null && c == _mutedRef()) return Palette.Ash;
        return c;
    }

    private static void Auto(TMP_Text t, float min, float max)
    {
        t.enableAutoSizing = true;
        t.fontSizeMin = min;
        t.fontSizeMax = max;
    }

    private static void Spill(TMP_Text t)
    {
        t.overflowMode = TextOverflowModes.Overflow;
    }

    private static void Show(Component c, bool on)
    {
        if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
    }

    /// <summary>
    /// Builds a label at a top-left rect with y counted downward; wrap chooses normal wrapping,
    /// otherwise Kit.OneLine.
    /// </summary>
    private static TextMeshProUGUI Box(RectTransform parent, string name, TextStyle style,
        float x, float y, float w, float h, TextAlignmentOptions align, bool wrap)
    {
        TextMeshProUGUI t = Ui.Text(Ui.TL(parent, name, x, y, w, h), style, align);
        if (wrap) t.textWrappingMode = TextWrappingModes.Normal;
        else Kit.OneLine(t);
        return t;
    }

    /// <summary>
    /// Copies an upstream text's position and size, negating y for Ui.TL; this relies on both
    /// measuring from the same top-left corner.
    /// </summary>
    private static TextMeshProUGUI At(RectTransform parent, Text src, TextStyle style,
        TextAlignmentOptions align, bool wrap)
    {
        RectTransform rt = src.rectTransform;
        return Box(parent, src.name, style, rt.anchoredPosition.x, -rt.anchoredPosition.y,
            rt.sizeDelta.x, rt.sizeDelta.y, align, wrap);
    }

    /// <summary>
    /// Creates the overlay twin of upstream button i, routes its press to that button, and records
    /// it in _btnUi[i] for Refresh to mirror.
    /// </summary>
    private static GoldButton Gold(RectTransform parent, int i, float x, float y, float w, int h, bool dark)
    {
        Action press = () => Press(_btnSrc[i]);
        GoldButton b = dark
            ? new GoldButton(parent, "b" + i, w, press, h, true, TextStyles.BtnDarkText)
            : new GoldButton(parent, "b" + i, w, press, h, false, null);
        b.Root.anchoredPosition = new Vector2(x, -y);
        return _btnUi[i] = b;
    }

    /// <summary>
    /// Makes a boxed card on the dialog panel at the source object's rect, with y negated for
    /// Ui.TL.
    /// </summary>
    private static RectTransform Card(string name, GameObject src)
    {
        var rt = (RectTransform)src.transform;
        RectTransform card = Ui.TL(_dlg.Panel, name, rt.anchoredPosition.x, -rt.anchoredPosition.y,
            rt.sizeDelta.x, rt.sizeDelta.y);
        Ui.Skinned(card, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f), -1), 0, true);
        return card;
    }

    /// <summary>
    /// Builds the whole overlay once per read panel; Refresh fills its texts later, so every label
    /// starts empty.
    /// </summary>
    private static void Build()
    {
        if (!_canvas)
        {
            _canvas = Kit.Overlay(Root, CanvasOrder);
            _ourCanvas = _canvas.GetComponent<Canvas>();
        }
        // The dialog's own close control presses upstream's close button, so closing follows
        // upstream's rules.
        _dlg = new Dialog(_canvas, Root, W, H, () => Press(_btnSrc[BClose]), false, false)
        {
            FooterRight = true,
            PadManual = true,
        };
        // The dialog's backdrop shade is disabled, since upstream's window already sits
        // underneath.
        Need(_dlg.Root.GetComponent<Image>(), "dialog shade").enabled = false;
        _group = Need(_dlg.Root.GetComponent<CanvasGroup>(), "dialog group");
        RectTransform panel = _dlg.Panel;
        // The tint is added at index 1, which relies on the panel's fill being child 0.
        if (panel.childCount == 0 || panel.GetChild(0).name != "bg")
            throw new InvalidOperationException("TalmeVik's dialog panel fill \"bg\" is missing");
        BeyondPersonal.Veil(panel, "market tint", 1);
        _titleText = null;
        _labels = new TextMeshProUGUI[TextFields.Length];
        _btnUi = new GoldButton[ButtonFields.Length];
        var pairs = new List<Pair>();

        RectTransform status = _texts[TStatus].rectTransform;
        _labels[TStatus] = Box(panel, "status", TextStyle.Body(18f, Palette.Linen), StatusX, StatusY, StatusW,
            status.sizeDelta.y, TextAlignmentOptions.MidlineLeft, true);
        Auto(_labels[TStatus], 12f, 18f);
        Spill(_labels[TStatus]);
        _labels[TCurrency] = Box(panel, "currency", TextStyle.SemiBold(18f, Palette.Gold, 0f), CurrencyX, StatusY,
            CurrencyW, TopH, TextAlignmentOptions.MidlineRight, false);
        // The rule sits RuleGap below upstream's status text. Example: status at y -62 with height
        // 30 gives a rule top of 62 + 30 + 4 = 96.
        Ui.Img(Ui.TL(panel, "rule", RuleX, -status.anchoredPosition.y + status.sizeDelta.y + RuleGap, RuleW, RuleH),
            Skin.HGradient(RuleSprite, Palette.Brass55, Palette.Clear), Color.white);

        _tabUi = new TextMeshProUGUI[Tabs];
        _tabUl = new RectTransform[Tabs];
        _tabHover = new bool[Tabs];
        _lit = new bool[Tabs];
        for (int t = 0; t < Tabs; t++)
        {
            // A per-iteration copy; the lambdas would otherwise all capture the final loop value.
            int at = t;
            var src = (RectTransform)_tabSrc[t].transform;
            RectTransform tab = Ui.TL(panel, "tab" + t, src.anchoredPosition.x, -src.anchoredPosition.y,
                src.sizeDelta.x, src.sizeDelta.y);
            UIInputHandler input = Kit.Clicks(tab);
            // Hover flags only feed TickTabs' colour choice; clicks go to upstream's tab button.
            input.m_onPointerEnter = _ => _tabHover[at] = true;
            input.m_onPointerExit = _ => _tabHover[at] = false;
            input.m_onLeftClick = _ => Press(_tabSrc[at]);
            _tabUi[t] = Ui.Text(Ui.Stretch(tab, "l", 0f), TextStyle.SemiBold(15f, Palette.Linen, 0f),
                TextAlignmentOptions.Center);
            Kit.OneLine(_tabUi[t]);
            _tabUl[t] = Ui.TL(tab, "ul", UlX, UlY, UlW, UlH);
            Ui.Img(_tabUl[t], null, Palette.Gold);
        }

        // Card and rows are paired with upstream's rects, so they move and resize with them every
        // frame.
        _tableCard = Card("table", _table);
        pairs.Add(new Pair { Ours = _tableCard, Theirs = (RectTransform)_table.transform, Size = true });
        _headerUi = new TextMeshProUGUI[Headers];
        for (int h = 0; h < Headers; h++)
            _headerUi[h] = At(_tableCard, _headers[h], TextStyle.SemiBold(15f, Palette.Ash, 0f),
                TextAlignmentOptions.MidlineLeft, false);
        _rowOn = Skin.Sliced(RowSprite, Styles.RowOn, -1);
        _rowHoverSprite = Skin.Sliced(RowSprite, Styles.RowHover, -1);
        _rows = new RectTransform[Rows];
        _rowBg = new Image[Rows];
        _rowGroup = new CanvasGroup[Rows];
        _rowHover = new bool[Rows];
        _rowSel = new bool[Rows];
        _rowUi = new TextMeshProUGUI[Rows][];
        for (int r = 0; r < Rows; r++)
        {
            int at = r;
            var src = (RectTransform)_rowSrc[r].transform;
            RectTransform row = _rows[r] = Ui.TL(_tableCard, "row" + r, src.anchoredPosition.x,
                -src.anchoredPosition.y, src.sizeDelta.x, src.sizeDelta.y);
            pairs.Add(new Pair { Ours = row, Theirs = src, Size = true });
            Image bg = _rowBg[r] = Ui.Img(Ui.Stretch(row, "bg", 0f), _rowOn, Color.white);
            bg.type = Image.Type.Sliced;
            // Row backgrounds stay off until RowBg sees hover or selection.
            bg.enabled = false;
            Kit.Clicks(row).m_onLeftClick = _ => Press(_rowSrc[at]);
            // Each row gets its own CanvasGroup so Refresh can dim rows whose upstream button is
            // not interactable.
            _rowGroup[r] = row.gameObject.AddComponent<CanvasGroup>();
            // Hover is forwarded to upstream's row button, so upstream's own hover behaviour still
            // runs, and recorded here for the row background.
            var relay = row.gameObject.AddComponent<HoverRelay>();
            relay.To = _rowSrc[r].gameObject;
            relay.Hover = on =>
            {
                _rowHover[at] = on;
                RowBg(at);
            };
            _rowUi[r] = new TextMeshProUGUI[RowTextFields.Length];
            for (int f = 0; f < RowTextFields.Length; f++)
            {
                RectTransform cellSrc = _rowTexts[f][r].rectTransform;
                RectTransform cell = Ui.Node(row, "c" + f);
                // Cells anchor to the row's left edge and stretch vertically; only x and width
                // come from the upstream column, so cell height follows the row.
                cell.anchorMin = Vector2.zero;
                cell.anchorMax = new Vector2(0f, 1f);
                cell.pivot = new Vector2(0f, 0.5f);
                cell.anchoredPosition = new Vector2(cellSrc.anchoredPosition.x, 0f);
                cell.sizeDelta = new Vector2(cellSrc.sizeDelta.x, 0f);
                // The first column uses the name style and the last, prices, is right-aligned.
                TextStyle style = f == 0 ? TextStyles.RowName : TextStyle.Body(16f, Palette.Ash);
                Kit.OneLine(_rowUi[r][f] = Ui.Text(cell, style,
                    f == RowTextFields.Length - 1 ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft));
            }
            // Rows start hidden; Refresh shows the ones whose upstream row is active.
            row.gameObject.SetActive(false);
        }
        float tableW = ((RectTransform)_table.transform).sizeDelta.x;
        // The empty message spans the table minus EmptyX on each side. Example: a 900-wide table
        // gives 900 - 64 = 836.
        _labels[TEmpty] = Box(_tableCard, "empty", TextStyle.Body(20f, Palette.Ash), EmptyX, EmptyY,
            tableW - EmptyX * 2f, EmptyH, TextAlignmentOptions.Top, true);

        _detailsCard = Card("details", _details);
        pairs.Add(new Pair { Ours = _detailsCard, Theirs = (RectTransform)_details.transform, Size = true });
        // A zero-size node paired with upstream's preview, so it takes the preview's place and
        // size each frame.
        RectTransform selected = Ui.TL(_detailsCard, "selected card", 0f, 0f, 0f, 0f);
        pairs.Add(new Pair { Ours = selected, Theirs = (RectTransform)_preview.transform, Size = true });
        _selCard = new ItemCard(selected, "card", 0f);
        var top = new Vector2(0.5f, 1f);
        // The card hangs from the top centre of that node and scales from there in Fit.
        _selCard.Root.anchorMin = _selCard.Root.anchorMax = _selCard.Root.pivot = top;
        _selCard.Root.anchoredPosition = Vector2.zero;
        _selCard.Root.gameObject.SetActive(false);
        _labels[TName] = At(_detailsCard, _texts[TName], TextStyle.SemiBold(22f, Palette.Gold, 0f),
            TextAlignmentOptions.Center, true);
        Auto(_labels[TName], 16f, 22f);
        _labels[TKind] = At(_detailsCard, _texts[TKind], TextStyle.Body(16f, Palette.Ash),
            TextAlignmentOptions.Center, false);
        _labels[TDesc] = At(_detailsCard, _texts[TDesc], TextStyle.Body(17f, Palette.Parchment),
            TextAlignmentOptions.Top, true);
        Auto(_labels[TDesc], 13f, 17f);
        _labels[TPager] = At(_detailsCard, _texts[TPager], TextStyle.Body(15f, Palette.Ash),
            TextAlignmentOptions.Center, false);
        _labels[TPriceLabel] = At(_detailsCard, _texts[TPriceLabel], TextStyle.SemiBold(16f, Palette.Gold, 0f),
            TextAlignmentOptions.MidlineLeft, false);
        _labels[TPrice] = At(_detailsCard, _texts[TPrice], TextStyle.Bold(28f, Palette.Gold),
            TextAlignmentOptions.MidlineRight, false);
        // Negative top and bottom margins let the kind text draw 8 units beyond its rect.
        _labels[TKind].margin = new Vector4(0f, -KindPad, 0f, -KindPad);
        Spill(_labels[TPrice]);
        _labels[TPriceHelp] = At(_detailsCard, _texts[TPriceHelp],
            new TextStyle(Fonts.Italic, 15f, Palette.Ash, 0f, false), TextAlignmentOptions.TopLeft, true);
        // TName through TPriceHelp are consecutive indices, so each of these labels follows its
        // upstream text's rect.
        for (int t = TName; t <= TPriceHelp; t++)
            pairs.Add(new Pair { Ours = _labels[t].rectTransform, Theirs = _texts[t].rectTransform, Size = true });
        foreach (int i in new[] { BDetailPrev, BDetailNext, BAction })
        {
            var src = (RectTransform)_btnSrc[i].transform;
            GoldButton button = i == BAction
                ? Gold(_detailsCard, i, src.anchoredPosition.x, -src.anchoredPosition.y, ActionW, ActionH, false)
                : Gold(_detailsCard, i, src.anchoredPosition.x, -src.anchoredPosition.y, DetailBtnW, DetailBtnH, true);
            // Buttons follow upstream's position only and keep the fixed widths and heights set
            // here.
            pairs.Add(new Pair { Ours = button.Root, Theirs = src });
        }
        // BuildSell appends two more pairs to this array afterwards.
        _pairs = pairs.ToArray();

        _labels[TAvail] = Box(panel, "availability", new TextStyle(Fonts.Italic, 15f, Palette.Ash, 0f, false),
            AvailX, AvailY, AvailW, AvailH, TextAlignmentOptions.MidlineLeft, false);
        Spill(_labels[TAvail]);
        Gold(panel, BPrevious, PrevX, FootBtnY, PagerW, FootBtnH, true);
        _labels[TPage] = Box(panel, "page", TextStyle.Body(17f, Palette.Ash), PageX, FootY, PageW, FootH,
            TextAlignmentOptions.Center, false);
        Gold(panel, BNext, NextX, FootBtnY, PagerW, FootBtnH, true);
        Gold(panel, BRefresh, RefreshX, FootBtnY, RefreshW, FootBtnH, true);
        _labels[TChecked] = Box(panel, "checked", TextStyle.Body(15f, Palette.Ash), CheckedX, FootY, CheckedW,
            FootH, TextAlignmentOptions.MidlineLeft, false);
        // Sign-in buttons start at x 0; PlaceSignIn moves them beside the close button once the
        // title is set.
        Gold(panel, BSignIn, 0f, FootBtnY, SignInW, FootBtnH, true);
        Gold(panel, BCancelSignIn, 0f, FootBtnY, CancelW, FootBtnH, true);
        _capacityUi = _capacity
            ? Box(panel, "capacity", TextStyle.Body(15f, Palette.Ash), 0f, FootY, CancelW, FootH,
                TextAlignmentOptions.MidlineLeft, false)
            : null;
        // BuildSell must follow the pairs and the details card, which it extends.
        BuildQuery(panel);
        BuildSell(panel);
        _hoverCard = null;
        // The hover card exists only when upstream exposes its hover texts; its own Canvas lets
        // TickHover sort it above the lifted fields.
        if (_hoverName && _hoverDesc)
        {
            _hoverCard = new ItemCard(panel, "hover card", HoverW);
            _hoverCanvas = _hoverCard.Root.gameObject.AddComponent<Canvas>();
            _hoverCard.Root.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the item card only while upstream's preview is up and its plain name text is hidden;
    /// otherwise upstream's name and description labels are mirrored instead.
    /// </summary>
    private static void RefreshSelected()
    {
        bool on = _preview.activeInHierarchy && !_texts[TName].gameObject.activeSelf;
        Show(_selCard.Root, on);
        if (!on) return;
        Vector2 size = ((RectTransform)_preview.transform).sizeDelta;
        _selCard.Width = size.x;
        // The lifetime component is looked up once per panel and kept; Forget clears it.
        if (_damageOn && !_selLife) _selLife = _preview.GetComponent(_lifeType);
        string desc = Damage(_selLife, _texts[TDesc].text, _selDamage, out CardDamage damage);
        float height = _selCard.Set(_texts[TName].text, Tone(_texts[TName].color), _texts[TKind].text,
            desc, null, damage);
        // Shrinks the card to fit the preview height. Example: a 500-high card in a 400-high
        // preview gets 400 / 500 = 0.8.
        _selCard.Fit(height > size.y && height > 0f ? size.y / height : 1f);
    }

    /// Splits Beyond's damage block off the front of a description, when it is exactly the one
    /// Beyond would write for the item, and returns the rest; the block itself goes to the card
    /// as labelled rows.
    private static string Damage(Component life, string description, CardDamage d, out CardDamage use)
    {
        use = null;
        // Without the projection reader, a lifetime component or a description, the text is
        // returned as it is and no rows are shown.
        if (!_damageOn || !life || description == null) return description;
        // The split applies only when the lifetime card exists and holds exactly the description
        // being shown, so the damage belongs to this item.
        if (!_lifeCard(life) || _lifeDesc(life) != description) return description;
        object result = _lifeDamage(life);
        if (result == null) return description;
        int language = _lifeLang != null ? _lifeLang(life) : 0;
        // Cache hit: the same projection object, description and language yield the previous
        // result without rebuilding anything.
        if (result == d.Key && description == d.Source && language == d.Language)
        {
            use = d;
            return d.Stripped;
        }
        float[] values = _resValues(result);
        if (values == null || values.Length < DamageChannels) return description;
        // Builds the block through the same localised strings upstream uses; any null translation
        // makes head null and cancels the split.
        string head = BeyondPersonal.Text("Item damage (before character effects)");
        string total = BeyondPersonal.Format("Total damage: {0}", new object[] { Round(_resTotal(result)) });
        head = head == null || total == null ? null : head + "\n" + total;
        for (int i = 0; i < DamageChannels && head != null; i++)
        {
            // Channels 4 and 5 are skipped, matching the empty tokens in DamageTokens; zero
            // channels add no line.
            if (i != 4 && i != 5 && values[i] > 0f)
            {
                string line = BeyondPersonal.Format("{0}: {1}",
                    new object[] { BeyondPersonal.Text(DamageNames[i]), Round(values[i]) });
                head = line == null ? null : head + "\n" + line;
            }
        }
        // Splits only when the description is exactly the block or starts with it plus a newline.
        // Example: head "H\nT" matches "H\nT\nSharp", not "H\nTx".
        bool split = head != null &&
                     (description == head || description.StartsWith(head + "\n", StringComparison.Ordinal));
        // The lists are cleared even without a split, so a failed match shows no damage rows.
        d.Labels.Clear();
        d.Tints.Clear();
        d.Values.Clear();
        d.Total = null;
        string stripped = description;
        if (split)
        {
            for (int i = 0; i < DamageChannels; i++)
            {
                // A row needs a token and a positive value; the label is the token rendered to
                // plain words and cut to 96 characters.
                if (DamageTokens[i].Length == 0 || values[i] <= 0f) continue;
                d.Labels.Add(Cut(ItemPaint.Plain(ItemPaint.Words(DamageTokens[i])), 96));
                d.Tints.Add(i >= FirstElemental && _tintOf != null
                    ? _tintOf(DamageTokens[i])
                    : TextStyles.TipRow.Color);
                d.Values.Add(Round(values[i]));
            }
            // Total stays null when no row qualifies; ItemCard shows the damage block only when
            // Total is set.
            if (d.Labels.Count > 0) d.Total = Round(_resTotal(result));
            // Keeps what follows the block. Example: "H\nT\n\nSharp" becomes "Sharp" once the
            // leading newlines are trimmed.
            stripped = description.Substring(head.Length).TrimStart('\n');
        }
        // The note is set even without a split, so any card with a cache object shows it.
        string note = BeyondPersonal.Text("[Item values only; character effects are not included.]");
        d.Note = note == null ? null : Cut(ItemPaint.Plain(note), 192);
        // The cache keys are stored last, so the next identical call hits the early return.
        d.Key = result;
        d.Language = language;
        d.Source = description;
        d.Stripped = stripped;
        use = d;
        return stripped;
    }

    /// <summary>
    /// Rounds half to even before printing. Example: 2.5 prints "2" and 3.5 prints "4", always with
    /// invariant digits.
    /// </summary>
    private static string Round(float f)
    {
        return Math.Round((double)f, MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Truncates to n characters; shorter strings come back unchanged.
    /// </summary>
    private static string Cut(string s, int n)
    {
        return s.Length <= n ? s : s.Substring(0, n);
    }

    /// <summary>
    /// The hover card follows upstream's hover panel, but hides while a sale or filter dialog is
    /// open.
    /// </summary>
    private static void TickHover()
    {
        if (_hoverCard == null) return;
        bool on = _hover.activeSelf && !SaleUp() && !FilterUp();
        Show(_hoverCard.Root, on);
        if (!on) return;
        if (!_hoverCanvas.overrideSorting) _hoverCanvas.overrideSorting = true;
        if (_hoverCanvas.sortingOrder != HoverOrder) _hoverCanvas.sortingOrder = HoverOrder;
        // An item hover is the case where upstream's own name text object is hidden; only then are
        // the backpack icon and the damage split used.
        bool item = !_hoverName.gameObject.activeSelf;
        Sprite icon = item ? HoverIcon() : null;
        string desc = _hoverDesc.text;
        CardDamage damage = null;
        if (item)
        {
            if (_damageOn && !_hoverLife) _hoverLife = _hover.GetComponent(_lifeType);
            desc = Damage(_hoverLife, desc, _hoverDamage, out damage);
        }
        float height = _hoverCard.Set(_hoverName.text, Tone(_hoverName.color), null, desc, icon, damage);
        Vector2 at = ((RectTransform)_hover.transform).anchoredPosition;
        // Keeps the card on screen. Example: x is held between 16 and 1440 - 448 - 16 = 976, and a
        // 300-high card has its top between 16 and 900 - 300 - 16 = 584 down.
        var pos = new Vector2(Mathf.Clamp(at.x, 16f, W - HoverW - 16f),
            -Mathf.Clamp(-at.y, 16f, Mathf.Max(16f, BeyondH - height - 16f)));
        if (_hoverCard.Root.anchoredPosition != pos) _hoverCard.Root.anchoredPosition = pos;
    }

    /// <summary>
    /// Lines the sign-in pair up leftward from the close button. Example: close at x 1200 puts
    /// sign-in at 1200 - 12 - 222 = 966 and cancel at 966 - 12 - 254 = 700; capacity shares
    /// cancel's x.
    /// </summary>
    private static void PlaceSignIn()
    {
        float signIn = _dlg.Close.Root.anchoredPosition.x - FootGap - SignInW;
        float cancel = signIn - FootGap - CancelW;
        _btnUi[BSignIn].Root.anchoredPosition = new Vector2(signIn, -FootBtnY);
        _btnUi[BCancelSignIn].Root.anchoredPosition = new Vector2(cancel, -FootBtnY);
        if (_capacityUi) _capacityUi.rectTransform.anchoredPosition = new Vector2(cancel, -FootY);
    }

    /// <summary>
    /// Raw anchored values are copied, so each pair relies on both rects using the same anchors and
    /// pivot.
    /// </summary>
    private static void Geometry()
    {
        foreach (Pair pair in _pairs)
        {
            Vector2 at = pair.Theirs.anchoredPosition;
            if (pair.Ours.anchoredPosition != at) pair.Ours.anchoredPosition = at;
            if (!pair.Size) continue;
            Vector2 size = pair.Theirs.sizeDelta;
            if (pair.Ours.sizeDelta != size) pair.Ours.sizeDelta = size;
        }
    }

    /// <summary>
    /// Tab colour priority: upstream's selected tab, then pointer hover, then disabled, then
    /// normal.
    /// </summary>
    private static void TickTabs()
    {
        for (int t = 0; t < Tabs; t++)
        {
            Color c = _lit[t] ? Palette.Gold
                : _tabHover[t] ? TabHover
                : !_tabSrc[t].interactable ? Palette.Ash
                : Palette.Linen;
            if (_tabUi[t].color != c) _tabUi[t].color = c;
            if (_tabUl[t].gameObject.activeSelf != _lit[t]) _tabUl[t].gameObject.SetActive(_lit[t]);
        }
    }

    /// <summary>
    /// Background shows when selected or hovered; selection wins and uses the stronger sprite even
    /// while hovered.
    /// </summary>
    private static void RowBg(int i)
    {
        Image bg = _rowBg[i];
        if (!bg) return;
        bool on = _rowSel[i] || _rowHover[i];
        Sprite sprite = _rowSel[i] ? _rowOn : _rowHoverSprite;
        if (bg.sprite != sprite) bg.sprite = sprite;
        if (bg.enabled != on) bg.enabled = on;
    }

    /// <summary>
    /// Throttled to RefreshEvery; everything in it copies from upstream and can change nothing
    /// upstream does.
    /// </summary>
    private static void Refresh()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + RefreshEvery;
        string title = Kit.Clean(_title.text);
        // SetTitle can change the close button, and the sign-in buttons are placed from it, so
        // both follow together.
        if (title != _titleText)
        {
            _titleText = title;
            _dlg.SetTitle(title, Loc.CloseBtn);
            PlaceSignIn();
        }
        // Every mirrored label copies its upstream text and is visible exactly when that text's
        // object is active.
        for (int i = 0; i < _labels.Length; i++)
        {
            Kit.Copy(_labels[i], _texts[i]);
            Show(_labels[i], _texts[i].gameObject.activeSelf);
        }
        if (_capacityUi)
        {
            Kit.Copy(_capacityUi, _capacity);
            Show(_capacityUi, _capacity.gameObject.activeSelf);
        }
        RefreshSelected();
        Color c = Tone(_texts[TStatus].color);
        if (_labels[TStatus].color != c) _labels[TStatus].color = c;
        c = Tone(_texts[TName].color);
        if (_labels[TName].color != c) _labels[TName].color = c;
        // Entry 0 is always null, since no twin is built for upstream's close button; the dialog's
        // close control stands in and follows its interactable state.
        for (int i = 0; i < _btnUi.Length; i++)
            if (_btnUi[i] != null) Kit.Mirror(_btnUi[i], _btnSrc[i], null, true);
        _dlg.Close.SetEnabled(_btnSrc[BClose].interactable);
        for (int t = 0; t < Tabs; t++)
        {
            Kit.Copy(_tabUi[t], _tabTexts[t]);
            // A tab counts as selected when upstream shows its underline.
            _lit[t] = _underlines[t].gameObject.activeSelf;
        }
        Show(_tableCard, _table.activeSelf);
        for (int h = 0; h < Headers; h++)
        {
            Kit.Copy(_headerUi[h], _headers[h]);
            c = Tone(_headers[h].color);
            if (_headerUi[h].color != c) _headerUi[h].color = c;
        }
        int selected = _selectedRef();
        for (int r = 0; r < Rows; r++)
        {
            Button src = _rowSrc[r];
            bool on = src.gameObject.activeSelf;
            Show(_rows[r], on);
            // A hidden row drops its hover flag, so it cannot come back highlighted when upstream
            // reuses it.
            if (!on)
            {
                _rowHover[r] = false;
                continue;
            }
            float alpha = src.interactable ? 1f : Dimmed;
            if (_rowGroup[r].alpha != alpha) _rowGroup[r].alpha = alpha;
            for (int f = 0; f < RowTextFields.Length; f++)
            {
                TextMeshProUGUI ui = _rowUi[r][f];
                Kit.Copy(ui, _rowTexts[f][r]);
                c = Tone(_rowTexts[f][r].color);
                if (ui.color != c) ui.color = c;
            }
            // Selection comes from upstream's index; a value outside 0 to 19 leaves every row
            // unselected.
            _rowSel[r] = r == selected;
            RowBg(r);
        }
        RefreshQuery();
        RefreshSell();
    }

    /// <summary>
    /// True while upstream's filter backdrop exists and is active; this also dims lifted fields and
    /// hides the hover card.
    /// </summary>
    private static bool FilterUp()
    {
        GameObject backdrop = _filterBackdropRef();
        return backdrop && backdrop.activeSelf;
    }

    private static void BuildQuery(RectTransform panel)
    {
        _queryCard = Card("query", _queryBacking);
        _labels[TSummary] = At(panel, _texts[TSummary], new TextStyle(Fonts.Italic, 15f, Palette.Ash, 0f, false),
            TextAlignmentOptions.MidlineLeft, false);
        // Indices 9 through 13 are the query buttons; all but apply use the dark style, and all
        // get QueryBtnH as height.
        for (int i = BRarity; i <= BClear; i++)
        {
            var src = (RectTransform)_btnSrc[i].transform;
            Gold(panel, i, src.anchoredPosition.x, -src.anchoredPosition.y, src.sizeDelta.x, QueryBtnH, i != BApply);
        }
        _fieldOff = Skin.Sliced(FieldSprite, Styles.Search, Styles.SearchFocus.Pad);
        _fieldOn = Skin.Sliced(FieldSprite, Styles.SearchFocus, Styles.SearchFocus.Pad);
        // The shade stretches over the dialog root, not the panel, so it covers everything the
        // dialog shows.
        _shield = Ui.Stretch(_dlg.Root, "filters", 0f);
        Ui.Img(_shield, null, Palette.Shade(FilterShade)).raycastTarget = true;
        // Clicking the shade presses upstream's backdrop button, so dismissal follows upstream's
        // rules.
        _shield.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Press(_fbButton);
        _host = Ui.Center(_shield, "host", 0f, 0f, W, H);
        _shield.gameObject.SetActive(false);
        // Clearing _builtFor makes the next TickQuery build the filter card for whatever backdrop
        // upstream has.
        _builtFor = null;
        _filterCard = null;
        _choiceUi = null;
    }

    private static void TickQuery()
    {
        GameObject backdrop = _filterBackdropRef();
        // Upstream's backdrop visuals are hidden every tick; a null backdrop is passed as null.
        _filterCover.Hide(backdrop ? backdrop.transform : null, true);
        if ((object)backdrop != (object)_builtFor) BuildFilters(backdrop);
        bool on = backdrop && backdrop.activeSelf;
        Show(_shield, on);
        if (!on) return;
        // The shade is kept as the last sibling so it covers everything else on the dialog root.
        if (_shield.GetSiblingIndex() != _shield.parent.childCount - 1) _shield.SetAsLastSibling();
        // The host copies the panel's scale and position, so the filter card lines up with the
        // panel underneath.
        Vector3 scale = _dlg.Panel.localScale;
        if (_host.localScale != scale) _host.localScale = scale;
        Vector2 at = _dlg.Panel.anchoredPosition;
        if (_host.anchoredPosition != at) _host.anchoredPosition = at;
    }

    /// <summary>
    /// Rebuilds the filter card for a new backdrop, or only tears down when the backdrop is gone.
    /// </summary>
    private static void BuildFilters(GameObject backdrop)
    {
        _builtFor = backdrop;
        if (_filterCard) Object.Destroy(_filterCard.gameObject);
        _filterCard = null;
        _choiceUi = null;
        _fbButton = null;
        if (!backdrop) return;
        _fbButton = Need(backdrop.GetComponent<Button>(), "filter dismiss area button");
        GameObject filterPanel = Need(_filterPanelRef(), "_filterPanel");
        List<Button> choices = Need(_choicesRef(), "ChoiceButtons");
        var src = (RectTransform)filterPanel.transform;
        // Shifts upstream's centre-based position to the host's top-left origin. Example: anchored
        // (-200, 150) lands at x 720 - 200 = 520, y 450 - 150 = 300.
        RectTransform card = _filterCard = Ui.TL(_host, "card", src.anchoredPosition.x + W / 2f,
            BeyondH / 2f - src.anchoredPosition.y, src.sizeDelta.x, src.sizeDelta.y);
        // An opaque backing goes first, with the translucent card box over it, so the card hides
        // the panel behind it.
        Ui.Skinned(card, Skin.Sliced(PanelSprite, Backing, -1), 0, true);
        Ui.Skinned(card, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f), -1), 0, true);
        // The card gets its own input handler, so a click inside it stops there instead of
        // reaching the shade's dismiss.
        Kit.Clicks(card);
        int n = choices.Count;
        _choiceSrc = new Button[n];
        _choiceText = new Text[n];
        _choiceUi = new TextMeshProUGUI[n];
        _choiceBg = new Image[n];
        _choiceHover = new bool[n];
        _choiceSel = new bool[n];
        for (int i = 0; i < n; i++)
        {
            int at = i;
            Button choice = _choiceSrc[i] = Need(choices[i], "ChoiceButtons entry");
            _choiceText[i] = Need(choice.GetComponentInChildren<Text>(true), "choice label");
            var rt = (RectTransform)choice.transform;
            RectTransform row = Ui.TL(card, "c" + i, rt.anchoredPosition.x, -rt.anchoredPosition.y,
                rt.sizeDelta.x, rt.sizeDelta.y);
            Image bg = _choiceBg[i] = Ui.Img(Ui.Stretch(row, "bg", 0f), _rowOn, Color.white);
            bg.type = Image.Type.Sliced;
            bg.enabled = false;
            UIInputHandler input = Kit.Clicks(row);
            input.m_onPointerEnter = _ =>
            {
                _choiceHover[at] = true;
                ChoiceBg(at);
            };
            input.m_onPointerExit = _ =>
            {
                _choiceHover[at] = false;
                ChoiceBg(at);
            };
            input.m_onLeftClick = _ => Press(_choiceSrc[at]);
            _choiceUi[i] = Box(row, "l", TextStyle.Body(16f, Palette.Linen), ChoicePad, 0f,
                rt.sizeDelta.x - ChoicePad * 2f, rt.sizeDelta.y, TextAlignmentOptions.MidlineLeft, false);
        }
        // The two buttons in the filter panel that are not choices are mirrored as dark buttons at
        // their own rects.
        List<Button> popup = Kit.Others(filterPanel.transform, 2, choices.ToArray());
        _popupSrc = new Button[2];
        _popupUi = new GoldButton[2];
        for (int i = 0; i < 2; i++)
        {
            // A per-iteration local, so each press lambda holds its own button.
            Button button = _popupSrc[i] = popup[i];
            var rt = (RectTransform)button.transform;
            _popupUi[i] = new GoldButton(card, "p" + i, rt.sizeDelta.x, () => Press(button),
                Mathf.RoundToInt(rt.sizeDelta.y), true, TextStyles.BtnDarkText);
            _popupUi[i].Root.anchoredPosition = rt.anchoredPosition;
        }
        // Forces the next Refresh so the new choices get their texts at once.
        _next = 0f;
    }

    /// <summary>
    /// Same rule as RowBg, for filter choices.
    /// </summary>
    private static void ChoiceBg(int i)
    {
        Image bg = _choiceBg[i];
        if (!bg) return;
        bool on = _choiceSel[i] || _choiceHover[i];
        Sprite sprite = _choiceSel[i] ? _rowOn : _rowHoverSprite;
        if (bg.sprite != sprite) bg.sprite = sprite;
        if (bg.enabled != on) bg.enabled = on;
    }

    private static void RefreshQuery()
    {
        // The query card shows exactly when upstream's rarity button is active.
        Show(_queryCard, _btnSrc[BRarity].gameObject.activeSelf);
        if (_choiceUi == null) return;
        for (int i = 0; i < _choiceUi.Length; i++)
        {
            Kit.Copy(_choiceUi[i], _choiceText[i]);
            // A choice counts as selected when its normal colour is exactly upstream's Selected
            // style colour.
            _choiceSel[i] = _choiceSrc[i] && _choiceSrc[i].colors.normalColor == _selFill;
            ChoiceBg(i);
        }
        for (int i = 0; i < _popupUi.Length; i++)
            Kit.Mirror(_popupUi[i], _popupSrc[i], null, true);
    }

    /// <summary>
    /// Icon of the backpack cell under the pointer, or null when that cell is gone, hidden or has
    /// no visible icon.
    /// </summary>
    private static Sprite HoverIcon()
    {
        Cell cell = _hoverCell;
        if (cell == null || !cell.Slot.Root || !cell.Slot.Root.gameObject.activeInHierarchy ||
            !cell.Icon || !cell.Icon.enabled)
            return null;
        return cell.Icon.sprite;
    }

    private static bool SaleUp()
    {
        return _sale && _sale.activeSelf;
    }

    private static void ReadSell()
    {
        _sellPrice = Need(_sellPriceRef(), "_sellPrice");
        _backpack = Need(_backpackRef(), "_backpackPanel");
        _ghost = Need(_ghostRef(), "_dragGhost");
        _sale = Need(_saleRef(), "_saleBackdrop");
        _cellBtn = Need(_cellBtnRef(), "BackpackButtons");
        _cellIcon = Need(_cellIconRef(), "BackpackIcons");
        _cellAmount = Need(_cellAmountRef(), "BackpackAmounts");
        // The three backpack arrays are indexed together, so their lengths must match.
        if (_cellIcon.Length != _cellBtn.Length || _cellAmount.Length != _cellBtn.Length)
            throw new InvalidOperationException("Beyond's backpack arrays changed");
        _goldBorder = _goldBorderRef();
        _backpackTitle = Kit.Others(_backpack.transform, 1, _texts[TBackpack])[0];
        _ghostOwn = Need(_ghost.GetComponent<Image>(), "_dragGhost image");
        // The ghost's skin is its first child, so it draws behind the ghost's own children; Lift
        // shows it only while the overlay is up.
        _ghostSkin = Ui.Stretch(_ghost.transform, "LanlaNia_market_ghost", 0f);
        _ghostSkin.SetAsFirstSibling();
        Ui.Skinned(_ghostSkin, Skin.Box(GhostSprite, GhostSprite, Styles.SlotHasHover, Styles.SlotHasHover.Pad),
            Styles.SlotHasHover.Pad, false);
        _ghostSkin.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds the backpack card, sell blocker, drop target and sale dialog; cells are created later
    /// by TickSell.
    /// </summary>
    private static void BuildSell(RectTransform panel)
    {
        _backpackCard = Card("backpack", _backpack);
        _backpackTitleUi = At(_backpackCard, _backpackTitle, TextStyle.SemiBold(22f, Palette.Gold, 0f),
            TextAlignmentOptions.MidlineLeft, false);
        Spill(_backpackTitleUi);
        _labels[TBackpack] = At(_backpackCard, _texts[TBackpack],
            new TextStyle(Fonts.Italic, 15f, Palette.Ash, 0f, false), TextAlignmentOptions.MidlineLeft, false);
        _backpackCard.gameObject.SetActive(false);
        // Cells are created over several ticks; a side of zero forces the first TickSell to set
        // the real size.
        _cells = new List<Cell>(_cellBtn.Length);
        _cellSide = 0;
        _labels[TBlocker] = At(_detailsCard, _texts[TBlocker], TextStyle.Body(15f, Palette.Ash),
            TextAlignmentOptions.TopLeft, true);
        Auto(_labels[TBlocker], 13f, 16f);
        // A transparent raycast target makes the details card catch drops, which DropRelay passes
        // to upstream's details panel.
        Ui.Img(_detailsCard, null, Palette.Clear).raycastTarget = true;
        _detailsCard.gameObject.AddComponent<DropRelay>().To = _details;
        // The backpack card and sell blocker join the pairs, so they follow upstream's rects.
        var pairs = new Pair[_pairs.Length + 2];
        _pairs.CopyTo(pairs, 0);
        pairs[_pairs.Length] = new Pair
            { Ours = _backpackCard, Theirs = (RectTransform)_backpack.transform, Size = true };
        pairs[_pairs.Length + 1] = new Pair
            { Ours = _labels[TBlocker].rectTransform, Theirs = _texts[TBlocker].rectTransform, Size = true };
        _pairs = pairs;

        _saleShield = Ui.Stretch(panel, "sale", 0f);
        Ui.Img(_saleShield, null, Palette.Shade(SaleShade)).raycastTarget = true;
        // The sale card takes the rect of the prompt text's parent, upstream's sale box.
        var src = (RectTransform)_texts[TSalePrompt].transform.parent;
        RectTransform card = Ui.TL(_saleShield, "card", src.anchoredPosition.x, -src.anchoredPosition.y,
            src.sizeDelta.x, src.sizeDelta.y);
        var mid = new Vector2(0.5f, 0.5f);
        // Moves the pivot to the centre without moving the card. Example: pivot (0, 1) and size
        // (600, 300) shift the position by (300, -150); the 0.75 scale then shrinks it around its
        // centre.
        card.anchoredPosition += Vector2.Scale(mid - card.pivot, card.sizeDelta);
        card.pivot = mid;
        card.localScale = new Vector3(SaleScale, SaleScale, 1f);
        Ui.Panel(card, Skin.Sliced(PanelSprite, SaleBox, -1), SaleBox, true);
        _labels[TSalePrompt] = At(card, _texts[TSalePrompt], TextStyle.SemiBold(22f, Palette.Gold, 0f),
            TextAlignmentOptions.TopLeft, false);
        _labels[TSaleItem] = At(card, _texts[TSaleItem], TextStyle.Body(19f, Palette.Parchment),
            TextAlignmentOptions.TopLeft, true);
        _labels[TSaleAmount] = At(card, _texts[TSaleAmount], TextStyle.Bold(26f, Palette.Gold),
            TextAlignmentOptions.TopLeft, false);
        // Confirm uses the light style and cancel the dark one, each at upstream's rect.
        for (int i = BConfirmSale; i <= BCancelSale; i++)
        {
            var b = (RectTransform)_btnSrc[i].transform;
            Gold(card, i, b.anchoredPosition.x, -b.anchoredPosition.y, b.sizeDelta.x,
                Mathf.RoundToInt(b.sizeDelta.y), i != BConfirmSale);
        }
        _saleShield.gameObject.SetActive(false);
    }

    private static void TickSell()
    {
        bool sale = SaleUp();
        Show(_saleShield, sale);
        if (sale)
        {
            // The shade stays second to last and the close button last, so the dialog's close
            // control stays clickable above the shade.
            int last = _saleShield.parent.childCount - 1;
            if (_saleShield.GetSiblingIndex() != last - 1 || _dlg.Close.Root.GetSiblingIndex() != last)
            {
                _saleShield.SetAsLastSibling();
                _dlg.Close.Root.SetAsLastSibling();
            }
        }
        // Upstream's built count is capped to the button bank; zero means nothing to mirror yet.
        int built = Mathf.Min(_builtRef(), _cellBtn.Length);
        if (built == 0) return;
        // Cell side comes from the first upstream cell; when it changes every slot is destroyed
        // and rebuilt at the new size.
        int side = Mathf.RoundToInt(
            ((RectTransform)Need(_cellBtn[0], "BackpackButtons entry").transform).sizeDelta.x);
        if (side != _cellSide)
        {
            foreach (Cell cell in _cells)
                if (cell.Slot.Root) Object.Destroy(cell.Slot.Root.gameObject);
            _cells.Clear();
            _cellSide = side;
        }
        // At most CellsPerFrame cells per tick. Example: 40 built cells take three ticks, 16 + 16
        // + 8.
        for (int i = 0; i < CellsPerFrame && _cells.Count < built; i++)
            _cells.Add(NewCell(_cells.Count));
    }

    /// <summary>
    /// Makes the slot for upstream cell i; it starts hidden until RefreshSell shows it.
    /// </summary>
    private static Cell NewCell(int i)
    {
        Button src = Need(_cellBtn[i], "BackpackButtons entry");
        var rt = (RectTransform)src.transform;
        var cell = new Cell
        {
            Src = src,
            Icon = Need(_cellIcon[i], "BackpackIcons entry"),
            Amount = Need(_cellAmount[i], "BackpackAmounts entry"),
        };
        // The frame graphic of upstream's button visual is kept, because its colour tells whether
        // the cell is selected.
        cell.Frame = Need(_frameRef(Need(src.GetComponent(_visualType), "backpack cell visual")),
            "backpack cell frame");
        // Icon size is CellIcon times the side. Example: side 64 gives RoundToInt(44.8) = 45.
        Slot slot = cell.Slot = new Slot(_backpackCard, "cell" + i, rt.anchoredPosition.x, -rt.anchoredPosition.y,
            _cellSide, Mathf.RoundToInt(CellIcon * _cellSide), null, false);
        // A transparent raycast image lets the whole slot receive pointer events for the relay.
        Ui.Img(slot.Root, null, Palette.Clear).raycastTarget = true;
        TextStyle style = TextStyles.SlotCount;
        cell.Count = Ui.LabelBottom(slot.Root, "cnt", style, 1f, -5f, 3f + style.BaselineFromBottom(1f),
            _cellSide, TextAlignmentOptions.BottomRight);
        cell.Count.raycastTarget = false;
        var relay = slot.Root.gameObject.AddComponent<CellRelay>();
        relay.To = src.gameObject;
        // Hover also tracks the cell under the pointer for HoverIcon; leaving clears it only if it
        // is still this cell.
        relay.Hover = on =>
        {
            slot.SetHover(on);
            if (on) _hoverCell = cell;
            else if (_hoverCell == cell) _hoverCell = null;
        };
        slot.Root.gameObject.SetActive(false);
        _next = 0f;
        return cell;
    }

    /// <summary>
    /// Copies each active upstream cell into its slot; cells not yet built by TickSell are simply
    /// not drawn.
    /// </summary>
    private static void RefreshSell()
    {
        bool on = _backpack.activeSelf;
        Show(_backpackCard, on);
        if (!on) return;
        Kit.Copy(_backpackTitleUi, _backpackTitle);
        foreach (Cell cell in _cells)
        {
            bool shown = cell.Src.gameObject.activeSelf;
            Show(cell.Slot.Root, shown);
            if (!shown)
            {
                cell.Slot.SetHover(false);
                continue;
            }
            Vector2 at = ((RectTransform)cell.Src.transform).anchoredPosition;
            if (cell.Slot.Root.anchoredPosition != at) cell.Slot.Root.anchoredPosition = at;
            Sprite sprite = cell.Icon.sprite;
            bool enabled = cell.Icon.enabled;
            // Selection is read as the frame colour being exactly upstream's GoldBorder colour.
            bool selected = cell.Frame.color == _goldBorder;
            // The icon is redrawn only when sprite, visibility or selection changed, or on the
            // first pass.
            if (!cell.Drawn || sprite != cell.Sprite || enabled != cell.Enabled || selected != cell.Selected)
            {
                cell.Drawn = true;
                cell.Sprite = sprite;
                cell.Enabled = enabled;
                cell.Selected = selected;
                if (enabled) cell.Slot.SetIcon(sprite, selected);
                else cell.Slot.Clear();
            }
            // Tint and count are copied on every refresh, since they change without the sprite
            // changing.
            cell.Slot.SetTint(cell.Icon.color);
            Kit.Copy(cell.Count, cell.Amount);
            Show(cell.Count, cell.Amount.gameObject.activeSelf);
        }
    }

    private static readonly Color CardFill = new Color(0f, 0f, 0f, 0.2f);
    private static readonly Color CardLine = Palette.Rgba(214, 178, 110, 0.08f);

    private static readonly Color TabHover = Color.Lerp(Palette.Linen, Palette.Gold, 0.55f);

    private static InputField _sellPrice;
    private static GameObject _backpack;
    private static GameObject _ghost;
    private static GameObject _sale;
    private static Image _ghostOwn;
    private static RectTransform _ghostSkin;
    private static Text _backpackTitle;
    private static Button[] _cellBtn;
    private static Image[] _cellIcon;
    private static Cell _hoverCell;
    private static Text[] _cellAmount;
    private static RectTransform _backpackCard;
    private static RectTransform _saleShield;
    private static TextMeshProUGUI _backpackTitleUi;
    private static List<Cell> _cells;
    private static int _cellSide;

    /// <summary>
    /// Order must match the T constants above; Read fetches and checks them by this order.
    /// </summary>
    private static readonly string[] TextFields = { "_status", "_currency", "_empty", "_name",
        "_selectedKind", "_description", "_detailsPageLabel", "_priceLabel", "_price",
        "_priceHelp", "_page", "_checked", "_availability", "_querySummary", "_backpackStatus",
        "_sellBlocker", "_salePrompt", "_saleItem", "_saleAmount" };
    /// <summary>
    /// Order must match the B constants above.
    /// </summary>
    private static readonly string[] ButtonFields = { "_close", "_detailsPrevious", "_detailsNext",
        "_action", "_previous", "_next", "_refresh", "_signIn", "_cancelSignIn", "_rarity",
        "_type", "_sort", "_apply", "_clear", "_confirmSale", "_cancelSale" };
    /// <summary>
    /// Column order of the result rows: the first uses the name style, the last is right-aligned.
    /// </summary>
    private static readonly string[] RowTextFields = { "RowNames", "RowRarities", "RowTypes",
        "RowLevels", "RowPrices" };

    /// <summary>
    /// One cache per card, reused and mutated by Damage, so ItemCard compares their fields as well
    /// as the reference.
    /// </summary>
    private static readonly CardDamage _selDamage = new CardDamage();
    private static readonly CardDamage _hoverDamage = new CardDamage();

    /// <summary>
    /// Per-channel tokens for row labels, parallel to DamageNames; the empty entries at 4 and 5 are
    /// never shown.
    /// </summary>
    private static readonly string[] DamageTokens = { "$inventory_damage", "$inventory_blunt",
        "$inventory_slash", "$inventory_pierce", "", "", "$inventory_fire", "$inventory_frost",
        "$inventory_lightning", "$inventory_poison", "$inventory_spirit" };
    /// <summary>
    /// English keys passed to BeyondPersonal.Text to rebuild upstream's damage lines for the match
    /// in Damage.
    /// </summary>
    private static readonly string[] DamageNames = { "Damage", "Blunt", "Slash", "Pierce", "Chop",
        "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

    /// <summary>
    /// Delegates built once so TickPostfix passes the same instances each call.
    /// </summary>
    private static readonly Action TickStored = Tick;
    private static readonly Action CleanupStored = Cleanup;

    private static readonly BoxStyle Backing = new BoxStyle(BoxRadius, Palette.Rgba(29, 24, 21, 1f),
        Palette.Rgba(19, 15, 12, 1f), Palette.Clear, 1f);
    private static readonly BoxStyle SaleBox = new BoxStyle(BoxRadius, Palette.Rgba(29, 24, 21, 1f),
            Palette.Rgba(19, 15, 12, 1f), Palette.Rgba(217, 183, 109, 0.45f), 1f)
        .With(new[] { Shadow.Drop(0f, 18f, 50f, Palette.Black55) });

    /// <summary>
    /// Damage state for one card: Key, Language and Source are the cache keys, Stripped is the
    /// cached description, and Labels, Tints and Values are parallel rows; a null Total means no
    /// block.
    /// </summary>
    private sealed class CardDamage
    {
        internal object Key;
        internal int Language;
        internal string Total;
        internal string Note;
        internal string Source;
        internal string Stripped;
        internal readonly List<string> Labels = new List<string>();
        internal readonly List<Color> Tints = new List<Color>();
        internal readonly List<string> Values = new List<string>();
    }

    /// A tooltip-style item card: title, optional subtitle and icon, Beyond's damage as labelled
    /// rows, then the description lines and a note.
    private sealed class ItemCard
    {
        /// <summary>
        /// Card layout constants in unscaled units; the root is scaled by CardText times the fit.
        /// </summary>
        private const float PadX = 14f;
        private const float PadY = 12f;
        private const float Gap = 7f;
        private const float IconBox = 52f;
        private const float IconGap = 12f;

        internal readonly RectTransform Root;
        /// <summary>
        /// Target width in scaled units; Set divides by CardText to lay out in unscaled units.
        /// </summary>
        internal float Width;
        private readonly TextMeshProUGUI _title;
        private readonly TextMeshProUGUI _sub;
        private readonly RectTransform _sep;
        private RectTransform _iconBox;
        private Image _icon;
        /// <summary>
        /// Last laid-out height in unscaled units; Set returns it times CardText.
        /// </summary>
        private float _height;
        private string _lastTitle;
        private string _lastSub;
        private string _lastDesc;
        private Color _lastColor;
        private Sprite _lastIcon;
        private readonly TextMeshProUGUI _head;
        private readonly TextMeshProUGUI _note;
        private readonly RectTransform _headLine;
        private CardDamage _lastDamage;
        private object _lastKey;
        private string _lastTotal;
        private string _lastNote;
        private int _lastLang;
        private readonly List<TextMeshProUGUI> _rows = new List<TextMeshProUGUI>();
        /// <summary>
        /// Start at -1 so the first Fit and Set calls never match the cache.
        /// </summary>
        private float _fit = -1f;
        private float _lastWidth = -1f;
        private readonly List<TextMeshProUGUI> _dmgLabels = new List<TextMeshProUGUI>();
        private readonly List<TextMeshProUGUI> _dmgValues = new List<TextMeshProUGUI>();

        internal ItemCard(RectTransform parent, string name, float width)
        {
            Width = width;
            // Root width is given unscaled. Example: 448 / 1.2 is about 373.3, drawn back at 448
            // by the 1.2 scale.
            Root = Ui.TL(parent, name, 0f, 0f, width / CardText, 0f);
            Ui.Panel(Root, Skin.Sliced(PanelSprite, Frame, -1), Frame, true);
            _title = Label("t", TextStyles.TipTitle);
            _sub = Label("s", TextStyles.TipSub);
            _sep = Ui.TL(Root, "sep", PadX, 0f, 0f, 1f);
            Ui.Img(_sep, null, HeadLine);
            TextStyle style = TextStyles.CardLabel;
            _head = Label("dh", style);
            _head.textWrappingMode = TextWrappingModes.NoWrap;
            // The underline is a child of the damage heading and is placed a fixed distance below
            // the heading's baseline.
            _headLine = Ui.TL(_head.rectTransform, "line", 0f, 0f, 10f, 1f);
            Ui.Img(_headLine, null, Palette.Rgba(217, 183, 109, 0.32f));
            _headLine.anchoredPosition = new Vector2(0f,
                -Mathf.Round(style.Size * 1.3f + 1f - style.Baseline(1.3f) + style.Asc * style.Size));
            Show(_head, false);
            _note = Label("dn", TextStyles.TipSmall);
            _note.alignment = TextAlignmentOptions.Top;
            _note.fontStyle = FontStyles.Italic;
            Show(_note, false);
            // Applies the base scale, CardText times 1.
            Fit(1f);
        }

        /// <summary>
        /// Labels start with rich text off, so markup characters in item text draw as written;
        /// description rows turn it back on.
        /// </summary>
        private TextMeshProUGUI Label(string name, TextStyle style)
        {
            TextMeshProUGUI t = Ui.Text(Ui.TL(Root, name, PadX, 0f, 0f, 0f), style, TextAlignmentOptions.TopLeft);
            t.richText = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            return t;
        }

        /// <summary>
        /// Sets the root scale to CardText times f, only when f changes.
        /// </summary>
        internal void Fit(float f)
        {
            if (f == _fit) return;
            _fit = f;
            Root.localScale = new Vector3(CardText * f, CardText * f, 1f);
        }

        /// Lays the card out and returns its drawn height.
        internal float Set(string title, Color titleColor, string sub, string description, Sprite icon,
            CardDamage damage)
        {
            // Returns the last height when nothing changed; the damage fields are compared as well
            // because the same CardDamage object is reused with new contents.
            if (title == _lastTitle && titleColor == _lastColor && sub == _lastSub && description == _lastDesc &&
                icon == _lastIcon && Width == _lastWidth && damage == _lastDamage &&
                (damage == null || (damage.Key == _lastKey && damage.Language == _lastLang &&
                                    damage.Total == _lastTotal && damage.Note == _lastNote)))
                return _height * CardText;
            _lastTitle = title;
            _lastColor = titleColor;
            _lastSub = sub;
            _lastDesc = description;
            _lastIcon = icon;
            _lastWidth = Width;
            _lastDamage = damage;
            _lastKey = damage?.Key;
            _lastTotal = damage?.Total;
            _lastNote = damage?.Note;
            _lastLang = damage != null ? damage.Language : 0;

            // Layout runs in unscaled units from the top, with y growing downward.
            float width = Width / CardText;
            float inner = width - PadX * 2f;
            bool hasIcon = icon != null;
            // With an icon, title and subtitle move right of it. Example: 14 + 52 + 12 = 78, and
            // their width shrinks by 64.
            float textX = hasIcon ? PadX + IconBox + IconGap : PadX;
            float textW = hasIcon ? inner - IconBox - IconGap : inner;
            float y = PadY;
            Icon(icon);
            _title.color = titleColor;
            y += Put(_title, TextStyles.TipTitle, title ?? "", textX, y, textW, 1.1f);
            bool hasSub = !string.IsNullOrEmpty(sub);
            Show(_sub, hasSub);
            if (hasSub) y += Gap + Put(_sub, TextStyles.TipSub, sub, textX, y + Gap, textW, 1.3f);
            // Content below the header starts no higher than the icon's bottom, 12 + 52 = 64.
            if (hasIcon) y = Mathf.Max(y, PadY + IconBox);

            int rows = 0;
            // The damage block shows only when Damage found at least one channel and set Total.
            bool hasDamage = damage != null && damage.Total != null;
            Show(_head, hasDamage);
            if (hasDamage)
            {
                TextStyle style = TextStyles.CardLabel;
                y += Gap;
                _head.text = Loc.Damage.ToUpperInvariant();
                _head.rectTransform.anchoredPosition =
                    new Vector2(PadX, -(y + style.Baseline(1.3f) - style.Asc * style.Size));
                _head.rectTransform.sizeDelta = new Vector2(inner, style.Size * 2f);
                _headLine.sizeDelta = new Vector2(inner, 1.5f);
                y += style.Size * 1.3f + 3f;
                // The first row is the total, labelled with localised words, "Total" followed by
                // the lower-cased damage word.
                string total = Valheiman.Api.Texts.Get("ui.item.total", "Total") + " " +
                               Kit.Clean(Valheiman.Api.Texts.Get("ui.item.damage", "DAMAGE")).ToLowerInvariant();
                y += Gap + DamageRow(rows++, total, TextStyles.TipRow.Color, damage.Total, y + Gap, inner);
                for (int i = 0; i < damage.Labels.Count; i++)
                    y += Gap + DamageRow(rows++, damage.Labels[i], damage.Tints[i], damage.Values[i], y + Gap, inner);
            }
            // Pooled damage rows beyond those used are hidden, not destroyed.
            for (int i = rows; i < _dmgLabels.Count; i++)
            {
                Show(_dmgLabels[i], false);
                Show(_dmgValues[i], false);
            }

            // A pale title colour would make affix lines hard to tell apart, so those use the
            // magic colour instead.
            Color affix = ItemPaint.Pale(titleColor) ? ItemPaint.Magic : titleColor;
            int lines = 0;
            foreach (string line in (description ?? "").Split('\n'))
            {
                if (line.Length == 0) continue;
                // The separator goes above the first non-empty description line only.
                if (lines == 0)
                {
                    y += Gap;
                    _sep.anchoredPosition = new Vector2(PadX, -y);
                    _sep.sizeDelta = new Vector2(inner, 1f);
                    y += 4.5f;
                }
                TextMeshProUGUI row = Row(lines++);
                Show(row, true);
                // Angle brackets become full-width look-alikes, so item text cannot form tags in
                // rows that have rich text on.
                string text = line.Replace('<', '＜').Replace('>', '＞');
                row.color = TextStyles.TipRow.Color;
                // A line with ": " after its first character is split. Example: "Weight: 2.5"
                // keeps "Weight: " plain and colours "2.5" with the value colour.
                int colon = text.IndexOf(": ", StringComparison.Ordinal);
                // Affix lines start with an optional sign and a digit, or end with a tier tag like
                // [T3]; they take the affix colour whole.
                if (AffixLine.IsMatch(line))
                    row.color = affix;
                else if (colon > 0)
                    text = text.Substring(0, colon + 2) + ValueTag + text.Substring(colon + 2) + "</color>";
                y += Gap + Put(row, TextStyles.TipRow, text, PadX, y + Gap, inner, 1.3f);
            }
            Show(_sep, lines > 0);
            // Pooled description rows beyond those used are hidden.
            for (int i = lines; i < _rows.Count; i++) Show(_rows[i], false);

            bool hasNote = damage?.Note != null;
            Show(_note, hasNote);
            if (hasNote) y += Gap + Put(_note, TextStyles.TipSmall, damage.Note, PadX, y + Gap, inner, 1.3f);
            _height = y + PadY;
            Root.sizeDelta = new Vector2(width, _height);
            return _height * CardText;
        }

        /// <summary>
        /// Grows the row pool up to index i and returns that row.
        /// </summary>
        private TextMeshProUGUI Row(int i)
        {
            while (_rows.Count <= i)
            {
                TextMeshProUGUI row = Label("r" + _rows.Count, TextStyles.TipRow);
                row.richText = true;
                _rows.Add(row);
            }
            return _rows[i];
        }

        /// <summary>
        /// Lays out one damage row and returns its line height; the value is right-aligned over the
        /// full width, and the label is narrowed so its ellipsis stops short of the value.
        /// </summary>
        private float DamageRow(int i, string label, Color tint, string value, float y, float w)
        {
            while (_dmgLabels.Count <= i)
            {
                TextMeshProUGUI l = Label("dl" + _dmgLabels.Count, TextStyles.TipRow);
                l.textWrappingMode = TextWrappingModes.NoWrap;
                l.overflowMode = TextOverflowModes.Ellipsis;
                TextMeshProUGUI v = Label("dv" + _dmgValues.Count, TextStyles.TipValue);
                v.textWrappingMode = TextWrappingModes.NoWrap;
                v.alignment = TextAlignmentOptions.TopRight;
                _dmgLabels.Add(l);
                _dmgValues.Add(v);
            }
            TextStyle labelStyle = TextStyles.TipRow;
            TextStyle valueStyle = TextStyles.TipValue;
            TextMeshProUGUI labelUi = _dmgLabels[i];
            TextMeshProUGUI valueUi = _dmgValues[i];
            Show(labelUi, true);
            Show(valueUi, true);
            float baseline = y + labelStyle.Baseline(1.3f);
            valueUi.text = value;
            valueUi.rectTransform.anchoredPosition =
                new Vector2(PadX, -(baseline - valueStyle.Asc * valueStyle.Size));
            valueUi.rectTransform.sizeDelta = new Vector2(w, valueStyle.Size * 2f);
            labelUi.text = label;
            labelUi.color = tint;
            labelUi.rectTransform.anchoredPosition =
                new Vector2(PadX, -(baseline - labelStyle.Asc * labelStyle.Size));
            // Example: width 345 and a value 30 wide give the label 345 - 30 - 8 = 307.
            labelUi.rectTransform.sizeDelta =
                new Vector2(Mathf.Max(0f, w - Ui.Measure(valueUi, value).x - 8f), labelStyle.Size * 2f);
            return labelStyle.Size * 1.3f;
        }

        /// <summary>
        /// Places text so its first baseline sits at y plus the style's baseline, measures its
        /// wrapped height, and returns at least one line height.
        /// </summary>
        private static float Put(TextMeshProUGUI t, TextStyle s, string text, float x, float y, float w, float lineH)
        {
            t.text = text;
            t.rectTransform.anchoredPosition = new Vector2(x, -(y + s.Baseline(lineH) - s.Asc * s.Size));
            float h = Ui.Measure(t, text, w, 0f).y;
            t.rectTransform.sizeDelta = new Vector2(w, h + 4f);
            return Mathf.Max(h, s.Size * lineH);
        }

        /// <summary>
        /// Hides the icon box when there is no icon; the box is created on first use and reused
        /// after.
        /// </summary>
        private void Icon(Sprite icon)
        {
            if (icon == null)
            {
                if (_iconBox) Show(_iconBox, false);
                return;
            }
            if (!_iconBox)
            {
                _iconBox = Ui.TL(Root, "ib", PadX, PadY, IconBox, IconBox);
                Ui.Skinned(_iconBox, Skin.Box(52, 52, Styles.ReqSlot, -1), Styles.ReqSlot.Pad, false);
                _icon = Ui.Icon(_iconBox, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 38f);
                _icon.preserveAspect = true;
            }
            Show(_iconBox, true);
            _icon.sprite = icon;
        }

        private static readonly BoxStyle Frame = new BoxStyle(8f, Palette.Rgba(18, 14, 11, 0.97f),
                Palette.Brass50, 1f)
            .With(new[]
            {
                Shadow.Drop(0f, 14f, 40f, Palette.Black60),
                new Shadow(0f, 0f, 0f, 1f, Palette.Black60, true),
            });

        private static readonly Color HeadLine = Palette.Rgba(217, 183, 109, 0.22f);

        private static readonly string ValueTag =
            "<color=#" + ColorUtility.ToHtmlStringRGB(TextStyles.TipValue.Color) + ">";

        /// <summary>
        /// Matches lines that begin with an optional sign and a digit, or end with a bracketed tier
        /// such as [T2].
        /// </summary>
        private static readonly Regex AffixLine = new Regex("^[+\\-−]?\\d|\\[T\\d+\\]$", RegexOptions.Compiled);
    }

    /// <summary>
    /// One upstream object raised above the overlay: Own is its image faded to transparent, with
    /// Saved holding its colour; Node is the skin shown behind it.
    /// </summary>
    private sealed class Lifted
    {
        internal GameObject Go;
        internal int Order;
        internal bool Hover;
        internal Image Own;
        internal FieldSkin Field;
        internal RectTransform Node;
        internal Canvas Canvas;
        internal CanvasGroup Group;
        internal Color Saved;
    }

    /// Passes pointer enter and exit on to Beyond's own control and reports them.
    private class HoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal GameObject To;
        internal Action<bool> Hover;

        public void OnPointerEnter(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.pointerEnterHandler);
            Hover?.Invoke(true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.pointerExitHandler);
            Hover?.Invoke(false);
        }
    }

    /// Skins one of Beyond's input fields while the window is up and gives its colours back after.
    private sealed class FieldSkin
    {
        private readonly InputField _input;
        private readonly Color _ink;
        private RectTransform _node;
        private Image _box;
        private Graphic[] _hidden;
        private Color[] _saved;
        private Color _text;
        private Color _hint;
        private Color _selection;
        private bool _on;

        /// <summary>
        /// Holds only the field and its text colour; the skin node is made on the first Set(true).
        /// </summary>
        internal FieldSkin(InputField input, Color ink)
        {
            _input = input;
            _ink = ink;
        }

        /// <summary>
        /// Takes or gives back the look only when on changes; while on, the skin tracks focus and
        /// interactability every frame.
        /// </summary>
        internal void Set(bool on)
        {
            if (!_input) return;
            if (on != _on)
            {
                _on = on;
                if (on) Take();
                else Give();
            }
            if (!on) return;
            // The skin is kept as first child so it draws behind the field's text.
            if (_node.GetSiblingIndex() != 0) _node.SetAsFirstSibling();
            Sprite sprite = _input.isFocused ? _fieldOn : _fieldOff;
            if (_box.sprite != sprite) _box.sprite = sprite;
            // A non-interactable field's skin draws at 45% alpha.
            Color tint = _input.interactable ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            if (_box.color != tint) _box.color = tint;
        }

        /// <summary>
        /// Hides every graphic of the field except its text and placeholder by zeroing alpha,
        /// saving each colour first.
        /// </summary>
        private void Take()
        {
            if (!_node)
            {
                var hidden = new List<Graphic>();
                foreach (Graphic g in _input.GetComponentsInChildren<Graphic>(true))
                    if (g != _input.textComponent && g != _input.placeholder)
                        hidden.Add(g);
                _hidden = hidden.ToArray();
                _saved = new Color[_hidden.Length];
                _node = Ui.Stretch(_input.transform, "LanlaNia_market_field", 0f);
                _box = Ui.Skinned(_node, _fieldOff, Styles.SearchFocus.Pad, true);
                Canvas canvas = _input.GetComponentInParent<Canvas>();
                // Scales the sliced sprite by the root canvas's reference pixels per unit over
                // Skin.Ppu, so its borders keep their size on that canvas.
                _box.pixelsPerUnitMultiplier = canvas ? canvas.rootCanvas.referencePixelsPerUnit / Skin.Ppu : 1f;
            }
            _node.gameObject.SetActive(true);
            for (int i = 0; i < _hidden.Length; i++)
            {
                if (!_hidden[i]) continue;
                Color c = _saved[i] = _hidden[i].color;
                _hidden[i].color = new Color(c.r, c.g, c.b, 0f);
            }
            Text text = _input.textComponent;
            if (text)
            {
                _text = text.color;
                text.color = _ink;
            }
            Graphic hint = _input.placeholder;
            if (hint)
            {
                _hint = hint.color;
                hint.color = Palette.Ash;
            }
            _selection = _input.selectionColor;
            _input.selectionColor = Palette.Brass30;
        }

        /// <summary>
        /// Restores every saved colour; fields never taken have no saved state and only the node,
        /// if any, is hidden.
        /// </summary>
        private void Give()
        {
            if (_node) _node.gameObject.SetActive(false);
            if (_hidden == null) return;
            for (int i = 0; i < _hidden.Length; i++)
                if (_hidden[i]) _hidden[i].color = _saved[i];
            if (_input.textComponent) _input.textComponent.color = _text;
            if (_input.placeholder) _input.placeholder.color = _hint;
            _input.selectionColor = _selection;
        }
    }

    /// <summary>
    /// Mirrors one upstream backpack cell; Sprite, Enabled and Selected are the last drawn values,
    /// and Drawn false forces the first draw.
    /// </summary>
    private sealed class Cell
    {
        internal Button Src;
        internal Image Icon;
        internal Text Amount;
        internal Graphic Frame;
        internal Slot Slot;
        internal TextMeshProUGUI Count;
        internal Sprite Sprite;
        internal bool Drawn;
        internal bool Enabled;
        internal bool Selected;
    }

    /// Passes presses, clicks and drags on a backpack cell on to Beyond's own cell.
    private sealed class CellRelay : HoverRelay, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// Each pointer event on the slot is executed on upstream's cell.
        /// </summary>
        public void OnPointerDown(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.pointerDownHandler);
        }

        public void OnPointerUp(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.pointerUpHandler);
        }

        public void OnPointerClick(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.pointerClickHandler);
        }

        public void OnBeginDrag(PointerEventData data)
        {
            // When upstream's cell takes the drag, it becomes the drag target, so later drag and
            // drop events go to it directly.
            if (To && ExecuteEvents.Execute(To, data, ExecuteEvents.beginDragHandler))
                data.pointerDrag = To;
        }

        public void OnDrag(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.dragHandler);
        }
    }

    /// <summary>
    /// Passes drops on the details card on to upstream's details panel.
    /// </summary>
    private sealed class DropRelay : MonoBehaviour, IDropHandler
    {
        internal GameObject To;

        public void OnDrop(PointerEventData data)
        {
            if (To) ExecuteEvents.Execute(To, data, ExecuteEvents.dropHandler);
        }
    }

    /// <summary>
    /// Ours copies Theirs' anchored position each frame, and its size too when Size is set.
    /// </summary>
    private struct Pair
    {
        internal RectTransform Ours;
        internal RectTransform Theirs;
        internal bool Size;
    }
}

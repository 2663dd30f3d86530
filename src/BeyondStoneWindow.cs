/*
 * Mirrors a mod's stone menu in a restyled dialog by hooking two methods of the mod's client.
 * Patch resolves every reflected field once. The Tick postfix spots a new menu, Read copies its
 * controls into static arrays, and Build lays the dialog out once. Refresh then copies texts and
 * button states every 0.1 s and rebuilds the choice bands when their state changes. Clicks go back
 * to the source buttons through Press, while the frame postfix scales and places the window. The
 * order is fixed: Patch, then Read, then Build, then Refresh; Forget undoes Read and Build
 * together.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace LanlaNia.PovSkills {
  static class BeyondStoneWindow {
    /// <summary>
    /// CompareRoot is the canvas child that UnderTips keeps above this window.
    /// </summary>
    const string Name = "Beyond Stone TalmeVik window", BeyondGuid = "brom8.beyond", Ns = "Beyond.Plugin.Runtime.", CompareRoot = "LanlaNia_TooltipCompare";
    /// <summary>
    /// W and H are the unscaled window size. Fit scales it to the canvas less Margin, keeps InvGap
    /// from the inventory and EdgeR from the right edge, and never goes below MinScale.
    /// </summary>
    const float W = 1220, H = 920, Margin = 40, EdgeR = 24, InvGap = 32, MinScale = .1f;
    const float LeftW = 800, RightX = 820, RightW = 344, SubY = 0, SubH = 22, SubSpacing = 2, HeadY = 30, HeadH = 26, BossY = 58, BossH = 44;
    const float GridY = 108, BandH = 36, BandPitch = 40, ColGap = 8, BandPadX = 10, BandMin = 15, BandMax = 18, RankMin = 16, RankMax = 18;
    /// <summary>
    /// Choice slots: the 21 floors take 0..20, the early rift 21 and the ten ranks 22..31. So the
    /// four difficulties start at Diff0 = 32 and end at Choices - 1 = 35. Read rejects a menu whose
    /// counts differ.
    /// </summary>
    const int Rows = 7, Cols = 3, Floors = 21, Ranks = 10, RankCols = 5, Diffs = 4, Diff0 = 32, Choices = 36;
    /// <summary>
    /// Three columns share LeftW with two gaps: (800 - 2 * 8) / 3 ≈ 261.33 per band.
    /// </summary>
    const float BandW = (LeftW - (Cols - 1) * ColGap) / Cols;
    const float TitleY = 394, TitleH = 32, GridH = 276, NumberedW = 220, RiftObjY = 40, RiftObjH = 48, RiftSubY = 92, RiftSubH = 24,
                RiftListY = 118, RiftListH = 116, RiftColW = 394, RiftWarmY = 236, RiftWarmH = 40;
    const float CardY = 434, CardH = 218, CostW = 260, CardGap = 12, CardPad = 12, RewardsW = 528, DropW = 246, CardHeadY = 10, CardHeadH = 24,
                CostY = 38, CostH = 28, FundY = 70, FundH = 48, NoteY = 122, NoteH = 48, RewardY = 38, RewardH = 28, HintY = 70, HintH = 22,
                HintMin = 14, HintMax = 16, DropY = 98, DropH = 110, DropMin = 14, DropMax = 17;
    const float BottomY = 664, FeedW = 460, OpenX = 516, OpenW = 284;
    const int ActH = 48, TopBtnH = 36, RiftBtnH = 32;
    const float TopBtnY = 30, ProphW = 220, SetW = 116, RecY = 76, RecH = 288, CardTitleY = 12, CardTitleH = 24, StatusY = 42, StatusH = 116,
                ExplY = 162, ExplH = 40, BankY = 206, BankH = 48, SinceY = 258, SinceH = 20, RiftY = 374, RiftH = 278, ReqY = 36, ReqH = 20,
                EarlyY = 60, RankY = 100, RankPitch = 40, RankW = 60, RankGap = 5, ChoiceY = 178, ChoiceH = 60, RiftBtnY = 240,
                FooterW = 940, FootMin = 14, FootMax = 17;
    const float DiffY = 80, DiffBandY = 110, DiffInfoY = 152, DiffInfoH = 48, DiffH = 132, DiffW = 194, MapY = 212, MapNoteY = 238, MapNoteH = 22,
                SizeY = 268, OpacityY = 312, ValW = 300, StepW = 60, StepGap = 8, MapNote2Y = 356, MapNote2H = 60, DefaultsY = 424, ActBtnW = 300,
                ProgressY = 488, AtlasY = 520, AtlasPitch = 76, ResetY = 596, ChatW = 458.33334f, ReasonX = 324, ReasonH = 56, RecoveryY = 662, DismissY = 694;
    const float ConfW = 600, ConfH = 392, ConfY = 160, ConfPad = 24, ConfHeadY = 20, ConfBodyY = 56, ConfBodyH = 180, ConfNoteY = 242, ConfNoteH = 64,
                ConfBtnW = 240, ConfHalfH = 88, ConfBody2Y = 148;
    const float SubFont = 16, HeadFont = 19, NoteFont = 16, TitleFont = 23, CardHeadFont = 17, CostFont = 21;
    const float RewardFont = 19, StatusFont = 17, SmallFont = 15, BankFont = 18;
    const float Leading = 1.3f, BoxRadius = 10, RefreshEvery = .1f;
    const int BoxSprite = 40, PanelSprite = 64;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft, Mid = TextAlignmentOptions.Top;
    /// <summary>
    /// Each T index is a position in TextFields, and so in _texts and _labels; the constants and
    /// the list must stay in the same order.
    /// </summary>
    const int TBoss = 0, TTitle = 1, TCostHead = 2, TCost = 3, TFunding = 4, TEntry = 5, TReward = 6, THint = 7, TDropL = 8, TDropR = 9, TFeed = 10,
              TStatus = 11, TBank = 12, TSince = 13, TRiftReq = 14, TRiftChoice = 15, TRiftHead = 16, TRiftObj = 17, TRiftDiffHead = 18,
              TRiftBenHead = 19, TRiftDiff = 20, TRiftBen = 21, TRiftWarm = 22, TMapSize = 23, TMapOpacity = 24, TResetReason = 25,
              TDismissReason = 26, TDiffInfo = 27;
    /// <summary>
    /// Indexes 0..16 follow ButtonFields. Read finds 17..19 without a field, so Buttons (20) sizes
    /// _btnSrc and _btnUi past ButtonFields.Length.
    /// </summary>
    const int BOpen = 0, BCancel = 1, BTrader = 2, BProph = 3, BSettings = 4, BRift = 5, BNumbered = 6, BBack = 7, BSizeDown = 8, BSizeUp = 9,
              BOpDown = 10, BOpUp = 11, BReset = 12, BDismissal = 13, BConfirm = 14, BFinal = 15, BDismissConfirm = 16, BDefaults = 17,
              BResetCancel = 18, BDismissCancel = 19, Buttons = 20;
    const int ORift = 0, OReset = 1, OSettings = 2, ODismiss = 3;
    /// <summary>
    /// Indexes into _statics and _staticLabels. Each confirmation owns three slots from its head,
    /// so 15..17 belong to reset and 18..20 to dismissal, which makes Statics 21. STitle feeds the
    /// dialog title, not a label.
    /// </summary>
    const int STitle = 0, SSub = 1, SFoot = 2, SFloors = 3, SRewards = 4, SRecords = 5, SExplain = 6,
              SRifts = 7, SSetHead = 8, SDiffHead = 9, SMap = 10, SMapNote = 11, SMapNote2 = 12, SProgress = 13, SRecovery = 14,
              SResetHead = 15, SDismissHead = 18, Statics = 21;
    const string AtlasCardField = "_atlasResetConfirmation", ChatField = "_chatAvailability";
    /// <summary>
    /// The repeated values 0, 1 and 2 index different arrays: atlas buttons, atlas texts and the
    /// two atlas statics.
    /// </summary>
    const int AReset = 0, AConfirm = 1, ACancel = 2, AReason = 0, ASummary = 1, AStatus = 2, AHead = 0, ABody = 1;
    /// <summary>
    /// Bit flags for a choice: shown, selectable, selected; 0 means hidden.
    /// </summary>
    const int StateOn = 1, StateLit = 2, StateSel = 4;

    static readonly Color CardFill = new Color(0, 0, 0, .2f);
    static readonly Color CardLine = Palette.Rgba(214, 178, 110, .08f);
    /// <summary>
    /// The opaque fill drawn under each confirmation card, below its translucent card skin.
    /// </summary>
    static readonly BoxStyle Backing = new BoxStyle(10, Palette.Rgba(29, 24, 21, 1), Palette.Rgba(19, 15, 12, 1), Palette.Clear, 1);
    static readonly string[] TextFields = { "_bossProgress", "_title", "_costHeading", "_cost", "_funding", "_entryNote", "_reward", "_rewardHint",
      "_dropLeft", "_dropRight", "_feedback", "_status", "_bank", "_since", "_riftRequirements", "_riftChoiceStatus", "_riftSnapshotHeading",
      "_riftObjective", "_riftDifficultyHeading", "_riftBenefitsHeading", "_riftDifficulty", "_riftBenefits", "_riftWarm", "_mapSize",
      "_mapOpacity", "_resetReason", "_dismissalReason", "_difficultyInfo" };
    static readonly string[] ButtonFields = { "_open", "_cancelPreparation", "_trader", "_activeProphecies", "_settingsButton", "_riftSelect",
      "_numberedFloors", "_settingsBack", "_sizeDown", "_sizeUp", "_opacityDown", "_opacityUp", "_reset", "_dismissal", "_confirm",
      "_finalConfirm", "_dismissalConfirm" };
    static readonly string[] OverlayFields = { "_riftSummary", "_confirmation", "_mapSettings", "_dismissalConfirmation" };
    static readonly string[] AtlasButtons = { "_atlasReset", "_atlasResetConfirm", "_atlasResetCancel" };
    static readonly string[] AtlasTexts = { "_atlasResetReason", "_atlasResetSummary", "_atlasResetStatus" };

    /// <summary>
    /// Returns null when the mod isn't loaded or when everything is hooked. Otherwise it returns a
    /// message naming what is missing, and the Tick and shortcut postfixes are not installed.
    /// Reflect.Missing is checked after each batch, so a failed lookup stops before any hook goes
    /// in.
    /// </summary>
    internal static string Patch(Harmony harmony) {
      // A missing mod is not a failure: the window is simply not installed.
      if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
      Reflect.Begin();
      var client = Reflect.Type(Ns + "TrialClient");
      Type pres = Reflect.Type(Ns + "TrialPresentation"), view = Reflect.Type(Ns + "BeyondMenuView"), frame = Reflect.Type(Ns + "MenuChoiceFrame");
      if (Reflect.Missing != null) return Reflect.Missing;
      System.Reflection.MethodInfo tick = Reflect.Method(client, "Tick", Type.EmptyTypes), pressed = Reflect.Method(client, "PollMenuShortcut", Type.EmptyTypes);
      _presentationRef = Reflect.Field<object>(client, "_presentation");
      _menuRef = Reflect.Field<object>(pres, "_menu");
      _closeRef = Reflect.Field<Action>(pres, "_close");
      _panelRef = Reflect.Field<GameObject>(view, "_panel");
      _textRefs = new AccessTools.FieldRef<object, Text>[TextFields.Length];
      for (int i = 0; i < TextFields.Length; i++) _textRefs[i] = Reflect.Field<Text>(view, TextFields[i]);
      _buttonRefs = new AccessTools.FieldRef<object, Button>[ButtonFields.Length];
      for (int i = 0; i < ButtonFields.Length; i++) _buttonRefs[i] = Reflect.Field<Button>(view, ButtonFields[i]);
      _earlyRef = Reflect.Field<Button>(view, "_earlyRift");
      _diffRef = Reflect.Field<Button[]>(view, "_difficultyButtons");
      _shownDiffRef = Reflect.Field<int>(view, "_shownDifficulty");
      _floorsRef = Reflect.Field<Button[]>(view, "_floors");
      _ranksRef = Reflect.Field<Button[]>(view, "_riftRanks");
      _floorFramesRef = Reflect.Field<Component[]>(view, "_floorFrames");
      _rankFramesRef = Reflect.Field<Component[]>(view, "_riftRankFrames");
      _earlyFrameRef = Reflect.Field<Component>(view, "_earlyRiftFrame");
      _overlayRefs = new AccessTools.FieldRef<object, GameObject>[OverlayFields.Length];
      for (int i = 0; i < OverlayFields.Length; i++) _overlayRefs[i] = Reflect.Field<GameObject>(view, OverlayFields[i]);
      _unlocked = Reflect.Field<bool>(frame, "_unlocked");
      _selected = Reflect.Field<bool>(frame, "_selected");
      if (Reflect.Missing != null) return Reflect.Missing;
      // The atlas reset is optional, but only as a whole: a partial set is reported.
      var names = new List<string>();
      // These lookups pass false and may return null; every missing name is collected for the
      // check below.
      _atlasButtonRefs = new AccessTools.FieldRef<object, Button>[AtlasButtons.Length];
      for (int i = 0; i < AtlasButtons.Length; i++) if ((_atlasButtonRefs[i] = Reflect.Field<Button>(view, AtlasButtons[i], false)) == null) names.Add(AtlasButtons[i]);
      _atlasTextRefs = new AccessTools.FieldRef<object, Text>[AtlasTexts.Length];
      for (int i = 0; i < AtlasTexts.Length; i++) if ((_atlasTextRefs[i] = Reflect.Field<Text>(view, AtlasTexts[i], false)) == null) names.Add(AtlasTexts[i]);
      if ((_atlasCardRef = Reflect.Field<GameObject>(view, AtlasCardField, false)) == null) names.Add(AtlasCardField);
      // There are seven names in all. Either none or all of them may be missing. When all are
      // missing, _atlasCardRef stays null and Read turns the atlas off; any partial set fails the
      // patch.
      if (names.Count > 0 && names.Count < AtlasButtons.Length + AtlasTexts.Length + 1) return string.Join(", ", names.ConvertAll(n => view.FullName + "." + n).ToArray()) + " missing (Beyond's Reset Atlas is partial)";
      // The chat button is optional on its own; a null ref turns it off in Read.
      _chatRef = Reflect.Field<Button>(view, ChatField, false);
      // The tooltip hooks read _shown, so they act only while the window is on screen.
      var fault = TooltipHost.BeforeTick(harmony, () => _shown);
      if (fault != null) return fault;
      var table = Reflect.Type("LanlaNia.Mods.EnchantTable.TableView", false);
      _tableOn = table == null ? null : Reflect.Call<Func<bool>>(Reflect.Getter(table, "Active", false), false);
      // Targets aimed at the inventory resolve to this window's canvas while it is shown and no
      // other TalmeVik window is over the inventory; null leaves them alone.
      fault = TooltipHost.AttachTarget(harmony, to => _shown && !TalmeVikOver() && InventoryGui.instance && to == InventoryGui.instance.transform ? _canvas : null);
      if (fault != null) return fault;
      fault = CraftHost.Hook(harmony);
      if (fault != null) return fault;
      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(BeyondStoneWindow), nameof(TickPostfix)));
      harmony.Patch(pressed, postfix: new HarmonyMethod(typeof(BeyondStoneWindow), nameof(FramePostfix)));
      return null;
    }
    /// <summary>
    /// Field accessors filled once by Patch and applied to whichever client, presentation, view or
    /// frame instance is current.
    /// </summary>
    static AccessTools.FieldRef<object, object> _presentationRef, _menuRef;
    static AccessTools.FieldRef<object, Action> _closeRef;
    static AccessTools.FieldRef<object, GameObject> _panelRef;
    static AccessTools.FieldRef<object, Text>[] _textRefs;
    static AccessTools.FieldRef<object, Button>[] _buttonRefs;
    static AccessTools.FieldRef<object, GameObject>[] _overlayRefs;
    static AccessTools.FieldRef<object, Button> _earlyRef;
    static AccessTools.FieldRef<object, Button[]> _floorsRef, _ranksRef, _diffRef;
    static AccessTools.FieldRef<object, int> _shownDiffRef;
    static AccessTools.FieldRef<object, Component[]> _floorFramesRef, _rankFramesRef;
    static AccessTools.FieldRef<object, Component> _earlyFrameRef;
    static AccessTools.FieldRef<object, bool> _unlocked, _selected;
    static AccessTools.FieldRef<object, Button>[] _atlasButtonRefs;
    static AccessTools.FieldRef<object, Text>[] _atlasTextRefs;
    static AccessTools.FieldRef<object, GameObject> _atlasCardRef;
    static AccessTools.FieldRef<object, Button> _chatRef;
    /// <summary>
    /// _view is the menu object Read copied from. Tick compares it by reference to detect a new
    /// menu.
    /// </summary>
    static object _client, _view;
    static GameObject _panel;
    static Action _closeAction;
    /// <summary>
    /// Controls of the original menu, read in Read and valid only until Forget.
    /// </summary>
    static Text[] _texts, _statics, _choiceLabels;
    static Button[] _btnSrc, _choices;
    static Component[] _frames;
    static GameObject[] _overlays;
    static UITooltip[] _tipsSrc;
    static readonly Unseen[] _covers = new Unseen[OverlayFields.Length];
    static bool _atlas;
    static GameObject _atlasCard;
    static Button[] _atlasSrc;
    static Text[] _atlasTexts, _atlasStatics;
    static Unseen _atlasCover;
    static bool _chat;
    static Button _chatSrc;
    static Unseen _beyond;
    /// <summary>
    /// _broken is handed by reference to Plugin.Guard. _shown is true only after a Tick in which
    /// the dialog is shown and the menu is open; the tooltip hooks and Frame read it.
    /// </summary>
    static bool _broken, _shown;
    // Set only when the enchant table is loaded; the type is looked up by name.
    static Func<bool> _tableOn;
    /// <summary>
    /// True while another TalmeVik window is over the inventory: the store, the enchant table when
    /// loaded, or the success view.
    /// </summary>
    static bool TalmeVikOver() { return StoreView.Open || (_tableOn != null && _tableOn()) || (InventoryGuiPatches.Success?.Shown ?? false); }
    /// <summary>
    /// Scratch buffer for GetWorldCorners in Fit, reused on every call.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];
    static Dialog _dlg;
    /// <summary>
    /// The dialog's canvas and the panels Build creates; they live as long as the dialog.
    /// </summary>
    static RectTransform _canvas, _page, _riftView, _settings, _resetCard, _dismissCard, _atlasCardUi;
    static TextMeshProUGUI[] _labels, _staticLabels, _bandText, _atlasLabels, _atlasStaticLabels;
    static GoldButton[] _btnUi, _atlasUi;
    static GoldButton _chatUi;
    static GoldButton[] _diffUi = new GoldButton[Diffs];
    static readonly Tip _tipL = new Tip(), _tipR = new Tip();
    /// <summary>
    /// Last state seen per choice. Build sets every entry to -1, and DropDialog clears the array
    /// with the bands it describes.
    /// </summary>
    static int[] _bandState;
    static Sprite _on, _hover, _plate; static RectTransform[] _bands;
    /// <summary>
    /// Placement of each choice (parent, x, y, width), computed once in Build and reused whenever
    /// the bands are rebuilt.
    /// </summary>
    static RectTransform[] _cParent; static float[] _cX, _cY, _cW;
    static TextStyle _bandStyle, _rankStyle;
    /// <summary>
    /// Last title sent to the dialog; null makes the next Refresh set it.
    /// </summary>
    static string _titleText;
    /// <summary>
    /// Unscaled time before which Refresh returns early; 0 lets the next call run.
    /// </summary>
    static float _next;
    /// <summary>
    /// The client from the latest Tick postfix. The cached TickStored delegate reads it, so no new
    /// closure is made per call.
    /// </summary>
    static object _tickClient;
    static readonly Action TickStored = () => Tick(_tickClient);
    static readonly Action FrameStored = Frame;
    static readonly Action CleanupStored = Cleanup;

    /// <summary>
    /// Both postfixes run their work through Plugin.Guard, passing _broken by reference and
    /// Cleanup.
    /// </summary>
    static void TickPostfix(object __instance) { _tickClient = __instance; Plugin.Guard(ref _broken, Name, TickStored, CleanupStored); }
    static void FramePostfix() { Plugin.Guard(ref _broken, Name, FrameStored, CleanupStored); }
    /// <summary>
    /// Covers crafting while the window sits over the visible inventory, ticks and refits the
    /// dialog, and drops any selection held by the hidden menu. A destroyed root is left for Tick
    /// to discard.
    /// </summary>
    static void Frame() {
      CraftHost.CoverCraft(Name, _shown && _dlg != null && _dlg.Root && InventoryGui.IsVisible());
      if (_dlg == null || !_dlg.Root) return;
      _dlg.Tick();
      if (_dlg.Shown) Fit();
      if (_shown && _panel) ClearSelection();
    }
    static void Tick(object client) {
      // A destroyed Unity object compares equal to null, so a root destroyed elsewhere is caught
      // here; the stale Dialog is dropped and rebuilt on the next open.
      if (_dlg != null && !_dlg.Root) { _dlg.Show(false); _dlg = null; }
      // Another client means another menu; everything read from the old one is dropped.
      if (client != _client) { Forget(); _client = client; }
      var pres = _presentationRef(client); var menu = pres == null ? null : _menuRef(pres);
      // A different menu object, or none, drops the dialog and every cached control; Read then
      // throws through Need if any piece is missing.
      if (!ReferenceEquals(menu, _view)) { Forget(); if (menu != null) Read(menu, pres); }
      // The window follows the menu panel's own active state, and only while the plugin is active
      // and no gamepad is in use; otherwise the original stays visible.
      var open = _panel && _panel.activeSelf && LanlaNia.Plugin.Active && !ZInput.IsGamepadActive();
      // Build runs once per menu and only after Read, since it needs _panel's canvas.
      if (open && _dlg == null) Build();
      if (_dlg != null) _dlg.Show(open);
      if (open) {
        _beyond.Hide(_panel.transform, true);
        // Overlay 0, the rift summary, is not hidden; Refresh reads its active state to switch the
        // rift view.
        for (int i = 1; i < _overlays.Length; i++) _covers[i].Hide(_overlays[i].transform, true);
        if (_atlas) _atlasCover.Hide(_atlasCard.transform, true);
        // Tooltips are attached to this canvas only when no other view is hosting them.
        if (!VneiView.TipHost && !HudRoot.InventoryOpen && !SmelterView.IsOpen && !TalmeVikOver()) Tooltip.Attach(_canvas);
        UnderTips(); Refresh();
      } else Unhide();
      _shown = _dlg != null && _dlg.Shown && open;
    }
    static void Unhide() { CraftHost.CoverCraft(Name, false); _beyond.Restore(); for (int i = 1; i < _covers.Length; i++) _covers[i].Restore(); _atlasCover.Restore(); }
    /// <summary>
    /// Undoes Read and Build but keeps _client.
    /// </summary>
    static void Forget() { Unhide(); DropDialog(); _view = null; _panel = null; }
    static void DropDialog() {
      if (_dlg != null) _dlg.Show(false);
      if (_dlg != null && _dlg.Root) UnityEngine.Object.Destroy(_dlg.Root.gameObject);
      _dlg = null; _bandState = null;
    }
    /// <summary>
    /// Marks the window hidden and restores the menu. The finally hides the dialog even if
    /// restoring throws, and deactivates the root instead of destroying it.
    /// </summary>
    static void Cleanup() { _shown = false; try { Unhide(); } finally { if (_dlg != null) { _dlg.Show(false); if (_dlg.Root) _dlg.Root.gameObject.SetActive(false); } } }
    /// <summary>Our window above Beyond's panel, the compare tooltip above ours.</summary>
    static void UnderTips() {
      int top = _canvas.childCount - 1, mine = _dlg.Root.GetSiblingIndex();
      var c = _canvas.Find(CompareRoot);
      // The compare tooltip caps the target only when it isn't already last.
      if (c && c.GetSiblingIndex() < top) top = c.GetSiblingIndex();
      // If mine sits below the target, moving it shifts the target down one, hence top - 1.
      // Example: compare at 3 and mine at 1 give want 2, leaving mine at 2 and compare at 3. Mine
      // at 4 gives want 3, and compare moves up to 4.
      int want = mine < top ? top - 1 : top;
      if (mine != want) _dlg.Root.SetSiblingIndex(want);
    }
    /// <summary>Scales the window to the canvas and moves it right of the open inventory.</summary>
    static void Fit() {
      var cs = _canvas.rect.size;
      // Largest scale that fits the canvas less Margin on both axes, capped by the HUD scale.
      // Example: a 1920×1080 canvas gives 1880/1220 ≈ 1.54 and 1040/920 ≈ 1.13, so s is at most
      // 1.13.
      float s = Mathf.Min(HudRoot.Scale, Mathf.Min((cs.x - Margin) / W, (cs.y - Margin) / H)), x = 0;
      var iv = InventoryGui.instance;
      if (iv && iv.m_player && InventoryGui.IsVisible()) {
        var ivv = InventoryGuiPatches.View; var ivPanel = ivv != null ? ivv.Panel : null;
        (ivPanel && ivPanel.gameObject.activeInHierarchy ? ivPanel : iv.m_player).GetWorldCorners(Corners);
        // Starts at the canvas's left edge and takes the rightmost corner in canvas space.
        float right = -cs.x / 2;
        foreach (var w in Corners) right = Mathf.Max(right, _canvas.InverseTransformPoint(w).x);
        right += InvGap * s;
        // Shrinks further so the window fits between that edge and EdgeR from the canvas's right,
        // but never below MinScale. Example: on a 1920-wide canvas with right = -200, s = (960 -
        // 24 + 200) / 1220 ≈ 0.93 and x = 936 - 1220 · 0.93 / 2 ≈ 368.
        s = Mathf.Min(s, Mathf.Max(MinScale, (cs.x / 2 - EdgeR - right) / W));
        x = cs.x / 2 - EdgeR - W * s / 2;
      }
      // Scale and x are written only when they differ; y is kept from the current position.
      if (_dlg.Panel.localScale.x != s) _dlg.Panel.localScale = new Vector3(s, s, 1);
      var p = _dlg.Panel.anchoredPosition;
      if (p.x != x) _dlg.Panel.anchoredPosition = new Vector2(x, p.y);
    }
    /// <summary>
    /// Calls the presentation's own close action, read in Read.
    /// </summary>
    static void Close() { if (_closeAction != null) _closeAction(); }
    /// <summary>Fire only a control that would fire natively, then force a same-frame rebuild.</summary>
    static void Press(Button b) {
      // A hidden or non-interactable source is not clicked, matching what the menu's own UI
      // allows.
      if (b && b.gameObject.activeInHierarchy && b.IsInteractable()) b.onClick.Invoke();
      // Clearing _next lets the next Refresh show the click's result at once.
      _next = 0; if (_panel) ClearSelection();
    }
    /// <summary>Clear selection only while a Beyond control owns it.</summary>
    static void ClearSelection() {
      var es = EventSystem.current; var cur = es ? es.currentSelectedGameObject : null;
      // A selection outside the menu's panel, such as this window's own controls, is left in
      // place.
      if (cur && cur.transform.IsChildOf(_panel.transform)) es.SetSelectedGameObject(null);
    }
    /// <summary>
    /// Collects every control of a new menu into the static arrays; a missing or destroyed piece
    /// throws through Need. _view is set last, so after a throw the next Tick still treats this
    /// menu as new.
    /// </summary>
    static void Read(object menu, object pres) {
      _closeAction = Need(_closeRef(pres), "close action");
      _panel = Need(_panelRef(menu), "menu panel");
      _texts = new Text[TextFields.Length];
      for (int i = 0; i < _texts.Length; i++) _texts[i] = Need(_textRefs[i](menu), TextFields[i]);
      // Sized to Buttons; the last three slots are filled further down from the settings and
      // confirmation overlays.
      _btnSrc = new Button[Buttons];
      for (int i = 0; i < ButtonFields.Length; i++) _btnSrc[i] = Need(_buttonRefs[i](menu), ButtonFields[i]);
      _overlays = new GameObject[OverlayFields.Length];
      for (int i = 0; i < _overlays.Length; i++) _overlays[i] = Need(_overlayRefs[i](menu), OverlayFields[i]);
      // Patch leaves _atlasCardRef null only when the whole atlas set is absent.
      _atlas = _atlasCardRef != null;
      if (_atlas) {
        _atlasSrc = new Button[AtlasButtons.Length];
        for (int i = 0; i < _atlasSrc.Length; i++) _atlasSrc[i] = Need(_atlasButtonRefs[i](menu), AtlasButtons[i]);
        _atlasTexts = new Text[AtlasTexts.Length];
        for (int i = 0; i < _atlasTexts.Length; i++) _atlasTexts[i] = Need(_atlasTextRefs[i](menu), AtlasTexts[i]);
        _atlasCard = Need(_atlasCardRef(menu), AtlasCardField);
      }
      _chat = _chatRef != null;
      _chatSrc = _chat ? Need(_chatRef(menu), ChatField) : null;
      var floors = Need(_floorsRef(menu), "floor buttons"); var fframes = Need(_floorFramesRef(menu), "floor frames");
      var ranks = Need(_ranksRef(menu), "rift rank buttons"); var rframes = Need(_rankFramesRef(menu), "rift rank frames");
      var diffs = Need(_diffRef(menu), "difficulty buttons");
      // The fixed slot layout (Diff0, Choices, the grid math in Build) depends on these exact
      // counts.
      if (floors.Length != Floors || fframes.Length != Floors || ranks.Length != Ranks || rframes.Length != Ranks || diffs.Length != Diffs) throw new InvalidOperationException("Beyond's floor, rift rank or difficulty count changed");
      var early = Need(_earlyRef(menu), "early rift button");
      // Choices: the floors, then the early rift, then the rift ranks, then the difficulties.
      _choices = new Button[Choices]; _frames = new Component[Choices]; _choiceLabels = new Text[Choices];
      for (int i = 0; i < Choices; i++) {
        // Index 21 is neither floor, rank nor difficulty, so it takes the early rift.
        bool floor = i < Floors, rank = i > Floors && i < Diff0, dif = i >= Diff0;
        _choices[i] = Need(dif ? diffs[i - Diff0] : floor ? floors[i] : rank ? ranks[i - Floors - 1] : early, "choice button");
        // Difficulties have no frame; Bands reads their selection from the shown difficulty
        // instead.
        _frames[i] = dif ? null : Need(floor ? fframes[i] : rank ? rframes[i - Floors - 1] : _earlyFrameRef(menu), "choice frame");
        // The true argument makes GetComponentInChildren search inactive children too.
        _choiceLabels[i] = Need(_choices[i].GetComponentInChildren<Text>(true), "choice label");
      }
      // Each Kit.Others call takes a root, a count and the controls already known. Its results are
      // assigned by position, so the S indexes rely on the order it returns.
      var s = Kit.Others<Text>(_panel.transform, 3);
      var col = Kit.Others(floors[0].transform.parent, 1, _texts[TBoss], _texts[TTitle], _texts[TFeed]);
      var rcol = Kit.Others(_texts[TReward].transform.parent, 1, _texts[TReward], _texts[THint], _texts[TDropL], _texts[TDropR]);
      var stat = Kit.Others(_texts[TStatus].transform.parent, 2, _texts[TStatus], _texts[TBank], _texts[TSince]);
      var rif = Kit.Others(early.transform.parent, 1, _texts[TRiftReq], _texts[TRiftChoice]);
      var set = _overlays[OSettings].transform; var reset = _overlays[OReset].transform; var dismiss = _overlays[ODismiss].transform;
      // Seven settings texts fill SSetHead through SRecovery (8..14); the atlas reason is passed
      // only when the atlas exists.
      var setTexts = Kit.Others(set, 7, _texts[TMapSize], _texts[TMapOpacity], _texts[TResetReason], _texts[TDismissReason], _texts[TDiffInfo], _atlas ? _atlasTexts[AReason] : null);
      // Three each for the reset and dismissal cards: head, body, note.
      var resetTexts = Kit.Others<Text>(reset, 3);
      var dismissTexts = Kit.Others<Text>(dismiss, 3);
      // Buttons the menu holds in no field of its own.
      _btnSrc[BDefaults] = Kit.Others(set, 1, _btnSrc[BBack], _btnSrc[BSizeDown], _btnSrc[BSizeUp], _btnSrc[BOpDown], _btnSrc[BOpUp], _btnSrc[BReset], _btnSrc[BDismissal],
        diffs[0], diffs[1], diffs[2], diffs[3], _atlas ? _atlasSrc[AReset] : null, _chat ? _chatSrc : null)[0];
      _btnSrc[BResetCancel] = Kit.Others(reset, 1, _btnSrc[BConfirm], _btnSrc[BFinal])[0];
      _btnSrc[BDismissCancel] = Kit.Others(dismiss, 1, _btnSrc[BDismissConfirm])[0];
      _statics = new Text[Statics];
      _statics[STitle] = s[0]; _statics[SSub] = s[1]; _statics[SFoot] = s[2];
      _statics[SFloors] = col[0]; _statics[SRewards] = rcol[0]; _statics[SRecords] = stat[0]; _statics[SExplain] = stat[1]; _statics[SRifts] = rif[0];
      setTexts.CopyTo(_statics, SSetHead); resetTexts.CopyTo(_statics, SResetHead); dismissTexts.CopyTo(_statics, SDismissHead);
      if (_atlas) _atlasStatics = Kit.Others(_atlasCard.transform, 2, _atlasTexts[ASummary], _atlasTexts[AStatus]).ToArray();
      // The two drop lists' game tooltips, which Drop hands to BridgeTips.
      _tipsSrc = new[] { Need(_texts[TDropL].GetComponent<UITooltip>(), "drop list tooltip"), Need(_texts[TDropR].GetComponent<UITooltip>(), "drop list tooltip") };
      // Resetting _next lets the first Refresh after Read run at once.
      _view = menu; _next = 0;
    }
    /// <summary>
    /// A destroyed Unity object compares equal to null through Unity's operator, so `o` is false
    /// and this throws. Values that aren't Unity objects, such as arrays, pass whenever they are
    /// not null.
    /// </summary>
    static T Need<T>(T value, string what) where T : class {
      if (value != null) { var o = value as UnityEngine.Object; if ((object)o == null || o) return value; }
      throw new InvalidOperationException("Beyond's " + what + " is missing");
    }
    /// <summary>
    /// Example: h = 36 and size 18 give (36 - 23.4) / 2 = 6.3, plus the style's baseline at leading
    /// 1.3.
    /// </summary>
    static float Centre(float h, TextStyle style) { return (h - style.Size * Leading) / 2 + style.Baseline(Leading); }
    /// <summary>
    /// Layout y counts down from the parent's top. Wrapped text starts at the top and fills w by h;
    /// a single line is centred in h.
    /// </summary>
    static TextMeshProUGUI Put(RectTransform parent, string name, TextStyle style, float x, float y, float w, float h, bool wrap, TextAlignmentOptions align = Left) {
      var t = Ui.Label(parent, name, style, 0, x, y + (wrap ? style.Baseline(Leading) : Centre(h, style)), w, align);
      if (wrap) { t.textWrappingMode = TextWrappingModes.Normal; t.rectTransform.sizeDelta = new Vector2(w, h); }
      else Kit.OneLine(t);
      return t;
    }
    static void Auto(TMP_Text t, float min, float max) { t.enableAutoSizing = true; t.fontSizeMin = min; t.fontSizeMax = max; }
    static void Show(Component c, bool on) { if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on); }
    /// <summary>
    /// A translucent rounded box on the page, placed by its top-left corner.
    /// </summary>
    static RectTransform Card(string name, float x, float y, float w, float h) {
      var card = Ui.TL(_page, name, x, y, w, h);
      Ui.Skinned(card, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1)), 0, true);
      return card;
    }
    static void Btn(RectTransform parent, int i, float x, float y, float w, int h, bool dark) {
      // The handler reads _btnSrc[at] at click time, so it always presses the current menu's
      // control.
      int at = i;
      _btnUi[i] = Gold(parent, "b" + i, x, y, w, h, dark, () => Press(_btnSrc[at]));
    }
    static GoldButton Gold(RectTransform parent, string name, float x, float y, float w, int h, bool dark, Action click) {
      var b = dark ? new GoldButton(parent, name, w, click, h, true, TextStyles.BtnDarkText)
                     : new GoldButton(parent, name, w, click, h, false, null);
      // y is negated because layout counts downward while anchoredPosition grows upward.
      b.Root.anchoredPosition = new Vector2(x, -y);
      return b;
    }
    /// <summary>
    /// Lays out the whole window once per menu from the fixed constants and records where each
    /// choice band goes; Bands creates the bands later. It needs Read first for _panel and the
    /// atlas and chat flags.
    /// </summary>
    static void Build() {
      // The dialog goes on the root of the menu's canvas, the same canvas UnderTips reorders.
      _canvas = (RectTransform)Need(_panel.GetComponentInParent<Canvas>(true), "menu canvas").rootCanvas.transform;
      _dlg = new Dialog(_canvas, "LanlaNia_PovBeyondStone", W, H, Close, false, false) { FooterRight = true, PadManual = true };
      // The dialog's shade image is turned off; Need makes a missing one an error.
      Need(_dlg.Root.GetComponent<Image>(), "dialog shade").enabled = false;
      float cw = _dlg.InnerW;
      // The page's x of 28 matches the settings panel and the confirmation cards, so all three
      // line up.
      _page = Ui.TL(_dlg.Panel, "page", 28, _dlg.ContentTop, cw, _dlg.ContentH);
      _plate = Skin.Sliced(36, Styles.SkillRow);
      _on = Skin.Sliced(36, Styles.ToolOn, 0);
      _hover = Skin.Sliced(36, Styles.RowHover);
      _bandStyle = TextStyle.Medium(BandMax, Palette.Parchment);
      _rankStyle = new TextStyle(Fonts.Forum, RankMax, Palette.Parchment, 0, false);
      // Makes the next Refresh set the title on the new dialog.
      _titleText = null;
      TextStyle subStyle = TextStyle.Body(SubFont, Palette.Ash), smallStyle = TextStyle.Body(SmallFont, Palette.Ash), cardHeadStyle = TextStyle.SemiBold(CardHeadFont, Palette.Gold);
      _labels = new TextMeshProUGUI[TextFields.Length]; _staticLabels = new TextMeshProUGUI[Statics]; _btnUi = new GoldButton[Buttons];
      _staticLabels[SSub] = Put(_page, "sub", TextStyle.SemiBold(SubFont, Palette.Ash, SubSpacing), 0, SubY, cw, SubH, false, Mid);
      _staticLabels[SFloors] = Put(_page, "head", TextStyle.SemiBold(HeadFont, Palette.Gold), 0, HeadY, LeftW, HeadH, false);
      _labels[TBoss] = Put(_page, "boss", subStyle, 0, BossY, LeftW, BossH, true);
      _labels[TTitle] = Put(_page, "title", TextStyle.SemiBold(TitleFont, Palette.Gold), 0, TitleY, LeftW, TitleH, false);
      // Two cards under the floor grid: cost on the left, rewards on the right.
      var cost = Card("cost", 0, CardY, CostW, CardH);
      const float cw2 = CostW - 2 * CardPad;
      _labels[TCostHead] = Put(cost, "h", cardHeadStyle, CardPad, CardHeadY, cw2, CardHeadH, false);
      _labels[TCost] = Put(cost, "c", TextStyle.Medium(CostFont, Palette.Parchment), CardPad, CostY, cw2, CostH, false);
      _labels[TFunding] = Put(cost, "f", subStyle, CardPad, FundY, cw2, FundH, true);
      _labels[TEntry] = Put(cost, "e", subStyle, CardPad, NoteY, cw2, NoteH, true);
      // The cost card spans 0..260 and a gap of 12 follows, so rewards starts at 272 and 272 + 528
      // = 800 = LeftW.
      var rewards = Card("rewards", CostW + CardGap, CardY, RewardsW, CardH);
      const float rw2 = RewardsW - 2 * CardPad;
      _staticLabels[SRewards] = Put(rewards, "h", cardHeadStyle, CardPad, CardHeadY, rw2, CardHeadH, false);
      _labels[TReward] = Put(rewards, "r", TextStyle.Medium(RewardFont, Palette.Parchment), CardPad, RewardY, rw2, RewardH, false);
      _labels[THint] = Put(rewards, "hint", subStyle, CardPad, HintY, rw2, HintH, false);
      Auto(_labels[THint], HintMin, HintMax);
      Drop(rewards, TDropL, CardPad, _tipL, 0);
      // The right list starts at 246 + 24 = 270 and ends at 516, leaving CardPad inside the
      // 528-wide card.
      Drop(rewards, TDropR, DropW + CardPad * 2, _tipR, 1);
      // The feedback label and the cancel button share one rectangle; Refresh toggles the label
      // with its source.
      _labels[TFeed] = Put(_page, "feedback", subStyle, 0, BottomY, FeedW, ActH, true);
      Btn(_page, BCancel, 0, BottomY, FeedW, ActH, true);
      Btn(_page, BOpen, OpenX, BottomY, OpenW, ActH, false);
      // The rift summary replaces the floor grid while it is open.
      _riftView = Ui.TL(_page, "rift", 0, GridY, LeftW, GridH); _riftView.gameObject.SetActive(false);
      _labels[TRiftHead] = Put(_riftView, "head", TextStyle.SemiBold(HeadFont, Palette.Gold), 0, 0, LeftW - NumberedW - ColGap, TopBtnH, false);
      Btn(_riftView, BNumbered, LeftW - NumberedW, 0, NumberedW, TopBtnH, true);
      _labels[TRiftObj] = Put(_riftView, "obj", TextStyle.Body(StatusFont, Palette.Parchment), 0, RiftObjY, LeftW, RiftObjH, true);
      Auto(_labels[TRiftObj], 14, 17);
      _labels[TRiftDiffHead] = Put(_riftView, "dh", cardHeadStyle, 0, RiftSubY, RiftColW, RiftSubH, false);
      _labels[TRiftBenHead] = Put(_riftView, "bh", cardHeadStyle, LeftW - RiftColW, RiftSubY, RiftColW, RiftSubH, false);
      _labels[TRiftDiff] = Put(_riftView, "d", TextStyle.Body(StatusFont, Palette.Linen), 0, RiftListY, RiftColW, RiftListH, true);
      Auto(_labels[TRiftDiff], 14, 17);
      _labels[TRiftBen] = Put(_riftView, "b", TextStyle.Body(StatusFont, Palette.Linen), LeftW - RiftColW, RiftListY, RiftColW, RiftListH, true);
      Auto(_labels[TRiftBen], 14, 17);
      _labels[TRiftWarm] = Put(_riftView, "warm", smallStyle, 0, RiftWarmY, LeftW, RiftWarmH, true);
      Auto(_labels[TRiftWarm], 14, 15);
      // The right column starts at 820 and is 344 wide: prophecies sit at its left, settings flush
      // against its right edge.
      Btn(_page, BProph, RightX, TopBtnY, ProphW, TopBtnH, true);
      Btn(_page, BSettings, RightX + RightW - SetW, TopBtnY, SetW, TopBtnH, true);
      var rec = Card("records", RightX, RecY, RightW, RecH);
      const float rc = RightW - 2 * CardPad;
      _staticLabels[SRecords] = Put(rec, "h", cardHeadStyle, CardPad, CardTitleY, rc, CardTitleH, false);
      _labels[TStatus] = Put(rec, "s", TextStyle.Body(StatusFont, Palette.Parchment), CardPad, StatusY, rc, StatusH, true);
      _staticLabels[SExplain] = Put(rec, "x", smallStyle, CardPad, ExplY, rc, ExplH, true);
      _labels[TBank] = Put(rec, "b", TextStyle.SemiBold(BankFont, Palette.Gold), CardPad, BankY, rc, BankH, true);
      _labels[TSince] = Put(rec, "since", smallStyle, CardPad, SinceY, rc, SinceH, false);
      var rif = Card("rifts", RightX, RiftY, RightW, RiftH);
      _staticLabels[SRifts] = Put(rif, "h", cardHeadStyle, CardPad, CardTitleY, rc, CardTitleH, false);
      _labels[TRiftReq] = Put(rif, "req", smallStyle, CardPad, ReqY, rc, ReqH, false);
      _labels[TRiftChoice] = Put(rif, "st", smallStyle, CardPad, ChoiceY, rc, ChoiceH, true);
      Btn(rif, BRift, CardPad, RiftBtnY, rc, RiftBtnH, true);
      Btn(_page, BTrader, RightX, BottomY, RightW, ActH, true);
      // Settings: a content area of the page's own size, shown instead of the page.
      _settings = Ui.TL(_dlg.Panel, "settings", 28, _dlg.ContentTop, cw, _dlg.ContentH);
      _settings.gameObject.SetActive(false);
      var setStyle = TextStyle.Medium(CostFont, Palette.Parchment);
      _staticLabels[SSetHead] = Put(_settings, "head", TextStyle.SemiBold(HeadFont, Palette.Gold), 0, HeadY, LeftW - SetW - StepGap, HeadH, false);
      Btn(_settings, BBack, LeftW - SetW, HeadY, SetW, TopBtnH, true);
      _staticLabels[SDiffHead] = Put(_settings, "diff", cardHeadStyle, 0, DiffY, LeftW, CardHeadH, false);
      _labels[TDiffInfo] = Put(_settings, "diffinfo", subStyle, 0, DiffInfoY, LeftW, DiffInfoH, true);
      Auto(_labels[TDiffInfo], 14, 16);
      _staticLabels[SMap] = Put(_settings, "map", cardHeadStyle, 0, MapY, LeftW, CardHeadH, false);
      _staticLabels[SMapNote] = Put(_settings, "mapnote", smallStyle, 0, MapNoteY, cw, MapNoteH, false);
      _labels[TMapSize] = Put(_settings, "size", setStyle, 0, SizeY, ValW, TopBtnH, false);
      Btn(_settings, BSizeDown, ValW, SizeY, StepW, TopBtnH, true);
      Btn(_settings, BSizeUp, ValW + StepW + StepGap, SizeY, StepW, TopBtnH, true);
      _labels[TMapOpacity] = Put(_settings, "opacity", setStyle, 0, OpacityY, ValW, TopBtnH, false);
      Btn(_settings, BOpDown, ValW, OpacityY, StepW, TopBtnH, true);
      Btn(_settings, BOpUp, ValW + StepW + StepGap, OpacityY, StepW, TopBtnH, true);
      _staticLabels[SMapNote2] = Put(_settings, "mapnote2", smallStyle, 0, MapNote2Y, LeftW, MapNote2H, true);
      Auto(_staticLabels[SMapNote2], 14, 15);
      Btn(_settings, BDefaults, 0, DefaultsY, ActBtnW, ActH, true);
      // The optional chat button sits beside the defaults button.
      if (_chat) _chatUi = Gold(_settings, "chat", ReasonX, DefaultsY, ChatW, ActH, true, () => Press(_chatSrc));
      _staticLabels[SProgress] = Put(_settings, "progress", cardHeadStyle, 0, ProgressY, LeftW, CardHeadH, false);
      if (_atlas) {
        _atlasUi = new GoldButton[AtlasButtons.Length];
        _atlasLabels = new TextMeshProUGUI[AtlasTexts.Length];
        _atlasStaticLabels = new TextMeshProUGUI[2];
        _atlasUi[AReset] = Gold(_settings, "atlas", 0, AtlasY, ActBtnW, ActH, true, () => Press(_atlasSrc[AReset]));
        _atlasLabels[AReason] = Put(_settings, "atlaswhy", subStyle, ReasonX, AtlasY, cw - ReasonX, ReasonH, true);
        Auto(_atlasLabels[AReason], 14, 16);
      }
      // Without the atlas row the rows below move up by its pitch.
      float up = _atlas ? 0 : AtlasPitch;
      Btn(_settings, BReset, 0, ResetY - up, ActBtnW, ActH, true);
      _labels[TResetReason] = Put(_settings, "resetwhy", subStyle, ReasonX, ResetY - up, cw - ReasonX, ReasonH, true);
      Auto(_labels[TResetReason], 14, 16);
      _staticLabels[SRecovery] = Put(_settings, "recovery", cardHeadStyle, 0, RecoveryY - up, LeftW, CardHeadH, false);
      Btn(_settings, BDismissal, 0, DismissY - up, ActBtnW, ActH, true);
      _labels[TDismissReason] = Put(_settings, "dismisswhy", subStyle, ReasonX, DismissY - up, cw - ReasonX, ReasonH, true);
      Auto(_labels[TDismissReason], 14, 16);
      // The reset card gets two action buttons on the same right-hand slot.
      _resetCard = Confirm("reset", SResetHead, BResetCancel, BConfirm, BFinal);
      _dismissCard = Confirm("dismiss", SDismissHead, BDismissCancel, BDismissConfirm);
      if (_atlas) _atlasCardUi = AtlasConfirm();
      var footStyle = TextStyle.Body(StatusFont, Palette.Ash);
      // The footer sits on the panel itself, below the content, at y 842 centred in 50.
      _staticLabels[SFoot] = Ui.Label(_dlg.Panel, "foot", footStyle, 0, 28, 842 + Centre(50, footStyle), FooterW, Left);
      Kit.OneLine(_staticLabels[SFoot]); Auto(_staticLabels[SFoot], FootMin, FootMax);
      // Where each choice's band goes: floors in a grid on the page, early rift and ranks in the rift card, difficulties in settings.
      _cParent = new RectTransform[Choices]; _cX = new float[Choices]; _cY = new float[Choices]; _cW = new float[Choices];
      for (int i = 0; i < Choices; i++) {
        // r is the rank index (negative for floors, -1 for the early rift) and d the difficulty
        // index.
        int r = i - Floors - 1, d = i - Diff0;
        // Difficulties form one row on the settings panel; the fourth starts at 3 · 202 = 606 and
        // ends at 800.
        if (d >= 0) { _cParent[i] = _settings; _cX[i] = d * (DiffW + StepGap); _cY[i] = DiffBandY; _cW[i] = DiffW; continue; }
        bool floor = i < Floors, pair = r >= 0;
        _cParent[i] = floor ? _page : rif;
        // Floors fill columns of seven, so floor 9 is column 1, row 2, at x ≈ 269.33 and y = 188.
        // Ranks fill rows of five, so rank 6 (i = 28) sits at x = 12 + 65 = 77 and y = 140. The
        // early rift takes the card's full inner width.
        _cX[i] = floor ? i / Rows * (BandW + ColGap) : pair ? CardPad + r % RankCols * (RankW + RankGap) : CardPad;
        _cY[i] = floor ? GridY + i % Rows * BandPitch : pair ? RankY + r / RankCols * RankPitch : EarlyY;
        _cW[i] = floor ? BandW : pair ? RankW : rc;
      }
      _bands = new RectTransform[Choices]; _bandText = new TextMeshProUGUI[Choices]; _bandState = new int[Choices];
      // -1 matches no state, so the first Bands call rebuilds every band.
      for (int i = 0; i < Choices; i++) _bandState[i] = -1;
    }
    /// <summary>One confirmation: a header, a body and a note above its button row.</summary>
    static RectTransform Confirm(string name, int head, int cancel, params int[] acts) {
      var card = ConfirmCard(name);
      // The button row sits ConfPad above the bottom: 392 - 24 - 48 = 320.
      const float bw = ConfW - 2 * ConfPad, row = ConfH - ConfPad - ActH;
      _staticLabels[head] = Put(card, "head", TextStyle.SemiBold(HeadFont, Palette.Gold), ConfPad, ConfHeadY, bw, HeadH, false);
      // head + 1 and head + 2 are the body and note slots reserved by the S constants.
      _staticLabels[head + 1] = Put(card, "body", TextStyle.Body(StatusFont, Palette.Parchment), ConfPad, ConfBodyY, bw, ConfBodyH, true);
      Auto(_staticLabels[head + 1], 14, 17);
      _staticLabels[head + 2] = Put(card, "note", TextStyle.Body(NoteFont, Palette.Ash), ConfPad, ConfNoteY, bw, ConfNoteH, true);
      Auto(_staticLabels[head + 2], 14, 16);
      Btn(card, cancel, ConfPad, row, ConfBtnW, ActH, true);
      foreach (int a in acts) Btn(card, a, ConfW - ConfPad - ConfBtnW, row, ConfBtnW, ActH, false);
      card.gameObject.SetActive(false);
      return card;
    }
    static RectTransform ConfirmCard(string name) {
      // Centred in the inner width with the page's 28 offset, ConfY below the content top.
      var g = Ui.TL(_dlg.Panel, name, 28 + (_dlg.InnerW - ConfW) / 2, _dlg.ContentTop + ConfY, ConfW, ConfH);
      // The opaque backing goes on first, then the card skin over it.
      Ui.Skinned(g, Skin.Sliced(PanelSprite, Backing), 0, true);
      Ui.Skinned(g, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1)), 0, true);
      return g;
    }
    static RectTransform AtlasConfirm() {
      // The summary and status come from the menu's live atlas texts, while the head and body come
      // from its atlas statics.
      var card = ConfirmCard("atlas");
      const float bw = ConfW - 2 * ConfPad, row = ConfH - ConfPad - ActH;
      _atlasStaticLabels[AHead] = Put(card, "head", TextStyle.SemiBold(HeadFont, Palette.Gold), ConfPad, ConfHeadY, bw, HeadH, false);
      _atlasLabels[ASummary] = Put(card, "summary", TextStyle.Body(StatusFont, Palette.Parchment), ConfPad, ConfBodyY, bw, ConfHalfH, true);
      Auto(_atlasLabels[ASummary], 14, 17);
      _atlasStaticLabels[ABody] = Put(card, "body", TextStyle.Body(NoteFont, Palette.Ash), ConfPad, ConfBody2Y, bw, ConfHalfH, true);
      Auto(_atlasStaticLabels[ABody], 14, 16);
      _atlasLabels[AStatus] = Put(card, "status", TextStyle.Body(NoteFont, Palette.Ash), ConfPad, ConfNoteY, bw, ConfNoteH, true);
      Auto(_atlasLabels[AStatus], 14, 16);
      _atlasUi[ACancel] = Gold(card, "cancel", ConfPad, row, ConfBtnW, ActH, true, () => Press(_atlasSrc[ACancel]));
      _atlasUi[AConfirm] = Gold(card, "act", ConfW - ConfPad - ConfBtnW, row, ConfBtnW, ActH, false, () => Press(_atlasSrc[AConfirm]));
      card.gameObject.SetActive(false);
      return card;
    }
    /// <summary>A drop list with the game's tooltip of its source label.</summary>
    static void Drop(RectTransform card, int index, float x, Tip cache, int tip) {
      var g = Ui.TL(card, "drop" + tip, x, DropY, DropW, DropH);
      _labels[index] = Put(g, "t", TextStyle.Body(StatusFont, Palette.Linen), 0, 0, DropW, DropH, true);
      Auto(_labels[index], DropMin, DropMax);
      // No tooltip is shown while the rift summary is open; otherwise the source label's tooltip
      // goes through BridgeTips with this drop's Tip.
      BridgeTips.Bind(Kit.Clicks(g), g, () => _overlays[ORift].activeSelf ? null : BridgeTips.FromGame(cache, _tipsSrc[tip]));
    }
    /// <summary>
    /// Runs at most once per RefreshEvery of unscaled time, so the game's time scale doesn't slow
    /// it. It copies every text and button state from the menu and shows the panels matching the
    /// menu's overlays.
    /// </summary>
    static void Refresh() {
      if (Time.unscaledTime < _next) return;
      _next = Time.unscaledTime + RefreshEvery;
      // The title is cleaned and goes to the dialog header, not to a label, and only when it
      // changed.
      var title = Kit.Clean(_statics[STitle].text);
      if (title != _titleText) { _titleText = title; _dlg.SetTitle(title, Loc.CloseBtn); }
      Bands();
      bool inside = _overlays[ORift].activeSelf;
      if (_riftView.gameObject.activeSelf != inside) _riftView.gameObject.SetActive(inside);
      bool set = _overlays[OSettings].activeSelf;
      // Page and settings swap as the menu's settings overlay opens and closes.
      Show(_page, !set);
      Show(_settings, set);
      Show(_resetCard, _overlays[OReset].activeSelf);
      Show(_dismissCard, _overlays[ODismiss].activeSelf);
      for (int i = 0; i < _labels.Length; i++) Kit.Copy(_labels[i], _texts[i]);
      bool feed = _texts[TFeed].gameObject.activeSelf; if (_labels[TFeed].gameObject.activeSelf != feed) _labels[TFeed].gameObject.SetActive(feed);
      // Starts at 1 because STitle has no label and is handled above.
      for (int i = 1; i < Statics; i++) Kit.Copy(_staticLabels[i], _statics[i]);
      // Kit.Mirror copies each button from its source; the enabled look follows the source's
      // interactable state.
      for (int i = 0; i < _btnUi.Length; i++) { Kit.Mirror(_btnUi[i], _btnSrc[i], null, true); _btnUi[i].SetEnabled(_btnSrc[i].IsInteractable()); }
      if (_atlas) {
        Show(_atlasCardUi, _atlasCard.activeSelf);
        for (int i = 0; i < _atlasLabels.Length; i++) Kit.Copy(_atlasLabels[i], _atlasTexts[i]);
        for (int i = 0; i < _atlasStaticLabels.Length; i++) Kit.Copy(_atlasStaticLabels[i], _atlasStatics[i]);
        for (int i = 0; i < _atlasUi.Length; i++) { Kit.Mirror(_atlasUi[i], _atlasSrc[i], null, true); _atlasUi[i].SetEnabled(_atlasSrc[i].IsInteractable()); }
      }
      if (_chat) { Kit.Mirror(_chatUi, _chatSrc, null, true); _chatUi.SetEnabled(_chatSrc.IsInteractable()); }
    }
    /// <summary>Rebuilds the choice bands when any choice's state changes, then copies their labels.</summary>
    static void Bands() {
      bool changed = false;
      for (int i = 0; i < Choices; i++) {
        var b = _choices[i]; var f = _frames[i];
        int st;
        // Difficulties are selected when their index equals the menu's shown difficulty and lit
        // when interactable. Other choices need an unlocked frame and an interactable button to be
        // lit, and take selection from the frame.
        if (i >= Diff0) st = !b.gameObject.activeSelf ? 0 : StateOn | (b.IsInteractable() ? StateLit : 0) | (i - Diff0 == _shownDiffRef(_view) ? StateSel : 0);
        else st = !b.gameObject.activeSelf ? 0 : StateOn | (_unlocked(f) && b.IsInteractable() ? StateLit : 0) | (_selected(f) ? StateSel : 0);
        if (st != _bandState[i]) { _bandState[i] = st; changed = true; }
      }
      // Any change rebuilds every band, not just the changed one. Destroy takes effect at the end
      // of the frame, but the reference is cleared at once.
      if (changed) {
        for (int i = 0; i < Choices; i++) {
          if (_bands[i]) UnityEngine.Object.Destroy(_bands[i].gameObject);
          _bands[i] = null;
          int st = _bandState[i];
          if ((st & StateOn) != 0) {
            int at = i;
            if (i >= Diff0) {
              // Difficulties become gold buttons, dark unless selected, so the selected one stands
              // out.
              var d = _diffUi[i - Diff0] = Gold(_cParent[i], "d" + i, _cX[i], _cY[i], _cW[i], TopBtnH, (st & StateSel) == 0, () => Press(_choices[at]));
              _bands[i] = d.Root;
            } else {
              var band = _bands[i] = Kit.Band(_cParent[i], _cY[i], _cW[i], BandH, _on, _hover, (st & StateLit) != 0, (st & StateSel) != 0, () => Press(_choices[at]), out _);
              // Kit.Band sets y; x comes from the stored placement.
              band.anchoredPosition = new Vector2(_cX[i], band.anchoredPosition.y);
              // The plate goes first so it draws beneath the band's own visuals.
              Ui.Skinned(band, _plate, 0, true).transform.SetAsFirstSibling();
              bool floor = i < Floors; var style = floor ? _bandStyle : _rankStyle;
              var text = _bandText[i] = Ui.Label(band, "t", style, 0, BandPadX, Centre(BandH, style), _cW[i] - 2 * BandPadX, Mid);
              Kit.OneLine(text);
              if (floor) Auto(text, BandMin, BandMax);
              else Auto(text, RankMin, RankMax);
              // Choices that can't be picked get dimmed text.
              if ((st & StateLit) == 0) text.color = Palette.Ash;
            }
          }
        }
      }
      // i <= Floors includes the early rift at 21.
      for (int i = 0; i <= Floors; i++) if (_bands[i]) Kit.Copy(_bandText[i], _choiceLabels[i]);
      for (int i = Floors + 1; i < Diff0; i++) if (_bands[i]) Rank(_bandText[i], _choiceLabels[i]);
      // A selected difficulty stays enabled even when its source isn't interactable.
      for (int i = Diff0; i < Choices; i++) if (_bands[i]) { var d = _diffUi[i - Diff0]; d.SetLabel(Kit.Clean(_choiceLabels[i].text)); d.SetEnabled((_bandState[i] & StateSel) != 0 || _choices[i].IsInteractable()); }
    }
    /// <summary>
    /// Rank labels get a T prefix, and a missing source label gives empty text; the label is
    /// written only when the text differs.
    /// </summary>
    static void Rank(TextMeshProUGUI to, Text from) {
      string text = from ? "T" + Kit.Clean(from.text) : "";
      if (to.text != text) { to.text = text; }
    }
  }
}

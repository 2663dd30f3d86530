/*
 * Replaces Beyond's prophecy view on screen with a restyled dialog that mirrors it and forwards
 * input to it. Patch resolves the view's static fields and its nested card and lens types by
 * member name, then postfixes the view's Tick. On every tick, Tick checks whether the view's panel
 * object has changed and, if so, re-reads its components with Read and ReadEditor. Once that panel
 * is active it builds the dialog, hides the original and repaints at most every RefreshEvery
 * seconds. Refresh copies texts, sprites, colours, fill widths and active states; pointer enter,
 * exit and click on the new controls go back to the original buttons through Hover and Press. All
 * state is static and belongs to one panel at a time. Forget and Cleanup tear that state down, and
 * a view that is not read-only gets the wider editor layout with tabs, reward grid, lens rail,
 * details overlay and saved-choices popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static HarmonyLib.AccessTools;
using static LanlaNia.Components.Ui;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Only one window exists at a time, so every resolved component and built widget lives in
    /// static fields and is replaced whole when the view's panel object changes.
    /// </summary>
    internal static class ProphecyWindow
    {
        private const string Name = "Beyond Prophecies TalmeVik window";
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table; when it is absent, Patch does
        /// nothing.
        /// </summary>
        private const string BeyondGuid = "brom8.beyond";
        /// <summary>
        /// Prefix joined to the short type names of the view and the unique-reward marker in Patch.
        /// </summary>
        private const string Ns = "Beyond.Plugin.Runtime.";
        /// <summary>
        /// Name of the overlay canvas and of the dialog built on it.
        /// </summary>
        private const string Root = "LanlaNia_PovProphecies";

        /// <summary>
        /// Width for the read-only layout; WEdit is used instead when the view is editable, because
        /// the editor adds a middle card and a rail to the right of the cards.
        /// </summary>
        private const float W = 1180f;
        private const float WEdit = 1600f;
        private const float H = 900f;
        /// <summary>
        /// Subtracted from both canvas dimensions in Fit, so the scaled window keeps some clearance
        /// from the screen edges.
        /// </summary>
        private const float Margin = 40f;
        private const int CanvasOrder = 2002;

        private const float FavorH = 32f;
        private const float IntroY = 40f, IntroH = 22f;
        private const float StatusY = 66f, StatusH = 40f;

        /// <summary>
        /// Cards form a 2x2 grid, so the four cards together are 732 wide (2 * 360 + 12) and 612
        /// tall (2 * 300 + 12), starting at CardY.
        /// </summary>
        private const float CardY = 114f, CardW = 360f, CardH = 300f, CardGap = 12f;
        private static readonly Color CardFill = new Color(0, 0, 0, 0.2f);
        private static readonly Color CardLine = Palette.Rgba(214, 178, 110, 0.08f);

        /// <summary>
        /// HelpX puts the help card, and in the editor the middle card, 16 px right of the second
        /// card column, which ends at 732.
        /// </summary>
        private const float HelpX = 748f, HelpW = 376f, HelpH = 616f;
        private const float Pad = 12f;
        private const float TitleY = 10f, TitleH = 26f;

        /// <summary>
        /// Vertical positions inside each card are measured down from the card's top edge.
        /// </summary>
        private const float RewardY = 42f, RewardSize = 110f;
        private const float LensY = 50f, LensSize = 48f;
        private const float MarkerX = 290f, MarkerY = 104f, MarkerW = 68f, MarkerH = 22f;
        private const float TriggerY = 160f, TriggerH = 44f;
        private const float TrackY = 210f, TrackH = 6f;
        private const float ProgressY = 222f, ProgressH = 22f;
        private const float CountsY = 248f, CountsH = 44f;
        private const float FavorFont = 20f;
        private const float IntroFont = 16f, StatusFont = 16f;
        private const float CardTitleFont = 17f, MarkerFont = 14f, SmallFont = 15f, SmallMin = 13f;
        private const float ProgressFont = 16f;
        private const float HelpFont = 17f, HelpMin = 14f;
        /// <summary>
        /// Translucent orange laid over a grid cell, beneath its icon, when the reward carries the
        /// unique-interior component.
        /// </summary>
        private static readonly Color UniqueFill = new Color(1f, 0.4627451f, 0.16862746f, 0.48f);
        /// <summary>
        /// Opaque backing that Over places under an overlay, so the reward grid and buttons beneath
        /// cannot show through the popup or the details box.
        /// </summary>
        private static readonly BoxStyle Backing = new BoxStyle(10f,
            Palette.Rgba(29, 24, 21, 1f), Palette.Rgba(19, 15, 12, 1f), Palette.Clear, 1f);
        /// <summary>
        /// Line-height multiple used by Centre and Put when they place or size text.
        /// </summary>
        private const float Leading = 1.3f;
        private const float BoxRadius = 10f;

        /// <summary>
        /// Minimum interval between repaints, in unscaled seconds, so it holds even when the game
        /// is paused; Hover and Press reset the timer to get an immediate repaint.
        /// </summary>
        private const float RefreshEvery = 0.1f;
        private const int BoxSprite = 40;
        private const int PanelSprite = 64;

        // Beyond's parts of interest, read by member name — a rename or a restructure is a Missing
        // line in the log, never a crash.
        private static readonly string[] TextFields =
            { "_title", "_intro", "_favor", "_status", "_help" };
        private static readonly string[] CardTextFields =
            { "_title", "_marker", "_trigger", "_progress", "_counts" };
        private static readonly string[] CardImageFields =
            { "_reward", "_lens", "_track", "_fill" };
        /// <summary>
        /// Indices into TextFields, _texts and _labels, and into CardImageFields and each card's
        /// image array; they must follow the order of those string arrays.
        /// </summary>
        private const int TTitle = 0, TIntro = 1, TFavor = 2, TStatus = 3, THelp = 4;
        private const int IReward = 0, ILens = 1, ITrack = 2, IFill = 3;
        /// <summary>
        /// Read throws unless the view holds exactly this many cards, because Build lays them out
        /// as a fixed 2x2 grid.
        /// </summary>
        private const int Slots = 4;
        private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft, Mid = TextAlignmentOptions.Top;
        /// <summary>
        /// The delegates are held in static fields so each frame's call to Plugin.Guard reuses the
        /// same instances instead of converting the method groups anew.
        /// </summary>
        private static readonly System.Action TickStored = Tick;
        private static readonly System.Action CleanupStored = Cleanup;

        /// <summary>
        /// Field accessors resolved once in Patch. The static ones read the view's own fields; the
        /// ones taking object read a card or lens entry from the view's lists.
        /// </summary>
        private static FieldRef<GameObject> _panelRef;
        private static FieldRef<bool> _readOnlyRef;
        private static FieldRef<Text>[] _textRefs;
        private static FieldRef<Image> _favorIconRef;
        private static FieldRef<Button> _closeRef;
        private static FieldRef<IList> _cardsRef;
        private static FieldRef<object, Button> _cardButtonRef;
        private static FieldRef<object, Text>[] _cardTextRefs;
        private static FieldRef<object, Image>[] _cardImageRefs;
        private static FieldRef<object, Outline> _cardOutlineRef;

        /// <summary>
        /// Component type whose presence anywhere under a reward button, inactive children
        /// included, marks that reward as unique.
        /// </summary>
        private static Type _uniqueType;
        /// <summary>
        /// _seen is the last panel object the view reported, recorded before reading. _panel is set
        /// only when Read finishes, so a read that throws leaves _panel null and is not retried
        /// until the view reports a different panel object.
        /// </summary>
        private static GameObject _seen, _panel;
        /// <summary>
        /// Taken from the view's read-only flag when the panel is read; it chooses the window
        /// width, the editor parts and whether RefreshEditor runs.
        /// </summary>
        private static bool _editable;
        private static Text[] _texts;
        private static Image _favorIcon;
        private static Button _close;
        private static Button[] _cardSrc;
        private static Text[][] _cardTexts;
        private static Image[][] _cardImages;
        private static Outline[] _outlines;

        /// <summary>
        /// MidIn is MidW less a Pad on each side (560 - 24 = 536), the usable width inside the
        /// middle card.
        /// </summary>
        private const float MidW = 560f, MidIn = 536f;
        /// <summary>
        /// RailX puts the rail 16 px right of the middle card, which ends at 748 + 560 = 1308.
        /// </summary>
        private const float RailX = 1324f, RailW = 220f;
        private const float TabY = 44f, TabH = 34f, TabW = 128f, TabGap = 8f;
        /// <summary>
        /// GridH shows five rows of cells with TabGap between them: 5 * 66 + 4 * 8 = 362.
        /// </summary>
        private const float GridY = 88f, GridW = 525f, GridH = 5f * Cell + 4f * TabGap;
        private const float Cell = 66f;
        /// <summary>
        /// Distance from one cell to the next, used both for the grid layout and as the ScrollBox
        /// step.
        /// </summary>
        private const float CellStep = Cell + TabGap;
        private const float IconInset = 6f;
        /// <summary>
        /// Six columns of CellStep span 6 * 74 - 8 = 436 px, which Grid centres within GridW.
        /// </summary>
        private const int Cols = 6;
        private const int Groups = 4;
        private const int BtnH = 40;
        /// <summary>
        /// The editor's help text sits below the grid, whose visible part ends at GridY + GridH =
        /// 450.
        /// </summary>
        private const float EditHelpY = 458f, EditHelpH = 98f;
        private const float BtnY = 564f, BtnW = 240f;
        /// <summary>
        /// Right-aligns the apply button inside the middle card: 12 + 536 - 240 = 308.
        /// </summary>
        private const float EquipX = Pad + MidIn - BtnW;
        /// <summary>
        /// The details overlay starts at EditHelpY and ends at 604, the bottom of the button row,
        /// so while it is open it covers the help text and both buttons.
        /// </summary>
        private const float DetailsH = 146f;
        /// <summary>
        /// The popup runs from 44 to 604, which covers the tabs, grid, help and buttons.
        /// </summary>
        private const float PopupY = 44f, PopupH = 560f;
        private const float PopCloseW = 120f;
        private const float PopNoteY = 44f, PopNoteH = 44f;
        /// <summary>
        /// Each popup row advances 70 px: its own 64 plus a 6 px gap.
        /// </summary>
        private const float PopListY = 96f, PopRowH = 64f, PopRowStep = PopRowH + 6f;
        private const float RowPadX = 10f;
        private const float RailValueY = 38f, RailValueH = 24f;
        private const float RailTrackX = 106f, RailTrackY = 84f, RailTrackW = 8f, RailTrackH = 500f;
        /// <summary>
        /// Lens nodes alternate sides: even ones sit at x 12, odd ones at 220 - 12 - 40 = 168, with
        /// the track between them at x 106.
        /// </summary>
        private const float NodeSize = 40f, NodeEvenX = 12f, NodeOddX = RailW - Pad - NodeSize;
        private const float ThreshW = 44f, ThreshH = 18f, ThreshEvenX = 56f, ThreshOddX = 120f;
        private const float ThreshFont = 13f, LineH = 2f;
        private static readonly Color RailFill = new Color(0.23f, 0.105f, 0.36f);
        private static readonly Color RailLineColor = new Color(RailFill.r, RailFill.g, RailFill.b, 0.4f);

        /// <summary>
        /// Indices into EditTextFields, _editTextRefs, _editTexts and _editLabels, matching that
        /// array's order.
        /// </summary>
        private const int EEditor = 0, ERailTitle = 1, ERailValue = 2, EDetails = 3;
        private static readonly string[] EditTextFields =
            { "_editorTitle", "_railTitle", "_railValue", "_cardDetailsText" };
        private static FieldRef<Text>[] _editTextRefs;
        private static FieldRef<Button> _applyRef, _savedChoicesRef;
        private static FieldRef<Button[]> _tabsRef;
        private static FieldRef<Dictionary<string, Button>> _rewardsRef;
        private static FieldRef<IList> _lensesRef;
        private static FieldRef<Image> _railFillRef;
        private static FieldRef<RectTransform> _railBoxRef;
        private static FieldRef<GameObject> _cardDetailsRef, _savedPopupRef;
        private static FieldRef<Behaviour> _hoveredRef;
        private static FieldRef<object, Button> _lensButtonRef;
        private static FieldRef<object, Text> _lensThresholdRef;
        private static FieldRef<object, Image> _lensIconRef;

        private static Text[] _editTexts;
        private static Text[] _tabTexts, _lensThresholds;
        private static Button _apply;
        private static Button _savedChoices;
        private static Button[] _tabSrc, _rewardSrc, _lensSrc;
        private static Image[] _rewardIcons, _lensIcons;
        private static bool[] _unique;
        private static float[] _lensPos;
        private static Image _railFill;
        private static RectTransform _track;
        private static GameObject _popSrc;
        private static List<Text> _popTexts;
        private static Button _popClose;
        private static Button[] _popRows;
        private static Text[] _popRowTexts;

        /// <summary>
        /// Hides the original panel while the window is up and restores it when the window goes
        /// away.
        /// </summary>
        private static Unseen _beyond;
        /// <summary>
        /// _broken is handed by reference to Plugin.Guard on each tick. _shown records whether the
        /// window was visible at the end of the last Tick, and Unhide reads it.
        /// </summary>
        private static bool _broken, _shown;
        /// <summary>
        /// The original button that was last sent a pointer-enter and has not yet been sent the
        /// matching exit.
        /// </summary>
        private static Button _over;

        private static Dialog _dlg;
        private static RectTransform _canvas, _page;
        /// <summary>
        /// The dialog width chosen in Build, which Fit also uses.
        /// </summary>
        private static float _w;
        private static TextMeshProUGUI[] _labels;                  // _texts in the same order
        private static TextMeshProUGUI[][] _cardLabels;
        private static Image _favorUi;
        private static Image[] _rewardUi, _lensUi, _frameUi;
        /// <summary>
        /// Fill bars inside the card tracks; Refresh sets their widths.
        /// </summary>
        private static RectTransform[] _fillUi;
        /// <summary>
        /// Last title given to the dialog, so SetTitle runs only when the cleaned title changes.
        /// </summary>
        private static string _titleText;
        /// <summary>
        /// Unscaled time before which Refresh skips its work; setting it to 0 forces a repaint on
        /// the next tick.
        /// </summary>
        private static float _next;

        private static RectTransform _mid, _tabRow, _railFillUi, _popup, _details;
        private static TextMeshProUGUI[] _editLabels, _tabLabels, _threshUi, _popRowUi;
        private static TextMeshProUGUI _popTitle, _popNote;
        private static RectTransform[] _tabBands, _cellUi;
        private static Image[] _cellBg, _cellIcon, _nodeBg, _nodeIcon;
        private static CanvasGroup[] _nodeGroup;
        /// <summary>
        /// Active state of each reward button as last seen by Grid; null forces Grid to lay out the
        /// cells again.
        /// </summary>
        private static bool[] _cellOn;
        /// <summary>
        /// Index of the tab last built as lit. It starts at -2, which no result of Tabs can equal,
        /// so the first call always builds the tab bands.
        /// </summary>
        private static int _tabLit;
        private static ScrollBox _grid, _popBox;
        private static GoldButton _equipUi, _prevUi, _popCloseUi;
        private static Sprite _tabOn, _tabHover, _rowOn, _rowHover, _slotBg, _slotOn, _nodeOff, _nodeOn;

        // ---------------------------------------------------------------- patching

        internal static string Patch(Harmony harmony)
        {
            // Returns null both when Beyond is not loaded and on success. A non-null result is the
            // text collected in Reflect.Missing, and in that case no patch is applied.
            if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
            Reflect.Begin();
            Type view = Reflect.Type(Ns + "ProphecyView", true);
            // Checked early because every lookup below needs the view type.
            if (Reflect.Missing != null) return Reflect.Missing;
            Type card = Reflect.Inner(view, "SlotCard", true);
            Type lens = Reflect.Inner(view, "LensNode", true);
            _uniqueType = Reflect.Type(Ns + "ProphecyUniqueInterior", true);
            MethodInfo tick = Reflect.Method(view, "Tick", Type.EmptyTypes, true);

            _panelRef = Reflect.Static<GameObject>(view, "_panel", true);
            _readOnlyRef = Reflect.Static<bool>(view, "_readOnly", true);
            _textRefs = new FieldRef<Text>[TextFields.Length];
            for (int i = 0; i < TextFields.Length; i++)
                _textRefs[i] = Reflect.Static<Text>(view, TextFields[i], true);
            _favorIconRef = Reflect.Static<Image>(view, "_favorIcon", true);
            _closeRef = Reflect.Static<Button>(view, "_close", true);
            _cardsRef = Reflect.Static<IList>(view, "Cards", true);
            _cardButtonRef = Reflect.Field<Button>(card, "Button", true);
            _cardTextRefs = new FieldRef<object, Text>[CardTextFields.Length];
            for (int i = 0; i < CardTextFields.Length; i++)
                _cardTextRefs[i] = Reflect.Field<Text>(card, CardTextFields[i], true);
            _cardImageRefs = new FieldRef<object, Image>[CardImageFields.Length];
            for (int i = 0; i < CardImageFields.Length; i++)
                _cardImageRefs[i] = Reflect.Field<Image>(card, CardImageFields[i], true);
            _cardOutlineRef = Reflect.Field<Outline>(card, "_outline", true);

            _editTextRefs = new FieldRef<Text>[EditTextFields.Length];
            for (int i = 0; i < EditTextFields.Length; i++)
                _editTextRefs[i] = Reflect.Static<Text>(view, EditTextFields[i], true);
            _applyRef = Reflect.Static<Button>(view, "_apply", true);
            _savedChoicesRef = Reflect.Static<Button>(view, "_savedChoices", true);
            _tabsRef = Reflect.Static<Button[]>(view, "Tabs", true);
            _rewardsRef = Reflect.Static<Dictionary<string, Button>>(view, "Rewards", true);
            _lensesRef = Reflect.Static<IList>(view, "Lenses", true);
            _railFillRef = Reflect.Static<Image>(view, "_railFill", true);
            _railBoxRef = Reflect.Static<RectTransform>(view, "_railBox", true);
            _cardDetailsRef = Reflect.Static<GameObject>(view, "_cardDetails", true);
            _savedPopupRef = Reflect.Static<GameObject>(view, "_savedPopup", true);
            _hoveredRef = Reflect.Static<Behaviour>(view, "_hovered", true);
            _lensButtonRef = Reflect.Field<Button>(lens, "Button", true);
            _lensThresholdRef = Reflect.Field<Text>(lens, "_threshold", true);
            _lensIconRef = Reflect.Field<Image>(lens, "_icon", true);
            // Every accessor must resolve before Tick is patched, so a partly resolved set never
            // runs.
            if (Reflect.Missing != null) return Reflect.Missing;

            // As a postfix, the window reads the view after Beyond's own Tick has updated it for
            // this frame.
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(ProphecyWindow), nameof(TickPostfix)));
            return null;
        }

        private static void TickPostfix()
        {
            // Runs Tick through Plugin.Guard, passing the _broken flag and Cleanup.
            Plugin.Guard(ref _broken, Name, TickStored, CleanupStored);
        }

        private static void Tick()
        {
            // When the dialog's root object has been destroyed from outside, the dialog is dropped
            // so that Build makes a fresh one.
            if (_dlg != null && !_dlg.Root)
            {
                _dlg.Show(false);
                _dlg = null;
            }
            GameObject panel = _panelRef();

            // The view is rebuilt when its prefab reloads, so the resolved pieces chase the panel
            // object.
            if (!ReferenceEquals(panel, _seen) || (!ReferenceEquals(_panel, null) && !_panel))
            {
                // Re-read when the view reports a different panel object, or when a panel read
                // earlier has since been destroyed. ReferenceEquals with null tells a panel that
                // was never set apart from one that Unity reports as destroyed.
                Forget();
                _seen = panel;
                // A null or destroyed panel is only recorded; no window is built for it.
                if (panel) Read(panel);
            }

            // The window replaces the original only while the original panel is itself active, the
            // mod is active and no gamepad is in use; otherwise the original is left in place.
            bool active = _panel && _panel.activeSelf && LanlaNia.Plugin.Active && !ZInput.IsGamepadActive();
            // Built lazily on the first active tick after a read, so the layout matches that
            // panel's read-only flag.
            if (active && _dlg == null) Build();
            if (_dlg != null)
            {
                _dlg.Show(active);
                _dlg.Tick();
                // Scaling is rechecked every shown frame, because both the HUD scale and the
                // canvas size can change.
                if (_dlg.Shown) Fit();
            }

            if (active)
            {
                // Hide comes before ClearSelection and Refresh, so the original stays hidden for
                // the whole frame in which the window shows.
                _beyond.Hide(_panel.transform, true);
                ClearSelection();
                Refresh();
                if (_editable)
                {
                    // The popup's list gets its ScrollBox tick only while the popup is open.
                    _grid.Tick(_page);
                    if (_popup.gameObject.activeSelf) _popBox.Tick(_page);
                }
            }
            else Unhide();

            // Reflects this frame's state, so Unhide on a later tick knows whether the window had
            // been up.
            _shown = _dlg != null && _dlg.Shown && active;
        }

        private static void Unhide()
        {
            // ClearSelection removed any selection inside the original while the window showed.
            // When the window goes away with the original still open and nothing selected,
            // keyboard focus goes back to the original's close button.
            if (_shown && _panel && _panel.activeSelf && _close)
            {
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es && !es.currentSelectedGameObject) es.SetSelectedGameObject(_close.gameObject);
            }
            _beyond.Restore();
            // Sends the pending pointer-exit, so no original control stays in its hover state
            // after the window is gone.
            if (_over) Hover(_over, false);
        }

        // ---------------------------------------------------------------- lifecycle

        private static void Forget()
        {
            // Unhide runs first, while _panel still refers to the old panel, so the focus and
            // restore steps act on it.
            Unhide();
            _dlg?.Show(false);
            // The dialog is destroyed rather than hidden, because a new panel may differ in
            // read-only state and so needs the other layout.
            if (_dlg != null && _dlg.Root) UnityEngine.Object.Destroy(_dlg.Root.gameObject);
            _dlg = null;
            _panel = null;
        }

        private static void Cleanup()
        {
            // The finally block resets the state even if Unhide throws. The dialog is deactivated
            // rather than destroyed, so Tick can show it again later.
            try { Unhide(); }
            finally
            {
                _shown = false;
                _beyond.Restore();
                _dlg?.Show(false);
                if (_dlg != null && _dlg.Root) _dlg.Root.gameObject.SetActive(false);
            }
        }

        // ---------------------------------------------------------------- reading Beyond's tree

        private static void Read(GameObject panel)
        {
            // Each Need throws InvalidOperationException when a part is null or destroyed, and the
            // exception leaves Read before _panel is set.
            _texts = new Text[TextFields.Length];
            for (int i = 0; i < _texts.Length; i++)
                _texts[i] = Need(_textRefs[i](), TextFields[i]);
            _favorIcon = Need(_favorIconRef(), "_favorIcon");
            _close = Need(_closeRef(), "_close");

            IList src = Need(_cardsRef(), "Cards");
            // The 2x2 layout in Build assumes exactly Slots cards, so any other count fails the
            // read.
            if (src.Count != Slots) throw new InvalidOperationException("Beyond's prophecy card count changed");
            _cardSrc = new Button[Slots];
            _cardTexts = new Text[Slots][];
            _cardImages = new Image[Slots][];
            _outlines = new Outline[Slots];
            for (int s = 0; s < Slots; s++)
            {
                object card = Need<object>(src[s], "prophecy card");
                _cardSrc[s] = Need(_cardButtonRef(card), "card Button");
                _cardTexts[s] = new Text[CardTextFields.Length];
                for (int i = 0; i < CardTextFields.Length; i++)
                    _cardTexts[s][i] = Need(_cardTextRefs[i](card), "card " + CardTextFields[i]);
                _cardImages[s] = new Image[CardImageFields.Length];
                for (int i = 0; i < CardImageFields.Length; i++)
                    _cardImages[s][i] = Need(_cardImageRefs[i](card), "card " + CardImageFields[i]);
                _outlines[s] = Need(_cardOutlineRef(card), "card _outline");
            }

            _editable = !_readOnlyRef();
            if (_editable) ReadEditor();

            // Assigned only after every part has been found, so a partial read never counts as a
            // usable panel.
            _panel = panel;
            _next = 0f;      // repaint on the next tick
        }

        private static void ReadEditor()
        {
            _editTexts = new Text[EditTextFields.Length];
            for (int i = 0; i < _editTexts.Length; i++)
                _editTexts[i] = Need(_editTextRefs[i](), EditTextFields[i]);
            _apply = Need(_applyRef(), "_apply");
            _savedChoices = Need(_savedChoicesRef(), "_savedChoices");

            Button[] tabs = Need(_tabsRef(), "Tabs");
            // Build lays out exactly Groups tab bands, so any other tab count fails the read.
            if (tabs.Length != Groups) throw new InvalidOperationException("Beyond's prophecy tab count changed");
            _tabSrc = new Button[Groups];
            _tabTexts = new Text[Groups];
            for (int i = 0; i < Groups; i++)
            {
                _tabSrc[i] = Need(tabs[i], "prophecy tab");
                _tabTexts[i] = Need(_tabSrc[i].GetComponentInChildren<Text>(true), "prophecy tab label");
            }

            // Index n follows the dictionary's enumeration order. _rewardSrc, _rewardIcons,
            // _unique and the grid cells all share that index, and Grid orders the cells visually
            // by the buttons' positions.
            var rewards = Need(_rewardsRef(), "Rewards");
            _rewardSrc = new Button[rewards.Count];
            _rewardIcons = new Image[rewards.Count];
            _unique = new bool[rewards.Count];
            int n = 0;
            foreach (var kv in rewards)
            {
                _rewardSrc[n] = Need(kv.Value, "reward button");
                _rewardIcons[n] = IconOf(kv.Value);
                // A reward is unique when the marker type sits anywhere beneath its button,
                // inactive children included.
                _unique[n] = kv.Value.GetComponentInChildren(_uniqueType, true) != null;
                n++;
            }

            var lenses = Need(_lensesRef(), "Lenses");
            _railFill = Need(_railFillRef(), "_railFill");
            // The track is found by its child name under the rail box; if that child is missing or
            // is not a RectTransform, the read fails.
            _track = Need(Need(_railBoxRef(), "_railBox").Find("Lifetime track") as RectTransform, "Lifetime track");
            _lensSrc = new Button[lenses.Count];
            _lensIcons = new Image[lenses.Count];
            _lensThresholds = new Text[lenses.Count];
            _lensPos = new float[lenses.Count];
            for (int i = 0; i < lenses.Count; i++)
            {
                object lens = Need<object>(lenses[i], "lens node");
                _lensSrc[i] = Need(_lensButtonRef(lens), "lens Button");
                _lensIcons[i] = Need(_lensIconRef(lens), "lens _icon");
                _lensThresholds[i] = Need(_lensThresholdRef(lens), "lens _threshold");
                var rt = (RectTransform)_lensSrc[i].transform;
                // Fraction of the track's height at which the lens sits, clamped to 0–1. For
                // example, a lens at anchored y -150 and 40 tall, on a track at anchored y -80 and
                // 500 tall, gives (150 + 20 - 80) / 500 = 0.18, and BuildEditor then centres its
                // node at 84 + 0.18 * 500 = 174.
                _lensPos[i] = Mathf.Clamp01(
                    (-rt.anchoredPosition.y + rt.sizeDelta.y / 2f - -_track.anchoredPosition.y) / _track.sizeDelta.y);
            }
        }

        private static Image IconOf(Button b)
        {
            // Takes the first Image, inactive ones included, whose name has the icon prefix; the
            // reward button's own background image does not match.
            foreach (var g in b.GetComponentsInChildren<Image>(true))
                if (g.name.StartsWith("Prophecy icon ", StringComparison.Ordinal)) return g;
            throw new InvalidOperationException("Beyond's reward icon is missing");
        }

        private static T Need<T>(T value, string what) where T : class
        {
            // Treats a destroyed Unity object as missing as well as a plain null; the what text
            // goes into the exception message.
            if (value == null || value is UnityEngine.Object u && !u)
                throw new InvalidOperationException("Beyond's " + what + " is missing");
            return value;
        }

        // ---------------------------------------------------------------- driving it

        private static void ClearSelection()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var sel = es ? es.currentSelectedGameObject : null;
            // While the window shows, the hidden original must hold no selection, so any selected
            // object inside its panel is deselected; Unhide later hands focus back.
            if (sel && sel.transform.IsChildOf(_panel.transform))
                es.SetSelectedGameObject(null);
        }

        // ---------------------------------------------------------------- the window

        private static void Hover(Button b, bool on)
        {
            // Enter records b. An exit counts only for the button currently recorded, so a late
            // exit from an earlier control cannot clear a newer hover. For example, enter A, enter
            // B, then exit A leaves B recorded.
            if (on) _over = b; else if (_over != b) return; else _over = null;
            // A destroyed button still updates the record, but no event is sent to it.
            if (b)
            {
                var pe = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
                var go = b.gameObject;
                if (on) UnityEngine.EventSystems.ExecuteEvents.Execute(go, pe, UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
                else UnityEngine.EventSystems.ExecuteEvents.Execute(go, pe, UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
            }
            _next = 0f;   // repaint on the next tick
        }

        /// <summary>
        /// The view shows selection by tinting a button's normal colour, so any colour other than
        /// white counts as lit. Tabs, reward cells and lens nodes all use this test.
        /// </summary>
        private static bool Lit(Button b) => b.colors.normalColor != Color.white;

        // Shrink with the hud, and to the screen.
        private static void Fit()
        {
            Vector2 s = _canvas.rect.size;
            // The scale is the smaller of the HUD scale and the fit to the screen. On a 1920x1080
            // canvas with the 1600 x 900 editor window, (1920 - 40) / 1600 = 1.175 and (1080 - 40)
            // / 900 ≈ 1.156, so a HUD scale of 1 wins.
            float scale = Mathf.Min(LanlaNia.Hud.HudRoot.Scale, Mathf.Min((s.x - Margin) / _w, (s.y - Margin) / H));
            if (_dlg.Panel.localScale.x != scale) _dlg.Panel.localScale = new Vector3(scale, scale, 1f);
        }

        private static void Press(Button b)
        {
            // Clicks reach the original only when its button is active in the hierarchy and
            // interactable, the same conditions under which it could be clicked directly.
            if (b && b.gameObject.activeInHierarchy && b.IsInteractable()) b.onClick.Invoke();
            _next = 0f;   // repaint on the next tick rather than waiting out the timer
        }

        /// <summary>
        /// Top offset that centres one line of text in a box of height h. For IntroH 22 and
        /// IntroFont 16 the line is 16 * 1.3 = 20.8 tall, so the offset is (22 - 20.8) / 2 = 0.6
        /// plus the style's baseline.
        /// </summary>
        private static float Centre(float h, TextStyle style)
            => (h - style.Size * Leading) / 2f + style.Baseline(Leading);

        private static TextMeshProUGUI Put(RectTransform parent, string name, TextStyle style,
            float x, float y, float w, float h, bool wrap, TextAlignmentOptions align = Left)
        {
            // A wrapped label starts one baseline below the box top and gets the full box size, so
            // it can take several lines. A single-line label is centred vertically by Centre and
            // limited to one line by Kit.OneLine.
            var t = Ui.Label(parent, name, style, 0, x,
                y + (wrap ? style.Baseline(Leading) : Centre(h, style)), w, align);
            if (wrap)
            {
                t.textWrappingMode = TextWrappingModes.Normal;
                t.rectTransform.sizeDelta = new Vector2(w, h);
            }
            else Kit.OneLine(t);
            return t;
        }

        private static void Auto(TMP_Text t, float min, float max)
        {
            // TextMeshPro shrinks the text between min and max to fit its box, which matters for
            // texts copied from the original whose length varies.
            t.enableAutoSizing = true;
            t.fontSizeMin = min;
            t.fontSizeMax = max;
        }

        private static void Show(Component c, bool on)
        {
            // Calls SetActive only on a real change, since Refresh calls this for many objects
            // every repaint.
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        private static RectTransform Card(string name, float x, float y, float w, float h)
        {
            var rt = TL(_page, name, x, y, w, h);
            // A rounded translucent box with a faint gold line, the common look of the cards, the
            // help box and the rail.
            Skinned(rt, Skin.Sliced(BoxSprite,
                new BoxStyle(BoxRadius, CardFill, CardLine, 1f)), 0, true);
            return rt;
        }

        private static RectTransform Over(string name, float x, float y, float w, float h)
        {
            var rt = TL(_mid, name, x, y, w, h);
            // A clear image that takes raycasts comes first, so clicks on the overlay do not reach
            // the grid or buttons beneath it; an opaque backing and the usual card box go over
            // that.
            Img(rt, null, Palette.Clear).raycastTarget = true;
            Skinned(rt, Skin.Sliced(PanelSprite, Backing), 0, true);
            Skinned(rt, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f)), 0, true);
            return rt;
        }

        private static Image Icon(RectTransform parent, string name, float x, float y, float size)
        {
            var i = Img(TL(parent, name, x, y, size, size), null, Color.white);
            // Keeps the copied sprites' proportions inside the square.
            i.preserveAspect = true;
            return i;
        }

        // ---------------------------------------------------------------- building it

        private static void Build()
        {
            // The overlay canvas is made once and reused by every dialog built later.
            if (!_canvas) _canvas = Kit.Overlay(Root, CanvasOrder);
            _w = _editable ? WEdit : W;
            // The dialog's close action presses the original close button, so closing takes the
            // view's own route.
            _dlg = new Dialog(_canvas, Root, _w, H, () => Press(_close), false)
            {
                FooterRight = true,
                PadManual = true,
            };
            // Turns off the dialog's full-screen shade image; the read fails if that image is
            // missing.
            Need(_dlg.Root.GetComponent<Image>(), "dialog shade").enabled = false;
            float innerW = _dlg.InnerW;
            // The page starts Pad * 2 + 4 = 28 px in from the panel edge; every later position is
            // relative to it.
            _page = TL(_dlg.Panel, "page", Pad * 2f + 4f, _dlg.ContentTop, innerW, _dlg.ContentH);

            // Reset so the first Refresh sets the title, and so no hover carries over from an
            // earlier dialog.
            _titleText = null;
            _over = null;
            _labels = new TextMeshProUGUI[TextFields.Length];

            // The favour icon sits at the page's top left, and its label starts 40 px in, beside
            // it.
            _favorUi = Icon(_page, "favoricon", 0f, 0f, FavorH);
            _labels[TFavor] = Put(_page, "favor", LanlaNia.Theme.TextStyle.SemiBold(FavorFont, Palette.Gold), 40f, 0f, innerW - FavorH - 8f, FavorH, false);
            _labels[TIntro] = Put(_page, "intro", LanlaNia.Theme.TextStyle.Body(IntroFont, Palette.Ash), 0f, IntroY, innerW, IntroH, false);
            _labels[TStatus] = Put(_page, "status", LanlaNia.Theme.TextStyle.Body(StatusFont, Palette.Linen),
                0f, StatusY, innerW, StatusH, true);
            Auto(_labels[TStatus], SmallMin, StatusFont);

            // The editor's parts beside the four cards, or else the help card.
            if (_editable) BuildEditor();
            else
            {
                // Without the editor, the help text has its own card to the right of the cards.
                var help = Card("help", HelpX, CardY, HelpW, HelpH);
                _labels[THelp] = Put(help, "t", LanlaNia.Theme.TextStyle.Body(HelpFont, Palette.Ash), Pad, Pad, HelpW - 2f * Pad, HelpH - 2f * Pad, true);
                Auto(_labels[THelp], HelpMin, HelpFont);
            }

            var titleStyle = LanlaNia.Theme.TextStyle.SemiBold(CardTitleFont, Palette.Gold, 0f);
            var markerStyle = LanlaNia.Theme.TextStyle.SemiBold(MarkerFont, Palette.Gold);
            var smallStyle = LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Ash);
            var frameSprite = Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, Palette.Clear, Palette.Gold, 1f));
            float lineW = CardW - 2f * Pad;
            _cardLabels = new TextMeshProUGUI[Slots][];
            _rewardUi = new Image[Slots];
            _lensUi = new Image[Slots];
            _frameUi = new Image[Slots];
            _fillUi = new RectTransform[Slots];
            for (int s = 0; s < Slots; s++)
            {
                // Card s goes in column s % 2 and row s / 2; for s = 3 that is x = 372 and y = 114
                // + 312 = 426.
                float x = (s % 2) * (CardW + CardGap);
                float y = CardY + (s / 2) * (CardH + CardGap);
                var card = Card("card" + s, x, y, CardW, CardH);
                // Gold frame that Refresh shows while the matching original card has its outline
                // enabled, which marks the selected card.
                _frameUi[s] = Skinned(card, frameSprite, 0, true);
                var cl = _cardLabels[s] = new TextMeshProUGUI[CardTextFields.Length];
                cl[0] = Put(card, "title", titleStyle, Pad, TitleY, lineW, TitleH, false);

                _rewardUi[s] = Icon(card, "reward", Pad, RewardY, RewardSize);
                _lensUi[s] = Icon(card, "lens", CardW - Pad - LensSize, LensY, LensSize);

                cl[1] = Put(card, "marker", markerStyle, MarkerX, MarkerY, MarkerW, MarkerH, false, Mid);
                cl[2] = Put(card, "trigger", smallStyle, Pad, TriggerY, lineW, TriggerH, true);
                Auto(cl[2], SmallMin, SmallFont);

                var track = TL(card, "track", Pad, TrackY, lineW, TrackH);
                Img(track, null, Palette.Black60);
                _fillUi[s] = TL(track, "fill", 0, 0, 0, TrackH);
                Img(_fillUi[s], null, Palette.Teal);

                cl[3] = Put(card, "progress", LanlaNia.Theme.TextStyle.Medium(ProgressFont, Palette.Parchment),
                    Pad, ProgressY, lineW, ProgressH, false);
                cl[4] = Put(card, "counts", LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Linen), Pad, CountsY, lineW, CountsH, true);
                Auto(cl[4], SmallMin, SmallFont);

                // Copied into a fresh local, because the lambdas would otherwise all capture the
                // single loop variable and see its final value.
                int at = s;
                // Hover and click on the new card act on the original card's button.
                var clicks = Kit.Clicks(card);
                clicks.m_onPointerEnter = h => Hover(_cardSrc[at], true);
                clicks.m_onPointerExit = h => Hover(_cardSrc[at], false);
                clicks.m_onLeftClick = h => Press(_cardSrc[at]);
            }
        }

        // ---------------------------------------------------------------- the editor's parts

        private static void BuildEditor()
        {
            var style = LanlaNia.Theme.TextStyle.SemiBold(CardTitleFont, Palette.Gold, 0f);
            // Sprites are made once here and shared by every tab, popup row, grid cell and lens
            // node.
            _tabOn = Skin.Sliced(34, Styles.RowOn);
            _tabHover = Skin.Sliced(34, Styles.RowHover);
            _rowOn = Skin.Sliced(PanelSprite, Styles.RowOn);
            _rowHover = Skin.Sliced(PanelSprite, Styles.RowHover);
            _slotBg = Skin.Box((int)Cell, (int)Cell, Styles.SlotHas);
            _slotOn = Skin.Box((int)Cell, (int)Cell, Styles.SlotEq);
            _nodeOff = Skin.Box((int)NodeSize, (int)NodeSize, Styles.SlotHas);
            _nodeOn = Skin.Box((int)NodeSize, (int)NodeSize, Styles.SlotEq);

            _editLabels = new TextMeshProUGUI[EditTextFields.Length];
            _mid = Card("middle", HelpX, CardY, MidW, HelpH);
            _editLabels[EEditor] = Put(_mid, "title", style, Pad, TitleY, MidIn, TitleH, false);

            // The tab bands are created by Tabs on the first refresh and again whenever the lit
            // tab changes.
            _tabRow = TL(_mid, "tabs", Pad, TabY, MidIn, TabH);
            _tabBands = new RectTransform[Groups];
            _tabLabels = new TextMeshProUGUI[Groups];
            _tabLit = -2;

            // Scrolls by whole cell steps; Grid sets the content height.
            _grid = new ScrollBox(_mid, "grid", GridW, GridH, CellStep);
            _grid.Place(Pad, GridY, GridW, GridH, 8f);
            int n = _rewardSrc.Length;
            _cellUi = new RectTransform[n];
            _cellBg = new Image[n];
            _cellIcon = new Image[n];
            // A null _cellOn makes the first Grid call lay out every cell.
            _cellOn = null;
            for (int i = 0; i < n; i++)
            {
                // Cells start at the origin and stay inactive until Grid places them.
                var cell = _cellUi[i] = TL(_grid.Content, "c" + i, 0, 0, Cell, Cell);
                _cellBg[i] = Skinned(cell, _slotBg, Styles.SlotHas.Pad);
                // Unique rewards carry Beyond's orange tint, as an overlay under the icon.
                if (_unique[i]) Img(TL(cell, "unique", 2, 2, Cell - 4, Cell - 4), null, UniqueFill);
                // The icon is inset 6 px on each side, leaving 66 - 12 = 54 px.
                _cellIcon[i] = Icon(cell, "icon", IconInset, IconInset, Cell - 2 * IconInset);
                // Each cell acts on the reward button with the same index.
                Clickable(cell, i, _rewardSrc);
            }

            // In the editor, the help text sits in the middle card below the grid instead of in
            // its own card.
            _labels[THelp] = Put(_mid, "help", LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Ash), Pad, EditHelpY, MidIn, EditHelpH, true);
            Auto(_labels[THelp], SmallMin, SmallFont);

            // Buttons on the left and right of the bottom row that press the original
            // saved-choices and apply buttons.
            _prevUi = new GoldButton(_mid, "previous", BtnW, () => Press(_savedChoices), BtnH, true, TextStyles.BtnDarkText);
            _prevUi.Root.anchoredPosition = new Vector2(Pad, -BtnY);
            _equipUi = new GoldButton(_mid, "equip", BtnW, () => Press(_apply), BtnH, false, null);
            _equipUi.Root.anchoredPosition = new Vector2(EquipX, -BtnY);

            _popup = Over("popup", Pad, PopupY, MidIn, PopupH);
            float popW = MidIn - 2f * Pad;
            _popTitle = Put(_popup, "title", style, Pad, TitleY, popW - PopCloseW - Pad, TitleH, false);
            // _popClose stays unset until ReadPopup runs, and Press ignores a missing button, so
            // this does nothing before a popup has been read.
            _popCloseUi = new GoldButton(_popup, "close", PopCloseW, () => Press(_popClose), 34, true, TextStyles.BtnDarkText);
            _popCloseUi.Root.anchoredPosition = new Vector2(MidIn - Pad - PopCloseW, -8f);
            _popNote = Put(_popup, "note", LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Ash), Pad, PopNoteY, popW, PopNoteH, true);
            Auto(_popNote, SmallMin, SmallFont);
            // The popup's inner width is 536 - 24 = 512; the rows are 11 px narrower than that,
            // and the list fills the popup from PopListY down to Pad above its bottom (452 px).
            float rowW = popW - 11f;
            float popListH = PopupH - PopListY - Pad;
            _popBox = new ScrollBox(_popup, "rows", rowW, popListH, PopRowStep);
            _popBox.Place(Pad, PopListY, rowW, popListH, 8f);
            // Clearing the record makes the next open popup be read afresh.
            _popSrc = null;
            _popup.gameObject.SetActive(false);

            _details = Over("details", Pad, EditHelpY, MidIn, DetailsH);
            _editLabels[EDetails] = Put(_details, "t", LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Linen), Pad, Pad, MidIn - 2f * Pad, DetailsH - 2f * Pad, true);
            Auto(_editLabels[EDetails], SmallMin, SmallFont);
            _details.gameObject.SetActive(false);

            // A rail card to the right of the middle card holds the title, value, fill track and
            // lens nodes.
            var rail = Card("rail", RailX, CardY, RailW, HelpH);

            float railW = RailW - 2f * Pad;
            _editLabels[ERailTitle] = Put(rail, "title", style, Pad, TitleY, railW, TitleH, false);
            _editLabels[ERailValue] = Put(rail, "value", LanlaNia.Theme.TextStyle.Medium(ProgressFont, Palette.Parchment),
                Pad, RailValueY, railW, RailValueH, false);
            // The track is centred in the rail: 106 + 8 / 2 = 110 = 220 / 2.
            var track = TL(rail, "track", RailTrackX, RailTrackY, RailTrackW, RailTrackH);
            Img(track, null, Palette.Black60);
            _railFillUi = TL(track, "fill", 0, 0, RailTrackW, 0);    // height follows on refresh
            Img(_railFillUi, null, RailFill);

            int k = _lensSrc.Length;
            _nodeBg = new Image[k];
            _nodeIcon = new Image[k];
            _nodeGroup = new CanvasGroup[k];
            _threshUi = new TextMeshProUGUI[k];
            var threshStyle = LanlaNia.Theme.TextStyle.Body(ThreshFont, Palette.Ash);
            for (int i = 0; i < k; i++)
            {
                bool even = i % 2 == 0;
                // The node's centre in the rail follows the lens's fraction along the original
                // track, computed in ReadEditor.
                float cy = RailTrackY + _lensPos[i] * RailTrackH;     // centre on the line
                float y = cy - NodeSize / 2f;
                float x = even ? NodeEvenX : NodeOddX;
                // The line runs between the node and the track, on the node's own side of it.
                float lx = even ? NodeEvenX + NodeSize : RailTrackX + RailTrackW;
                // For even nodes the line runs from 52 to 106, and for odd nodes from 114 to 168,
                // so it is 54 px long in both cases.
                float rx = even ? RailTrackX : NodeOddX;
                Img(TL(rail, "line" + i, lx, cy - LineH / 2f, rx - lx, LineH), null, RailLineColor);
                var node = TL(rail, "lens" + i, x, y, NodeSize, NodeSize);
                _nodeBg[i] = Skinned(node, _nodeOff, Styles.SlotHas.Pad);
                _nodeIcon[i] = Icon(node, "icon", IconInset, IconInset, NodeSize - 2 * IconInset);
                // Lets RefreshEditor dim the whole node, icon included, when its lens button is
                // not interactable.
                _nodeGroup[i] = node.gameObject.AddComponent<CanvasGroup>();
                // Each node acts on the lens button with the same index.
                Clickable(node, i, _lensSrc);
                // The label between the node it names and the track.
                _threshUi[i] = Put(rail, "th" + i, threshStyle,
                    even ? ThreshEvenX : ThreshOddX, y - 2f, ThreshW, ThreshH, false, Mid);
            }
        }

        private static void Clickable(RectTransform rt, int at, Button[] src)
        {
            // Used for grid cells and lens nodes: the index picks the original button in src, and
            // hover and click go to it.
            var clicks = Kit.Clicks(rt);
            clicks.m_onPointerEnter = h => Hover(src[at], true);
            clicks.m_onPointerExit = h => Hover(src[at], false);
            clicks.m_onLeftClick = h => Press(src[at]);
        }

        // ---------------------------------------------------------------- refresh

        private static void Refresh()
        {
            // Refresh runs every shown frame, but it does its work only once the throttle time has
            // passed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + RefreshEvery;

            // The cleaned title goes to the dialog header, not to a label, and is set only when it
            // changes.
            string name = Kit.Clean(_texts[TTitle].text);
            if (name != _titleText) { _titleText = name; _dlg.SetTitle(name, Loc.CloseBtn); }

            // The loop starts at 1 because index 0 is the title, which goes to the dialog header
            // and has no label.
            for (int i = 1; i < _labels.Length; i++) Kit.Copy(_labels[i], _texts[i]);
            var hovered = _hoveredRef();
            var cardDetails = _editable ? _cardDetailsRef() : null;
            // The help text brightens to Linen while the view reports a hovered control, unless
            // the editor's details box is open, in which case it stays Ash.
            _labels[THelp].color = hovered && hovered.isActiveAndEnabled
                && (!cardDetails || !cardDetails.activeSelf) ? Palette.Linen : Palette.Ash;
            Icon(_favorUi, _favorIcon);

            for (int s = 0; s < Slots; s++)
            {
                var ts = _cardTexts[s];
                var imgs = _cardImages[s];
                for (int i = 0; i < ts.Length; i++)
                {
                    // Each card label is shown or hidden with its original text, so a text the
                    // view hides is hidden here too.
                    Show(_cardLabels[s][i], ts[i].gameObject.activeSelf);
                    Kit.Copy(_cardLabels[s][i], ts[i]);
                }

                Show(_frameUi[s], _outlines[s].enabled);

                Icon(_rewardUi[s], imgs[IReward]);
                Icon(_lensUi[s], imgs[ILens]);

                float track = imgs[ITrack].rectTransform.sizeDelta.x;
                // The original's fill-to-track ratio, clamped to 0–1; a zero-width track gives 0.
                // With a track of 200 and a fill of 50 the ratio is 0.25, and the new 336 px track
                // (360 - 24) gets an 84 px fill.
                float frac = track > 0 ? Mathf.Clamp01(imgs[IFill].rectTransform.sizeDelta.x / track) : 0f;
                RectTransform fill = _fillUi[s];
                float th = ((RectTransform)fill.parent).sizeDelta.x * frac;
                if (fill.sizeDelta.x != th) fill.sizeDelta = new Vector2(th, TrackH);
            }

            if (_editable) RefreshEditor(cardDetails);
        }

        private static void RefreshEditor(GameObject cd)
        {
            // All editor texts are copied every repaint, the details text included even while its
            // box is closed.
            for (int i = 0; i < EditTextFields.Length; i++) Kit.Copy(_editLabels[i], _editTexts[i]);

            // Tabs first, so the grid below is set against the tab that is visibly on.
            Tabs();
            // Grid relies on the tab state set just before it, since the view decides which reward
            // buttons are active for each tab.
            Grid();

            float railH = _track.sizeDelta.y;
            // The same clamped ratio as the card bars, applied to height. For example, a 125 px
            // fill on a 500 px original track fills a quarter of the 500 px rail.
            float fraction = railH > 0 ? Mathf.Clamp01(_railFill.rectTransform.sizeDelta.y / railH) : 0f;
            if (_railFillUi.sizeDelta.y != RailTrackH * fraction)
                _railFillUi.sizeDelta = new Vector2(RailTrackW, RailTrackH * fraction);

            for (int i = 0; i < _lensSrc.Length; i++)
            {
                var lb = _lensSrc[i];
                // A lit lens gets the on frame; the sprite is written only when it changes.
                Sprite frame = Lit(lb) ? _nodeOn : _nodeOff;
                if (_nodeBg[i].sprite != frame) _nodeBg[i].sprite = frame;
                Icon(_nodeIcon[i], _lensIcons[i]);
                // A lens that is not interactable is shown at half opacity.
                float want = lb.IsInteractable() ? 1f : 0.5f;
                if (_nodeGroup[i].alpha != want) _nodeGroup[i].alpha = want;
                Kit.Copy(_threshUi[i], _lensThresholds[i]);
                // The threshold label turns gold when the lens icon is untinted white, and stays
                // Ash otherwise.
                _threshUi[i].color = _lensIcons[i].color == Color.white ? Palette.Gold : Palette.Ash;
            }

            // The bottom buttons follow the state of the original apply and saved-choices buttons
            // through Kit.Mirror.
            Kit.Mirror(_equipUi, _apply);
            Kit.Mirror(_prevUi, _savedChoices);
            Popup();
            // The details box opens and closes with the view's card-details object.
            bool open = cd && cd.activeSelf;
            Show(_details, open);
            if (open) Kit.Copy(_editLabels[EDetails], _editTexts[EDetails]);
        }

        private static void Tabs()
        {
            int lit = -1;
            // The last lit tab wins; -1 means none is lit.
            for (int g = 0; g < Groups; g++) if (Lit(_tabSrc[g])) lit = g;
            // A Kit.Band is built with its on state fixed, so when the lit tab changes, all four
            // bands are destroyed and built again.
            if (lit != _tabLit)
            {
                _tabLit = lit;
                var s = LanlaNia.Theme.TextStyles.Tab;
                for (int g = 0; g < Groups; g++)
                {
                    if (_tabBands[g]) UnityEngine.Object.Destroy(_tabBands[g].gameObject);
                    int at = g;
                    var band = _tabBands[g] = Kit.Band(_tabRow, 0, TabW, TabH, _tabOn, _tabHover, true, g == lit,
                        () => Press(_tabSrc[at]), out _);
                    // Bands are placed side by side, 136 px apart (TabW + TabGap).
                    band.anchoredPosition = new Vector2(g * (TabW + TabGap), 0);
                    _tabLabels[g] = Ui.Label(band, "t", s, 0, 0, Centre(TabH, s), TabW, Mid);
                    Kit.OneLine(_tabLabels[g]);
                }
            }
            // The labels are copied on every repaint, whether or not the bands were rebuilt.
            for (int g = 0; g < Groups; g++) Kit.Copy(_tabLabels[g], _tabTexts[g]);
        }

        private static void Grid()
        {
            int nAll = _rewardSrc.Length;
            // A new layout is needed on the first call, or as soon as any reward button's active
            // state differs from the last one seen.
            bool rebuild = _cellOn == null;
            if (rebuild) _cellOn = new bool[nAll];
            for (int i = 0; i < nAll; i++)
            {
                bool on = _rewardSrc[i].gameObject.activeSelf;
                if (on != _cellOn[i]) { _cellOn[i] = on; rebuild = true; }
            }
            if (rebuild)
            {
                // Packed in Beyond's own order: top row first, then left to right.
                var on = new List<int>();
                // Inactive rewards are hidden at once, and only the active ones take part in the
                // packing.
                for (int i = 0; i < nAll; i++)
                    if (_cellOn[i]) on.Add(i); else Show(_cellUi[i], false);
                // Sorting by descending anchored y and then ascending x follows the original's
                // visual order.
                on.Sort((x, y) =>
                {
                    var px = ((RectTransform)_rewardSrc[x].transform).anchoredPosition;
                    var py = ((RectTransform)_rewardSrc[y].transform).anchoredPosition;
                    int c = (-px.y).CompareTo(-py.y);   // Beyond's row: highest y = slot 0
                    return c != 0 ? c : px.x.CompareTo(py.x);
                });
                // With 6 columns of 74, Inset = (525 - 444 + 8) / 2 = 44.5, which leaves equal
                // margins around the 436 px of cells.
                const float Inset = (GridW - Cols * CellStep + TabGap) / 2f;   // centres the columns in the grid
                for (int i = 0; i < on.Count; i++)
                {
                    var rt = _cellUi[on[i]];
                    Show(rt, true);
                    // Cells fill rows left to right; entry 7 goes to column 1, row 1, at (118.5,
                    // -74).
                    rt.anchoredPosition = new Vector2(Inset + (i % Cols) * CellStep, -(i / Cols) * CellStep);
                }
                // The row count is rounded up, so 13 cells take 3 rows, and the content is 3 * 74
                // - 8 = 214 px tall; no cells give height 0.
                int rows = (on.Count + Cols - 1) / Cols;
                _grid.SetContentHeight(Mathf.Max(0, rows * CellStep - TabGap));
                // After a change of layout, the grid scrolls back to the top.
                _grid.ScrollTop();
            }
            for (int i = 0; i < nAll; i++)
            {
                if (!_cellOn[i]) continue;
                // Each visible cell's frame and icon follow its original button on every repaint.
                Sprite bg = Lit(_rewardSrc[i]) ? _slotOn : _slotBg;
                if (_cellBg[i].sprite != bg) _cellBg[i].sprite = bg;
                Icon(_cellIcon[i], _rewardIcons[i]);
            }
        }

        private static void Popup()
        {
            var src = _savedPopupRef();
            // Comparing the GameObject with null uses Unity's equality, so a destroyed popup
            // counts as closed.
            bool open = src != null;
            // The popup is re-read only when a different popup object appears, so its rows are
            // built once per object.
            if (open && src != _popSrc) ReadPopup(src);
            Show(_popup, open);
            if (!open) return;
            // Index 0 is the title and index 1 the description, in the order ReadPopup takes them.
            Kit.Copy(_popTitle, _popTexts[0]);
            Kit.Copy(_popNote, _popTexts[1]);
            Kit.Mirror(_popCloseUi, _popClose);
            for (int i = 0; i < _popRows.Length; i++) Kit.Copy(_popRowUi[i], _popRowTexts[i]);
        }

        private static void ReadPopup(GameObject p)
        {
            _popTexts = Kit.Others<Text>(p.transform, 2);   // title, description
            // The first button found under the popup is taken as its close button.
            _popClose = Kit.Others<Button>(p.transform, 1)[0];
            // The rows are the direct children of the first ScrollRect's content that carry a
            // Button; the read fails if the list or its content is missing.
            var rows = Need(Need(p.GetComponentInChildren<ScrollRect>(true), "Previous targets list").content, "Previous targets rows");
            var list = new List<Button>();
            for (int i = 0; i < rows.childCount; i++)
            {
                var b = rows.GetChild(i).GetComponent<Button>();
                if (b) list.Add(b);
            }
            _popRows = list.ToArray();
            _popRowTexts = new Text[_popRows.Length];
            for (int i = 0; i < _popRows.Length; i++)
                _popRowTexts[i] = Need(_popRows[i].GetComponentInChildren<Text>(true), "previous target label");
            _popSrc = p;

            RectTransform content = _popBox.Content;
            // Removes the rows built for the previous popup before new ones are added.
            for (int i = content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            float rowW = content.sizeDelta.x;
            var rowStyle = LanlaNia.Theme.TextStyle.Body(SmallFont, Palette.Linen);
            _popRowUi = new TextMeshProUGUI[_popRows.Length];
            for (int i = 0; i < _popRows.Length; i++)
            {
                int at = i;
                // Rows are stacked from the top of the content at steps of 70 px.
                var u = Kit.Band(content, i * PopRowStep, rowW, PopRowH, _rowOn, _rowHover, true, false,
                    () => Press(_popRows[at]), out _);
                // Each row's text box is two lines tall, 2 * 15 * 1.3 = 39 px, and centred in the
                // 64 px row at (64 - 39) / 2 = 12.5.
                _popRowUi[i] = Put(u, "t", rowStyle, RowPadX, (PopRowH - 2 * rowStyle.Size * Leading) / 2f,
                    rowW - 2 * RowPadX, 2 * rowStyle.Size * Leading, true);
                Auto(_popRowUi[i], SmallMin, SmallFont);

            }
            // Three rows give 3 * 70 - 6 = 204 px, which leaves out the gap after the last row.
            _popBox.SetContentHeight(Mathf.Max(0, _popRows.Length * PopRowStep - 6));
            _popBox.ScrollTop();
        }

        private static void Icon(Image to, Image from)
        {
            // Mirrors the source image's active state, sprite and colour, and writes each only
            // when it differs.
            Show(to, from.gameObject.activeSelf);
            if (to.sprite != from.sprite) to.sprite = from.sprite;
            if (to.color != from.color) to.color = from.color;
        }
    }
}

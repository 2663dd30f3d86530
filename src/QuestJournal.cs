/*
 * Keeps a restyled overlay window in step with Beyond's quest journal view, driven by a Harmony
 * postfix on Beyond's QuestPreviewService.Tick. Patch binds Beyond's static view fields by
 * reflection once. Each tick then re-reads the live panel when its reference changes, builds the
 * window the first time it should show, hides Beyond's panel behind it and copies text, visibility
 * and button state across at a throttled rate. Clicks on the window press Beyond's own buttons, so
 * the journal logic itself stays in Beyond. The window's height is recomputed from which view,
 * status line and recovery rows show, and the whole window is scaled to fit the canvas.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Beyond's quest journal window reskinned as a TalmeVik window on its own overlay canvas.
    /// Two views inside: the journal page with its recovery rows and a hint line, or the
    /// recovery confirmation card. The window sizes itself to whichever shows.
    /// </summary>
    internal static class QuestJournal
    {
        const string Name = "Beyond quest journal TalmeVik window";

        const string BeyondGuid = "brom8.beyond";
        const string Ns = "Beyond.Plugin.Runtime.";
        const string Root = "LanlaNia_PovQuestJournal";

        // Page width; the height follows the content.
        const float W = 960f, Frame = 170f;
        const float Margin = 40f;       // kept free around the window when it is scaled to fit
        const int CanvasOrder = 2002;

        /// <summary>
        /// StatusExtra is added below the brief when Beyond's status line shows, both to the bare
        /// page height and to where the recovery rows start.
        /// </summary>
        const float BodyH = 138f, StatusExtra = 64f, HeadingH = 34f;
        const int BriefY = 42, BriefH = 96;
        /// <summary>
        /// RecY equals StatusY, so recovery rows take the status line's place and are pushed down
        /// by StatusExtra when the status line shows.
        /// </summary>
        const int StatusY = 146, StatusH = 56;
        const int RecY = 146;                           // recovery rows (page coordinates)
        const float Pad = 12f;                          // card edge to its contents
        const float RowBtnW = 240f, RowReasonY = 68f, RowReasonH = 46f;
        const int RowBtnH = 48;
        /// <summary>
        /// RowPitch minus RowH leaves the 12px gap between the two recovery tiles.
        /// </summary>
        const int RowH = 126, RowPitch = 138;
        const int ConfHeadY = 12, ConfHeadH = 34;
        const int ConfBodyY = 58, ConfBodyH = 170, ConfReasonY = 236, ConfReasonH = 46;
        const int ConfBtnY = 294;
        /// <summary>
        /// Two buttons this wide plus three 12px pads span 12 + 434 + 12 + 434 + 12 = 904px across
        /// the confirmation card.
        /// </summary>
        const float ConfBtnW = 434f;
        /// <summary>
        /// ConfH is the button top plus button height plus Pad: 294 + 48 + 12 = 354.
        /// </summary>
        const int ConfH = 354;
        const int ConfBtnH = 48;

        const float ActW = 300f, FooterGap = 12f, HintW = 380f;

        const float HeadingFont = 24f, BriefFont = 18f, BriefMin = 15f;
        const float StatusFont = 17f, StatusMin = 14f, RecHeadFont = 17f;
        const float HintFont = 16f, HintMin = 13f;
        const float Leading = 1.3f;
        const float BoxRadius = 10f;

        const float RefreshEvery = 0.1f;
        const int BoxSprite = 40, PanelSprite = 64;  // the 9-sliced boxes
        const int Recoveries = 2;
        const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;

        static readonly Color CardFill = new Color(0f, 0f, 0f, 0.2f);
        static readonly Color CardLine = Palette.Rgba(214, 178, 110, 0.08f);

        static readonly BoxStyle Backing = new BoxStyle(BoxRadius,
            Palette.Rgba(29, 24, 21, 1f), Palette.Rgba(19, 15, 12, 1f), Palette.Clear, 1f);

        // The text fields, in the order of _labels; the T* constants index both.
        static readonly string[] TextFields = { "_heading", "_brief", "_status", "_hint",
            "_confirmationTitle", "_confirmationBody", "_confirmationReason" };
        const int THeading = 0, TBrief = 1, TStatus = 2, THint = 3, TCTitle = 4, TCBody = 5, TCReason = 6;

        /// <summary>
        /// Accessors for Beyond's static view fields, bound once in Patch and read again whenever a
        /// new panel appears.
        /// </summary>
        static AccessTools.FieldRef<GameObject> _panelRef, _contentRef, _recoveryRef, _confirmationRef;
        // _open and _return: Beyond shows one or the other, so the footer's action is
        // whichever one shows.
        static AccessTools.FieldRef<Text>[] _textRefs;
        static AccessTools.FieldRef<Button> _openRef, _returnRef, _agreeRef;
        static AccessTools.FieldRef<Button[]> _recButtonsRef, _dismissRef;
        static AccessTools.FieldRef<GameObject[]> _rowsRef;
        static AccessTools.FieldRef<Text[]> _rowTitlesRef, _rowReasonsRef;

        /// <summary>
        /// Beyond's close-or-cancel call, used by the window's own close button.
        /// </summary>
        static Action _close;

        /// <summary>
        /// _seen is the last panel reference read, compared on every tick; _panel is set only once
        /// Read has fully succeeded, so it stays null after a failed read.
        /// </summary>
        static GameObject _seen, _panel, _content, _recovery, _confirmation;
        static GameObject[] _rows;
        static Text[] _texts;                         // indices T*
        static Text[] _rowTitles, _rowReasons;        // per recovery row
        static Text _title;
        static Button _open, _return, _keep, _agree;
        static Button[] _recSrc, _dismissSrc;

        /// <summary>
        /// _broken is handed to Plugin.Guard; _shown records whether the window showed on the last
        /// tick, which Unhide uses to decide whether to hand focus back.
        /// </summary>
        static Unseen _beyond;
        static bool _broken, _shown;
        static Dialog _dlg;
        /// <summary>
        /// _canvas outlives rebuilds: Forget destroys only the dialog, and Build reuses the canvas
        /// if it still exists.
        /// </summary>
        static RectTransform _canvas, _page, _recArea, _confCard;
        static RectTransform[] _rowCards;
        static TextMeshProUGUI[] _labels;
        static TextMeshProUGUI[] _rowTitleUi, _rowReasonUi;
        static GoldButton _act, _keepUi, _agreeUi;
        static GoldButton[] _recUi, _dismissUi;
        static string _titleText;
        static bool _actShown;
        /// <summary>
        /// _sized is the last layout key Size used; _h is the current window height, which Fit and
        /// Size share; _next is the unscaled time of the next allowed refresh.
        /// </summary>
        static int _sized;
        static float _h, _next;

        internal static string Patch(Harmony harmony)
        {
            // Null means either that Beyond is not loaded or, further down, that the patch went
            // in; any other return is Reflect's description of what it could not find.
            if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
            Reflect.Begin();
            Type service = Reflect.Type(Ns + "QuestPreviewService", true);
            Type view = Reflect.Type(Ns + "QuestPreviewView", true);
            // Checked before the member lookups, which need both types.
            if (Reflect.Missing != null) return Reflect.Missing;

            MethodInfo tick = Reflect.Method(service, "Tick", Type.EmptyTypes, true);
            _panelRef = Reflect.Static<GameObject>(view, "_panel", true);
            _contentRef = Reflect.Static<GameObject>(view, "_content", true);
            _recoveryRef = Reflect.Static<GameObject>(view, "_recovery", true);
            _confirmationRef = Reflect.Static<GameObject>(view, "_confirmation", true);
            _textRefs = new AccessTools.FieldRef<Text>[TextFields.Length];
            // _textRefs follows the order of TextFields, so the T* indices address it as well.
            for (int i = 0; i < TextFields.Length; i++) _textRefs[i] = Reflect.Static<Text>(view, TextFields[i], true);
            _openRef = Reflect.Static<Button>(view, "_open", true);
            _returnRef = Reflect.Static<Button>(view, "_return", true);
            _agreeRef = Reflect.Static<Button>(view, "_confirmDismiss", true);
            _recButtonsRef = Reflect.Static<Button[]>(view, "RecoveryButtons", true);
            _dismissRef = Reflect.Static<Button[]>(view, "DismissButtons", true);
            _rowsRef = Reflect.Static<GameObject[]>(view, "RecoveryRows", true);
            _rowTitlesRef = Reflect.Static<Text[]>(view, "RecoveryTitles", true);
            _rowReasonsRef = Reflect.Static<Text[]>(view, "RecoveryReasons", true);
            _close = Reflect.Call<Action>(view, "CloseOrCancelConfirmation", Type.EmptyTypes, true);
            // Nothing is patched unless every field and the close call resolved.
            if (Reflect.Missing != null) return Reflect.Missing;

            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(QuestJournal), "TickPostfix"));
            return null;
        }

        // --- Tick -----------------------------------------------------------

        static void TickPostfix()
        {
            // A skin bug must switch the skin off, not break Beyond's tick.
            Plugin.Guard(ref _broken, Name, TickStored, CleanupStored);
        }

        /// <summary>
        /// Stored once so every tick hands Guard the same two delegate instances.
        /// </summary>
        static readonly Action TickStored = Tick, CleanupStored = Cleanup;

        static void Tick()
        {
            // A window destroyed under us is hidden and dropped.
            if (_dlg != null && !_dlg.Root) { _dlg.Show(false); _dlg = null; }

            // The read keys on the panel reference rather than its visible flag, so a new or
            // destroyed panel is caught whatever its state.
            GameObject panel = _panelRef();
            // Also re-reads when the cached panel was destroyed while the static field still holds
            // the same reference.
            if (panel != _seen || (_panel != null && !_panel))
            {
                // Forget runs before _seen is replaced, while the old panel is still known, so
                // Beyond's panel is restored and the old window destroyed.
                Forget();
                _seen = panel;
                // Read throws if any required object is missing, which leaves _panel null and the
                // window unbuilt.
                if (panel) Read(panel);
            }

            // The window stands in only while Beyond's panel is open, the plugin is active and no
            // gamepad is in use; otherwise Beyond's own panel is left as it is.
            bool shown = _panel && _panel.activeSelf && LanlaNia.Plugin.Active && !ZInput.IsGamepadActive();
            // Build must run before the Refresh below, which fills the labels and buttons that
            // Build creates.
            if (shown && _dlg == null) Build();
            if (_dlg != null)
            {
                _dlg.Show(shown);
                _dlg.Tick();
                // Fit uses the height left by the previous Size, and it runs on every tick, so a
                // later Size or a canvas resize is applied on the next one.
                if (_dlg.Shown) Fit();
            }

            // While ours shows, Beyond's own panel is hidden.
            if (shown)
            {
                _beyond.Hide(_panel.transform, true);
                ClearSelection();
                Refresh();
            }
            else Unhide();
            // The non-short-circuit & only combines two bools here; _shown is true only if the
            // dialog really showed this tick.
            _shown = (_dlg != null && _dlg.Shown) & shown;
        }

        static void Unhide()
        {
            // Handing the panel back while it stays open: ClearSelection took the focus
            // from it, so give it a button again.
            if (_shown && _panel && _panel.activeSelf)
            {
                EventSystem e = EventSystem.current;
                // Only on the journal page, and only when nothing else already has focus.
                if (e && !e.currentSelectedGameObject && _content.activeSelf)
                {
                    // Prefers Beyond's open or return button, then the first recovery offer; with
                    // neither shown, nothing is selected.
                    Button b = Act().gameObject.activeSelf ? Act() : _rows[0].activeSelf ? _recSrc[0] : null;
                    if (b) e.SetSelectedGameObject(b.gameObject);
                }
            }
            // Runs on every tick the window is not shown, not only at hand-over.
            _beyond.Restore();
        }

        static void Forget()
        {
            // Unhide reads _panel, so it must run before _panel is cleared at the end.
            Unhide();
            if (_dlg != null) _dlg.Show(false);
            if (_dlg != null && _dlg.Root) UnityEngine.Object.Destroy(_dlg.Root.gameObject);
            _dlg = null;
            _panel = null;
        }

        static void Cleanup()
        {
            // Restore and hiding still run in finally even if Unhide throws, so Beyond's panel
            // does not stay hidden.
            try { Unhide(); }
            finally
            {
                _shown = false;
                _beyond.Restore();
                if (_dlg != null) _dlg.Show(false);
                // The root is only deactivated here, not destroyed; a later Forget still destroys
                // it.
                if (_dlg != null && _dlg.Root) _dlg.Root.gameObject.SetActive(false);
            }
        }

        static void Read(GameObject panel)
        {
            _texts = new Text[TextFields.Length];
            for (int i = 0; i < _texts.Length; i++)
                _texts[i] = Need(_textRefs[i](), TextFields[i]);
            _content = Need(_contentRef(), "_content");
            _recovery = Need(_recoveryRef(), "_recovery");
            _confirmation = Need(_confirmationRef(), "_confirmation");
            _open = Need(_openRef(), "_open");
            _return = Need(_returnRef(), "_return");
            _agree = Need(_agreeRef(), "_confirmDismiss");
            _recSrc = Rows(_recButtonsRef(), "RecoveryButtons");
            _dismissSrc = Rows(_dismissRef(), "DismissButtons");
            _rows = Rows(_rowsRef(), "RecoveryRows");
            _rowTitles = Rows(_rowTitlesRef(), "RecoveryTitles");
            _rowReasons = Rows(_rowReasonsRef(), "RecoveryReasons");
            // _title and _keep are found through Kit.Others rather than read from Beyond's fields;
            // _agree is passed along when looking up _keep.
            _title = Kit.Others<Text>(panel.transform, 1)[0];
            _keep = Kit.Others<Button>(_confirmation.transform, 1, _agree)[0];
            // Assigned last, so a throw in any lookup above leaves no half-read panel in use.
            _panel = panel;
            // Zero lets the first Refresh after a read run at once.
            _next = 0f;
        }

        // Recovery has two offers, and the views built for them rely on the count.
        static T[] Rows<T>(T[] all, string what) where T : class
        {
            // Exactly two entries are required, because Build creates two tiles and Refresh
            // indexes 0 and 1 without checks.
            if (Need(all, what).Length != Recoveries)
                throw new InvalidOperationException("Beyond's recovery row count changed");
            var copy = new T[Recoveries];
            // Each entry is checked on its own, and the copy keeps later changes to Beyond's array
            // from reaching the tiles.
            for (int i = 0; i < Recoveries; i++) copy[i] = Need(all[i], what + " entry");
            return copy;
        }

        // A destroyed Unity object counts as missing too.
        static T Need<T>(T value, string what) where T : class
        {
            // Parsed as value == null || (value is Object o && !o); Unity's bool conversion is
            // false for destroyed objects.
            if (value == null || value is UnityEngine.Object o && !o)
                throw new InvalidOperationException("Beyond's " + what + " is missing");
            return value;
        }

        static void ClearSelection()
        {
            EventSystem e = EventSystem.current;
            GameObject sel = e ? e.currentSelectedGameObject : null;
            // Only a selection inside Beyond's panel is cleared, so focus elsewhere is left alone;
            // Unhide gives the panel a selection again when it is handed back.
            if (sel && sel.transform.IsChildOf(_panel.transform)) e.SetSelectedGameObject(null);
        }

        // --- Window ---------------------------------------------------------

        // Scales the window down to fit the screen, never above the HUD scale.
        static void Fit()
        {
            Vector2 ui = _canvas.rect.size;
            // The scale is the smallest of the HUD scale and the two fits with Margin kept free:
            // on a 1920×1080 canvas with _h 308, (1880/960, 1040/308) gives (1.96, 3.38), so the
            // HUD scale wins at 1 or below; on 800×600, 760/960 gives 0.79.
            float fit = Mathf.Min(HudRoot.Scale, Mathf.Min((ui.x - Margin) / W, (ui.y - Margin) / _h));
            // Writes only on change, so an unchanged scale causes no transform update.
            if (_dlg.Panel.localScale.x != fit) _dlg.Panel.localScale = new Vector3(fit, fit, 1f);
        }

        static void Press(Button b)
        {
            // An inactive or non-interactable Beyond button is never invoked, even if our copy was
            // clicked before the next refresh hid it.
            if (b && b.gameObject.activeInHierarchy && b.IsInteractable()) b.onClick.Invoke();
            // Forces the next Refresh to run at once, so the result of the press shows without the
            // 0.1 s wait.
            _next = 0f;
        }

        /// <summary>
        /// If _open is inactive, _return is returned whether or not it shows.
        /// </summary>
        static Button Act() => _open.gameObject.activeSelf ? _open : _return;

        static float Centre(float h, TextStyle style)
            => (h - style.Size * Leading) * .5f + style.Baseline(Leading);

        // Wrapped labels hang from the top of their box; single lines are centred in it.
        static TextMeshProUGUI Put(RectTransform parent, string name, TextStyle style,
            float x, float y, float w, float h, bool wrap)
        {
            var t = Ui.Label(parent, name, style, 0f, x, y + (wrap ? style.Baseline(Leading) : Centre(h, style)), w, Left);
            // Wrapped labels get the full box as their size, which gives auto-sizing its limits;
            // single lines are left to Kit.OneLine.
            if (wrap) { t.textWrappingMode = TextWrappingModes.Normal; t.rectTransform.sizeDelta = new Vector2(w, h); }
            else Kit.OneLine(t);
            return t;
        }

        // Long copy shrinks to fit its box rather than spilling out of it.
        static void Auto(TMP_Text t, float min, float max)
        {
            t.enableAutoSizing = true;
            t.fontSizeMin = min;
            t.fontSizeMax = max;
        }

        static void Show(Component c, bool on)
        {
            // Called for every element on each refresh, so it only calls SetActive when the state
            // changes.
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        static GoldButton Btn(RectTransform parent, string name, float x, float y, float w, int h, Func<Button> src)
        {
            // The source button is looked up when clicked rather than when built, so the press
            // always reaches what the lambda returns at that moment.
            var u = new GoldButton(parent, name, w, () => Press(src()), h);
            // Positions are given as distances down from the top, so y is negated for Unity's
            // upward axis.
            u.Root.anchoredPosition = new Vector2(x, -y);
            return u;
        }

        static void Build()
        {
            if (!_canvas) _canvas = Kit.Overlay(Root, CanvasOrder);

            // Starts at the bare page height; Size changes it once the first Refresh knows what
            // shows.
            _h = Frame + BodyH;
            // The dialog's own close calls Beyond's close-or-cancel and refreshes at once, so it
            // cancels a confirmation or closes the journal the same way Beyond's handler does.
            _dlg = new Dialog(_canvas, Root, W, _h, () => { _close(); _next = 0f; }, header: false, resume: false) { FooterRight = true, PadManual = true };
            // No dim behind it; the window carries its own backing instead.
            Need(_dlg.Root.GetComponent<Image>(), "dialog shade").enabled = false;
            // Set as first sibling so the backing is drawn behind all the content added after it.
            Ui.Skinned(_dlg.Panel, Skin.Sliced(PanelSprite, Backing, innerInset: -1)).transform.SetAsFirstSibling();

            float cw = _dlg.InnerW;   // content width in inner coordinates

            _page = Ui.TL(_dlg.Panel, "page", 28f, _dlg.ContentTop, cw, _dlg.ContentH);
            _titleText = null;
            // Size's keys run from −1 to 5, so int.MinValue forces the first Size to lay out; a
            // null _titleText does the same for the title.
            _sized = int.MinValue;

            _labels = new TextMeshProUGUI[TextFields.Length];
            _labels[THeading] = Put(_page, "heading", TextStyle.SemiBold(HeadingFont, Palette.Gold), 0f, 0f, cw, HeadingH, wrap: false);
            _labels[TBrief] = Put(_page, "brief", TextStyle.Body(BriefFont, Palette.Parchment), 0f, BriefY, cw, BriefH, wrap: true);
            Auto(_labels[TBrief], BriefMin, BriefFont);
            _labels[TStatus] = Put(_page, "status", TextStyle.Body(StatusFont, Palette.Linen), 0f, StatusY, cw, StatusH, wrap: true);
            Auto(_labels[TStatus], StatusMin, StatusFont);

            // Two tiles, 12px apart, each with its two buttons on the right.
            _recArea = Ui.TL(_page, "recovery", 0f, RecY, cw, Recoveries * RowPitch);
            _rowCards = new RectTransform[Recoveries];
            _rowTitleUi = new TextMeshProUGUI[Recoveries];
            _rowReasonUi = new TextMeshProUGUI[Recoveries];
            _recUi = new GoldButton[Recoveries];
            _dismissUi = new GoldButton[Recoveries];
            for (int i = 0; i < Recoveries; i++)
            {
                int at = i;
                // Tiles sit RowPitch apart, so the second starts at 138 and the area's height 2 ×
                // 138 includes a trailing gap that Size leaves out.
                var card = _rowCards[i] = Ui.TL(_recArea, "row" + i, 0f, i * RowPitch, cw, RowH);
                Ui.Skinned(card, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f), innerInset: -1));
                float inner = cw - 2 * Pad;
                // Title and both buttons share the top line; the reason wraps below.
                _rowTitleUi[i] = Put(card, "title", TextStyle.SemiBold(RecHeadFont, Palette.Gold), Pad, Pad, inner - 2 * RowBtnW - 2 * Pad, RowBtnH, wrap: false);
                _recUi[i] = Btn(card, "recover", inner - 2 * RowBtnW, Pad, RowBtnW, RowBtnH, () => _recSrc[at]);
                // Dismiss runs from inner − 228 to inner + 12 = cw − 12, leaving 12px between the
                // two buttons and Pad to the tile's right edge.
                _dismissUi[i] = Btn(card, "dismiss", inner - RowBtnW + Pad, Pad, RowBtnW, RowBtnH, () => _dismissSrc[at]);
                _rowReasonUi[i] = Put(card, "reason", TextStyle.Body(StatusFont, Palette.Ash), Pad, RowReasonY, inner, RowReasonH, wrap: true);
                Auto(_rowReasonUi[i], StatusMin, StatusFont);
            }
            // Hidden until Refresh finds Beyond's recovery view shown.
            _recArea.gameObject.SetActive(false);

            // Confirmation card: heading, body, the recovery reason, then the two buttons
            // side by side across the card.
            _confCard = Ui.TL(_dlg.Panel, "confirm", 28f, _dlg.ContentTop, cw, ConfH);
            Ui.Skinned(_confCard, Skin.Sliced(BoxSprite, new BoxStyle(BoxRadius, CardFill, CardLine, 1f), innerInset: -1));
            float cfw = cw - 2 * Pad;   // inner
            _labels[TCTitle] = Put(_confCard, "head", TextStyle.SemiBold(HeadingFont, Palette.Gold), Pad, ConfHeadY, cfw, ConfHeadH, wrap: false);
            _labels[TCBody] = Put(_confCard, "body", TextStyle.Body(BriefFont, Palette.Parchment), Pad, ConfBodyY, cfw, ConfBodyH, wrap: true);
            Auto(_labels[TCBody], BriefMin, BriefFont);
            _labels[TCReason] = Put(_confCard, "reason", TextStyle.Body(StatusFont, Palette.Linen), Pad, ConfReasonY, cfw, ConfReasonH, wrap: true);
            Auto(_labels[TCReason], StatusMin, StatusFont);
            _keepUi = Btn(_confCard, "keep", Pad, ConfBtnY, ConfBtnW, ConfBtnH, () => _keep);
            // The agree button starts at 24 + 434 = 458, after keep and a second pad.
            _agreeUi = Btn(_confCard, "agree", 2 * Pad + ConfBtnW, ConfBtnY, ConfBtnW, ConfBtnH, () => _agree);
            _confCard.gameObject.SetActive(false);

            // The footer's action: Beyond's open or return button, whichever shows.
            _act = new GoldButton(_dlg.Panel, "act", ActW, () => Press(Act()), 50);

            TextStyle hintStyle = TextStyle.Body(HintFont, Palette.Ash);
            // Placed on the footer line: _h − 28 − 50 is the top of the 50px band, and Centre puts
            // the single line in its middle; Size moves it whenever the height changes.
            _labels[THint] = Ui.Label(_dlg.Panel, "hint", hintStyle, 0f, 28f, _h - 28f - 50f + Centre(50f, hintStyle), HintW, Left);
            Kit.OneLine(_labels[THint]);
            Auto(_labels[THint], HintMin, HintFont);
        }

        // Mirrors Beyond's view at most every RefreshEvery seconds.
        static void Refresh()
        {
            // Unscaled time keeps the mirror updating while game time is paused or slowed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + RefreshEvery;

            bool reading = _content.activeSelf;   // the journal page itself
            bool cards = _confirmation.activeSelf;
            Show(_page, reading);
            Show(_confCard, cards);

            // Relies on _labels and TextFields sharing the T* order, so each label copies its own
            // Beyond text.
            for (int i = 0; i < _labels.Length; i++) Kit.Copy(_labels[i], _texts[i]);
            bool status = _texts[TStatus].gameObject.activeSelf;
            Show(_labels[TStatus], status);
            Show(_labels[THint], reading);

            Kit.Mirror(_act, Act(), null, reading);
            // Recovery rows appear only on the journal page, never over the confirmation card.
            bool recovery = reading && _recovery.activeSelf;
            Show(_recArea, recovery);
            int rows = 0;
            for (int i = 0; i < Recoveries; i++)
            {
                bool show = recovery && _rows[i].activeSelf;
                Show(_rowCards[i], show);
                if (!show) continue;
                rows++;
                Kit.Copy(_rowTitleUi[i], _rowTitles[i]);
                Kit.Copy(_rowReasonUi[i], _rowReasons[i]);
                Kit.Mirror(_recUi[i], _recSrc[i], null, true);
                Kit.Mirror(_dismissUi[i], _dismissSrc[i], null, true);
            }
            Kit.Mirror(_keepUi, _keep, null, cards);
            Kit.Mirror(_agreeUi, _agree, null, cards);

            // Title and footer are laid out again only when the title or the action's
            // presence changes.
            bool actOn = _act.Root.gameObject.activeSelf;
            string title = Kit.Clean(_title.text);
            // Resetting _actShown to the opposite of actOn forces the footer to be laid out again
            // after every title change.
            if (title != _titleText) { _titleText = title; _dlg.SetTitle(title, Loc.CloseBtn); _actShown = !actOn; }
            if (actOn != _actShown) { _actShown = actOn; _dlg.LayoutFooter(_act, FooterGap); }

            Size(cards, status, rows);
        }

        // Sizes the window to its content, only when the view's shape changes.
        static void Size(bool confirm, bool status, int rows)
        {
            // Encodes the view's shape: −1 for the confirmation card, else rows × 2 + status, so
            // two rows with a status line give 5 and nothing extra gives 0.
            int key = confirm ? -1 : rows * 2 + (status ? 1 : 0);
            if (key == _sized) return;
            _sized = key;
            float top = status ? RecY + StatusExtra : RecY;
            // The recovery area moves down by StatusExtra when the status line shows; the
            // confirmation view leaves it where it was.
            if (!confirm) _recArea.anchoredPosition = new Vector2(0f, -top);
            // Rows drop the trailing 12px gap: a status line with two rows gives 210 + 2 × 138 −
            // 12 = 474, and a window 644 tall.
            float content = confirm ? ConfH : rows > 0 ? top + rows * RowPitch - 12f : BodyH + (status ? StatusExtra : 0f);
            float want = Frame + content;

            // A bare page gives 170 + 138 = 308, the height Build started with, so the first
            // layout changes nothing.
            if (want == _h) return;
            Vector2 p = _labels[THint].rectTransform.anchoredPosition;
            // The hint follows the footer: its y falls by the growth, so going from 308 to 644
            // moves it 336px down.
            _labels[THint].rectTransform.anchoredPosition = new Vector2(p.x, p.y - (want - _h));
            _h = want;
            _dlg.SetSize(W, want);
        }
    }
}

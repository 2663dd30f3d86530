/*
 * Rebuilds the hall map window's book as a craft page. It reads the window's private static fields
 * through reflected references and re-lays its cells, link lines, plan images and texts into a
 * layout of its own. Patch resolves every reference and registers the page with CraftHost, and the
 * constructor builds the fixed widgets. Each Draw call copies the window's state at most once
 * every 0.1 s and shows the board or the chart depending on whether the window's board area is
 * active. Clicks and hovers on squares are sent back to the window, and each one clears the
 * throttle so the next Draw refreshes at once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Encounters.HallMaps;
namespace LanlaNia.PovSkills;
internal sealed class BookView : ICraftPage
{
    /// <summary>
    /// Layout heights in UI units. Top is both the vertical offset of the board and chart and the
    /// starting side length of a new square.
    /// </summary>
    private const float SummaryH = 44, DetailH = 118, ButtonsH = 62, Top = 64;
    private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft, Mid = TextAlignmentOptions.Top;

    // The book's reflected surface only; every visual decision is local.
    private static readonly Type Win = typeof(HallMapWindow);
    /// <summary>
    /// Filled once by Patch and shared by every BookView, so Patch must have succeeded before any
    /// view is built.
    /// </summary>
    private static AccessTools.FieldRef<RectTransform> _boardArea, _mapArea, _planArea;
    private static AccessTools.FieldRef<TMP_Text> _info, _summary, _detailTitle, _detailBody, _hint,
        _mapText, _status, _packLabel, _newLabel, _launchLabel;
    private static AccessTools.FieldRef<UnityEngine.UI.Button> _pack, _newBoard, _launch, _fresh;
    private static AccessTools.FieldRef<HallMapWindow.Cell> _mapCell;
    private static AccessTools.FieldRef<List<HallMapWindow.Cell>> _cells;
    private static AccessTools.FieldRef<List<Image>> _links, _plan;
    private static AccessTools.FieldRef<(int c, int r)> _hover;
    private static AccessTools.FieldRef<int> _seen;
    private static AccessTools.FieldRef<float> _cs;
    /// <summary>
    /// Per-cell accessors for a cell's column and row, which BoardView uses to place squares and
    /// Hover uses to build the hover key.
    /// </summary>
    private static AccessTools.FieldRef<HallMapWindow.Cell, int> _c, _r;
    private static AccessTools.FieldRef<HallMapWindow.Cell, Image> _icon, _frame;
    private static Action<HallMapWindow.Cell, PointerEventData.InputButton> _click;
    private static Action _askPack, _askNewBoard, _askLaunch;

    private readonly RectTransform _root, _board, _linkLayer, _detail, _map, _planBox;
    private readonly float _w;
    private readonly TextMeshProUGUI _title, _infoText, _summaryText, _detailName, _detailText,
        _mapLines, _hintText, _statusText;
    private readonly GoldButton _packBtn, _newBtn, _launchBtn, _freshBtn;
    private readonly Square _mapSquare;
    private readonly Sprite _slotBg;
    /// <summary>
    /// _h is the root height seen last. _next is the unscaled time before which Draw skips
    /// refreshing, so setting it to 0 forces a refresh on the next call.
    /// </summary>
    private float _h, _next;
    /// <summary>
    /// Records whether the current left press began over a square, so releasing that press is not
    /// also treated as a drop.
    /// </summary>
    private bool _pressedOnSquare;

    private sealed class Square
    {
        public RectTransform Root;
        public Image Frame, Icon;
        public CanvasGroup Group;
        public HallMapWindow.Cell Pov;
    }

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        _boardArea = Reflect.Static<RectTransform>(Win, "boardArea", true);
        _mapArea = Reflect.Static<RectTransform>(Win, "mapArea", true);
        _planArea = Reflect.Static<RectTransform>(Win, "planArea", true);
        _info = Reflect.Static<TMP_Text>(Win, "info", true);
        _summary = Reflect.Static<TMP_Text>(Win, "summary", true);
        _detailTitle = Reflect.Static<TMP_Text>(Win, "detailTitle", true);
        _detailBody = Reflect.Static<TMP_Text>(Win, "detailBody", true);
        _hint = Reflect.Static<TMP_Text>(Win, "hint", true);
        _mapText = Reflect.Static<TMP_Text>(Win, "mapText", true);
        _status = Reflect.Static<TMP_Text>(Win, "status", true);
        _packLabel = Reflect.Static<TMP_Text>(Win, "packLabel", true);
        _newLabel = Reflect.Static<TMP_Text>(Win, "newLabel", true);
        _launchLabel = Reflect.Static<TMP_Text>(Win, "launchLabel", true);
        _pack = Reflect.Static<UnityEngine.UI.Button>(Win, "pack", true);
        _newBoard = Reflect.Static<UnityEngine.UI.Button>(Win, "newBoard", true);
        _launch = Reflect.Static<UnityEngine.UI.Button>(Win, "launch", true);
        _fresh = Reflect.Static<UnityEngine.UI.Button>(Win, "fresh", true);
        _mapCell = Reflect.Static<HallMapWindow.Cell>(Win, "mapCell", true);
        _cells = Reflect.Static<List<HallMapWindow.Cell>>(Win, "cells", true);
        _links = Reflect.Static<List<Image>>(Win, "links", true);
        _plan = Reflect.Static<List<Image>>(Win, "plan", true);
        _hover = Reflect.Static<(int, int)>(Win, "hover", true);
        _seen = Reflect.Static<int>(Win, "seen", true);
        _cs = Reflect.Static<float>(Win, "cs", true);
        _c = Reflect.Field<HallMapWindow.Cell, int>("C", true);
        _r = Reflect.Field<HallMapWindow.Cell, int>("R", true);
        _icon = Reflect.Field<HallMapWindow.Cell, Image>("Icon", true);
        _frame = Reflect.Field<HallMapWindow.Cell, Image>("Frame", true);
        _askPack = Reflect.Call<Action>(Win, "AskPack", Type.EmptyTypes, true);
        _askNewBoard = Reflect.Call<Action>(Win, "AskNewBoard", Type.EmptyTypes, true);
        _askLaunch = Reflect.Call<Action>(Win, "AskLaunch", Type.EmptyTypes, true);
        _click = Reflect.Call<Action<HallMapWindow.Cell, PointerEventData.InputButton>>(Win, "Click",
            new[] { typeof(HallMapWindow.Cell), typeof(PointerEventData.InputButton) }, true);
        // A non-null Reflect.Missing after the lookups is returned as is, and the page is then not
        // registered with CraftHost.
        if (Reflect.Missing != null) return Reflect.Missing;
        return CraftHost.Add(harmony, new()
        {
            Name = "Book of the Halls", Id = "povbook", Pov = PovWindow.Book,
            Wanted = _ => CraftHost.Open(PovWindow.Book) && _boardArea() && _mapArea(),
            Make = (view, cover) => new BookView(view, cover),
            PadHints = h =>
            {
                // The right-stick hint reads as move on the board and as place in the other two
                // phases.
                h.Add(Phase() == 0 ? Loc.HintMove : Loc.HintPlace, Pad.Btn.RStick);
                // The B hint takes its label from whichever of the window's buttons belongs to the
                // current phase.
                var b = Phase() switch
                {
                    1 => _launchLabel().text,
                    0 => _packLabel().text,
                    _ => _fresh().GetComponentInChildren<TMP_Text>().text,
                };
                // If the cleaned label is empty, no B hint is added.
                var note = Kit.Clean(b);
                if (note.Length > 0) h.Add(note, Pad.Btn.B);
            },
            PadPhase = Phase,
            KeyHints = h => { if (Phase() == 0) h.Add(Loc.Take, Loc.RMB); },
        });
    }

    // 0 is the board, 2 the fresh-start screen, 1 the chart.
    private static int Phase() => _boardArea().gameObject.activeSelf ? 0 : (_fresh() != null && _fresh().gameObject.activeSelf ? 2 : 1);
    #region The view's own three parts

    private readonly List<Square> _squares = [];
    private readonly List<Image> _linkImgs = [], _planImgs = [];

    private BookView(CraftView view, CraftCover cover)
    {
        // _w is the panel width minus SummaryH. For example, a 600-wide panel gives a 556-wide
        // layout.
        _root = cover.Root; _w = view.Panel.sizeDelta.x - SummaryH;
        _slotBg = Skin.Sliced(48, Styles.SlotHas);
        var h = TextStyles.Heading; var l = TextStyles.Legend; var s = TextStyle.Body(14);
        _title = Ui.Label(_root, "title", h, 0, 0, h.Baseline(1.3f), _w, Left);
        _infoText = Ui.Label(_root, "info", l, 0, 0, 28 + l.Baseline(1.3f), _w, Left);
        _infoText.color = Palette.Gold;
        Ui.Img(Ui.TL(_root, "rule", 0, 54, _w, 1), color: Palette.BrassLine14);
        // The board: the hall window's cell pool, with its link chain over it.
        _board = Ui.TL(_root, "board", 0, Top, 100, 100);
        _linkLayer = Ui.Stretch(_board, "links");
        _summaryText = Wrapped(_root, "summary", s, _w, SummaryH, Mid);
        _detail = Ui.TL(_root, "detail", 0, 0, _w, DetailH);
        Ui.Img(Ui.Stretch(_detail, "bg"), Skin.Sliced(40, Styles.RowHover)).type = Image.Type.Sliced;
        _detailName = Ui.Label(_detail, "n", h, 0, 12, 8 + h.Baseline(1.3f), _w - 24, Left);
        Kit.OneLine(_detailName);
        _detailText = Wrapped(_detail, "t", TextStyle.Body(13), _w - 24, 74, Left);
        _detailText.rectTransform.anchoredPosition = new(12, -38);
        // Two buttons share the row with a 12-unit gap, so (556 - 12) / 2 = 272 each.
        float bw = Mathf.Floor((_w - 12) * 0.5f);
        _packBtn = new(_root, "pack", bw, () => _askPack());
        _newBtn = new(_root, "new", bw, () => _askNewBoard(), 50, true, TextStyles.BtnDarkText);
        // The fragment chart (and the ready-to-cast screen that replaces it).
        _map = Ui.TL(_root, "map", 0, Top, _w, 100);
        _mapSquare = NewSquare(_map, "mapcell");
        // The centre cell acts on press rather than on click.
        var handler = _mapSquare.Root.GetComponent<global::UIInputHandler>();
        // The click handler is cleared so that a single press does not act twice, once on the down
        // event and once on the click.
        handler.m_onLeftClick = null;
        handler.m_onLeftDown = _ => Click(_mapSquare, PointerEventData.InputButton.Left);
        _mapSquare.Root.anchoredPosition = new((_w - 96) * 0.5f, -8); _mapSquare.Root.sizeDelta = new(96, 96);
        _planBox = Ui.TR(_map, "plan", 0, 8, 140, 140);
        _mapLines = Wrapped(_map, "lines", s, _w, 240, Mid);
        _mapLines.rectTransform.anchoredPosition = new(0, -160);  // under the plan
        _hintText = Wrapped(_map, "hint", TextStyle.Body(14, Palette.Gold), _w, SummaryH, Mid);
        _statusText = Wrapped(_map, "status", s, _w, Top, Mid);
        _launchBtn = new(_map, "launch", Mathf.Min(320, _w), () => _askLaunch());
        _freshBtn = new(_map, "fresh", Mathf.Min(320, _w), () => _askNewBoard());
    }

    /// <summary>
    /// Builds a label that wraps and truncates with an ellipsis, then sets its size explicitly,
    /// replacing the single-line height that Ui.Label was given.
    /// </summary>
    private static TextMeshProUGUI Wrapped(Transform parent, string name, TextStyle style, float w, float h, TextAlignmentOptions align)
    {
        var t = Ui.Label(parent, name, style, 0, 0, style.Baseline(1.3f), w, align);
        t.textWrappingMode = TextWrappingModes.Normal; t.overflowMode = TextOverflowModes.Ellipsis;
        t.rectTransform.sizeDelta = new(w, h);
        return t;
    }

    private Square NewSquare(Transform parent, string name)
    {
        var s = new Square { Root = Ui.TL(parent, name, 0, 0, Top, Top) };
        // The transparent frame is made a raycast target so the whole square receives pointer
        // events even where no icon is drawn.
        s.Frame = Ui.Img(s.Root, color: Palette.Clear); s.Frame.raycastTarget = true;
        Ui.Skinned(Ui.Stretch(s.Root, "cell", -3), _slotBg, Styles.SlotHas.Pad);
        s.Icon = Ui.Img(Ui.Stretch(s.Root, "icon", -3));
        s.Icon.preserveAspect = true;
        // The CanvasGroup lets Paint copy the window cell's dimming onto the square.
        s.Group = s.Root.gameObject.AddComponent<CanvasGroup>();
        var h = s.Root.gameObject.AddComponent<global::UIInputHandler>();
        // Left and right clicks both go through Click, and enter and exit go through Hover.
        h.m_onLeftClick = _ => Click(s, PointerEventData.InputButton.Left);
        h.m_onRightClick = _ => Click(s, PointerEventData.InputButton.Right);
        h.m_onPointerEnter = _ => Hover(s, true);
        h.m_onPointerExit = _ => Hover(s, false);
        return s;
    }

    private void Click(Square s, PointerEventData.InputButton button)
    {
        // A square without a live cell ignores input. The Unity bool test also catches destroyed
        // cells.
        if (!s.Pov) return;
        _click(s.Pov, button);
        _next = 0;
    }

    // Hover hands the hovered cell to the hall window and forces a refresh.
    private void Hover(Square s, bool on)
    {
        if (!s.Pov || ReferenceEquals(s, _mapSquare)) return;  // center is the pick
        var key = (_c(s.Pov), _r(s.Pov));
        // Entering sets the hover key. Leaving clears it only if it still holds this cell, so an
        // exit that arrives after another square's enter does not wipe that square's hover. Any
        // other exit returns without forcing a refresh.
        if (on) _hover() = key;
        else if (_hover().Equals(key)) _hover() = (-1, -1);
        else return;
        _seen() = -1; _next = 0;
    }

    // The square under the cursor, pressed or dropped on.
    private Square Under()
    {
        var canvas = _root.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-point test. Other render modes use
        // the canvas's world camera.
        var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // Only the board squares are tested, and the first active square in list order that
        // contains the mouse wins.
        foreach (var s in _squares)
            if (s.Root.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(s.Root, Input.mousePosition, cam))
                return s;
        return null;
    }
    #endregion

    public float Fit => 0;
    public void Released()
    {
    }

    public void Dropped()
    {
    }

    public void Draw()
    {
        // A drag released over a square counts as a left press on it.
        if (Input.GetMouseButtonDown(0)) _pressedOnSquare = Under() != null;
        // A drop counts only when the press did not start on a square (those are handled by their
        // own click), the host accepts drops, something is being dragged, and the board is
        // showing.
        if (Input.GetMouseButtonUp(0) && !_pressedOnSquare && CraftHost.TakesDrops && CraftHost.Dragged != null && _board.gameObject.activeSelf)
        {
            var over = Under();
            if (over != null) Click(over, PointerEventData.InputButton.Left);
        }
        float height = _root.sizeDelta.y;
        // A change in height forces an immediate relayout instead of waiting for the throttle.
        if (height != _h) { _h = height; _next = 0; }
        if (Time.unscaledTime < _next) return;
        // Unscaled time keeps the 0.1 s refresh running even when game time is paused or slowed.
        _next = Time.unscaledTime + 0.1f;
        _title.text = PassiveTree.L.Id("enc.hmap.book", "Book of the Halls");
        Kit.Copy(_infoText, _info());
        bool onBoard = _boardArea().gameObject.activeSelf;
        // Board, summary and detail are switched together, and only when they differ from the
        // window's board state.
        if (_board.gameObject.activeSelf != onBoard) { _board.gameObject.SetActive(onBoard); _summaryText.gameObject.SetActive(onBoard); _detail.gameObject.SetActive(onBoard); }
        if (_map.gameObject.activeSelf == onBoard) _map.gameObject.SetActive(!onBoard);
        // The pack and new-board buttons are mirrored with the onBoard flag, so they follow the
        // board phase.
        Kit.Mirror(_packBtn, _pack(), _packLabel(), onBoard);
        Kit.Mirror(_newBtn, _newBoard(), _newLabel(), onBoard);
        if (onBoard) BoardView(height);
        else MapView(height);
    }

    // The hammered board: the window's own cells and link chain, re-laid into our space.
    private void BoardView(float height)
    {
        var cells = _cells();
        int cols = 1, rows = 1;
        // Grid size is the largest column and row index plus one. It stays at least 1 by 1 even
        // when there are no cells.
        foreach (var c in cells) { cols = Mathf.Max(cols, _c(c) + 1); rows = Mathf.Max(rows, _r(c) + 1); }
        // Vertical room left for the grid after the header, summary, detail, buttons and gaps. For
        // example, a height of 700 gives 700 - 64 - 8 - 44 - 6 - 118 - 10 - 62 = 388.
        float room = height - Top - 8 - SummaryH - 6 - DetailH - 10 - ButtonsH;
        // Square cells fit both dimensions. With 5 columns, 4 rows and _w 556, the result is
        // floor(min(111.2, 97)) = 97.
        float cell = Mathf.Floor(Mathf.Min(_w / cols, room / rows));
        float cw = cell * cols, ch = cell * rows;
        _board.anchoredPosition = new((_w - cw) * 0.5f, -Top); _board.sizeDelta = new(cw, ch);
        for (int i = 0; i < cells.Count; i++)
        {
            // The square pool grows one entry per cell index and is never shrunk. Surplus squares
            // are hidden below instead.
            if (i == _squares.Count) _squares.Add(NewSquare(_board, "c" + i));
            var s = _squares[i]; var pov = cells[i]; s.Pov = pov;
            bool on = pov && pov.gameObject.activeSelf;
            if (s.Root.gameObject.activeSelf != on) s.Root.gameObject.SetActive(on);
            if (!on) continue;
            float inset = Mathf.Round(cell * 0.07f);
            // Rows are flipped so row 0 sits at the bottom. A 97-unit cell gets an inset of
            // round(6.79) = 7, which leaves an 83-unit square.
            s.Root.anchoredPosition = new(_c(pov) * cell + inset, -((rows - 1 - _r(pov)) * cell + inset));
            s.Root.sizeDelta = new(cell - inset * 2, cell - inset * 2);
            Paint(s, pov);
        }
        for (int i = cells.Count; i < _squares.Count; i++)
            _squares[i].Root.gameObject.SetActive(false);
        // Moving the link layer last keeps the lines drawn above any squares created after it.
        _linkLayer.SetAsLastSibling();
        // Links are scaled by the ratio of this cell size to the window's cell size, and Max(1,
        // ...) guards against a zero or tiny source size.
        Images(_links(), _linkImgs, _linkLayer, cell / Mathf.Max(1, _cs()), centred: true);
        float y = Top + ch + 8;
        _summaryText.rectTransform.anchoredPosition = new(0, -y);
        Kit.Copy(_summaryText, _summary());
        y += SummaryH + 6;
        _detail.anchoredPosition = new(0, -y);
        Kit.Copy(_detailName, _detailTitle()); Kit.Copy(_detailText, _detailBody());
        // The button row is anchored 50 above the bottom of the root, whatever height the board
        // takes.
        y = height - 50;
        float bw = Mathf.Floor((_w - 12) * 0.5f);
        _packBtn.Root.anchoredPosition = new(0, -y);
        _newBtn.Root.anchoredPosition = new(bw + 12, -y);
    }

    private static void Paint(Square s, HallMapWindow.Cell pov)
    {
        // The icon is shown only when the window's icon is live, enabled and has a sprite.
        var img = _icon(pov); bool has = img && img.enabled && img.sprite;
        if (s.Icon.enabled != has) s.Icon.enabled = has;
        if (has) { s.Icon.sprite = img.sprite; s.Icon.color = img.color; }
        var f = _frame(pov); s.Frame.color = f ? f.color : Palette.Clear;
        // Dimming is copied with an alpha floor of 0.18 so faded cells stay visible. A cell
        // without a CanvasGroup is drawn at full alpha.
        var canvas = pov.GetComponent<CanvasGroup>(); s.Group.alpha = canvas ? Mathf.Max(canvas.alpha, 0.18f) : 1;
    }

    /// <summary>
    /// Copies every active source image, in order, onto a pooled target under parent, with position
    /// and size multiplied by scale. Targets beyond the last active source are hidden.
    /// </summary>
    private static void Images(List<Image> from, List<Image> to, RectTransform parent, float scale, bool centred)
    {
        int n = 0;
        foreach (var src in from)
        {
            if (!src || !src.gameObject.activeSelf) continue;
            if (n == to.Count) { to.Add(Ui.Img(Ui.TL(parent, "i" + n, 0, 0, 1, 1), color: Color.white)); }
            var dst = to[n++];
            if (!dst.gameObject.activeSelf) dst.gameObject.SetActive(true);
            var s = src.rectTransform; var d = dst.rectTransform;
            // Link images are placed by their centres, while plan images use a top-left pivot.
            d.pivot = centred ? new(0.5f, 0.5f) : new(0, 1);
            d.anchoredPosition = s.anchoredPosition * scale;
            d.sizeDelta = s.sizeDelta * scale;
            dst.color = src.color;
        }
        for (int i = n; i < to.Count; i++)
            if (to[i].gameObject.activeSelf) to[i].gameObject.SetActive(false);
    }

    // The fragment chart, or its read-out once it's there to cast.
    private void MapView(float height)
    {
        _map.sizeDelta = new(_w, height - Top);
        var center = _mapCell(); _mapSquare.Pov = center;
        // Without a live centre cell, the map square keeps the look it was last painted with.
        if (center) Paint(_mapSquare, center);  // colors and dimming ride on the window's cell
        // The plan is fitted into the 140-unit box. A 280-wide plan area gives a scale of 0.5, and
        // a missing or zero-width area leaves the scale at 1.
        var area = _planArea(); float scale = area && area.sizeDelta.x > 0 ? 140f / area.sizeDelta.x : 1;
        Images(_plan(), _planImgs, _planBox, scale, centred: false);
        Kit.Copy(_mapLines, _mapText());
        float h = height - Top;
        var tip = _hint(); bool tipOn = tip && tip.gameObject.activeSelf;
        if (_hintText.gameObject.activeSelf != tipOn) _hintText.gameObject.SetActive(tipOn);
        Kit.Copy(_hintText, tip);
        Kit.Copy(_statusText, _status());
        Kit.Mirror(_launchBtn, _launch(), _launchLabel(), true);
        Kit.Mirror(_freshBtn, _fresh(), null, true);
        // Both buttons share one centred spot, using the launch button's width, because both were
        // built with the same width.
        float bw = (_w - _launchBtn.Root.sizeDelta.x) * 0.5f;
        _launchBtn.Root.anchoredPosition = new(bw, -(h - 50)); _freshBtn.Root.anchoredPosition = new(bw, -(h - 50));
        // Status sits Top plus 12 above the button row, and the hint sits 50 above that. With h =
        // 636, the buttons are at 586, the status at 510 and the hint at 460.
        _statusText.rectTransform.anchoredPosition = new(0, -(h - 50 - 12 - Top));
        _hintText.rectTransform.anchoredPosition = new(0, -(h - 50 - 12 - Top - 50));
    }
}

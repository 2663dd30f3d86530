/*
 * Shows the game's hall-map window inside a craft panel page by copying its state each frame.
 * Patch binds the window's static fields and methods by name, then registers the page with
 * CraftHost; it must run first, since every static accessor here is null until then. Draw first
 * turns a mouse release over a square into a click, then refreshes at most every 0.1 s. It lays
 * out either the board page (Board) or the single-room page (Map), depending on whether the game's
 * board area is active. Clicks and hovers write back through the captured delegates and field
 * refs, and each one forces the next Draw to refresh at once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheiman.Api;

namespace LanlaNia.PovSkills;

internal sealed class BookView : ICraftPage
{
    /// <summary>
    /// Fixed heights that Board subtracts from the page height before sizing the grid. Top is also
    /// the vertical offset of both the board and the map page.
    /// </summary>
    const float SummaryH = 44f;
    const float DetailH = 118f;
    const float ButtonsH = 62f;
    const float Top = 64f;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
    const TextAlignmentOptions Mid = TextAlignmentOptions.Top;
    // Map text that does not fit is drawn smaller, between these two sizes.
    const float LinesY = Top + 96f;
    /// <summary>
    /// Space kept in Map between the bottom of the map text and the hint or status text below it.
    /// </summary>
    const float LinesGap = 8f;
    const float LinesMin = 11f;
    const float LinesMax = 14f;

    static readonly Type Win = typeof(HallMapWindow);
    /// <summary>
    /// Harmony field refs return the field by reference, so a call like _hover() = cell writes
    /// straight into the window's static field.
    /// </summary>
    static AccessTools.FieldRef<RectTransform> _boardArea;
    static AccessTools.FieldRef<RectTransform> _mapArea;
    static AccessTools.FieldRef<RectTransform> _planArea;
    static AccessTools.FieldRef<TMP_Text> _info;
    static AccessTools.FieldRef<TMP_Text> _summary;
    static AccessTools.FieldRef<TMP_Text> _detailTitle;
    static AccessTools.FieldRef<TMP_Text> _detailBody;
    static AccessTools.FieldRef<TMP_Text> _hint;
    static AccessTools.FieldRef<TMP_Text> _mapText;
    static AccessTools.FieldRef<TMP_Text> _status;
    static AccessTools.FieldRef<TMP_Text> _packLabel;
    static AccessTools.FieldRef<TMP_Text> _newLabel;
    static AccessTools.FieldRef<TMP_Text> _launchLabel;
    static AccessTools.FieldRef<Button> _pack;
    static AccessTools.FieldRef<Button> _newBoard;
    static AccessTools.FieldRef<Button> _launch;
    static AccessTools.FieldRef<Button> _fresh;
    static AccessTools.FieldRef<HallMapWindow.Cell> _mapCell;
    static AccessTools.FieldRef<List<HallMapWindow.Cell>> _cells;
    static AccessTools.FieldRef<List<Image>> _links;
    static AccessTools.FieldRef<List<Image>> _plan;
    static AccessTools.FieldRef<(int, int)> _hover;
    static AccessTools.FieldRef<int> _seen;
    static AccessTools.FieldRef<float> _cs;
    /// <summary>
    /// Instance field refs read from each HallMapWindow.Cell; Board uses _c and _r as grid
    /// coordinates.
    /// </summary>
    static AccessTools.FieldRef<HallMapWindow.Cell, int> _c;
    static AccessTools.FieldRef<HallMapWindow.Cell, int> _r;
    static AccessTools.FieldRef<HallMapWindow.Cell, Image> _icon;
    static AccessTools.FieldRef<HallMapWindow.Cell, Image> _frame;
    static Action<HallMapWindow.Cell, PointerEventData.InputButton> _click;
    static Action _askPack, _askNewBoard, _askLaunch;

    /// <summary>
    /// Returns a non-null Reflect.Missing as soon as any lookup fails, and then registers nothing;
    /// otherwise it returns whatever CraftHost.Add returns.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        _boardArea = Reflect.Static<RectTransform>(Win, "boardArea");
        _mapArea = Reflect.Static<RectTransform>(Win, "mapArea");
        _planArea = Reflect.Static<RectTransform>(Win, "planArea");
        _info = Reflect.Static<TMP_Text>(Win, "info");
        _summary = Reflect.Static<TMP_Text>(Win, "summary");
        _detailTitle = Reflect.Static<TMP_Text>(Win, "detailTitle");
        _detailBody = Reflect.Static<TMP_Text>(Win, "detailBody");
        _hint = Reflect.Static<TMP_Text>(Win, "hint");
        _mapText = Reflect.Static<TMP_Text>(Win, "mapText");
        _status = Reflect.Static<TMP_Text>(Win, "status");
        _packLabel = Reflect.Static<TMP_Text>(Win, "packLabel");
        _newLabel = Reflect.Static<TMP_Text>(Win, "newLabel");
        _launchLabel = Reflect.Static<TMP_Text>(Win, "launchLabel");
        _pack = Reflect.Static<Button>(Win, "pack");
        _newBoard = Reflect.Static<Button>(Win, "newBoard");
        _launch = Reflect.Static<Button>(Win, "launch");
        _fresh = Reflect.Static<Button>(Win, "fresh");
        _mapCell = Reflect.Static<HallMapWindow.Cell>(Win, "mapCell");
        _cells = Reflect.Static<List<HallMapWindow.Cell>>(Win, "cells");
        _links = Reflect.Static<List<Image>>(Win, "links");
        _plan = Reflect.Static<List<Image>>(Win, "plan");
        _hover = Reflect.Static<(int, int)>(Win, "hover");
        _seen = Reflect.Static<int>(Win, "seen");
        _cs = Reflect.Static<float>(Win, "cs");
        _c = Reflect.Field<HallMapWindow.Cell, int>("C");
        _r = Reflect.Field<HallMapWindow.Cell, int>("R");
        _icon = Reflect.Field<HallMapWindow.Cell, Image>("Icon");
        _frame = Reflect.Field<HallMapWindow.Cell, Image>("Frame");
        _askPack = Reflect.Call<Action>(Win, "AskPack", Type.EmptyTypes);
        _askNewBoard = Reflect.Call<Action>(Win, "AskNewBoard", Type.EmptyTypes);
        _askLaunch = Reflect.Call<Action>(Win, "AskLaunch", Type.EmptyTypes);
        _click = Reflect.Call<Action<HallMapWindow.Cell, PointerEventData.InputButton>>(Win, "Click",
            new[] { typeof(HallMapWindow.Cell), typeof(PointerEventData.InputButton) });
        // The check runs only after every lookup, so a single failure stops the registration.
        if (Reflect.Missing is not null) return Reflect.Missing;

        return CraftHost.Add(harmony, new CraftHost.Window
        {
            Name = "Book of the Halls",
            Id = "povbook",
            Pov = PovWindow.Book,
            Wanted = view => CraftHost.Open(PovWindow.Book) && _boardArea() && _mapArea(),
            Make = (view, cover) => new BookView(view, cover),
            PadHints = h =>
            {
                // Phase 0 is the board, which moves; the other phases place.
                int phase = Phase();
                h.Add(phase == 0 ? Loc.HintMove : Loc.HintPlace, Pad.Btn.RB, null, "+");
                // The RT hint takes its label from the button that matters in the current phase:
                // pack on the board, launch on the map, and the fresh button's child text when
                // that button is shown.
                string btn = phase == 0 ? _packLabel().text : phase == 1 ? _launchLabel().text : _fresh().GetComponentInChildren<TMP_Text>().text;
                string text = Kit.Clean(btn);
                // No RT hint is added when the cleaned label comes out empty.
                if (text.Length > 0) h.Add(text, Pad.Btn.RT, null, "+");
            },
            PadPhase = Phase,
            KeyHints = h =>
            {
                // The right-click take hint is shown only on the board page.
                if (Phase() == 0) h.Add(Loc.Take, Loc.RMB);
            },
        });
    }

    /// <summary>
    /// Returns 0 while the game's board area is active, 2 when the fresh button exists and is
    /// active, and 1 otherwise.
    /// </summary>
    static int Phase()
    {
        if (_boardArea().gameObject.activeSelf) return 0;
        return _fresh() && _fresh().gameObject.activeSelf ? 2 : 1;
    }
    /// <summary>
    /// Passed to Ui.Stretch for each square's slot background and icon.
    /// </summary>
    const float Inset = 3f;

    // One cell of the board, or the single cell shown on the map page.
    sealed class Square
    {
        /// <summary>
        /// The square's RectTransform, resized by Board and the constructor.
        /// </summary>
        public RectTransform Root;
        public Image Frame;
        public Image Icon;
        public TextMeshProUGUI Secret;
        public CanvasGroup Group;
        /// <summary>
        /// The game cell this square mirrors; Click and Hover do nothing while it is null or
        /// destroyed.
        /// </summary>
        public HallMapWindow.Cell Pov;
    }

    /// <summary>
    /// Pools that only grow; entries beyond the current count are deactivated, not removed.
    /// </summary>
    readonly List<Square> _squares = new();
    readonly List<Image> _linkImgs = new();
    readonly List<Image> _planImgs = new();

    readonly RectTransform _root, _board, _linkLayer, _detail, _map, _planBox;
    readonly float _w;
    readonly TextMeshProUGUI _title;
    readonly TextMeshProUGUI _infoText, _summaryText, _detailName, _detailText, _mapLines, _hintText, _statusText;
    readonly GoldButton _packBtn, _newBtn, _launchBtn, _freshBtn;
    readonly Square _mapSquare;
    readonly Sprite _slotBg;
    /// <summary>
    /// Last page height seen; a change forces an immediate refresh.
    /// </summary>
    float _h;
    /// <summary>
    /// Unscaled time before which Draw skips the refresh. Setting it to 0 forces the next Draw to
    /// refresh.
    /// </summary>
    float _next;
    /// <summary>
    /// Records whether the left button went down over a square, so a release there is not sent as a
    /// second click.
    /// </summary>
    bool _pressedOnSquare;

    /// <summary>
    /// Builds the fixed parts once; board squares and image copies are created later, on demand, in
    /// Draw.
    /// </summary>
    BookView(CraftView view, CraftCover cover)
    {
        _root = cover.Root;
        _w = view.Panel.sizeDelta.x - 44f;
        _slotBg = Skin.Sliced(48, Styles.SlotHas, -1);
        TextStyle heading = TextStyles.Heading;
        TextStyle legend = TextStyles.Legend;
        TextStyle body = TextStyle.Body(LinesMax, Palette.Linen);

        _title = Ui.Label(_root, "title", heading, 0, 0, heading.Baseline(1.3f), _w, Left);
        _infoText = Ui.Label(_root, "info", legend, 0, 0, 28 + legend.Baseline(1.3f), _w, Left);
        _infoText.color = Palette.Gold;
        Ui.Img(Ui.TL(_root, "rule", 0, 54, _w, 1), null, Palette.BrassLine14);

        _board = Ui.TL(_root, "board", 0, Top, 100, 100);
        _linkLayer = Ui.Stretch(_board, "links", 0);
        _summaryText = Wrapped(_root, "summary", body, _w, SummaryH, Mid);

        _detail = Ui.TL(_root, "detail", 0, 0, _w, DetailH);
        Ui.Img(Ui.Stretch(_detail, "bg", 0), Skin.Sliced(40, Styles.RowHover, -1), Color.white).type = Image.Type.Sliced;
        _detailName = Ui.Label(_detail, "n", heading, 0, 12, 8 + heading.Baseline(1.3f), _w - 24, Left);
        Kit.OneLine(_detailName);
        _detailText = Wrapped(_detail, "t", TextStyle.Body(13f, Palette.Linen), _w - 24, 74, Left);
        _detailText.rectTransform.anchoredPosition = new Vector2(12, -38);

        // Two buttons side by side with a 12 gap: if _w is 400, each is 194 wide and the second
        // starts at 206.
        float bw = Mathf.Floor((_w - 12) * 0.5f);
        _packBtn = new GoldButton(_root, "pack", bw, () => _askPack(), 50, false, null);
        _newBtn = new GoldButton(_root, "new", bw, () => _askNewBoard(), 50, true, TextStyles.BtnDarkText);

        _map = Ui.TL(_root, "map", 0, Top, _w, 100);
        _mapSquare = NewSquare(_map, "mapcell");
        // The map square reacts on left-button down instead of click, so its click handler is
        // removed.
        UIInputHandler input = _mapSquare.Root.GetComponent<UIInputHandler>();
        input.m_onLeftClick = null;
        input.m_onLeftDown = _ => Click(_mapSquare, PointerEventData.InputButton.Left);
        // Centres the 96-unit square: if _w is 400, it sits at x 152.
        _mapSquare.Root.anchoredPosition = new Vector2((_w - 96) * 0.5f, -8);
        _mapSquare.Root.sizeDelta = new Vector2(96, 96);
        // A 140-square box at the top right; Map scales the plan images to fit its 140 width.
        _planBox = Ui.TR(_map, "plan", 0, 8, 140, 140);

        _mapLines = Wrapped(_map, "lines", body, _w, 240, Mid);
        _mapLines.rectTransform.anchoredPosition = new Vector2(0, -LinesY);
        _mapLines.enableAutoSizing = true;
        _mapLines.fontSizeMin = LinesMin;
        _mapLines.fontSizeMax = LinesMax;
        _hintText = Wrapped(_map, "hint", TextStyle.Body(LinesMax, Palette.Gold), _w, SummaryH, Mid);
        _statusText = Wrapped(_map, "status", body, _w, 64, Mid);

        // Launch and fresh use the same width, and Map places them at the same spot.
        _launchBtn = new GoldButton(_map, "launch", Mathf.Min(320, _w), () => _askLaunch(), 50, false, null);
        _freshBtn = new GoldButton(_map, "fresh", Mathf.Min(320, _w), () => _askNewBoard(), 50, false, null);
    }

    /// <summary>
    /// A label that wraps words and cuts overflow with an ellipsis, inside a fixed w by h box.
    /// </summary>
    static TextMeshProUGUI Wrapped(Transform parent, string name, TextStyle style, float w, float h, TextAlignmentOptions align)
    {
        TextMeshProUGUI label = Ui.Label(parent, name, style, 0, 0, style.Baseline(1.3f), w, align);
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.rectTransform.sizeDelta = new Vector2(w, h);
        return label;
    }

    /// <summary>
    /// Creates squares at 64 by 64; Board resizes the board squares later.
    /// </summary>
    Square NewSquare(Transform parent, string name)
    {
        Square s = new Square { Root = Ui.TL(parent, name, 0, 0, 64, 64) };
        s.Frame = Ui.Img(s.Root, null, Palette.Clear);
        // The clear frame image is made a raycast target so pointer events over the whole square
        // reach its input handler.
        s.Frame.raycastTarget = true;
        Ui.Skinned(Ui.Stretch(s.Root, "cell", -Inset), _slotBg, Styles.SlotHas.Pad, true);
        s.Icon = Ui.Img(Ui.Stretch(s.Root, "icon", -Inset), null, Color.white);
        s.Icon.preserveAspect = true;

        s.Secret = Ui.Label(s.Root, "secret", TextStyle.Body(44f, Palette.Gold), 0, 0, 64, 64, TextAlignmentOptions.Center);
        RectTransform rt = s.Secret.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        s.Secret.enableAutoSizing = true;
        s.Secret.fontSizeMin = 10f;
        s.Secret.fontSizeMax = 44f;
        // The "?" label takes no raycasts, so it does not block the square's pointer events.
        s.Secret.raycastTarget = false;
        s.Secret.text = "?";
        s.Secret.enabled = false;

        // Paint copies the game cell's alpha into this CanvasGroup.
        s.Group = s.Root.gameObject.AddComponent<CanvasGroup>();
        UIInputHandler input = s.Root.gameObject.AddComponent<UIInputHandler>();
        input.m_onLeftClick = _ => Click(s, PointerEventData.InputButton.Left);
        input.m_onRightClick = _ => Click(s, PointerEventData.InputButton.Right);
        input.m_onPointerEnter = _ => Hover(s, true);
        input.m_onPointerExit = _ => Hover(s, false);
        return s;
    }

    /// <summary>
    /// Sends the button to the game's own Click for the mirrored cell, then forces a refresh so the
    /// result shows at once.
    /// </summary>
    void Click(Square s, PointerEventData.InputButton button)
    {
        if (!s.Pov) return;
        _click(s.Pov, button);
        _next = 0;
    }

    void Hover(Square s, bool on)
    {
        // The map square never changes the hover state.
        if (!s.Pov || s == _mapSquare) return;
        (int, int) cell = (_c(s.Pov), _r(s.Pov));
        if (on) _hover() = cell;
        else if (_hover().Equals(cell)) _hover() = (-1, -1);
        else return;
        // Writes -1 to the window's seen field as well whenever the hover changes.
        _seen() = -1;
        _next = 0;
    }

    /// <summary>
    /// Hit-tests the mouse against the active board squares only; the map square is not in
    /// _squares.
    /// </summary>
    Square Under()
    {
        Canvas canvas = _root.GetComponentInParent<Canvas>();
        // Overlay canvases, and the case with no canvas, need a null camera for
        // RectangleContainsScreenPoint; other canvases use their world camera.
        Camera cam = !canvas || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        foreach (Square s in _squares)
        {
            if (s.Root.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(s.Root, Input.mousePosition, cam))
                return s;
        }
        return null;
    }

    public float Fit => 0f;

    public void Released() { }

    public void Dropped() { }

    public void Draw()
    {
        if (Input.GetMouseButtonDown(0)) _pressedOnSquare = Under() is not null;

        // When a release ends a drag that did not start on a square, and the host takes drops, the
        // square under the cursor gets a left click. This only happens while the board is shown.
        if (Input.GetMouseButtonUp(0) && !_pressedOnSquare && CraftHost.TakesDrops && CraftHost.Dragged is not null && _board.gameObject.activeSelf)
        {
            Square s = Under();
            if (s is not null) Click(s, PointerEventData.InputButton.Left);
        }

        float pageH = _root.sizeDelta.y;
        // A change in page height resets the timer so the layout adapts on the same frame.
        if (pageH != _h) { _h = pageH; _next = 0; }
        if (Time.unscaledTime < _next) return;
        // Unscaled time keeps the refresh running while the game's time scale is 0.
        _next = Time.unscaledTime + 0.1f;

        _title.text = Texts.Get("enc.hmap.book", "Book of the Halls");
        Kit.Copy(_infoText, _info());

        // True while the game shows its board; it picks between Board and Map and shows or hides
        // the matching parts.
        bool boardShown = _boardArea().gameObject.activeSelf;
        if (_board.gameObject.activeSelf != boardShown) { _board.gameObject.SetActive(boardShown); _summaryText.gameObject.SetActive(boardShown); _detail.gameObject.SetActive(boardShown); }
        if (_map.gameObject.activeSelf == boardShown) _map.gameObject.SetActive(!boardShown);

        Kit.Mirror(_packBtn, _pack(), _packLabel(), boardShown);
        Kit.Mirror(_newBtn, _newBoard(), _newLabel(), boardShown);

        if (boardShown) Board(pageH);
        else Map(pageH);
    }

    void Board(float h)
    {
        // Lays out the grid from the top, then the summary under it, the detail box, and the
        // buttons pinned near the bottom.
        List<HallMapWindow.Cell> cells = _cells();
        int cols = 1, rows = 1;
        // Grid size is the largest _c and _r plus one, never less than 1: cells reaching _c 4 and
        // _r 2 give 5 by 3.
        foreach (HallMapWindow.Cell pov in cells) { cols = Mathf.Max(cols, _c(pov) + 1); rows = Mathf.Max(rows, _r(pov) + 1); }
        // A page height of 600 leaves 600-64-8-44-6-118-10-62 = 288 for the grid.
        float free = h - Top - 8 - SummaryH - 6 - DetailH - 10 - ButtonsH;
        // Square cells limited by width and height: with _w 400, 5 columns and 3 rows, this is
        // min(80, 96) = 80.
        float cs = Mathf.Floor(Mathf.Min(_w / cols, free / rows));
        float w = cs * cols, ch = cs * rows;
        _board.anchoredPosition = new Vector2((_w - w) * 0.5f, -Top);
        _board.sizeDelta = new Vector2(w, ch);
        // The gap on each side is 7% of the cell size, rounded: 80 gives 6, so each square is 68.
        float inset = Mathf.Round(cs * 0.07f);

        for (int i = 0; i < cells.Count; i++)
        {
            if (i == _squares.Count) _squares.Add(NewSquare(_board, $"c{i}"));
            Square s = _squares[i];
            HallMapWindow.Cell pov = cells[i];
            s.Pov = pov;
            bool on = pov && pov.gameObject.activeSelf;
            if (s.Root.gameObject.activeSelf != on) s.Root.gameObject.SetActive(on);
            if (!on) continue;
            // Rows are flipped so that _r 0 sits at the bottom: with 3 rows, row 0 is at y
            // -(160+6).
            s.Root.anchoredPosition = new Vector2(_c(pov) * cs + inset, -((rows - 1 - _r(pov)) * cs + inset));
            s.Root.sizeDelta = new Vector2(cs - inset * 2, cs - inset * 2);
            Paint(s, pov);
        }
        // Squares left over from a larger board are hidden.
        for (int i = cells.Count; i < _squares.Count; i++) _squares[i].Root.gameObject.SetActive(false);

        // Moving the link layer to the end keeps links drawn above any squares added later.
        _linkLayer.SetAsLastSibling();
        // Link images are scaled by cs over the window's _cs value; the divisor is never less than
        // 1.
        Images(_links(), _linkImgs, _linkLayer, cs / Mathf.Max(1, _cs()), true);

        float y = Top + ch + 8;
        _summaryText.rectTransform.anchoredPosition = new Vector2(0, -y);
        Kit.Copy(_summaryText, _summary());
        y += SummaryH + 6;

        _detail.anchoredPosition = new Vector2(0, -y);
        Kit.Copy(_detailName, _detailTitle());
        Kit.Copy(_detailText, _detailBody());
        // The buttons are pinned 50 above the page bottom, whatever the grid height.
        y = h - 50;

        float bw = Mathf.Floor((_w - 12) * 0.5f);
        _packBtn.Root.anchoredPosition = new Vector2(0, -y);
        _newBtn.Root.anchoredPosition = new Vector2(bw + 12, -y);
    }

    /// <summary>
    /// Copies one game cell's look onto a square: its icon, frame colour, secret mark and alpha.
    /// </summary>
    static void Paint(Square s, HallMapWindow.Cell pov)
    {
        Image art = _icon(pov);
        // The icon is shown only when the game's icon is enabled and has a sprite.
        bool has = art && art.enabled && art.sprite;
        s.Icon.enabled = has;
        if (has) { s.Icon.sprite = art.sprite; s.Icon.color = art.color; }

        Image frame = _frame(pov);
        s.Frame.color = frame ? frame.color : Palette.Clear;

        // The "?" is shown only while the cell has an active child named PT_Secret, and it takes
        // that child's text colour.
        Transform secret = pov.transform.Find("PT_Secret");
        bool reveal = secret && secret.gameObject.activeSelf;
        if (s.Secret.enabled != reveal) s.Secret.enabled = reveal;
        if (reveal && secret.GetComponent<TMP_Text>() is { } t) s.Secret.color = t.color;

        CanvasGroup a = pov.GetComponent<CanvasGroup>();
        // Alpha never drops below 0.18, so faded cells stay visible. A cell without a CanvasGroup
        // is shown fully opaque.
        s.Group.alpha = a ? Mathf.Max(a.alpha, 0.18f) : 1;
    }

    // Mirrors the game's active images into this page, scaled to its size.
    static void Images(List<Image> from, List<Image> to, RectTransform parent, float scale, bool centred)
    {
        // Copies only active sources, grows the pool as needed, and scales both position and size.
        // For example, at scale 0.8 a source at (50,-20) lands at (40,-16). Images left over are
        // hidden.
        int used = 0;
        foreach (Image src in from)
        {
            if (!src || !src.gameObject.activeSelf) continue;
            if (used == to.Count) to.Add(Ui.Img(Ui.TL(parent, $"i{used}", 0, 0, 1, 1), null, Color.white));
            Image img = to[used++];
            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
            RectTransform sr = src.rectTransform, ir = img.rectTransform;
            // Centred images use a middle pivot; the others pivot at the top left.
            ir.pivot = centred ? new Vector2(0.5f, 0.5f) : new Vector2(0, 1);
            ir.anchoredPosition = sr.anchoredPosition * scale;
            ir.sizeDelta = sr.sizeDelta * scale;
            img.color = src.color;
        }
        for (int i = used; i < to.Count; i++) if (to[i].gameObject.activeSelf) to[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Lays out from the bottom up: buttons 50 above the bottom, then status, then the optional
    /// hint, and the map text fills what is left.
    /// </summary>
    void Map(float h)
    {
        // The map page fills the page below Top.
        _map.sizeDelta = new Vector2(_w, h - Top);
        HallMapWindow.Cell pov = _mapCell();
        _mapSquare.Pov = pov;
        if (pov) Paint(_mapSquare, pov);

        RectTransform area = _planArea();
        // Plan images are scaled to the 140 box: a plan area 280 wide gives 0.5. A missing plan
        // area or zero width keeps scale 1.
        Images(_plan(), _planImgs, _planBox, area && area.sizeDelta.x > 0 ? 140 / area.sizeDelta.x : 1f, false);
        Kit.Copy(_mapLines, _mapText());

        float y = h - Top;
        TMP_Text note = _hint();
        // The hint is shown only while the game's hint object is active.
        bool hasNote = note && note.gameObject.activeSelf;
        if (_hintText.gameObject.activeSelf != hasNote) _hintText.gameObject.SetActive(hasNote);
        Kit.Copy(_hintText, note);
        Kit.Copy(_statusText, _status());

        Kit.Mirror(_launchBtn, _launch(), _launchLabel(), true);
        Kit.Mirror(_freshBtn, _fresh(), null, true);
        // Both buttons are centred using the launch button's width.
        float cx = (_w - _launchBtn.Root.sizeDelta.x) * 0.5f;
        // With h 600: y is 536, buttons at 486, status at 486-12-64 = 410, hint at 360.
        float buttonsY = y - 50;
        _launchBtn.Root.anchoredPosition = new Vector2(cx, -buttonsY);
        _freshBtn.Root.anchoredPosition = new Vector2(cx, -buttonsY);

        float statusY = buttonsY - 12 - Top;
        float hintY = statusY - 50;
        _statusText.rectTransform.anchoredPosition = new Vector2(0, -statusY);
        _hintText.rectTransform.anchoredPosition = new Vector2(0, -hintY);

        // The map text ends LinesGap above the highest text below it, never below 0. Continuing
        // the example, that is 360-8-160 = 192 with a hint and 242 without one.
        float bottom = Mathf.Max(0, (hasNote ? hintY : statusY) - LinesGap - LinesY);
        Vector2 size = _mapLines.rectTransform.sizeDelta;
        // The size is set only when it changes.
        if (size.y != bottom) _mapLines.rectTransform.sizeDelta = new Vector2(size.x, bottom);
    }
}

using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills;

/* PassiveTree's skill gem board hosted as a panel window: the board is scaled up, its chrome hidden, the window sized to the board, and the gamepad routed to its cells. */
internal sealed class GemWindow : PanelWindow
{
    /* The board is drawn at this scale. */
    private const float BoardScale = 1.25f;
    /// <summary>
    /// The only instance; the constructor is private.
    /// </summary>
    internal static readonly GemWindow It = new();
    /// <summary>
    /// Shared buffer for GetWorldCorners, which fills it as bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners =
        new Vector3[4];

    /* A failure retires the window. */
    private static readonly Action RetireIt = () => It.Retire();

    /* Field cache filled in once our window's type is bound. */
    private FieldInfo _board, _boardBox, _links,
        _title, _banner;

    /* Scaled layer the board's content is moved under. */
    private RectTransform _scaler;

    /* The craft panel, hidden while the window covers it. */
    private Unseen _under;

    /// <summary>
    /// Static, so one record of the hidden tab bar is shared by every use.
    /// </summary>
    private static Unseen _tabBar;
    /// <summary>
    /// False means the next Size pass uses the default W and H. It turns true after that pass.
    /// </summary>
    private bool _snug;
    /// <summary>
    /// Size last applied; Size skips changes under half a unit.
    /// </summary>
    private float _curW, _curH;
    /// <summary>
    /// Unscaled time of the next image scan in Restyle.
    /// </summary>
    private float _skinAt;

    /* Cell lookup and the board's click and hover handlers, for the gamepad. */
    private FieldInfo _hexes;
    private MethodInfo _click, _hover;
    private bool _padCells;
    /// <summary>
    /// -1 means no group has been chosen since the window showed or the pad came on.
    /// </summary>
    private int _group = -1;

    /* Restyles the board's images. */
    private readonly ForeignSkin _skin = new();

    private GemWindow()
    {
        Name = "Skill gem window";
        Type = "PassiveTree.Gems.GemBoardPanel";
        Feature = "gems";
        TipKey = "ui.item.type.gem";
        TipWord = "Skill gem";
        Icon = "hexagon";
        IconFallback = "diamond";
        TabIcon = "spark";
        CtorTypes = new[] { typeof(RectTransform), typeof(TMP_FontAsset), typeof(InventoryGui) };
        // Matches CtorTypes in order: the host, no font, the inventory.
        CtorArgs = host => new object[] { host, null, InventoryGui.instance };
    }

    /* Hooks in. */
    internal static string Patch(Harmony harmony)
    {
        /* Failing load. */
        string bad = It.Resolve();
        // Nothing is patched when the window's type can't be bound.
        if (bad != null)
        {
            return bad;
        }

        /* Showing the skills from the gear module opens the window. */
        System.Type module = Reflect.Type("PassiveTree.Gear.Module", false);
        // Either the type or the method may be absent; then showing skills doesn't open the
        // window.
        MethodInfo show = module == null ? null : Reflect.Method(
            module, "ShowSkills", null, false);
        if (show != null)
        {
            harmony.Patch(show, postfix: new HarmonyMethod(
                typeof(GemWindow), nameof(ShowSkillsPostfix)));
        }

        /* While the board drives the pad itself, the inventory dialogs don't take it. */
        MethodInfo dialogs = Reflect.Method(
            typeof(PadNav), "Dialogs", new[] { typeof(InventoryGui) }, false);
        if (dialogs != null)
        {
            harmony.Patch(dialogs, postfix: new HarmonyMethod(
                typeof(GemWindow), nameof(BagPad)));
        }

        /* The recipe's gamepad input stays off while the window is shown. Patched only where the game has the method. */
        MethodInfo holdCraft = Reflect.Method(
            typeof(InventoryGui), "UpdateRecipeGamepadInput",
            System.Type.EmptyTypes, false);
        if (holdCraft != null)
        {
            harmony.Patch(
                holdCraft, prefix: new HarmonyMethod(typeof(GemWindow),
                    nameof(NoRecipePad)));
        }

        /* Join the window group. */
        bad = WindowGroup.Add(harmony, It);
        if (bad != null)
        {
            return bad;
        }

        HexTips.Patch(harmony);
        return null;
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the game's recipe pad update.
    /// </summary>
    private static bool NoRecipePad()
    {
        /* Held back while the window is shown; otherwise the recipes pad as ever. */
        bool skip = false;

        /* A failure retires the window. */
        Plugin.Guard(ref It.Broken, It.Name, () => skip =
            It.Want && (object)It.Dlg != null && It.Dlg.Shown, RetireIt);
        return !skip;
    }

    /// <summary>
    /// Postfix that can only turn a true result false, never grant one.
    /// </summary>
    private static void BagPad(ref bool __result)
    {
        if (!__result)
        {
            return;
        }

        bool off = false;

        /* A failure retires the window. */
        Plugin.Guard(ref It.Broken, It.Name, () => off =
            It.Want && (object)It.Dlg != null && It.Dlg.PadManual &&
            (object)Dialog.Top == It.Dlg, RetireIt);
        // Only when our dialog is on top and in manual pad mode.
        if (off)
        {
            __result = false;
        }
    }

    /* Opens the window. */
    private static void ShowSkillsPostfix()
    {
        WindowGroup.Go(It);
    }

    protected override void More(System.Type type)
    {
        _board = Reflect.Info(type, "board", true);
        _boardBox = Reflect.Info(type, "boardBox", true);
        _links = Reflect.Info(type, "links", true);
        _title = Reflect.Info(type, "title", true);
        _banner = Reflect.Info(type, "banner", false);
        _hexes = Reflect.Info(type, "hexes", false);
        _click = Reflect.Method(
            type, "Click", new[] { typeof(string), typeof(PointerEventData.InputButton) }, false);
        _hover = Reflect.Method(
            type, "Hover", new[] { typeof(string), typeof(bool) }, false);
    }

    /* Once per board: each cell gets an input handler that, while the pad is on, forwards clicks and hover to the board's own handlers and marks the hovered cell as the pad's default. */
    private void PadCells()
    {
        // Retried each frame until a click handler and the cell dictionary exist.
        if (_padCells || _click == null || !(_hexes?.GetValue(Board) is IDictionary hexes))
        {
            return;
        }

        // Marked done before wiring, so a failure part way is not wired again.
        _padCells = true;
        object board = Board;
        foreach (DictionaryEntry e in hexes)
        {
            // Null or destroyed cells are skipped.
            if (!(e.Value is Component c) || !c)
            {
                continue;
            }

            // Copied per cell so each handler sends its own cell id.
            object id = e.Key;
            UIInputHandler handler =
                c.GetComponent<UIInputHandler>() ??
                c.gameObject.AddComponent<UIInputHandler>();
            // Click handlers are replaced, while the enter and exit handlers below are added to.
            handler.m_onLeftClick = _ =>
            {
                // A mouse release this frame means the mouse clicked, so only pad presses are
                // forwarded.
                if (Core.Pad.On && !Input.GetMouseButtonUp(0))
                {
                    _click.Invoke(board,
                        new object[] { id, PointerEventData.InputButton.Left });
                }
            };
            handler.m_onRightClick = _ =>
            {
                if (Core.Pad.On && !Input.GetMouseButtonUp(1))
                {
                    _click.Invoke(board,
                        new object[] { id, PointerEventData.InputButton.Right });
                }
            };
            RectTransform cell = (RectTransform)c.transform;
            handler.m_onPointerEnter += _ =>
            {
                if (!Core.Pad.On)
                {
                    return;
                }

                // The hovered cell becomes the pad's default, so focus comes back to it.
                Dlg.PadDefault = cell;
                _hover?.Invoke(board, new object[] { id, true });
            };
            handler.m_onPointerExit += _ =>
            {
                if (Core.Pad.On)
                {
                    _hover?.Invoke(board, new object[] { id, false });
                }
            };
        }
    }

    /* Keeps the inventory's active group and the window's manual pad mode in step: the board's group starts active, and leaving the middle group toggles between the board and the bags. */
    private void PadTurn()
    {
        InventoryGui gui = InventoryGui.instance;
        if (!(gui && Core.Pad.On))
        {
            // Without pad or inventory, manual mode ends and the group resets, so the next pad
            // frame starts at group 3.
            Dlg.PadManual = false;
            _group = -1;
            NoRing();
            return;
        }

        int want = gui.ActiveGroup;
        if (_group < 0)
        {
            // The first pad frame forces group 3.
            want = 3;
        }
        else if (want == 2)
        {
            // Group 2 is never kept: from 3 it goes on to 1, and from 1 back to 3.
            want = _group == 3 ? 1 : 3;
        }

        if (want != gui.ActiveGroup)
        {
            CraftState.SetActiveGroup.Invoke(gui, want, false);
        }

        _group = want;
        // Manual mode holds in every group but 3, and the focus ring is hidden then.
        Dlg.PadManual = want != 3;
        if (Dlg.PadManual)
        {
            NoRing();
        }
    }

    /* Hides the panel's pad focus ring. */
    private void NoRing()
    {
        Transform ring = Dlg.Panel.Find("padfocus");
        if (ring && ring.gameObject.activeSelf)
        {
            ring.gameObject.SetActive(false);
        }
    }

    /* Clear, click-through backdrop, the panel placed, the board's own chrome hidden. */
    protected override void Furnish()
    {
        Image backdrop = Dlg.Root.GetComponent<Image>();
        if (backdrop)
        {
            // The backdrop stops catching pointer events, so the inventory behind still takes
            // clicks.
            backdrop.raycastTarget = false;
            backdrop.color = Palette.Clear;
        }

        // The same default offset Placed uses when nothing is covered.
        Ui.Place(Dlg.Panel, 1, 1, -32, -196, W, H);
        // Inactive children are searched too.
        foreach (Transform t in Host.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Opaque underlay" || t.name == "Crafting wood")
            {
                t.gameObject.SetActive(false);
            }
        }
    }

    /* The next opening weighs it all afresh. */
    protected override void Forgot()
    {
        base.Forgot();
        _scaler = null;
        _under = default;
        // Nothing stays marked as covered once the window is forgotten.
        CraftHost.Covered = false;
        _snug = false;
        _curW = _curH = 0f;
        _padCells = false;
        _group = -1;
    }

    /* Shown: the tab bar and an active craft panel are hidden, the window sized and placed over the craft panel (or at its default spot), raised unless the craft host already is. Hidden: both are restored. */
    protected override void Placed(bool shown)
    {
        // The next showing sizes from the default and picks its pad group afresh.
        if (!shown)
        {
            _snug = false;
            _group = -1;
            Dlg.PadManual = false;
        }

        RectTransform rail = shown &&
            InventoryGuiPatches.Tabs != null ? InventoryGuiPatches.Tabs.Panel : null;
        if (rail)
        {
            _tabBar.Hide(rail);
        }
        else
        {
            _tabBar.Restore();
        }

        // No extra lift when the craft host is already raised.
        float raise = CraftHost.Raised ? 0f : TabsView.Below - 32f;
        CraftView craft = InventoryGuiPatches.Craft;
        RectTransform under = shown && craft != null ? craft.Panel : null;

        /* An inactive craft panel is left alone. */
        if (under && !under.gameObject.activeInHierarchy)
        {
            under = null;
        }

        if (under)
        {
            _under.Hide(under);
        }
        else
        {
            _under.Restore();
        }

        // Tracks whether a craft panel is actually hidden.
        CraftHost.Covered = _under.On;
        if (!shown)
        {
            return;
        }

        // Sized first, since the offset below uses _curW.
        Size();
        if (!under)
        {
            Dlg.Panel.anchoredPosition = new Vector2(-32f, -196f + raise);
            return;
        }

        // Placed at the craft panel's top-right corner.
        under.GetWorldCorners(Corners);
        Dlg.Panel.position = Corners[2];
        // Shifted left by half the width the craft panel has over the window: 600 over 500 gives
        // 50. A wider window gets no shift.
        Dlg.Panel.anchoredPosition += new Vector2(
            -Mathf.Max(0f, (under.rect.width - _curW) * 0.5f), raise);
    }

    /* Fits the window to the scaled board, no narrower than the tabs, the close button and the banner; the first pass after opening uses the default size. */
    private void Size()
    {
        // On the first pass the box stays null, so the default size is used.
        RectTransform box = _snug && Board != null
            ? _board.GetValue(Board) as RectTransform : null;
        _snug = true;
        float w = W;
        float h = H;
        // A box under 100 on either side counts as not laid out yet.
        if (box && box.sizeDelta.x >= 100f && box.sizeDelta.y >= 100f)
        {
            // Width taken by the tab row. With a 32 wide close button and two 80 wide tabs: 56 +
            // 32 + 12 + 86 + 86 = 272.
            float used = 56f + Dlg.Close.Root.sizeDelta.x + 12f;
            foreach (Tb tab in Tabs)
            {
                if (tab.Root.gameObject.activeSelf)
                {
                    used += tab.Root.sizeDelta.x + 6f;
                }
            }

            // The dialog's chrome around the host.
            Vector2 slack = Dlg.Panel.sizeDelta - Host.sizeDelta;
            if (_banner?.GetValue(Board) is TMP_Text head &&
                head)
            {
                /* the banner counts toward the minimum width */
                used = Mathf.Max(
                    used, head.GetPreferredValues(head.text).x + 32f + slack.x);
            }

            // A 400 wide box gives 400 * 1.25 + 20 = 520, plus slack.
            w = Mathf.Max(used, box.sizeDelta.x * BoardScale + 20f + slack.x);
            // A 300 tall box gives 375 + 148 = 523; anything under 400 is raised to 400.
            h = Mathf.Max(400f, box.sizeDelta.y * BoardScale + 148f) + slack.y;
        }

        if (Mathf.Abs(w - _curW) < 0.5f && Mathf.Abs(h - _curH) < 0.5f)
        {
            return;
        }

        _curW = w;
        _curH = h;
        Dlg.SetSize(w, h);

        /* The host follows the dialog's content size. */
        Host.sizeDelta = new Vector2(Dlg.InnerW, Dlg.ContentH);
        WindowGroup.FootTabs(Tabs, h);
    }

    /* Each frame: scale, restyle, wire the pad and keep the title on our word. */
    protected override void Drawn()
    {
        // The board is reparented and scaled before its cells are wired for the pad.
        ScaleBoard();
        Restyle();
        PadCells();
        PadTurn();
        // The board may set its own title, so it is put back each frame.
        if (_title.GetValue(Board) is TMP_Text label && label &&
            label.text != Word)
        {
            label.text = Word;
        }
    }

    /* Moves the board's box, cells and links under one scaled layer inside the background, pivoted so the scaled board stays in place. */
    private void ScaleBoard()
    {
        if (Host.childCount == 0)
        {
            return;
        }

        // The host's first child is taken as the background.
        if (!(Host.GetChild(0) is RectTransform bg) || !bg)
        {
            return;
        }

        // Built once per board; Forgot clears it.
        if (!_scaler)
        {
            _scaler = new GameObject(
                "povboardscale", typeof(RectTransform)).GetComponent<RectTransform>();
            _scaler.SetParent(bg, false);
            // On the background's layer, so it renders with it.
            _scaler.gameObject.layer = bg.gameObject.layer;
            _scaler.anchorMin = Vector2.zero;
            _scaler.anchorMax = Vector2.one;
            foreach (FieldInfo f in new[]
            {
                _boardBox, _board, _links
            })
            {
                // Missing or destroyed content is skipped.
                if (f.GetValue(Board) is RectTransform content && content)
                {
                    content.SetParent(_scaler, false);
                }
            }

            _scaler.localScale = new Vector3(BoardScale, BoardScale, 1f);
        }

        float pad = 148f;
        float height = Mathf.Max(400f, bg.rect.height);
        // Height 400 gives (138 + 126) / 400 = 0.66, so the pivot y is 0.34. Heights under 400
        // count as 400.
        Vector2 pivot = new(0.5f, 1f - (pad - 10f + (height - pad) * 0.5f) / height);
        if (_scaler.pivot == pivot)
        {
            return;
        }

        _scaler.pivot = pivot;
        // With stretched anchors, zeroed offsets keep the layer filling the background after the
        // pivot moves.
        _scaler.offsetMin = _scaler.offsetMax = Vector2.zero;
    }

    private void Restyle()
    {
        // Restyled every frame; the glass scan below runs only every half second.
        _skin.Tick(Host);

        if (Time.unscaledTime < _skinAt)
        {
            return;
        }

        _skinAt = Time.unscaledTime + 0.5f;

        /* The sprite behind the recipe description is glassed like the item backgrounds. */
        InventoryGui gui = InventoryGui.instance;
        Image parchment = gui && gui.m_recipeDecription
            ? gui.m_recipeDecription.transform.parent?.GetComponent<Image>() : null;
        Sprite spot = parchment ? parchment.sprite : null;
        foreach (Image image in Host.GetComponentsInChildren<Image>(true))
        {
            // Only the recipe parchment's sprite and sprites named item_background are glassed.
            if (image.sprite is { } art && art && (art == spot ||
                art.name == "item_background"))
            {
                VanillaSkin.Glass(image);
            }
        }
    }
}

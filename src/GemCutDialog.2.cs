/*
 * Replaces PoV's gem cutting window with a single dialog built on this mod's Window base. A
 * postfix on GemCutWindow.Fill hides PoV's window root, empties its entries list, and marks the
 * dialog wanted and dirty. On the next open tick, Refill rebuilds the dialog: a header with the
 * blank gem, a two-column list of the gems the uncut item opens, and up to four rank raises.
 * Clicking an allowed row calls GemCut.Cut or GemCut.Raise with the blank. Closing the dialog
 * closes PoV's window if it is still open and restores its hidden root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

sealed class GemCutDialog : Window
{
    internal static readonly GemCutDialog It = new GemCutDialog();

    const float RowH = 44f, RowGap = 4f, ColGap = 8f, HeadH = 56f, FootH = 80f;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;

    GemCutDialog()
    {
        Name = "Gem cutting window";
        W = 640f; H = 640f;
        TipKey = "gem.cut.title";
        TipWord = "Cut";
    }

    internal override bool Badge => false;

    static AccessTools.FieldRef<GemCutWindow>? _pov;
    static AccessTools.FieldRef<GemCutWindow, ItemDrop.ItemData?>? _blank;
    static AccessTools.FieldRef<GemCutWindow, GameObject>? _root;
    static FieldInfo? _entries;

    RectTransform? _page;
    ScrollBox? _box;
    Slot? _slot;
    TextMeshProUGUI? _name;
    Sprite? _card, _hover;
    float _w, _h;

    internal static string? Patch(Harmony harmony)
    {
        Reflect.Begin();
        var fill = Reflect.Method(typeof(GemCutWindow), "Fill", new[] { typeof(string) });
        _pov = Reflect.Static<GemCutWindow>(typeof(GemCutWindow), "inst");
        _blank = Reflect.Field<GemCutWindow, ItemDrop.ItemData?>("blank");
        _root = Reflect.Field<GemCutWindow, GameObject>("root");
        _entries = Reflect.Info(typeof(GemCutWindow), "entries");
        if (Reflect.Missing != null) return Reflect.Missing;
        // Filled clears it through IList.
        if (!typeof(IList).IsAssignableFrom(_entries!.FieldType))
            return "PoV " + typeof(GemCutWindow).FullName + ".entries (not a list)";
        // If registration fails, Patch returns before Fill is patched, so the postfix never runs
        // for an unregistered dialog.
        var error = WindowGroup.Add(harmony, It);
        if (error != null) return error;
        harmony.Patch(fill, postfix: new HarmonyMethod(typeof(GemCutDialog), nameof(FillPostfix)));
        return null;
    }

    static void FillPostfix()
    {
        // A failure inside Filled goes to Guard, with Retire as its fallback, and the postfix
        // stays inert while Broken is set.
        if (It.Broken) return;
        Plugin.Guard(ref It.Broken, It.Name, Filled, () => It.Retire());
    }

    static readonly Action Filled = () =>
    {
        // Fill can run while the window is shut; in that case nothing is hidden or queued.
        if (!GemCutWindow.IsOpen) return;
        It._hidden.Hide(_root!(_pov!()!).transform);
        // Close() drops its reference without clearing the list: a window left open across it
        // would be filled again on top of what is already there.
        ((IList)_entries!.GetValue(_pov!()!)).Clear();
        It.Want = true;
        It._dirty = true;
        // TickOpen compares this frame against the right-click, so the click that filled the
        // window does not also close it.
        It._filledFrame = Time.frameCount;
    };

    protected override void Build()
    {
        // The dialog's own backing stays clear and lets clicks through.
        var back = Dlg.Root.GetComponent<Image>();
        // Unity's bool conversion skips this step when the root has no Image.
        if (back) { back.raycastTarget = false; back.color = Palette.Clear; }

        // A shade inset from the edge, behind everything else.
        var plate = Ui.Center(Dlg.Root, "back", 0f, 0f, W - 12f, H - 12f);
        Ui.Img(plate, null, Palette.Shade(0.9f)).raycastTarget = false;
        // Moving the shade to sibling index 0 makes it draw before, and so beneath, every other
        // child of Root.
        plate.SetSiblingIndex(0);

        _w = Dlg.InnerW;
        _h = Dlg.ContentH;
        _card = Skin.Sliced(40, Styles.SkillRow);
        _hover = Skin.Sliced(40, Styles.RowHover);

        _page = Ui.TL(Dlg.Panel, "page", 28f, Dlg.ContentTop, _w, _h);

        _slot = new Slot(_page, "blank", 0f, 0f, 44, 30);
        // The tooltip stays empty until Refill has set _shownBlank.
        BridgeTips.Bind(Kit.Clicks(_slot.Root), _slot.Root, () => _shownBlank != null ? BridgeTips.Item(_shownBlank) : null);

        // The name starts HeadH in from the left, and its text is centred vertically in a RowH
        // band: (44 − size × 1.3) / 2 plus the baseline.
        _name = Ui.Label(_page, "name", TextStyles.Heading, 0f, HeadH, (RowH - TextStyles.Heading.Size * 1.3f) * 0.5f + TextStyles.Heading.Baseline(1.3f), _w - HeadH, Left);
        Kit.OneLine(_name);

        // The list gets whatever height remains between the header and the footer; for example,
        // 500 of content leaves 500 − 56 − 80 = 364.
        var listH = _h - HeadH - FootH;
        _box = new ScrollBox(_page, "gems", _w - 11f, listH, 96f);
        _box.Place(0f, HeadH, _w - 11f, listH, 8f);
        _rows = Ui.TL(_box.Content, "rows", 0f, 0f, _w - 11f, 0f);

        _raiseLabel = Ui.Label(_page, "rl", TextStyles.Legend, 0f, 0f, _h - FootH + 10f + TextStyles.Legend.Baseline(1.3f), _w, Left);
        // The raise row fills the last RowH of the page, below its label, which sits 10 under the
        // footer's top.
        _raise = Ui.TL(_page, "raise", 0f, _h - RowH, _w, RowH);

        // Key hint in the bottom left corner of the panel.
        var keys = Ui.Label(Dlg.Panel, "hint", TextStyles.Legend, 0f, 28f, H - 28f - 50f + (50f - TextStyles.Legend.Size * 1.3f) * 0.5f + TextStyles.Legend.Baseline(1.3f), 320f, Left);
        keys.text = Kit.Clean(L.Id("gem.cut.keys", "Esc or right-click: close"));
        keys.color = Palette.Ash;
    }

    protected override void Forgot()
    {
        // Shows PoV's root again and drops the references to the slot, the scroller and the shown
        // blank.
        _hidden.Restore();
        _box = null; _slot = null; _shownBlank = null;
    }
    ItemDrop.ItemData? _shownBlank;
    Unseen _hidden;
    bool _dirty;

    int _filledFrame;

    protected override void Opened(bool on)
    {
        var open = GemCutWindow.IsOpen;
        // PoV's own window stays hidden behind this one.
        if (on && open) { _hidden.Hide(_root!(_pov!()!).transform); return; }
        try {
            // If the dialog opens without PoV's window open, Want is cleared and the finally still
            // restores. On close, PoV's window is closed first if it is open.
            if (on) { Want = false; return; }
            if (open) GemCutWindow.Close();
        } finally { _hidden.Restore(); }
    }

    protected override void TickOpen(Player player)
    {
        _box!.Tick(_page!);
        if (_dirty) Refill();
        // A right-click on the panel closes, though not on the frame the window was filled.
        if (Input.GetMouseButtonDown(1) && Time.frameCount > _filledFrame + 1) {
            var canvas = Dlg.Panel.GetComponentInParent<Canvas>();
            // Overlay canvases, and a missing canvas, need a null camera for the hit test; other
            // render modes use the canvas's world camera.
            var cam = !canvas || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (RectTransformUtility.RectangleContainsScreenPoint(Dlg.Panel, Input.mousePosition, cam))
                GemCutWindow.Close();
        }
    }

    void Refill()
    {
        _dirty = false;
        var pov = _pov!();
        var blank = pov ? _blank!(pov) : null;
        var uncut = GemCutWindow.OpenFor;
        // _dirty is already cleared, so a missing blank or uncut item leaves the old contents in
        // place until the next Fill.
        if (blank == null || uncut == null) return;
        _shownBlank = blank;
        var rank = GemItems.RankOf(blank);
        var shown = Localization.instance.Localize(blank.m_shared.m_name);
        Dlg.SetTitle(Kit.Clean(string.Format(L.Id("gem.cut.title", "Cut: {0} (rank {1})"), shown, rank)).ToUpperInvariant(), Core.Loc.CloseBtn);
        _slot!.Set(blank);
        _name!.text = shown;

        // Old rows are destroyed back to front, so removing a child never shifts an index the loop
        // still has to visit.
        for (var i = _rows!.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_rows.GetChild(i).gameObject);
        // Two columns.
        var colw = (_w - 11f - ColGap) * 0.5f;
        var n = 0;
        foreach (var gem in GemCatalog.All.Where(g => GemItems.Opens(uncut, g))) {
            var why = GemCut.WhyNot(gem);
            var label = $"<color={GemCatalog.Hex(GemCatalog.Colour(gem))}>{GemCatalog.Name(gem)}</color>";
            // This item exists only for the tooltip and previews the gem at the blank's rank.
            var tip = GemItems.ItemOf(new GemInstance { Def = gem, Iid = "preview", Rank = rank, Rev = 1 });
            // The fourth gem (n = 3) goes in the right column at y = 1 × 48 = 48.
            Row(_rows, "g" + n, (n % 2) * (colw + ColGap), (n / 2) * (RowH + RowGap), colw, RowH,
                GemArt.Cut(gem), label, why, tip, () => { if (GemCut.Cut(blank, gem) == null) GemCutWindow.Close(); });
            n++;
        }
        // Never shorter than a row, so the scroller gets a range to stop within.
        var contentH = Mathf.Max(1, (n + 1) / 2) * (RowH + RowGap) - RowGap;
        _rows!.sizeDelta = new Vector2(_w - 11f, contentH);
        _box!.SetContentHeight(contentH);
        _box.ScrollTop();

        for (var i = _raise!.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_raise.GetChild(i).gameObject);
        var raisable = GemCut.RaisableFor(uncut, rank);
        _raiseLabel!.text = Kit.Clean(raisable.Count > 0 ? L.Id("gem.cut.raise", "Or raise a gem by one rank:") : L.Id("gem.cut.raise-none", "No gem of this kind below this rank to raise."));
        // Four columns with three gaps between them; Take(4) drops any further raisable gems.
        var rw = (_w - 3f * ColGap) / 4f;
        var k = 0;
        foreach (var r in raisable.Take(4)) {
            var raise = r;
            // The tooltip uses the raise's own Item when it has one, and otherwise the gem at its
            // cell in GemPlayer.State.
            var tip = raise.Item ?? GemItems.ItemOf(GemPlayer.State.At(raise.Cell));
            Row(_raise, "r" + k, k * (rw + ColGap), 0f, rw, 40f, null, $"{GemCatalog.Name(raise.Def)} {raise.Rank}→{raise.Rank + 1}", null, tip, () => { if (GemCut.Raise(blank, raise) == null) GemCutWindow.Close(); });
            k++;
        }
    }

    const float IconOff = 6f;
    const float TextPad = 8f, TextPadR = 8f, CoverSize = 34f;
    RectTransform? _rows, _raise;
    TextMeshProUGUI? _raiseLabel;

    void Row(RectTransform parent, string name, float x, float y, float w, float h, Sprite? icon, string label, string? why, ItemDrop.ItemData? tipItem, Action act)
    {
        var row = Ui.TL(parent, name, x, y, w, h);
        Ui.Img(Ui.Stretch(row, "bg"), _card).type = Image.Type.Sliced;
        var lit = Ui.Img(Ui.Stretch(row, "hv"), _hover);
        lit.type = Image.Type.Sliced;
        lit.enabled = false;
        var reach = 12f;
        // Text starts at 12 without an icon, and at 6 + 34 + 8 = 48 with one.
        if (icon) {
            Ui.Icon(row, "i", icon, Color.white, 0f, 0.5f, IconOff, 0f, CoverSize).preserveAspect = true;
            reach = IconOff + CoverSize + TextPad;
        }
        // Without a reason the name is centred vertically; with one, the name sits 5 from the top
        // and the reason sits near the bottom.
        var ty = why == null ? (h - TextStyles.RowName.Size * 1.3f) * 0.5f : 5f;
        var text = Ui.Label(row, "n", TextStyles.RowName, 0f, reach, ty + TextStyles.RowName.Baseline(1.3f), w - reach - TextPadR, Left);
        text.richText = true;
        text.text = label;
        Kit.OneLine(text);

        if (why != null) {
            var reason = Ui.Label(row, "w", TextStyles.Legend, 0f, reach, h - TextStyles.Legend.Size * 1.3f - 4f + TextStyles.Legend.Baseline(1.3f), w - reach - TextPadR, Left);
            reason.text = Kit.Clean(why);
            reason.color = new Color32(255, 138, 106, 255);
            Kit.OneLine(reason);
            // A blocked row is dimmed to 0.6, never lights on hover, and gets no click handler
            // below.
            row.gameObject.AddComponent<CanvasGroup>().alpha = 0.6f;
        }

        var h2 = Kit.Clicks(row);
        var tip = new Tip();
        // With no item the tooltip is text built from the label and the reason. An allowed item
        // shows with a left-click hint of "Cut" for rows with an icon and "Raise" for the rest. A
        // blocked item shows a plain item tooltip.
        h2.m_onPointerEnter = _ => { lit.enabled = why == null; BridgeTips.Show(row, () => tipItem == null ? BridgeTips.Text(tip, Kit.Clean(label), why) : why == null ? BridgeTips.Item(tipItem, BridgeTips.Lmb, icon ? "Cut" : "Raise") : BridgeTips.Item(tipItem)); };
        h2.m_onPointerExit = _ => { lit.enabled = false; Tooltip.Exit(row); };
        // The tooltip is exited before act runs, because act can close PoV's window.
        if (why == null) h2.m_onLeftClick = _ => { Tooltip.Exit(row); Click.Play(); act(); };
    }
}

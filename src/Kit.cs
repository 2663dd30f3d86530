/*
 * Cleans text markup for display, reads input and the cursor, builds clickable highlighted rows
 * with one-line labels, mirrors game buttons and texts onto restyled ones, creates scaled overlay
 * canvases, and collects a parent's unclaimed children with a count check. Band builds on Clicks,
 * and RowText fills the rows Band returns. Copy, Mirror and TipText all pass game strings through
 * the same regex cleanup. Unseen hides one canvas group at a time and remembers its prior values
 * so a later Restore or Hide of another object puts them back.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaNia.Components;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ui = LanlaNia.Components.Ui;
using Palette = LanlaNia.Core.Palette;

namespace LanlaNia.PovSkills;

/// <summary>Everyday helpers kept in one place instead of in three views.</summary>
internal static class Kit
{
    /// <summary>
    /// Reference resolution for Overlay's scaler.
    /// </summary>
    private const float RefW = 1920f, RefH = 1080f;

    /// <summary>Strip rich-text tags TMP doesn't understand and trim whitespace.</summary>
    /// <remarks><c>&lt;sprite&gt;</c> and <c>&lt;link&gt;</c> tags are removed.</remarks>
    internal static string Clean(string s)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        // Text without any '<' skips the regex. For example, "<sprite=1> Axe " loses the tag to "
        // Axe " and trims to "Axe".
        return s.IndexOf('<') < 0 ? s.Trim() : Foreign.Replace(s, "").Trim();
    }

    /// <summary>Tooltip text: as <see cref="Clean"/>, but keeps <c>&lt;link&gt;</c> tags while
    /// <c>BridgeTips.KeepLinks</c> says so.</summary>
    internal static string TipText(string s) =>
        BridgeTips.KeepLinks() ? (string.IsNullOrEmpty(s) ? "" : s.IndexOf('<') < 0 ? s.Trim() : Sprites.Replace(s, "").Trim()) : Clean(s);

    /// <summary>A game item's prefab drop, or null. <c>ObjectDB</c> can be missing.</summary>
    internal static ItemDrop Drop(string prefab)
    {
        // Unity's bool conversion also treats a destroyed ObjectDB or a missing prefab as absent,
        // giving null rather than throwing.
        GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return go ? go.GetComponent<ItemDrop>() : null;
    }

    /// <summary>Shift is held.</summary>
    internal static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>A key's first-press, read with the craft view's probe flag raised.</summary>
    internal static bool Pressed(KeyCode key)
    {
        // The previous flag value is saved and restored in finally, so it comes back even if the
        // read throws, and a nested call leaves the outer value intact.
        bool was = CraftView.Probe;
        CraftView.Probe = true;
        try { return Input.GetKeyDown(key); }
        finally { CraftView.Probe = was; }
    }

    /// <summary>The cursor is over a rect.</summary>
    internal static bool Over(RectTransform rt)
    {
        var canvas = rt.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the hit test. Other render modes use the
        // canvas's world camera, and a rect with no canvas also gets null.
        Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
    }

    /// <summary>One unwrapped line, cut off with an ellipsis.</summary>
    internal static void OneLine(TMP_Text text)
    {
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>Make a rect catch clicks: a transparent target plus <see cref="UIInputHandler"/>.</summary>
    /// <remarks>Caller sets the rect (anchors/pivot). Returns the handler to wire up.</remarks>
    internal static UIInputHandler Clicks(RectTransform rt)
    {
        // A fully transparent image with raycastTarget on makes the invisible rect receive pointer
        // events for the handler.
        Ui.Img(rt, null, Palette.Clear).raycastTarget = true;
        return rt.gameObject.AddComponent<UIInputHandler>();
    }

    /// <summary>
    /// A clickable full-width band with a hover highlight: a sliced sprite on a child (hidden at rest unless
    /// selected), and alpha 0.45 while not lit.
    /// </summary>
    internal static RectTransform Band(RectTransform parent, float y, float w, float h, Sprite on, Sprite hover,
        bool lit, bool selected, Action click, out UIInputHandler input)
    {
        var line = Ui.TL(parent, "r", 0, y, w, h);
        // The child uses the 'on' sprite when selected, otherwise the hover sprite, and is shown
        // at rest only when selected.
        var bg = Ui.Img(Ui.Stretch(line, "bg", 0f), selected ? on : hover, Color.white);
        bg.type = Image.Type.Sliced;
        bg.enabled = selected;

        var handler = Clicks(line);
        if (!lit)
        {
            // A CanvasGroup dims the whole row, including any text added later by RowText.
            line.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
        }

        handler.m_onPointerEnter = _ => bg.enabled = true;
        // Leaving the row falls back to the selected state, so a selected row keeps its highlight.
        handler.m_onPointerExit = _ => bg.enabled = selected;
        handler.m_onLeftClick = _ => click();
        input = handler;
        return line;
    }

    /// <summary>One line of text in a band. <paramref name="style"/> says family, size and baseline together.</summary>
    internal static void RowText(RectTransform line, float h, TextStyle style,
        string text, float x, float w, TextAlignmentOptions align = TextAlignmentOptions.Left, Color? color = null)
    {
        // Centres the text box vertically, then shifts it by the style's baseline. For example,
        // h=40 and Size=20 give a 26-unit box, so y=(40-26)*0.5=7 plus the baseline offset.
        var txt = Ui.Label(line, "t", style, 0, x, (h - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), w, align);
        OneLine(txt);
        txt.text = text;
        if (color != null)
        {
            txt.color = color.Value;
        }
    }

    /// <summary>Copy a game text's string into ours. <c>color</c> is left untouched.</summary>
    internal static void Copy(TextMeshProUGUI to, TMP_Text from)
    {
        string w = from ? Clean(from.text) : "";
        // Assigns only when the cleaned string differs, so copying every frame leaves an unchanged
        // label alone.
        if (to.text != w)
        {
            to.text = w;
        }
    }

    /// <summary>As <see cref="Copy(TextMeshProUGUI, TMP_Text)"/>, for a native <c>Text</c>.</summary>
    internal static void Copy(TextMeshProUGUI to, UnityEngine.UI.Text from)
    {
        string w = from ? Clean(from.text) : "";
        if (to.text != w)
        {
            to.text = w;
        }
    }

    /// <summary>
    /// Mirror a game button onto one of ours: enabled state plus its label's words, or hide us when the game
    /// hides it. Covers both label shapes — TMP, or the native <c>Text</c>.
    /// </summary>
    internal static void Mirror(GoldButton to, Button from, TMP_Text label = null, bool show = true, bool copyLabel = true)
    {
        // Shows ours only if the caller wants it and the game button exists and is itself active.
        // This uses activeSelf, so a hidden parent does not count.
        show &= from && from.gameObject.activeSelf;
        if (to.Root.gameObject.activeSelf != show)
        {
            to.Root.gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        to.SetEnabled(from.interactable);
        // An explicit label wins, then the first TMP text under the button, then a native Text. If
        // there is neither, our label keeps its last words.
        var txt = label ? label : from.GetComponentInChildren<TMP_Text>();
        if (txt)
        {
            to.SetLabel(Clean(txt.text));
            return;
        }

        var legacy = from.GetComponentInChildren<UnityEngine.UI.Text>();
        if (legacy)
        {
            to.SetLabel(Clean(legacy.text));
        }
    }

    /// <summary>
    /// The direct children's components of type <typeparamref name="T"/> under <paramref name="parent"/> that
    /// aren't among <paramref name="fielded"/>, with their count checked against <paramref name="n"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">The count is off.</exception>
    internal static List<T> Others<T>(Transform parent, int n, params T[] fielded) where T : Component
    {
        // Only the direct children's own objects are checked, and fielded components are excluded
        // by reference. For example, 5 children with a Button, 2 of them fielded, pass with n=3.
        var others = new List<T>();
        for (int i = 0; i < parent.childCount; i++)
        {
            var c = parent.GetChild(i).GetComponent<T>();
            if (c && Array.IndexOf(fielded, c) < 0)
            {
                others.Add(c);
            }
        }

        if (others.Count != n)
        {
            throw new InvalidOperationException($"Beyond's {parent.name} has {others.Count} {typeof(T).Name} objects, expected {n}");
        }

        return others;
    }

    /// <summary>A full-screen root canvas that scales against a 1920x1080 reference.</summary>
    /// <remarks>Pixels per unit follow the HUD's root canvas when there is one, else 50.</remarks>
    internal static RectTransform Overlay(string name, int order)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(RefW, RefH);
        // Matching fully on height scales by screen height alone. For example, 2560x1440 gives a
        // factor of 1440/1080 ≈ 1.33.
        scaler.matchWidthOrHeight = 1f;
        var hud = Hud.HudRoot.Root ? Hud.HudRoot.Root.GetComponentInParent<Canvas>() : null;
        scaler.referencePixelsPerUnit = hud ? hud.rootCanvas.referencePixelsPerUnit : 50f;
        go.AddComponent<GraphicRaycaster>();
        return (RectTransform)go.transform;
    }

    // Link and sprite tags; the second keeps links.
    private static readonly Regex Foreign = new("</?link[^>]*>|<sprite[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Used by TipText. "&lt;link=a&gt;Iron&lt;/link&gt;&lt;sprite=2&gt;" becomes
    /// "&lt;link=a&gt;Iron&lt;/link&gt;".
    /// </summary>
    private static readonly Regex Sprites = new("<sprite[^>]*>", RegexOptions.Compiled);
}

/// <summary>
/// Remembers and restores the canvas group of whatever we currently have hidden, so a view stays reversible
/// without tracking bools. Hiding another group retires the previous one first.
/// </summary>
internal struct Unseen
{
    /// <summary>
    /// Because this is a struct, Hide and Restore change only the copy they are called on. It must
    /// live in a mutable field or local, not be passed around by value.
    /// </summary>
    private CanvasGroup _group;
    /// <summary>
    /// These hold the values Restore puts back. For a group that Hide added itself, they are 1,
    /// true and true, so restoring leaves the new group fully visible.
    /// </summary>
    private float _alpha;
    private bool _rays;
    private bool _interactable;
    /// <summary>
    /// When set, interactable is left untouched by both Hide and Restore.
    /// </summary>
    private bool _keep;

    /// <summary>
    /// True while a live group is held. A destroyed group reads false through Unity's bool
    /// conversion.
    /// </summary>
    internal bool On => _group;

    internal void Hide(Component what, bool keepInteractable = false)
    {
        // Hiding nothing, including a destroyed component, simply undoes the current hide.
        if (!what)
        {
            Restore();
            return;
        }

        // A repeat Hide of the same object keeps the first saved values, so the zeroed alpha is
        // never recorded as the original.
        if (!_group || _group.gameObject != what.gameObject)
        {
            Restore();
            var group = what.GetComponent<CanvasGroup>();
            bool had = group;
            if (!group)
            {
                group = what.gameObject.AddComponent<CanvasGroup>();
            }

            _group = group;
            _alpha = had ? group.alpha : 1f;
            _rays = !had || group.blocksRaycasts;
            _interactable = !had || group.interactable;
            _keep = keepInteractable;
        }

        // If the group is already hidden, nothing is written again.
        if (_group.alpha == 0 && !_group.blocksRaycasts && (_keep || !_group.interactable))
        {
            return;
        }

        _group.alpha = 0;
        _group.blocksRaycasts = false;
        if (!_keep)
        {
            _group.interactable = false;
        }
    }

    internal void Restore()
    {
        // A destroyed group is skipped, but _group is always cleared, so a second Restore does
        // nothing.
        if (_group)
        {
            _group.alpha = _alpha;
            _group.blocksRaycasts = _rays;
            if (!_keep)
            {
                _group.interactable = _interactable;
            }
        }

        _group = null;
    }
}

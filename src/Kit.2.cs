/*
 * Small UI helpers for item tooltips and panels. They strip link and sprite tags from text, look
 * up item prefabs, and read the shift key and mouse position. They also build clickable band rows
 * with a hover highlight and copy text and button state from existing controls into this mod's
 * widgets. Unseen hides another object through a CanvasGroup and later puts back the group's
 * previous values.
 */
namespace LanlaNia.PovSkills;

using System;
using System.Text.RegularExpressions;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Kit
{
    /// <summary>
    /// Matches opening and closing link tags and sprite tags; Clean removes all of them. TipText
    /// keeps links and drops only sprites when KeepLinks is on.
    /// </summary>
    private static readonly Regex Foreign = new Regex("</?link[^>]*>|<sprite[^>]*>", RegexOptions.Compiled);

    // a tooltip's own text: links stay while the bridges keep them, sprites never do
    internal static string TipText(string s) =>
        BridgeTips.KeepLinks() && !string.IsNullOrEmpty(s) ? Sprites.Replace(s, "").Trim() : Clean(s);
    private static readonly Regex Sprites = new Regex("<sprite[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// Null or empty input gives "", and anything else is trimmed after stripping.
    /// </summary>
    internal static string Clean(string s) =>
        string.IsNullOrEmpty(s) ? "" : Foreign.Replace(s, "").Trim();

    // the ItemDrop of an item prefab, or null
    internal static ItemDrop Drop(string prefab)
    {
        // Before an ObjectDB exists, no lookup happens and the result is null.
        var o = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return o ? o.GetComponent<ItemDrop>() : null;
    }

    internal static bool Shift =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    // whether the mouse is over the rect, seen through its canvas's camera
    // unless the canvas is an overlay
    internal static bool Over(RectTransform rt)
    {
        var canvas = rt.GetComponentInParent<Canvas>();
        // If no parent canvas is found, the camera is also null.
        var cam = !canvas || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
    }

    /// <summary>
    /// Keeps the text on one line and cuts any overflow with an ellipsis.
    /// </summary>
    internal static void OneLine(TMP_Text text)
    {
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.textWrappingMode = TextWrappingModes.NoWrap;
    }

    internal static UIInputHandler Clicks(RectTransform rt)
    {
        // A clear image that takes raycasts lets the handler added next get pointer events across
        // the whole rect.
        Ui.Img(rt, null, Palette.Clear).raycastTarget = true;
        return rt.gameObject.AddComponent<UIInputHandler>();
    }

    /// <summary>
    /// The background shows the on sprite while selected and the hover sprite otherwise, visible
    /// only while selected or hovered. An unlit band is drawn at 0.45 alpha but stays clickable.
    /// </summary>
    internal static RectTransform Band(RectTransform parent, float y, float w, float h,
        Sprite on, Sprite hover, bool lit, bool selected, Action click, out UIInputHandler input)
    {
        var line = Ui.TL(parent, "r", 0, y, w, h);
        var bg = Ui.Img(Ui.Stretch(line, "bg"), selected ? on : hover, Color.white);
        bg.type = Image.Type.Sliced;
        bg.enabled = selected;
        var handler = Clicks(line);
        if (!lit) line.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
        handler.m_onPointerEnter = _ => bg.enabled = true;
        // Leaving the band restores the selected value captured when the band was built.
        handler.m_onPointerExit = _ => bg.enabled = selected;
        handler.m_onLeftClick = _ => click();
        input = handler;
        return line;
    }

    internal static void RowText(RectTransform line, float h, TextStyle style, string text,
        float x, float w, TextAlignmentOptions align, Color? color)
    {
        // The line is centred vertically: with h = 30 and a size of 14, (30 - 18.2) * 0.5 = 5.9,
        // plus the style's baseline offset.
        var label = Ui.Label(line, "t", style, 0, x, (h - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), w, align);
        OneLine(label);
        label.text = text;
        if (color.HasValue) label.color = color.Value;
    }

    // text copies write only when the value changed
    internal static void Copy(TextMeshProUGUI to, TMP_Text from)
    {
        // A missing or destroyed source copies empty text.
        var t = from ? Clean(from.text) : "";
        if (to.text != t) to.text = t;
    }

    internal static void Copy(TextMeshProUGUI to, Text from)
    {
        var t = from ? Clean(from.text) : "";
        if (to.text != t) to.text = t;
    }

    internal static void Mirror(GoldButton to, Button from, TMP_Text label, bool show)
    {
        // The copy shows only when asked to and when the source's own object is active; its
        // enabled state follows the source's interactable flag.
        show = show && from && from.gameObject.activeSelf;
        if (to.Root.gameObject.activeSelf != show) to.Root.gameObject.SetActive(show);
        if (!show) return;
        to.SetEnabled(from.interactable);
        // The label comes from the given text, then the first TMP child, then a legacy Text child.
        // With none found, the label is left unchanged.
        var t = label ? label : from.GetComponentInChildren<TMP_Text>();
        if (t) to.SetLabel(Clean(t.text));
        else
        {
            var legacy = from.GetComponentInChildren<Text>();
            if (legacy) to.SetLabel(Clean(legacy.text));
        }
    }
}

// remembers a stranger's CanvasGroup and its numbers, so hiding and
// restoring writes nothing the stranger did not
internal struct Unseen
{
    /// <summary>
    /// These hold the group and the values to put back. For a group Hide added itself, they are 1,
    /// true and true.
    /// </summary>
    private CanvasGroup _group;
    private float _alpha;
    private bool _rays;
    private bool _interactable;

    internal bool On => _group;

    internal void Hide(UnityEngine.Component what)
    {
        // A null target just restores whatever was hidden before.
        if (!what) { Restore(); return; }
        // Switching to another object first restores the previous one.
        if (!_group || _group.gameObject != what.gameObject)
        {
            Restore();
            var g = what.GetComponent<CanvasGroup>();
            var real = (bool)g;
            if (!real) g = what.gameObject.AddComponent<CanvasGroup>();
            _group = g;
            _alpha = real ? g.alpha : 1f;
            _rays = !real || g.blocksRaycasts;
            _interactable = !real || g.interactable;
        }
        // Once already hidden, nothing is written again.
        if (_group.alpha == 0 && !_group.blocksRaycasts && !_group.interactable) return;
        _group.alpha = 0;
        _group.blocksRaycasts = false;
        _group.interactable = false;
    }

    internal void Restore()
    {
        if (_group)
        {
            _group.alpha = _alpha;
            _group.blocksRaycasts = _rays;
            _group.interactable = _interactable;
        }
        // A group added by Hide stays on its object, left with the restored values.
        _group = null;
    }
}

// Stand-in for SeneaL UI: its UI kit (Ui), its tooltip (Tip, Tips, Tooltip) and its gold button.
// The tooltip works as SeneaL UI's does: the pointer rests on an anchor, Tick counts _timer up each
// frame and shows the tip at 0.12 s, when the «Item and button tooltips» element is active.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>What a tooltip shows: a title, a body and key hints in its footer.</summary>
    public class Tip
    {
        public sealed class Key
        {
            public string Button, Text;
        }

        public string Title = "";
        public string Body = "";
        public bool RichText;
        public string VneiKey;
        public int Version;
        public readonly List<Key> Footer = new List<Key>();

        public void AddKey(string button, string text) => Footer.Add(new Key { Button = button, Text = text });
    }

    /// <summary>Small builders for RectTransforms, images and labels.</summary>
    public static class Ui
    {
        /// <summary>A child placed from its parent's top left corner, x right and y down.</summary>
        public static RectTransform TL(Transform parent, string name, float x, float y, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>A child that covers its parent, <paramref name="inset"/> in from each edge.</summary>
        public static RectTransform Stretch(RectTransform parent, string name, float inset = 0f)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Img(this RectTransform rt, Sprite sprite, Color color)
        {
            Image img = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A sliced box sprite behind the rect; <paramref name="blocks"/> lets it catch the pointer.</summary>
        public static Image Panel(this RectTransform rt, Sprite sprite, BoxStyle style, bool blocks = true)
        {
            Image img = Img(rt, sprite, Color.white);
            img.type = Image.Type.Sliced;
            img.raycastTarget = blocks;
            return img;
        }

        /// <summary>A one-style label, its box <paramref name="w"/> wide, hung at <paramref name="anchorX"/> of its parent's width.</summary>
        public static TextMeshProUGUI Label(Transform parent, string name, TextStyle style, float anchorX, float x, float y, float w, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            var rt = TL(parent, name, x, y, w, style.Size * 1.3f);
            rt.anchorMin = rt.anchorMax = new Vector2(anchorX, 1f);
            rt.pivot = new Vector2(anchorX, 1f);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.fontSize = style.Size;
            t.color = style.Color;
            t.fontStyle = style.Bold ? FontStyles.Bold : FontStyles.Normal;
            t.alignment = align;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A bare child at its parent's centre.</summary>
        public static RectTransform Node(Transform parent, string name)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Hangs the rect at (<paramref name="ax"/>, <paramref name="ay"/>) of its parent, its own pivot there too.</summary>
        public static RectTransform Place(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>A square icon child of <paramref name="size"/>, placed as Place does.</summary>
        public static Image Icon(RectTransform parent, string name, Sprite sprite, Color color, float ax, float ay, float x, float y, float size)
        {
            Image img = Img(Place(Node(parent, name), ax, ay, x, y, size, size), sprite, color);
            return img;
        }

        /// <summary>A sliced skin behind the rect, reaching <paramref name="pad"/> past its edges.</summary>
        public static Image Skinned(RectTransform rt, Sprite sprite, float pad, bool raycast)
        {
            Image img = Img(Stretch(rt, "skin", -pad), sprite, Color.white);
            img.type = Image.Type.Sliced;
            img.raycastTarget = raycast;
            img.transform.SetAsFirstSibling();
            return img;
        }

        /// <summary>A bar fill running from <paramref name="from"/> to <paramref name="to"/>, rounded by <paramref name="radius"/>.</summary>
        public static Image Fill(RectTransform rt, float radius, Color from, Color to)
        {
            Image img = Img(rt, null, Color.Lerp(from, to, 0.5f));
            img.type = Image.Type.Sliced;
            return img;
        }

        /// <summary>The unwrapped size of <paramref name="s"/> in the label's style.</summary>
        public static Vector2 Measure(TMP_Text label, string s)
        {
            TextWrappingModes was = label.textWrappingMode;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            Vector2 size = label.GetPreferredValues(s);
            label.textWrappingMode = was;
            return size;
        }
    }

    /// <summary>SeneaL UI's gold button: a sliced plate with a label, a click, and an enabled state.</summary>
    public sealed class GoldButton
    {
        public RectTransform Root { get; }
        public TextMeshProUGUI Label { get; }
        readonly Button _button;

        public GoldButton(RectTransform parent, string name, float width, Action click, int height = 40, bool dark = false, TextStyle style = null)
        {
            style ??= TextStyles.CardLabel;
            Root = Ui.TL(parent, name, 0f, 0f, width, height);
            Ui.Panel(Root, Skin.Sliced(height, Styles.Glass), Styles.Glass);
            _button = Root.gameObject.AddComponent<Button>();
            _button.onClick.AddListener(() => click());
            Label = Ui.Label(Root, "label", style, 0.5f, 0f, (height - style.Size * 1.3f) * 0.5f, width, TextAlignmentOptions.Center);
        }

        public void SetEnabled(bool on) => _button.interactable = on;
        public void SetLabel(string text) => Label.text = text;
    }

    /// <summary>Builds tips: an item's, or a plain title and body.</summary>
    public static class Tips
    {
        /// <summary>The item's tooltip: its name, description and weight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tip ForItem(ItemDrop.ItemData item, int qualityLevel, bool crafting, int worldLevel)
        {
            var tip = new Tip();
            var words = Localization.instance;
            tip.Title = words.Localize(item.m_shared.m_name);
            tip.Body = words.Localize(item.m_shared.m_description) + "\n" + "Weight: " + (item.m_shared.m_weight * item.m_stack).ToString("0.0");
            return tip;
        }

        /// <summary>A text tip, written into <paramref name="cache"/> when one is given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tip Text(Tip cache, string title, string body)
        {
            Tip tip = cache ?? new Tip();
            tip.Title = title ?? "";
            tip.Body = body ?? "";
            tip.RichText = false;
            tip.Footer.Clear();
            return tip;
        }
    }

    /// <summary>
    /// The one tooltip panel. An anchor is hovered (Bind, Show), Tick counts the rest time up each
    /// frame and shows the tip once it reaches 0.12 s; Exit or Hide take it down.
    /// </summary>
    public static class Tooltip
    {
        sealed class RowUi
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public Image Icon;
        }

        /// <summary>Marks an object whose tip shows while the pointer rests on it.</summary>
        sealed class Anchor : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Func<Tip> Provider;
            public void OnPointerEnter(PointerEventData e) => Show((RectTransform)transform, Provider);
            public void OnPointerExit(PointerEventData e) => Exit((RectTransform)transform);
        }

        const float Wait = 0.12f;
        const float Pad = 12f;
        static RectTransform _root;
        static RectTransform _panel;
        static RectTransform _arrow;
        static RectTransform _arrowIn;
        static Transform _canvas;
        static Vector2 _lastSize;
        static float _width;
        static float _height;
        static float _timer;
        static RectTransform _anchor;
        static Func<Tip> _provider;
        static Tip _shown;
        static readonly List<RowUi> Rows = new List<RowUi>();

        /// <summary>Builds a tooltip panel under <paramref name="parent"/>, hidden.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(Transform parent, float scale)
        {
            _canvas = parent;
            _root = Ui.TL(parent, "SeneaL Tooltip", 0f, 0f, 320f, 40f);
            _root.localScale = new Vector3(scale, scale, 1f);
            _panel = Ui.Stretch(_root, "panel", 0f);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass), Styles.Glass, false);
            _arrow = Ui.TL(_root, "arrow", 0f, 0f, 12f, 12f);
            _arrowIn = Ui.TL(_arrow, "in", 2f, 2f, 8f, 8f);
            Rows.Clear();
            _lastSize = Vector2.zero;
            _root.gameObject.SetActive(false);
        }

        /// <summary>Fills the panel with the tip's lines: the title, the body's lines, then the footer's keys.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build(Tip tip)
        {
            var lines = new List<(string Text, TextStyle Style)> { (tip.Title, TextStyles.TipTitle) };
            if (!string.IsNullOrEmpty(tip.Body))
                foreach (string line in tip.Body.Split('\n')) lines.Add((line, TextStyles.TipRow));
            foreach (Tip.Key k in tip.Footer) lines.Add(("[" + k.Button + "] " + k.Text, TextStyles.TipRow));
            float y = Pad, w = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                if (i == Rows.Count)
                {
                    var rt = Ui.TL(_panel, "row" + i, Pad, 0f, 300f, 20f);
                    Rows.Add(new RowUi { Root = rt, Label = Ui.Label(rt, "label", lines[i].Style, 0f, 0f, 0f, 300f, TextAlignmentOptions.TopLeft), Icon = Ui.Img(Ui.TL(rt, "icon", -24f, 0f, 20f, 20f), null, Color.white) });
                }
                RowUi row = Rows[i];
                row.Root.gameObject.SetActive(true);
                row.Label.richText = tip.RichText;
                row.Label.fontSize = lines[i].Style.Size;
                row.Label.text = lines[i].Text;
                float h = lines[i].Style.Size * 1.3f;
                row.Root.anchoredPosition = new Vector2(Pad, -y);
                row.Root.sizeDelta = new Vector2(row.Root.sizeDelta.x, h);
                w = Mathf.Max(w, Ui.Measure(row.Label, row.Label.text).x);
                y += h;
            }
            for (int i = lines.Count; i < Rows.Count; i++) Rows[i].Root.gameObject.SetActive(false);
            _width = Mathf.Ceil(w + 2 * Pad);
            _height = Mathf.Ceil(y + Pad);
            _root.sizeDelta = new Vector2(_width, _height);
        }

        /// <summary>One frame: counts the rest time and shows the tip when it is due (or at once when forced).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(bool force)
        {
            if (!_anchor || !_anchor.gameObject.activeInHierarchy)
            {
                if (!ReferenceEquals(_anchor, null)) Hide();
                return;
            }
            _timer += Time.unscaledDeltaTime;
            if (_shown != null || (!force && _timer < Wait)) return;
            if (Prefs.Tooltips.Hidden || !Prefs.Tooltips.Active) return;
            Tip tip = _provider == null ? null : _provider();
            if (tip == null) return;
            if (!_root) Init(HudRoot.Root, 1f);
            _shown = tip;
            Build(tip);
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            Vector3 at = _anchor.position;
            _root.position = new Vector3(at.x + 16f, at.y, 0f);
            _lastSize = _root.sizeDelta;
        }

        /// <summary>Moves the tooltip panel onto another canvas.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Attach(Transform target)
        {
            if (!_root) { Init(target, 1f); return; }
            if (_root.parent == target) return;
            _root.SetParent(target, false);
            _canvas = target;
        }

        /// <summary>The tip shows while the pointer rests on <paramref name="rt"/>.</summary>
        public static void Bind(RectTransform rt, Func<Tip> provider)
        {
            Anchor a = rt.GetComponent<Anchor>() ?? rt.gameObject.AddComponent<Anchor>();
            a.Provider = provider;
        }

        /// <summary>As Bind, through the game's pointer handler; <paramref name="replace"/> drops its other hover calls.</summary>
        public static void Bind(UIInputHandler ih, RectTransform anchor, Func<Tip> provider, bool replace)
        {
            Action<UIInputHandler> enter = _ => Show(anchor, provider), exit = _ => Exit(anchor);
            ih.m_onPointerEnter = replace ? enter : ih.m_onPointerEnter + enter;
            ih.m_onPointerExit = replace ? exit : ih.m_onPointerExit + exit;
        }

        /// <summary>The pointer rests on <paramref name="anchor"/> from now on.</summary>
        public static void Show(RectTransform anchor, Func<Tip> provider)
        {
            if (_anchor == anchor && _provider == provider) return;
            Hide();
            _anchor = anchor;
            _provider = provider;
        }

        /// <summary>The pointer left <paramref name="anchor"/>: its tip goes.</summary>
        public static void Exit(RectTransform anchor)
        {
            if (_anchor == anchor) Hide();
        }

        public static void Hide()
        {
            _anchor = null;
            _provider = null;
            _shown = null;
            _timer = 0f;
            if (_root) _root.gameObject.SetActive(false);
        }
    }
}

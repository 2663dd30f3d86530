// Stand-in for SeneaL UI: its UI kit (Ui, UiOn), its tooltip (Tip, Inv.Tips, Tooltip), its gold button and requirement chip.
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
    /// <summary>
    /// What a tooltip shows: a title with a line under it, a body, rows (headers, label and value
    /// rows) in one column or two (the second starting at Split), and key hints in its footer.
    /// </summary>
    public class Tip
    {
        public struct Key
        {
            public string Keys, Text;
        }

        public struct Row
        {
            public bool Head, Muted;
            public string Label, Value, Small;
            public Color? LabelColor, ValueColor;
        }

        public string Title = "";
        public string Sub = "";
        public string Body = "";
        public string Source;
        public Color? TitleColor;
        public readonly List<Row> Rows = new List<Row>();
        public int Split;
        public float? Width;
        public bool RichText;
        public string VneiKey;
        public int Version;
        public readonly List<Key> Footer = new List<Key>();

        public void AddKey(string keys, string text) => Footer.Add(new Key { Keys = keys, Text = text });
        public void AddRow(string label, string value, Color? color) => Rows.Add(new Row { Label = label, Value = value, ValueColor = color });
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

        /// <summary>A child placed from its parent's top centre, x right and y down.</summary>
        public static RectTransform TC(Transform parent, string name, float x, float y, float w, float h) => Place(Node(parent, name), 0.5f, 1f, x, -y, w, h);

        /// <summary>A child placed from its parent's top right corner, x left and y down.</summary>
        public static RectTransform TR(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(Node(parent, name), 1f, 1f, -x, -y, w, h);
            return rt;
        }

        /// <summary>A label filling <paramref name="rt"/>, in the style.</summary>
        public static TextMeshProUGUI Text(RectTransform rt, TextStyle style, TextAlignmentOptions align)
        {
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = style.Font ?? Fonts.Body;
            t.fontSize = style.Size;
            t.color = style.Color;
            t.fontStyle = style.Heavy ? FontStyles.Bold : FontStyles.Normal;
            t.alignment = align;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A one-style label hung from its parent's bottom, <paramref name="y"/> up.</summary>
        public static TextMeshProUGUI LabelBottom(Transform parent, string name, TextStyle style, float anchorX, float x, float y, float w, TextAlignmentOptions align)
        {
            RectTransform rt = Place(Node(parent, name), anchorX, 0f, x, y, w, style.Size * 1.3f);
            return Text(rt, style, align);
        }

        /// <summary>A child placed from its parent's bottom left corner, x right and y up.</summary>
        public static RectTransform BL(Transform parent, string name, float x, float y, float w, float h) =>
            Place(Node(parent, name), 0f, 0f, x, y, w, h);

        /// <summary>A child centred on its parent, moved by (<paramref name="x"/>, <paramref name="y"/>).</summary>
        public static RectTransform Center(RectTransform parent, string name, float x, float y, float w, float h) =>
            Place(Node(parent, name), 0.5f, 0.5f, x, y, w, h);

        /// <summary>A child that covers its parent, <paramref name="inset"/> in from each edge.</summary>
        public static RectTransform Stretch(Transform parent, string name, float inset = 0f)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Img(RectTransform rt, Sprite sprite = null, Color color = default)
        {
            Image img = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A sliced box sprite behind the rect; <paramref name="blocks"/> lets it catch the pointer.</summary>
        public static Image Panel(RectTransform rt, Sprite sprite, BoxStyle style, bool blocks = true)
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
            return Text(rt, style, align);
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
        public static Image Skinned(RectTransform rt, Sprite sprite, float pad = 0f, bool raycast = false)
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

        /// <summary>Keeps the label on one line, cut with an ellipsis.</summary>
        public static void OneLine(TMP_Text label)
        {
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>The rect's pointer handler, added when it has none; it makes the rect catch the pointer.</summary>
        public static UIInputHandler Clicks(RectTransform rt)
        {
            Img(rt, null, Palette.Clear).raycastTarget = true;
            return rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>();
        }

        /// <summary>The size of <paramref name="s"/> in the label's style: unwrapped, or wrapped at <paramref name="width"/> when one is given.</summary>
        public static Vector2 Measure(TMP_Text label, string s, float width = 0f, float height = 0f)
        {
            if (width > 0f) return label.GetPreferredValues(s, width, height);
            TextWrappingModes was = label.textWrappingMode;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            Vector2 size = label.GetPreferredValues(s);
            label.textWrappingMode = was;
            return size;
        }
    }

    /// <summary>Ui's image and panel makers, called on the rect.</summary>
    public static class UiOn
    {
        public static Image Img(this RectTransform rt, Sprite sprite = null, Color color = default) => Ui.Img(rt, sprite, color);
        public static Image Panel(this RectTransform rt, Sprite sprite, BoxStyle style, bool blocks = true) => Ui.Panel(rt, sprite, style, blocks);
        public static RectTransform Stretch(this Transform parent, string name, float inset = 0f) => Ui.Stretch(parent, name, inset);
        public static TextMeshProUGUI Text(this RectTransform rt, TextStyle style, TextAlignmentOptions align) => Ui.Text(rt, style, align);
    }

    /// <summary>A requirement chip: an item's icon and name, and an amount (needed and held, or gained).</summary>
    public sealed class ReqChip
    {
        readonly Image _icon;
        readonly TextMeshProUGUI _name, _count;
        float _textX = 34f;

        public RectTransform Root { get; }
        public float H => 30f;

        public ReqChip(RectTransform parent, string name, bool big = false, bool dark = false)
        {
            Root = Ui.TL(parent, name, 0f, 0f, 200f, H);
            _icon = Ui.Icon(Root, "i", null, Color.white, 0f, 0.5f, 4f, 0f, 24f);
            _name = Ui.Label(Root, "n", TextStyles.StatLabel, 0f, _textX, 6f, 200f);
            _count = Ui.Label(Root, "c", TextStyles.StatValue, 0f, 0f, 6f, 200f);
        }

        public void Stretch(float w) => Root.sizeDelta = new Vector2(w, H);
        public void Show(bool on) { if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on); }

        /// <summary>What recycling gives: the item and «+amount».</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Gain(Sprite icon, string name, int amount)
        {
            Set(icon, name);
            _count.text = "+" + amount;
            _count.color = TextStyles.StatValue.Color;
            Layout(_textX);
        }

        /// <summary>The chip's width: its icon, name and amount.</summary>
        public float Width => _count.rectTransform.anchoredPosition.x + Ui.Measure(_count, _count.text).x + 8f;

        /// <summary>A need: the item and «held / needed», red while too few are held.</summary>
        public void Fill(Sprite icon, string name, int need, int have, bool ok, bool big, string haveWord, int extra = 0)
        {
            Set(icon, name);
            _count.text = have + " / " + need + (extra > 0 ? " (" + extra + " in chests)" : "");
            _count.color = ok ? TextStyles.StatValue.Color : Alerts.RedTint;
            Layout(_textX);
        }

        void Set(Sprite icon, string name)
        {
            _icon.sprite = icon;
            _icon.enabled = icon;
            _name.text = Loc.Item(name);
            Show(true);
        }

        /// <summary>The name from <paramref name="textX"/>, the amount after it.</summary>
        void Layout(float textX)
        {
            float w = Ui.Measure(_name, _name.text).x;
            _name.rectTransform.anchoredPosition = new Vector2(textX, _name.rectTransform.anchoredPosition.y);
            _count.rectTransform.anchoredPosition = new Vector2(textX + w + 8f, _count.rectTransform.anchoredPosition.y);
        }
    }

    /// <summary>SeneaL UI's gold button: a sliced plate with a label, a click, and an enabled state.</summary>
    public sealed class GoldButton
    {
        public RectTransform Root { get; }
        public TextMeshProUGUI Label { get; }
        public TextMeshProUGUI Text => Label;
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

        public void SetWidth(float w)
        {
            Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
            Label.rectTransform.sizeDelta = new Vector2(w, Label.rectTransform.sizeDelta.y);
        }

        /// <summary>A fill across the button from the left, <paramref name="f"/> of its width; below 0 none.</summary>
        public void SetProgress(float f)
        {
            if (!_fill) _fill = Ui.Img(Ui.TL(Root, "progress", 0f, 0f, 0f, Root.sizeDelta.y), null, Palette.Gold * 0.5f);
            _fill.gameObject.SetActive(f >= 0f);
            _fill.rectTransform.sizeDelta = new Vector2(Root.sizeDelta.x * Mathf.Clamp01(f), Root.sizeDelta.y);
        }
        Image _fill;
    }

}

namespace LanlaNia.Inv
{
    using LanlaNia.Components;

    /// <summary>Builds tips: an item's, or a plain title and body.</summary>
    public static class Tips
    {
        /// <summary>The last item tip, reused while its item, its PoV block and its Version (not 0) stay.</summary>
        static Tip ItemTip;
        static ItemDrop.ItemData _itemOf;
        static bool _povOf;
        static int _versions;

        static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>The details key (Shift) is held.</summary>
        public static bool DetailsHeld
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Shift;
        }

        /// <summary>
        /// The item's tooltip: name, kind and description, its weight and quality, and with PoV
        /// installed the details key, and PoV's block while that key is held.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tip ForItem(ItemDrop.ItemData item, int qualityLevel = -1, bool crafting = false, int worldLevel = 0)
        {
            bool pov = Mods.Pov.On && Shift;
            if (ItemTip != null && ItemTip.Version != 0 && item == _itemOf && pov == _povOf) return ItemTip;
            var words = Localization.instance;
            var tip = new Tip { Version = ++_versions, Title = words.Localize(item.m_shared.m_name), Sub = item.m_shared.m_itemType.ToString() };
            tip.Body = words.Localize(item.m_shared.m_description);
            tip.Rows.Add(new Tip.Row { Head = true, Label = Loc.Stats.ToUpperInvariant() });
            tip.AddRow(words.Localize("$item_weight"), (item.m_shared.m_weight * item.m_stack).ToString("0.0"), null);
            tip.AddRow(words.Localize("$item_quality"), item.m_quality.ToString(), null);
            if (Mods.Pov.On) tip.AddKey("Shift", Loc.TipDetails);
            if (pov) PovRows(tip, item);
            ItemTip = tip;
            _itemOf = item;
            _povOf = pov;
            return tip;
        }

        /// <summary>PoV's block: its affixes as PoV writes them into the item's data, one «name|effect» a line.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PovRows(Tip tip, ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue("pov.affixes", out string affixes)) return;
            tip.Rows.Add(new Tip.Row { Head = true, Label = Loc.TipPovAffixes.ToUpperInvariant() });
            foreach (string line in affixes.Split('\n'))
            {
                string[] cut = line.Split('|');
                tip.AddRow(System.Text.RegularExpressions.Regex.Replace(cut[0], "<[^<>]*>", ""), cut.Length > 1 ? cut[1] : "", null);
            }
        }

        /// <summary>A text tip, written into <paramref name="cache"/> when one is given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tip Text(Tip cache, string title, string body)
        {
            Tip tip = cache ?? new Tip();
            tip.Title = title ?? "";
            tip.Body = body ?? "";
            tip.RichText = false;
            tip.Rows.Clear();
            tip.Footer.Clear();
            return tip;
        }
    }

}

namespace LanlaNia.Components
{
    using LanlaNia.Inv;

    /// <summary>
    /// The one tooltip card. An anchor is hovered (Bind, Show), Tick counts the rest time up each
    /// frame, shows the tip once it reaches 0.12 s and asks the anchor's provider again every
    /// frame, laying the card out anew when the tip changes; Exit or Hide take it down.
    /// </summary>
    public static class Tooltip
    {
        sealed class RowUi
        {
            public RectTransform Root;
            public TextMeshProUGUI Label, Value;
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
        const float ColumnW = 300f;
        static RectTransform _root;
        static RectTransform _panel;
        static RectTransform _arrow;
        static RectTransform _arrowIn;
        static Transform _canvas;
        static CanvasGroup _group;
        static TextMeshProUGUI _title, _sub, _body, _keys;
        static Vector2 _lastSize;
        static float _width;
        static float _height;
        static float _timer;
        static RectTransform _anchor;
        static Func<Tip> _provider;
        static Tip _tip;
        static int _version;
        static bool _shown;
        static bool _left;
        static int _frame = -1;
        static readonly List<RowUi> Rows = new List<RowUi>();

        /// <summary>Builds a tooltip card under <paramref name="parent"/>, hidden.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(Transform parent, float scale)
        {
            _canvas = parent;
            _root = Ui.Stretch((RectTransform)parent, "SeneaL Tooltip");
            _root.localScale = new Vector3(scale, scale, 1f);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _panel = Ui.TL(_root, "panel", 0f, 0f, ColumnW, 40f);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass), Styles.Glass, false);
            _title = Ui.Label(_panel, "title", TextStyles.TipTitle, 0f, Pad, Pad, ColumnW);
            _sub = Ui.Label(_panel, "sub", TextStyles.TipValue, 0f, Pad, 0f, ColumnW);
            _body = Ui.Label(_panel, "body", TextStyles.TipRow, 0f, Pad, 0f, ColumnW);
            _keys = Ui.Label(_panel, "keys", TextStyles.TipValue, 0f, Pad, 0f, ColumnW);
            _arrow = Ui.TL(_root, "arrow", 0f, 0f, 12f, 12f);
            _arrowIn = Ui.TL(_arrow, "in", 2f, 2f, 8f, 8f);
            Rows.Clear();
            _lastSize = Vector2.zero;
            _shown = false;
            _tip = null;
            _root.gameObject.SetActive(false);
        }

        static float Line(TextMeshProUGUI label, string text, float y, float w, bool rich)
        {
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
            label.richText = rich;
            label.text = text ?? "";
            label.rectTransform.anchoredPosition = new Vector2(Pad, -y);
            if (!label.gameObject.activeSelf) return y;
            float h = label.GetPreferredValues(label.text, w, 0f).y;
            label.rectTransform.sizeDelta = new Vector2(w, h);
            return y + h + 4f;
        }

        /// <summary>
        /// Lays the tip out: title, kind line, body, the rows in their columns (the second from
        /// Split on, each Width wide or 300), then the keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build(Tip tip)
        {
            _tip = tip;
            float colW = tip.Width ?? ColumnW;
            _title.color = tip.TitleColor ?? TextStyles.TipTitle.Color;
            float top = Line(_title, tip.Title, Pad, colW, tip.RichText);
            top = Line(_sub, tip.Sub, top, colW, false);
            top = Line(_body, tip.Body, top, colW, tip.RichText);
            int split = tip.Split > 0 && tip.Split < tip.Rows.Count ? tip.Split : tip.Rows.Count;
            float x = Pad, y = top, bottom = top;
            for (int i = 0; i < tip.Rows.Count; i++)
            {
                if (i == split) { x += colW + Pad; y = top; }
                if (i == Rows.Count)
                {
                    var rt = Ui.TL(_panel, "row" + i, 0f, 0f, colW, 20f);
                    Rows.Add(new RowUi
                    {
                        Root = rt,
                        Label = Ui.Label(rt, "label", TextStyles.TipRow, 0f, 0f, 0f, colW),
                        Value = Ui.Label(rt, "value", TextStyles.TipValue, 0f, 0f, 0f, colW, TextAlignmentOptions.TopRight),
                        Icon = Ui.Img(Ui.TL(rt, "icon", -24f, 0f, 20f, 20f), null, Color.white)
                    });
                }
                Rows[i].Root.gameObject.SetActive(true);
                Rows[i].Root.anchoredPosition = new Vector2(x, -y);
                y = LayRow(tip.Rows[i], Rows[i], colW, y);
                bottom = Mathf.Max(bottom, y);
            }
            for (int i = tip.Rows.Count; i < Rows.Count; i++) Rows[i].Root.gameObject.SetActive(false);
            var keys = new List<string>();
            foreach (Tip.Key k in tip.Footer) keys.Add("[" + k.Keys + "] " + k.Text);
            _width = Mathf.Ceil(x + colW + Pad);
            _height = Mathf.Ceil(Line(_keys, string.Join("   ", keys), bottom + 4f, _width - 2 * Pad, false) + Pad);
            _panel.sizeDelta = new Vector2(_width, _height);
        }

        /// <summary>One row at <paramref name="y"/> of its column: a header, or a label with its value on the right and its small line under; returns the column's height after it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float LayRow(Tip.Row row, RowUi r, float colW, float y)
        {
            TextStyle style = row.Head ? TextStyles.CardLabel : TextStyles.TipRow;
            r.Label.richText = _tip.RichText;
            r.Label.fontSize = style.Size;
            r.Label.color = row.LabelColor ?? (row.Muted ? Palette.Ash : style.Color);
            r.Label.text = row.Label ?? "";
            r.Value.color = row.ValueColor ?? TextStyles.TipValue.Color;
            r.Value.text = string.IsNullOrEmpty(row.Small) ? row.Value ?? "" : row.Value + "\n" + row.Small;
            float line = style.Size * 1.3f;
            float h = Mathf.Max(line, r.Value.GetPreferredValues(r.Value.text, colW, 0f).y);
            r.Label.rectTransform.sizeDelta = new Vector2(colW, line);
            r.Value.rectTransform.sizeDelta = new Vector2(colW, h + 4f);
            r.Root.sizeDelta = new Vector2(colW, h);
            return y + h;
        }

        /// <summary>One frame: counts the rest time, shows the tip when it is due (or at once when forced) and follows its changes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(bool force)
        {
            if (_frame == Time.frameCount && !force) return;
            _frame = Time.frameCount;
            if (!_anchor || !_anchor.gameObject.activeInHierarchy)
            {
                if (!ReferenceEquals(_anchor, null)) Hide();
                return;
            }
            _timer += Time.unscaledDeltaTime;
            if (!_shown && !force && _timer < Wait) return;
            if (Prefs.Tooltips.Hidden || !Prefs.Tooltips.Active) return;
            Tip tip = _provider == null ? null : _provider();
            if (tip == null) return;
            if (!_root) Init(HudRoot.Root, 1f);
            else if (!_root.parent.gameObject.activeInHierarchy) Attach(HudRoot.Root);
            if (!_shown || tip != _tip || tip.Version != _version) Build(tip);
            _version = tip.Version;
            _shown = true;
            _root.gameObject.SetActive(true);
            _panel.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            Vector3 at = _root.InverseTransformPoint(_anchor.position);
            float x = at.x - _root.rect.xMin, y = at.y - _root.rect.yMax;
            _panel.anchoredPosition = _left ? new Vector2(x - _width - 16f, y) : new Vector2(x + 16f, y);
            _lastSize = _panel.sizeDelta;
        }

        /// <summary>Moves the tooltip card onto another canvas.</summary>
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

        /// <summary>The pointer rests on <paramref name="anchor"/> from now on; <paramref name="left"/> puts the card on its left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(RectTransform anchor, Func<Tip> provider, bool left = false)
        {
            if (_anchor == anchor && _provider == provider) return;
            Hide();
            _anchor = anchor;
            _provider = provider;
            _left = left;
        }

        /// <summary>The pointer left <paramref name="anchor"/>: its tip goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Exit(RectTransform anchor)
        {
            if (_anchor == anchor) Hide();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hide()
        {
            _anchor = null;
            _provider = null;
            _shown = false;
            _timer = 0f;
            if (_root) _root.gameObject.SetActive(false);
        }
    }
}

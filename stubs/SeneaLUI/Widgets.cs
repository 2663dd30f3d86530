// Stand-in for SeneaL UI: its dialog and the small widgets its windows are made of (tab buttons,
// scroll boxes, switches, search boxes, sliders, chip bars, item slots). Each keeps its state and
// reacts to the pointer and keys as SeneaL UI's does; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>A window: a scrim over its layer, a panel with a title, a content area and a footer with Close.</summary>
    public sealed class Dialog
    {
        const float Header = 72f, Footer = 64f;
        static readonly List<Dialog> Open = new List<Dialog>();

        /// <summary>The dialog shown last, which takes the keys and the pad.</summary>
        public static Dialog Top => Open.Count == 0 ? null : Open[Open.Count - 1];

        readonly Action _onClose;
        readonly TextMeshProUGUI _title;
        bool _want;

        public RectTransform Root { get; }
        public RectTransform Panel { get; }
        public GoldButton Close { get; }
        public bool Shown { get; private set; }
        public bool FooterRight;
        public bool PadManual;
        public RectTransform PadDefault;

        public float ContentTop => Header;
        public float InnerW => Panel.sizeDelta.x - 56f;
        public float ContentH => Panel.sizeDelta.y - Header - Footer;

        /// <param name="separate">a scrim of its own that catches clicks around the panel</param>
        /// <param name="fill">the panel fills its layer's height</param>
        /// <param name="header">a rule under the title, and <paramref name="resume"/> the game resumed on Close: drawing and pausing, not kept here</param>
        public Dialog(Transform parent, string id, float w, float h, Action onClose, bool separate = true, bool fill = false, bool header = true, bool resume = true)
        {
            _onClose = onClose;
            Root = Ui.Stretch(parent, id, 0f);
            Ui.Img(Root, null, separate ? new Color(0f, 0f, 0f, 0.5f) : Palette.Clear).raycastTarget = separate;
            Panel = Ui.Place(Ui.Node(Root, "panel"), 0.5f, 0.5f, 0f, 0f, w, fill && parent is RectTransform p && p.rect.height > 0 ? Mathf.Min(h, p.rect.height) : h);
            Root.gameObject.AddComponent<CanvasGroup>();
            Ui.Panel(Ui.Stretch(Panel, "bg", 0f), Skin.Sliced(64, Styles.Panel), Styles.Panel);
            _title = Ui.Label(Panel, "title", TextStyles.DialogTitle, 0f, 28f, 22f, w - 56f);
            Close = new GoldButton(Panel, "close", 120f, () => _onClose?.Invoke(), 40, true, TextStyles.BtnDarkText);
            LayoutFooter(Close, 16f);
            Root.gameObject.SetActive(false);
        }

        public void SetTitle(string title, string closeWord)
        {
            _title.text = title;
            Close.SetLabel(closeWord);
        }

        /// <summary>Puts a footer button at the footer's right (or left) edge, <paramref name="gap"/> from it.</summary>
        public void LayoutFooter(GoldButton button, float gap)
        {
            RectTransform rt = button.Root;
            float x = FooterRight ? Panel.sizeDelta.x - 28f - rt.sizeDelta.x : 28f;
            if (button != Close) x += FooterRight ? -(Close.Root.sizeDelta.x + gap) : Close.Root.sizeDelta.x + gap;
            rt.anchoredPosition = new Vector2(x, -(Panel.sizeDelta.y - Footer + (Footer - rt.sizeDelta.y) * 0.5f));
        }

        public void SetSize(float w, float h)
        {
            Panel.sizeDelta = new Vector2(w, h);
            _title.rectTransform.sizeDelta = new Vector2(w - 56f, _title.rectTransform.sizeDelta.y);
            LayoutFooter(Close, 16f);
        }

        /// <summary>Asks for the dialog shown or hidden; Tick applies it.</summary>
        public void Show(bool on) => _want = on;

        /// <summary>One frame: applies the wish.</summary>
        public void Tick()
        {
            if (!Root) return;
            if (Root.gameObject.activeSelf != _want) Root.gameObject.SetActive(_want);
            Shown = _want && Root.gameObject.activeInHierarchy;
            Open.Remove(this);
            if (Shown) Open.Add(this);
            Open.RemoveAll(d => !d.Root);
        }
    }

    /// <summary>A tab or tool button: an icon, an optional label, lit or not, and a tip.</summary>
    public sealed class Tb
    {
        const float H = 36f, Icon = 20f, Pad = 10f;
        readonly TextMeshProUGUI _label;
        readonly Image _bg;
        bool _off;

        public RectTransform Root { get; }
        public float Width => Root.sizeDelta.x;
        public bool Lit { get; private set; }

        public Tb(RectTransform parent, string name, string icon, Action click, Func<Tip> title = null, string label = null)
        {
            Root = Ui.TL(parent, name, 0f, 0f, H, H);
            _bg = Ui.Img(Root, Skin.Sliced(36, Styles.RowOn), Color.white);
            _bg.type = Image.Type.Sliced;
            _bg.enabled = false;
            _bg.raycastTarget = true;
            Ui.Icon(Root, "i", Phosphor.Get(icon), Palette.Linen, 0f, 0.5f, Pad, 0f, Icon);
            _label = Ui.Label(Root, "l", TextStyles.Tab, 0f, Pad + Icon + 6f, (H - TextStyles.Tab.Size * 1.3f) * 0.5f, 200f);
            var input = Root.gameObject.AddComponent<UIInputHandler>();
            input.m_onLeftClick = _ => { if (_off) return; Click.Play(); click(); };
            if (title != null) Tooltip.Bind(input, Root, title, false);
            SetLabel(label);
        }

        /// <summary>Sets the label; null or empty leaves an icon-only square.</summary>
        public void SetLabel(string text)
        {
            _label.text = text ?? "";
            float w = string.IsNullOrEmpty(text) ? H : Pad + Icon + 6f + Ui.Measure(_label, _label.text).x + Pad;
            Root.sizeDelta = new Vector2(Mathf.Ceil(w), H);
        }

        /// <summary>A disabled button is drawn dim and takes no clicks.</summary>
        public void SetEnabled(bool on)
        {
            _off = !on;
            _label.color = on ? TextStyles.Tab.Color : Palette.Ash * 0.6f;
        }

        public void SetLit(bool lit)
        {
            Lit = lit;
            _bg.enabled = lit;
            _label.color = lit ? TextStyles.TabOn.Color : TextStyles.Tab.Color;
        }
    }

    /// <summary>A clipped, scrolled list: content moves under the viewport by wheel steps.</summary>
    public sealed class ScrollBox
    {
        readonly float _step;
        float _contentH, _scroll;

        public RectTransform Root { get; }
        public RectTransform Content { get; }

        public ScrollBox(RectTransform parent, string name, float w, float h, float step = 48f)
        {
            _step = step;
            Root = Ui.TL(parent, name, 0f, 0f, w, h);
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true;
            Content = Ui.TL(Root, "content", 0f, 0f, w, 0f);
        }

        public void Place(float x, float y, float w, float h, float pad = 0f)
        {
            Root.anchoredPosition = new Vector2(x, -y);
            Root.sizeDelta = new Vector2(w, h);
            Content.sizeDelta = new Vector2(w - pad, _contentH);
            Clamp();
        }

        public void SetActive(bool on) => Root.gameObject.SetActive(on);

        public void SetContentHeight(float h)
        {
            _contentH = h;
            Content.sizeDelta = new Vector2(Content.sizeDelta.x, h);
            Clamp();
        }

        public void ScrollTop()
        {
            _scroll = 0f;
            Clamp();
        }

        /// <summary>Scrolls the least that shows the content from <paramref name="top"/> to <paramref name="bottom"/>, <paramref name="pad"/> around it.</summary>
        public void Reveal(float top, float bottom, float pad)
        {
            if (top - pad < _scroll) _scroll = top - pad;
            else if (bottom + pad > _scroll + Root.sizeDelta.y) _scroll = bottom + pad - Root.sizeDelta.y;
            Clamp();
        }

        /// <summary>One frame: the wheel scrolls while the pointer is over the box (inside <paramref name="root"/>).</summary>
        public void Tick(RectTransform root)
        {
            float wheel = Input.mouseScrollDelta.y;
            if (wheel == 0f || !root || !Root.gameObject.activeInHierarchy) return;
            if (!RectTransformUtility.RectangleContainsScreenPoint(Root, Input.mousePosition, null)) return;
            _scroll -= wheel * _step;
            Clamp();
        }

        void Clamp()
        {
            _scroll = Mathf.Clamp(_scroll, 0f, Mathf.Max(0f, _contentH - Root.sizeDelta.y));
            Content.anchoredPosition = new Vector2(0f, _scroll);
        }
    }

    /// <summary>An on/off switch.</summary>
    public sealed class SwitchBox
    {
        readonly Action<bool> _changed;
        readonly RectTransform _knob;

        public RectTransform Root { get; }
        public bool Value { get; private set; }

        public SwitchBox(Transform parent, string name, Action<bool> changed)
        {
            _changed = changed;
            Root = Ui.TL(parent, name, 0f, 0f, 40f, 22f);
            Ui.Img(Root, Skin.Sliced(22, Styles.SlotHas), Color.white).raycastTarget = true;
            _knob = Ui.TL(Root, "knob", 2f, 2f, 18f, 18f);
            Ui.Img(_knob, null, Palette.Gold);
            Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => { Click.Play(); Set(!Value, true); };
        }

        public void Set(bool on, bool notify)
        {
            Value = on;
            if (notify) _changed?.Invoke(on);
        }

        /// <summary>One frame: the knob slides towards its side.</summary>
        public void Tick()
        {
            float x = Mathf.MoveTowards(_knob.anchoredPosition.x, Value ? 20f : 2f, 180f * Time.unscaledDeltaTime);
            _knob.anchoredPosition = new Vector2(x, -2f);
        }
    }

    /// <summary>A one-line search field: typed keys land in it while it has focus.</summary>
    public sealed class SearchBox
    {
        readonly TextMeshProUGUI _text, _placeholder;
        int _limit = 64;

        public RectTransform Root { get; }
        public string Text { get; private set; } = "";
        public bool Focused { get; private set; }
        public event Action<string> Changed;
        /// <summary>Enter or Escape while it has focus.</summary>
        public event Action<string> Submitted;

        public SearchBox(RectTransform parent, string name, float w, string icon)
        {
            Root = Ui.TL(parent, name, 0f, 0f, w, 32f);
            Ui.Img(Root, Skin.Sliced(32, Styles.SlotHas), Color.white).raycastTarget = true;
            Ui.Icon(Root, "i", Phosphor.Get(icon), Palette.Ash, 0f, 0.5f, 8f, 0f, 16f);
            _text = Ui.Label(Root, "t", TextStyles.StatLabel, 0f, 30f, 6f, w - 36f);
            _placeholder = Ui.Label(Root, "p", TextStyles.Legend, 0f, 30f, 6f, w - 36f);
            Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Focus();
        }

        public void SetLimit(int n) => _limit = n;

        /// <summary>Takes a game field's limit and text, so that what is typed here fits there.</summary>
        public void Mimic(TMP_InputField field)
        {
            if (field.characterLimit > 0) _limit = field.characterLimit;
            SetText(field.text);
        }
        public void SetPlaceholder(string text) => _placeholder.text = text;
        public void Focus() => Focused = true;
        public void Blur() => Focused = false;
        public void Clear() => Set("");

        /// <summary>Shows a text without reporting it as typed.</summary>
        public void SetText(string text)
        {
            Text = text ?? "";
            _text.text = Text;
            _placeholder.gameObject.SetActive(Text.Length == 0);
        }

        public void SetWidth(float w)
        {
            Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
            _text.rectTransform.sizeDelta = _placeholder.rectTransform.sizeDelta = new Vector2(w - 36f, _text.rectTransform.sizeDelta.y);
        }

        public void Set(string text)
        {
            text ??= "";
            if (text.Length > _limit) text = text.Substring(0, _limit);
            _placeholder.gameObject.SetActive(text.Length == 0);
            _text.text = text;
            if (text == Text) return;
            Text = text;
            Changed?.Invoke(text);
        }

        /// <summary>One frame: takes the typed keys while focused; <paramref name="elsewhere"/> (a click or key outside) drops the focus.</summary>
        public void Tick(bool elsewhere)
        {
            if (!Focused) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Escape)) Submitted?.Invoke(Text);
            string typed = Input.inputString;
            if (typed.Length > 0)
            {
                string t = Text;
                foreach (char c in typed) t = c == '\b' ? (t.Length > 0 ? t.Substring(0, t.Length - 1) : t) : c < ' ' ? t : t + c;
                Set(t);
            }
            else if (elsewhere && !RectTransformUtility.RectangleContainsScreenPoint(Root, Input.mousePosition, null)) Blur();
        }
    }

    /// <summary>A horizontal slider from 0 to 1.</summary>
    public sealed class SliderBar
    {
        readonly Action<float> _changed;
        readonly RectTransform _fill;
        readonly float _w;

        public RectTransform Root { get; }
        public float Value { get; private set; }

        public SliderBar(Transform parent, string name, float w, float x, float y, Action<float> changed)
        {
            _w = w;
            _changed = changed;
            Root = Ui.TL(parent, name, x, y, w, 16f);
            Ui.Img(Root, Skin.Sliced(8, Styles.WeightTrack), Color.white).raycastTarget = true;
            _fill = Ui.TL(Root, "fill", 0f, 4f, 0f, 8f);
            Ui.Img(_fill, null, Palette.Gold);
            Root.gameObject.AddComponent<UIInputHandler>().m_onLeftDown = _ => Drag(Input.mousePosition);
        }

        /// <summary>Shows a value without reporting it.</summary>
        public void Set(float v)
        {
            Value = Mathf.Clamp01(v);
            _fill.sizeDelta = new Vector2(_w * Value, 8f);
        }

        /// <summary>The pointer pressed at <paramref name="screen"/>: the value under it is set and reported.</summary>
        public void Drag(Vector3 screen)
        {
            var corners = new Vector3[4];
            Root.GetWorldCorners(corners);
            float span = corners[2].x - corners[0].x;
            float v = span <= 0f ? 0f : Mathf.Clamp01((screen.x - corners[0].x) / span);
            Set(v);
            _changed?.Invoke(v);
        }
    }

    /// <summary>A row of text chips, one of them on.</summary>
    public sealed class ChipBar
    {
        readonly List<RectTransform> _chips = new List<RectTransform>();
        readonly List<TextMeshProUGUI> _texts = new List<TextMeshProUGUI>();
        readonly Action<int> _pick;
        int _on = -1;

        public RectTransform Root { get; }
        /// <summary>Which chips show; a chip left out takes no room.</summary>
        public bool[] Show;
        /// <summary>The widest a line of chips may be; past it they wrap onto another line.</summary>
        public float MaxWidth = float.PositiveInfinity;
        public float Height { get; private set; } = 30f;

        public ChipBar(RectTransform parent, string name, string[] labels, Action<int> pick)
        {
            _pick = pick;
            Root = Ui.TL(parent, name, 0f, 0f, 600f, 30f);
            for (int i = 0; i < labels.Length; i++)
            {
                int n = i;
                RectTransform chip = Ui.TL(Root, "chip" + i, 0f, 0f, 80f, 30f);
                Ui.Img(chip, Skin.Sliced(30, Styles.RowHover), Color.white).raycastTarget = true;
                _texts.Add(Ui.Label(chip, "t", TextStyles.Tab, 0f, 10f, 6f, 200f));
                chip.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => { Click.Play(); _pick(n); };
                _chips.Add(chip);
            }
            Show = new bool[labels.Length];
            for (int i = 0; i < Show.Length; i++) Show[i] = true;
            SetLabels(labels);
        }

        public void SetLabels(string[] labels)
        {
            float x = 0f, y = 0f;
            for (int i = 0; i < _chips.Count; i++)
            {
                _texts[i].text = labels[i] ?? "";
                bool shown = Show == null || Show[i];
                _chips[i].gameObject.SetActive(shown);
                if (!shown) continue;
                float w = Mathf.Ceil(Ui.Measure(_texts[i], _texts[i].text).x + 20f);
                if (x > 0f && x + w > MaxWidth) { x = 0f; y += 36f; }
                _chips[i].anchoredPosition = new Vector2(x, -y);
                _chips[i].sizeDelta = new Vector2(w, 30f);
                x += w + 6f;
            }
            Height = y + 30f;
        }

        public void SetOn(int i)
        {
            _on = i;
            for (int n = 0; n < _texts.Count; n++) _texts[n].color = n == _on ? TextStyles.TabOn.Color : TextStyles.Tab.Color;
        }
    }

    /// <summary>An item cell: a frame, an icon, a hover light, a ghost for an empty cell, and an overlay host for marks on the item.</summary>
    public sealed class Slot
    {
        readonly Image _icon, _hover, _frame, _ghost;
        readonly RectTransform _ovHost;
        readonly bool _own;

        public RectTransform Root { get; }

        public Slot(Transform parent, string name, float x, float y, int size, int iconSize = 40, Sprite icon = null, bool lit = false)
            : this(Ui.TL(parent, name, x, y, size, size), size, iconSize, icon, lit, false, false) { _own = true; }

        /// <summary>A slot drawn on a rect that already stands (another's cell).</summary>
        public Slot(RectTransform rt, int size, int iconSize, Sprite icon, bool lit, bool count, bool dark)
        {
            Root = rt;
            _frame = Ui.Img(Ui.Stretch(rt, "frame"), Skin.Sliced(size, lit ? Styles.SlotEq : Styles.SlotHas), Color.white);
            _frame.type = Image.Type.Sliced;
            _frame.transform.SetAsFirstSibling();
            _hover = Ui.Img(Ui.Stretch(rt, "hover"), Skin.Sliced(size, Styles.RowHover), Color.white);
            _hover.enabled = false;
            _ghost = Ui.Icon(rt, "ghost", null, new Color(1f, 1f, 1f, 0.3f), 0.5f, 0.5f, 0f, 0f, 24f);
            _ghost.enabled = false;
            _icon = Ui.Icon(rt, "icon", icon, Color.white, 0.5f, 0.5f, 0f, 0f, iconSize);
            _icon.enabled = icon;
            _ovHost = Ui.Stretch(rt, "ov");
        }

        public Sprite Icon => _icon.sprite;

        /// <summary>Shows the item's icon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(ItemDrop.ItemData item) => SetIcon(item?.GetIcon(), false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear() => SetIcon(null, false);

        public void SetIcon(Sprite sprite, bool dim)
        {
            _icon.sprite = sprite;
            _icon.enabled = sprite;
            _icon.color = dim ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
        }

        public void SetTint(Color c) => _icon.color = c;
        public void SetHover(bool on) => _hover.enabled = on;

        /// <summary>A faint picture for the empty cell (a lock on a closed one), or none.</summary>
        public void Ghost(Sprite sprite, float size, Color color)
        {
            _ghost.sprite = sprite;
            _ghost.enabled = sprite;
            _ghost.color = color;
            _ghost.rectTransform.sizeDelta = new Vector2(size, size);
        }

        /// <summary>Takes the slot off: the whole cell when it made it, else only what it drew on the rect.</summary>
        public void Destroy()
        {
            if (_own) { UnityEngine.Object.Destroy(Root.gameObject); return; }
            foreach (Component c in new Component[] { _frame, _hover, _ghost, _icon, _ovHost })
                if (c) UnityEngine.Object.Destroy(c.gameObject);
        }
    }
}

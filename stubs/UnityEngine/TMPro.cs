// Stand-in for TextMeshPro (shipped with Unity): text components as plain data. Sizes are measured
// with a fixed width per character (half the font size) and 1.2 font sizes per line; nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

    /// <summary>A TextMeshPro asset and the material it is drawn with.</summary>
    public class TMP_Asset : UnityEngine.Object
    {
        public Material material;
    }

    /// <summary>A font: the characters it has glyphs for (none listed: every character).</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        public System.Collections.Generic.HashSet<char> characters;

        public bool HasCharacters(string text, out System.Collections.Generic.List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new System.Collections.Generic.List<char>();
            foreach (char c in text) if (characters != null && !characters.Contains(c)) missingCharacters.Add(c);
            return missingCharacters.Count == 0;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float characterSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public Vector4 margin;


        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public Vector2 GetPreferredValues(string s) => GetPreferredValues(s, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Width of the longest line and height of all lines, wrapped at <paramref name="width"/> when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            float glyph = fontSize * 0.5f, line = fontSize * 1.2f;
            float widest = 0f;
            int lines = 0;
            foreach (string row in Plain(s ?? "").Split('\n'))
            {
                float w = row.Length * glyph;
                int n = 1;
                if (textWrappingMode == TextWrappingModes.Normal && width > 0 && !float.IsInfinity(width) && w > width)
                {
                    n = (int)Math.Ceiling(w / width);
                    w = width;
                }
                widest = Math.Max(widest, w);
                lines += n;
            }
            return new Vector2(widest, lines * line);
        }

        string Plain(string s) => richText ? System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]*>", "") : s;

    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A one-line text box: its text (each change reported) and its placeholder.</summary>
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public Graphic placeholder;
        /// <summary>The most characters it takes (0: no limit).</summary>
        public int characterLimit;
        string _text = "";
        public string text
        {
            get => _text;
            set { value ??= ""; if (_text == value) return; _text = value; onValueChanged.Invoke(value); }
        }
    }

    /// <summary>A drop-down list: its options and the chosen one (each change reported).</summary>
    public class TMP_Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData(string text) { this.text = text; } }
        public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public System.Collections.Generic.List<OptionData> options = new System.Collections.Generic.List<OptionData>();
        int _value;
        public int value
        {
            get => _value;
            set
            {
                int v = Math.Max(0, Math.Min(value, options.Count - 1));
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

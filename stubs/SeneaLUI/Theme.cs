// Stand-in for SeneaL UI: its look (colours, box styles, text styles and the sprites made from them).
// Plain values; a sprite is a blank placeholder of the asked size.
using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Core
{
    public static class Palette
    {
        public static readonly Color Clear = new Color(0, 0, 0, 0);
        public static readonly Color Linen = new Color(0.93f, 0.89f, 0.80f);
        public static readonly Color Gold = new Color(0.95f, 0.78f, 0.38f);
        public static readonly Color Ash = new Color(0.62f, 0.60f, 0.56f);
    }
}

namespace LanlaNia.Theme
{
    /// <summary>A rounded box: corner radius, fill, border colour and border width.</summary>
    public readonly struct BoxStyle
    {
        public readonly float Radius, Border;
        public readonly Color Fill, Line;
        public BoxStyle(float radius, Color fill, Color line, float border) { Radius = radius; Fill = fill; Line = line; Border = border; }
    }

    public static class Styles
    {
        public static readonly BoxStyle Glass = new BoxStyle(10f, new Color(0.08f, 0.07f, 0.06f, 0.86f), new Color(0.55f, 0.45f, 0.28f, 0.6f), 1f);
    }

    /// <summary>A font family, size and colour.</summary>
    public sealed class TextStyle
    {
        public readonly float Size;
        public readonly Color Color;
        public readonly bool Bold;
        public TextStyle(float size, Color color, bool bold = false) { Size = size; Color = color; Bold = bold; }
        public static TextStyle Body(float size, Color color) => new TextStyle(size, color);
        /// <summary>How far below the line's top the baseline sits, for a line of <paramref name="lineHeight"/> font sizes.</summary>
        public float Baseline(float lineHeight) => Size * (lineHeight - 1f) * 0.5f;
    }

    public static class TextStyles
    {
        public static readonly TextStyle CardLabel = new TextStyle(20f, Core.Palette.Gold, true);
        public static readonly TextStyle Pickup = TextStyle.Body(16f, Core.Palette.Linen);
        public static readonly TextStyle TipTitle = new TextStyle(20f, Core.Palette.Gold, true);
        public static readonly TextStyle TipRow = TextStyle.Body(15f, Core.Palette.Linen);
    }

    public static class Skin
    {
        static readonly Dictionary<(int, BoxStyle, int), Sprite> Made = new Dictionary<(int, BoxStyle, int), Sprite>();

        /// <summary>A nine-sliced box sprite of the given size and style (blank: nothing is drawn).</summary>
        public static Sprite Sliced(int size, BoxStyle style, int inset = 0)
        {
            if (Made.TryGetValue((size, style, inset), out Sprite s) && s) return s;
            float b = style.Radius + style.Border;
            s = Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
            s.name = "sliced" + size;
            return Made[(size, style, inset)] = s;
        }
    }
}

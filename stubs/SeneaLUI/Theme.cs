// Stand-in for SeneaL UI: its look (colours, box styles, text styles, icons and the sprites made
// from them). Plain values; every sprite is a blank placeholder with a name and a size.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanlaNia.Core
{
    public static class Palette
    {
        public static readonly Color Clear = new Color(0, 0, 0, 0);
        public static readonly Color Linen = new Color(0.93f, 0.89f, 0.80f);
        public static readonly Color Parchment = new Color(0.90f, 0.84f, 0.70f);
        public static readonly Color Gold = new Color(0.95f, 0.78f, 0.38f);
        public static readonly Color Brass = new Color(0.80f, 0.64f, 0.36f);
        public static readonly Color BrassLine14 = new Color(0.80f, 0.64f, 0.36f, 0.14f);
        public static readonly Color BrassLine40 = new Color(0.80f, 0.64f, 0.36f, 0.40f);
        public static readonly Color Ash = new Color(0.62f, 0.60f, 0.56f);
        public static readonly Color Brass55 = new Color(0.80f, 0.64f, 0.36f, 0.55f);
        public static readonly Color Black60 = new Color(0f, 0f, 0f, 0.6f);
        public static readonly Color Black55 = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color Brass50 = new Color(0.80f, 0.64f, 0.36f, 0.5f);
        public static readonly Color Brass30 = new Color(0.80f, 0.64f, 0.36f, 0.3f);
        public static readonly Color Ink = new Color(0.12f, 0.09f, 0.05f);
        public static readonly Color Moss = new Color(0.55f, 0.75f, 0.45f);
        public static readonly Color Teal = new Color(0.36f, 0.72f, 0.70f);
        public static readonly Color Blood = new Color(0.80f, 0.30f, 0.26f);

        public static Color Rgba(int r, int g, int b, float a) => new Color(r / 255f, g / 255f, b / 255f, a);
        /// <summary>The dark behind a dialog, at <paramref name="a"/>.</summary>
        public static Color Shade(float a) => new Color(0.04f, 0.03f, 0.02f, a);
        public static Color Hex(int rgb, float a = 1f) => Rgba((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255, a);
    }
}

namespace LanlaNia.Theme
{
    /// <summary>SeneaL UI's fonts, loaded when the plug-in wakes.</summary>
    public static class Fonts
    {
        public static TMPro.TMP_FontAsset Body { get; private set; }
        /// <summary>The serif face of numerals and ranks.</summary>
        public static TMPro.TMP_FontAsset Forum { get; private set; }
        public static TMPro.TMP_FontAsset SemiBold { get; private set; }
        public static TMPro.TMP_FontAsset Italic { get; private set; }
        public static bool Ready => Body;
        internal static void Load() { Body = new TMPro.TMP_FontAsset { name = "SeneaL Body" }; Forum = new TMPro.TMP_FontAsset { name = "SeneaL Forum" }; SemiBold = new TMPro.TMP_FontAsset { name = "SeneaL SemiBold" }; Italic = new TMPro.TMP_FontAsset { name = "SeneaL Italic" }; }
    }

    /// <summary>A drop shadow under a box.</summary>
    public sealed class Shadow
    {
        public Vector2 Offset;
        public float Blur, Spread;
        public Color Color;
        public bool Inset;

        public Shadow() { }
        /// <summary>A shadow dropped by (<paramref name="x"/>, <paramref name="y"/>), blurred and spread; <paramref name="inset"/> inside the box.</summary>
        public Shadow(float x, float y, float blur, float spread, Color color, bool inset)
        {
            Offset = new Vector2(x, -y);
            Blur = blur;
            Spread = spread;
            Color = color;
            Inset = inset;
        }

        /// <summary>A ring of <paramref name="width"/> around the box.</summary>
        public static Shadow Ring(float width, Color color) => new Shadow { Spread = width, Color = color };
        /// <summary>A shadow dropped by (<paramref name="x"/>, <paramref name="y"/>), blurred.</summary>
        public static Shadow Drop(float x, float y, float blur, Color color) => new Shadow { Offset = new Vector2(x, -y), Blur = blur, Color = color };
    }

    /// <summary>A rounded box: corner radius, fill, border colour and border width, inner padding and shadows.</summary>
    public sealed class BoxStyle
    {
        public float Radius, Border, Pad;
        public Color Fill, FillBottom, Line;
        public Shadow[] Shadows = new Shadow[0];

        public BoxStyle(float radius, Color fill, Color line, float border, float pad = 0f)
        {
            Radius = radius;
            Fill = fill;
            Line = line;
            Border = border;
            Pad = pad;
            FillBottom = fill;
        }

        /// <summary>A box whose fill runs from <paramref name="top"/> to <paramref name="bottom"/>.</summary>
        public BoxStyle(float radius, Color top, Color bottom, Color line, float border) : this(radius, top, line, border) => FillBottom = bottom;

        /// <summary>A copy with these shadows added; its padding takes the widest in.</summary>
        public BoxStyle With(params Shadow[] shadows)
        {
            BoxStyle copy = Clone();
            copy.Shadows = Shadows.Concat(shadows).ToArray();
            copy.Pad = copy.Shadows.Max(s => s.Spread + s.Blur);
            return copy;
        }

        public BoxStyle Clone()
        {
            var copy = (BoxStyle)MemberwiseClone();
            copy.Shadows = (Shadow[])Shadows.Clone();
            return copy;
        }
    }

    public static class Styles
    {
        static readonly Color Dark = new Color(0.08f, 0.07f, 0.06f, 0.86f), Rim = new Color(0.55f, 0.45f, 0.28f, 0.6f);
        public static readonly BoxStyle Glass = new BoxStyle(10f, Dark, Rim, 1f);
        /// <summary>The HUD's cards, and the round chips on them.</summary>
        public static readonly BoxStyle Card = new BoxStyle(10f, Dark, Rim, 1f, 4f);
        public static readonly BoxStyle Circ40 = new BoxStyle(18f, new Color(0f, 0f, 0f, 0.4f), Rim, 1f);
        public static readonly BoxStyle Glass78 = new BoxStyle(10f, new Color(Dark.r, Dark.g, Dark.b, 0.78f), Rim, 1f);
        public static readonly BoxStyle Panel = new BoxStyle(12f, Dark, Rim, 1.5f, 4f) { Shadows = new[] { new Shadow { Offset = new Vector2(0, -4), Blur = 12f, Color = new Color(0, 0, 0, 0.5f) } } };
        public static readonly BoxStyle RowHover = new BoxStyle(6f, new Color(1f, 1f, 1f, 0.06f), Core.Palette.Clear, 0f);
        public static readonly BoxStyle ToolOn = new BoxStyle(6f, new Color(0.85f, 0.72f, 0.43f, 0.22f), Core.Palette.Gold, 1f);
        public static readonly BoxStyle RowOn = new BoxStyle(6f, new Color(0.85f, 0.72f, 0.43f, 0.14f), Rim, 1f);
        public static readonly BoxStyle SkillRow = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.35f), Rim, 1f, 2f);
        public static readonly BoxStyle SkillIcon = new BoxStyle(17f, new Color(0f, 0f, 0f, 0.5f), Rim, 1f, 3f);
        public static readonly BoxStyle SlotHas = new BoxStyle(6f, new Color(0f, 0f, 0f, 0.4f), Rim, 1f, 2f);
        public static readonly BoxStyle SlotHasHover = new BoxStyle(6f, new Color(0.85f, 0.72f, 0.43f, 0.12f), Core.Palette.Gold, 1f, 2f);
        public static readonly BoxStyle ReqSlot = new BoxStyle(6f, new Color(0f, 0f, 0f, 0.35f), Rim, 1f, 2f);
        public static readonly BoxStyle Search = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.45f), Rim, 1f, 2f);
        public static readonly BoxStyle SearchFocus = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.55f), Core.Palette.Gold, 1.5f, 2f);
        public static readonly BoxStyle SlotEq = new BoxStyle(6f, new Color(0.85f, 0.72f, 0.43f, 0.25f), Core.Palette.Gold, 1f, 2f);
        /// <summary>A tool button's plate, idle and under the pointer (or chosen).</summary>
        public static readonly BoxStyle Tb = new BoxStyle(6f, new Color(0f, 0f, 0f, 0.3f), Rim, 1f, 1f);
        public static readonly BoxStyle TbHover = new BoxStyle(6f, new Color(0.85f, 0.72f, 0.43f, 0.14f), Core.Palette.Gold, 1f, 1f);
        public static readonly BoxStyle WeightTrack = new BoxStyle(3f, new Color(0f, 0f, 0f, 0.5f), Core.Palette.Clear, 0f);
        /// <summary>A round slot of the vitals column, and the gold tag on it.</summary>
        public static readonly BoxStyle Circ = new BoxStyle(16f, new Color(0f, 0f, 0f, 0.5f), Rim, 1f, 2f);
        public static readonly BoxStyle CheatMark = new BoxStyle(7f, Core.Palette.Gold, Core.Palette.Clear, 0f, 1f);
    }

    /// <summary>A font family, size and colour.</summary>
    public sealed class TextStyle
    {
        public readonly float Size;
        public readonly Color Color;
        public readonly bool Heavy;
        public readonly float Spacing;
        public Color ShadowColor;
        public float ShadowOffset, ShadowBlur, ShadowSpread;
        readonly TMPro.TMP_FontAsset _font;
        /// <summary>Its own face, or else SeneaL UI's body face.</summary>
        public TMPro.TMP_FontAsset Font => _font ?? Fonts.Body;
        /// <summary>The font's ascender, in font sizes.</summary>
        public readonly float Asc = 0.8f;
        public TextStyle(float size, Color color, bool bold = false, float spacing = 0f) { Size = size; Color = color; Heavy = bold; Spacing = spacing; }
        /// <summary>A style in its own <paramref name="font"/>.</summary>
        public TextStyle(TMPro.TMP_FontAsset font, float size, Color color, float spacing, bool bold) : this(size, color, bold, spacing) => _font = font;
        public static TextStyle Body(float size, Color color) => new TextStyle(size, color);
        public static TextStyle Medium(float size, Color color) => new TextStyle(size, color);
        public static TextStyle SemiBold(float size, Color color, float spacing = 0f) => new TextStyle(size, color, true, spacing);
        public static TextStyle Bold(float size, Color color) => new TextStyle(size, color, true);

        /// <summary>This style with a shadow under its letters.</summary>
        public TextStyle Shadow(Color color, float offset, float blur, float spread)
        {
            var copy = (TextStyle)MemberwiseClone();
            copy.ShadowColor = color;
            copy.ShadowOffset = offset;
            copy.ShadowBlur = blur;
            copy.ShadowSpread = spread;
            return copy;
        }
        public static TextStyle Display(float size, Color color, float spacing) => new TextStyle(size, color, true, spacing);
        /// <summary>How far below the line's top the baseline sits, for a line of <paramref name="lineHeight"/> font sizes.</summary>
        public float Baseline(float lineHeight = 1.3f) => Size * (lineHeight - 1f) * 0.5f;
        /// <summary>How far above the line's bottom the baseline sits.</summary>
        public float BaselineFromBottom(float lineHeight = 1.3f) => Size * (lineHeight - 1f) * 0.5f + Size * 0.2f;
    }

    public static class TextStyles
    {
        public static readonly TextStyle CardLabel = new TextStyle(14f, Core.Palette.Gold, true);
        public static readonly TextStyle Pickup = TextStyle.Body(16f, Core.Palette.Linen);
        public static readonly TextStyle PickupAmount = TextStyle.Body(13f, Core.Palette.Gold);
        public static readonly TextStyle TipTitle = new TextStyle(20f, Core.Palette.Gold, true);
        public static readonly TextStyle TipRow = TextStyle.Body(15f, Core.Palette.Linen);
        public static readonly TextStyle TipSub = TextStyle.Body(14f, Core.Palette.Ash);
        public static readonly TextStyle TipSmall = TextStyle.Body(12f, Core.Palette.Ash);
        public static readonly TextStyle CardTitle = new TextStyle(17f, Core.Palette.Linen, true);
        public static readonly TextStyle RowName = TextStyle.Medium(16f, Core.Palette.Linen);
        public static readonly TextStyle Placeholder = TextStyle.Body(14f, Core.Palette.Ash);
        public static readonly TextStyle TipValue = TextStyle.Medium(14f, Core.Palette.Parchment);
        public static readonly TextStyle Heading = TextStyle.Display(22f, Core.Palette.Gold, 0.5f);
        public static readonly TextStyle Legend = TextStyle.Body(14f, Core.Palette.Ash);
        /// <summary>The time left under an effect chip.</summary>
        public static readonly TextStyle StatusTime = TextStyle.Medium(12f, Core.Palette.Linen);
        public static readonly TextStyle BtnDarkText = new TextStyle(15f, new Color(0.12f, 0.09f, 0.05f), true);
        public static readonly TextStyle SkillLevel = TextStyle.Display(24f, Core.Palette.Linen, 0f);
        public static readonly TextStyle SkillNext = TextStyle.Body(12f, Core.Palette.Ash);
        public static readonly TextStyle SlotNum = TextStyle.Body(11f, Core.Palette.Linen);
        public static readonly TextStyle SlotCount = TextStyle.Medium(12f, Core.Palette.Linen);
        public static readonly TextStyle StatLabel = TextStyle.Body(15f, Core.Palette.Parchment);
        public static readonly TextStyle StatValue = TextStyle.Medium(15f, Core.Palette.Linen);
        public static readonly TextStyle Tab = TextStyle.Medium(15f, Core.Palette.Ash);
        public static readonly TextStyle TabOn = TextStyle.Medium(15f, Core.Palette.Gold);
        public static readonly TextStyle DialogTitle = TextStyle.Display(24f, Core.Palette.Gold, 1f);
        public static readonly TextStyle Banner = TextStyle.Display(30f, Core.Palette.Gold, 4f);
        public static readonly TextStyle MapTitle = TextStyle.Display(18f, Core.Palette.Gold, 2f);
        public static readonly TextStyle MapSub = TextStyle.Medium(14f, Core.Palette.Parchment);
        public static readonly TextStyle RowSub = TextStyle.Medium(13f, Core.Palette.Gold);
        public static readonly TextStyle TextBody = TextStyle.Body(14f, Core.Palette.Linen);
        public static readonly TextStyle PanelDesc = TextStyle.Body(13f, Core.Palette.Ash);
        public static readonly TextStyle Desc = TextStyle.Body(13f, Core.Palette.Parchment);
        public static readonly TextStyle Hint = TextStyle.Body(12f, Core.Palette.Ash);
        public static readonly TextStyle Compass = TextStyle.Display(13f, Core.Palette.Gold, 1f);
        public static readonly TextStyle FoodTime = TextStyle.Medium(12f, Core.Palette.Linen);
    }

    public static class Skin
    {
        /// <summary>The pixels a unit of SeneaL UI's sprites holds.</summary>
        public const float Ppu = 100f;

        static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        static Sprite Blank(string key, int w, int h, float border)
        {
            if (Made.TryGetValue(key, out Sprite s) && s) return s;
            // Whatever the style, the texture stays blank, so radius, colours, shadows and inset
            // only tell sprites apart through the cache key. Only the border, set on all four
            // sides, shapes the sprite.
            s = Sprite.Create(new Texture2D(w, h), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            s.name = key;
            return Made[key] = s;
        }

        static string Key(string kind, int w, int h, BoxStyle style, int inset) => kind + w + "x" + h + "/" + style.GetHashCode() + "/" + inset;

        /// <summary>A nine-sliced box sprite of the given size and style.</summary>
        public static Sprite Sliced(int size, BoxStyle style, float innerInset = 0) => Blank(Key("sliced", size, size, style, (int)innerInset), size, size, style.Radius + style.Border);
        public static Sprite Box(int w, int h, BoxStyle style, float inset = 0) => Blank(Key("box", w, h, style, (int)inset), w, h, 0f);
        /// <summary>A gradient from left to right, <paramref name="size"/> wide.</summary>
        public static Sprite HGradient(int size, Color from, Color to) => Blank("hgrad" + size + from + to, size, 1, 0f);
        public static Sprite Circle(int size, BoxStyle style, int inset = 0) => Blank(Key("circle", size, size, style, inset), size, size, 0f);
    }

    /// <summary>SeneaL UI's icon set, read from its icon folder; a name outside the set has no icon.</summary>
    public static class Phosphor
    {
        static readonly HashSet<string> Names = new HashSet<string>
        {
            "hexagon", "diamond", "spark", "chart-bar", "list", "rows", "funnel", "shield", "shield-check", "sword",
            "tunic", "valknut", "x", "play", "plus", "search", "gear", "reset", "ring", "circle", "lock", "map-pin", "map-pin-line", "fork"
        };
        static readonly Dictionary<string, Sprite> Loaded = new Dictionary<string, Sprite>();

        public static bool Has(string name) => name != null && Names.Contains(name);

        public static Sprite Get(string name)
        {
            // Only names in the fixed set give a sprite. Each is a blank 64 by 64 texture, made on
            // the first request and cached by name, and no file is read in this stub.
            if (!Has(name)) return null;
            if (Loaded.TryGetValue(name, out Sprite s) && s) return s;
            s = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            s.name = name;
            return Loaded[name] = s;
        }
    }

    /// <summary>SeneaL UI's built-in icons, the same set.</summary>
    /// <summary>The colours of warnings.</summary>
    public static class Alerts
    {
        public static readonly Color RedTint = new Color(0.94f, 0.42f, 0.36f);
    }

    public static class Icons
    {
        public static Sprite Get(string name) => Phosphor.Get(name);

        /// <summary>A PNG's picture, at the size its header gives.</summary>
        public static Sprite Decode(byte[] png)
        {
            // Only the size is read. In a PNG, the 8-byte signature and the IHDR chunk's length
            // and type come first, so the width sits at bytes 16 to 19 and the height at bytes 20
            // to 23, both big-endian. An array shorter than 24 bytes gives null. The pixel data
            // that a real PNG decode would load is never read, so the texture stays blank at that
            // size.
            if (png == null || png.Length < 24) return null;
            int Read(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            int w = Read(16), h = Read(20);
            return Sprite.Create(new Texture2D(w, h), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }
    }
}

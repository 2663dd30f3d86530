using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Inv = LanlaNia.Inv;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;
using Style = LanlaNia.Theme.Styles;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// The character sheet's stat categories as a page. PoV's live sheet — Damage, Defence,
    /// Minions &amp; Constructs, Other — is drawn as an identity panel, rows of live cards and
    /// one tabbed reference: each tab opens its own grid of values with section headers, and
    /// every card and row shows a tooltip beside the cursor.
    ///
    /// The values come from the sheet itself (Attributes / Vitals / Defences / Resistances /
    /// Entries). Resolve reads its parts by NAME and writes no patch of its own.
    /// </summary>
    internal sealed class StatsPage
    {
        /// <summary>
        /// Every lookup in Resolve goes through these flags, so private and public instance members
        /// of the sheet and its nested types resolve alike; static members are never found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Filled by Resolve and shared by every page; Tick and the builders assume Resolve
        /// returned null first, or the first GetValue on a null FieldInfo throws.
        /// </summary>
        static FieldInfo _name, _level, _attrs, _vitals, _defences, _resists, _lists;
        static FieldInfo _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive;       // Tile
        static FieldInfo _aValue, _aLabel, _aIcon, _aClick;                      // AttrChip
        static FieldInfo _hoverText;                                             // StatHover
        static FieldInfo _eHeader, _eLabel, _eValue, _eMeaning, _eSources, _eRow; // Entry
        static MethodInfo _compose;                                              // Compose(empty, sources, row)

        /// The sheet's list keys, in the order the tabs are offered in.
        static readonly string[] TabKeys = { "damage", "defence", "minions", "other" };
        static readonly string[] TabWords = { "Damage", "Defence", "Minions & Constructs", "Other" };
        /// <summary>
        /// Top of each card row, by row index: row 0 (attributes) at 0, then each row starts at the
        /// previous top plus its height plus Gap, e.g. 0 + 56 + 10 = 66.
        /// </summary>
        static readonly float[] CardTop = { 0f, 66f, 152f, 238f };
        static readonly float[] CardH = { 56f, 76f, 76f, 64f };
        const float Gap = 10f, HeadH = 44f, RowH = 28f, ValW = 150f;
        const TextAlignmentOptions Left = TextAlignmentOptions.Left;
        const TextAlignmentOptions Right = TextAlignmentOptions.Right;

        readonly object _sheet;
        readonly RectTransform _root;
        readonly float _w;

        /// <summary>
        /// One pool per card row, indexed like CardTop and CardH; cards are only ever added and
        /// hidden, never destroyed.
        /// </summary>
        readonly List<Card>[] _cards = { new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>() };
        readonly List<Head> _heads = new List<Head>();
        readonly List<Cell> _cells = new List<Cell>();

        readonly Sprite _cardBg, _cardOn;
        readonly TextMeshProUGUI _nameText, _levelText;
        readonly ChipBar _tabs;
        readonly ScrollBox _box;
        /// <summary>
        /// Reused every poll so building the change signature allocates no new builder four times a
        /// second.
        /// </summary>
        readonly StringBuilder _sig = new StringBuilder();
        readonly float _listTop;
        /// <summary>
        /// The last signature drawn; null forces the next Tick to poll and lay out at once,
        /// skipping the 0.25s wait.
        /// </summary>
        string _shown;
        int _tab;
        float _next;

        /// <summary>
        /// Looks the sheet's parts up by name; returns what is missing, or null when all are there.
        /// </summary>
        internal static string Resolve(Type sheet)
        {
            Type tile = sheet.GetNestedType("Tile", Any);
            Type chip = sheet.GetNestedType("AttrChip", Any);
            Type hover = sheet.GetNestedType("StatHover", Any);
            Type entry = sheet.GetNestedType("Entry", Any);
            // Nested types are checked first because the field lookups below dereference them.
            if (tile == null || chip == null || hover == null || entry == null) return "PoV CharacterSheet parts";

            _compose = AccessTools.Method(sheet, "Compose");
            FieldInfo[] fields =
            {
                _name = sheet.GetField("nameText", Any),
                _level = sheet.GetField("levelText", Any),
                _attrs = sheet.GetField("attrs", Any),
                _vitals = sheet.GetField("vitals", Any),
                _defences = sheet.GetField("defences", Any),
                _resists = sheet.GetField("resists", Any),
                _lists = sheet.GetField("lists", Any),
                _tValue = tile.GetField("value", Any),
                _tLabel = tile.GetField("label", Any),
                _tSub = tile.GetField("sub", Any),
                _tIcon = tile.GetField("icon", Any),
                _tClick = tile.GetField("click", Any),
                _tLive = tile.GetField("Live", Any),
                _aValue = chip.GetField("value", Any),
                _aLabel = chip.GetField("label", Any),
                _aIcon = chip.GetField("icon", Any),
                _aClick = chip.GetField("click", Any),
                _hoverText = hover.GetField("Text", Any),
                _eHeader = entry.GetField("Header", Any),
                _eLabel = entry.GetField("Label", Any),
                _eValue = entry.GetField("Value", Any),
                _eMeaning = entry.GetField("Meaning", Any),
                _eSources = entry.GetField("Sources", Any),
                _eRow = entry.GetField("Row", Any),
            };
            // Null means every member was found; one missing field or a missing Compose gives the
            // members message, and the page must then not be built.
            return _compose != null && Array.IndexOf(fields, (FieldInfo)null) < 0 ? null : "PoV CharacterSheet members";
        }

        internal StatsPage(RectTransform root, object sheet)
        {
            _root = root;
            _sheet = sheet;
            // The page width is read once here; cards, columns and the scroll box are all sized
            // from it, so a later resize of root isn't followed.
            _w = root.sizeDelta.x;

            _cardBg = Skin.Sliced(40, Style.RowHover, -1);
            _cardOn = Skin.Sliced(40, Style.RowOn, -1);

            TextStyle heading = TextStyles.Heading, legend = TextStyles.Legend;
            _nameText = Ui.Label(root, "name", heading, 0f, 0f, 6f + heading.Baseline(1.2f), _w * 0.5f, Left);
            _levelText = Ui.Label(root, "level", legend, 0f, 0f, 36f + legend.Baseline(1.2f), _w * 0.5f, Left);
            _levelText.color = Palette.Gold;

            _tabs = new ChipBar(root, "tabs", new string[TabKeys.Length], i =>
            {
                _tab = i;
                // Clearing the signature makes the next Tick redraw the new tab right away instead
                // of waiting out the poll interval.
                _shown = null;
                _box.ScrollTop();
            });
            // Nothing offered until the sheet says otherwise (the first Tick).
            _tabs.Show = new[] { false, false, false, false };
            // The tab bar sits just under the last card row: 238 + 64 + 10 = 312 down from the
            // top.
            _tabs.Root.anchoredPosition = new Vector2(0f, -(CardTop[3] + CardH[3] + Gap));

            // The list starts below the tab bar, which itself starts at 312, leaving 38 for the
            // bar.
            _listTop = 350f;
            _box = new ScrollBox(root, "rows", _w - 11f, root.sizeDelta.y - _listTop, 96f);
            _box.Place(0f, _listTop, _w - 11f, root.sizeDelta.y - _listTop, 8f);
        }

        /// <summary>
        /// Called every frame the page shows: the sheet is polled every 0.25s, and the page only
        /// re-lays-out when the signature moved.
        /// </summary>
        internal void Tick()
        {
            _box.Tick(_root);
            // Polls only every 0.25s of unscaled time, so the rate holds while the game is paused
            // or slowed; a cleared signature bypasses the wait.
            if (Time.unscaledTime < _next && _shown != null) return;
            _next = Time.unscaledTime + 0.25f;

            var attrs = Tiles((IEnumerable)_attrs.GetValue(_sheet), _aValue, _aLabel, null, _aIcon, _aClick, null);
            var vitals = Tiles((IEnumerable)_vitals.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
            var defences = Tiles((IEnumerable)_defences.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
            var resists = Tiles((IEnumerable)_resists.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);

            var raw = new IList[TabKeys.Length];
            foreach (DictionaryEntry kv in (IDictionary)_lists.GetValue(_sheet))
            {
                // The sheet's list keys are converted to tab indexes; keys outside 0..3 are
                // ignored and their lists never shown.
                var idx = Convert.ToInt32(kv.Key);
                if (idx >= 0 && idx < raw.Length) raw[idx] = kv.Value as IList;
            }
            for (int i = 0; i < raw.Length; i++)
                _tabs.Show[i] = raw[i] != null && raw[i].Count > 0;
            // When the current tab is empty, the first category that remains is the one that shows.
            if (!_tabs.Show[_tab]) _tab = Mathf.Max(0, Array.IndexOf(_tabs.Show, true));

            string name = ((TMP_Text)_name.GetValue(_sheet)).text;
            string lvl = ((TMP_Text)_level.GetValue(_sheet)).text;
            _sig.Length = 0;
            // The tab index is in the signature so switching tabs alone forces a relayout even
            // when no value changed.
            _sig.Append(name).Append('|').Append(lvl).Append('|').Append(_tab);
            foreach (var row in new[] { attrs, vitals, defences, resists })
                foreach (var tile in row) _sig.Append('|').Append(tile.Value).Append(tile.Label).Append(tile.Sub);
            if (raw[_tab] != null)
                foreach (var e in raw[_tab]) _sig.Append('|').Append(_eLabel.GetValue(e)).Append(_eValue.GetValue(e));
            string sig = _sig.ToString();
            if (sig == _shown) return;
            _shown = sig;

            _nameText.text = name;
            _levelText.text = lvl;

            // Attributes at a fixed width, against the right edge; the three live groups share the page width.
            Cards(0, attrs, _w - (attrs.Count * 120f + (attrs.Count - 1) * Gap), 120f);
            Cards(1, vitals, 0f, 0f);
            Cards(2, defences, 0f, 0f);
            Cards(3, resists, 0f, 0f);

            string[] labels = new string[TabKeys.Length];
            for (int i = 0; i < labels.Length; i++)
                labels[i] = Texts.Get("charsheet.tab." + TabKeys[i], TabWords[i]);
            _tabs.SetLabels(labels);
            _tabs.SetOn(_tab);
            Rows(raw[_tab]);
        }

        // ---------------- reading back the sheet's tiles ----------------
        static List<TileData> Tiles(IEnumerable tiles, FieldInfo value, FieldInfo label, FieldInfo sub, FieldInfo icon, FieldInfo click, FieldInfo live)
        {
            var result = new List<TileData>();
            foreach (var t in tiles)
            {
                if (t == null) continue;
                // The live flag is read as a bool; a tile whose flag is off is skipped, so card
                // indexes follow only the visible tiles.
                if (live != null && !(bool)live.GetValue(t)) continue;       // a hidden live cell is no card this draw
                object onClick = click.GetValue(t);
                Image i = icon.GetValue(t) as Image;
                result.Add(new TileData
                {
                    Value = ((TMP_Text)value.GetValue(t)).text,
                    Label = ((TMP_Text)label.GetValue(t)).text,
                    Sub = sub == null ? "" : ((TMP_Text)sub.GetValue(t)).text,
                    Icon = i != null && i.enabled ? i.sprite : null,
                    Body = onClick == null ? null : _hoverText.GetValue(onClick) as Func<string>,
                });
            }
            return result;
        }

        /// <summary>
        /// The card row over a category's VALUES. <paramref name="fixedW"/> &gt; 0 gives every card
        /// that width, starting at <paramref name="left"/>; 0 shares the page between the counted
        /// cards. Surplus pooled cards hide instead of sitting empty.
        /// </summary>
        void Cards(int row, List<TileData> data, float left, float fixedW)
        {
            var pool = _cards[row];
            float h = CardH[row];
            // Shared width, e.g. _w = 600 with 3 cards: (600 - 2 * 10) / 3 ≈ 193.3; Max keeps an
            // empty row from dividing by zero.
            float w = fixedW > 0 ? fixedW : (_w - Gap * Mathf.Max(0, data.Count - 1)) / Mathf.Max(1, data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                // Pools grow one card at a time, so i can only equal the count when a new card is
                // needed.
                if (i == pool.Count) pool.Add(NewCard(row + "_" + i, h));
                var c = pool[i];
                var tile = data[i];
                c.Root.gameObject.SetActive(true);
                c.Root.anchoredPosition = new Vector2(left + i * (w + Gap), -CardTop[row]);
                c.Root.sizeDelta = new Vector2(w, h);

                bool hasIcon = tile.Icon != null;
                c.Icon.gameObject.SetActive(hasIcon);
                if (hasIcon) c.Icon.sprite = tile.Icon;

                // The value's box narrows by the padding and the icon's reserve, and autosizes down.
                float valueW = w - RowH - (hasIcon ? 30f : 0f);
                c.Value.rectTransform.sizeDelta = new Vector2(valueW, c.Value.rectTransform.sizeDelta.y);
                c.Value.text = tile.Value;
                c.Name.text = (tile.Label ?? "").ToUpperInvariant();
                // Side by side: the name takes what the sub-value doesn't (sub first — it's the short one).
                c.Sub.text = tile.Sub ?? "";
                float subW = string.IsNullOrEmpty(tile.Sub) ? 0f
                    : Mathf.Min(w * 0.6f, Ui.Measure(c.Sub, tile.Sub).x + 4f);
                c.Sub.rectTransform.sizeDelta = new Vector2(subW, c.Sub.rectTransform.sizeDelta.y);
                c.Name.rectTransform.sizeDelta = new Vector2(w - RowH - subW, c.Name.rectTransform.sizeDelta.y);
                c.Title = tile.Label;
                c.Body = tile.Body;
            }
            // Cards beyond this draw's count hide but stay pooled for when the count grows again.
            for (int i = data.Count; i < pool.Count; i++) pool[i].Root.gameObject.SetActive(false);
        }

        Card NewCard(string id, float h)
        {
            // Position/size are set per Cards pass (they depend on the category's count and row).
            TextStyle value = TextStyles.SkillLevel, name = TextStyles.CardLabel, sub = TextStyles.Legend;
            var root = Ui.TL(_root, "card" + id, 0f, 0f, 100f, h);
            var bg = Ui.Img(root, _cardBg, Color.white);
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = true;                         // the pointer works on the card, not just its text

            var v = Ui.Label(root, "v", value, 0f, RowH * 0.5f, 8f + value.Baseline(1.1f), 100f, Left);
            v.enableAutoSizing = true;
            v.fontSizeMax = value.Size;
            v.fontSizeMin = 12f;
            v.textWrappingMode = TextWrappingModes.NoWrap;

            // The name line sits 12 above the card's bottom, one 1.2-line-height below that, so it
            // follows the card height passed in.
            float lineTop = h - 12f - name.Size * 1.2f;
            var n = Ui.Label(root, "n", name, 0f, RowH * 0.5f, lineTop + name.Baseline(1.2f), 100f, Left);
            n.overflowMode = TextOverflowModes.Ellipsis;     // clip, don't bleed
            n.textWrappingMode = TextWrappingModes.NoWrap;   // one word per line IS bleeding through the neighbour

            // Anchored to the card's right edge, so the sub-value grows leftward toward the name.
            var s = Ui.Label(root, "s", sub, 1f, -RowH * 0.5f, lineTop + sub.Baseline(1.2f), 100f, Right);
            s.textWrappingMode = TextWrappingModes.NoWrap;

            var icon = Ui.Icon(root, "i", null, Color.white, 1f, 1f, -12f, -10f, 24f);
            icon.preserveAspect = true;

            var card = new Card { Root = root, Bg = bg, Value = v, Name = n, Sub = s, Icon = icon };
            var input = root.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter = _ => bg.sprite = _cardOn;
            input.m_onPointerExit = _ => bg.sprite = _cardBg;
            // The hover funcs are live, so the bubble's text is read afresh on showing.
            Tooltip.Bind(input, card.Root, () => Inv.Tips.Text(card.Tip, card.Title, Clean(card.Body?.Invoke())), false);
            return card;
        }

        void Rows(IList entries)
        {
            // Two columns split the scroll width less the scrollbar reserve and one gap; floored
            // so columns land on whole pixels.
            float colW = Mathf.Floor((_w - 11f - Gap) * 0.5f);
            // h and c count heads and cells used this pass; pair is 0 for the left column and 1
            // for the right.
            int h = 0, c = 0, pair = 0;
            float y = 0f;
            if (entries != null)
                foreach (var e in entries)
                {
                    string label = _eLabel.GetValue(e) as string;
                    // A header always starts on a fresh row and spans both columns.
                    if ((bool)_eHeader.GetValue(e))
                    {
                        if (pair == 1) y += RowH;                 // close a half-filled row
                        pair = 0;
                        if (h == _heads.Count) _heads.Add(NewHead(h));
                        var head = _heads[h++];
                        head.Root.gameObject.SetActive(true);
                        head.Root.anchoredPosition = new Vector2(0f, -y);
                        head.Name.text = Clean(label);
                        y += HeadH;
                        continue;
                    }
                    if (c == _cells.Count) _cells.Add(NewCell(c, colW));
                    var cell = _cells[c++];
                    cell.Root.gameObject.SetActive(true);
                    cell.Root.anchoredPosition = new Vector2(pair * (colW + Gap), -y);
                    cell.Name.text = Clean(label);
                    cell.Value.text = Clean(_eValue.GetValue(e) as string);
                    cell.Entry = e;
                    // The row advances only after its right-hand cell, so two cells share one y.
                    if (pair == 1) y += RowH;
                    pair = 1 - pair;
                }
            if (pair == 1) y += RowH;                             // close the odd one out

            for (int i = h; i < _heads.Count; i++) _heads[i].Root.gameObject.SetActive(false);
            for (int i = c; i < _cells.Count; i++) _cells[i].Root.gameObject.SetActive(false);
            // Content height is the laid-out height plus a small bottom margin, so the last row
            // isn't flush with the edge.
            _box.SetContentHeight(y + 4f);
        }

        Head NewHead(int n)
        {
            TextStyle header = TextStyles.Heading;
            float w = _w - 11f;
            var root = Ui.TL(_box.Content, "h" + n, 0f, 0f, w, HeadH);
            var name = Ui.Label(root, "n", header, 0f, 0f, 8f + header.Baseline(1.2f), w, Left);
            Ui.Img(Ui.TL(root, "l", 0f, HeadH - 8f, w, 1f), null, Palette.Rgba(214, 178, 110, 0.22f));
            return new Head { Root = root, Name = name };
        }

        Cell NewCell(int n, float colW)
        {
            TextStyle row = TextStyles.StatLabel, valueStyle = TextStyles.StatValue;
            var root = Ui.TL(_box.Content, "c" + n, 0f, 0f, colW, RowH);
            var band = Ui.Img(Ui.Stretch(root, "band", 0f), null, Palette.Clear);
            band.raycastTarget = true;                           // the hover wants an Image under the pointer
            // The name leaves room for the right-aligned value column plus padding, so long names
            // ellipsize instead of overlapping it.
            var name = Ui.Label(root, "n", row, 0f, 14f, (RowH - row.Size * 1.3f) * 0.5f + row.Baseline(1.3f), colW - ValW - 18f, Left);
            name.overflowMode = TextOverflowModes.Ellipsis;      // clip, don't bleed
            name.textWrappingMode = TextWrappingModes.NoWrap;    // one word per line IS bleeding across
            var value = Ui.Label(root, "v", valueStyle, 0f, colW - ValW - 6f, (RowH - valueStyle.Size * 1.3f) * 0.5f + valueStyle.Baseline(1.3f), ValW, Right);
            value.textWrappingMode = TextWrappingModes.NoWrap;
            Ui.Img(Ui.TL(root, "l", 6f, RowH - 1f, colW - 12f, 1f), null, Palette.Rgba(214, 178, 110, 0.08f)).raycastTarget = false;

            var cell = new Cell { Root = root, Band = band, Name = name, Value = value };
            var input = root.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter = _ => band.color = new Color(0.85f, 0.72f, 0.43f, 0.07f);
            input.m_onPointerExit = _ => band.color = Palette.Clear;
            // The entry is read when the bubble shows, so a reused cell explains whatever entry it
            // currently holds.
            Tooltip.Bind(input, cell.Root, () => Inv.Tips.Text(cell.Tip, cell.Name.text, Explain(cell.Entry)), false);
            return cell;
        }

        /// The sheet's own brief: what the row MEANS and where it comes from.
        string Explain(object entry)
        {
            if (entry == null) return "";
            string meaning = Clean(_eMeaning.GetValue(entry) as string);
            // Compose is called with an empty first argument, the entry's sources and its row; a
            // null result becomes an empty string through Clean.
            string sources = Clean(_compose.Invoke(_sheet, new object[] { "", _eSources.GetValue(entry), _eRow.GetValue(entry) }) as string);
            // The blank-line separator appears only when both parts have text.
            return meaning.Length <= 0 || sources.Length <= 0 ? meaning + sources : meaning + "\n\n" + sources;
        }

        /// PoV's text embeds link and sprite tags the bubble doesn't show: the cards and rows
        /// strip them once, here.
        static readonly Regex Foreign = new Regex("</?link[^>]*>|<sprite[^>]*>", RegexOptions.Compiled);

        static string Clean(string s)
        {
            // Null becomes empty, so callers can concatenate and test Length without null checks.
            return s == null ? "" : Foreign.Replace(s, "").Trim();
        }

        sealed class Card
        {
            public RectTransform Root;
            public Image Bg, Icon;
            public TextMeshProUGUI Value, Name, Sub;
            public string Title;
            public Func<string> Body;
            public readonly Tip Tip = new Tip();
        }

        sealed class Cell
        {
            public RectTransform Root;
            public Image Band;
            public TextMeshProUGUI Name, Value;
            public object Entry;
            public readonly Tip Tip = new Tip();
        }

        sealed class Head
        {
            public RectTransform Root;
            public TextMeshProUGUI Name;
        }

        struct TileData
        {
            public string Value, Label, Sub;
            public Sprite Icon;
            public Func<string> Body;
        }
    }
}

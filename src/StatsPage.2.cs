/*
 * Mirrors a character sheet object into a page of stat cards, tab chips and a two-column list,
 * reading every value through reflection from the sheet's own fields. Resolve must bind the static
 * field and method handles from the sheet type before any instance calls Tick, or the reads there
 * fail on null handles. Tick polls at most every quarter second of unscaled time, gathers four
 * rows of tiles plus the tab lists, and builds a signature string. Cards, tab labels and rows are
 * laid out again only when that signature differs from the last one shown. Cards, headings and
 * cells are pooled: each is created when first needed, reused in order, and surplus ones are
 * hidden rather than destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Valheiman.Api;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
	/// <summary>
	/// Stats inside POV's own character sheet. Every value is read from the
	/// sheet's own texts and lists on a short cadence, and the page is only
	/// rebuilt when what it would show has changed.
	/// </summary>
	internal sealed class StatsPage
	{
		private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		// Card geometry.
		private const float Gap = 10f;
		/// <summary>
		/// Height of a list heading; Rows advances y by this after each heading.
		/// </summary>
		private const float HeadH = 44f;
		/// <summary>
		/// List row height, also used as the horizontal inset subtracted from a card's text widths.
		/// </summary>
		private const float RowH = 28f;
		/// <summary>
		/// Width of the value column in list cells and the fixed width of each attribute card.
		/// </summary>
		private const float ValW = 150f;
		private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
		private const TextAlignmentOptions Right = TextAlignmentOptions.TopRight;

		// Tabs, stable order; empty ones hide.
		private static readonly string[] TabKeys = { "damage", "defence", "minions", "other" };
		/// <summary>
		/// Index-matched to TabKeys; each is the fallback when Texts has no entry for
		/// "charsheet.tab." plus the key.
		/// </summary>
		private static readonly string[] TabWords = { "Damage", "Defence", "Minions & Constructs", "Other" };

		/// <summary>
		/// Shared by every instance and null until Resolve binds them.
		/// </summary>
		private static FieldInfo _name, _level, _attrs, _vitals, _defences, _resists, _lists;
		private static FieldInfo _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive;
		private static FieldInfo _aValue, _aLabel, _aIcon, _aClick;
		private static FieldInfo _hoverText;
		private static FieldInfo _eHeader, _eLabel, _eValue, _eMeaning, _eSources, _eRow;
		private static MethodInfo _compose;

		/// <summary>
		/// Snapshot of one sheet tile's texts and icon; Body is the hover text delegate taken from
		/// the tile's click object and may be null.
		/// </summary>
		private struct TileData
		{
			public string Value, Label, Sub;
			public Sprite Icon;
			public Func<string> Body;
		}

		private sealed class Card
		{
			public RectTransform Root;
			public Image Bg, Icon;
			public TextMeshProUGUI Value, Name, Sub;
			public string Title;
			public Func<string> Body;
			public readonly Tip Tip = new Tip();
		}

		private sealed class Head
		{
			public RectTransform Root;
			public TextMeshProUGUI Name;
		}

		private sealed class Cell
		{
			public RectTransform Root;
			public Image Band;
			public TextMeshProUGUI Name, Value;
			/// <summary>
			/// The sheet entry last placed in this cell, read by the tooltip only when it opens.
			/// </summary>
			public object Entry;
			public readonly Tip Tip = new Tip();
		}

		/// <summary>
		/// One card pool per card row: 0 attributes, 1 vitals, 2 defences, 3 resistances, indexed
		/// the same way as CardTop and CardH.
		/// </summary>
		private readonly List<Card>[] _cards = { new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>() };
		private readonly List<Head> _heads = new List<Head>();
		private readonly List<Cell> _cells = new List<Cell>();
		private readonly object _sheet;
		private readonly RectTransform _root;
		private readonly float _w;
		private readonly Sprite _cardBg, _cardOn;
		private readonly TextMeshProUGUI _nameText, _levelText;
		private readonly ChipBar _tabs;
		private readonly ScrollBox _box;
		private readonly float _listTop;
		/// <summary>
		/// Signature of the last rendered state; null forces the next Tick to poll and rebuild
		/// regardless of the throttle.
		/// </summary>
		private string _shown;
		private int _tab;
		/// <summary>
		/// Unscaled time before which Tick skips polling.
		/// </summary>
		private float _next;
		private readonly StringBuilder _sig = new StringBuilder();

		/// <summary>
		/// Binds the sheet's members once.
		/// </summary>
		internal static void Resolve(Type sheet)
		{
			Type tile = Part(sheet, "Tile"), attr = Part(sheet, "AttrChip");
			Type hover = Part(sheet, "StatHover"), entry = Part(sheet, "Entry");
			// If any nested type is missing, nothing is bound and every handle stays null.
			if (tile == null || attr == null || hover == null || entry == null) return;

			// Invoked in Explain with three arguments: an empty string, the entry's sources and
			// its row.
			_compose = Reflect.Method(sheet, "Compose", null, true);
			_name = Reflect.Info(sheet, "nameText", true);
			_level = Reflect.Info(sheet, "levelText", true);
			_attrs = Reflect.Info(sheet, "attrs", true);
			_vitals = Reflect.Info(sheet, "vitals", true);
			_defences = Reflect.Info(sheet, "defences", true);
			_resists = Reflect.Info(sheet, "resists", true);
			_lists = Reflect.Info(sheet, "lists", true);
			_tValue = Reflect.Info(tile, "value", true);
			_tLabel = Reflect.Info(tile, "label", true);
			_tSub = Reflect.Info(tile, "sub", true);
			_tIcon = Reflect.Info(tile, "icon", true);
			_tClick = Reflect.Info(tile, "click", true);
			_tLive = Reflect.Info(tile, "Live", true);
			_aValue = Reflect.Info(attr, "value", true);
			_aLabel = Reflect.Info(attr, "label", true);
			_aIcon = Reflect.Info(attr, "icon", true);
			_aClick = Reflect.Info(attr, "click", true);
			_hoverText = Reflect.Info(hover, "Text", true);
			_eHeader = Reflect.Info(entry, "Header", true);
			_eLabel = Reflect.Info(entry, "Label", true);
			_eValue = Reflect.Info(entry, "Value", true);
			_eMeaning = Reflect.Info(entry, "Meaning", true);
			_eSources = Reflect.Info(entry, "Sources", true);
			_eRow = Reflect.Info(entry, "Row", true);
		}

		private static Type Part(Type sheet, string name)
		{
			return Reflect.Inner(sheet, name, true);
		}

		internal StatsPage(RectTransform root, object sheet)
		{
			_root = root;
			_sheet = sheet;
			// Width is read once here, so later resizes of root do not change the layout.
			_w = root.sizeDelta.x;

			_cardBg = Skin.Sliced(40, Styles.RowHover, -1);
			_cardOn = Skin.Sliced(40, Styles.RowOn, -1);

			TextStyle nameS = TextStyles.Heading, lvS = TextStyles.Legend;
			_nameText = Ui.Label(root, "name", nameS, 0f, 0f, 6f + nameS.Baseline(1.2f), _w * 0.5f, Left);
			_levelText = Ui.Label(root, "level", lvS, 0f, 0f, 36f + lvS.Baseline(1.2f), _w * 0.5f, Left);
			_levelText.color = Palette.Gold;

			// Starts with empty labels that Tick fills in; a click clears _shown so the new tab
			// renders on the next Tick despite the quarter-second throttle.
			_tabs = new ChipBar(root, "tabs", new string[TabKeys.Length], delegate(int i)
			{
				_tab = i;
				_shown = null;
				_box.ScrollTop();
			});
			// All tabs hidden until the first Tick counts each list.
			_tabs.Show = new bool[TabKeys.Length];
			_tabs.Root.anchoredPosition = new Vector2(0f, -288f);

			// The last card row ends at 214 + 64 = 278 and the tab bar sits at 288, so the list
			// starts below both.
			_listTop = 326f;
			_box = new ScrollBox(root, "rows", _w - 11f, root.sizeDelta.y - _listTop, 96f);
			_box.Place(0f, _listTop, _w - 11f, root.sizeDelta.y - _listTop, 8f);
		}

		// Card offsets and heights by row.
		private static readonly float[] CardTop = { 0f, 66f, 140f, 214f };
		/// <summary>
		/// Each row starts 4 below the previous one's end, e.g. row 0 ends at 62 and row 1 starts
		/// at 66.
		/// </summary>
		private static readonly float[] CardH = { 62f, 64f, 64f, 64f };

		internal void Tick()
		{
			// The scroll box is ticked every frame, even when polling is throttled.
			_box.Tick(_root);
			if (Time.unscaledTime < _next && _shown != null) return;
			_next = Time.unscaledTime + 0.25f;

			List<TileData> attrs = Tiles((IEnumerable)_attrs.GetValue(_sheet), _aValue, _aLabel, null, _aIcon, _aClick, null);
			List<TileData> vitals = Tiles((IEnumerable)_vitals.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
			List<TileData> defs = Tiles((IEnumerable)_defences.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
			List<TileData> resists = Tiles((IEnumerable)_resists.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);

			IList[] lists = new IList[TabKeys.Length];
			foreach (DictionaryEntry kv in (IDictionary)_lists.GetValue(_sheet))
			{
				int i = Convert.ToInt32(kv.Key);
				// Keys convert to tab indices; any outside 0 to 3 are dropped and their tab stays
				// empty.
				if (i >= 0 && i < lists.Length) lists[i] = kv.Value as IList;
			}
			for (int i = 0; i < lists.Length; i++) _tabs.Show[i] = lists[i] != null && lists[i].Count > 0;
			// If the current tab emptied, fall back to the first shown one; when none is shown
			// IndexOf gives -1 and Max clamps it to 0.
			if (!_tabs.Show[_tab]) _tab = Mathf.Max(0, Array.IndexOf(_tabs.Show, true));

			string name = ((TMP_Text)_name.GetValue(_sheet)).text;
			string level = ((TMP_Text)_level.GetValue(_sheet)).text;

			_sig.Length = 0;
			// The signature covers name, level, tab, each tile's value, label and sub text, and
			// the current tab's entry labels and values. Icons and hover bodies are not in it, so
			// a change to those alone triggers no rebuild.
			_sig.Append(name).Append('|').Append(level).Append('|').Append(_tab);
			foreach (List<TileData> row in new[] { attrs, vitals, defs, resists })
				foreach (TileData d in row) _sig.Append('|').Append(d.Value).Append(d.Label).Append(d.Sub);
			if (lists[_tab] != null)
				foreach (object o in lists[_tab]) _sig.Append('|').Append(_eLabel.GetValue(o)).Append(_eValue.GetValue(o));
			string sig = _sig.ToString();
			if (sig == _shown) return;
			_shown = sig;

			_nameText.text = name;
			_levelText.text = level;
			// Attribute cards are right-aligned at fixed width: with _w 900 and three attributes,
			// left is 900 - (450 + 20) = 430, putting cards at 430, 590 and 750 and ending at 900.
			Cards(0, attrs, _w - (attrs.Count * ValW + (attrs.Count - 1) * Gap), ValW);
			// A fixed width of 0 makes Cards split the full width evenly among that row's tiles.
			Cards(1, vitals, 0f, 0f);
			Cards(2, defs, 0f, 0f);
			Cards(3, resists, 0f, 0f);

			string[] labels = new string[TabKeys.Length];
			for (int i = 0; i < labels.Length; i++) labels[i] = Texts.Get("charsheet.tab." + TabKeys[i], TabWords[i]);
			_tabs.SetLabels(labels);
			_tabs.SetOn(_tab);

			Rows(lists[_tab]);
		}

		// Values are the sheet's own strings, in the order they are bound,
		// so what a card shows is what the rest of the sheet shows.
		private static List<TileData> Tiles(IEnumerable tiles, FieldInfo value, FieldInfo label,
			FieldInfo sub, FieldInfo icon, FieldInfo click, FieldInfo live)
		{
			List<TileData> list = new List<TileData>();
			foreach (object t in tiles)
			{
				if (t == null) continue;
				// When a Live field is bound, tiles reporting false are skipped; attribute chips
				// pass no Live field, so every non-null chip is kept.
				if (live != null && !(bool)live.GetValue(t)) continue;
				// A click object's hover text that is not a Func<string> leaves Body null.
				object c = click.GetValue(t);
				Image ic = icon.GetValue(t) as Image;
				list.Add(new TileData
				{
					Value = ((TMP_Text)value.GetValue(t)).text,
					Label = ((TMP_Text)label.GetValue(t)).text,
					Sub = sub == null ? "" : ((TMP_Text)sub.GetValue(t)).text,
					// An ignored icon still holds its key sprite, so enabled
					// decides whether the card shows one.
					Icon = ic && ic.enabled ? ic.sprite : null,
					Body = c == null ? null : _hoverText.GetValue(c) as Func<string>,
				});
			}
			return list;
		}

		private void Cards(int row, List<TileData> data, float left, float fixedW)
		{
			List<Card> cards = _cards[row];
			float h = CardH[row];
			// Even split: with _w 900 and three tiles, (900 - 20) / 3 is about 293.3 per card; the
			// Max guards keep an empty row from dividing by zero.
			float w = fixedW > 0f ? fixedW : (_w - Gap * Mathf.Max(0, data.Count - 1)) / Mathf.Max(1, data.Count);

			for (int i = 0; i < data.Count; i++)
			{
				// The pool grows by one exactly when the index reaches its count, so cards stay in
				// tile order.
				if (i == cards.Count) cards.Add(NewCard(row + "_" + i, h));
				Card c = cards[i];
				TileData d = data[i];
				c.Root.gameObject.SetActive(true);
				c.Root.anchoredPosition = new Vector2(left + i * (w + Gap), -CardTop[row]);
				c.Root.sizeDelta = new Vector2(w, h);

				bool hasIcon = d.Icon != null;
				c.Icon.gameObject.SetActive(hasIcon);
				if (hasIcon) c.Icon.sprite = d.Icon;
				// Value text loses the inset, and another 30 when an icon occupies the top-right
				// corner.
				float text = w - RowH - (hasIcon ? 30f : 0f);
				c.Value.rectTransform.sizeDelta = new Vector2(text, c.Value.rectTransform.sizeDelta.y);
				c.Value.text = d.Value;
				c.Name.text = d.Label == null ? "" : d.Label.ToUpperInvariant();
				// The sub label opposes the main one on the footer line, so a
				// unit keeps its own room instead of pushing the name aside.
				c.Sub.text = d.Sub ?? "";
				// Sub text gets its measured width plus 4, capped at 60% of the card, and the name
				// takes what remains.
				float subW = string.IsNullOrEmpty(d.Sub) ? 0f : Mathf.Min(w * 0.6f, Ui.Measure(c.Sub, d.Sub).x + 4f);
				c.Sub.rectTransform.sizeDelta = new Vector2(subW, c.Sub.rectTransform.sizeDelta.y);
				c.Name.rectTransform.sizeDelta = new Vector2(w - RowH - subW, c.Name.rectTransform.sizeDelta.y);
				c.Title = d.Label;
				c.Body = d.Body;
			}
			for (int i = data.Count; i < cards.Count; i++) cards[i].Root.gameObject.SetActive(false);
		}

		private Card NewCard(string id, float h)
		{
			Card card = new Card();
			TextStyle valS = TextStyles.SkillLevel, nameS = TextStyles.CardLabel, subS = TextStyles.Legend;
			// Created at width 100 and parented to the page root, not the scroll box; Cards sizes
			// and places it on every rebuild.
			card.Root = Ui.TL(_root, "card" + id, 0f, 0f, 100f, h);

			card.Bg = Ui.Img(card.Root, _cardBg, Color.white);
			card.Bg.type = Image.Type.Sliced;
			card.Bg.raycastTarget = true;

			// Value high and a touch larger; the label reads as its footnote
			// beneath. Value-led cards with an icon shrink to fit beside it.
			card.Value = Ui.Label(card.Root, "v", valS, 0f, 14f, 8f + valS.Baseline(1.1f), 100f, Left);
			card.Value.enableAutoSizing = true;
			card.Value.fontSizeMax = valS.Size;
			card.Value.fontSizeMin = 12f;
			card.Value.textWrappingMode = TextWrappingModes.NoWrap;
			// Footer line sits 12 plus one label line above the card's bottom edge, so it tracks
			// the row's card height.
			float footer = h - (12f + nameS.Size * 1.2f);
			card.Name = Ui.Label(card.Root, "n", nameS, 0f, 14f, footer + nameS.Baseline(1.2f), 100f, Left);
			Kit.OneLine(card.Name);
			card.Sub = Ui.Label(card.Root, "s", subS, 1f, -14f, footer + subS.Baseline(1.2f), 100f, Right);
			card.Sub.textWrappingMode = TextWrappingModes.NoWrap;

			// Icon is anchored to the card's top-right corner.
			card.Icon = Ui.Icon(card.Root, "i", null, Color.white, 1f, 1f, -12f, -10f, 24f);
			card.Icon.preserveAspect = true;

			UIInputHandler h2 = card.Root.gameObject.AddComponent<UIInputHandler>();
			// Hover swaps between the normal and highlighted card sprites.
			h2.m_onPointerEnter = delegate { card.Bg.sprite = _cardOn; };
			h2.m_onPointerExit = delegate { card.Bg.sprite = _cardBg; };
			// Tooltip text is built when it opens, from the card's current Title and Body, so a
			// reused card shows its latest tile.
			BridgeTips.Bind(h2, card.Root, delegate
			{
				return BridgeTips.Text(card.Tip, card.Title, Kit.TipText(card.Body != null ? card.Body() : null));
			});
			return card;
		}

		// ---------------------------------------------------------------
		// Lists
		// ---------------------------------------------------------------

		private void Rows(IList entries)
		{
			// Two columns, filled left then right; a heading starts a new line.
			float col = Mathf.Floor((_w - 11f - Gap) * 0.5f);
			// h and c count headings and cells used this pass; slot 0 is the left column and 1 the
			// right.
			int h = 0, c = 0;
			int slot = 0;
			float y = 0f;

			if (entries != null)
				foreach (object e in entries)
				{
					string label = _eLabel.GetValue(e) as string;
					if ((bool)_eHeader.GetValue(e))
					{
						// A heading after a lone left cell first closes that row.
						if (slot == 1) y += RowH;
						slot = 0;
						if (h == _heads.Count) _heads.Add(NewHead(h));
						Head head = _heads[h++];
						head.Root.gameObject.SetActive(true);
						head.Root.anchoredPosition = new Vector2(0f, -y);
						head.Name.text = Kit.Clean(label);
						y += HeadH;
						continue;
					}
					if (c == _cells.Count) _cells.Add(NewCell(c, col));
					Cell cell = _cells[c++];
					cell.Root.gameObject.SetActive(true);
					cell.Root.anchoredPosition = new Vector2(slot * (col + Gap), -y);
					cell.Name.text = Kit.Clean(label);
					cell.Value.text = Kit.Clean(_eValue.GetValue(e) as string);
					cell.Entry = e;
					// y advances only after a right-hand cell, so a pair shares one row. For a
					// heading, three cells, a heading and one cell: rows at 0, 44, 44, 72, 100,
					// 144, ending at y 172.
					if (slot == 1) y += RowH;
					slot = 1 - slot;
				}

			// A trailing lone left cell still takes a full row.
			if (slot == 1) y += RowH;
			for (int i = h; i < _heads.Count; i++) _heads[i].Root.gameObject.SetActive(false);
			for (int i = c; i < _cells.Count; i++) _cells[i].Root.gameObject.SetActive(false);
			// Content height is the laid-out height plus 4 units of padding.
			_box.SetContentHeight(y + 4f);
		}

		// ---------------------------------------------------------------
		// Headings and cells
		// ---------------------------------------------------------------

		private Head NewHead(int n)
		{
			TextStyle s = TextStyles.Heading;
			float w = _w - 11f;
			Head head = new Head();
			// Headings and cells are parented to the scroll content, so they scroll with the list
			// while cards do not.
			head.Root = Ui.TL(_box.Content, "h" + n, 0f, 0f, w, HeadH);
			head.Name = Ui.Label(head.Root, "n", s, 0f, 0f, 8f + s.Baseline(1.2f), w, Left);
			// A faint rule sits 36 below the heading's top, inside its 44 height.
			RectTransform rule = Ui.TL(head.Root, "l", 0f, 36f, w, 1f);
			Ui.Img(rule, null, Palette.Rgba(214, 178, 110, 0.22f));
			return head;
		}

		private Cell NewCell(int n, float colW)
		{
			TextStyle nameS = TextStyles.StatLabel, valS = TextStyles.StatValue;
			Cell c = new Cell();
			c.Root = Ui.TL(_box.Content, "c" + n, 0f, 0f, colW, RowH);
			c.Band = Ui.Img(Ui.Stretch(c.Root, "band", 0f), null, Palette.Clear);
			c.Band.raycastTarget = true;
			// The label keeps to one line beside a fixed value column.
			c.Name = Ui.Label(c.Root, "n", nameS, 0f, 14f, (RowH - nameS.Size * 1.3f) * 0.5f + nameS.Baseline(1.3f), colW - ValW - 18f, Left);
			Kit.OneLine(c.Name);
			c.Value = Ui.Label(c.Root, "v", valS, 0f, colW - ValW - 6f, (RowH - valS.Size * 1.3f) * 0.5f + valS.Baseline(1.3f), ValW, Right);
			c.Value.textWrappingMode = TextWrappingModes.NoWrap;

			// A faint rule beneath each row.
			RectTransform rule = Ui.TL(c.Root, "l", 6f, 27f, colW - 12f, 1f);
			Ui.Img(rule, null, Palette.Rgba(214, 178, 110, 0.08f)).raycastTarget = false;

			UIInputHandler h = c.Root.gameObject.AddComponent<UIInputHandler>();
			// Hover tints the otherwise clear band behind the row.
			h.m_onPointerEnter = delegate { c.Band.color = new Color(0.85f, 0.72f, 0.43f, 0.07f); };
			h.m_onPointerExit = delegate { c.Band.color = Palette.Clear; };
			BridgeTips.Bind(h, c.Root, delegate
			{
				// Tooltip title is the cell's displayed name; the body comes from the entry the
				// cell holds when the tooltip opens.
				return BridgeTips.Text(c.Tip, c.Name.text, Explain(c.Entry));
			});
			return c;
		}

		private string Explain(object entry)
		{
			if (entry == null) return "";
			string meaning = Kit.TipText(_eMeaning.GetValue(entry) as string);
			string trail = Kit.TipText(_compose.Invoke(_sheet, new object[] { "", _eSources.GetValue(entry), _eRow.GetValue(entry) }) as string);
			// Meaning and source trail are joined by a blank line only when both have text;
			// otherwise whichever is non-empty is returned alone.
			return meaning.Length > 0 && trail.Length > 0 ? meaning + "\n\n" + trail : meaning + trail;
		}
	}
}

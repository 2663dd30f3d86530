/*
 * Mirrors the game's own character page onto a custom layout by reading its fields through
 * reflection, so every number shown is text the game has already formatted. Resolve must run once
 * before any StatsPage is built, because every read goes through the static FieldInfo and
 * MethodInfo handles it fills. The constructor builds the fixed header, the tab bar and the scroll
 * box. Tick then polls the game page four times a second and folds everything it reads into a
 * signature string. It redraws only when that signature changes, reusing pooled cards, headings
 * and cells and hiding any that are left over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;


namespace LanlaNia.PovSkills {
  /// <summary>
  /// The character sheet as four replaceable parts: attributes, the condensed displays that sit
  /// over the level bar, vital sentence cards, and the focused section with its tabs. Readouts are
  /// read from the game's own page where the game has already worked them out, so the numbers shown
  /// here are the numbers the game fights with.
  /// </summary>
  internal sealed class StatsPage {
    // Reflection into the game's page model. Resolved once by Resolve.
    static FieldInfo _name, _level, _attrs, _vitals, _defences, _resists, _lists;
    /// <summary>
    /// Tile members: the vital, defence and resist tiles share these, and Live decides whether a
    /// tile is shown at all.
    /// </summary>
    static FieldInfo _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive;
    static FieldInfo _aValue, _aLabel, _aIcon, _aClick;
    /// <summary>
    /// Hover text and section entry members; the entry's Header flag decides whether Rows draws a
    /// heading or a two-column line.
    /// </summary>
    static FieldInfo _hoverText, _eHeader, _eLabel, _eValue, _eMeaning, _eSources, _eRow, _eExplain;
    static MethodInfo _compose;

    /// <summary>
    /// If any of the four nested types cannot be found, this returns before filling any handle, so
    /// every field stays null. _eExplain is the only member looked up with false, and From accepts
    /// it being null.
    /// </summary>
    internal static void Resolve(Type sheet) {
      Type tile = Part(sheet, "Tile"), chip = Part(sheet, "AttrChip");
      Type hover = Part(sheet, "StatHover"), entry = Part(sheet, "Entry");
      if (tile == null || chip == null || hover == null || entry == null)
        return;

      _compose = Reflect.Method(sheet, "Compose", null, true);
      _name = Reflect.Info(sheet, "nameText", true);
      _level = Reflect.Info(sheet, "levelText", true);
      _attrs = Reflect.Info(sheet, "attrs", true);
      _vitals = Reflect.Info(sheet, "vitals", true);
      _defences = Reflect.Info(sheet, "defences", true);
      _resists = Reflect.Info(sheet, "resists", true);
      _lists = Reflect.Info(sheet, "lists", true);
      _tValue = Reflect.Info(tile, "value", true); _tLabel = Reflect.Info(tile, "label", true);
      _tSub = Reflect.Info(tile, "sub", true); _tIcon = Reflect.Info(tile, "icon", true);
      _tClick = Reflect.Info(tile, "click", true); _tLive = Reflect.Info(tile, "Live", true);
      _aValue = Reflect.Info(chip, "value", true); _aLabel = Reflect.Info(chip, "label", true);
      _aIcon = Reflect.Info(chip, "icon", true); _aClick = Reflect.Info(chip, "click", true);
      _hoverText = Reflect.Info(hover, "Text", true);
      _eHeader = Reflect.Info(entry, "Header", true); _eLabel = Reflect.Info(entry, "Label", true);
      _eValue = Reflect.Info(entry, "Value", true); _eMeaning = Reflect.Info(entry, "Meaning", true);
      _eSources = Reflect.Info(entry, "Sources", true); _eRow = Reflect.Info(entry, "Row", true);
      _eExplain = Reflect.Info(entry, "Explain", false);
    }

    static Type Part(Type sheet, string name) {
      return Reflect.Inner(sheet, name, true);
    }

    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Gap separates cards and columns, HeadH and RowH are the heights of section headings and stat
    /// lines, and ValW is both the attribute card width and the value column width in a cell.
    /// </summary>
    const float Gap = 10f, HeadH = 44f, RowH = 28f, ValW = 150f;
    const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
    const TextAlignmentOptions Right = TextAlignmentOptions.TopRight;
    static readonly string[] TabKeys = { "damage", "defence", "minions", "other" };
    static readonly string[] TabWords = { "Damage", "Defence", "Minions & Constructs", "Other" };
    /// <summary>
    /// Parallel per-row tables indexed by card row 0 to 3: attributes, vitals, defences, resists.
    /// Each gives that row's top offset and card height.
    /// </summary>
    static readonly float[] CardTop = { 0f, 66f, 140f, 214f }, CardH = { 62f, 64f, 64f, 64f };

    // What the game writes for a number it is still waiting on. Those cells draw dimmed.
    const string Waits = "<color=#8C8270>";
    readonly object _sheet;
    readonly RectTransform _root;
    readonly float _w, _listTop;
    readonly Sprite _cardBg, _cardOn;
    readonly TextMeshProUGUI _nameText, _levelText;
    readonly ChipBar _tabs;
    readonly ScrollBox _box;
    /// <summary>
    /// Card pools, one per row, grown on demand by Cards and never shrunk; surplus cards are
    /// deactivated instead.
    /// </summary>
    readonly List<Card>[] _cards = {
      new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>()
    };
    readonly List<Head> _heads = new List<Head>();
    readonly List<Cell> _cells = new List<Cell>();
    readonly StringBuilder _sig = new StringBuilder();
    /// <summary>
    /// Signature of the last drawn state; null forces the next Tick to redraw, whatever the
    /// throttle says.
    /// </summary>
    string _shown;
    int _tab;
    /// <summary>
    /// Unscaled time before which Tick skips reading the game page.
    /// </summary>
    float _next;

    internal StatsPage(RectTransform root, object sheet) {
      _root = root;
      _sheet = sheet;
      _w = root.sizeDelta.x;
      _cardBg = Skin.Sliced(40, Styles.RowHover);
      _cardOn = Skin.Sliced(40, Styles.RowOn);

      TextStyle name = TextStyles.Heading, sub = TextStyles.Legend;
      _nameText = Ui.Label(root, "name", name, 0, 0, 6 + name.Baseline(1.2f), _w * 0.5f);
      _levelText = Ui.Label(root, "level", sub, 0, 0, 36 + sub.Baseline(1.2f), _w * 0.5f);
      _levelText.color = Palette.Gold;

      _listTop = 326f;
      // Picking a tab clears _shown so the next Tick redraws at once, and resets the scroll. The
      // labels start as four nulls until Tick sets them.
      _tabs = new ChipBar(root, "tabs", new string[4], i => {
        _tab = i; _shown = null; _box.ScrollTop();
      });
      // Every tab starts hidden; Tick shows only the tabs whose list has entries.
      _tabs.Show = new bool[4];
      _tabs.Root.anchoredPosition = new Vector2(0, -(_listTop - 38f));

      _box = new ScrollBox(root, "rows", _w - 11f, root.sizeDelta.y - _listTop, 96f);
      _box.Place(0, _listTop, _w - 11f, root.sizeDelta.y - _listTop, 8f);
    }

    /// <summary>
    /// The scroll box ticks every frame, but the game page is read only every 0.25 s of unscaled
    /// time, so it still runs while the game is paused.
    /// </summary>
    internal void Tick() {
      _box.Tick(_root);
      if (Time.unscaledTime < _next && _shown != null)
        return;
      _next = Time.unscaledTime + 0.25f;

      var attrs = Tiles((IEnumerable)_attrs.GetValue(_sheet),
        _aValue, _aLabel, null, _aIcon, _aClick, null);
      var vitals = Tiles((IEnumerable)_vitals.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
      var defences = Tiles((IEnumerable)_defences.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
      var resists = Tiles((IEnumerable)_resists.GetValue(_sheet), _tValue, _tLabel, _tSub, _tIcon, _tClick, _tLive);
      var lists = new IList[4];
      // List keys are converted to int, and keys outside 0 to 3 are ignored; a tab with no list
      // stays null and its tab is hidden.
      foreach (DictionaryEntry kv in (IDictionary)_lists.GetValue(_sheet)) {
        int i = Convert.ToInt32(kv.Key);
        if (i >= 0 && i < 4)
          lists[i] = kv.Value as IList;
      }
      for (int i = 0; i < 4; i++)
        _tabs.Show[i] = lists[i] != null && lists[i].Count > 0;
      // If the current tab has emptied, this falls back to the first visible tab. When none is
      // visible, IndexOf gives -1 and Max clamps it to 0.
      if (!_tabs.Show[_tab])
        _tab = Mathf.Max(0, Array.IndexOf(_tabs.Show, true));

      string name = ((TMP_Text)_name.GetValue(_sheet)).text;
      string level = ((TMP_Text)_level.GetValue(_sheet)).text;

      // The signature covers name, level, tab, every tile's value, label and sub, and the current
      // tab's entry labels and values. Drawing is skipped while these all match the last draw.
      _sig.Length = 0;
      _sig.Append(name).Append('|').Append(level).Append('|').Append(_tab);
      foreach (var row in new[] { attrs, vitals, defences, resists })
        foreach (TileData t in row)
          _sig.Append('|').Append(t.Value).Append(t.Label).Append(t.Sub);
      if (lists[_tab] != null)
        foreach (object entry in lists[_tab])
          _sig.Append('|').Append(_eLabel.GetValue(entry)).Append(_eValue.GetValue(entry));
      string sig = _sig.ToString();
      if (sig == _shown)
        return;
      _shown = sig;

      _nameText.text = name;
      _levelText.text = level;

      // Attribute cards have a fixed width and are right-aligned. With _w = 800 and three
      // attributes, 3 × 150 + 2 × 10 = 470, so left = 330 and the last card ends at 800.
      Cards(0, attrs, _w - (attrs.Count * ValW + (attrs.Count - 1) * Gap), ValW);
      Cards(1, vitals, 0, 0);
      Cards(2, defences, 0, 0);
      Cards(3, resists, 0, 0);

      var words = new string[4];
      for (int i = 0; i < words.Length; i++)
        words[i] = Texts.Get("charsheet.tab." + TabKeys[i], TabWords[i]);
      _tabs.SetLabels(words);
      _tabs.SetOn(_tab);
      Rows(lists[_tab]);
    }

    /// <summary>
    /// Flattens the game's tiles into plain data. Null tiles are skipped, and so are tiles whose
    /// live flag is false, when one is given; attributes pass null, so they are never filtered.
    /// </summary>
    static List<TileData> Tiles(IEnumerable tiles, FieldInfo value, FieldInfo label, FieldInfo sub,
        FieldInfo icon, FieldInfo click, FieldInfo live) {
      var list = new List<TileData>();
      foreach (object tile in tiles) {
        if (tile == null || (live != null && !(bool)live.GetValue(tile)))
          continue;
        object body = click.GetValue(tile);
        // The Unity bool test on the image also treats a destroyed component as missing, and a
        // disabled image gives no icon.
        var art = icon.GetValue(tile) as Image;
        list.Add(new TileData {
          Value = ((TMP_Text)value.GetValue(tile)).text,
          Label = ((TMP_Text)label.GetValue(tile)).text,
          Sub = sub == null ? "" : ((TMP_Text)sub.GetValue(tile)).text,
          Icon = art && art.enabled ? art.sprite : null,
          Body = body == null ? null : _hoverText.GetValue(body) as Func<string>
        });
      }
      return list;
    }

    struct TileData { public string Value, Label, Sub; public Sprite Icon; public Func<string> Body; }

    // One row of stat cards, value above the label as the game draws its tiles.
    void Cards(int row, List<TileData> data, float left, float fixedW) {
      var cards = _cards[row];
      float h = CardH[row];
      // Without a fixed width, the cards split the full width evenly. With _w = 800 and four
      // cards, (800 - 30) / 4 = 192.5 each; the Max guards keep zero or one card from dividing by
      // zero.
      float w = fixedW > 0 ? fixedW : (_w - Gap * Mathf.Max(0, data.Count - 1)) / Mathf.Max(1, data.Count);

      for (int i = 0; i < data.Count; i++) {
        // Cards are filled in order, so a new card is needed only when the index reaches the pool
        // size.
        if (i == cards.Count)
          cards.Add(NewCard(row + "_" + i, h));
        Card c = cards[i];
        TileData t = data[i];
        c.Root.gameObject.SetActive(true);
        c.Root.anchoredPosition = new Vector2(left + i * (w + Gap), -CardTop[row]);
        c.Root.sizeDelta = new Vector2(w, h);

        bool has = t.Icon;
        c.Icon.gameObject.SetActive(has);
        if (has)
          c.Icon.sprite = t.Icon;

        // Room for the value text: the card width less a RowH margin, and 30 more when an icon
        // occupies the top-right corner.
        float text = w - RowH - (has ? 30f : 0f);
        c.Value.rectTransform.sizeDelta = new Vector2(text, c.Value.rectTransform.sizeDelta.y);
        c.Value.text = t.Value;
        c.Name.text = (t.Label ?? "").ToUpperInvariant();
        c.Sub.text = t.Sub ?? "";
        // The sub text takes its measured width plus 4, capped at 60% of the card, and the label
        // gets whatever remains. Empty sub text gives the label the whole width.
        float second = string.IsNullOrEmpty(t.Sub) ? 0f : Mathf.Min(w * 0.6f, Ui.Measure(c.Sub, t.Sub).x + 4f);
        c.Sub.rectTransform.sizeDelta = new Vector2(second, c.Sub.rectTransform.sizeDelta.y);
        c.Name.rectTransform.sizeDelta = new Vector2(w - RowH - second, c.Name.rectTransform.sizeDelta.y);
        c.Title = t.Label;
        c.Body = t.Body;
      }
      for (int i = data.Count; i < cards.Count; i++)
        cards[i].Root.gameObject.SetActive(false);
    }

    // A card the way the game draws them: value above the label, then the sub value to the right.
    Card NewCard(string id, float h) {
      var cd = new Card { Root = Ui.TL(_root, "card" + id, 0, 0, 100, h) };
      cd.Bg = Ui.Img(cd.Root, _cardBg, Color.white);
      cd.Bg.type = Image.Type.Sliced;
      cd.Bg.raycastTarget = true;

      TextStyle value = TextStyles.SkillLevel, sub = TextStyles.CardLabel, unit = TextStyles.Legend;
      cd.Value = Ui.Label(cd.Root, "v", value, 0, 14, 8 + value.Baseline(1.1f), 100, Left);
      cd.Value.enableAutoSizing = true;
      cd.Value.fontSizeMax = value.Size;
      cd.Value.fontSizeMin = 12f;
      cd.Value.textWrappingMode = TextWrappingModes.NoWrap;
      // The label baseline is set 12 units plus one line of label text above the card's bottom, so
      // it sits on the bottom edge at any card height.
      float rise = h - 12f - sub.Size * 1.2f;
      cd.Name = Ui.Label(cd.Root, "n", sub, 0, 14, rise + sub.Baseline(1.2f), 100, Left);
      Kit.OneLine(cd.Name);
      cd.Sub = Ui.Label(cd.Root, "s", unit, 1, -14, rise + unit.Baseline(1.2f), 100, Right);
      cd.Sub.textWrappingMode = TextWrappingModes.NoWrap;
      cd.Icon = Ui.Icon(cd.Root, "i", null, Color.white, 1, 1, -12, -10, 24);
      cd.Icon.preserveAspect = true;

      var pointer = cd.Root.gameObject.AddComponent<UIInputHandler>();
      // Hovering swaps between the two sliced card sprites made in the constructor.
      pointer.m_onPointerEnter = _ => cd.Bg.sprite = _cardOn;
      pointer.m_onPointerExit = _ => cd.Bg.sprite = _cardBg;
      // The tip reads Title and Body at hover time, so it follows whatever the last redraw stored
      // on this reused card.
      BridgeTips.Bind(pointer, cd.Root, () => BridgeTips.Text(cd.Tip, cd.Title, Kit.TipText(cd.Body?.Invoke())));
      return cd;
    }

    class Card {
      public RectTransform Root;
      public Image Bg, Icon;
      public TextMeshProUGUI Value, Name, Sub;
      public string Title;
      public Func<string> Body;
      public readonly Tip Tip = new Tip();
    }

    // Section entries: a gilt heading, or a two-column line.
    void Rows(IList entries) {
      // Each column is half of the scroll width less the gap, floored. With _w = 800, that is
      // floor(779 × 0.5) = 389.
      float colW = Mathf.Floor(((_w - 11f) - Gap) * 0.5f);
      int heads = 0;
      int cells = 0;
      int column = 0;
      float y = 0;
      if (entries != null)
      foreach (object entry in entries) {
        string label = _eLabel.GetValue(entry) as string;
        if ((bool)_eHeader.GetValue(entry)) {
          // A heading always starts on a fresh line, so a half-filled left column first moves y
          // down a row. For example, heading, A, B, C, heading gives y = 0, then 44 for A and B,
          // 72 for C, and 100 for the second heading.
          if (column == 1)
            y += RowH;
          column = 0;
          if (heads == _heads.Count)
            _heads.Add(NewHead(heads));
          Head h = _heads[heads++];
          h.Root.gameObject.SetActive(true);
          h.Root.anchoredPosition = new Vector2(0, -y);
          h.Name.text = Kit.Clean(label);
          y += HeadH;
          continue;
        }
        if (cells == _cells.Count)
          _cells.Add(NewCell(cells, colW));
        Cell c = _cells[cells++];
        c.Root.gameObject.SetActive(true);
        c.Root.anchoredPosition = new Vector2(column * (colW + Gap), -y);
        string val = _eValue.GetValue(entry) as string;
        c.Name.text = Kit.Clean(Undim(label));
        c.Name.color = Dim(label) ? Palette.Ash : TextStyles.StatLabel.Color;
        c.Value.text = Kit.Clean(Undim(val));
        c.Value.color = Dim(val) ? Palette.Ash : TextStyles.StatValue.Color;
        c.Entry = entry;
        // y moves on only after the right column is filled, so two entries share a row.
        if (column == 1)
          y += RowH;
        column = 1 - column;
      }
      // A trailing lone left cell still needs its row counted in the content height.
      if (column == 1)
        y += RowH;
      for (int i = heads; i < _heads.Count; i++)
        _heads[i].Root.gameObject.SetActive(false);
      for (int i = cells; i < _cells.Count; i++)
        _cells[i].Root.gameObject.SetActive(false);
      // The 4 units are extra space below the last row.
      _box.SetContentHeight(y + 4f);
    }

    class Head { public RectTransform Root; public TextMeshProUGUI Name; }

    Head NewHead(int n) {
      TextStyle t = TextStyles.Heading;
      float w = _w - 11f;
      var h = new Head { Root = Ui.TL(_box.Content, "h" + n, 0, 0, w, HeadH) };
      h.Name = Ui.Label(h.Root, "n", t, 0, 0, 8 + t.Baseline(1.2f), w);
      Ui.Img(Ui.TL(h.Root, "l", 0, HeadH - 8, w, 1), null, Palette.Rgba(214, 178, 110, 0.22f));
      return h;
    }

    // Label on the left, value on the right, and a faint rule under each line.
    class Cell {
      public RectTransform Root;
      public Image Band;
      public TextMeshProUGUI Name, Value;
      public object Entry;
      public readonly Tip Tip = new Tip();
    }

    Cell NewCell(int n, float colW) {
      TextStyle label = TextStyles.StatLabel, value = TextStyles.StatValue;
      var c = new Cell { Root = Ui.TL(_box.Content, "c" + n, 0, 0, colW, RowH) };
      c.Band = Ui.Img(Ui.Stretch(c.Root, "band"), null, Palette.Clear);
      c.Band.raycastTarget = true;
      c.Name = Ui.Label(c.Root, "n", label, 0, 14, (RowH - label.Size * 1.3f) * 0.5f + label.Baseline(1.3f),
        colW - ValW - 18);
      Kit.OneLine(c.Name);
      c.Value = Ui.Label(c.Root, "v", value, 0, colW - ValW - 6f,
        (RowH - value.Size * 1.3f) * 0.5f + value.Baseline(1.3f), ValW, Right);
      c.Value.textWrappingMode = TextWrappingModes.NoWrap;
      // The rule ignores raycasts so the band under it receives the hover.
      var rule = Ui.Img(Ui.TL(c.Root, "l", 6, RowH - 1, colW - 12, 1), null, Palette.Rgba(214, 178, 110, 0.08f));
      rule.raycastTarget = false;

      var pointer = c.Root.gameObject.AddComponent<UIInputHandler>();
      pointer.m_onPointerEnter = _ => c.Band.color = new Color(0.85f, 0.72f, 0.43f, 0.07f);
      pointer.m_onPointerExit = _ => c.Band.color = Palette.Clear;
      BridgeTips.Bind(pointer, c.Root, () =>
        BridgeTips.Text(c.Tip, c.Name.text, Explain(c.Entry)));
      return c;
    }

    // What the entry says about itself, with the game's own weighting behind it when it offers one.
    string Explain(object entry) {
      if (entry == null)
        return "";
      string meaning = Kit.TipText(_eMeaning.GetValue(entry) as string);
      string made = Kit.TipText(From(entry));
      // Meaning and the composed explanation are separated by a blank line only when both are
      // present; otherwise whichever is present is returned alone.
      return meaning.Length > 0 && made.Length > 0 ? meaning + "\n\n" + made : meaning + made;
    }

    string From(object entry) {
      // An entry's own Explain delegate wins. Without one, or when the member does not exist, the
      // game's Compose builds the text from the entry's sources and row.
      var explain = _eExplain?.GetValue(entry) as Func<string>;
      return explain == null
        ? _compose.Invoke(_sheet, new object[] { "", _eSources.GetValue(entry), _eRow.GetValue(entry) }) as string
        : explain();
    }

    static bool Dim(string s) {
      return s != null && s.IndexOf(Waits, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Removes each waiting-colour opener along with its matching close tag, while keeping any
    /// nested colour tags. After the opener is removed from "5
    /// &lt;color=red&gt;x&lt;/color&gt;&lt;/color&gt;", the inner opener at 2 raises the nesting to
    /// 2. The close at 14 lowers it to 1, and the close at 22 reaches 0 and is removed. The result
    /// is "5 &lt;color=red&gt;x&lt;/color&gt;".
    /// </summary>
    static string Undim(string s) {
      const string end = "</color>";
      int i;
      while (s != null && (i = s.IndexOf(Waits, StringComparison.OrdinalIgnoreCase)) >= 0) {
        s = s.Remove(i, Waits.Length);
        int nest = 1, seek = i, closes = -1;
        while (closes < 0) {
          int opened = s.IndexOf("<color", seek, StringComparison.OrdinalIgnoreCase);
          int shut = s.IndexOf(end, seek, StringComparison.OrdinalIgnoreCase);
          // With no closing tag left, the opener is dropped and the rest of the string is kept
          // unchanged.
          if (shut < 0)
            break;
          if (opened >= 0 && opened < shut) {
            nest++;
            // 6 is the length of "<color", so the next search starts after this opener.
            seek = opened + 6;
            continue;
          }
          if (--nest == 0)
            closes = shut;
          else
            seek = shut + end.Length;
        }
        if (closes >= 0)
          s = s.Remove(closes, end.Length);
      }
      return s;
    }
  }
}

/*
 * Builds and refreshes a dialog page that shows the local player's skills as cards in a
 * three-column grid, with a header line for the skill total and a note. The constructor lays out
 * the header labels and scroll list once. Tick is then called repeatedly; it resizes the dialog
 * whenever the number of skills changes. It redraws a card only when that card's packed state key
 * changes, creating cards lazily through Get. Each card's hover text is built on demand by Hint.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

internal sealed class SkillsPage
{
	/// <summary>
	/// HeadH is the header band above the list, CardH a card's height, Step the vertical pitch
	/// between card rows, and Gap the spacing between columns.
	/// </summary>
	private const float HeadH = 30f, CardH = 50f, Step = 56f, Gap = 8f;

	private const float TextX = 52f, LevelW = 46f;
	private const int Cols = 3;

	private static readonly TextStyle NameStyle = TextStyle.Medium(15f, Core.Palette.Parchment);
	private static readonly TextStyle LevelStyle = TextStyle.Display(22f, Core.Palette.Gold, 0f);

	private readonly RectTransform _root;
	private readonly Components.ScrollBox _list;
	private readonly TextMeshProUGUI _total, _note;
	private readonly List<Card> _cards = new();

	/// <summary>
	/// -1 means no layout has been done yet, so the first Tick always sizes the dialog and skips
	/// the throttle.
	/// </summary>
	private int _count = -1;
	private string _lang;
	/// <summary>
	/// _chrome is the panel height outside the content area. It is added back when the dialog is
	/// resized to fit the rows.
	/// </summary>
	private float _cardW, _barW, _w, _maxH, _chrome;
	private float _next;
	private int _totalKey = -1;
	private readonly Components.Dialog _dlg;

	internal SkillsPage(Components.Dialog dlg)
	{
		float w = dlg.InnerW;
		float contentH = dlg.ContentH;
		_dlg = dlg;
		_w = w;
		_maxH = dlg.Panel.sizeDelta.y;
		// Measured before any resize, so _maxH is the tallest the panel may become and the dialog
		// only ever shrinks to fit.
		_chrome = _maxH - contentH;
		_root = Components.Ui.TL(dlg.Panel, "page", 28f, dlg.ContentTop, w, contentH);
		TextStyle legend = TextStyles.Legend;
		float line = (22f - legend.Size * 1.3f) * 0.5f + legend.Baseline(1.3f);
		_total = Components.Ui.Label(_root, "total", legend, 0f, 0f, line, w * 0.5f, TextAlignmentOptions.TopLeft);
		_note = Components.Ui.Label(_root, "note", legend, 1f, -11f, line, w * 0.5f, TextAlignmentOptions.TopRight);

		_list = new(_root, "skills", w - 11f, contentH - HeadH, Step);
		_list.Place(0f, HeadH, w - 11f, contentH - HeadH, 8f);
		// Three cards and two gaps share the list width. For example, with an inner width of 600
		// the cards are floor((589 - 16) / 3) = 191 wide.
		_cardW = Mathf.Floor((w - 11f - 2 * Gap) / Cols);
		// The bar fills what is left between the icon/name offset and the level column, less 14
		// units of padding.
		_barW = _cardW - TextX - LevelW - 14f;
	}

	internal void Tick()
	{
		Player p = Player.m_localPlayer;
		if (!p) { return; }
		_list.Tick(_root);
		string lang = Core.Loc.Stamp;
		// A new language stamp invalidates every cached key so all names and the total are
		// re-rendered in the new language, bypassing the throttle.
		if (lang != _lang)
		{
			_lang = lang; _totalKey = -1;
			foreach (Card c in _cards) { c.Last = -1; }
		}
		else if (_count >= 0 && Time.unscaledTime < _next) { return; }
		_next = Time.unscaledTime + 0.15f;

		Skills sk = p.GetSkills();
		List<Skills.Skill> list = sk.GetSkillList();
		if (list.Count != _count)
		{
			_count = list.Count;
			int lines = Mathf.CeilToInt(list.Count / (float)Cols);
			// The last row has no trailing gap. For example, 10 skills make 4 rows, giving 4*56 -
			// 6 = 218, and the dialog asks for chrome + 30 + 218 + 6, capped at the original
			// height.
			float rows = Mathf.Max(CardH, lines * Step - (Step - CardH));
			float want = Mathf.Min(_maxH, _chrome + HeadH + rows + 6f);
			_dlg.SetSize(_dlg.Panel.sizeDelta.x, want);
			_root.sizeDelta = new(_w, _dlg.ContentH);
			_list.Place(0f, HeadH, _w - 11f, _dlg.ContentH - HeadH, 8f);
			_list.SetContentHeight(rows);
			_list.ScrollTop();
			// Cards beyond the new count are hidden rather than destroyed, and Get reactivates
			// them if the list grows again.
			for (int r = list.Count; r < _cards.Count; r++) { _cards[r].Root.gameObject.SetActive(false); }
		}

		bool frozen = Mods.Pov.On && Mods.Pov.SkillsFrozen;
		for (int i = 0; i < list.Count; i++)
		{
			Skills.Skill s = list[i];
			Card c = Get(i);
			int level = (int)s.m_level;
			float withBonus = sk.GetSkillLevel(s.m_info.m_skill);
			int pct = Mathf.RoundToInt(s.GetLevelPercentage() * 100f);
			// Packs level, percent to next, bonus-included level in tenths and the frozen flag
			// into one int. For example, level 25 at 40% with 30.0 total gives 25040 + 300*100000
			// = 30025040. Any visible change yields a new key.
			int key = level * 1000 + pct + (int)(withBonus * 10f) * 100000 + (frozen ? 1 << 30 : 0);
			// The skill reference is compared too, so a card that now shows a different skill is
			// redrawn even if the numbers match.
			if (c.Skill == s && c.Last == key) { continue; }
			c.Skill = s; c.Last = key;
			c.Icon.sprite = s.m_info.m_icon;
			c.Name.text = Mods.Runeforging.IsSkill(s.m_info.m_skill) ? Mods.Runeforging.SkillName() : Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
			c.Level.text = level.ToString();
			c.Level.color = frozen ? Core.Palette.Ash : LevelStyle.Color;
			c.Next.text = frozen ? "" : pct + "%";
			c.Fill.sizeDelta = new(
				(_barW - 2f) * (frozen ? Mathf.Clamp01(s.m_level / 100f) : s.GetLevelPercentage()), 4f);
			// The bonus is whatever GetSkillLevel adds above the whole base level. It is shown
			// only when above 0.01 and is rounded to a whole number.
			float bonus = withBonus - Mathf.Floor(s.m_level);
			c.Bonus.gameObject.SetActive(bonus > 0.01f);
			if (bonus > 0.01f) { c.Bonus.text = "+" + bonus.ToString("0"); }
		}
		float total = sk.GetTotalSkill();
		float cap = sk.GetTotalSkillCap();
		// Total and cap are combined into one key with the frozen bit, so the header is rewritten
		// only when one of them changes.
		int tot = Mathf.RoundToInt(total) * 10007 + Mathf.RoundToInt(cap) + (frozen ? 1 << 30 : 0);
		if (tot == _totalKey) { return; }
		_totalKey = tot;
		_total.text = string.Format(Core.Loc.SkillTotal, total.ToString("0"), cap.ToString("0"));
		_note.text = frozen ? Core.Loc.PovNoEffect : "";
	}

	/// <summary>
	/// Returns the card for index i, reusing and reactivating an existing one or building a new
	/// one. Indices arrive in order from Tick, so a new card always has index _cards.Count.
	/// </summary>
	private Card Get(int i)
	{
		if (i < _cards.Count)
		{
			if (!_cards[i].Root.gameObject.activeSelf) { _cards[i].Root.gameObject.SetActive(true); }
			return _cards[i];
		}
		Card c = new()
		{
			Root = Components.Ui.TL(_list.Content, "s" + i, (i % Cols) * (_cardW + Gap), (i / Cols) * Step, _cardW, CardH),
		};
		Components.Ui.Skinned(c.Root, Theme.Skin.Sliced(50, Theme.Styles.SkillRow, -1), Theme.Styles.SkillRow.Pad, true);
		// The tooltip is built lazily each time, so it reflects the current skill and frozen
		// state.
		BridgeTips.Bind(Kit.Clicks(c.Root), c.Root, () => Hint(c));
		RectTransform ic = Components.Ui.Place(Components.Ui.Node(c.Root, "c"), 0f, 0.5f, 9f, 0f, 34f, 34f);
		Components.Ui.Img(ic, Theme.Skin.Circle(34, Theme.Styles.SkillIcon, -1), Color.white).rectTransform.sizeDelta =
			new(34f + Theme.Styles.SkillIcon.Pad * 2f, 34f + Theme.Styles.SkillIcon.Pad * 2f);
		c.Icon = Components.Ui.Icon(ic, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 22f);
		c.Icon.preserveAspect = true;
		TextStyle sn = TextStyles.SkillNext;
		c.Name = Components.Ui.Label(c.Root, "n", NameStyle, 0f, TextX, 8f + NameStyle.Baseline(1.2f), _barW - 34f, TextAlignmentOptions.TopLeft);
		Kit.OneLine(c.Name);
		c.Next = Components.Ui.Label(c.Root, "x", sn, 0f, TextX,
			8f + (NameStyle.Size * 1.2f - sn.Size * 1.3f) + sn.Baseline(1.3f),
			_barW, TextAlignmentOptions.TopRight);
		RectTransform bar = Components.Ui.TL(c.Root, "bar", TextX, 8f + NameStyle.Size * 1.2f + Gap - 2f, _barW, 6f);
		Image track = Components.Ui.Img(Components.Ui.Stretch(bar, "t", 0f), Theme.Skin.Sliced(8, Theme.Styles.WeightTrack, -1), Color.white);
		track.type = Image.Type.Sliced;
		c.Fill = Components.Ui.TL(bar, "f", 1f, 1f, 0f, 4f);
		Components.Ui.Fill(c.Fill, 2f, Core.Palette.Hex(0xC99A2A, 1f), Core.Palette.Gold);
		c.Level = Components.Ui.Label(c.Root, "l", LevelStyle, 1f, -10f, (CardH - LevelStyle.Size) * 0.5f - 3f + LevelStyle.Baseline(1f), LevelW, TextAlignmentOptions.TopRight);
		c.Bonus = Components.Ui.Label(c.Root, "b", TextStyles.PickupAmount, 1f, -10f, 38f, LevelW, TextAlignmentOptions.TopRight);
		_cards.Add(c);
		return c;
	}

	private static Components.Tip Hint(Card c)
	{
		// Cards that have not yet been given a skill produce no tooltip.
		if (c.Skill == null) { return null; }
		string d = Mods.Runeforging.IsSkill(c.Skill.m_info.m_skill) ? Mods.Runeforging.SkillDesc() : Localization.instance.Localize(c.Skill.m_info.m_description);
		if (Mods.Pov.On && Mods.Pov.SkillsFrozen) { d = d + "\n\n" + Core.Loc.PovSkillsFrozen; }
		return BridgeTips.Text(c.Tip, c.Name.text, d);
	}

	private sealed class Card
	{
		public RectTransform Root, Fill;
		public Image Icon;
		public TextMeshProUGUI Name, Next, Level, Bonus;
		public Skills.Skill Skill;
		/// <summary>
		/// -1 never matches a real key, so a new card is always drawn on first use.
		/// </summary>
		public int Last = -1;
		public readonly Components.Tip Tip = new();
	}
}

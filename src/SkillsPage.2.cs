/*
 * Builds a skills panel inside a Dialog and keeps it current. The constructor lays out a header
 * with two labels and a three-column scroll list, sized from the dialog. Tick runs at most every
 * 0.15 s of unscaled time, or at once when the language stamp changes. When the skill count
 * changes, Tick resizes the dialog to fit the rows and hides surplus cards. Get creates cards
 * lazily by index and reuses them, and a per-card integer key skips rewriting cards whose values
 * have not changed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// The skills page — one card per skill, laid out in three columns.
    /// </summary>
    internal sealed class SkillsPage
    {
        private static readonly TextStyle NameStyle = TextStyle.Medium(15f, Palette.Parchment);
        private static readonly TextStyle LevelStyle = TextStyle.Display(22f, Palette.Gold, 0f);

        /// <summary>
        /// Step is CardH plus a 6-unit gap between rows, which is why the row height in Tick
        /// subtracts 6 for the last row.
        /// </summary>
        private const float HeadH = 30f, CardH = 50f, Step = 56f, Gap = 8f, TextX = 52f, LevelW = 46f;
        private const int Cols = 3;

        private readonly RectTransform _root;
        private readonly ScrollBox _list;
        private readonly TextMeshProUGUI _total, _note;
        private readonly float _cardW, _barW;
        private readonly float _w, _maxH, _chrome;
        private readonly Dialog _dlg;
        private string _lang;

        private readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// Both start at -1 to mean "never built", so the first Tick always lays out the list and
        /// writes the totals.
        /// </summary>
        private int _count = -1, _totalKey = -1;
        private float _next;

        internal SkillsPage(Dialog dlg)
        {
            float w = dlg.InnerW, h = dlg.ContentH;
            _dlg = dlg;
            _w = w;
            // _maxH is the panel height at construction and becomes the cap for every later
            // resize; _chrome is the part of the panel outside the content area, so content height
            // equals panel height minus _chrome.
            _maxH = dlg.Panel.sizeDelta.y;
            _chrome = _maxH - h;

            _root = Ui.TL(dlg.Panel, "page", 28f, dlg.ContentTop, w, h);

            TextStyle legend = TextStyles.Legend;
            // Centres the legend's line box in a 22-unit header row, then moves down to the text
            // baseline.
            float line = (22f - legend.Size * 1.3f) * 0.5f + legend.Baseline(1.3f);
            _total = Ui.Label(_root, "total", legend, 0f, 0f, line, w * 0.5f, TextAlignmentOptions.TopLeft);
            _note = Ui.Label(_root, "note", legend, 1f, -11f, line, w * 0.5f, TextAlignmentOptions.TopRight);

            _list = new ScrollBox(_root, "skills", w - 11f, h - HeadH, Step);
            _list.Place(0f, HeadH, w - 11f, h - HeadH, 8f);

            // Example: with w = 611, (611 - 11 - 16) / 3 = 194.67, floored to 194; the bar is then
            // 194 - 52 - 46 - 14 = 82 units wide.
            _cardW = Mathf.Floor((w - 11f - Gap * 2f) / Cols);
            _barW = _cardW - TextX - LevelW - 14f;
        }

        internal void Tick()
        {
            Player p = Player.m_localPlayer;
            // Unity's bool conversion is false both for null and for a destroyed player object.
            if (!p) return;
            _list.Tick(_root);

            string stamp = Loc.Stamp;
            // A new language resets every key so all text is rewritten, and it also bypasses the
            // throttle below.
            if (stamp != _lang)
            {
                _lang = stamp;
                _totalKey = -1;
                for (int i = 0; i < _cards.Count; i++) _cards[i].Last = -1;
            }
            else if (_count >= 0 && Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.15f;

            Skills skills = p.GetSkills();
            var list = skills.GetSkillList();

            if (list.Count != _count)
            {
                _count = list.Count;
                // Example: 14 skills need ceil(14 / 3) = 5 rows, so 5 * 56 - 6 = 274; Max keeps at
                // least one card height when there are no skills.
                float rowsH = Mathf.Max(CardH, Mathf.Ceil(list.Count / (float)Cols) * Step - 6f);
                float want = _chrome + HeadH + rowsH + 6f;
                // The dialog can shrink to fit its rows but never grows past _maxH; anything
                // beyond that scrolls.
                _dlg.SetSize(_dlg.Panel.sizeDelta.x, Mathf.Min(_maxH, want));
                _root.sizeDelta = new Vector2(_w, _dlg.ContentH);
                _list.Place(0f, HeadH, _w - 11f, _dlg.ContentH - HeadH, 8f);
                _list.SetContentHeight(rowsH);
                _list.ScrollTop();
                // Surplus cards are deactivated, not destroyed; Get reactivates them when the
                // count grows again.
                for (int i = list.Count; i < _cards.Count; i++)
                    _cards[i].Root.gameObject.SetActive(false);
            }

            bool frozen = Mods.Pov.On && Mods.Pov.SkillsFrozen;
            for (int i = 0; i < list.Count; i++)
            {
                Skills.Skill s = list[i];
                Card c = Get(i);
                int lvl = (int)s.m_level;
                float factor = skills.GetSkillLevel(s.m_info.m_skill);
                int pct = Mathf.RoundToInt(s.GetLevelPercentage() * 100f);
                // Packs the displayed values into one int. Example: level 23, 45%, factor 23.0
                // gives 23 * 1000 + 45 + 230 * 100000 = 23,023,045; frozen adds 1 << 30.
                int key = lvl * 1000 + pct + (int)(factor * 10f) * 100000 + (frozen ? 1 << 30 : 0);
                // A card is skipped only when it shows the same Skill object with the same key.
                if (c.Skill == s && c.Last == key) continue;

                c.Skill = s;
                c.Last = key;
                c.Icon.sprite = s.m_info.m_icon;

                c.Name.text = Mods.Runeforging.IsSkill(s.m_info.m_skill)
                    ? Mods.Runeforging.SkillName()
                    : Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
                c.Level.text = lvl.ToString();
                c.Level.color = frozen ? Palette.Ash : LevelStyle.Color;
                c.Next.text = frozen ? "" : pct.ToString() + "%";
                // While frozen, the bar shows the level out of 100; otherwise it shows progress
                // towards the next level.
                c.Fill.sizeDelta = new Vector2((_barW - 2f) * (frozen ? Mathf.Clamp01(s.m_level / 100f) : s.GetLevelPercentage()), 4f);

                // Bonus from GetSkillLevel above the floored raw level. Example: m_level 20.4 with
                // factor 25 gives 5, shown as "+5".
                float extra = factor - Mathf.Floor(s.m_level);
                c.Bonus.gameObject.SetActive(extra > 0.01f);
                if (extra > 0.01f) c.Bonus.text = "+" + extra.ToString("0");
            }

            float total = skills.GetTotalSkill();
            // Same skip-if-unchanged scheme for the header, built from the rounded total, the cap
            // and the frozen flag.
            int tk = Mathf.RoundToInt(total) * 10007 + Mathf.RoundToInt(skills.GetTotalSkillCap()) + (frozen ? 1 << 30 : 0);
            if (tk == _totalKey) return;
            _totalKey = tk;
            _total.text = string.Format(Loc.SkillTotal, total.ToString("0"), skills.GetTotalSkillCap().ToString("0"));
            _note.text = frozen ? Loc.PovNoEffect : "";
        }

        private Card Get(int i)
        {
            if (i < _cards.Count)
            {
                if (!_cards[i].Root.gameObject.activeSelf) _cards[i].Root.gameObject.SetActive(true);
                return _cards[i];
            }

            var c = new Card();
            // Column is i % 3 and row is i / 3. Example: i = 4 gives x = _cardW + 8, y = 56.
            c.Root = Ui.TL(_list.Content, "s" + i, (i % Cols) * (_cardW + Gap), (i / Cols) * Step, _cardW, CardH);
            Ui.Skinned(c.Root, Skin.Sliced(50, Styles.SkillRow), Styles.SkillRow.Pad);
            // The lambda captures the card, not a skill, so the tooltip reads whatever skill the
            // card holds at hover time.
            BridgeTips.Bind(Kit.Clicks(c.Root), c.Root, () => Hint(c));

            RectTransform holder = Ui.Place(Ui.Node(c.Root, "c"), 0f, 0.5f, 9f, 0f, 34f, 34f);
            // The ring is the icon size plus the skin's padding on both sides.
            float ring = 34f + Styles.SkillIcon.Pad * 2f;
            Ui.Img(holder, Skin.Circle(34, Styles.SkillIcon, -1), Color.white).rectTransform.sizeDelta = new Vector2(ring, ring);
            c.Icon = Ui.Icon(holder, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 22f);
            c.Icon.preserveAspect = true;

            TextStyle next = TextStyles.SkillNext;
            c.Name = Ui.Label(c.Root, "n", NameStyle, 0f, TextX, 8f + NameStyle.Baseline(1.2f), _barW - 34f, TextAlignmentOptions.TopLeft);
            Kit.OneLine(c.Name);
            // Offsets the smaller label so its baseline lines up with the bottom of the name's
            // line box.
            c.Next = Ui.Label(c.Root, "x", next, 0f, TextX, 8f + (NameStyle.Size * 1.2f - next.Size * 1.3f) + next.Baseline(1.3f), _barW, TextAlignmentOptions.TopRight);

            RectTransform track = Ui.TL(c.Root, "bar", TextX, 8f + NameStyle.Size * 1.2f + 6f, _barW, 6f);
            Ui.Img(Ui.Stretch(track, "t", 0f), Skin.Sliced(8, Styles.WeightTrack), Color.white).type = Image.Type.Sliced;
            // The fill starts with zero width, inset 1 unit inside the track; Tick sets its width.
            c.Fill = Ui.TL(track, "f", 1f, 1f, 0f, 4f);
            Ui.Fill(c.Fill, 2f, Palette.Hex(0xC99A2A, 1f), Palette.Gold);

            c.Level = Ui.Label(c.Root, "l", LevelStyle, 1f, -10f, (CardH - LevelStyle.Size) * 0.5f - 3f + LevelStyle.Baseline(1f), LevelW, TextAlignmentOptions.TopRight);
            c.Bonus = Ui.Label(c.Root, "b", TextStyles.PickupAmount, 1f, -10f, 38f, LevelW, TextAlignmentOptions.TopRight);

            _cards.Add(c);
            return c;
        }

        private static Tip Hint(Card c)
        {
            // Null until Tick first assigns a skill to this card.
            if (c.Skill == null) return null;
            string desc = Mods.Runeforging.IsSkill(c.Skill.m_info.m_skill)
                ? Mods.Runeforging.SkillDesc()
                : Localization.instance.Localize(c.Skill.m_info.m_description);
            if (Mods.Pov.On && Mods.Pov.SkillsFrozen) desc += "\n\n" + Loc.PovSkillsFrozen;
            return BridgeTips.Text(c.Tip, c.Name.text, desc);
        }

        /// <summary>
        /// Holds a card's view references, the skill it shows, and the last key written (-1 forces
        /// a rewrite).
        /// </summary>
        private sealed class Card
        {
            public RectTransform Root, Fill;
            public Image Icon;
            public TextMeshProUGUI Name, Next, Level, Bonus;
            public Skills.Skill Skill;
            public int Last = -1;
            public readonly Tip Tip = new Tip();
        }
    }
}

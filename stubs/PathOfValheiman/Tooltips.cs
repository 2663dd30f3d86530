// Stand-in for Path of Valheiman: its item model and what its item tooltip reads from it. PoV keeps
// an item's own data in the item's custom data: "pov.rarity" (a rarity's name), "pov.stats",
// "pov.implicits" and "pov.affixes" (one «name|value» a line; a stat named by a game token keeps it
// as its token), "pov.tags" (comma list) and "pov.corrupted". ItemTooltip.Build turns that data
// into the tooltip model, the wiki host shows a term's article, TermSense marks a label's links,
// and the Legendary frame glow is a child image.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public enum ItemRarity { Normal, Magic, Rare, Legendary }

    public enum Stat { AdditionalProjectiles, CritDamage, QuickSwap }

    public enum WeaponKind { None, Bow, Crossbow, Melee }

    /// <summary>An item's rarity, and each rarity's colours.</summary>
    public static class Rarity
    {
        public struct Look
        {
            public Color Name;
        }

        static readonly Color[] Names = { new Color(0.9f, 0.9f, 0.9f), new Color(0.47f, 0.78f, 0.96f), new Color(0.98f, 0.86f, 0.36f), new Color(1f, 0.5f, 0.1f) };

        public static ItemRarity Of(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue("pov.rarity", out string r) && Enum.TryParse(r, out ItemRarity rarity) ? rarity : ItemRarity.Normal;

        public static Look Of(ItemRarity rarity) => new Look { Name = Names[(int)rarity] };
    }

    /// <summary>Stats by kind, as PoV sums them.</summary>
    public sealed class StatSet
    {
        readonly Dictionary<Stat, float> _values = new Dictionary<Stat, float>();
        public float this[Stat stat] { get => _values.TryGetValue(stat, out float v) ? v : 0f; set => _values[stat] = value; }
    }

    public static class StatText
    {
        public static string ShortName(Stat stat) => stat == Stat.CritDamage ? "Crit damage" : "Projectiles";
    }

    public static class Discrete
    {
        public static int Count(float value) => Mathf.FloorToInt(value);
    }

    public static class WeaponAffixes
    {
        public struct Affixes
        {
            public WeaponKind Kind;
        }

        public static Affixes For(ItemDrop.ItemData item, bool worn, bool preview, Player player) =>
            new Affixes { Kind = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? WeaponKind.Bow : WeaponKind.Melee };
    }

    public static class ProjectileMods
    {
        public static bool IsProjectileAttack(Attack attack) => attack.m_attackProjectile;
        public static float AdditionalFlat(WeaponKind weapon, StatSet stats, Player player) => stats[Stat.AdditionalProjectiles];
        public static float AdditionalChance(WeaponKind weapon, StatSet stats, Player player) => stats[Stat.AdditionalProjectiles] % 1f;
    }

    public static class Preview
    {
        /// <summary>The crit chance and multiplier (1.5 plus the crit damage stat, in percent) of the item with these stats.</summary>
        public static void Crit(ItemDrop.ItemData item, StatSet stats, out float chance, out float multiplier, Player player)
        {
            chance = 0.05f;
            multiplier = 1.5f + stats[Stat.CritDamage] / 100f;
        }
    }
}

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        public class Core { public string Token, Label, Value, Second; public bool SecondBad; }
        public class Row { public string Token, Label, Value; public Color Tone; }
        public class Section { public string Title; public List<Row> Rows = new List<Row>(); }
        public class Affix { public string Name, Effect; public bool Modified, Warn, PlainEffect, Reflected; public object Source; }

        public class Model
        {
            public string Kind, Total, Bonus, Range, Tags, UseHint, Inactive;
            public bool BonusBad, Corrupted, Legacy, Reflected;
            public List<Core> Types = new List<Core>(), Main = new List<Core>(), Usage = new List<Core>(), Facts = new List<Core>(), Meta = new List<Core>();
            public Core Right;
            public List<Section> Sections = new List<Section>();
            public List<Affix> Implicits = new List<Affix>(), Affixes = new List<Affix>();
            public List<string> AttackTags = new List<string>(), Unknown = new List<string>();
        }

        /// <summary>The worn items that an item would replace.</summary>
        public static class Compare
        {
            public static List<ItemDrop.ItemData> Worn(Player player, ItemDrop.ItemData item) =>
                player.GetInventory().GetAllItems().Where(i => i.m_equipped && i != item && i.m_shared.m_itemType == item.m_shared.m_itemType).ToList();
        }

        /// <summary>Build gives the detailed model (attack tags too) while this is set.</summary>
        public static bool probeDetails;
        public static IWikiHost wiki = new WikiTip();

        public static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        static IEnumerable<string[]> Lines(ItemDrop.ItemData item, string key) =>
            item.m_customData.TryGetValue(key, out string data) ? data.Split('\n').Select(l => l.Split('|')) : Enumerable.Empty<string[]>();

        static string Second(string[] cut) => cut.Length > 1 ? cut[1] : "";

        /// <summary>The tooltip model of the item from its PoV data.</summary>
        public static Model Build(ItemDrop.ItemData item)
        {
            var m = new Model { Kind = Rarity.Of(item) + "  ·  Tier " + item.m_quality, Corrupted = item.m_customData.ContainsKey("pov.corrupted") };
            foreach (string[] s in Lines(item, "pov.stats"))
                m.Main.Add(new Core { Token = s[0].StartsWith("$") ? s[0] : "pov_" + s[0].ToLowerInvariant().Replace(' ', '_'), Label = s[0], Value = Second(s) });
            foreach (string[] s in Lines(item, "pov.implicits")) m.Implicits.Add(new Affix { Name = s[0], Effect = Second(s) });
            foreach (string[] s in Lines(item, "pov.affixes")) m.Affixes.Add(new Affix { Name = s[0], Effect = Second(s), Source = s[0] });
            if (probeDetails && item.m_customData.TryGetValue("pov.tags", out string tags)) m.AttackTags.AddRange(tags.Split(','));
            return m;
        }

        public static Color TintOf(string token) => token switch
        {
            "$inventory_fire" => new Color(1f, 0.45f, 0.2f),
            "$inventory_frost" => new Color(0.55f, 0.8f, 1f),
            "$inventory_lightning" => new Color(0.95f, 0.9f, 0.4f),
            "$inventory_poison" => new Color(0.5f, 0.85f, 0.3f),
            _ => new Color(0.75f, 0.6f, 1f)
        };

        /// <summary>The stats the local player would have with the item worn: the character's, and the item's own stats.</summary>
        public static StatSet AsIfWorn(ItemDrop.ItemData item)
        {
            var set = new StatSet();
            Character c = Character.Of(Player.m_localPlayer);
            foreach (Stat s in Enum.GetValues(typeof(Stat))) set[s] = c.Get(s.ToString());
            foreach (string[] s in Lines(item, "pov.stats"))
                if (Enum.TryParse(s[0].Replace(" ", ""), true, out Stat stat) && float.TryParse(Second(s).TrimStart('+').TrimEnd('%'), out float v)) set[stat] += v;
            return set;
        }

        /// <summary>The text with its numbers in the colour.</summary>
        public static string PaintNumbers(string text, Color colour) =>
            Regex.Replace(text, @"[+\-]?\d+(\.\d+)?%?", n => "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + n.Value + "</color>");
    }

    /// <summary>Shows a wiki term's article.</summary>
    public interface IWikiHost
    {
        void ShowWikiTip(string key, Vector2 screenPos);
        void HideWikiTip();
    }

    /// <summary>PoV's wiki: terms by key, filled from its data.</summary>
    public static class Wiki
    {
        public sealed class Term { public string Shown, Text; }

        public static readonly Dictionary<string, Term> Terms = new Dictionary<string, Term>();
        public static Term Find(string key) => key != null && Terms.TryGetValue(key, out Term t) ? t : null;
        public static string Article(Term term) => term.Text;
    }

    /// <summary>PoV's wiki page beside its tooltip: a panel on a canvas of its own.</summary>
    sealed class WikiTip : IWikiHost
    {
        RectTransform panel;
        TMP_Text _title, _text;

        public void ShowWikiTip(string key, Vector2 screenPos)
        {
            Wiki.Term term = Wiki.Find(key);
            if (term != null) Plain(term.Shown, Wiki.Article(term), screenPos);
        }

        void Plain(string title, string text, Vector2 screenPos)
        {
            if (!panel)
            {
                var canvas = new GameObject("PoV Wiki", typeof(RectTransform)).AddComponent<Canvas>();
                panel = Parts.Make(canvas.transform, "page");
                _title = Parts.Text(panel, "title", null);
                _text = Parts.Text(panel, "text", null);
            }
            _title.text = title;
            _text.text = text;
            panel.position = screenPos;
            panel.gameObject.SetActive(true);
        }

        public void HideWikiTip()
        {
            if (panel) panel.gameObject.SetActive(false);
        }
    }

    /// <summary>Makes a label's links live: underlined, and the pointer on a link shows its wiki page.</summary>
    public sealed class TermSense : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        static readonly Regex Links = new Regex("<link=\"?([^\">]+)\"?>(.*?)</link>");
        TMP_Text _label;
        IWikiHost _host;

        public static TermSense Attach(TMP_Text label, IWikiHost host)
        {
            TermSense sense = label.GetComponent<TermSense>() ?? label.gameObject.AddComponent<TermSense>();
            sense._label = label;
            sense._host = host;
            label.raycastTarget = true;
            return sense;
        }

        /// <summary>One underline under each link of the label.</summary>
        public void Underline()
        {
            foreach (Match _ in Links.Matches(_label.text)) Parts.Make(transform, "Underline").gameObject.AddComponent<Image>().color = _label.color;
        }

        /// <summary>The link under the pointer: the one at the pointer's share of the label's width, in visible characters.</summary>
        string LinkAt(Vector2 screenPos)
        {
            RectTransform rt = _label.rectTransform;
            Vector3 local = rt.InverseTransformPoint(screenPos);
            string plain = Regex.Replace(_label.text, "<[^<>]*>", "");
            int at = Mathf.FloorToInt(Mathf.Clamp01((local.x - rt.rect.xMin) / rt.rect.width) * plain.Length);
            int seen = 0;
            foreach (string piece in Regex.Split(_label.text, "(<link=[^>]*>.*?</link>)"))
            {
                Match link = Links.Match(piece);
                int length = Regex.Replace(piece, "<[^<>]*>", "").Length;
                if (link.Success && at >= seen && at < seen + length) return link.Groups[1].Value;
                seen += length;
            }
            return null;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            string key = LinkAt(e.position);
            if (key != null) _host.ShowWikiTip(key, e.position);
        }

        public void OnPointerExit(PointerEventData e) => _host.HideWikiTip();
    }

    /// <summary>The light along a Legendary frame: an image over the frame, in the rarity's colour.</summary>
    public static class LegendaryFrameGlow
    {
        public static void Attach(Transform frame, Vector2 at, Vector2 size, float fontSize, Color colour)
        {
            RectTransform glow = Parts.Make(frame, "LegendaryFrameGlow");
            glow.anchoredPosition = at;
            glow.sizeDelta = size;
            glow.gameObject.AddComponent<Image>().color = colour;
        }
    }
}

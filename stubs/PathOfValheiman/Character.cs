// Stand-in for Path of Valheiman: the player's character (level and stats), its words, its features,
// and the character sheet panel that shows the stats: name, level, attribute chips, vital, defence
// and resistance tiles, and four tabs of entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace Valheiman.Api
{
    /// <summary>What this PoV build has.</summary>
    public static class Pov
    {
        static readonly HashSet<string> Features = new HashSet<string> { "gems", "lootfilter", "charsheet", "ballistas" };
        public static bool Has(string feature) => Features.Contains(feature);
    }

    /// <summary>PoV's words by key; a key it has no word for gives the caller's own.</summary>
    public static class Texts
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        public static string Get(string key, string fallback) => key != null && Words.TryGetValue(key, out string w) ? w : fallback;
    }

    /// <summary>Where PoV's equipment is hosted: another UI's name, or null for PoV's own sheet.</summary>
    public static class Equipment
    {
        public static string HostedBy => Adapters.EquipmentHost.Name;
    }
}

namespace Valheiman.Api.Adapters
{
    /// <summary>The UI that has taken over PoV's equipment sheet, by name.</summary>
    public static class EquipmentHost
    {
        public static string Name { get; set; }
    }
}

namespace PassiveTree
{
    /// <summary>A player's PoV character: a level and named stats.</summary>
    public sealed class Character
    {
        static readonly Dictionary<long, Character> All = new Dictionary<long, Character>();

        public int Level = 1;
        public readonly Dictionary<string, float> Stats = new Dictionary<string, float>();

        public static Character Of(Player player)
        {
            long id = player ? player.GetPlayerID() : 0;
            if (!All.TryGetValue(id, out Character c)) All[id] = c = new Character();
            return c;
        }

        public float Get(string stat) => Stats.TryGetValue(stat, out float v) ? v : 0f;
    }
}

namespace PassiveTree.UI
{
    /// <summary>How PoV's panels make their pieces.</summary>
    internal static class Parts
    {
        internal static RectTransform Make(Transform parent, string name)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        internal static TMP_Text Text(Transform parent, string name, TMP_FontAsset font)
        {
            var t = Make(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            return t;
        }
    }

    /// <summary>PoV's character sheet, drawn into the box it is handed.</summary>
    public class CharacterSheet
    {
        public class StatHover { public Func<string> Text; }

        public class AttrChip
        {
            public TMP_Text value, label;
            public Image icon;
            public StatHover click;
        }

        public class Tile
        {
            public TMP_Text value, label, sub;
            public Image icon;
            public StatHover click;
            public bool Live;
        }

        public class Entry
        {
            public bool Header;
            public string Label, Value, Meaning;
            public string[] Sources;
            public string Row;
        }

        static readonly string[] Attributes = { "Strength", "Dexterity", "Intelligence" };
        static readonly string[] Vitals = { "Life", "Stamina", "Eitr" };
        static readonly string[] Defences = { "Armour", "Evasion", "Block" };
        static readonly string[] Resists = { "Fire", "Cold", "Lightning", "Poison" };
        /// <summary>The four tabs: damage, defence, minions and constructs, other; a heading, then its stats.</summary>
        static readonly string[][] Tabs =
        {
            new[] { "Attack", "Physical damage", "Elemental damage", "Critical chance" },
            new[] { "Mitigation", "Armour", "Block chance", "Life regeneration" },
            new[] { "Minions", "Minions", "Minion damage" },
            new[] { "Movement", "Movement speed", "Carry weight" }
        };

        readonly InventoryGui gui;
        readonly RectTransform root;
        TMP_Text nameText, levelText;
        readonly List<AttrChip> attrs = new List<AttrChip>();
        readonly List<Tile> vitals = new List<Tile>(), defences = new List<Tile>(), resists = new List<Tile>();
        readonly Dictionary<int, List<Entry>> lists = new Dictionary<int, List<Entry>>();

        public CharacterSheet(InventoryGui gui, RectTransform host, TMP_FontAsset font)
        {
            this.gui = gui;
            root = Make(host, "charsheet");
            nameText = Text(root, "name", font);
            levelText = Text(root, "level", font);
            foreach (string a in Attributes) attrs.Add(new AttrChip { value = Text(root, a, font), label = Text(root, a + " label", font), icon = Make(root, a + " icon").gameObject.AddComponent<Image>(), click = new StatHover() });
            Tiles(vitals, Vitals, font);
            Tiles(defences, Defences, font);
            Tiles(resists, Resists, font);
        }

        void Tiles(List<Tile> into, string[] names, TMP_FontAsset font)
        {
            foreach (string n in names)
                into.Add(new Tile { value = Text(root, n, font), label = Text(root, n + " label", font), sub = Text(root, n + " sub", font), icon = Make(root, n + " icon").gameObject.AddComponent<Image>(), click = new StatHover() });
        }

        static string Number(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        public void Show(bool on) => root.gameObject.SetActive(on);

        public void Fit(Vector2 min, Vector2 size) => root.sizeDelta = size;

        /// <summary>Reads the player's character into the sheet.</summary>
        public void Tick(Player player)
        {
            if (!player) return;
            Character c = Character.Of(player);
            nameText.text = player.GetPlayerName();
            levelText.text = "Level " + c.Level;
            for (int i = 0; i < attrs.Count; i++)
            {
                string n = Attributes[i];
                attrs[i].value.text = Number(c.Get(n));
                attrs[i].label.text = n;
                attrs[i].click.Text = () => n + " raises what it governs.";
            }
            Fill(vitals, Vitals, c, "", false);
            Fill(defences, Defences, c, "", false);
            Fill(resists, Resists, c, "%", true);
            lists.Clear();
            for (int tab = 0; tab < Tabs.Length; tab++)
            {
                var entries = new List<Entry> { new Entry { Header = true, Label = Tabs[tab][0] } };
                for (int i = 1; i < Tabs[tab].Length; i++)
                {
                    string n = Tabs[tab][i];
                    if (tab == 2 && c.Get("Minions") <= 0f) break;
                    entries.Add(new Entry { Label = n, Value = Number(c.Get(n)), Meaning = "Your " + n.ToLowerInvariant() + ".", Sources = new[] { "base" }, Row = n });
                }
                if (entries.Count > 1) lists[tab] = entries;
            }
        }

        static void Fill(List<Tile> tiles, string[] names, Character c, string unit, bool sub)
        {
            for (int i = 0; i < tiles.Count; i++)
            {
                string n = names[i];
                float v = c.Get(n);
                tiles[i].value.text = Number(v) + unit;
                tiles[i].label.text = n;
                tiles[i].sub.text = sub ? "max " + Number(75f + c.Get(n + " max")) + unit : "";
                tiles[i].Live = n != "Eitr" || v > 0f;
                tiles[i].click.Text = () => n + ": " + Number(c.Get(n)) + unit;
            }
        }

        /// <summary>How an entry's value is made up: its row and where it comes from.</summary>
        string Compose(string lead, string[] sources, string row) => lead + row + " from " + string.Join(", ", sources ?? new string[0]) + ".";

        public void Closed() { }
    }
}

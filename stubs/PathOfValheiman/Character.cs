// Stand-in for Path of Valheiman: the player's character (level and stats), its words, its features,
// and the character sheet panel that shows the stats: name, level, attribute chips, vital, defence
// and resistance tiles, and four tabs of entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

    /// <summary>The ballistas the player has built, and how many PoV's talents allow.</summary>
    public static class Ballistas
    {
        public static int Count => Player.m_localPlayer ? UnityEngine.Object.FindObjectsOfType<Piece>()
            .Count(p => p.name.StartsWith("PT_Ballista") && p.m_creator == Player.m_localPlayer.GetPlayerID()) : 0;
        public static int Limit => 1 + (Player.m_localPlayer ? (int)PassiveTree.Character.Of(Player.m_localPlayer).Get("Ballistas") : 0);
    }

    /// <summary>PoV's words by key; a key it has no word for gives the caller's own.</summary>
    public static class Texts
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        public static string Get(string key, string fallback) => key != null && Words.TryGetValue(key, out string w) ? w : fallback;
    }

    /// <summary>
    /// PoV's equipment: where it is hosted (another UI's name, or null for PoV's own sheet), and its
    /// cells, each at a place in the bag's extended rows, open or not yet, taking the items it fits.
    /// An item put in a cell is worn; a registered quiver is worn through its own mod.
    /// </summary>
    public static class Equipment
    {
        public sealed class CellDef
        {
            public string Id;
            public Vector2i At;
            public bool Open = true;
            public Func<ItemDrop.ItemData, bool> Takes;
        }

        static bool Is(ItemDrop.ItemData item, ItemDrop.ItemData.ItemType type, string word) =>
            item.m_shared.m_itemType == type && item.m_shared.m_name.Contains(word);

        static readonly Dictionary<string, CellDef> Cells = new Dictionary<string, CellDef>();

        static Equipment()
        {
            void Add(string id, int x, int y, Func<ItemDrop.ItemData, bool> takes, bool open = true) =>
                Cells[id] = new CellDef { Id = id, At = new Vector2i(x, y), Takes = takes, Open = open };
            Add("wisp", 0, 4, i => Is(i, ItemDrop.ItemData.ItemType.Utility, "wisp"));
            Add("wishbone", 1, 4, i => Is(i, ItemDrop.ItemData.ItemType.Utility, "wishbone"));
            for (int r = 1; r <= 6; r++) Add("ring" + r, r + 1, 4, i => Is(i, ItemDrop.ItemData.ItemType.Utility, "ring"), r <= 2);
            Add("quiver", 0, 5, PassiveTree.Quivers.Is);
            Add("belt.lantern", 1, 5, i => Is(i, ItemDrop.ItemData.ItemType.Torch, "lantern"));
        }

        public static string HostedBy => Adapters.EquipmentHost.Name;
        public static CellDef Cell(string id) => Cells.TryGetValue(id, out CellDef c) ? c : null;
        public static Vector2i GridPosition(Player p, string id) => Cells.TryGetValue(id, out CellDef c) ? c.At : new Vector2i(-1, -1);
        public static bool IsOpen(Player p, string id) => Cells.TryGetValue(id, out CellDef c) && c.Open;
        public static bool Accepts(string id, ItemDrop.ItemData item) => Cells.TryGetValue(id, out CellDef c) && item != null && c.Takes(item);

        /// <summary>Puts the item in the cell (the item there goes to the item's old place) and wears it.</summary>
        public static bool Put(Player p, string id, ItemDrop.ItemData item)
        {
            if (!Accepts(id, item) || !IsOpen(p, id)) return false;
            Inventory inv = p.GetInventory();
            Vector2i at = Cells[id].At;
            ItemDrop.ItemData there = inv.GetItemAt(at.x, at.y);
            if (there == item) return true;
            if (there != null) { p.UnequipItem(there, true); there.m_gridPos = item.m_gridPos; }
            if (inv.ContainsItem(item)) item.m_gridPos = at; else inv.AddItem(item, at);
            if (!PassiveTree.Gear.EquipmentApi.Equip(p, item)) p.EquipItem(item, true);
            return true;
        }

        /// <summary>Takes the cell's item off and back into the bag.</summary>
        public static bool TakeOut(Player p, string id)
        {
            Vector2i at = GridPosition(p, id);
            ItemDrop.ItemData item = at.x < 0 ? null : p.GetInventory().GetItemAt(at.x, at.y);
            if (item == null) return false;
            p.GetInventory().RemoveItem(item);
            bool back = p.GetInventory().AddItem(item);
            p.UnequipItem(item, true);
            return back;
        }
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

        /// <summary>A station cell's click: a left click puts the held item in the empty cell, a right click (or one to the bag) gives its item back.</summary>
        internal static void PutOrTake(Inventory inv, Vector2i pos, UnityEngine.EventSystems.PointerEventData.InputButton button, bool toBag)
        {
            ItemDrop.ItemData held = (ItemDrop.ItemData)typeof(InventoryGui).GetField("m_dragItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(InventoryGui.instance);
            ItemDrop.ItemData there = inv.GetItemAt(pos.x, pos.y);
            if (held != null && there == null && button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && !toBag)
            {
                Player.m_localPlayer.GetInventory().RemoveItem(held);
                inv.AddItem(held, pos);
                InventoryGui.instance.SetupDragItem(null, null, 1);
            }
            else if (there != null && (toBag || button == UnityEngine.EventSystems.PointerEventData.InputButton.Right))
            {
                inv.RemoveItem(there);
                Player.m_localPlayer.GetInventory().AddItem(there);
            }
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

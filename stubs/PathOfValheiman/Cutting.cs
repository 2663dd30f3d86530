// Stand-in for Path of Valheiman: its gem catalog and gem items, cutting a stone into a gem (PoV's
// own cutting window, which fills itself when an uncut stone is used), raising a gem's rank, which
// gems' looks are hidden, and the player's gem state. A gem item keeps its kind and rank in its
// custom data ("pov.gem", "pov.rank"); an uncut stone has "pov.uncut" and "pov.rank".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using static PassiveTree.UI.Parts;

namespace PassiveTree.Gems
{
    /// <summary>One kind of gem.</summary>
    public sealed class GemDef
    {
        public string Id, Name, Role = "", Tags = "", Text = "";
        /// <summary>The uncut stone (its item name) that is cut into this gem.</summary>
        public string Stone;
        /// <summary>The gem it supports (its id), or null.</summary>
        public string For;
        public Color Colour = Color.white;
        public GemCutWindow.Cat Cat = GemCutWindow.Cat.Attack;
        /// <summary>The character level that cutting it needs.</summary>
        public int Level;
        /// <summary>An aura, whose looks can be hidden.</summary>
        public bool Aura;
        public bool Hidden;
        /// <summary>The item kinds it fits on the hotbar; null: every kind.</summary>
        public ItemDrop.ItemData.ItemType[] Fits;
    }

    public sealed class GemInstance
    {
        public GemDef Def;
        public string Iid;
        public int Rank;
        public int Rev;
    }

    public static class GemCatalog
    {
        public static GemDef[] All = new GemDef[0];
        public static GemDef Find(string id) => All.FirstOrDefault(d => d.Id == id);
        public static string Name(GemDef def) => def.Name;
        public static string RoleLabel(GemDef def) => def.Role;
        public static Color Colour(GemDef def) => def.Colour;
        public static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }

    /// <summary>Gem items and what their custom data says.</summary>
    public static class GemItems
    {
        static int Int(ItemDrop.ItemData item, string key) => item.m_customData.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : 0;

        public static GemDef DefOf(ItemDrop.ItemData item) => item.m_customData.TryGetValue("pov.gem", out string id) ? GemCatalog.Find(id) : null;
        public static int RankOf(ItemDrop.ItemData item) => Int(item, "pov.rank");
        public static bool Opens(string uncut, GemDef def) => def.Stone == uncut;
        /// <summary>The gem level a stone's rank gives: five levels a rank.</summary>
        public static int LevelOfTier(GemDef def, int tier) => tier * 5;

        public static ItemDrop.ItemData ItemOf(GemInstance gem)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = gem.Def.Name, m_icons = new[] { GemArt.Cut(gem.Def) } } };
            item.m_customData["pov.gem"] = gem.Def.Id;
            item.m_customData["pov.rank"] = gem.Rank.ToString();
            return item;
        }
    }

    /// <summary>Each gem kind's cut picture.</summary>
    public static class GemArt
    {
        static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        public static Sprite Cut(GemDef def)
        {
            if (def == null) return null;
            if (!Made.TryGetValue(def.Id, out Sprite s))
            {
                Made[def.Id] = s = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                s.name = def.Id;
            }
            return s;
        }

        public static Sprite Cut(GemInstance gem) => Cut(gem?.Def);
    }

    /// <summary>Cutting stones into gems, and raising gems with stones.</summary>
    public static class GemCut
    {
        public sealed class Raisable
        {
            public ItemDrop.ItemData Item;
            public string Cell;
            public GemDef Def;
            public int Rank;
        }

        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>Why the gem cannot be cut now (the character's level is too low), or null.</summary>
        public static string WhyNot(GemDef def) =>
            Character.Of(Player.m_localPlayer).Level < def.Level ? "Needs character level " + def.Level : null;

        /// <summary>Cuts the stone into the gem: the stone goes, the gem of the stone's rank is in the bag. Null, or why not.</summary>
        public static string Cut(ItemDrop.ItemData blank, GemDef def)
        {
            string why = WhyNot(def) ?? (Bag.GetAllItems().Contains(blank) ? null : "The stone is not in the bag");
            if (why != null) return why;
            Bag.RemoveItem(blank, 1);
            Bag.AddItem(GemItems.ItemOf(new GemInstance { Def = def, Iid = Guid.NewGuid().ToString("N"), Rank = GemItems.RankOf(blank), Rev = 2 }));
            return null;
        }

        /// <summary>The bag's gems of this stone below its rank.</summary>
        public static List<Raisable> RaisableFor(string uncut, int rank) =>
            Bag.GetAllItems().Select(i => (Item: i, Def: GemItems.DefOf(i))).Where(g => g.Def != null && GemItems.Opens(uncut, g.Def) && GemItems.RankOf(g.Item) < rank)
                .Select(g => new Raisable { Item = g.Item, Def = g.Def, Rank = GemItems.RankOf(g.Item) }).ToList();

        /// <summary>Raises the gem by one rank with the stone, which goes. Null, or why not.</summary>
        public static string Raise(ItemDrop.ItemData blank, Raisable raise)
        {
            if (!Bag.GetAllItems().Contains(blank)) return "The stone is not in the bag";
            Bag.RemoveItem(blank, 1);
            raise.Item.m_customData["pov.rank"] = (raise.Rank + 1).ToString();
            return null;
        }
    }

    /// <summary>The player's gems: a count of board changes, and the board's gems by hex.</summary>
    public static class GemPlayer
    {
        public sealed class Board
        {
            readonly SkillBoard _board;
            internal Board(SkillBoard board) { _board = board; }
            public GemInstance At(string cell) =>
                _board.Gems.TryGetValue(cell, out ItemDrop.ItemData item) && GemItems.DefOf(item) is GemDef def ? new GemInstance { Def = def, Iid = cell, Rank = GemItems.RankOf(item) } : null;
        }

        public static int Changes;
        public static Board State => new Board(SkillBoard.Of(Player.m_localPlayer));
    }

    /// <summary>Which gems' looks (an aura's particles, light and glow) are hidden.</summary>
    public static class GemLooks
    {
        static readonly HashSet<string> Hidden = new HashSet<string>();

        /// <summary>The board's gems, auras first, each kind once.</summary>
        public static List<GemDef> OnBoard() =>
            SkillBoard.Of(Player.m_localPlayer).Gems.Values.Select(GemItems.DefOf).Where(d => d != null).Distinct().OrderBy(d => !d.Aura).ToList();
        public static bool IsHidden(string id) => Hidden.Contains(id);
        public static void SetHidden(string id, bool hidden) { if (hidden) Hidden.Add(id); else Hidden.Remove(id); }
        public static bool HasOptions(GemDef def) => def.Aura;
    }

    /// <summary>
    /// PoV's own cutting window: the gems a stone opens, by category, searched, in sections for
    /// the board's gems they support; choose one, then Cut.
    /// </summary>
    public class GemCutWindow : MonoBehaviour
    {
        public enum Cat { Suitable, All, Attack, Spell, Aura, Support }

        public sealed class Entry { public GameObject Go; public string Why; }
        public sealed class Cut { public GemDef Def; public Entry E; public int Section; }
        public sealed class CatRow { public Cat C; public int Count; }
        public sealed class Section { public GemDef Target; }

        static GemCutWindow inst;
        ItemDrop.ItemData blank;
        GameObject root;
        RectTransform list, cutButton;
        readonly List<Entry> entries = new List<Entry>();
        readonly List<Cut> cuts = new List<Cut>();
        Cut chosen;
        readonly List<CatRow> catRows = new List<CatRow>();
        readonly List<Section> sections = new List<Section>();
        Cat cat = Cat.All;
        bool lockedShown = true;
        string query = "";
        int escFrame = -1;

        public static bool IsOpen => inst && inst.root.activeSelf;
        /// <summary>The uncut stone the open window cuts, by item name.</summary>
        public static string OpenFor => IsOpen ? inst.blank.m_shared.m_name : null;
        public static RectTransform ListBox => inst ? inst.list : null;
        public static RectTransform CutButtonRect => inst ? inst.cutButton : null;

        void Awake()
        {
            root = new GameObject("PoV gem cutting", typeof(RectTransform));
            root.AddComponent<Canvas>();
            list = Make(root.transform, "list");
            cutButton = Make(root.transform, "cut");
            root.SetActive(false);
        }

        /// <summary>Escape closes the window, except in the frame a search box took it.</summary>
        void Update()
        {
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape) && escFrame != Time.frameCount) Close();
        }

        public static void Open(ItemDrop.ItemData stone)
        {
            if (!inst) inst = new GameObject("GemCutWindow").AddComponent<GemCutWindow>();
            inst.blank = stone;
            inst.root.SetActive(true);
            inst.Fill(stone.m_shared.m_name);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            inst.root.SetActive(false);
            inst.chosen = null;
        }

        /// <summary>Fills the window with the gems the stone opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Fill(string uncut)
        {
            foreach (Transform row in list) Destroy(row.gameObject);
            entries.Clear();
            cuts.Clear();
            sections.Clear();
            chosen = null;
            List<GemDef> board = GemLooks.OnBoard();
            foreach (GemDef def in GemCatalog.All.Where(d => !d.Hidden && GemItems.Opens(uncut, d)))
            {
                var e = new Entry { Go = Make(list, def.Id).gameObject, Why = GemCut.WhyNot(def) };
                entries.Add(e);
                int section = def.For == null ? -1 : sections.FindIndex(s => s.Target.Id == def.For);
                if (def.For != null && section < 0 && board.Find(b => b.Id == def.For) is GemDef target)
                {
                    section = sections.Count;
                    sections.Add(new Section { Target = target });
                }
                cuts.Add(new Cut { Def = def, E = e, Section = section });
            }
            ApplyFilter();
        }

        /// <summary>Shows the entries of the category that match the search (locked ones only while they are shown), and counts each category.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ApplyFilter()
        {
            string[] words = Words(query);
            int rank = GemItems.RankOf(blank);
            catRows.Clear();
            foreach (Cat c in Enum.GetValues(typeof(Cat)))
                catRows.Add(new CatRow { C = c, Count = cuts.Count(x => In(x.Def, c) && Matches(HayOf(x.Def, rank), words)) });
            foreach (Cut x in cuts)
                x.E.Go.SetActive(In(x.Def, cat) && Matches(HayOf(x.Def, rank), words) && (lockedShown || x.E.Why == null));
        }

        void Choose(Cut cut) => chosen = cut;
        void Pick(Cat c) { cat = c; ApplyFilter(); }
        void OnTyped(string text) { query = text; ApplyFilter(); }

        public static string CatName(Cat c) => c.ToString();

        /// <summary>Suitable: cuttable now, and supporting nothing or a gem on the board.</summary>
        public static bool In(GemDef def, Cat c) =>
            c == Cat.All || (c == Cat.Suitable ? GemCut.WhyNot(def) == null && (def.For == null || GemLooks.OnBoard().Exists(b => b.Id == def.For)) : def.Cat == c);

        public static string HayOf(GemDef def, int rank) => (def.Name + " " + def.Tags + " " + def.Text + " " + def.Cat).ToLowerInvariant();
        public static string[] Words(string text) => (text ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        public static bool Matches(string hay, string[] words) => words.All(hay.Contains);
    }
}

// Stand-in for Path of Valheiman: its work at crafting stations. Salvage (an item made at the
// station taken back into part of its materials) and, at the Runecarver, Disenchant (an item of
// magic rarity or better turned into dust); Enchant at the Runecarver (a catalog of enchantments
// by item kind, each with tiers that the player has unlocked, paid in dust, written into the
// item's custom data "pt.enchant"). PoV puts its own Salvage and Enchant tab buttons on the game's
// crafting panel.
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree
{
    /// <summary>PoV's words by key.</summary>
    public static class L
    {
        public static string Id(string key, string fallback) => Valheiman.Api.Texts.Get(key, fallback);
    }

    public static class RuneCarverTable
    {
        public static bool Is(CraftingStation station) => station && station.m_name == "$piece_runecarver";
    }

    /// <summary>Salvage and Disenchant: its tab on the game's crafting panel, and the work.</summary>
    public static class CraftSalvage
    {
        static Button tab;
        static bool salvaging;
        static Recipe _disenchant;

        /// <summary>Equipment can be salvaged.</summary>
        static bool Allowed(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or
            ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
            ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder => true,
            _ => false
        };

        /// <summary>The recipe that makes the item.</summary>
        static Recipe RecipeOf(ItemDrop.ItemData item) =>
            ObjectDB.instance ? ObjectDB.instance.m_recipes.Find(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) : null;

        /// <summary>The recipe a disenchant is listed under: the item's own, or PoV's disenchanting.</summary>
        static Recipe ListRecipe(ItemDrop.ItemData item) => RecipeOf(item) ?? (_disenchant ? _disenchant : _disenchant = new Recipe { name = "PT_Disenchant" });

        static bool AtStation(Player player, Recipe recipe)
        {
            CraftingStation at = player.GetCurrentCraftingStation();
            return !recipe.m_craftingStation || at && at.m_name == recipe.m_craftingStation.m_name;
        }

        /// <summary>Worn, or on the hotbar (the bag's top row).</summary>
        static bool InUse(Player player, ItemDrop.ItemData item) => item.m_equipped || item.m_gridPos.y == 0;

        /// <summary>Half of each material back, and a chance at one more of an odd amount.</summary>
        static List<(ItemDrop drop, int count, int chance)> Returns(ItemDrop.ItemData item, Recipe recipe) =>
            recipe.m_resources.Select(r => (r.m_resItem, r.m_amount / 2, r.m_amount % 2 == 1 ? 1 : 0)).ToList();

        public static float ReturnChance(string prefab) => 0.5f;

        static bool Salvage(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            Recipe recipe = RecipeOf(item);
            if (!recipe || !inventory.ContainsItem(item)) return false;
            inventory.RemoveItem(item);
            foreach (var (drop, count, _) in Returns(item, recipe)) Give(inventory, drop, count);
            return true;
        }

        static bool Disenchant(Player player, ItemDrop.ItemData item)
        {
            Inventory bag = player.GetInventory();
            if (!Loot.Disenchant.Can(item) || !bag.ContainsItem(item)) return false;
            Loot.Disenchant.Returns(item, out string dust, out int amount, out int total);
            bag.RemoveItem(item);
            Give(bag, Drop(dust), amount);
            Give(bag, Drop("PT_DivineAzuriteDust"), total);
            return true;
        }

        internal static ItemDrop Drop(string prefab) => ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();

        static void Give(Inventory bag, ItemDrop drop, int count)
        {
            if (!drop || count <= 0) return;
            ItemDrop.ItemData made = drop.m_itemData.Clone();
            made.m_stack = count;
            bag.AddItem(made);
        }

        /// <summary>The craft timer's step, so that the work takes <paramref name="duration"/> seconds.</summary>
        static float StepFor(InventoryGui gui, Player player, float dt, float duration) => dt * gui.m_craftDuration / duration;

        /// <summary>PoV's tab on the game's crafting panel, at every station with a craft tab; pressed, salvaging starts.</summary>
        internal static void Tab(InventoryGui gui, CraftingStation station)
        {
            if (!tab)
            {
                tab = TabButton(gui, "PT_SalvageTab", RuneCarverTable.Is(station) ? "Disenchant" : "Salvage");
                tab.onClick.AddListener(() => { salvaging = true; tab.interactable = false; });
            }
            if (!station) salvaging = false;
            if (tab.gameObject.activeSelf != (station && station.m_hasCraftTab)) tab.gameObject.SetActive(station && station.m_hasCraftTab);
        }

        internal static Button TabButton(InventoryGui gui, string name, string word)
        {
            RectTransform rt = Make(gui.m_crafting, name);
            Text(rt, "text", null).text = word;
            return rt.gameObject.AddComponent<Button>();
        }
    }
}

namespace PassiveTree.Loot
{
    public static class Disenchant
    {
        public static bool Can(ItemDrop.ItemData item) => Rarity.Of(item) >= ItemRarity.Magic;

        /// <summary>Dust by rarity, and one divine dust for a Legendary.</summary>
        public static void Returns(ItemDrop.ItemData item, out string dust, out int amount, out int total)
        {
            ItemRarity rarity = Rarity.Of(item);
            dust = "PT_AzuriteDust";
            amount = (int)rarity * 2;
            total = rarity == ItemRarity.Legendary ? 1 : 0;
        }
    }

    /// <summary>What sits in an item's sockets (custom data "pov.sockets", comma list; empty sockets blank).</summary>
    public static partial class ItemSockets
    {
        public static IEnumerable<string> Contents(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue("pov.sockets", out string s) ? s.Split(',') : Enumerable.Empty<string>();
    }
}

namespace PassiveTree.RunicCraft
{
    public static class EnchantLoot
    {
        public static string RowName(Enchants.Row row) => row.Name;
    }

    /// <summary>PoV's enchantments: the kinds of item (tabs), and each enchantment's tiers and costs.</summary>
    public static class Enchants
    {
        public sealed class Tab { public string Id, Name; public ItemDrop.ItemData.ItemType[] Kinds = new ItemDrop.ItemData.ItemType[0]; }
        public sealed class Theme { public Color Color = Color.white; }
        public sealed class Row
        {
            public string Id, Name;
            /// <summary>0 a prefix, 1 a suffix.</summary>
            public int Place;
            public object Boss;
            public Theme Theme;
            public Tab Tab;
            /// <summary>Each tier's roll range, null where the enchantment has no such tier.</summary>
            public string[] Tiers = new string[6];
        }

        public static readonly List<Tab> Tabs = new List<Tab>();
        public static readonly List<Row> Rows = new List<Row>();
        public static readonly List<Theme> Themes = new List<Theme>();
        public static readonly string[] Labels = { "T1", "T2", "T3", "T4", "T5", "T6" };
        public static int RemoveCost = 5;

        public static Tab TabOf(ItemDrop.ItemData item) => item == null ? null : Tabs.Find(t => t.Kinds.Contains(item.m_shared.m_itemType));
        public static string TabName(Tab tab) => tab.Name;
        public static bool OnTab(Row row, Tab tab, ItemDrop.ItemData target) => row.Tab == tab;
        public static bool Fits(Row row, ItemDrop.ItemData target) => row.Tab.Kinds.Contains(target.m_shared.m_itemType);

        /// <summary>How many tiers of the enchantment the player has unlocked (custom data "pt.enchants": «id:tiers» comma list).</summary>
        static int Unlocked(Player p, Row row)
        {
            if (!p.m_customData.TryGetValue("pt.enchants", out string all)) return 0;
            foreach (string one in all.Split(','))
            {
                string[] cut = one.Split(':');
                if (cut[0] == row.Id && cut.Length > 1 && int.TryParse(cut[1], out int n)) return n;
            }
            return 0;
        }

        public static bool Open(Player p, Row row, int tier) => row.Tiers[tier] != null && tier < Unlocked(p, row);
        public static bool AnyOpen(Player p, Row row) => Enumerable.Range(0, 6).Any(t => Open(p, row, t));

        /// <summary>Azurite dust for every tier, divine dust from the fifth.</summary>
        public static void CostOf(int tier, ref int drops, ref int dust)
        {
            drops = (tier + 1) * 2;
            dust = tier >= 4 ? tier - 3 : 0;
        }

        public static string Of(ItemDrop.ItemData item) => item.m_customData.TryGetValue("pt.enchant", out string e) ? e : null;

        /// <summary>Null when the bag and the anvils nearby hold the dust, else why not.</summary>
        public static string Pay(int drops, int dust)
        {
            Player p = Player.m_localPlayer;
            return Anvil.InBag("PT_AzuriteDust") + Anvil.NearDust(p, "PT_AzuriteDust") >= drops &&
                   Anvil.InBag("PT_DivineAzuriteDust") + Anvil.NearDust(p, "PT_DivineAzuriteDust") >= dust ? null : "Not enough dust";
        }

        public static string Why(Player p, ItemDrop.ItemData target, Row row, int tier) =>
            target == null ? "No item" : !Fits(row, target) ? "This enchantment does not fit this item" : !Open(p, row, tier) ? "This tier is not unlocked" : null;

        /// <summary>Takes the dust, from the bag first, then from the anvils nearby.</summary>
        internal static void Take(string prefab, int amount)
        {
            ItemDrop drop = CraftSalvage.Drop(prefab);
            if (!drop || amount <= 0) return;
            string name = drop.m_itemData.m_shared.m_name;
            Inventory bag = Player.m_localPlayer.GetInventory();
            int fromBag = Math.Min(amount, bag.CountItems(name));
            bag.RemoveItem(name, fromBag);
            amount -= fromBag;
            foreach (Anvil anvil in Anvil.Near(Player.m_localPlayer))
            {
                Inventory box = anvil.GetComponent<Container>().GetInventory();
                int take = Math.Min(amount, box.CountItems(name));
                box.RemoveItem(name, take);
                amount -= take;
            }
        }
    }

    public partial class Anvil
    {
        static int Count(Inventory inv, string prefab)
        {
            ItemDrop drop = CraftSalvage.Drop(prefab);
            return drop && inv != null ? inv.CountItems(drop.m_itemData.m_shared.m_name) : 0;
        }

        internal static IEnumerable<Anvil> Near(Player p) =>
            FindObjectsOfType<Anvil>().Where(a => a.GetComponent<Container>() && Vector3.Distance(a.transform.position, p.transform.position) <= 10f);

        public static int InBag(string prefab) => Count(Player.m_localPlayer.GetInventory(), prefab);
        public static int NearDust(Player p, string prefab) => Near(p).Sum(a => Count(a.GetComponent<Container>().GetInventory(), prefab));
    }
}

namespace PassiveTree.UI
{
    /// <summary>PoV's Enchant window at the Runecarver: its state, and its tab on the game's crafting panel.</summary>
    public static class EnchantWindow
    {
        static bool open;
        static Button tab;
        static ItemDrop.ItemData target;
        static Enchants.Tab shownTab;
        static Enchants.Row pickRow;
        static int pickTier = -1;
        static string expanded, builtKey, toast;
        static float toastUntil;
        static Color toastColor;
        static readonly Dictionary<Enchants.Theme, Sprite> Icons = new Dictionary<Enchants.Theme, Sprite>();

        internal static void Tab(InventoryGui gui, CraftingStation station)
        {
            if (!tab)
            {
                tab = CraftSalvage.TabButton(gui, "PT_EnchantTab", "Enchant");
                tab.onClick.AddListener(() => { open = true; gui.m_tabCraft.interactable = gui.m_tabUpgrade.interactable = true; });
            }
            bool here = RuneCarverTable.Is(station);
            if (!here && open) Close();
            if (tab.gameObject.activeSelf != here) tab.gameObject.SetActive(here);
        }

        static void Close()
        {
            open = false;
            target = null;
            pickRow = null;
            pickTier = -1;
        }

        static void Place(ItemDrop.ItemData item)
        {
            target = item;
            builtKey = null;
        }

        static string Range(Enchants.Row row, int tier) => row.Tiers[tier];

        static Sprite ThemeIcon(Enchants.Row row)
        {
            if (row.Theme == null) return null;
            if (!Icons.TryGetValue(row.Theme, out Sprite s)) Icons[row.Theme] = s = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), Vector2.zero);
            return s;
        }

        static void Toast(string text, Color colour)
        {
            toast = text;
            toastColor = colour;
            toastUntil = Time.unscaledTime + 2f;
        }

        /// <summary>Enchants the item with the chosen tier (or takes its enchantment off), paying the dust.</summary>
        static void OnButton()
        {
            if (target == null) return;
            int drops = 0, dust = 0;
            if (Enchants.Of(target) != null)
            {
                drops = Enchants.RemoveCost;
                string no = Enchants.Pay(drops, 0);
                if (no != null) { Toast(no, new Color(0.94f, 0.42f, 0.36f)); return; }
                Enchants.Take("PT_AzuriteDust", drops);
                target.m_customData.Remove("pt.enchant");
                Toast("Enchantment removed", Color.white);
                return;
            }
            if (pickRow == null || pickTier < 0) return;
            Enchants.CostOf(pickTier, ref drops, ref dust);
            string why = Enchants.Why(Player.m_localPlayer, target, pickRow, pickTier) ?? Enchants.Pay(drops, dust);
            if (why != null) { Toast(why, new Color(0.94f, 0.42f, 0.36f)); return; }
            Enchants.Take("PT_AzuriteDust", drops);
            Enchants.Take("PT_DivineAzuriteDust", dust);
            target.m_customData["pt.enchant"] = pickRow.Id + ":" + pickTier;
            builtKey = null;
            Toast("Enchanted: " + pickRow.Name, Color.white);
        }
    }
}

/*
 * Tests the crafting column of SeneaL's inventory: salvage, disenchant and enchant pages, the
 * station header, the runic and looking-glass anvils, the hall map book, merchants, recipe and
 * build chips that count chests, tab state and key hints. Tests register item prefabs with Prefab,
 * set the player's crafting station with Station or show a container, put stacks in the bag with
 * Put, click paths under the inventory and assert texts, counts and custom data strings. Several
 * results only appear after Engine.Frames lets timers and refreshes run, so the frame counts
 * between a click and its assertion matter. Leave undoes a station test in a fixed order, and the
 * two Isolated.Run tests match lines in the text report of a named scenario.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaNia.Core;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.RunicCraft;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class CraftTests
    {
        /// <summary>PoV's enchantments for weapons: Fiery (two tiers), of the Bear (one).</summary>
        public CraftTests()
        {
            // xUnit builds a new CraftTests for every fact, so this runs before each test.
            Host.Start();
            // Enchants.Tabs is static, so the weapons tab and its two rows are only added when no
            // tab exists yet, and repeated construction does not duplicate them.
            if (Enchants.Tabs.Count > 0) return;
            var weapons = new Enchants.Tab { Id = "weapons", Name = "Weapons", Kinds = new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon } };
            Enchants.Tabs.Add(weapons);
            // Tiers always has six entries, and null marks a tier the row lacks, so Fiery offers
            // T1 and T2 and of the Bear only T1. In the enchant test Fiery (Place 0) lists under
            // PREFIXES and of the Bear (Place 1) under SUFFIXES.
            Enchants.Rows.Add(new Enchants.Row { Id = "fiery", Name = "Fiery", Place = 0, Tab = weapons, Tiers = new[] { "+5% fire", "+10% fire", null, null, null, null } });
            Enchants.Rows.Add(new Enchants.Row { Id = "bear", Name = "of the Bear", Place = 1, Tab = weapons, Tiers = new[] { "+10 health", null, null, null, null, null } });
        }

        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>An item prefab in the game's item database.</summary>
        internal static ItemDrop Prefab(string prefab, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            // An existing prefab wins, so name and type are ignored once a prefab is registered.
            // For example, SwordIron keeps the weapon type from its first creation in every later
            // test.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go) return go.GetComponent<ItemDrop>();
            go = new GameObject(prefab);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = 100;
            // m_dropPrefab points at the new object, so clones made from m_itemData refer back to
            // it.
            drop.m_itemData.m_dropPrefab = go;
            // Registration makes the prefab visible to later lookups by name. Nothing here removes
            // it again.
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        internal static CraftingStation Station(string name)
        {
            // Making it the local player's current station is what lets the inventory show that
            // station's pages.
            var station = new GameObject(name).AddComponent<CraftingStation>();
            station.m_name = name;
            Player.m_localPlayer.SetCraftingStation(station);
            return station;
        }

        static ItemDrop.ItemData Put(ItemDrop drop, int x, int y, int stack = 1)
        {
            // Each call clones the prefab's data, so every Put is a separate stack. The returned
            // item is the instance that went into the bag.
            var item = drop.m_itemData.Clone();
            item.m_stack = stack;
            Bag.AddItem(item, new Vector2i(x, y));
            return item;
        }

        static void Leave(CraftingStation station)
        {
            // The inventory is hidden and given two frames while the station still exists. Only
            // then is the station detached and destroyed, the bag emptied and the pointer moved
            // off.
            InventoryGui.instance.Hide();
            Engine.Frames(2);
            Player.m_localPlayer.SetCraftingStation(null);
            Object.Destroy(station.gameObject);
            Bag.GetAllItems().Clear();
            Pointer.Exit();
            Engine.Frames(2);
        }

        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;

        [Fact]
        public void SalvageTab_lists_salvageable_bag_items_in_SeneaLs_Recycle_tab_and_salvages_one()
        {
            CraftingStation bench = Station("$piece_workbench");
            ItemDrop wood = Prefab("Wood", "$item_wood"), bronze = Prefab("Bronze", "$item_bronze");
            ItemDrop sword = Prefab("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // The bronze sword's recipe takes 3 wood and 2 bronze at the bench, which sets the
            // salvage chips read below.
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = sword, m_craftingStation = bench,
                m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 3 }, new Piece.Requirement { m_resItem = bronze, m_amount = 2 } } });
            try
            {
                var mine = Put(sword, 1, 2);
                Put(sword, 0, 0);
                Put(wood, 2, 2, 5);
                Transform inv = Host.OpenInventory();
                // At a workbench the third tab reads Salvage. At the Runecarver the same tab reads
                // Disenchant.
                Assert.Equal("Salvage", Text(inv.Find("craft/tab2/t")));
                Host.Click(inv.Find("craft/tab2"));
                Transform page = inv.Find("craft/list/recycle");
                Assert.Equal("[item_sword_bronze]", Text(page.Find("rows/r0/n")));
                // Only one row appears although two swords are in the bag, and the one salvaged is
                // the sword at 1,2.
                Assert.Null(page.Find("rows/r1"));
                // The chips give "+1  (+1 at 50% each)" for wood and "+1" for bronze. After
                // salvaging, the asserts expect 5 + 1 = 6 wood and 0 + 1 = 1 bronze.
                Assert.Equal("+1  (+1 at 50% each)", Text(page.Find("side/chip0/c")));
                Assert.Equal("+1", Text(page.Find("side/chip1/c")));

                Host.Click(page.Find("side/go"));
                Assert.DoesNotContain(mine, Bag.GetAllItems());
                Assert.Equal(6, Bag.CountItems("$item_wood"));
                Assert.Equal(1, Bag.CountItems("$item_bronze"));
            }
            finally { Leave(bench); }
        }
    
        /// <summary>The row of a list that shows the text.</summary>
        static Transform Line(Transform rows, string text) =>
            rows.Cast<Transform>().First(r => r.GetComponentsInChildren<TMP_Text>().Any(t => t.text == text));

        [Fact]
        public void EnchantTab_draws_PoVs_enchantments_and_enchants_the_placed_item()
        {
            CraftingStation carver = Station("$piece_runecarver");
            ItemDrop dust = Prefab("PT_AzuriteDust", "$item_azuritedust");
            ItemDrop sword = Prefab("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // This is written to the player before the page opens. The test then picks Fiery's
            // second tier.
            Player.m_localPlayer.m_customData["pt.enchants"] = "fiery:2";
            try
            {
                var blade = Put(sword, 1, 2);
                Put(dust, 2, 2, 10);
                Transform inv = Host.OpenInventory();
                Host.Click(inv.Find("craft/tab5"));
                Transform page = inv.Find("craft/povench");
                Transform rows = page.Find("list/content/rows");
                // The first TMP_Text of each row gives the headers and the enchantment names in
                // list order.
                Assert.Equal(new[] { "PREFIXES", "Fiery", "SUFFIXES", "of the Bear" },
                    rows.Cast<Transform>().Select(r => r.GetComponentsInChildren<TMP_Text>().First().text));
                // The enchant button stays disabled until an item is placed.
                Assert.False(page.Find("side/bottom/go").GetComponent<Button>().interactable);

                // The sword is picked up from bag cell 1,2 and dropped on the page's item slot.
                Host.Click(inv.Find("bag/PlayerGrid/cell1_2"));
                Host.Click(page.Find("side/item"));
                Assert.Equal("[item_sword_iron]", Text(page.Find("side/name")));
                // Line finds Fiery's row and then its "+10% fire" tier line by their text.
                Host.Click(Line(rows, "Fiery"));
                Host.Click(Line(rows, "+10% fire"));
                Assert.Equal("T2 · Fiery\n+10% fire", Text(page.Find("side/pick")));
                // "10 / 4" means 10 dust in the bag against 4 needed, so 6 are left after
                // enchanting.
                Assert.Equal("10 / 4", Text(page.Find("side/bottom/chip0/c")));

                Host.Click(page.Find("side/bottom/go"));
                // The enchant completes over frames, not on the click.
                Engine.Frames(30);
                // The chosen T2 is stored as "fiery:1", one below the displayed tier number.
                Assert.Equal("fiery:1", blade.m_customData["pt.enchant"]);
                Assert.Equal(6, Bag.CountItems("$item_azuritedust"));
                // Once the item carries an enchantment, the same button offers to remove it.
                Assert.Equal("Remove enchantment", Text(page.Find("side/bottom/go/label")));
            }
            finally { Leave(carver); }
        }
    
        [Fact]
        public void SalvageTab_disenchants_at_the_Runecarver_when_the_craft_timer_runs_out()
        {
            CraftingStation carver = Station("$piece_runecarver");
            ItemDrop dust = Prefab("PT_AzuriteDust", "$item_azuritedust");
            ItemDrop sword = Prefab("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            try
            {
                var rare = Put(sword, 1, 2);
                // Only the Rare sword is listed, and the plain sword gives no second row.
                rare.m_customData["pov.rarity"] = "Rare";
                Put(sword, 2, 2);
                Transform inv = Host.OpenInventory();
                Assert.Equal("Disenchant", Text(inv.Find("craft/tab2/t")));
                Host.Click(inv.Find("craft/tab2"));
                Transform page = inv.Find("craft/list/recycle");
                Assert.Null(page.Find("rows/r1"));
                Host.Click(page.Find("side/go"));
                // The item is still in the bag right after the click. It goes only when the craft
                // timer runs out within 40 frames, leaving 4 dust.
                Assert.Contains(rare, Bag.GetAllItems());
                Engine.Frames(40);
                Assert.DoesNotContain(rare, Bag.GetAllItems());
                Assert.Equal(4, Bag.CountItems("$item_azuritedust"));
            }
            finally { Leave(carver); }
        }

        [Fact]
        public void StationMaxLevel_counts_a_raised_base_level_in_SeneaLs_station_header()
        {
            CraftingStation carver = Station("$piece_runecarver");
            carver.m_baseLevel = 4;
            // A second station with the same name gets its own extension below.
            var other = new GameObject("$piece_runecarver").AddComponent<CraftingStation>();
            other.m_name = carver.m_name;
            new GameObject("ext_shelf").AddComponent<StationExtension>().m_craftingStation = carver;
            new GameObject("ext_lamp").AddComponent<StationExtension>().m_craftingStation = other;
            // The cached maximum for this station name is dropped, so the header works it out
            // again.
            LanlaNia.Inv.CraftData.MaxLevels.Remove(carver.m_name);
            try
            {
                Transform inv = Host.OpenInventory();
                Transform header = inv.Find("craft/station");
                // The asserted numbers fit 4 + 1 = 5 for the carver's own extension, and 4 + 2 = 6
                // when the same-named station's extension is counted too. Six pips are active to
                // match.
                Assert.Equal("Level 5 / 6", Text(header.Find("level")));
                Assert.Equal(6, header.Cast<Transform>().Count(t => t.name.StartsWith("pip") && t.gameObject.activeSelf));
                Pointer.Enter(header.gameObject);
                Engine.Frames(10);
                // After ten frames of hovering, the header's tooltip shows the top level and how
                // to reach it.
                Assert.Equal("Level 6 of 6: build another extension nearby", Text(GameObject.Find("SeneaL Tooltip").transform.Find("panel/title")));
            }
            finally { Object.Destroy(other.gameObject); Leave(carver); }
        }

        [Fact]
        public void CraftPanelWindows_show_PoVs_anvil_book_and_shop_in_the_game_panel_of_the_craft_column_while_their_pages_are_off()
        {
            // Isolated.Run returns the "fallback" scenario's report as text, and each Contains
            // matches one piece of it. The shop lines trace 30 coins, 10 after buying the 20-coin
            // knife, and 30 again after selling it for 20, while the purse drops from 50 to 30.
            string run = Isolated.Run("fallback");
            Assert.Contains("anvil: vanilla 1, own page False, window True, button RGBA(0.550, 0.550, 0.550, 1.000)", run);
            Assert.Contains("anvil slots: PT_RuneFrost, empty", run);
            Assert.Contains("anvil forged: Frost|+10, Forged, stock cells 0", run);
            Assert.Contains("book: vanilla 1", run);
            Assert.Contains("book board: 1 rooms laid, pack True", run);
            Assert.Contains("book packed: A map of 1 rooms", run);
            Assert.Contains("closed: vanilla 0, own page True", run);
            Assert.Contains("shop: vanilla 1, Hall merchant, Coins: 30, Merchant's purse: 50, rows Flint knife 20/Fine knife 40, ", run);
            Assert.Contains("shop short: Coins: 30, Merchant's purse: 50, rows Flint knife 20/Fine knife 40, Not enough coins", run);
            Assert.Contains("shop bought: Coins: 10, Merchant's purse: 50, rows Flint knife sold/Fine knife 40, Bought Flint knife, knives 2", run);
            Assert.Contains("shop sold: Coins: 30, Merchant's purse: 30, rows , Sold for 20", run);
        }

        [Fact]
        public void RunicAnvil_draws_the_anvil_in_the_crafting_panel_and_forges_the_chosen_rune_into_the_item()
        {
            ItemDrop rune = Prefab("PT_RuneFire", "$item_rune_fire"), dust = Prefab("PT_AzuriteDust", "$item_azuritedust");
            ItemDrop divine = Prefab("PT_DivineAzuriteDust", "$item_divinedust");
            ItemDrop sword = Prefab("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var anvil = new GameObject("RunicAnvil");
            var box = anvil.AddComponent<Container>();
            anvil.AddComponent<Anvil>();
            // The second anvil holds the 10 dust that pays for forging, and it drops to 8
            // afterwards.
            var other = new GameObject("RunicAnvil2");
            Inventory near = other.AddComponent<Container>().GetInventory();
            // Put lays each stack in the bag first. The Clear below drops those stacks from the
            // bag, so they remain only in the containers.
            near.AddItem(Put(dust, 2, 0, 10), new Vector2i(1, 0));
            other.AddComponent<Anvil>();
            // Cell 0,0 of the box stays free, because placing the target item puts it there.
            box.GetInventory().AddItem(Put(rune, 0, 0, 1), new Vector2i(1, 0));
            box.GetInventory().AddItem(Put(divine, 1, 0, 5), new Vector2i(2, 0));
            Bag.GetAllItems().Clear();
            var blade = Put(sword, 1, 2);
            // The inventory is opened once to get its transform, then hidden and shown again with
            // the box.
            Transform inv = Host.OpenInventory();
            try
            {
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                InventoryGui.instance.Show(box);
                Engine.Frames(3);
                Transform page = inv.Find("craft/povanvil");
                // Forging is disabled until a target item is placed.
                Assert.False(page.Find("forge").GetComponent<Button>().interactable);

                Host.Click(inv.Find("bag/PlayerGrid/cell1_2"));
                Host.Click(page.Find("target"));
                Assert.Same(blade, box.GetInventory().GetItemAt(0, 0));
                Host.Click(page.Find("stock/s0"));
                Host.Click(page.Find("stock/s0"), 6);
                // "10 / 2" means 10 dust in the nearby anvil against 2 needed.
                Assert.Equal("10 / 2", page.Find("dust0/c").GetComponent<TMP_Text>().text);
                Host.Click(page.Find("forge"), 6);
                // The rune's affix is written onto the sword and the rune leaves the box. The
                // stock list then moves up: divine dust (5) sits in s0 and s1 is hidden.
                Assert.Equal("Fire|+10", blade.m_customData["pov.affixes"]);
                Assert.Equal(0, box.GetInventory().CountItems("$item_rune_fire"));
                Assert.Equal(8, near.CountItems("$item_azuritedust"));
                Assert.Equal("5", Text(page.Find("stock/s0/cnt")));
                Assert.False(page.Find("stock/s1").gameObject.activeSelf);
            }
            finally { Object.Destroy(anvil); Object.Destroy(other); InventoryGui.instance.Hide(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void RunicAnvil_at_Beyonds_personal_anvil_draws_its_owner_and_toolbar_and_buys_Rubys_materials_from_the_bank()
        {
            ItemDrop rune = Prefab("PT_RuneFrost", "$item_rune_frost"), bronze = Prefab("PT_BronzeDust", "$item_bronzedust");
            var anvil = new GameObject("PersonalAnvil");
            var box = anvil.AddComponent<Container>();
            anvil.AddComponent<Anvil>();
            // The service and owner values on the anvil's ZDO make it a personal anvil, and the
            // owner value shows in its title and owner line.
            ZDO island = anvil.GetComponent<ZNetView>().GetZDO();
            island.Set("brom8.beyond.pov6.island.service", "anvil");
            island.Set("brom8.beyond.pov6.island.owner", "Astrid");
            // Unlike Put, this local helper clones a stack without touching the bag.
            ItemDrop.ItemData Stack(ItemDrop drop, int n) { var item = drop.m_itemData.Clone(); item.m_stack = n; return item; }
            // 2 runes plus 10 bronze dust give the "Stores 12 materials" line.
            box.GetInventory().AddItem(Stack(rune, 2), new Vector2i(1, 0));
            box.GetInventory().AddItem(Stack(bronze, 10), new Vector2i(2, 0));
            // The shop sells 5 bronze dust for 20 coins, against a bank balance of 30.
            var good = new Trader.TradeItem { m_prefab = bronze, m_stack = 5, m_price = 20 };
            Beyond.Plugin.Integration.BeyondShop.Instance.Trader.m_items.Add(good);
            Beyond.Plugin.Integration.TraderBankView.Balance = 30;
            Transform inv = Host.OpenInventory();
            try
            {
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                InventoryGui.instance.Show(box);
                Engine.Frames(3);
                Transform page = inv.Find("craft/povanvil");
                // This local Text takes a path under the page and hides the class's Text inside
                // this method.
                string Text(string path) => page.Find(path).GetComponent<TMP_Text>().text;
                Assert.Equal(("Astrid's Beyond Anvil", "Stores 12 materials", "Owner: Astrid", "Buy Materials"), (Text("title"), Text("storage"), Text("owner"), Text("beyond buy/label")));
                Assert.Equal("The anvil's own runes and dust. Buy Materials to restock from your bank.", Text("beyond hint"));

                // In buy mode only materials the shop sells get a plus button: none on s0 (frost
                // runes), one on s1 (bronze dust).
                Host.Click(page.Find("beyond buy"));
                Assert.Equal("[+] buys a material from your bank (30 coins).", Text("beyond hint"));
                Assert.Null(page.Find("stock/s0/plus"));
                // Buying gives 10 + 5 = 15 bronze and leaves 30 − 20 = 10 in the bank. The second
                // press is refused because 10 is less than 20, so both values stay the same.
                Host.Click(page.Find("stock/s1/plus"));
                Assert.Equal((15, 10), (box.GetInventory().CountItems("$item_bronzedust"), Beyond.Plugin.Integration.TraderBankView.Balance));
                Engine.Frames(2);
                Assert.Equal("15", Text("stock/s1/cnt"));
                Host.Click(page.Find("stock/s1/plus"));
                Assert.Equal((15, 10), (box.GetInventory().CountItems("$item_bronzedust"), Beyond.Plugin.Integration.TraderBankView.Balance));

                // Going back to the stock view hides the plus buttons.
                Host.Click(page.Find("beyond stock"));
                Assert.False(page.Find("stock/s1/plus").gameObject.activeSelf);
            }
            finally { Object.Destroy(anvil); Beyond.Plugin.Integration.BeyondShop.Instance.Trader.m_items.Remove(good); Beyond.Plugin.Integration.TraderBankView.Balance = 0; InventoryGui.instance.Hide(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void HallsBook_lays_rooms_packs_the_board_into_a_map_page_and_launches()
        {
            try
            {
                HallMapWindow.Open();
                Engine.Frames(3);
                Transform page = GameObject.Find("SeneaL Inventory").transform.Find("craft/povbook");
                // Packing is disabled until rooms are laid on the board.
                Assert.False(page.Find("pack").GetComponent<Button>().interactable);
                Host.Click(page.Find("board/c4"));
                Host.Click(page.Find("board/c8"));
                Assert.Equal("2 rooms laid", page.Find("summary").GetComponent<TMP_Text>().text);
                // Packing hides the board and shows the map page, which names the room count.
                Host.Click(page.Find("pack"), 3);
                Assert.False(page.Find("board").gameObject.activeSelf);
                Assert.Equal("A map of 2 rooms", page.Find("map/lines").GetComponent<TMP_Text>().text);
                Host.Click(page.Find("map/launch"), 3);
                Assert.Equal("The halls open", page.Find("map/status").GetComponent<TMP_Text>().text);
                Assert.True(page.Find("map/fresh").gameObject.activeSelf);
            }
            finally { HallMapWindow.IsOpen = false; InventoryGui.instance.Hide(); Engine.Frames(2); }
        }

        [Fact]
        public void MerchantWindow_buys_with_the_bags_coins_refuses_a_short_purse_and_sells_gear_for_coins()
        {
            ItemDrop coins = Prefab("Coins", "$item_coins"), axe = Prefab("AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // A stack limit of 1 keeps the bought axe separate from the one already in the bag, so
            // two axes are counted.
            axe.m_itemData.m_shared.m_maxStackSize = 1;
            Bag.GetAllItems().Clear();
            Put(coins, 0, 0, 30);
            var gear = Put(axe, 1, 0);
            gear.m_customData["pov.rarity"] = "Rare";
            var purse = new ZDOID(7, 1);
            // The merchant's purse is registered under this id with 100 coins, and PurseOf reads
            // it back later.
            Merchants.Purses[purse] = 100;
            var src = new ShopSource { Title = "Odd merchant", PurseZid = purse };
            src.Goods.Add(new ShopRow { Name = "Bronze axe", Item = axe.m_itemData, Price = "20", Cost = 20 });
            src.Goods.Add(new ShopRow { Name = "Iron axe", Item = axe.m_itemData, Price = "50", Cost = 50 });
            try
            {
                HallMapShopWindow.Open(src);
                Engine.Frames(3);
                Transform page = GameObject.Find("SeneaL Inventory").transform.Find("craft/povshop");
                // Row r1 costs 50 and the bag holds 30, so the purchase is refused with a status
                // line and no coins are taken.
                Host.Click(page.Find("store/list/content/rows/r1"));
                Host.Click(page.Find("card/go"));
                Assert.Equal(30, Bag.CountItems("$item_coins"));
                Assert.Equal("Not enough coins", page.Find("card/details/content/status/text").GetComponent<TMP_Text>().text);

                // Row r0 costs 20: coins go from 30 to 10 and the bought axe joins the first one.
                Host.Click(page.Find("store/list/content/rows/r0"));
                Host.Click(page.Find("card/go"));
                Assert.Equal(10, Bag.CountItems("$item_coins"));
                Assert.Equal(2, Bag.CountItems("$item_axe_bronze"));

                // chip1 switches the card to selling. After the first press the purse still reads
                // 100, and the second press completes the sale: 10 + 20 = 30 coins in the bag and
                // 100 − 20 = 80 in the purse.
                Host.Click(page.Find("card/modes/chip1"));
                Host.Click(page.Find("store/list/content/rows/r0"));
                Host.Click(page.Find("card/go"));
                Assert.Equal("Merchant's purse: 100", page.Find("card/purse").GetComponent<TMP_Text>().text);
                Host.Click(page.Find("card/go"));
                Assert.Equal(30, Bag.CountItems("$item_coins"));
                Assert.Equal(80, Merchants.PurseOf(purse));
                Assert.Equal("Merchant's purse: 80", page.Find("card/purse").GetComponent<TMP_Text>().text);
            }
            finally { HallMapShopWindow.Close(); InventoryGui.instance.Hide(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void HaldorShopExtras_buys_a_find_and_sells_part_of_a_stack_from_the_card_beside_SeneaLs_store()
        {
            ItemDrop coins = Prefab("Coins", "$item_coins"), rune = Prefab("PT_RuneIce", "$pov_rune_ice"), cape = Prefab("CapeLox", "$item_cape_lox", ItemDrop.ItemData.ItemType.Shoulder);
            var haldor = new GameObject("Haldor").AddComponent<Trader>();
            haldor.m_name = "$npc_haldor";
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = coins, m_price = 1 });
            // Two finds are on offer, one at 30 coins and one at 500.
            MerchantsUi.Finds.Add(new Trader.TradeItem { m_prefab = cape, m_price = 30 });
            MerchantsUi.Finds.Add(new Trader.TradeItem { m_prefab = cape, m_price = 500 });
            Bag.GetAllItems().Clear();
            Put(coins, 0, 0, 100);
            Put(rune, 1, 0, 6);
            try
            {
                StoreGui.instance.Show(haldor);
                Engine.Frames(3);
                Transform store = GameObject.Find("SeneaL Store").transform.Find("store"), card = store.Find("LanlaNia_PovHaldor");
                Assert.True(card.gameObject.activeSelf);
                // The trader's purse reads 1000 before any trade.
                Assert.Equal("Purse: 1000 coins", card.Find("purse").GetComponent<TMP_Text>().text);

                // On the finds tab the store's own buy group is faded to alpha 0.
                Host.Click(card.Find("tabs/chip1"), 6);
                Assert.Equal(0f, store.Find("buy").GetComponent<CanvasGroup>().alpha);
                Host.Click(store.Find("rows/r0"), 6);
                // Buying the 30-coin cape leaves 100 − 30 = 70 coins and removes that find, so the
                // 500-coin cape moves up to r0.
                Host.Click(card.Find("act"), 6);
                Assert.Equal(70, Bag.CountItems("$item_coins"));
                Assert.Equal(1, Bag.CountItems("$item_cape_lox"));
                Assert.Single(MerchantsUi.Finds);
                Assert.Equal("[item_cape_lox]", Text(store.Find("rows/r0/n")));
                Host.Click(store.Find("rows/r0"), 6);
                // 500 is more than the 70 coins held, so nothing changes: still 70 coins and one
                // find.
                Host.Click(card.Find("act"), 6);
                Assert.Equal(70, Bag.CountItems("$item_coins"));
                Assert.Single(MerchantsUi.Finds);

                Host.Click(card.Find("tabs/chip2"), 6);
                Assert.Equal("[pov_rune_ice]", Text(store.Find("rows/r0/n")));
                Host.Click(store.Find("rows/r0"), 6);
                // On the sell tab the count starts at the full stack of 6 runes.
                Assert.Equal("6", card.Find("count/plate/v").GetComponent<TMP_Text>().text);
                // Two minus presses bring the count from 6 to 4, and 20 coins for 4 works out at 5
                // each. After selling the bag has 70 + 20 = 90 coins and 6 − 4 = 2 runes. The
                // purse is at 1000 − 20 = 980, so the earlier cape purchase did not add to it.
                Host.Click(card.Find("count/m"));
                Host.Click(card.Find("count/m"), 6);
                Assert.Equal("Sell 4 for 20 coins", card.Find("act/label").GetComponent<TMP_Text>().text);
                Host.Click(card.Find("act"), 6);
                Assert.Equal(90, Bag.CountItems("$item_coins"));
                Assert.Equal(2, Bag.CountItems("$pov_rune_ice"));
                Assert.Equal("Purse: 980 coins", card.Find("purse").GetComponent<TMP_Text>().text);
            }
            finally { StoreGui.instance.Hide(); MerchantsUi.Finds.Clear(); Object.Destroy(haldor.gameObject); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void LookingGlassAnvil_strikes_the_picked_property_of_the_unique_item_onto_the_rare_one()
        {
            ItemDrop shard = Prefab("PT_MirrorShard", "$item_pov_mirrorshard"), sword = Prefab("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var anvil = new GameObject("LookingGlassAnvil");
            var box = anvil.AddComponent<Container>();
            anvil.AddComponent<PassiveTree.Encounters.Mirror.GreatAnvil>();
            var rare = sword.m_itemData.Clone();
            rare.m_customData["pov.rarity"] = "Rare";
            var unique = sword.m_itemData.Clone();
            unique.m_customData["pov.rarity"] = "Legendary";
            // The unique item carries two affixes separated by a newline, and the page offers them
            // one at a time.
            unique.m_customData["pov.affixes"] = "Frost|+20\nLife|+30";
            box.GetInventory().AddItem(rare, new Vector2i(0, 0));
            box.GetInventory().AddItem(unique, new Vector2i(1, 0));
            Bag.GetAllItems().Clear();
            Put(shard, 0, 0, 4);
            Transform inv = Host.OpenInventory();
            try
            {
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                // Shift is held while the box is shown, and the looking-glass page comes up with
                // the chest panel hidden.
                Input.Hold(KeyCode.LeftShift, true);
                InventoryGui.instance.Show(box);
                Engine.Frames(3);
                Transform page = inv.Find("craft/povglass");
                Assert.False(inv.Find("chest").gameObject.activeInHierarchy);
                Assert.False(page.Find("strike").GetComponent<Button>().interactable);
                Assert.Equal("Strike", page.Find("strike/label").GetComponent<TMP_Text>().text);
                // Three "more" presses raise the odds to 100%. Striking then uses up all 4 shards
                // in the bag.
                for (int i = 0; i < 3; i++) Host.Click(page.Find("more"));
                Assert.Equal("Odds 100%", page.Find("odds").GetComponent<TMP_Text>().text);
                // Picking on the unique card selects its first affix, Frost, which the note names.
                Host.Click(page.Find("cards/LanlaNia_GlassUnique/panel/glass pick"), 6);
                Assert.Equal("Reflect Frost", page.Find("note").GetComponent<TMP_Text>().text);
                Host.Click(page.Find("strike"), 3);
                // Only the picked line, "Frost|+20", is struck onto the rare item, and the Life
                // affix is left behind.
                Assert.Equal("Frost|+20", rare.m_customData["pov.affixes"]);
                Assert.Equal(0, Bag.CountItems("$item_pov_mirrorshard"));
                Assert.Equal("The reflection holds", page.Find("note").GetComponent<TMP_Text>().text);
            }
            finally { Input.Hold(KeyCode.LeftShift, false); Object.Destroy(anvil); InventoryGui.instance.Hide(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void ChestPayment_takes_what_the_bag_and_backpack_lack_from_the_chest_when_crafting_with_a_backpack()
        {
            ItemDrop wood = Prefab("WoodCP", "$item_wood_cp"), club = Prefab("ClubCP", "$item_club_cp", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // The recipe names no crafting station and needs 10 wood.
            var recipe = new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } } };
            CraftingStation bench = Station("$piece_workbench");
            Container chest = new GameObject("ChestCP").AddComponent<Container>();
            // Put puts 10 wood in the bag, and a clone of that stack goes into the chest. The bag
            // is then cleared, so the chest holds the only copy.
            chest.GetInventory().AddItem(Put(wood, 0, 0, 10).Clone());
            Bag.GetAllItems().Clear();
            Put(wood, 0, 0, 2);
            var pack = new ItemDrop.ItemData { m_shared = { m_name = "$item_backpack_adventure", m_itemType = ItemDrop.ItemData.ItemType.Shoulder } };
            Bag.AddItem(pack);
            // The pack is equipped before Backpacks.Of fills it with 3 wood. With 2 in the bag
            // that makes 5 of the 10 needed.
            Player.m_localPlayer.EquipItem(pack);
            LanlaNia.Mods.Backpacks.Of(pack).AddItem(wood.m_itemData.Clone());
            LanlaNia.Mods.Backpacks.Of(pack).GetAllItems()[0].m_stack = 3;
            try
            {
                Host.OpenInventory();
                InventoryGui.instance.m_selectedRecipe = new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, null);
                InventoryGui.instance.OnCraftPressed();
                // Crafting runs over frames. Without the talent nothing is made, because bag and
                // pack hold only 5 of 10.
                Engine.Frames(110);
                Assert.Equal(0, Bag.CountItems("$item_club_cp"));
                // With ChestsWeapons the chest covers the shortfall: bag and pack give their 5,
                // the chest gives the other 5, and it drops from 10 to 5.
                PassiveTree.Character.Of(Player.m_localPlayer).Stats["ChestsWeapons"] = 1f;
                InventoryGui.instance.OnCraftPressed();
                Engine.Frames(110);
                Assert.Equal(1, Bag.CountItems("$item_club_cp"));
                Assert.Equal(0, Bag.CountItems("$item_wood_cp") + LanlaNia.Mods.Backpacks.Of(pack).CountItems("$item_wood_cp"));
                Assert.Equal(5, chest.GetInventory().CountItems("$item_wood_cp"));
            }
            finally
            {
                // The stat is removed and the pack unequipped before Leave empties the bag.
                PassiveTree.Character.Of(Player.m_localPlayer).Stats.Remove("ChestsWeapons");
                Player.m_localPlayer.UnequipItem(pack);
                Object.Destroy(chest.gameObject);
                Leave(bench);
            }
        }

        [Fact]
        public void ChestCount_counts_the_chests_on_the_recipe_chips_only_with_the_recipes_chest_talent()
        {
            ItemDrop iron = Prefab("IronCC", "$item_iron_cc"), sword = Prefab("SwordCC", "$item_sword_cc", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var recipe = new Recipe { m_item = sword, m_resources = new[] { new Piece.Requirement { m_resItem = iron, m_amount = 10 } } };
            CraftingStation forge = Station("$piece_forge");
            Container chest = new GameObject("ChestCC").AddComponent<Container>();
            Bag.GetAllItems().Clear();
            // The bag is cleared before Put so cell 0,0 is free. The 10-iron stack placed there is
            // cloned into the chest, and then the bag is cleared again.
            chest.GetInventory().AddItem(Put(iron, 0, 0, 10).Clone());
            Bag.GetAllItems().Clear();
            Put(iron, 0, 0, 2);
            PassiveTree.Character.Of(Player.m_localPlayer).Stats["ChestsWeapons"] = 1f;
            try
            {
                Transform list = Host.OpenInventory().Find("craft/list");
                InventoryGui.instance.m_selectedRecipe = new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, null);
                Engine.Frames(2);
                // With the talent the chip counts 2 in the bag plus 10 in chests, 12 of 10, and no
                // missing reason is shown.
                Assert.Equal("12 / 10 (10 in chests)", Text(list.Find("req0/c")));
                Assert.Equal("", Text(list.Find("reason")));

                PassiveTree.Character.Of(Player.m_localPlayer).Stats.Remove("ChestsWeapons");
                Engine.Frames(2);
                // Without the talent only the bag's 2 count, and the reason reads "Missing
                // materials".
                Assert.Equal("2 / 10", Text(list.Find("req0/c")));
                Assert.Equal("Missing materials", Text(list.Find("reason")));
            }
            finally
            {
                PassiveTree.Character.Of(Player.m_localPlayer).Stats.Remove("ChestsWeapons");
                // The chosen recipe is reset so the next inventory opening starts with nothing
                // selected.
                InventoryGui.instance.m_selectedRecipe = default;
                Object.Destroy(chest.gameObject);
                Leave(forge);
            }
        }

        [Fact]
        public void ChestCount_counts_the_chests_on_the_build_panels_chips_only_with_the_building_talent()
        {
            ItemDrop stone = Prefab("StoneCCB", "$item_stone_ccb");
            var wall = new GameObject("stone_wall_ccb").AddComponent<Piece>();
            wall.m_name = "Stone wall";
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 10 } };
            Container chest = new GameObject("ChestCCB").AddComponent<Container>();
            ItemDrop.ItemData kept = stone.m_itemData.Clone();
            kept.m_stack = 20;
            chest.GetInventory().AddItem(kept);
            Put(stone, 0, 0, 3);
            var stats = PassiveTree.Character.Of(Player.m_localPlayer).Stats;
            // The weapons talent alone does not count chests on build chips, which show only the
            // bag's 3 of 10.
            stats["ChestsWeapons"] = 1f;
            try
            {
                // Setting the player's build piece brings up the build info chips in the HUD.
                Player.m_localPlayer.m_buildPiece = wall;
                Engine.Frames(2);
                Transform chip = LanlaNia.Hud.HudRoot.Root.Find("buildinfo/req0");
                Assert.Equal("3 / 10", Text(chip.Find("c")));

                // With ChestsBuilding the chip adds the chest's 20 stone to the bag's 3, giving 23
                // of 10.
                stats["ChestsBuilding"] = 1f;
                Engine.Frames(2);
                Assert.Equal("23 / 10 (20 in chests)", Text(chip.Find("c")));
            }
            finally
            {
                stats.Remove("ChestsWeapons");
                stats.Remove("ChestsBuilding");
                Player.m_localPlayer.m_buildPiece = null;
                Object.Destroy(wall.gameObject);
                Object.Destroy(chest.gameObject);
                Bag.GetAllItems().Clear();
                Engine.Frames(2);
            }
        }

        [Fact]
        public void CraftTabAfterClose_opens_the_station_on_Craft_after_closing_on_a_mod_tab()
        {
            CraftingStation carver = Station("$piece_runecarver");
            try
            {
                Transform inv = Host.OpenInventory();
                Host.Click(inv.Find("craft/tab5"));
                // On the mod tab, the game's own craft and upgrade tabs are left interactable.
                Assert.True(InventoryGui.instance.m_tabCraft.interactable && InventoryGui.instance.m_tabUpgrade.interactable);
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                // After hiding the inventory the game is back on its craft tab, and reopening
                // underlines SeneaL's first tab.
                Assert.True(InventoryGui.instance.InCraftTab());
                inv = Host.OpenInventory();
                Assert.True(inv.Find("craft/tab0/u").gameObject.activeSelf);
            }
            finally { Leave(carver); }
        }

        [Fact]
        public void CraftTabHover_takes_the_hover_shade_off_when_the_panel_hides_under_the_pointer()
        {
            CraftingStation bench = Station("$piece_workbench");
            try
            {
                Transform inv = Host.OpenInventory();
                // Hovering turns on the tab's shade image, and hiding the panel under the pointer
                // must turn it off again.
                Pointer.Enter(inv.Find("craft/tab1").gameObject);
                Assert.True(inv.Find("craft/tab1").GetComponent<Image>().enabled);
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                Assert.False(inv.Find("craft/tab1").GetComponent<Image>().enabled);
            }
            finally { Leave(bench); }
        }

        [Fact]
        public void PadHints_name_the_pages_own_keys_and_pad_buttons_without_Craft_and_Search()
        {
            CraftingStation carver = Station("$piece_runecarver");
            try
            {
                Transform inv = Host.OpenInventory();
                Transform hints = inv.Find("hints");
                // Joins the texts of the active hints only, in child order.
                string Shown() => string.Join(" ", hints.Cast<Transform>().Where(h => h.gameObject.activeSelf).Select(h => Text(h.Find("t"))));
                Assert.Contains("[Space] Craft", Shown());
                Host.Click(inv.Find("craft/tab5"));
                // On the mod tab the hints list that page's own keys, with neither Craft nor
                // Search.
                Assert.Equal("[LMB] Take [Shift+LMB] Split [Q] Stack [R] Sort [Ctrl+LMB] Quick move [Esc] Close", Shown());
                // Switching to the pad swaps the same hints to pad buttons after two frames.
                Pad.On = true;
                Engine.Frames(2);
                Assert.Equal("[A] Place [DpadUpDown] Place [DpadRight/DpadLeft] Tab [RB/LB] Panels [B] Close", Shown());
            }
            finally { Pad.On = false; Leave(carver); }
        }
    
        [Fact]
        public void Beside_another_recycle_mod_its_own_tab_is_not_listed_again_and_Salvage_is_a_page()
        {
            // In the "recycle" scenario another mod supplies the Recycle tab. It is listed once,
            // Salvage comes last as SeneaL's own page, and a salvage through that page is reported
            // as done.
            string run = Isolated.Run("recycle");
            Assert.Contains("tabs: Craft, Upgrade, Recycle, Cook, Build, Salvage", run);
            Assert.Contains("salvage page: [item_sword_bronze]", run);
            Assert.Contains("salvaged: True, wood 2", run);
        }
    }
}

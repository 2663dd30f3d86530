/*
 * Tests how SeneaL draws the player's inventory grid beside other mods' cells, stations, windows
 * and key hints. Each fact places items at fixed grid cells with Put or builds stations with
 * Station, opens the inventory through Host.OpenInventory, clicks cells found by their
 * "cell{x}_{y}" path, and asserts grid positions, equip state, sprites, counts or texts. In these
 * tests cells on rows 4 and 5 carry ghost icons and hold equipped items, while items on lower row
 * numbers are ordinary bag items. Empty resets the bag, the dragged item and the pointer, so each
 * test can start from an empty inventory.
 */
using System.Linq;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Patches;
using PassiveTree;
using PassiveTree.UI;
using TalmeVik.API;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class CellTests
    {
        public CellTests() => Host.Start();

        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Builds a fresh item with a stack limit of 50 and places it at x,y. The returned object
        /// is the bag's own instance, so later asserts can read its m_gridPos and m_equipped.
        /// </summary>
        static ItemDrop.ItemData Put(string name, ItemDrop.ItemData.ItemType type, int x, int y, int stack = 1)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type, m_maxStackSize = 50 }, m_stack = stack };
            Bag.AddItem(item, new Vector2i(x, y));
            return item;
        }

        /// <summary>
        /// The dragged item is dropped with nulls, and the pointer is moved off, so no pickup or
        /// hover state carries into the next test.
        /// </summary>
        static void Empty()
        {
            Bag.GetAllItems().Clear();
            InventoryGui.instance.SetupDragItem(null, null, 1);
            Pointer.Exit();
        }

        /// <summary>
        /// For example, Cell(inv, 0, 5) finds "bag/PlayerGrid/cell0_5", which is column 0 on row 5.
        /// </summary>
        static Transform Cell(Transform inv, int x, int y) => inv.Find("bag/PlayerGrid/cell" + x + "_" + y);

        [Fact]
        public void EquipmentCells_hold_and_equip_a_quiver_and_hide_closed_empty_rings()
        {
            try
            {
                var quiver = Put("$item_quiver_leather", ItemDrop.ItemData.ItemType.Utility, 3, 2);
                var wood = Put("$item_wood", ItemDrop.ItemData.ItemType.Material, 4, 2);
                Transform inv = Host.OpenInventory();
                Assert.True(Cell(inv, 0, 5).gameObject.activeSelf);
                Assert.True(Cell(inv, 1, 5).gameObject.activeSelf);
                Assert.True(Cell(inv, 3, 4).gameObject.activeSelf);
                // Cell 4,4 is hidden while 3,4 is shown, because 4,4 is an empty closed ring cell.
                Assert.False(Cell(inv, 4, 4).gameObject.activeSelf);
                Assert.Equal("Path of Valheiman", InventoryGuiPatches.View.QuiverSource());

                // Wood dropped on the quiver cell is refused and stays at 4,2. The drag is then
                // cleared by hand, so the next pickup starts clean.
                Host.Click(Cell(inv, 4, 2));
                Host.Click(Cell(inv, 0, 5));
                Assert.Equal(new Vector2i(4, 2), wood.m_gridPos);
                InventoryGui.instance.SetupDragItem(null, null, 1);

                // The quiver is accepted in cell 0,5 and equipped there.
                Host.Click(Cell(inv, 3, 2));
                Host.Click(Cell(inv, 0, 5));
                Assert.Equal(new Vector2i(0, 5), quiver.m_gridPos);
                Assert.True(quiver.m_equipped);

                // Right-clicking the equipped quiver moves it back among the bag rows (y below 4)
                // and unequips it.
                Pointer.Click(Cell(inv, 0, 5).gameObject, PointerEventData.InputButton.Right);
                Assert.True(quiver.m_gridPos.y < 4);
                Assert.False(quiver.m_equipped);

                // A right-click on the wood leaves it at 4,2. A right-click on the quiver,
                // wherever it landed, returns it to 0,5 equipped.
                Pointer.Click(Cell(inv, 4, 2).gameObject, PointerEventData.InputButton.Right);
                Pointer.Click(Cell(inv, quiver.m_gridPos.x, quiver.m_gridPos.y).gameObject, PointerEventData.InputButton.Right);
                Assert.Equal(new Vector2i(4, 2), wood.m_gridPos);
                Assert.Equal(new Vector2i(0, 5), quiver.m_gridPos);
                Assert.True(quiver.m_equipped);
            }
            finally { Empty(); }
        }
    
        [Fact]
        public void CellIcons_give_empty_cells_and_other_mods_cells_the_bridges_icons()
        {
            Transform inv = Host.OpenInventory();
            // The empty cell at 0,4 shows a 32-pixel ghost sprite that differs from the one at
            // 1,5, and 2,4 uses the sprite named "ring".
            Sprite wisp = Cell(inv, 0, 4).Find("ghost").GetComponent<Image>().sprite;
            Assert.Equal(32, wisp.texture.width);
            Assert.NotSame(wisp, Cell(inv, 1, 5).Find("ghost").GetComponent<Image>().sprite);
            Assert.Equal("ring", Cell(inv, 2, 4).Find("ghost").GetComponent<Image>().sprite.name);

            // A slot from another mod without IconName is given a 32-pixel icon, while a slot that
            // names its own icon keeps a null Icon.
            var earring = new SlotDef { Id = "Earring" };
            var own = new SlotDef { Id = "Tome", IconName = "book" };
            CustomSlots.Add("jewelry", earring);
            CustomSlots.Add("tomes", own);
            Assert.Equal(32, earring.Icon.texture.width);
            Assert.Null(own.Icon);
        }

        [Fact]
        public void HunterLegacy_quivers_go_into_PoVs_quiver_cell_and_its_own_cell_is_hidden()
        {
            // The prefab has to be registered in ObjectDB already. It is a Utility item like the
            // quiver in the first test.
            ItemDrop hunter = ObjectDB.instance.GetItemPrefab("HL_QuiverHunter").GetComponent<ItemDrop>();
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, hunter.m_itemData.m_shared.m_itemType);
            try
            {
                // Cloning keeps the prefab's own item data out of the grid.
                var quiver = hunter.m_itemData.Clone();
                Bag.AddItem(quiver, new Vector2i(5, 2));
                Transform inv = Host.OpenInventory();
                // The other mod's own quiver cell is hidden, and its quiver equips through cell
                // 0,5 instead.
                Assert.False(inv.Find("bag/custom/$quiver_DO").gameObject.activeSelf);
                Host.Click(Cell(inv, 5, 2));
                Host.Click(Cell(inv, 0, 5));
                Assert.Equal(new Vector2i(0, 5), quiver.m_gridPos);
                Assert.True(quiver.m_equipped);
            }
            finally { Empty(); }
        }

        [Fact]
        public void SocketIcons_show_an_items_sockets_and_sigils_on_its_cell_and_none_without()
        {
            try
            {
                var axe = Put("$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2, 0);
                // Three sockets with sigils "fire,," give three icons. The first one, which has a
                // sigil, is coloured differently from the empty second one.
                axe.m_customData["pt.sockets"] = "3";
                axe.m_customData["pt.sigils"] = "fire,,";
                Put("$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 3, 0);
                Engine.Frames(2);
                // Hotbar slot2 shows the axe at bag cell 2,0. The club at 3,0 has no socket data,
                // so its slot gets no PT_Sockets child.
                Transform hotbar = LanlaNia.Hud.HudRoot.Root.Find("hotbar");
                Transform sockets = hotbar.Find("slot2/ov/PT_Sockets");
                Assert.True(sockets.gameObject.activeSelf);
                Assert.Equal(3, sockets.childCount);
                Assert.NotEqual(sockets.GetChild(0).GetComponent<Image>().color, sockets.GetChild(1).GetComponent<Image>().color);
                Assert.Null(hotbar.Find("slot3/ov/PT_Sockets"));
            }
            finally { Empty(); }
        }

        [Fact]
        public void TrashCellPlace_moves_the_trash_to_the_arrows_row_while_the_block_is_folded()
        {
            Transform inv = Host.OpenInventory();
            RectTransform trash = (RectTransform)inv.Find("bag/trash");
            Vector2 unfolded = trash.anchoredPosition;
            Host.Click(inv.Find("bag/fold"));
            // Folded, the trash moves to x 162 and to the negated top of row 0, since anchored y
            // grows downward as a negative value. Unfolding restores the position recorded before
            // the first click.
            Assert.Equal(new Vector2(162f, -InventoryView.PovRowTop(0)), trash.anchoredPosition);
            Host.Click(inv.Find("bag/fold"));
            Assert.Equal(unfolded, trash.anchoredPosition);
        }

        /// <summary>
        /// Builds a piece owned by the local player that is either a RuneChest or an Anvil, placed
        /// at the given point, and returns the Container added after it.
        /// </summary>
        static Container Station(string name, Vector3 at, bool vault)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Piece>().m_creator = Player.m_localPlayer.GetPlayerID();
            if (vault) go.AddComponent<RuneChest>(); else go.AddComponent<PassiveTree.RunicCraft.Anvil>();
            return go.AddComponent<Container>();
        }

        [Fact]
        public void RuneVault_cells_get_SeneaLs_frames_and_item_tooltips()
        {
            Container vault = Station("vault", Vector3.zero, true);
            var art = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            vault.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_sword", m_icons = new[] { art } } }, new Vector2i(0, 0));
            vault.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$pov_rune_fire", m_maxStackSize = 50 }, m_stack = 4 }, new Vector2i(1, 0));
            try
            {
                // The inventory is opened and hidden first, so the vault window is built on a
                // fresh Show with the vault.
                Host.OpenInventory();
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                InventoryGui.instance.Show(vault);
                Engine.Frames(3);
                Transform window = GameObject.Find("PT_RuneVault").transform;
                Transform target = window.Find("cell0"), rune = window.Find("cell1");
                Assert.True(target.Find("frame").gameObject.activeSelf);
                Assert.True(target.Find("icon").GetComponent<Image>().enabled);
                // The game's UITooltip on the rune cell is turned off. Hovering for ten frames
                // lights the cell's hover image and fills SeneaL's tooltip with the rune's name
                // instead.
                Assert.False(rune.GetComponent<UITooltip>().enabled);
                Pointer.Enter(rune.gameObject);
                Engine.Frames(10);
                Assert.True(rune.Find("hover").GetComponent<Image>().enabled);
                Assert.Equal("[pov_rune_fire]", GameObject.Find("SeneaL Tooltip").transform.Find("panel/title").GetComponent<TMP_Text>().text);
            }
            finally { Object.Destroy(vault.gameObject); Pointer.Exit(); InventoryGui.instance.Hide(); Engine.Frames(2); }
        }

        [Fact]
        public void QuickStackStations_store_runes_and_dust_in_PoVs_stations_within_range_only()
        {
            // The stations at 5 units from the origin are in range, and the one at 60 is not.
            Container vault = Station("vault", new Vector3(5f, 0f, 0f), true);
            Container far = Station("far vault", new Vector3(60f, 0f, 0f), true);
            Container anvil = Station("anvil", new Vector3(0f, 0f, 5f), false);
            // The vault already holds one fire rune, because a new item's stack defaults to 1, so
            // after the quick stack it counts 1 + 3 = 4.
            vault.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$pov_rune_fire", m_maxStackSize = 50 } });
            try
            {
                var shards = Put("$pov_rune_shard", ItemDrop.ItemData.ItemType.Material, 1, 3, 6);
                var fire = Put("$pov_rune_fire", ItemDrop.ItemData.ItemType.Material, 2, 3, 3);
                var dust = Put("$item_azurite_dust", ItemDrop.ItemData.ItemType.Material, 3, 3, 9);
                Put("$pov_rune_fire", ItemDrop.ItemData.ItemType.Material, 4, 3, 2);
                Put("$pov_rune_shard", ItemDrop.ItemData.ItemType.Material, 5, 3, 5);
                // Locked cells keep their stacks: the 2 fire runes at 4,3 and the 5 shards at 5,3
                // stay in the bag.
                Slots.Lock(4, 3, true);
                Slots.Lock(5, 3, true);
                // Three unlocked stacks move: 6 shards and 3 fire runes to the near vault, and 9
                // dust to the anvil. That leaves only the two locked stacks in the bag.
                Assert.Equal(3, Stack.QuickStack(Player.m_localPlayer));
                Assert.Equal(6, vault.GetInventory().CountItems("$pov_rune_shard"));
                Assert.Equal(4, vault.GetInventory().CountItems("$pov_rune_fire"));
                Assert.Equal(9, anvil.GetInventory().CountItems("$item_azurite_dust"));
                Assert.Equal(0, far.GetInventory().NrOfItems());
                Assert.Equal(2, Bag.NrOfItems());
            }
            finally { Slots.Lock(4, 3, false); Slots.Lock(5, 3, false); Object.Destroy(vault.gameObject); Object.Destroy(far.gameObject); Object.Destroy(anvil.gameObject); Empty(); Engine.Frames(1); }
        }

        [Fact]
        public void VneiWindow_stays_shut_in_the_player_panel_and_shows_in_the_crafting_panel()
        {
            try
            {
                // With attaching off, the window sits under the player panel but stays inactive.
                // After the setting is turned on and the inventory reopened, the same window is
                // active.
                VNEI.Plugin.AttachToCrafting.Value = false;
                Host.OpenInventory();
                Engine.Frames(2);
                // Passing true to FindObjectsOfType includes inactive objects, and Single fails
                // unless there is exactly one window.
                var ui = Object.FindObjectsOfType<VNEI.UI.BaseUI>(true).Single();
                Assert.Same(InventoryGui.instance.m_player, ui.transform.parent);
                Assert.False(ui.gameObject.activeSelf);
                VNEI.Plugin.AttachToCrafting.Value = true;
                Host.OpenInventory();
                Engine.Frames(2);
                Assert.True(ui.gameObject.activeSelf);
            }
            finally { VNEI.Plugin.AttachToCrafting.Value = true; }
        }

        [Fact]
        public void GameInventoryHints_are_off_while_SeneaL_draws_the_inventory_and_other_mods_hints_stay()
        {
            // A hint added by another mod is put into the game's first inventory hint row next to
            // the game's own hints.
            var hints = KeyHints.Spawn();
            Transform row = hints.m_inventoryHints.transform.GetChild(0);
            var mine = new GameObject("ModHint", typeof(RectTransform));
            mine.transform.SetParent(row, false);
            try
            {
                Host.OpenInventory();
                Engine.Frames(2);
                // While SeneaL draws the inventory the game's Drop and Equip hints are off and the
                // foreign hint stays on. Hiding the inventory turns the game's hints back on.
                Assert.False(row.Find("Drop").gameObject.activeSelf);
                Assert.False(row.Find("Equip").gameObject.activeSelf);
                Assert.True(mine.activeSelf);
                InventoryGui.instance.Hide();
                Engine.Frames(2);
                Assert.True(row.Find("Drop").gameObject.activeSelf);
            }
            finally { Object.Destroy(hints.gameObject); Engine.Frames(1); }
        }
    }
}

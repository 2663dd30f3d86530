/*
 * Drives the inventory and HUD through Host, Pointer, Input and Engine to check the gem features:
 * cutting a stone into a gem, the category filter that dims cells, the gem looks page, cell
 * overlays, hotbar binding and hotbar marks. Each test instance runs Host.Start and sets
 * GemCatalog.All to four fixed definitions, so the rows and counts asserted depend only on that
 * list. Items go into the local player's bag through Put, and a finally block empties the bag and
 * resets input and pointer state. UI parts are found by transform path, and Engine.Frames lets the
 * views update before each assertion.
 */
using System;
using System.Linq;
using LanlaNia.PovSkills;
using PassiveTree.Gems;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class GemTests
    {
        /// <summary>
        /// Fireball is the first catalog entry, so it is row g0 in the cutting list, and its name
        /// is what the search "fire" is typed against.
        /// </summary>
        static readonly GemDef Fireball = new GemDef { Id = "fireball", Name = "Fireball", Stone = "$pov_stone_red", Cat = GemCutWindow.Cat.Spell, Tags = "fire projectile" };
        static readonly GemDef Aura = new GemDef { Id = "flameaura", Name = "Flame aura", Stone = "$pov_stone_red", Cat = GemCutWindow.Cat.Aura, Aura = true };
        /// <summary>
        /// Level 50 makes Inferno the gem that cannot be cut: its row g2 shows a level warning, and
        /// choosing it leaves the stone uncut.
        /// </summary>
        static readonly GemDef Inferno = new GemDef { Id = "inferno", Name = "Inferno", Stone = "$pov_stone_red", Cat = GemCutWindow.Cat.Spell, Level = 50 };
        /// <summary>
        /// Fits lists only one-handed weapons, so Cleave bound to a sword slot fits and bound to a
        /// wood slot does not.
        /// </summary>
        static readonly GemDef Cleave = new GemDef { Id = "cleave", Name = "Cleave", Stone = "$pov_stone_green", Cat = GemCutWindow.Cat.Attack, Fits = new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon } };

        public GemTests()
        {
            Host.Start();
            GemCatalog.All = new[] { Fireball, Aura, Inferno, Cleave };
        }

        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>An item put in the bag (at a place, or the first free one); the test takes it out again.</summary>
        static ItemDrop.ItemData Put(string name, ItemDrop.ItemData.ItemType type, Vector2i? at = null, params (string, string)[] data)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type } };
            // Custom data marks what an item is for these features, such as "pov.gem" for a gem,
            // "pov.uncut" for a stone and "pt.influence" for influence; a repeated key keeps the
            // last value.
            foreach (var (key, value) in data) item.m_customData[key] = value;
            // Without a position the item takes the first free slot; either way, Cell later finds
            // it through its m_gridPos.
            if (at.HasValue) Bag.AddItem(item, at.Value); else Bag.AddItem(item);
            return item;
        }

        static void Empty()
        {
            // Clears the list that GetAllItems returns directly, then releases the right mouse
            // button and the pointer, because the tests press Mouse1 and enter elements.
            Bag.GetAllItems().Clear();
            Input.Hold(KeyCode.Mouse1, false);
            Pointer.Exit();
        }

        /// <summary>
        /// Grid x comes first, so an item at (2,0) maps to "cell2_0".
        /// </summary>
        static Transform Cell(Transform inv, ItemDrop.ItemData item) => inv.Find("bag/PlayerGrid/cell" + item.m_gridPos.x + "_" + item.m_gridPos.y);
        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;
        /// <summary>
        /// An uncut red stone whose rank sits in "pov.rank", so Stone(2) later reads "(RANK 2)" in
        /// the cutting title.
        /// </summary>
        static ItemDrop.ItemData Stone(int rank) => Put("$pov_stone_red", ItemDrop.ItemData.ItemType.Material, null, ("pov.uncut", "1"), ("pov.rank", rank.ToString()));

        /// <summary>The inventory opened and the stone right-clicked in it: PoV's cutting window fills itself.</summary>
        static Transform RightClick(ItemDrop.ItemData stone)
        {
            Transform inv = Host.OpenInventory();
            Pointer.Click(Cell(inv, stone).gameObject, PointerEventData.InputButton.Right);
            // Three frames give the cutting dialog time to build and fill its rows before "povcut"
            // is checked.
            Engine.Frames(3);
            Assert.True(Host.Shown(inv, "povcut"));
            return inv;
        }

        /// <summary>
        /// A cell without a CanvasGroup counts as fully opaque, 1; the "&amp;&amp; g" test uses
        /// Unity's object truth check, so a destroyed group also gives 1.
        /// </summary>
        static float Alpha(Transform cell) => cell.GetComponent<CanvasGroup>() is CanvasGroup g && g ? g.alpha : 1f;

        [Fact]
        public void GemCutting_opens_on_a_right_clicked_stone_and_cuts_the_chosen_gem()
        {
            try
            {
                var stone = Stone(2);
                Transform inv = RightClick(stone);
                Transform panel = inv.Find("dialogs/povcut/panel");
                Assert.Equal("CUT: [POV_STONE_RED] (RANK 2)", Text(panel.Find("title")));
                // An object named "PoV gem cutting" is expected to exist with alpha 0, while the
                // dialog that is actually shown is "povcut" inside the inventory.
                Assert.Equal(0f, GameObject.Find("PoV gem cutting").GetComponent<CanvasGroup>().alpha);
                Transform rows = panel.Find("page/gems/content/rows");
                // The name is wrapped in markup, so only the text between '>' and '<' is matched.
                Assert.Contains(">Fireball<", Text(rows.Find("g0/n")));
                Assert.Equal("Needs character level 50", Text(rows.Find("g2/w")));

                // Choosing level-50 Inferno and pressing cut must change nothing: the dialog stays
                // open and the stone stays in the bag.
                Host.Click(rows.Find("g2"));
                Host.Click(panel.Find("cut"));
                Assert.True(Host.Shown(inv, "povcut"));
                Assert.Contains(stone, Bag.GetAllItems());

                // Cutting Fireball closes the dialog, takes the stone, and adds exactly one
                // Fireball gem whose rank, 2, comes from the stone.
                Host.Click(rows.Find("g0"));
                Host.Click(panel.Find("cut"));
                Assert.False(Host.Shown(inv, "povcut"));
                Assert.DoesNotContain(stone, Bag.GetAllItems());
                var gem = Bag.GetAllItems().Single(i => GemItems.DefOf(i) == Fireball);
                Assert.Equal(2, GemItems.RankOf(gem));
            }
            finally { Empty(); }
        }

        [Fact]
        public void GemCutting_closes_on_Escape_and_on_a_right_click_in_it_without_cutting()
        {
            try
            {
                var stone = Stone(1);
                Transform inv = RightClick(stone);
                Transform search = inv.Find("dialogs/povcut/panel/page/search");
                Host.Click(search);
                Input.inputString = "fire";
                Engine.Frames(2);
                // The first Escape only clears the search text "fire" and leaves the dialog open;
                // the second Escape closes it.
                Input.Press(KeyCode.Escape);
                Engine.Frames(2);
                Assert.True(Host.Shown(inv, "povcut"));
                Assert.Equal("", Text(search.Find("t")));
                Input.Press(KeyCode.Escape);
                Engine.Frames(2);
                Assert.False(Host.Shown(inv, "povcut"));

                // On reopening, the search starts empty, so closing does not keep the typed text.
                inv = RightClick(stone);
                Assert.Equal("", Text(inv.Find("dialogs/povcut/panel/page/search/t")));
                // A right-click over the dialog's title closes it without cutting, and the stone
                // stays in the bag.
                Pointer.Enter(inv.Find("dialogs/povcut/panel/title").gameObject);
                Input.Press(KeyCode.Mouse1);
                Engine.Frames(2);
                Assert.False(Host.Shown(inv, "povcut"));
                Assert.Contains(stone, Bag.GetAllItems());
            }
            finally { Empty(); }
        }

        [Fact]
        public void GemFilter_counts_the_bags_gems_by_category_and_dims_the_items_that_do_not_match()
        {
            try
            {
                // Gems are recognised by "pov.gem" and "pov.rank", so plain Misc items named after
                // catalog gems are enough; wood is the one non-gem.
                var fire = Put("Fireball", ItemDrop.ItemData.ItemType.Misc, null, ("pov.gem", "fireball"), ("pov.rank", "1"));
                var cleave = Put("Cleave", ItemDrop.ItemData.ItemType.Misc, null, ("pov.gem", "cleave"), ("pov.rank", "1"));
                var wood = Put("$item_wood", ItemDrop.ItemData.ItemType.Material);
                Transform inv = Host.OpenInventory();
                Host.Click(inv.Find("bag/povskillgembtn"));
                RectTransform row = WindowGroup.GemRow;
                var bands = row.Cast<Transform>().Where(t => t.name == "r").ToList();
                // "All 2" counts the two gems; Cleave counts as Attack and Fireball as Spell, and
                // categories with no gem still show 0.
                Assert.Equal(new[] { "All 2", "Attack 1", "Spell 1", "Aura 0", "Support 0" },
                    bands.Select(b => string.Join(" ", b.GetComponentsInChildren<TMP_Text>().Select(t => t.text))));
                Assert.Equal(1f, Alpha(Cell(inv, wood)));

                // bands[2] is Spell, so every cell that does not match drops to alpha 0.28,
                // including wood, which is no gem at all.
                Host.Click(bands[2]);
                Assert.Equal(0.28f, Alpha(Cell(inv, wood)));
                Assert.Equal(0.28f, Alpha(Cell(inv, cleave)));
                Assert.Equal(1f, Alpha(Cell(inv, fire)));

                Host.Click(bands[0]);
                Host.Click(row.Find("search"));
                // The ten frames let the typed "cle" reach the filter; after that only Cleave
                // matches, and the "All" count follows the search down to 1.
                Input.inputString = "cle";
                Engine.Frames(10);
                Assert.Equal(0.28f, Alpha(Cell(inv, fire)));
                Assert.Equal(1f, Alpha(Cell(inv, cleave)));
                Assert.Equal("All 1", string.Join(" ", bands[0].GetComponentsInChildren<TMP_Text>().Select(t => t.text)));

                // Escape with the search active clears it and restores full alpha, but the
                // inventory stays open.
                Input.Press(KeyCode.Escape);
                Engine.Frames(10);
                Assert.True(InventoryGui.IsVisible());
                Assert.Equal("", Text(row.Find("search/t")));
                Assert.Equal(1f, Alpha(Cell(inv, fire)));
            }
            finally { Empty(); }
        }
    
        [Fact]
        public void GemLooksPage_lists_the_boards_gems_and_stores_an_auras_switch_with_PoV()
        {
            var board = SkillBoard.Of(Player.m_localPlayer);
            board.Gems.Clear();
            // Fireball is placed first at "0,0" and the aura second at "1,0", yet the aura is
            // expected as row g0.
            board.Place("0,0", GemItems.ItemOf(new GemInstance { Def = Fireball, Rank = 1 }));
            board.Place("1,0", GemItems.ItemOf(new GemInstance { Def = Aura, Rank = 1 }));
            try
            {
                Transform inv = Host.OpenInventory();
                Host.Click(inv.Find("bag/looks"));
                Host.Click(inv.Find("dialogs/povlooks/panel/povgemlooks"));
                Engine.Frames(3);
                Transform list = inv.Find("dialogs/povskillgems/panel/page/rows/content/list");
                Assert.Equal("Flame aura", Text(list.Find("g0/n")));
                Assert.Equal("Visual effects", Text(list.Find("g0/v")));
                Assert.Equal("Fireball", Text(list.Find("g1/n")));
                // Fireball has no appearance option, so it shows this text instead of a switch.
                Assert.Equal("No appearance options", Text(list.Find("g1/o")));
                Engine.Frames(10);
                // After ten frames the knob rests at x 20 while the aura is not hidden; hiding it
                // moves the knob to x 2.
                Assert.Equal(20f, ((RectTransform)list.Find("g0/sw/knob")).anchoredPosition.x);

                Host.Click(list.Find("g0/sw"));
                Assert.True(GemLooks.IsHidden("flameaura"));
                Engine.Frames(10);
                Assert.Equal(2f, ((RectTransform)list.Find("g0/sw/knob")).anchoredPosition.x);
                // Showing the aura again through GemLooks and reopening the page puts the knob
                // back at 20, so the page reads the stored setting each time it opens.
                GemLooks.SetHidden("flameaura", false);
                inv = Host.OpenInventory();
                Host.Click(inv.Find("bag/looks"));
                Host.Click(inv.Find("dialogs/povlooks/panel/povgemlooks"));
                Engine.Frames(10);
                Assert.Equal(20f, ((RectTransform)inv.Find("dialogs/povskillgems/panel/page/rows/content/list/g0/sw/knob")).anchoredPosition.x);
            }
            finally { board.Gems.Clear(); Host.OpenInventory(); }
        }

        [Fact]
        public void CellEffects_dim_what_an_armed_rune_cannot_take_and_show_influence_and_quick_swap()
        {
            try
            {
                // Influence and quick swap come from custom data alone: only the sword gets a "PT
                // influence" child, and only the flagged wood gets a "QuickSwapFrame".
                var sword = Put("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, null, ("pt.influence", "frost"));
                var wood = Put("$item_wood", ItemDrop.ItemData.ItemType.Material, null, ("pov.quickswap", "1"));
                Transform inv = Host.OpenInventory();
                Assert.True(Cell(inv, sword).Find("PT influence").gameObject.activeSelf);
                Assert.Null(Cell(inv, wood).Find("PT influence"));
                Assert.True(Cell(inv, wood).Find("QuickSwapFrame").gameObject.activeSelf);
                Assert.Null(Cell(inv, sword).Find("QuickSwapFrame"));
                Assert.Equal(1f, Alpha(Cell(inv, wood)));
                // The flag moves from the wood to the sword. After the two clicks, the frame is
                // expected on the sword's current cell and gone from both the old cell and the
                // wood's cell.
                wood.m_customData.Remove("pov.quickswap");
                sword.m_customData["pov.quickswap"] = "1";
                Transform was = Cell(inv, sword);
                Host.Click(was);
                Host.Click(inv.Find("bag/PlayerGrid/cell7_3"));
                Assert.Null(Cell(inv, wood).Find("QuickSwapFrame"));
                Assert.Null(was.Find("QuickSwapFrame"));
                Assert.True(Cell(inv, sword).Find("QuickSwapFrame").gameObject.activeSelf);

                // While a rune is armed, items it cannot take, here the wood, dim to 0.35, which
                // differs from the filter's 0.28; the sword stays at 1.
                PassiveTree.Identify.armed = Put("$pov_rune", ItemDrop.ItemData.ItemType.Material);
                Engine.Frames(2);
                Assert.Equal(0.35f, Alpha(Cell(inv, wood)));
                Assert.Equal(1f, Alpha(Cell(inv, sword)));
                // Clearing the armed rune restores full alpha within two frames.
                PassiveTree.Identify.armed = null;
                Engine.Frames(2);
                Assert.Equal(1f, Alpha(Cell(inv, wood)));
            }
            finally { PassiveTree.Identify.armed = null; Empty(); }
        }

        [Fact]
        public void PovHotbarBindCells_keeps_PoVs_bind_squares_and_a_click_binds_the_armed_gem()
        {
            try
            {
                // The gem sits at (0,2), which is the cell "cell0_2", while the bind square
                // checked below is on "cell2_0" in row 0.
                var gem = Put("Cleave", ItemDrop.ItemData.ItemType.Misc, new Vector2i(0, 2), ("pov.gem", "cleave"), ("pov.rank", "3"));
                Transform inv = Host.OpenInventory();
                // The bind square exists but stays hidden until a gem is armed.
                Assert.False(inv.Find("bag/PlayerGrid/cell2_0/PT hotbar bind").gameObject.activeSelf);
                HotbarBindView.Arm(gem);
                Engine.Frames(2);
                Assert.True(inv.Find("bag/PlayerGrid/cell2_0/PT hotbar bind").gameObject.activeSelf);
                // "cell2_1" in the next row never gets a bind square.
                Assert.Null(inv.Find("bag/PlayerGrid/cell2_1/PT hotbar bind"));

                // Clicking the square binds the armed gem to slot 2, which LookOf reads back as
                // Cleave, and then disarms and hides the square again.
                Host.Click(inv.Find("bag/PlayerGrid/cell2_0/PT hotbar bind"));
                var bind = new HotbarBinds.Bind();
                HotbarBinds.LookOf(Player.m_localPlayer, 2, ref bind);
                Assert.Same(Cleave, bind.Def);
                Assert.False(HotbarBindView.Armed);
                Assert.False(inv.Find("bag/PlayerGrid/cell2_0/PT hotbar bind").gameObject.activeSelf);
            }
            finally { HotbarBindView.Disarm(); Empty(); }
        }

        [Fact]
        public void HotbarGemMarks_show_bound_gems_on_the_hotbar_greyed_where_they_do_not_fit_or_left_the_board()
        {
            var board = SkillBoard.Of(Player.m_localPlayer);
            // Cleave must be on the skill board for its hotbar marks to show in full colour.
            board.Place("0,-1", GemItems.ItemOf(new GemInstance { Def = Cleave, Rank = 1 }));
            try
            {
                // The sword in slot 4 fits Cleave and the wood in slot 5 does not, so the two
                // binds show the two fit states.
                Put("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Vector2i(4, 0));
                Put("$item_wood", ItemDrop.ItemData.ItemType.Material, new Vector2i(5, 0));
                HotbarBinds.Set(4, new GemInstance { Def = Cleave, Rank = 1 });
                HotbarBinds.Set(5, new GemInstance { Def = Cleave, Rank = 1 });
                Engine.Frames(2);
                Transform hotbar = LanlaNia.Hud.HudRoot.Root.Find("hotbar");
                Image fits = hotbar.Find("slot4/PovBind").GetComponent<Image>();
                // The mark's sprite is named after the gem id, and a fitting bind is drawn white
                // with "No fit" off.
                Assert.Equal("cleave", fits.sprite.name);
                Assert.Equal(Color.white, fits.color);
                Assert.False(fits.transform.Find("No fit").GetComponent<Image>().enabled);
                Image not = hotbar.Find("slot5/PovBind").GetComponent<Image>();
                Assert.True(not.transform.Find("No fit").GetComponent<Image>().enabled);
                // A bind that does not fit shows "No fit" and is greyed to 0.55 on all channels.
                Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 0.55f), not.color);
                // Slot 6 has no bind, so it has no PovBind mark at all.
                Assert.Null(hotbar.Find("slot6/PovBind"));

                // Slot 6 now holds a bind but no item, so HideEmpty hides its mark while the wood
                // slot's mark stays visible; turning HideEmpty off brings it back.
                HotbarBinds.Set(6, new GemInstance { Def = Cleave, Rank = 1 });
                LanlaNia.Hud.HotbarView.HideEmpty.Value = true;
                Engine.Frames(15);
                Assert.False(hotbar.Find("slot6/PovBind").gameObject.activeSelf);
                Assert.True(not.gameObject.activeSelf);
                LanlaNia.Hud.HotbarView.HideEmpty.Value = false;
                Engine.Frames(15);
                Assert.True(hotbar.Find("slot6/PovBind").gameObject.activeSelf);

                // Once the gem leaves the board, even the fitting bind greys to 0.45 with alpha
                // 0.35, and "No fit" is off on the wood slot.
                board.Gems.Remove("0,-1");
                Engine.Frames(15);
                Assert.Equal(new Color(0.45f, 0.45f, 0.45f, 0.35f), fits.color);
                Assert.False(not.transform.Find("No fit").GetComponent<Image>().enabled);
            }
            finally { LanlaNia.Hud.HotbarView.HideEmpty.Value = false; board.Gems.Clear(); Empty(); }
        }
    }
}

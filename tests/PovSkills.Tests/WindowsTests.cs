/*
 * Tests the windows the bridge adds to the inventory: the skill gem board, the stats sheet and
 * skills cards, the loot filter, the PvP icon, tooltips, and a window that fails on its own. Each
 * test opens the inventory through Host, clicks by transform path, and asserts on text, sprite
 * names and shown state. Art names every sprite it makes, so a sprite's name tells which picture
 * is showing.
 */
using System.Linq;
using LanlaNia.Core;
using PassiveTree;
using PassiveTree.Gems;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class WindowsTests
    {
        public WindowsTests() => Host.Start();

        /// <summary>
        /// An 8×8 sprite carrying the given name, since the tests compare sprites by name.
        /// </summary>
        static Sprite Art(string name)
        {
            var s = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            s.name = name;
            return s;
        }

        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;

        [Fact]
        public void SkillsWindow_opens_from_its_badge_with_the_players_gems_and_closes_again()
        {
            var gem = new ItemDrop.ItemData { m_shared = { m_name = "$pov_gem_fireball", m_icons = new[] { Art("fireball") } } };
            // Places the gem on hex "1,0" of the player's board, so that hex should show the gem's
            // fireball icon.
            SkillBoard.Of(Player.m_localPlayer).Place("1,0", gem);
            Transform inv = Host.OpenInventory();
            Transform badge = inv.Find("bag/povskillgembtn");
            Assert.Equal("hexagon", badge.Find("i").GetComponent<Image>().sprite.name);

            Host.Click(badge);
            Assert.True(Host.Shown(inv, "povskillgem"));
            Transform panel = inv.Find("dialogs/povskillgem/panel");
            Assert.Equal("SKILL GEM", Text(panel.Find("title")));
            Transform hex = panel.Find("host/gemboard/povboardscale/board/hex 1,0");
            Assert.Equal("fireball", hex.GetComponent<Image>().sprite.name);

            // The badge toggles: the second click closes the window and the third reopens it. With
            // the inventory hidden, ShowSkills brings the window back within three frames.
            Host.Click(badge);
            Assert.False(Host.Shown(inv, "povskillgem"));
            Host.Click(badge);
            InventoryGui.instance.Hide();
            Engine.Frames(2);
            PassiveTree.Gear.Module.ShowSkills();
            Engine.Frames(3);
            Assert.True(Host.Shown(inv, "povskillgem"));
        }

        [Fact]
        public void StatsWindow_shows_the_character_sheet_and_the_Skills_tab_the_skill_cards()
        {
            Player player = Player.m_localPlayer;
            PassiveTree.Character c = PassiveTree.Character.Of(player);
            // Fire is expected as "40%", Strength and Life as plain numbers, and Critical chance
            // in row c2 as 7.5.
            c.Level = 12;
            c.Stats["Strength"] = 30f;
            c.Stats["Life"] = 140f;
            c.Stats["Fire"] = 40f;
            c.Stats["Critical chance"] = 7.5f;
            // Swords at level 25 with 30 accumulated. The card shows the level and 30 divided by
            // the next level's requirement as a rounded percent.
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 25f;
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_accumulator = 30f;
            Localization.instance.m_translations["skill_swords"] = "Swords";
            Transform inv = Host.OpenInventory();

            Host.Click(inv.Find("bag/povstatsbtn"));
            Transform page = inv.Find("dialogs/povstats/panel/page");
            Assert.Equal(player.GetPlayerName(), Text(page.Find("name")));
            Assert.Equal("Level 12", Text(page.Find("level")));
            Assert.Equal(("30", "STRENGTH"), (Text(page.Find("card0_0/v")), Text(page.Find("card0_0/n"))));
            Assert.Equal(("140", "LIFE"), (Text(page.Find("card1_0/v")), Text(page.Find("card1_0/n"))));
            Assert.Equal(("40%", "FIRE"), (Text(page.Find("card3_0/v")), Text(page.Find("card3_0/n"))));
            // Of the four chips, only three are active.
            Assert.Equal(new[] { "Damage", "Defence", "Other" },
                Enumerable.Range(0, 4).Select(i => page.Find("tabs/chip" + i)).Where(t => t.gameObject.activeSelf).Select(t => Text(t.Find("t"))));
            Assert.Equal("Critical chance", Text(page.Find("rows/content/c2/n")));
            Assert.Equal("7.5", Text(page.Find("rows/content/c2/v")));

            // The Skills tab swaps the stats window for the skills window.
            Host.Click(inv.Find("tabs/tab1"));
            Assert.False(Host.Shown(inv, "povstats"));
            Transform card = inv.Find("dialogs/povskills/panel/page/skills/content").Cast<Transform>()
                .First(t => t.gameObject.activeSelf && Text(t.Find("n")) == "Swords");
            Assert.Equal("25", Text(card.Find("l")));
            Assert.Equal(Mathf.RoundToInt(30f / player.GetSkills().GetSkill(Skills.SkillType.Swords).GetNextLevelRequirement() * 100f) + "%", Text(card.Find("x")));

            // With SkillsFrozen set, the click leaves stats shown and opens neither the bridge's
            // skills window nor the game's skills dialog.
            LanlaNia.Mods.Pov.SkillsFrozen = true;
            Host.Click(inv.Find("tabs/tab1"));
            LanlaNia.Mods.Pov.SkillsFrozen = false;
            Assert.True(Host.Shown(inv, "povstats"));
            Assert.False(Host.Shown(inv, "povskills"));
            Assert.False(InventoryGui.instance.m_skillsDialog.activeSelf);
        }

        [Fact]
        public void LootFilterWindow_lists_the_groups_moves_items_back_to_Normal_and_picks_new_ones()
        {
            // Ruby and Amber prefabs are added only when absent, each with a named icon and a
            // translation, since ObjectDB outlives a single test.
            foreach (string prefab in new[] { "Ruby", "Amber" })
            {
                if (ObjectDB.instance.GetItemPrefab(prefab)) continue;
                var drop = new GameObject(prefab).AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
                drop.m_itemData.m_shared.m_icons = new[] { Art(prefab) };
                Localization.instance.m_translations["item_" + prefab.ToLowerInvariant()] = prefab;
                ObjectDB.instance.m_items.Add(drop.gameObject);
            }
            // Ruby goes in Rare, group 3, and Amber in Normal.
            LootFilter.Set("Ruby", LootFilter.Group.Rare);
            LootFilter.Set("Amber", LootFilter.Group.Normal);
            Transform inv = Host.OpenInventory();

            Host.Click(inv.Find("tabs/lootfilter"));
            Transform page = inv.Find("dialogs/povlootfilter/panel/page");
            Transform cards = page.Find("main/groups/content/cards");
            Assert.Equal(new[] { "1 · Ignore", "2 · Normal", "3 · Rare", "4 · Very rare", "5 · Unique", "6 · Legendary" },
                Enumerable.Range(1, 6).Select(g => Text(cards.Find("g" + g + "/t"))));
            Assert.Equal("Ruby", cards.Find("g3/c0/icon").GetComponent<Image>().sprite.name);

            // Clicking Ruby's card in group 3 moves it back to Normal. Clicking g3/c0 again opens
            // the picker, and picking Amber puts Amber in group 3, shown as "3" on its cell.
            Host.Click(cards.Find("g3/c0"));
            Assert.Equal(LootFilter.Group.Normal, LootFilter.OfPrefab("Ruby"));
            Host.Click(cards.Find("g3/c0"));
            Assert.True(page.Find("pick").gameObject.activeSelf);
            Transform amber = page.Find("pick/items/content").Cast<Transform>()
                .First(t => t.name.StartsWith("i") && t.gameObject.activeSelf && t.Find("icon").GetComponent<Image>().sprite.name == "Amber");
            Host.Click(amber);
            Assert.Equal(LootFilter.Group.Rare, LootFilter.OfPrefab("Amber"));
            Assert.Equal("3", Text(amber.Find("g")));
        }

        [Fact]
        public void LootFilterWindow_Escape_leaves_the_picker_first_then_the_window_and_keeps_the_inventory()
        {
            Transform inv = Host.OpenInventory();
            Host.Click(inv.Find("bag/povlootfilterbtn"));
            Transform page = inv.Find("dialogs/povlootfilter/panel/page");
            // The last child of group 1 whose name starts with "c" opens the picker.
            Host.Click(page.Find("main/groups/content/cards/g1").Cast<Transform>().Last(t => t.name.StartsWith("c")));
            Assert.True(page.Find("pick").gameObject.activeSelf);

            // The first Escape closes only the picker and the second closes the window; the
            // inventory stays visible throughout.
            Input.Press(KeyCode.Escape);
            Engine.Frames(2);
            Assert.False(page.Find("pick").gameObject.activeSelf);
            Assert.True(Host.Shown(inv, "povlootfilter"));
            Input.Press(KeyCode.Escape);
            Engine.Frames(2);
            Assert.False(Host.Shown(inv, "povlootfilter"));
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void Opening_one_window_closes_the_other()
        {
            Transform inv = Host.OpenInventory();
            Host.Click(inv.Find("bag/povskillgembtn"));
            Host.Click(inv.Find("bag/povstatsbtn"));
            Assert.True(Host.Shown(inv, "povstats"));
            Assert.False(Host.Shown(inv, "povskillgem"));
            // povtab1 in the stats panel switches over to the skill gem window and closes stats.
            Host.Click(inv.Find("dialogs/povstats/panel/povtab1"));
            Assert.True(Host.Shown(inv, "povskillgem"));
            Assert.False(Host.Shown(inv, "povstats"));
        }

        [Fact]
        public void PvpIcon_shows_a_shield_while_PvP_is_off_and_the_sword_while_on()
        {
            Transform inv = Host.OpenInventory();
            Image icon = inv.Find("tabs/tab4/icon").GetComponent<Image>();
            // One frame after PvP is set off, the icon is shield-check. Clicking the tab turns PvP
            // on and shows the sword straight away; PvP is then set off again.
            InventoryGui.instance.m_pvp.isOn = false;
            Engine.Frames(1);
            Assert.Equal("shield-check", icon.sprite.name);
            Host.Click(inv.Find("tabs/tab4"));
            Assert.True(InventoryGui.instance.m_pvp.isOn);
            Assert.Equal("sword", icon.sprite.name);
            InventoryGui.instance.m_pvp.isOn = false;
        }

        [Fact]
        public void WindowTooltips_show_on_the_bridges_windows_while_SeneaLs_tooltips_are_off_and_never_with_nothing_shown()
        {
            Transform inv = Host.OpenInventory();
            // A plain rect with a bound tooltip titled "Plain". Unlike the bridge's windows, it
            // must show nothing while tooltips are Off.
            var plain = LanlaNia.Components.Ui.TL(inv, "plain", 0f, 0f, 10f, 10f);
            LanlaNia.Components.Tooltip.Bind(plain, () => LanlaNia.Inv.Tips.Text(null, "Plain", ""));
            var tooltips = Prefs.Tooltips.Entry;
            try
            {
                tooltips.Value = Prefs.Mode.Off;
                Pointer.Enter(inv.Find("bag/povstatsbtn").gameObject);
                Engine.Frames(10);
                Assert.Equal("Stats", Text(GameObject.Find("SeneaL Tooltip").transform.Find("panel/title")));
                Pointer.Enter(plain.gameObject);
                Engine.Frames(10);
                Assert.Null(GameObject.Find("SeneaL Tooltip"));

                // The Nothing mode hides even the bridge windows' tooltips.
                tooltips.Value = Prefs.Mode.Nothing;
                Pointer.Enter(inv.Find("bag/povstatsbtn").gameObject);
                Engine.Frames(10);
                Assert.Null(GameObject.Find("SeneaL Tooltip"));
            }
            finally
            {
                tooltips.Value = Prefs.Mode.On;
                Pointer.Exit();
            }
        }
    
        [Fact]
        public void A_window_whose_host_fails_turns_off_alone_and_says_why()
        {
            // The sheet-fault run throws from the character sheet. Only the Stats window and its
            // badge go off, and the skill gem window still opens.
            string run = Isolated.Run("sheet-fault");
            Assert.Contains("[Error:SeneaL PoV Bridge] Stats window turned off: System.Reflection.TargetInvocationException", run);
            Assert.Contains("the sheet broke", run);
            Assert.Contains("stats badge shown: False", run);
            Assert.Contains("stats window shown: False", run);
            Assert.Contains("skill gem window shown: True", run);
        }
    }
}

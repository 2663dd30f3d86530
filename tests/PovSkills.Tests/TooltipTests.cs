/*
 * Tests of PoV's additions to SeneaL UI's item tooltip, checked by what the player sees. Each test
 * puts items with PoV data in the bag and opens the inventory. It then rests the pointer on an
 * item's cell and reads the cards' rows, the keys line, the compare card, the glow and the wiki
 * page as Shift and Alt go down and up. The last test checks the dump command. The world, bag and
 * log are shared by all tests, so each Held item undoes its own changes when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PovSkills.Tests
{
    public class TooltipTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, but Host.Start returns at once after its first
        /// call, so every test runs in the one world.
        /// </summary>
        public TooltipTests() => Host.Start();

        /// <summary>An item in the bag with PoV's data; taken out again when the test ends.</summary>
        sealed class Held : IDisposable
        {
            internal readonly ItemDrop.ItemData Item;

            /// <summary>
            /// Each pov pair becomes a custom data entry; a key given twice keeps its last value.
            /// </summary>
            internal Held(string name, ItemDrop.ItemData.ItemType type, params (string Key, string Value)[] pov)
            {
                Item = new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type } };
                foreach (var (key, value) in pov) Item.m_customData[key] = value;
                Player.m_localPlayer.GetInventory().AddItem(Item);
            }

            /// <summary>
            /// Order matters: the item leaves the bag, both modifiers are released and the pointer
            /// leaves before the two frames run, so the next test's first hover starts with no keys
            /// held.
            /// </summary>
            public void Dispose()
            {
                Player.m_localPlayer.GetInventory().RemoveItem(Item);
                Input.Hold(KeyCode.LeftShift, false);
                Input.Hold(KeyCode.LeftAlt, false);
                Pointer.Exit();
                Engine.Frames(2);
            }
        }

        /// <summary>
        /// Gives null when no object of that name exists; the default is SeneaL's own card, and
        /// tests pass a name to look up the compare card.
        /// </summary>
        static Transform Card(string name = "SeneaL Tooltip") => GameObject.Find(name)?.transform.Find("panel");

        /// <summary>The card's rows as «label = value», headers in brackets.</summary>
        static List<string> Rows(Transform panel) =>
            panel.Cast<Transform>().Where(t => t.name.StartsWith("row") && t.gameObject.activeSelf)
                .Select(t => t.Find("label").GetComponent<TMP_Text>().text + " = " + t.Find("value").GetComponent<TMP_Text>().text).ToList();

        /// <summary>
        /// Reopens the inventory so a card from an earlier hover is gone, then finds the cell by
        /// the item's grid position (cellX_Y) and waits ten frames for the tooltip to appear.
        /// </summary>
        static Transform Hover(Held held)
        {
            Transform inv = Host.OpenInventory();
            Transform cell = inv.Find("bag/PlayerGrid/cell" + held.Item.m_gridPos.x + "_" + held.Item.m_gridPos.y);
            Pointer.Enter(cell.gameObject);
            Engine.Frames(10);
            return cell;
        }

        /// <summary>
        /// The card's hint line, listing the modifier keys and what they do.
        /// </summary>
        static string Keys(Transform panel) => panel.Find("keys").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Without Shift the card shows only the game's STATS rows. With Shift, Evasion +12 gets a
        /// DEFENSE header, Armor +0 is dropped, and the implicit shows its name with an empty value
        /// while the affix keeps +8. Corrupted "1" adds a red row, and Rare with Tier 1 closes the
        /// list. The tags Melee and Fire stay hidden until Alt is also held.
        /// </summary>
        [Fact]
        public void TooltipRows_adds_PoVs_section_while_Shift_is_held_and_its_details_on_Alt()
        {
            using var sword = new Held("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon,
                ("pov.rarity", "Rare"), ("pov.stats", "Evasion|+12\nArmor|+0\n$item_blockarmor|+20"), ("pov.implicits", "Life leech|2%"),
                ("pov.affixes", "Fire damage|+8"), ("pov.tags", "Melee,Fire"), ("pov.corrupted", "1"));
            Hover(sword);
            // The plug-in logs the state of this feature at load; the test requires it to be on.
            Assert.Contains(Host.Log, l => l.EndsWith("PoV rows in item tooltips: on"));
            Assert.Equal(new[] { "STATS = ", "[item_weight] = 1.0", "[item_quality] = 1" }, Rows(Card()));

            Input.Hold(KeyCode.LeftShift, true);
            Engine.Frames(3);
            List<string> rows = Rows(Card());
            Assert.Equal(new[] { "DEFENSE = ", "Evasion = +12", "STATS = ", "[item_weight] = 1.0", "[item_quality] = 1", "POV AFFIXES = " }, rows.Take(6));
            Assert.Contains("<size=115%>Life leech</size> = ", rows);
            Assert.Contains("<size=115%>Fire damage</size> = +8", rows);
            Assert.Contains("<size=115%><color=#EB3B42>Corrupted</color></size> = ", rows);
            Assert.Contains("[item_blockarmor] = +20", rows);
            Assert.Equal(new[] { "Rare = ", "Tier = 1" }, rows.Skip(rows.Count - 2));
            Assert.DoesNotContain(rows, r => r.StartsWith("Armor"));
            Assert.DoesNotContain(rows, r => r.StartsWith("Melee"));
            Assert.StartsWith("[Alt] Details", Keys(Card()));

            Input.Hold(KeyCode.LeftAlt, true);
            Engine.Frames(3);
            Assert.Contains("Melee = ", Rows(Card()));
            Assert.Contains("Fire = ", Rows(Card()));
        }

        /// <summary>
        /// The worn helmet is the comparison: hovering another helmet shows the Compare hint, but
        /// the compare card only appears with Shift. A shield, with no shield worn, gets neither
        /// the hint nor the card.
        /// </summary>
        [Fact]
        public void TooltipCompare_shows_the_worn_item_beside_on_Shift_and_nothing_with_none_worn()
        {
            using var worn = new Held("$item_helmet_old", ItemDrop.ItemData.ItemType.Helmet, ("pov.affixes", "Frost damage|+3"));
            worn.Item.m_equipped = true;
            using var helmet = new Held("$item_helmet", ItemDrop.ItemData.ItemType.Helmet);
            using var shield = new Held("$item_shield", ItemDrop.ItemData.ItemType.Shield);
            Hover(helmet);
            Assert.EndsWith("[Shift] Compare", Keys(Card()));
            Assert.Null(Card("LanlaNia_TooltipCompare"));

            Input.Hold(KeyCode.LeftShift, true);
            Engine.Frames(3);
            // This reference is kept and checked again after the shield hover: the card is
            // expected to be deactivated, not destroyed.
            Transform card = Card("LanlaNia_TooltipCompare");
            Assert.True(card.gameObject.activeInHierarchy);
            Assert.Equal("[item_helmet_old]", card.Find("title").GetComponent<TMP_Text>().text);
            Assert.Equal("Worn now · Helmet", card.Find("sub").GetComponent<TMP_Text>().text);
            Assert.Contains("<size=115%>Frost damage</size> = +3", Rows(card));

            Hover(shield);
            Assert.DoesNotContain("Compare", Keys(Card()));
            Assert.False(card.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Only Legendary gets the glow child. Its size must match the card's, and the Rare band's
        /// card has no such child at all.
        /// </summary>
        [Fact]
        public void LegendaryGlow_lights_a_Legendary_items_frame_and_no_lower_rarity()
        {
            using var ring = new Held("$item_ring", ItemDrop.ItemData.ItemType.Utility, ("pov.rarity", "Legendary"));
            using var band = new Held("$item_band", ItemDrop.ItemData.ItemType.Utility, ("pov.rarity", "Rare"));
            Hover(ring);
            Transform glow = Card().Find("LegendaryFrameGlow");
            Assert.Equal(PassiveTree.Rarity.Of(PassiveTree.ItemRarity.Legendary).Name, glow.GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(((RectTransform)Card()).sizeDelta, ((RectTransform)glow).sizeDelta);

            Hover(band);
            Assert.Null(Card().Find("LegendaryFrameGlow"));
        }

        /// <summary>
        /// Registers the term so the affix's link has a wiki entry. With Shift alone the label is
        /// plain, with no TermSense. Alt adds an underline, and resting on the label opens the wiki
        /// page while the card stays. Releasing Alt closes both the card and the page.
        /// </summary>
        [Fact]
        public void TooltipLinks_underline_on_Alt_and_a_link_shows_its_wiki_entry()
        {
            Wiki.Terms["bleed"] = new Wiki.Term { Shown = "Bleed", Text = "Bleeding deals damage over time." };
            using var axe = new Held("$item_axe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, ("pov.affixes", "<link=\"bleed\">Bleed</link>|+10%"));
            Hover(axe);
            Input.Hold(KeyCode.LeftShift, true);
            Engine.Frames(3);
            TextMeshProUGUI label = Card().GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.text.Contains("<link=\"bleed\">"));
            Assert.Null(label.GetComponent<TermSense>());

            Input.Hold(KeyCode.LeftAlt, true);
            Engine.Frames(3);
            label = Card().GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.text.Contains("<link=\"bleed\">"));
            Assert.NotNull(label.transform.Find("Underline"));
            Pointer.Enter(label.gameObject);
            Engine.Frames(3);
            Assert.Equal("Bleeding deals damage over time.", GameObject.Find("PoV Wiki").transform.Find("page/text").GetComponent<TMP_Text>().text);
            Assert.NotNull(Card());

            Input.Hold(KeyCode.LeftAlt, false);
            Engine.Frames(3);
            Assert.Null(Card());
            Assert.False(GameObject.Find("PoV Wiki").transform.Find("page").gameObject.activeSelf);
        }

        /// <summary>
        /// Adds a prefab to the shared ObjectDB so the pattern form has something to match; finally
        /// removes it and the console again.
        /// </summary>
        [Fact]
        public void TestCommand_dumps_the_bag_or_the_prefabs_that_match_and_a_bad_pattern_writes_nothing()
        {
            using var sword = new Held("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, ("pov.rarity", "Rare"), ("pov.affixes", "Fire damage|+8"));
            var prefab = new GameObject("SwordBronze");
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_sword_bronze";
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero) };
            ObjectDB.instance.m_items.Add(prefab);
            var console = new GameObject("Console").AddComponent<Terminal>();
            // The dump goes under the BepInEx root, which Host.Start set to a fresh temp folder,
            // so no earlier run's file is read.
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "povtip-dump.txt");
            try
            {
                // With no pattern the bag is dumped. The sword has no prefab, hence "(?)", and its
                // affix, kind, title and Alt key line appear.
                console.TryRunCommand("pov_tip_dump");
                Assert.Equal("written: " + path, console.m_chatBuffer.Last());
                string dump = File.ReadAllText(path);
                Assert.Contains("==== $item_sword (?)", dump);
                Assert.Contains("  Kind: Rare  ·  Tier 1", dump);
                Assert.Contains("    Name: Fire damage", dump);
                Assert.Contains("  Title: [item_sword] | Sub: OneHandedWeapon", dump);
                Assert.Contains("  key Alt: Details", dump);

                // The pattern picks the SwordBronze prefab, and the rewritten file holds only it,
                // not the bag's sword.
                console.TryRunCommand("pov_tip_dump ^swordb");
                dump = File.ReadAllText(path);
                Assert.Contains("==== $item_sword_bronze (SwordBronze)", dump);
                Assert.DoesNotContain("==== $item_sword (", dump);

                // "[sword" is not a valid regular expression, so parsing throws an
                // ArgumentException. The file must stay as the previous run left it, and the
                // chat's last line is only the echoed command, not a "written" line.
                Assert.ThrowsAny<ArgumentException>(() => console.TryRunCommand("pov_tip_dump [sword"));
                Assert.Equal(dump, File.ReadAllText(path));
                Assert.Equal("pov_tip_dump [sword", console.m_chatBuffer.Last());
            }
            finally
            {
                ObjectDB.instance.m_items.Remove(prefab);
                UnityEngine.Object.Destroy(console.gameObject);
            }
        }
    }
}

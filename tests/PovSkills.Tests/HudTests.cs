/*
 * Exercises the HUD side of the bridge through the shared Host start, asserting on what the loaded
 * UI draws: map pins, login and title resets, the cape hold, the boss modifier row, the build
 * hover, the minion panel and the status-effect strip. The helpers build bare items, equip them by
 * right-clicking their bag cells in a freshly opened inventory, and strip the local player
 * afterwards. All tests share one process, one world and one local player, so each test clears the
 * pins, items, effects or objects it added in a finally block. Frames are advanced explicitly
 * because the HUD updates per frame.
 */
using System.Linq;
using System.Reflection;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Map;
using LanlaNia.Mods;
using LanlaNia.Patches;
using PassiveTree.Encounters;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PovSkills.Tests
{
    public class HudTests
    {
        /// <summary>
        /// Every test instance calls Start, which returns at once after the first call, so the
        /// whole class shares one world and one set of loaded plug-ins.
        /// </summary>
        public HudTests() => Host.Start();

        static Inventory Bag => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Builds an item with only a name, type and optional set name, and adds it to the given
        /// player's inventory so that AddItem assigns the grid position that Use later looks up.
        /// </summary>
        static ItemDrop.ItemData Gear(Player who, string name, ItemDrop.ItemData.ItemType type, string set = "")
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type, m_setName = set } };
            who.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>A right-click on the item's cell in the open inventory's bag.</summary>
        static void Use(ItemDrop.ItemData item) =>
            UnityEngine.EventSystems.Pointer.Click(Host.OpenInventory().Find("bag/PlayerGrid/cell" + item.m_gridPos.x + "_" + item.m_gridPos.y).gameObject, PointerEventData.InputButton.Right);

        /// <summary>
        /// Leaves the local player with no cape held, nothing equipped and an empty bag, so the
        /// next test starts from a known state.
        /// </summary>
        static void Undress()
        {
            CapeSlot.Clear(Player.m_localPlayer, false);
            // Loops over a copy, so the loop does not depend on the item list staying unchanged
            // while items are unequipped.
            foreach (ItemDrop.ItemData item in Bag.GetAllItems().ToArray()) Player.m_localPlayer.UnequipItem(item);
            Bag.GetAllItems().Clear();
        }

        [Fact]
        public void HallsPins_keeps_PoVs_art_on_its_own_pins_and_SeneaLs_icon_on_the_others()
        {
            var art = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            art.name = "pov_halls_gate";
            // A pin shown with its own sprite should keep that sprite, while the plain pin added
            // next should be drawn with the UI's own "map-pin-line" icon.
            Pins.Show("halls_gate", "Halls gate", new Vector3(10, 0, 5), art);
            Minimap.PinData home = Minimap.instance.AddPin(Vector3.zero, Minimap.PinType.Icon3, "home", true, false);
            try
            {
                Engine.Frames(2);
                Minimap.PinData gate = Minimap.instance.m_pins.Find(p => p.m_name == "Halls gate");
                Assert.Same(art, MapPins.Drawn[gate]);
                Assert.Equal("map-pin-line", MapPins.Drawn[home].name);
            }
            finally { Minimap.instance.m_pins.Clear(); }
        }

        [Fact]
        public void SeneaLRelogSafety_clears_old_marks_on_login_and_puts_slot_counts_and_pad_rings_back_at_the_title()
        {
            // One live mark adds exactly one pin, the baseline that the login step must clear.
            LiveMarks.Mark(new ZDOID(3, 1), "Portal", new Vector3(1, 0, 1));
            Assert.Single(Minimap.instance.m_pins);
            try
            {
                // Pad mode has to be on for PadNav to create its private _ring, which is read by
                // reflection below.
                Pad.On = true;
                Host.OpenInventory();
                // SetLocalPlayer stands in for a login: it should empty the marks and pins and set
                // the quick-slot count to the bag width.
                Player.m_localPlayer.SetLocalPlayer();
                Assert.Equal(0, LiveMarks.Count);
                Assert.Empty(Minimap.instance.m_pins);
                Assert.Equal(Bag.GetWidth(), PlayerSlotPatches.Quick);
                FieldInfo ring = typeof(PadNav).GetField("_ring", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.NotNull(ring.GetValue(null));

                // Creating the title-screen component stands in for a return to the title, which
                // should reset the slot count to 0 and drop the ring.
                new GameObject("FejdStartup").AddComponent<FejdStartup>();
                Assert.Equal(0, PlayerSlotPatches.Quick);
                Assert.Null(ring.GetValue(null));
            }
            finally { Pad.On = false; InventoryGui.instance.Hide(); Minimap.instance.m_pins.Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void CapeHoldReset_drops_the_dead_characters_hold_so_the_new_one_holds_its_cape()
        {
            // A second player equips a backpack and then a cape and is destroyed, leaving any hold
            // it had behind; the local player must still be able to hold its own cape afterwards.
            Player old = new GameObject("OldPlayer").AddComponent<Player>();
            old.EquipItem(Gear(old, "$item_backpack_adventure", ItemDrop.ItemData.ItemType.Shoulder));
            old.EquipItem(Gear(old, "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder));
            Object.Destroy(old.gameObject);
            Engine.Frames(1);
            // Clearing the local bag gives the new items known cells for Use.
            Bag.GetAllItems().Clear();
            try
            {
                Player me = Player.m_localPlayer;
                // The backpack goes on first, as in the next test, before the cape is expected to
                // go into the hold.
                Use(Gear(me, "$item_backpack_adventure", ItemDrop.ItemData.ItemType.Shoulder));
                ItemDrop.ItemData cape = Gear(me, "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder);
                Use(cape);
                Assert.Same(cape, CapeSlot.Item);
            }
            finally { Undress(); InventoryGui.instance.Hide(); }
        }

        [Fact]
        public void CapeSlotFixes_counts_the_held_cape_toward_its_set_keeps_a_quiver_out_of_the_hold_and_drops_the_cape_taken_off()
        {
            Player me = Player.m_localPlayer;
            Bag.GetAllItems().Clear();
            try
            {
                Use(Gear(me, "$item_backpack_adventure", ItemDrop.ItemData.ItemType.Shoulder));
                Use(Gear(me, "$item_helmet_lox", ItemDrop.ItemData.ItemType.Helmet, "lox"));
                ItemDrop.ItemData cape = Gear(me, "$item_cape_lox", ItemDrop.ItemData.ItemType.Shoulder, "lox");
                // A set size of 2 means the helmet plus the held cape completes the set, so the
                // set effect should appear only while both count.
                cape.m_shared.m_setSize = 2;
                cape.m_shared.m_setStatusEffect = "SetEffect_Lox";
                Use(cape);
                Assert.Same(cape, CapeSlot.Item);
                Assert.Contains("SetEffect_Lox", me.m_equipmentStatusEffects);

                // A clone of the HL_QuiverHunter prefab item, so the shared prefab data is left
                // untouched; using it must not push the held cape out.
                ItemDrop.ItemData quiver = ObjectDB.instance.GetItemPrefab("HL_QuiverHunter").GetComponent<ItemDrop>().m_itemData.Clone();
                Bag.AddItem(quiver);
                Use(quiver);
                Assert.Same(cape, CapeSlot.Item);

                // Using the held cape takes it off: the hold empties, the set count falls from 2
                // to 1 (the helmet alone), and the effect goes.
                Use(cape);
                Assert.Null(CapeSlot.Item);
                Assert.Equal(1, me.GetSetCount("lox"));
                Assert.DoesNotContain("SetEffect_Lox", me.m_equipmentStatusEffects);
                Use(cape);
                Assert.Same(cape, CapeSlot.Item);
                Assert.Contains("SetEffect_Lox", me.m_equipmentStatusEffects);
                // Taking off the helmet must leave the re-equipped cape in the hold.
                Use(me.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_helmet_lox"));
                Assert.Same(cape, CapeSlot.Item);
            }
            finally { Undress(); InventoryGui.instance.Hide(); }
        }

        [Fact]
        public void BossModifiers_puts_PoVs_modifier_row_under_the_bosss_card_and_fades_it_with_the_card()
        {
            var boss = new GameObject("Eikthyr").AddComponent<Character>();
            boss.m_name = "Eikthyr";
            boss.m_boss = true;
            // Two modifier names, so that the row gets a child named "Armoured" whose corners can
            // be measured.
            boss.gameObject.AddComponent<PassiveTree.BossModifiers>().Names.AddRange(new[] { "Hasted", "Armoured" });
            try
            {
                EnemyHud.instance.ShowHud(boss, false);
                Engine.Frames(2);
                RectTransform row = (RectTransform)GameObject.Find("EnemyHud Eikthyr").transform.Find("PT_RarityModifiers");
                Transform card = GameObject.Find("SeneaL HUD").transform.Find("bosses/boss0");
                var corners = new Vector3[4];
                ((RectTransform)card.Find("track")).GetWorldCorners(corners);
                var marks = new Vector3[4];
                ((RectTransform)row.Find("Armoured")).GetWorldCorners(marks);
                Assert.Equal(corners[3].x, marks[2].x, 2);
                Assert.Equal(corners[3].y - 2f, marks[2].y, 2);
                // The row ignores its parents' canvas groups, so its fading comes only from the
                // bridge copying the card's alpha, which the following steps check by setting the
                // card to 0.
                Assert.True(row.GetComponent<CanvasGroup>().ignoreParentGroups);

                card.GetComponent<CanvasGroup>().alpha = 0f;
                Engine.Frames(2);
                Assert.Equal(0f, row.GetComponent<CanvasGroup>().alpha);
            }
            finally { Object.Destroy(boss.gameObject); Engine.Frames(2); }
        }

        [Fact]
        public void BallistaCount_adds_the_ballistas_built_and_allowed_to_the_build_hover()
        {
            var prefab = new GameObject("PT_Ballista").AddComponent<Piece>();
            prefab.m_name = "Ballista";
            prefab.m_description = "Shoots bolts.";
            var built = new GameObject("PT_Ballista(Clone)").AddComponent<Piece>();
            // One built clone credited to the local player gives the 1 in "1/3"; the stat of 2
            // gives a limit of 3, one more than the stat.
            built.m_creator = Player.m_localPlayer.GetPlayerID();
            PassiveTree.Character.Of(Player.m_localPlayer).Stats["Ballistas"] = 2f;
            try
            {
                Player.m_localPlayer.m_buildPiece = prefab;
                Engine.Frames(3);
                var desc = GameObject.Find("SeneaL HUD").transform.Find("buildinfo/desc").GetComponent<TMPro.TMP_Text>();
                Assert.Equal("Shoots bolts.\n<color=#E0B53F>Ballistas 1/3</color>", desc.text);

                // A piece with another name must show no ballista line.
                Player.m_localPlayer.m_buildPiece = new GameObject("Workbench").AddComponent<Piece>();
                Engine.Frames(2);
                Assert.DoesNotContain("Ballistas", desc.text);
            }
            finally
            {
                PassiveTree.Character.Of(Player.m_localPlayer).Stats.Remove("Ballistas");
                // The second piece is read back from m_buildPiece because it was never kept in a
                // local.
                Object.Destroy(Player.m_localPlayer.m_buildPiece.gameObject);
                Player.m_localPlayer.m_buildPiece = null;
                Object.Destroy(prefab.gameObject);
                Object.Destroy(built.gameObject);
                Engine.Frames(2);
            }
        }

        /// <summary>
        /// Makes a character with health that follows the local player; with minion set it also
        /// gets a Minion owned by that player.
        /// </summary>
        static Character Follower(string name, bool minion)
        {
            var c = new GameObject(name).AddComponent<Character>();
            c.m_health = 5f;
            c.gameObject.AddComponent<MonsterAI>().m_follow = Player.m_localPlayer.gameObject;
            if (minion) c.gameObject.AddComponent<PassiveTree.Minion>().Owner = Player.m_localPlayer;
            return c;
        }

        [Fact]
        public void MinionPanel_stands_the_minion_bars_under_SeneaLs_hotbar_with_summons_counted_and_other_followers_apart()
        {
            // Two Skeleton minions, a BMP_Wraith without a Minion component, and a Wolf: the
            // expected counts put three in the summons group (the two minions and the wraith) and
            // one, the wolf, among the other followers.
            var all = new[] { Follower("Skeleton", true), Follower("Skeleton", true), Follower("BMP_Wraith", false), Follower("Wolf", false) };
            try
            {
                // Several frames let the panel find the followers and redraw before the counts are
                // read.
                Engine.Frames(6);
                Transform anchor = GameObject.Find("SeneaL HUD").transform.Find("povminionstand/povminionanchor");
                Assert.Equal("x3", anchor.Find("PT_Minions/count").GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal("x1", anchor.Find("povkin/count").GetComponent<TMPro.TMP_Text>().text);

                // Once every follower is gone, both groups are expected to hide.
                foreach (Character c in all) Object.Destroy(c.gameObject);
                Engine.Frames(8);
                Assert.False(anchor.Find("PT_Minions").gameObject.activeSelf);
                Assert.False(anchor.Find("povkin").gameObject.activeSelf);
            }
            finally { foreach (Character c in all) if (c) Object.Destroy(c.gameObject); Engine.Frames(1); }
        }

        [Fact]
        public void EffectStrip_copies_PoVs_strip_into_its_own_element_and_drops_those_effects_from_SeneaLs_pills()
        {
            var icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            SEMan seman = Player.m_localPlayer.GetSEMan();
            // Time 4 of a 10-second lifetime leaves 6, which the copy should show as "6s".
            var rage = (PassiveTree.TimedStatus.SE_TreeTimed)seman.AddStatusEffect(new PassiveTree.TimedStatus.SE_TreeTimed { Key = "PT_Rage", m_name = "Rage", m_icon = icon, m_ttl = 10f, m_time = 4f });
            StatusEffect rested = seman.AddStatusEffect(new StatusEffect { m_name = "Rested", m_icon = icon });
            try
            {
                Engine.Frames(3);
                Transform copy = Hud.instance.m_rootObject.transform.Find("bridgeeffects/box/effect");
                Assert.True(copy.gameObject.activeSelf);
                Assert.Equal("6s", copy.Find("n").GetComponent<TMPro.TMP_Text>().text);
                Transform pills = GameObject.Find("SeneaL HUD").transform.Find("effects");
                // Only the plain effect should remain among the UI's pills, since the bridge draws
                // the tree effect in its own element.
                Assert.Equal(new[] { "Rested" }, pills.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
                Transform strip = Hud.instance.m_rootObject.transform.Find("PT_BuffStrip");
                // The original strip is hidden by alpha 0 but stays in place, and its position is
                // what the copy follows.
                Assert.Equal(0f, strip.GetComponent<CanvasGroup>().alpha);

                Transform moved = copy.parent.parent, minimap = GameObject.Find("SeneaL HUD").transform.Find("minimap");
                // With the HUD editor closed, a drag should not move the copy; it stays on the
                // strip's position.
                UnityEngine.EventSystems.Pointer.Drag(copy.Find("slot").gameObject, minimap.gameObject);
                Engine.Frames(2);
                Assert.Equal(strip.position, moved.position);
                HudEditor.Open = true;
                // With the editor open, the same drag places the copy.
                UnityEngine.EventSystems.Pointer.Drag(copy.Find("slot").gameObject, minimap.gameObject);
                HudEditor.Open = false;
                Vector3 placed = moved.position;
                // Moving the original strip by 40 afterwards must leave the placed copy where it
                // was put.
                strip.position += new Vector3(0f, 40f, 0f);
                Engine.Frames(2);
                Assert.NotEqual(strip.position, placed);
                Assert.Equal(placed, moved.position);
            }
            finally { HudEditor.Open = false; seman.RemoveStatusEffect(rage); seman.RemoveStatusEffect(rested); Engine.Frames(2); }
        }
    }
}

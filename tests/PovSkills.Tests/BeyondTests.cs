/*
 * Tests how the Beyond integration is drawn by the SeneaL HUD on the running game host. Each fact
 * sets shop or Session state, advances frames with Engine.Frames so the HUD can react, then finds
 * objects by hierarchy path and asserts their text, visibility or alpha. Text reads the TMP_Text
 * on a transform, and Over reads the lettering child laid over one of Beyond's texts. The bag, the
 * bank balance and the Session fields are shared between facts, so most tests restore them in a
 * finally block and give the HUD a frame or two to settle.
 */
using System.Linq;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using LanlaNia.Core;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class BeyondTests
    {
        /// <summary>
        /// xUnit builds a fresh instance for every fact, so this constructor calls Host.Start
        /// before each test.
        /// </summary>
        public BeyondTests() => Host.Start();

        static Inventory Bag => Player.m_localPlayer.GetInventory();
        /// <summary>
        /// GameObject.Find returns only active objects and yields null otherwise, so a missing or
        /// hidden HUD fails here with a NullReferenceException rather than an assertion message.
        /// </summary>
        static Transform BeyondHud => GameObject.Find("Beyond HUD").transform;
        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;

        /// <summary>The SeneaL lettering laid over one of Beyond's texts.</summary>
        static string Over(Transform beyondText, string name) => Text(beyondText.Find(name));

        [Fact]
        public void BeyondTrader_and_window_draw_Rubys_shop_and_buy_from_the_bank_while_SeneaLs_store_stands_down()
        {
            // Prefab returns the existing database entry when "RuneFire" is already registered, so
            // the display name given here only counts the first time.
            ItemDrop rune = CraftTests.Prefab("RuneFire", "$item_rune_fire");
            var offer = new Trader.TradeItem { m_prefab = rune, m_price = 50 };
            Trader ruby = BeyondShop.Instance.Trader;
            // Clearing the trader's list makes the rune the only offer, which is why tab 0 and row
            // 0 can be checked by index below.
            ruby.m_items.Clear();
            ruby.m_items.Add(offer);
            // This entry is where the first tab gets its label, read back below as "Runes".
            BeyondShop.Kinds[offer] = ("Runes", null);
            Bag.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_coins", m_maxStackSize = 999 }, m_stack = 120 });
            try
            {
                BeyondShop.Instance.Open();
                Engine.Frames(3);
                // Assert.False on a Unity object uses its bool conversion, which is false for
                // null, so this passes while SeneaL's own store is absent or inactive.
                Assert.False(GameObject.Find("SeneaL Store/store"));
                Assert.True(HudRoot.TabOn);
                Transform page = StoreGui.instance.m_rootPanel.transform.Find("LanlaNia_PovBeyond/panel/page");
                Assert.Equal("Runes", Text(page.Find("tab0/l")));
                Assert.Equal("[item_rune_fire]", Text(page.Find("list/content/rows").GetChild(0).Find("n")));
                Assert.Equal("Bank: 0", Text(page.Find("side/bank/bal")));
                Assert.Equal("Buy", Text(page.Find("side/buy/label")));
                Assert.Equal(1f, page.parent.localScale.x);

                // With the bank at 0 the first purchase buys nothing, even though the bag holds
                // 120 coins.
                Host.Click(page.Find("list/content/rows").GetChild(0));
                Host.Click(page.Find("side/buy"));
                Assert.Equal(0, Bag.CountItems("$item_rune_fire"));
                // After b0 the purchase goes through. The asserted counts fit a 100-coin deposit
                // followed by a 50-coin price: 120 − 100 leaves 20 coins in the bag, and 100 − 50
                // leaves 50 in the bank.
                Host.Click(page.Find("side/bank/b0"));
                Host.Click(page.Find("side/buy"));
                Assert.Equal(1, Bag.CountItems("$item_rune_fire"));
                Assert.Equal(20, Bag.CountItems("$item_coins"));
                // The balance label only shows the new value after several frames, so it is read
                // after waiting.
                Engine.Frames(6);
                Assert.Equal("Bank: 50", Text(page.Find("side/bank/bal")));

                // An active gamepad hides the page. The flag is reset right away and again in
                // finally, so a failed assertion cannot leave it on for later tests.
                ZInput.m_gamepadActive = true;
                Engine.Frames(2);
                Assert.False(page.gameObject.activeInHierarchy);
                ZInput.m_gamepadActive = false;

                StoreGui.instance.Hide();
                // A trader that is not the Beyond shop must bring SeneaL's own store back.
                var haldor = new GameObject("Haldor").AddComponent<Trader>();
                haldor.m_items.Add(new Trader.TradeItem { m_prefab = rune, m_price = 5 });
                StoreGui.instance.Show(haldor);
                Engine.Frames(2);
                Assert.True(GameObject.Find("SeneaL Store/store"));
                Object.Destroy(haldor.gameObject);
            }
            finally { ZInput.m_gamepadActive = false; StoreGui.instance.Hide(); Bag.GetAllItems().Clear(); TraderBankView.Balance = 0; Engine.Frames(2); }
        }

        [Fact]
        public void BeyondTravelScreen_letters_the_travel_picture_in_SeneaLs_fonts()
        {
            try
            {
                // Setting a destination raises the travel picture. Clearing it in finally takes
                // the picture down again.
                Session.Destination = "The Ashlands";
                Session.TravelStatus = "Opening the gate";
                Engine.Frames(2);
                Transform picture = BeyondHud.Find("travel");
                Assert.Equal("The Ashlands", Over(picture.Find("destination"), "LanlaNia_PovLettering"));
                Assert.Equal("BEYOND", Over(picture.Find("title"), "LanlaNia_PovLettering"));
                // Beyond's own status Text is turned off, so only the lettering over it shows. The
                // lettering then picks up a new TravelStatus within one frame.
                Assert.False(picture.Find("status").GetComponent<Text>().enabled);
                Session.TravelStatus = "Arriving";
                Engine.Frames(1);
                Assert.Equal("Arriving", Over(picture.Find("status"), "LanlaNia_PovLettering"));
            }
            finally { Session.Destination = null; Engine.Frames(1); }
        }

        [Fact]
        public void BeyondRiftText_shows_the_warm_up_as_a_card_under_the_messages_and_goes_with_it()
        {
            try
            {
                Session.RiftTitle = "Astral Rift";
                Session.RiftDetail = "Warming up: 12 s";
                Engine.Frames(2);
                // The card is searched by name anywhere under HudRoot.Root; First throws when no
                // such card exists.
                Transform card = HudRoot.Root.GetComponentsInChildren<Transform>().First(t => t.name == "LanlaNia_PovRiftText");
                Assert.Equal("Astral Rift", Text(card.Find("heading")));
                Assert.Equal("Warming up: 12 s", Text(card.Find("detail")));
                // Beyond's own rift loading group is faded to alpha 0 while the card shows the
                // same text.
                Assert.Equal(0f, BeyondHud.Find("rift loading").GetComponent<CanvasGroup>().alpha);
                Session.RiftDetail = "Warming up: 3 s";
                Engine.Frames(2);
                Assert.Equal("Warming up: 3 s", Text(card.Find("detail")));
                // Clearing the title alone hides the card, although RiftDetail is still set.
                Session.RiftTitle = null;
                Engine.Frames(2);
                Assert.False(card.gameObject.activeSelf);
            }
            finally { Session.RiftTitle = null; Engine.Frames(1); }
        }

        [Fact]
        public void BeyondChat_draws_the_chat_in_SeneaLs_frame_and_lettering()
        {
            GlobalChatView.Instance.Post("Ruby", "Welcome, traveller");
            Engine.Frames(2);
            Transform chat = BeyondHud.Find("Beyond chat");
            Assert.NotNull(chat.Find("conversation/LanlaNia_chat_frame"));
            Assert.Equal("Global", Over(chat.Find("room"), "LanlaNia_chat"));
            Transform conversation = chat.Find("conversation");
            // Last picks the newest "body" row in the conversation, which is the message just
            // posted.
            Assert.Equal("Welcome, traveller", Over(conversation.Cast<Transform>().Last(t => t.name == "body"), "LanlaNia_chat"));
            // Beyond's room Text stays in place but fully transparent, and SeneaL's lettering is
            // drawn over it.
            Assert.Equal(0f, chat.Find("room").GetComponent<Text>().color.a);
            Session.Typing = true;
            Engine.Frames(1);
            Assert.True(chat.Find("input").gameObject.activeSelf);
            Session.Typing = false;
        }

        [Fact]
        public void BeyondRealmTitle_letters_the_hubs_title_on_the_minimap_and_leaves_it_to_Beyond_without_the_minimap()
        {
            // The entry is kept so the finally block can switch the minimap back on.
            var minimap = Prefs.Minimap.Entry;
            try
            {
                Session.Hub = new TrialState { sharedHub = true };
                Engine.Frames(3);
                Transform title = HudRoot.Root.Find("minimap/LanlaNia_PovRealmTitle");
                Assert.Equal("BEYOND", Text(title));
                // While the title sits on SeneaL's minimap, Beyond's own objective group is hidden
                // at alpha 0. With the minimap off it returns to alpha 1.
                Assert.Equal(0f, BeyondHud.Find("objective").GetComponent<CanvasGroup>().alpha);
                minimap.Value = Prefs.Mode.Off;
                Engine.Frames(3);
                Assert.Equal(1f, BeyondHud.Find("objective").GetComponent<CanvasGroup>().alpha);
            }
            finally { minimap.Value = Prefs.Mode.On; Session.Hub = null; Engine.Frames(2); }
        }

        [Fact]
        public void BeyondQuestMap_frames_Beyonds_quest_map_in_SeneaLs_look()
        {
            try
            {
                Session.QuestRoom = "Crypt";
                Session.QuestObjective = "Find the key";
                Engine.Frames(2);
                Transform map = BeyondHud.Find("quest map");
                Assert.NotNull(map.Find("LanlaNia_questmap_frame"));
                Assert.NotNull(map.Find("LanlaNia_questmap_ring"));
                Assert.Equal("Find the key", Over(map.Find("objective"), "LanlaNia_questmap"));
                // The map's own Image is made transparent, so only SeneaL's frame and ring show.
                Assert.Equal(0f, map.GetComponent<Image>().color.a);
                // Clearing the room alone hides the whole map, although the objective is still
                // set.
                Session.QuestRoom = null;
                Engine.Frames(2);
                Assert.False(map.gameObject.activeSelf);
            }
            finally { Session.QuestRoom = null; Engine.Frames(1); }
        }
    }
}

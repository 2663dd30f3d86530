/*
 * Drives the market window the bridge builds over the market plug-in's own view, using listings
 * added straight to MarketplaceView.Listings and a local bag. The first test walks the whole flow:
 * sign-in gate, browse order, filters and search, buying with coins, then listing a backpack item
 * for sale, and the window closing once the open-time condition turns false. The second checks the
 * damage block each item card shows. Both open the window with a closure over a local flag, so
 * setting that flag to false is what closes it.
 */
using System.Linq;
using Beyond.Plugin.Runtime;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PovSkills.Tests
{
    public class MarketTests
    {
        public MarketTests() => Host.Start();

        static Inventory Bag => Player.m_localPlayer.GetInventory();
        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;

        /// <summary>
        /// Tags the item with a rarity in its custom data under the "pov.rarity" key, which the
        /// filters and card read.
        /// </summary>
        static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, string rarity)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type } };
            item.m_customData["pov.rarity"] = rarity;
            return item;
        }

        static void Sell(string name, int price, string seller, ItemDrop.ItemData.ItemType type, string rarity) =>
            MarketplaceView.Listings.Add(new MarketListing { Item = Item(name, type, rarity), Price = price, Seller = seller });

        [Fact]
        public void BeyondMarketWindow_browses_filters_buys_and_lists_from_the_backpack_through_Beyonds_own_buttons()
        {
            Sell("Iron sword", 300, "Astrid", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Rare");
            Sell("Wooden shield", 50, "Bjorn", ItemDrop.ItemData.ItemType.Shield, "Common");
            Sell("Bronze sword", 120, "Astrid", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Magic");
            Bag.GetAllItems().Clear();
            Bag.AddItem(Item("Iron axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Common"));
            Bag.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_coins", m_maxStackSize = 999 }, m_stack = 200 });
            (SteamSignIn.SignedIn, SteamSignIn.Name) = (false, "Viking");
            bool near = true;
            InventoryGui.instance.Hide();
            try
            {
                // Open keeps the passed condition, and the final step sets near to false to check
                // that the window closes itself.
                Assert.True(MarketplaceView.Open(() => near));
                Engine.Frames(2);
                Transform panel = GameObject.Find("LanlaNia_PovMarket").transform.Find("LanlaNia_PovMarket/panel"), beyond = GameObject.Find("Beyond Market").transform.Find("market");
                Transform rows = panel.Find("table");
                Assert.True(HudRoot.TabOn);
                Assert.Equal("Sign in with Steam to use the Market.", Text(panel.Find("status")));
                Host.Click(panel.Find("b7"));
                Assert.Equal("Waiting for Steam…", Text(panel.Find("status")));
                SteamSignIn.SignedIn = true;
                Engine.Frames(6);
                // Rows are expected in this order, which differs from both the insertion order and
                // the price order.
                Assert.Equal(new[] { "Bronze sword", "Wooden shield", "Iron sword" }, Enumerable.Range(0, 3).Select(r => Text(rows.Find("row" + r + "/c0"))));

                Host.Click(panel.Find("b9"));
                // A filter card choice, a rarity choice and the search word typed into the
                // underlying view's own field, applied by b12, should narrow the table to the
                // single magic sword, so row1 is hidden.
                Host.Click(panel.parent.Find("filters/host/card/c2"));
                Host.Click(panel.parent.Find("filters/host/card/p0"));
                beyond.Find("search").GetComponent<InputField>().text = "sword";
                Host.Click(panel.Find("b12"));
                Assert.Equal("Magic · “sword”", Text(panel.Find("summary")));
                Assert.False(rows.Find("row1").gameObject.activeSelf);
                Host.Click(rows.Find("row0"));
                Host.Click(panel.Find("details/b3"));
                // Buying the 120-coin sword from a stack of 200 should leave 80 coins and put the
                // sword in the bag.
                Assert.Equal(80, Bag.CountItems("$item_coins"));
                Assert.True(Bag.ContainsItemByName("Bronze sword"));

                Host.Click(panel.Find("tab1"), 4);
                // Dragging the backpack's first cell onto the details area selects that item for
                // sale.
                Pointer.Drag(panel.Find("backpack/cell0").gameObject, panel.Find("details").gameObject);
                Engine.Frames(6);
                Assert.Equal("Iron axe", Text(panel.Find("details/selected card/card/t")));
                // Without a price the sale is refused: a status message, no sale card, and still
                // the 2 listings left after the purchase.
                Host.Click(panel.Find("details/b3"));
                Assert.Equal("Set a price first.", Text(panel.Find("status")));
                Assert.False(panel.Find("sale").gameObject.activeSelf);
                Assert.Equal(2, MarketplaceView.Listings.Count);
                // The price is typed into the underlying view's own field; b3 then opens the
                // confirmation card and b14 confirms.
                beyond.Find("details/price field").GetComponent<InputField>().text = "150";
                Host.Click(panel.Find("details/b3"));
                Assert.Equal("150 coins", Text(panel.Find("sale/card/amount")));
                Host.Click(panel.Find("sale/card/b14"));
                // The new listing is appended last, under the name set as signed in, and the item
                // leaves the bag.
                Assert.Equal(("Iron axe", 150, "Viking"), MarketplaceView.Listings.Select(l => (l.Item.m_shared.m_name, l.Price, l.Seller)).Last());
                Assert.False(Bag.ContainsItemByName("Iron axe"));

                // With the condition false, the window should close itself within a few frames and
                // release the tab.
                near = false;
                Engine.Frames(3);
                Assert.False(panel.gameObject.activeInHierarchy);
                Assert.False(HudRoot.TabOn);
            }
            finally { near = false; MarketplaceView.Listings.Clear(); MarketplaceView.Purchases.Clear(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }

        [Fact]
        public void BeyondMarketWindow_cards_draw_the_damage_Beyond_works_out_for_each_item()
        {
            var sword = Item("Flint sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Rare");
            // Slash 24 and fire 6 give the expected total of 30, listed as 24 then 6 with no third
            // value.
            sword.m_shared.m_damages = new HitData.DamageTypes { m_slash = 24f, m_fire = 6f };
            var mace = Item("Flint mace", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Common");
            // The expected total of 52 is blunt 40 plus frost 12.5 with the negative spirit value
            // left out, and 12.5 is shown as 12.
            mace.m_shared.m_damages = new HitData.DamageTypes { m_blunt = 40f, m_frost = 12.5f, m_spirit = -5f };
            MarketplaceView.Listings.Add(new MarketListing { Item = Item("Flint cape", ItemDrop.ItemData.ItemType.Shoulder, "Common"), Price = 5, Seller = "Astrid" });
            MarketplaceView.Listings.Add(new MarketListing { Item = mace, Price = 5, Seller = "Astrid" });
            MarketplaceView.Listings.Add(new MarketListing { Item = sword, Price = 5, Seller = "Astrid" });
            var axe = Item("Flint axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Common");
            // The expected total of 10 and single slash value show chop damage left out of the
            // block.
            axe.m_shared.m_damages = new HitData.DamageTypes { m_slash = 10f, m_chop = 30f };
            Bag.GetAllItems().Clear();
            Bag.AddItem(axe);
            (SteamSignIn.SignedIn, SteamSignIn.Name) = (true, "Viking");
            bool near = true;
            InventoryGui.instance.Hide();
            try
            {
                Assert.True(MarketplaceView.Open(() => near));
                Engine.Frames(2);
                Transform panel = GameObject.Find("LanlaNia_PovMarket").transform.Find("LanlaNia_PovMarket/panel"), card = panel.Find("details/selected card/card");
                // Reads the header, up to four values and the note from a card, giving null for
                // any part that is missing or inactive.
                string[] Damage(Transform c) => new[] { "dh", "dv0", "dv1", "dv2", "dv3", "dn" }
                    .Select(n => c.Find(n) is Transform t && t.gameObject.activeSelf ? Text(t) : null).ToArray();
                // Rows come out in reverse of the order added, so row0 is the sword and row2 the
                // cape.
                Host.Click(panel.Find("table/row0"), 6);
                Assert.Equal(new[] { "DAMAGE", "30", "24", "6", null, "[Item values only; character effects are not included.]" }, Damage(card));
                Host.Click(panel.Find("table/row1"), 6);
                Assert.Equal(new[] { "DAMAGE", "52", "40", "12", null }, Damage(card).Take(5));
                Host.Click(panel.Find("table/row2"), 6);
                // The cape has no damage, so no part of the block is shown.
                Assert.Equal(new string[6], Damage(card));

                Host.Click(panel.Find("tab1"), 4);
                Pointer.Enter(panel.Find("backpack/cell0").gameObject);
                Engine.Frames(6);
                // Hovering a backpack cell fills a separate hover card with the same block.
                Assert.Equal(new[] { "DAMAGE", "10", "10", null }, Damage(panel.Find("hover card")).Take(4));
            }
            finally { Pointer.Exit(); near = false; MarketplaceView.Listings.Clear(); Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }
    }
}

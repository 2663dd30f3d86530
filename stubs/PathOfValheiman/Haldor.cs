// Stand-in for Path of Valheiman: its tabs on the store of Haldor, Hildir and the Bog Witch.
// Goods are the trader's own; Finds are the one-of-a-kind items PoV offers there; Sell lists the
// player's items the trader buys (gear of a rarity, runes), with the trader's purse; on those two
// tabs the trader offers the store their rows. PoV's panel on the game's store shows the chosen
// row's details; the store's Buy button buys a find or sells the chosen item, marking the stack
// with the sale before it leaves the bag.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    public static partial class MerchantSale
    {
        /// <summary>A sale done: its mark on the sold stack, and the coins paid.</summary>
        public static event Action<string, int> Sold;

        internal static void Done(string nonce, int coins) => Sold?.Invoke(nonce, coins);
    }

    public static class MerchantsUi
    {
        public enum Mode { Buy, Finds, Sell }

        /// <summary>One row of the Sell list: the bag's stack it stands for.</summary>
        public sealed class Row { public ItemDrop.ItemData Item; }

        const string Selling = "pt.merch.selling";
        static readonly string[] Traders = { "$npc_haldor", "$npc_hildir", "$npc_bogwitch" };
        static readonly Dictionary<Trader, int> Purses = new Dictionary<Trader, int>();

        /// <summary>What PoV offers under Finds: each find is sold once.</summary>
        public static readonly List<Trader.TradeItem> Finds = new List<Trader.TradeItem>();

        public static Mode Now { get; private set; }
        /// <summary>The trader whose store shows PoV's tabs, or null.</summary>
        public static Trader Haldor { get; private set; }
        public static bool Busy => busy;

        static GameObject panel;
        static List<Trader.TradeItem> rows = new List<Trader.TradeItem>();
        static List<Row> meta = new List<Row>();
        static int selected = -1;
        static bool busy;

        static int Purse => Haldor && Purses.TryGetValue(Haldor, out int coins) ? coins : 1000;

        public static string PurseLabelText => Haldor ? "Purse: " + Purse + " coins" : "";

        /// <summary>The chosen row: its name and description, and on Sell what the trader pays.</summary>
        public static string Details
        {
            get
            {
                List<Trader.TradeItem> list = Now == Mode.Buy ? Haldor.m_items : rows;
                if (selected < 0 || selected >= list.Count) return "Choose an item";
                ItemDrop.ItemData item = Now == Mode.Sell ? meta[selected].Item : list[selected].m_prefab.m_itemData;
                string text = Localization.instance.Localize(item.m_shared.m_name) + "\n" + Localization.instance.Localize(item.m_shared.m_description);
                return Now == Mode.Sell ? text + "\nSells for " + list[selected].m_price + " coins" : text;
            }
        }

        public static void SetTab(Mode mode)
        {
            Now = mode;
            selected = -1;
            Refresh();
        }

        /// <summary>The rows of the tab: the finds, or one row a stack the trader buys.</summary>
        public static void Refresh()
        {
            Player p = Player.m_localPlayer;
            meta = Now != Mode.Sell || !p ? new List<Row>() : p.GetInventory().GetAllItems()
                .Where(i => MerchantSale.Of(p, i) != null).Select(i => new Row { Item = i }).ToList();
            rows = Now == Mode.Finds ? new List<Trader.TradeItem>(Finds)
                : meta.Select(r => new Trader.TradeItem { m_prefab = r.Item.m_dropPrefab ? r.Item.m_dropPrefab.GetComponent<ItemDrop>() : null, m_stack = r.Item.m_stack, m_price = MerchantSale.Of(p, r.Item).Total }).ToList();
            if (selected >= (Now == Mode.Buy ? Haldor ? Haldor.m_items.Count : 0 : rows.Count)) selected = -1;
        }

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "Show"), postfix: new HarmonyMethod(typeof(MerchantsUi), nameof(Shown)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "Hide"), postfix: new HarmonyMethod(typeof(MerchantsUi), nameof(Hidden)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "SelectItem"), postfix: new HarmonyMethod(typeof(MerchantsUi), nameof(Selected)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "CanAfford"), prefix: new HarmonyMethod(typeof(MerchantsUi), nameof(CanAfford)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "BuySelectedItem"), prefix: new HarmonyMethod(typeof(MerchantsUi), nameof(Act)));
            harmony.Patch(AccessTools.Method(typeof(Trader), "GetAvailableItems"), postfix: new HarmonyMethod(typeof(MerchantsUi), nameof(Goods)));
        }

        /// <summary>On Finds and Sell the store's trader offers the tab's rows.</summary>
        static void Goods(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (Haldor && __instance == Haldor && Now != Mode.Buy) __result = new List<Trader.TradeItem>(rows);
        }

        static void Shown(StoreGui __instance, Trader trader)
        {
            Haldor = trader && Traders.Contains(trader.m_name) ? trader : null;
            if (!panel)
            {
                panel = new GameObject("PT_Merchants", typeof(RectTransform));
                panel.transform.SetParent(__instance.m_rootPanel.transform, false);
            }
            panel.SetActive(Haldor);
            SetTab(Mode.Buy);
        }

        static void Hidden()
        {
            Haldor = null;
            if (panel) panel.SetActive(false);
        }

        static void Selected(int index) => selected = index;

        /// <summary>Selling asks nothing of the player's coins.</summary>
        static bool CanAfford(ref bool __result)
        {
            if (!Haldor || Now != Mode.Sell) return true;
            __result = true;
            return false;
        }

        /// <summary>The store's Buy: a find is bought and leaves the list; on Sell the chosen stack is sold from the purse.</summary>
        static bool Act()
        {
            if (!Haldor || Now == Mode.Buy) return true;
            Player p = Player.m_localPlayer;
            if (selected < 0 || selected >= rows.Count) return false;
            Trader.TradeItem row = rows[selected];
            if (Now == Mode.Finds)
            {
                if (p.GetInventory().CountItems("$item_coins") < row.m_price) return false;
                p.GetInventory().RemoveItem("$item_coins", row.m_price);
                ItemDrop.ItemData bought = row.m_prefab.m_itemData.Clone();
                bought.m_stack = row.m_stack;
                p.GetInventory().AddItem(bought);
                Finds.Remove(row);
            }
            else
            {
                ItemDrop.ItemData item = meta[selected].Item;
                int coins = MerchantSale.Of(p, item).Total;
                if (coins > Purse) return false;
                busy = true;
                string nonce = Guid.NewGuid().ToString("N");
                item.m_customData[Selling] = nonce;
                p.GetInventory().RemoveItem(item);
                p.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_coins", m_maxStackSize = 999 }, m_stack = coins });
                Purses[Haldor] = Purse - coins;
                busy = false;
                MerchantSale.Done(nonce, coins);
            }
            Refresh();
            return false;
        }
    }
}

// Stand-in for Beyond: its integration views. The trader Ruby's shop (categories and their
// sub-tabs choosing which of Ruby's goods the game's store lists, Buy 10, the bank that pays
// for them, deposits and withdrawals), its global chat box, and its private stations' markers;
// at a private Runic Anvil, its view (owner, storage, title) and toolbar (Stock, Buy Materials
// with a [+] on each of Ruby's materials in the stock, bought from the bank into the anvil).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Integration
{
    /// <summary>Ruby's shop: her goods by category, sold through the game's store, paid from Beyond's bank.</summary>
    public class BeyondShop
    {
        public static BeyondShop Instance;
        /// <summary>Each good's category and sub-tab.</summary>
        public static readonly Dictionary<Trader.TradeItem, (string Category, string Sub)> Kinds = new Dictionary<Trader.TradeItem, (string, string)>();
        TraderShopView _view;
        TraderBankView _bank;
        Trader _trader;

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Trader), "GetAvailableItems"), postfix: new HarmonyMethod(typeof(BeyondShop), nameof(Goods)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "CanAfford"), prefix: new HarmonyMethod(typeof(BeyondShop), nameof(CanAfford)));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), "BuySelectedItem"), prefix: new HarmonyMethod(typeof(BeyondShop), nameof(Buy)));
        }

        public BeyondShop(Trader ruby)
        {
            Instance = this;
            _trader = ruby;
        }

        public Trader Trader => _trader;
        static bool Ours(Trader t) => Instance != null && t == Instance._trader;

        /// <summary>Talking to Ruby: the game's store opens with her goods, and Beyond's own panel in it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            StoreGui.instance.Show(_trader);
            _view ??= new TraderShopView(StoreGui.instance.m_rootPanel.transform);
            _bank ??= new TraderBankView(_view.Panel.transform);
            _view.Refresh();
        }

        static void Goods(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (!Ours(__instance) || Instance._view == null) return;
            __result.RemoveAll(i => !Kinds.TryGetValue(i, out var k) || k.Category != Instance._view.Category || Instance._view.Sub != null && k.Sub != Instance._view.Sub);
        }

        static bool CanAfford(StoreGui __instance, Trader.TradeItem item, ref bool __result)
        {
            if (!Ours(Traverse.Create(__instance).Field<Trader>("m_trader").Value)) return true;
            __result = TraderBankView.Balance >= item.m_price;
            return false;
        }

        /// <summary>Ruby's goods are paid from the bank.</summary>
        static bool Buy(StoreGui __instance)
        {
            if (!Ours(Traverse.Create(__instance).Field<Trader>("m_trader").Value)) return true;
            BuyOne(Traverse.Create(__instance).Field<Trader.TradeItem>("m_selectedItem").Value);
            return false;
        }

        /// <summary>One of a good, paid from the bank, into the bag or <paramref name="into"/>.</summary>
        internal static bool BuyOne(Trader.TradeItem item, Inventory into = null)
        {
            if (item == null || TraderBankView.Balance < item.m_price) return false;
            TraderBankView.Balance -= item.m_price;
            Instance._bank?.Show();
            ItemDrop.ItemData bought = item.m_prefab.m_itemData.Clone();
            bought.m_stack = item.m_stack;
            (into ?? Player.m_localPlayer.GetInventory()).AddItem(bought);
            return true;
        }
    }

    /// <summary>Ruby's panel in the game's store: category tabs with their sub-tabs, the description, what the player carries, Buy 10.</summary>
    public class TraderShopView
    {
        static readonly string[] Cats = { "Runes", "Ammo", "Crafting", "Floors" };
        GameObject _panel;
        Button[] _categories, _ammoCategories, _craftingCategories;
        List<Button> _floorButtons;
        Button _buyTenButton;
        Text _description, _carried, _empty;
        Text[] _runeHeaders;
        List<int> _rowColumns = new List<int>();
        internal string Category = "Runes", Sub;

        internal GameObject Panel => _panel;

        public TraderShopView(Transform store)
        {
            _panel = Make(store, "Beyond shop").gameObject;
            _categories = Cats.Select(c => Button(_panel.transform, c, c, () => Pick(c, null))).ToArray();
            _ammoCategories = new[] { "Arrows", "Bolts" }.Select(s => Button(_panel.transform, s, s, () => Pick("Ammo", s))).ToArray();
            _craftingCategories = new[] { "Metals", "Gems" }.Select(s => Button(_panel.transform, s, s, () => Pick("Crafting", s))).ToArray();
            _floorButtons = new[] { "Floor 1", "Floor 2" }.Select(s => Button(_panel.transform, s, s, () => Pick("Floors", s))).ToList();
            _buyTenButton = Button(_panel.transform, "BuyTen", "Buy 10", BuyTen);
            _description = Text(_panel.transform, "description");
            _carried = Text(_panel.transform, "carried");
            _empty = Text(_panel.transform, "empty");
            _runeHeaders = new[] { Text(_panel.transform, "minor", "Minor runes"), Text(_panel.transform, "major", "Major runes") };
        }

        void Pick(string category, string sub)
        {
            Category = category;
            Sub = sub;
            Refresh();
        }

        static void Light(Button b, bool on)
        {
            ColorBlock c = b.colors;
            c.normalColor = on ? new Color(1f, 0.8f, 0.4f) : Color.white;
            b.colors = c;
        }

        void BuyTen()
        {
            var selected = Traverse.Create(StoreGui.instance).Field<Trader.TradeItem>("m_selectedItem").Value;
            for (int i = 0; i < 10 && BeyondShop.BuyOne(selected); i++) { }
            Refresh();
        }

        /// <summary>The tabs lit for the choice, the sub-tabs of the chosen category shown, the texts for it.</summary>
        internal void Refresh()
        {
            for (int i = 0; i < Cats.Length; i++) Light(_categories[i], Cats[i] == Category);
            foreach (Button b in _ammoCategories) { b.gameObject.SetActive(Category == "Ammo"); Light(b, b.name == Sub); }
            foreach (Button b in _craftingCategories) { b.gameObject.SetActive(Category == "Crafting"); Light(b, b.name == Sub); }
            foreach (Button b in _floorButtons) { b.gameObject.SetActive(Category == "Floors"); Light(b, b.name == Sub); }
            List<Trader.TradeItem> goods = BeyondShop.Instance.Trader.GetAvailableItems();
            _description.text = L.Text(Category + ": Ruby's goods");
            _empty.text = goods.Count == 0 ? L.Text("Nothing to buy here") : "";
            _carried.text = "Carried: " + Player.m_localPlayer.GetInventory().CountItems("$item_coins");
            bool runes = Category == "Runes";
            foreach (Text h in _runeHeaders) h.gameObject.SetActive(runes);
            _rowColumns.Clear();
            _rowColumns.AddRange(goods.Select(g => g.m_price >= 100 ? 1 : 0));
            _buyTenButton.interactable = goods.Count > 0;
        }
    }

    /// <summary>Beyond's bank: its balance, deposits and withdrawals of 100 coins from the bag.</summary>
    public class TraderBankView
    {
        public static int Balance;
        Text _balance, _status;
        Button[] _buttons;

        public TraderBankView(Transform panel)
        {
            _balance = Text(panel, "balance");
            _status = Text(panel, "status");
            _buttons = new[] { Button(panel, "Deposit", "Deposit 100", () => Move(100)), Button(panel, "Withdraw", "Withdraw 100", () => Move(-100)) };
            Show();
        }

        void Move(int coins)
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            if (coins > 0 && bag.CountItems("$item_coins") < coins || coins < 0 && Balance < -coins) { _status.text = "Not enough coins"; return; }
            if (coins > 0) bag.RemoveItem("$item_coins", coins);
            else bag.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_coins", m_maxStackSize = 999 }, m_stack = -coins });
            Balance += coins;
            _status.text = coins > 0 ? "Deposited" : "Withdrawn";
            Show();
        }

        internal void Show() => _balance.text = "Bank: " + Balance;
    }

    /// <summary>Beyond's global chat box at the bottom left: the room, the hint, the messages (header and body each).</summary>
    public class GlobalChatView
    {
        public class MessageRow
        {
            Text _header, _body;

            internal MessageRow(Transform parent, string author, string text)
            {
                _header = Parts.Text(parent, "header", author);
                _body = Parts.Text(parent, "body", text);
            }
        }

        GameObject _panel, _conversation;
        Text _room, _openingHint, _empty;
        readonly List<MessageRow> _rows = new List<MessageRow>();
        GameObject _input;

        public GlobalChatView(Transform hud)
        {
            RectTransform box = Make(hud, "Beyond chat");
            // Bottom left of the screen, as a chat box sits.
            box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
            box.anchoredPosition = new Vector2(20f, 20f);
            box.sizeDelta = new Vector2(480f, 280f);
            _panel = box.gameObject;
            _conversation = Make(_panel.transform, "conversation").gameObject;
            _conversation.AddComponent<Image>();
            _room = Text(_panel.transform, "room", "Global");
            _openingHint = Text(_panel.transform, "hint", "Enter: chat");
            _empty = Text(_conversation.transform, "empty", "No messages yet");
            _input = Make(_panel.transform, "input").gameObject;
            Instance = this;
        }

        public static GlobalChatView Instance { get; private set; }

        public void Post(string author, string text)
        {
            _rows.Add(new MessageRow(_conversation.transform, author, text));
            _empty.text = "";
        }

        /// <summary>One frame: its own input shows while the player types.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(bool typing)
        {
            if (_input.activeSelf != typing) _input.SetActive(typing);
        }
    }

    /// <summary>Beyond's private anvil on a player's island: Container's networked data says so.</summary>
    public static class PrivateBeyondAnvil
    {
        public static bool IsStation(Container c) => Service(c) == "anvil";
        internal static string Service(Container c) => c && c.GetComponent<ZNetView>() is ZNetView nv && nv.GetZDO() is ZDO z ? z.GetString("brom8.beyond.pov6.island.service", "") : "";
    }

    public static class PrivateRunicChest
    {
        public static bool IsStation(Container c) => PrivateBeyondAnvil.Service(c) == "runechest";
    }

    /// <summary>The private anvil's view: its owner line, its badge (the storage line) and its title while owned.</summary>
    public static class PrivateBeyondAnvilView
    {
        static Text _owner;
        static RectTransform _badge;
        static string _ownedTitle;

        /// <summary>Whose the anvil is (its island's owner), what it stores beside the item on it, its title.</summary>
        internal static void Show(Transform view, Container anvil)
        {
            if (!_owner)
            {
                _owner = Text(view, "owner");
                _badge = Make(view, "badge");
                Text(_badge, "storage");
            }
            string owner = anvil.GetComponent<ZNetView>().GetZDO().GetString("brom8.beyond.pov6.island.owner", "");
            _owner.text = owner == "" ? "" : L.Format("Owner: {0}", new object[] { owner });
            _ownedTitle = owner == "" ? null : L.Format("{0}'s Beyond Anvil", new object[] { owner });
            ItemDrop.ItemData onIt = PassiveTree.RunicCraft.Anvil.Target(anvil);
            int stored = anvil.GetInventory().GetAllItems().Where(i => i != onIt).Sum(i => i.m_stack);
            _badge.GetChild(0).GetComponent<Text>().text = L.Format("Stores {0} materials", new object[] { stored });
        }
    }

    /// <summary>The private anvil's toolbar: Stock shows the anvil's own stock; Buy Materials puts a [+] on each
    /// material of the stock that Ruby sells, which buys it from the bank into the anvil. A hint says what to do.</summary>
    public static class PrivateAnvilPurchaseView
    {
        /// <summary>A stock cell of PoV's anvil window and its [+].</summary>
        public class MaterialBadge
        {
            public PassiveTree.UI.RunicAnvilWindow.Cell Cell;
            public Button Button;
        }

        static List<MaterialBadge> Badges = new List<MaterialBadge>();
        static Button _stockButton, _buyModeButton;
        static Text _hint;
        static GameObject _view;
        static Container _anvil;
        static bool _buying;

        static Traverse Pov => Traverse.Create(typeof(PassiveTree.UI.RunicAnvilWindow));

        /// <summary>Ruby's good of that item, if she sells it.</summary>
        static Trader.TradeItem Good(string id) => BeyondShop.Instance?.Trader.m_items.FirstOrDefault(g => g.m_prefab && g.m_prefab.name == id);

        static void Mode(bool buying)
        {
            _buying = buying;
            Tick();
        }

        static void Buy(MaterialBadge badge)
        {
            if (!BeyondShop.BuyOne(Good(badge.Cell.Id), _anvil.GetInventory())) return;
            Pov.Method("Refresh").GetValue();
            Tick();
        }

        /// <summary>One frame: the view follows PoV's anvil window while it shows a private anvil.</summary>
        internal static void Tick()
        {
            _anvil = Pov.Field<Container>("shown").Value;
            bool on = PrivateBeyondAnvil.IsStation(_anvil);
            if (!on && !_view) return;
            if (!_view)
            {
                _view = Make(Pov.Field<RectTransform>("window").Value, "Beyond anvil").gameObject;
                _stockButton = Button(_view.transform, "stock", "Stock", () => Mode(false));
                _buyModeButton = Button(_view.transform, "buy", "Buy Materials", () => Mode(true));
                _hint = Text(_view.transform, "hint");
            }
            if (_view.activeSelf != on) _view.SetActive(on);
            foreach (var cell in Pov.Field<List<PassiveTree.UI.RunicAnvilWindow.Cell>>("stockCells").Value)
                if (!Badges.Any(b => b.Cell == cell))
                {
                    var badge = new MaterialBadge { Cell = cell };
                    badge.Button = Button(cell.transform, "buy", "+", () => Buy(badge));
                    Badges.Add(badge);
                }
            foreach (MaterialBadge b in Badges)
            {
                Trader.TradeItem good = Good(b.Cell.Id);
                bool shown = on && _buying && good != null && b.Cell.gameObject.activeSelf;
                if (b.Button.gameObject.activeSelf != shown) b.Button.gameObject.SetActive(shown);
                b.Button.interactable = good != null && TraderBankView.Balance >= good.m_price;
            }
            if (!on) return;
            PrivateBeyondAnvilView.Show(_view.transform, _anvil);
            _stockButton.interactable = _buying;
            _buyModeButton.interactable = !_buying;
            _hint.text = _buying ? L.Format("[+] buys a material from your bank ({0} coins).", new object[] { TraderBankView.Balance })
                : L.Text("The anvil's own runes and dust. Buy Materials to restock from your bank.");
        }
    }

    /// <summary>The private rune chest's sessions: the frame drawn around each open chest.</summary>
    public static class PrivateRunicSessionView
    {
        public class Surface { public RectTransform Frame; }
        static IDictionary Surfaces = new Dictionary<Container, Surface>();
    }
}

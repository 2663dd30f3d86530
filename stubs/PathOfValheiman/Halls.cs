// Stand-in for Path of Valheiman: the Halls. The Book of the Halls (a board of hall rooms to lay
// out; Pack turns the board into a map page, Launch opens the halls, New board starts again) and
// the merchants met there (goods for coins, and a purse that buys the player's gear of a rarity).
// Both are drawn in the game's crafting panel; using the book or meeting a merchant opens them
// with the inventory, and their cells and rows answer the pointer. PoV's own pins on the map
// (the Halls gates and the like) carry its art.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree.Encounters
{
    /// <summary>Coins and merchants' purses.</summary>
    public static class Merchants
    {
        public static readonly Dictionary<ZDOID, int> Purses = new Dictionary<ZDOID, int>();
        public static int Coins(Player p) => p.GetInventory().CountItems("$item_coins");
        public static int PurseOf(ZDOID purse) => Purses.TryGetValue(purse, out int coins) ? coins : -1;
    }

    /// <summary>PoV's own pins on the map (Halls gates, burial ships, Ragn, the wanderer, Sigrid), by key: unsaved, with PoV's art.</summary>
    public static class Pins
    {
        static readonly Dictionary<string, Minimap.PinData> shown = new Dictionary<string, Minimap.PinData>();

        public static void Show(string key, string name, Vector3 pos, Sprite art)
        {
            if (!Minimap.instance) return;
            if (!shown.TryGetValue(key, out Minimap.PinData pin)) shown[key] = pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, name, false, false);
            pin.m_icon = art;
            pin.m_pos = pos;
        }
    }

    /// <summary>What a merchant pays for the player's items: ten coins a rarity step for gear of a rarity, five a rune; nothing for what is worn.</summary>
    public static partial class MerchantSale
    {
        public sealed class Quote { public int Unit, Total; }

        public static Quote Of(Player p, ItemDrop.ItemData item)
        {
            int unit = item == null || item.m_equipped ? 0 : Rarity.Of(item) > ItemRarity.Normal ? 10 * (int)Rarity.Of(item) : item.m_shared.m_name.StartsWith("$pov_rune") ? 5 : 0;
            return unit > 0 ? new Quote { Unit = unit, Total = unit * item.m_stack } : null;
        }

        public static string NameOf(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);
    }
}

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>A merchant: its name and line, its purse (none for one that does not buy), its goods.</summary>
    public sealed class ShopSource
    {
        public string Title, Info;
        public ZDOID PurseZid;
        public bool Busy;
        public object RenewTarget;
        public List<ShopRow> Goods = new List<ShopRow>();
    }

    /// <summary>One row of a merchant's list: a good for sale, or one of the player's items to sell.</summary>
    public sealed class ShopRow
    {
        public string Name, Tip, Price, Button;
        public ItemDrop.ItemData Item;
        public Sprite Icon;
        public int Cost;
        public bool Sold;
        public Color? Colour;
    }

    public static class HallMapShop
    {
        public static bool HasRune(Player p) => p.GetInventory().GetAllItems().Any(i => i.m_shared.m_name.StartsWith("$pov_rune"));
    }

    /// <summary>A merchant's window, in the game's crafting panel: its goods (Buy) or the player's gear it buys (Sell, asked twice), the bag's coins and the merchant's purse.</summary>
    public static class HallMapShopWindow
    {
        public static bool IsOpen { get; set; }
        static ShopSource src;
        static List<ShopRow> shown = new List<ShopRow>();
        static int sel = -1;
        static bool selling, saleBusy, toastBad;
        static ItemDrop.ItemData armed;
        static string toast;
        static float toastUntil;
        static RectTransform window;
        static TMP_Text title, info, coins, purse, note, buyLabel, sellLabel;
        static Button buy, sell;
        static List<Button> rows = new List<Button>();

        /// <summary>Meeting the merchant: the inventory opens with its window.</summary>
        public static void Open(ShopSource merchant)
        {
            if (!window)
            {
                window = Make(InventoryGui.instance.m_crafting, "PT_HallShop");
                title = Text(window, "title", null);
                info = Text(window, "info", null);
                coins = Text(window, "coins", null);
                purse = Text(window, "purse", null);
                note = Text(window, "toast", null);
                buy = HallMapWindow.NewButton(window, "buy", Buy, out buyLabel);
                sell = HallMapWindow.NewButton(window, "sell", ToggleSell, out sellLabel);
            }
            src = merchant;
            selling = false;
            sel = -1;
            armed = null;
            IsOpen = true;
            Fill();
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        }

        public static void Close() { IsOpen = false; src = null; }

        /// <summary>The window's state from the merchant: a row a good or sellable item (a click chooses it), the coins, the purse, Buy or Sell, the last word.</summary>
        internal static void Refresh()
        {
            if (!window) return;
            bool on = IsOpen && src != null;
            if (window.gameObject.activeSelf != on) window.gameObject.SetActive(on);
            if (!on) return;
            title.text = src.Title;
            info.text = src.Info;
            coins.text = "Coins: " + Merchants.Coins(Player.m_localPlayer);
            int left = Merchants.PurseOf(src.PurseZid);
            purse.text = left < 0 ? "" : "Merchant's purse: " + left;
            while (rows.Count < shown.Count)
            {
                int at = rows.Count;
                Button row = HallMapWindow.NewButton(window, "row" + at, () => Pick(at), out _);
                row.image = row.gameObject.AddComponent<Image>();
                Text(row.transform, "price", null);
                rows.Add(row);
            }
            while (rows.Count > shown.Count)
            {
                UnityEngine.Object.Destroy(rows[shown.Count].gameObject);
                rows.RemoveAt(shown.Count);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].transform.Find("label").GetComponent<TMP_Text>().text = shown[i].Name;
                rows[i].transform.Find("price").GetComponent<TMP_Text>().text = shown[i].Sold ? "sold" : shown[i].Price;
                rows[i].image.color = i == sel ? new Color(1f, 0.85f, 0.4f) : shown[i].Colour ?? Color.white;
            }
            buyLabel.text = !selling ? "Buy" : armed != null ? "Sell? Press again" : "Sell";
            buy.interactable = sel >= 0 && sel < shown.Count && !shown[sel].Sold;
            sellLabel.text = selling ? "Goods" : "Sell";
            sell.gameObject.SetActive(!src.PurseZid.IsNone());
            note.text = Time.unscaledTime < toastUntil ? toast : "";
            note.color = toastBad ? new Color(1f, 0.4f, 0.4f) : Color.white;
        }

        static void Fill()
        {
            Player p = Player.m_localPlayer;
            shown = !selling ? src.Goods : p.GetInventory().GetAllItems().Where(i => MerchantSale.Of(p, i) != null)
                .Select(i => new ShopRow { Name = MerchantSale.NameOf(i), Item = i, Icon = i.GetIcon(), Price = MerchantSale.Of(p, i).Total.ToString(), Cost = MerchantSale.Of(p, i).Total }).ToList();
        }

        static void Toast(string text, bool bad)
        {
            toast = text;
            toastBad = bad;
            toastUntil = Time.unscaledTime + 2f;
        }

        static void Pick(int index) { sel = index; armed = null; }

        /// <summary>Buys the chosen good (its coins from the bag), or sells the chosen item on the second press.</summary>
        static void Buy()
        {
            Player p = Player.m_localPlayer;
            if (src == null || sel < 0 || sel >= shown.Count) return;
            ShopRow row = shown[sel];
            if (selling) { Sell(p, row); return; }
            if (row.Sold) return;
            if (Merchants.Coins(p) < row.Cost) { Toast("Not enough coins", true); return; }
            p.GetInventory().RemoveItem("$item_coins", row.Cost);
            p.GetInventory().AddItem(row.Item.Clone());
            row.Sold = true;
            Toast("Bought " + row.Name, false);
        }

        static void Sell(Player p, ShopRow row)
        {
            if (armed != row.Item) { armed = row.Item; return; }
            int total = MerchantSale.Of(p, row.Item).Total, purse = Merchants.PurseOf(src.PurseZid);
            if (purse >= 0 && total > purse) { Toast("The merchant cannot pay that", true); return; }
            p.GetInventory().RemoveItem(row.Item);
            p.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_coins", m_maxStackSize = 999 }, m_stack = total });
            if (purse >= 0) Merchants.Purses[src.PurseZid] = purse - total;
            armed = null;
            sel = -1;
            Toast("Sold for " + total, false);
            Fill();
        }

        static void ToggleSell()
        {
            if (src == null || src.PurseZid.IsNone()) return;
            selling = !selling;
            sel = -1;
            armed = null;
            Fill();
        }

        /// <summary>New wares for a rune: every good is for sale again.</summary>
        static void Renew()
        {
            Player p = Player.m_localPlayer;
            if (src?.RenewTarget == null || !HallMapShop.HasRune(p)) return;
            ItemDrop.ItemData rune = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name.StartsWith("$pov_rune"));
            p.GetInventory().RemoveItem(rune, 1);
            foreach (ShopRow row in src.Goods) row.Sold = false;
        }
    }

    /// <summary>
    /// The Book of the Halls: a board of rooms (a cell each, 3 by 3; a click lays a room, a
    /// right-click takes it off), packed into a map page that launches the halls.
    /// </summary>
    public static class HallMapWindow
    {
        public class Cell : MonoBehaviour, IPointerClickHandler
        {
            public int C, R;
            public Image Icon, Frame;

            public void OnPointerClick(PointerEventData eventData) => Click(this, eventData.button);
        }

        public static bool IsOpen { get; set; }
        static RectTransform window, boardArea, mapArea, planArea;
        static TMP_Text info, summary, detailTitle, detailBody, hint, mapText, status, packLabel, newLabel, launchLabel;
        static Button pack, newBoard, launch, fresh;
        static Cell mapCell;
        static List<Cell> cells = new List<Cell>();
        static List<Image> links = new List<Image>(), plan = new List<Image>();
        static (int, int) hover = (-1, -1);
        static int seen = -1;
        static float cs = 64f;
        static Sprite _room;

        internal static Button NewButton(Transform parent, string name, Action click, out TMP_Text label)
        {
            Button b = Make(parent, name).gameObject.AddComponent<Button>();
            b.onClick.AddListener(() => click());
            label = Text(b.transform, "label", null);
            return b;
        }

        static Cell NewCell(Transform parent, string name, int c, int r)
        {
            RectTransform rt = Make(parent, name);
            rt.anchoredPosition = new Vector2(c * cs, r * cs);
            rt.sizeDelta = new Vector2(cs, cs);
            Cell cell = rt.gameObject.AddComponent<Cell>();
            cell.C = c;
            cell.R = r;
            cell.Icon = Make(rt, "icon").gameObject.AddComponent<Image>();
            cell.Icon.enabled = false;
            cell.Frame = rt.gameObject.AddComponent<Image>();
            return cell;
        }

        /// <summary>Using the book: the inventory opens with its window, on the board.</summary>
        public static void Open()
        {
            if (!window)
            {
                window = Make(InventoryGui.instance.m_crafting, "PT_HallMap");
                info = Text(window, "info", null);
                boardArea = Make(window, "board");
                mapArea = Make(window, "map");
                planArea = Make(mapArea, "plan");
                planArea.sizeDelta = new Vector2(100f, 100f);
                summary = Text(boardArea, "summary", null);
                detailTitle = Text(boardArea, "detailTitle", null);
                detailBody = Text(boardArea, "detailBody", null);
                hint = Text(mapArea, "hint", null);
                mapText = Text(mapArea, "mapText", null);
                status = Text(mapArea, "status", null);
                for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) cells.Add(NewCell(boardArea, "cell" + c + r, c, r));
                mapCell = NewCell(mapArea, "mapCell", 0, 0);
                _room = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), Vector2.zero);
                _room.name = "room";
                pack = NewButton(boardArea, "pack", AskPack, out packLabel);
                newBoard = NewButton(boardArea, "new", AskNewBoard, out newLabel);
                launch = NewButton(mapArea, "launch", AskLaunch, out launchLabel);
                fresh = NewButton(mapArea, "fresh", AskNewBoard, out _);
            }
            IsOpen = true;
            AskNewBoard();
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        }

        static int Rooms => cells.Count(c => c.Icon.enabled);

        static void Show()
        {
            info.text = "Book of the Halls";
            summary.text = Rooms + " rooms laid";
            detailTitle.text = "Halls";
            detailBody.text = "Lay rooms on the board, then pack it into a map.";
            packLabel.text = "Pack";
            pack.interactable = Rooms > 0;
            newLabel.text = "New board";
            launchLabel.text = "Launch";
            links.Clear();
            plan.Clear();
            foreach (Cell c in cells.Where(c => c.Icon.enabled)) plan.Add(c.Icon);
        }

        /// <summary>A click lays a room on the cell, a right-click takes it off.</summary>
        static void Click(Cell cell, PointerEventData.InputButton button)
        {
            if (cell == mapCell) return;
            cell.Icon.sprite = _room;
            cell.Icon.enabled = button == PointerEventData.InputButton.Left;
            Show();
        }

        static void AskPack()
        {
            if (Rooms == 0) return;
            boardArea.gameObject.SetActive(false);
            mapArea.gameObject.SetActive(true);
            mapCell.Icon.sprite = _room;
            mapCell.Icon.enabled = true;
            mapText.text = "A map of " + Rooms + " rooms";
            status.text = "Ready to launch";
            hint.gameObject.SetActive(false);
            launch.gameObject.SetActive(true);
            fresh.gameObject.SetActive(false);
        }

        static void AskNewBoard()
        {
            foreach (Cell c in cells) c.Icon.enabled = false;
            boardArea.gameObject.SetActive(true);
            mapArea.gameObject.SetActive(false);
            Show();
        }

        static void AskLaunch()
        {
            status.text = "The halls open";
            launch.gameObject.SetActive(false);
            fresh.gameObject.SetActive(true);
        }
    }
}

// Stand-in for Beyond: its Market, Hallvard's service on Beyond's island, and the window it draws.
// The market's listings (an item, its price, its seller) and the player's purchases; four tabs
// (Browse, Sell, My listings, Purchases) over a table of twenty rows a page, fetched again by
// Refresh; the search field and the rarity, type and sort filters (each a popup of choices), Apply
// and Clear; the selected listing's details, stepped through by the details arrows, with Buy or
// Withdraw; the backpack (the bag's cells) whose item goes into the sale slot by drag or click, the
// price field, and the listing confirmation. The item cards of the selected listing and of the hover
// panel (MarketplacePovHoverLifetime) put the damage Beyond works out from the item's own damage by
// type at the head of the description. Steam sign-in is a sign-in service: SteamSignIn holds
// its state as plain data, and nothing signs in for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Runtime
{
    public class MarketListing
    {
        public ItemDrop.ItemData Item;
        public int Price;
        public string Seller;
    }

    /// <summary>Steam's sign-in as the Market sees it: the account, whether it is signed in, whether the Market waits on Steam.</summary>
    public static class SteamSignIn
    {
        public static bool SignedIn, Waiting;
        public static string Name = "";
    }

    public static class MarketplaceVisualStyle
    {
        public static Color Gold = new Color(0.96f, 0.74f, 0.3f), Ink = new Color(0.92f, 0.9f, 0.86f), Muted = new Color(0.58f, 0.57f, 0.55f);
        public static Color Selected = new Color(0.38f, 0.29f, 0.12f), GoldBorder = new Color(1f, 0.8f, 0.35f), Border = new Color(0.3f, 0.3f, 0.3f);
    }

    /// <summary>A cell's look: its frame, gold while the cell's item is in the sale slot.</summary>
    public class MarketplaceButtonVisual : MonoBehaviour
    {
        public Graphic Frame;
    }

    /// <summary>A row or a backpack cell under the pointer (the hover panel), and a cell dragged to the sale slot.</summary>
    public class MarketSpot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public int Row = -1, Cell = -1;
        public void OnPointerEnter(PointerEventData data) => MarketplaceView.Hover(this, true);
        public void OnPointerExit(PointerEventData data) => MarketplaceView.Hover(this, false);
        public void OnBeginDrag(PointerEventData data) => MarketplaceView.Drag(Cell, true);
        public void OnDrag(PointerEventData data) { }
        public void OnEndDrag(PointerEventData data) => MarketplaceView.Drag(Cell, false);
    }

    /// <summary>The details panel takes a dragged cell's item into the sale slot.</summary>
    public class MarketSaleSlot : MonoBehaviour, IDropHandler
    {
        public void OnDrop(PointerEventData data)
        {
            if (data.pointerDrag && data.pointerDrag.GetComponent<MarketSpot>() is MarketSpot spot) MarketplaceView.Choose(spot.Cell);
        }
    }

    public static class MarketplaceView
    {
        public const int PageSize = 20, MaxListings = 10;
        public static readonly List<MarketListing> Listings = new List<MarketListing>();
        public static readonly List<MarketListing> Purchases = new List<MarketListing>();
        static readonly string[] TabNames = { "Browse", "Sell", "My listings", "Purchases" };
        static readonly string[][] Choices =
        {
            new[] { "Any rarity", "Common", "Magic", "Rare", "Epic", "Legendary" },
            new[] { "Any type", "Weapons", "Armour", "Materials", "Other" },
            new[] { "Newest", "Price: low to high", "Price: high to low", "Name" },
        };

        static Canvas _overlay;
        static GameObject _panel, _detailsPanel, _selectedPreview, _hoverPanel, _tablePanel, _queryBacking, _filterBackdrop, _filterPanel, _backpackPanel, _dragGhost, _saleBackdrop;
        static Button[] Tabs, Rows, BackpackButtons;
        static Image[] TabUnderlines, BackpackIcons;
        static Text[] RowNames, RowRarities, RowTypes, RowLevels, RowPrices, BackpackAmounts;
        static Text _status, _currency, _empty, _name, _selectedKind, _description, _detailsPageLabel, _priceLabel, _price, _priceHelp,
            _page, _checked, _availability, _querySummary, _backpackStatus, _sellBlocker, _salePrompt, _saleItem, _saleAmount, _hoverName, _hoverDescription, _capacity;
        static Button _close, _detailsPrevious, _detailsNext, _action, _previous, _next, _refresh, _signIn, _cancelSignIn, _rarity, _type, _sort, _apply, _clear, _confirmSale, _cancelSale;
        static InputField _search, _sellPrice;
        static Integration.MarketplacePovHoverLifetime _selectedLife, _hoverLife;
        static List<Button> ChoiceButtons = new List<Button>();
        static int _selected = -1, _backpackBuilt;

        static int _tab, _pageIndex, _filter, _salePriceAsked;
        static readonly int[] _chosen = new int[3], _applied = new int[3];
        static string _query = "", _message;
        static List<MarketListing> _fetched = new List<MarketListing>();
        static ItemDrop.ItemData _forSale;
        static Func<bool> _near;

        static Inventory Bag => Player.m_localPlayer.GetInventory();
        static int Coins => Bag.CountItems("$item_coins");
        static int Own => Listings.Count(l => l.Seller == SteamSignIn.Name);
        static MarketListing Selected => _selected >= 0 && _pageIndex * PageSize + _selected < _fetched.Count ? _fetched[_pageIndex * PageSize + _selected] : null;
        static ItemDrop.ItemData InCell(int i) => Bag.GetItemAt(i % Bag.GetWidth(), i / Bag.GetWidth());
        static string Rarity(ItemDrop.ItemData i) => i.m_customData.TryGetValue("pov.rarity", out string r) ? r : "Common";
        static string Kind(ItemDrop.ItemData i) => i.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow => "Weapons",
            ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Shield => "Armour",
            ItemDrop.ItemData.ItemType.Material => "Materials",
            _ => "Other",
        };

        static RectTransform At(Component c, float x, float y, float w, float h)
        {
            var rt = (RectTransform)c.transform;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        static Text Label(Transform parent, string name, float x, float y, float w, float h, string text = "")
        {
            Text t = Text(parent, name, text);
            At(t, x, y, w, h);
            return t;
        }

        static Button Press(Transform parent, string name, string label, Action click, float x, float y, float w, float h)
        {
            Button b = Button(parent, name, label, click);
            At(b, x, y, w, h);
            return b;
        }

        static InputField Field(Transform parent, string name, float x, float y, float w)
        {
            var field = Make(parent, name).gameObject.AddComponent<InputField>();
            field.gameObject.AddComponent<Image>();
            field.textComponent = Text(field.transform, "Text");
            field.placeholder = Text(field.transform, "Placeholder", name == "search" ? "Search" : "Price");
            At(field, x, y, w, 36f);
            return field;
        }

        /// <summary>Hallvard's service: the Market opens while <paramref name="near"/> holds; false when the player is not near.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Open(Func<bool> near)
        {
            if (!near()) return false;
            if (!_panel) Build();
            _near = near;
            _panel.SetActive(true);
            Pick(0);
            return true;
        }

        static void Build()
        {
            _overlay = new GameObject("Beyond Market", typeof(RectTransform)).AddComponent<Canvas>();
            Transform p = (_panel = Make(_overlay.transform, "market").gameObject).transform;
            Label(p, "title", 24f, 16f, 600f, 36f, "MARKET");
            _status = Label(p, "status", 24f, 62f, 916f, 30f);
            _currency = Label(p, "currency", 956f, 62f, 460f, 30f);
            Tabs = new Button[4];
            TabUnderlines = new Image[4];
            for (int t = 0; t < 4; t++)
            {
                int at = t;
                Tabs[t] = Press(p, "tab" + t, TabNames[t], () => Pick(at), 24f + t * 336f, 100f, 324f, 40f);
                TabUnderlines[t] = Make(Tabs[t].transform, "underline").gameObject.AddComponent<Image>();
            }
            _queryBacking = Make(p, "query").gameObject;
            At(_queryBacking.transform, 24f, 150f, 1392f, 52f);
            _search = Field(p, "search", 36f, 158f, 400f);
            _rarity = Press(p, "rarity", "", () => Filter(0), 452f, 158f, 180f, 36f);
            _type = Press(p, "type", "", () => Filter(1), 644f, 158f, 180f, 36f);
            _sort = Press(p, "sort", "", () => Filter(2), 836f, 158f, 220f, 36f);
            _apply = Press(p, "apply", "Apply", () => { _query = _search.text.Trim(); Array.Copy(_chosen, _applied, 3); Fetch(); }, 1068f, 158f, 160f, 36f);
            _clear = Press(p, "clear", "Clear", () => { _search.text = _query = ""; Array.Clear(_chosen); Array.Clear(_applied); Fetch(); }, 1240f, 158f, 160f, 36f);
            _querySummary = Label(p, "summary", 24f, 206f, 916f, 24f);

            _tablePanel = Make(p, "table").gameObject;
            Transform table = _tablePanel.transform;
            At(table, 24f, 236f, 900f, 590f);
            string[] heads = { "Item", "Rarity", "Type", "Level", "Price" };
            float[] xs = { 16f, 360f, 520f, 680f, 760f }, ws = { 330f, 150f, 150f, 70f, 124f };
            for (int c = 0; c < 5; c++) Label(table, "head" + c, xs[c], 8f, ws[c], 24f, heads[c]);
            _empty = Label(table, "empty", 32f, 180f, 836f, 160f, "No listings match.");
            Rows = new Button[PageSize];
            var cols = new Text[5][];
            for (int c = 0; c < 5; c++) cols[c] = new Text[PageSize];
            for (int r = 0; r < PageSize; r++)
            {
                int at = r;
                Rows[r] = Press(table, "row" + r, "", () => { _selected = at; Show(); }, 0f, 36f + r * 27f, 900f, 26f);
                Rows[r].gameObject.AddComponent<MarketSpot>().Row = r;
                for (int c = 0; c < 5; c++) cols[c][r] = Label(Rows[r].transform, "c" + c, xs[c], 0f, ws[c], 26f);
            }
            (RowNames, RowRarities, RowTypes, RowLevels, RowPrices) = (cols[0], cols[1], cols[2], cols[3], cols[4]);

            _detailsPanel = Make(p, "details").gameObject;
            _detailsPanel.AddComponent<MarketSaleSlot>();
            Transform d = _detailsPanel.transform;
            At(d, 940f, 236f, 476f, 590f);
            _selectedPreview = Make(d, "preview").gameObject;
            At(_selectedPreview.transform, 0f, 16f, 476f, 300f);
            _selectedLife = Integration.MarketplacePovHoverLifetime.On(_selectedPreview);
            _name = Label(d, "name", 16f, 16f, 444f, 32f);
            _selectedKind = Label(d, "kind", 16f, 52f, 444f, 24f);
            _description = Label(d, "description", 16f, 84f, 444f, 220f);
            _detailsPrevious = Press(d, "previous", "<", () => Step(-1), 16f, 320f, 76f, 28f);
            _detailsPageLabel = Label(d, "pageLabel", 100f, 320f, 276f, 28f);
            _detailsNext = Press(d, "next", ">", () => Step(1), 384f, 320f, 76f, 28f);
            _priceLabel = Label(d, "priceLabel", 16f, 364f, 200f, 32f);
            _price = Label(d, "price", 220f, 364f, 240f, 32f);
            _sellPrice = Field(d, "price field", 220f, 364f, 240f);
            _priceHelp = Label(d, "priceHelp", 16f, 404f, 444f, 60f);
            _sellBlocker = Label(d, "blocker", 16f, 120f, 444f, 80f, "Drag an item from your backpack here.");
            _action = Press(d, "action", "", Act, 0f, 530f, 476f, 42f);

            _backpackPanel = Make(p, "backpack").gameObject;
            Transform bp = _backpackPanel.transform;
            At(bp, 24f, 236f, 900f, 590f);
            Label(bp, "title", 16f, 8f, 400f, 32f, "Backpack");
            _backpackStatus = Label(bp, "status", 16f, 44f, 868f, 24f);
            int cells = Bag.GetWidth() * Bag.GetHeight();
            BackpackButtons = new Button[cells];
            BackpackIcons = new Image[cells];
            BackpackAmounts = new Text[cells];
            for (int i = 0; i < cells; i++)
            {
                int at = i;
                Button cell = BackpackButtons[i] = Press(bp, "cell" + i, "", () => Choose(at), 16f + i % Bag.GetWidth() * 72f, 80f + i / Bag.GetWidth() * 72f, 64f, 64f);
                cell.gameObject.AddComponent<MarketSpot>().Cell = i;
                cell.gameObject.AddComponent<MarketplaceButtonVisual>().Frame = Make(cell.transform, "frame").gameObject.AddComponent<Image>();
                BackpackIcons[i] = Make(cell.transform, "icon").gameObject.AddComponent<Image>();
                BackpackAmounts[i] = Text(cell.transform, "amount");
            }

            _page = Label(p, "page", 156f, 858f, 104f, 50f);
            _previous = Press(p, "previous", "Previous", () => { _pageIndex--; _selected = -1; Show(); }, 28f, 863f, 120f, 40f);
            _next = Press(p, "next", "Next", () => { _pageIndex++; _selected = -1; Show(); }, 268f, 863f, 120f, 40f);
            _refresh = Press(p, "refresh", "Refresh", Fetch, 404f, 863f, 132f, 40f);
            _checked = Label(p, "checked", 552f, 858f, 210f, 50f);
            _availability = Label(p, "availability", 28f, 834f, 1384f, 20f, "Listings stay up for seven days; Hallvard keeps a twentieth of each sale.");
            _capacity = Label(p, "capacity", 0f, 858f, 254f, 50f);
            _signIn = Press(p, "sign in", "Sign in with Steam", () => SteamSignIn.Waiting = true, 0f, 863f, 222f, 40f);
            _cancelSignIn = Press(p, "cancel sign in", "Cancel sign-in", () => SteamSignIn.Waiting = false, 0f, 863f, 254f, 40f);
            _close = Press(p, "close", "Close", Close, 1300f, 863f, 116f, 40f);

            _hoverPanel = Make(p, "hover").gameObject;
            _hoverName = Text(_hoverPanel.transform, "name");
            _hoverDescription = Text(_hoverPanel.transform, "description");
            _hoverLife = Integration.MarketplacePovHoverLifetime.On(_hoverPanel);
            _hoverPanel.SetActive(false);
            _dragGhost = Make(p, "ghost").gameObject;
            _dragGhost.AddComponent<Image>();
            _dragGhost.SetActive(false);

            _saleBackdrop = Make(p, "sale").gameObject;
            Transform box = Make(_saleBackdrop.transform, "box");
            At(box, 420f, 300f, 600f, 300f);
            _salePrompt = Label(box, "prompt", 24f, 24f, 552f, 32f, "List this item on the Market?");
            _saleItem = Label(box, "item", 24f, 72f, 552f, 60f);
            _saleAmount = Label(box, "amount", 24f, 140f, 552f, 40f);
            _confirmSale = Press(box, "confirm", "List it", List, 24f, 228f, 264f, 48f);
            _cancelSale = Press(box, "cancel", "Cancel", () => { _saleBackdrop.SetActive(false); Show(); }, 312f, 228f, 264f, 48f);
            _saleBackdrop.SetActive(false);
        }

        static void Close()
        {
            Filter(-1);
            _saleBackdrop.SetActive(false);
            _panel.SetActive(false);
        }

        static void Pick(int tab)
        {
            _tab = tab;
            if (tab == 1) _backpackBuilt = BackpackButtons.Length;
            Fetch();
        }

        /// <summary>The listings of the tab that match the applied search and filters, in the applied order.</summary>
        static void Fetch()
        {
            IEnumerable<MarketListing> all = !SteamSignIn.SignedIn ? Enumerable.Empty<MarketListing>()
                : _tab == 3 ? Purchases : _tab == 2 ? Listings.Where(l => l.Seller == SteamSignIn.Name) : Listings;
            all = all.Where(l => (_query == "" || l.Item.m_shared.m_name.Contains(_query, StringComparison.OrdinalIgnoreCase))
                && (_applied[0] == 0 || Rarity(l.Item) == Choices[0][_applied[0]]) && (_applied[1] == 0 || Kind(l.Item) == Choices[1][_applied[1]]));
            _fetched = (_applied[2] == 1 ? all.OrderBy(l => l.Price) : _applied[2] == 2 ? all.OrderByDescending(l => l.Price)
                : _applied[2] == 3 ? all.OrderBy(l => l.Item.m_shared.m_name) : all.Reverse()).ToList();
            _pageIndex = 0;
            _selected = -1;
            _checked.text = SteamSignIn.SignedIn ? "Checked " + _fetched.Count + " listings" : "";
            Show();
        }

        /// <summary>Opens the popup of a filter's choices (a fresh one each time), or closes it with -1.</summary>
        static void Filter(int which)
        {
            if (_filterBackdrop) UnityEngine.Object.Destroy(_filterBackdrop);
            _filterBackdrop = _filterPanel = null;
            ChoiceButtons.Clear();
            _filter = which;
            if (which >= 0)
            {
                _filterBackdrop = Make(_panel.transform, "filters").gameObject;
                _filterBackdrop.AddComponent<Button>().onClick.AddListener(() => Filter(-1));
                _filterPanel = Make(_filterBackdrop.transform, "panel").gameObject;
                At(_filterPanel.transform, -200f, 150f, 400f, 360f);
                for (int i = 0; i < Choices[which].Length; i++)
                {
                    int at = i;
                    ChoiceButtons.Add(Press(_filterPanel.transform, "choice" + i, Choices[which][i], () => { _chosen[_filter] = at; Show(); }, 16f, 16f + i * 44f, 368f, 40f));
                }
                Press(_filterPanel.transform, "done", "Done", () => Filter(-1), 16f, 304f, 176f, 40f);
                Press(_filterPanel.transform, "reset", "Reset", () => { _chosen[_filter] = 0; Show(); }, 208f, 304f, 176f, 40f);
            }
            Show();
        }

        static void Step(int by)
        {
            int onPage = Math.Min(PageSize, _fetched.Count - _pageIndex * PageSize);
            if (onPage > 0) _selected = _selected < 0 ? 0 : (_selected + by + onPage) % onPage;
            Show();
        }

        /// <summary>A cell's item into the sale slot (while selling).</summary>
        internal static void Choose(int cell)
        {
            if (_tab != 1 || cell < 0 || InCell(cell) == null) return;
            _forSale = InCell(cell);
            _message = null;
            Show();
        }

        internal static void Drag(int cell, bool on)
        {
            if (on && (cell < 0 || InCell(cell) == null)) return;
            _dragGhost.SetActive(on);
            if (on) _dragGhost.GetComponent<Image>().sprite = InCell(cell).GetIcon();
        }

        internal static void Hover(MarketSpot spot, bool on)
        {
            ItemDrop.ItemData item = spot.Cell >= 0 ? InCell(spot.Cell) : _pageIndex * PageSize + spot.Row < _fetched.Count ? _fetched[_pageIndex * PageSize + spot.Row].Item : null;
            _hoverPanel.SetActive(on && item != null);
            if (!on || item == null) return;
            _hoverName.gameObject.SetActive(spot.Cell < 0);
            _hoverName.text = item.m_shared.m_name;
            _hoverDescription.text = _hoverLife.Describe(spot.Cell >= 0 ? item : null) ?? "Sold by " + _fetched[_pageIndex * PageSize + spot.Row].Seller;
            At(_hoverPanel.transform, Input.mousePosition.x, Input.mousePosition.y, 448f, 200f);
        }

        /// <summary>The action of the tab: Buy, List for sale (which asks for a price first), Withdraw.</summary>
        static void Act()
        {
            MarketListing l = Selected;
            if (_tab == 0 && l != null && Coins >= l.Price)
            {
                Bag.RemoveItem("$item_coins", l.Price);
                Bag.AddItem(l.Item);
                Listings.Remove(l);
                Purchases.Add(l);
                _message = "Bought " + l.Item.m_shared.m_name + " for " + l.Price + " coins.";
                Fetch();
            }
            else if (_tab == 1 && _forSale != null)
            {
                if (!int.TryParse(_sellPrice.text, out _salePriceAsked) || _salePriceAsked <= 0) { _message = "Set a price first."; Show(); return; }
                _saleItem.text = _forSale.m_shared.m_name + " ×" + _forSale.m_stack;
                _saleAmount.text = _salePriceAsked + " coins";
                _saleBackdrop.SetActive(true);
                Show();
            }
            else if (_tab == 2 && l != null)
            {
                Listings.Remove(l);
                Bag.AddItem(l.Item);
                _message = "Withdrew " + l.Item.m_shared.m_name + ".";
                Fetch();
            }
        }

        static void List()
        {
            Bag.RemoveItem(_forSale);
            Listings.Add(new MarketListing { Item = _forSale, Price = _salePriceAsked, Seller = SteamSignIn.Name });
            _message = "Listed " + _forSale.m_shared.m_name + " for " + _salePriceAsked + " coins.";
            _forSale = null;
            _sellPrice.text = "";
            _saleBackdrop.SetActive(false);
            Show();
        }

        /// <summary>One frame: the Market closes when the player walks off, and fetches once Steam has signed in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            if (!_panel || !_panel.activeSelf) return;
            if (!_near()) { Close(); return; }
            if (SteamSignIn.SignedIn && SteamSignIn.Waiting) { SteamSignIn.Waiting = false; Fetch(); }
            Show();
        }

        static void Set(Component c, bool on) { if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on); }

        /// <summary>The window as the state now stands.</summary>
        static void Show()
        {
            bool signedIn = SteamSignIn.SignedIn, selling = _tab == 1, querying = _tab == 0 || _tab == 2;
            if (_forSale != null && !Bag.ContainsItem(_forSale)) _forSale = null;
            _status.text = !signedIn ? (SteamSignIn.Waiting ? "Waiting for Steam…" : "Sign in with Steam to use the Market.") : _message ?? "Signed in as " + SteamSignIn.Name;
            _status.color = _message != null && _message.StartsWith("Set") ? new Color(0.9f, 0.4f, 0.3f) : MarketplaceVisualStyle.Ink;
            _currency.text = "Coins: " + Coins;
            _capacity.text = "Your listings: " + Own + " / " + MaxListings;
            Set(_signIn, !signedIn && !SteamSignIn.Waiting);
            Set(_cancelSignIn, !signedIn && SteamSignIn.Waiting);
            for (int t = 0; t < 4; t++)
            {
                Tabs[t].interactable = signedIn;
                Set(TabUnderlines[t], t == _tab);
            }
            foreach (Component c in new Component[] { _queryBacking.transform, _search, _rarity, _type, _sort, _apply, _clear, _querySummary }) Set(c, querying);
            for (int f = 0; f < 3; f++) new[] { _rarity, _type, _sort }[f].GetComponentInChildren<Text>(true).text = Choices[f][_chosen[f]];
            _querySummary.text = string.Join(" · ", Enumerable.Range(0, 3).Where(f => _applied[f] > 0).Select(f => Choices[f][_applied[f]])
                .Concat(_query == "" ? new string[0] : new[] { "“" + _query + "”" }).DefaultIfEmpty("All listings"));
            for (int i = 0; i < ChoiceButtons.Count; i++)
            {
                ColorBlock colors = ChoiceButtons[i].colors;
                colors.normalColor = i == _chosen[_filter] ? MarketplaceVisualStyle.Selected : Color.white;
                ChoiceButtons[i].colors = colors;
            }

            Set(_tablePanel.transform, !selling);
            Set(_backpackPanel.transform, selling);
            int pages = Math.Max(1, (_fetched.Count + PageSize - 1) / PageSize);
            _page.text = (_pageIndex + 1) + " / " + pages;
            _previous.interactable = _pageIndex > 0;
            _next.interactable = _pageIndex < pages - 1;
            Set(_empty, _fetched.Count == 0);
            for (int r = 0; r < PageSize; r++)
            {
                int i = _pageIndex * PageSize + r;
                Set(Rows[r], i < _fetched.Count);
                if (i >= _fetched.Count) continue;
                ItemDrop.ItemData item = _fetched[i].Item;
                (RowNames[r].text, RowRarities[r].text, RowTypes[r].text, RowLevels[r].text, RowPrices[r].text) =
                    (item.m_shared.m_name + (item.m_stack > 1 ? " ×" + item.m_stack : ""), Rarity(item), Kind(item), item.m_quality.ToString(), _fetched[i].Price.ToString());
                RowNames[r].color = Rarity(item) == "Common" ? MarketplaceVisualStyle.Ink : MarketplaceVisualStyle.Gold;
                Rows[r].interactable = !(_tab == 0 && _fetched[i].Seller == SteamSignIn.Name);
            }
            for (int i = 0; i < _backpackBuilt; i++)
            {
                ItemDrop.ItemData item = InCell(i);
                BackpackIcons[i].enabled = item != null;
                BackpackIcons[i].sprite = item?.GetIcon();
                BackpackAmounts[i].text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
                Set(BackpackAmounts[i], item != null && item.m_stack > 1);
                BackpackButtons[i].GetComponent<MarketplaceButtonVisual>().Frame.color = item != null && item == _forSale ? MarketplaceVisualStyle.GoldBorder : MarketplaceVisualStyle.Border;
            }
            _backpackStatus.text = _forSale == null ? "Drag an item into the sale slot." : "In the sale slot: " + _forSale.m_shared.m_name;

            MarketListing l = Selected;
            ItemDrop.ItemData shown = selling ? _forSale : l?.Item;
            Set(_selectedPreview.transform, shown != null);
            Set(_name, shown == null);
            _name.text = shown?.m_shared.m_name ?? (selling ? "Sale slot" : "Choose a listing");
            _name.color = shown != null && Rarity(shown) != "Common" ? MarketplaceVisualStyle.Gold : MarketplaceVisualStyle.Ink;
            _selectedKind.text = shown == null ? "" : Rarity(shown) + " · " + Kind(shown) + " · level " + shown.m_quality;
            _description.text = _selectedLife.Describe(shown) ?? "";
            Set(_sellBlocker, selling && shown == null);
            Set(_sellPrice, selling);
            Set(_price, !selling && l != null);
            _price.text = l == null ? "" : l.Price + " coins";
            _priceLabel.text = selling ? "Your price" : "Price";
            _priceHelp.text = selling ? "The buyer pays this in coins." : l == null ? "" : "Sold by " + l.Seller;
            int onPage = Math.Min(PageSize, _fetched.Count - _pageIndex * PageSize);
            Set(_detailsPageLabel, !selling && onPage > 0);
            _detailsPageLabel.text = (_selected + 1) + " / " + onPage;
            Set(_detailsPrevious, !selling && onPage > 1);
            Set(_detailsNext, !selling && onPage > 1);
            Set(_action, _tab != 3);
            _action.GetComponentInChildren<Text>(true).text = new[] { "Buy", "List for sale", "Withdraw", "" }[_tab];
            _action.interactable = signedIn && (_tab == 0 ? l != null && Rows[_selected].interactable && Coins >= l.Price
                : selling ? _forSale != null && Own < MaxListings : l != null);
        }
    }
}

namespace Beyond.Plugin.Integration
{
    /// <summary>What an item's own damage comes to, as the Market's cards show it: one value a damage type, in the game's order, and their total.</summary>
    public static class MarketplaceDamageProjection
    {
        public class Result
        {
            float[] _values;
            public float Total { get; private set; }

            internal Result(float[] values, float total)
            {
                _values = values;
                Total = total;
            }

            internal float this[int i] => _values[i];
        }

        static readonly string[] Names = { "Damage", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>Chop and pickaxe damage fell trees and break rock; they are not shown.</summary>
        static bool Shown(int type) => type != 4 && type != 5;

        /// <summary>The item's damage by type; null for an item that deals none.</summary>
        public static Result Project(ItemDrop.ItemData item)
        {
            HitData.DamageTypes d = item.m_shared.m_damages;
            float[] values = { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            float total = values.Where((v, i) => Shown(i) && v > 0f).Sum();
            return total > 0f ? new Result(values, total) : null;
        }

        static string Number(float f) => Math.Round((double)f, MidpointRounding.ToEven).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The damage block at the head of an item's description: its heading, the total, a line a damage type it deals.</summary>
        public static string Text(Result r)
        {
            string text = L.Text("Item damage (before character effects)") + "\n" + L.Format("Total damage: {0}", new object[] { Number(r.Total) });
            for (int i = 0; i < Names.Length; i++)
                if (Shown(i) && r[i] > 0f) text += "\n" + L.Format("{0}: {1}", new object[] { L.Text(Names[i]), Number(r[i]) });
            return text;
        }
    }

    /// <summary>The item card of the selected-item preview and of the hover panel while it shows an item: its description, the item's damage, the language it was written in.</summary>
    public class MarketplacePovHoverLifetime : MonoBehaviour
    {
        public GameObject Card;
        string _description;
        MarketplaceDamageProjection.Result _damage;
        int _language;
        ItemDrop.ItemData _item;

        internal static MarketplacePovHoverLifetime On(GameObject panel)
        {
            var life = panel.AddComponent<MarketplacePovHoverLifetime>();
            life.Card = Make(panel.transform, "card").gameObject;
            life.Card.SetActive(false);
            return life;
        }

        /// <summary>The item's description with its damage block at the head; null (and no card) for no item.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            Card.SetActive(item != null);
            if (item == _item && _language == L.Language) return _description;
            _item = item;
            _damage = item == null ? null : MarketplaceDamageProjection.Project(item);
            _description = item == null ? null : _damage == null ? item.GetTooltip() : MarketplaceDamageProjection.Text(_damage) + "\n\n" + item.GetTooltip();
            _language = L.Language;
            return _description;
        }
    }
}

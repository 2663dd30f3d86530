// Stand-in for the game, Valheim: its HUD, traders (their goods: an item prefab, a stack and a
// price in coins) and the store window: its goods as rows, the selected row, what the player can
// afford with the coins in the bag, and Buy (its button labelled «Buy»), which takes the coins and
// gives the goods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>The HUD's root, with the game's hotbar under it.</summary>
    public GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        var bar = new GameObject("HotKeyBar", typeof(RectTransform));
        bar.transform.SetParent(m_rootObject.transform, false);
        bar.AddComponent<HotkeyBar>();
    }
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    Trader m_trader;
    readonly List<GameObject> m_itemList = new List<GameObject>();
    Trader.TradeItem m_selectedItem;
    List<Trader.TradeItem> m_shown = new List<Trader.TradeItem>();

    void Awake()
    {
        instance = this;
        m_rootPanel = new GameObject("Store", typeof(RectTransform));
        m_rootPanel.transform.SetParent(transform, false);
        m_rootPanel.AddComponent<Canvas>();
        var buy = new GameObject("BuyButton", typeof(RectTransform));
        buy.transform.SetParent(m_rootPanel.transform, false);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(buy.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>().text = "Buy";
        m_buyButton = buy.AddComponent<Button>();
        m_buyButton.onClick.AddListener(BuySelectedItem);
        m_rootPanel.SetActive(false);
    }

    public bool IsVisible() => m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_selectedItem = null;
        m_rootPanel.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    /// <summary>One row a good; the list follows the trader's goods as they change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!m_rootPanel.activeSelf || !m_trader) return;
        List<Trader.TradeItem> now = m_trader.GetAvailableItems();
        if (!Same(now)) FillList();
        m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
    }

    bool Same(List<Trader.TradeItem> now)
    {
        if (now.Count != m_shown.Count) return false;
        for (int i = 0; i < now.Count; i++) if (now[i] != m_shown[i]) return false;
        return true;
    }

    void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        m_shown = m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in m_shown)
        {
            var row = new GameObject(item.m_prefab.name, typeof(RectTransform));
            row.transform.SetParent(m_rootPanel.transform, false);
            m_itemList.Add(row);
        }
        if (!m_shown.Contains(m_selectedItem)) m_selectedItem = null;
    }

    void SelectItem(int index, bool center) => m_selectedItem = index >= 0 && index < m_shown.Count ? m_shown[index] : null;

    static int Coins(Player p) => p.GetInventory().CountItems("$item_coins");

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CanAfford(Trader.TradeItem item) => Player.m_localPlayer && Coins(Player.m_localPlayer) >= item.m_price;

    /// <summary>Pays the selected good's price from the bag's coins and puts the good in the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuySelectedItem()
    {
        Player p = Player.m_localPlayer;
        if (m_selectedItem == null || !p || !CanAfford(m_selectedItem)) return;
        p.GetInventory().RemoveItem("$item_coins", m_selectedItem.m_price);
        ItemDrop.ItemData bought = m_selectedItem.m_prefab.m_itemData.Clone();
        bought.m_stack = m_selectedItem.m_stack;
        p.GetInventory().AddItem(bought);
    }
}

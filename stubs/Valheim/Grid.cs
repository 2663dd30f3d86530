// Stand-in for the game, Valheim: the grid that shows an inventory on the inventory screen, one
// element per cell with its item's icon and amount; a click and a right-click on a cell are handed on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One cell of an inventory grid: its button, its icon and amount, and its place.</summary>
public class InventoryElement : MonoBehaviour
{
    public Button m_button;
    public Image m_icon;
    public TMPro.TextMeshProUGUI m_amount;
    public Vector2i Position;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick, m_onSelected;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Makes one element per cell when the size changed, then shows each cell's item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) m_elements.Add(Element(x, y));
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item?.GetIcon();
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    InventoryElement Element(int x, int y)
    {
        var rt = (RectTransform)new GameObject("cell" + x + "_" + y, typeof(RectTransform)).transform;
        rt.SetParent(transform, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        rt.sizeDelta = new Vector2(64f, 64f);
        var e = rt.gameObject.AddComponent<InventoryElement>();
        e.Position = new Vector2i(x, y);
        var input = rt.gameObject.AddComponent<UIInputHandler>();
        input.m_onRightClick = _ => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(x, y), e.Position);
        input.m_onLeftClick = _ => m_onSelected?.Invoke(this, m_inventory.GetItemAt(x, y), e.Position);
        e.m_button = rt.gameObject.AddComponent<Button>();
        rt.gameObject.AddComponent<Image>();
        var icon = (RectTransform)new GameObject("icon", typeof(RectTransform)).transform;
        icon.SetParent(rt, false);
        icon.sizeDelta = new Vector2(48f, 48f);
        e.m_icon = icon.gameObject.AddComponent<Image>();
        var amount = (RectTransform)new GameObject("amount", typeof(RectTransform)).transform;
        amount.SetParent(rt, false);
        e.m_amount = amount.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        return e;
    }
}

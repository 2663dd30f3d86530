// Stand-in for the game, Valheim: crafting. Recipes (an item from resources at a station),
// crafting stations with their level (a base level, which mods may raise, plus one for each
// extension attached), and the crafting side of the inventory screen: its Craft and Upgrade tabs,
// the recipes of the station, the selected recipe, the craft timer and the craft itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_hasCraftTab = true;
    /// <summary>The level without extensions (1 in the game).</summary>
    public int m_baseLevel = 1;
    public readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    public int GetExtentionCount(bool checkExtensions = true) => m_attachedExtensions.Count;
    public int GetLevel(bool checkExtensions = true) => m_baseLevel + (checkExtensions ? m_attachedExtensions.Count : 0);
}

/// <summary>A piece that raises a station's level by one while it stands beside it.</summary>
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;

    void Start() { if (m_craftingStation) m_craftingStation.m_attachedExtensions.Add(this); }
    void OnDestroy() { if (m_craftingStation) m_craftingStation.m_attachedExtensions.Remove(this); }
}

public partial class InventoryGui
{
    public float m_craftDuration = 2f;
    /// <summary>Seconds into the running craft, or -1 while none runs.</summary>
    public float m_craftTimer = -1f;
    public KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;
    public readonly List<Recipe> m_availableRecipes = new List<Recipe>();

    /// <summary>The Craft tab is the chosen one (its button is the one that cannot be pressed).</summary>
    public bool InCraftTab() => !m_tabCraft.interactable;

    public void OnTabCraftPressed() { m_tabCraft.interactable = false; m_tabUpgrade.interactable = true; }
    public void OnTabUpgradePressed() { m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; }

    /// <summary>The station's recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (!station || !ObjectDB.instance) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r.m_craftingStation && r.m_craftingStation.m_name == station.m_name) m_availableRecipes.Add(r);
    }

    /// <summary>The running craft: done when the timer reaches the craft's duration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>Makes the selected recipe's item from its resources in the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe.Key;
        Inventory bag = player.GetInventory();
        if (!recipe || !recipe.m_item || !player.HaveRequirementItems(recipe, false, 1)) return;
        player.ConsumeResources(recipe.m_resources, 1);
        ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
        made.m_stack = recipe.m_amount;
        bag.AddItem(made);
    }
}

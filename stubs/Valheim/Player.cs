// Stand-in for the game, Valheim: the characters, the inventory screen, the UI input helpers and the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    readonly SEMan m_seman = new SEMan();
    public string m_name = "";
    public bool m_boss;
    public bool IsBoss() => m_boss;
    public float m_health = 10f;
    public float m_maxHealth = 10f;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
}

/// <summary>A creature's mind: the character it follows.</summary>
public class MonsterAI : MonoBehaviour
{
    public GameObject m_follow;
    public GameObject GetFollowTarget() => m_follow;
}

/// <summary>The game's hotbar on its HUD.</summary>
public class HotkeyBar : MonoBehaviour
{
    public float m_elementSpace = 70f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>The weapon in hand: the first worn weapon, bow or tool.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_inventory.GetAllItems().Find(i => i.m_equipped &&
        (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
         i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool));

    /// <summary>The shoulder slot's item (a cape), and the set effects the worn items give.</summary>
    protected ItemDrop.ItemData m_shoulderItem;
    public readonly HashSet<string> m_equipmentStatusEffects = new HashSet<string>();

    /// <summary>Wears the item; true when it is worn. A shoulder item takes the shoulder slot from the one there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
        {
            if (m_shoulderItem != null) m_shoulderItem.m_equipped = false;
            m_shoulderItem = item;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (item == m_shoulderItem) m_shoulderItem = null;
        UpdateEquipmentStatusEffects();
    }

    /// <summary>How many worn items belong to the set; of the shoulder items, only the one in the shoulder slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSetCount(string setName) => m_inventory.GetAllItems().FindAll(i => i.m_shared.m_setName == setName &&
        (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ? i == m_shoulderItem : i.m_equipped)).Count;

    /// <summary>The set effects of the worn items whose set is complete.</summary>
    void UpdateEquipmentStatusEffects()
    {
        m_equipmentStatusEffects.Clear();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped && item.m_shared.m_setStatusEffect.Length > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize)
                m_equipmentStatusEffects.Add(item.m_shared.m_setStatusEffect);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>The kinds of item that are worn.</summary>
    static readonly ItemDrop.ItemData.ItemType[] s_worn =
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
        ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch,
        ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.Ammo
    };

    /// <summary>Uses an item from an inventory: a consumable is eaten (one of the stack goes), an item that is worn
    /// is put on (or taken off when worn). Mods add their own uses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) inventory.RemoveItem(item, 1);
        else if (Array.IndexOf(s_worn, item.m_shared.m_itemType) < 0) return;
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public long m_playerID = 1;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    CraftingStation m_currentStation;
    public string m_playerName = "Player";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    Skills m_skills;
    public Skills GetSkills() => m_skills ? m_skills : m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    public long GetPlayerID() => m_playerID;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public string GetPlayerName() => m_playerName;

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    /// <summary>The piece chosen on the hammer to build.</summary>
    public Piece m_buildPiece;
    public Piece GetSelectedPiece() => m_buildPiece;

    /// <summary>An eaten food and its seconds left.</summary>
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    /// <summary>The foods eaten (the game's three, or more where a mod allows); each burns down in the player's frame.</summary>
    public readonly List<Food> m_foods = new List<Food>();
    public List<Food> GetFoods() => m_foods;

    /// <summary>The bag holds what the recipe takes, <paramref name="amount"/> times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        Array.TrueForAll(piece.m_resources, r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);

    /// <summary>The bag holds what the piece takes to build.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        Array.TrueForAll(piece.m_resources, r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    /// <summary>Takes what a craft or a build costs from the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }

    /// <summary>Makes this player the one the game is played with (on spawn and login).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>The player's frame: the eaten foods burn down, and those burnt out go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        foreach (Food f in m_foods) f.m_time -= Time.deltaTime;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    /// <summary>The player as saved: the bag's items come back as they were written.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.GetAllItems().Clear();
        foreach (ItemDrop.ItemData item in pkg.Items) m_inventory.AddItem(item.Clone(), item.m_gridPos);
    }
}

/// <summary>A saved package; the stand-in keeps the player's items as they were written.</summary>
public class ZPackage
{
    public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
}

/// <summary>The game's inventory screen: shown over the world, with the container it has open, its crafting
/// panel (Craft and Upgrade tabs), the PvP switch and the skills dialog.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount;
    public Animator m_animator;
    public RectTransform m_crafting;
    public Button m_tabCraft, m_tabUpgrade;
    public TMPro.TextMeshProUGUI m_recipeDecription;
    public Toggle m_pvp;
    public GameObject m_skillsDialog;
    public InventoryGrid m_playerGrid;
    /// <summary>The inventory screen's player panel (the bag's side).</summary>
    public RectTransform m_player;
    /// <summary>Which part the gamepad works in: 0 the bag, 1 the container, 2 crafting, 3 more.</summary>
    public int ActiveGroup { get; set; }

    void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
        m_crafting = Child(transform, "Crafting");
        m_tabCraft = Child(m_crafting, "TabCraft").gameObject.AddComponent<Button>();
        m_tabUpgrade = Child(m_crafting, "TabUpgrade").gameObject.AddComponent<Button>();
        m_recipeDecription = Child(Child(m_crafting, "Decription"), "Text").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        m_recipeDecription.transform.parent.gameObject.AddComponent<Image>();
        m_tabCraft.interactable = false;
        m_pvp = Child(transform, "PVP").gameObject.AddComponent<Toggle>();
        m_skillsDialog = Child(transform, "SkillsDialog").gameObject;
        m_skillsDialog.SetActive(false);
        m_player = Child(transform, "Player");
        m_playerGrid = Child(transform, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_playerGrid.m_onSelected = OnSelectedItem;
    }

    /// <summary>A click on a bag cell picks its item up, or puts the held item down there.</summary>
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack); return; }
        if (item == null && m_dragInventory == grid.GetInventory()) m_dragItem.m_gridPos = pos;
        SetupDragItem(null, null, 1);
    }

    /// <summary>The item held on the pointer, from its inventory, or none.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A right-click on a bag item uses it.</summary>
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    static RectTransform Child(Transform parent, string name)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_animator.GetBool("visible");
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        ActiveGroup = activeGroup;
        if (container) container.m_inUseBy = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.m_inUseBy = 0;
        m_currentContainer = null;
        m_dragItem = null;
        m_skillsDialog.SetActive(false);
        m_animator.SetBool("visible", false);
    }

    /// <summary>One frame: Escape (or the pad's B) closes the open screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!IsVisible()) return;
        if (Player.m_localPlayer)
        {
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
            UpdateCraftingPanel();
            UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        }
        UpdateRecipeGamepadInput();
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) Hide();
    }

    /// <summary>The gamepad moves through the recipe list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipeGamepadInput()
    {
        if (ActiveGroup == 2 && ZInput.GetButtonDown("JoyLStickDown")) m_recipeIndex++;
    }
    int m_recipeIndex;

    /// <summary>The Craft button: the chosen recipe's craft starts when the player has what it takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Key;
        if (player && recipe && player.HaveRequirementItems(recipe, false, 1)) m_craftTimer = 0f;
    }

    /// <summary>Opens the game's own skills dialog.</summary>
    public void OnOpenSkills() => m_skillsDialog.SetActive(true);
}

/// <summary>The game's input buttons by name; the caller presses them for the coming frame.</summary>
public static class ZInput
{
    static readonly HashSet<string> Down = new HashSet<string>();
    static int _frame = -1;

    public static bool GetButtonDown(string name) => _frame == Time.frameCount && Down.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    /// <summary>The gamepad was the last input used (set by the caller).</summary>
    public static bool m_gamepadActive;
    public static bool IsGamepadActive() => m_gamepadActive;
    public static void ResetButtonStatus(string name) => Down.Remove(name);

    public static void Press(string name)
    {
        if (_frame != Time.frameCount + 1) Down.Clear();
        _frame = Time.frameCount + 1;
        Down.Add(name);
    }
}

/// <summary>The player's skills: a level and the progress towards the next for each skill used.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking = 105, Farming, Crafting, Ride = 110 }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public float m_totalSkillCap = 1000f;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The skill of that type, started at level 0 when first asked for.</summary>
    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s))
            m_skillData[type] = s = new Skill(new SkillDef { m_skill = type, m_description = "$skilldesc_" + type.ToString().ToLower() });
        return s;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill s) ? s.m_level : 0f;
    public float GetTotalSkill() { float t = 0f; foreach (Skill s in m_skillData.Values) t += s.m_level; return t; }
    public float GetTotalSkillCap() => m_totalSkillCap;
}

/// <summary>The game's pointer helper: hands clicks and hovers on its object to the delegates set on it.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onMiddleClick, m_onLeftDown, m_onLeftUp, m_onPointerEnter, m_onPointerExit;

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (e.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else m_onMiddleClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this); }
    public void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this); }
    public void OnPointerEnter(PointerEventData e) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData e) => m_onPointerExit?.Invoke(this);
}

/// <summary>Colours a button's text by its state (here only present).</summary>
public class ButtonTextColor : MonoBehaviour { }

/// <summary>The game's own tooltip text on a UI object.</summary>
public class UITooltip : MonoBehaviour
{
    /// <summary>The game's tooltip window while one shows.</summary>
    public static GameObject m_tooltip;
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

/// <summary>The game's console: commands by name, run from a typed line, and the lines it prints.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    void Awake() => InitTerminal();

    /// <summary>Where the game registers its own commands (the stand-in has none of them).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs a typed line: its first word names the command, the words are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        AddString(text);
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
            command.Action(new ConsoleEventArgs { Args = words, Context = this });
        else AddString("unknown command");
    }
}

/// <summary>The game's key hints: groups of rows of hints, shown with the inventory (and with a container's too).</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_inventoryHints, m_inventoryWithContainerHints;
    public GameObject[] m_equipButtons = new GameObject[0];

    /// <summary>
    /// The HUD's key hints as its prefab makes them: the two inventory groups, a row each with the
    /// game's hints in it (the first the equip button), filled in before the object wakes.
    /// </summary>
    public static KeyHints Spawn()
    {
        var go = new GameObject("KeyHints", typeof(RectTransform));
        go.SetActive(false);
        var hints = go.AddComponent<KeyHints>();
        hints.m_inventoryHints = Group(go.transform, "Inventory", "Equip", "Drop", "Split");
        hints.m_inventoryWithContainerHints = Group(go.transform, "InventoryWithContainer", "Equip", "Move", "TakeAll");
        hints.m_equipButtons = new[] { hints.m_inventoryHints.transform.GetChild(0).GetChild(0).gameObject, hints.m_inventoryWithContainerHints.transform.GetChild(0).GetChild(0).gameObject };
        go.SetActive(true);
        return hints;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    static GameObject Group(Transform parent, string name, params string[] hints)
    {
        var group = new GameObject(name, typeof(RectTransform));
        group.transform.SetParent(parent, false);
        var row = new GameObject("row", typeof(RectTransform));
        row.transform.SetParent(group.transform, false);
        foreach (string hint in hints) new GameObject(hint, typeof(RectTransform)).transform.SetParent(row.transform, false);
        return group;
    }

    void Update() => UpdateHints();

    /// <summary>Each group shows while its screen is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHints()
    {
        bool open = InventoryGui.IsVisible(), container = open && InventoryGui.instance.IsContainerOpen();
        m_inventoryHints.SetActive(open && !container);
        m_inventoryWithContainerHints.SetActive(container);
    }
}

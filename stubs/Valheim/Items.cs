// Stand-in for the game, Valheim (assembly_valheim): items (with their damage by type), inventories,
// containers and the item database, holding real data (an inventory holds items, a container stacks
// them). Written from the bridge's calls only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Drops <paramref name="amount"/> of the item into the world at the given place.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hidden, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket, Trophy }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            /// <summary>A food's seconds once eaten.</summary>
            public float m_foodBurnTime;
            public Sprite[] m_icons = new Sprite[0];
            public string m_setName = "";
            /// <summary>How many pieces of the set give its effect, and the effect's name.</summary>
            public int m_setSize;
            public string m_setStatusEffect = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            /// <summary>The damage the item deals, by type.</summary>
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        /// <summary>The world level the item was made at; the game counts only items of its level and above.</summary>
        public int m_worldLevel;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>The game's tooltip text: description, weight and quality, and the set it belongs to.</summary>
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride < 0 ? m_stack : stackOverride;
            string text = m_shared.m_description + "\n$item_weight: <color=orange>" + (m_shared.m_weight * stack).ToString("0.0") + "</color>" +
                "\n$item_quality: <color=orange>" + m_quality + "</color>";
            return string.IsNullOrEmpty(m_shared.m_setName) ? text : text + "\n\n$item_seteffect: <color=orange>" + m_shared.m_setName + "</color>";
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }
}

/// <summary>A hit's damage, by type.</summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

/// <summary>An item's attack: its animation, costs, and the projectile it shoots.</summary>
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public GameObject m_attackProjectile;
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
}

/// <summary>Spawns creatures where it lands.</summary>
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 1;
    public bool m_setMaxInstancesFromWeaponLevel;
    public Skills.SkillType m_copySkill;
}

/// <summary>A tamed or summoned creature; a summon goes when the player is this far away (0: never).</summary>
public class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;
}

/// <summary>A grid of items.</summary>
public class Inventory
{
    readonly string m_name;
    readonly int m_width;
    int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory
        .Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    /// <summary>Takes <paramref name="amount"/> of the named item from its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }


    Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Fills stacks of the same item first, then the first free slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var same in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int room = same.m_shared.m_maxStackSize - same.m_stack;
            int put = Math.Min(room, left);
            same.m_stack += put;
            left -= put;
            if (left == 0) break;
        }
        if (left > 0)
        {
            Vector2i? free = FreeSlot();
            if (free == null) { item.m_stack = left; Changed(); return false; }
            item.m_stack = left;
            item.m_gridPos = free.Value;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Moves every item of <paramref name="from"/> whose name this inventory already holds into it.</summary>
    public int StackAll(Inventory from)
    {
        int moved = 0;
        foreach (var item in from.m_inventory.ToList())
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name)) continue;
            var copy = item.Clone();
            int before = item.m_stack;
            bool all = AddItem(copy);
            int put = all ? before : before - copy.m_stack;
            if (put <= 0) continue;
            from.RemoveItem(item, put);
            moved += put;
        }
        return moved;
    }

    void Changed() => m_onChanged?.Invoke();
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO m_zdo = new ZDO();
    public bool IsValid() => this && gameObject.activeInHierarchy;
    public ZDO GetZDO() => IsValid() ? m_zdo : null;
}

/// <summary>An object's networked data: named values and its prefab's hash.</summary>
public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    int m_prefab;

    public int GetPrefab() => m_prefab;
    public void Set(string name, object value) => m_values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public class Piece : MonoBehaviour
{
    /// <summary>An amount of an item that a recipe or piece takes.</summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public long m_creator;
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone;
    public bool m_private;
    public long m_inUseBy;
    Inventory m_inventory;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUseBy != 0;
    public bool CheckAccess(long playerID) => !m_private || GetComponent<Piece>()?.m_creator == playerID;

    /// <summary>Stacks the local player's items onto the stacks this container holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_inventory.StackAll(p.GetInventory());
    }
}

/// <summary>Wards: an area that only its permitted players may use.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea a in m_allAreas)
            if (a && a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.m_permitted.Contains(me)) return false;
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    /// <summary>Takes over another database's items and recipes (as the game does when a world loads).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        if (other == this) return;
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g && g.name == name);
}

/// <summary>Turns $keys into words from the loaded table; unknown keys stay in brackets, as the game shows them.</summary>
public class Localization
{
    public static Localization instance { get; set; } = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([\w.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

/// <summary>A networked object's id; none is zero.</summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
}

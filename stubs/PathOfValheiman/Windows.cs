// Stand-in for Path of Valheiman: its loot filter (item groups, volumes, marks), its own windows
// (loot filter, Runic Anvil, rune vault, Book of the Halls and its shop), its item tooltip
// registry and its crafting categories.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>PoV's loot filter: each item prefab sits in one group; Normal holds every item not placed elsewhere.</summary>
    public static class LootFilter
    {
        public enum Group { None, Ignore, Normal, Rare, Uber, Unique, Legendary }

        static readonly Dictionary<string, Group> Placed = new Dictionary<string, Group>();
        static readonly Dictionary<Group, float> Volumes = new Dictionary<Group, float> { { Group.Rare, 0.8f }, { Group.Uber, 1f } };
        static float _master = 1f;
        static bool _on = true, _noDrop;

        public static event Action Changed;

        public static float Master { get => _master; set { _master = Mathf.Clamp01(value); Changed?.Invoke(); } }
        public static bool On { get => _on; set { _on = value; Changed?.Invoke(); } }
        public static bool NoDrop { get => _noDrop; set { _noDrop = value; Changed?.Invoke(); } }

        /// <summary>Unique and Legendary are set by rarity and cannot be edited.</summary>
        public static bool Editable(Group g) => g >= Group.Ignore && g <= Group.Uber;
        public static List<string> In(Group g) => Placed.Where(p => p.Value == g).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        public static Group OfPrefab(string prefab) => prefab != null && Placed.TryGetValue(prefab, out Group g) ? g : Group.Normal;
        public static string SoundOf(Group g) => Volumes.ContainsKey(g) ? "sfx_loot_" + g.ToString().ToLowerInvariant() : null;
        public static Sprite MapIcon(Group g) => g == Group.Rare || g == Group.Uber ? Marks.Get(g) : null;
        public static float VolumeOf(Group g) => Volumes.TryGetValue(g, out float v) ? v : 0f;
        public static void SetVolume(Group g, float v) { if (Volumes.ContainsKey(g)) Volumes[g] = Mathf.Clamp01(v); }

        /// <summary>Puts an item in a group; Normal takes it out of every other group.</summary>
        public static void Set(string prefab, Group g)
        {
            if (!Editable(g)) return;
            if (g == Group.Normal) Placed.Remove(prefab); else Placed[prefab] = g;
            Changed?.Invoke();
        }

        static class Marks
        {
            static readonly Dictionary<Group, Sprite> Made = new Dictionary<Group, Sprite>();
            internal static Sprite Get(Group g)
            {
                if (Made.TryGetValue(g, out Sprite s) && s) return s;
                s = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                s.name = "lootmark_" + g;
                return Made[g] = s;
            }
        }
    }

    /// <summary>The drop sound of a group (no sound device here: previews are counted).</summary>
    public static class LootMarks
    {
        public static readonly List<LootFilter.Group> Previewed = new List<LootFilter.Group>();
        public static void Preview(LootFilter.Group g) => Previewed.Add(g);
    }
}

namespace PassiveTree.UI
{
    /// <summary>PoV's own loot filter window.</summary>
    public static class LootFilterWindow
    {
        public static bool IsOpen { get; private set; }
        public static void Toggle() => IsOpen = !IsOpen;
    }

    /// <summary>Which item PoV's tooltip bubbles show.</summary>
    public static partial class ItemTooltip
    {
        static readonly Dictionary<UITooltip, ItemDrop.ItemData> Owners = new Dictionary<UITooltip, ItemDrop.ItemData>();
        public static void Show(UITooltip bubble, ItemDrop.ItemData item) { if (item == null) Owners.Remove(bubble); else Owners[bubble] = item; }
        public static ItemDrop.ItemData OwnerOf(UITooltip bubble) => bubble != null && Owners.TryGetValue(bubble, out ItemDrop.ItemData i) ? i : null;
    }

    /// <summary>PoV's crafting sections: an order and a name for each kind of item.</summary>
    public static class CraftCategories
    {
        public static (int Order, string Section) SectionOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield: return (10, "Weapons");
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder: return (20, "Armour");
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return (30, "Tools");
                case ItemDrop.ItemData.ItemType.Consumable: return (40, "Food");
                case ItemDrop.ItemData.ItemType.Material: return (60, "Materials");
                default: return (70, "Misc");
            }
        }
    }
}

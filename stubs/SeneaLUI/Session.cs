// Stand-in for SeneaL UI: what it keeps across a play session. The cape hold (with a backpack on
// the shoulder, the cape is held beside it, for the character that put it on), the pins drawn on
// its map (each with SeneaL UI's icon for its kind, or the pin's own), the live marks of portals,
// ships and carts, and the extra bag row's slot counts, worked out when the player spawns. Its
// patches on the game use the real Harmony, under SeneaL UI's id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>The backpack mods' items, and what each backpack holds.</summary>
    public static class Backpacks
    {
        static readonly Dictionary<ItemDrop.ItemData, Inventory> Held = new Dictionary<ItemDrop.ItemData, Inventory>();
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        public static bool IsBackpack(ItemDrop.ItemData item) => item != null && item.m_shared.m_name.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The backpack's own inventory.</summary>
        public static Inventory Of(ItemDrop.ItemData pack)
        {
            if (!Held.TryGetValue(pack, out Inventory inv)) Held[pack] = inv = new Inventory("Backpack", null, 6, 3);
            return inv;
        }

        /// <summary>The inventory of the backpack on the character's shoulder, or null.</summary>
        public static Inventory Worn(Humanoid h) => h && IsBackpack(Shoulder(h)) ? Of(Shoulder(h)) : null;

        /// <summary>With a backpack that holds items worn, a craft is paid from the bag and then the backpack (BackpackCraft), instead of the game's bag-only payment.</summary>
        static bool PayPrefix(Player __instance, Piece.Requirement[] requirements, int multiplier)
        {
            Inventory pack = Worn(__instance);
            if (pack == null || pack.NrOfItems() == 0) return true;
            foreach (Piece.Requirement r in requirements)
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int need = r.m_amount * multiplier, fromBag = Mathf.Min(need, __instance.GetInventory().CountItems(name));
                __instance.GetInventory().RemoveItem(name, fromBag);
                pack.RemoveItem(name, Mathf.Min(need - fromBag, pack.CountItems(name)));
            }
            return false;
        }

        internal static void Apply(Harmony harmony) =>
            harmony.Patch(AccessTools.Method(typeof(Player), "ConsumeResources"), prefix: new HarmonyMethod(typeof(Backpacks), nameof(PayPrefix)));
    }

    /// <summary>The cape held beside a backpack worn on the shoulder, and the character that holds it.</summary>
    public static class CapeSlot
    {
        static Humanoid _owner;
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        public static ItemDrop.ItemData Item { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCape(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && !Backpacks.IsBackpack(item);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Set(Humanoid h, ItemDrop.ItemData item, bool save)
        {
            if (Item != null && Item != item) Item.m_equipped = false;
            _owner = h;
            Item = item;
            item.m_equipped = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Clear(Humanoid h, bool save)
        {
            if (Item != null) Item.m_equipped = false;
            Item = null;
            _owner = null;
        }

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(typeof(CapeSlot), nameof(EquipPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "UnequipItem"), prefix: new HarmonyMethod(typeof(CapeSlot), nameof(UnequipPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "SetLocalPlayer"), postfix: new HarmonyMethod(typeof(Patches.PlayerSlotPatches), nameof(Patches.PlayerSlotPatches.Share)));
            Backpacks.Apply(harmony);
            Core.TypingPatches.Apply(harmony);
            QuickStack.Apply(harmony);
            harmony.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"), postfix: new HarmonyMethod(typeof(Hud.BossBarView), nameof(Hud.BossBarView.After)));
        }

        /// <summary>A cape put on while a backpack is on the shoulder is held beside it; a hold that belongs to another character holds nothing new.</summary>
        static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsCape(item) || !Backpacks.IsBackpack(Shoulder(__instance)) || !__instance.GetInventory().ContainsItem(item)) return true;
            __result = _owner is null || _owner == __instance;
            if (__result) Set(__instance, item, true);
            return false;
        }

        /// <summary>The held cape taken off empties the hold; other items are left to the game.</summary>
        static void UnequipPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item != null && item == Item) Clear(__instance, true);
        }
    }
}

namespace LanlaNia.Patches
{
    /// <summary>The extra bag row's slot counts, worked out once a session when the player spawns.</summary>
    public static class PlayerSlotPatches
    {
        static int _quick, _pouch = -1, _rowKey = -1;
        static bool _invOff;

        public static int Quick => _quick;

        internal static void Share(Player __instance)
        {
            if (_rowKey >= 0) return;
            Inventory bag = __instance.GetInventory();
            _quick = bag.GetWidth();
            _pouch = bag.GetHeight();
            _rowKey = _pouch * 100 + _quick;
            _invOff = Mods.Pov.On;
        }
    }
}

namespace LanlaNia.Map
{
    /// <summary>The game's pins on SeneaL UI's map: SeneaL UI's icon for the pin's kind, or the pin's own.</summary>
    public static class MapPins
    {
        public static readonly Dictionary<Minimap.PinData, Sprite> Drawn = new Dictionary<Minimap.PinData, Sprite>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Sync()
        {
            Drawn.Clear();
            if (!Minimap.instance) return;
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                int custom = pin.m_name.Length > 0 ? 1 : 0;
                string icon = IconFor(pin.m_type, custom);
                Drawn[pin] = icon != null ? Icons.Get(icon) : pin.m_icon;
            }
        }

        /// <summary>SeneaL UI's icon for a kind of pin (a named one of the player's own kinds is marked).</summary>
        public static string IconFor(Minimap.PinType type, int custom) =>
            type <= Minimap.PinType.Icon4 && custom > 0 ? "map-pin-line" : "map-pin";
    }

    /// <summary>The marks SeneaL UI keeps on the map for portals, ships and carts, one pin each.</summary>
    public static class LiveMarks
    {
        public sealed class Track
        {
            public Minimap.PinData Pin;
        }

        static readonly Dictionary<ZDOID, Track> Tracks = new Dictionary<ZDOID, Track>();

        /// <summary>A portal, ship or cart seen: its mark follows it.</summary>
        public static void Mark(ZDOID id, string name, Vector3 pos)
        {
            if (!Minimap.instance) return;
            if (Tracks.TryGetValue(id, out Track t)) { t.Pin.m_pos = pos; return; }
            Tracks[id] = new Track { Pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon4, name, false, false) };
        }

        public static int Count => Tracks.Count;
    }
}

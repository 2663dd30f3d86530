// Stand-in for SeneaL UI: its quick stack (Stack, QuickStack, and the game's stacking into a container
// it was asked about, which takes only the movable items), the server policy that allows it,
// the container registry (Stock) with what the player has for a craft (bag, worn backpack and, with
// its own chest crafting on, the chests in reach), and the locked bag slots.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Inv
{
    /// <summary>Bag slots the player locked: quick stack leaves their items alone.</summary>
    public static class Slots
    {
        static readonly HashSet<(int, int)> Locks = new HashSet<(int, int)>();
        public static bool Locked(int x, int y) => Locks.Contains((x, y));
        public static void Lock(int x, int y, bool on) { if (on) Locks.Add((x, y)); else Locks.Remove((x, y)); }
        /// <summary>Tells the inventory's listeners that its items changed.</summary>
        public static void Changed(Inventory inv) => inv.m_onChanged?.Invoke();
    }

    /// <summary>SeneaL UI's row of the cells other mods add: read again when the inventory opens, and the cell a use of an item reaches.</summary>
    public static class CustomStore
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Resync() => LanlaNia.Patches.InventoryGuiPatches.View?.Custom(TalmeVik.API.CustomSlots.Snapshot());

        /// <summary>The cell a use of the item puts it in, or null.</summary>
        public static TalmeVik.API.SlotDef UseTarget(ItemDrop.ItemData item) => TalmeVik.API.CustomSlots.Snapshot().Find(d => d.Takes != null && d.Takes(item));
    }

}

namespace LanlaNia.Net
{
    public static class Policy
    {
        /// <summary>The server allows quick stack (the Tidy Pack mastery).</summary>
        public static bool CanQuickStack { get; set; } = true;
        /// <summary>The server lets the season show on the clock.</summary>
        public static bool CanClock { get; set; } = true;
    }
}

namespace LanlaNia.Core
{
    /// <summary>Every container in the world, and who may use it.</summary>
    public static class Stock
    {
        public static IEnumerable<Container> All => Object.FindObjectsOfType<Container>();
        public static ZNetView Nview(Container c) => c.GetComponent<ZNetView>();
        public static bool CanAccess(Container c, long player) => c.CheckAccess(player);

        /// <summary>SeneaL UI counts and takes from the chests in reach itself (its own chest crafting).</summary>
        public static bool On { get; set; }
        /// <summary>Another mod's chest crafting (Crafty Boxes, or PoV's own counting) is in charge of the counts.</summary>
        public static bool CraftyWins { get; set; }
        public static bool PovWins { get; set; }
        /// <summary>The counts asked for are the build menu's.</summary>
        public static bool Build { get; set; }

        /// <summary>The worn backpack's inventory, or null.</summary>
        public static Inventory Pack(Player p) => Mods.Backpacks.Worn(p);

        /// <summary>How many of the item the player has for a craft: the bag, the backpack and, with its chest crafting on, the chests; at most <paramref name="cap"/> when it is not negative.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Count(Player p, string name, int cap)
        {
            int n = p.GetInventory().CountItems(name) + (Pack(p)?.CountItems(name) ?? 0) + InReach(p, name);
            return cap >= 0 ? Mathf.Min(n, cap) : n;
        }

        /// <summary>How many of the item the chests in reach give, while SeneaL UI's chest crafting is on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FromChests(Player p, string name) => InReach(p, name);

        static int InReach(Player p, string name)
        {
            if (!On) return 0;
            int n = 0;
            foreach (Container c in All)
                if (Vector3.Distance(c.transform.position, p.transform.position) <= Mods.Stack.Range.Value) n += c.GetInventory().CountItems(name);
            return n;
        }
    }
}

namespace LanlaNia.Mods
{
    /// <summary>The state of one quick stack pass.</summary>
    public static class QuickStack
    {
        static HashSet<Container> asked = new HashSet<Container>();
        static int moved;
        static int chests;

        /// <summary>The bag's items quick stack may move: not worn, not in a locked slot.</summary>
        static List<ItemDrop.ItemData> Movable(Player player) =>
            player.GetInventory().GetAllItems().Where(i => !i.m_equipped && !Inv.Slots.Locked(i.m_gridPos.x, i.m_gridPos.y)).ToList();

        internal static int Pass(Player player)
        {
            asked.Clear();
            moved = chests = 0;
            List<ItemDrop.ItemData> items = Movable(player);
            foreach (Container c in Stack.Nearby(player.transform.position))
                if (asked.Add(c)) Into(c, player.GetInventory(), items);
            return moved;
        }

        /// <summary>Moves the items onto the stacks the container holds, counted in moved (and the container in chests).</summary>
        static void Into(Container c, Inventory bag, List<ItemDrop.ItemData> items)
        {
            int before = moved;
            foreach (var item in items.ToList())
            {
                if (!c.GetInventory().ContainsItemByName(item.m_shared.m_name)) continue;
                var copy = item.Clone();
                int had = item.m_stack;
                int put = c.GetInventory().AddItem(copy) ? had : had - copy.m_stack;
                if (put <= 0) continue;
                bag.RemoveItem(item, put);
                if (item.m_stack <= 0) items.Remove(item);
                moved += put;
            }
            if (moved > before) chests++;
        }

        /// <summary>The game's stacking into a container quick stack was asked about takes only the movable items.</summary>
        static bool StackAllPrefix(Container __instance)
        {
            Player p = Player.m_localPlayer;
            if (!p || !asked.Contains(__instance)) return true;
            Into(__instance, p.GetInventory(), Movable(p));
            return false;
        }

        internal static void Apply(Harmony harmony) =>
            harmony.Patch(AccessTools.Method(typeof(Container), "StackAll"), prefix: new HarmonyMethod(typeof(QuickStack), nameof(StackAllPrefix)));
    }

    /// <summary>SeneaL UI's quick stack: the chests in reach, and the pass over them.</summary>
    public static class Stack
    {
        public static ConfigEntry<float> Range;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Nearby(Vector3 at) =>
            Core.Stock.All.Where(c => c && Vector3.Distance(c.transform.position, at) <= (Range == null ? 10f : Range.Value)).ToList();

        /// <summary>Moves the bag's movable items onto the stacks of the chests in reach; the number of items moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int QuickStack(Player p) => Net.Policy.CanQuickStack ? Mods.QuickStack.Pass(p) : 0;
    }
}

// Stand-in for Path of Valheiman: its plug-in class (which applies PoV's patches on the game, with
// the real Harmony), its quick stack locks, and its two stations that take items by quick stack
// (the Runic Anvil and the rune vault).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "7.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => GamePatches.Apply(new HarmonyLib.Harmony("treextr.pathofvalheiman"));

        /// <summary>PoV's HUD pieces, drawn every frame of play.</summary>
        void Update()
        {
            if (!Player.m_localPlayer || !Hud.instance) return;
            HudTick(Player.m_localPlayer, Hud.instance);
        }

        static void HudTick(Player p, Hud hud)
        {
            typeof(UI.MinionHud).GetMethod("Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { p });
            typeof(UI.BuffStrip).GetMethod("Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { hud });
        }
    }

    /// <summary>The rune vault: a chest for runes, which also takes its currency.</summary>
    public class RuneChest : MonoBehaviour
    {
        public static readonly List<string> Currencies = new List<string> { "$pov_rune_shard" };
        public static bool Is(Container c) => c && c.GetComponent<RuneChest>();
        public static bool Currency(ItemDrop.ItemData item) => item != null && Currencies.Contains(item.m_shared.m_name);

        /// <summary>One of the vault's runes of that kind, as a new item.</summary>
        public static ItemDrop.ItemData Sample(Container c, string rune)
        {
            ItemDrop.ItemData held = c.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == rune);
            if (held == null) return null;
            ItemDrop.ItemData one = held.Clone();
            one.m_stack = 1;
            return one;
        }

        /// <summary>PoV's stacking into a vault: its currency goes in whether the vault holds some or not, past PoV's quick stack locks (the game's stacking does the rest).</summary>
        internal static void StackCurrency(Container c)
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            foreach (ItemDrop.ItemData item in bag.GetAllItems().Where(i => Currency(i) && !i.m_equipped && !Valheiman.Api.QuickStack.Locked(Player.m_localPlayer, i.m_gridPos)).ToList())
            {
                ItemDrop.ItemData copy = item.Clone();
                int had = item.m_stack;
                int put = c.GetInventory().AddItem(copy) ? had : had - copy.m_stack;
                if (put > 0) bag.RemoveItem(item, put);
            }
        }
    }
}

namespace PassiveTree.RunicCraft
{
    /// <summary>The Runic Anvil: its one cell takes dust, alloys and glyphs.</summary>
    public partial class Anvil : MonoBehaviour
    {
        public static bool Is(Container c) => c && c.GetComponent<Anvil>();

        public static bool Takes(ItemDrop.ItemData item)
        {
            string n = item.m_shared.m_name;
            return n.Contains("dust") || n.Contains("alloy") || n.Contains("glyph");
        }

        /// <summary>Stores the anvil's materials among <paramref name="movable"/> into the anvil, past PoV's quick stack locks.</summary>
        public static void StackNear(Container c, Player player, List<ItemDrop.ItemData> movable)
        {
            Inventory bag = player.GetInventory();
            foreach (var item in movable.Where(i => Takes(i) && !Valheiman.Api.QuickStack.Locked(player, i.m_gridPos)).ToList())
            {
                var copy = item.Clone();
                int had = item.m_stack;
                int put = c.GetInventory().AddItem(copy) ? had : had - copy.m_stack;
                if (put > 0) bag.RemoveItem(item, put);
            }
        }
    }
}

namespace Valheiman.Api
{
    /// <summary>Other mods' locks on bag slots that PoV's own stacking keeps out of.</summary>
    public static class QuickStack
    {
        static readonly Dictionary<string, Func<Player, Vector2i, bool>> Locks = new Dictionary<string, Func<Player, Vector2i, bool>>();
        public static void Lock(string owner, Func<Player, Vector2i, bool> locked) => Locks[owner] = locked;
        public static void Unlock(string owner) => Locks.Remove(owner);
        internal static bool Locked(Player player, Vector2i at) => Locks.Values.Any(l => l(player, at));
    }
}

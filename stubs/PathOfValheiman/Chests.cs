// Stand-in for Path of Valheiman: its chest talents. A talent per kind of craft (weapons, armour,
// ammo, cooking, brewing) and one for building let the player craft and build from the chests
// within reach (20 m): the requirement checks count the bag and those chests, and a craft pays
// what the bag did not from the chests, once the game has taken its share from the bag.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftAttributes
    {
        static readonly string[] Crafts = { "Weapons", "Armour", "Ammo", "Cooking", "Brewing" };

        /// <summary>The kind of craft a recipe is, by what it makes.</summary>
        static string KindOf(Recipe recipe)
        {
            switch (recipe.m_item.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Ammo: return "Ammo";
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Shield: return "Armour";
                case ItemDrop.ItemData.ItemType.Consumable: return recipe.m_craftingStation && recipe.m_craftingStation.m_name == "$piece_cauldron" ? "Cooking" : "Brewing";
                default: return "Weapons";
            }
        }

        static bool Has(Player p, string kind) => p && Character.Of(p).Get("Chests" + kind) > 0f;

        /// <summary>The player's talent for this recipe's kind of craft lets it take from chests.</summary>
        public static bool ChestsFor(Recipe recipe) => recipe && recipe.m_item && Has(Player.m_localPlayer, KindOf(recipe));

        /// <summary>A chest talent for crafting (any kind) or, with false, for building.</summary>
        public static bool ChestsNow(Player p, bool? crafting) => crafting == false ? Has(p, "Building") : Crafts.Any(k => Has(p, k));
    }

    public static class Conveniences
    {
        const float Range = 20f;

        public static List<Container> Chests(Player p) =>
            Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(c.transform.position, p.transform.position) <= Range).ToList();

        public static bool None(List<Container> chests) => chests.Count == 0;

        public static int CountEverywhere(Player p, string name, List<Container> chests) =>
            p.GetInventory().CountItems(name) + chests.Sum(c => c.GetInventory().CountItems(name));

        static string NameOf(Piece.Requirement r) => r.m_resItem.m_itemData.m_shared.m_name;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "HaveRequirementItems"), prefix: new HarmonyMethod(typeof(Player_HaveRequirementItems), nameof(Player_HaveRequirementItems.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "HaveRequirements"), prefix: new HarmonyMethod(typeof(Player_HaveRequirements_Piece), nameof(Player_HaveRequirements_Piece.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "ConsumeResources"), prefix: new HarmonyMethod(typeof(Player_ConsumeResources_Chests), nameof(Player_ConsumeResources_Chests.Prefix)),
                finalizer: new HarmonyMethod(typeof(Player_ConsumeResources_Chests), nameof(Player_ConsumeResources_Chests.Finalizer)));
        }

        /// <summary>A recipe whose kind has its talent is checked against the bag and the chests.</summary>
        public static class Player_HaveRequirementItems
        {
            public static bool Prefix(Player __instance, Recipe piece, int amount, ref bool __result)
            {
                if (!CraftAttributes.ChestsFor(piece)) return true;
                List<Container> chests = Chests(__instance);
                __result = piece.m_resources.All(r => CountEverywhere(__instance, NameOf(r), chests) >= r.m_amount * amount);
                return false;
            }
        }

        /// <summary>With the building talent, a piece is checked against the bag and the chests.</summary>
        public static class Player_HaveRequirements_Piece
        {
            public static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (!CraftAttributes.ChestsNow(__instance, false)) return true;
                List<Container> chests = Chests(__instance);
                __result = piece.m_resources.All(r => CountEverywhere(__instance, NameOf(r), chests) >= r.m_amount);
                return false;
            }
        }

        /// <summary>The bag's counts before the game pays; afterwards the chests pay what the bag did not.</summary>
        public static class Player_ConsumeResources_Chests
        {
            public sealed class Bill
            {
                public Dictionary<string, int> Before = new Dictionary<string, int>();
                public Piece.Requirement[] Needs;
                public int Multiplier;
            }

            public static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, bool __runOriginal, out Bill __state)
            {
                __state = null;
                if (!__runOriginal || !CraftAttributes.ChestsNow(__instance, true)) return;
                __state = new Bill { Needs = requirements, Multiplier = multiplier };
                foreach (Piece.Requirement r in requirements) __state.Before[NameOf(r)] = __instance.GetInventory().CountItems(NameOf(r));
            }

            public static void Finalizer(Player __instance, Bill __state)
            {
                if (__state == null) return;
                List<Container> chests = Chests(__instance);
                foreach (Piece.Requirement r in __state.Needs)
                {
                    int rest = r.m_amount * __state.Multiplier - (__state.Before[NameOf(r)] - __instance.GetInventory().CountItems(NameOf(r)));
                    foreach (Container chest in chests)
                    {
                        if (rest <= 0) break;
                        int take = Mathf.Min(rest, chest.GetInventory().CountItems(NameOf(r)));
                        chest.GetInventory().RemoveItem(NameOf(r), take);
                        rest -= take;
                    }
                }
            }
        }
    }
}

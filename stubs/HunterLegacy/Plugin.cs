// Stand-in for Hunter Legacy, a mod with quivers worn on the shoulders: its quiver prefab, added to
// the game's item database when it loads, and its own Quiver cell, added through the extended
// inventory's slot API (which SeneaL UI emulates, under the owner "AzuEPI.emulated"). Its prefabs
// by cell kind are in CustomSlotSystem.LocalSlotPrefabs.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TalmeVik.API;
using UnityEngine;

namespace Hunter_Legacy
{
    [BepInPlugin("Dreanegade.Hunter_Legacy", "Hunter Legacy", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            CustomSlotSystem.LocalSlotPrefabs["quiver"] = new HashSet<string> { "HL_QuiverHunter" };
            CustomSlots.Add("AzuEPI.emulated", new SlotDef { Id = "$quiver_DO", Takes = item => item.m_dropPrefab && CustomSlotSystem.LocalSlotPrefabs["quiver"].Contains(item.m_dropPrefab.name) });
            var harmony = new Harmony("Dreanegade.Hunter_Legacy");
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AddPrefabs)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AddPrefabs)));
        }

        /// <summary>The quiver, a shoulder item, into the database that just loaded.</summary>
        static void AddPrefabs(ObjectDB __instance)
        {
            if (__instance.GetItemPrefab("HL_QuiverHunter")) return;
            var prefab = new GameObject("HL_QuiverHunter");
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_hl_quiver";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            drop.m_itemData.m_dropPrefab = prefab;
            __instance.m_items.Add(prefab);
        }
    }

    public static class CustomSlotSystem
    {
        public static Dictionary<string, HashSet<string>> LocalSlotPrefabs = new Dictionary<string, HashSet<string>>();
    }
}

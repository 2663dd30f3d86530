// The test program's own entry, for Isolated.Run: one start with a config of its own, its findings
// printed beside the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.PovSkills;

namespace PovSkills.Tests
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "sheet-fault") return SheetFault();
            if (args.Length == 1 && args[0] == "recycle") return BesideRecycle();
            if (args.Length == 1 && args[0] == "fallback") return Fallback();
            if (args.Length == 0 || args[0] != "off") return 2;
            // TooltipDelay switched off, both sliders past their range, and a Beyond build without its rift hud.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Host.ConfigFile, "[Parts]\nTooltipDelay = false\n\n[Tooltips]\nShowDelay = 0.5\n\n[QuickStack]\nStationRange = 50\n");
            Host.Load(typeof(OldBeyond));
            Console.WriteLine("ShowDelay read as " + TooltipDelay.Delay.Value.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("StationRange read as " + QuickStackStations.Range.Value.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("Tick prefixes: " + (Harmony.GetPatchInfo(AccessTools.Method(typeof(Tooltip), "Tick"))?.Prefixes.Count ?? 0));
            Console.WriteLine("tooltip after " + Host.TooltipWait().ToString("0.00", CultureInfo.InvariantCulture));
            return 0;
        }

        /// <summary>PoV's character sheet throws while it draws: the Stats window goes, the others stay.</summary>
        static int SheetFault()
        {
            Host.Load();
            new Harmony("tests.sheet-fault").Patch(AccessTools.Method(typeof(PassiveTree.UI.CharacterSheet), "Tick"),
                prefix: new HarmonyMethod(typeof(Program), nameof(Throw)));
            UnityEngine.Transform inv = Host.OpenInventory();
            Host.Click(inv.Find("bag/povstatsbtn"));
            Console.WriteLine("stats badge shown: " + inv.Find("bag/povstatsbtn").gameObject.activeSelf);
            Console.WriteLine("stats window shown: " + Host.Shown(inv, "povstats"));
            Host.Click(inv.Find("bag/povskillgembtn"));
            Console.WriteLine("skill gem window shown: " + Host.Shown(inv, "povskillgem"));
            return 0;
        }

        static void Throw() => throw new InvalidOperationException("the sheet broke");

        /// <summary>PoV's Runic Anvil and Book of the Halls with their own pages off: the game's panel in the craft column.</summary>
        static int Fallback()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Host.ConfigFile, "[Parts]\nRunicAnvil = false\nHallsBook = false\nMerchantWindow = false\n");
            Host.Load();
            var anvil = new UnityEngine.GameObject("RunicAnvil");
            var box = anvil.AddComponent<Container>();
            anvil.AddComponent<PassiveTree.RunicCraft.Anvil>();
            box.GetInventory().AddItem(CraftTests.Prefab("PT_AzuriteDust", "$item_azuritedust").m_itemData.Clone(), new Vector2i(0, 0));
            UnityEngine.Transform inv = Host.OpenInventory();
            InventoryGui.instance.Hide();
            UnityEngine.Engine.Frames(2);
            InventoryGui.instance.Show(box);
            UnityEngine.Engine.Frames(2);
            UnityEngine.Transform window = inv.Find("craft/vanilla/Crafting/PT_RunicAnvil");
            Console.WriteLine("anvil: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha + ", own page " + inv.Find("craft/list").gameObject.activeSelf
                + ", window " + window.gameObject.activeInHierarchy + ", button " + window.Find("PT_AnvilButton").GetComponent<UnityEngine.UI.Image>().color);
            InventoryGui.instance.Hide();
            UnityEngine.Engine.Frames(2);
            PassiveTree.Encounters.HallMaps.HallMapWindow.IsOpen = true;
            InventoryGui.instance.Show(null);
            UnityEngine.Engine.Frames(2);
            Console.WriteLine("book: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha);
            PassiveTree.Encounters.HallMaps.HallMapWindow.IsOpen = false;
            UnityEngine.Engine.Frames(2);
            Console.WriteLine("closed: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha + ", own page " + inv.Find("craft/list").gameObject.activeSelf);
            return 0;
        }

        /// <summary>Another recycle mod fills SeneaL UI's Recycle tab: PoV's Salvage is a page of the crafting panel.</summary>
        static int BesideRecycle()
        {
            Host.Load(typeof(OtherRecycle));
            CraftingStation bench = CraftTests.Station("$piece_workbench");
            ItemDrop sword = CraftTests.Prefab("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = sword, m_craftingStation = bench,
                m_resources = new[] { new Piece.Requirement { m_resItem = CraftTests.Prefab("Wood", "$item_wood"), m_amount = 4 } } });
            ItemDrop.ItemData mine = sword.m_itemData.Clone();
            Player.m_localPlayer.GetInventory().AddItem(mine, new Vector2i(1, 2));
            UnityEngine.Transform inv = Host.OpenInventory();
            Console.WriteLine("tabs: " + string.Join(", ", inv.Find("craft").Cast<UnityEngine.Transform>()
                .Where(t => t.name.StartsWith("tab") && t.gameObject.activeSelf).Select(t => t.Find("t").GetComponent<TMPro.TMP_Text>().text)));
            Host.Click(inv.Find("craft/tab5"));
            Console.WriteLine("salvage page: " + inv.Find("craft/povsalv/list/content/rows").GetComponentsInChildren<TMPro.TMP_Text>().First().text);
            Host.Click(inv.Find("craft/povsalv/side/bottom/go"));
            Console.WriteLine("salvaged: " + !Player.m_localPlayer.GetInventory().ContainsItem(mine) + ", wood " + Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
            return 0;
        }
    }

    /// <summary>Another recycle mod (as SeneaL Recycle is): it fills SeneaL UI's Recycle tab and has its own tab on the game's crafting panel.</summary>
    [BepInPlugin("tests.recycle", "Other recycle", "1.0.0")]
    internal class OtherRecycle : BaseUnityPlugin
    {
        sealed class Nothing : LanlaNia.Inv.Recycler
        {
            public override bool On => true;
            public override void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why) { }
            public override void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into) { }
            public override bool Take(Player player, ItemDrop.ItemData item, Recipe recipe) => false;
        }

        void Awake()
        {
            LanlaNia.Inv.Recycling.Register(new Nothing());
            var tab = new UnityEngine.GameObject("TalmeVikRecycleTab", typeof(UnityEngine.RectTransform));
            tab.transform.SetParent(InventoryGui.instance.m_crafting, false);
            tab.AddComponent<UnityEngine.UI.Button>();
            var text = new UnityEngine.GameObject("text", typeof(UnityEngine.RectTransform));
            text.transform.SetParent(tab.transform, false);
            text.AddComponent<TMPro.TextMeshProUGUI>().text = "Recycle";
        }
    }

    /// <summary>An older Beyond: its plug-in loads, but it has no rift hud type.</summary>
    [BepInPlugin("brom8.beyond", "Beyond", "0.9.0")]
    internal class OldBeyond : BaseUnityPlugin
    {
    }
}

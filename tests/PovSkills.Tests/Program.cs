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
        /// <summary>
        /// Runs exactly one scenario, chosen by the single argument, so each scenario gets a
        /// process of its own. "off" runs the switched-off config. An empty or unknown argument
        /// list returns exit code 2 before anything is loaded or patched. Each scenario prints its
        /// findings as plain lines and returns 0.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "sheet-fault") return SheetFault();
            if (args.Length == 1 && args[0] == "recycle") return BesideRecycle();
            if (args.Length == 1 && args[0] == "fallback") return Fallback();
            if (args.Length == 0 || args[0] != "off") return 2;
            // TooltipDelay switched off, both sliders past their range, and a Beyond build without its rift hud.
            Directory.CreateDirectory(Paths.ConfigPath);
            // The config is written before Host.Load so that start reads the switches and sliders
            // from it. StartTests expects ShowDelay 0.5 to be read back as 0.12 and StationRange
            // 50 as 35.
            File.WriteAllText(Host.ConfigFile, "[Parts]\nTooltipDelay = false\n\n[Tooltips]\nShowDelay = 0.5\n\n[QuickStack]\nStationRange = 50\n");
            // Passing OldBeyond makes the host load that empty plug-in beside the bridge. The
            // Beyond-facing parts then find the plug-in loaded but miss its rift hud type.
            Host.Load(typeof(OldBeyond));
            Console.WriteLine("ShowDelay read as " + TooltipDelay.Delay.Value.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("StationRange read as " + QuickStackStations.Range.Value.ToString(CultureInfo.InvariantCulture));
            // GetPatchInfo gives null when nothing has patched Tooltip.Tick, so the count falls
            // back to 0. With TooltipDelay off, the off test expects exactly that 0.
            Console.WriteLine("Tick prefixes: " + (Harmony.GetPatchInfo(AccessTools.Method(typeof(Tooltip), "Tick"))?.Prefixes.Count ?? 0));
            // Printed with two decimals in the invariant culture so the reader can parse it back
            // with a dot. The value is the host's measured wait before a tooltip appears.
            Console.WriteLine("tooltip after " + Host.TooltipWait().ToString("0.00", CultureInfo.InvariantCulture));
            return 0;
        }

        /// <summary>PoV's character sheet throws while it draws: the Stats window goes, the others stay.</summary>
        static int SheetFault()
        {
            // Loads with the default config first, so the throwing patch below lands on a bridge
            // that is already running.
            Host.Load();
            // Throw is installed as a prefix on the character sheet's Tick under a Harmony id of
            // its own. From then on, every draw of the sheet fails.
            new Harmony("tests.sheet-fault").Patch(AccessTools.Method(typeof(PassiveTree.UI.CharacterSheet), "Tick"),
                prefix: new HarmonyMethod(typeof(Program), nameof(Throw)));
            UnityEngine.Transform inv = Host.OpenInventory();
            // Opening the Stats window is what makes the sheet draw and throw. The lines below
            // then report the badge, the Stats window and, after a click on the other badge, the
            // skill gem window.
            Host.Click(inv.Find("bag/povstatsbtn"));
            Console.WriteLine("stats badge shown: " + inv.Find("bag/povstatsbtn").gameObject.activeSelf);
            Console.WriteLine("stats window shown: " + Host.Shown(inv, "povstats"));
            Host.Click(inv.Find("bag/povskillgembtn"));
            Console.WriteLine("skill gem window shown: " + Host.Shown(inv, "povskillgem"));
            return 0;
        }

        /// <summary>
        /// Used as the Harmony prefix, so the exception escapes from the sheet's Tick. WindowsTests
        /// expects it logged wrapped in a TargetInvocationException with this message inside.
        /// </summary>
        static void Throw() => throw new InvalidOperationException("the sheet broke");

        /// <summary>PoV's Runic Anvil, Book of the Halls and Halls shop with their own pages off: the game's panel in the craft column, PoV's windows in it used by the pointer.</summary>
        static int Fallback()
        {
            // Same order as the off run: the config file must exist before Host.Load reads it.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Host.ConfigFile, "[Parts]\nRunicAnvil = false\nHallsBook = false\nMerchantWindow = false\n");
            Host.Load();
            // Builds an anvil from a plain GameObject carrying a Container and the Anvil
            // component. Its inventory then gets the sword at cell (0,0) and a frost rune at
            // (1,0).
            var anvil = new UnityEngine.GameObject("RunicAnvil");
            var box = anvil.AddComponent<Container>();
            anvil.AddComponent<PassiveTree.RunicCraft.Anvil>();
            // The sword clone is kept in a local because this same object sits in the box. After
            // forging, its m_customData is read straight from it.
            ItemDrop.ItemData sword = CraftTests.Prefab("SwordBlack", "$item_sword_black", ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.Clone();
            box.GetInventory().AddItem(sword, new Vector2i(0, 0));
            box.GetInventory().AddItem(CraftTests.Prefab("PT_RuneFrost", "$item_rune_frost").m_itemData.Clone(), new Vector2i(1, 0));
            Player.m_localPlayer.GetInventory().AddItem(CraftTests.Prefab("PT_AzuriteDust", "$item_azuritedust").m_itemData.Clone(), new Vector2i(0, 3));
            // Raising the stack at (0,3) to 4 leaves a dust stack of four in the player's bag for
            // the anvil to draw from.
            Player.m_localPlayer.GetInventory().GetItemAt(0, 3).m_stack = 4;
            // Opens the inventory once to get its root, then hides it and reopens it on the box,
            // waiting two frames after each step. This way the game shows the container's view and
            // the anvil window is built inside the craft column.
            UnityEngine.Transform inv = Host.OpenInventory();
            InventoryGui.instance.Hide();
            UnityEngine.Engine.Frames(2);
            InventoryGui.instance.Show(box);
            UnityEngine.Engine.Frames(2);
            UnityEngine.Transform window = inv.Find("craft/vanilla/Crafting/PT_RunicAnvil");
            // Prints the game panel's CanvasGroup alpha, whether the bridge's own craft list is
            // active, whether the anvil window is live in the hierarchy, and the forge button's
            // colour.
            Console.WriteLine("anvil: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha + ", own page " + inv.Find("craft/list").gameObject.activeSelf
                + ", window " + window.gameObject.activeInHierarchy + ", button " + window.Find("PT_AnvilButton").GetComponent<UnityEngine.UI.Image>().color);
            // Two clicks on the first stock cell. The next line prints the Ids held by slot0 and
            // slot1, writing "empty" where a slot's Id is null.
            Host.Click(window.Find("stock0"));
            Host.Click(window.Find("stock0"));
            Console.WriteLine("anvil slots: " + window.Find("slot0").GetComponent<PassiveTree.UI.RunicAnvilWindow.Cell>().Id + ", " + (window.Find("slot1").GetComponent<PassiveTree.UI.RunicAnvilWindow.Cell>().Id ?? "empty"));
            Host.Click(window.Find("PT_AnvilButton"));
            // After the forge, prints the sword's pov.affixes data, the action text, and the count
            // of window children whose names start with "stock".
            Console.WriteLine("anvil forged: " + sword.m_customData["pov.affixes"] + ", " + Text(window.Find("action")) + ", stock cells " + window.Cast<UnityEngine.Transform>().Count(t => t.name.StartsWith("stock")));
            InventoryGui.instance.Hide();
            UnityEngine.Engine.Frames(2);
            // The Halls book is opened only after the inventory has closed, and is again given two
            // frames to lay out.
            PassiveTree.Encounters.HallMaps.HallMapWindow.Open();
            UnityEngine.Engine.Frames(2);
            UnityEngine.Transform book = inv.Find("craft/vanilla/Crafting/PT_HallMap/board");
            Console.WriteLine("book: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha);
            // Left-clicks cells 11 and 22, then right-clicks 22 through Pointer. The summary and
            // the pack button's interactable state therefore reflect both kinds of click.
            Host.Click(book.Find("cell11"));
            Host.Click(book.Find("cell22"));
            UnityEngine.EventSystems.Pointer.Click(book.Find("cell22").gameObject, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Console.WriteLine("book board: " + Text(book.Find("summary")) + ", pack " + book.Find("pack").GetComponent<UnityEngine.UI.Button>().interactable);
            Host.Click(book.Find("pack"));
            // mapText is looked up beside the board, under the board's parent, once the pack
            // button has been pressed.
            Console.WriteLine("book packed: " + Text(book.parent.Find("map/mapText")));
            // Setting IsOpen to false closes the book. After two frames, the line prints the game
            // panel's alpha and whether the bridge's craft list is active again.
            PassiveTree.Encounters.HallMaps.HallMapWindow.IsOpen = false;
            UnityEngine.Engine.Frames(2);
            Console.WriteLine("closed: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha + ", own page " + inv.Find("craft/list").gameObject.activeSelf);
            InventoryGui.instance.Hide();
            UnityEngine.Engine.Frames(2);
            // The shop scenario reuses the same inventory root, and its return value becomes the
            // run's exit code.
            return Shop(inv);
        }

        /// <summary>The Halls shop in the game's panel: a good the coins cannot pay, one they can, and the player's gear sold to the purse.</summary>
        static int Shop(UnityEngine.Transform inv)
        {
            // Clearing the bag means the coin count, the knife count and the sell list hold only
            // what this method adds.
            Inventory bag = Player.m_localPlayer.GetInventory();
            bag.GetAllItems().Clear();
            ItemDrop knife = CraftTests.Prefab("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData coins = CraftTests.Prefab("Coins", "$item_coins").m_itemData.Clone();
            // 30 coins: the 40-coin good costs more than they can pay, and the 20-coin good leaves
            // 10.
            coins.m_stack = 30;
            bag.AddItem(coins, new Vector2i(0, 0));
            ItemDrop.ItemData gear = knife.m_itemData.Clone();
            // Marks the clone as Magic rarity. This is the player's own gear the sell step works
            // on.
            gear.m_customData["pov.rarity"] = "Magic";
            bag.AddItem(gear, new Vector2i(1, 0));
            // The purse lives in Merchants.Purses under this ZDOID with 50 in it. The shop source
            // points at it through PurseZid.
            var purse = new ZDOID(9, 1);
            PassiveTree.Encounters.Merchants.Purses[purse] = 50;
            var src = new PassiveTree.Encounters.HallMaps.ShopSource { Title = "Hall merchant", PurseZid = purse };
            // Both rows offer the same knife item. Each row gives its price twice, as the string
            // Price and the int Cost.
            src.Goods.Add(new PassiveTree.Encounters.HallMaps.ShopRow { Name = "Flint knife", Item = knife.m_itemData, Price = "20", Cost = 20 });
            src.Goods.Add(new PassiveTree.Encounters.HallMaps.ShopRow { Name = "Fine knife", Item = knife.m_itemData, Price = "40", Cost = 40 });
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.Open(src);
            UnityEngine.Engine.Frames(2);
            UnityEngine.Transform shop = inv.Find("craft/vanilla/Crafting/PT_HallShop");
            // The lambda is evaluated anew on every call, so each print shows coins, purse, every
            // row's label and price, and the toast as they stand at that moment.
            Func<string> state = () => Text(shop.Find("coins")) + ", " + Text(shop.Find("purse")) + ", rows " + string.Join("/", shop.Cast<UnityEngine.Transform>()
                .Where(t => t.name.StartsWith("row")).Select(t => Text(t.Find("label")) + " " + Text(t.Find("price")))) + ", " + Text(shop.Find("toast"));
            Console.WriteLine("shop: vanilla " + inv.Find("craft/vanilla").GetComponent<UnityEngine.CanvasGroup>().alpha + ", " + Text(shop.Find("title")) + ", " + state());
            // row1 is the 40-coin good, which 30 coins cannot pay; the "shop short" line shows
            // what the window says about it.
            Host.Click(shop.Find("row1"));
            Host.Click(shop.Find("buy"));
            Console.WriteLine("shop short: " + state());
            // row0 costs 20. Buying it should leave 10 coins. The knife count is by name, so it
            // also includes the Magic knife placed in the bag above.
            Host.Click(shop.Find("row0"));
            Host.Click(shop.Find("buy"));
            Console.WriteLine("shop bought: " + state() + ", knives " + bag.CountItems("$item_knife_flint"));
            // After switching to sell and picking row0, one press on buy prints the button's label
            // and the state. A second press prints the state again.
            Host.Click(shop.Find("sell"));
            Host.Click(shop.Find("row0"));
            Host.Click(shop.Find("buy"));
            Console.WriteLine("shop selling: " + Text(shop.Find("buy/label")) + ", " + state());
            Host.Click(shop.Find("buy"));
            Console.WriteLine("shop sold: " + state());
            return 0;
        }

        /// <summary>
        /// Reads the text of the TMP_Text on the given transform. Every caller passes the path of a
        /// label.
        /// </summary>
        static string Text(UnityEngine.Transform t) => t.GetComponent<TMPro.TMP_Text>().text;

        /// <summary>Another recycle mod fills SeneaL UI's Recycle tab: PoV's Salvage is a page of the crafting panel.</summary>
        static int BesideRecycle()
        {
            // Loads OtherRecycle beside the bridge, so a second recycler is registered and an
            // extra Recycle tab sits in the game's crafting panel.
            Host.Load(typeof(OtherRecycle));
            CraftingStation bench = CraftTests.Station("$piece_workbench");
            ItemDrop sword = CraftTests.Prefab("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // A recipe making the bronze sword from 4 wood at the workbench gives salvage a recipe
            // to work from.
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = sword, m_craftingStation = bench,
                m_resources = new[] { new Piece.Requirement { m_resItem = CraftTests.Prefab("Wood", "$item_wood"), m_amount = 4 } } });
            ItemDrop.ItemData mine = sword.m_itemData.Clone();
            // The player's sword is kept in mine so that the check after salvaging can ask whether
            // that exact item left the bag.
            Player.m_localPlayer.GetInventory().AddItem(mine, new Vector2i(1, 2));
            UnityEngine.Transform inv = Host.OpenInventory();
            // Lists the label, the child named "t", of every active child of the craft column
            // whose name starts with "tab".
            Console.WriteLine("tabs: " + string.Join(", ", inv.Find("craft").Cast<UnityEngine.Transform>()
                .Where(t => t.name.StartsWith("tab") && t.gameObject.activeSelf).Select(t => t.Find("t").GetComponent<TMPro.TMP_Text>().text)));
            // Opens tab5, prints the first text in the salvage page's rows, then presses go. The
            // last line reports whether the sword is gone and how much wood the bag holds.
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
        /// <summary>
        /// A recycler that reports itself on, yet lists nothing, yields no gains and refuses every
        /// item with false. Only its registration has an effect.
        /// </summary>
        sealed class Nothing : LanlaNia.Inv.Recycler
        {
            public override bool On => true;
            public override void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why) { }
            public override void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into) { }
            public override bool Take(Player player, ItemDrop.ItemData item, Recipe recipe) => false;
        }

        /// <summary>
        /// Registers the empty recycler, then builds a tab under the game's crafting panel: a
        /// RectTransform with a Button and a child text reading "Recycle". Both are parented with
        /// worldPositionStays false, so they keep their local layout.
        /// </summary>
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

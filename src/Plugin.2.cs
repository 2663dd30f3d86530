/*
 * Registers the plugin with BepInEx and, when it wakes, applies each feature as a separately
 * switchable part through one shared Harmony instance. Part binds a boolean in the config's Parts
 * section and skips the feature when that value is false. Otherwise it runs the feature's patch
 * delegate, which returns null on success or a text naming what it could not find; a thrown
 * exception counts the same way. Each part's outcome is logged, and one part failing does not stop
 * the later ones. Guard is the runtime counterpart for patched code: it runs a body, and on its
 * first exception marks the feature broken, logs it and runs an optional cleanup.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;
using BepInEx.Logging;
using BepInEx.Configuration;
using TMPro;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// A hard dependency stops BepInEx from loading this plugin when that plugin is absent. The
    /// soft ones only make this plugin load after them when they are installed, so the parts that
    /// deal with them run after those plugins have loaded, if present.
    /// </summary>
    [BepInPlugin(Guid, "SeneaL PoV Bridge", "4.2.0")]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.gurebu.worldhalla", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.vnei", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brom8.beyond", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony id in Awake, so every patch made
        /// here is owned under this one id.
        /// </summary>
        internal const string Guid = "synedor.lanlania.povskills";

        /// <summary>
        /// Static so that static patch methods and Guard can log; it stays null until Awake sets
        /// it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The Part calls patch in the order written here, and the log shows one line per part in
        /// that order. A part that is switched off or fails leaves the later calls untouched. None
        /// of the calls passes Part's on argument, so every part starts enabled in a fresh config.
        /// </summary>
        private void Awake()
        {
            // Must come before the first Part call, because Part and every Guard log through this
            // field.
            Log = Logger;
            // This single instance is handed to every part's patch delegate.
            Harmony harmony = new Harmony(Guid);
            // The key names the config entry, the next text names the part in the log lines, and
            // the last text becomes the entry's description, to which Part appends the restart
            // note.
            Part(harmony, "SkillsWindow", "Skills (gem board) window", GemWindow.Patch,
                "The Skills button beside Appearance and the gem board window it opens. Off: "
                + "no button, and Path of Valheiman's gem board cannot be reached while SeneaL "
                + "UI draws the inventory.");
            // StatsWindow.Patch also adds the Skills window to the window group and adds the stats
            // tab tile, but only after its own type lookup and registration succeed. Switching
            // this part off therefore leaves those additions out as well.
            Part(harmony, "StatsWindow", "Stats (character sheet) window", StatsWindow.Patch,
                "The Stats button beside Appearance and the character sheet window it opens. "
                + "Off: no button, and Path of Valheiman's character sheet cannot be reached "
                + "while SeneaL UI draws the inventory.");
            // LootWindow.Patch reports a failure only when the typing check's getter or the window
            // group registration is missing. When InventoryGui.Update cannot be found, it skips
            // the escape prefix and the part still counts as on. A failure returned after the
            // typing postfix was applied leaves that postfix in place.
            Part(harmony, "LootFilterWindow", "Loot filter window", LootWindow.Patch,
                "The Loot filter button beside Appearance and the window it opens. Off: no "
                + "button, and SeneaL UI's own Loot filter tab opens Path of Valheiman's "
                + "window.");
            Part(harmony, "GemCutting", "Gem cutting window", GemCutDialog.Patch,
                "Path of Valheiman's gem cutting window (right-click an uncut gem) as a "
                + "SeneaL UI dialog. Off: Path of Valheiman's own wooden window shows over "
                + "SeneaL UI's panels.");
            Part(harmony, "EquipmentCells", "quiver and belt lantern cells", NewCells.Patch,
                "The quiver and belt lantern cells among SeneaL UI's equipment cells. Off: "
                + "both cells disappear from the equipment block; items already in them stay "
                + "where Path of Valheiman keeps them.");
            Part(harmony, "SocketIcons", "item sockets on cells", SocketIcons.Patch,
                "Path of Valheiman's sockets (and the sigils in them) drawn on the item icons "
                + "in SeneaL UI's cells. Off: the cells show no sockets.");
            Part(harmony, "CellEffects", "PoV's effects on cells", CellEffects.Patch,
                "Path of Valheiman's own effects on inventory cells, which SeneaL UI's rarity "
                + "drawing switches off: with a rune or boss Mark on the cursor the items it "
                + "cannot be used on are faded, and influenced items show their background, "
                + "mist and sparks. Off: SeneaL UI's cells show neither.");
            Part(harmony, "ChestPayment", "chest payment with a backpack", ChestPayment.Patch,
                "Crafting from chests through Path of Valheiman's talents takes the materials "
                + "from the chests while a backpack with items is worn (Adventure Backpacks). "
                + "SeneaL UI pays from the bag and the backpack then, which stopped Path of "
                + "Valheiman's own chest payment, so the chest materials were free. Off: that "
                + "fault is back; set SeneaL UI's [Mods] BackpackCraft to false instead.");
            Part(harmony, "TrashCellPlace", "trash cell place", TrashCell.Patch,
                "Moves the trash cell down to the arrows row while the equipment block is "
                + "folded away. Off: with the block folded, the trash cell sits on the last "
                + "tool cell.");
            Part(harmony, "HallsPins", "PoV map icons", HallsPins.Patch,
                "Path of Valheiman's own artwork for its map pins (Halls gates, burial ships, "
                + "Ragn, the wanderer, Sigrid) on SeneaL UI's map. Off: those pins use SeneaL "
                + "UI's pin icons.");
            // CraftHost has several patch entry points: this one and the craft tab, recycle tab,
            // hover and hint parts below. Each is bound to its own key, so each switches on and
            // off separately.
            Part(harmony, "CraftPanelWindows", "Runic Anvil and Book of the Halls windows",
                CraftHost.PatchFallback,
                "Showing the Runic Anvil, Book of the Halls and Halls shop in SeneaL UI's craft "
                + "column. Off: those windows open behind SeneaL UI's crafting panel and "
                + "cannot be used.");
            Part(harmony, "SalvageTab", "Salvage / Disenchant tab", SalvageTab.Patch,
                "Path of Valheiman's Salvage (Disenchant at the Runecarver) as SeneaL UI's own "
                + "Recycle tab, or, beside a recycle mod, as a page of SeneaL UI's crafting "
                + "panel. Off: it shows as a tab that opens the game's crafting panel in SeneaL "
                + "UI's craft column.");
            Part(harmony, "EnchantTab", "Enchant tab", EnchantTab.Patch,
                "Path of Valheiman's Enchant tab at the Runecarver drawn inside SeneaL UI's "
                + "crafting panel. Off: the tab opens the game's crafting panel in SeneaL UI's "
                + "craft column.");
            Part(harmony, "CraftTabAfterClose", "Craft tab after closing", CraftHost.PatchCraftAfterClose,
                "A crafting station closed on a tab that leaves both of the game's tabs "
                + "selectable (SeneaL Recycle's own tab, Path of Valheiman's Enchant) opens on "
                + "Craft again. Off: it opens on the Upgrade list.");
            Part(harmony, "SeneaLRecycleTab", "SeneaL Recycle's own tab", CraftHost.PatchRecycleOwnTab,
                "While SeneaL Recycle fills SeneaL UI's Recycle tab, its own tab (which opens "
                + "the game's crafting panel) is not listed again in SeneaL UI's tab bar, as "
                + "SeneaL UI already does for the other recycle mods' own tabs. Off: a second "
                + "RECYCLE tab shows and opens the game's crafting panel.");
            Part(harmony, "CraftTabHover", "Tab hover after closing", CraftHost.PatchTabHover,
                "When SeneaL UI's crafting panel hides (the station closes, a container "
                + "opens, or another mod's tab is chosen) with the pointer on one of its "
                + "tabs, that tab's hover shade is taken off; SeneaL UI leaves it on until "
                + "the pointer next enters and leaves the tab. Off: the tab is still shaded "
                + "when the panel shows again.");
            Part(harmony, "StationMaxLevel", "true station level ceiling", StationLevel.Patch,
                "The highest level in SeneaL UI's crafting station header (level line, pips, "
                + "pips tooltip) counts a station's raised base level, as Dreanegade's "
                + "stations have (base 4 plus extensions). Off: such a station reads as "
                + "already at its highest level.");
            Part(harmony, "MerchantWindow", "Merchant window", ShopView.Patch,
                "Path of Valheiman's merchant window (the Halls merchant and its other shops) "
                + "drawn in SeneaL UI's crafting panel. Off: Path of Valheiman's own window "
                + "shows in SeneaL UI's craft column.");
            Part(harmony, "BeyondTrader", "Beyond's trader window", BeyondStore.Patch,
                "While Beyond's own trader (its shop) is open, SeneaL UI's store panel stands "
                + "down so Beyond's window shows alone, and SeneaL UI's HUD fades as it does "
                + "at SeneaL UI's own store; every other trader keeps SeneaL UI's panel. Off: "
                + "SeneaL UI's store panel shows on top of Beyond's window.");
            Part(harmony, "BeyondTraderWindow", "Beyond trader SeneaL window", BeyondWindow.Patch,
                "Beyond's trader (Ruby) drawn as a window of SeneaL UI's: its tabs, list, "
                + "bank, Buy and Buy 10 press Beyond's own buttons. With a gamepad, Beyond's "
                + "own window shows. Off: Beyond's own window shows.");
            Part(harmony, "BeyondTravelScreen", "Beyond travel screen lettering", BeyondTravel.Patch,
                "The three lines on Beyond's travel picture (shown while travelling from the "
                + "Beyond Stone): its title, the destination and the travel status, in SeneaL "
                + "UI's fonts and colours. Off: Beyond's own lettering.");
            Part(harmony, "BeyondRiftText", "Beyond's rift warm-up text", RiftText.Patch,
                "Beyond's Astral Rifts preparation text (shown for about a minute after a "
                + "world loads) drawn as a SeneaL UI card under SeneaL UI's message column. "
                + "Off: Beyond's own white text shows top left, over SeneaL UI's hotbar.");
            Part(harmony, "BeyondChat", "Beyond chat SeneaL look", BeyondChat.Patch,
                "Beyond's chat box (top left in Beyond's realm and Astral Rifts) in SeneaL "
                + "UI's frame, fonts and colours; its messages and key hint fit their box. "
                + "While typing, Beyond's own input and buttons show. Off: Beyond's own look.");
            Part(harmony, "HaldorShopExtras", "Haldor shop extras", HaldorExtras.Patch,
                "At Haldor, Hildir and the Bog Witch, a card left of SeneaL UI's store with "
                + "Path of Valheiman's Goods, Finds and Sell tabs, its details text, the "
                + "merchant's purse and its Buy or Sell button; on Finds and Sell SeneaL UI's "
                + "own Buy is hidden. With a gamepad, SeneaL UI's store as it is. Off: SeneaL "
                + "UI's store shows the Goods only, and Path of Valheiman's Finds and Sell "
                + "cannot be reached while SeneaL UI draws the store.");
            Part(harmony, "HallsBook", "Book of the Halls", BookView.Patch,
                "Path of Valheiman's Book of the Halls drawn in SeneaL UI's crafting panel. "
                + "Off: Path of Valheiman's own window shows in SeneaL UI's craft column.");
            Part(harmony, "RunicAnvil", "Runic Anvil", AnvilView.Patch,
                "Path of Valheiman's Runic Anvil drawn in SeneaL UI's crafting panel. Off: "
                + "Path of Valheiman's own window shows in SeneaL UI's craft column.");
            Part(harmony, "PadHints", "hints on crafting panel pages", CraftHost.PatchHints,
                "SeneaL UI's hint bar under the inventory names what the keys and the pad do "
                + "on the Runic Anvil, Enchant, Salvage, merchant and Book of the Halls pages; "
                + "with mouse and keyboard it drops Craft and Search, which those pages do not "
                + "have, and adds the page's own clicks. Off: the bar shows SeneaL UI's "
                + "crafting hints there, whose keys do something else on those pages.");
            Part(harmony, "RuneVaultTooltips", "rune vault tooltips", RuneChestTips.Patch,
                "SeneaL UI's item tooltip on the cells of Path of Valheiman's rune vault. "
                + "Off: Path of Valheiman's own tooltip shows there.");
            Part(harmony, "RuneVaultCells", "rune vault cells", RuneVaultCells.Patch,
                "SeneaL UI's slot frames behind the cells of Path of Valheiman's rune vault "
                + "(Runic Chest), lit under the pointer, with SeneaL UI's marks on the item "
                + "placed in it. Off: the vault shows bare icons.");
            Part(harmony, "TooltipCompare", "tooltip compare", CompareTip.Patch,
                "Shift over an item shows the worn item it would replace in a second tooltip "
                + "beside it. Off: no second tooltip.");
            Part(harmony, "MinionPanel", "minion panel", MinionPanel.Patch,
                "Path of Valheiman's minion count and life bars, shown below SeneaL UI's "
                + "hotbar. Off: the panel is not shown while SeneaL UI's hotbar is on.");

            Part(harmony, "BossModifiers", "boss modifiers under the boss card", BossMods.Patch,
                "Path of Valheiman's modifier icons of a boss shown under SeneaL UI's boss "
                + "card (SeneaL UI hides the game's boss HUD that holds them). Off: a boss's "
                + "modifiers are not shown while SeneaL UI draws the boss bar.");
            Part(harmony, "BallistaCount", "ballista count in the build panel", BallistaInfo.Patch,
                "The «Ballistas n/m» line in SeneaL UI's build panel. Off: the line is not "
                + "shown.");
            Part(harmony, "TooltipRows", "PoV rows in item tooltips", ItemFacts.Patch,
                "The Path of Valheiman section in item tooltips while Shift is held. Off: "
                + "tooltips show only what SeneaL UI itself lists.");
            // Bound outside Part, so this entry exists in the config even when the TooltipDelay
            // part below is off, and it is assigned before that part's patch runs. The acceptable
            // range makes BepInEx keep the value between 0 and 0.12 seconds.
            TooltipDelay.Delay = Config.Bind("Tooltips", "ShowDelay", 0.03f, new ConfigDescription(
                "Seconds the pointer rests on an item before its tooltip shows. SeneaL UI "
                + "itself waits 0.12 and has no setting for it; 0 shows the tooltip on the "
                + "next frame. Changes at once, no restart.", new AcceptableValueRange<float>(0f, 0.12f)));
            Part(harmony, "WindowTooltips", "tooltips on the bridge's own windows", BridgeTips.Patch,
                "Tooltips in the bridge's own windows (Stats, the Skills gem board, Loot "
                + "filter, Enchant, Runic Anvil, merchants) while SeneaL UI's «Item and "
                + "button tooltips» element is switched off. Off: with that element off, "
                + "those windows show no tooltips. «Show nothing at all» for tooltips is "
                + "always respected.");
            Part(harmony, "TooltipLinks", "wiki links in tooltips", TooltipLinks.Patch,
                "Path of Valheiman's wiki links in tooltips: hold Alt over a tooltip, move "
                + "onto an underlined word and its wiki entry shows, as on Path of "
                + "Valheiman's own tooltip. Off: the links are plain text.");
            // This part's patch runs after the ShowDelay entry above has been bound. With this
            // part off, that entry is still bound and written to the config.
            Part(harmony, "TooltipDelay", "tooltip show delay", TooltipDelay.Patch,
                "The shorter wait before a tooltip shows (see Tooltips / ShowDelay). Off: "
                + "SeneaL UI's own 0.12 seconds.");
            Part(harmony, "PvpIcon", "PvP tab icon", TabTiles.PatchPvp,
                "The shield on the PvP tab while PvP is off. Off: the tab keeps SeneaL UI's "
                + "sword either way.");
            Part(harmony, "WorldhallaNewWorld", "Worldhalla New World dialog",
                WorldhallaNewWorld.Patch,
                "When Worldhalla is installed, its New World dialog (generator choice, "
                + "generator settings, map preview) is drawn as a SeneaL UI dialog. Riverheim "
                + "appears there when it is registered with Worldhalla. Off: SeneaL UI's "
                + "compact name-and-seed dialog, which cannot choose a generator.");
            Part(harmony, "VneiWindow", "VNEI's own window kept shut", VneiWindow.Patch,
                "While SeneaL UI draws VNEI's item browser itself, VNEI's own window (shown "
                + "when VNEI's «Attach To Crafting» is off) stays shut instead of lying "
                + "behind SeneaL UI's panels. Off: VNEI's window shows there again.");
            Part(harmony, "GameInventoryHints", "the game's inventory key hints switched off",
                GameKeyHints.Patch,
                "While SeneaL UI draws the inventory, the game's own inventory key hints "
                + "(which SeneaL UI copies to the bottom right) are switched off, so SeneaL "
                + "UI's hint bar under the inventory stands alone; hints other mods add there "
                + "still show. Off: at a chest and on SeneaL Recycle's tab the two hint bars "
                + "show over each other.");
            Part(harmony, "TestCommand", "tooltip dump command", TestCommands.Patch,
                "The pov_tip_dump console command, for troubleshooting item tooltips. Off: "
                + "the command does not exist.");
        }

        /// <summary>
        /// Runs one part's patching and logs whether it is on. Its own option in
        /// the config file's Parts section turns it off; a change applies the
        /// next time the game starts.
        /// </summary>
        private void Part(Harmony harmony, string key, string name,
            Func<Harmony, string> patch, string what, bool on = true)
        {
            // Config.Bind creates the entry with on as its default when the file lacks it, and
            // otherwise returns the saved value. The value is read only here, once, so a changed
            // setting takes effect at the next start. Example: SocketIcons set to false logs "item
            // sockets on cells: off (switched off in the config)", and SocketIcons.Patch is never
            // called.
            bool enabled = Config.Bind("Parts", key, on,
                what + " Applies the next time the game starts.").Value;
            if (!enabled)
            {
                Log.LogInfo(name + ": off (switched off in the config)");
                return;
            }
            string missing;
            // An exception from the delegate becomes the failure text, so a throwing part is
            // logged as off with the exception's message and Awake carries on with the next part.
            // Patches a delegate made before it returned a text or threw are not removed here.
            try { missing = patch(harmony); }
            catch (Exception e) { missing = e.Message; }
            // Null is the only success value; any other text logs the part as an error, with that
            // text in parentheses.
            if (missing == null) Log.LogInfo(name + ": on");
            else Log.LogError(name + ": off (" + missing + ")");
        }

        /// <summary>
        /// Runs body for a feature that can switch itself off at runtime. broken is the caller's
        /// own flag, passed by reference, so the first exception turns that feature off for as long
        /// as the flag stays set. Example: in LootWindow.TypingPostfix, if reading the page's
        /// typing state throws, It.Broken becomes true, the error is logged under "Loot filter
        /// window" and RetireIt runs. Every later postfix call then returns at its first check.
        /// </summary>
        internal static void Guard(ref bool broken, string name, Action body,
            Action cleanup = null)
        {
            // Once broken, neither body nor cleanup runs again.
            if (broken) return;
            try { body(); }
            catch (Exception e)
            {
                // Set before logging and cleanup, so the feature stays off even if the cleanup
                // fails.
                broken = true;
                Log.LogError(name + " turned off: " + e);
                if (cleanup == null) return;
                // A failing cleanup is caught and logged as a warning with its message only, so
                // neither the body's nor the cleanup's exception leaves Guard.
                try { cleanup(); }
                catch (Exception back) { Log.LogWarning(name + ": putting things back failed: " + back.Message); }
            }
        }
    }
}

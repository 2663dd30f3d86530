/*
 * Entry point that, once at load, reads one on/off switch per adaptation from the config file and
 * applies that adaptation's Harmony patches only when the switch is on. Awake calls Part once for
 * each adaptation in a fixed order. Part binds the switch, records it with its caption in the
 * shared Options list, runs the adaptation's patch method and logs the outcome, so one failing
 * adaptation leaves the others running. Two numeric settings are bound in between and added to
 * Options as well. Guard and Fail do the same job while the game runs: each patch body keeps its
 * own flag, which turns that patch off after its first exception.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Part switches, settings rows, the extras that are not parts, and the shared small
    /// helpers. Each switch, its config entry and its description are BepInEx config options.
    /// </summary>
    [BepInPlugin(Guid, "SeneaL PoV Bridge", "4.9.0")]
    [BepInDependency("seneaL.valheim.ui", DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", DependencyFlags.HardDependency)]
    [BepInDependency("dev.gurebu.worldhalla", DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.vnei", DependencyFlags.SoftDependency)]
    [BepInDependency("brom8.beyond", DependencyFlags.SoftDependency)]
    [BepInDependency("sighsorry.YouAreNotWorthy", DependencyFlags.SoftDependency)]
    // Hunter Legacy's plugin guid, for its quivers in the quiver cell.
    [BepInDependency("Dreanegade.Hunter_Legacy", DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id in the BepInPlugin attribute and as the Harmony instance id
        /// in Awake, so every patch from every part is registered under this one id.
        /// </summary>
        internal const string Guid = "synedor.lanlania.povskills";
        /// <summary>
        /// Set at the very start of Awake and used by Part, Guard and Fail. It stays null until
        /// Awake has run, so none of those helpers may be called before the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;

        // Every switch shown in the settings UI, in its order: the entry and the row's caption.
        internal static readonly List<KeyValuePair<ConfigEntryBase, string>> Options =
            new List<KeyValuePair<ConfigEntryBase, string>>();

        /// <summary>
        /// Unity calls this once when the plugin starts, and BepInEx starts the plugin only after
        /// both hard dependencies have loaded. Every switch is read here and nowhere else, so a
        /// switch changed later takes effect only at the next start. Part appends that note to each
        /// switch's description. The two float settings are stored as config entries, not as plain
        /// values.
        /// </summary>
        private void Awake()
        {
            // Must come before the first Part call, because Part logs a line for every switch
            // through Log, including switches that are off.
            Log = Logger;
            // One Harmony instance is shared by every part and handed to each patch method. Each
            // patch method reports back the way Part expects: null for success, or a reason string
            // for failure.
            var harmony = new Harmony(Guid);

            // One switch per part; each is switched off by its line in the config file.
            Part(harmony, "SkillsWindow", "Skills (gem board) window", GemWindow.Patch,
                "The Skills button beside Appearance and the gem board window it opens. Off: no button, " +
                "and Path of Valheiman's gem board cannot be reached while SeneaL UI draws the inventory.");
            // The remaining calls differ only in key, caption, patch method and description.
            // Options gets its rows in the order of these calls, so moving a call also moves its
            // row.
            Part(harmony, "StatsWindow", "Stats (character sheet) window", StatsWindow.Patch,
                "The Stats button beside Appearance and the character sheet window it opens. Off: no " +
                "button, and Path of Valheiman's character sheet cannot be reached while SeneaL UI draws " +
                "the inventory.");
            Part(harmony, "LootFilterWindow", "Loot filter window", LootWindow.Patch,
                "The Loot filter button beside Appearance and the window it opens. Off: no button, and " +
                "SeneaL UI's own Loot filter tab opens Path of Valheiman's window.");
            Part(harmony, "GemCutting", "Gem cutting window", GemCutDialog.Patch,
                "Path of Valheiman's gem cutting window (right-click an uncut gem) as a SeneaL UI " +
                "dialog. Off: Path of Valheiman's own wooden window shows over SeneaL UI's panels.");
            // However long, a description becomes only the config file's comment for this key,
            // with Part's restart note added at the end. Part itself reads nothing but the
            // switch's bool value.
            Part(harmony, "EquipmentCells", "quiver and belt lantern cells", NewCells.Patch,
                "The quiver and belt lantern cells among SeneaL UI's equipment cells. Off: both cells " +
                "disappear from the equipment block; items already in them stay where Path of Valheiman " +
                "keeps them. Also hides the ring cells Path of Valheiman has not opened yet, as its own " +
                "sheet does (a locked cell that still holds a ring stays until the ring is taken out); Off " +
                "shows all six ring cells, the locked ones greyed. The empty quiver cell's tooltip names " +
                "Path of Valheiman as its source (SeneaL UI names AzuEPI or a quiver mod there).");
            Part(harmony, "CellIcons", "PoV cell icons", CellIcons.Patch,
                "Own icons on the empty Demister, Wishbone and belt lantern cells, and on other mods' Earring and " +
                "Tome slots (Magic Plugin, Magic Supremacy) that bring no icon of their own, drawn in SeneaL UI's " +
                "icon style. Off: SeneaL UI's own icons there (its spark, and a ring on the Earring slot).");
            // The patch argument can be any Func<Harmony, string>. Here the key, the caption and
            // the class share a name, but only this call ties them together.
            Part(harmony, "HunterLegacyInPovQuiverCell", "PoV quiver cell for Hunter Legacy", HunterLegacyInPovQuiverCell.Patch,
                "With Hunter Legacy installed, its quivers sit in Path of Valheiman's quiver cell with 3 arrow cells " +
                "and count as accessory-type quivers to Path of Valheiman (its quiver category); their own effects and " +
                "their armour set's bonus come from Hunter Legacy as before. A quiver of either mod put on replaces " +
                "the one in that cell. Hunter Legacy's separate Quiver cell on SeneaL UI's doll, a second view of " +
                "the same quiver, is not shown. When another mod already does this, the bridge leaves it to that mod " +
                "and only hides that cell. Off: Hunter Legacy's own behaviour, its quivers as cape-type items in its Quiver cell.");
            Part(harmony, "SocketIcons", "item sockets on cells", SocketIcons.Patch,
                "Path of Valheiman's sockets (and the sigils in them) drawn on the item icons in SeneaL UI's cells. Off: the cells show no sockets.");
            Part(harmony, "CellEffects", "PoV's effects on cells", CellEffects.Patch,
                "Path of Valheiman's own effects on inventory cells, which SeneaL UI's rarity drawing switches off: with a rune or boss Mark on the cursor the items it cannot " +
                "be used on are faded, and influenced items show their background, mist and sparks. Off: SeneaL UI's cells show neither.");
            // The description says this part needs two others, but Part reads each switch on its
            // own. Switching off SkillsWindow or CellEffects does not change this switch, and this
            // part's patch method still runs.
            Part(harmony, "GemFilter", "gem filter in the Skill gem window", GemFilter.Patch,
                "On Path of Valheiman 7.1 and later, a search box and Path of Valheiman's gem categories (with their counts) at the top of the Skill " +
                "gem window: the bag's items that do not match are dimmed, so the gem for the board is quick to find; nothing in the bag moves. The " +
                "search applies a moment after the last key; Escape clears it. Needs the Skills (gem board) window and PoV's effects on cells. " +
                "Off: no row, nothing dimmed.");
            Part(harmony, "PovHotbarBindCells", "PoV hotbar bind on bag cells", PovHotbarBindCells.Patch,
                "On Path of Valheiman 7.1.1 and later, with a gem armed for the hotbar, Path of Valheiman's bind squares and " +
                "dimming show on the top row of SeneaL UI's bag, and clicking a cell there binds the gem to it. SeneaL UI " +
                "hid them, so a click disarmed the gem instead. Off: only keys 1-8 bind an armed gem.");
            Part(harmony, "HotbarGemMarks", "bound gems on SeneaL's hotbar", HotbarGemMarks.Patch,
                "On Path of Valheiman 7.1.1 and later, a gem bound to a hotbar slot from the Skill gem board shows on SeneaL UI's hotbar as on Path of " +
                "Valheiman's own: the gem's icon in the slot's lower left corner, greyed when the gem is no longer on the board, with Path of " +
                "Valheiman's «No fit» badge when the slot's item cannot use it. It shows in full on a bound empty slot even when SeneaL UI fades or " +
                "hides that slot, and fades with the whole hotbar. Off: SeneaL UI's hotbar shows no bound gems; the binds still work.");
            Part(harmony, "GemLooksPage", "Skill gems looks window", GemLooksPage.Patch,
                "On Path of Valheiman 7.1.1 and later, a «Skill gems» button in SeneaL UI's Appearance window opens Path of Valheiman's Skill gems looks " +
                "as a SeneaL UI window: the skills and auras on the gem board, auras first, each aura with its «Visual effects» switch (off: nobody " +
                "sees its particles, light and glow; you alone keep the thin line of its radius; the aura works the same). Path of Valheiman keeps " +
                "each gem's setting. Off: no button, and those settings cannot be reached while SeneaL UI draws the Appearance window.");
            // Like every call in Awake, this one leaves on at its default of true. A call passing
            // on: false would make that the value written for a new key; a value already in the
            // file always wins over it.
            Part(harmony, "ChestPayment", "chest payment with a backpack", ChestPayment.Patch,
                "Crafting from chests through Path of Valheiman's talents takes the materials from the chests while a backpack with items is worn " +
                "(Adventure Backpacks). SeneaL UI pays from the bag and the backpack then, which stopped Path of Valheiman's own chest payment, so " +
                "the chest materials were free. Off: that fault is back; set SeneaL UI's [Mods] BackpackCraft to false instead.");
            Part(harmony, "ChestCount", "chest count with PoV chest talents", ChestCount.Patch,
                "Shows materials in nearby chests (and the chest icon) on SeneaL UI's crafting and building chips when unlocked through Path of Valheiman's " +
                "per-category chest talents (building, weapons, armour, ammo, cooking, brewing) instead of the single From Nearby Chests talent, while " +
                "SeneaL UI does not count chests itself. Off: crafting and building still work through Path of Valheiman, but the chips count only bag and backpack.");
            Part(harmony, "TrashCellPlace", "trash cell place", TrashCell.Patch,
                "Moves the trash cell down to the arrows row while the equipment block is folded away. Off: with the block folded, the trash cell sits on the last tool cell.");
            Part(harmony, "HallsPins", "PoV map icons", HallsPins.Patch,
                "Path of Valheiman's own artwork for its map pins (Halls gates, burial ships, Ragn, the wanderer, Sigrid) on SeneaL UI's map. Off: those pins use SeneaL UI's pin icons.");
            // The patch method is named differently from the key. Only the key appears in the
            // config file's Parts section, so renaming the method leaves users' settings in place,
            // but renaming the key does not.
            Part(harmony, "CraftPanelWindows", "Runic Anvil and Book of the Halls windows", CraftHost.PatchFallback,
                "Showing the Runic Anvil, Book of the Halls and Halls shop in SeneaL UI's craft column. Off: those windows open behind SeneaL UI's crafting panel and cannot be used.");
            Part(harmony, "SalvageTab", "Salvage / Disenchant tab", SalvageTab.Patch,
                "Path of Valheiman's Salvage (Disenchant at the Runecarver) as SeneaL UI's own Recycle tab, or, beside a recycle mod, as a page of SeneaL UI's crafting panel. Off: it shows as a tab that opens the game's crafting panel in SeneaL UI's craft column.");
            Part(harmony, "EnchantTab", "Enchant tab", EnchantTab.Patch,
                "Path of Valheiman's Enchant tab at the Runecarver drawn inside SeneaL UI's crafting panel. Off: the tab opens the game's crafting panel in SeneaL UI's craft column.");
            // This is the second CraftHost method with its own switch. Each method gets its own
            // Part call and its own try/catch, so one of them failing to patch leaves the others
            // applied.
            Part(harmony, "CraftTabAfterClose", "Craft tab after closing", CraftHost.PatchCraftAfterClose,
                "A crafting station closed on a tab that leaves both of the game's tabs selectable (SeneaL Recycle's own tab, Path of Valheiman's Enchant) opens on Craft again. Off: it opens on the Upgrade list.");
            Part(harmony, "SeneaLRecycleTab", "SeneaL Recycle's own tab", CraftHost.PatchRecycleOwnTab,
                "While SeneaL Recycle fills SeneaL UI's Recycle tab, its own tab (which opens the game's crafting panel) is not listed again in SeneaL UI's tab bar, as SeneaL UI already does for the other recycle mods' own tabs. Off: a second RECYCLE tab shows and opens the game's crafting panel.");
            Part(harmony, "CraftTabHover", "Tab hover after closing", CraftHost.PatchTabHover,
                "When SeneaL UI's crafting panel hides (the station closes, a container opens, or another mod's tab is chosen) with the pointer on one of its tabs, that tab's hover shade is taken off; SeneaL UI leaves it on until the pointer next enters and leaves the tab. Off: the tab is still shaded when the panel shows again.");
            Part(harmony, "StationMaxLevel", "true station level ceiling", StationLevel.Patch,
                "The highest level in SeneaL UI's crafting station header (level line, pips, pips tooltip) counts a station's raised base level, as Dreanegade's stations have (base 4 plus extensions). Off: such a station reads as already at its highest level.");
            Part(harmony, "MerchantWindow", "Merchant window", ShopView.Patch,
                "Path of Valheiman's merchant window (the Halls merchant and its other shops) drawn in SeneaL UI's crafting panel. Off: Path of Valheiman's own window shows in SeneaL UI's craft column.");
            Part(harmony, "BeyondTrader", "Beyond's trader window", BeyondStore.Patch,
                "While Beyond's own trader (its shop) is open, SeneaL UI's store panel stands down so Beyond's window shows alone, and SeneaL UI's HUD fades as it does at SeneaL UI's own store; every other trader keeps SeneaL UI's panel. Off: SeneaL UI's store panel shows on top of Beyond's window.");
            Part(harmony, "BeyondTraderWindow", "Beyond trader SeneaL window", BeyondWindow.Patch,
                "Beyond's trader (Ruby) drawn as a window of SeneaL UI's: its tabs, list, bank, Buy and Buy 10 press Beyond's own buttons. With a gamepad, Beyond's own window shows. Off: Beyond's own window shows.");
            Part(harmony, "BeyondStoneWindow", "Beyond Stone SeneaL window", BeyondStoneWindow.Patch,
                "Beyond's menu at the Beyond Stone (challenge floors, records, the Astral Rifts choice and its rift view, the settings and their confirmations, the visit information) drawn as a window of SeneaL UI's: its floors, buttons and Close press Beyond's own. With a gamepad, Beyond's own menu shows. Off: Beyond's own menu shows.");
            Part(harmony, "BeyondProphecyWindow", "Beyond Prophecies SeneaL window", ProphecyWindow.Patch,
                "Beyond's Prophecies windows drawn as windows of SeneaL UI's: the Beyond Stone's Active Prophecies (Favor, the four cards, the help column) and the Völva's editor (the four cards to pick a slot, the target tabs and grid, the lifetime-Favor lens rail, Equip selection and Previous targets). Hovering shows Beyond's own help; every button presses Beyond's own. The rail is drawn without Beyond's shimmer. With a gamepad, Beyond's own window shows. Off: Beyond's own window shows.");
            Part(harmony, "BeyondQuestJournal", "Beyond quest journal SeneaL window", QuestJournal.Patch,
                "Beyond's The Last Ember quest journal (Professor Elian in the trader refuge, or the beyond_quests command) drawn as a window of SeneaL UI's: the quest, its brief and status, Open quest portal / Return safely / Cancel preparation, each retained mine's Recover and Dismiss loose items and the dismissal confirmation, which press Beyond's own. With a gamepad, Beyond's own window shows. Off: Beyond's own window shows.");
            Part(harmony, "BeyondMarketWindow", "Beyond Market SeneaL window", MarketWindow.Patch,
                "Beyond's Market (Hallvard's service on Beyond's island) drawn as a window of SeneaL UI's: its four tabs, the item table, the selected item's card and details, paging, refresh and Steam sign-in, the search field (Beyond's own) and the rarity, type and sort filters, the backpack with drag into the sale slot, the price field (Beyond's own) and the listing confirmation press Beyond's own; the selected item's card and the hover card are in SeneaL's tooltip look. SeneaL UI's HUD fades while it shows. With a gamepad, Beyond's own window shows. Off: Beyond's own window shows.");
            Part(harmony, "BeyondTravelScreen", "Beyond travel screen lettering", BeyondTravel.Patch,
                "The three lines on Beyond's travel picture (shown while travelling from the Beyond Stone): its title, the destination and the travel status, in SeneaL UI's fonts and colours. Off: Beyond's own lettering.");
            Part(harmony, "BeyondRiftText", "Beyond's rift warm-up text", RiftText.Patch,
                "Beyond's Astral Rifts preparation text (shown for about a minute after a world loads) drawn as a SeneaL UI card under SeneaL UI's message column. Off: Beyond's own white text shows top left, over SeneaL UI's hotbar.");
            Part(harmony, "BeyondChat", "Beyond chat SeneaL look", BeyondChat.Patch,
                "Beyond's chat box (top left in Beyond's realm and Astral Rifts) in SeneaL UI's frame, fonts and colours; its messages and key hint fit their box. While typing, Beyond's own input and buttons show. Off: Beyond's own look.");
            Part(harmony, "BeyondRealmTitle", "Beyond realm title", RealmTitle.Patch,
                "Beyond's BEYOND title in its trader realm (top centre, over SeneaL UI's compass) drawn in SeneaL UI's lettering at the top right, in the place of SeneaL UI's minimap, which the realm does not have. With SeneaL UI's minimap element off or hidden, Beyond's own title shows. Off: Beyond's own orange title shows top centre.");
            Part(harmony, "BeyondQuestMap", "Beyond quest map SeneaL look", QuestMap.Patch,
                "Beyond's quest minimap (The Last Ember, top right; Map key for the overview) in SeneaL UI's glass panel, brass frame and lettering; Beyond keeps drawing the map and its markers. Off: Beyond's own look.");
            Part(harmony, "HaldorShopExtras", "Haldor shop extras", HaldorExtras.Patch,
                "At Haldor, Hildir and the Bog Witch, a card left of SeneaL UI's store with Path of Valheiman's Goods, Finds and Sell tabs, its details text, the merchant's purse and its Buy or Sell button; on Finds and Sell SeneaL UI's own Buy is hidden. With a gamepad, SeneaL UI's store as it is. Off: SeneaL UI's store shows the Goods only, and Path of Valheiman's Finds and Sell cannot be reached while SeneaL UI draws the store.");
            Part(harmony, "HallsBook", "Book of the Halls", BookView.Patch,
                "Path of Valheiman's Book of the Halls drawn in SeneaL UI's crafting panel. Off: Path of Valheiman's own window shows in SeneaL UI's craft column.");
            Part(harmony, "RunicAnvil", "Runic Anvil", AnvilView.Patch,
                "Path of Valheiman's Runic Anvil drawn in SeneaL UI's crafting panel. Off: Path of Valheiman's own window shows in SeneaL UI's craft column.");
            Part(harmony, "LookingGlassAnvil", "Looking-Glass Anvil", GlassAnvilView.Patch,
                "Path of Valheiman 7.1's Looking-Glass Anvil drawn in SeneaL UI's crafting panel; SeneaL UI's chest panel stays hidden there. Not in Path of Valheiman before 7.1. Off: Path of Valheiman's own window shows, with SeneaL UI's chest panel beside it.");
            // The fifth separate CraftHost switch. Its place after the window parts sets its row
            // position in Options, and it is applied at this point in the sequence, after every
            // call above it.
            Part(harmony, "PadHints", "hints on crafting panel pages", CraftHost.PatchHints,
                "SeneaL UI's hint bar under the inventory names what the keys and the pad do on the Runic Anvil, Enchant, Salvage, merchant and Book of the Halls pages; with mouse and keyboard it drops Craft and Search, which those pages do not have, and adds the page's own clicks. Off: the bar shows SeneaL UI's crafting hints there, whose keys do something else on those pages.");
            Part(harmony, "RuneVaultTooltips", "rune vault tooltips", RuneChestTips.Patch,
                "SeneaL UI's item tooltip on the cells of Path of Valheiman's rune vault. Off: Path of Valheiman's own tooltip shows there.");
            Part(harmony, "RuneVaultCells", "rune vault cells", RuneVaultCells.Patch,
                "SeneaL UI's slot frames behind the cells of Path of Valheiman's rune vault (Runic Chest), lit under the pointer, with SeneaL UI's marks on the item placed in it. Off: the vault shows bare icons.");
            // The range the quick stack patch below reads, beside a part's switch.
            QuickStackStations.Range = Config.Bind("QuickStack", "StationRange", 35f,
                new ConfigDescription("How far, in metres, SeneaL UI's quick stack reaches for Path of Valheiman's Runic Anvils and rune vaults (part QuickStackStations); not limited by SeneaL UI's server range. " +
                    "Every other chest keeps SeneaL UI's own [Chests] StackRange. Changes at once, no restart.", new AcceptableValueRange<float>(1f, 35f)));
            // Added here so that in Options the range slider sits just before the
            // QuickStackStations switch. Options therefore mixes float entries with bool switches,
            // so whatever reads it must check each entry's type. BepInEx keeps this value within 1
            // to 35: a 50 in the file is read as 35.
            Options.Add(new KeyValuePair<ConfigEntryBase, string>(QuickStackStations.Range, "Quick stack reach for Runic Anvils and rune vaults (m)"));
            // QuickStackStations.Range is bound before this call whatever the switch says. The
            // entry therefore already exists when the patch runs, and it stays bound and listed
            // even when this part is off.
            Part(harmony, "QuickStackStations", "PoV station quick stack", QuickStackStations.Patch,
                "SeneaL UI's quick stack (button, keys, gamepad) also stores runes in Path of Valheiman's rune vaults and dust, alloys and glyphs in its " +
                "Runic Anvils, within QuickStack / StationRange, through Path of Valheiman's own stacking; only with the Tidy Pack mastery, as SeneaL " +
                "UI's quick stack itself. SeneaL UI's quick stack and restock leave the two stations' single cell alone. Off: SeneaL UI's quick stack " +
                "passes these stations by.");
            Part(harmony, "TooltipCompare", "tooltip compare", CompareTip.Patch,
                "Shift over an item shows the worn item it would replace in a second tooltip beside it. Off: no second tooltip.");
            Part(harmony, "LegendaryGlow", "Legendary frame light on tooltips", LegendaryGlow.Patch,
                "On Path of Valheiman 7.1, a Legendary item's tooltip (and the compare tooltip) carries Path of Valheiman's light running along its frame. Off: no light.");
            Part(harmony, "MinionPanel", "minion panel", MinionPanel.Patch,
                "Path of Valheiman's minion count and life bars, shown below SeneaL UI's hotbar. Off: the panel is not shown while SeneaL UI's hotbar is on.");
            Part(harmony, "EffectStrip", "effect strip in SeneaL's style", EffectStrip.Patch,
                "Path of Valheiman's effect strip drawn in SeneaL UI's style: harmful and good frames, the last-seconds blink, the fill gauge, counters and hover, " +
                "as a SeneaL UI HUD element you can move. Path of Valheiman's own strip is hidden and SeneaL UI's status pills leave out what the strip shows, so " +
                "each effect shows once. Off: Path of Valheiman's strip and SeneaL UI's pills both show.");
            Part(harmony, "BossModifiers", "boss modifiers under the boss card", BossMods.Patch,
                "Path of Valheiman's modifier icons of a boss shown under SeneaL UI's boss card (SeneaL UI hides the game's boss HUD that holds them). " +
                "Off: a boss's modifiers are not shown while SeneaL UI draws the boss bar.");
            Part(harmony, "BallistaCount", "ballista count in the build panel", BallistaInfo.Patch,
                "The «Ballistas n/m» line in SeneaL UI's build panel. Off: the line is not shown.");
            Part(harmony, "TooltipRows", "PoV rows in item tooltips", ItemFacts.Patch,
                "The Path of Valheiman section in item tooltips while Shift is held. Off: tooltips show only what SeneaL UI itself lists.");
            // The wait, in seconds, before SeneaL UI's item tooltip shows (the tooltip patch
            // below enforces it). SeneaL UI waits 0.12; 0 shows the tooltip on the next frame.
            TooltipDelay.Delay = Config.Bind("Tooltips", "ShowDelay", 0.03f,
                new ConfigDescription("Seconds the pointer rests on an item before its tooltip shows. " +
                    "SeneaL UI itself waits 0.12 and has no setting for it; 0 shows the tooltip on the next frame. " +
                    "Changes at once, no restart.", new AcceptableValueRange<float>(0f, 0.12f)));
            // The same pattern as the range above. BepInEx keeps this value within 0 to 0.12: a
            // 0.5 typed into the file comes back as 0.12, and a negative value comes back as 0.
            Options.Add(new KeyValuePair<ConfigEntryBase, string>(TooltipDelay.Delay, "Tooltip show delay (seconds)"));
            // This call sits between the Delay entry and the TooltipDelay switch, so in Options
            // the delay slider comes before this row and its own switch comes two rows later.
            Part(harmony, "WindowTooltips", "tooltips on the bridge's own windows", BridgeTips.Patch,
                "Tooltips in the bridge's own windows (Stats, the Skills gem board, Loot filter, Enchant, Runic Anvil, merchants) while SeneaL UI's «Item and button tooltips» element is switched off. " +
                "Off: with that element off, those windows show no tooltips. «Show nothing at all» for tooltips is always respected.");
            Part(harmony, "TooltipLinks", "wiki links in tooltips", TooltipLinks.Patch,
                "Path of Valheiman's wiki links in tooltips: hold Alt over a tooltip, move onto an underlined word and its wiki entry shows, " +
                "as on Path of Valheiman's own tooltip. Off: the links are plain text.");
            // Delay was bound earlier, so it exists and is listed in Options even when this switch
            // is off. Only the patch applied here makes use of it.
            Part(harmony, "TooltipDelay", "tooltip show delay", TooltipDelay.Patch,
                "The shorter wait before a tooltip shows (see Tooltips / ShowDelay). Off: SeneaL UI's own 0.12 seconds.");
            Part(harmony, "PvpIcon", "PvP tab icon", TabTiles.PatchPvp,
                "The shield on the PvP tab while PvP is off. Off: the tab keeps SeneaL UI's sword either way.");
            Part(harmony, "WorldhallaNewWorld", "Worldhalla New World dialog", WorldhallaNewWorld.Patch,
                "When Worldhalla is installed, its New World dialog (generator choice, generator settings, map preview) is drawn as a SeneaL UI dialog. " +
                "Riverheim appears there when it is registered with Worldhalla. " +
                "Off: SeneaL UI's compact name-and-seed dialog, which cannot choose a generator.");
            Part(harmony, "VneiWindow", "VNEI's own window kept shut", VneiWindow.Patch,
                "While SeneaL UI draws VNEI's item browser itself, VNEI's own window (shown when VNEI's «Attach To Crafting» is off) stays shut instead of " +
                "lying behind SeneaL UI's panels. Off: VNEI's window shows there again.");
            Part(harmony, "GameInventoryHints", "the game's inventory key hints switched off", GameKeyHints.Patch,
                "While SeneaL UI draws the inventory, the game's own inventory key hints (which SeneaL UI copies to the bottom right) are switched off, " +
                "so SeneaL UI's hint bar under the inventory stands alone; hints other mods add there still show. Off: at a chest and on SeneaL Recycle's tab the two hint bars show over each other.");
            Part(harmony, "FoodSlots", "more than three eaten foods, and snacks", FoodSlots.Patch,
                "SeneaL UI's eaten-food column shows every food group a mod allows past the game's three (FineDining: up to 9), one more circle per extra food, in SeneaL UI's own look, " +
                "then Path of Valheiman's running snacks with their time left (instead of Path of Valheiman's own snack badges, which sit " +
                "apart beside the game's hidden food bar); the column grows upwards. Off: SeneaL UI shows three foods and Path of Valheiman draws its snack badges itself.");
            // Part only sees what the patch method returns: null is logged as on, and a string is
            // logged as off with that string as the reason. Whether this part stands down for the
            // standalone fix is decided inside the patch method and is reported however that
            // method chooses.
            Part(harmony, "SeneaLRelogSafety", "SeneaL relog safety", SeneaLSafety.Patch,
                "After leaving a world without quitting the game: clears SeneaL UI's old portal, ship and cart map marks before SeneaL UI does " +
                "(its own cleanup can throw and loop the player spawn), and puts SeneaL UI's slot counts back at the main menu " +
                "(otherwise the next login can drop the items worn in the extra row on the ground with a full bag). " +
                "Stands down when the standalone SeneaL LiveMarks Bug Fix is installed. " +
                "Also, with or without the standalone, drops SeneaL UI's old gamepad focus rings at the main menu, " +
                "which otherwise flood the log with «gamepad navigation failed» in the next world. " +
                "Off: SeneaL UI as it is.");
            Part(harmony, "CapeHoldReset", "SeneaL cape hold reset", CapeHold.Patch,
                "With a backpack worn, SeneaL UI holds the cape beside it. After a death (or a new login) it kept pointing at the old character's cape, " +
                "so putting the backpack back on dropped the real cape and its protection (freezing in the Mountains). This clears that stale hold right " +
                "before SeneaL UI decides what to hold, so it holds the cape again as in a fresh game. " +
                "Off: after a respawn, take the cape off and on by hand.");
            Part(harmony, "CapeSlotFixes", "SeneaL cape slot quivers and set bonus", CapeSlotFixes.Patch,
                "Keeps quivers and other custom-slot shoulder items (Hunter Legacy) out of SeneaL UI's " +
                "cape hold beside an Adventure Backpack, and counts the held cape toward armour set " +
                "bonuses (updating set effects when the held cape changes). " +
                "Off: quivers can displace the held cape when not converted to Utility, and a set's held " +
                "cape is left out of its set bonus.");
            // Like every part, the command is registered only through this patch method. With the
            // switch off, nothing of it is applied for the whole session.
            Part(harmony, "TestCommand", "tooltip dump command", TestCommands.Patch,
                "The pov_tip_dump console command, for troubleshooting item tooltips. Off: the command does not exist.");
            // Called last, so every switch and both sliders are already in Options when this
            // part's patch runs. Its own switch is also the final row, and it is added even when
            // this part is off.
            Part(harmony, "SettingsRows", "options in SeneaL UI's settings", SettingsRows.Patch,
                "The switches above and the two settings ShowDelay and StationRange as rows in SeneaL UI's Settings window, Mods tab: the switches " +
                "under «SeneaL PoV Bridge parts · after a restart», the two sliders under «SeneaL PoV Bridge». " +
                "Off: they are only in this file.");
        }

        /// <summary>
        /// One part of the bridge: its switch (written to the file on first use, default on)
        /// and the patch when it is switched on. One broken part never takes the others down;
        /// a failed part says so in the log.
        /// </summary>
        private void Part(Harmony harmony, string key, string name, Func<Harmony, string> patch,
                          string what, bool on = true)
        {
            // The section is fixed as "Parts" and the key must be unique. BepInEx returns the
            // already-bound entry for a repeated section and key, so two calls with the same key
            // would share one switch. The restart note is appended to every description here.
            var enabled = Config.Bind("Parts", key, on, what + " Applies the next time the game starts.");
            // Added before the value is checked, so a switched-off part still gets its row and can
            // be turned back on from the settings window for the next start.
            Options.Add(new KeyValuePair<ConfigEntryBase, string>(enabled, name));
            // Returns before the patch method is called, so nothing of a switched-off part is
            // patched. The log line tells an off-by-choice part apart from one that failed.
            if (!enabled.Value) { Log.LogInfo(name + ": off (switched off in the config)"); return; }
            string error;
            // Every exception thrown while patching is caught and its message becomes the reason,
            // so Awake always goes on to the next Part call. A part therefore fails either by
            // returning a string or by throwing.
            try { error = patch(harmony); }
            catch (Exception e) { error = e.Message; }
            // Only null counts as success. Any non-null string, whether returned or taken from an
            // exception, is logged at error level as the reason the part is off.
            if (error == null) Log.LogInfo(name + ": on");
            else Log.LogError(name + ": off (" + error + ")");
        }

        // ----- the parts' helpers ---------------------------------------------------------

        /// <summary>Run one patch so a broken one only turns itself off, and say so once in the log.</summary>
        internal static void Guard(ref bool broken, string name, Action body, Action cleanup = null)
        {
            // Once the caller's flag is set, the body is skipped on every later call. Nothing here
            // ever clears the flag, so a patch that threw stays off for the rest of the session,
            // and its failure is logged only once.
            if (broken) return;
            // Every exception from the body is caught here, so none of them reaches the code that
            // called Guard. The failure is handed to Fail together with the caller's flag, passed
            // by reference.
            try { body(); }
            catch (Exception e) { Fail(ref broken, name, e, cleanup); }
        }

        /// <summary>Turn a part off after a patch threw: say why, and undo whatever it had changed.</summary>
        internal static void Fail(ref bool broken, string name, Exception e, Action cleanup = null)
        {
            // Set before logging and cleanup. If cleanup runs through Guard again with the same
            // flag, the body is skipped rather than run again.
            broken = true;
            // Joining the exception into the string writes its full text, type and stack trace
            // included, at error level. The cleanup failure below logs only its message.
            Log.LogError(name + " turned off: " + e);
            // Cleanup is optional. Without it the part is only marked off, and whatever the patch
            // body had already changed stays as it was.
            if (cleanup == null) return;
            // A cleanup that throws is logged as a warning and swallowed. The flag stays set
            // either way, so the part remains off even if it could not be put back.
            try { cleanup(); }
            catch (Exception cleanupError) { Log.LogWarning(name + ": putting things back failed: " + cleanupError.Message); }
        }
    }
}

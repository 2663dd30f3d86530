using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LanlaNia.PovSkills;

/// <summary>PoV windows and cells on SeneaL UI 6.0's inventory.</summary>
/// <remarks>
/// Cells (quiver and belt lantern), craft-side Runic Anvil / Book of the Halls / Halls shop,
/// quiver equipment, Halls pins, ballista count, PvP tab icon, test command, skills and stats buttons.
/// Each part is switched by a setting under Parts.
/// </remarks>
[BepInPlugin(Guid, "LanlaNia PoV 6.0 Bridge", "2.7.0")]
[BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Azumatt.BowsBeforeHoes", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "synedor.lanlania.povskills";
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        Harmony harmony = new(Guid);
        Part(harmony, "SkillsWindow", "Skills (gem board) window", SkillsBoard.Patch,
            "The Skills button beside Appearance and the gem board window it opens. "
            + "Off: no button, and Path of Valheiman's gem board cannot be reached while SeneaL UI draws the inventory.");
        Part(harmony, "StatsWindow", "Stats (character sheet) window", SkillsBoard.PatchStats,
            "The Stats button beside Appearance and the character sheet window it opens. "
            + "Off: no button, and Path of Valheiman's character sheet cannot be reached while SeneaL UI draws the inventory.");
        Part(harmony, "EquipmentCells", "quiver and belt lantern cells", NewCells.Patch,
            "The quiver and belt lantern cells among SeneaL UI's equipment cells. "
            + "Off: both cells disappear from the equipment block; items already in them stay where Path of Valheiman keeps them.");
        Part(harmony, "BowsBeforeHoesQuivers", "BowsBeforeHoes quiver equipment", Quivers.PatchEquipment,
            "BowsBeforeHoes quivers in Path of Valheiman's quiver cell. "
            + "Off: that cell takes only Path of Valheiman's own quivers.");
        Part(harmony, "HallsPins", "PoV Halls map icons", HallsPins.Patch,
            "Path of Valheiman's own artwork for Halls pins on SeneaL UI's map. "
            + "Off: those pins use SeneaL UI's pin icons.");
        Part(harmony, "CraftPanelWindows", "Runic Anvil and Book of the Halls windows", CraftPanelWindows.Patch,
            "Showing the Runic Anvil, Book of the Halls and Halls shop in SeneaL UI's craft column. "
            + "Off: those windows open behind SeneaL UI's crafting panel and cannot be used.");
        Part(harmony, "BallistaCount", "ballista count in the build panel", BallistaInfo.Patch,
            "The «Ballistas n/m» line in SeneaL UI's build panel. "
            + "Off: the line is not shown.");
        Part(harmony, "TooltipRows", "PoV rows in item tooltips", ItemFacts.Patch,
            "The Path of Valheiman section in item tooltips while Shift is held. "
            + "Off: tooltips show only what SeneaL UI itself lists.");
        Part(harmony, "PvpIcon", "PvP tab icon", PvpIcon.Patch,
            "The shield on the PvP tab while PvP is off. "
            + "Off: the tab keeps SeneaL UI's sword either way.");
        Part(harmony, "TestCommand", "test command pov_halls_gate", TestCommands.Patch,
            "The pov_halls_gate console command. "
            + "Off: the command does not exist.");
    }

    /// <summary>One config entry per part. A switched-off part is never patched at all; a
    /// part whose patch throws is left unpatched on its own and is named in its log line,
    /// while the parts that went in stay running.</summary>
    private void Part(Harmony harmony, string key, string name, Func<Harmony, string> patch, string what)
    {
        // The value is read once in Awake, so a change only counts on the next start.
        bool on = Config.Bind("Parts", key, true,
            what + " Applies the next time the game starts.").Value;
        if (!on)
        {
            Log.LogInfo(name + ": off (switched off in the config)");
            return;
        }

        string failed;
        // A part reports failure by returning a reason string; a throw counts the same, its
        // message used as the reason.
        try { failed = patch(harmony); }
        catch (System.Exception error) { failed = error.Message; }
        // A null return means the part is in, and that is logged as on.
        if (failed == null) Log.LogInfo(name + ": on");
        else Log.LogError(name + ": off (" + failed + ")");
    }

    /// <summary>Sets the fallback flag if body throws, so a once-broken part stays off.</summary>
    internal static void Guard(ref bool broken, string name, System.Action body)
    {
        // Once broken stays set, body never runs again this session, so one error is logged just
        // once.
        if (broken) return;
        try { body(); }
        catch (Exception error) { broken = true; Log.LogError(name + " turned off: " + error); }
    }
}

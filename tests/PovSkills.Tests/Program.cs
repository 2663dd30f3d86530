// The test program's own entry, for Isolated.Run: one start with a config of its own, its findings
// printed beside the log.
using System;
using System.Globalization;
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
    }

    /// <summary>An older Beyond: its plug-in loads, but it has no rift hud type.</summary>
    [BepInPlugin("brom8.beyond", "Beyond", "0.9.0")]
    internal class OldBeyond : BaseUnityPlugin
    {
    }
}

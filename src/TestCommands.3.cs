using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Test console commands, registered on the vanilla console when it initialises (the patch
    /// only adds). They reach a layout far faster than exploring a world does: a gate placed
    /// right in front of the player.
    /// </summary>
    internal static class TestCommands
    {
        /// <summary>
        /// InitTerminal can run more than once; the flag keeps the command from being registered
        /// twice.
        /// </summary>
        static bool _registered;

        internal static string Patch(Harmony harmony)
        {
            // Returns the missing member's name on failure, in the same manner as
            // StatsPage.Resolve.
            var init = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (init == null) return "Terminal.InitTerminal";
            harmony.Patch(init, postfix: new HarmonyMethod(typeof(TestCommands), nameof(Register)));
            return null;
        }

        static void Register()
        {
            if (_registered) return;
            _registered = true;
            new Terminal.ConsoleCommand(
                "pov_halls_gate",
                "- a Halls of Oaths gate 4 m in front of you, themed for this biome",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (!p) return;
                    // Placed 4 m along the player's facing and turned 180 degrees so the gate
                    // faces back toward the player.
                    HallsGate g = HallsGate.SpawnAt(
                        p.transform.position + p.transform.forward * 4f,
                        p.transform.eulerAngles.y + 180f);
                    // A null gate from SpawnAt is reported as no prefab rather than thrown.
                    args.Context.AddString(g
                        ? "gate placed: use it (E) for the Book of the Halls, Shift+E for the lobby"
                        : "PoV has no gate prefab yet");
                },
                isCheat: true);
        }
    }
}

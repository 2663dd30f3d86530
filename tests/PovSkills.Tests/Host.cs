// Plays the game and BepInEx for the tests: a small world, SeneaL UI and Path of Valheiman loaded,
// then the bridge through the loader, once per process. Isolated.Run starts another process for a
// start with a config of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using LanlaNia.Components;
using LanlaNia.Inv;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PovSkills.Tests
{
    internal static class Host
    {
        sealed class Lines : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.ToString());
        }

        internal static readonly List<string> Log = new List<string>();
        static bool _started;

        internal static string ConfigFile => Path.Combine(Paths.ConfigPath, "synedor.lanlania.povskills.cfg");

        /// <summary>The shared start: a fresh BepInEx folder, the world, the three plug-ins.</summary>
        internal static void Start()
        {
            if (_started) return;
            _started = true;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "povskills-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Load();
        }

        internal static void Load(params Type[] before)
        {
            BepInEx.Logging.Logger.Listeners.Add(new Lines());
            var world = new GameObject("_GameMain");
            world.AddComponent<InventoryGui>();
            world.AddComponent<StoreGui>();
            world.AddComponent<Minimap>();
            world.AddComponent<EnemyHud>();
            world.AddComponent<Hud>();
            new GameObject("Player").AddComponent<Player>();
            Chainloader.Load(typeof(LanlaNia.Plugin));
            Chainloader.Load(typeof(PassiveTree.Plugin));
            Chainloader.Load(typeof(VNEI.Plugin));
            Chainloader.Load(typeof(Hunter_Legacy.Plugin));
            Chainloader.Load(typeof(Worldhalla.WorldhallaPlugin));
            // A start may bring a Beyond of its own (another build of it) instead.
            if (!before.Any(t => System.Reflection.CustomAttributeExtensions.GetCustomAttribute<BepInPlugin>(t)?.GUID == "brom8.beyond")) LoadBeyond();
            foreach (Type t in before) Chainloader.Load(t);
            Chainloader.Load(typeof(LanlaNia.PovSkills.Plugin));
            new GameObject("_World").AddComponent<ObjectDB>();
            Engine.Frame();
        }

        /// <summary>Beyond's stand-in; apart, so that a start with another Beyond never loads its assembly.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void LoadBeyond() => Chainloader.Load(typeof(Beyond.Plugin.BeyondPlugin));

        /// <summary>SeneaL UI's inventory screen, opened fresh (every window of the bridge closed first).</summary>
        internal static Transform OpenInventory()
        {
            Pointer.Exit();
            InventoryGui.instance.Hide();
            Engine.Frames(2);
            InventoryGui.instance.Show(null);
            Engine.Frames(2);
            return GameObject.Find("SeneaL Inventory").transform;
        }

        /// <summary>Clicks an object and lets the frames after it run.</summary>
        internal static void Click(Transform at, int frames = 2)
        {
            Pointer.Click(at.gameObject);
            Engine.Frames(frames);
        }

        internal static bool Shown(Transform inventory, string dialog)
        {
            Transform d = inventory.Find("dialogs/" + dialog);
            return d && d.gameObject.activeInHierarchy;
        }

        /// <summary>Seconds of rest on an anchor, in 0.01 s frames, until SeneaL UI's tooltip shows.</summary>
        internal static float TooltipWait()
        {
            var anchor = Ui.TL(HudRoot.Root, "probe", 10f, 10f, 60f, 20f);
            Tooltip.Bind(anchor, () => Tips.Text(null, "Probe", "a tip"));
            Pointer.Enter(anchor.gameObject);
            float waited = 0f;
            while (waited < 1f && GameObject.Find("SeneaL Tooltip") == null)
            {
                Engine.Frame(0.01f);
                waited += 0.01f;
            }
            Pointer.Exit();
            UnityEngine.Object.Destroy(anchor.gameObject);
            Engine.Frame(0f);
            return waited;
        }
    }

    /// <summary>A start in a process of its own: the test program runs the named scenario there.</summary>
    internal static class Isolated
    {
        internal static string Run(string scenario)
        {
            string dir = Path.Combine(Path.GetTempPath(), "povskills-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var info = new ProcessStartInfo("dotnet", "exec \"" + typeof(Isolated).Assembly.Location + "\" " + scenario)
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process p = Process.Start(info);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}

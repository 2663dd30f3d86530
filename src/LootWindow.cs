using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// The loot filter: Path of Valheiman's window behind a SeneaL UI button
    /// beside Appearance; see LootPage. While the page is typing, the game's
    /// typing check reports true so a shortcut does not fire, and
    /// InventoryGui's Update is skipped while the page took an escape, so the
    /// inventory does not close at the same time.
    /// </summary>
    internal sealed class LootWindow : Window
    {
        internal static readonly LootWindow It = new LootWindow();
        /// <summary>
        /// The delegates are made once, so the per-frame patches do not create a new one on each
        /// call.
        /// </summary>
        private static readonly Action RetireIt = delegate { It.Retire(); };
        private static readonly Action Typing = delegate { _typing = LootPage.Typing; };
        private static readonly Action Escape = delegate
        {
            // Escape is only taken while the window is wanted and its dialog root still exists.
            if (!It.Want || It.Dlg == null || !It.Dlg.Root) return;
            if (!LootPage.Pressed(KeyCode.Escape)) return;
            // Set before Back runs, so InventoryGui's Update is skipped this frame even when only
            // the page stepped back.
            _escaped = true;
            // the page steps back first; otherwise the window closes
            if (!It.Back()) It.Want = false;
        };

        private LootPage _page;
        private static bool _typing;
        private static bool _escaped;

        private LootWindow()
        {
            Name = "Loot filter window";
            W = 760f;
            H = 780f;
            TipKey = "ui.lootfilter.title";
            TipWord = "Loot filter";
            Icon = "funnel";
            IconFallback = "list";
        }

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            // The typing getter is required and stops the part when missing. InventoryGui.Update
            // is optional: without it the part still goes on, but escape is not intercepted.
            MethodInfo any = Reflect.Getter(typeof(TypingPatches), "Any", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(
                any,
                postfix: new HarmonyMethod(typeof(LootWindow), "TypingPostfix")
            );
            MethodInfo update = Reflect.Method(typeof(InventoryGui), "Update", null, false);
            if (update != null)
            {
                harmony.Patch(
                    update,
                    prefix: new HarmonyMethod(typeof(LootWindow), "EscapePrefix")
                );
            }
            string missing = WindowGroup.Add(harmony, It);
            if (missing != null) return missing;
            TabTiles.AddLoot(harmony);
            return null;
        }

        protected override void Build() { _page = new LootPage(Dlg); }

        protected override void TickOpen(global::Player player) { _page.Tick(); }

        protected override void Hidden() { if (_page != null) _page.Closed(); }

        protected override void Forgot() { _page = null; }

        internal override bool Back() { return _page != null && _page.Back(); }

        private static void TypingPostfix(ref bool __result)
        {
            // This postfix only ever turns false into true. A result that is already true, or a
            // window that is broken, is left alone.
            if (__result || It.Broken) return;
            // Cleared before Guard, so a Typing body that throws leaves the result false.
            _typing = false;
            Plugin.Guard(ref It.Broken, It.Name, Typing, RetireIt);
            if (_typing) __result = true;
        }

        private static bool EscapePrefix()
        {
            if (It.Broken) return true;
            // Cleared each frame, so a skip never carries over into the next frame.
            _escaped = false;
            Plugin.Guard(ref It.Broken, It.Name, Escape, RetireIt);
            // Returning false skips InventoryGui.Update for this frame only.
            return !_escaped;
        }
    }
}

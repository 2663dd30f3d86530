/*
 * Defines three windows built on shared window and panel classes. StatsWindow wraps an existing
 * panel type named by a string, creating it through CtorTypes and CtorArgs. It hides that panel
 * and draws its own StatsPage on the dialog instead. Its Patch also registers SkillsWindow and the
 * stats tab tile, so they are added only when the stats window resolves. LootWindow hooks
 * InventoryGui.Update so that Escape first steps back inside the loot page and closes the window
 * only when there is nothing left to step back from.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    internal sealed class StatsWindow : PanelWindow
    {
        /// <summary>
        /// The single instance that Patch, the tab tiles and the static delegates all use.
        /// </summary>
        internal static readonly StatsWindow It = new();
        StatsPage _page;

        StatsWindow()
        {
            Name = "Stats window";
            Type = "PassiveTree.UI.CharacterSheet";

            W = 900f; H = 840f;
            TipKey = "charsheet.tab.stats"; TipWord = "Stats";
            Icon = "chart-bar"; IconFallback = "list";
            TabIcon = "rows";
            CtorTypes = new[] { typeof(InventoryGui), typeof(RectTransform), typeof(TMP_FontAsset) };
            // The arguments must match CtorTypes in order. The host transform is passed and the
            // font is null.
            CtorArgs = host => new object[] { InventoryGui.instance, host, null };
        }

        internal static string Patch(Harmony harmony)
        {
            // WindowGroup.Add runs only if Resolve returned no error. Either error stops the
            // skills window and the tile from being added.
            var e = It.Resolve() ?? WindowGroup.Add(harmony, It);
            if (e != null) return e;
            WindowGroup.Add(harmony, SkillsWindow.It);
            TabTiles.AddStats(harmony);
            return null;
        }

        protected override void More(Type type) => StatsPage.Resolve(type);

        protected override void Furnish()
        {
            // An invisible, non-interactive CanvasGroup hides the wrapped panel's content while
            // its host stays in place.
            var hidden = Host.gameObject.AddComponent<CanvasGroup>();
            hidden.alpha = 0f; hidden.blocksRaycasts = hidden.interactable = false;
            Host.sizeDelta = new Vector2(600f, 700f);
            _page = new StatsPage(Ui.TL(Dlg.Panel.transform, "page", 28f, Dlg.ContentTop, Dlg.InnerW, Dlg.ContentH), Board);
        }

        protected override void Drawn() => _page.Tick();

        protected override void Forgot()
        {
            // base.Forgot runs before the page reference is dropped.
            base.Forgot();
            _page = null;
        }
    }

    internal sealed class SkillsWindow : Window
    {
        internal static readonly SkillsWindow It = new();
        SkillsPage _page;
        float _footH;

        SkillsWindow()
        {
            Name = "Skills window"; W = 900f; H = 720f;
            TipWord = "Skills";
        }

        internal override bool Badge => false;
        protected override string RawWord => Loc.Skills;

        protected override void Build()
        {
            MakeStrip();
            _page = new SkillsPage(Dlg);
        }

        protected override void TickOpen(Player player)
        {
            _page.Tick();
            var tall = Dlg.Panel.sizeDelta.y;
            // Changes under half a unit are ignored. For example, 720 to 720.3 does not relayout
            // the footer tabs.
            if (Mathf.Abs(tall - _footH) < .5f) return;
            _footH = tall;
            WindowGroup.FootTabs(Tabs, tall);
        }

        protected override void Forgot()
        {
            _page = null;
            // A zero height makes the next open lay out the footer tabs again.
            _footH = 0f;
        }
    }

    internal sealed class LootWindow : Window
    {
        internal static readonly LootWindow It = new();
        LootPage _page;
        static bool _escaped;

        LootWindow()
        {
            Name = "Loot filter window"; W = 760f; H = 780f;
            TipKey = "ui.lootfilter.title"; TipWord = "Loot filter";
            Icon = "funnel"; IconFallback = "list";
        }

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            // The required TypingPatches.Any getter must exist; otherwise nothing is patched.
            Reflect.Getter(typeof(TypingPatches), "Any", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            // Update is optional. Without it, Escape is not intercepted, but the window is still
            // added.
            var m = Reflect.Method(typeof(InventoryGui), "Update", null, false);
            if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(LootWindow), nameof(EscapePrefix)));
            var e = WindowGroup.Add(harmony, It);
            if (e != null) return e;
            TabTiles.AddLoot(harmony);
            return null;
        }

        protected override void Build() => _page = new LootPage(Dlg);
        protected override void TickOpen(Player player) => _page.Tick();
        protected override void Hidden() => _page?.Closed();
        protected override void Forgot() => _page = null;

        /// <summary>
        /// True when the page consumed the step back.
        /// </summary>
        internal override bool Back() => _page != null && _page.Back();
        internal override bool Typing => LootPage.Typing;
        internal override bool CanType => true;

        static bool EscapePrefix()
        {
            if (It.Broken) return true;
            _escaped = false;
            Plugin.Guard(ref It.Broken, It.Name, Escape, RetireIt);
            // Returning false skips InventoryGui.Update for that frame, once Escape has been
            // handled here.
            return !_escaped;
        }
        static readonly Action RetireIt = () => It.Retire();

        static readonly Action Escape = () =>
        {
            // Acts only while the window is wanted, its dialog exists and Escape was pressed this
            // frame.
            if (!It.Want || It.Dlg == null || !It.Dlg.Root || !Kit.Pressed(KeyCode.Escape)) return;
            _escaped = true;
            // The first Escape goes to the page's Back. Once Back returns false, Want is cleared
            // and the window closes.
            if (!It.Back()) It.Want = false;
        };
    }
}

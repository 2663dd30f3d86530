/*
 * Registers the character sheet window. Patch resolves the sheet type named in Type, adds the
 * window to the window group, then adds the Skills window and the stats tab tile. Furnish hides
 * the host that the sheet is built into and lays StatsPage over the dialog, fed from Board. Drawn
 * ticks the page on each draw.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// The character sheet window: Path of Valheiman's own sheet with its tabs,
    /// behind a SeneaL UI button beside Appearance; see StatsPage.
    /// </summary>
    internal sealed class StatsWindow : PanelWindow
    {
        internal static readonly StatsWindow It = new StatsWindow();
        private StatsPage _page;

        private StatsWindow()
        {
            Name = "Stats window";
            Type = "PassiveTree.UI.CharacterSheet";
            W = 900f;
            H = 840f;
            TipKey = "charsheet.tab.stats";
            TipWord = "Stats";
            Icon = "chart-bar";
            IconFallback = "list";
            TabIcon = "rows";
            CtorTypes = new Type[] { typeof(InventoryGui), typeof(RectTransform), typeof(TMP_FontAsset) };
            CtorArgs = delegate(RectTransform host)
            {
                return new object[] { InventoryGui.instance, host, null };
            };
        }

        internal static string Patch(Harmony harmony)
        {
            // Add runs only when Resolve returned null. The result of adding the Skills window
            // below is not checked.
            string missing = It.Resolve() ?? WindowGroup.Add(harmony, It);
            if (missing != null) return missing;
            WindowGroup.Add(harmony, SkillsWindow.It);
            TabTiles.AddStats(harmony);
            return null;
        }

        protected override void More(Type type) { StatsPage.Resolve(type); }

        protected override void Furnish()
        {
            // The host stays in the hierarchy but is invisible and takes no pointer input, so only
            // StatsPage is seen and clicked.
            CanvasGroup group = Host.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = group.interactable = false;
            Host.sizeDelta = new Vector2(600f, 700f);
            _page = new StatsPage(Ui.TL(Dlg.Panel, "page", 28f, Dlg.ContentTop, Dlg.InnerW, Dlg.ContentH), Board);
        }

        protected override void Drawn() { _page.Tick(); }

        protected override void Forgot()
        {
            // The base cleanup runs first, then the page is dropped.
            base.Forgot();
            _page = null;
        }
    }
}

using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// The Skills window: Path of Valheiman's gem board behind a SeneaL UI button
    /// beside Appearance in inventory order; see SkillsPage.
    /// </summary>
    internal sealed class SkillsWindow : Window
    {
        internal static readonly SkillsWindow It = new SkillsWindow();
        private SkillsPage _page;
        private float _footH;

        private SkillsWindow()
        {
            Name = "Skills window";
            W = 900f;
            H = 720f;
            TipWord = "Skills";
        }

        internal override bool Badge { get { return false; } }
        protected override string RawWord { get { return Loc.Skills; } }

        protected override void Build()
        {
            MakeStrip();
            _page = new SkillsPage(Dlg);
        }

        protected override void TickOpen(global::Player player)
        {
            _page.Tick();
            // the tabs follow the dialog's height whenever it changes
            float h = Dlg.Panel.sizeDelta.y;
            // Changes under half a pixel are ignored, so the tabs are not laid out again on every
            // frame.
            if (Mathf.Abs(h - _footH) < 0.5f) return;
            _footH = h;
            WindowGroup.FootTabs(Tabs, h);
        }

        protected override void Forgot()
        {
            _page = null;
            // Reset to zero so the first tick after a rebuild always lays out the tabs again.
            _footH = 0f;
        }
    }
}

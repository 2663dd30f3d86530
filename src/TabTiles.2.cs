using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // Character tab tiles for PoV.
    //   Tab 1, Skills: opens the stats window or the skills window. While PoV's skills are off it shows the stats
    //   window's word and icon.
    //   Tab 4, PvP: its icon follows the game's PvP toggle, lit while on and a disk icon while off.
    //   The loot filter tile opens the loot window, falling back to PoV's own while that window is broken.
    // Each undo puts the game's own icon and word back on the tab.
    internal static class TabTiles
    {
        private const int SkillsTab = 1;
        private const int PvpTab    = 4;

        /// <summary>
        /// Only hooks asked for icons fetch this; a loot-only setup never reads the tab icons.
        /// </summary>
        private static AccessTools.FieldRef<TabsView, List<Image>> Icons;
        private static AccessTools.FieldRef<TabsView, List<TextMeshProUGUI>> Words;

        private static bool _hooked;       // TabsView.Tick, shared by all three
        private static bool _stats;
        private static bool _loot;
        private static bool _pvp;
        private static bool _statsBroken;
        private static bool _lootBroken;
        private static bool _pvpBroken;
        private static TabsView _view;
        private static Sprite _pvpOn;
        private static Sprite _pvpOff;

        private static Sprite _statsIcon;
        private static Sprite _skillsIcon;

        // The loot filter tile whose callbacks have already been replaced.
        private static CharacterTab _lootTile;

        private static readonly Action StatsStep = () =>
        {
            // The stats word and icon show only while PoV's skills are off and the stats window
            // works; otherwise the Skills word and icon.
            bool on = SkillsOff && !StatsWindow.It.Broken;

            string head = on ? StatsWindow.It.Word : Loc.TabSkills;
            var words = Words(_view);
            // Index 1 is the Skills tab. The text is written only when it differs, so the label is
            // not rewritten every tick.
            if (words.Count > SkillsTab && words[SkillsTab] && words[SkillsTab].text != head)
                words[SkillsTab].text = head;

            var icons = Icons(_view);
            if (icons.Count <= SkillsTab || !icons[SkillsTab]) return;

            // On the first pass the tab still holds the game's sprite, so it is kept for undo
            // before anything is swapped. If no disk icon loads, nothing is swapped and the next
            // tick reads both again.
            if (_statsIcon == null)
            {
                _skillsIcon = icons[SkillsTab].sprite;
                _statsIcon = Phosphor.Get(Phosphor.Has(StatsWindow.It.Icon)
                    ? StatsWindow.It.Icon : StatsWindow.It.IconFallback);
                if (_statsIcon == null) return;
            }
            Sprite want = on ? _statsIcon : _skillsIcon;
            if (want != null && icons[SkillsTab].sprite != want) icons[SkillsTab].sprite = want;
        };

        private static readonly Action StatsUndo = () =>
        {
            var words = Words(_view);
            if (words != null && words.Count > SkillsTab && words[SkillsTab]) words[SkillsTab].text = Loc.TabSkills;
            var icons = Icons(_view);
            if (_skillsIcon != null && icons != null && icons.Count > SkillsTab && icons[SkillsTab])
                icons[SkillsTab].sprite = _skillsIcon;
        };

        // The PvP tile shows the game's own icon while PvP is on and a disk icon while it is off.
        private static readonly Action PvpStep = () =>
        {
            var im = InventoryGui.instance;
            var icons = Icons(_view);
            if (!im || !im.m_pvp || icons.Count <= PvpTab || !icons[PvpTab]) return;
            Image tile = icons[PvpTab];

            if (_pvpOff == null)
            {
                // Taken from the tile before the first swap, so it holds the game's lit icon that
                // PvpUndo puts back.
                _pvpOn = tile.sprite;
                _pvpOff = Phosphor.Get(Phosphor.Has("shield-check") ? "shield-check" : "shield");
                if (_pvpOff == null) return;   // disk icons are off or unreadable: leave the vanilla icon as it is
            }
            Sprite want = im.m_pvp.isOn ? _pvpOn : _pvpOff;
            if (tile.sprite != want) tile.sprite = want;
        };

        private static readonly Action PvpUndo = () =>
        {
            var icons = Icons(_view);
            if (_pvpOn && icons != null && icons.Count > PvpTab && icons[PvpTab])
                icons[PvpTab].sprite = _pvpOn;
        };

        private static bool OnTabPrefix(int __0)
        {
            // __0 is the tab index. Returning true lets the game's OnTab run; false replaces it.
            if (__0 != SkillsTab) return true;
            // A broken stats window or a tripped stats step falls back to the game's handling.
            if (StatsWindow.It.Broken || _statsBroken) return true;

            Window win = SkillsOff ? StatsWindow.It : SkillsWindow.It;
            // With no skills window of our own, the game's own tab handling runs.
            if (win == SkillsWindow.It && !WindowGroup.OwnSkills) return true;

            Click.Play();
            WindowGroup.Toggle(win);
            return false;
        }

        private static void TickPostfix(TabsView __instance, bool open)
        {
            // Stored before any step runs, so steps and undos act on the view that ticked last.
            _view = __instance;
            // The loot tile is checked even while the tabs are closed; the stats and PvP tiles
            // only while they are open.
            if (_loot) Plugin.Guard(ref _lootBroken, "Loot filter tile", LootStep);
            if (!open) return;

            if (_stats) Plugin.Guard(ref _statsBroken, "Stats tab", StatsStep, StatsUndo);
            if (_pvp)   Plugin.Guard(ref _pvpBroken, "PvP tab icon", PvpStep, PvpUndo);
        }

        // Takes over the loot filter tile's callbacks once per tile, keeping PoV's own as the fallback.
        private static readonly Action LootStep = () =>
        {
            CharacterTab tile = CharacterTabs.Get("talmeVik.valheim.ui.pov", "lootfilter");
            // A tile already wrapped is skipped; a new tile instance is wrapped again.
            if (tile == null || tile == _lootTile) return;
            _lootTile = tile;
            // PoV's callbacks are read before they are replaced, so the fallback calls PoV's own
            // and not the wrapper.
            Action povOpen = tile.Open;
            Func<bool> povOn = tile.Active;
            var loot = LootWindow.It;
            tile.Open = () =>
            {
                if (loot.Broken) { povOpen?.Invoke(); return; }
                WindowGroup.Toggle(loot);
            };
            // While the loot window is broken, the tile is lit as PoV says, or stays off when PoV
            // gave no Active.
            tile.Active = () => loot.Broken ? povOn != null && povOn() : loot.Want;
        };

        internal static string PatchPvp(Harmony harmony)
        {
            string miss = Hook(harmony, icons: true);
            _pvp = miss == null;
            return miss;
        }

        // The shared setup: the icon accessor and the one Tick postfix.
        private static string Hook(Harmony harmony, bool icons)
        {
            Reflect.Begin();
            MethodInfo tick = Reflect.Method(typeof(TabsView), "Tick", new[] { typeof(bool), typeof(bool), typeof(float) });
            if (icons) Icons = Reflect.Field<TabsView, List<Image>>("_tabIcons");
            if (Reflect.Missing != null) return Reflect.Missing;

            // _hooked is set only after Patch succeeds: a later caller never patches Tick twice,
            // and a failed patch is tried again by the next caller.
            try { if (!_hooked) harmony.Patch(tick, postfix: new HarmonyMethod(typeof(TabTiles), nameof(TickPostfix))); }
            catch (Exception e) { return "TabsView.Tick: " + e.Message; }
            _hooked = true;
            return null;
        }

        internal static void AddStats(Harmony harmony)
        {
            // Words and OnTab are looked up only once Tick is hooked. Any failure leaves _stats
            // false, so StatsStep never runs even if Tick's postfix is on.
            string miss = Hook(harmony, true);
            if (miss == null)
            {
                Reflect.Begin();
                Words = Reflect.Field<TabsView, List<TextMeshProUGUI>>("_tabTexts");
                MethodInfo onTab = Reflect.Method(typeof(TabsView), "OnTab", new[] { typeof(int) });
                miss = Reflect.Missing;
                if (miss == null)
                    try { harmony.Patch(onTab, prefix: new HarmonyMethod(typeof(TabTiles), nameof(OnTabPrefix))); }
                    catch (Exception e) { miss = "TabsView.OnTab: " + e.Message; }
            }
            _stats = miss == null;
            if (!_stats) Plugin.Log.LogWarning("Stats tab: " + miss + " is missing; the Skills tile stays TalmeVik UI's own");
        }

        private static bool SkillsOff => Pov.On && Pov.SkillsFrozen;

        internal static void AddLoot(Harmony harmony)
        {
            // No icon accessor here; the loot step never touches the tab icons.
            string miss = Hook(harmony, false);

            _loot = miss == null;
            if (!_loot) Plugin.Log.LogWarning("Loot filter tile: " + miss + " is missing; the tile opens Path of Valheiman's own window");
        }
    }
}

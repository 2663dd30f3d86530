/*
 * Hooks the inventory tab row and the tooltip timer at startup, keeping each feature alive only if
 * its own reflection and patching succeed. `AddStats`, `AddLoot` and `PatchPvp` all go through
 * `Hook`, which patches `TabsView.Tick` once and binds the icon list. `TickPostfix` then records
 * the current view and runs each enabled tile step under `Plugin.Guard`, passing undo actions for
 * the two tiles that change art. `TooltipDelay` binds the tooltip's static timer and clamps it
 * before every tooltip tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Click = LanlaNia.Core.Click;
using Loc = LanlaNia.Core.Loc;
using Phosphor = LanlaNia.Theme.Phosphor;

namespace LanlaNia.PovSkills {
  /// <summary>
  /// The inventory's tab row under PoV. Three tiles ride on it: the Skills tile opens
  /// TalmeVik UI's stats window while PoV freezes skills (its skills window otherwise); the
  /// loot filter tile opens TalmeVik UI's loot window; the PvP tile's icon follows the game's
  /// pvp toggle. Each piece is patched on its own, so one missing hook leaves the others working.
  /// </summary>
  internal static class TabTiles {
    /// <summary>
    /// Indexes into both the tab text list and the tab icon list; every step checks the list count
    /// before using them.
    /// </summary>
    const int SkillsTab = 1;
    const int PvpTab = 4;

    /// <summary>
    /// Returns the missing piece's description, or null once the tick hook and icon list are in
    /// place; null enables the PvP step.
    /// </summary>
    internal static string PatchPvp(Harmony harmony) {
      string miss = Hook(harmony, true);
      _pvp = miss == null;
      return miss;
    }

    /// <summary>
    /// The label list and the `OnTab` prefix are only sought after `Hook` succeeds, so a missing
    /// tick hook disables the whole stats swap.
    /// </summary>
    internal static void AddStats(Harmony harmony) {
      string miss = Hook(harmony, true);
      if (miss == null) {
        Reflect.Begin();
        Words = Reflect.Field<TabsView, List<TextMeshProUGUI>>("_tabTexts", true);
        MethodInfo onTab = Reflect.Method(typeof(TabsView), "OnTab", new Type[] { typeof(int) }, true);
        miss = Reflect.Missing;
        // `Reflect.Missing` collects every failed lookup since `Begin`, so one check covers both
        // the field and the method.
        if (miss == null) try {
          harmony.Patch(onTab, prefix: new HarmonyMethod(typeof(TabTiles), nameof(OnTabPrefix)));
        } catch (Exception e) { miss = "TabsView.OnTab: " + e.Message; }
      }
      _stats = miss == null;
      if (!_stats) Plugin.Log.LogWarning("Stats tab: " + miss + " is missing; the Skills tile stays TalmeVik UI's own");
    }

    internal static void AddLoot(Harmony harmony) {
      string miss = Hook(harmony, false);
      _loot = miss == null;
      if (!_loot) Plugin.Log.LogWarning("Loot filter tile: " + miss
        + " is missing; the tile opens Path of Valheiman's own window");
    }

    /// <summary>
    /// True only when PoV is on and reports skills frozen; both the tab click and the tile art
    /// follow this one flag.
    /// </summary>
    static bool SkillsOff { get { return Mods.Pov.On && Mods.Pov.SkillsFrozen; } }

    // The skills tile opens the stats window while PoV freezes skills, the skills window otherwise.
    static bool OnTabPrefix(int __0) {
      // Any tab other than Skills, or a broken stats window or stats step, returns true so the
      // original `OnTab` runs.
      if (__0 != SkillsTab || StatsWindow.It.Broken || _statsBroken) return true;
      // Example: PoV on with skills frozen picks the stats window; otherwise the skills window,
      // which is only handled here when the window group owns skills.
      var win = SkillsOff ? (Window)StatsWindow.It : SkillsWindow.It;
      // When TalmeVik UI doesn't own the skills window, the tab's own handling goes on.
      if (win == SkillsWindow.It && !WindowGroup.OwnSkills) return true;
      Click.Play();
      WindowGroup.Toggle(win);
      // Returning false skips the original `OnTab`, so the tab's own skills handling does not also
      // run.
      return false;
    }

    /// <summary>
    /// Each feature has an enabled flag set at patch time and a broken flag that `Plugin.Guard`
    /// receives by reference.
    /// </summary>
    static bool _stats, _loot, _pvp, _statsBroken, _lootBroken, _pvpBroken;
    static AccessTools.FieldRef<TabsView, List<Image>> Icons;
    static AccessTools.FieldRef<TabsView, List<TextMeshProUGUI>> Words;
    static TabsView _view;

    // Runs after each tick of the tab row; the loot tile is kept up even while the row is closed.
    static void TickPostfix(TabsView __instance, bool open) {
      // `_view` is read by every step and undo, so it must be set before any of them run.
      _view = __instance;
      if (_loot) Plugin.Guard(ref _lootBroken, "Loot filter tile", LootStep);
      if (!open) return;
      if (_stats) Plugin.Guard(ref _statsBroken, "Stats tab", StatsStep, StatsUndo);
      if (_pvp) Plugin.Guard(ref _pvpBroken, "PvP tab icon", PvpStep, PvpUndo);
    }

    // The PvP tile keeps its own art while pvp is on and shows a shield while it is off.
    static Sprite _pvpOn, _pvpOff;
    static readonly System.Action PvpStep = () => {
      var gui = InventoryGui.instance;
      var icons = Icons(_view);
      // The original sprite can only be captured after the game's pvp toggle and the icon exist.
      if (!gui || !gui.m_pvp || icons.Count <= PvpTab || !icons[PvpTab]) return;
      var img = icons[PvpTab];
      if (!_pvpOff) {
        _pvpOn = img.sprite;                                 // the tile's own art, kept for the undo
        _pvpOff = Phosphor.Get(Phosphor.Has("shield-check") ? "shield-check" : "shield");
        if (!_pvpOff) return;                                // no art, the tile keeps its own icon
      }
      var want = gui.m_pvp.isOn ? _pvpOn : _pvpOff;
      // The sprite is written only when it differs, so repeated ticks do not reassign it.
      if (img.sprite != want) img.sprite = want;
    };
    /// <summary>
    /// Restores the captured art if it was ever learned and the icon is still there.
    /// </summary>
    static readonly System.Action PvpUndo = () => {
      var icons = Icons(_view);
      if (_pvpOn && icons != null && icons.Count > PvpTab && icons[PvpTab])
        icons[PvpTab].sprite = _pvpOn;
    };

    static Sprite _statsIcon, _skillsIcon;
    static readonly System.Action StatsStep = () => {
      // A broken stats window keeps the Skills label and icon even while skills are frozen.
      var swap = SkillsOff && !StatsWindow.It.Broken;
      var text = swap ? StatsWindow.It.Word : Loc.TabSkills;
      var words = Words(_view);
      if (words.Count > SkillsTab && words[SkillsTab] && words[SkillsTab].text != text) words[SkillsTab].text = text;
      var icons = Icons(_view);
      if (icons.Count <= SkillsTab || !icons[SkillsTab]) return;
      if (!_statsIcon) {                   // learned once, from the tile's own art
        _skillsIcon = icons[SkillsTab].sprite;
        _statsIcon = Phosphor.Get(Phosphor.Has(StatsWindow.It.Icon) ? StatsWindow.It.Icon : StatsWindow.It.IconFallback);
        if (!_statsIcon) return;           // no art, the tile keeps the skills icon
      }
      var want = swap ? _statsIcon : _skillsIcon;
      // `want` can be null if the tile's own sprite was null when learned; then nothing is
      // written.
      if (want && icons[SkillsTab].sprite != want) icons[SkillsTab].sprite = want;
    };
    /// <summary>
    /// Puts back the skills label and, if captured, the skills icon.
    /// </summary>
    static readonly System.Action StatsUndo = () => {
      var words = Words(_view);
      if (words != null && words.Count > SkillsTab && words[SkillsTab]) words[SkillsTab].text = Loc.TabSkills;
      var icons = Icons(_view);
      if (_skillsIcon && icons != null && icons.Count > SkillsTab && icons[SkillsTab]) icons[SkillsTab].sprite = _skillsIcon;
    };

    // The loot filter tile is rewired once per tile instance: it toggles the loot window and
    // falls back to the tile's own action while that window is broken.
    static CharacterTab _lootTile;
    static readonly System.Action LootStep = () => {
      var tile = CharacterTabs.Get("talmeVik.valheim.ui.pov", "lootfilter");
      // Comparing with the last rewired tile means a new tile instance is rewired again while the
      // same one is left alone.
      if (tile == null || tile == _lootTile) return;
      _lootTile = tile;
      // The tile's original delegates are captured before being replaced so the fallback can call
      // them.
      var povOpen = tile.Open;
      var povOn = tile.Active;
      var loot = LootWindow.It;
      tile.Open = () => { if (loot.Broken) { if (povOpen != null) povOpen(); } else WindowGroup.Toggle(loot); };
      // While the loot window is broken, activity comes from the original delegate, and a null
      // delegate counts as inactive.
      tile.Active = () => loot.Broken ? (povOn != null && povOn()) : loot.Want;
    };

    // TabsView.Tick is patched once for all tiles.
    static bool _hooked;
    // icons also binds the tab icon list, which the Stats and PvP tiles swap art in.
    static string Hook(Harmony harmony, bool icons) {
      Reflect.Begin();
      // A failed lookup is recorded in `Reflect.Missing` rather than thrown, so the method still
      // reaches the check below.
      MethodInfo tick = Reflect.Method(typeof(TabsView), "Tick", new Type[] { typeof(bool), typeof(bool), typeof(float) }, true);
      if (icons) Icons = Reflect.Field<TabsView, List<Image>>("_tabIcons", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      try {
        // Later callers reuse the patch made by the first successful call, so `TickPostfix` is
        // attached only once.
        if (!_hooked) harmony.Patch(tick, postfix: new HarmonyMethod(typeof(TabTiles), nameof(TickPostfix)));
      } catch (Exception e) { return "TabsView.Tick: " + e.Message; }
      _hooked = true;
      return null;
    }
  }

  /// <summary>
  /// Tooltips / ShowDelay. Before each tooltip tick the timer is held back so the tooltip
  /// shows after the configured delay instead of TalmeVik UI's built-in 0.12s.
  /// </summary>
  internal static class TooltipDelay {
    const float Talmevik = 0.12f;
    internal static BepInEx.Configuration.ConfigEntry<float> Delay;
    static AccessTools.FieldRef<float> _timer;
    static bool _broken;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      // Binds the static float field `_timer` on `Tooltip`; a failed lookup returns its
      // description.
      _timer = Reflect.Static<float>(typeof(Tooltip), "_timer", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      if (Delay == null) return "the Tooltips / ShowDelay setting";
      return TooltipHost.BeforeTick(harmony, Step);
    }

    static bool Step() {
      Plugin.Guard(ref _broken, "tooltip delay", () => {
        // Example: Delay 0.5 gives offset 0.12 − 0.5 = −0.38, so a timer at −1 is raised to −0.38;
        // Delay 0.12 gives offset 0.
        var offset = Talmevik - Delay.Value;
        if (_timer() < offset) _timer() = offset;
      });
      return false;
    }
  }
}

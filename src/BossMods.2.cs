/*
 * Runs as a postfix on each enemy hud update. It reads the boss bar's cards by reflection, and for
 * every visible card whose boss has a hud entry it takes that hud's modifier row and gives the row
 * a CanvasGroup at the card's alpha. It then scales and places the row under the card's track. The
 * two CanvasGroup lists are swapped at the end of each pass, so rows placed last time but not this
 * time can be found and hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

#pragma warning disable IDE0019

namespace LanlaNia.PovSkills {
  // Puts the boss level and rarity modifier rows of the game's enemy hud under the
  // matching card of the boss bar, fading with it.
  internal static class BossMods {

    private static AccessTools.FieldRef<LanlaNia.Hud.BossBarView> _view;
    private static FieldInfo _cards;
    private static FieldInfo _who;
    private static FieldInfo _track;
    private static FieldInfo _group;
    private static FieldInfo _huds;
    private static FieldInfo _name;
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills four corners in the order bottom left, top
    /// left, top right, bottom right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static List<CanvasGroup> _now = new List<CanvasGroup>();
    private static List<CanvasGroup> _prev = new List<CanvasGroup>();
    private static bool _broken;
    /// <summary>
    /// Handed to Guard with Place; it lets every row from both lists fade with its parent groups
    /// again.
    /// </summary>
    private static readonly Action LetGo = () => {
      foreach (var row in _prev) { if (row) row.ignoreParentGroups = false; }
      foreach (var row in _now) { if (row) row.ignoreParentGroups = false; }
    };

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      Type card = Reflect.Inner(typeof(LanlaNia.Hud.BossBarView), "Card", true);
      Type data = Reflect.Inner(typeof(EnemyHud), "HudData", true);
      // Returns the missing lookup's description before any handle is stored; a null result means
      // the postfix was attached.
      if (Reflect.Missing != null) return Reflect.Missing;
      _view = Reflect.Static<LanlaNia.Hud.BossBarView>(typeof(LanlaNia.Hud.HudRoot), "_bosses", true);
      _cards = Reflect.Info(typeof(LanlaNia.Hud.BossBarView), "_cards", true);
      _who = Reflect.Info(card, "Who", true);
      _track = Reflect.Info(card, "Track", true);
      _group = Reflect.Info(card, "Group", true);
      _huds = Reflect.Info(typeof(EnemyHud), "m_huds", true);
      _name = Reflect.Info(data, "m_name", true);
      MethodInfo method = Reflect.Method(typeof(EnemyHud), "UpdateHuds", null, true);
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(method,
        postfix: new HarmonyMethod(typeof(BossMods), "After") { priority = Priority.Last });
      return null;
    }

    private static void After(EnemyHud __instance) {
      Plugin.Guard(ref _broken, "boss modifiers", () => Place(__instance), LetGo);
    }

    // Rows of bosses no longer on the bar are hidden.
    private static void Place(EnemyHud eh) {
      _now.Clear();
      var view = _view.Invoke();
      var huds = _huds.GetValue(eh) as IDictionary;
      if (view != null && view.Shown && huds != null) {
        foreach (object card in (Array)_cards.GetValue(view)) {
          var boss = _who.GetValue(card) as Character;
          var group = _group.GetValue(card) as CanvasGroup;
          var track = _track.GetValue(card) as RectTransform;
          // A card at zero alpha is skipped, so its row stays out of _now and is zeroed after the
          // loop.
          if (!boss || !group || !track || group.alpha <= 0f || !huds.Contains(boss)) continue;
          var label = _name.GetValue(huds[boss]) as Component;
          Transform parent = label ? label.transform.parent : null;
          RectTransform row = parent
            ? parent.Find("PT_RarityModifiers") as RectTransform : null;
          // The rarity row is used when it exists and is active; otherwise the boss level
          // content's row is tried.
          if (!row || !row.gameObject.activeSelf) {
            if (parent) row = parent.Find("CreatureManager_BossLevelContent/CreatureManager_PovModifiers") as RectTransform;
          }
          if (!row || !row.gameObject.activeSelf) continue;
          CanvasGroup fade = row.GetComponent<CanvasGroup>() ?? row.gameObject.AddComponent<CanvasGroup>();
          // Once parent groups are ignored, only this alpha decides the row's visibility, so it
          // copies the card's fade.
          fade.ignoreParentGroups = true;
          fade.blocksRaycasts = false;
          fade.alpha = group.alpha;
          _now.Add(fade);
          Put(row, track);
        }
      }
      // These rows ignore their parents' groups, so zeroing their own alpha is what hides them.
      foreach (var row in _prev) { if (row && !_now.Contains(row)) row.alpha = 0f; }
      // The old list becomes next pass's _now, which is cleared at the start of Place.
      List<CanvasGroup> spent = _prev; _prev = _now; _now = spent;
    }

    // Scales the row like the track and moves the top right of its visible text
    // just under the track's bottom right corner.
    private static void Put(RectTransform row, RectTransform track) {
      // Scale is set before the corners are read, so they reflect it; for example a track at lossy
      // x 0.5 under a parent at 0.25 gives a local scale of 2.
      float scale = track.lossyScale.x / row.parent.lossyScale.x;
      row.localScale = new Vector3(scale, scale, 1f);
      Vector2 top = new Vector2(float.MinValue, float.MinValue);
      foreach (RectTransform text in row) {
        var graphic = text.GetComponent<UnityEngine.UI.Graphic>();
        if (!text.gameObject.activeSelf || !graphic || !graphic.enabled) continue;
        text.GetWorldCorners(Corners);
        // The componentwise max of each text's bottom left and top right corners keeps the
        // right-most x and highest y across all visible texts.
        top = Vector2.Max(top, Vector2.Max(Corners[0], Corners[2]));
      }
      // With no visible graphic child the row is left where it is.
      if (top.x == float.MinValue) return;
      track.GetWorldCorners(Corners);
      // For example, with top at (120, 50), a track bottom right at (200, 30) and track lossy y 1,
      // the row moves by (80, -22), putting its top right at (200, 28).
      row.position += new Vector3(Corners[3].x - top.x, Corners[3].y - 2f * track.lossyScale.y - top.y, 0f);
    }
  }
}

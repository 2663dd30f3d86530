/*
 * Moves each boss's modifier row out of the native enemy bar so that it sits just under that
 * boss's bar in the window view, and makes it fade with that bar. A postfix on EnemyHud.UpdateHuds
 * walks the window's cards and finds each card's HUD entry by its Character. It then picks the
 * modifier row, binds a CanvasGroup to the card's alpha and places the row under the card's track.
 * When the row-root lookup exists, a prefix on the same method first returns every row moved
 * earlier to its native local position and scale. Groups bound on the last pass but not on this
 * one are faded to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

// PassiveTree's boss modifier block sits inside the native bar and collides with
// the window bars. Each frame the boss bars are laid out, this moves that block
// under its own bar, inside the overlay.
internal static class BossMods {
    /// <summary>
    /// _view reads HudRoot's static _bosses. Place stops early when that value is null or not Shown
    /// and nothing is left over from the last pass.
    /// </summary>
    private static AccessTools.FieldRef<BossBarView> _view;
    private static FieldInfo _cards, _who, _track, _group;
    private static FieldInfo _huds, _name, _gui;
    private static Func<GameObject, RectTransform> _rowRoot;
    private static bool _broken;

    /// <summary>
    /// Returns null on success, or the Reflect.Missing text naming what was not found. The first
    /// check returns before any field is cached, and the second returns before anything is patched.
    /// </summary>
    internal static string Patch(Harmony harmony) {
        Reflect.Begin();
        var card = Reflect.Inner(typeof(BossBarView), "Card");
        var data = Reflect.Inner(typeof(EnemyHud), "HudData");
        if (Reflect.Missing != null) return Reflect.Missing;
        _view  = Reflect.Static<BossBarView>(typeof(HudRoot), "_bosses");
        _cards = Reflect.Info(typeof(BossBarView), "_cards");
        _who   = Reflect.Info(card, "Who");
        _track = Reflect.Info(card, "Track");
        _group = Reflect.Info(card, "Group");
        _huds  = Reflect.Info(typeof(EnemyHud), "m_huds");
        _name  = Reflect.Info(data, "m_name");
        _gui   = Reflect.Info(data, "m_gui", false);
        // Without m_gui no RowRoot is looked up. No prefix is then installed, Place uses only the
        // panel lookups, and Moved stays empty.
        _rowRoot = _gui != null
            ? Reflect.Call<Func<GameObject, RectTransform>>(typeof(RarityHud), "RowRoot", new[] { typeof(GameObject) }, false)
            : null;
        var update = Reflect.Method(typeof(EnemyHud), "UpdateHuds");
        if (Reflect.Missing != null) return Reflect.Missing;
        // Priority.Last runs this postfix after the other postfixes on UpdateHuds, so rows are
        // placed after those have laid out the bars.
        harmony.Patch(update,
            prefix: _rowRoot == null ? null : new HarmonyMethod(typeof(BossMods), nameof(Before)),
            postfix: new HarmonyMethod(typeof(BossMods), nameof(After)) { priority = Priority.Last });
        return null;
    }

    /// <summary>
    /// These buffers are reused by every Put call, so no arrays or lists are allocated per row.
    /// Graphics is emptied after each use so it never holds entries from an earlier row.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly List<Graphic> Graphics = new List<Graphic>();
    // What the block looks like without us. It is told to the window by copying
    // alpha onto a returned group, so the alpha arrives at layout, which is too
    // late to read on that same pass. Keeping the last read value keeps a bar
    // that is being closed from losing its block early.
    private static List<CanvasGroup> _now = new List<CanvasGroup>(), _prev = new List<CanvasGroup>();

    // What we moved, so it can stand back in the native place while the feature
    // is off.
    private static readonly List<RectTransform> Moved = new List<RectTransform>();

    private static void Before() {
        Plugin.Guard(ref _broken, "boss modifiers reset", ResetStep, LetGo);
    }

    private static EnemyHud _hud;

    private static readonly Action ResetStep = () => {
        // The loop walks backwards so that destroyed rows can be removed by index while looping.
        // Rows that still exist return to the local origin and unit scale, which undoes Put's
        // scale and move.
        for (int i = Moved.Count - 1; i >= 0; i--) {
            var rt = Moved[i];
            if (!rt) { Moved.RemoveAt(i); continue; }
            rt.localPosition = Vector3.zero;
            rt.localScale = Vector3.one;
        }
    };
    private static readonly Action PlaceStep = () => Place(_hud);
    /// <summary>
    /// Passed to Guard with each step. It hands every bound group back to its parents' alpha,
    /// returns moved rows to their native place and forgets them.
    /// </summary>
    private static readonly Action LetGo = () => {
        foreach (var g in _prev) if (g) g.ignoreParentGroups = false;
        foreach (var g in _now) if (g) g.ignoreParentGroups = false;
        ResetStep();
        Moved.Clear();
    };

    private static void After(EnemyHud __instance) {
        // Hands the instance to the cached PlaceStep delegate, which takes no arguments.
        _hud = __instance;
        Plugin.Guard(ref _broken, "boss modifiers", PlaceStep, LetGo);
    }

    private static void Place(EnemyHud eh) {
        _now.Clear();
        var view = _view();
        // Returns early only when the window is not up and nothing was bound on the last pass. If
        // _prev still holds groups, the fade loop below still runs.
        if ((view == null || !view.Shown) && _prev.Count == 0) return;
        var huds = _huds.GetValue(eh) as IDictionary;
        if (view != null && view.Shown && huds != null) {
            foreach (var card in (Array)_cards.GetValue(view)) {
                if (_who.GetValue(card) is not Character who) continue;
                if (_group.GetValue(card) is not CanvasGroup group) continue;
                if (_track.GetValue(card) is not RectTransform track) continue;
                // Unity's bool check also drops destroyed objects. A card at zero alpha is
                // skipped, so its row is not bound on this pass and the _prev loop fades it.
                if (!who || !group || !track || group.alpha <= 0) continue;
                if (!huds.Contains(who)) continue;
                var data  = huds[who];
                var name  = _name.GetValue(data) as Component;
                var panel = name ? name.transform.parent : null;
                // PassiveTree keeps its modifier rows in their own object. The
                // vanilla CreatureManager block remains a fallback for older
                // boss-level systems or ordinary enemy bars.
                var modifier = _rowRoot?.Invoke(_gui.GetValue(data) as GameObject);
                // deep is true only for a row found through RowRoot. Only those rows are recorded
                // in Moved and get the wider graphic scan in Put.
                bool deep = modifier;
                if (!modifier && panel)
                    modifier = panel.Find("PT_RarityModifiers") as RectTransform;
                // A tree row that is found but inactive falls back to the nested native block, and
                // that block is treated as not deep.
                if (!modifier || !modifier.gameObject.activeSelf) {
                    if (panel) modifier = panel.Find("CreatureManager_BossLevelContent/CreatureManager_PovModifiers") as RectTransform;
                    deep = false;
                }
                if (!modifier || !modifier.gameObject.activeSelf) continue;

                if (deep && !Moved.Contains(modifier)) Moved.Add(modifier);
                // ignoreParentGroups makes the row's visibility follow only this group, whatever
                // the alpha of the native bar's groups. blocksRaycasts false keeps the row from
                // catching pointer input.
                var bind = modifier.GetComponent<CanvasGroup>()
                        ?? modifier.gameObject.AddComponent<CanvasGroup>();
                bind.ignoreParentGroups = true;
                bind.blocksRaycasts     = false;
                bind.alpha              = group.alpha;
                _now.Add(bind);
                Put(modifier, track, deep);
            }
        }
        // What was kept while the tree left but the window has not let go yet.
        foreach (var g in _prev)
            if (g && !_now.Contains(g)) g.alpha = 0;
        (_prev, _now) = (_now, _prev);
    }

    private static void Put(RectTransform row, RectTransform track, bool deep) {
        // The scale makes the row's world scale match the track's. For example, a track at 0.8
        // under a parent at 0.5 gives a local scale of 1.6.
        float scale = track.lossyScale.x / row.parent.lossyScale.x;
        row.localScale = new Vector3(scale, scale, 1);

        var top = new Vector2(float.MinValue, float.MinValue);
        row.GetComponentsInChildren(false, Graphics);
        foreach (var g in Graphics) {
            if (!g.enabled) continue;
            // The deep scan can still ask PassiveTree's own row, whose
            // vanilla sources were re-parented into new groups.
            if (!deep && g.transform.parent != row) continue;
            g.rectTransform.GetWorldCorners(Corners);
            // Taking the max of the bottom-left and top-right corners gives the rightmost x and
            // the highest y of the drawn graphics.
            top = Vector2.Max(top, Vector2.Max((Vector2)Corners[0], (Vector2)Corners[2]));
        }
        Graphics.Clear();
        if (top.x == float.MinValue) return; // nothing drawing: leave it alone

        // Corners[3] is the track's bottom-right corner. With that corner at (500, 100), a track y
        // scale of 0.8 and top at (480, 130), the row moves by (20, -31.6), so its top lands at
        // (500, 98.4).
        track.GetWorldCorners(Corners);
        // The row's top right corner is put under the bar's bottom right corner,
        // with a gap of two units of the bar's scale.
        row.position += new Vector3(Corners[3].x - top.x,
                                      Corners[3].y - 2f * track.lossyScale.y - top.y,
                                      0);
    }
}

/*
 * Hides the game's inventory key hint rows while the overhaul's inventory view is in use. A
 * first-priority prefix on KeyHints.Awake records the grandchildren of the two inventory hint
 * groups, setting the equip buttons apart from the rest. A last-priority postfix on UpdateHints
 * then hides the recorded rows on every update while the inventory is open and the overhaul's
 * inventory is active. Once that no longer holds, it turns back on only the rows it switched off
 * itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Hud;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// The game inventory's own key hint rows: Awake records them, and while
/// TalmeVik-UI's inventory is open and active they are hidden; otherwise the
/// hidden ones are given back.
internal static class GameKeyHints
{
    private const string Name = "game inventory key hints";

    /// The instance Awake last ran for; Record reads its fields.
    private static global::KeyHints _awaking;
    private static readonly List<GameObject> _game = new List<GameObject>(40);
    /// The equip buttons inside the same groups; hidden, never given back.
    private static readonly List<GameObject> _rewritten = new List<GameObject>(4);
    /// <summary>
    /// One flag per _game entry, marking the rows this code switched off.
    /// </summary>
    private static bool[] _took = new bool[0];
    private static bool _holding;
    /// <summary>
    /// Starts true and is cleared only after both patches are in place.
    /// </summary>
    private static bool _broken = true;

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        var awake = Reflect.Method(typeof(global::KeyHints), "Awake");
        var update = Reflect.Method(typeof(global::KeyHints), "UpdateHints");
        if (Reflect.Missing != null)
        {
            return Reflect.Missing;
        }

        // Priority.Last puts the hiding after other UpdateHints postfixes of higher priority.
        harmony.Patch(awake, prefix: new HarmonyMethod(typeof(GameKeyHints), nameof(AwakePrefix)) { priority = Priority.First });
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(GameKeyHints), nameof(UpdatePostfix)) { priority = Priority.Last });
        _broken = false;
        return null;
    }

    private static void AwakePrefix(global::KeyHints __instance)
    {
        _awaking = __instance;
        Plugin.Guard(ref _broken, Name, Record, GiveBack);
    }

    private static void UpdatePostfix()
    {
        Plugin.Guard(ref _broken, Name, Step, GiveBack);
    }

    /// <summary>
    /// Only rows two levels down are recorded: each grandchild of the group, never the group's
    /// direct children.
    /// </summary>
    private static void Walk(GameObject group)
    {
        if (!group)
        {
            return;
        }

        var tr = group.transform;
        for (int i = 0; i < tr.childCount; i++)
        {
            var child = tr.GetChild(i);
            for (int j = 0; j < child.childCount; j++)
            {
                var go = child.GetChild(j).gameObject;
                // Matched by reference against the instance's equip buttons.
                if (System.Array.IndexOf(_awaking.m_equipButtons, go) >= 0)
                {
                    _rewritten.Add(go);
                }
                else
                {
                    _game.Add(go);
                }
            }
        }
    }

    private static readonly System.Action Record = new System.Action(() =>
    {
        _game.Clear();
        _rewritten.Clear();
        _holding = false;
        Walk(_awaking.m_inventoryHints);
        Walk(_awaking.m_inventoryWithContainerHints);
        // Sized to _game so both lists share indices; the flags are rebuilt on every Awake.
        _took = new bool[_game.Count];
    });

    private static readonly System.Action Step = new System.Action(() =>
    {
        if (!(HudRoot.InventoryOpen && Prefs.Inventory.Active))
        {
            if (_holding)
            {
                GiveBack();
            }

            return;
        }

        for (int i = 0; i < _game.Count; i++)
        {
            var go = _game[i];
            // Only rows still active are flagged, so GiveBack never turns on a row the game hid on
            // its own.
            if (go && go.activeSelf)
            {
                go.SetActive(false);
                _took[i] = true;
                _holding = true;
            }
        }

        for (int i = 0; i < _rewritten.Count; i++)
        {
            var go = _rewritten[i];
            if (go && go.activeSelf)
            {
                // No flag is kept for these, so GiveBack leaves them hidden.
                go.SetActive(false);
            }
        }
    });

    private static readonly System.Action GiveBack = new System.Action(() =>
    {
        // The shorter length bounds the loop, so a _game list and a _took array of different
        // lengths never read past either end.
        for (int i = 0; i < System.Math.Min(_took.Length, _game.Count); i++)
        {
            if (_took[i])
            {
                _took[i] = false;
                if (_game[i])
                {
                    _game[i].SetActive(true);
                }
            }
        }

        _holding = false;
    });
}

/*
 * Hides the game's inventory key hints on each hint update while the inventory is open and this
 * mod's inventory setting is active. Once either of those stops, it shows again only the hints it
 * hid. At KeyHints.Awake it records the objects two levels below the two inventory hint groups,
 * and keeps the ones listed in m_equipButtons in a separate list. Those are switched off but never
 * tracked for restoring. Both hooks run through Plugin.Guard with GiveBack as the fallback, and
 * _broken stays true until Patch has installed both.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;

namespace LanlaNia.PovSkills;

// Hides the game's inventory key hints while our inventory is active.
internal static class GameKeyHints
{
    const string Name = "game inventory key hints";

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        var awake = Reflect.Method(typeof(KeyHints), "Awake");
        var update = Reflect.Method(typeof(KeyHints), "UpdateHints");
        if (Reflect.Missing != null) return Reflect.Missing;
        // Priority.First puts this prefix ahead of other Awake prefixes, and Priority.Last puts
        // the update postfix after other UpdateHints postfixes.
        harmony.Patch(awake, prefix: new HarmonyMethod(typeof(GameKeyHints), nameof(AwakePrefix)) { priority = Priority.First });
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(GameKeyHints), nameof(UpdatePostfix)) { priority = Priority.Last });
        _broken = false;
        return null;
    }

    static readonly List<GameObject> _game = new(40);
    static readonly List<GameObject> _rewritten = new(4);
    static bool[] _took = new bool[0];
    static bool _broken = true;
    static bool _holding;
    static KeyHints? _awaking;

    static readonly Action Record = () =>
    {
        _game.Clear(); _rewritten.Clear(); _holding = false;
        Walk(_awaking!.m_inventoryHints);
        Walk(_awaking.m_inventoryWithContainerHints);
        // _took runs parallel to _game by index and is sized again on each recording, so GiveBack
        // can never index past the list.
        _took = new bool[_game.Count];
    };
    static readonly Action Step = () =>
    {
        if (!HudRoot.InventoryOpen || !Core.Prefs.Inventory.Active) { if (_holding) GiveBack(); return; }
        for (var i = 0; i < _game.Count; i++) {
            var g = _game[i];
            if (!g || !g.activeSelf) continue;
            // Only hints that were active get a flag, so GiveBack turns on just what was hidden
            // here and leaves alone anything the game had already turned off.
            g.SetActive(false); _took[i] = true; _holding = true;
        }
        // These are hidden on every update but never flagged, so GiveBack leaves them off.
        for (var i = 0; i < _rewritten.Count; i++) { var g = _rewritten[i]; if (g && g.activeSelf) g.SetActive(false); }
    };
    static readonly Action GiveBack = () =>
    {
        // A destroyed object is skipped, but its flag is still cleared.
        for (var i = 0; i < _took.Length; i++) if (_took[i]) { _took[i] = false; if (_game[i]) _game[i].SetActive(true); }
        _holding = false;
    };

    static void AwakePrefix(KeyHints __instance)
    {
        // Record takes its instance from this field, because Guard accepts only a parameterless
        // Action.
        _awaking = __instance;
        Plugin.Guard(ref _broken, Name, Record, GiveBack);
    }

    static void UpdatePostfix() => Plugin.Guard(ref _broken, Name, Step, GiveBack);

    // Two levels: the children are the Inventory / Get From Chest groups, the rest theirs.
    static void Walk(UnityEngine.GameObject? group)
    {
        if (!group) return;
        var root = group!.transform;
        for (var i = 0; i < root.childCount; i++) {
            var grp = root.GetChild(i);
            for (var j = 0; j < grp.childCount; j++) {
                var g = grp.GetChild(j).gameObject;
                if (Array.IndexOf(_awaking!.m_equipButtons, g) >= 0) _rewritten.Add(g); else _game.Add(g);
            }
        }
    }
}

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Inv;

namespace LanlaNia.PovSkills;

// =================================================================
//  POV Hotbar - paint our bind cells inside a bag too
//
//  Postfix on GridSkin.Known(Cellv, Transform): when the grid does not already
//  know a child, it is answered as known if it is one of the hotbar bind or
//  QuickSwap objects, matched by whole name.
//
//  Self-degrading: one method by exact name and exact signature, so a changed
//  seam fails this patch alone; the guard disables it on error.
//
//  Depends on: TalmeVik LanlaNia.Inv.GridSkin.Known(Cellv, Transform)
// =================================================================

internal static class PovHotbarBindCells
{
    private const string Part = "PoV hotbar bind on bag cells";
    private static Transform _kid;
    private static bool _ours;

    private static bool _broken = true;

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        MethodInfo known = Reflect.Method(typeof(GridSkin), "Known",
            new[] { typeof(GridSkin.Cellv), typeof(Transform) }, false);
        if (known == null || !known.IsStatic || known.ReturnType != typeof(bool))
        {
            return "TalmeVik LanlaNia.Inv.GridSkin.Known(Cellv, Transform)";
        }

        harmony.Patch(
            original: known,
            postfix: new HarmonyMethod(typeof(PovHotbarBindCells), "KnownPostfix")
        );
        _broken = false;
        return null;
    }

    // The child is handed to Ask through _kid; Ask's answer comes back in _ours,
    // which starts false so a throwing question can't become true.
    private static void KnownPostfix(Transform kid, ref bool __result)
    {
        if (__result || _broken)
        {
            return;
        }

        _kid = kid;
        _ours = false;
        Plugin.Guard(ref _broken, Part, Ask);
        _kid = null;

        if (_ours)
        {
            __result = true;
        }
    }

    // Whole-name match rather than StartsWith.
    private static readonly Action Ask = delegate
    {
        string name = _kid.name;
        _ours = name == "PT hotbar bind"
             || name == "PT bind dim"
             || name == "QuickSwapFrame"
             || name == "QuickSwapGlow";
    };
}

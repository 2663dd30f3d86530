/*
 * Adds PoV's enchanting window to CraftHost as an extra craft-station tab. Patch first uses
 * reflection to find the window's open flag, its tab button, its Close method and two CraftView
 * fields, then registers the tab. The tab is wanted only while that window is open and its button
 * is among the view's cloned buttons. Leaving the tab closes the window, and a break marks the
 * view's _foreign flag while the window is open.
 */
using System;
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Inv;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

// PoV's enchanting window as one more craft-station tab, wanted while that window is open.
internal static class EnchantTab
{
    const string Name = "Enchant tab";

    static AccessTools.FieldRef<bool>? _open;
    static AccessTools.FieldRef<Button?>? _povTab;
    static Action? _close;
    static AccessTools.FieldRef<CraftView, bool>? _foreign;
    static AccessTools.FieldRef<CraftView, Button[]>? _fbtn;

    internal static string? Patch(Harmony harmony)
    {
        Reflect.Begin();
        var ew = typeof(EnchantWindow);
        _open = Reflect.Static<bool>(ew, "open");
        _povTab = Reflect.Static<Button?>(ew, "tab");
        _close = Reflect.Call<Action>(ew, "Close", Type.EmptyTypes);
        _foreign = Reflect.Field<CraftView, bool>("_foreign");
        _fbtn = Reflect.Field<CraftView, Button[]>("_fbtn");
        // If any lookup since Reflect.Begin failed, Reflect.Missing is returned as the error, and
        // neither the page nor the tab is set up.
        if (Reflect.Missing != null) return Reflect.Missing;
        var missing = EnchantPage.Resolve();
        if (missing != null) return missing;

        var window = new CraftHost.Window
        {
            Name = Name, Id = "povench", Keep = CraftHost.TabKeeps, Sized = false,
            Wanted = v => TabIndex(v) >= 0 && _open!(),
            Make = (v, cover) => new EnchantPage(v, cover), Broke = HandBack,
            Tab = TabIndex, PadHints = EnchantPage.PadHints, PadPhase = EnchantPage.PadPhase,
            KeyHints = EnchantPage.KeyHints, Leave = v => { if (_open!()) _close!(); },
        };
        return CraftHost.Add(harmony, window);
    }

    internal static int TabIndex(CraftView view)
    {
        var own = _povTab!();
        // Unity's bool conversion makes a destroyed button count as absent, as well as a null one.
        if (!own) return -1;
        var clones = _fbtn!(view);
        for (var i = 0; i < clones.Length; i++)
            if (clones[i] == own) return 5 + i;
        return -1;
    }

    static void HandBack(CraftView view)
    {
        if (_open!()) _foreign!(view) = true;
    }
}

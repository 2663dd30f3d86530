/*
 * Registers the role-play add-on's enchanting window as a tab of the crafting screen through
 * CraftHost. Patch first resolves private members of EnchantWindow and CraftView by reflection and
 * checks that EnchantPage can resolve its own members. It then hands CraftHost a Window
 * description whose callbacks decide when the tab is wanted, build the page, find the tab index
 * and tidy up on leave or failure. Any failed lookup becomes the returned error string, and
 * nothing is registered.
 */
using HarmonyLib;
using PassiveTree.UI;
using LanlaNia.Inv;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

/// POV's Enchant window, hosted as a CraftView tab while POV's own window is open.
internal static class EnchantTab
{
    private const string Name = "Enchant tab";
    private static AccessTools.FieldRef<bool> _open;
    private static AccessTools.FieldRef<Button> _povTab;
    private static System.Action _close;
    private static AccessTools.FieldRef<CraftView, bool> _foreign;
    private static AccessTools.FieldRef<CraftView, Button[]> _fbtn;

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        var cls = typeof(EnchantWindow);
        _open = Reflect.Static<bool>(cls, "open");
        _povTab = Reflect.Static<Button>(cls, "tab");
        _close = Reflect.Call<System.Action>(cls, "Close", System.Type.EmptyTypes);
        _foreign = Reflect.Field<CraftView, bool>("_foreign");
        _fbtn = Reflect.Field<CraftView, Button[]>("_fbtn");
        // Missing is read only after all five lookups have run; a non-null value is returned as
        // the error before any patching.
        if (Reflect.Missing != null)
        {
            return Reflect.Missing;
        }

        // The page's own lookups are checked before the window is registered, so a failing page
        // never reaches CraftHost.Add.
        var pageError = EnchantPage.Resolve();
        if (pageError != null)
        {
            return pageError;
        }

        var window = new CraftHost.Window
        {
            Name = Name,
            Id = "povench",
            Keep = CraftHost.TabKeeps,
            Sized = false,
            Wanted = view => TabIndex(view) >= 0 && _open(),
            Make = (view, cover) => new EnchantPage(view, cover),
            Broke = HandBack,
            Tab = TabIndex,
            PadHints = EnchantPage.PadHints,
            PadPhase = EnchantPage.PadPhase,
            KeyHints = EnchantPage.KeyHints,
            // Leaving the tab closes POV's window if it is still open.
            Leave = view => { if (_open()) { _close(); } }
        };
        // CraftHost.Add's result is passed straight through as this method's result.
        return CraftHost.Add(harmony, window);
    }

    /// POV's button is looked up among CraftView's foreign buttons; -1 while
    /// it is missing or not among them.
    internal static int TabIndex(CraftView view)
    {
        var pov = _povTab();
        // Unity's bool conversion also treats a destroyed Button as missing.
        if (!pov)
        {
            return -1;
        }

        var buttons = _fbtn(view);
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] == pov)
            {
                // Foreign buttons are numbered after five fixed tabs, so the add-on's button at
                // position 1 of _fbtn gives tab index 6.
                return 5 + i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Broke callback: while the add-on's window is still open, the view's _foreign flag is set
    /// back to true.
    /// </summary>
    private static void HandBack(CraftView view)
    {
        if (_open())
        {
            _foreign(view) = true;
        }
    }
}

/*
 * Runs the character-sheet windows as one group from a postfix on the inventory view's TickPov.
 * The first Add resolves the shared fields and installs that postfix, a close-on-hide step and a
 * pad-back prefix on InventoryGui.Update; later Adds only append. Each tick checks the language
 * stamp and drops everything on a switch. Otherwise it ticks each live window with its badge slot,
 * then the Appearance tabs and the standalone button. Go, Toggle and the button clicks keep at
 * most one window, or the Appearance view, wanted. The cached step delegates read the current
 * window and frame values from shared static fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // The character-sheet windows as one exclusive group: a tab band on each window's
    // panel, a badge button per window beside the Looks button, and a standalone Looks
    // button while the stock one is hidden.
    internal static class WindowGroup
    {
        internal const float TabGap = 6f;
        /// <summary>
        /// List order is registration order: it sets the badge slots and decides which open window
        /// takes a pad's back press.
        /// </summary>
        private static readonly List<Window> Windows = new List<Window>();

        private static AccessTools.FieldRef<InventoryView, RectTransform> LooksBtn;
        private static AccessTools.FieldRef<InventoryView, Sprite> DollN;
        private static AccessTools.FieldRef<InventoryView, Sprite> DollH;
        private static AccessTools.FieldRef<RectTransform> Dialogs;
        private static AccessTools.FieldRef<PovLooksView, Dialog> LooksDlg;
        private static AccessTools.FieldRef<PovLooksView, bool> LooksWant;
        private static AccessTools.FieldRef<InventoryView, RectTransform> DollBtn;
        private static Func<bool> PovMode;
        private static Tb[] _looksTabs;
        private static RectTransform _looksStand;
        private static bool _looksTabsBroken;
        private static bool _looksStandBroken;
        private static string _lang;
        /// <summary>
        /// Once this is set, every later Add returns the same message without registering its
        /// window.
        /// </summary>
        private static string _groupFault;

        internal static string Add(Harmony harmony, Window window)
        {
            if (_groupFault != null) return _groupFault;
            // Only the first window installs the shared hooks; later ones just join the list.
            if (Windows.Count == 0)
            {
                Reflect.Begin();
                var view = typeof(InventoryView);
                LooksBtn = Reflect.Field<InventoryView, RectTransform>("_looksBtn", routed: true);
                DollN = Reflect.Field<InventoryView, Sprite>("_dollN", routed: true);
                DollH = Reflect.Field<InventoryView, Sprite>("_dollH", routed: true);
                var tick = Reflect.Method(view, "TickPov", null, true);
                Dialogs = Reflect.Static<RectTransform>(typeof(InventoryGuiPatches), "_dialogs");
                LooksDlg = Reflect.Field<PovLooksView, Dialog>("_dlg");
                LooksWant = Reflect.Field<PovLooksView, bool>("_want");
                DollBtn = Reflect.Field<InventoryView, RectTransform>("_dollBtn");
                var pov = Reflect.Getter(view, "PovMode");
                // A missing member returns before anything is patched or added, so the list stays
                // empty and the next Add tries the whole setup again.
                if (Reflect.Missing != null) return Reflect.Missing;
                PovMode = Reflect.Call<Func<bool>>(pov);
                try
                {
                    harmony.Patch(tick,
                        postfix: new HarmonyMethod(typeof(WindowGroup), nameof(TickPovPostfix)));
                    // the windows close whenever the sheet is hidden
                    var fault = CraftHost.AfterHide(harmony, HideStep);
                    if (fault != null) return _groupFault = "the character windows' hooks: " + fault;
                    // This method is looked up as optional: when it is absent, no pad-back prefix
                    // is installed and the press always reaches the game.
                    var inputUpdate = Reflect.Method(typeof(InventoryGui), "Update", null, false);
                    if (inputUpdate != null)
                        harmony.Patch(inputUpdate,
                            prefix: new HarmonyMethod(typeof(WindowGroup), nameof(PadBack))
                                { priority = Priority.Low });
                }
                catch (Exception error)
                {
                    return _groupFault = "the character windows' hooks: " + error.Message;
                }
            }
            Windows.Add(window);
            return null;
        }

        // A pad's B steps back in the open window before the game's Update sees it; with
        // no window open, the press goes on to the game.
        private static bool PadBack()
        {
            // Returning true lets the game's Update run as usual.
            if (!ZInput.GetButtonDown("JoyButtonB")) return true;
            foreach (var window in Windows)
                if (!window.Broken && window.Want && window.Dlg != null && window.Dlg.Root)
                {
                    // The status is cleared so later readers in this frame do not see the same
                    // press.
                    ZInput.ResetButtonStatus("JoyButtonB");
                    Plugin.Guard(ref window.Broken, window.Name,
                        () => { if (!window.Back()) window.Want = false; },
                        window.Retire);
                    // Only the first wanted window with a live dialog takes the press. False skips
                    // the game's Update for this frame; when the guard left the window marked
                    // broken, true lets the game handle the press.
                    return window.Broken;
                }
            return true;
        }

        private static bool Works(Window w)
        {
            return Windows.Contains(w) && !w.Broken;
        }

        // Runs a step per live window, retiring what fails.
        private static void Each(Action step)
        {
            // _w is set before each guarded call because the shared step delegates and RetireOne
            // read it.
            foreach (var window in Windows)
                if (!window.Broken) { _w = window; Plugin.Guard(ref window.Broken, window.Name, step, RetireOne); }
        }

        /// <summary>
        /// Frame state for the cached delegates, valid only inside the loop that set it.
        /// </summary>
        private static Window _w;
        private static int _slot;
        private static InventoryView _view;
        private static global::Player _player;

        private static readonly Action TickOne = () =>
        {
            var anchor = LooksBtn(_view);
            // A view without its Looks button ticks no window, since every badge is placed from
            // that button.
            if (anchor) _w.Tick(_slot, _view, anchor, _player);
        };
        private static readonly Action RetireOne = () => _w.Retire();

        private static void TickPovPostfix(InventoryView __instance, global::Player player)
        {
            var lang = Loc.Stamp;
            // The first tick only records the stamp. On a switch, Relabel drops what was built and
            // this tick ends early, so the next tick rebuilds everything with the new texts.
            if (lang != _lang)
            {
                if (_lang != null) Relabel();
                _lang = lang;
                return;
            }
            _view = __instance;
            _player = player;
            var index = 0;
            foreach (var window in Windows)
                if (!window.Broken)
                {
                    _w = window;
                    // Badge windows number 0, 1, 2 in list order, skipping broken ones; other
                    // windows get 0, which Window.Tick ignores. With A and C badged and B not, A
                    // gets 0 and C gets 1, so C's button sits two steps left of the anchor.
                    _slot = !window.Badge ? 0 : index++;
                    Plugin.Guard(ref window.Broken, window.Name, TickOne, RetireOne);
                }
            // The Appearance steps run after the windows, each with its own broken flag and no
            // fail action.
            Plugin.Guard(ref _looksTabsBroken, "tabs in the Appearance window", LooksTabsStep, null);
            Plugin.Guard(ref _looksStandBroken, "Appearance button while equipment is hidden", LooksStandStep, null);
        }

        private static readonly Action LooksStandStep = () => LooksStand(_view);
        private static readonly Action LooksTabsStep = LooksTabs;

        private static readonly Action CloseOne = () => _w.Close();

        private static void HideStep()
        {
            Each(CloseOne);
        }

        // A language switch drops every built window, the Looks tabs and the standalone
        // Looks button, so they are rebuilt with the new texts.
        private static readonly Action DropOne = () => _w.Drop();

        private static void Relabel()
        {
            Each(DropOne);
            // LooksTabs and LooksStand rebuild the tabs and the standalone button lazily on a
            // later tick.
            if (_looksTabs != null)
                foreach (var tab in _looksTabs)
                    if (tab.Root) UnityEngine.Object.Destroy(tab.Root.gameObject);
            _looksTabs = null;
            if (_looksStand) UnityEngine.Object.Destroy(_looksStand.gameObject);
            _looksStand = null;
        }

        internal static void Go(Window target)
        {
            // A window outside the group is ignored; a null target means the Appearance view.
            if (target != null && !Windows.Contains(target)) return;
            // Every other window becomes unwanted, and a broken target stays closed too.
            foreach (var window in Windows) window.Want = window == target && !window.Broken;
            var looks = InventoryGuiPatches.Looks;
            // The Appearance view is wanted exactly when no window is.
            if (looks != null && LooksWant != null) LooksWant(looks) = target == null;
        }

        internal static void Toggle(Window w)
        {
            // Clicking an open window's badge closes it without opening the Appearance view.
            if (w.Want) { w.Want = false; return; }
            Go(w);
        }

        // The skills tab opens our own window unless another mod provides the skills page.
        internal static bool OwnSkills => Works(SkillsWindow.It) && !Mods.Grindstone.NativeSkills
                                          && !Mods.Grindstone.Book
                                          && !Mods.Sr.Own;

        private static void GoSkills()
        {
            if (OwnSkills) { Go(SkillsWindow.It); return; }
            // In the fallback, everything in the group closes, including the Appearance view,
            // before the game's skills page opens.
            foreach (var window in Windows) window.Want = false;
            var looks = InventoryGuiPatches.Looks;
            if (looks != null && LooksWant != null) LooksWant(looks) = false;
            if (global::InventoryGui.instance) global::InventoryGui.instance.OnOpenSkills();
        }

        // The strip is laid out left to right and set at the foot of its panel.
        internal static Tb[] MakeTabs(RectTransform panel, float height)
        {
            // The tab index is fixed: 0 Appearance, 1 gem, 2 skills, 3 stats, matching the mapping
            // in Light.
            var tabs = new[]
            {
                new Tb(panel, "povtab0", "tunic", () => Go(null)),
                new Tb(panel, "povtab1", GemWindow.It.TabIcon, () => Go(GemWindow.It)),
                new Tb(panel, "povtab2", "valknut", GoSkills),
                new Tb(panel, "povtab3", StatsWindow.It.TabIcon, () => Go(StatsWindow.It)),
            };
            var words = new[] { Valheiman.Api.Texts.Get("charsheet.tab.appearance", "Appearance"), GemWindow.It.Word, Loc.TabSkills, StatsWindow.It.Word };
            // Tabs start 28 from the left and step by their width plus the gap, so tabs 120 wide
            // land at 28, 154, 280 and 406.
            var x = 28f;
            for (var i = 0; i < tabs.Length; i++)
            {
                tabs[i].SetLabel(words[i]);
                tabs[i].Root.anchoredPosition = new Vector2(x, 0);
                x += tabs[i].Root.sizeDelta.x + TabGap;
            }
            FootTabs(tabs, height);
            return tabs;
        }

        internal static void FootTabs(Tb[] tabs, float height)
        {
            // The strip's top sits 71 above the panel's foot: for a height of 820, y is 749 and
            // each tab is placed at -749.
            var y = height - 28f - 50f + 7f;
            foreach (var tab in tabs) tab.Root.anchoredPosition = new Vector2(tab.Root.anchoredPosition.x, -y);
        }

        internal static void Light(Tb[] tabs, Window current)
        {
            for (var i = 0; i < tabs.Length; i++)
            {
                // Index 0 maps to no window and stands for the Appearance view.
                var window = i == 3 ? (Window)StatsWindow.It
                    : i == 2 ? SkillsWindow.It
                    : i == 1 ? GemWindow.It : null;
                // the skills tab always stands: it falls back to the game's own skills page
                var live = i == 2 || (window != null
                    ? Works(window) && window.Usable
                    : LooksDlg != null && LooksWant != null && InventoryGuiPatches.Looks != null);
                tabs[i].Root.gameObject.SetActive(live);
                // A null current lights tab 0, so the Appearance panel's strip shows its own tab
                // lit.
                tabs[i].SetLit(window == current);
            }
        }

        // The tabs are built on the Appearance window's panel the first time it is shown.
        private static void LooksTabs()
        {
            var looks = InventoryGuiPatches.Looks;
            if (looks == null || LooksDlg == null || LooksWant == null || Windows.Count == 0) return;
            var dlg = LooksDlg(looks);
            if (dlg == null || !dlg.Shown) return;
            // A strip whose first tab has been destroyed is built afresh on the current panel.
            if (_looksTabs == null || !_looksTabs[0].Root)
                _looksTabs = MakeTabs(dlg.Panel, dlg.Panel.sizeDelta.y);
            Light(_looksTabs, null);
        }

        internal static RectTransform Layer(InventoryView view)
        {
            var share = Dialogs != null ? Dialogs() : null;
            // Without the shared dialog layer, the windows fall back to the view's root.
            return share ? share : view.Root;
        }

        internal static Sprite BadgeLit(InventoryView view, bool lit)
        {
            return lit ? DollH(view) : DollN(view);
        }

        // The anchor every window stands by: the Looks button while it shows, otherwise one
        // step left of the doll button.
        internal static bool Anchor(InventoryView view, RectTransform looks, out Vector2 at)
        {
            // at holds the Looks position even when false is returned.
            at = looks.anchoredPosition;
            if (looks.gameObject.activeSelf) return true;
            var doll = DollBtn != null ? DollBtn(view) : null;
            if (!doll || !doll.gameObject.activeInHierarchy || PovMode == null || !PovMode()) return false;
            // With a Looks button 60 wide, the anchor lands 66 left of the doll button.
            at = doll.anchoredPosition - new Vector2(looks.sizeDelta.x + TabGap, 0);
            return true;
        }

        private static readonly Tip LooksStandTip = new Tip();

        private static void LooksStand(InventoryView view)
        {
            var anchor = LooksBtn(view);
            if (!anchor || Windows.Count == 0) return;
            var at = default(Vector2);
            // The button shows only while the stock Looks button is hidden, the Appearance view
            // exists and an anchor is found.
            var show = !anchor.gameObject.activeSelf
                       && InventoryGuiPatches.Looks != null
                       && Anchor(view, anchor, out at);
            if (!_looksStand)
            {
                // The button is cloned from the stock one only the first time it is needed.
                if (!show) return;
                _looksStand = UnityEngine.Object
                    .Instantiate(anchor.gameObject, anchor.parent, false).GetComponent<RectTransform>();
                _looksStand.name = "povlooksstand";
                var stand = _looksStand;
                var standBg = stand.GetComponent<Image>();
                var input = stand.GetComponent<UIInputHandler>();
                input.m_onPointerEnter = _ =>
                {
                    if (standBg) standBg.sprite = DollH(view);
                    BridgeTips.Show(stand, () => BridgeTips.Text(LooksStandTip,
                        Valheiman.Api.Texts.Get("charsheet.tab.appearance", "Appearance")));
                };
                input.m_onPointerExit = _ =>
                {
                    if (standBg) standBg.sprite = DollN(view);
                    Tooltip.Exit(stand);
                };
                input.m_onLeftClick = _ =>
                {
                    Tooltip.Exit(stand);
                    Click.Play();
                    // Every window becomes unwanted before the Appearance view toggles, which
                    // keeps the group exclusive.
                    foreach (var window in Windows) window.Want = false;
                    PovLooksView.Toggle();
                };
            }
            if (_looksStand.gameObject.activeSelf != show)
            {
                _looksStand.gameObject.SetActive(show);
                if (!show) Tooltip.Exit(_looksStand);
            }
            // The button is repositioned on every tick while it is shown.
            if (show) _looksStand.anchoredPosition = at;
        }
    }
}

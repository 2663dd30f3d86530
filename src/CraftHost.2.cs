/*
 * Hosts registered windows on the crafting panel by patching CraftView and InventoryGui through
 * Harmony. Each Tick postfix picks the first unbroken registered window whose Wanted answers true,
 * draws it into its cover, releases every other window, and records the pick and its frame. Later
 * steps in the same postfix read that pick: pad focus leaves a cover nobody drove, an open PoV
 * window that no registration claims swaps in the vanilla panel, the panel is raised and the chest
 * hidden at the anvil, and the pad hint bar is flagged for rebuild. Add, BeforeTick and
 * PatchFallback all call Hook first and register nothing if it reports a fault. A window that
 * throws is marked Broken, given back and skipped from then on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// TalmeVik UI's crafting panel, used by Pillars of Valheim's windows.
    /// Each window draws into its own cover over the panel; when no window
    /// is wanted the panel is given back, and PoV windows that nobody
    /// claims fall back to the vanilla panel.
    /// </summary>
    internal static class CraftHost
    {
        /// <summary>
        /// Set only when Hook reaches its end. An early return for missing members leaves it false,
        /// so the next call reflects again.
        /// </summary>
        private static bool _hooked;
        private static string _hookFault;
        /// <summary>
        /// Read every tick. While the view's flag is true the panel counts as unusable, so every
        /// window is released and none is picked.
        /// </summary>
        private static AccessTools.FieldRef<CraftView, bool> _foreign;
        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem;
        private static AccessTools.FieldRef<RectTransform> _anvilWindow;
        private static AccessTools.FieldRef<Container> _anvilShown;
        /// <summary>
        /// The window drawn by the latest Tick postfix, or null. It is cleared at the start of each
        /// postfix and read by NoPad, StepTab, FramingStep and HintStep.
        /// </summary>
        private static Window _shown;
        private static Action<CraftView, int> _padTab;
        private static AccessTools.FieldRef<CraftView, RectTransform[]> _tabs;
        private static Action<CraftView, int> _onTab;
        /// <summary>
        /// Pad scope built on the shown cover's root. It is rebuilt only when that root differs
        /// from _padRoot, so the scope survives across frames for the same cover.
        /// </summary>
        private static PadScope _pad;
        /// <summary>
        /// Handed to the pad scope as its Default just before every Drive call.
        /// </summary>
        internal static RectTransform PadDefault;
        private static RectTransform _padRoot;
        private static bool _tabsHooked;
        private static string _tabsFault;
        private static AccessTools.FieldRef<CraftView, RectTransform[]> _tabUnder;
        private static AccessTools.FieldRef<CraftView, TextMeshProUGUI[]> _tabTexts;
        private static bool _hideHooked;
        private static AccessTools.FieldRef<InventoryGui, Animator> _guiAnim;
        private static bool _craftAfterCloseBroken;
        private static AccessTools.FieldRef<CraftView, Button[]> _fbtn;
        private static AccessTools.FieldRef<CraftView, int> _fSig;
        private static bool _ownTabBroken;
        private static bool _ownTabOut;
        private static bool _scanChanged;
        private static CraftView _scanView;
        private static AccessTools.FieldRef<CraftView, Image[]> _tabHover;
        private static bool _hoverBroken;
        private static CraftView _hoverView;
        internal static bool Covered;
        private static CraftView _tickView;
        private static bool _tickOpen;
        /// <summary>
        /// Set by FallbackStep each tick when one of the unclaimed open PoV windows is the anvil.
        /// FramingStep then hides the chest, as it does for a window at the chest.
        /// </summary>
        private static bool _povAnvil;
        private static bool _padLeaveBroken;
        /// <summary>
        /// Hides the chest panel while a window sits at the chest or the vanilla anvil fallback is
        /// up, and restores it otherwise.
        /// </summary>
        private static Unseen _chest;
        private static bool _framingBroken;
        /// <summary>
        /// True while Raise has moved _raisedPanel up. A different panel passed to Raise clears it
        /// first.
        /// </summary>
        private static bool _raised;
        private static RectTransform _raisedPanel;
        /// <summary>
        /// _setH is the height Raise last left the panel at. _fullH is the height to return to when
        /// lowering.
        /// </summary>
        private static float _setH, _fullH;
        private static AccessTools.FieldRef<HintBar, List<HintBar.Item>> _hintItems;
        private static AccessTools.FieldRef<HintBar, int> _hintMode;
        private static Action<HintBar, int, float> _hintFinish;
        /// <summary>
        /// Window the hint bar was last built for, paired with _hintPhase. A change in either makes
        /// HintStep ask for a rebuild.
        /// </summary>
        static Window _hinted;
        static int _hintPhase;
        static HintBar _hintBar;
        static bool _hintsOn, _hintsBroken;
        static bool _hintBuilt;
        /// <summary>
        /// Delegates and field refs into CraftView that PatchFallback resolves. The fallback swap
        /// uses them only while _fallbackOn is set.
        /// </summary>
        private static Action<CraftView, bool, bool> _fallback;
        private static Action<CraftView, bool> _show;
        private static AccessTools.FieldRef<CraftView, CanvasGroup> _vanilla;
        private static AccessTools.FieldRef<CraftView, bool> _applied;
        private static AccessTools.FieldRef<CraftView, int> _fallbackHide;
        private static bool _fallbackOn;
        /// <summary>
        /// True from the first tick that swapped in the vanilla panel until LeaveFallback runs.
        /// </summary>
        private static bool _fallbackActive;
        private static bool _fallbackBroken;
        /// <summary>
        /// Unscaled time after which TintButtons may search the crafting panel's buttons again.
        /// </summary>
        private static float _nextScan;

        /// <summary>
        /// Null when both anvil statics resolved. Otherwise it holds the reason, and AnvilOpen
        /// answers false.
        /// </summary>
        internal static string AnvilMissing { get; private set; }

        /// <summary>The panel's state owners - first match, else vanilla.</summary>
        private static readonly List<Window> Windows = new List<Window>();

        /// <summary>PoV windows that errored when asked whether they are open.</summary>
        private static readonly bool[] ProbeBroken = new bool[4];

        /// <summary>
        /// Frame on which NoPad last drove a cover's pad scope. PadLeave releases focus once more
        /// than one frame has passed since then.
        /// </summary>
        private static int _padFrame = -1;

        /// <summary>
        /// Per-frame steps from other modules, run in registration order at the start of
        /// TickPrefix.
        /// </summary>
        private static readonly List<Action<CraftView>> Before = new List<Action<CraftView>>();

        private static readonly List<Action> HideSteps = new List<Action>();

        /// <summary>
        /// Frame of the latest successful Draw. NoCraft compares it with the current frame.
        /// </summary>
        private static int _shownFrame = -1;

        /// <summary>
        /// Resolves Tick and the _foreign and m_dragItem fields, all of which are required. It also
        /// patches Tick, OnCraftPressed and PadTick, and binds PadTab, _tabs and OnTab, which are
        /// optional. The result is the first fault found, or null.
        /// </summary>
        internal static string Hook(Harmony harmony)
        {
            // Repeat calls return the stored outcome instead of patching a second time.
            if (_hooked) return _hookFault;

            Reflect.Begin();
            System.Reflection.MethodInfo tick = Reflect.Method(
                typeof(CraftView), "Tick", new[] { typeof(bool), typeof(bool) }, true);
            _foreign = Reflect.Field<CraftView, bool>("_foreign", true);
            _dragItem = Reflect.Field<InventoryGui, ItemDrop.ItemData>("m_dragItem", true);
            // A required member is missing, so nothing is patched and _hooked stays false.
            if (Reflect.Missing != null) return Reflect.Missing;

            // Anvil lookup failures are kept apart from the hook result. They only disable the
            // anvil probe, through AnvilMissing.
            try { FindAnvil(); }
            catch (Exception e) { AnvilMissing = "PoV PassiveTree.UI.RunicAnvilWindow (" + e.GetType().Name + ")"; }

            try
            {
                harmony.Patch(tick,
                    prefix: new HarmonyMethod(typeof(CraftHost), "TickPrefix"),
                    postfix: new HarmonyMethod(typeof(CraftHost), "TickPostfix"));

                // Optional: when OnCraftPressed is absent, crafting stays unpatched and hooking
                // still succeeds.
                MethodInfo craft = Reflect.Method(typeof(InventoryGui), "OnCraftPressed");
                if (craft != null)
                    harmony.Patch(craft, prefix: new HarmonyMethod(typeof(CraftHost), "NoCraft")
                    { priority = Priority.First + 1 });

                // Optional pad members. Null delegates disable tab stepping and the tab hint, and
                // a missing PadTick leaves pad input unpatched.
                MethodInfo pad = Reflect.Method(
                    typeof(CraftView), "PadTick", System.Type.EmptyTypes);

                _padTab = Reflect.Call<Action<CraftView, int>>(
                    typeof(CraftView), "PadTab", new[] { typeof(int) });
                _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs");
                _onTab = Reflect.Call<Action<CraftView, int>>(
                    typeof(CraftView), "OnTab", new[] { typeof(int) });
                if (pad != null)
                    harmony.Patch(pad,
                        prefix: new HarmonyMethod(typeof(CraftHost), "NoPad"));
            }
            catch (Exception e)
            {
                _hookFault = "TalmeVik CraftView hooks: " + e.Message;
            }

            // Reached even after a patch exception, so the fault message is returned on every
            // later call.
            _hooked = true;
            return _hookFault;
        }

        /// <summary>The pad's tab buttons step between tabs while a window is
        /// shown, and its cover takes pad focus.</summary>
        private static bool NoPad(CraftView __instance)
        {
            // A true return lets the original PadTick run, so the panel's own pad handling applies
            // whenever no window was drawn this frame or the last.
            if (NoCraft()) return true;
            Window mine = _shown;
            // A shown window that broke hands pad input back to the original method.
            if (mine.Broken) return true;
            try
            {
                // Left/Right step tabs only for windows not tied to a PoV window, and only when
                // PadTab was bound.
                if (mine.Pov == PovWindow.None)
                {
                    if (_padTab != null)
                    {
                        if (Pad.Down(Pad.Btn.Left)) StepTab(__instance, -1);
                        else if (Pad.Down(Pad.Btn.Right)) StepTab(__instance, 1);
                    }
                }

                // Only plain and anvil windows drive their cover with the pad. For Book and Shop
                // windows nothing is driven here, yet the false return below still skips the
                // original PadTick.
                if (mine.Pov == PovWindow.None || mine.Pov == PovWindow.Anvil)
                {
                    RectTransform root = mine.Cover.Root;
                    // A new PadScope is made only when the shown cover's root changes.
                    if (_padRoot != root) { _padRoot = root; _pad = new PadScope(root); }

                    InventoryGui it = InventoryGui.instance;
                    // Remembers the inventory's active group so that driving the cover cannot
                    // leave it changed.
                    int group = it ? it.ActiveGroup : -1;

                    _pad.Default = PadDefault;
                    _pad.Drive();

                    // If Drive moved the active group, it is set back through CraftState with the
                    // group captured before the drive.
                    if (it && it.ActiveGroup != group)
                        CraftState.SetActiveGroup(it, group, false);

                    // Marks this frame as driven, which keeps PadLeave from releasing focus.
                    _padFrame = Time.frameCount;
                }
            }
            catch (Exception e)
            {
                // Breaks the window once; returning true lets the original PadTick handle this
                // frame.
                CraftHost.Fail(mine, __instance, e);
                return true;
            }
            return false;
        }

        /// <summary>One step into the next active tab, wrapping around.</summary>
        private static void StepTab(CraftView view, int dir)
        {
            // Index of the shown window's own tab, or -1 when it has no Tab delegate.
            int tab = _shown.Tab != null ? _shown.Tab(view) : -1;

            // Without a current tab, the tab array or OnTab, the view's own PadTab steps instead.
            if (tab < 0 || _tabs == null || _onTab == null)
            {
                _padTab(view, dir);
                return;
            }

            RectTransform[] tabs = _tabs(view);
            if (tabs == null)
            {
                _padTab(view, dir);
                return;
            }
            // Tries each other tab at distance 1 up to Length-1 in the given direction. The
            // current tab is never re-chosen, and nothing happens if no other tab is active.
            for (int d = 1; d < tabs.Length; d++)
            {
                // C# % keeps the sign, so Length is added before the second %. With 7 tabs, tab 0
                // and dir -1: (-1 % 7 + 7) % 7 = 6, the last tab.
                int i = ((tab + dir * d) % tabs.Length + tabs.Length) % tabs.Length;
                if (tabs[i] && tabs[i].gameObject.activeSelf)
                {
                    // Opens the tab through OnTab, so the TabPrefix and TabPostfix patches run as
                    // for any other tab change.
                    _onTab(view, i);
                    Click.Play();
                    return;
                }
            }
        }

        /// <summary>PoV's window object, and its static holder's field.</summary>
        private static void FindAnvil()
        {
            // Starts a fresh Reflect pass, so AnvilMissing reflects only these two statics.
            Reflect.Begin();
            _anvilWindow = Reflect.Static<RectTransform>(
                typeof(PassiveTree.UI.RunicAnvilWindow), "window", true);
            _anvilShown = Reflect.Static<Container>(
                typeof(PassiveTree.UI.RunicAnvilWindow), "shown", true);
            AnvilMissing = Reflect.Missing;
        }

        /// <summary>
        /// Registers a window after the hooks it needs are in place. Windows with a Tab also need
        /// the OnTab hooks. Registration order is priority, since the first Wanted window wins each
        /// tick.
        /// </summary>
        internal static string Add(Harmony harmony, Window window)
        {
            string fault = Hook(harmony);
            if (fault == null && window.Tab != null) fault = HookTabs(harmony);
            if (fault == null) Windows.Add(window);
            return fault;
        }

        private static string HookTabs(Harmony harmony)
        {
            // OnTab is patched once; repeat calls return the stored fault.
            if (_tabsHooked) return _tabsFault;

            Reflect.Begin();
            MethodInfo onTab = Reflect.Method(
                typeof(CraftView), "OnTab", new[] { typeof(int) }, true);
            _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs", true);
            _tabUnder = Reflect.Field<CraftView, RectTransform[]>("_tabUnder", true);
            _tabTexts = Reflect.Field<CraftView, TextMeshProUGUI[]>("_tabTexts", true);
            // Missing members return without setting _tabsHooked, so a later call retries.
            if (Reflect.Missing != null) return Reflect.Missing;

            try
            {
                harmony.Patch(onTab,
                    prefix: new HarmonyMethod(typeof(CraftHost), "TabPrefix"),
                    postfix: new HarmonyMethod(typeof(CraftHost), "TabPostfix"));
            }
            catch (Exception e)
            {
                _tabsFault = "TalmeVik CraftView.OnTab hook: " + e.Message;
            }

            // Set even when patching threw, so the fault is reported on every later call.
            _tabsHooked = true;
            return _tabsFault;
        }

        /// <summary>A window whose tab is being left is told so.</summary>
        private static void TabPrefix(CraftView __instance, int i)
        {
            // Leave runs for every unbroken window whose tab is not the one being opened, whether
            // or not its tab was the current one.
            foreach (Window w in Windows)
            {
                if (!w.Broken && w.Tab != null && w.Leave != null)
                {
                    try { if (i != w.Tab(__instance)) w.Leave(__instance); }
                    catch (Exception e) { Fail(w, __instance, e); }
                }
            }
        }

        private static void TabPostfix(CraftView __instance, int i)
        {
            foreach (Window w in Windows)
            {
                if (!w.Broken && w.Tab != null)
                {
                    // Opening a window's own tab makes the view call LeaveForeign.
                    try { if (i == w.Tab(__instance)) __instance.LeaveForeign(); }
                    catch (Exception e) { Fail(w, __instance, e); }
                }
            }
        }

        /// <summary>Below the tab row.</summary>
        internal static float TabTop(CraftView view)
        {
            // Needs _tabs resolved and at least one tab. A first tab at anchored y -10 gives 10 +
            // 36 + 12 = 58.
            return -_tabs(view)[0].anchoredPosition.y + 36f + 12f;
        }

        /// <summary>TalmeVik UI's own panel children that a cover keeps.</summary>
        internal static bool TabKeeps(string name)
        {
            // The prefix check is ordinal, so any child whose name starts with tab is kept.
            return name == "bg" || name == "inner" || name == "orn"
                || name == "station" || name.StartsWith("tab", StringComparison.Ordinal);
        }

        /// <summary>Another module's per-frame step, run before Tick.</summary>
        internal static string BeforeTick(Harmony harmony, Action<CraftView> step)
        {
            string fault = Hook(harmony);
            // The step is dropped when Hook failed, so it never runs against an unpatched Tick.
            if (fault == null) Before.Add(step);
            return fault;
        }

        /// <summary>A step run after the inventory closes.</summary>
        internal static string AfterHide(Harmony harmony, Action step)
        {
            // InventoryGui.Hide is patched once, on the first AfterHide call.
            if (!_hideHooked)
            {
                Reflect.Begin();
                MethodInfo hide = Reflect.Method(typeof(InventoryGui), "Hide", null, true);
                // A missing Hide returns before the step is added.
                if (Reflect.Missing != null) return Reflect.Missing;
                harmony.Patch(hide,
                    postfix: new HarmonyMethod(typeof(CraftHost), "HidePostfix"));
                _hideHooked = true;
            }
            HideSteps.Add(step);
            return null;
        }

        private static void HidePostfix()
        {
            // Runs every registered step after each Hide, in the order added.
            for (int i = 0; i < HideSteps.Count; i++)
                HideSteps[i]();
        }

        internal static string PatchCraftAfterClose(Harmony harmony)
        {
            Reflect.Begin();
            // The animator field is resolved before the Hide step is added, so CraftAfterClose can
            // rely on it.
            _guiAnim = Reflect.Field<InventoryGui, Animator>("m_animator", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            return AfterHide(harmony, CraftAfterClose);
        }

        private static void CraftAfterClose()
        {
            // Under Plugin.Guard with no undo action; _craftAfterCloseBroken is passed by ref.
            Plugin.Guard(ref _craftAfterCloseBroken, "Craft tab after closing", () =>
            {
                InventoryGui gui = InventoryGui.instance;
                // Acts only when the inventory animator's visible bool is false after Hide.
                if (!gui || _guiAnim(gui).GetBool("visible")) return;
                Button craft = gui.m_tabCraft;
                Button upgrade = gui.m_tabUpgrade;
                // The craft tab is made non-interactable only while both tabs are interactable and
                // the craft tab is active.
                if (craft && upgrade && craft.interactable && upgrade.interactable
                    && craft.gameObject.activeSelf)
                    craft.interactable = false;
            }, null);
        }

        internal static string PatchRecycleOwnTab(Harmony harmony)
        {
            Reflect.Begin();
            MethodInfo scan = Reflect.Method(
                typeof(CraftView), "ScanForeign", System.Type.EmptyTypes, true);
            // The foreign button array, its _fSig field, and the tab and label arrays that
            // OwnTabStep rewrites.
            _fbtn = Reflect.Field<CraftView, Button[]>("_fbtn", true);
            _fSig = Reflect.Field<CraftView, int>("_fSig", true);
            _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs", true);
            _tabTexts = Reflect.Field<CraftView, TextMeshProUGUI[]>("_tabTexts", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(scan,
                postfix: new HarmonyMethod(typeof(CraftHost), "ScanPostfix"));
            return null;
        }

        private static void ScanPostfix(CraftView __instance, ref bool __result)
        {
            // The view and a change flag are passed through statics because the guarded action
            // takes no arguments.
            _scanView = __instance;
            _scanChanged = false;
            Plugin.Guard(ref _ownTabBroken, "TalmeVik Recycle's own tab", OwnTabStep, OwnTabUndo);
            // Forces ScanForeign to report a change when the own recycle tab was removed or
            // brought back this scan.
            if (_scanChanged) __result = true;
        }

        internal static string PatchTabHover(Harmony harmony)
        {
            Reflect.Begin();
            MethodInfo show = Reflect.Method(
                typeof(CraftView), "Show", new[] { typeof(bool) }, true);
            _tabHover = Reflect.Field<CraftView, Image[]>("_tabHover", true);
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(show,
                postfix: new HarmonyMethod(typeof(CraftHost), "ShowPostfix"));
            return null;
        }

        private static void ShowPostfix(CraftView __instance, bool on)
        {
            // Only hiding the view clears its tab hover images.
            if (on) return;
            _hoverView = __instance;
            Plugin.Guard(ref _hoverBroken, "Tab hover after closing", HoverOff, null);
        }

        /// <summary>The item the inventory is dragging, if any.</summary>
        internal static ItemDrop.ItemData Dragged => InventoryGui.instance
            ? _dragItem(InventoryGui.instance) : null;

        internal static bool TakesDrops => !Covered;

        /// <summary>
        /// Needs both the raised flag and a live raised panel, so a destroyed panel reads as not
        /// raised.
        /// </summary>
        internal static bool Raised => _raised && _raisedPanel;

        /// <summary>
        /// The anvil's shown container, read straight from PoV's static field.
        /// </summary>
        internal static Container AnvilBox => _anvilShown();

        /// <summary>Whether a PoV window is open; a probe that errors is
        /// turned off and answers false from then on.</summary>
        internal static bool Open(PovWindow which)
        {
            // ProbeBroken is indexed by the enum value, so only values 0 to 3 fit.
            if (ProbeBroken[(int)which]) return false;
            try
            {
                switch (which)
                {
                    case PovWindow.Anvil: return AnvilOpen();
                    case PovWindow.Book: return BookOpen();
                    case PovWindow.Shop: return ShopOpen();
                    // Other values, such as None, count as not open.
                    default: return false;
                }
            }
            catch (Exception e)
            {
                // The probe is disabled for good, so the error is logged once and not on every
                // tick.
                ProbeBroken[(int)which] = true;
                Plugin.Log.LogError("Crafting panel windows: PoV's " + which
                    + " window can no longer be asked whether it is open: " + e);
                return false;
            }
        }

        private static bool AnvilOpen()
        {
            // With unresolved statics the anvil reads as closed instead of throwing every tick.
            if (AnvilMissing != null) return false;
            RectTransform window = _anvilWindow();
            // Open only while PoV's window object is active and it has a shown container.
            return window && window.gameObject.activeSelf && _anvilShown() != null;
        }

        private static bool BookOpen()
        {
            return HallMapWindow.IsOpen;
        }

        private static bool ShopOpen()
        {
            return HallMapShopWindow.IsOpen;
        }

        private static bool Claimed(PovWindow which)
        {
            // A broken registration no longer claims its PoV window, so that window can fall back
            // to the vanilla panel.
            foreach (Window w in Windows)
                if (w.Pov == which && !w.Broken) return true;
            return false;
        }

        /// <summary>True when no window has been drawn this frame or the last.</summary>
        private static bool NoCraft()
        {
            // A window drawn on frame 100 counts as shown on frames 100 and 101; on frame 102
            // NoCraft is true.
            return _shown == null || Time.frameCount - _shownFrame > 1;
        }

        private static void TickPrefix(CraftView __instance, ref bool chestShown)
        {
            for (int i = 0; i < Before.Count; i++)
                Before[i](__instance);
            // At a chest with a claimed, open anvil, chestShown is rewritten to false before the
            // original Tick reads it.
            if (chestShown && Claimed(PovWindow.Anvil) && Open(PovWindow.Anvil))
                chestShown = false;
        }

        private static void TickPostfix(CraftView __instance, bool open)
        {
            CraftView view = __instance;
            RectTransform panel = view.Panel;
            // Cleared first, so a tick that draws nothing leaves no stale window.
            _shown = null;
            // Windows are offered the panel only when it is active in the hierarchy, a local
            // player exists and the view is not showing a foreign view.
            bool usable = panel && panel.gameObject.activeInHierarchy
                && Player.m_localPlayer && !_foreign(view);

            Window pick = null;
            foreach (Window w in Windows)
            {
                if (!w.Broken)
                {
                    try
                    {
                        // Once a window is picked, later windows are not asked and are released.
                        // When the panel is unusable every window is released.
                        if (usable && pick == null && w.Wanted(view)) pick = w;
                        else Release(w);
                    }
                    catch (Exception e) { Break(w, view, e); }
                }
            }

            // _shown and _shownFrame are set only after Draw returns, so a window that throws
            // while drawing is never recorded as shown.
            if (pick != null)
            {
                try
                {
                    Draw(pick, view, panel);
                    _shown = pick;
                    _shownFrame = Time.frameCount;
                }
                catch (Exception e) { Break(pick, view, e); }
            }

            // Runs every tick, and releases pad focus once no cover was driven for more than a
            // frame.
            Plugin.Guard(ref _padLeaveBroken, "Crafting panel pad focus", PadLeave, RingOff);
            // Parameters for the guarded actions, which take no arguments.
            _tickView = view;
            _tickOpen = open;
            _povAnvil = false;
            // Fallback runs before framing because FramingStep reads the _povAnvil it sets.
            Plugin.Guard(ref _fallbackBroken, "Runic Anvil / Book of the Halls windows", FallbackStep, FallbackUndo);
            Plugin.Guard(ref _framingBroken, "Crafting panel at the Runic Anvil", FramingStep, FramingUndo);
            // Hint steps run only after PatchHints succeeded.
            if (_hintsOn)
                Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", HintStep, HintUndo);
        }

        private static void Draw(Window w, CraftView view, RectTransform panel)
        {
            // Raises the panel beside the chest, capped to the page's Fit when it has a page.
            if (w.AtChest && !_framingBroken)
                Raise(panel, true, w.Page != null ? w.Page.Fit : 0f);

            if (w.Page != null)
            {
                // The page is rebuilt when its cover died, the view changed, or the width moved. A
                // panel 600 wide gives W = 556.
                if (!w.Cover.Alive || w.View != view || w.W != panel.sizeDelta.x - 44f)
                {
                    // Teardown order: the panel is given back, the page drops what it made, then
                    // the old cover root is destroyed.
                    Release(w);
                    w.Page.Dropped();
                    if (w.Cover.Root) UnityEngine.Object.Destroy(w.Cover.Root.gameObject);
                    w.Page = null;
                }
            }

            if (w.Page == null)
            {
                // A new cover for this panel; the window's Keep decides which panel children stay
                // visible under it.
                w.Cover = new CraftCover(panel, w.Id, w.Keep, w.Sized);
                w.View = view;
                w.W = panel.sizeDelta.x - 44f;
                w.Page = w.Make(view, w.Cover);
            }

            // Hold runs before Draw on every tick, for new and reused covers alike.
            w.Cover.Hold();
            w.Page.Draw();
        }

        private static void Release(Window w)
        {
            // Only a cover that is currently on is released, so repeated releases do nothing.
            if (w.Cover == null || !w.Cover.On) return;
            w.Cover.Release();
            w.Page?.Released();
        }

        internal static void Fail(Window w, CraftView view, Exception e)
        {
            // Breaks a window once; later faults from the same window are ignored.
            if (!w.Broken) Break(w, view, e);
        }

        private static void Break(Window w, CraftView view, Exception e)
        {
            // Set first, so nothing reaches this window again even if a cleanup step below throws.
            w.Broken = true;
            Plugin.Log.LogError(w.Name + " turned off: " + e);

            // Each cleanup step has its own try, so one failure does not skip the rest.
            try { if (w.Cover != null) w.Cover.Release(); }
            catch (Exception x) { Plugin.Log.LogWarning(w.Name + ": giving the panel back failed: " + x.Message); }

            try { w.Page?.Released(); }
            catch (Exception x) { Plugin.Log.LogWarning(w.Name + ": its own marks could not be taken off: " + x.Message); }

            try { w.Page?.Dropped(); }
            catch (Exception x) { Plugin.Log.LogWarning(w.Name + ": what it made outside its cover could not be destroyed: " + x.Message); }

            // The page is dropped so nothing holds it; the window stays Broken and is never drawn
            // again.
            w.Page = null;

            // Last, the registration's Broke callback restores whatever it changed on the view.
            try { w.Broke?.Invoke(view); }
            catch (Exception x) { Plugin.Log.LogWarning(w.Name + ": putting things back failed: " + x.Message); }
        }

        /// <summary>Moves the panel up beside the chest, or back below the
        /// tabs at its full height.</summary>
        private static void Raise(RectTransform panel, bool up, float fit)
        {
            // Switching to another panel forgets the raised state, so the new panel is handled
            // from scratch.
            if (_raised && _raisedPanel != panel) _raised = false;
            // Lowering a panel that is not raised does nothing.
            if (!panel || (!up && !_raised)) return;

            // If something resized the panel while raised, that new height becomes the full height
            // to return to.
            if (_raised && Mathf.Abs(panel.sizeDelta.y - _setH) > 0.5f) _fullH = panel.sizeDelta.y;
            // On raise, the current height is saved. A 700 high panel raised with fit 500 becomes
            // 500 high, _setH is 500 and _fullH stays 700.
            if (up && !_raised) _fullH = panel.sizeDelta.y;

            _raised = up;
            _raisedPanel = panel;
            // Up sits at y 32 beside the chest; down goes back below the tabs.
            panel.anchoredPosition = InventoryView.RightAt(1, up ? 32f : TabsView.Below);

            // Lowering, or a fit of zero, uses the saved full height.
            float height = up && fit > 0f ? Mathf.Min(_fullH, fit) : _fullH;
            // Resizes only when the height differs by more than half a unit, which keeps a no-op
            // call from touching layout.
            if (height > 0f && Mathf.Abs(panel.sizeDelta.y - height) > 0.5f)
                panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);
            _setH = panel.sizeDelta.y;
        }

        internal static string PatchHints(Harmony harmony)
        {
            // All four hint members are required; if any is missing, neither method is patched.
            Reflect.Begin();
            System.Reflection.MethodInfo buildPadCraft = Reflect.Method(
                typeof(HintBar), "BuildPadCraft", System.Type.EmptyTypes, true);
            System.Reflection.MethodInfo make = Reflect.Method(
                typeof(HintBar), "Build", new[] { typeof(int) }, true);
            _hintItems = Reflect.Field<HintBar, List<HintBar.Item>>("_items", true);
            _hintMode = Reflect.Field<HintBar, int>("_mode", true);
            _hintFinish = Reflect.Call<Action<HintBar, int, float>>(
                typeof(HintBar), "Finish", new[] { typeof(int), typeof(float) }, true);
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(buildPadCraft,
                prefix: new HarmonyMethod(typeof(CraftHost), "PadCraftHints"));
            harmony.Patch(make,
                postfix: new HarmonyMethod(typeof(CraftHost), "CraftKeyHints"));
            // Enables HintStep in the Tick postfix.
            _hintsOn = true;
            return null;
        }

        private static void CraftKeyHints(HintBar __instance, int mode)
        {
            // Adds to the keyboard hint bar only in mode 2, while a window is hinted and the hints
            // still work.
            if (mode != 2 || _hinted == null || _hintsBroken) return;
            _hintBar = __instance;
            Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", KeyBuild, HintUndo);
        }

        static bool PadCraftHints(HintBar __instance)
        {
            // Without a hinted window the original BuildPadCraft builds the bar.
            if (_hinted == null || _hintsBroken) return true;
            _hintBar = __instance;
            _hintBuilt = false;
            Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", HintBuild, HintUndo);
            // Skips the original only when HintBuild finished, so a failed build falls back to it.
            return !_hintBuilt;
        }

        internal static string PatchFallback(Harmony harmony)
        {
            // Needs the Tick hooks, since Fallback runs from TickPostfix.
            string fault = Hook(harmony);
            if (fault != null) return fault;

            Reflect.Begin();
            _fallback = Reflect.Call<Action<CraftView, bool, bool>>(
                typeof(CraftView), "Fallback", new[] { typeof(bool), typeof(bool) }, true);
            _show = Reflect.Call<Action<CraftView, bool>>(
                typeof(CraftView), "Show", new[] { typeof(bool) }, true);
            _vanilla = Reflect.Field<CraftView, CanvasGroup>("_vanilla", true);
            _applied = Reflect.Field<CraftView, bool>("_applied", true);
            _fallbackHide = Reflect.Field<CraftView, int>("_fallbackHide", true);
            // Missing members return before _fallbackOn is set, so the fallback stays off.
            if (Reflect.Missing != null) return Reflect.Missing;

            // The fallback still turns on without the anvil; only the anvil probe stays false.
            if (AnvilMissing != null)
                Plugin.Log.LogWarning("Runic Anvil / Book of the Halls windows: the anvil is left out (" + AnvilMissing + ")");
            _fallbackOn = true;
            return null;
        }

        /// <summary>While an unclaimed PoV window is open the vanilla panel is
        /// shown instead of TalmeVik UI's. True when that window is the anvil.</summary>
        private static bool Fallback(CraftView view, bool open)
        {
            // Returns false until PatchFallback has succeeded.
            if (!_fallbackOn) return false;

            bool foreign = _foreign(view);
            bool applied = _applied(view);
            bool found = false;
            bool anvil = false;
            // Runs only while TalmeVik UI's panel is applied, not showing a foreign view, and
            // open.
            if (applied && !foreign && open)
            {
                // Walks the enum values from Anvil up to ProbeBroken's last index.
                for (PovWindow which = PovWindow.Anvil; (int)which < ProbeBroken.Length; which++)
                {
                    // Claimed windows are handled by their registration; only unclaimed open ones
                    // trigger the swap.
                    if (!Claimed(which) && Open(which))
                    {
                        found = true;
                        // Any unclaimed open anvil makes the result true, which then hides the
                        // chest.
                        anvil |= which == PovWindow.Anvil;
                    }
                }
            }

            if (found)
            {
                _fallbackActive = true;
                // Repeated every tick while an unclaimed window is open: TalmeVik UI's panel
                // hidden, the vanilla fallback shown.
                _show(view, false);
                _fallback(view, true, false);
            }
            else if (_fallbackActive)
            {
                // The first tick with no unclaimed window open undoes the swap once.
                LeaveFallback(view);
            }

            // Tints the anvil buttons whenever the vanilla panel may show: in fallback, foreign,
            // or not applied.
            if (open && (_fallbackActive || foreign || !applied))
                TintButtons();

            return found && anvil;
        }

        private static void LeaveFallback(CraftView view)
        {
            _fallbackActive = false;
            // The flag is cleared first. When the panel is not applied or is foreign, the vanilla
            // group is left as it is.
            if (!_applied(view) || _foreign(view)) return;

            CanvasGroup group = _vanilla(view);
            if (group)
            {
                // Hides the vanilla group and stops it taking input.
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            // Resets the fallback counter and marks the view dirty so it redraws.
            _fallbackHide(view) = -1;
            CraftView.Dirty = true;
        }

        /// <summary>Colours PoV's anvil buttons on the vanilla panel by whether
        /// they can be used.</summary>
        private static void TintButtons()
        {
            // Does nothing without an inventory or crafting root.
            RectTransform crafting = InventoryGui.instance ? InventoryGui.instance.m_crafting : null;
            if (!crafting) return;

            // Searches at most every half second of unscaled time, so a paused game still rescans.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 0.5f;
                // Refills the shared Buttons list, inactive children included, then keeps only the
                // buttons named PT_AnvilButton.
                crafting.GetComponentsInChildren<Button>(true, Buttons);
                Buttons.RemoveAll(b => b.name != "PT_AnvilButton");
            }

            foreach (Button button in Buttons)
            {
                if (button && button.image)
                {
                    Color tint = button.interactable ? Usable : Unusable;
                    // Sets the colour only when it differs.
                    if (button.image.color != tint) button.image.color = tint;
                }
            }
        }

        private static readonly Action OwnTabStep = () =>
        {
            CraftView view = _scanView;
            Button[] buttons = _fbtn(view);
            RectTransform[] tabs = _tabs(view);
            TextMeshProUGUI[] texts = _tabTexts(view);
            Recycler provider = Recycling.Provider;
            // Drops the own tab only when recycling is TalmeVik UI's and its provider lives in
            // another assembly.
            bool otherProvider = Recycling.Ours && provider != null
                && provider.GetType().Assembly != typeof(CraftHost).Assembly;

            bool removed = false;
            int kept = 0;
            // Compacts the foreign buttons, dropping TalmeVik UI's recycle tab when recycling
            // comes from another assembly. Buttons [A, recycle, B] become [A, B, null]. Their
            // labels shift the same way.
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (otherProvider && button != null && button.name == "TalmeVikRecycleTab")
                {
                    removed = true;
                }
                else
                {
                    if (kept != i)
                    {
                        buttons[kept] = button;
                        // Foreign tabs and labels start at index 5, after TalmeVik UI's five own
                        // tabs. kept is below i here, so the label read has not been overwritten
                        // yet.
                        texts[5 + kept].text = texts[5 + i].text;
                    }
                    kept++;
                }
            }
            // Clears the slots freed by compaction so they read as empty.
            for (int i = kept; i < buttons.Length; i++)
                buttons[i] = null;

            // A tab is shown exactly when its button slot is filled.
            for (int i = 0; i < buttons.Length; i++)
            {
                bool on = buttons[i] != null;
                if (tabs[5 + i].gameObject.activeSelf != on)
                    tabs[5 + i].gameObject.SetActive(on);
            }

            // Reports a change only when the removed state flips; the ScanPostfix then returns
            // true.
            if (removed != _ownTabOut)
            {
                _ownTabOut = removed;
                _scanChanged = true;
            }
        };

        private static readonly Action OwnTabUndo = () =>
        {
            // On failure, sets the view's _fSig to 0.
            if (_scanView != null) _fSig(_scanView) = 0;
        };

        static readonly Action HoverOff = () =>
        {
            // Disables every tab hover image that is enabled, on the view just hidden.
            Image[] hover = _tabHover(_hoverView);
            for (int i = 0; i < hover.Length; i++)
                if (hover[i] && hover[i].enabled) hover[i].enabled = false;
        };

        private static readonly Action PadLeave = () =>
        {
            // Releases only after more than a frame without NoPad driving, so a window drawn every
            // frame keeps focus.
            if (_pad != null && _padRoot && Time.frameCount - _padFrame > 1)
            {
                _pad.Release();
                // The cover's focus ring, found by name under the pad root, is hidden with focus.
                Transform ring = _padRoot.Find("padfocus");
                if (ring && ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
            }
        };

        private static readonly Action RingOff = () =>
        {
            // Hides the focus ring when PadLeave fails.
            Transform ring = _padRoot ? _padRoot.Find("padfocus") : null;
            if (ring) ring.gameObject.SetActive(false);
        };

        private static readonly Action FallbackStep = () =>
        {
            // The return value feeds FramingStep.
            _povAnvil = Fallback(_tickView, _tickOpen);
        };

        private static readonly Action FallbackUndo = () =>
        {
            // Restores the panel if the fallback step fails.
            LeaveFallback(_tickView);
        };

        private static readonly Action FramingUndo = () =>
        {
            // Brings the chest back and lowers the panel.
            _chest.Restore();
            Raise(_tickView.Panel, false, 0f);
        };

        private static readonly Action FramingStep = () =>
        {
            // A shown window at the chest keeps the panel raised; otherwise it is lowered.
            bool atChest = _shown != null && _shown.AtChest;
            if (!atChest) Raise(_tickView.Panel, false, 0f);

            ContainerView chest = InventoryGuiPatches.Chest;
            // Hides the chest panel for a window at the chest or the vanilla anvil, and restores
            // it otherwise.
            if ((atChest || _povAnvil) && chest != null && chest.Panel)
            {
                _chest.Hide(chest.Panel);
                return;
            }
            _chest.Restore();
        };

        /// <summary>
        /// One HintFill shared by KeyBuild and HintBuild and reset by each.
        /// </summary>
        static readonly HintFill _hintFill = new HintFill();

        /// <summary>
        /// Extends the keyboard hint bar with the window's key hints and an Esc close hint.
        /// </summary>
        static readonly Action KeyBuild = () =>
        {
            HintBar hints = _hintBar;
            HintFill it = _hintFill;
            it.Root = hints.Panel;
            it.Items = _hintItems(hints);

            // Counts the leading active items; the last three are left out and get overwritten.
            int n = 0;
            while (n < it.Items.Count && it.Items[n].Root.gameObject.activeSelf) n++;
            // With 5 active items, N is 2 and X is 20 + w0 + 22 + w1 + 22.
            it.N = n - 3;
            it.X = 20f;
            for (int i = 0; i < it.N; i++) it.X += it.Items[i].Width + 22f;

            _hinted.KeyHints?.Invoke(it);
            it.Add(Loc.HintClose, "Esc");
            // Finishes with the count and the width minus 2.
            _hintFinish(hints, it.N, it.X - 2f);
        };

        /// <summary>Asks the hint bar to rebuild when the shown window or its
        /// pad phase changes.</summary>
        static readonly Action HintStep = () =>
        {
            // The phase comes from the window's PadPhase, or 0 when there is none.
            Window was = _shown;
            int phase = was != null ? was.PadPhase?.Invoke() ?? 0 : 0;
            if (was == _hinted && phase == _hintPhase) return;
            _hinted = was;
            _hintPhase = phase;
            HintBar hints = InventoryGuiPatches.Hints;
            // Setting mode to -1 makes the hint bar rebuild.
            if (hints != null) _hintMode(hints) = -1;
        };

        /// <summary>Builds the pad hint bar for the shown window.</summary>
        static readonly Action HintBuild = () =>
        {
            // Starts at item 0 and an offset of 20.
            HintBar hints = _hintBar;
            HintFill it = _hintFill;
            it.Root = hints.Panel;
            it.Items = _hintItems(hints);
            it.N = 0;
            it.X = 20f;

            // Without a PadHints action, a default place hint on A is added.
            if (_hinted.PadHints != null) _hinted.PadHints(it);
            else it.Add(Loc.HintPlace, Pad.Btn.A, default, "+");

            // The tab hint appears only when StepTab can run: a plain window and a bound PadTab.
            if (_hinted.Pov == PovWindow.None && _padTab != null)
                it.Add(Loc.HintPadTab, Pad.Btn.Right, Pad.Btn.Left, "/");
            it.Add(Loc.HintPadPanels, Pad.Btn.RB, Pad.Btn.LB, "/");
            it.Add(Loc.HintClose, Pad.Btn.B, default, "+");

            _hintFinish(hints, it.N, it.X - 2f);
            // Tells PadCraftHints to skip the original build.
            _hintBuilt = true;
        };

        static readonly Action HintUndo = () =>
        {
            // Clears the hinted window and forces a rebuild, so the original bar returns.
            _hinted = null;
            HintBar b = InventoryGuiPatches.Hints;
            if (b != null) _hintMode(b) = -1;
        };

        /// <summary>
        /// Tints for anvil buttons that can and cannot be used.
        /// </summary>
        private static readonly Color Usable = new Color(1f, 0.8f, 0.42f);
        private static readonly Color Unusable = new Color(0.55f, 0.55f, 0.55f);
        private static readonly List<Button> Buttons = new List<Button>();

        /// <summary>
        /// One registration: how a window is chosen, built, tied to a PoV window and a tab, and
        /// hinted.
        /// </summary>
        internal sealed class Window
        {
            public string Name;
            public string Id;
            public PovWindow Pov;
            /// <summary>
            /// Asked each tick; the first unbroken window that answers true gets the panel.
            /// </summary>
            public Func<CraftView, bool> Wanted;
            /// <summary>
            /// Builds the page into a fresh cover.
            /// </summary>
            public Func<CraftView, CraftCover, ICraftPage> Make;
            /// <summary>
            /// Passed to the cover; decides which panel children stay visible.
            /// </summary>
            public Func<string, bool> Keep;
            public bool AtChest;
            /// <summary>
            /// Called after the window breaks, to undo changes on the view.
            /// </summary>
            public Action<CraftView> Broke;
            /// <summary>
            /// The window's tab index; enables OnTab hooks and pad stepping.
            /// </summary>
            public Func<CraftView, int> Tab;
            public Action<CraftView> Leave;
            public Action<HintFill> PadHints;
            /// <summary>
            /// Changing value makes the hint bar rebuild.
            /// </summary>
            public Func<int> PadPhase;
            public Action<HintFill> KeyHints;
            /// <summary>
            /// Set once on failure; the window is skipped from then on.
            /// </summary>
            internal bool Broken;
            internal ICraftPage Page;
            internal CraftCover Cover;
            internal CraftView View;
            /// <summary>
            /// Width the page was built for; a change rebuilds it.
            /// </summary>
            internal float W;
            /// <summary>
            /// Passed to the cover as its sized flag; true unless set.
            /// </summary>
            public bool Sized = true;
        }

        /// <summary>Underlines a window's tab and hides TalmeVik UI's own
        /// underlines while it is lit.</summary>
        internal sealed class TabLight
        {
            /// <summary>
            /// Own underline node, made once and moved between tabs.
            /// </summary>
            private RectTransform _underline;
            /// <summary>
            /// One per TalmeVik UI tab, hiding its underline while lit.
            /// </summary>
            private readonly Unseen[] _talmeVikUnders = new Unseen[5];

            internal void Light(CraftView view, int tab)
            {
                // Needs the OnTab hook fields from HookTabs.
                RectTransform[] tabs = CraftHost._tabs(view);
                TextMeshProUGUI[] texts = CraftHost._tabTexts(view);
                RectTransform[] unders = CraftHost._tabUnder(view);

                // All five TalmeVik UI tabs are reset to the plain colour and their underlines
                // hidden, then only the given tab is lit.
                for (int i = 0; i < _talmeVikUnders.Length; i++)
                {
                    texts[i].color = TextStyles.Tab.Color;
                    _talmeVikUnders[i].Hide(unders[i]);
                }
                // Lights the given tab, which should be one of the first five.
                texts[tab].color = TextStyles.TabOn.Color;

                // Reparents the underline only when it is missing or under another tab.
                if (!_underline || _underline.parent != tabs[tab])
                {
                    if (!_underline)
                    {
                        // Made on first use under the tab, as a brass image.
                        _underline = Ui.Node(tabs[tab], "pu");
                        Ui.Img(_underline, null, Palette.Brass);
                    }
                    _underline.SetParent(tabs[tab], false);
                    // A 2-high strip along the tab's bottom edge, stretched to its width.
                    _underline.anchorMin = Vector2.zero;
                    _underline.anchorMax = new Vector2(1f, 0f);
                    _underline.pivot = Vector2.zero;
                    _underline.anchoredPosition = Vector2.zero;
                    _underline.sizeDelta = new Vector2(0f, 2f);
                }
                if (!_underline.gameObject.activeSelf) _underline.gameObject.SetActive(true);
            }

            internal void Off()
            {
                // Hides the underline and gives back the five TalmeVik UI underlines.
                if (_underline) _underline.gameObject.SetActive(false);
                for (int i = 0; i < _talmeVikUnders.Length; i++)
                    _talmeVikUnders[i].Restore();
            }

            internal void Drop()
            {
                // Destroys the underline; a later Light makes a new one.
                if (_underline) UnityEngine.Object.Destroy(_underline.gameObject);
            }
        }

        /// <summary>Fills the hint bar's items one after another.</summary>
        internal sealed class HintFill
        {
            /// <summary>
            /// State for one fill: root, items, next index N and offset X.
            /// </summary>
            internal RectTransform Root;
            internal List<HintBar.Item> Items;
            internal int N;
            internal float X;

            internal void Add(string text, Pad.Btn first, Pad.Btn? second = default, string join = "+")
            {
                // Fills item N and advances N; X grows by the item's width plus 22.
                X += HintBar.PadFill(HintBar.Get(Root, Items, N++), text, first, second, join) + 22f;
            }

            internal void Add(string text, string key)
            {
                // A text hint with one keyboard key.
                X += HintBar.PadText(HintBar.Get(Root, Items, N++), text, key) + 22f;
            }

            internal void Add(string text, string k1, string k2)
            {
                // A two-key hint joined with +.
                X += HintBar.Fill(HintBar.Get(Root, Items, N++), text, k1, k2, "+") + 22f;
            }
        }
    }
}

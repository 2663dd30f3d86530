/*
 * Hosts registered crafting pages inside the game's crafting panel and lines that panel up with
 * the anvil, map book and shop windows through Harmony patches on CraftView, InventoryGui, HintBar
 * and HudRoot. Each CraftView.Tick postfix draws the first live Window whose Wanted accepts the
 * view into its own CraftCover and releases every other Window. It then reapplies the name-keyed
 * covers for the crafting panel, bag and HUD, the fallback for unclaimed windows, the chest
 * framing and the hint bar, each through Plugin.Guard with its own broken flag and undo step. Hook
 * must succeed before pages or tick steps register; Add, BeforeTick and PatchFallback call it
 * first. _shown and _shownFrame, written in the tick postfix, are read by the pad, craft-button
 * and hint patches on the same or the next frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static HarmonyLib.AccessTools;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// All state is static, so there is one host per game session and every registered page shares
    /// the same patches.
    /// </summary>
    internal static class CraftHost
    {
        /// <summary>
        /// Set once the CraftView hooks have been attempted; _hookFault keeps the patch failure, so
        /// every later caller gets the same answer.
        /// </summary>
        private static bool _hooked;
        private static string _hookFault;

        /// <summary>
        /// Bound by reflection in Hook; _foreign being true means TickPostfix shows no page on that
        /// view.
        /// </summary>
        private static FieldRef<CraftView, bool> _foreign;
        private static FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem;
        /// <summary>
        /// Static field references on RunicAnvilWindow, bound in FindAnvil; they stay unusable
        /// whenever AnvilMissing is set.
        /// </summary>
        private static FieldRef<RectTransform> _anvilWindow;
        private static FieldRef<Container> _anvilShown;
        /// <summary>
        /// Null when RuneChestWindow.window is absent or the personal-station patch failed;
        /// PersonalChestWindow then returns null and the whole chest panel is hidden instead.
        /// </summary>
        private static FieldRef<RectTransform> _chestWindow;

        /// <summary>
        /// The window drawn in the latest tick, or null; it is set only after its Draw succeeded.
        /// </summary>
        private static Window _shown;
        /// <summary>
        /// Optional; stays null when CraftView has no PadTab(int), and then the d-pad tab keys and
        /// their hint are skipped.
        /// </summary>
        private static Action<CraftView, int> _padTab;
        /// <summary>
        /// Rebuilt only when the shown page's root changes, so focus state survives from frame to
        /// frame on the same page.
        /// </summary>
        private static PadScope _pad;

        private const string ChestWindowMissing =
            "Crafting panel at the Runic Anvil: PoV PassiveTree.UI.RuneChestWindow.window not found; " +
            "TalmeVik's chest panel is hidden whole at Beyond's personal anvil too";

        private static bool _tabsHooked;
        private static string _tabsFault;

        /// <summary>
        /// Registration record for one page. The public fields are filled by the registrant, while
        /// Broken, Page, Cover, View and W are managed here. Wanted runs every tick, Make runs once
        /// per cover lifetime, Leave runs when another tab is picked and Broke runs after the page
        /// is turned off.
        /// </summary>
        internal sealed class Window
        {
            public string Name;
            public string Id;
            public PovWindow Pov;
            public Func<CraftView, bool> Wanted;
            public Func<CraftView, CraftCover, ICraftPage> Make;
            public Func<string, bool> Keep;
            public bool AtChest;
            public bool Bare;
            public Action<CraftView> Broke;
            /// <summary>
            /// Once true it is never cleared here, so the window is skipped for the rest of the
            /// session.
            /// </summary>
            internal bool Broken;
            internal ICraftPage Page;
            internal CraftCover Cover;
            internal CraftView View;
            /// <summary>
            /// Panel width minus 44 when the page was built. Any exact change in that value
            /// rebuilds the page in Draw.
            /// </summary>
            internal float W;
            public Func<CraftView, int> Tab;
            public Action<CraftView> Leave;
            public Action<HintFill> PadHints;
            public Func<int> PadPhase;
            public Action<HintFill> KeyHints;
            public bool Sized = true;
        }

        /// <summary>
        /// Kept in registration order: the first live window whose Wanted returns true wins the
        /// tick.
        /// </summary>
        private static readonly List<Window> Windows = new List<Window>();

        /// <summary>
        /// The crafting panel takes drops only while no cover hides it.
        /// </summary>
        internal static bool TakesDrops => !Covered;

        /// <summary>
        /// Null when both anvil fields were found, otherwise a message. AnvilOpen,
        /// PersonalChestWindow and PatchFallback check it before touching the anvil fields.
        /// </summary>
        internal static string AnvilMissing { get; private set; }
        /// <summary>
        /// Indexed by (int)PovWindow in Open, so every value passed there must be below 5. A true
        /// entry stops that window from ever being asked again.
        /// </summary>
        private static readonly bool[] ProbeBroken = new bool[5];
        /// <summary>
        /// Frame on which NoPad last drove the pad scope; PadLeave releases focus once more than
        /// one frame has passed.
        /// </summary>
        private static int _padFrame = -1;
        /// <summary>
        /// Steps run at the start of every Tick prefix, in the order they were added.
        /// </summary>
        private static readonly List<Action<CraftView>> Before = new List<Action<CraftView>>();
        /// <summary>
        /// Steps run after InventoryGui.Hide, in the order they were added; duplicates are not
        /// filtered.
        /// </summary>
        private static readonly List<Action> HideSteps = new List<Action>();

        /// <summary>
        /// Patches CraftView.Tick, PadTick and InventoryGui.OnCraftPressed once. A missing required
        /// member returns its message without setting _hooked, so a later call tries again. Anvil
        /// and chest lookups only switch off their own features.
        /// </summary>
        internal static string Hook(Harmony harmony)
        {
            if (_hooked) return _hookFault;

            // The HUD hooks have their own once-only flag and only log on failure, so a retry
            // never patches them twice and never blocks the rest.
            HookHud(harmony);

            // The lookups after Begin are checked together through Reflect.Missing below.
            Reflect.Begin();
            var tick = Reflect.Method(typeof(CraftView), "Tick", new[] { typeof(bool), typeof(bool) });
            _foreign = Reflect.Field<CraftView, bool>("_foreign");
            _dragItem = Reflect.Field<InventoryGui, ItemDrop.ItemData>("m_dragItem");
            if (Reflect.Missing != null) return Reflect.Missing;

            // A failed anvil lookup leaves AnvilMissing set, which switches off only anvil
            // detection.
            try { FindAnvil(); }
            catch (Exception e)
            {
                AnvilMissing = "PoV PassiveTree.UI.RunicAnvilWindow (" + e.GetType().Name + ")";
            }

            try { FindChestWindow(); }
            catch (Exception e)
            {
                // Also cleared when BeyondPersonal.Patch threw after the window was found, so the
                // personal-anvil path is never taken half-set-up.
                _chestWindow = null;
                Plugin.Log.LogWarning("Crafting panel at the Runic Anvil: PoV PassiveTree.UI.RuneChestWindow.window not found; " +
                                      "TalmeVik's chest panel is hidden whole at Beyond's personal anvil too (" +
                                      e.GetType().Name + ")");
            }

            try
            {
                harmony.Patch(tick,
                    prefix: new HarmonyMethod(typeof(CraftHost), nameof(TickPrefix)),
                    postfix: new HarmonyMethod(typeof(CraftHost), nameof(TickPostfix)));
                // The trailing false makes these lookups optional and returns null when absent.
                // Priority.First + 1 puts the NoCraft prefix ahead of other prefixes, even those
                // at Priority.First.
                var onCraft = Reflect.Method(typeof(InventoryGui), "OnCraftPressed", null, false);
                if (onCraft != null)
                    harmony.Patch(onCraft,
                        prefix: new HarmonyMethod(typeof(CraftHost), nameof(NoCraft)) { priority = Priority.First + 1 });
                var padTick = Reflect.Method(typeof(CraftView), "PadTick", Type.EmptyTypes, false);
                _padTab = Reflect.Call<Action<CraftView, int>>(typeof(CraftView), "PadTab", new[] { typeof(int) }, false);
                _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs", false);
                _onTab = Reflect.Call<Action<CraftView, int>>(typeof(CraftView), "OnTab", new[] { typeof(int) }, false);
                // The PadTick prefix takes over gamepad input while a page is shown; a true return
                // hands the frame back to the original.
                if (padTick != null)
                    harmony.Patch(padTick,
                        prefix: new HarmonyMethod(typeof(CraftHost), nameof(NoPad)));
            }
            catch (Exception e) { _hookFault = "TalmeVik CraftView hooks: " + e.Message; }

            _hooked = true;
            return _hookFault;
        }

        /// <summary>
        /// Harmony prefix on CraftView.PadTick: true runs the original and false skips it. Any
        /// exception breaks the shown window and returns true, so the original regains control in
        /// that same frame.
        /// </summary>
        private static bool NoPad(CraftView __instance)
        {
            // NoCraft is true when no page was shown this frame or the last one, so _shown is
            // non-null past this line.
            if (NoCraft()) return true;
            var window = _shown;
            if (window.Broken) return true;
            try
            {
                // Only pages not tied to an anvil, map book or shop window step the view's tabs
                // with the d-pad.
                if (_shown.Pov == PovWindow.None && _padTab != null)
                {
                    if (Pad.Down(Pad.Btn.DpadLeft)) StepTab(__instance, -1);
                    else if (Pad.Down(Pad.Btn.DpadRight)) StepTab(__instance, 1);
                }

                // Book and Shop pages are not driven here, yet the false return below still skips
                // the original PadTick for them.
                if (_shown.Pov == PovWindow.None || _shown.Pov == PovWindow.Anvil || _shown.Pov == PovWindow.Glass)
                {
                    var root = _shown.Cover.Root;
                    if (_padRoot != root)
                    {
                        _padRoot = root;
                        _pad = new PadScope(root);
                    }
                    // The inventory's active group is read before Drive. If driving the scope
                    // changed it, CraftState.SetActiveGroup puts the earlier value back.
                    var gui = InventoryGui.instance;
                    var group = gui ? gui.ActiveGroup : -1;
                    _pad.Default = PadDefault;
                    _pad.Drive();
                    if (gui && gui.ActiveGroup != group) CraftState.SetActiveGroup(gui, group, false);
                    _padFrame = Time.frameCount;
                }
            }
            catch (Exception e) { Fail(window, __instance, e); return true; }
            return false;
        }

        private static FieldRef<CraftView, RectTransform[]> _tabs;
        private static Action<CraftView, int> _onTab;

        /// <summary>
        /// Moves to the next visible tab in direction dir, wrapping at both ends and skipping null
        /// or inactive tabs. The caller reaches this only when _padTab is bound.
        /// </summary>
        private static void StepTab(CraftView view, int dir)
        {
            int now = _shown.Tab != null ? _shown.Tab(view) : -1;
            var tabs = _tabs?.Invoke(view);
            // Without the window's own tab index or the reflected tab members, the view's own
            // PadTab does the stepping.
            if (now < 0 || tabs == null || _onTab == null) { _padTab(view, dir); return; }
            for (int step = 1; step < tabs.Length; step++)
            {
                // C# % keeps the sign, so the array length is added before taking the remainder
                // again. With 6 tabs, now 0 and dir -1: (-1 % 6 + 6) % 6 = 5. step stops at Length
                // - 1, so the current tab is never picked, and with no other visible tab nothing
                // happens.
                int next = ((now + dir * step) % tabs.Length + tabs.Length) % tabs.Length;
                if (!tabs[next] || !tabs[next].gameObject.activeSelf) continue;
                _onTab(view, next);
                Click.Play();
                return;
            }
        }

        /// <summary>
        /// AnvilMissing ends up null only when both static fields were found.
        /// </summary>
        private static void FindAnvil()
        {
            Reflect.Begin();
            _anvilWindow = Reflect.Static<RectTransform>(typeof(RunicAnvilWindow), "window");
            _anvilShown = Reflect.Static<Container>(typeof(RunicAnvilWindow), "shown");
            AnvilMissing = Reflect.Missing;
        }

        /// <summary>
        /// The window field is optional; BeyondPersonal.Patch throwing lands in Hook's catch, which
        /// clears _chestWindow again.
        /// </summary>
        private static void FindChestWindow()
        {
            _chestWindow = Reflect.Static<RectTransform>(typeof(RuneChestWindow), "window", false);
            if (_chestWindow == null) Plugin.Log.LogWarning(ChestWindowMissing);
            BeyondPersonal.Patch();
        }

        /// <summary>
        /// A window with a Tab also needs the OnTab hooks. On any fault the window is not
        /// registered and the message goes back to the caller.
        /// </summary>
        internal static string Add(HarmonyLib.Harmony harmony, Window window)
        {
            var fault = Hook(harmony);
            if (fault == null && window.Tab != null) fault = HookTabs(harmony);
            if (fault == null) Windows.Add(window);
            return fault;
        }

        /// <summary>
        /// Same retry rule as Hook: a missing member returns before _tabsHooked is set, so the next
        /// Add tries again.
        /// </summary>
        private static string HookTabs(HarmonyLib.Harmony harmony)
        {
            if (_tabsHooked) return _tabsFault;
            Reflect.Begin();
            var onTab = Reflect.Method(typeof(CraftView), "OnTab", new[] { typeof(int) });
            _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs");
            _tabUnder = Reflect.Field<CraftView, RectTransform[]>("_tabUnder");
            _tabTexts = Reflect.Field<CraftView, TextMeshProUGUI[]>("_tabTexts");
            if (Reflect.Missing != null) return Reflect.Missing;
            try
            {
                harmony.Patch(onTab,
                    prefix: new HarmonyMethod(typeof(CraftHost), nameof(TabPrefix)),
                    postfix: new HarmonyMethod(typeof(CraftHost), nameof(TabPostfix)));
            }
            catch (Exception e) { _tabsFault = "TalmeVik CraftView.OnTab hook: " + e.Message; }
            _tabsHooked = true;
            return _tabsFault;
        }

        /// <summary>
        /// Before the view switches to tab i, Leave runs for every live window whose own tab
        /// differs from i, whether or not its tab was the active one.
        /// </summary>
        private static void TabPrefix(CraftView __instance, int i)
        {
            foreach (var window in Windows)
            {
                if (window.Broken || window.Tab == null || window.Leave == null) continue;
                try
                {
                    if (i != window.Tab(__instance)) window.Leave(__instance);
                }
                catch (Exception e) { Fail(window, __instance, e); }
            }
        }

        /// <summary>
        /// TickPostfix draws pages only while _foreign is false. After a switch to a tab owned by a
        /// registered window, LeaveForeign is called on the view.
        /// </summary>
        private static void TabPostfix(CraftView __instance, int i)
        {
            foreach (var window in Windows)
            {
                if (window.Broken || window.Tab == null) continue;
                try
                {
                    if (i == window.Tab(__instance)) __instance.LeaveForeign();
                }
                catch (Exception e) { Fail(window, __instance, e); }
            }
        }

        /// <summary>
        /// Requires _tabs to be bound. Example: first tab at anchored y -10 gives 10 + 36 + 12 =
        /// 58.
        /// </summary>
        internal static float TabTop(CraftView view)
        {
            return -_tabs(view)[0].anchoredPosition.y + 36f + 12f;
        }

        /// <summary>
        /// Keep predicate that matches names exactly and case-sensitively: "tab3" and "tabs" pass,
        /// "Tab" and "bg2" do not.
        /// </summary>
        internal static bool TabKeeps(string name)
        {
            return name == "bg" || name == "inner" || name == "orn" ||
                   name == "station" || name.StartsWith("tab", StringComparison.Ordinal);
        }

        internal static string BeforeTick(HarmonyLib.Harmony harmony, Action<CraftView> step)
        {
            var fault = Hook(harmony);
            if (fault == null) Before.Add(step);
            return fault;
        }

        private static readonly UnityEngine.Color Usable = new UnityEngine.Color(1f, 0.8f, 0.42f);
        private static readonly UnityEngine.Color Unusable = new UnityEngine.Color(0.55f, 0.55f, 0.55f);
        /// <summary>
        /// Cache of the anvil buttons under m_crafting, refreshed by TintButtons at most every half
        /// second.
        /// </summary>
        private static readonly List<UnityEngine.UI.Button> Buttons = new List<UnityEngine.UI.Button>();
        private static FieldRef<CraftView, UnityEngine.RectTransform[]> _tabUnder;
        private static FieldRef<CraftView, TMPro.TextMeshProUGUI[]> _tabTexts;

        /// <summary>
        /// Marks one tab as selected: all tab texts go back to the plain tab style, the view's own
        /// underlines are hidden and a single brass underline is moved under the chosen tab.
        /// </summary>
        internal sealed class TabLight
        {
            private RectTransform _underline;

            internal void Light(CraftView view, int tab)
            {
                var tabs = _tabs(view);
                var texts = _tabTexts(view);
                var unders = _tabUnder(view);
                // Bound by the five-element Unseen array, so the view must have at least five tab
                // texts and underlines; tab must index into both tabs and texts.
                for (int i = 0; i < _talmeVikUnders.Length; i++)
                {
                    texts[i].color = TextStyles.Tab.Color;
                    _talmeVikUnders[i].Hide(unders[i], false);
                }
                texts[tab].color = TextStyles.TabOn.Color;
                // The underline is created and re-anchored only when missing or parented to
                // another tab: anchors span the bottom edge, with a height of 2.
                if (!_underline || _underline.parent != tabs[tab])
                {
                    if (!_underline)
                    {
                        _underline = Ui.Node(tabs[tab], "pu");
                        Ui.Img(_underline, null, Palette.Brass);
                    }
                    _underline.SetParent(tabs[tab], false);
                    _underline.anchorMin = Vector2.zero;
                    _underline.anchorMax = new Vector2(1f, 0f);
                    _underline.pivot = Vector2.zero;
                    _underline.anchoredPosition = Vector2.zero;
                    _underline.sizeDelta = new Vector2(0f, 2f);
                }
                if (!_underline.gameObject.activeSelf) _underline.gameObject.SetActive(true);
            }

            /// <summary>
            /// Shows the view's own underlines again and hides the added one without destroying it,
            /// so Light can reuse it.
            /// </summary>
            internal void Off()
            {
                if (_underline) _underline.gameObject.SetActive(false);
                for (int i = 0; i < _talmeVikUnders.Length; i++) _talmeVikUnders[i].Restore();
            }

            internal void Drop()
            {
                if (_underline) Object.Destroy(_underline.gameObject);
            }

            private readonly Unseen[] _talmeVikUnders = new Unseen[5];
        }

        /// <summary>
        /// Names of callers that currently want the crafting panel hidden. A HashSet, so a name
        /// added twice still needs only one removal.
        /// </summary>
        private static readonly HashSet<string> CraftHolders = new HashSet<string>();

        internal static ItemDrop.ItemData Dragged
        {
            get
            {
                var gui = InventoryGui.instance;
                return gui ? _dragItem(gui) : null;
            }
        }
        internal static bool Covered { get; private set; }
        private static Unseen _craftCover;
        private static Unseen _tabCover;
        private static RectTransform _craftPanel;
        private static bool _coverBroken;

        /// <summary>
        /// When the crafting panel instance changes, all earlier holders are dropped because they
        /// referred to the old panel.
        /// </summary>
        internal static void CoverCraft(string who, bool on)
        {
            var craft = Patches.InventoryGuiPatches.Craft != null ? Patches.InventoryGuiPatches.Craft.Panel : null;
            if ((object)craft != _craftPanel)
            {
                CraftHolders.Clear();
                _craftPanel = craft;
            }
            if (on) CraftHolders.Add(who); else CraftHolders.Remove(who);
            ApplyCover(craft);
        }

        /// <summary>
        /// The panel is hidden only while it is active in the hierarchy. Covered reflects whether
        /// the cover really took effect, not just whether holders exist.
        /// </summary>
        private static void ApplyCover(RectTransform craft)
        {
            var panel = CraftHolders.Count > 0 ? craft : null;
            if (panel && panel.gameObject.activeInHierarchy) _craftCover.Hide(panel, false);
            else _craftCover.Restore();
            Covered = _craftCover.On;
            ApplyTabs();
        }

        /// <summary>
        /// The tab strip stays hidden while either the crafting panel or the bag is held.
        /// </summary>
        private static void ApplyTabs()
        {
            var tabs = (CraftHolders.Count > 0 || _bagOn) && Patches.InventoryGuiPatches.Tabs != null
                ? Patches.InventoryGuiPatches.Tabs.Panel
                : null;
            if (tabs)
            {
                _tabCover.Hide(tabs, false);
                return;
            }
            _tabCover.Restore();
        }

        private static readonly Action ReapplyCover = delegate { ApplyCover(_craftPanel); };
        /// <summary>
        /// Undo for a failed crafting cover. The tab cover is kept when the bag still holds it.
        /// </summary>
        private static readonly Action DropCover = delegate
        {
            CraftHolders.Clear();
            _craftCover.Restore();
            if (!_bagOn) _tabCover.Restore();
            Covered = false;
        };

        private static Unseen _bagCover;
        private static Unseen _hintCover;
        private static Unseen _packCover;
        private static RectTransform _bagPanel;
        private static bool _bagBroken;

        /// <summary>
        /// Ignored once the bag cover broke or the CraftView hooks failed. Holders are stamped with
        /// the current frame and must call again every frame, or the next Live check drops them.
        /// </summary>
        internal static void CoverBag(string who, bool on)
        {
            if (!_bagBroken && _hooked && _hookFault == null)
            {
                var view = Patches.InventoryGuiPatches.View;
                var panel = view != null ? view.Panel : null;
                if ((object)panel != _bagPanel)
                {
                    BagHolders.Clear();
                    _bagPanel = panel;
                }
                BagHolders.Set(who, on);
                // The cover is applied at once rather than waiting for the next tick.
                Plugin.Guard(ref _bagBroken, "Bag cover", ReapplyBag, DropBag);
            }
        }

        private static readonly Holders BagHolders = new Holders();
        private static bool _bagOn;
        private static Unseen _chest;
        private static Transform _chestPanel;
        /// <summary>
        /// Parallel lists: _chestUnseen[i] holds the hide state for _chestHeld[i].
        /// </summary>
        private static readonly List<Transform> _chestHeld = new List<Transform>();
        private static readonly List<Unseen> _chestUnseen = new List<Unseen>();
        private static bool _framingBroken;
        /// <summary>
        /// _setH is the height Raise last set and _fullH the panel height to go back to when
        /// lowering.
        /// </summary>
        private static bool _raised;
        private static RectTransform _raisedPanel;
        private static float _setH;
        private static float _fullH;
        private static bool _hideHooked;

        /// <summary>
        /// Live prunes holders not renewed within the last frame. While none remain, null is passed
        /// to each cover instead of a panel.
        /// </summary>
        private static readonly Action ReapplyBag = delegate
        {
            _bagOn = BagHolders.Live();
            var view = _bagOn ? Patches.InventoryGuiPatches.View : null;
            _bagCover.Hide(view != null ? view.Panel : null, false);
            _hintCover.Hide(_bagOn ? Patches.InventoryGuiPatches.Hints?.Panel : null, false);
            _packCover.Hide(_bagOn ? Patches.InventoryGuiPatches.Backpack?.Panel : null, false);
            ApplyTabs();
        };
        private static readonly Action DropBag = delegate
        {
            BagHolders.Clear();
            _bagOn = false;
            _bagCover.Restore();
            _hintCover.Restore();
            _packCover.Restore();
            if (CraftHolders.Count == 0) _tabCover.Restore();
        };

        /// <summary>
        /// Name-to-frame map for holders that must renew every frame. Set on stamps the current
        /// frame, and Live removes stamps more than one frame old: a stamp from frame 100 survives
        /// Live at frame 101 and is dropped at frame 102.
        /// </summary>
        private sealed class Holders
        {
            private readonly Dictionary<string, int> _at = new Dictionary<string, int>();
            private readonly List<string> _gone = new List<string>();

            internal int Count => _at.Count;

            internal void Set(string who, bool on)
            {
                // Removing from an empty map returns at once.
                if (!on && _at.Count == 0) return;
                if (on)
                {
                    _at[who] = Time.frameCount;
                    return;
                }
                _at.Remove(who);
            }

            internal void Clear()
            {
                _at.Clear();
            }

            internal bool Live()
            {
                foreach (var pair in _at)
                    if (Time.frameCount - pair.Value > 1) _gone.Add(pair.Key);
                for (int i = 0; i < _gone.Count; i++) _at.Remove(_gone[i]);
                _gone.Clear();
                return _at.Count > 0;
            }
        }

        private static FieldRef<InventoryGui, UnityEngine.Animator> _guiAnim;
        private static bool _craftAfterCloseBroken;

        internal static string PatchCraftAfterClose(HarmonyLib.Harmony harmony)
        {
            Reflect.Begin();
            _guiAnim = Reflect.Field<InventoryGui, UnityEngine.Animator>("m_animator");
            if (Reflect.Missing != null) return Reflect.Missing;
            return AfterHide(harmony, CraftAfterClose);
        }

        /// <summary>
        /// Runs after InventoryGui.Hide, only when the animator's "visible" flag is already false.
        /// If both the craft and upgrade tabs are interactable and the craft tab is active, the
        /// craft tab is made non-interactable.
        /// </summary>
        private static void CraftAfterClose()
        {
            Plugin.Guard(ref _craftAfterCloseBroken, "Craft tab after closing", () =>
            {
                var gui = InventoryGui.instance;
                if (!gui || _guiAnim(gui).GetBool("visible")) return;
                var craft = gui.m_tabCraft;
                var up = gui.m_tabUpgrade;
                if (!craft || !up) return;
                if (craft.interactable && up.interactable && craft.gameObject.activeSelf) craft.interactable = false;
            }, null);
        }

        /// <summary>
        /// Patches InventoryGui.Hide only once, but every call adds its step. If Hide cannot be
        /// found, the step is not added and the message is returned.
        /// </summary>
        internal static string AfterHide(HarmonyLib.Harmony harmony, Action step)
        {
            if (!_hideHooked)
            {
                Reflect.Begin();
                var hide = Reflect.Method(typeof(InventoryGui), "Hide");
                if (Reflect.Missing != null) return Reflect.Missing;
                harmony.Patch(hide,
                    postfix: new HarmonyMethod(typeof(CraftHost), nameof(HidePostfix)));
                _hideHooked = true;
            }
            HideSteps.Add(step);
            return null;
        }

        private static void HidePostfix() { for (int i = 0; i < HideSteps.Count; i++) HideSteps[i](); }

        private static FieldRef<CraftView, UnityEngine.UI.Button[]> _fbtn;
        private static FieldRef<CraftView, int> _fSig;
        private static bool _ownTabBroken;
        private static bool _ownTabOut;
        private static bool _scanChanged;
        private static CraftView _scanView;

        internal static string PatchRecycleOwnTab(HarmonyLib.Harmony harmony)
        {
            Reflect.Begin();
            var scan = Reflect.Method(typeof(CraftView), "ScanForeign", Type.EmptyTypes);
            _fbtn = Reflect.Field<CraftView, UnityEngine.UI.Button[]>("_fbtn");
            _fSig = Reflect.Field<CraftView, int>("_fSig");
            _tabs = Reflect.Field<CraftView, RectTransform[]>("_tabs");
            _tabTexts = Reflect.Field<CraftView, TextMeshProUGUI[]>("_tabTexts");
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(scan, postfix: new HarmonyMethod(typeof(CraftHost), nameof(ScanPostfix)));
            return null;
        }

        /// <summary>
        /// Sets __result to true only when the removal of the own recycle tab flipped during this
        /// scan, so the caller of ScanForeign sees a change.
        /// </summary>
        private static void ScanPostfix(CraftView __instance, ref bool __result)
        {
            _scanView = __instance;
            _scanChanged = false;
            Plugin.Guard(ref _ownTabBroken, "TalmeVik Recycle's own tab", OwnTabStep, OwnTabUndo);
            if (_scanChanged) __result = true;
        }

        /// <summary>
        /// When another assembly provides recycling, the button named "TalmeVikRecycleTab" is
        /// removed from _fbtn and the later buttons shift forward. Foreign slot i uses tabs[5 + i]
        /// and texts[5 + i]. Example: buttons A, R, B with R removed: B moves to slot 1 with its
        /// text copied from texts[7] to texts[6], slot 2 is nulled and tabs[7] is deactivated.
        /// </summary>
        private static readonly Action OwnTabStep = delegate
        {
            var view = _scanView;
            var buttons = _fbtn(view);
            var tabs = _tabs(view);
            var texts = _tabTexts(view);
            var provider = Recycling.Provider;
            bool hide = Recycling.Ours && provider != null &&
                        provider.GetType().Assembly != typeof(CraftHost).Assembly;
            bool removed = false;
            int kept = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                if (hide && button != null && button.name == "TalmeVikRecycleTab")
                {
                    removed = true;
                    continue;
                }
                if (kept != i)
                {
                    buttons[kept] = button;
                    texts[5 + kept].text = texts[5 + i].text;
                }
                kept++;
            }
            for (int i = kept; i < buttons.Length; i++) buttons[i] = null;
            for (int i = 0; i < buttons.Length; i++)
            {
                bool on = buttons[i] != null;
                if (tabs[5 + i].gameObject.activeSelf != on) tabs[5 + i].gameObject.SetActive(on);
            }
            // _scanChanged is raised only when the removed state differs from the previous scan.
            if (removed != _ownTabOut)
            {
                _ownTabOut = removed;
                _scanChanged = true;
            }
        };

        /// <summary>
        /// On failure the last scanned view's _fSig is zeroed.
        /// </summary>
        private static readonly Action OwnTabUndo = delegate
        {
            if (_scanView != null) _fSig(_scanView) = 0;
        };

        private static FieldRef<CraftView, Image[]> _tabHover;
        private static bool _hoverBroken;
        private static CraftView _hoverView;

        internal static string PatchTabHover(HarmonyLib.Harmony harmony)
        {
            Reflect.Begin();
            var show = Reflect.Method(typeof(CraftView), "Show", new[] { typeof(bool) });
            _tabHover = Reflect.Field<CraftView, Image[]>("_tabHover");
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(show, postfix: new HarmonyMethod(typeof(CraftHost), nameof(ShowPostfix)));
            return null;
        }

        /// <summary>
        /// Only the closing call matters: after Show(false) every enabled tab hover image of that
        /// view is switched off.
        /// </summary>
        private static void ShowPostfix(CraftView __instance, bool on)
        {
            if (on) return;
            _hoverView = __instance;
            Plugin.Guard(ref _hoverBroken, "Tab hover after closing", HoverOff, null);
        }

        private static readonly Action HoverOff = delegate
        {
            foreach (var hover in _tabHover(_hoverView))
                if (hover && hover.enabled) hover.enabled = false;
        };

        /// <summary>
        /// Holders must renew every frame, as with the bag.
        /// </summary>
        internal static void CoverHud(string who, bool on)
        {
            HudHolders.Set(who, on);
        }

        private static readonly Holders HudHolders = new Holders();
        private static int _hudFrame = -1;
        private static bool _hudHooked, _hudBroken, _hudOn;

        /// <summary>
        /// Runs once even when it fails; failures only log, and then no HUD cover ever applies.
        /// </summary>
        private static void HookHud(HarmonyLib.Harmony harmony)
        {
            if (_hudHooked) return;
            _hudHooked = true;
            Reflect.Begin();
            var scan = Reflect.Method(typeof(Hud.HudRoot), "TabScan");
            var show = Reflect.Getter(typeof(Hud.HudRoot), "TabOn");
            _tabAll = Reflect.Static<bool>(typeof(Hud.HudRoot), "_tabAll");
            if (Reflect.Missing != null)
            {
                Plugin.Log.LogWarning("TalmeVik HUD cover off (" + Reflect.Missing + ")");
                return;
            }
            try
            {
                harmony.Patch(scan, postfix: new HarmonyMethod(typeof(CraftHost), nameof(TabScanPostfix)));
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(CraftHost), nameof(TabOnPostfix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("TalmeVik HUD cover off: " + e.Message); }
        }

        private static void TabScanPostfix()
        {
            Plugin.Guard(ref _hudBroken, "TalmeVik HUD cover", HudStep, HudUndo);
        }

        /// <summary>
        /// Forces the TabOn getter to true while a HUD holder was live at a TabScan within the last
        /// frame.
        /// </summary>
        private static void TabOnPostfix(ref bool __result)
        {
            if (_hudOn && Time.frameCount - _hudFrame <= 1) __result = true;
        }

        /// <summary>
        /// Also false once the raised panel has been destroyed.
        /// </summary>
        internal static bool Raised => _raised && _raisedPanel;

        /// <summary>
        /// Throws if the anvil fields were never bound; callers check AnvilMissing first.
        /// </summary>
        internal static Container AnvilBox { get { return _anvilShown(); } }

        /// <summary>
        /// Asks whether one of the external windows is open. An exception marks that kind broken
        /// for good, so later calls return false without asking again.
        /// </summary>
        internal static bool Open(PovWindow which)
        {
            if (ProbeBroken[(int)which]) return false;
            try
            {
                switch (which)
                {
                    case PovWindow.Anvil: return AnvilOpen();
                    case PovWindow.Book: return BookOpen();
                    case PovWindow.Shop: return ShopOpen();
                    // GlassOpen is set from outside; while it is null, Glass counts as closed.
                    case PovWindow.Glass: return GlassOpen != null && GlassOpen();
                    default: return false;
                }
            }
            catch (Exception e)
            {
                ProbeBroken[(int)which] = true;
                Plugin.Log.LogError("Crafting panel windows: PoV's " + which + " window can no longer be asked whether it is open: " + e);
                return false;
            }
        }

        internal static Func<bool> GlassOpen;

        private static bool AnvilOpen()
        {
            if (AnvilMissing != null) return false;
            var w = _anvilWindow();
            // Open means the window object exists and is active and a shown container is set.
            return w && w.gameObject.activeSelf && _anvilShown();
        }

        private static bool BookOpen()
        {
            return HallMapWindow.IsOpen;
        }

        private static bool ShopOpen()
        {
            return HallMapShopWindow.IsOpen;
        }

        /// <summary>
        /// A window kind claimed by a live page is handled by that page, so the fallback and the
        /// chest rules skip it.
        /// </summary>
        private static bool Claimed(PovWindow which)
        {
            foreach (var window in Windows)
                if (window.Pov == which && !window.Broken) return true;
            return false;
        }

        private static Action<CraftView, bool, bool> _fallback;
        private static FieldRef<CraftView, bool> _applied;
        private static FieldRef<CraftView, int> _fallbackHide;
        private static FieldRef<CraftView, CanvasGroup> _vanilla;
        private static Action<CraftView, bool> _show;

        /// <summary>
        /// Enables the fallback only after Hook succeeded and all CraftView members were found. A
        /// missing anvil only logs, and then the anvil is never seen as open.
        /// </summary>
        internal static string PatchFallback(HarmonyLib.Harmony harmony)
        {
            var fault = Hook(harmony);
            if (fault != null) return fault;

            Reflect.Begin();
            _fallback = Reflect.Call<Action<CraftView, bool, bool>>(typeof(CraftView), "Fallback", new[] { typeof(bool), typeof(bool) });
            _show = Reflect.Call<Action<CraftView, bool>>(typeof(CraftView), "Show", new[] { typeof(bool) });
            _vanilla = Reflect.Field<CraftView, CanvasGroup>("_vanilla");
            _applied = Reflect.Field<CraftView, bool>("_applied");
            _fallbackHide = Reflect.Field<CraftView, int>("_fallbackHide");
            if (Reflect.Missing != null) return Reflect.Missing;

            if (AnvilMissing != null)
                Plugin.Log.LogWarning("Runic Anvil / Book of the Halls windows: the anvil is left out (" + AnvilMissing + ")");
            _fallbackOn = true;
            return null;
        }

        private static bool _fallbackOn;
        private static bool _fallbackActive;
        private static bool _fallbackBroken;
        private static float _nextScan;

        /// <summary>
        /// Switches the view to its Fallback mode while any unclaimed anvil, map book or shop
        /// window is open, and leaves it once none is. The return value is true only when the
        /// fallback is taken and the anvil is among the open windows; FramingStep reads it through
        /// _povAnvil.
        /// </summary>
        private static bool Fallback(CraftView view, bool open)
        {
            if (!_fallbackOn) return false;
            var foreign = _foreign(view);
            var applied = _applied(view);
            bool mine = false;
            bool anvil = false;

            // Walks the PovWindow values from Anvil to Shop in enum order. The loop does not stop
            // at the first hit, so an open anvil is still noticed after a map book.
            if (applied && !foreign && open)
                for (var window = PovWindow.Anvil; window <= PovWindow.Shop; window++)
                    if (!Claimed(window) && Open(window)) { mine = true; anvil |= window == PovWindow.Anvil; }

            if (mine)
            {
                _fallbackActive = true;
                // The page view is hidden first, and only then is Fallback called on the view.
                _show(view, false);
                _fallback(view, true, false);
            }
            else if (_fallbackActive)
            {
                LeaveFallback(view);
            }

            // Anvil buttons are tinted every tick while the panel is open and not in the normal
            // applied state.
            if (open && (_fallbackActive || foreign || !applied))
            {
                TintButtons();
            }

            return mine && anvil;
        }

        /// <summary>
        /// The flag is cleared first, so a failure below does not leave the fallback marked active.
        /// The vanilla backdrop is hidden again only when the view is applied and not foreign, and
        /// then CraftView.Dirty is set.
        /// </summary>
        private static void LeaveFallback(CraftView view)
        {
            _fallbackActive = false;
            if (!_applied(view) || _foreign(view)) return;

            var bg = _vanilla(view);
            if (bg)
            {
                bg.alpha = 0f;
                bg.blocksRaycasts = false;
                bg.interactable = false;
            }
            _fallbackHide(view) = -1;
            CraftView.Dirty = true;
        }

        private static void TintButtons()
        {
            var crafting = InventoryGui.instance ? InventoryGui.instance.m_crafting : null;
            if (!crafting) return;
            // Unscaled time keeps the half-second rescan going regardless of time scale. Inactive
            // children are included, and only buttons named PT_AnvilButton are kept.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 0.5f;
                crafting.GetComponentsInChildren(true, Buttons);
                Buttons.RemoveAll(b => b.name != "PT_AnvilButton");
            }
            foreach (var button in Buttons)
            {
                if (!button || !button.image) continue;
                var color = button.interactable ? Usable : Unusable;
                // The colour is assigned only when it differs from the current one.
                if (button.image.color != color) button.image.color = color;
            }
        }

        private static int _shownFrame = -1;

        /// <summary>
        /// A page counts as shown on its own frame and the next one: drawn at frame 50, NoCraft is
        /// false at frame 51 and true at frame 52.
        /// </summary>
        private static bool NoCraft() { return _shown == null || Time.frameCount - _shownFrame > 1; }

        /// <summary>
        /// Before steps run first. chestShown is then forced to false for this Tick while a claimed
        /// anvil or glass window is open; &amp;&amp; binds tighter than ||, so each pair is tested
        /// on its own.
        /// </summary>
        private static void TickPrefix(CraftView __instance, ref bool chestShown)
        {
            for (int i = 0; i < Before.Count; i++) Before[i](__instance);
            if (chestShown && (Claimed(PovWindow.Anvil) && Open(PovWindow.Anvil) ||
                               Claimed(PovWindow.Glass) && Open(PovWindow.Glass)))
                chestShown = false;
        }

        private static void TickPostfix(CraftView __instance, bool open)
        {
            var view = __instance;
            var craft = view.Panel;
            // The crafting cover is reapplied only for the panel it was taken on.
            if (CraftHolders.Count > 0 && (object)craft == _craftPanel)
                Plugin.Guard(
                    ref _coverBroken,
                    "Crafting panel cover",
                    ReapplyCover,
                    DropCover);
            if (BagHolders.Count > 0 || _bagOn)
                Plugin.Guard(ref _bagBroken, "Bag cover", ReapplyBag, DropBag);

            // _shown is cleared before selection, so a failed Draw leaves no page shown this
            // frame.
            _shown = null;
            // Pages show only while the panel is active in the hierarchy, a local player exists
            // and the view is not foreign.
            bool up = craft && craft.gameObject.activeInHierarchy &&
                      Player.m_localPlayer && !_foreign(view);
            Window win = null;
            foreach (var w in Windows)
            {
                if (w.Broken) continue;
                try
                {
                    // Once a window is chosen, or when pages cannot show, Wanted is not called and
                    // every remaining window is released. An exception from Wanted or Release
                    // turns off that window alone.
                    if (up && win == null && w.Wanted(view)) win = w;
                    else Release(w);
                }
                catch (Exception e) { Break(w, view, e); }
            }
            if (win != null)
            {
                try
                {
                    Draw(win, view, craft);
                    _shown = win;
                    _shownFrame = Time.frameCount;
                }
                catch (Exception e) { Break(win, view, e); }
            }

            // The fallback, framing and hint steps run after selection: framing needs _povAnvil
            // from the fallback step, and the hints need _shown.
            Plugin.Guard(ref _padLeaveBroken, "Crafting panel pad focus", PadLeave, RingOff);

            // These fields pass the tick's arguments to the parameterless Guard steps.
            _tickView = view;
            _tickOpen = open;
            _povAnvil = false;
            Plugin.Guard(ref _fallbackBroken, "Runic Anvil / Book of the Halls windows", FallbackStep, FallbackUndo);
            Plugin.Guard(ref _framingBroken, "Crafting panel at the Runic Anvil", FramingStep, FramingUndo);

            if (_hintsOn)
                Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", HintStep, HintUndo);
        }

        private static CraftView _tickView;
        private static bool _tickOpen;
        private static bool _povAnvil;

        /// <summary>
        /// Set from outside; copied into the pad scope on every NoPad call.
        /// </summary>
        internal static RectTransform PadDefault;
        private static bool _padLeaveBroken;
        private static RectTransform _padRoot;

        /// <summary>
        /// AtChest pages raise the panel first, using the page's Fit, or 0 before a page exists,
        /// which keeps the full height. The page is rebuilt when its cover died, the view changed
        /// or the width changed. Example: a 600-wide panel gives W = 556, and a later 620 rebuilds
        /// it.
        /// </summary>
        private static void Draw(Window w, CraftView view, RectTransform panel)
        {
            if (w.AtChest && !_framingBroken) Raise(panel, true, w.Page != null ? w.Page.Fit : 0f);
            if (w.Page != null && (!w.Cover.Alive || w.View != view || w.W != panel.sizeDelta.x - 44f))
            {
                Release(w);
                // The old page is released and dropped before its cover root is destroyed and a
                // fresh cover is built on the current panel.
                w.Page.Dropped();
                if (w.Cover.Root) Object.Destroy(w.Cover.Root.gameObject);
                w.Page = null;
            }
            if (w.Page == null)
            {
                w.Cover = new CraftCover(panel, w.Id, w.Keep, w.Sized, w.Bare);
                w.View = view;
                w.W = panel.sizeDelta.x - 44f;
                w.Page = w.Make(view, w.Cover);
            }
            // Hold and Draw run on every tick the page is chosen, not only after a rebuild.
            w.Cover.Hold();
            w.Page.Draw();
        }

        /// <summary>
        /// Does nothing unless the cover is currently on. The page hears Released only after its
        /// cover has let go.
        /// </summary>
        private static void Release(Window w)
        {
            if (w.Cover == null || !w.Cover.On) return;
            w.Cover.Release();
            if (w.Page != null) w.Page.Released();
        }

        /// <summary>
        /// Only the first failure is handled; later ones are ignored.
        /// </summary>
        internal static void Fail(Window w, CraftView view, Exception e)
        {
            if (!w.Broken) Break(w, view, e);
        }

        /// <summary>
        /// Broken is set first, so a Fail raised during cleanup does nothing. Each cleanup step has
        /// its own try, so one failure does not skip the rest. Broke runs last, after Page is
        /// cleared.
        /// </summary>
        private static void Break(Window w, CraftView view, Exception e)
        {
            w.Broken = true;
            Plugin.Log.LogError($"{w.Name} turned off: {e}");
            try { if (w.Cover != null) w.Cover.Release(); }
            catch (Exception x) { Plugin.Log.LogWarning($"{w.Name}: giving the panel back failed: {x.Message}"); }
            try { if (w.Page != null) w.Page.Released(); }
            catch (Exception x) { Plugin.Log.LogWarning($"{w.Name}: its own marks could not be taken off: {x.Message}"); }
            try { if (w.Page != null) w.Page.Dropped(); }
            catch (Exception x) { Plugin.Log.LogWarning($"{w.Name}: what it made outside its cover could not be destroyed: {x.Message}"); }
            w.Page = null;
            try { if (w.Broke != null) w.Broke(view); }
            catch (Exception x) { Plugin.Log.LogWarning($"{w.Name}: putting things back failed: {x.Message}"); }
        }

        private static Container _kindBox;
        private static bool _personalAnvil;

        /// <summary>
        /// Returns the chest window only at a personal anvil. The station kind is cached per
        /// container, and only when the container is a personal anvil or known to
        /// BeyondPersonal.Known; otherwise it is worked out again on every call.
        /// </summary>
        private static RectTransform PersonalChestWindow()
        {
            if (_chestWindow == null || AnvilMissing != null) return null;
            var box = AnvilBox;
            if ((object)box != _kindBox || !box)
            {
                _personalAnvil = BeyondPersonal.Kind(box) == BeyondPersonal.Station.Anvil;
                _kindBox = _personalAnvil || BeyondPersonal.Known(box) ? box : null;
            }
            if (!_personalAnvil) return null;
            return _chestWindow();
        }

        /// <summary>
        /// Hides every child of the chest panel except the personal chest window. Children that
        /// appear later are appended, and a different panel first restores the old one.
        /// </summary>
        private static void HoldChestParts(Transform panel, RectTransform window)
        {
            if (_chestPanel != panel) ReleaseChestParts();
            _chestPanel = panel;
            for (int i = 0; i < panel.childCount; i++)
            {
                var h = panel.GetChild(i);
                if (h == window.transform || _chestHeld.Contains(h)) continue;
                _chestHeld.Add(h);
                _chestUnseen.Add(default(Unseen));
            }
            for (int i = 0; i < _chestHeld.Count; i++)
            {
                // Each entry is read, hidden and written back so the list keeps the updated hide
                // state.
                var u = _chestUnseen[i];
                u.Hide(_chestHeld[i], false);
                _chestUnseen[i] = u;
            }
        }

        private static void ReleaseChestParts()
        {
            foreach (var u in _chestUnseen) u.Restore();
            _chestHeld.Clear();
            _chestUnseen.Clear();
            _chestPanel = null;
        }

        /// <summary>
        /// Raising moves the panel to y 32 and can shrink it to fit; lowering puts it back at
        /// TabsView.Below with its remembered full height. A different panel drops the raised
        /// state, and lowering an unraised panel does nothing.
        /// </summary>
        private static void Raise(RectTransform panel, bool up, float fit)
        {
            if (_raised && _raisedPanel != panel) _raised = false;
            if (!panel || !up && !_raised) return;
            // A height that no longer matches the one last set by more than 0.5 means something
            // else resized the panel, and that size becomes the new full height. Example: full
            // 700, fit 500, height set to 500; if it later reads 720, _fullH becomes 720.
            if (_raised && Mathf.Abs(panel.sizeDelta.y - _setH) > 0.5f) _fullH = panel.sizeDelta.y;
            if (up && !_raised) _fullH = panel.sizeDelta.y;
            _raised = up;
            _raisedPanel = panel;
            panel.anchoredPosition = InventoryView.RightAt(1, up ? 32f : TabsView.Below);
            var fill = (up && fit > 0f) ? Mathf.Min(_fullH, fit) : _fullH;
            if (fill > 0f && Mathf.Abs(panel.sizeDelta.y - fill) > 0.5f)
                panel.sizeDelta = new Vector2(panel.sizeDelta.x, fill);
            _setH = panel.sizeDelta.y;
        }

        private static FieldRef<HintBar, List<HintBar.Item>> _hintItems;
        private static FieldRef<HintBar, int> _hintMode;
        private static Action<HintBar, int, float> _hintFinish;
        private static bool _hintsOn;
        private static bool _hintsBroken;
        private static bool _hintBuilt;

        /// <summary>
        /// Hooks the gamepad crafting build with a prefix and the key build with a postfix. Pad
        /// hints from TickPostfix run only after both hooks are in place.
        /// </summary>
        internal static string PatchHints(HarmonyLib.Harmony harmony)
        {
            Reflect.Begin();
            var pad = Reflect.Method(typeof(HintBar), "BuildPadCraft", Type.EmptyTypes);
            var keys = Reflect.Method(typeof(HintBar), "Build", new[] { typeof(int) });
            _hintItems = Reflect.Field<HintBar, List<HintBar.Item>>("_items");
            _hintMode = Reflect.Field<HintBar, int>("_mode");
            _hintFinish = Reflect.Call<Action<HintBar, int, float>>(typeof(HintBar), "Finish", new[] { typeof(int), typeof(float) });
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(pad, prefix: new HarmonyMethod(typeof(CraftHost), nameof(PadCraftHints)));
            harmony.Patch(keys, postfix: new HarmonyMethod(typeof(CraftHost), nameof(CraftKeyHints)));
            _hintsOn = true;
            return null;
        }

        /// <summary>
        /// Only mode 2 builds get the page's key hints, and only while a page is being hinted.
        /// </summary>
        private static void CraftKeyHints(HintBar __instance, int mode)
        {
            if (mode != 2 || _hinted == null || _hintsBroken) return;
            _hintBar = __instance;
            Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", KeyBuild, HintUndo);
        }

        /// <summary>
        /// Skips the original BuildPadCraft only when HintBuild ran to the end. If it threw, the
        /// original still builds the bar.
        /// </summary>
        private static bool PadCraftHints(HintBar __instance)
        {
            if (_hinted == null || _hintsBroken) return true;
            _hintBar = __instance;
            _hintBuilt = false;
            Plugin.Guard(ref _hintsBroken, "Crafting panel pad hints", HintBuild, HintUndo);
            return !_hintBuilt;
        }

        private static Window _hinted;
        private static int _hintPhase;
        private static HintBar _hintBar;
        private static readonly HintFill _hintFill = new HintFill();

        /// <summary>
        /// Lays out hint items one after another: N is the next item slot and X the running left
        /// edge. Each Add moves X by the new item's width plus a 22 gap.
        /// </summary>
        internal sealed class HintFill
        {
            internal RectTransform Root;
            internal List<HintBar.Item> Items;
            internal int N;
            internal float X;
            internal void Add(string text, Pad.Btn a, Pad.Btn? b = null, string join = "+")
            {
                X += HintBar.PadFill(HintBar.Get(Root, Items, N++), text, a, b, join) + 22f;
            }
            internal void Add(string text, string key)
            {
                X += HintBar.PadText(HintBar.Get(Root, Items, N++), text, key) + 22f;
            }
            internal void Add(string text, string k1, string k2)
            {
                X += HintBar.Fill(HintBar.Get(Root, Items, N++), text, k1, k2, "+") + 22f;
            }
        }

        /// <summary>
        /// Counts the leading active items and rebuilds only the first n - 3 of them. X is
        /// recomputed from 20 through their widths; the page's key hints and Esc close follow, and
        /// the bar is finished at X - 2.
        /// </summary>
        private static readonly Action KeyBuild = delegate
        {
            var bar = _hintBar;
            var f = _hintFill;
            f.Root = bar.Panel;
            f.Items = _hintItems(bar);
            int n = 0;
            while (n < f.Items.Count && f.Items[n].Root.gameObject.activeSelf) n++;
            f.N = n - 3;
            f.X = 20f;
            for (int i = 0; i < f.N; i++) f.X += f.Items[i].Width + 22f;
            _hinted.KeyHints?.Invoke(f);
            f.Add(Loc.HintClose, "Esc");
            _hintFinish(bar, f.N, f.X - 2f);
        };

        /// <summary>
        /// Records which page and pad phase were hinted. The bar's _mode is set to -1 only when
        /// either changes, so an unchanged page costs nothing each tick.
        /// </summary>
        private static void HintStep()
        {
            var page = _shown;
            int phase = page?.PadPhase != null ? page.PadPhase() : 0;
            if (page == _hinted && phase == _hintPhase) return;
            _hinted = page;
            _hintPhase = phase;
            var bar = Patches.InventoryGuiPatches.Hints;
            if (bar != null) _hintMode(bar) = -1;
        }

        /// <summary>
        /// The page's own pad hints, or a default place-on-A hint, come first. A tab hint follows
        /// only for pages without an external window when PadTab exists, then the panel and close
        /// hints.
        /// </summary>
        private static void HintBuild()
        {
            var bar = _hintBar;
            var f = _hintFill;
            f.Root = bar.Panel;
            f.Items = _hintItems(bar);
            f.N = 0;
            f.X = 20f;
            if (_hinted.PadHints != null) _hinted.PadHints(f);
            else f.Add(Loc.HintPlace, Pad.Btn.A);
            if (_hinted.Pov == PovWindow.None && _padTab != null)
                f.Add(Loc.HintPadTab, Pad.Btn.DpadRight, Pad.Btn.DpadLeft, "/");
            f.Add(Loc.HintPadPanels, Pad.Btn.RB, Pad.Btn.LB, "/");
            f.Add(Loc.HintClose, Pad.Btn.B);
            _hintFinish(bar, f.N, f.X - 2f);
            _hintBuilt = true;
        }

        /// <summary>
        /// Clearing _hinted makes both hint patches fall through to the game's own bar.
        /// </summary>
        private static readonly Action HintUndo = delegate
        {
            _hinted = null;
            var bar = Patches.InventoryGuiPatches.Hints;
            if (bar != null) _hintMode(bar) = -1;
        };
        private static readonly Action HudStep = delegate
        {
            _hudOn = HudHolders.Live();
            _hudFrame = Time.frameCount;
            if (_hudOn) _tabAll() = true;
        };
        private static readonly Action HudUndo = delegate { HudHolders.Clear(); _hudOn = false; };
        private static FieldRef<bool> _tabAll;
        /// <summary>
        /// Undo for PadLeave: the focus marker under the last pad root is hidden.
        /// </summary>
        private static readonly Action RingOff = delegate
        {
            var mark = _padRoot ? _padRoot.Find("padfocus") : null;
            if (mark) mark.gameObject.SetActive(false);
        };
        /// <summary>
        /// Runs every tick. Once NoPad has not driven the pad for more than one frame, pad focus is
        /// released and the focus marker hidden.
        /// </summary>
        private static readonly Action PadLeave = delegate
        {
            if (_pad != null && _padRoot && Time.frameCount - _padFrame > 1)
            {
                _pad.Release();
                var mark = _padRoot.Find("padfocus");
                if (mark && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
            }
        };
        private static readonly Action FallbackStep = delegate
        {
            _povAnvil = Fallback(_tickView, _tickOpen);
        };
        private static readonly Action FallbackUndo = delegate { LeaveFallback(_tickView); };

        /// <summary>
        /// Undo for framing: the chest panel and its children come back and the panel is lowered.
        /// </summary>
        private static readonly Action FramingUndo = delegate
        {
            _chest.Restore();
            ReleaseChestParts();
            Raise(_tickView.Panel, false, 0f);
        };
        private static readonly Action FramingStep = delegate
        {
            // Draw already raised the panel this tick for AtChest pages; any other state lowers
            // it.
            bool windows = _shown != null && _shown.AtChest;
            if (!windows) Raise(_tickView.Panel, false, 0f);
            var coffer = Patches.InventoryGuiPatches.Chest;
            // The chest panel is framed for AtChest pages, for the anvil in fallback mode and for
            // an open glass window. At a personal anvil only its chest window stays visible;
            // otherwise the whole panel is hidden. In every other case all hiding is undone and
            // the cached station kind is forgotten.
            if ((windows || _povAnvil || Open(PovWindow.Glass)) && coffer != null && coffer.Panel)
            {
                var chest = PersonalChestWindow();
                if (chest)
                {
                    _chest.Restore();
                    HoldChestParts(coffer.Panel.transform, chest);
                }
                else { ReleaseChestParts(); _chest.Hide(coffer.Panel, false); }
            }
            else { _chest.Restore(); ReleaseChestParts(); _kindBox = null; }
        };
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;
using Valheiman.Api.Adapters;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills
{
    internal static class WindowGroup
    {
        internal const float TabGap = 6f;

        /// <summary>
        /// Registered windows in Add order; that order decides which window PadBack treats as front
        /// and which windows get the lower badge slots.
        /// </summary>
        private static readonly List<Window> Windows = new List<Window>();
        private static readonly Tip LooksStandTip = new Tip();
        private static readonly Tip GemLooksTip = new Tip();
        /// <summary>
        /// Shared set exposed to the gem code; nothing in this class reads or writes it.
        /// </summary>
        internal static readonly HashSet<ItemDrop.ItemData> GemDimmed = new HashSet<ItemDrop.ItemData>();

        // LooksBtn is the base game's Appearance button.
        private static AccessTools.FieldRef<InventoryView, RectTransform> LooksBtn;
        private static AccessTools.FieldRef<InventoryView, Sprite> DollN;
        private static AccessTools.FieldRef<InventoryView, Sprite> DollH;
        // Where a dialog comes to exist (InventoryGuiPatches._dialogs).
        private static AccessTools.FieldRef<RectTransform> Dialogs;
        // The Appearance panel's dialog (PovLooksView._dlg).
        private static AccessTools.FieldRef<PovLooksView, Dialog> LooksDlg;
        /// <summary>
        /// Whether the Appearance view is wanted; Go, GoSkills and TickPovPostfix read or write it
        /// to keep that view and the windows exclusive.
        /// </summary>
        private static AccessTools.FieldRef<PovLooksView, bool> LooksWant;
        private static AccessTools.FieldRef<InventoryView, RectTransform> DollBtn;
        private static Func<bool> PovMode;

        /// <summary>
        /// Tabs built on the Appearance dialog's panel; null until that dialog is first shown, and
        /// reset by Relabel.
        /// </summary>
        private static Tb[] _looksTabs;
        private static RectTransform _looksStand;
        /// <summary>
        /// Per-feature broken flags: Plugin.Guard sets one when its step throws, which stops that
        /// feature without touching the windows.
        /// </summary>
        private static bool _looksTabsBroken;
        private static bool _looksStandBroken;
        /// <summary>
        /// Whether the Appearance dialog was shown on the previous tick, so LooksTabs can detect
        /// the frame it opens.
        /// </summary>
        private static bool _looksTabsShown;
        private static bool _looksWas;
        /// <summary>
        /// Language stamp seen on the last tick; null before the first tick, which keeps the first
        /// stamp from triggering a relabel.
        /// </summary>
        private static string _lang;
        /// <summary>
        /// Once set, every later Add returns this same message and registers nothing.
        /// </summary>
        private static string _groupFault;
        internal static Action GemFilterStep;
        internal static RectTransform GemRow;
        internal static float GemRowNeed;
        internal static SearchBox GemSearch;
        internal static Window GemLooksWindow;
        private static GoldButton _gemLooksBtn;
        private static bool _gemLooksBtnBroken;

        /// <summary>
        /// True only after the TypingPatches.Any postfix has been installed.
        /// </summary>
        internal static bool Mutes { get; private set; }

        /// <summary>
        /// Returns null when the window is registered, or a message describing why the shared hooks
        /// could not be installed.
        /// </summary>
        internal static string Add(Harmony harmony, Window window)
        {
            if (_groupFault != null)
            {
                return _groupFault;
            }
            // The shared hooks go in once, with the first window.
            if (Windows.Count == 0)
            {
                // The lookups ending in true are required: any of them missing makes
                // Reflect.Missing non-null and Add returns it before patching anything. The others
                // may come back null, and every use checks for that.
                Reflect.Begin();
                LooksBtn = Reflect.Field<InventoryView, RectTransform>("_looksBtn", true);
                DollN = Reflect.Field<InventoryView, Sprite>("_dollN", true);
                DollH = Reflect.Field<InventoryView, Sprite>("_dollH", true);
                MethodInfo tickPov = Reflect.Method(typeof(InventoryView), "TickPov", null, true);
                Dialogs = Reflect.Static<RectTransform>(typeof(InventoryGuiPatches), "_dialogs", false);
                LooksDlg = Reflect.Field<PovLooksView, Dialog>("_dlg", false);
                LooksWant = Reflect.Field<PovLooksView, bool>("_want", false);
                DollBtn = Reflect.Field<InventoryView, RectTransform>("_dollBtn", false);
                MethodInfo povMode = Reflect.Getter(typeof(InventoryView), "PovMode", false);
                if (Reflect.Missing != null)
                {
                    return Reflect.Missing;
                }
                // Runs after the Missing check, so a required lookup failing leaves no hooks in
                // place.
                PovMode = Reflect.Call<Func<bool>>(povMode, false);
                try
                {
                    // Postfix on TickPov: every per-frame step of this class starts from
                    // TickPovPostfix.
                    harmony.Patch(tickPov, postfix: new HarmonyMethod(
                        typeof(WindowGroup).GetMethod(nameof(TickPovPostfix),
                            BindingFlags.NonPublic | BindingFlags.Static)));
                    // AfterHide returns a message on failure; it is cached as the group fault, so
                    // no window gets registered after it.
                    string fault = CraftHost.AfterHide(harmony, HideStep);
                    if (fault != null)
                    {
                        return _groupFault = "the character windows' hooks: " + fault;
                    }
                    // Optional: without InventoryGui.Update the pad's Back button is simply not
                    // routed to the windows.
                    MethodInfo padBack = Reflect.Method(typeof(InventoryGui), "Update", null, false);
                    if (padBack != null)
                    {
                        // Prefix at priority 200, so it runs ahead of default-priority prefixes
                        // and can skip the game's Update when it handles Back.
                        harmony.Patch(padBack, new HarmonyMethod(
                            typeof(WindowGroup).GetMethod(nameof(PadBack),
                                BindingFlags.NonPublic | BindingFlags.Static)) { priority = 200 });
                    }
                }
                catch (Exception e)
                {
                    return _groupFault = "the character windows' hooks: " + e.Message;
                }
                // This hook is optional: a failure only logs a warning and leaves Mutes false,
                // while registration goes on.
                MethodInfo typing = Reflect.Getter(typeof(TypingPatches), "Any", false);
                if (typing != null)
                {
                    try
                    {
                        harmony.Patch(typing, postfix: new HarmonyMethod(
                            typeof(WindowGroup).GetMethod(nameof(TypingPostfix),
                                BindingFlags.NonPublic | BindingFlags.Static)));
                        Mutes = true;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("the character windows: TalmeVik's TypingPatches.Any not patched: gem cutting" +
                            " goes without its search box, and the game's keys are not muted while Loot's has focus: " +
                            e.Message);
                    }
                }
            }
            Windows.Add(window);
            return null;
        }

        /// <summary>
        /// While it equals Time.frameCount, PadBack skips the game's InventoryGui.Update for that
        /// frame; the initial -1 never matches.
        /// </summary>
        internal static int GemEscFrame = -1;

        // The pad's Back closes the front window of the stack only.
        private static bool PadBack()
        {
            // Returning false from this prefix skips the game's Update for the whole frame, not
            // just its Back handling.
            if (GemEscFrame == Time.frameCount)
            {
                return false;
            }
            if (!ZInput.GetButtonDown("JoyButtonB"))
            {
                return true;
            }
            // Only the first wanted window with a live dialog is offered the press; later windows
            // are not consulted.
            foreach (Window w in Windows)
            {
                if (w.Broken || !w.Want || w.Dlg == null || !w.Dlg.Root)
                {
                    continue;
                }
                // Clears the press before the window handles it, so the game cannot also react to
                // Back this frame.
                ZInput.ResetButtonStatus("JoyButtonB");
                Plugin.Guard(ref w.Broken, w.Name, () =>
                {
                    // Back returns true when the window consumed the press itself; false means the
                    // window should close.
                    if (!w.Back())
                    {
                        w.Want = false;
                    }
                }, w.Retire);
                // Skips the game's Update unless the window broke while handling the press, in
                // which case the game processes the frame normally.
                return w.Broken;
            }
            return true;
        }

        /// <summary>
        /// Postfix on the typing query: it never clears a true result, and only turns false into
        /// true when a wanted window reports typing.
        /// </summary>
        private static void TypingPostfix(ref bool __result)
        {
            if (__result)
            {
                return;
            }
            foreach (Window w in Windows)
            {
                if (w.Broken || !w.Want || !w.CanType)
                {
                    continue;
                }
                bool typing;
                try
                {
                    typing = w.Typing;
                }
                catch (Exception e)
                {
                    // A throwing Typing getter retires that window and the loop goes on to the
                    // next one.
                    Plugin.Fail(ref w.Broken, w.Name, e, w.Retire);
                    continue;
                }
                if (typing)
                {
                    __result = true;
                    return;
                }
            }
        }

        /// <summary>
        /// True only for a registered window that has not been marked broken.
        /// </summary>
        private static bool Works(Window w)
        {
            return Windows.Contains(w) && !w.Broken;
        }

        /// <summary>
        /// Runs step once per live window; _w names the current window because the step and
        /// RetireOne read it rather than taking a parameter.
        /// </summary>
        private static void Each(Action step)
        {
            foreach (Window w in Windows)
            {
                if (w.Broken)
                {
                    continue;
                }
                _w = w;
                Plugin.Guard(ref w.Broken, w.Name, step, RetireOne);
            }
        }

        /// <summary>
        /// Per-iteration state shared with the cached delegates below, so they can be reused every
        /// frame without capturing locals.
        /// </summary>
        private static Window _w;
        private static int _slot;

        private static InventoryView _view;
        private static Player _player;

        /// <summary>
        /// Skips the window's tick while the base Appearance button is missing or destroyed, since
        /// the window positions itself from it.
        /// </summary>
        private static readonly Action TickOne = () =>
        {
            RectTransform looks = LooksBtn(_view);
            if (looks)
            {
                _w.Tick(_slot, _view, looks, _player);
            }
        };
        private static readonly Action RetireOne = () => _w.Retire();
        private static readonly Action LooksStandStep = () => LooksStand(_view);
        private static readonly Action LooksTabsStep = LooksTabs;
        private static readonly Action GemLooksStep = GemLooksButton;
        private static readonly Action GemLooksGone = DropGemLooksButton;
        private static readonly Action CloseOne = () => _w.Close();
        private static readonly Action DropOne = () => _w.Drop();

        /// <summary>
        /// Runs after every TickPov. A change of language stamp costs one frame: this tick only
        /// relabels and records the new stamp.
        /// </summary>
        private static void TickPovPostfix(InventoryView __instance, Player player)
        {
            string lang = Loc.Stamp;
            if (lang != _lang)
            {
                if (_lang != null)
                {
                    Relabel();
                }
                _lang = lang;
                return;
            }
            _view = __instance;
            _player = player;
            PovLooksView looks = InventoryGuiPatches.Looks;
            // Counts as looked only when the Appearance view exists, its want flag was resolved,
            // and it is wanted.
            bool looked = looks != null && LooksWant != null && LooksWant(looks);
            // On the frame the Appearance view becomes wanted, every window is dropped so the two
            // never show together.
            if (looked && !_looksWas)
            {
                foreach (Window w in Windows)
                {
                    w.Want = false;
                }
            }
            _looksWas = looked;
            int badges = 0;
            foreach (Window w in Windows)
            {
                if (w.Broken)
                {
                    continue;
                }
                _w = w;
                // Badge windows get consecutive slots from 0, and the others get 0. For windows A
                // (badge), B (no badge), C (badge) the slots are 0, 0, 1.
                _slot = w.Badge ? badges++ : 0;
                Plugin.Guard(ref w.Broken, w.Name, TickOne, RetireOne);
            }
            // The gem filter step is not guarded here.
            GemFilterStep?.Invoke();
            Plugin.Guard(ref _looksTabsBroken, "tabs in the Appearance window", LooksTabsStep);
            if (GemLooksWindow != null)
            {
                Plugin.Guard(ref _gemLooksBtnBroken, "Skill gems button in the Appearance window",
                    GemLooksStep, GemLooksGone);
            }
            // Runs last, after every window has ticked this frame.
            Plugin.Guard(ref _looksStandBroken, "Appearance button while equipment is hidden",
                LooksStandStep);
        }

        private static void HideStep()
        {
            Each(CloseOne);
        }

        private static void Relabel()
        {
            Each(DropOne);
            if (_looksTabs != null)
            {
                foreach (Tb tab in _looksTabs)
                {
                    if (tab.Root)
                    {
                        Object.Destroy(tab.Root.gameObject);
                    }
                }
            }
            _looksTabs = null;
            DropGemLooksButton();
            if (_looksStand)
            {
                Object.Destroy(_looksStand.gameObject);
            }
            _looksStand = null;
        }

        /// <summary>
        /// A null target means the Appearance view. An unregistered target changes nothing;
        /// otherwise only the target, if not broken, stays wanted.
        /// </summary>
        internal static void Go(Window target)
        {
            if (target != null && !Windows.Contains(target))
            {
                return;
            }
            foreach (Window w in Windows)
            {
                w.Want = w == target && !w.Broken;
            }
            PovLooksView looks = InventoryGuiPatches.Looks;
            if (looks != null && LooksWant != null)
            {
                // The Appearance view is wanted exactly when no window was chosen.
                LooksWant(looks) = target == null;
            }
        }

        internal static void Toggle(Window w)
        {
            if (w.Want)
            {
                w.Want = false;
                return;
            }
            Go(w);
        }

        /// <summary>
        /// Whether the skills tab opens this group's skills window; it needs that window working
        /// and all three flags below false.
        /// </summary>
        internal static bool OwnSkills
        {
            get
            {
                return Works(SkillsWindow.It) && !Grindstone.NativeSkills && !Grindstone.Book && !Sr.Own;
            }
        }

        /// <summary>
        /// Falls back to the game's own skills dialog, first closing both the windows and the
        /// Appearance view.
        /// </summary>
        private static void GoSkills()
        {
            if (OwnSkills)
            {
                Go(SkillsWindow.It);
                return;
            }
            foreach (Window w in Windows)
            {
                w.Want = false;
            }
            PovLooksView looks = InventoryGuiPatches.Looks;
            if (looks != null && LooksWant != null)
            {
                LooksWant(looks) = false;
            }
            if (InventoryGui.instance)
            {
                InventoryGui.instance.OnOpenSkills();
            }
        }

        /// <summary>
        /// Tab order must match the index switch in Light: 0 Appearance, 1 gems, 2 skills, 3 stats.
        /// </summary>
        internal static Tb[] MakeTabs(RectTransform panel, float height)
        {
            Tb[] tabs =
            {
                new Tb(panel, "povtab0", "tunic", () => Go(null), null, null),
                new Tb(panel, "povtab1", GemWindow.It.TabIcon, () => Go(GemWindow.It), null, null),
                new Tb(panel, "povtab2", "valknut", GoSkills, null, null),
                new Tb(panel, "povtab3", StatsWindow.It.TabIcon, () => Go(StatsWindow.It), null, null)
            };
            string[] labels =
            {
                Texts.Get("charsheet.tab.appearance", "Appearance"),
                GemWindow.It.Word,
                Loc.TabSkills,
                StatsWindow.It.Word
            };
            // Lays the tabs out left to right by their sized widths. With four tabs 100 wide they
            // sit at x 28, 134, 240 and 346.
            float x = 28f;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].SetLabel(labels[i]);
                tabs[i].Root.anchoredPosition = new Vector2(x, 0f);
                x += tabs[i].Root.sizeDelta.x + TabGap;
            }
            FootTabs(tabs, height);
            return tabs;
        }

        internal static void FootTabs(Tb[] tabs, float height)
        {
            // Puts every tab at y = -(height - 71); a 600-high panel gives -529.
            float drop = height - 28f - 50f + 7f;
            foreach (Tb tab in tabs)
            {
                tab.Root.anchoredPosition = new Vector2(tab.Root.anchoredPosition.x, -drop);
            }
        }

        /// <summary>
        /// Shows each tab only when it can be used and lights the tab of current; a null current
        /// lights the Appearance tab, since tab 0 maps to null.
        /// </summary>
        internal static void Light(Tb[] tabs, Window current, bool shown)
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                Window w;
                switch (i)
                {
                    case 1:
                        w = GemWindow.It;
                        break;
                    case 2:
                        w = SkillsWindow.It;
                        break;
                    case 3:
                        w = StatsWindow.It;
                        break;
                    default:
                        w = null;
                        break;
                }
                // The skills tab always shows, because GoSkills falls back to the game's dialog.
                // Appearance needs its reflected handles and a live view; the other tabs need a
                // working, usable window.
                bool usable = i == 2 || (w == null
                    ? LooksDlg != null && LooksWant != null && InventoryGuiPatches.Looks != null
                    : Works(w) && w.Usable);
                tabs[i].Root.gameObject.SetActive(usable);
                // The Appearance tab is also lit while the gem-looks window is current.
                bool lit = w == current || i == 0 && current == GemLooksWindow;
                if (shown)
                {
                    // Only on the frame the dialog opens, each tab is first set to the opposite
                    // state before its real one.
                    tabs[i].SetLit(!lit);
                }
                tabs[i].SetLit(lit);
            }
        }

        private static void LooksTabs()
        {
            PovLooksView looks = InventoryGuiPatches.Looks;
            if (looks == null || LooksDlg == null || LooksWant == null || Windows.Count == 0)
            {
                return;
            }
            Dialog dlg = LooksDlg(looks);
            bool shown = dlg != null && dlg.Shown;
            // True only on the first tick the dialog is shown after having been hidden.
            bool opened = shown && !_looksTabsShown;
            _looksTabsShown = shown;
            if (!shown)
            {
                return;
            }
            // Rebuilds when the tabs were never made or Unity has destroyed them along with the
            // panel.
            if (_looksTabs == null || !_looksTabs[0].Root)
            {
                _looksTabs = MakeTabs(dlg.Panel, dlg.Panel.sizeDelta.y);
            }
            Light(_looksTabs, null, opened);
        }

        private static void GemLooksButton()
        {
            PovLooksView looks = InventoryGuiPatches.Looks;
            if (looks == null || LooksDlg == null)
            {
                return;
            }
            Dialog dlg = LooksDlg(looks);
            if (dlg == null || !dlg.Shown)
            {
                return;
            }
            bool usable = Works(GemLooksWindow) && GemLooksWindow.Usable;
            // A missing button is created only when usable; an existing one stays and is only
            // shown or hidden below.
            if (_gemLooksBtn == null || !_gemLooksBtn.Root)
            {
                if (!usable)
                {
                    return;
                }
                string title = Texts.Get("gemlooks.title", "Skill gems");
                GoldButton btn = new GoldButton(dlg.Panel, "povgemlooks", 132f, () => Go(GemLooksWindow),
                    30, true, TextStyles.BtnDarkText);
                _gemLooksBtn = btn;
                // Anchored from the dialog's content top, so it follows the dialog's layout rather
                // than a fixed height.
                btn.Root.anchoredPosition = new Vector2(840f, -(dlg.ContentTop + 22f));
                btn.SetLabel(title);
                BridgeTips.Bind(btn.Root, () => BridgeTips.Text(GemLooksTip, title,
                    Texts.Get("gemlooks.button.tip", "How the skills and auras on your skill board look.")));
            }
            // Changes visibility only on a change, and closes any open tooltip when hiding.
            if (_gemLooksBtn.Root.gameObject.activeSelf == usable)
            {
                return;
            }
            _gemLooksBtn.Root.gameObject.SetActive(usable);
            if (!usable)
            {
                Tooltip.Exit(_gemLooksBtn.Root);
            }
        }

        private static void DropGemLooksButton()
        {
            if (_gemLooksBtn != null && _gemLooksBtn.Root)
            {
                Object.Destroy(_gemLooksBtn.Root.gameObject);
            }
            _gemLooksBtn = null;
        }

        /// <summary>
        /// Falls back to the view's root when the dialogs layer was not resolved or has been
        /// destroyed.
        /// </summary>
        internal static RectTransform Layer(InventoryView view)
        {
            RectTransform layer = Dialogs != null ? Dialogs() : null;
            if (!layer)
            {
                return view.Root;
            }
            return layer;
        }

        internal static Sprite BadgeLit(InventoryView view, bool lit)
        {
            return lit ? DollH(view) : DollN(view);
        }

        /// <summary>
        /// Returns the base button's own position while it is active. Otherwise it places the
        /// button one width plus TabGap left of the doll button, and only in POV mode with the doll
        /// active. A doll at (500, -20) and a 60-wide button give (434, -20).
        /// </summary>
        internal static bool Anchor(InventoryView view, RectTransform looks, out Vector2 at)
        {
            at = looks.anchoredPosition;
            if (looks.gameObject.activeSelf)
            {
                return true;
            }
            RectTransform doll = DollBtn != null ? DollBtn(view) : null;
            if (!doll || !doll.gameObject.activeInHierarchy || PovMode == null || !PovMode())
            {
                return false;
            }
            at = doll.anchoredPosition - new Vector2(looks.sizeDelta.x + TabGap, 0f);
            return true;
        }

        /// <summary>
        /// Shows a clone of the base Appearance button in its place whenever the base button is
        /// inactive and Anchor finds a spot beside the doll.
        /// </summary>
        private static void LooksStand(InventoryView view)
        {
            RectTransform looks = LooksBtn(view);
            if (!looks || Windows.Count == 0)
            {
                return;
            }
            Vector2 at = default(Vector2);
            bool show = !looks.gameObject.activeSelf && InventoryGuiPatches.Looks != null
                && Anchor(view, looks, out at);
            if (!_looksStand)
            {
                if (!show)
                {
                    return;
                }
                // The clone is made once and reused; it keeps the base button's Image and
                // UIInputHandler, whose handlers are replaced below.
                _looksStand = Object.Instantiate(looks.gameObject, looks.parent, false).GetComponent<RectTransform>();
                _looksStand.name = "povlooksstand";
                RectTransform stand = _looksStand;
                Image bg = stand.GetComponent<Image>();
                UIInputHandler input = stand.GetComponent<UIInputHandler>();
                input.m_onPointerEnter = h =>
                {
                    if (bg)
                    {
                        bg.sprite = DollH(view);
                    }
                    BridgeTips.Show(stand, () => BridgeTips.Text(LooksStandTip,
                        Texts.Get("charsheet.tab.appearance", "Appearance"), null));
                };
                input.m_onPointerExit = h =>
                {
                    if (bg)
                    {
                        bg.sprite = DollN(view);
                    }
                    Tooltip.Exit(stand);
                };
                // Clicking drops every window before toggling the Appearance view, so the two stay
                // exclusive.
                input.m_onLeftClick = h =>
                {
                    Tooltip.Exit(stand);
                    Click.Play();
                    foreach (Window w in Windows)
                    {
                        w.Want = false;
                    }
                    PovLooksView.Toggle();
                };
            }
            if (_looksStand.gameObject.activeSelf != show)
            {
                _looksStand.gameObject.SetActive(show);
                if (!show)
                {
                    Tooltip.Exit(_looksStand);
                }
            }
            // Repositioned every tick while shown, so the clone follows the doll button.
            if (show)
            {
                _looksStand.anchoredPosition = at;
            }
        }
    }
}

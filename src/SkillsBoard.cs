using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// Hosts the skill board and the stats page inside the inventory's own dialog
    /// area instead of over it. A button beside the Looks button and a row of tabs
    /// in each window switch between appearance, skills and stats.
    internal static class SkillsBoard
    {
        /// One root being hosted. The skill board and the stats page are patched the
        /// same way; the constructor, the feature and the size differ.
        private sealed class Panel
        {
            public string Name;                       // for logs
            public string Type;                       // PathOfValheiman.*
            public string Feature;                    // null = always
            public string TipKey, TipWord;            // tab tooltip
            public string Icon, IconFallback;         // phosphor glyph of the window
            public string TabIcon;                    // phosphor glyph of the tab in the sub-menu
            public Type[] CtorTypes;
            public Func<RectTransform, object[]> CtorArgs;
            public ConstructorInfo Ctor;
            public MethodInfo Show, Fit, Tick, Closed;
            public RectTransform Btn, Host;
            public Image BtnBg;
            public Dialog Dlg;
            public Tb[] Tabs;
            public object Board;
            public StatsPage Page;                    // native pages repaint themselves
            public bool Native;                       // ctor is (InventoryGui, parent, font)
            public bool Want, Open, Broken;
            public float W = 640f, H = 820f;
            public float SkinAt;
            public readonly ForeignSkin Skin = new ForeignSkin();
            public readonly Tip Tip = new Tip();
        }

        private const float TabGap = 6f;

        private static readonly AccessTools.FieldRef<InventoryView, RectTransform> LooksBtn
            = AccessTools.FieldRefAccess<InventoryView, RectTransform>("_looksBtn");
        private static readonly AccessTools.FieldRef<InventoryView, Sprite> DollN
            = AccessTools.FieldRefAccess<InventoryView, Sprite>("_dollN");
        private static readonly AccessTools.FieldRef<InventoryView, Sprite> DollH
            = AccessTools.FieldRefAccess<InventoryView, Sprite>("_dollH");
        // The inventory's dialogs container, and the Appearance window's dialog and flag.
        private static readonly FieldInfo Dialogs = AccessTools.Field(typeof(InventoryGuiPatches), "_dialogs");
        private static readonly FieldInfo LooksDlg = AccessTools.Field(typeof(PovLooksView), "_dlg");
        private static readonly FieldInfo LooksWant = AccessTools.Field(typeof(PovLooksView), "_want");

        private static readonly Panel Gems = new Panel
        {
            Name = "Skills window",
            Type = "PassiveTree.Gems.GemBoardPanel",
            Feature = "gems",
            TipKey = "gem.tab", TipWord = "Skills",
            Icon = "hexagon", IconFallback = "diamond", TabIcon = "spark",
            CtorTypes = new[] { typeof(RectTransform), typeof(TMP_FontAsset), typeof(InventoryGui) },
            CtorArgs = host => new object[] { host, null, InventoryGui.instance },
        };

        private static readonly Panel Stats = new Panel
        {
            Name = "Stats window",
            Type = "PassiveTree.UI.CharacterSheet",
            Native = true,
            W = 900f, H = 840f,
            TipKey = "charsheet.tab.stats", TipWord = "Stats",
            Icon = "chart-bar", IconFallback = "list", TabIcon = "rows",
            CtorTypes = new[] { typeof(InventoryGui), typeof(RectTransform), typeof(TMP_FontAsset) },
            CtorArgs = host => new object[] { InventoryGui.instance, host, null },
        };

        private static readonly List<Panel> Panels = new List<Panel>();
        private static Tb[] _looksTabs;     // mirrors of the trays, for the Appearance window
        private static bool _looksTabsBroken;

        internal static string Patch(Harmony harmony)
        {
            // If the skill board fails to hook, ShowSkills is left unpatched and the failure text
            // is returned. A null return means success.
            string where = Hook(harmony, Gems);
            if (where != null) return where;

            MethodInfo show = AccessTools.Method("PassiveTree.Gear.Module:ShowSkills");
            if (show != null)
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(SkillsBoard), nameof(ShowSkillsPostfix)));
            return null;
        }

        internal static string PatchStats(Harmony harmony) => Hook(harmony, Stats);

        private static string Hook(Harmony harmony, Panel p)
        {
            Type type = AccessTools.TypeByName(p.Type);
            if (type == null) return "PoV " + p.Type;
            p.Ctor = AccessTools.Constructor(type, p.CtorTypes);
            p.Show = AccessTools.Method(type, "Show", new[] { typeof(bool) });
            p.Fit = AccessTools.Method(type, "Fit", new[] { typeof(Vector2), typeof(Vector2) });
            p.Tick = AccessTools.Method(type, "Tick", new[] { typeof(Player) });
            // Closed is optional: SetOpen calls it only when it is present.
            p.Closed = type.GetMethod("Closed", Type.EmptyTypes);
            if (p.Ctor == null || p.Show == null || p.Fit == null || p.Tick == null)
                return "PoV " + p.Type + " members";
            // Native pages paint themselves: check their slots now rather than on the
            // first open of the tab.
            if (p.Native)
            {
                // A non-null result names what could not be found, and the panel is then never
                // added.
                string gone = StatsPage.Resolve(type);
                if (gone != null) return gone;
            }
            // The first panel hooked also installs the shared TickPov and Hide postfixes, so they
            // are patched once no matter how many panels follow.
            if (Panels.Count == 0)
            {
                MethodInfo tick = AccessTools.Method(typeof(InventoryView), "TickPov");
                if (tick == null) return "TalmeVik InventoryView.TickPov";
                harmony.Patch(tick, postfix: new HarmonyMethod(typeof(SkillsBoard), nameof(TickPovPostfix)));
                harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"),
                    postfix: new HarmonyMethod(typeof(SkillsBoard), nameof(HidePostfix)));
            }
            // A panel is added only after every required member resolved, so Panels holds only
            // panels that can be ticked.
            Panels.Add(p);
            return null;
        }

        private static void ShowSkillsPostfix() => Go(Gems);

        private static void TickPovPostfix(InventoryView __instance, Player player)
        {
            // Only panels that are not broken take a button slot, so the buttons close ranks to
            // the left of Looks when one breaks.
            int slot = 0;
            foreach (Panel p in Panels)
            {
                if (!p.Broken)
                {
                    // Slot 0 sits one button width plus TabGap left of Looks; slot 1 sits two
                    // widths left, and so on.
                    int at = slot++;
                    Plugin.Guard(ref p.Broken, p.Name, () => Tick(p, at, __instance, player));
                }
                // This check is done after the Guard, so a panel that breaks during this frame's
                // tick is also closed and its button hidden right away.
                if (p.Broken)
                {
                    // A panel that broke would otherwise stay open with no way back.
                    Close(p);
                    if (p.Btn) p.Btn.gameObject.SetActive(false);
                }
            }
            // Runs every frame even when no panel is open, so the tabs appear as soon as the
            // Appearance window is shown.
            Plugin.Guard(ref _looksTabsBroken, "tabs in the Appearance window", LooksTabs);
        }

        private static void HidePostfix()
        {
            foreach (Panel p in Panels) Close(p);
        }

        /// Put one window away.
        private static void Close(Panel p)
        {
            p.Want = false;
            SetOpen(p, false);
            if (p.Dlg == null) return;
            p.Dlg.Show(false);
            p.Dlg.Root.gameObject.SetActive(false);
        }

        private static void Tick(Panel p, int slot, InventoryView view, Player player)
        {
            RectTransform looks = LooksBtn(view);
            // Until Looks exists there is nothing to clone or place the button against, so the
            // whole panel waits.
            if (!looks) return;                       // PoV never got far enough to build its button
            // The button is built once. Later frames only toggle and reposition it.
            if (!p.Btn) BuildButton(p, view, looks);

            bool active = looks.gameObject.activeSelf && Usable(p);
            if (p.Btn.gameObject.activeSelf != active)
            {
                p.Btn.gameObject.SetActive(active);
                if (!active) Tooltip.Exit(p.Btn);     // don't strand the hover tooltip
            }
            // Example: with a 48 wide Looks button and TabGap 6, slot 0 is 54 left of Looks and
            // slot 1 is 108 left of it.
            p.Btn.anchoredPosition =
                looks.anchoredPosition - new Vector2((looks.sizeDelta.x + TabGap) * (slot + 1), 0f);

            // Without a visible button or a player the window is closed, but the built dialog is
            // kept for reuse.
            if (!active || !player) p.Want = false;

            if (p.Dlg == null)
            {
                // The dialog and board are created on the first open only; until then every later
                // step is skipped.
                if (!p.Want) return;                 // nothing open: don't build the window at all yet
                BuildWindow(p, view);
            }
            // SetOpen runs before the dialog is shown so the board's own Show matches Want. It
            // flips the board only when the state changes.
            SetOpen(p, p.Want);
            p.Dlg.Show(p.Want);
            p.Dlg.Tick();
            // Past this point the work runs only while the dialog is actually visible, so a hidden
            // window costs no Fit, Tick or restyle.
            if (!p.Dlg.Shown) return;

            for (int i = 0; i < p.Tabs.Length; i++) LightTab(p.Tabs, i, p);

            // Feed the board our host size every frame we are open so it follows our
            // resizes, and Tick it by hand.
            p.Fit.Invoke(p.Board, new object[] { Vector2.zero, p.Host.sizeDelta });
            p.Tick.Invoke(p.Board, new object[] { player });
            if (p.Page != null) p.Page.Tick();      // native pages repaint themselves
            else Restyle(p);                         // legacy content picks up boards it built later
        }

        /// A panel without a feature is always usable.
        private static bool Usable(Panel p) => p.Feature == null || Pov.Has(p.Feature);

        /// An exact copy of the Looks button seated in the same tray, with our own
        /// function and glyph.
        private static void BuildButton(Panel p, InventoryView view, RectTransform looks)
        {
            RectTransform btn = p.Btn = UnityEngine.Object.Instantiate(looks.gameObject, looks.parent, false).GetComponent<RectTransform>();
            btn.name = "pov" + p.TipWord.ToLowerInvariant() + "btn";
            p.BtnBg = btn.GetComponent<Image>();
            Image icon = btn.Find("i")?.GetComponent<Image>();
            if (icon) icon.sprite = Phosphor.Get(Phosphor.Has(p.Icon) ? p.Icon : p.IconFallback);

            UIInputHandler h = btn.GetComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => {
                if (p.BtnBg) p.BtnBg.sprite = DollH(view);
                Tooltip.Show(btn, () => Tips.Text(p.Tip, Word(p)));
            };
            h.m_onPointerExit = _ => {
                if (p.BtnBg) p.BtnBg.sprite = DollN(view);
                Tooltip.Exit(btn);
            };
            h.m_onLeftClick = _ => {
                Tooltip.Exit(btn);
                Click.Play();
                // A click on an open panel closes it alone and leaves the Appearance flag as it
                // was. Otherwise Go opens this panel and closes the rest.
                if (p.Want) p.Want = false; else Go(p);
            };
        }

        /// The window sits in the inventory's dialogs container when there is one,
        /// otherwise under the inventory view itself.
        private static void BuildWindow(Panel p, InventoryView view)
        {
            // Dialogs is a static field, so it is read with a null instance. If the field is
            // missing, or holds no RectTransform, the window goes under view.Root instead.
            RectTransform panel = Dialogs?.GetValue(null) as RectTransform;
            p.Dlg = new Dialog(panel ? (Transform)panel : view.Root,
                "pov" + p.TipWord.ToLowerInvariant(), p.W, p.H, () => p.Want = false, false, true)
            {
                FooterRight = true,
            };
            p.Dlg.SetTitle(Word(p).ToUpperInvariant(), Loc.CloseBtn);
            p.Host = Ui.TL(p.Dlg.Panel, "host", 28f, p.Dlg.ContentTop, p.Dlg.InnerW, p.Dlg.ContentH);
            p.Board = p.Ctor.Invoke(p.CtorArgs(p.Host));
            // The board starts hidden so the first SetOpen(true) is a real change and calls Show.
            p.Show.Invoke(p.Board, new object[] { false });
            if (p.Native)
            {
                // Its panels test the mouse while collapsed, so they have to be HIDDEN;
                // CanvasGroup is the container's own lever and toggles nothing it owns.
                CanvasGroup cg = p.Host.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 0f; cg.blocksRaycasts = cg.interactable = false;
                // Fixed size for the hidden board. Fit later overwrites it with the host size each
                // frame the window is shown.
                p.Host.sizeDelta = new Vector2(600f, 700f);
                p.Page = new StatsPage(Ui.TL(p.Dlg.Panel, "page", 28f, p.Dlg.ContentTop, p.Dlg.InnerW, p.Dlg.ContentH), p.Board);
            }
            else
            {
                // Strip the board's own underlay and wooden apron so the dialog's panel
                // shows through.
                foreach (Transform t in p.Host.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Opaque underlay" || t.name == "Crafting wood") t.gameObject.SetActive(false);
            }
            p.Tabs = MakeTabs(p.Dlg.Panel, p.H);
        }

        /// The panel's label from its text key, with the English word as fallback.
        private static string Word(Panel p) => Texts.Get(p.TipKey, p.TipWord);

        /// Flip the board on a change only.
        private static void SetOpen(Panel p, bool on)
        {
            // Repeating the current state does nothing, so Closed fires once per close. Before the
            // board is built there is nothing to flip.
            if (p.Open == on || p.Board == null) return;
            p.Open = on;
            p.Show.Invoke(p.Board, new object[] { on });
            if (!on) p.Closed?.Invoke(p.Board, null);
        }

        /// Recipe-description frames and item backgrounds become glass.
        /// Sprite-identity test only, fired at ~2 Hz, so it also covers any board
        /// built later.
        private static void Restyle(Panel p)
        {
            p.Skin.Tick(p.Host);
            // The skin ticks every frame, but the full image scan runs at most once per 0.5 s of
            // unscaled time, so it also keeps running while the game is paused.
            if (Time.unscaledTime < p.SkinAt) return;
            p.SkinAt = Time.unscaledTime + 0.5f;

            InventoryGui inv = InventoryGui.instance;
            // The recipe description's parent frame supplies the sprite to match. If the inventory
            // or that frame is absent, frameSprite stays null and only item_background images are
            // matched.
            Image frame = inv && inv.m_recipeDecription ? inv.m_recipeDecription.transform.parent?.GetComponent<Image>() : null;
            Sprite frameSprite = frame ? frame.sprite : null;
            foreach (Image image in p.Host.GetComponentsInChildren<Image>(true))
            {
                Sprite s = image.sprite;
                if (!s) continue;
                if (s == frameSprite || s.name == "item_background")
                    VanillaSkin.Glass(image);
            }
        }

        /// One row of tabs along the bottom of the window: Appearance, Skills, Stats.
        private static Tb[] MakeTabs(RectTransform panel, float height)
        {
            Tb[] tabs = { new Tb(panel, "povtab0", "tunic", () => Go(null)),
                          new Tb(panel, "povtab1", Gems.TabIcon, () => Go(Gems)),
                          new Tb(panel, "povtab2", Stats.TabIcon, () => Go(Stats)) };
            string[] words = { Texts.Get("charsheet.tab.appearance", "Appearance"), Word(Gems), Word(Stats) };
            float x = 28f;
            // Tabs sit 28 above the bottom edge with a 50 tall row moved down by 7. For H 820 that
            // gives y = 749, and for 840 it gives 769.
            float y = height - 28f - 50f + 7f;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].SetLabel(words[i]);
                tabs[i].Root.anchoredPosition = new Vector2(x, -y);
                // Each tab starts after the previous tab's width plus TabGap, counting hidden tabs
                // too, so their spaces stay reserved.
                x += tabs[i].Root.sizeDelta.x + TabGap;
            }
            return tabs;
        }

        /// A tab shows only while its window can open, and is lit while its window
        /// is the one being shown.
        private static void LightTab(Tb[] tabs, int i, Panel current)
        {
            Panel p = i == 1 ? Gems : i == 2 ? Stats : null;
            bool on = p == null
                ? LooksDlg != null && LooksWant != null && InventoryGuiPatches.Looks != null
                : Panels.Contains(p) && !p.Broken && Usable(p);
            tabs[i].Root.gameObject.SetActive(on);
            // On the Appearance window current is null, so tab 0 is lit there.
            tabs[i].SetLit(p == current);                 // which one the dialog is showing right now
        }

        /// The same tabs on the Appearance window.
        private static void LooksTabs()
        {
            PovLooksView looks = InventoryGuiPatches.Looks;
            if (looks == null || LooksDlg == null || LooksWant == null || Panels.Count == 0) return;
            Dialog dlg = LooksDlg.GetValue(looks) as Dialog;
            if (dlg == null || !dlg.Shown) return;
            // The tabs are rebuilt if the Appearance dialog was destroyed and remade, because the
            // old tab objects went with it.
            if (_looksTabs == null || !_looksTabs[0].Root)
                _looksTabs = MakeTabs(dlg.Panel, dlg.Panel.sizeDelta.y);
            for (int i = 0; i < _looksTabs.Length; i++) LightTab(_looksTabs, i, null);
        }

        /// One window at a time: opening one closes the others; null opens the
        /// Appearance window.
        private static void Go(Panel target)
        {
            // Want is set for every panel, so a second call with another target clears the first.
            // A broken panel never gets Want back, even if it is the target.
            foreach (Panel p in Panels) p.Want = p == target && !p.Broken;
            PovLooksView looks = InventoryGuiPatches.Looks;
            // Only when the Appearance view exists: a null target raises its flag, and any panel
            // target lowers it, so the Appearance window also closes.
            if (looks != null) LooksWant?.SetValue(looks, target == null);
        }
    }
}

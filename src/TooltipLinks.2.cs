using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // PoV marks terms in the label string ("Base Damage <link=mod.damage_types>view</link>"). While Alt is held
    // over a tooltip with linked rows, the tooltip takes the pointer and the linked labels get an underline and
    // a hover that opens the wiki page for the term. Releasing Alt lets go again.
    //
    // Every name below is read with the bridge's own guard shape: a missing member disables the feature, not
    // the window the rows belong to.
    internal static class TooltipLinks
    {
        // Tooltip's own fields, fetched once when the patches go on
        private static AccessTools.FieldRef<CanvasGroup> _group;
        private static AccessTools.FieldRef<RectTransform> _panel;
        private static AccessTools.FieldRef<RectTransform> _anchor;
        private static AccessTools.FieldRef<bool> _shown;

        private static PassiveTree.UI.IWikiHost _wiki;
        private static MethodInfo _plain;           // the wiki with no picture, for a term found by its key
        private static FieldInfo _wikiPanel;
        private static AccessTools.FieldRef<GameObject> _gameTip;   // UITooltip.m_tooltip, the game's own panel

        private static bool _broken = true;         // until Patch has fetched everything
        private static bool _pinned;                // the tooltip catches the pointer so its links can be hovered
        private static bool _exitAsked;             // an exit came while Alt held the tooltip: it closes on Alt's release
        private static readonly List<TextMeshProUGUI> Linked = new List<TextMeshProUGUI>();

        // A known term gets a plain wiki page while the game's own tooltip is not up; anything else goes to the
        // wiki as it is.
        private sealed class Host : PassiveTree.UI.IWikiHost
        {
            public void ShowWikiTip(string key, Vector2 screenPos)
            {
                PassiveTree.Wiki.Term term = PassiveTree.Wiki.Find(key);
                // The plain page needs a known term, Plain found, and the game's tooltip not up. A
                // missing m_tooltip field counts as not up.
                if (term != null && (_gameTip == null || !_gameTip()) && _plain != null)
                    _plain.Invoke(_wiki, new object[] { term.Shown, PassiveTree.Wiki.Article(term), screenPos });
                else
                    _wiki.ShowWikiTip(key, screenPos);
                // This runs after either path, since both put up the wiki's page.
                Raise();
            }

            // The wiki's page gets a canvas of its own, sorted above the tooltip on its neighbour's sorting layer,
            // so it always draws on top.
            private static void Raise()
            {
                var panel = _wikiPanel?.GetValue(_wiki) as RectTransform;
                if (!panel) return;
                // The search starts at the parent, so the canvas this adds to the panel itself is
                // never taken as the neighbour.
                var neighbour = panel.parent ? panel.parent.GetComponentInParent<Canvas>() : null;
                var canvas = panel.GetComponent<Canvas>() ?? panel.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                // Near the top of Unity's 16-bit sorting-order range.
                canvas.sortingOrder = 32000;
                if (neighbour) canvas.sortingLayerID = neighbour.sortingLayerID;
            }

            public void HideWikiTip()
            {
                _wiki.HideWikiTip();
            }
        }

        private static readonly Host WikiHost = new Host();

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();

            var t = typeof(Tooltip);
            _group  = Reflect.Static<CanvasGroup>(t, "_group");
            _panel  = Reflect.Static<RectTransform>(t, "_panel");
            _anchor = Reflect.Static<RectTransform>(t, "_anchor");
            _shown  = Reflect.Static<bool>(t, "_shown");

            MethodInfo build = Reflect.Method(t, "Build");
            MethodInfo exit  = Reflect.Method(t, "Exit");
            MethodInfo show  = Reflect.Method(t, "Show", new[] { typeof(RectTransform), typeof(Func<Tip>), typeof(bool) });
            MethodInfo hide  = Reflect.Method(t, "Hide");

            _wiki = Reflect.Info(typeof(PassiveTree.UI.ItemTooltip), "wiki")?.GetValue(null) as PassiveTree.UI.IWikiHost;

            // Checked before any patch goes on, so a missing name leaves Tooltip unpatched.
            if (Reflect.Missing != null) return Reflect.Missing;
            if (_wiki == null) return "PoV PassiveTree.UI.ItemTooltip.wiki (not a wiki host)";
            // These three are optional: they are fetched after the check, and each use copes with
            // null.
            _plain = Reflect.Method(_wiki.GetType(), "Plain", null, false);
            _wikiPanel = Reflect.Info(_wiki.GetType(), "panel", false);
            _gameTip = Reflect.Static<GameObject>(typeof(global::UITooltip), "m_tooltip", false);

            harmony.Patch(exit, prefix: new HarmonyMethod(typeof(TooltipLinks), nameof(ExitPrefix)));
            harmony.Patch(show, postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(ShowPostfix)));
            harmony.Patch(hide, postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(HidePostfix)));
            harmony.Patch(build, postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(BuildPostfix)));

            // If this fails, the four patches stay on but _broken stays true, so Exit and Hide
            // keep the game's behaviour.
            string miss = TooltipHost.AfterTick(harmony, TooltipHost.LinksStep, TickStep);
            if (miss != null) return miss;

            _broken = false;
            // KeepLinks reads _broken each time it is called, not a copy taken now.
            BridgeTips.KeepLinks = () => !_broken;
            return null;
        }

        private static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        // While Alt holds a shown tooltip with linked rows, its exit waits until Alt is released.
        private static bool ExitPrefix(RectTransform anchor)
        {
            // The game's Exit runs unless Alt holds this shown, linked tooltip and the exit is for
            // the tooltip's own anchor.
            if (_broken || CompareTip.Inside || anchor != _anchor() || !Alt || !_shown() || Linked.Count == 0)
                return true;
            // The exit is skipped and remembered; TickStep hides the tooltip once Alt is released.
            _exitAsked = true;
            return false;
        }

        private static void ShowPostfix()
        {
            // A new show drops any exit still pending from the last tooltip.
            _exitAsked = false;
        }

        private static void HidePostfix()
        {
            if (_broken || CompareTip.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", ForgetLinks, LetGo);
        }

        // Collects the labels that carry links after each build; a tooltip rebuilt while pinned is pinned again.
        private static void BuildPostfix()
        {
            if (CompareTip.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", () =>
            {
                // Unpin(false) clears the old labels' hooks but keeps the wiki page up while the
                // rebuild pins again.
                bool pinned = _pinned;
                Unpin(false);
                Linked.Clear();

                RectTransform rt = _panel();
                if (!rt) return;

                // Only active labels with rich text and a "<link=" tag are collected.
                foreach (TextMeshProUGUI label in rt.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    if (!label.richText || label.text == null || label.text.IndexOf("<link=", StringComparison.Ordinal) < 0)
                        continue;
                    Linked.Add(label);
                }

                if (pinned) Pin();
            }, LetGo);
        }

        private static void TickStep()
        {
            if (CompareTip.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", () =>
            {
                // Pins on Alt over a shown tooltip with links, and unpins as soon as any of those
                // stops.
                bool hold = Alt && _shown() && Linked.Count > 0;
                if (hold && !_pinned) Pin();
                else if (!hold && _pinned) Unpin();

                if (_exitAsked && !Alt)
                {
                    _exitAsked = false;
                    Tooltip.Hide();
                }
            }, LetGo);
        }

        /// <summary>
        /// Loose only lets the pointer through again; unlike Unpin, it leaves the labels and the
        /// wiki page alone.
        /// </summary>
        private static void Loose()
        {
            if (!_pinned) return;
            _pinned = false;
            CanvasGroup cg = _group();
            if (cg) cg.blocksRaycasts = false;
        }

        private static void Pin()
        {
            _pinned = true;
            CanvasGroup cg = _group();
            // The tooltip has to catch raycasts, or the label hovers never fire.
            if (cg) cg.blocksRaycasts = true;

            foreach (var label in Linked)
                if (label) PassiveTree.UI.TermSense.Attach(label, WikiHost).Underline();
        }

        // hideTip false leaves the wiki page up, for a rebuild that pins again right after.
        private static void Unpin(bool hideTip = true)
        {
            if (!_pinned) return;
            _pinned = false;
            if (hideTip) WikiHost.HideWikiTip();
            CanvasGroup cg = _group();
            if (cg) cg.blocksRaycasts = false;

            foreach (var label in Linked)
            {
                if (!label) continue;
                var sense = label.GetComponent<PassiveTree.UI.TermSense>();
                // DestroyImmediate, so a Pin later in the same build does not find the old
                // TermSense still attached.
                if (sense) UnityEngine.Object.DestroyImmediate(sense);
                // Remove the underlines Pin added
                for (int i = label.transform.childCount - 1; i >= 0; i--)
                {
                    // The loop runs backwards because each DestroyImmediate shifts the later child
                    // indices.
                    Transform c = label.transform.GetChild(i);
                    if (c.name == "Underline") UnityEngine.Object.DestroyImmediate(c.gameObject);
                }
                // The labels stop catching the pointer again.
                label.raycastTarget = false;
            }
        }

        private static readonly Action ForgetLinks = () =>
        {
            _exitAsked = false;
            Unpin();
            Linked.Clear();
        };

        /// <summary>
        /// Handed to Guard as the fallback for the guarded link steps.
        /// </summary>
        private static readonly Action LetGo = Loose;
    }
}

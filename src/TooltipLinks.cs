/*
 * Makes tooltip term links clickable by patching the tooltip's Exit, Show and Hide methods and
 * adding steps after each tip build and each tick. Each build gathers the labels that carry link
 * tags into Linked. Each tick pins them, with underlines, click handlers and raycast blocking,
 * while Alt is held and the tip is shown, and unpins them once either stops. An Exit asked for
 * during that time is stored in _exitAsked and carried out by the tick once Alt is released. A
 * hide forgets everything, and any failure inside a guarded step runs LetGo, which only stops the
 * tip from blocking raycasts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using LanlaNia.Components;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // PoV writes its term links into our tooltip's labels as link tags. While Alt is held and the tip is shown, each linked label gets an underline and opens the term's wiki page when clicked, and the tip takes the clicks. A request to leave the tip while Alt is held is put off until Alt is let go.
    internal static class TooltipLinks
    {
        static bool _pinned;
        static bool _exitAsked;
        /// <summary>
        /// Starts true, so ExitPrefix and HidePostfix let everything through until Patch has set up
        /// every hook; Plugin.Guard is handed it by reference.
        /// </summary>
        static bool _broken = true;

        static readonly List<TextMeshProUGUI> Linked = new List<TextMeshProUGUI>();
        static readonly Host WikiHost = new Host();
        /// <summary>
        /// Runs on hide. It unpins, which also closes the wiki page, drops any pending exit and
        /// forgets the labels, so the next build starts empty.
        /// </summary>
        static readonly Action ForgetLinks = delegate { _exitAsked = false; Unpin(true); Linked.Clear(); };
        /// <summary>
        /// Scratch list that Rebuilt refills on every build instead of allocating a new one.
        /// </summary>
        static readonly List<TextMeshProUGUI> Found = new List<TextMeshProUGUI>();
        // What each found label read and measured when it was turned on, so a rebuild that kept the same words is told apart from a new layout that took its words over.
        static readonly List<string> PinText = new List<string>();
        static readonly List<Vector2> PinSize = new List<Vector2>();
        static readonly List<Color> PinColor = new List<Color>();
        static readonly List<float> PinFont = new List<float>();
        /// <summary>
        /// Accessors to Tooltip's static fields, filled in by Patch and read fresh on every use.
        /// </summary>
        static AccessTools.FieldRef<CanvasGroup> _group;
        static AccessTools.FieldRef<RectTransform> _panel;
        static AccessTools.FieldRef<RectTransform> _anchor;
        static AccessTools.FieldRef<bool> _shown;
        static IWikiHost _wiki;
        static MethodInfo _plain;
        static FieldInfo _wikiPanel;
        static AccessTools.FieldRef<GameObject> _gameTip;

        /// <summary>
        /// Returns null when every hook is in place, otherwise a text naming what could not be
        /// found. The required members are all looked up before the first early return, so the
        /// patches are applied only when all of them exist.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var tooltip = typeof(Tooltip);
            _group = Reflect.Static<CanvasGroup>(tooltip, "_group");
            _panel = Reflect.Static<RectTransform>(tooltip, "_panel");
            _anchor = Reflect.Static<RectTransform>(tooltip, "_anchor");
            _shown = Reflect.Static<bool>(tooltip, "_shown");
            var exit = Reflect.Method(tooltip, "Exit");
            var show = Reflect.Method(tooltip, "Show", new[] { typeof(RectTransform), typeof(Func<Tip>), typeof(bool) });
            var hide = Reflect.Method(tooltip, "Hide");
            // The wiki host is read from a static member of ItemTooltip, hence GetValue(null).
            _wiki = Reflect.Info(typeof(ItemTooltip), "wiki")?.GetValue(null) as IWikiHost;
            var bail = Reflect.Missing;
            if (bail != null) return bail;
            if (_wiki == null) return "PoV " + typeof(ItemTooltip).FullName + ".wiki (not a wiki host)";
            // These three lookups pass false, and every later use checks them for null: Host falls
            // back to the wrapped host's own ShowWikiTip, and Raise does nothing.
            _plain = Reflect.Method(_wiki.GetType(), "Plain", null, false);
            _wikiPanel = Reflect.Info(_wiki.GetType(), "panel", false);
            _gameTip = Reflect.Static<GameObject>(typeof(UITooltip), "m_tooltip", false);
            harmony.Patch(exit, prefix: new HarmonyMethod(typeof(TooltipLinks), nameof(ExitPrefix)));
            harmony.Patch(show, postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(ShowPostfix)));
            harmony.Patch(hide, postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(HidePostfix)));
            bail = TooltipHost.AfterBuild(harmony, 1, BuildStep);
            if (bail != null) return bail;
            bail = TooltipHost.AfterTick(harmony, 1, TickStep);
            if (bail != null) return bail;
            // Cleared only after the build and tick hooks are registered, so a failed registration
            // leaves the links off.
            _broken = false;
            BridgeTips.KeepLinks = () => !_broken;
            return null;
        }

        static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        /// <summary>
        /// Returning false skips the original Exit. It is held back only when our own tip, at its
        /// current anchor, is shown with links while Alt is held. In that case the request is
        /// stored for TickStep to carry out.
        /// </summary>
        static bool ExitPrefix(RectTransform anchor)
        {
            if (_broken || TooltipHost.Inside || anchor != _anchor() || !Alt || !_shown() || Linked.Count == 0) return true;
            _exitAsked = true;
            return false;
        }

        static void ShowPostfix()
        {
            // A new show drops any stored exit, so a request made for an earlier tip cannot hide
            // this one.
            _exitAsked = false;
        }

        static void HidePostfix()
        {
            if (_broken || TooltipHost.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", ForgetLinks, LetGo);
        }

        static void BuildStep(Tip tip)
        {
            if (TooltipHost.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", Rebuilt, LetGo);
        }

        // Whether the labels found now are the pinned ones, unchanged in text, size, colour and font, and still carrying their link handler.
        static bool SamePin()
        {
            // A different count means the layout changed. PinText has to match too, because Pin
            // keeps one record for each Linked entry.
            if (Found.Count != Linked.Count || PinText.Count != Linked.Count) return false;
            for (var i = 0; i < Found.Count; i++)
            {
                var t = Found[i];
                // Raycast target and TermSense are checked as well, since a rebuild can reset them
                // on the very same label object.
                if (t == Linked[i] && t.text == PinText[i] && t.rectTransform.rect.size == PinSize[i]
                    && t.color == PinColor[i] && t.fontSize == PinFont[i] && t.raycastTarget && t.GetComponent<TermSense>()) continue;
                return false;
            }
            return true;
        }

        static void TickStep()
        {
            if (TooltipHost.Inside) return;
            Plugin.Guard(ref _broken, "tooltip links", delegate
            {
                // Pin and Unpin run only when this wish changes, not on every frame.
                var wanted = Alt && _shown() && Linked.Count > 0;
                if (wanted && !_pinned) Pin();
                else if (!wanted && _pinned) Unpin();
                // The stored exit is carried out on the first tick after Alt is released.
                if (_exitAsked && !Alt) { _exitAsked = false; Tooltip.Hide(); }
            }, LetGo);
        }

        /// <summary>
        /// The failure path. It clears only the pin flag and the raycast blocking, and leaves any
        /// underlines and TermSense components in place.
        /// </summary>
        static void Loose()
        {
            if (!_pinned) return;
            _pinned = false;
            var group = _group();
            if (group) group.blocksRaycasts = false;
        }

        /// <summary>
        /// Makes the tip block raycasts so it receives clicks. It then records each label's text,
        /// size, colour and font in lists parallel to Linked. A destroyed label gets empty entries
        /// so the indexes stay aligned for SamePin.
        /// </summary>
        static void Pin()
        {
            _pinned = true;
            var group = _group();
            if (group) group.blocksRaycasts = true;
            PinText.Clear();
            PinSize.Clear();
            PinColor.Clear();
            PinFont.Clear();
            foreach (var t in Linked)
            {
                if (t)
                {
                    TermSense.Attach(t, WikiHost).Underline();
                    PinText.Add(t.text);
                    PinSize.Add(t.rectTransform.rect.size);
                    PinColor.Add(t.color);
                    PinFont.Add(t.fontSize);
                }
                else { PinText.Add(null); PinSize.Add(Vector2.zero); PinColor.Add(Color.clear); PinFont.Add(0); }
            }
        }

        /// <summary>
        /// Uses DestroyImmediate so the TermSense and underline objects are gone at once, before
        /// SamePin's GetComponent check can run in the same frame.
        /// </summary>
        static void Unpin(bool hideTip = true)
        {
            if (!_pinned) return;
            _pinned = false;
            if (hideTip) WikiHost.HideWikiTip();
            var group = _group();
            if (group) group.blocksRaycasts = false;
            foreach (var t in Linked)
            {
                if (!t) continue;
                var sense = t.GetComponent<TermSense>();
                if (sense) UnityEngine.Object.DestroyImmediate(sense);
                // Walks the children backwards so that removing one does not shift the children
                // not yet visited.
                for (var i = t.transform.childCount - 1; i >= 0; i--)
                {
                    var child = t.transform.GetChild(i);
                    if (child.name == "Underline") UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
                // Stops the label from catching the pointer once its link is no longer live.
                t.raycastTarget = false;
            }
        }

        /// <summary>
        /// The wiki host given to TermSense. It forwards to PoV's host and then lifts the wiki page
        /// above the other canvases.
        /// </summary>
        sealed class Host : IWikiHost
        {
            public void ShowWikiTip(string key, Vector2 screenPos)
            {
                var term = Wiki.Find(key);
                // Uses the Plain method when the term is known, Plain exists and there is no live
                // game tooltip object. Otherwise the key goes to PoV's host unchanged.
                if (term != null && (_gameTip == null || !_gameTip()) && _plain != null) _plain.Invoke(_wiki, new object[] { term.Shown, Wiki.Article(term), screenPos });
                else _wiki.ShowWikiTip(key, screenPos);
                Raise();
            }

            // Gives the wiki page its own canvas sorted above the rest, on its parent canvas's sorting layer.
            static void Raise()
            {
                var page = _wikiPanel?.GetValue(_wiki) as RectTransform;
                if (!page) return;
                var parent = page.parent ? page.parent.GetComponentInParent<Canvas>() : null;
                // Reuses a Canvas already on the page, or adds one. 32000 is near the top of the
                // sortingOrder range, whose largest value is 32767.
                var own = page.GetComponent<Canvas>() ?? page.gameObject.AddComponent<Canvas>();
                own.overrideSorting = true;
                own.sortingOrder = 32000;
                if (parent) own.sortingLayerID = parent.sortingLayerID;
            }

            public void HideWikiTip()
            {
                _wiki.HideWikiTip();
            }
        }

        // After our tip is built: collects its rich-text labels holding link tags, keeps the pin if they are unchanged, and otherwise moves it onto the new labels.
        static readonly Action Rebuilt = delegate
        {
            var panel = _panel();
            Found.Clear();
            // Passing false leaves inactive labels out.
            if (panel) panel.GetComponentsInChildren(false, Found);
            Found.RemoveAll(delegate (TextMeshProUGUI t)
            {
                // Keeps only rich-text labels whose text contains a link tag.
                return !t.richText || t.text == null || t.text.IndexOf("<link=", StringComparison.Ordinal) < 0;
            });
            // Same labels and unchanged: raycast blocking is turned on again in case the build
            // reset it, and nothing else changes.
            if (_pinned && SamePin())
            {
                var group = _group();
                if (group) group.blocksRaycasts = true;
                return;
            }
            // Otherwise the old pin is removed, the new labels are taken, and the pin is reapplied
            // if it was active, so a tip rebuilt while Alt is held keeps its links live.
            var open = _pinned;
            Unpin();
            Linked.Clear();
            if (!panel) return;
            Linked.AddRange(Found);
            if (open) Pin();
        };

        /// <summary>
        /// Handed to Plugin.Guard as the failure action in every step.
        /// </summary>
        static readonly Action LetGo = Loose;
    }
}

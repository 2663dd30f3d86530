/*
 * Moves the minion HUD onto a HotkeyBar stand placed below the PoV hotbar slots, and adds a widget
 * for the local player's non-summon followers. Patch treats MinionHud's Tick and its bar and root
 * fields as required; the count, Mine and HudRoot._hotbar lookups are optional. Each Tick is
 * bracketed. TickPrefix sets _counting and builds or repositions the stand. MinePostfix acts only
 * while _counting is set, appending following summons to Mine's list. The finalizer TickDone
 * clears _counting, restyles the count badge and refreshes the companion widget. All UI work runs
 * under Plugin.Guard with the shared _broken flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.UI;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.PovSkills;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;
using static HarmonyLib.AccessTools;

namespace LanlaNia.PovSkills
{
    internal static class MinionPanel
    {
        /// <summary>
        /// Vertical gap in pixels between the bottom of the hotbar slots and the stand; used by
        /// Place.
        /// </summary>
        private const float Below = 60f;

        /// <summary>
        /// MinionHud's static bar field. TickPrefix points it at _stand and keeps it there.
        /// </summary>
        private static AccessTools.FieldRef<HotkeyBar> _bar;
        /// <summary>
        /// MinionHud's static root field. The object it holds is destroyed when the stand is built,
        /// and whatever it holds later is reparented under _anchor.
        /// </summary>
        private static AccessTools.FieldRef<RectTransform> _root;
        private static FieldInfo _hotbar;

        /// <summary>
        /// Once this exists, later ticks only reposition it.
        /// </summary>
        private static HotkeyBar _stand;

        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var type = typeof(MinionHud);
            var tick = Reflect.Method(type, "Tick", new[] { typeof(Player) }, true);
            _bar = Reflect.Static<HotkeyBar>(type, "bar", true);
            _root = Reflect.Static<RectTransform>(type, "root", true);
            // Tick and both fields are required, so a failed lookup returns before anything is
            // patched.
            if (Reflect.Missing != null)
            {
                return Reflect.Missing;
            }

            // These lookups pass false and come after the Missing check, so their absence never
            // makes Patch fail; the features using them are skipped instead.
            _count = Reflect.Static<TMP_Text>(type, "count", false);
            _hotbar = Reflect.Info(typeof(HudRoot), "_hotbar", false);
            var mine = Reflect.Method(type, "Mine", new[] { typeof(Player) }, false);
            _mine = Reflect.Call<Func<Player, List<Character>>>(type, "Mine", new[] { typeof(Player) }, false);

            // Mine is patched only when its callable delegate resolved; Kin relies on the same
            // delegate.
            if (_mine != null)
            {
                harmony.Patch(mine,
                    postfix: new HarmonyMethod(typeof(MinionPanel), nameof(MinePostfix)));
            }
            // A Harmony finalizer runs even when Tick throws, so the _counting flag set by the
            // prefix is cleared after every Tick.
            harmony.Patch(tick,
                prefix: new HarmonyMethod(typeof(MinionPanel), nameof(TickPrefix)),
                finalizer: new HarmonyMethod(typeof(MinionPanel), nameof(TickDone)));
            return null;
        }

        /// <summary>
        /// _counting is cleared before the _broken check, so MinePostfix ignores later calls to
        /// Mine made outside Tick.
        /// </summary>
        private static void TickDone()
        {
            _counting = false;
            if (_broken)
            {
                return;
            }
            Plugin.Guard(ref _broken, "minion panel badge and companions", delegate
            {
                if (_count != null)
                {
                    Pill();
                }
                Kin();
            });

        }

        private static Sprite _pillSprite;

        /// <summary>
        /// Built lazily; the Unity null test rebuilds the sprite if it was destroyed. Both the
        /// count badge and the companion pill use it.
        /// </summary>
        private static Sprite PillSprite()
        {
            if (!_pillSprite)
            {
                _pillSprite = Skin.Sliced(18, new BoxStyle(8f, Palette.Rgba(10, 8, 6, 0.9f), Palette.BrassLine40, 1f));
            }
            return _pillSprite;
        }

        private static Image _pill;

        /// <summary>
        /// Gives MinionHud's count text a sliced pill background. The pill is created once as a
        /// sibling of the text, then resized on every call to fit the current text.
        /// </summary>
        private static void Pill()
        {
            TMP_Text count = _count();
            if (!count || !count.gameObject.activeInHierarchy)
            {
                return;
            }
            if (!_pill)
            {
                var holder = new GameObject("pill", typeof(RectTransform));
                holder.layer = count.gameObject.layer;
                var shape = holder.transform as RectTransform;
                shape.SetParent(count.transform.parent, false);
                shape.anchorMax = shape.anchorMin = shape.pivot = new Vector2(0f, 1f);
                _pill = holder.AddComponent<Image>();
                _pill.sprite = PillSprite();
                _pill.type = Image.Type.Sliced;
                _pill.raycastTarget = false;
                // Taking the text's sibling index places the pill just before it, so the pill
                // draws underneath the text.
                shape.SetSiblingIndex(count.transform.GetSiblingIndex());
            }
            count.enableAutoSizing = false;
            count.fontSize = 14f;
            count.rectTransform.sizeDelta = new Vector2(44f, 46f);
            // Keeps the pill's right edge at x = 49. For example, a preferred width of 15.3 gives
            // ceil 16 + 9 = 25 wide, placed at 49 - 25 = 24.
            float width = Mathf.Ceil(count.preferredWidth) + 9f;
            var shown = _pill.rectTransform;
            shown.sizeDelta = new Vector2(width, 18f);
            shown.anchoredPosition = new Vector2(49f - width, -31f);
        }

        /// <summary>
        /// A character is a summon when its name starts with "BMP_" or its Tameable has a positive
        /// unsummon distance.
        /// </summary>
        private static bool IsSummon(Character c)
        {
            if (c.name.StartsWith("BMP_", StringComparison.Ordinal))
            {
                return true;
            }
            var tame = c.GetComponent<Tameable>();
            return tame && tame.m_unsummonDistance > 0f;
        }

        /// <summary>
        /// True only between TickPrefix and TickDone.
        /// </summary>
        private static bool _counting;

        private static bool Follows(Character c, Player p)
        {
            var ai = c.GetComponent<MonsterAI>();
            return ai && ai.GetFollowTarget() == p.gameObject;
        }

        /// <summary>
        /// Hold MinePostfix's arguments for AddCompanions, which takes no parameters.
        /// </summary>
        private static Player _minePlayer;
        private static List<Character> _mineList;

        /// <summary>
        /// __0 is Mine's first argument. The returned list is extended in place with living
        /// characters that follow that player, pass IsSummon and aren't already listed.
        /// </summary>
        private static void MinePostfix(Player __0, List<Character> __result)
        {
            if (!_counting || _broken || !__0 || __result == null)
            {
                return;
            }
            _minePlayer = __0;
            _mineList = __result;
            Plugin.Guard(ref _broken, "minion panel companions", AddCompanions);
        }

        /// <summary>
        /// Kept as a static field, so the same delegate instance is handed to Guard on every call.
        /// </summary>
        private static readonly Action AddCompanions = delegate
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c && !c.IsDead() && c != _minePlayer && !_mineList.Contains(c)
                    && Follows(c, _minePlayer) && IsSummon(c))
                {
                    _mineList.Add(c);
                }
            }
        };

        private static void TickPrefix()
        {
            // Set before the _broken check; MinePostfix tests _broken itself, and TickDone clears
            // _counting either way.
            _counting = true;
            if (_broken)
            {
                return;
            }
            Plugin.Guard(ref _broken, "minion panel", delegate
            {
                // The hotbar slots rect from HudRoot's static _hotbar field; null when that field
                // or its view is absent.
                RectTransform slots = (_hotbar?.GetValue(null) as HotbarView)?.RefSlots;
                // Once built, the stand follows the slots, and MinionHud's bar field is pointed
                // back at it whenever it holds anything else.
                if (_stand)
                {
                    if (slots)
                    {
                        Place(slots);
                    }
                    if (_bar() != _stand)
                    {
                        _bar() = _stand;
                    }
                    Offer();
                    return;
                }
                global::Hud hud = global::Hud.instance;
                HotkeyBar bar = _bar();
                if (!bar && hud)
                {
                    // Falls back to the HUD's first HotkeyBar, including inactive ones.
                    bar = hud.GetComponentInChildren<HotkeyBar>(true);
                }
                // The stand is built only while that bar is inactive in the hierarchy and the
                // slots have a parent to host it.
                if (!bar || bar.gameObject.activeInHierarchy || !slots || !slots.parent)
                {
                    return;
                }
                var host = new GameObject("povminionstand", typeof(RectTransform));
                host.layer = slots.gameObject.layer;
                var shape = host.transform as RectTransform;
                shape.SetParent(slots.parent, false);
                shape.anchorMax = shape.anchorMin = shape.pivot = new Vector2(0f, 1f);
                shape.sizeDelta = Vector2.zero;

                _stand = host.AddComponent<HotkeyBar>();
                _stand.enabled = false; // no per-frame place of its own
                _stand.m_elementSpace = 2f;
                var font = new GameObject("font", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                font.transform.SetParent(shape, false);
                if (Fonts.SemiBold)
                {
                    font.font = Fonts.SemiBold;
                }
                font.gameObject.SetActive(false);
                Place(slots);

                // The old root is destroyed and the field cleared, and then MinionHud's bar is
                // redirected to the stand. The next Tick therefore takes the branch above and runs
                // Offer.
                RectTransform gone = _root();
                if (gone)
                {
                    UnityEngine.Object.Destroy(gone.gameObject);
                }
                _root() = null;
                _bar() = _stand;
            });
        }

        /// <summary>
        /// Creates a non-raycast Image with top-left pivot and anchors, so x and y are offsets from
        /// the parent's top-left corner, with y negative downward.
        /// </summary>
        private static Image Box(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var shape = go.transform as RectTransform;
            shape.SetParent(parent, false);
            shape.pivot = shape.anchorMax = shape.anchorMin = new Vector2(0f, 1f);
            shape.anchoredPosition = new Vector2(x, y);
            shape.sizeDelta = new Vector2(w, h);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds the companion widget under _anchor: a 50 x 50 frame holding the icon, and the
        /// count text at its bottom-right with a pill behind it. A bars container starts at x = 52.
        /// </summary>
        private static void BuildKin()
        {
            var host = new GameObject("povkin", typeof(RectTransform));
            host.layer = _anchor.gameObject.layer;
            _kin = host.transform as RectTransform;
            _kin.SetParent(_anchor, false);
            _kin.pivot = _kin.anchorMax = _kin.anchorMin = new Vector2(0f, 1f);
            _kin.sizeDelta = new Vector2(212f, 50f);
            Box(_kin, "frame", 0f, 0f, 50f, 50f, new Color(0f, 0f, 0f, 0.55f));
            _kinIcon = Box(_kin, "icon", 2f, -2f, 46f, 46f, Color.white);
            _kinIcon.preserveAspect = true;
            _kinPill = Box(_kin, "pill", 0f, 0f, 20f, 18f, Color.white);
            _kinPill.sprite = PillSprite();
            _kinPill.type = Image.Type.Sliced;
            var count = new GameObject("count", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            count.gameObject.layer = _kin.gameObject.layer;
            count.transform.SetParent(_kin, false);
            RectTransform shape = count.rectTransform;
            shape.pivot = shape.anchorMax = shape.anchorMin = new Vector2(0f, 1f);
            shape.anchoredPosition = new Vector2(2f, -2f);
            shape.sizeDelta = new Vector2(44f, 46f);
            if (Fonts.SemiBold)
            {
                count.font = Fonts.SemiBold;
            }
            count.fontSize = 14f;
            count.alignment = TextAlignmentOptions.BottomRight;
            count.raycastTarget = false;
            count.color = new Color(1f, 0.93f, 0.8f);
            _kinCount = count;
            var bars = new GameObject("bars", typeof(RectTransform));
            bars.layer = _kin.gameObject.layer;
            _kinBars = bars.transform as RectTransform;
            _kinBars.SetParent(_kin, false);
            _kinBars.pivot = _kinBars.anchorMax = _kinBars.anchorMin = new Vector2(0f, 1f);
            _kinBars.anchoredPosition = new Vector2(52f, -2f);
            // Bar images from an earlier widget belonged to its hierarchy, so the lists are
            // emptied and Kin builds new bars.
            _kinFills.Clear();
            _kinBacks.Clear();
        }

        private static readonly List<Image> _kinFills = new List<Image>();
        private static readonly List<Image> _kinBacks = new List<Image>();
        private static readonly List<Character> _kinList = new List<Character>();

        /// <summary>
        /// Refreshes at most every 0.1 s of unscaled time. It lists the local player's living
        /// followers that are neither in Mine's list nor summons. With none it hides the widget;
        /// otherwise it shows a count and one health bar per companion.
        /// </summary>
        private static void Kin()
        {
            if (!_anchor || _mine == null || Time.unscaledTime < _kinNext)
            {
                return;
            }
            _kinNext = Time.unscaledTime + 0.1f;
            Player p = Player.m_localPlayer;
            _kinList.Clear();
            if (p && !p.IsDead())
            {
                List<Character> mine = _mine(p);
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c && !c.IsDead() && c != p && !mine.Contains(c) && Follows(c, p) && !IsSummon(c))
                    {
                        _kinList.Add(c);
                    }
                }
            }
            if (_kinList.Count == 0)
            {
                if (_kin && _kin.gameObject.activeSelf)
                {
                    _kin.gameObject.SetActive(false);
                }
                return;
            }
            if (!_kin)
            {
                BuildKin();
            }
            if (!_kin.gameObject.activeSelf)
            {
                _kin.gameObject.SetActive(true);
            }
            // Sits below the minion root when that is shown (y = -58); otherwise near the top (y =
            // -8).
            bool shown = _root() && _root().gameObject.activeSelf;
            _kin.anchoredPosition = new Vector2(0f, shown ? -58f : -8f);
            // The icon sprite is loaded once, from the TrophyWolf item.
            if (!_kinIcon.sprite)
            {
                ItemDrop icon = Kit.Drop("TrophyWolf");
                _kinIcon.sprite = icon ? icon.m_itemData.GetIcon() : null;
            }
            _kinCount.text = "x" + _kinList.Count;
            // Same sizing as Pill, with the right edge fixed at x = 49.
            float width = Mathf.Ceil(_kinCount.preferredWidth) + 9f;
            _kinPill.rectTransform.sizeDelta = new Vector2(width, 18f);
            _kinPill.rectTransform.anchoredPosition = new Vector2(49f - width, -31f);

            // At most 20 bars. At 8 px apart and 6 px wide, the last ends at 19 * 8 + 6 = 158;
            // with the container's 52 offset, that is 210 inside the 212 px widget.
            int count = Mathf.Min(_kinList.Count, 20);
            for (int i = 0; i < count; i++)
            {
                if (_kinFills.Count <= i)
                {
                    Image back = Box(_kinBars, "bar" + i, i * 8f, 0f, 6f, 46f, new Color(0f, 0f, 0f, 0.6f));
                    Image fill = Box(back.transform, "fill", 0f, 0f, 0f, 0f, Color.white);
                    // Filled from the bottom.
                    RectTransform bg = fill.rectTransform;
                    // Anchored to the bottom edge and stretched across it, so a sizeDelta x of -2
                    // leaves 1 px each side, and the height grows upward from 1 px above the
                    // bottom.
                    bg.anchorMin = new Vector2(0f, 0f);
                    bg.anchorMax = new Vector2(1f, 0f);
                    bg.pivot = new Vector2(0.5f, 0f);
                    bg.anchoredPosition = new Vector2(0f, 1f);
                    _kinBacks.Add(back);
                    _kinFills.Add(fill);
                }
                Character wolf = _kinList[i];
                // Health fraction clamped to 0..1, or 0 when max health isn't positive.
                float pct = wolf.GetMaxHealth() > 0f ? Mathf.Clamp01(wolf.GetHealth() / wolf.GetMaxHealth()) : 0f;
                _kinBacks[i].gameObject.SetActive(true);
                // At least 1 px tall. Half health gives 44 * 0.5 = 22 px; the bar is green above
                // 0.6, orange above 0.3 and red otherwise.
                _kinFills[i].rectTransform.sizeDelta = new Vector2(-2f, Mathf.Max(1f, 44f * pct));
                _kinFills[i].color = pct > 0.6f ? new Color(0.35f, 0.85f, 0.3f)
                    : pct > 0.3f ? new Color(1f, 0.6f, 0.15f) : new Color(0.95f, 0.2f, 0.15f);
            }
            // Bars beyond the current count are kept but hidden, for reuse.
            for (int i = count; i < _kinBacks.Count; i++)
            {
                _kinBacks[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the 212 x 112 anchor under the stand once, moves the minion root into it and
        /// registers the anchor with HudElements.
        /// </summary>
        private static void Offer()
        {
            if (!_anchor)
            {
                var host = new GameObject("povminionanchor", typeof(RectTransform));
                host.layer = _stand.gameObject.layer;
                _anchor = host.transform as RectTransform;
                _anchor.SetParent(_stand.transform, false);
                _anchor.pivot = _anchor.anchorMax = _anchor.anchorMin = new Vector2(0f, 1f);
                _anchor.sizeDelta = new Vector2(212f, 112f);
                _anchor.anchoredPosition = Vector2.zero;
            }

            RectTransform bars = _root();
            if (bars && bars.parent != _anchor)
            {
                bars.SetParent(_anchor, false);
            }
            // Registration is redone only when no live element wraps this anchor. The old element
            // is removed first, so a single one stays registered.
            if (_element != null && _element.Alive && _element.Rect == _anchor)
            {
                return;
            }
            if (_element != null)
            {
                HudElements.Remove(_element);
            }
            _element = HudElements.Add("synedor.lanlania.povskills", "minions", "Minions", _anchor);
        }

        private static RectTransform _anchor;
        private static HudElement _element;
        private static RectTransform _kin;
        private static Image _kinIcon;
        private static Image _kinPill;
        private static TMP_Text _kinCount;
        private static RectTransform _kinBars;
        /// <summary>
        /// Unscaled time before which Kin skips its refresh.
        /// </summary>
        private static float _kinNext;

        private static Func<Player, List<Character>> _mine;

        /// <summary>
        /// Passed by reference to Plugin.Guard. Once set, TickPrefix, TickDone and MinePostfix
        /// return early.
        /// </summary>
        private static bool _broken;
        private static AccessTools.FieldRef<TMP_Text> _count;

        /// <summary>
        /// Puts the stand below the slots. For example, slots at (10, -20) with height 70 give (10,
        /// -20 - 70 - 60) = (10, -150).
        /// </summary>
        private static void Place(RectTransform slots)
        {
            RectTransform stand = (RectTransform)_stand.transform;
            stand.anchoredPosition = slots.anchoredPosition
                + new Vector2(0f, -(slots.sizeDelta.y + Below));
        }
    }
}

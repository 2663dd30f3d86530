/*
 * Draws a second copy of the shared static Tooltip beside the first while Shift is held over an
 * item, showing the worn item that the hovered one would replace. Patch resolves Tooltip's private
 * members by reflection, sorts its static fields into those saved by value and those saved by
 * content, and installs two hooks: ItemStep after an item tooltip is built and TickStep after each
 * tooltip tick. ItemStep records the hovered item and frame and adds a Shift hint. On that same
 * frame, Run saves Tooltip's statics, loads or creates the second panel's statics, ticks and
 * places it, snapshots it into _b, then restores the saved statics. Neither hook does anything
 * until Patch has installed both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// While Shift is held over an item tooltip, a second tooltip panel is drawn beside the
    /// first, showing the item currently worn that the hovered item would replace. The second
    /// panel is built by the shared tooltip itself: its static state is saved, swapped for the
    /// second panel's state, ticked, and restored afterwards.
    /// </summary>
    internal static class CompareTip
    {
        /// <summary>
        /// DeclaredOnly limits the snapshot to Tooltip's own static fields, leaving out inherited
        /// ones.
        /// </summary>
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Snapshot of Tooltip's static state, matched by position: Vars holds the values of the
        /// fields in _vars, and Lists holds an array copy of each list's contents from _lists.
        /// </summary>
        private sealed class State { public object[] Vars; public object[] Lists; }

        /// <summary>
        /// Writable static fields, which are saved and restored by value.
        /// </summary>
        private static FieldInfo[] _vars;
        /// <summary>
        /// Readonly static fields holding an IList. The reference cannot be reassigned, so their
        /// contents are swapped instead.
        /// </summary>
        private static FieldInfo[] _lists;
        private static FieldInfo[] _tipFields;

        /// <summary>
        /// _tickFrame maps to Tooltip's own "_frame" field and is separate from this class's
        /// _frame.
        /// </summary>
        private static FieldInfo _root, _panel, _arrow, _arrowIn, _anchor, _provider, _timer, _shown;
        private static FieldInfo _width, _height, _canvas, _lastSize, _left, _scale, _tickFrame;
        private static Action<bool> _tick;
        private static Action<Transform, float> _init;
        private static Func<Player, ItemDrop.ItemData, List<ItemDrop.ItemData>> _wornOf;
        /// <summary>
        /// _b is the second panel's Tooltip state after its last tick, and _bRoot and _bPanel are
        /// its objects; a destroyed _bRoot makes Run build a new panel.
        /// </summary>
        private static State _b;
        private static RectTransform _bRoot;
        private static RectTransform _bPanel;
        /// <summary>
        /// Cache key of the content last copied into Worn. Worn is rebuilt only when this key
        /// changes.
        /// </summary>
        private static int _key;
        /// <summary>
        /// Frame on which Run last did its work, so Run works at most once per frame.
        /// </summary>
        private static int _frame;

        private const string Key = "Compare";

        /// <summary>
        /// One Tip instance reused for the worn item. Copy refills it in place, so WornTip always
        /// hands the tooltip the same object.
        /// </summary>
        private static readonly Tip Worn = new Tip();
        private static readonly Func<Tip> WornTip = () => Worn;

        private static Func<bool> _details;
        /// <summary>
        /// Starts true so neither hook acts until Patch has installed both.
        /// </summary>
        private static bool _broken = true;
        private static ItemDrop.ItemData _hovered;
        /// <summary>
        /// Run trusts _hovered only when this equals the current frame, so a stale hover never
        /// shows a comparison.
        /// </summary>
        private static int _hoveredFrame = -1;
        private static Tip _tip;
        /// <summary>
        /// _askedTip and _askedVersion remember which Tip and version _offer was computed for, so
        /// WornFor is not called again for an unchanged tip.
        /// </summary>
        private static Tip _askedTip;
        private static int _askedVersion;
        private static bool _offer;

        /// <summary>Set while this mod draws its own tooltip, so the common tick steps past it.</summary>
        internal static bool Inside { get; private set; }

        /// <summary>
        /// Returns the first item from the host's Worn list. It returns null when there is no live
        /// local player, no item, an empty or null list, or when the item is already equipped.
        /// </summary>
        private static ItemDrop.ItemData WornFor(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!(bool)p || item == null || item.m_equipped) return null;
            List<ItemDrop.ItemData> list = _wornOf(p, item);
            return list != null && list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Skipped while Inside, so an item tooltip built during Run is not recorded as the hovered
        /// item.
        /// </summary>
        private static void ItemStep(Tip __result, ItemDrop.ItemData __0)
        {
            if (Inside || _broken || __result == null) return;
            _hovered = __0;
            _hoveredFrame = Time.frameCount;
            _tip = __result;
            Plugin.Guard(ref _broken, "tooltip compare", Offer, HidePanel);
        }

        /// <summary>
        /// Returns null on success, otherwise the text from Reflect.Missing or the hook installers.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _root = Reflect.Info(typeof(Tooltip), "_root", throwOnMissing: true);
            _panel = Reflect.Info(typeof(Tooltip), "_panel", throwOnMissing: true);
            _arrow = Reflect.Info(typeof(Tooltip), "_arrow", throwOnMissing: true);
            _arrowIn = Reflect.Info(typeof(Tooltip), "_arrowIn", throwOnMissing: true);
            _anchor = Reflect.Info(typeof(Tooltip), "_anchor", throwOnMissing: true);
            _provider = Reflect.Info(typeof(Tooltip), "_provider", throwOnMissing: true);
            _timer = Reflect.Info(typeof(Tooltip), "_timer", throwOnMissing: true);
            _shown = Reflect.Info(typeof(Tooltip), "_shown", throwOnMissing: true);
            _width = Reflect.Info(typeof(Tooltip), "_width", throwOnMissing: true);
            _height = Reflect.Info(typeof(Tooltip), "_height", throwOnMissing: true);
            _canvas = Reflect.Info(typeof(Tooltip), "_canvas", throwOnMissing: true);
            _lastSize = Reflect.Info(typeof(Tooltip), "_lastSize", throwOnMissing: true);
            _left = Reflect.Info(typeof(Tooltip), "_left", throwOnMissing: true);
            _scale = Reflect.Info(typeof(Tooltip), "_scale", throwOnMissing: true);
            _tickFrame = Reflect.Info(typeof(Tooltip), "_frame", throwOnMissing: true);
            MethodInfo tick = Reflect.Method(typeof(Tooltip), "Tick", new Type[] { typeof(bool) }, throwOnMissing: true);
            MethodInfo init = Reflect.Method(typeof(Tooltip), "Init", new Type[] { typeof(Transform), typeof(float) }, throwOnMissing: true);
            MethodInfo detailsHeld = Reflect.Getter(typeof(Inv.Tips), "DetailsHeld", throwOnMissing: true);
            // The nested type is looked up by the name in Key, which is also the footer hint text.
            Type host = Reflect.Inner(typeof(PassiveTree.UI.ItemTooltip), Key, throwOnMissing: true);
            // Checked before binding delegates, so binding is never attempted against members that
            // were not found.
            if (Reflect.Missing != null) return Reflect.Missing;
            _wornOf = Reflect.Call<Func<Player, ItemDrop.ItemData, List<ItemDrop.ItemData>>>(host, "Worn", new Type[] { typeof(Player), typeof(ItemDrop.ItemData) }, throwOnMissing: true);
            _details = Reflect.Call<Func<bool>>(detailsHeld, throwOnMissing: true);
            _tick = Reflect.Call<Action<bool>>(tick, throwOnMissing: true);
            _init = Reflect.Call<Action<Transform, float>>(init, throwOnMissing: true);
            if (Reflect.Missing != null) return Reflect.Missing;

            var vars = new List<FieldInfo>();
            var lists = new List<FieldInfo>();
            // Constants are skipped. Writable fields are saved by value, and readonly lists by
            // content. Any other readonly static is not swapped, so both panels share it.
            foreach (FieldInfo f in typeof(Tooltip).GetFields(Statics))
            {
                if (f.IsLiteral) continue;
                if (!f.IsInitOnly) vars.Add(f);
                else if (f.GetValue(null) is IList) lists.Add(f);
            }
            _vars = vars.ToArray();
            _lists = lists.ToArray();
            _tipFields = typeof(Tip).GetFields(Fields);
            // AfterItem is installed only if AfterTick returned null.
            string error = TooltipHost.AfterTick(harmony, 0, TickStep)
                ?? TooltipHost.AfterItem(harmony, 1, ItemStep);
            // _broken is cleared only when both hooks went in.
            if (error == null) _broken = false;
            return error;
        }

        private static void TickStep()
        {
            // Run calls _tick, which fires this hook again; Inside stops that nested call.
            if (Inside || _broken) return;
            Plugin.Guard(ref _broken, "tooltip compare", Run, HidePanel);
        }

        private static void Run()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // A comparison shows only when the main tooltip is shown, an item was hovered on this
            // same frame, and Shift is held. Otherwise the second panel is hidden.
            ItemDrop.ItemData held = (bool)_shown.GetValue(null)
                && _hoveredFrame == Time.frameCount && Kit.Shift
                ? WornFor(_hovered) : null;
            if (held == null)
            {
                if ((bool)_bPanel && _bPanel.gameObject.activeSelf) _bPanel.gameObject.SetActive(false);
                return;
            }
            Inside = true;
            State saved = null;
            try
            {
                // The key mixes the item hash, whole seconds of unscaled time, and the details
                // flag as its lowest bit. For hash 10 at 5.7 s with details on: (310+5)*2+1 = 631.
                // Worn is therefore rebuilt at least once a second and whenever details are
                // toggled.
                int k = (held.GetHashCode() * 31 + (int)Time.unscaledTime) * 2 + (_details() ? 1 : 0);
                if (k != _key)
                {
                    _key = k;
                    Copy(Inv.Tips.ForItem(held, 4), Worn);
                    // The worn copy drops all key hints, including the Compare hint, and gets a
                    // "Worn now" subtitle. Version takes the new key.
                    Worn.Footer.Clear();
                    Worn.VneiKey = null;
                    Worn.Sub = string.IsNullOrEmpty(Worn.Sub) ? "Worn now" : "Worn now · " + Worn.Sub;
                    Worn.Version = k;
                }
                // These values belong to the main panel and are read before any swap, to place and
                // parent the second panel.
                RectTransform root = (RectTransform)_root.GetValue(null);
                RectTransform panel = (RectTransform)_panel.GetValue(null);
                object anchor = _anchor.GetValue(null);
                object canvas = _canvas.GetValue(null);
                float scale = (float)_scale.GetValue(null);
                float width = (float)_width.GetValue(null);
                Vector2 saveAt = panel.anchoredPosition;
                // A non-null saved value tells the finally block to restore the main state.
                saved = Capture();
                // With _root cleared, Init runs on the second panel's state under the main root's
                // parent. The main panel's references stay in saved.
                if (_b == null || !_bRoot)
                {
                    _root.SetValue(null, null);
                    _init(root.parent, scale);
                    ((RectTransform)_root.GetValue(null)).name = "LanlaNia_TooltipCompare";
                }
                else Apply(_b);
                _bRoot = (RectTransform)_root.GetValue(null);
                _bPanel = (RectTransform)_panel.GetValue(null);
                // If the main root has moved under another parent, the second root follows and
                // takes the main canvas. _lastSize is zeroed so a size from the old parent is not
                // kept.
                if (_bRoot.parent != root.parent)
                {
                    _bRoot.SetParent(root.parent, false);
                    _canvas.SetValue(null, canvas);
                    _lastSize.SetValue(null, Vector2.zero);
                }
                // These are set before every tick because Apply(_b) brings back the values left by
                // the previous tick.
                _anchor.SetValue(null, anchor);
                _provider.SetValue(null, WornTip);
                _left.SetValue(null, false);
                _timer.SetValue(null, 1f);
                _tickFrame.SetValue(null, -1);
                _tick(true);
                float wd = (float)_width.GetValue(null), ht = (float)_height.GetValue(null);
                // The second panel goes 8 units left of the main panel. If that would start left
                // of x = 8, it goes to the right instead. For a main panel at x = 100 with a
                // 250-wide second panel, -158 < 8, so x = 100 + main width + 8.
                float place = saveAt.x - wd - 8f;
                if (place < 8f) place = saveAt.x + width + 8f;
                // The top offset is clamped so the second panel stays 8 units inside the root.
                // With root height 600, ht 300 and saveAt.y = -450, top = clamp(450, 8, 292) =
                // 292.
                float top = Mathf.Clamp(-saveAt.y, 8f, Mathf.Max(8f, _bRoot.rect.height - ht - 8f));
                _bPanel.anchoredPosition = new Vector2(place, -top);
                // The pointer arrows are hidden on the second panel.
                foreach (FieldInfo a in new FieldInfo[] { _arrow, _arrowIn })
                {
                    RectTransform rt = a.GetValue(null) as RectTransform;
                    if ((bool)rt && rt.gameObject.activeSelf) rt.gameObject.SetActive(false);
                }
                if (!_bPanel.gameObject.activeSelf) _bPanel.gameObject.SetActive(true);
                // Saved after the tick, so the next frame resumes the second panel from here.
                _b = Capture();
            }
            finally
            {
                // Runs even if a step throws, so the main tooltip always gets its own statics
                // back.
                if (saved != null) Apply(saved);
                Inside = false;
            }
        }

        /// <summary>
        /// List contents are copied so later changes to the live lists do not alter the snapshot.
        /// Arrays are cloned, and other lists become object arrays.
        /// </summary>
        private static State Capture()
        {
            var s = new State { Vars = new object[_vars.Length], Lists = new object[_lists.Length] };
            for (int i = 0; i < _vars.Length; i++) s.Vars[i] = _vars[i].GetValue(null);
            for (int i = 0; i < _lists.Length; i++)
            {
                object cur = _lists[i].GetValue(null);
                s.Lists[i] = cur is Array a ? a.Clone() : new ArrayList((IList)cur).ToArray();
            }
            return s;
        }

        /// <summary>
        /// Readonly list objects are kept and refilled. Arrays get element-wise copies up to the
        /// shorter length, and other lists are cleared and refilled. The snapshot must come from
        /// Capture with the same _lists.
        /// </summary>
        private static void Apply(State s)
        {
            for (int i = 0; i < _vars.Length; i++) _vars[i].SetValue(null, s.Vars[i]);
            for (int i = 0; i < _lists.Length; i++)
            {
                object cur = _lists[i].GetValue(null);
                Array src = (Array)s.Lists[i];
                if (cur is Array arr) Array.Copy(src, arr, Math.Min(src.Length, arr.Length));
                else
                {
                    IList l = (IList)cur;
                    l.Clear();
                    foreach (object o in src) l.Add(o);
                }
            }
        }

        /// <summary>
        /// Readonly list fields are refilled in the target's own list, and other readonly fields
        /// are skipped. Writable fields are assigned, so reference values end up shared between
        /// both tips.
        /// </summary>
        private static void Copy(Tip from, Tip to)
        {
            foreach (FieldInfo f in _tipFields)
            {
                object v = f.GetValue(from);
                if (f.IsInitOnly && v is IList src)
                {
                    IList dst = (IList)f.GetValue(to);
                    dst.Clear();
                    foreach (object o in src) dst.Add(o);
                }
                else if (!f.IsInitOnly) f.SetValue(to, v);
            }
        }

        /// <summary>
        /// WornFor is recomputed only when the Tip instance or its Version changes. The Exists
        /// check keeps the Shift hint from being added twice.
        /// </summary>
        private static readonly Action Offer = () =>
        {
            if (!ReferenceEquals(_tip, _askedTip) || _tip.Version != _askedVersion)
            {
                _askedTip = _tip;
                _askedVersion = _tip.Version;
                _offer = WornFor(_hovered) != null;
            }
            if (_offer && !_tip.Footer.Exists(k => k.Text == Key)) _tip.AddKey("Shift", Key);
        };

        private static readonly Action HidePanel = () =>
        {
            if ((bool)_bPanel && _bPanel.gameObject.activeSelf) _bPanel.gameObject.SetActive(false);
        };
    }
}

/*
 * Shows a second tooltip card, for the item the local player wears in place of the hovered one,
 * while Shift is held. ItemStep runs after an item tooltip is built. It records the hovered item
 * and the frame, and adds a Shift key labelled Compare to the footer when there is something to
 * compare. TickStep runs after each tooltip tick and, at most once per frame, decides whether the
 * card shows. To draw the card, the code borrows the tooltip's own static state, points it at the
 * worn item's tip, ticks it, then places the card beside the first tooltip.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Inv;

namespace LanlaNia.PovSkills
{
    internal static class CompareTip
    {
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            // The tooltip's private static fields and its Tick method are reached by reflection.
            // Draw writes these fields directly.
            _root = Reflect.Info(typeof(Tooltip), "_root", true);
            _panel = Reflect.Info(typeof(Tooltip), "_panel", true);
            _anchor = Reflect.Info(typeof(Tooltip), "_anchor", true);
            _provider = Reflect.Info(typeof(Tooltip), "_provider", true);
            _timer = Reflect.Info(typeof(Tooltip), "_timer", true);
            _shownRef = Reflect.Static<bool>(typeof(Tooltip), "_shown", true);
            _left = Reflect.Info(typeof(Tooltip), "_left", true);
            _tickFrame = Reflect.Info(typeof(Tooltip), "_frame", true);
            var tick = Reflect.Method(typeof(Tooltip), "Tick", new Type[] { typeof(bool) }, true);
            var details = Reflect.Getter(typeof(Tips), "DetailsHeld", true);
            // The nested type named by Key supplies Worn, which returns a list of items for a
            // player and an item. WornFor uses the first entry.
            Type host = Reflect.Inner(typeof(PassiveTree.UI.ItemTooltip), Key, true);
            if (Reflect.Missing != null) return Reflect.Missing;
            _wornOf = Reflect.Call<Func<Player, ItemDrop.ItemData, List<ItemDrop.ItemData>>>(host, "Worn",
                new Type[] { typeof(Player), typeof(ItemDrop.ItemData) }, true);
            _details = Reflect.Call<Func<bool>>(details, true);
            _tick = Reflect.Call<Action<bool>>(tick, true);
            if (Reflect.Missing != null) return Reflect.Missing;

            string missing = TooltipHost.Cards();
            if (missing != null) return missing;
            _card = new TooltipHost.Card("LanlaNia_TooltipCompare");
            missing = TooltipHost.AfterTick(harmony, 0, TickStep) ?? TooltipHost.AfterItem(harmony, 1, ItemStep);
            // _broken starts true and is cleared only when every hook was installed, so both steps
            // stay idle after a failed Patch.
            if (missing == null) _broken = false;
            return missing;
        }

        private static ItemDrop.ItemData WornFor(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            // There is no comparison for an item that is already equipped, for a null item, or
            // when there is no local player.
            if (!p || item == null || item.m_equipped) return null;
            List<ItemDrop.ItemData> worn = _wornOf(p, item);
            return worn != null && worn.Count > 0 ? worn[0] : null;
        }

        private static void ItemStep(Tip __result, ItemDrop.ItemData __0)
        {
            if (TooltipHost.Inside || _broken || __result == null) return;
            _hovered = __0;
            _hoveredFrame = Time.frameCount;
            _tip = __result;
            Plugin.Guard(ref _broken, "tooltip compare", Offer, HidePanel);
        }

        private static void TickStep()
        {
            if (TooltipHost.Inside || _broken) return;
            Plugin.Guard(ref _broken, "tooltip compare", Run, HidePanel);
        }

        private static void Run()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // The card needs Shift held, a hover recorded in this same frame, and the tooltip
            // shown. Any frame without a fresh ItemStep hides it.
            ItemDrop.ItemData worn = Kit.Shift && _hoveredFrame == Time.frameCount && _shownRef() ? WornFor(_hovered) : null;
            if (worn == null) { HidePanel(); return; }
            // The key combines the worn item's hash, whole seconds of unscaled time, and whether
            // details are held. Example: hash 5 at 12.7 s with details held gives (5*31+12)*2+1 =
            // 335. The card copy is rebuilt whenever any part changes, so at least once a second
            // while shown.
            int key = (worn.GetHashCode() * 31 + (int)Time.unscaledTime) * 2 + (_details() ? 1 : 0);
            if (key != _key)
            {
                _key = key;
                _worn = _card.Copy(worn, key);
                _worn.Sub = string.IsNullOrEmpty(_worn.Sub) ? "Worn now" : "Worn now · " + _worn.Sub;
            }
            var root = (RectTransform)_root.GetValue(null);
            var panel = (RectTransform)_panel.GetValue(null);
            // The first tooltip's anchor, position and width are read before Draw, because Draw
            // overwrites the shared tooltip state to render the card.
            _firstAnchor = _anchor.GetValue(null);
            _firstAt = panel.anchoredPosition;
            _firstWidth = TooltipHost.Size().x;
            _card.Use(root.parent, Draw);
        }

        /// <summary>
        /// Boxed once, so the reflection setters receive the same objects every frame.
        /// </summary>
        private static readonly object False = false;
        private static readonly object One = 1f;
        private static readonly object NoFrame = -1;
        private static readonly Func<Tip> WornTip = delegate { return _worn; };
        private static bool _broken = true;
        private static int _hoveredFrame = -1;

        private static readonly Action Offer = delegate
        {
            // WornFor runs again only when the tip object or its Version changes.
            if (!ReferenceEquals(_tip, _askedTip) || _tip.Version != _askedVersion)
            {
                _askedTip = _tip;
                _askedVersion = _tip.Version;
                _offer = WornFor(_hovered) != null;
            }
            // The footer key is added once. A tip that already lists Compare is left as it is.
            if (_offer && !_tip.Footer.Exists(delegate(Tip.Key k) { return k.Text == Key; })) _tip.AddKey("Shift", Key);
        };

        private static readonly Action HidePanel = delegate
        {
            RectTransform p = _card?.Panel;
            if (p && p.gameObject.activeSelf) p.gameObject.SetActive(false);
        };

        private static readonly Action Draw = delegate
        {
            // Restores the first tooltip's anchor, makes the provider return the worn tip, and
            // sets _left to false, the timer to 1 and the frame to -1. It then ticks so the shared
            // tooltip renders that tip.
            _anchor.SetValue(null, _firstAnchor);
            _provider.SetValue(null, WornTip);
            _left.SetValue(null, False);
            _timer.SetValue(null, One);
            _tickFrame.SetValue(null, NoFrame);
            _tick(true);
            Vector2 size = TooltipHost.Size();
            // The card goes 8 to the left of the first tooltip. If that puts it under 8, it goes 8
            // to the right instead. Example: first tooltip at x 100 with width 250 and a card 300
            // wide gives -208, so x becomes 358.
            float x = _firstAt.x - size.x - 8f;
            if (x < 8f) x = _firstAt.x + _firstWidth + 8f;
            // The card's top stays at least 8 from the top and, where the height allows, 8 from
            // the bottom.
            float y = Mathf.Clamp(-_firstAt.y, 8f, Mathf.Max(8f, _card.Root.rect.height - size.y - 8f));
            _card.Panel.anchoredPosition = new Vector2(x, -y);
            TooltipHost.NoArrows();
            if (!_card.Panel.gameObject.activeSelf) _card.Panel.gameObject.SetActive(true);
        };

        private static FieldInfo _root;
        private static FieldInfo _panel;
        private static FieldInfo _anchor;
        private static FieldInfo _provider;
        private static FieldInfo _timer;
        private static FieldInfo _left;
        private static FieldInfo _tickFrame;
        private static AccessTools.FieldRef<bool> _shownRef;
        private static Action<bool> _tick;
        private static TooltipHost.Card _card;
        private static Tip _worn;
        private static int _key;
        private static int _frame;
        private static object _firstAnchor;
        private static Vector2 _firstAt;
        private static float _firstWidth;
        private const string Key = "Compare";
        private static Func<Player, ItemDrop.ItemData, List<ItemDrop.ItemData>> _wornOf;
        private static Func<bool> _details;
        private static ItemDrop.ItemData _hovered;
        private static Tip _tip;
        private static Tip _askedTip;
        private static int _askedVersion;
        private static bool _offer;
    }
}

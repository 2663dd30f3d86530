/*
 * Shows the Beyond plugin's rift loading label text in a themed card placed in the MessageView
 * column, and hides the original label while the card is shown. Two Harmony postfixes share static
 * fields. The RiftLoadingHud.Update postfix stores the hud and reads its label. The
 * MessageView.Tick postfix builds, fills, positions and shows the card. Both postfixes run their
 * steps through Plugin.Guard together with Cleanup and share the _broken flag, and both return at
 * once while it is true.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    internal static class RiftText
    {
        private const string Name = "Beyond rift text";
        private const string BeyondGuid = "brom8.beyond";
        private const float Left = 32f;
        private const float CardGap = 10f;
        private const float MinW = 380f;
        private const float MaxW = 640f;
        private const float PadX = 16f;
        private const float PadY = 12f;
        private const float LineGap = 3f;
        private const float LineH = 1.3f;

        private static AccessTools.FieldRef<object, Text> _labelOf;

        private static Text _label;
        private static Unseen _beyond;

        private static RectTransform _card;
        private static TextMeshProUGUI _head;
        private static TextMeshProUGUI _body;
        private static string _seen;
        private static int _tickFrame;
        private static bool _broken;
        private static MessageView _view;
        private static float _top;

        internal static string Patch(Harmony harmony)
        {
            // When the Beyond plugin is not loaded there is nothing to patch, and null is returned
            // exactly as on success.
            if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid))
                return null;

            Reflect.Begin();
            var riftType = Reflect.Type("Beyond.Plugin.Runtime.RiftLoadingHud");
            var update = Reflect.Method(riftType, "Update", new[] { typeof(string), typeof(string) });
            var tick = Reflect.Method(typeof(MessageView), "Tick", new[] { typeof(float), typeof(float) });
            // Checked before the field lookup because Field<T> returns null for a null owner
            // without recording a miss, which would let that second check pass.
            if (Reflect.Missing != null)
                return Reflect.Missing;

            _labelOf = Reflect.Field<Text>(riftType, "_label");
            if (Reflect.Missing != null)
                return Reflect.Missing;

            harmony.Patch(update, postfix: new HarmonyMethod(typeof(RiftText), nameof(UpdatePostfix)));
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(RiftText), nameof(TickPostfix)));

            return null;
        }

        private static void UpdatePostfix(object __instance)
        {
            if (_broken)
                return;

            // The hud is kept in a field because Store is a parameterless Action.
            _hud = __instance;
            Plugin.Guard(ref _broken, Name, Store, Cleanup);
        }

        private static void TickPostfix(MessageView __instance, float columnTop)
        {
            // Runs only while Update has found a label, or while a card still exists that has to
            // be followed or removed.
            if (_broken || !_label && !_card)
                return;

            _view = __instance;
            _top = columnTop;
            Plugin.Guard(ref _broken, Name, Follow, Cleanup);
        }

        private static void Build(Transform layer)
        {
            var head = TextStyles.CardLabel;
            var body = TextStyles.Pickup;
            _card = Ui.TL(layer, "LanlaNia_PovRiftText", Left, 0f, MinW, 74f);
            Ui.Panel(_card, Skin.Sliced(74, Styles.Glass), Styles.Glass, false);

            // Both labels start 348 wide, which is MinW minus Left and matches the wrap width Fill
            // computes for the narrowest card.
            _head = Ui.Label(_card, "heading", head, 0f, PadX, PadY + head.Baseline(LineH), 348f, TextAlignmentOptions.TopLeft);
            Kit.OneLine(_head);
            // The body baseline sits one heading line (Size × LineH) plus LineGap below the top
            // padding.
            _body = Ui.Label(_card, "detail", body, 0f, PadX, PadY + head.Size * LineH + LineGap + body.Baseline(LineH), 348f, TextAlignmentOptions.TopLeft);
            // Rich text is off, so any tags in Beyond's text are displayed as literal characters.
            _body.richText = false;
            _body.textWrappingMode = TextWrappingModes.Normal;
        }

        private static void Fill(string text)
        {
            _seen = text;
            // Splits at the first newline, so "Rift\nA\nB" gives heading "Rift" and detail "A\nB".
            // With no newline the detail is empty.
            var nl = text.IndexOf('\n');
            var head = nl < 0 ? text : text.Substring(0, nl);
            var detail = nl < 0 ? "" : text.Substring(nl + 1);
            _head.text = head;
            _body.text = detail;

            // Width is Left plus the wider of the two measured lines, rounded up and clamped. A
            // 300-wide line gives 332, which clamps to 380 with wrap 348. A 700-wide line gives
            // 732, which clamps to 640 with wrap 608.
            var want = Mathf.Clamp(Mathf.Ceil(Left + Mathf.Max(Ui.Measure(_head, head).x, Ui.Measure(_body, detail).x)), MinW, MaxW);
            var wrap = want - Left;
            // Body height is TextMeshPro's preferred height at the wrap width, so wrapped lines
            // make the card taller.
            var preferred = _body.GetPreferredValues(detail, wrap, 0f).y;
            _head.rectTransform.sizeDelta = new Vector2(wrap, _head.rectTransform.sizeDelta.y);
            _body.rectTransform.sizeDelta = new Vector2(wrap, preferred);
            // Card height is the top and bottom padding, one heading line, the gap and the wrapped
            // body.
            _card.sizeDelta = new Vector2(want, PadY * 2f + TextStyles.CardLabel.Size * LineH + LineGap + preferred);
        }

        // ── steps ────────────────────────────────────────────────────────────
        private static readonly Action Store = () =>
        {
            _label = _labelOf(_hud);
            // Follow stamps _tickFrame every time it runs. More than two frames without a stamp
            // means Tick is no longer running Follow, so the original label is restored here.
            if (Time.frameCount - _tickFrame > 2)
                _beyond.Restore();
        };

        private static readonly Action Follow = () =>
        {
            _tickFrame = Time.frameCount;

            // The label object is gone. TickPostfix returns when label and card are both missing,
            // so _card exists at this point and can be destroyed.
            if (!_label)
            {
                UnityEngine.Object.Destroy(_card.gameObject);
                _card = null;
                _seen = null;
                _beyond.Restore();
                return;
            }

            // For an inactive label the card is hidden but kept for reuse.
            if (!_label.gameObject.activeSelf)
            {
                if (_card && _card.gameObject.activeSelf)
                    _card.gameObject.SetActive(false);
                _beyond.Restore();
                return;
            }

            var layer = _view.Anchor.parent;
            // The card is rebuilt when it is missing or the view's anchor parent has changed.
            // _seen is then cleared so the new labels get filled.
            if (!_card || _card.parent != layer)
            {
                if (_card)
                    UnityEngine.Object.Destroy(_card.gameObject);
                Build(layer);
                _seen = null;
            }

            // A reference comparison keeps the per-frame cost low: Fill runs again only when the
            // label holds a different string object.
            if (!ReferenceEquals(_label.text, _seen))
                Fill(_label.text);

            // When the message column reaches more than half a unit below columnTop, the card goes
            // CardGap below the column. With top 100 and column bottom 180 the card sits at 190;
            // with column bottom 100.3 it stays at 100.
            var top = _view.ColumnBottom > _top + 0.5f ? _view.ColumnBottom + CardGap : _top;
            _card.anchoredPosition = new Vector2(Left, -top);
            if (!_card.gameObject.activeSelf)
                _card.gameObject.SetActive(true);
            // The original label is hidden only after the card has been positioned and made
            // active.
            _beyond.Hide(_label);
        };

        /// <summary>
        /// Undoes both effects of Follow by restoring Beyond's label and destroying the card. _seen
        /// is cleared so a later build refills the labels.
        /// </summary>
        private static readonly Action Cleanup = () =>
        {
            _beyond.Restore();
            if (_card)
                UnityEngine.Object.Destroy(_card.gameObject);
            _card = null;
            _seen = null;
        };

        private static object _hud;
    }
}

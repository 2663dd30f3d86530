/*
 * Restyles another plugin's chat view by adding a postfix to its per-frame Tick. The first time a
 * given panel is active, Build covers the legacy uGUI pieces with framed panels, a field skin,
 * replacement buttons and TextMeshPro overlays. It records every graphic it recolours and every
 * node it creates in static lists. Each later Tick copies the legacy text into the overlays, keeps
 * the field art and buttons in step with the originals, and drives a CanvasGroup fade. Undo
 * reverses everything recorded. It runs when the plugin is inactive or the fonts are not ready,
 * when the panel object changes, and through Plugin.Guard when Tick throws. Because all of this
 * state is static, only one chat view is skinned at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // gives Beyond's global chat the TalmeVik look: themed frames, field,
    // buttons and text overlays, and a fade while the chat sits idle.
    // a miss undoes everything this built, so nothing stays half done.
    internal static class BeyondChat
    {
        private const string Name = "Beyond chat TalmeVik look";
        private const string BeyondGuid = "modauthor.beyond";
        private const string Ns = "Beyond.Plugin.Integration.";
        private const float AutoMin = 8f;
        private const float RuleInset = 12f;
        private const float RuleY = 35f;

        private static AccessTools.FieldRef<object, GameObject> _panelOf;
        private static AccessTools.FieldRef<object, GameObject> _conversationOf;
        private static AccessTools.FieldRef<object, Text> _roomOf, _hintOf, _emptyOf;

        // activity (opening, interacting, a new message) keeps the panel
        // full for IdleHide seconds; it then fades out over FadeOut
        // seconds and comes back in over FadeIn seconds
        private const float IdleHide = 5f, FadeOut = 1f, FadeIn = 0.15f;
        private static AccessTools.FieldRef<object, Text> _headerOf, _bodyOf;
        private static AccessTools.FieldRef<object, IList> _rowsOf;
        private static AccessTools.FieldRef<object, GameObject> _controlsOf;
        private static AccessTools.FieldRef<object, InputField> _composeOf;
        private static AccessTools.FieldRef<object, Button> _sendOf;
        private static AccessTools.FieldRef<object, Text> _feedbackOf, _interactionOf;
        private static AccessTools.FieldRef<object, bool> _interactingOf;
        private static AccessTools.FieldRef<object, object> _serviceOf;
        private static AccessTools.FieldRef<object, IList> _messagesOf;
        private static CanvasGroup _fade;
        private static bool _madeFade;
        private static object _lastMessage;
        private static float _activeAt;
        private static int _lastCount = -1;

        private static object _view;
        private static GameObject _for;
        private static bool _broken;
        private static readonly List<Copy> Copies = new List<Copy>();
        private static readonly HashSet<Text> Skinned = new HashSet<Text>();
        private static readonly List<Graphic> Saved = new List<Graphic>();
        private static readonly List<Color> Colors = new List<Color>();
        private static readonly List<GameObject> Made = new List<GameObject>();
        private sealed class Copy { internal Text From; internal TextMeshProUGUI To; internal string Last; }
        private static InputField _composed;
        private static Color _selection;
        private static Image _field;
        private static Transform _fieldNode;
        private static Sprite _fieldOff, _fieldOn;
        // pixels per unit multiplier for the images, from the root canvas
        private static float _ppu = 1f;

        /// <summary>
        /// Returns null without patching when the other plugin is not loaded, since none of its
        /// types would exist. When any type or field is not found, that miss is returned as the
        /// reason and Tick is left unpatched.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid))
            {
                return null;
            }

            Reflect.Begin();
            Type view = Reflect.Type(Ns + "GlobalChatView", true);
            MethodInfo tick = Reflect.Method(view, "Tick", new[] { typeof(bool) }, true);
            _panelOf = Reflect.Field<GameObject>(view, "_panel", true);
            _conversationOf = Reflect.Field<GameObject>(view, "_conversation", true);
            _roomOf = Reflect.Field<Text>(view, "_room", true);
            _hintOf = Reflect.Field<Text>(view, "_openingHint", true);
            _emptyOf = Reflect.Field<Text>(view, "_empty", true);

            _rowsOf = Reflect.Field<IList>(view, "_rows", true);

            Type row = Reflect.Inner(view, "MessageRow", true);
            _headerOf = Reflect.Field<Text>(row, "_header", true);
            _bodyOf = Reflect.Field<Text>(row, "_body", true);

            _interactingOf = Reflect.Field<bool>(view, "_interacting", true);
            _serviceOf = Reflect.Field<object>(view, "_service", true);
            // The message list belongs to the service's type, so that type is read from the
            // _service field first. The null-conditional keeps a missing _service from throwing
            // here.
            _messagesOf = Reflect.Field<IList>(Reflect.Info(view, "_service", true)?.FieldType, "_messages", true);

            _controlsOf = Reflect.Field<GameObject>(view, "_controls", true);
            _composeOf = Reflect.Field<InputField>(view, "_compose", true);
            _sendOf = Reflect.Field<Button>(view, "_send", true);
            _feedbackOf = Reflect.Field<Text>(view, "_feedback", true);
            _interactionOf = Reflect.Field<Text>(view, "_interaction", true);
            if (Reflect.Missing != null)
            {
                return Reflect.Missing;
            }

            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(BeyondChat), nameof(TickPostfix)));
            return null;
        }

        private static void TickPostfix(object __instance)
        {
            if (_broken)
            {
                return;
            }

            // Tick and Undo take no arguments, so the current view reaches them through this
            // static field.
            _view = __instance;
            Plugin.Guard(ref _broken, Name, Tick, Undo);
        }

        private static readonly Action Tick = () =>
        {
            // Turning the plugin off restores the original look on the very next frame. When
            // nothing is built, Undo only walks empty lists.
            if (!Plugin.Active || !Fonts.Ready)
            {
                Undo();
                return;
            }

            // While the panel is hidden, the built pieces stay in place and the fade and text
            // copies pause.
            GameObject panel = _panelOf(_view);
            if (!panel || !panel.activeInHierarchy)
            {
                _lastCount = -1;
                return;
            }

            // Everything built hangs under the old panel, so a new panel object first has all of
            // that removed, and then gets a fresh build.
            if (panel != _for)
            {
                Undo();
                Build(panel);
            }

            Fade(panel);

            IList rows = _rowsOf(_view);
            for (int i = 0; i < rows.Count; i++)
            {
                Text head = _headerOf(rows[i]);
                // Add returns false for a header that already has an overlay, so each row gets its
                // header and body overlays only once, even though rows are scanned every frame.
                if (head && Skinned.Add(head))
                {
                    Overlay(head, TextStyles.RowSub, TextAlignmentOptions.TopLeft, TextWrappingModes.NoWrap);
                    Overlay(_bodyOf(rows[i]), TextStyles.TextBody, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
                }
            }

            // The loop runs backwards so that RemoveAt does not skip the entry that moves into the
            // freed index.
            for (int i = Copies.Count - 1; i >= 0; i--)
            {
                Copy b = Copies[i];

                // a destroyed text lets its pair go instead of being read
                // again every frame
                if (!b.From || !b.To)
                {
                    Skinned.Remove(b.From);
                    Copies.RemoveAt(i);
                    continue;
                }

                string text = b.From.text;
                // The overlay is assigned only when the legacy text changes, which saves a
                // TextMeshPro re-layout on every frame.
                if (text != b.Last)
                {
                    b.To.text = b.Last = text;
                }

                if (b.To.enabled != b.From.enabled)
                {
                    b.To.enabled = b.From.enabled;
                }
            }

            // Controls depends on _field and _fieldNode, which are set only by a successful build
            // of the controls.
            if (_composed && _composed.gameObject.activeInHierarchy)
            {
                Controls();
            }
        };

        /// <summary>
        /// Keeps the field skin and the replacement buttons in step with the legacy field and
        /// buttons on every frame.
        /// </summary>
        private static void Controls()
        {
            // the field's art stays the first child, beneath the field's text
            if (_fieldNode.GetSiblingIndex() != 0)
            {
                _fieldNode.SetAsFirstSibling();
            }

            // The focused art shows while the field has keyboard focus, and the plain art
            // otherwise.
            Sprite art = _composed.isFocused ? _fieldOn : _fieldOff;
            if (_field.sprite != art)
            {
                _field.sprite = art;
            }

            // A field that cannot be used is drawn at 45% opacity.
            Color read = _composed.interactable
                ? Color.white
                : new Color(1f, 1f, 1f, 0.45f);
            if (_field.color != read)
            {
                _field.color = read;
            }

            for (int i = 0; i < Buttons.Count; i++)
            {
                Pressed p = Buttons[i];

                // Each replacement button copies the interactable state and the label text of the
                // button it stands over. A button with no label gets an empty label.
                p.To.SetEnabled(p.From.interactable);
                p.To.SetLabel(Kit.Clean(p.Label ? p.Label.text : ""));
            }
        }

        // the panel stays full while there is activity and for IdleHide
        // seconds after, then fades out. lastCount starts at -1 so the
        // first live frame counts as activity.
        private static void Fade(GameObject panel)
        {
            if (!_fade)
            {
                // An existing CanvasGroup on the panel is used and kept. Only a group added here
                // is marked for Undo to destroy.
                _fade = panel.GetComponent<CanvasGroup>();
                _madeFade = !_fade;
                if (_madeFade)
                {
                    _fade = panel.AddComponent<CanvasGroup>();
                }
            }

            float now = Time.unscaledTime;
            IList buffer = _messagesOf(_serviceOf(_view));
            object last = buffer != null && buffer.Count > 0 ? buffer[buffer.Count - 1] : null;
            // Activity also counts when the last entry is a different object while the count stays
            // the same.
            if (_lastCount < 0 || _interactingOf(_view) || buffer?.Count != _lastCount || last != _lastMessage)
            {
                _activeAt = now;
            }

            _lastCount = buffer?.Count ?? 0;
            _lastMessage = last;

            float target = now - _activeAt < IdleHide ? 1f : 0f;
            // The step is scaled by frame time. At 60 fps, fading in moves alpha by about 0.11 per
            // frame, so full opacity takes about 0.15 s, and fading out takes one second. Activity
            // at t = 10 s keeps the panel full until t = 15 s, and it is gone by 16 s.
            _fade.alpha = Mathf.MoveTowards(_fade.alpha, target, Time.unscaledDeltaTime / (target > _fade.alpha ? FadeIn : FadeOut));
        }

        private static readonly List<Pressed> Buttons = new List<Pressed>();
        private sealed class Pressed { internal Button From; internal Text Label; internal GoldButton To; }

        /// <summary>
        /// Sets _for to the panel so that later Ticks skip rebuilding. Builds the conversation
        /// frame, its rule, the text overlays and the lower controls.
        /// </summary>
        private static void Build(GameObject panel)
        {
            _for = panel;
            Canvas root = panel.GetComponentInParent<Canvas>();
            // If the root canvas uses twice Skin.Ppu as its reference pixels per unit, every
            // sliced image gets a multiplier of 2, so borders keep the same on-screen thickness.
            _ppu = root ? root.rootCanvas.referencePixelsPerUnit / Skin.Ppu : 1f;

            GameObject conversation = _conversationOf(_view);
            if (!conversation)
            {
                // refusing is undone like any miss, so nothing broken stays
                throw new InvalidOperationException("Beyond's chat conversation is missing");
            }

            // stretched over the conversation, behind its rows
            RectTransform frame = Ui.Stretch(conversation.transform, "LanlaNia_chat_frame", 0f);
            // uGUI draws earlier siblings first, so the first sibling is drawn behind the legacy
            // rows.
            frame.SetAsFirstSibling();
            Made.Add(frame.gameObject);
            Ui.Panel(frame, Skin.Sliced(48, Styles.Glass78), Styles.Glass78, false).pixelsPerUnitMultiplier = _ppu;

            // a brass rule under the title
            RectTransform rule = Ui.Node(frame, "rule");
            // The rule is 12 units in from each side and one unit tall, spanning from 35 to 36
            // units below the frame's top edge.
            rule.anchorMin = new Vector2(0f, 1f);
            rule.anchorMax = new Vector2(1f, 1f);
            rule.offsetMin = new Vector2(RuleInset, -RuleY - 1f);
            rule.offsetMax = new Vector2(-RuleInset, -RuleY);
            Ui.Img(rule, Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white);

            // The legacy background is made fully transparent, not removed, so Undo can bring it
            // back.
            Hide(conversation.GetComponent<Image>());

            Overlay(_roomOf(_view), TextStyles.MapTitle, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
            Overlay(_hintOf(_view), TextStyles.Hint, TextAlignmentOptions.Right, TextWrappingModes.NoWrap);
            Overlay(_emptyOf(_view), TextStyles.PanelDesc, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
            BuildControls(_controlsOf(_view), _composeOf(_view));
        }

        // the lower bar, the send field, and the buttons beside it
        private static void BuildControls(GameObject controls, InputField compose)
        {
            if (!controls || !compose)
            {
                throw new InvalidOperationException("Beyond's chat controls are missing");
            }

            RectTransform strip = Ui.Stretch(controls.transform, "LanlaNia_chat_controls", 0f);
            strip.SetAsFirstSibling();
            Made.Add(strip.gameObject);
            Ui.Panel(strip, Skin.Sliced(48, Styles.Glass78), Styles.Glass78, false);
            // Fit sets the canvas-derived multiplier on every image under the strip, including the
            // panel just made.
            Fit(strip);

            Hide(controls.GetComponent<Image>());

            // the field's own art, behind its text
            RectTransform bar = Ui.Stretch(compose.transform, "LanlaNia_chat_field", 0f);
            bar.SetAsFirstSibling();
            // Kept so Controls can move the field art back to first sibling if anything reorders
            // it.
            _fieldNode = bar;
            Made.Add(bar.gameObject);
            _fieldOff = Skin.Sliced(32, Styles.Search, Styles.SearchFocus.Pad);
            _fieldOn = Skin.Sliced(32, Styles.SearchFocus, Styles.SearchFocus.Pad);
            _field = Ui.Skinned(bar, _fieldOff, Styles.SearchFocus.Pad, true);
            Fit(bar);

            // The legacy field graphic and text go through Hide and Tint, so Undo restores their
            // colours. The selection colour is saved separately, before it is changed.
            Hide(compose.targetGraphic);
            Tint(compose.textComponent, Palette.Parchment);
            _selection = compose.selectionColor;
            _composed = compose;
            compose.selectionColor = Palette.Brass30;
            Overlay(compose.placeholder as Text, TextStyles.Placeholder, TextAlignmentOptions.Left, TextWrappingModes.Normal);

            Button send = _sendOf(_view);
            // Inactive buttons are included too. Each one gets a replacement sized to its rect;
            // the send button uses the default style, and every other button uses the alternate
            // style with dark text.
            foreach (Button b in controls.GetComponentsInChildren<Button>(true))
            {
                Text letter = b.GetComponentInChildren<Text>(true);
                Vector2 size = ((RectTransform)b.transform).rect.size;
                bool alt = b != send;
                // A click on the replacement goes through Press, which runs the legacy button's
                // own listeners.
                GoldButton own = new GoldButton(b.transform, "LanlaNia_chat_button", size.x, () => Press(b), (int)size.y,
                    alt, alt ? TextStyles.BtnDarkText : null);
                Fit(own.Root);
                Made.Add(own.Root.gameObject);
                Hide(b.targetGraphic);
                Hide(letter);
                Buttons.Add(new Pressed { From = b, Label = letter, To = own });
            }

            Text feedback = _feedbackOf(_view), lock_ = _interactionOf(_view);

            // the remaining texts, outside the field and the buttons, get
            // overlays; the feedback and lock lines take the hint style
            Text[] texts = controls.GetComponentsInChildren<Text>(true);
            foreach (Text t in texts)
            {
                // The field text and placeholder are handled already, and a button label is shown
                // by that button's replacement, so all three are skipped.
                if (t == compose.textComponent || t == compose.placeholder || t.transform.parent.GetComponent<Button>())
                {
                    continue;
                }

                Overlay(t, t == feedback || t == lock_ ? TextStyles.Hint : TextStyles.RowSub,
                    TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
            }
        }

        // only a button that is active and interactable is pressed
        private static void Press(Button b)
        {
            if (b && b.gameObject.activeInHierarchy && b.IsInteractable())
            {
                b.onClick.Invoke();
            }
        }

        private static void Fit(Transform root)
        {
            // Includes inactive children, so images that are hidden when built still get the
            // multiplier.
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                img.pixelsPerUnitMultiplier = _ppu;
            }
        }

        // lays a themed text over a legacy one and hides the legacy one;
        // the text is copied over on every Tick
        private static void Overlay(Text from, TextStyle style, TextAlignmentOptions align, TextWrappingModes wrap)
        {
            // A missing text is skipped, so optional labels do not fail the build.
            if (!from)
            {
                return;
            }

            RectTransform node = Ui.Stretch(from.transform, "LanlaNia_chat", 0f);
            Made.Add(node.gameObject);

            TextMeshProUGUI to = Ui.Text(node, style, align);
            // Rich text is off, so tag characters in chat messages show as typed and do not
            // restyle the overlay.
            to.richText = false;
            to.textWrappingMode = wrap;

            // auto size shrinks long texts down to 8
            to.enableAutoSizing = true;
            to.fontSizeMax = style.Size;
            to.fontSizeMin = AutoMin;

            // Last starts null, so the first Tick after building copies the text across.
            Copies.Add(new Copy { From = from, To = to });
            Hide(from);
        }

        // hides by alpha only; the colour is stored so Undo can restore it
        private static void Hide(Graphic g)
        {
            if (g)
            {
                // Only alpha is set to zero, through Tint, so the colour change is recorded for
                // Undo.
                Tint(g, new Color(g.color.r, g.color.g, g.color.b, 0f));
            }
        }

        private static void Tint(Graphic g, Color c)
        {
            if (!g)
            {
                return;
            }

            // Saved and Colors are parallel lists: the same index holds a graphic and the colour
            // it had before this change.
            Saved.Add(g);
            Colors.Add(g.color);
            g.color = c;
        }

        // restores every stored colour, destroys every node this made,
        // and lets every link go
        private static readonly Action Undo = () =>
        {
            // Graphics destroyed since they were recorded fail Unity's bool check and are skipped.
            for (int i = 0; i < Saved.Count; i++)
            {
                if (Saved[i])
                {
                    Saved[i].color = Colors[i];
                }
            }

            for (int i = 0; i < Made.Count; i++)
            {
                if (Made[i])
                {
                    UnityEngine.Object.Destroy(Made[i]);
                }
            }

            Saved.Clear();
            Colors.Clear();
            Made.Clear();
            Copies.Clear();
            Skinned.Clear();
            _for = null;
            if (_fade && _madeFade)
            {
                UnityEngine.Object.Destroy(_fade);
            }
            else if (_fade)
            {
                // beyond's own group, never removed: restore its opacity
                _fade.alpha = 1f;
            }

            _fade = null;
            _lastMessage = null;
            // Resetting to -1 makes the first frame after the next build count as activity, so the
            // panel starts fully visible.
            _lastCount = -1;
            if (_composed)
            {
                // Puts back the field's selection colour saved in BuildControls.
                _composed.selectionColor = _selection;
            }

            _composed = null;
            Buttons.Clear();
            _field = null;
            _fieldNode = null;
        };
    }
}

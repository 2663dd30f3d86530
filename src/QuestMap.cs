/*
 * Restyles Beyond's quest map each frame by hooking the Tick method of its RiftMapHud. Patch
 * resolves the HUD's private fields once and adds a postfix, which stores the HUD in _hud and
 * hands Tick and Undo to Plugin.Guard. Tick builds the backing, ring, rule and label copies the
 * first time it sees a root. After that it keeps Beyond's panel transparent, the ring on the
 * viewport, and each copy's text and enabled state in step. Undo restores the saved colours and
 * alphas, destroys everything in Made and clears all state, so the next Tick builds afresh.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills {
  // Restyles Beyond's quest map. A backing of our own goes under its square, a ring goes over
  // the viewport, and a brass rule runs under the heading. Each of its texts gets one of our TMP
  // labels: title, room, objective, legend, effects and compass heading. Beyond's panel is made
  // transparent and its texts are hidden while our copies stand. Beyond writes its texts on every
  // Tick, so the copies are refreshed right after it.
  internal static class QuestMap {
    private const string Name = "Beyond quest map TalmeVik look";
    private const string BeyondGuid = "brom8.beyond";
    private const float AutoMin = 8f;
    private const float RuleInset = 12f;
    private const float RuleY = 36f;
    private const string LegendGlyphs = "◇◆●○";

    private static AccessTools.FieldRef<object, GameObject> _rootOf;
    private static AccessTools.FieldRef<object, Image> _panelOf;
    private static AccessTools.FieldRef<object, RectTransform> _viewportOf;
    private static AccessTools.FieldRef<object, Text> _titleOf;
    private static AccessTools.FieldRef<object, Text> _roomOf;
    private static AccessTools.FieldRef<object, Text> _objectiveOf;
    private static AccessTools.FieldRef<object, Text> _legendOf;
    private static AccessTools.FieldRef<object, Text> _effectsOf;
    private static AccessTools.FieldRef<object, Text> _northOf;
    private static AccessTools.FieldRef<object, object> _questOf;

    private static object _hud;
    private static GameObject _for;
    private static bool _broken;

    private static Image _panel;
    private static Image _glass;
    private static Image _ring;
    private static Color _panelColor;
    private static bool _panelSaved;
    private static Canvas _canvas;
    private static RectTransform _ringNode;
    private static TextMeshProUGUI _roomTo;

    private static readonly BoxStyle Backing = new BoxStyle(8f,
        Palette.Rgba(29, 24, 21, 1f), Palette.Rgba(19, 15, 12, 1f), Palette.Clear, 1f);

    // A brass line around the viewport. An ink ring and a faint brass ring sit outside it, and a
    // soft drop shadow falls beneath.
    private static readonly BoxStyle Ring = new BoxStyle(18f, Palette.Clear, Palette.Brass55, 2f)
        .With(LanlaNia.Theme.Shadow.Ring(4f, Palette.Rgba(10, 8, 6, 0.7f)),
              LanlaNia.Theme.Shadow.Ring(5f, Palette.Rgba(217, 183, 109, 0.22f)),
              LanlaNia.Theme.Shadow.Drop(0f, 10f, 30f, new Color(0f, 0f, 0f, 0.5f)));

    private static readonly List<Copy> Copies = new List<Copy>();
    private static readonly List<Graphic> Saved = new List<Graphic>();
    private static readonly List<Color> Colors = new List<Color>();
    private static readonly List<float> Alphas = new List<float>();
    private static readonly List<GameObject> Made = new List<GameObject>();

    /// <summary>
    /// Pairs a Beyond text with our label. Last holds the exact string instance last copied, so
    /// Tick can skip the copy when Beyond has not assigned a new string.
    /// </summary>
    private sealed class Copy {
      internal Text From;
      internal TextMeshProUGUI To;
      internal string Last;
    }

    internal static string Patch(Harmony harmony) {
      // Without Beyond loaded there is nothing to restyle, and null is returned as for a
      // successful patch.
      if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
      Reflect.Begin();
      var cls = Reflect.Type("Beyond.Plugin.Runtime.RiftMapHud", true);
      var tick = Reflect.Method(cls, "Tick", new[] { typeof(bool) }, true);
      _rootOf = Reflect.Field<GameObject>(cls, "_root", true);
      _panelOf = Reflect.Field<Image>(cls, "_panel", true);
      _viewportOf = Reflect.Field<RectTransform>(cls, "_viewport", true);
      _titleOf = Reflect.Field<Text>(cls, "_title", true);
      _roomOf = Reflect.Field<Text>(cls, "_room", true);
      _objectiveOf = Reflect.Field<Text>(cls, "_objective", true);
      _legendOf = Reflect.Field<Text>(cls, "_legend", true);
      _effectsOf = Reflect.Field<Text>(cls, "_effects", true);
      _northOf = Reflect.Field<Text>(cls, "_north", true);
      _questOf = Reflect.Field<object>(cls, "_questMap", true);
      // Every lookup runs before this check, so Reflect.Missing can name what is absent, and
      // nothing is patched unless all of it was found.
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(QuestMap), nameof(TickPostfix)));
      return null;
    }

    // Runs after Beyond's Tick, so every text it has written is carried over in the same frame.
    private static void TickPostfix(object __instance) {
      if (_broken) return;
      // Tick and Undo take no arguments, so the HUD instance reaches them through _hud.
      _hud = __instance;
      Plugin.Guard(ref _broken, Name, Tick, Undo);
    }

    private static readonly Action Tick = () => {
      // With the add-on inactive, fonts not ready or no quest map on the HUD, everything built is
      // removed and Beyond's look is restored.
      if (!LanlaNia.Plugin.Active || !Fonts.Ready || _questOf.Invoke(_hud) == null) { Undo(); return; }
      var root = _rootOf.Invoke(_hud);
      // An inactive root is left as built; only a different root causes a rebuild.
      if (root == null || !root.activeInHierarchy) return;
      if (root != _for) { Undo(); Build(root); }

      // Beyond may make its panel visible again at any time, so every frame a non-zero alpha is
      // saved and forced to 0. If Beyond sets alpha 0.8, that colour is kept in _panelColor for
      // Undo and the panel drops to 0.
      var panelColor = _panel.color;
      if (panelColor.a > 0f) {
        _panelColor = panelColor;
        _panelSaved = true;
        panelColor.a = 0f;
        _panel.color = panelColor;
      }

      var canvas = root.GetComponentInParent<Canvas>();
      if (canvas != null) canvas = canvas.rootCanvas;
      // The multiplier is recomputed only when the root canvas changes. A canvas whose
      // referencePixelsPerUnit equals Skin.Ppu gives 1, and no canvas gives 1.
      if (!ReferenceEquals(canvas, _canvas)) {
        _canvas = canvas;
        float ppm = canvas != null ? canvas.referencePixelsPerUnit / Skin.Ppu : 1f;
        _glass.pixelsPerUnitMultiplier = ppm;
        _ring.pixelsPerUnitMultiplier = ppm;
      }
      var viewport = _viewportOf.Invoke(_hud);
      // Build copies the viewport's anchors and pivot once; position and size are followed here
      // and written only when they differ.
      if (_ringNode.anchoredPosition != viewport.anchoredPosition) {
        _ringNode.anchoredPosition = viewport.anchoredPosition;
      }
      if (_ringNode.sizeDelta != viewport.sizeDelta) _ringNode.sizeDelta = viewport.sizeDelta;
      var room = _roomOf.Invoke(_hud);
      if (_roomTo != null && room != null) {
        // A room text anchored at the left edge gets top-left alignment, and any other anchoring
        // gets centred top.
        var align = room.rectTransform.anchorMin.x == 0f
            ? TextAlignmentOptions.TopLeft
            : TextAlignmentOptions.Top;
        if (_roomTo.alignment != align) _roomTo.alignment = align;
      }
      // Walks backwards so RemoveAt does not skip the next entry; pairs whose Beyond text or label
      // was destroyed are dropped.
      for (int i = Copies.Count - 1; i >= 0; i--) {
        var copy = Copies[i];
        if (copy.From == null || copy.To == null) { Copies.RemoveAt(i); continue; }
        // Compares string references, not contents, so the label is rewritten only when Beyond
        // assigns a new string.
        if (!ReferenceEquals(copy.From.text, copy.Last)) copy.To.text = copy.Last = copy.From.text;
        if (copy.To.enabled != copy.From.enabled) copy.To.enabled = copy.From.enabled;
      }
    };

    // Restores Beyond's panel colour and texts and removes everything we built.
    private static readonly Action Undo = () => {
      if (_panelSaved && _panel != null) _panel.color = _panelColor;
      // Saved, Colors and Alphas are parallel lists filled together by Hide, so one index
      // addresses all three; destroyed graphics are skipped.
      for (int i = 0; i < Saved.Count; i++) {
        if (Saved[i] == null) continue;
        Saved[i].color = Colors[i];
        Saved[i].canvasRenderer.SetAlpha(Alphas[i]);
      }
      for (int i = 0; i < Made.Count; i++) if (Made[i] != null) UnityEngine.Object.Destroy(Made[i]);
      Saved.Clear();
      Colors.Clear();
      Alphas.Clear();
      Made.Clear();
      Copies.Clear();
      // Clearing _for makes the next Tick on an active root call Build again.
      _for = null;
      _canvas = null;
      _panelSaved = false;
      _ring = null;
      _glass = null;
      _panel = null;
      _ringNode = null;
      _roomTo = null;
    };

    private static void Build(GameObject root) {
      _for = root;
      _panel = _panelOf.Invoke(_hud);
      var viewport = _viewportOf.Invoke(_hud);
      // Throws before anything is created if Beyond's panel or viewport is missing.
      if (_panel == null || viewport == null) throw new InvalidOperationException("Beyond's quest map panel is missing");

      // Our backing goes under everything Beyond draws in the map.
      var frame = Ui.Stretch(root.transform, "LanlaNia_questmap_frame");
      // The first sibling draws first, so the backing and glass sit under all of Beyond's map
      // content.
      frame.SetAsFirstSibling();
      Made.Add(frame.gameObject);
      Ui.Skinned(frame, Skin.Sliced(64, Backing), 0, true).raycastTarget = false;
      _glass = Ui.Panel(frame, Skin.Sliced(64, LanlaNia.Theme.Styles.Panel), LanlaNia.Theme.Styles.Panel, true);
      _glass.raycastTarget = false;
      // A brass rule under the heading that fades to clear, inset from the panel edges.
      var rule = Ui.Node(frame, "rule");
      rule.anchorMin = new Vector2(0f, 1f);
      rule.anchorMax = new Vector2(1f, 1f);
      // Top-anchored and stretched across the width. With RuleInset 12 and RuleY 36, the rule runs
      // from 12 in on each side and from 37 to 36 below the top, a one-unit line.
      rule.offsetMin = new Vector2(RuleInset, -RuleY - 1f);
      rule.offsetMax = new Vector2(-RuleInset, -RuleY);
      Ui.Img(rule, Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white);

      // The ring is the viewport's next sibling and follows its rectangle.
      _ringNode = Ui.Node(root.transform, "LanlaNia_questmap_ring");
      // Placed directly after the viewport, so the ring draws over the viewport but under later
      // siblings.
      _ringNode.SetSiblingIndex(viewport.GetSiblingIndex() + 1);
      Made.Add(_ringNode.gameObject);
      _ringNode.anchorMin = viewport.anchorMin;
      _ringNode.anchorMax = viewport.anchorMax;
      _ringNode.pivot = viewport.pivot;
      _ring = Ui.Skinned(_ringNode, Skin.Sliced(64, Ring), Ring.Pad, true);
      _ring.raycastTarget = false;

      Overlay(_titleOf.Invoke(_hud), TextStyles.MapTitle, TextAlignmentOptions.Top, true, TextWrappingModes.NoWrap);
      _roomTo = Overlay(_roomOf.Invoke(_hud), TextStyles.MapSub, TextAlignmentOptions.Top, true, TextWrappingModes.Normal);
      Overlay(_objectiveOf.Invoke(_hud), TextStyles.TextBody, TextAlignmentOptions.Top, true, TextWrappingModes.Normal);
      // When the font lacks any legend glyph, Overlay makes no label and does not hide Beyond's
      // legend, so that legend stays as drawn.
      Overlay(_legendOf.Invoke(_hud), TextStyles.Legend, TextAlignmentOptions.Top, true, TextWrappingModes.Normal, LegendGlyphs);
      Overlay(_effectsOf.Invoke(_hud), TextStyles.Desc, TextAlignmentOptions.TopLeft, false, TextWrappingModes.Normal);
      Overlay(_northOf.Invoke(_hud), TextStyles.Compass, TextAlignmentOptions.Top, false, TextWrappingModes.NoWrap);

      // Forces the next Tick to set the pixels-per-unit multiplier on the freshly made _glass and
      // _ring.
      _canvas = null;
    }

    // One of our labels over one of Beyond's, in our style and shrinking to fit. When the font
    // lacks the given glyphs, no label is made. The game's text is hidden (colour and alpha zero)
    // while the copy stands, and Undo puts it back.
    private static TextMeshProUGUI Overlay(Text from, TextStyle style,
        TextAlignmentOptions align, bool rich, TextWrappingModes wrap, string glyphs = null) {
      if (from == null) return null;
      var rt = Ui.Stretch(from.transform, "LanlaNia_questmap");
      var to = Ui.Text(rt, style, align);
      // The probe label is destroyed at once and never enters Made, so Undo has nothing to remove
      // for it.
      if (glyphs != null && !to.font.HasCharacters(glyphs, out _, true, false)) {
        UnityEngine.Object.Destroy(rt.gameObject);
        return null;
      }
      Made.Add(rt.gameObject);
      to.richText = rich;
      to.textWrappingMode = wrap;
      to.enableAutoSizing = true;
      // Auto-sizing shrinks text from the style's size down to AutoMin, 8.
      to.fontSizeMax = style.Size;
      to.fontSizeMin = AutoMin;
      to.raycastTarget = false;
      // Last starts null, so the first Tick copies Beyond's current text unless that is null too.
      Copies.Add(new Copy { From = from, To = to });
      Hide(from);
      return to;
    }

    /// <summary>
    /// Records the graphic's colour and CanvasRenderer alpha before zeroing both; Undo writes the
    /// recorded values back by index.
    /// </summary>
    private static void Hide(Graphic g) {
      if (g == null) return;
      Saved.Add(g);
      Colors.Add(g.color);
      Alphas.Add(g.canvasRenderer.GetAlpha());
      g.color = new Color(g.color.r, g.color.g, g.color.b, 0f);
      g.canvasRenderer.SetAlpha(0f);
    }
  }
}

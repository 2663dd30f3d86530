/*
 * Shows Beyond's objective line as a title on the minimap while the player waits in the shared
 * hub. An Update postfix records the presenter, state and localPreparing, and Store decides
 * whether the title is wanted. A minimap Tick postfix runs Follow, which builds the title, copies
 * the objective into it and hides Beyond's text through _beyond.
 */
using System;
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
  // This applies while the player stands in Beyond's shared hub with nothing to prepare or pay.
  // During that time, the line Beyond draws in its objective text appears as a title of ours on
  // the minimap's layer, and Beyond's own text is hidden. The text is read after
  // TrialPresentation.Update and copied when the minimap ticks. When those conditions no longer
  // hold, or the minimap stops ticking, Beyond's text is put back.
  internal static class RealmTitle {
    private const string Name = "Beyond realm title";
    private const string BeyondGuid = "brom8.beyond";
    private const string Ns = "Beyond.Plugin.Runtime.";
    private const float Height = 56f;
    private const float TitleSize = 36f;
    private const float MinSize = 24f;
    private const float TitleTop = 120f;

    private static AccessTools.FieldRef<object, Text> _objectiveOf;
    private static AccessTools.FieldRef<object, bool> _hubOf;
    private static AccessTools.FieldRef<object, bool> _payOf;
    private static AccessTools.FieldRef<object, string> _prepOf;
    private static AccessTools.FieldRef<MinimapView, RectTransform> _mapOf;

    private static Text _objective;  // Beyond's objective text, read after each Update
    private static Unseen _beyond;


    private static TextMeshProUGUI _title;
    private static bool _want;
    private static bool _broken;
    // Frame of the minimap's last Tick. Store puts Beyond's text back once this is more than two
    // frames old.
    private static int _tickFrame;

    private static object _pres;
    private static object _state;
    private static bool _localPrep;
    private static MinimapView _view;

    internal static string Patch(Harmony harmony) {
      if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
      Reflect.Begin();
      var presType = Reflect.Type(Ns + "TrialPresentation", true);
      var stateType = Reflect.Type(Ns + "TrialState", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      // Update is found by its shape: an instance method whose first parameter is TrialState and
      // which has a bool parameter named localPreparing.
      var update = AccessTools.GetDeclaredMethods(presType).Find(m => m.Name == "Update"
        && !m.IsStatic && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == stateType
        && Array.Exists(m.GetParameters(), p => p.Name == "localPreparing" && p.ParameterType == typeof(bool)));
      // Returns a description of the expected signature when no such method exists, and nothing is
      // patched.
      if (update == null) return $"game {Ns}TrialPresentation.Update(TrialState, ..., bool localPreparing, ...)";
      var tick = Reflect.Method(typeof(MinimapView), "Tick", new[] { typeof(Player) }, true);
      _objectiveOf = Reflect.Field<Text>(presType, "_objective", true);
      _hubOf = Reflect.Field<bool>(stateType, "sharedHub", true);
      _payOf = Reflect.Field<bool>(stateType, "paymentPending", true);
      _prepOf = Reflect.Field<string>(stateType, "preparation", true);
      _mapOf = Reflect.Field<MinimapView, RectTransform>("_map", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(update, postfix: new HarmonyMethod(typeof(RealmTitle), nameof(UpdatePostfix)));
      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(RealmTitle), nameof(TickPostfix)));
      return null;
    }

    /// <summary>
    /// Harmony fills state and localPreparing by parameter name. They are stored because Store
    /// takes no arguments.
    /// </summary>
    private static void UpdatePostfix(object __instance, object state, bool localPreparing) {
      if (_broken) return;
      _pres = __instance;
      _state = state;
      _localPrep = localPreparing;
      Plugin.Guard(ref _broken, Name, Store, Cleanup);
    }

    private static void TickPostfix(MinimapView __instance) {
      // Does nothing until Update has found an objective text, or while there is neither a text
      // nor a title to clean up.
      if (_broken || _objective == null && _title == null) return;
      _view = __instance;
      Plugin.Guard(ref _broken, Name, Follow, Cleanup);
    }

    private static readonly Action Store = () => {
      _objective = _objectiveOf.Invoke(_pres);
      // The title is wanted only in the shared hub with no preparation text, no payment pending
      // and the local player not preparing.
      _want = _state != null && _hubOf.Invoke(_state) && string.IsNullOrEmpty(_prepOf.Invoke(_state))
        && !_payOf.Invoke(_state) && !_localPrep;
      // A minimap that last ticked three or more frames ago counts as stopped. With _tickFrame
      // 100, frame 103 restores Beyond's text and frame 102 does not.
      if (!_want || Time.frameCount - _tickFrame > 2) _beyond.Restore();
    };

    // Our title sits near the top of the minimap's layer, centred and on one line, and shrinks to
    // fit. It stays hidden until Follow shows it.
    private static void Build(Transform layer) {
      var style = TextStyle.Display(TitleSize, Palette.Gold, 14f).Shadow(new Color(0, 0, 0, .85f), 2f, 12f, 0f);
      _title = Ui.Text(Ui.TR(layer, "LanlaNia_PovRealmTitle", 42f, TitleTop, 200f, Height), style,
        TextAlignmentOptions.Top);
      _title.enableAutoSizing = true;
      _title.fontSizeMin = MinSize;
      _title.fontSizeMax = TitleSize;
      Kit.OneLine(_title);
      _title.raycastTarget = false;
      // Starts hidden; Follow activates it only after the text has been copied.
      _title.gameObject.SetActive(false);
    }

    private static readonly Action Follow = () => {
      // Stamped before any early return, so Store sees the minimap as ticking even while the title
      // is hidden.
      _tickFrame = Time.frameCount;
      if (_objective == null) {
        // Beyond's objective is gone, so the title is destroyed outright rather than hidden.
        if (_title != null) UnityEngine.Object.Destroy(_title.gameObject);
        _title = null;
        _beyond.Restore();
        return;
      }
      // The title lives on the parent of the minimap's _map rectangle.
      var map = _mapOf.Invoke(_view).parent;
      if (!_want || !_objective.gameObject.activeSelf || !map.gameObject.activeSelf) {
        // The title is only deactivated here, so it can be shown again without rebuilding.
        if (_title != null && _title.gameObject.activeSelf) _title.gameObject.SetActive(false);
        _beyond.Restore();
        return;
      }
      // Rebuilt when missing or when the minimap layer is a different object from the one it was
      // built on.
      if (_title == null || _title.transform.parent != map) {
        if (_title != null) UnityEngine.Object.Destroy(_title.gameObject);
        Build(map);
      }
      Kit.Copy(_title, _objective);
      if (!_title.gameObject.activeSelf) _title.gameObject.SetActive(true);
      _beyond.Hide(_objective, false);
    };

    private static readonly Action Cleanup = () => {
      // Puts Beyond's text back and destroys the title; a later Follow with an objective builds a
      // new one.
      _beyond.Restore();
      if (_title != null) UnityEngine.Object.Destroy(_title.gameObject);
      _title = null;
    };
  }
}

using System;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;

#pragma warning disable IDE0019

namespace LanlaNia.PovSkills {
  // Shows the bridge's tooltips through the GUI's tooltip layer. Their anchors are
  // marked, so such a tooltip stays up while the GUI's own tooltips are turned off.
  internal static class BridgeTips {

    /// <summary>
    /// An empty component used only to tag anchors whose tooltips come from the bridge.
    /// </summary>
    private sealed class Mark : MonoBehaviour { }
    private static AccessTools.FieldRef<RectTransform> _anchor;
    /// <summary>
    /// Starts true so that On stays false and the tooltip branch of ActivePostfix does nothing
    /// until Patch completes.
    /// </summary>
    private static bool _broken = true;
    private static System.Func<string> _lmb;
    private static System.Func<string> _rmb;
    private static readonly Regex AnyTag = new Regex(@"</?[A-Za-z#][^<>\n]*>");
    private static bool _hooked;
    private static bool _marked;

    internal static System.Func<bool> KeepLinks = () => false;
    // When it answers true, the store setting reads as off.
    internal static System.Func<bool> StoreOff;

    internal static bool On { get { return _anchor != null && !_broken; } }
    internal static bool Has(Component c) { return c && c.GetComponent<Mark>(); }

    private static void Note(Component anchor) {
      if (!anchor.GetComponent<Mark>()) anchor.gameObject.AddComponent<Mark>();
    }

    internal static void Bind(RectTransform rt, System.Func<Tip> provider) {
      Note(rt);
      Tooltip.Bind(rt, Safe(provider));
    }
    internal static void Bind(UIInputHandler ih, RectTransform anchor, System.Func<Tip> provider) {
      Note(anchor);
      Tooltip.Bind(ih, anchor, Safe(provider));
    }
    internal static void Show(RectTransform anchor, System.Func<Tip> provider) {
      Note(anchor);
      Tooltip.Show(anchor, Safe(provider));
    }

    // A provider that throws is logged once and shows no tip.
    private static System.Func<Tip> Safe(System.Func<Tip> provider) {
      // Each wrapped provider has its own flag, so each one logs at most once.
      bool logged = false;
      return () => {
        try { return provider(); }
        catch (System.Exception e) {
          if (!logged) Plugin.Log.LogError("A tooltip of the bridge failed and shows nothing: " + e);
          logged = true;
          return null;
        }
      };
    }
    internal static Tip Text(Tip cache, string title, string body) {
      Tip tip = Inv.Tips.Text(cache, title, body);
      // A body with markup is shown as rich text.
      if (!tip.RichText && body != null && body.IndexOf('<') >= 0) tip.RichText = true;
      return tip;
    }

    // The game's own topic and text; a tooltip with text alone uses it as the title.
    internal static Tip FromGame(Tip cache, UITooltip from) {
      if (!from) return null;
      string topic = Kit.Clean(from.m_topic);
      string text = Kit.TipText(from.m_text);
      if (topic.Length == 0 && text.Length == 0) return null;
      return topic.Length == 0 ? Text(cache, text, "") : Text(cache, topic, text);
    }
    internal static Tip Item(ItemDrop.ItemData item, params string[] keys) {
      Tip tip = Inv.Tips.ForItem(item, 4, false, 0);
      // Keys come in key and text pairs. When the footer already holds the first pair's text, the
      // tip is returned without adding keys, and an unpaired last key is ignored.
      if (keys.Length >= 2) foreach (Tip.Key key in tip.Footer) if (key.Text == keys[1]) return tip;
      for (int i = 0; i + 1 < keys.Length; i += 2) tip.AddKey(keys[i], keys[i + 1]);
      return tip;
    }
    /// <summary>
    /// These fall back to fixed labels when the getters were not found.
    /// </summary>
    internal static string Lmb { get { return _lmb?.Invoke() ?? "LMB"; } }
    internal static string Rmb { get { return _rmb?.Invoke() ?? "RMB"; } }

    internal static string HookActive(Harmony harmony) {
      // This can be reached both from Patch and on its own, and must not patch the getter twice.
      if (_hooked) return null;
      Reflect.Begin();
      MethodInfo method = Reflect.Getter(typeof(Prefs.Elem), "Active", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(method, postfix: new HarmonyMethod(typeof(BridgeTips), "ActivePostfix"));
      _hooked = true;
      return null;
    }
    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      AccessTools.FieldRef<RectTransform> anchor = Reflect.Static<RectTransform>(typeof(Tooltip), "_anchor", true);
      if (Reflect.Missing != null) return Reflect.Missing;
      string hooked = HookActive(harmony);
      if (hooked != null) return hooked;
      // These getters are optional; when missing, the delegates stay null.
      _lmb = Reflect.Call<System.Func<string>>(Reflect.Getter(typeof(Inv.Tips), "Lmb", false), false);
      _rmb = Reflect.Call<System.Func<string>>(Reflect.Getter(typeof(Inv.Tips), "Rmb", false), false);
      // The anchor is stored only after the getter hook is in place, so On cannot turn true
      // without it.
      _anchor = anchor;
      // Optional: without this patch, window bodies keep whatever rich text setting Inv.Tips.Text
      // gives them.
      MethodInfo window = Reflect.Method(typeof(Inv.Tips), "Text", new[] { typeof(Tip), typeof(string), typeof(string) }, false);
      if (window != null) harmony.Patch(window, postfix: new HarmonyMethod(typeof(BridgeTips), "TextPostfix"));
      _broken = false;
      return null;
    }

    // A window's text whose body carries a tag is shown as rich text.
    private static void TextPostfix(Tip __result, string __2) {
      Plugin.Guard(ref _broken, "window tooltips", () => {
        if (__result != null && !__result.RichText && __2 != null && AnyTag.IsMatch(__2)) __result.RichText = true;
      });
    }

    // The store setting reads as off when `StoreOff` says so; the tooltip setting
    // reads as on while the shown tooltip belongs to a marked anchor.
    private static void ActivePostfix(Prefs.Elem __instance, ref bool __result) {
      // A true result is only ever turned off, and only for the store setting; this branch does
      // not depend on _broken.
      if (__result) {
        if (__instance == Prefs.Store && StoreOff != null && StoreOff()) __result = false;
        return;
      }
      if (_broken || __instance != Prefs.Tooltips || __instance.Hidden) return;
      // Reset before the guarded read, so a failure leaves the setting off.
      _marked = false;
      Plugin.Guard(ref _broken, "window tooltips", Marked);
      if (_marked) __result = true;
    }
    private static readonly Action Marked = () => {
      RectTransform anchor = _anchor();
      _marked = anchor && anchor.GetComponent<Mark>();
    };
  }
}

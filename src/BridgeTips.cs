/*
 * Wraps the kit's tooltip binding so that every bridge provider is guarded by Safe and its anchor
 * carries a Mark component. A postfix on the settings' Active getter reports the tooltip setting
 * as on while the shown tooltip's anchor has a Mark, and reports the store setting as off when
 * StoreOff says so. An optional postfix on Tips.Text flags bodies that contain tags as rich text.
 * _broken starts true and is cleared only at the end of Patch, so On and both postfixes stay
 * inactive until Patch has succeeded.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Inv;
using UnityEngine;
using static LanlaNia.Core.Prefs;

namespace LanlaNia.PovSkills;

// Tooltips the bridge binds through the kit. Their anchors are marked, so they
// stay shown while the kit's own tooltip setting is off.
internal static class BridgeTips {
    /// <summary>
    /// A reference to Tooltip's static _anchor, the anchor of the tooltip shown now. It is set only
    /// at the end of a successful Patch.
    /// </summary>
    private static AccessTools.FieldRef<RectTransform> _anchor;
    private static Func<string> _lmb, _rmb;
    /// <summary>
    /// While this is null the store setting is never forced off.
    /// </summary>
    internal static Func<bool> StoreOff;

    // Marks an anchor whose tooltip the bridge bound.
    private sealed class Mark : MonoBehaviour { }

    internal static bool On => _anchor != null && !_broken;

    /// <summary>
    /// Returns false for a null or destroyed component as well as for an unmarked one.
    /// </summary>
    internal static bool Has(Component c) => c && c.GetComponent<Mark>();

    private static void Note(Component anchor) {
        // Adds at most one Mark per GameObject, so rebinding the same anchor adds no duplicates.
        if (!anchor.GetComponent<Mark>())
            anchor.gameObject.AddComponent<Mark>();
    }

    // A tooltip of the bridge. Every bind of the bridge goes through here so
    // that one that cannot be built shows nothing.
    internal static void Bind(RectTransform rt, Func<Tip> provider) {
        Note(rt);
        Tooltip.Bind(rt, Safe(provider));
    }

    internal static void Bind(UIInputHandler ih, RectTransform anchor, Func<Tip> provider) {
        Note(anchor);
        Tooltip.Bind(ih, anchor, Safe(provider), false);
    }

    internal static void Show(RectTransform anchor, Func<Tip> provider) {
        Note(anchor); Tooltip.Show(anchor, Safe(provider));
    }

    // A provider that fails is logged once; what could not be built shows
    // nothing.
    private static Func<Tip> Safe(Func<Tip> provider) {
        // logged is captured per wrapper, so each bound provider logs only its first failure.
        // Every failure returns null.
        bool logged = false;
        return () => {
            try { return provider(); }
            catch (Exception e) {
                if (!logged) Plugin.Log.LogError("A tooltip of the bridge failed and shows nothing: " + e);
                logged = true; return null;
            }
        };
    }

    internal static Tip Text(Tip cache, string title, string body = null) {
        var tip = Tips.Text(cache, title, body);
        // A body that carries markup has it converted at draw time rather than
        // shown as typed.
        if (!tip.RichText && body != null && body.IndexOf('<') >= 0) tip.RichText = true;
        return tip;
    }

    // A tooltip the game set up itself, shown the way the game would show it.
    internal static Tip FromGame(Tip cache, UITooltip from) {
        if (!from) return null;
        string title = Kit.Clean(Words(from.m_topic));
        string body  = Kit.TipText(Words(from.m_text));
        if (title.Length == 0 && body.Length == 0) return null;
        // With an empty title the body is shown as the title. For example, an empty topic with the
        // text "Heavy" gives Text(cache, "Heavy", "").
        return title.Length != 0 ? Text(cache, title, body) : Text(cache, body, "");
    }

    // Game text keys are run through the game's localization.
    private static string Words(string s) {
        // Only strings containing '$' go to localization. Null strings, and all strings when there
        // is no localization instance, pass through unchanged.
        if (s == null || s.IndexOf('$') < 0 || Localization.instance == null) return s;
        return Localization.instance.Localize(s);
    }

    // Tips of an item with the given key pairs added, once.
    internal static Tip Item(ItemDrop.ItemData item, params string[] keys) {
        var tip = Tips.ForItem(item, 4, false, 0);
        // keys holds key and text pairs, so fewer than two entries means there is no pair. With
        // five entries, pairs (0,1) and (2,3) are added and entry 4 is ignored.
        if (keys.Length < 2) return tip;
        // Only the first pair's text is compared. If it is found, no pair is added again.
        foreach (var kept in tip.Footer)
            if (kept.Text == keys[1]) return tip; // already added, a reopened tooltip
        for (int i = 0; i + 1 < keys.Length; i += 2) tip.AddKey(keys[i], keys[i + 1]);
        return tip;
    }

    internal static string Lmb => _lmb?.Invoke() ?? "LMB";
    internal static string Rmb => _rmb?.Invoke() ?? "RMB";

    // Hooks the settings' Active getter once.
    internal static string HookActive(Harmony harmony) {
        // _hooked is set only after the patch is applied. A failed lookup can therefore retry, and
        // a call from Patch after an earlier call does not patch twice.
        if (_hooked) return null;
        Reflect.Begin();
        var active = Reflect.Getter(typeof(Elem), "Active");
        if (Reflect.Missing != null) return Reflect.Missing;
        harmony.Patch(active, postfix: new HarmonyMethod(typeof(BridgeTips), nameof(ActivePostfix)));
        _hooked = true;
        return null;
    }

    internal static string Patch(Harmony harmony) {
        Reflect.Begin();
        // The anchor is looked up first but stored only after every later step. Until then,
        // ActivePostfix leaves out the tooltip case because _broken is still true.
        var anchor = Reflect.Static<RectTransform>(typeof(Tooltip), "_anchor");
        if (Reflect.Missing != null) return Reflect.Missing;
        string missing = HookActive(harmony);
        if (missing != null) return missing;
        // The kit's mouse button words, where its build has them.
        _lmb = Reflect.Call<Func<string>>(Reflect.Getter(typeof(Tips), "Lmb", false), false);
        _rmb = Reflect.Call<Func<string>>(Reflect.Getter(typeof(Tips), "Rmb", false), false);
        _anchor = anchor;
        // A text tip whose body carries markup is marked as rich text.
        var text = Reflect.Method(typeof(Tips), "Text", new[] { typeof(Tip), typeof(string), typeof(string) }, false);
        if (text != null)
            harmony.Patch(text, postfix: new HarmonyMethod(typeof(BridgeTips), nameof(TextPostfix)));
        _broken = false;
        return null;
    }

    private static bool _hooked;
    private static bool _broken = true;

    /// <summary>
    /// Matches '&lt;', an optional '/', a letter or '#', then characters other than angle brackets
    /// or a newline, then '&gt;'. For example "&lt;b&gt;", "&lt;/color&gt;" and "&lt;#ff0&gt;"
    /// match, while "a &lt; b" does not.
    /// </summary>
    private static readonly Regex AnyTag = new Regex(@"</?[A-Za-z#][^<>\n]*>");

    // Run for every text tip the kit builds: a body that carries a tag is read
    // back as markup.
    private static void TextPostfix(Tip __result, string __2) {
        // __2 is the third argument of Tips.Text, the body. A tip already marked as rich text is
        // left unchanged.
        Plugin.Guard(ref _broken, "window tooltips", () => {
            if (__result != null && !__result.RichText && __2 != null && AnyTag.IsMatch(__2))
                __result.RichText = true;
        });
    }

    // The store setting reads as off when asked to, and the tooltip setting reads
    // as on while the shown tooltip is the bridge's.
    private static void ActivePostfix(Elem __instance, ref bool __result) {
        // A true result can be turned off only for the Store element. A false result can be turned
        // on only for the Tooltips element, and only while it is not Hidden.
        if (__result) {
            if (__instance == Store && StoreOff != null && StoreOff()) __result = false;
            return;
        }
        if (_broken || __instance != Tooltips || __instance.Hidden) return;
        // _marked is reset before the guarded read, so a failing read leaves the setting off.
        _marked = false;
        Plugin.Guard(ref _broken, "window tooltips", Marked);
        if (_marked) __result = true;
    }

    private static bool _marked;

    internal static Func<bool> KeepLinks = () => false;

    private static readonly Action Marked = () => {
        var a = _anchor.Invoke();
        // A destroyed or missing anchor counts as unmarked.
        _marked = a && a.GetComponent<Mark>();
    };
}

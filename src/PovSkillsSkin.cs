/*
 * Looks up members of other assemblies by name and, when Beyond is loaded, patches its rift hud's
 * Update and TalmeVik's MessageView.Tick. The Update postfix records each hud's label in a card
 * list. The Tick postfix runs after TalmeVik's column has been laid out, places a glass card for
 * each live label below that column, and hides the label. Both postfixes share static state: the
 * current hud, the view, the column top and the frame of the last tick, which Store reads to hand
 * every label back once ticks stop. Reflect.Begin must run before each batch of lookups so that
 * Missing reports that batch's first failure.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills {
  // One place for PoV's reflection. Every address is looked up by name on the running build, and
  // a mismatch neither throws nor patches the wrong member. Missing names the first target that
  // was not found and whether it belongs to PoV, TalmeVik or the game, so the line in the log says
  // which side is out of date.
  internal static class Reflect {
    /// <summary>
    /// Null after Begin while every needed lookup succeeds, and set only by the first miss that has
    /// need true, so later misses never overwrite it.
    /// </summary>
    internal static string Missing { get; private set; }

    internal static void Begin() { Missing = null; }

    /// <summary>
    /// Only the assembly's simple name decides the side: an exact match, then an ordinal prefix
    /// match, and anything else counts as the game.
    /// </summary>
    static string Side(Type t) {
      string who = t.Assembly.GetName().Name;
      if (who == "PathOfValheiman") return "PoV";
      return who.StartsWith("TalmeVik", StringComparison.Ordinal) ? "TalmeVik" : "game";
    }

    /// <summary>
    /// Nested type names are written with dots, so Outer+Cell is logged as Outer.Cell.
    /// </summary>
    static void Miss(Type t, string name, bool need) {
      // The first miss is the one that explains everything after it.
      if (need && Missing == null) Missing = Side(t) + " " + t.FullName.Replace('+', '.') + "." + name;
    }

    // Walks every loaded assembly, because the types looked up here are reachable only by name.
    internal static Type Type(string fullName, bool need = true) {
      Type t = null;
      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
        // An assembly that throws while resolving is treated as not having the type, so one bad
        // assembly does not stop the walk.
        try { t = a.GetType(fullName, false); } catch (Exception) { t = null; }
        if (t != null) break;
      }
      // Falls back to Harmony's own search when no assembly answered to the exact full name.
      if (t == null) t = AccessTools.TypeByName(fullName);
      // Uses the bare name rather than Side, since there is no type to take an assembly from.
      if (t == null && need && Missing == null) Missing = "type " + fullName;
      return t;
    }

    internal static Type Inner(Type outer, string name, bool need = true) {
      Type t = outer == null ? null : AccessTools.Inner(outer, name);
      // A null outer adds no second miss, so the miss that left it null stays first.
      if (t == null && outer != null) Miss(outer, name, need);
      return t;
    }

    internal static FieldInfo Info(Type type, string name, bool need = true) {
      FieldInfo f = AccessTools.Field(type, name);
      if (f == null) Miss(type, name, need);
      return f;
    }

    internal static AccessTools.FieldRef<T> Static<T>(Type type, string name, bool need = true) {
      FieldInfo f = AccessTools.Field(type, name);
      // Accepts an exact type, an enum whose underlying type is T, or a reference field assignable
      // to T; a value-type field of any other type is reported as a miss.
      if (f != null && f.IsStatic && (f.FieldType == typeof(T)
        || f.FieldType.IsEnum && Enum.GetUnderlyingType(f.FieldType) == typeof(T)
        || !f.FieldType.IsValueType && typeof(T).IsAssignableFrom(f.FieldType))) {
        // Building the accessor can still fail, and that failure is reported with an (access)
        // suffix instead of throwing.
        try { return AccessTools.StaticFieldRefAccess<T>(f); }
        catch (Exception) { Miss(type, name + " (access)", need); return null; }
      }
      Miss(type, name, need);
      return null;
    }

    internal static AccessTools.FieldRef<TOwner, T> Field<TOwner, T>(string name, bool need = true) where TOwner : class {
      FieldInfo f = AccessTools.Field(typeof(TOwner), name);
      // Unlike the untyped overload, this one accepts only an exact field type.
      if (f != null && !f.IsStatic && f.FieldType == typeof(T))
        return AccessTools.FieldRefAccess<TOwner, T>(f);
      Miss(typeof(TOwner), name, need);
      return null;
    }

    internal static AccessTools.FieldRef<object, T> Field<T>(Type owner, string name, bool need = true) {
      // A null owner returns without a miss, since the lookup that produced it has already
      // reported.
      if (owner == null) return null;
      FieldInfo f = AccessTools.Field(owner, name);
      if (f != null && !f.IsStatic && (f.FieldType == typeof(T)
        || f.FieldType.IsEnum && Enum.GetUnderlyingType(f.FieldType) == typeof(T)
        || !f.FieldType.IsValueType && typeof(T).IsAssignableFrom(f.FieldType))) {
        try { return AccessTools.FieldRefAccess<object, T>(f); }
        catch (Exception) { Miss(owner, name + " (access)", need); return null; }
      }
      Miss(owner, name, need);
      return null;
    }

    internal static ConstructorInfo Ctor(Type type, Type[] args) {
      ConstructorInfo c = AccessTools.Constructor(type, args, false);
      // A missing constructor is always reported, with no need flag to waive it.
      if (c == null) Miss(type, "constructor", true);
      return c;
    }

    internal static MethodInfo Method(Type type, string name, Type[] args = null, bool need = true) {
      MethodInfo m = null;
      // When args is null and several overloads match, the lookup counts as not found instead of
      // throwing.
      try { m = AccessTools.Method(type, name, args); }
      catch (AmbiguousMatchException) { }
      if (m == null) Miss(type, name, need);
      return m;
    }

    internal static MethodInfo Getter(Type type, string name, bool need = true) {
      MethodInfo g = AccessTools.PropertyGetter(type, name);
      if (g == null) Miss(type, name, need);
      return g;
    }

    internal static T Call<T>(Type type, string name, Type[] args = null, bool need = true) where T : Delegate
      => Call<T>(Method(type, name, args, need), need);

    internal static T Call<T>(MethodInfo m, bool need = true) where T : Delegate {
      if (m == null) return null;
      // Type and name are read before the delegate is built so that a failed signature can still
      // be reported.
      Type o = m.DeclaringType;
      string n = m.Name;
      // A delegate whose signature does not fit the method throws here and is reported as a
      // (signature) miss.
      try { return AccessTools.MethodDelegate<T>(m); }
      catch (Exception) { Miss(o, n + " (signature)", need); return null; }
    }
  }

  // Beyond's rift loading text is taken off its label, which is hidden, and shown the way TalmeVik
  // shows its own: a card, heading over detail, below TalmeVik's message column. Several at once
  // are stacked down the column in their own order.
  internal static class RiftText {
    /// <summary>
    /// Pairs one hud with the label it writes into and the card built for it; Seen holds the exact
    /// string last drawn, so Fill runs only when the label's text reference changes.
    /// </summary>
    sealed class Card {
      internal object Hud;
      internal Text Label;
      internal Unseen Beyond;
      internal RectTransform Root;
      internal TextMeshProUGUI Head;
      internal TextMeshProUGUI Body;
      internal string Seen;
    }

    const string Name = "Beyond rift text";
    const string BeyondGuid = "brom8.beyond";
    /// <summary>
    /// Card layout in canvas units: Left is the inset from the canvas edge, widths are clamped
    /// between MinW and MaxW, and LineH multiplies the font size rather than being a height.
    /// </summary>
    const float Left = 32f;
    const float CardGap = 10f;
    const float MinW = 380f;
    const float MaxW = 640f;
    const float PadX = 16f;
    const float PadY = 12f;
    const float LineGap = 3f;
    const float LineH = 1.3f;

    /// <summary>
    /// Reads Beyond's private _label from a hud that is held only as object.
    /// </summary>
    static AccessTools.FieldRef<object, Text> _labelOf;
    /// <summary>
    /// Frame of the last Follow; Store compares against it to tell whether TalmeVik's column is
    /// still ticking.
    /// </summary>
    static int _tickFrame;
    static bool _broken;
    static MessageView _view;
    /// <summary>
    /// _view, _top and _hud carry the patched call's arguments into the parameterless actions that
    /// Guard runs.
    /// </summary>
    static float _top;
    static object _hud;

    // One per RiftLoadingHud.
    static readonly System.Collections.Generic.List<Card> Cards = new System.Collections.Generic.List<Card>(3);

    internal static string Patch(Harmony harmony) {
      // Returns null and patches nothing when Beyond is not loaded; a string result is the first
      // missing name, for the log.
      if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
      Reflect.Begin();
      Type hud = Reflect.Type("Beyond.Plugin.Runtime.RiftLoadingHud");
      MethodInfo update = Reflect.Method(hud, "Update", new[] { typeof(string), typeof(string) });
      MethodInfo tick = Reflect.Method(typeof(MessageView), nameof(MessageView.Tick), new[] { typeof(float), typeof(float) });
      // Returning here and again after the field lookup means neither patch is applied unless
      // every lookup succeeded.
      if (Reflect.Missing != null) return Reflect.Missing;
      _labelOf = Reflect.Field<Text>(hud, "_label");
      if (Reflect.Missing != null) return Reflect.Missing;
      harmony.Patch(update, postfix: new HarmonyMethod(typeof(RiftText), nameof(UpdatePostfix)));
      // After TalmeVik's, so the height it has just whispered is the one this reads.
      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(RiftText), nameof(TickPostfix)));
      return null;
    }

    static void UpdatePostfix(object __instance) {
      // Once _broken is set, both postfixes stop at once.
      if (_broken) return;
      _hud = __instance;
      Plugin.Guard(ref _broken, Name, Store, Cleanup);
    }

    static void TickPostfix(MessageView __instance, float columnTop) {
      // With no card there is nothing to place, so _tickFrame is not refreshed until Beyond has
      // shown a label.
      if (_broken || Cards.Count == 0) return;
      _view = __instance;
      _top = columnTop;
      Plugin.Guard(ref _broken, Name, Follow, Cleanup);
    }

    // Each of Beyond's huds is given a card the first time its label is there, and the label it
    // writes into is followed. With no tick from TalmeVik's column for a while, every label is
    // given back to Beyond.
    internal static readonly Action Store = () => {
      Text label = _labelOf(_hud);
      Card card = null;
      for (int i = 0; i < Cards.Count; i++)
        if (Cards[i].Hud == _hud) { card = Cards[i]; break; }
      if (card == null) {
        // A hud gets a card only once its label exists; until then nothing is stored for it.
        if (!label) return;
        Cards.Add(card = new Card { Hud = _hud });
      }
      // When the hud has switched labels, the old one is handed back before the new one is
      // followed, so no label stays hidden without a card.
      if (card.Label != label) {
        card.Beyond.Restore();
        card.Label = label;
      }
      // More than two frames since the last tick, such as frame 100 against a tick at 97, means
      // the column is not drawing, so every label is handed back; Follow hides them again on its
      // next run.
      if (Time.frameCount - _tickFrame > 2) for (int j = 0; j < Cards.Count; j++) Cards[j].Beyond.Restore();
    };

    // After TalmeVik's column, so their messages go first and these below them, in the order
    // Beyond set them down. A card whose label has gone is dropped; one whose label shows
    // nothing is hidden and its label given back to Beyond that frame.
    internal static readonly Action Follow = () => {
      _tickFrame = Time.frameCount;
      Transform canvas = _view.Anchor.parent;
      // A column ending within half a unit of its top is treated as empty and the cards start at
      // that top; otherwise they start CardGap below its last message.
      float top = _view.ColumnBottom <= _top + 0.5f ? _top : _view.ColumnBottom + CardGap;
      // Runs backwards so that RemoveAt does not skip the card after a removed one.
      for (int i = Cards.Count - 1; i >= 0; i--) {
        Card card = Cards[i];
        if (!card.Label) { Drop(card); Cards.RemoveAt(i); }
      }
      for (int i = 0; i < Cards.Count; i++) {
        Card card = Cards[i];
        if (!card.Label.gameObject.activeInHierarchy || string.IsNullOrEmpty(card.Label.text)) {
          if (card.Root && card.Root.gameObject.activeSelf) card.Root.gameObject.SetActive(false);
          card.Beyond.Restore();
          continue;
        }
        // A card is rebuilt when it was never built, was destroyed, or sits under a canvas other
        // than the column's current one; clearing Seen forces Fill on the new card.
        if (!card.Root || card.Root.parent != canvas) {
          if (card.Root) UnityEngine.Object.Destroy(card.Root.gameObject);
          Build(card, canvas);
          card.Seen = null;
        }
        // Compares references, not string contents: a label given an equal but new string is
        // measured again, while an unchanged one costs nothing per frame.
        if (!ReferenceEquals(card.Label.text, card.Seen)) Fill(card, card.Label.text);
        card.Root.anchoredPosition = new Vector2(Left, -top);
        // The next card starts below this one, using the height Fill last set.
        top += card.Root.sizeDelta.y + CardGap;
        if (!card.Root.gameObject.activeSelf) card.Root.gameObject.SetActive(true);
        // Hidden on every frame, so the label goes back into hiding even after Store has handed it
        // back.
        card.Beyond.Hide(card.Label, false);
      }
    };

    /// <summary>
    /// Passed to Guard as cleanup; it drops every card and empties the list.
    /// </summary>
    static readonly Action Cleanup = () => {
      for (int i = 0; i < Cards.Count; i++) Drop(Cards[i]);
      Cards.Clear();
    };

    static void Drop(Card c) {
      c.Beyond.Restore();
      if (c.Root) UnityEngine.Object.Destroy(c.Root.gameObject);
      c.Root = null;
      c.Seen = null;
    }

    static void Build(Card c, Transform layer) {
      TextStyle head = TextStyles.CardLabel;
      TextStyle body = TextStyles.Pickup;
      // Built at MinW with a placeholder height of 74; Fill sets the real width and height once
      // the text is known.
      c.Root = Ui.TL(layer, "LanlaNia_PovRiftText", Left, 0f, MinW, 74f);
      Ui.Panel(c.Root, Skin.Sliced(74, Styles.Glass), Styles.Glass, false);
      // The heading's top is padding plus its baseline offset; the detail starts one heading line
      // (size times LineH) plus LineGap lower, matching the height that Fill adds up.
      c.Head = Ui.Label(c.Root, "heading", head, 0f, PadX, PadY + head.Baseline(LineH), MinW - 2 * PadX, TextAlignmentOptions.TopLeft);
      Kit.OneLine(c.Head);
      c.Body = Ui.Label(c.Root, "detail", body, 0f, PadX, PadY + head.Size * LineH + LineGap + body.Baseline(LineH), MinW - 2 * PadX, TextAlignmentOptions.TopLeft);
      // The detail is shown as plain text and may wrap, while the heading is kept to one line.
      c.Body.richText = false;
      c.Body.textWrappingMode = TextWrappingModes.Normal;
    }

    static void Fill(Card c, string text) {
      c.Seen = text;
      // Beyond wrote the head first, and the body is whatever came with it on the next lines.
      int split = text.IndexOf('\n');
      string top = split < 0 ? text : text.Substring(0, split);
      string bottom = split < 0 ? "" : text.Substring(split + 1);
      c.Head.text = top;
      c.Body.text = bottom;
      // Width is the wider unwrapped line plus Left, rounded up and clamped: a 500-wide detail
      // gives 532, while a 700-wide one is clamped to 640 and wraps.
      float width = Mathf.Clamp(Mathf.Ceil(Left + Mathf.Max(Ui.Measure(c.Head, top).x, Ui.Measure(c.Body, bottom).x)), MinW, MaxW);
      float field = width - Left;
      // Height of the detail once wrapped to the field width, which the heading is also given.
      float wrapped = c.Body.GetPreferredValues(bottom, field, 0f).y;
      c.Head.rectTransform.sizeDelta = new Vector2(field, c.Head.rectTransform.sizeDelta.y);
      c.Body.rectTransform.sizeDelta = new Vector2(field, wrapped);
      // Height is top and bottom padding, one heading line, the gap and the wrapped detail: a size
      // 20 heading over a detail 30 high gives 24 + 26 + 3 + 30 = 83.
      c.Root.sizeDelta = new Vector2(width, 2 * PadY + TextStyles.CardLabel.Size * LineH + LineGap + wrapped);
    }
  }
}

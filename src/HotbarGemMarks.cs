/*
 * Draws a small gem mark in the lower-left corner of each of the first eight cells of HotbarView
 * for every hotbar slot with a bound gem, greying it and adding a no-entry badge when HotbarBinds
 * reports the held weapon cannot use it. Patch checks by reflection that the needed types and
 * fields exist, then attaches After as a postfix to HotbarView.Tick. After saves the bar and
 * player in statics and hands Live.Step to Plugin.Guard. Step keeps per-column caches so it
 * repaints a cell only when its look, gem, item, weapon or hiding changes. Live.Drop clears every
 * widget and cache when the bar is rebuilt and on undo.
 */
namespace LanlaNia.PovSkills;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Marks TalmeVik's hotbar cells whose slot has a bound gem: a small gem in the cell's
/// lower-left corner, greyed with a badge when the held weapon cannot use it.</summary>
internal static class HotbarGemMarks {
  const string Name = "hotbar gem marks";

  /// <summary>
  /// Readers for the bar's private fields; each stays null when the field is not found.
  /// </summary>
  private static AccessTools.FieldRef<HotbarView, Slot[]>? _slots;
  private static AccessTools.FieldRef<HotbarView, bool>? _hideEmpty;
  private static AccessTools.FieldRef<HotbarView, bool[]>? _used;

  internal static string Patch(Harmony harmony) {
    Reflect.Begin();
    if (Reflect.Method(typeof(PassiveTree.RarityHud), "RowRoot", new[] { typeof(GameObject) }, false) == null
        || Reflect.Type("PassiveTree.Gems.HotbarBinds", need: false) == null)
      return "type PassiveTree.Gems.HotbarBinds (Path of Valheiman 7.1.1 and later)";
    _slots = Reflect.Field<HotbarView, Slot[]>("_slots", false);
    if (_slots == null) return "TalmeVik LanlaNia.Hud.HotbarView._slots";
    // Losing these two fields costs only the hiding under TalmeVik's "hide empty cells".
    _hideEmpty = Reflect.Field<HotbarView, bool>("_heS", false);
    _used = Reflect.Field<HotbarView, bool[]>("_used", false);
    // Names whichever of the two optional fields is missing, for the warning; it stays null when
    // both are present.
    string lost = _hideEmpty == null ? _used == null ? "_heS and ._used" : "_heS" : _used == null ? "_used" : null!;
    // Hiding needs both the flag and the per-slot filled array, so a missing _used also turns the
    // flag off.
    if (_used == null) _hideEmpty = null;
    // Found with required set to true, so if it is absent, Reflect.Missing reports it on the next
    // line.
    MethodInfo tick = Reflect.Method(typeof(HotbarView), "Tick", new[] { typeof(Player) }, true)!;
    if (Reflect.Missing != null) return Reflect.Missing;
    if (lost != null) Plugin.Log.LogWarning($"hotbar gem marks: TalmeVik {nameof(HotbarView)}.{lost} not found; marks do not hide under TalmeVik's hide-empty");
    // Must run before the postfix is attached, because After passes _step and _undo with a
    // null-forgiving operator.
    Arm();
    harmony.Patch(tick, postfix: new(typeof(HotbarGemMarks), nameof(After)));
    _broken = false;
    return null!;
  }

  /// <summary>
  /// Reading Live.Step is the first touch of Live and runs its static initializer, which allocates
  /// the caches; NoInlining keeps that inside this call.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Arm() { _step = Live.Step; _undo = Live.Undo; }

  static Action? _step, _undo;
  static HotbarView? _bar;
  static Player? _player;

  /// <summary>
  /// The Live actions take no arguments, so the postfix leaves the bar and player in statics for
  /// Step to read.
  /// </summary>
  static void After(HotbarView __instance, Player player) {
    _bar = __instance; _player = player;
    Plugin.Guard(ref _broken, Name, _step!, _undo!);
  }

  /// <summary>
  /// Starts true and is set to false only at the end of a successful Patch.
  /// </summary>
  static bool _broken = true;

  /// <summary>Everything that touches a cell or an icon, behind <see cref="MethodImplAttribute"/>
  /// so a session that never builds one never loads one.</summary>
  static class Live {
    /// <summary>
    /// Only the first eight cells get marks; a column's index is also its bit in _shown and
    /// _hidden.
    /// </summary>
    const int CachedCols = 8;
    const float Refresh = 0.25f;
    const float Lift = 9f;

    // A cell is empty, shows the bound gem, or has one the held weapon cannot use.
    const int Empty = 0, Lit = 1, NoFit = 2;
    /// <summary>
    /// GoneTint covers any look LookOf returns other than Empty, Lit or NoFit.
    /// </summary>
    static readonly Color NoFitTint = new(0.55f, 0.55f, 0.55f, 0.55f), GoneTint =
      new(0.45f, 0.45f, 0.45f, 0.35f);

    static readonly Image?[] Icons = new Image[CachedCols];
    static readonly Image?[] Badges = new Image[CachedCols];
    static readonly CanvasGroup?[] Groups = new CanvasGroup[CachedCols];
    /// <summary>
    /// Per column: the last painted look, a hash of the bound gem's Def (0 when there is none), and
    /// the cell's child count after the mark was last moved to the end.
    /// </summary>
    static readonly int[] Looks = new int[CachedCols], Gems = new int[CachedCols], Kids = new int[CachedCols];
    static readonly ItemDrop.ItemData?[] Items = new ItemDrop.ItemData[CachedCols];
    /// <summary>
    /// The canvas groups from the cells' parent up to the root, nearest first, refilled on each
    /// full look.
    /// </summary>
    static readonly List<CanvasGroup> Above = new();
    static HotbarView? _seen;
    static Slot[]? _cells;
    static bool[]? _filled;
    static int _shown, _hidden;
    static bool _collapse;
    static int _rev = -1, _changes = -1;
    static ItemDrop.ItemData? _weapon;
    static float _due;
    /// <summary>
    /// -1 lies outside the 0 to 1 alpha range, so the first Fade result always reaches the groups.
    /// </summary>
    static float _alpha = -1f;
    static Sprite? _noEntry;

    /// <summary>
    /// Empty hides any mark and clears its bits. Otherwise the mark is built on first need. A null
    /// sprite turns the icon image off, but the badge still shows for NoFit.
    /// </summary>
    static void Paint(int col, RectTransform root, int look, Sprite? art, bool hide) {
      Image? g = Icons[col];
      if (look == Empty) {
        if (g) g!.gameObject.SetActive(false);
        _shown &= ~(1 << col);
        _hidden &= ~(1 << col);
        return;
      }
      if (!g) g = Icons[col] = Make(col, root);
      g!.gameObject.SetActive(!hide);
      if (hide) _hidden |= 1 << col; else _hidden &= ~(1 << col);
      g.sprite = art;
      g.enabled = art != null;
      g.color = look == NoFit ? NoFitTint : look == Lit ? Color.white : GoneTint;
      Badges[col]!.enabled = look == NoFit;
      _shown |= 1 << col;
      Top(col, root);
    }

    // Idempotent: keeps the mark the cell's last child.
    static void Top(int col, RectTransform root) {
      Icons[col]!.transform.SetAsLastSibling();
      // Step compares against this count to see when something else was added to the cell.
      Kids[col] = root.childCount;
    }

    static Image Make(int col, RectTransform root) {
      // For example, a 64 by 64 cell gives 64 × 0.32 = 20.48, which rounds to 20. The clamp keeps
      // the size between 14 and 40.
      float size = Mathf.Round(Mathf.Clamp(Mathf.Min(root.rect.width, root.rect.height) * 0.32f, 14f, 40f));
      GameObject o = new("PovBind", typeof(RectTransform)) { layer = root.gameObject.layer };
      RectTransform rt = (RectTransform)o.transform;
      rt.SetParent(root, false);
      rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
      rt.anchoredPosition = new(0f, Lift);
      rt.sizeDelta = new(size, size);
      // Its own group, so the mark follows the fade worked out in Fade and never takes pointers.
      CanvasGroup group = Groups[col] = o.AddComponent<CanvasGroup>();
      group.ignoreParentGroups = true;
      group.blocksRaycasts = false;
      group.interactable = false;
      group.alpha = _alpha;
      Image image = o.AddComponent<Image>();
      image.raycastTarget = false;
      GameObject badge = new("No fit", typeof(RectTransform)) { layer = o.layer };
      RectTransform br = (RectTransform)badge.transform;
      br.SetParent(rt, false);
      // Pinned to the icon's top-right corner and centred on it; for a 20-pixel icon, Round(20 ×
      // 0.55) gives 11.
      br.anchorMin = br.anchorMax = Vector2.one;
      br.pivot = new(0.5f, 0.5f);
      br.anchoredPosition = Vector2.zero;
      br.sizeDelta = Vector2.one * Mathf.Round(size * 0.55f);
      Image bImage = Badges[col] = badge.AddComponent<Image>();
      bImage.sprite = NoEntry();
      bImage.raycastTarget = false;
      bImage.enabled = false;
      return image;
    }

    /// <summary>Every widget and cache, destroyed and cleared on every bar rebuild. Idempotent:
    /// the rebuild and Unpatch both call it.</summary>
    static void Drop() {
      for (int i = 0; i < CachedCols; i++) {
        // Destroying the icon's object also takes its badge child and its group, so only the
        // references need clearing.
        if (Icons[i]) UnityEngine.Object.Destroy(Icons[i]!.gameObject);
        Icons[i] = Badges[i] = null; Groups[i] = null;
        Items[i] = null;
        Looks[i] = Gems[i] = Kids[i] = 0;
      }
      Above.Clear();
      _rev = _changes = -1;
      _weapon = null;
      // With _due at 0, the next Step does a full look.
      _due = 0f;
      _alpha = -1f;
      _shown = _hidden = 0;
      _collapse = false;
      _seen = null;
      _cells = null;
      _filled = null;
    }

    /// <summary>The badge sprite, built once in-process and kept across scene loads.</summary>
    static Sprite NoEntry() {
      if (_noEntry) return _noEntry!;
      const int size = 48;
      Color[] px = new Color[size * size];
      for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++) {
          // The centre is at 24. The alpha below is opaque within 22.5 pixels and reaches zero at
          // 23.5, giving a one-pixel soft rim.
          float dx = x + 0.5f - 24f, dy = y + 0.5f - 24f;
          float d = Mathf.Sqrt(dx * dx + dy * dy);
          // A classic no-entry sign: a red disc, a white dash across it, a soft edge.
          Color c = Mathf.Abs(dy) < 4.8f && Mathf.Abs(dx) < 14.4f ? Color.white :
            d > 20f ? new(0.35f, 0.02f, 0.02f) : new(0.86f, 0.10f, 0.08f);
          c.a = Mathf.Clamp01(23f - d + 0.5f);
          px[y * size + x] = c;
        }
      Texture2D tex = new(size, size, TextureFormat.RGBA32, mipChain: false) {
        filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "povbridge_bind_noentry"
      };
      tex.SetPixels(px);
      // The second argument makes the texture no longer readable, so its pixel copy in main memory
      // can be freed.
      tex.Apply(false, true);
      UnityEngine.Object.DontDestroyOnLoad(tex);
      return _noEntry = Sprite.Create(tex, new(0f, 0f, size, size), new(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Multiplies the alpha of each enabled group, as Unity combines nested groups, and stops after
    /// a group that ignores its parents. For example, groups at 0.5 and 0.8 give 0.4.
    /// </summary>
    static float Fade() {
      float f = 1f;
      for (int i = 0; i < Above.Count; i++) {
        CanvasGroup g = Above[i];
        if (!g || !g.enabled) continue;
        f *= g.alpha;
        if (g.ignoreParentGroups) break;
      }
      return f;
    }

    internal static readonly Action Step = () => {
      // A rebuild of the bar leaves this pass's widgets behind.
      if (!ReferenceEquals(_bar!, _seen)) {
        Drop();
        _seen = _bar;
        _cells = _slots!(_bar!);
        if (_hideEmpty != null) _filled = _used!(_bar!);
      }
      // Nothing bound and nothing shown: nothing to do.
      if (HotbarBinds.Count == 0 && _shown == 0) return;
      // A full look four times a second; in between, only what changed.
      float now = Time.unscaledTime;
      bool looked = now >= _due;
      if (looked) {
        _due = now + Refresh;
        _collapse = _hideEmpty != null && _hideEmpty!(_bar!);
        Above.Clear();
        // Cell 0's parent stands for the whole row. GetComponentsInParent fills Above from that
        // object upward, inactive groups included.
        if (_cells!.Length != 0 && _cells[0] != null)
          _cells[0]!.Root.parent.GetComponentsInParent(true, Above);
      }
      // The marks ignore the bar's groups, so they take its fade over here.
      float fade = Fade();
      if (fade != _alpha) {
        _alpha = fade;
        for (int i = 0; i < CachedCols; i++) if (Groups[i]) Groups[i]!.alpha = fade;
      }
      // Repaint on a look, a bind change, a gem change or a weapon change.
      ItemDrop.ItemData? held = _player ? _player!.GetCurrentWeapon() : null;
      // Any of these changes forces every cell to be checked again, not only those whose item
      // changed.
      bool changed = looked || HotbarBinds.Revision != _rev || GemPlayer.Changes != _changes || held != _weapon;
      if (changed) {
        _rev = HotbarBinds.Revision;
        _changes = GemPlayer.Changes;
        _weapon = held;
      }
      var inv = _player ? _player!.GetInventory() : null;
      int n = Mathf.Min(CachedCols, _cells!.Length);
      HotbarBinds.Bind b = default;
      for (int i = 0; i < n; i++) {
        Slot? cell = _cells[i];
        if (cell == null) continue;
        ItemDrop.ItemData? item = inv?.GetItemAt(i, 0);
        Image? mark = Icons[i];
        // A cell is checked when something changed, when its item changed, or when the mark it
        // should have was destroyed.
        if (changed || !ReferenceEquals(item, Items[i]) || (Looks[i] != Empty && !mark)) {
          Items[i] = item;
          int look = (int)HotbarBinds.LookOf(_player!, i, ref b);
          int gemHash = look == Empty || b.Def == null ? 0 : b.Def.GetHashCode();
          // _collapse can be true only when _hideEmpty was kept, and that needs _used, so _filled
          // is set here.
          bool hide = _collapse && !_filled![i];
          // Repaint only on a different look, a different gem, a lost icon or a changed hiding.
          if (look != Looks[i] || gemHash != Gems[i] || (look != Empty && (!mark || hide != ((_hidden >> i & 1) != 0)))) {
            Looks[i] = look;
            Gems[i] = gemHash;
            Paint(i, cell.Root, look, look == Empty ? null : GemArt.Cut(b.Gem), hide);
            continue;
          }
        }
        // Puts the mark back on top when the cell gained or lost children. On a full look it also
        // does this when something was moved after the mark.
        if (mark && (cell.Root.childCount != Kids[i] || (looked && mark!.transform.GetSiblingIndex() != Kids[i] - 1))) Top(i, cell.Root);
      }
    };

    /// <summary>
    /// The same as a rebuild: every widget is destroyed and every cache is reset.
    /// </summary>
    internal static readonly Action Undo = Drop;
  }
}

/*
 * Copies the other mod's strip of effect slots into a panel of our own, one frame behind its Tick.
 * Patch looks up the bridge's static strip, its slot list and the per-slot fields by reflection,
 * and hooks four methods. After each bridge Tick, Mirror builds the panel once under the HUD root
 * and copies each slot into a pooled Row, skipping effects that other chips already show. While
 * our panel is on, the bridge's own strip reports itself hidden. While StatusEffectsView ticks,
 * the HUD's effect list loses every entry that our visible rows match. Mirror and Filter run
 * through Plugin.Guard, which is handed Clear, and Clear tears the panel down so the next Mirror
 * rebuilds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
// PoV’s BuffStrip row — active skills, the Guardian Stone power and other effects — copied into our own chip, two rows past twelve.
internal static class EffectStrip
{
    private const string PovKey = "x.examplemodder.pathofvalheiman.pov.buffs";
    private const string TalmeVikKey = "x.talmeVik.valheim.ui.pov.pt_buffstrip";
    private const string Guardian = "PT_GuardianPowerRecharge";
    private const string Id = "effects";
    private const string OwnKey = "x.synedor.lanlania.povskills.effects";

    private const float Size = 36f;
    private const float Cell = 50f;
    private const float CellH = 58f;
    private const float Pad = 6f;
    private const int PerRow = 12;

    /// <summary>
    /// Pool of rows that grows and never shrinks. The first _shown rows are visible and follow the
    /// slot order; Clear is the only place that empties it.
    /// </summary>
    private static readonly List<Row> Rows = new List<Row>(16);
    /// <summary>
    /// Slots skipped on the previous pass, with _skipNow collecting the current pass. A slot
    /// skipped last time stays skipped once its status reads null, because Elsewhere returns false
    /// for a null status on any key but the Guardian one.
    /// </summary>
    private static List<object> _skipped = new List<object>(4);
    private static List<object> _skipNow = new List<object>(4);

    private static AccessTools.FieldRef<RectTransform> _strip;
    private static AccessTools.FieldRef<IList> _slots;
    private static AccessTools.FieldRef<object> _bar;
    private static AccessTools.FieldRef<object, IList> _barSlots;
    private static AccessTools.FieldRef<object, string> _key;
    private static AccessTools.FieldRef<object, RectTransform> _root;
    private static AccessTools.FieldRef<object, CanvasGroup> _group;
    private static AccessTools.FieldRef<object, Image> _fill;
    private static AccessTools.FieldRef<object, Image> _frame;
    private static AccessTools.FieldRef<object, TextMeshProUGUI> _stacks;
    private static AccessTools.FieldRef<object, UITooltip> _tip;
    private static AccessTools.FieldRef<object, StatusEffect> _status;

    private static int _shown;
    /// <summary>
    /// Starts true so the Hidden and HUD-list postfixes do nothing until Patch has installed
    /// everything.
    /// </summary>
    private static bool _broken = true;
    private static RectTransform _anchor;
    private static RectTransform _box;
    private static HudElement _element;
    private static Prefs.Elem _own;

    /// <summary>Binds the reflection and the four patches; returns the reason they cannot, or null.</summary>
    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        var bridge = typeof(PassiveTree.UI.BuffStrip);
        Type type = Reflect.Inner(bridge, "Slot", true);

        _strip = Reflect.Static<RectTransform>(bridge, "strip", true);
        _slots = Reflect.Static<IList>(bridge, "slots", false);
        // The slots are reached one of two ways: a static list, or the Slots field of a Board held
        // in the static bar. Mirror reads whichever one was bound here.
        if (_slots == null)
        {
            _bar = Reflect.Static<object>(bridge, "bar", true);
            _barSlots = Reflect.Field<IList>(Reflect.Inner(bridge, "Board", true), "Slots", true);
        }

        _key = Reflect.Field<string>(type, "Key", true);
        _root = Reflect.Field<RectTransform>(type, "Root", true);
        _group = Reflect.Field<CanvasGroup>(type, "Group", true);
        Reflect.Field<Image>(type, "Dim", true);
        _fill = Reflect.Field<Image>(type, "Fill", true);
        _frame = Reflect.Field<Image>(type, "Frame", true);
        _stacks = Reflect.Field<TextMeshProUGUI>(type, "Stacks", true);
        _tip = Reflect.Field<UITooltip>(type, "Tip", true);

        var tick = Reflect.Method(bridge, "Tick", new[] { typeof(global::Hud) }, true);
        var hidden = Reflect.Getter(typeof(Prefs.Elem), "Hidden", true);
        var pills = Reflect.Method(typeof(StatusEffectsView), "Tick", null, true);
        var src = Reflect.Method(typeof(SEMan), "GetHUDStatusEffects", new[] { typeof(List<StatusEffect>) }, true);
        // Any required lookup that failed since Begin is reported here, before a single patch goes
        // in, so nothing is left half-installed.
        string missing = Reflect.Missing;
        if (missing != null)
            return missing;

        // Optional lookup. Without it, Same matches by key only and the carry-over of skipped
        // slots in Mirror is switched off.
        _status = Reflect.Field<StatusEffect>(type, "Status", false);

        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(EffectStrip), nameof(TickPostfix)));
        harmony.Patch(hidden, postfix: new HarmonyMethod(typeof(EffectStrip), nameof(HiddenPostfix)));
        harmony.Patch(pills, prefix: new HarmonyMethod(typeof(EffectStrip), nameof(PillsPrefix)),
            finalizer: new HarmonyMethod(typeof(EffectStrip), nameof(PillsDone)));
        // Runs after the other postfixes on this method, so the list it filters is the final one.
        harmony.Patch(src, postfix: new HarmonyMethod(typeof(EffectStrip), nameof(HudListPostfix))
                   { priority = Priority.Last });
        _broken = false;
        return null;
    }

    private static void TickPostfix() => Plugin.Guard(ref _broken, "effect strip", Mirror, Clear);

    private static void Copy(Row r, object slot, StatusEffect se, string key)
    {
        r.Slot = slot;
        r.Se = se;
        r.Key = key;

        // The sprite is assigned only when it changes, and Dim shares it so the grey copy sits
        // exactly under the radial fill. Alpha, scale and stack text are each compared before they
        // are written.
        Image icon = _fill(slot);
        Sprite sprite = icon.sprite;
        if (r.Fill.sprite != sprite)
        {
            r.Fill.sprite = sprite;
            r.Dim.sprite = sprite;
        }
        r.Fill.fillAmount = icon.fillAmount;
        r.Fill.color = icon.color;
        r.Ring.color = _frame(slot).color;

        float alpha = _group(slot).alpha;
        if (r.Group.alpha != alpha)
            r.Group.alpha = alpha;

        Vector3 scale = _root(slot).localScale;
        if (r.Root.localScale != scale)
            r.Root.localScale = scale;

        string text = _stacks(slot).text;
        if (!string.Equals(r.Num.text, text, StringComparison.Ordinal))
            r.Num.text = text;

        if (!r.Root.gameObject.activeSelf)
            r.Root.gameObject.SetActive(true);
    }

    /// Skip those that already live in one of our own chips — the power card for the Guardian Stone, Abilities for inspiration, the info card for seasons.
    private static bool Elsewhere(StatusEffect se, string key)
    {
        // Checked before the null test because this slot may carry no status at all.
        if (key == Guardian)
            return Prefs.Vitals.Active && Shown(Prefs.Power) && !PassivePowers.On;
        if (!se)
            return false;
        if (MagicSupremacy.IsInspiration(se))
            return Prefs.Vitals.Active && Shown(Prefs.Abilities);
        if (Seasons.IsSeason(se) || Seasonality.IsSeason(se))
        {
            // Seasons are skipped only when they are placed on the clock and the info chip is
            // shown; in that case Policy.CanClock decides.
            if (LanlaNia.Plugin.SeasonPlace.Value == LanlaNia.Plugin.SeasonSpot.Clock && Shown(Prefs.Info))
                return Policy.CanClock;
        }
        return false;
    }

    private static bool Shown(Prefs.Elem e) => e.Active && !e.Hidden;

    private static readonly Action Mirror = () =>
    {
        global::Hud hud = global::Hud.instance;
        // Nothing is drawn until fonts and the HUD root exist.
        if (!Fonts.Ready || !hud || !hud.m_rootObject)
            return;
        if (!_anchor)
            Build(hud.m_rootObject.transform);
        // The element is offered again when it is missing, dead, or points at an old anchor after
        // a rebuild.
        if (_element == null || !_element.Alive || _element.Rect != _anchor)
            Offer();
        if (_own == null)
            _own = Own();

        RectTransform row = _strip();
        bool live = row && row.gameObject.activeSelf;
        // Follows the bridge strip's position until the user has placed the element.
        if (row && !_element.Placed && _anchor.position != row.position)
            _anchor.position = row.position;

        IList slots = _slots != null ? _slots() : _barSlots(_bar());
        int count = 0;
        // When the strip is inactive, count stays 0 and every row is hidden below.
        if (live && slots != null)
            for (int i = 0; i < slots.Count; i++)
            {
                object slot = slots[i];
                StatusEffect se = _status == null ? null : _status(slot);
                string key = _key(slot);
                if (Elsewhere(se, key) ||
                    (_status != null && !se && _skipped.Contains(slot)))
                    _skipNow.Add(slot);
                else
                {
                    // Reuses the pooled row at index count or grows the pool, so a row's index
                    // always matches its place on screen.
                    Copy(count < Rows.Count ? Rows[count] : Add(), slot, se, key);
                    count++;
                }
            }

        // The lists are swapped only after slots were read, so a hidden strip keeps its last skip
        // memory. The old list is cleared and reused instead of being reallocated.
        if (live && slots != null)
        {
            List<object> swap = _skipped;
            _skipped = _skipNow;
            _skipNow = swap;
            _skipNow.Clear();
        }

        for (int i = count; i < Rows.Count; i++)
        {
            Row r = Rows[i];
            r.Slot = null;
            r.Se = null;
            if (r.Root.gameObject.activeSelf)
                r.Root.gameObject.SetActive(false);
        }
        // Positions depend on the count alone, so Layout runs only when the count changes.
        if (count != _shown)
            Layout(count);
        _shown = count;
    };

    /// <summary>Takes the duplicates out of the HUD’s list too, so they never come up at all.</summary>
    private static readonly Action Filter = () =>
    {
        List<StatusEffect> list = _list;
        // Walks backwards so RemoveAt never shifts an entry that is still to be checked. Each
        // entry is compared with the _shown visible rows, and the inner loop stops at the first
        // match.
        for (int i = list.Count - 1; i >= 0; i--)
            for (int j = 0; j < _shown; j++)
                if (Same(list[i], Rows[j]))
                {
                    list.RemoveAt(i);
                    break;
                }
    };

    private static void HiddenPostfix(Prefs.Elem __instance, ref bool __result)
    {
        // Only ever turns false into true, and only for the two bridge keys.
        if (__result || _broken)
            return;
        string key = __instance.Key;
        if (key != PovKey && key != TalmeVikKey)
            return;
        // The bridge’s own strip stays hidden while ours is on.
        __result = _own == null || _own.On.Value;
    }

    private static bool _inPills;

    private static void PillsPrefix() => _inPills = true;

    /// <summary>
    /// As a finalizer this runs even if Tick throws, so the flag cannot stay set.
    /// </summary>
    private static void PillsDone() => _inPills = false;

    private static void HudListPostfix(List<StatusEffect> __0)
    {
        // Only calls made inside StatusEffectsView.Tick are filtered; every other caller gets the
        // full list.
        if (!_inPills || _broken || _shown == 0 || (_own != null && !_own.On.Value) || __0 == null)
            return;
        // Passed through a field because Filter is a parameterless Action run by Guard.
        _list = __0;
        Plugin.Guard(ref _broken, "effect strip", Filter, Clear);
    }

    private static List<StatusEffect> _list;

    private static bool Same(StatusEffect se, Row r)
    {
        // With the Status field bound, entries match by status identity; otherwise only
        // SE_TreeTimed entries whose Key equals the row's key match.
        if (_status != null)
            return se == r.Se;
        return se is PassiveTree.TimedStatus.SE_TreeTimed t && t.Key == r.Key;
    }

    /// <summary>Our own entry among the preferences, once it exists.</summary>
    private static Prefs.Elem Own()
    {
        var all = Prefs.All;
        for (int i = 0; i < all.Count; i++)
            if (all[i].Key == OwnKey)
                return all[i];
        return null;
    }

    private static void Offer()
    {
        if (_element != null)
            TalmeVik.API.HudElements.Remove(_element);
        _element = TalmeVik.API.HudElements.Add("synedor.lanlania.povskills", Id, Loc.PovStrip, _anchor);
    }

    private sealed class Row
    {
        public RectTransform Root;
        public CanvasGroup Group;
        public Image Dim;
        public Image Fill;
        public Image Ring;
        public TextMeshProUGUI Num;
        public Tip Cache;
        public object Slot;
        public StatusEffect Se;
        public string Key;
    }

    private static void Build(Transform parent)
    {
        // Build runs only when the anchor is gone, and the old rows' objects went with it, so the
        // pool starts empty.
        Rows.Clear();
        _shown = 0;
        _anchor = Ui.Node(parent, "bridgeeffects");
        _anchor.anchorMax = _anchor.anchorMin = new Vector2(.5f, .5f);
        // The pivot sits at bottom centre, so extra rows grow upward from the strip's position.
        _anchor.pivot = new Vector2(.5f, 0f);
        _anchor.sizeDelta = new Vector2(PerRow * Cell + 2 * Pad, CellH + 2 * Pad);
        _box = Ui.Place(Ui.Node(_anchor, "box"), .5f, 0f, 0f, 0f, 0f, 0f);
        // The backing is fitted onto the chips in Layout.
        Ui.Panel(_box, Skin.Sliced(44, Styles.Card, -1), Styles.Card, false);
        _box.gameObject.SetActive(false);
    }

    private static Row Add()
    {
        var r = new Row { Cache = new Tip() };

        r.Root = Ui.Node(_box, "effect");
        r.Root.anchorMax = r.Root.anchorMin = new Vector2(.5f, 0f);
        r.Root.sizeDelta = new Vector2(Cell, CellH);
        r.Group = r.Root.gameObject.AddComponent<CanvasGroup>();
        // The group takes no input; only the slot image below is a raycast target, which is what
        // the tooltip needs.
        r.Group.interactable = false;

        var slot = Ui.TC(r.Root, "slot", 0f, 3f, Size, Size);
        Ui.Skinned(slot, Skin.Circle(36, Styles.Circ40, -1), Styles.Circ40.Pad, false).raycastTarget = true;

        // Dim: the same icon in grey, under the radial fill.
        float disc = Mathf.Round(.66f * Size);
        r.Dim = Ui.Icon(slot, "dim", null, new Color(.28f, .28f, .28f, .8f), .5f, .5f, 0f, 0f, disc);
        r.Dim.preserveAspect = true;
        r.Fill = Ui.Icon(slot, "fill", null, Color.white, .5f, .5f, 0f, 0f, disc);
        r.Fill.preserveAspect = true;
        r.Fill.type = Image.Type.Filled;
        r.Fill.fillMethod = Image.FillMethod.Radial360;
        // Origin 2 of Radial360 is the top, so the fill sweeps from twelve o'clock.
        r.Fill.fillOrigin = 2;
        // The ring takes the colour of the slot’s frame.
        r.Ring = Ui.Img(Ui.Stretch(slot, "ring", 0f), Skin.Circle(36,
            new BoxStyle(Size / 2f, Palette.Clear, Color.white, 2f), -1), Color.white);

        r.Num = Ui.Label(r.Root, "n", TextStyles.StatusTime, .5f, 0f, 0f, 70f, TextAlignmentOptions.Top);
        // Puts the label below the cell: −58/2 − 12 = −41.
        r.Num.rectTransform.anchoredPosition = new Vector2(0f, -CellH / 2f - 12f);
        r.Num.rectTransform.sizeDelta = new Vector2(70f, 16f);
        r.Num.fontSize = 12f;

        r.Root.gameObject.SetActive(false);
        // The tooltip reads through r.Slot at hover time and returns null for a row that is not in
        // use.
        BridgeTips.Bind(slot, () => r.Slot == null ? null : BridgeTips.FromGame(r.Cache, _tip(r.Slot)));
        Rows.Add(r);
        return r;
    }

    private static void Layout(int n)
    {
        for (int i = 0; i < n; i++)
        {
            // With n = 15, row 0 holds 12 and row 1 holds 3. Index 0 sits at x = (0 − 5.5) × 50 =
            // −275, y = 6 + 29 = 35. Index 13 sits at x = (1 − 1) × 50 = 0, y = 6 + 58 + 29 = 93.
            int row = i / PerRow;
            int onRow = Mathf.Min(PerRow, n - row * PerRow);
            Rows[i].Root.anchoredPosition = new Vector2(
                (i % PerRow - (onRow - 1) * .5f) * Cell, Pad + row * CellH + CellH / 2f);
        }

        // Rounds up: with n = 15 that gives 2 rows, and the box becomes 12 × 50 + 12 = 612 by 2 ×
        // 58 + 12 = 128. With n = 0 the box is hidden.
        int rows = (n + PerRow - 1) / PerRow;
        _box.sizeDelta = new Vector2(Mathf.Min(n, PerRow) * Cell + 2 * Pad, rows * CellH + 2 * Pad);
        if (_box.gameObject.activeSelf != n > 0)
            _box.gameObject.SetActive(n > 0);
    }

    private static readonly Action Clear = () =>
    {
        // Resets every piece of state Mirror checks, so the next successful tick rebuilds the
        // panel, offers the element again and finds the preference anew.
        if (_element != null)
            TalmeVik.API.HudElements.Remove(_element);
        _element = null;
        _own = null;
        _shown = 0;
        if (_anchor)
            UnityEngine.Object.Destroy(_anchor.gameObject);
        _anchor = null;
        _box = null;
        Rows.Clear();
        _skipped.Clear();
        _skipNow.Clear();
        _inPills = false;
    };
}
}

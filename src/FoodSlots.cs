/*
 * Widens the vitals view's food column to nine slots and adds a column of timed snack rings beside
 * it. Patch refuses to patch unless VitalsView has exactly one instance constructor and Tick holds
 * exactly two constant 3s. It then adds three patches: a transpiler making those 3s read the
 * static Slots, a constructor postfix that grows eleven arrays and builds hidden rings, and a Tick
 * postfix that lays everything out. Slots is the shared switch: it stays at Band until the
 * constructor postfix finishes, and Back drops it to Band after any guarded failure, so Tick again
 * runs on three slots.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// Grows TalmeVik-UI's food column from three to nine slots and adds rings for
/// POV's Craft Snack foods beside it. Tick's two constant 3s are rewritten to
/// read Slots, and the constructor's arrays are grown to fit.
internal static class FoodSlots
{
    private const string Name = "Food slots";
    /// <summary>
    /// Total food slots once the arrays are grown.
    /// </summary>
    private const int Cap = 9;
    /// <summary>
    /// Slot count Tick has before patching, and the fewest food rings ever shown.
    /// </summary>
    private const int Band = 3;
    private const int Ring = 32;
    /// <summary>
    /// Vertical distance between neighbouring rows of rings.
    /// </summary>
    private const float Step = 40f;

    private static FieldInfo[] _fields;
    private static AccessTools.FieldRef<VitalsView, Circ[]> _food;
    private static AccessTools.FieldRef<VitalsView, TextMeshProUGUI[]> _time;
    private static AccessTools.FieldRef<VitalsView, float[]> _timeY;
    private static AccessTools.FieldRef<VitalsView, RectTransform> _col;
    /// <summary>
    /// Passed by ref to Plugin.Guard; TickPostfix does nothing once it is true.
    /// </summary>
    private static bool _broken;
    private static FieldInfo _snacks;
    private static FieldInfo _snackItem;
    private static FieldInfo _snackUntil;
    private static FieldInfo _snackLength;
    private static FieldInfo _layer;
    private const int SnackCap = 6;
    private const int SnackSize = 26;
    private static VitalsView _vitals;
    private static Player _player;

    /// <summary>
    /// Order matters: CtorPostfix reads _fields by position, 2 as _foodLast, 3 as _foodTimeX, 5 as
    /// _foodN and 7 as _dbl.
    /// </summary>
    private static readonly string[] Grown =
    {
        "_food", "_foodTime", "_foodLast", "_foodTimeX", "_foodTimeY", "_foodN",
        "_foodNLast", "_dbl", "_dblOn", "_gIdx", "_gCnt",
    };

    /// Distinct food names; each counts once toward the shown slots.
    private static readonly HashSet<string> _names = new HashSet<string>();

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        _fields = System.Array.ConvertAll(Grown, n => Reflect.Info(typeof(VitalsView), n));
        _food = Reflect.Field<VitalsView, Circ[]>("_food");
        _time = Reflect.Field<VitalsView, TextMeshProUGUI[]>("_foodTime");
        _timeY = Reflect.Field<VitalsView, float[]>("_foodTimeY");
        _col = Reflect.Field<VitalsView, RectTransform>("_foodCol");
        var tick = Reflect.Method(typeof(VitalsView), "Tick", new[] { typeof(Player) });
        // Only instance constructors count; a static constructor is left out.
        var ctors = AccessTools.GetDeclaredConstructors(typeof(VitalsView)).FindAll(c => !c.IsStatic);
        if (Reflect.Missing != null)
        {
            return Reflect.Missing;
        }

        // Craft Snack's fields are optional; without them no snack rings are drawn.
        var cls = Reflect.Inner(typeof(PassiveTree.CraftSnack), "Snack", false);
        _snacks = Reflect.Info(typeof(PassiveTree.CraftSnack), "snacks", false);
        _layer = Reflect.Info(typeof(PassiveTree.CraftSnack), "layer", false);
        _snackItem = Reflect.Info(cls, "Item", false);
        _snackUntil = Reflect.Info(cls, "Until", false);
        _snackLength = Reflect.Info(cls, "Length", false);
        // Without all three inner fields, _snacks is cleared so DrawSnacks reads no list; _layer
        // can still be set and is then used by Back.
        if (_snackItem == null || _snackUntil == null || _snackLength == null)
        {
            _snacks = null;
        }

        // Only ctors[0] gets the postfix, so any other count is refused outright.
        if (ctors.Count != 1)
        {
            return "VitalsView constructors: " + ctors.Count;
        }

        // Counted on the unpatched body because the transpiler rewrites every Ldc_I4_3; a third 3
        // would also be rewritten.
        int threes = 0;
        foreach (var inst in PatchProcessor.GetOriginalInstructions(tick))
        {
            if (inst.opcode == OpCodes.Ldc_I4_3)
            {
                threes++;
            }
        }

        if (threes != 2)
        {
            return "VitalsView.Tick has " + threes + " constant 3s, expected 2";
        }

        harmony.Patch(ctors[0], postfix: new HarmonyMethod(typeof(FoodSlots), nameof(CtorPostfix)));
        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(FoodSlots), nameof(TickPostfix)), transpiler: new HarmonyMethod(typeof(FoodSlots), nameof(Transpiler)));
        return null;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        foreach (var inst in code)
        {
            if (inst.opcode == OpCodes.Ldc_I4_3)
            {
                // Both constant 3s are the slot count.
                inst.opcode = OpCodes.Ldsfld;
                inst.operand = AccessTools.Field(typeof(FoodSlots), nameof(Slots));
            }

            yield return inst;
        }
    }

    /// Grows the view's food arrays to nine, builds the extra slots hidden,
    /// and builds the snack rings hidden.
    private static void CtorPostfix(VitalsView __instance)
    {
        // Slots is lowered first and raised only at the end of the body, so a throw partway leaves
        // Tick on three slots.
        Slots = Band;
        Plugin.Guard(ref _broken, Name, () =>
        {
            foreach (var f in _fields)
            {
                var array = (System.Array)f.GetValue(__instance);
                // Each array is replaced by one of length Cap with the old items first; indices 3
                // to 8 start empty and are filled below.
                var grown = System.Array.CreateInstance(array.GetType().GetElementType(), Cap);
                System.Array.Copy(array, grown, array.Length);
                f.SetValue(__instance, grown);
            }

            var rings = _food(__instance);
            var col = _col(__instance);
            var last = (int[])_fields[2].GetValue(__instance);
            var timeX = (float[])_fields[3].GetValue(__instance);
            var times = _time(__instance);
            var counts = (TextMeshProUGUI[])_fields[5].GetValue(__instance);
            var marks = (RectTransform[])_fields[7].GetValue(__instance);
            var icon = Icons.Get("fork");
            var fx = TextStyles.FoodTime;

            // Only slots 3 to 8 are built here; the first three stay the view's own.
            for (int i = Band; i < Cap; i++)
            {
                rings[i] = new Circ(col, "food" + i, Ring, Styles.Circ, icon, Palette.Brass55, 16f, 22f, false, Palette.Moss);
                Ui.Place(rings[i].Root, 0f, 0f, 0f, 0f, Ring, Ring);
                float pad = fx.Size * 2f;
                timeX[i] = 38f;
                times[i] = Ui.Text(Ui.Place(Ui.Node(col, "time" + i), 0f, 0f, timeX[i], 0f, 80f, pad), fx, TextAlignmentOptions.Center);
                times[i].gameObject.SetActive(false);
                last[i] = int.MinValue;

                var shadow = TextStyles.FoodTime.Shadow(new Color(0f, 0f, 0f, 0.9f), 1f, 1f, 0f);
                counts[i] = Ui.LabelBottom(rings[i].Root, "n", shadow, 1f, 6f, -2f + shadow.BaselineFromBottom(1.2f), 30f, TextAlignmentOptions.BottomRight);
                counts[i].gameObject.SetActive(false);

                marks[i] = Ui.Place(Ui.Node(rings[i].Root, "x2"), 1f, 1f, 17f, 8f, 22f, 14f);
                Ui.Skinned(marks[i], Skin.Sliced(14, Styles.CheatMark, -1), Styles.CheatMark.Pad, true);
                var st = TextStyle.Bold(10.5f, Palette.Hex(0x2A1F0A, 1f));
                Ui.Label(marks[i], "t", st, 0.5f, 0f, (14f - st.Size * 1.2f) * 0.5f + st.Baseline(1.2f), 22f, TextAlignmentOptions.Top).text = "×2";
                marks[i].gameObject.SetActive(false);

                // Extra rings start hidden; Draw shows them as the food count needs.
                rings[i].Root.gameObject.SetActive(false);
            }

            for (int i = 0; i < SnackCap; i++)
            {
                _snack[i] = new Circ(col, "snack" + i, SnackSize, Styles.Circ, icon, Palette.Brass55, 13f, 18f, false, Palette.Teal);
                Ui.Place(_snack[i].Root, 0f, 0f, 0f, 0f, SnackSize, SnackSize);
                _snackTime[i] = Ui.Text(Ui.Place(Ui.Node(col, "snacktime" + i), 0f, 0f, 0f, 0f, 60f, fx.Size * 2f), fx, TextAlignmentOptions.Left);
                _snackTime[i].color = Palette.Teal;
                _snack[i].Root.gameObject.SetActive(false);
                _snackTime[i].gameObject.SetActive(false);
                // int.MinValue matches no rounded second count, so the first shown time always
                // writes its label.
                _snackSec[i] = int.MinValue;
            }

            // _shown at Band means Draw relays out only once more rows are needed; _snackX at -1
            // never lies within 0.5 of a rounded position, so snacks are placed on the first draw.
            _shown = Band;
            _rows = Band;
            _snackX = -1f;
            Slots = Cap;
        }, Back);
    }

    private static void TickPostfix(VitalsView __instance, Player player)
    {
        // Slots below Cap means the constructor postfix did not finish or Back has run.
        if (_broken || !player || Slots != Cap)
        {
            return;
        }

        // Stored in statics because Guard takes a parameterless Action.
        _vitals = __instance;
        _player = player;
        Plugin.Guard(ref _broken, Name, Draw, Back);
    }

    /// Shows POV's active Craft Snack foods and hides POV's own layer;
    /// returns how many rings are shown.
    private static int DrawSnacks()
    {
        var list = _snacks?.GetValue(null) as System.Collections.IList;
        int n = 0;
        if (list != null)
        {
            var layer = _layer.GetValue(null) as GameObject;
            // The null check covers a failed cast; the bool check covers a destroyed object. The
            // add-on's own layer is hidden on every tick while its list can be read.
            if (layer != null && layer && layer.activeSelf)
            {
                layer.SetActive(false);
            }

            float now = Time.time;
            foreach (var entry in list)
            {
                // Remaining seconds: Until 130 at time 100 gives 30. Expired entries are skipped
                // and use no ring.
                float secs = (float)_snackUntil.GetValue(entry) - now;
                if (secs <= 0f)
                {
                    continue;
                }

                // Checked after the expiry test, so expired entries beyond the sixth do not end
                // the loop early.
                if (n == SnackCap)
                {
                    break;
                }

                var item = (ItemDrop.ItemData)_snackItem.GetValue(entry);
                float length = (float)_snackLength.GetValue(entry);
                if (!_snack[n].Root.gameObject.activeSelf)
                {
                    _snack[n].Root.gameObject.SetActive(true);
                    _snackTime[n].gameObject.SetActive(true);
                }

                _snack[n].SetIcon(item.GetIcon(), Color.white);
                // 30 seconds left of 60 fills half the ring; a zero length gives an empty ring
                // instead of a division.
                _snack[n].SetRing(length > 0f ? secs / length : 0f);
                int rounded = Mathf.CeilToInt(secs);
                if (rounded != _snackSec[n])
                {
                    _snackSec[n] = rounded;
                    // Ceiling rounding: 59.2 becomes 60 and shows as 1m, 125 shows as 2m, and 0.3
                    // shows as 1s. The text is rebuilt only when the rounded value changes.
                    _snackTime[n].text = rounded >= 60 ? (rounded / 60) + "m" : rounded + "s";
                }

                n++;
            }
        }

        // Unused rings are hidden and their seconds reset, so a ring that comes back always
        // rewrites its label.
        for (int i = n; i < SnackCap; i++)
        {
            if (_snack[i].Root.gameObject.activeSelf)
            {
                _snack[i].Root.gameObject.SetActive(false);
                _snackTime[i].gameObject.SetActive(false);
                _snackSec[i] = int.MinValue;
            }
        }

        return n;
    }

    private static readonly Circ[] _snack = new Circ[SnackCap];
    private static readonly TextMeshProUGUI[] _snackTime = new TextMeshProUGUI[SnackCap];
    private static readonly int[] _snackSec = new int[SnackCap];
    private static int _shown = Band;
    private static int _rows = Band;
    private static float _snackX = -1f;

    internal static int Slots = Band;

    /// Restores the three-slot band and shows POV's own layer again.
    private static readonly System.Action Back = () =>
    {
        Slots = Band;
        var layer = _layer?.GetValue(null) as GameObject;
        if (layer != null && layer)
        {
            layer.SetActive(true);
        }
    };

    private static readonly System.Action Draw = () =>
    {
        // Names are deduplicated, so two entries for the same food fill one ring.
        _names.Clear();
        foreach (var f in _player.GetFoods())
        {
            _names.Add(f.m_item.m_shared.m_name);
        }

        int food = Mathf.Min(_names.Count, Cap);
        var rings = _food(_vitals);
        var labels = _time(_vitals);
        int snacks = DrawSnacks();

        // Rows shown: 2 foods with 5 snacks gives max(3, 5) = 5; 7 foods with 2 snacks gives 7.
        int shown = Mathf.Max(Mathf.Clamp(food, Band, Cap), snacks);
        int rows = Mathf.Max(food, Band);
        if (shown != _shown || rows != _rows)
        {
            _shown = shown;
            _rows = rows;
            float[] tops = _timeY(_vitals);
            for (int i = 0; i < Cap; i++)
            {
                // The first three rings are never toggled; the others are shown for each distinct
                // food.
                bool used = i < Mathf.Max(food, Band);
                if (i >= Band)
                {
                    rings[i].Root.gameObject.SetActive(used);
                }

                if (used)
                {
                    // Rows count down from the top: with 5 shown, slot 0 sits at 160 and slot 4 at
                    // 0. Food rings follow shown, so they share rows with the snack rings.
                    float y = (shown - 1 - i) * Step;
                    rings[i].Root.anchoredPosition = new Vector2(0f, y);
                    var bottom = labels[i].rectTransform;
                    // Centres the time label on its ring: ring centre y + 16, less half the
                    // label's height.
                    tops[i] = y + Ring * 0.5f - bottom.sizeDelta.y * 0.5f;
                    bottom.anchoredPosition = new Vector2(bottom.anchoredPosition.x, tops[i]);
                }
            }

            var col = _col(_vitals);
            // Column height is 32 + 80 for the base band plus 40 per extra row, so 9 rows give
            // 352.
            col.sizeDelta = new Vector2(col.sizeDelta.x, Ring + (Band - 1) * Step + (shown - Band) * Step);
            // Rows have moved, so the snack column is repositioned below.
            _snackX = -1f;
        }

        if (snacks == 0)
        {
            return;
        }

        // Right of the food rings and of any shown time label.
        float right = Step;
        for (int i = 0; i < food; i++)
        {
            var lab = labels[i];
            if (lab.gameObject.activeSelf)
            {
                var r = lab.rectTransform;
                // Per active label: anchor x, plus half its rect width, plus half the text's
                // preferred width; the largest wins.
                right = Mathf.Max(right, r.anchoredPosition.x + r.sizeDelta.x * 0.5f + lab.preferredWidth * 0.5f);
            }
        }

        // A right edge of 118.3 gives x = 128. A change under half a unit skips the move, so
        // steady frames do no layout.
        float x = Mathf.Round(right + 10f);
        if (Mathf.Abs(x - _snackX) < 0.5f)
        {
            return;
        }

        _snackX = x;
        float lift = 3f;
        for (int i = 0; i < SnackCap; i++)
        {
            // Snack i shares food row i, lifted 3 units; all six are placed, hidden or not.
            float y = (shown - 1 - i) * Step + lift;
            _snack[i].Root.anchoredPosition = new Vector2(x, y);
            var lab = _snackTime[i].rectTransform;
            // Label starts 4 units right of the ring and is centred on it vertically.
            lab.anchoredPosition = new Vector2(x + SnackSize + 4f, y + SnackSize * 0.5f - lab.sizeDelta.y * 0.5f);
        }
    };
}

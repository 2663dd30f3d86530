/*
 * Lets several item cards share one static tooltip implementation: each card swaps its own copy of
 * the tooltip's static fields in, runs its drawing code, saves them again, and puts the main
 * tooltip's values back. Cards() must succeed first, since it finds the private members and builds
 * the field lists that State, Capture, Apply and Copy all walk. Other features register ordered
 * steps that run in Harmony patches on item tip creation, Tick, Build and Attach. Each patch is
 * applied once, and ItemOf links a Tip back to its item through the last created tip or a live
 * card.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills
{
    internal static class TooltipHost
    {
        /// <summary>
        /// DeclaredOnly keeps inherited statics out of the saved state, so only Tooltip's own
        /// fields are swapped.
        /// </summary>
        const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>True while a card is copying or showing a tooltip.</summary>
        internal static bool Inside { get; private set; }

        static readonly FieldInfo[] Arrows = new FieldInfo[2];
        static FieldInfo[] _vars, _lists, _tipFields;
        static FieldInfo _panel, _canvas, _lastSize;
        static AccessTools.FieldRef<RectTransform> _root;
        static AccessTools.FieldRef<float> _width, _height;
        static AccessTools.FieldRef<IList> _rows;
        static AccessTools.FieldRef<object, TextMeshProUGUI> _rowLabel;
        static AccessTools.FieldRef<object, Image> _rowIcon;
        static Action<Transform, float> _init;
        static Action<Tip> _build;
        static State _main;
        static bool _cardsDone;
        static string _cardsFault;

        static bool _itemHooked;
        static bool _tickHooked;
        static bool _beforeHooked;
        static bool _attachHooked;
        static bool _buildHooked;
        static bool _building;
        static Tip _itemTip;
        static ItemDrop.ItemData _item;

        /// <summary>
        /// Probes Tooltip once and caches the outcome. Later calls return the same fault text or
        /// null, even after a failure. The fault text is set before probing, so if a reflection
        /// call throws partway, every later call reports that preset message instead of retrying.
        /// </summary>
        internal static string Cards()
        {
            if (_cardsDone)
            {
                return _cardsFault;
            }

            _cardsDone = true;
            _cardsFault = "TalmeVik LanlaNia.Components.Tooltip (cards unfinished)";

            Reflect.Begin();
            Type type = typeof(Tooltip);
            _root = Reflect.Static<RectTransform>(type, nameof(_root), true);
            _panel = Reflect.Info(type, nameof(_panel), true);
            _canvas = Reflect.Info(type, "_canvas", true);
            _lastSize = Reflect.Info(type, nameof(_lastSize), true);
            Arrows[0] = Reflect.Info(type, "_arrow", true);
            Arrows[1] = Reflect.Info(type, "_arrowIn", true);
            _width = Reflect.Static<float>(type, nameof(_width), true);
            _height = Reflect.Static<float>(type, nameof(_height), true);
            _rows = Reflect.Static<IList>(type, "Rows", true);
            Type row = Reflect.Inner(type, "RowUi", true);
            _rowLabel = Reflect.Field<TextMeshProUGUI>(row, "Label", true);
            _rowIcon = Reflect.Field<Image>(row, "Icon", true);
            _init = Reflect.Call<Action<Transform, float>>(type, "Init", new[] { typeof(Transform), typeof(float) }, true);
            _build = Reflect.Call<Action<Tip>>(type, "Build", new[] { typeof(Tip) }, true);
            // Any member that Reflect could not find is reported here, and that text becomes the
            // cached fault.
            if (Reflect.Missing != null)
            {
                return _cardsFault = Reflect.Missing;
            }

            List<FieldInfo> one = new List<FieldInfo>();
            List<FieldInfo> many = new List<FieldInfo>();
            foreach (FieldInfo field in type.GetFields(Statics))
            {
                if (field.IsLiteral)
                {
                    continue;
                }

                // Writable statics are saved by value, and readonly statics only when they hold an
                // IList, whose contents can be swapped. Readonly fields of other types are neither
                // saved nor restored.
                if (!field.IsInitOnly)
                {
                    one.Add(field);
                }
                else if (field.GetValue(null) is IList)
                {
                    many.Add(field);
                }
            }

            _vars = one.ToArray();
            _lists = many.ToArray();
            _tipFields = typeof(Tip).GetFields(Fields);
            // State sizes its arrays from _vars and _lists. So no State, including a Card's, may
            // be created before this point.
            _main = new State();
            _cardsFault = null;
            return null;
        }

        /// <summary>Root scale relative to the parent's scale.</summary>
        internal static float ScaleUnder(Transform parent)
        {
            RectTransform root = _root();
            return root && parent.lossyScale.x > 0f
                ? root.lossyScale.x / parent.lossyScale.x
                : 1f;
        }

        internal static void Build(Tip tip) => _build(tip);

        internal static Vector2 Size() => new Vector2(_width(), _height());

        internal static RectTransform RowLabel(int row)
        {
            IList rows = _rows();
            // Returns null when the row index is past the current row count or the row's label has
            // been destroyed.
            TextMeshProUGUI label = row < rows.Count ? _rowLabel(rows[row]) : null;
            return label ? label.rectTransform : null;
        }

        internal static RectTransform RowIcon(int row)
        {
            IList rows = _rows();
            Image icon = row < rows.Count ? _rowIcon(rows[row]) : null;
            return icon ? icon.rectTransform : null;
        }

        internal static void NoArrows()
        {
            // Hides both arrow objects, leaving any that are already inactive untouched.
            for (int n = 0; n < Arrows.Length; n++)
            {
                RectTransform arrow = Arrows[n].GetValue(null) as RectTransform;
                if (arrow && arrow.gameObject.activeSelf)
                {
                    arrow.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Fills the caller's State in place and returns it. Reference values are stored as they
        /// are, so objects they point to are shared, not duplicated. Arrays are cloned only when
        /// the length changed and are otherwise copied over. List buffers only grow, so a buffer
        /// can be longer than the list, and Counts keeps the real length.
        /// </summary>
        static State Capture(State s)
        {
            for (int n = 0; n < _vars.Length; n++)
            {
                s.Vars[n] = _vars[n].GetValue(null);
            }

            for (int n = 0; n < _lists.Length; n++)
            {
                object held = _lists[n].GetValue(null);
                if (held is Array array)
                {
                    if (s.Lists[n] == null || s.Lists[n].Length != array.Length)
                    {
                        s.Lists[n] = (Array)array.Clone();
                    }
                    else
                    {
                        Array.Copy(array, s.Lists[n], array.Length);
                    }

                    s.Counts[n] = array.Length;
                }
                else
                {
                    IList list = (IList)held;
                    if (s.Lists[n] == null || s.Lists[n].Length < list.Count)
                    {
                        s.Lists[n] = new object[list.Count];
                    }

                    object[] objects = (object[])s.Lists[n];
                    for (int i = 0; i < list.Count; i++)
                    {
                        objects[i] = list[i];
                    }

                    s.Counts[n] = list.Count;
                }
            }

            return s;
        }

        static void Apply(State s)
        {
            for (int n = 0; n < _vars.Length; n++)
            {
                _vars[n].SetValue(null, s.Vars[n]);
            }

            for (int n = 0; n < _lists.Length; n++)
            {
                object held = _lists[n].GetValue(null);
                Array array = s.Lists[n];
                int count = s.Counts[n];

                if (held is Array typed)
                {
                    // Copies no more than the live array holds, so a size change since capture
                    // cannot overflow it.
                    Array.Copy(array, typed, Math.Min(count, typed.Length));
                }
                else
                {
                    IList list = (IList)held;
                    object[] objects = (object[])array;
                    // Lists are cleared and refilled in place, so code holding the list instance
                    // sees the restored contents.
                    list.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(objects[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Writable fields are assigned, so reference values end up shared between the two tips.
        /// Readonly list fields keep the target's own list and get the source's items. Other
        /// readonly fields are left as they are.
        /// </summary>
        static void Copy(Tip from, Tip to)
        {
            foreach (FieldInfo field in _tipFields)
            {
                object value = field.GetValue(from);
                if (field.IsInitOnly && value is IList own)
                {
                    IList list = (IList)field.GetValue(to);
                    list.Clear();
                    foreach (object item in own)
                    {
                        list.Add(item);
                    }
                }
                else if (!field.IsInitOnly)
                {
                    field.SetValue(to, value);
                }
            }
        }

        /// <summary>
        /// Patches tip creation on first use, then adds the step in order. Returns the patch fault,
        /// or null.
        /// </summary>
        internal static string AfterItem(Harmony harmony, int order, Action<Tip, ItemDrop.ItemData> step)
        {
            string fault = HookItem(harmony);
            return fault != null
                ? fault
                : Insert(ItemSteps, order, step);
        }

        internal static string HookItem(Harmony harmony)
        {
            if (_itemHooked)
            {
                return null;
            }

            Reflect.Begin();
            MethodInfo forItem = Reflect.Method(typeof(Tips), "ForItem", null, true);
            if (Reflect.Missing != null)
            {
                return Reflect.Missing;
            }

            // Harmony runs higher priority postfixes first, so priority 0 puts this one after
            // postfixes of higher priority.
            harmony.Patch(forItem, postfix: new HarmonyMethod(typeof(TooltipHost), nameof(ItemPostfix)) { priority = 0 });
            _itemHooked = true;
            return null;
        }

        /// <summary>
        /// Checks the tip most recently returned by ForItem first, then each live card's Shows tip.
        /// Any other tip gives null.
        /// </summary>
        internal static ItemDrop.ItemData ItemOf(Tip tip)
        {
            if (ReferenceEquals(tip, null))
            {
                return null;
            }

            if (ReferenceEquals(tip, _itemTip))
            {
                return _item;
            }

            for (int n = 0; n < Live.Count; n++)
            {
                if (ReferenceEquals(Live[n].Shows, tip))
                {
                    return Live[n].Item;
                }
            }

            return null;
        }

        internal static string AfterTick(Harmony harmony, int order, Action step)
        {
            string fault = Hook(harmony, ref _tickHooked, "Tick", new[] { typeof(bool) }, nameof(TickPostfix), false);
            return fault != null
                ? fault
                : Insert(TickSteps, order, step);
        }

        internal static string AfterBuild(Harmony harmony, int order, Action<Tip> step)
        {
            string fault = Hook(harmony, ref _buildHooked, "Build", new[] { typeof(Tip) }, nameof(BuildPostfix), false);
            return fault != null
                ? fault
                : Insert(BuildSteps, order, step);
        }

        internal static string BeforeTick(Harmony harmony, Func<bool> step)
        {
            string fault = Hook(harmony, ref _beforeHooked, "Tick", new[] { typeof(bool) }, nameof(TickPrefix), true);
            if (fault != null)
            {
                return fault;
            }

            BeforeSteps.Add(step);
            return null;
        }

        internal static string AttachTarget(Harmony harmony, Func<Transform, Transform> step)
        {
            string fault = Hook(harmony, ref _attachHooked, "Attach", new[] { typeof(Transform) }, nameof(AttachPrefix), true);
            if (fault != null)
            {
                return fault;
            }

            AttachSteps.Add(step);
            return null;
        }

        /// <summary>
        /// The ref flag makes each hook patch its target only once. Tick has separate flags for its
        /// prefix and postfix, so both can be applied.
        /// </summary>
        static string Hook(Harmony harmony, ref bool done, string method, Type[] pars, string step, bool prefix)
        {
            if (!done)
            {
                Reflect.Begin();
                MethodInfo target = Reflect.Method(typeof(Tooltip), method, pars, true);
                if (Reflect.Missing != null)
                {
                    return Reflect.Missing;
                }

                HarmonyMethod run = new HarmonyMethod(typeof(TooltipHost), step);
                if (prefix)
                {
                    harmony.Patch(target, prefix: run);
                }
                else
                {
                    harmony.Patch(target, postfix: run);
                }

                done = true;
            }

            return null;
        }

        /// <summary>
        /// Places the step before the first step with a higher order, so equal orders run in the
        /// order they were added. Example: with orders [0,1,1], a new 1 goes to index 3 and a new 0
        /// goes to index 1.
        /// </summary>
        static string Insert<T>(List<Step<T>> steps, int order, T run)
        {
            Step<T> step = new Step<T> { Order = order, Run = run };
            int at = steps.FindIndex(s => s.Order > order);
            if (at < 0)
            {
                steps.Add(step);
            }
            else
            {
                steps.Insert(at, step);
            }

            return null;
        }

        /// <summary>
        /// Records the created tip and its item for ItemOf before running the item steps in order.
        /// </summary>
        static void ItemPostfix(Tip __result, ItemDrop.ItemData __0)
        {
            _itemTip = __result;
            _item = __0;
            for (int n = 0; n < ItemSteps.Count; n++)
            {
                ItemSteps[n].Run(__result, __0);
            }
        }

        static void TickPrefix(ref bool __0)
        {
            // Every step runs; none is skipped. If any returns true, the argument becomes true,
            // and a false result never sets it back.
            for (int n = 0; n < BeforeSteps.Count; n++)
            {
                if (BeforeSteps[n]())
                {
                    __0 = true;
                }
            }
        }

        /// <summary>
        /// The first step that returns a transform replaces the argument, and later steps are
        /// skipped.
        /// </summary>
        static void AttachPrefix(ref Transform __0)
        {
            for (int n = 0; n < AttachSteps.Count; n++)
            {
                Transform target;
                try
                {
                    target = AttachSteps[n](__0);
                }
                catch (Exception e)
                {
                    string owner = AttachSteps[n].Method.DeclaringType?.FullName;
                    // A step that throws is removed for good. Stepping n back keeps the step that
                    // moves into its slot from being skipped.
                    AttachSteps.RemoveAt(n);
                    n--;
                    Plugin.Log.LogError("tooltip attach step of " + owner + " turned off: " + e);
                    continue;
                }

                if (target != null)
                {
                    __0 = target;
                    return;
                }
            }
        }

        static void TickPostfix()
        {
            for (int n = 0; n < TickSteps.Count; n++)
            {
                TickSteps[n].Run();
            }
        }

        static void BuildPostfix(Tip __0)
        {
            // Guards against re-entry: if a step calls Build again, that inner call's postfix does
            // not rerun the steps. The finally clears the flag even when a step throws.
            if (_building)
            {
                return;
            }

            _building = true;
            try
            {
                for (int n = 0; n < BuildSteps.Count; n++)
                {
                    BuildSteps[n].Run(__0);
                }
            }
            finally
            {
                _building = false;
            }
        }

        static readonly List<Card> Live = new List<Card>();
        static readonly List<Step<Action<Tip, ItemDrop.ItemData>>> ItemSteps = new List<Step<Action<Tip, ItemDrop.ItemData>>>();
        static readonly List<Step<Action>> TickSteps = new List<Step<Action>>();
        static readonly List<Func<bool>> BeforeSteps = new List<Func<bool>>();
        static readonly List<Func<Transform, Transform>> AttachSteps = new List<Func<Transform, Transform>>();
        static readonly List<Step<Action<Tip>>> BuildSteps = new List<Step<Action<Tip>>>();

        /// <summary>
        /// Order keys passed to Insert. Lower values run first, and each key only ranks against
        /// steps in the same list.
        /// </summary>
        internal const int RowsStep = 0;
        internal const int CompareKeyStep = 1;
        internal const int ComparePanelStep = 0;
        internal const int LinksStep = 1;
        internal const int FitStep = 0;
        internal const int LinksBuildStep = 1;
        internal const int GlowStep = 2;

        sealed class State
        {
            public readonly object[] Vars = new object[_vars.Length];
            public readonly Array[] Lists = new Array[_lists.Length];
            public readonly int[] Counts = new int[_lists.Length];
        }

        struct Step<T>
        {
            public int Order;
            public T Run;
        }

        /// <summary>
        /// A card joins Live when constructed, leaves it only through Drop and joins it again when
        /// a later Use sets it up, which is how ItemOf finds its item.
        /// </summary>
        internal sealed class Card
        {
            internal Tip Shows { get; } = new Tip();
            internal float Scale { get; private set; } = 1f;
            internal RectTransform Root { get; private set; }
            internal RectTransform Panel { get; private set; }
            internal ItemDrop.ItemData Item { get; private set; }

            readonly string _name;
            readonly State _state = new State();
            bool _built;

            internal Card(string name)
            {
                _name = name;
                TooltipHost.Live.Add(this);
            }

            /// <summary>
            /// Builds a fresh item tip with Inside set, then copies it into the card's own Shows
            /// tip, so the same Tip instance is reused for every item. The footer and VneiKey are
            /// cleared after the copy, and the given version is stamped.
            /// </summary>
            internal Tip Copy(ItemDrop.ItemData item, int version)
            {
                bool was = TooltipHost.Inside;
                TooltipHost.Inside = true;
                try
                {
                    TooltipHost.Copy(Tips.ForItem(item, 4, false, 0), Shows);
                }
                finally
                {
                    TooltipHost.Inside = was;
                }

                Item = item;
                Shows.Footer.Clear();
                Shows.VneiKey = null;
                Shows.Version = version;
                return Shows;
            }

            /// <summary>
            /// Order matters: the main tooltip's statics are saved first, then the card's own
            /// statics are created or restored, then body runs, then the card's statics are saved.
            /// The finally always restores the main values once they were saved. If ScaleUnder or
            /// the first Capture throws, main stays null and nothing is applied.
            /// </summary>
            internal void Use(Transform parent, Action body)
            {
                bool was = TooltipHost.Inside;
                TooltipHost.Inside = true;
                State main = null;
                try
                {
                    float scale = TooltipHost.ScaleUnder(parent);
                    Scale = scale;
                    main = TooltipHost.Capture(_main);

                    // The tooltip is set up again on first use, or when the saved root has been
                    // destroyed.
                    if (!_built || !Root)
                    {
                        // Clearing _root before Init keeps the main tooltip's root from staying in
                        // place. The main value is saved in _main and comes back in the finally.
                        _root() = null;
                        TooltipHost._init(parent, scale);
                        _root().name = _name;
                        // A dropped card joins Live again, so ItemOf finds its item once more.
                        if (!TooltipHost.Live.Contains(this)) TooltipHost.Live.Add(this);
                    }
                    else
                    {
                        TooltipHost.Apply(_state);
                    }

                    Root = _root();
                    Panel = (RectTransform)_panel.GetValue(null);

                    // After a move, _canvas points at the new parent and _lastSize is zeroed. Both
                    // then go into the card's captured state.
                    if (Root.parent != parent)
                    {
                        Root.SetParent(parent, false);
                        _canvas.SetValue(null, parent);
                        _lastSize.SetValue(null, Vector2.zero);
                    }

                    body();
                    TooltipHost.Capture(_state);
                    // Set only after body returns, so a card whose body threw is set up from
                    // scratch on its next use.
                    _built = true;
                }
                finally
                {
                    if (main != null)
                    {
                        TooltipHost.Apply(main);
                    }

                    TooltipHost.Inside = was;
                }
            }

            /// <summary>
            /// Destroys the root object, forgets the card's state, and removes the card from Live
            /// so ItemOf no longer matches its tip. A later Use sets the card up again and puts it
            /// back in Live.
            /// </summary>
            internal void Drop()
            {
                if (Root)
                {
                    UnityEngine.Object.Destroy(Root.gameObject);
                }

                Root = null;
                Panel = null;
                _built = false;
                TooltipHost.Live.Remove(this);
            }
        }
    }
}

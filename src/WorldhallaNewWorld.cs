/*
 * Replaces Worldhalla's New World dialog with one drawn by this code, by installing a Harmony
 * prefix on the host dialog's Tick method. Patch finds the WorldDialog type, its Tick and three
 * private fields through reflection, and returns a message if any of them is absent. On each Tick,
 * the prefix builds a View the first time it meets a new dialog instance, ticks it, and writes the
 * View's Shows into the host's _want field. View and Form copy Worldhalla's widgets into their own
 * controls every frame and pass every click and key back to the originals. Once _broken is set,
 * the host's own Tick runs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using UiKit = LanlaNia.Components.Ui;

namespace LanlaNia.PovSkills
{
    // Worldhalla's New World step. The host's dialog is hidden and ours is
    // drawn in its place: every widget Worldhalla left behind (fields,
    // pickers, settings, preview, spinner) is driven by its own one, and only
    // what a player acts on is drawn by us. Cancel, back and start still
    // travel through the host's buttons.
    internal static class WorldhallaNewWorld
    {
        /// <summary>
        /// Reflected fields of the host dialog, filled by Patch: the one read as the FejdStartup,
        /// the one read as its Dialog, and the bool that TickPrefix keeps equal to View.Shows.
        /// </summary>
        private static FieldInfo _startup;
        private static FieldInfo _dialog;
        private static FieldInfo _want;
        /// <summary>
        /// The host dialog instance that _view was built for. When Tick arrives on a different
        /// instance, the view is built again from that instance's fields.
        /// </summary>
        private static object _owner;
        private static View _view;
        /// <summary>
        /// Once set, TickPrefix hands every later call straight to the original Tick.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// Returns null on success, or the text from Reflect.Missing naming the first lookup that
        /// failed. Reflect.Missing is checked after the type lookup and again after the member
        /// lookups, so members are never looked up on a type that was not found.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            Type dialog = Reflect.Inner(typeof(MenuDialogs), "WorldDialog", true);
            if (Reflect.Missing != null) { return Reflect.Missing; }
            MethodInfo tick = Reflect.Method(dialog, "Tick", new[] { typeof(bool) }, true);
            _startup = Reflect.Info(dialog, "_f", true);
            _dialog = Reflect.Info(dialog, "_dlg", true);
            _want = Reflect.Info(dialog, "_want", true);
            if (Reflect.Missing != null) { return Reflect.Missing; }
            // The prefix assigns __result as a bool, so a Tick with any other return type is
            // refused rather than patched.
            if (tick.ReturnType != typeof(bool))
            {
                return "TalmeVik LanlaNia.Inv.MenuDialogs.WorldDialog.Tick (returns no bool)";
            }
            // Harmony finds the private static TickPrefix by this name and binds __instance, drive
            // and __result by their parameter names.
            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(WorldhallaNewWorld), "TickPrefix"));
            return null;
        }

        /// <summary>
        /// Harmony prefix. Returning false skips the original Tick and uses __result, and returning
        /// true lets the original run. __result is true only on the tick when View.Tick reports
        /// that the step has just appeared.
        /// </summary>
        private static bool TickPrefix(object __instance, bool drive, ref bool __result)
        {
            if (_broken) { return true; }
            // ours stays false when no view could be built or the body threw, and then the
            // original Tick runs.
            bool ours = false;
            bool opened = false;
            Plugin.Guard(ref _broken, "Worldhalla New World dialog", delegate
            {
                if (_owner != __instance)
                {
                    _owner = __instance;
                    _view = null;
                    FejdStartup startup = _startup.GetValue(__instance) as FejdStartup;
                    Dialog host = _dialog.GetValue(__instance) as Dialog;
                    // Unity's bool conversion treats destroyed objects as missing, so a menu that
                    // has been torn down yields no panel and no view.
                    Transform panel = startup && startup.m_createWorldPanel
                        ? startup.m_createWorldPanel.transform.Find("WorldhallaPanel") : null;
                    // The view's dialogs are parented beside the host dialog's root. Without
                    // Worldhalla's panel or a host Dialog, _view stays null and this instance
                    // keeps its original Tick.
                    _view = panel && host != null ? new View(startup, panel, host.Root.parent) : null;
                }
                if (_view == null) { return; }
                opened = _view.Tick(drive);
                // _want is written only when it differs from Shows, which avoids a reflective set
                // on every frame.
                if ((bool)_want.GetValue(__instance) != _view.Shows)
                {
                    _want.SetValue(__instance, _view.Shows);
                }
                ours = true;
            }, delegate
            {
                if (_view != null) { _view.Off(); }
            });
            // Both a failure on this call and a view that could not be built leave the host's Tick
            // in charge.
            if (!ours || _broken) { return true; }
            __result = opened;
            return false;
        }

        // ---- worldhalla content, read and driven one-way ------------------

        private static string Txt(Component c)
        {
            // Takes the first TMP_Text under the component, including inactive ones, and trims
            // zero-width spaces and plain spaces from both ends. A missing component or text gives
            // "".
            TMP_Text t = c ? c.GetComponentInChildren<TMP_Text>(true) : null;
            return !t ? "" : t.text.Trim('\u200B', ' ');
        }

        /// <summary>
        /// Finds a child by path and the first T on it or below it. A missing piece throws, which
        /// ends the construction of View or Form and reaches the Plugin.Guard call in TickPrefix.
        /// </summary>
        private static T Need<T>(Transform root, string path) where T : Component
        {
            Transform t = root.Find(path);
            T c = t ? t.GetComponentInChildren<T>(true) : null;
            if (!c) { throw new MissingMemberException("Worldhalla's " + root.name + "/" + path + " (" + typeof(T).Name + ") is not there"); }
            return c;
        }

        private static void Set(TMP_Text t, string s)
        {
            // Text is reassigned only when it changes, so the per-frame syncs do not reset
            // unchanged labels.
            if (t.text != s) { t.text = s; }
        }

        /// <summary>
        /// A single-line heading 18 high and w wide at x 28. Its vertical place is set later
        /// through At.
        /// </summary>
        private static TextMeshProUGUI Head(RectTransform parent, string name, float w)
        {
            TextMeshProUGUI t = UiKit.Text(UiKit.TL(parent, name, 28f, 0f, w, 18f), TextStyle.SemiBold(13f, Palette.Ash, 3f), TextAlignmentOptions.Left);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            return t;
        }

        private static void At(Component c, float x, float y)
        {
            // y is given as a distance down from the top and negated, because anchoredPosition
            // counts upward.
            c.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, -y);
        }

        private static bool Enter()
        {
            // Both the main Return key and the keypad Enter count.
            return ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter);
        }

        private static void Press(Button b)
        {
            // Only a live, interactable button is clicked. A mirrored control therefore cannot
            // fire a host action that the host's own button currently refuses, and a null or
            // destroyed button does nothing.
            if (b && b.interactable) { b.onClick.Invoke(); }
        }

        // A word-wrapped, lit panel of prose.
        private sealed class Card
        {
            public readonly RectTransform Root;
            public readonly TextMeshProUGUI Text;
            /// <summary>
            /// The card's width. Fit measures the text against it, less 14 of padding on each side.
            /// </summary>
            private readonly float _w;

            public Card(RectTransform parent, string name, float w)
            {
                _w = w;
                Root = UiKit.TL(parent, name, 28f, 0f, w, 38f);
                UiKit.Img(Root, null, Palette.Rgba(0, 0, 0, 0.28f));
                Text = UiKit.Text(UiKit.Stretch(Root, "t", 0f), TextStyle.Medium(14f, Palette.Linen), TextAlignmentOptions.TopLeft);
                Text.rectTransform.offsetMin = new Vector2(14f, 8f);
                Text.rectTransform.offsetMax = new Vector2(-14f, -8f);
                Text.textWrappingMode = TextWrappingModes.Normal;
                Text.richText = false;
            }

            /// <summary>
            /// Height is the text measured at _w - 28, rounded up, plus 18, and never less than 38.
            /// For example, text measuring 40.3 high gives 41 + 18 = 59, and the root is resized to
            /// that.
            /// </summary>
            public float Fit()
            {
                float h = Mathf.Max(38f, Mathf.Ceil(UiKit.Measure(Text, Text.text, _w - 28f, 0f).y) + 18f);
                Root.sizeDelta = new Vector2(_w, h);
                return h;
            }
        }

        // A dropdown's options as rows that show every choice at once.
        private sealed class Picker
        {
            /// <summary>
            /// Row i sits at i * 40. Height for n rows is n * 40 - 4, so 3 options give 116 and
            /// none give 0.
            /// </summary>
            private const float RowH = 36f;
            private const float Gap = 4f;
            public readonly RectTransform Root;
            private readonly float _w;
            private readonly Action<int> _pick;
            /// <summary>
            /// Rows are only ever added. Rows beyond the current option count are hidden and reused
            /// when the list grows again.
            /// </summary>
            private readonly List<Row> _rows = new List<Row>(4);
            /// <summary>
            /// The option texts joined by newlines, used to spot a changed option list.
            /// </summary>
            private string _key;
            private int _count;

            public float Height { get { return _count == 0 ? 0f : _count * (RowH + Gap) - Gap; } }

            public Picker(RectTransform parent, string name, float w, Action<int> pick)
            {
                _w = w;
                _pick = pick;
                Root = UiKit.TL(parent, name, 28f, 0f, w, 0f);
            }

            /// <summary>
            /// Returns true only when the option texts differ from the last call, which tells the
            /// caller to lay out again. The same list returns false and leaves the rows untouched,
            /// while a new list grows the row pool as needed and rewrites the visible labels.
            /// </summary>
            public bool Fill(List<TMP_Dropdown.OptionData> options)
            {
                StringBuilder key = new StringBuilder(64);
                foreach (TMP_Dropdown.OptionData option in options) { key.Append(option.text).Append('\n'); }
                string k = key.ToString();
                if (k == _key) { return false; }
                _key = k;
                _count = options.Count;
                while (_rows.Count < _count) { _rows.Add(Make(_rows.Count)); }
                for (int i = 0; i < _rows.Count; i++)
                {
                    _rows[i].Root.gameObject.SetActive(i < _count);
                    if (i < _count) { _rows[i].Text.text = options[i].text; }
                }
                return true;
            }

            /// <summary>
            /// i is captured per row, so each click reports that row's own index to _pick. The
            /// clear image makes the whole row a raycast target for the pointer handlers.
            /// </summary>
            private Row Make(int i)
            {
                Row r = new Row();
                r.Root = UiKit.TL(Root, "o" + i, 0f, i * (RowH + Gap), _w, RowH);
                r.Bg = UiKit.Skinned(r.Root, Skin.Sliced(36, Styles.Tb, Styles.TbHover.Pad), Styles.TbHover.Pad, true);
                UiKit.Img(r.Root, null, Palette.Clear).raycastTarget = true;
                r.Text = UiKit.Text(UiKit.Stretch(r.Root, "t", 0f), TextStyle.Medium(15f, Palette.Parchment), TextAlignmentOptions.Left);
                r.Text.rectTransform.offsetMin = new Vector2(14f, 0f);
                r.Text.rectTransform.offsetMax = new Vector2(-14f, 0f);
                UiKit.OneLine(r.Text);
                UIInputHandler ih = r.Root.gameObject.AddComponent<UIInputHandler>();
                ih.m_onPointerEnter = delegate { r.Hover = true; };
                ih.m_onPointerExit = delegate { r.Hover = false; };
                // The pick callback only sets the dropdown's value. The highlight follows on the
                // next Paint, which reads that value back.
                ih.m_onLeftClick = delegate { Click.Play(); _pick(i); };
                return r;
            }

            /// <summary>
            /// look 2 marks the selected row, 1 a hovered row and 0 the rest, and selection wins
            /// over hover. Only rows whose look changed are restyled. An index outside the rows,
            /// such as -1, selects none.
            /// </summary>
            public void Paint(int on)
            {
                for (int i = 0; i < _count; i++)
                {
                    Row r = _rows[i];
                    int look = i == on ? 2 : r.Hover ? 1 : 0;
                    if (look == r.Look) { continue; }
                    r.Look = look;
                    r.Bg.sprite = Skin.Sliced(36, look == 0 ? Styles.Tb : Styles.TbHover, Styles.TbHover.Pad);
                    r.Text.color = look == 2 ? Palette.Gold : look == 1 ? Palette.Linen : Palette.Parchment;
                }
            }

            private sealed class Row
            {
                public RectTransform Root;
                public Image Bg;
                public TextMeshProUGUI Text;
                public bool Hover;
                /// <summary>
                /// -1 matches no look, so the first Paint styles every row.
                /// </summary>
                public int Look = -1;
            }
        }

        // Worldhalla's own settings dialog, drawn in ours: the rows it built are
        // walked, never its stock widgets.
        private sealed class Form
        {
            /// <summary>
            /// Width of the settings dialog. A dropdown with more than MaxRows options is shown
            /// inside a scroll box.
            /// </summary>
            private const float W = 560f;
            private const int MaxRows = 8;
            private readonly Transform _src;
            private readonly Transform _rows;
            private readonly TMP_Text _title;
            private readonly TMP_Text _error;
            private readonly Button _ok;
            private readonly Button _cancel;
            private readonly Dialog _dlg;
            private readonly GoldButton _accept;
            private readonly TextMeshProUGUI _warn;
            /// <summary>
            /// One action per drawn row or scroll box, run on every Tick. The list is rebuilt
            /// together with _body.
            /// </summary>
            private readonly List<Action> _sync = new List<Action>(MaxRows);
            private RectTransform _body;
            /// <summary>
            /// Row count and first row's instance ID from the last Build. _okLabel and _titleText
            /// hold the last copied labels.
            /// </summary>
            private string _key;
            private string _okLabel;
            private string _titleText;

            /// <summary>
            /// Follows Worldhalla's own settings panel: our form shows only while that panel is
            /// active.
            /// </summary>
            public bool Open { get { return _src.gameObject.activeSelf; } }

            public Form(Transform src, Transform host)
            {
                _src = src;
                // Any missing part throws from Need before the dialog is made.
                _rows = Need<Transform>(src, "Frame/Rows");
                _title = Need<TMP_Text>(src, "Frame/topic");
                _error = Need<TMP_Text>(src, "Frame/error");
                _ok = Need<Button>(src, "Frame/Ok");
                _cancel = Need<Button>(src, "Frame/Cancel");
                // Closing our dialog presses Worldhalla's Cancel and our accept button presses its
                // Ok, so the settings change only through Worldhalla's own handlers. The height of
                // 300 is replaced by Build.
                _dlg = new Dialog(host, "whSettings", W, 300f, delegate { Press(_cancel); }, separate: false, fill: true);
                _dlg.PadManual = true;
                _accept = new GoldButton(_dlg.Panel, "ok", 160f, delegate { Press(_ok); });
                _warn = UiKit.Text(UiKit.TL(_dlg.Panel, "error", 28f, 0f, _dlg.InnerW, 36f), TextStyle.Medium(13f, Palette.Blood), TextAlignmentOptions.Top);
                _warn.textWrappingMode = TextWrappingModes.Normal;
            }

            public void Off()
            {
                _dlg.Show(false);
                _dlg.Root.gameObject.SetActive(false);
            }

            public void Accept() { Press(_ok); }
            public void Cancel() { Press(_cancel); }

            /// <summary>
            /// The dialog is shown or hidden first and ticked either way. Rows, labels and state
            /// are copied only while it is shown.
            /// </summary>
            public void Tick(bool show)
            {
                _dlg.Show(show);
                _dlg.Tick();
                if (!show) { return; }
                // Worldhalla replacing its rows changes either the count or the first row's
                // instance, and so causes a rebuild. For example, 5 rows headed by instance 1234
                // give "5:1234", and no rows give "0:0".
                string layout = _rows.childCount + ":" + (_rows.childCount > 0 ? _rows.GetChild(0).GetInstanceID() : 0);
                if (layout != _key)
                {
                    _key = layout;
                    Build();
                }
                string t = Txt(_title);
                string ok = Txt(_ok);
                if (t != _titleText || ok != _okLabel)
                {
                    _titleText = t;
                    _okLabel = ok;
                    _dlg.SetTitle(t, Txt(_cancel));
                    _accept.SetLabel(ok);
                    // The accept button is the label's width plus 72, but never less than 140, and
                    // the footer is laid out again around it.
                    _accept.SetWidth(Mathf.Max(140f, UiKit.Measure(_accept.Text, ok).x + 72f));
                    _dlg.LayoutFooter(_accept, 16f);
                }
                for (int i = 0; i < _sync.Count; i++) { _sync[i](); }
                Set(_warn, _error.text);
                // Our accept button is enabled exactly when Worldhalla's Ok is interactable.
                _accept.SetEnabled(_ok.interactable);
            }

            /// <summary>
            /// Destroys the previous body, with every row widget in it, and draws the rows again
            /// from the top of the content. y grows by each row's height. A row is tested for a
            /// dropdown, then an input field, then plain text, and a row with none of these is
            /// skipped.
            /// </summary>
            private void Build()
            {
                _sync.Clear();
                if (_body) { UnityEngine.Object.Destroy(_body.gameObject); }
                _body = UiKit.TL(_dlg.Panel, "body", 0f, 0f, W, 0f);
                float y = _dlg.ContentTop;
                float inner = _dlg.InnerW;
                for (int i = 0; i < _rows.childCount; i++)
                {
                    Transform row = _rows.GetChild(i);
                    TMP_Dropdown drop = row.GetComponent<TMP_Dropdown>();
                    TMP_InputField field = row.GetComponent<TMP_InputField>();
                    TMP_Text head = row.GetComponent<TMP_Text>();
                    if (drop)
                    {
                        // A long list scrolls inside its own panel rather than
                        // running off the dialog's bottom.
                        bool scroll = drop.options.Count > MaxRows;
                        // Inside a scroll box the picker is 11 narrower than the dialog's inner
                        // width.
                        float col = scroll ? inner - 11f : inner;
                        ScrollBox box = scroll ? new ScrollBox(_body, "list" + i, col, 316f, 96f) : null;
                        // Setting value on a TMP_Dropdown raises its onValueChanged when the value
                        // differs, so Worldhalla reacts as if its own list had been used.
                        Picker picker = new Picker(scroll ? box.Content : _body, "pick" + i, col, delegate(int n) { drop.value = n; });
                        picker.Fill(drop.options);
                        if (scroll)
                        {
                            box.Place(28f, y, col, 316f, 8f);
                            At(picker.Root, 0f, 0f);
                            box.SetContentHeight(picker.Height);
                            // The chosen row spans value * 40 to value * 40 + 36, so choice 10
                            // asks the box to show 400 to 436.
                            box.Reveal(drop.value * 40f, drop.value * 40f + 36f, 8f);
                            _sync.Add(delegate { box.Tick(_dlg.Panel); });
                        }
                        else { At(picker.Root, 28f, y); }
                        // A scrolling list takes at most the box's 316 height. For example, 12
                        // options give a picker 476 high, but y advances by 316 + 16.
                        y += Mathf.Min(picker.Height, 316f) + 16f;
                        _sync.Add(delegate { picker.Paint(drop.value); });
                    }
                    else if (field)
                    {
                        SearchBox box = new SearchBox(_body, "text" + i, inner, null);
                        // busy is raised while the sync writes into the box, so any Changed raised
                        // by that write is not sent back to the field.
                        bool busy = false;
                        box.SetText(field.text);
                        box.Changed += delegate(string v)
                        {
                            // A destroyed field is never written.
                            if (busy || !field) { return; }
                            if (field.text != v) { field.text = v ?? ""; }
                        };
                        At(box.Root, 28f, y);
                        y += 48f;
                        _sync.Add(delegate
                        {
                            box.Tick(true);
                            // While the box has focus, the field is not copied back into it, so
                            // typing is not overwritten.
                            if (box.Focused || box.Text == field.text) { return; }
                            busy = true;
                            box.SetText(field.text);
                            busy = false;
                        });
                    }
                    else if (head)
                    {
                        // A heading row, drawn as ours.
                        TextMeshProUGUI t = Head(_body, "head" + i, inner);
                        t.text = head.text.ToUpperInvariant();
                        At(t, 28f, y);
                        y += 24f;
                    }
                }
                At(_warn, 28f, y);
                // The height is the rows' bottom plus 36 for the error line and 18 + 50 + 28 below
                // it. For example, rows ending at 300 give 432.
                _dlg.SetSize(W, y + 36f + 18f + 50f + 28f);
            }
        }

        // The New World step itself: every worldhalla widget is still driven by
        // its own one (and the host's GameObjects still say which step is shown),
        // while the controls and their art are ours.
        private sealed class View
        {
            /// <summary>
            /// The left column runs from 28 to 484 and the preview from 512 to 912, which leaves 28
            /// on each side of a 940 dialog.
            /// </summary>
            private const float W = 940f;
            private const float Prev = 400f;
            private const float ColGap = 28f;
            private const float LeftW = 456f;

            public bool Shows { get; private set; }

            private readonly FejdStartup _f;
            private readonly Transform _wh;
            private readonly Transform _details;
            private readonly Transform _home;
            /// <summary>
            /// Where the preview details panel lived before the constructor moved it, so that Off
            /// can put it back in the same place.
            /// </summary>
            private readonly int _homeAt;
            private readonly TMP_Dropdown _drop;
            private readonly TMP_Text _descSrc;
            private readonly TMP_Text _sumSrc;
            private readonly TMP_Text _tipSrc;
            private readonly TMP_Text _prevLabelSrc;
            private readonly TMP_Text _percentSrc;
            private readonly Button _editBtn;
            private readonly Button _prevBtn;
            private readonly Button _hideBtn;
            private readonly Button _zoomBtn;
            private readonly RawImage _prevSrc;
            private readonly Transform _spinSrc;
            private readonly Transform _progSrc;
            private readonly Image _fillSrc;
            private readonly Dialog _dlg;
            private readonly Form _form;
            private readonly TextMeshProUGUI _lName;
            private readonly TextMeshProUGUI _lSeed;
            private readonly TextMeshProUGUI _lGen;
            private readonly TextMeshProUGUI _lSet;
            private readonly TextMeshProUGUI _tip;
            private readonly TextMeshProUGUI _prevLabel;
            private readonly TextMeshProUGUI _percent;
            private readonly SearchBox _name;
            private readonly SearchBox _seed;
            private readonly Tb _dice;
            private readonly Tb _edit;
            private readonly Tb _hide;
            private readonly Tb _zoom;
            private readonly CanvasGroup _hideDim;
            private readonly CanvasGroup _zoomDim;
            private readonly Picker _gen;
            private readonly Card _desc;
            private readonly Card _sum;
            private readonly RawImage _map;
            private readonly RawImage _spin;
            private readonly RectTransform _prog;
            private readonly Image _fill;
            private readonly GoldButton _done;
            /// <summary>
            /// _busy suppresses sending box text back to the host while Mirror writes into a box.
            /// _skinned holds whether the details panel was active last tick.
            /// </summary>
            private bool _busy;
            private bool _settings;
            private bool _skinned;
            private string _title;
            private string _close;
            private string _doneLabel;
            /// <summary>
            /// Settings visibility, edit width and both card texts from the last Layout, joined
            /// into one string.
            /// </summary>
            private string _layout;

            /// <summary>
            /// wh's parent also holds Worldhalla's settings panel and preview details, which are
            /// found through it. Any Need failure before the final reparenting leaves the host's
            /// hierarchy where it was.
            /// </summary>
            public View(FejdStartup f, Transform wh, Transform host)
            {
                _f = f;
                _wh = wh;
                Transform split = wh.parent;

                // The host's widgets, each one a control we mirror.
                _drop = Need<TMP_Dropdown>(wh, "GeneratorDropdown");
                _descSrc = Need<TMP_Text>(wh, "GeneratorDescription");
                _sumSrc = Need<TMP_Text>(wh, "GeneratorSettingsSummary");
                _editBtn = Need<Button>(wh, "generatorSettingsEdit");
                _prevSrc = Need<RawImage>(wh, "Preview");
                _prevBtn = Need<Button>(wh, "Preview");
                _prevLabelSrc = Need<TMP_Text>(wh, "Preview/Label");
                _spinSrc = Need<Transform>(wh, "Preview/Spinner");
                _progSrc = Need<Transform>(wh, "Preview/Progress");
                _fillSrc = Need<Image>(wh, "Preview/Progress/Fill");
                _percentSrc = Need<TMP_Text>(wh, "Preview/Progress/Percent");
                _hideBtn = Need<Button>(wh, "HidePreview");
                _zoomBtn = Need<Button>(wh, "PreviewDetails");
                _details = Need<Transform>(split, "WorldhallaPreviewDetails");
                // The last child whose name starts with "name_tip" is used. With none, _tipSrc
                // stays null and the tip shows empty.
                foreach (Transform c in wh)
                {
                    if (c.name.StartsWith("name_tip", StringComparison.Ordinal)) { _tipSrc = c.GetComponent<TMP_Text>(); }
                }

                // The dialog's close action is Cancel, which goes back through the host.
                _dlg = new Dialog(host, "whNewWorld", W, 620f, Cancel, separate: false, fill: true);
                _dlg.PadManual = true;
                try
                {
                    RectTransform p = _dlg.Panel;
                    _lName = Head(p, "ln", LeftW);
                    _name = Box(p, "name", LeftW, f.m_newWorldName);
                    _tip = UiKit.Text(UiKit.TL(p, "tip", 30f, 0f, LeftW, 18f), TextStyle.Medium(13f, Palette.Blood), TextAlignmentOptions.Left);

                    _lSeed = Head(p, "ls", LeftW);
                    // The seed box is 410 wide, which leaves room for the dice keycap placed at
                    // LeftW - 36.
                    _seed = Box(p, "seed", 410f, f.m_newWorldSeed);
                    _dice = new Tb(p, "dice", "reset", NewSeed);
                    Glyph(_dice, Phosphor.Get("dice-five"));

                    _lGen = Head(p, "lg", LeftW);
                    _gen = new Picker(p, "gen", LeftW, delegate(int i) { _drop.value = i; });
                    _desc = new Card(p, "desc", LeftW);

                    _lSet = Head(p, "lset", LeftW);
                    _edit = new Tb(p, "edit", "gear", delegate { Press(_editBtn); });
                    _sum = new Card(p, "sum", LeftW);

                    // The preview stands alone at the right.
                    float x = 512f;
                    float y = _dlg.ContentTop;
                    RectTransform pv = UiKit.TL(p, "preview", x, y, Prev, Prev);
                    _map = Raw(UiKit.Stretch(pv, "map", 0f), _prevSrc.texture);
                    Transform ringSrc = wh.Find("Preview/Ring");
                    // The ring is optional. Raw disables the image when there is no texture.
                    Raw(UiKit.Stretch(pv, "ring", 0f), ringSrc ? ringSrc.GetComponent<RawImage>().texture : null);
                    _spin = Raw(UiKit.Center(pv, "spin", 0f, 32f, 32f, 32f), _spinSrc.GetComponent<RawImage>().texture);
                    _prog = UiKit.Center(pv, "prog", 0f, 48f, 48f, 48f);
                    Transform trackSrc = _progSrc.Find("Track");
                    Raw(UiKit.Stretch(_prog, "track", 0f), trackSrc ? trackSrc.GetComponent<RawImage>().texture : null);
                    // Sprite and fill settings are copied once, so the fillAmount copied each
                    // frame draws the same arc as Worldhalla's.
                    _fill = UiKit.Img(UiKit.Stretch(_prog, "fill", 0f), _fillSrc.sprite, Color.white);
                    _fill.type = Image.Type.Filled;
                    _fill.fillMethod = _fillSrc.fillMethod;
                    _fill.fillOrigin = _fillSrc.fillOrigin;
                    _fill.fillClockwise = _fillSrc.fillClockwise;
                    _percent = UiKit.Text(UiKit.Stretch(_prog, "pct", 0f), TextStyle.Medium(12f, Palette.Parchment), TextAlignmentOptions.Center);
                    _prevLabel = UiKit.Text(UiKit.Stretch(pv, "label", 0f), TextStyle.Medium(16f, Palette.Gold), TextAlignmentOptions.Center);
                    // A click anywhere on our preview presses Worldhalla's preview button. The
                    // images on top do not take raycasts.
                    UiKit.Clicks(pv).m_onLeftClick = delegate { Click.Play(); Press(_prevBtn); };

                    _hide = new Tb(p, "hide", "eyeoff", delegate { Press(_hideBtn); });
                    _hide.SetLabel(null);
                    _hideDim = _hide.Root.gameObject.AddComponent<CanvasGroup>();
                    At(_hide.Root, x, y + Prev + 10f);
                    _zoom = new Tb(p, "zoom", "search", delegate { Press(_zoomBtn); });
                    _zoom.SetLabel(null);
                    _zoomDim = _zoom.Root.gameObject.AddComponent<CanvasGroup>();
                    // Zoom is right-aligned under the preview, 10 below it, across from hide.
                    At(_zoom.Root, x + Prev - _zoom.Width, y + Prev + 10f);

                    _done = new GoldButton(p, "done", 160f, delegate { Press(_f.m_newWorldDone); });

                    // Worldhalla's own settings dialog, drawn in ours.
                    _form = new Form(Need<Transform>(split, "WorldhallaSettings"), host);
                    _home = _details.parent;
                    _homeAt = _details.GetSiblingIndex();
                    // Appended last under host, after both dialogs were created, so the details
                    // panel draws above them.
                    _details.SetParent(host, false);
                }
                catch
                {
                    // Hides the partly built dialog before the exception travels on to
                    // Plugin.Guard.
                    _dlg.Show(false);
                    _dlg.Root.gameObject.SetActive(false);
                    throw;
                }
            }

            /// <summary>
            /// Hides both dialogs and restores the details panel to its original parent and sibling
            /// index.
            /// </summary>
            public void Off()
            {
                _dlg.Show(false);
                _dlg.Root.gameObject.SetActive(false);
                _form.Off();
                _details.SetParent(_home, false);
                _details.SetSiblingIndex(_homeAt);
            }

            /// <summary>
            /// The box mirrors the look of the host field through Mimic and sends every change back
            /// into it.
            /// </summary>
            private SearchBox Box(RectTransform parent, string name, float w, TMP_InputField src)
            {
                SearchBox b = new SearchBox(parent, name, w, null);
                b.Mimic(src);
                // Whatever is typed goes straight to worldhalla's own field.
                b.Changed += delegate(string v)
                {
                    // Text written by Mirror is not echoed back, and a destroyed field is never
                    // written.
                    if (_busy || !src) { return; }
                    if (src.text != (v ?? "")) { src.text = v ?? ""; }
                };
                return b;
            }

            private static RawImage Raw(RectTransform rt, Texture texture)
            {
                RawImage ri = rt.gameObject.AddComponent<RawImage>();
                ri.texture = texture;
                ri.raycastTarget = false;
                // Unity's conversion makes a null texture disable the image rather than draw a
                // blank.
                ri.enabled = texture;
                return ri;
            }

            // A keycap that shows its icon and says nothing.
            private static void Glyph(Tb tb, Sprite sprite)
            {
                // With no "i" child or no sprite, the keycap is left with its label cleared and
                // nothing else changed.
                tb.SetLabel(null);
                RectTransform rt = tb.Root.Find("i") as RectTransform;
                if (!rt || !sprite) { return; }
                rt.GetComponent<Image>().sprite = sprite;
                rt.sizeDelta = new Vector2(20f, 20f);
            }

            private void NewSeed()
            {
                // The seed is written into Worldhalla's own field, and Sync then copies it into
                // ours through Mirror.
                if (_f.m_newWorldSeed) { _f.m_newWorldSeed.text = World.GenerateSeed(); }
            }

            private void Cancel()
            {
                // Going back only happens while the create-world panel is showing, so Esc on a
                // hidden step does nothing.
                if (_f.m_createWorldPanel && _f.m_createWorldPanel.activeInHierarchy) { _f.OnNewWorldBack(); }
            }

            // Pour the host's field into ours. The cursor is left alone while the
            // player is typing.
            private void Mirror(SearchBox box, TMP_InputField src, bool force)
            {
                box.Tick(true);
                if (!src || (!force && box.Focused) || box.Text == src.text) { return; }
                _busy = true;
                box.SetText(src.text);
                _busy = false;
            }

            // True once on the frame this step appears, for the caller to open
            // the preview onto it.
            public bool Tick(bool drive)
            {
                GameObject wp = _f.m_createWorldPanel;
                bool inside = wp && wp.activeInHierarchy;
                bool arrived = false;
                if (inside && drive && !Shows)
                {
                    Shows = arrived = true;
                    Mirror(_name, _f.m_newWorldName, true);
                    Mirror(_seed, _f.m_newWorldSeed, true);
                    _name.Focus();
                }
                if (Shows && (!inside || !drive)) { Shows = false; }

                bool detail = _details.gameObject.activeSelf;
                // SkinMap runs each time the details panel turns from inactive to active. For
                // example, open, close and open again restyles it twice.
                if (detail && !_skinned) { SkinMap(); }
                _skinned = detail;
                _dlg.Show(Shows);
                _dlg.Tick();
                bool form = Shows && _form.Open;
                // The settings form shows only while this step shows and Worldhalla's settings
                // panel is active.
                _form.Tick(form);
                // While hidden, nothing is synced and no key is handled.
                if (!Shows) { return arrived; }
                Sync();

                // Return starts the world, or accepts a change to one; Esc does
                // what each dialog it is in does on its own button.
                if (Enter() && !detail)
                {
                    // Return is ignored while the details panel is open. Otherwise it accepts the
                    // settings form if that is open, or presses Worldhalla's Done.
                    if (form) { _form.Accept(); }
                    else { Press(_f.m_newWorldDone); }
                }
                else if (ZInput.GetKeyDown(KeyCode.Escape))
                {
                    // Esc goes to the innermost layer: the details panel's close button first,
                    // then the form's Cancel, then going back from the step.
                    Transform close = detail ? _details.Find("Frame/Close") : null;
                    if (detail) { Press(close ? close.GetComponent<Button>() : null); }
                    else if (form) { _form.Cancel(); }
                    else { Cancel(); }
                }
                return arrived;
            }

            // The big preview wears the game's own dialog look: its frame, its
            // gold title, and its buttons.
            private void SkinMap()
            {
                // VanillaSkin is applied to the whole details panel first, and then the title and
                // buttons are restyled over it.
                VanillaSkin.Apply(_details);
                VanillaSkin.Fonts(_details);
                Transform topic = _details.Find("Frame/topic");
                TMP_Text title = topic ? topic.GetComponent<TMP_Text>() : null;
                if (title)
                {
                    TextStyle style = TextStyles.DialogTitle;
                    title.font = style.Font;
                    title.fontSharedMaterial = style.Font.material;
                    title.fontSize = style.Size;
                    title.characterSpacing = 6f;
                    title.fontStyle = FontStyles.UpperCase;
                    title.color = Palette.Gold;
                }
                foreach (Button b in _details.GetComponentsInChildren<Button>(true))
                {
                    Component c = b;
                    ButtonTextColor prop = c.GetComponent<ButtonTextColor>();
                    // The ButtonTextColor is destroyed, which stops it from changing the button
                    // text color set to Parchment below.
                    if (prop) { UnityEngine.Object.Destroy(prop); }
                    foreach (TMP_Text t in c.GetComponentsInChildren<TMP_Text>(true)) { t.color = Palette.Parchment; }
                }
            }

            /// <summary>
            /// Per-frame copy of every piece of Worldhalla's step into ours. Each label is written
            /// only when it changes, and a relayout happens only when the generator list or the
            /// layout key changes.
            /// </summary>
            private void Sync()
            {
                string t = Txt(_wh.Find("topic"));
                string c = Txt(_wh.Find("Cancel"));
                if (t != _title || c != _close)
                {
                    // An empty Worldhalla cancel label falls back to Loc.Cancel.
                    _dlg.SetTitle(_title = t, (_close = c).Length > 0 ? c : Loc.Cancel);
                }
                Set(_lName, Txt(_wh.Find("name")).ToUpperInvariant());
                Set(_lSeed, Txt(_wh.Find("seed")).ToUpperInvariant());
                Set(_lGen, Txt(_wh.Find("generator")).ToUpperInvariant());
                Set(_lSet, Txt(_wh.Find("generatorSettings")).ToUpperInvariant());

                TMP_Text ph = _f.m_newWorldName ? _f.m_newWorldName.placeholder as TMP_Text : null;
                _name.SetPlaceholder(ph ? ph.text : "");
                Mirror(_name, _f.m_newWorldName, false);
                Mirror(_seed, _f.m_newWorldSeed, false);

                bool ok = _f.m_newWorldDone && _f.m_newWorldDone.interactable;
                Set(_tip, _tipSrc && _tipSrc.gameObject.activeSelf ? _tipSrc.text : "");
                // The tip reads as a plain note while Done can be pressed and as a warning while
                // it cannot.
                _tip.color = ok ? Palette.Ash : Palette.Blood;

                string label = Txt(_f.m_newWorldDone);
                if (label != _doneLabel)
                {
                    _doneLabel = label;
                    _done.SetLabel(label);
                    // Our Done button is the label's width plus 72, but never less than 140, and
                    // the footer is laid out again around it.
                    _done.SetWidth(Mathf.Max(140f, UiKit.Measure(_done.Text, label).x + 72f));
                    _dlg.LayoutFooter(_done, 16f);
                }
                _done.SetEnabled(ok);

                // Fill reports a changed generator list, which forces Layout, because the picker's
                // height moves everything below it.
                bool rows = _gen.Fill(_drop.options);
                _gen.Paint(_drop.value);
                Set(_desc.Text, _descSrc.text);
                Set(_sum.Text, _sumSrc.text);

                // The settings show only when the generator has any.
                _settings = _editBtn.interactable || _sumSrc.text.Length > 0;
                _edit.SetLabel(Txt(_editBtn));
                _edit.SetEnabled(_editBtn.interactable);
                // The edit width is part of the key, so a new label on the edit button also causes
                // a relayout.
                string layout = _settings + "|" + _edit.Width + "|" + _desc.Text.text + "|" + _sum.Text.text;
                if (rows || layout != _layout)
                {
                    _layout = layout;
                    Layout();
                }

                // The texture reference is copied every frame, so whatever texture Worldhalla's
                // preview holds appears here too.
                _map.texture = _prevSrc.texture;
                Set(_prevLabel, _prevLabelSrc.text);
                bool spinning = _spinSrc.gameObject.activeSelf;
                bool progress = _progSrc.gameObject.activeSelf;
                if (_spin.gameObject.activeSelf != spinning) { _spin.gameObject.SetActive(spinning); }
                // The spinner's rotation is copied each frame, so ours turns in step with
                // Worldhalla's.
                if (spinning) { _spin.rectTransform.localRotation = _spinSrc.localRotation; }
                if (_prog.gameObject.activeSelf != progress) { _prog.gameObject.SetActive(progress); }
                if (progress)
                {
                    _fill.fillAmount = _fillSrc.fillAmount;
                    Set(_percent, _percentSrc.text);
                }
                Dim(_hide, _hideDim, _hideBtn.interactable);
                Dim(_zoom, _zoomDim, _zoomBtn.interactable);
            }

            /// <summary>
            /// A disabled keycap drops to 0.35 alpha. alpha is written only on change.
            /// </summary>
            private static void Dim(Tb tb, CanvasGroup group, bool on)
            {
                tb.SetEnabled(on);
                float a = on ? 1f : 0.35f;
                if (group.alpha != a) { group.alpha = a; }
            }

            // The controls down the left column; the preview keeps its place
            // on the right.
            private void Layout()
            {
                float x = ColGap;
                float y = _dlg.ContentTop;
                At(_lName, x, y);
                y += 24f;
                At(_name.Root, x, y);
                y += 38f;
                At(_tip, x + 2f, y);

                y += ColGap;
                At(_lSeed, x, y);
                y += 24f;
                At(_seed.Root, x, y);
                // The dice keycap sits 2 above the seed box and flush with the column's right
                // edge.
                At(_dice.Root, x + LeftW - 36f, y - 2f);

                y += 48f;
                At(_lGen, x, y);
                y += 24f;
                At(_gen.Root, x, y);
                y += _gen.Height + 10f;
                At(_desc.Root, x, y);
                y += _desc.Fit();

                // No settings, and the row that opens them, when the generator
                // has none worth showing.
                foreach (GameObject g in new[] { _lSet.gameObject, _edit.Root.gameObject, _sum.Root.gameObject })
                {
                    if (g.activeSelf != _settings) { g.SetActive(_settings); }
                }
                if (_settings)
                {
                    y += 16f;
                    At(_lSet, x, y + 9f);
                    At(_edit.Root, x + LeftW - _edit.Width, y);
                    y += 44f;
                    At(_sum.Root, x, y);
                    y += _sum.Fit();
                }

                // The right column ends below the preview, its 10 gap and the 36-high row of hide
                // and zoom.
                float preview = _dlg.ContentTop + Prev + 10f + 36f;
                // The dialog fits whichever column is taller, plus 18 + 50 + 28 for the footer and
                // bottom margin.
                _dlg.SetSize(W, Mathf.Max(y, preview) + 18f + 50f + ColGap);
            }
        }
    }
}

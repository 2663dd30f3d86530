/*
 * Dims gems in the player's bag that fall outside the chosen category band or the typed search,
 * and shows a count of matching gems on each band. Patch finds the gem-cutting window's category
 * enum and its In, CatName, HayOf, Words and Matches members by reflection, then installs Step,
 * which runs Body each frame. Body builds the bands in WindowGroup.GemRow when that row object
 * changes, lays them out to its width, and calls Apply whenever the _apply flag is set. Category
 * clicks, debounced typing, bag changes and the window reappearing all set that flag. Apply
 * rewrites WindowGroup.GemDimmed and the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.PovSkills
{
    internal static class GemFilter
    {
        private const string        Name   = "Gem filter";

        private const float         BandH  = 30f;
        private const float         Gap    = 6f;   // the space between two bands' names
        private const float         Inset  = 8f;   // the space each name keeps at its own margins
        private const TextAlignmentOptions Left = TextAlignmentOptions.Left;
        private static MethodInfo   _in;
        private static MethodInfo   _catName;
        private static Func<GemDef, int, string> _hayOf;
        private static Func<string, string[]>    _words;
        private static Func<string, string[], bool> _matches;
        /// <summary>
        /// The category values minus Suitable, in enum order; bands, _counts and In calls all index
        /// by this array.
        /// </summary>
        private static object[]    _cats;
        private static int         _all;
        private static Func<bool>  _armed;
        private static Action      _disarm;
        /// <summary>
        /// Per-band match counts from the last Apply, parallel to _cats.
        /// </summary>
        private static int[]       _counts;
        private static RectTransform _row;
        private static SearchBox    _search;
        private static Sprite       _on, _hover;
        private static readonly List<Band> Bands = new List<Band>();
        private static float        _rowW;
        private static float        _namesW, _countsW;   // the widths that do not move
        private static int          _cat;
        /// <summary>
        /// _query is the text Apply filters by; _typed is the box's latest text, copied into _query
        /// only once the debounce at _applyAt runs out.
        /// </summary>
        private static string       _query = "";
        private static string       _typed = "";
        /// <summary>
        /// A value of -1 means no debounce is pending.
        /// </summary>
        private static float        _applyAt = -1f;
        /// <summary>
        /// _broken starts true and is cleared only at the end of a successful Patch.
        /// </summary>
        private static bool         _apply, _shown, _broken = true;
        private static bool         _bagChanged;
        private static global::Inventory _inv;
        // A gem's search text, by item.
        private static Dictionary<global::ItemDrop.ItemData, Hay> _hays
            = new Dictionary<global::ItemDrop.ItemData, Hay>();
        /// <summary>
        /// Filled during a search Apply with the entries HayFor touched, then swapped with _hays.
        /// </summary>
        private static Dictionary<global::ItemDrop.ItemData, Hay> _kept
            = new Dictionary<global::ItemDrop.ItemData, Hay>();
        // The args of In(def, cat), one pair for all the calls Apply makes.
        private static readonly object[] InArgs = new object[2];
        // The arg of CatName(cat), one box for all Build's calls.
        private static readonly object[] CatArg = new object[1];

        /// <summary>
        /// Returns null on success, or text naming the first member it could not find. Step is
        /// installed only after every check passes.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            if (Reflect.Info(typeof(GemCutWindow), "chosen", false) == null)
                return "PoV PassiveTree.Gems.GemCutWindow.chosen (Path of Valheiman 7.1 and later)";
            var cat = Reflect.Inner(typeof(GemCutWindow), "Cat", false);
            _in = cat == null ? null : Reflect.Method(typeof(GemCutWindow), "In",
                new[] { typeof(GemDef), cat }, false);
            _catName = cat == null ? null : Reflect.Method(typeof(GemCutWindow), "CatName",
                new[] { cat }, false);
            _hayOf = Reflect.Call<Func<GemDef, int, string>>(typeof(GemCutWindow), "HayOf",
                new[] { typeof(GemDef), typeof(int) }, false);
            _words = Reflect.Call<Func<string, string[]>>(typeof(GemCutWindow), "Words",
                new[] { typeof(string) }, false);
            _matches = Reflect.Call<Func<string, string[], bool>>(typeof(GemCutWindow), "Matches",
                new[] { typeof(string), typeof(string[]) }, false);
            // The first missing piece in this order is reported. In must return bool and CatName
            // must return string, because their results are cast below.
            string miss = cat == null ? "Cat"
                : _in == null || _in.ReturnType != typeof(bool) ? "In(GemDef, Cat)"
                : _catName == null || _catName.ReturnType != typeof(string) ? "CatName(Cat)"
                : _hayOf == null ? "HayOf(GemDef, int)"
                : _words == null ? "Words(string)"
                : _matches == null ? "Matches(string, string[])"
                : !Enum.IsDefined(cat, "Suitable") ? "Cat.Suitable"
                : !Enum.IsDefined(cat, "All") ? "Cat.All" : null;
            if (miss != null)
            {
                _in = null;
                return "PoV PassiveTree.Gems.GemCutWindow." + miss;
            }
            object suitable = Enum.Parse(cat, "Suitable");
            object all = Enum.Parse(cat, "All");
            var list = new List<object>();
            // Example: for enum values A, Suitable, All, B the list becomes A, All, B, and _all is
            // 1.
            foreach (var v in Enum.GetValues(cat))
            {
                if (v.Equals(suitable)) continue;
                if (v.Equals(all)) _all = list.Count;
                list.Add(v);
            }
            // The hotbar binding view is optional. Disarm is looked up only when Armed was found,
            // so _armed is never null while _disarm is set, which the check in Body relies on.
            var bind = Reflect.Type("PassiveTree.Gems.HotbarBindView", false);
            _armed = bind == null ? null : Reflect.Call<Func<bool>>(bind, "get_Armed",
                Type.EmptyTypes, false);
            _disarm = _armed == null ? null : Reflect.Call<Action>(bind, "Disarm",
                Type.EmptyTypes, false);
            _cats = list.ToArray();
            _counts = new int[_cats.Length];
            _cat = _all;
            WindowGroup.GemFilterStep = Step;
            _broken = false;
            return null;
        }

        /// <summary>
        /// Moves the BagChanged handler only when the inventory differs, so it can be called every
        /// frame. Any switch, including to null, requests an Apply.
        /// </summary>
        private static void Watch(global::Player p)
        {
            var inv = p ? p.GetInventory() : null;
            if (inv == _inv) return;
            if (_inv != null) _inv.m_onChanged -= BagChanged;
            _inv = inv;
            if (inv != null) inv.m_onChanged += BagChanged;
            _apply = true;
        }

        /// <summary>
        /// Only sets a flag, so a burst of bag events costs a single Apply on the next frame.
        /// </summary>
        private static readonly Action BagChanged = () => _bagChanged = true;

        /// <summary>
        /// Runs each frame. With no row it only marks the filter hidden, so the next showing
        /// re-applies and blurs the search box. A different row object rebuilds everything. Because
        /// Build sets _rowW to -1, Layout always follows a Build.
        /// </summary>
        private static readonly Action Body = () =>
        {
            var row = WindowGroup.GemRow;
            if (!row)
            {
                _shown = false;
                return;
            }
            if (row != _row) Build(row);
            if (!_shown)
            {
                _shown = true;
                _apply = true;
                _search?.Blur();
            }
            float w = row.rect.width;
            if (Mathf.Abs(w - _rowW) > 0.5f) Layout(w);
            Watch(global::Player.m_localPlayer);
            if (_search != null)
            {
                // Gamepad use, any mouse click, Escape or Enter is passed to Tick as a reason to
                // drop focus. While the box is focused, an armed hotbar binding is disarmed.
                bool lose = Pad.On || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)
                    || Kit.Pressed(KeyCode.Escape) || Kit.Pressed(KeyCode.Return)
                    || Kit.Pressed(KeyCode.KeypadEnter);
                _search.Tick(lose);
                if (_disarm != null && _search.Focused && _armed()) _disarm();
            }
            // Example: changes at 5.00 s and 5.05 s move _applyAt to 5.15 s. The filter applies on
            // the first frame at or after 5.15 s, and _applyAt goes back to -1.
            if (_applyAt >= 0f && Time.unscaledTime >= _applyAt)
            {
                _applyAt = -1f;
                _query = _typed;
                _apply = true;
            }
            if (_bagChanged)
            {
                _bagChanged = false;
                _apply = true;
            }
            if (_apply) Apply();
        };

        /// <summary>
        /// Clears what the filter put into WindowGroup, unhooks the bag, and destroys every child
        /// of the row.
        /// </summary>
        private static readonly Action Undo = () =>
        {
            WindowGroup.GemDimmed.Clear();
            WindowGroup.GemSearch = null;
            WindowGroup.GemFilterStep = null;
            WindowGroup.GemRowNeed = 0f;
            Watch(null);
            if (_row)
                for (int i = _row.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_row.GetChild(i).gameObject);
        };

        /// <summary>
        /// The delegate Patch installs; Body and Undo are handed to Plugin.Guard together with
        /// _broken.
        /// </summary>
        private static readonly Action Step = () => Plugin.Guard(ref _broken, Name, Body, Undo);

        /// <summary>
        /// Resets the query, category and search cache, adds a search box only when
        /// WindowGroup.Mutes is set, and places one band per category on a single line. The bands
        /// sit below the box when it exists; Layout sets their x positions later. The total of name
        /// and count widths is measured here, once.
        /// </summary>
        private static void Build(RectTransform row)
        {
            _row = row;
            _rowW = -1f;
            Bands.Clear();
            _hays.Clear();
            _query = _typed = "";
            _applyAt = -1f;
            _cat = _all;
            _apply = true;
            _search = null;
            WindowGroup.GemSearch = null;
            _on = Skin.Sliced(30, Styles.RowOn, -1);
            _hover = Skin.Sliced(30, Styles.RowHover, -1);
            string phHint = null;
            if (WindowGroup.Mutes)
            {
                var search = new SearchBox(row, "search", row.rect.width, "search");
                _search = search;
                phHint = Kit.Clean(Valheiman.Api.Texts.Get(
                    "gem.cut.search", "Search gems: name, tag, text"));
                search.SetPlaceholder(phHint);
                // Each keystroke restarts the 0.1 s debounce instead of filtering at once.
                search.Changed += s => { _typed = s; _applyAt = Time.unscaledTime + 0.1f; };
                search.Submitted += _ => Submitted();
                WindowGroup.GemSearch = search;
            }
            var st = TextStyles.StatLabel;
            var top = (_search != null ? row.rect.height - 32f : 0f) + 1f;
            _namesW = _countsW = 0f;
            for (int i = 0; i < _cats.Length; i++)
            {
                var b = new Band();
                // A per-pass copy, so each band's click handler picks its own index rather than
                // the loop's final value.
                int i0 = i;
                var r = Kit.Band(row, top, 0f, BandH, _on, _hover, true, false,
                    null, out var ih);
                b.Root = r;
                b.Bg = r.Find("bg").GetComponent<Image>();
                // On pointer exit, the background stays visible only on the selected band.
                ih.m_onPointerExit = x => b.Bg.enabled = b.On;
                ih.m_onLeftClick = x => Pick(i0);
                CatArg[0] = _cats[i];
                Kit.RowText(r, BandH, st, Kit.Clean((string)_catName.Invoke(null, CatArg)),
                    Inset, 0f, Left);
                CatArg[0] = null;
                Kit.RowText(r, BandH, st, "", 0f, 0f, TMPro.TextAlignmentOptions.Right, Palette.Ash);
                // The name is taken as the first text found and the count as the second, following
                // the order the two RowText calls add them.
                var texts = r.GetComponentsInChildren<TextMeshProUGUI>(true);
                b.Name = texts[0];
                b.Count = texts[1];
                b.Ink = b.Name.color;
                b.Name.overflowMode = b.Count.overflowMode = TextOverflowModes.Overflow;
                b.NameW = b.Name.GetPreferredValues(b.Name.text).x;
                // Count space fits two digits; longer counts spill over, since overflow mode is
                // Overflow.
                b.CountW = b.Count.GetPreferredValues("00").x;
                _namesW += b.NameW;
                _countsW += b.CountW;
                Bands.Add(b);
            }
            // The width the row asks for is all names, counts and full padding. With a search hint
            // it is at least the hint's width, rescaled from the label font size to the
            // placeholder size, plus 70.
            var need = _namesW + _countsW + Pads();
            if (phHint != null && Bands.Count > 0)
                need = Mathf.Max(need, Bands[0].Name.GetPreferredValues(phHint).x
                    * TextStyles.Placeholder.Size / st.Size + 70f);
            WindowGroup.GemRowNeed = need;
        }

        // All the space between two bands' names, and the share of the row it costs.
        private static float Pads() => Bands.Count * (Gap + 2f * Inset) + Math.Max(0, Bands.Count - 1) * Gap;

        /// <summary>
        /// When the row is narrower than names, counts and padding, insets and gaps shrink by the
        /// same ratio. Extra width is split evenly among the names. Example with 3 bands, names
        /// 200, counts 30 and pads 78: at w=269, rest is 39, the ratio is 0.5, the inset is 4 and
        /// the gap is 3. At w=338, the ratio is 1 and each name gains 10.
        /// </summary>
        private static void Layout(float w)
        {
            _rowW = w;
            if (_search != null) { _search.SetWidth(w); _search.Root.anchoredPosition = Vector2.zero; }
            if (Bands.Count == 0) return;
            float pad = Pads();
            float rest = w - _namesW - _countsW;
            float r0 = Mathf.Clamp01(rest / pad);
            float inset = Inset * r0, gap = Gap * r0;
            float add = Mathf.Max(0f, rest - pad) / Bands.Count;
            float x = 0f;
            for (int i = 0; i < Bands.Count; i++)
            {
                var b = Bands[i];
                float nameW = b.NameW + add;
                float bw  = inset + nameW + gap + b.CountW + inset;
                b.Root.anchoredPosition = new Vector2(x, b.Root.anchoredPosition.y);
                b.Root.sizeDelta = new Vector2(bw, BandH);
                var nr = b.Name.rectTransform;
                nr.anchoredPosition = new Vector2(inset, nr.anchoredPosition.y);
                nr.sizeDelta = new Vector2(nameW, nr.sizeDelta.y);
                var cr = b.Count.rectTransform;
                // Keeps the count flush with the band's right inset.
                cr.anchoredPosition = new Vector2(bw - inset - b.CountW, cr.anchoredPosition.y);
                cr.sizeDelta = new Vector2(b.CountW, cr.sizeDelta.y);
                x += bw + gap;
            }
        }

        /// <summary>
        /// Escape on submit records the frame in WindowGroup.GemEscFrame, then blurs and empties
        /// the box.
        /// </summary>
        private static void Submitted()
        {
            if (Kit.Pressed(KeyCode.Escape))
            {
                WindowGroup.GemEscFrame = Time.frameCount;
                _search.Blur();
                _search.Clear();
            }
            // A debounce still counting ends now, the query it set kept.
            if (_applyAt >= 0f) _applyAt = 0f;
        }

        /// <summary>
        /// Clicking the selected band again just re-applies.
        /// </summary>
        private static void Pick(int c)
        {
            Click.Play();
            _cat = c;
            _apply = true;
        }

        /// <summary>
        /// Each gem is tested against every category only after passing the search words, so
        /// non-matching gems count nowhere. Items are dimmed when a band other than All is chosen
        /// or words are present, and the item is not in the chosen band. Items without a gem def
        /// are dimmed too, since band stays false for them. Example: a matching gem in All and X
        /// adds 1 to both counts and is left undimmed while X is chosen.
        /// </summary>
        private static void Apply()
        {
            _apply = false;
            var dim = WindowGroup.GemDimmed;
            dim.Clear();
            Array.Clear(_counts, 0, _counts.Length);
            var words = _words(_query);
            bool filtering = _cat != _all || words.Length > 0;
            if (_inv != null)
                foreach (var it in _inv.GetAllItems())
                {
                    bool band = false;
                    var def = GemItems.DefOf(it);
                    if (def != null)
                    {
                        bool any = words.Length == 0 || _matches(HayFor(it, def), words);
                        InArgs[0] = def;
                        for (int i = 0; i < _cats.Length; i++)
                        {
                            InArgs[1] = _cats[i];
                            bool hit = any && (bool)_in.Invoke(null, InArgs);
                            if (hit) _counts[i]++;
                            if (i == _cat) band = hit;
                        }
                    }
                    if (filtering && !band) dim.Add(it);
                }
            InArgs[0] = InArgs[1] = null;
            // Only what the bag holds is kept.
            if (words.Length != 0) { var keep = _hays; _hays = _kept; _kept = keep; _kept.Clear(); }
            // Selection visuals are refreshed on every band. Count text is rewritten only when the
            // number changed, and a zero count greys the name.
            for (int i = 0; i < Bands.Count; i++)
            {
                var b = Bands[i];
                b.On = i == _cat;
                b.Bg.sprite = b.On ? _on : _hover;
                b.Bg.enabled = b.On;
                int n = _counts[i];
                if (n == b.N) continue;
                b.N = n;
                b.Count.text = n.ToString();
                b.Name.color = n > 0 ? b.Ink : Palette.Ash;
            }
        }

        /// <summary>
        /// One band's widgets and measured widths. N is the count last shown; it starts at -1 so
        /// the first Apply always writes it.
        /// </summary>
        private sealed class Band
        {
            public RectTransform   Root;
            public Image           Bg;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Count;
            public Color           Ink;
            public float           NameW;
            public float           CountW;
            public bool            On;
            public int             N = -1;
        }

        // The hay a gem is searched by, kept while its def and rank stay the same.
        private sealed class Hay
        {
            public GemDef  Def;
            public int     Rank;
            public string  Text;
        }

        /// <summary>
        /// Reuses the cached text while the item's def and rank are unchanged; otherwise it calls
        /// HayOf. Either way, the entry is recorded in _kept so Apply's swap keeps it.
        /// </summary>
        private static string HayFor(global::ItemDrop.ItemData item, GemDef def)
        {
            int rank = GemItems.RankOf(item);
            if (!_hays.TryGetValue(item, out var h) || h.Def != def || h.Rank != rank)
                h = new Hay { Def = def, Rank = rank, Text = _hayOf(def, rank) };
            _kept[item] = h;
            return h.Text;
        }
    }
}

/*
 * Lists the gems on the skill board, one row each, with a switch that flips GemLooks' hidden flag
 * for gems that have appearance options. Patch checks that the needed types exist, wires the Stale
 * and Fill delegates through Arm, and registers the page. Build makes the scroll box, list, empty
 * text and footnote once. While the page is open, TickOpen compares a stamp of board ids and
 * hidden flags every quarter second and rebuilds all rows when it differs. Forgot drops the
 * widgets and the stamp.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    internal sealed class GemLooksPage : Window
    {
        /// <summary>
        /// Step is the vertical pitch, leaving 6 px between 56 px rows. SideW is the right-hand
        /// column for the switch or the no-options text.
        /// </summary>
        private const float RowH = 56f, Step = 62f, NoteH = 26f, SideW = 200f;

        /// <summary>
        /// The single instance; Live reaches the page's state through it.
        /// </summary>
        internal static readonly GemLooksPage It = new GemLooksPage();
        private GemLooksPage()
        {
            Name = "Skill gems looks window";
            TipKey = "gemlooks.title";
            TipWord = "Skill gems";
            W = 900f;
            H = 700f;
        }

        internal override bool Badge => false;

        protected override string RawWord =>
            Valheiman.Api.Texts.Get("charsheet.tab.appearance", "Appearance") + " — "
            + Valheiman.Api.Texts.Get(TipKey, TipWord);

        private RectTransform _root, _list;
        private ScrollBox _box;
        private TextMeshProUGUI _empty, _note;
        private Sprite _rowSkin;
        private readonly List<KeyValuePair<string, SwitchBox>> _rows
            = new List<KeyValuePair<string, SwitchBox>>();
        private string _drawn;     // the skills by id, hidden flags and all, as drawn
        private float _checkAt;    // the next recheck of the open page

        // Path of Valheiman 7.1.1's seam, entered only once it stands.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Arm()
        {
            // Called only after Patch's checks pass; until then both delegates stay null.
            _stale = Live.Stale;
            _fill = Live.Fill;
        }

        /// <summary>
        /// Returns null on success, otherwise the missing type or WindowGroup.Add's message.
        /// GemLooksWindow is set only after Add succeeds.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            if (Reflect.Method(typeof(PassiveTree.RarityHud), "RowRoot",
                new[] { typeof(GameObject) }, false) == null
                || Reflect.Type("PassiveTree.Gems.GemLooks", false) == null)
                return "type PassiveTree.Gems.GemLooks (Path of Valheiman 7.1.1 and later)";
            Arm();
            string miss = WindowGroup.Add(harmony, It);
            if (miss != null) return miss;
            WindowGroup.GemLooksWindow = It;
            return null;
        }
        /// <summary>
        /// TickOpen calls these without a null check.
        /// </summary>
        private static Func<bool> _stale;
        private static Action _fill;
        private static class Live
        {
            // The skills on the board, id by id, hidden flags and all: the page's own stamp.
            private static readonly System.Text.StringBuilder Key = new System.Text.StringBuilder();
            /// <summary>
            /// Example: ids a (shown) and b (hidden) give the stamp "a+,b-,".
            /// </summary>
            private static void Build(List<GemDef> board)
            {
                Key.Length = 0;
                foreach (var d in board)
                    Key.Append(d.Id).Append(GemLooks.IsHidden(d.Id) ? '-' : '+').Append(',');
            }
            /// <summary>
            /// Compares the drawn stamp with the fresh one character by character, without building
            /// a string. Returns true when nothing has been drawn yet.
            /// </summary>
            internal static bool Stale()
            {
                Build(GemLooks.OnBoard());
                var drawn = It._drawn;
                if (drawn == null || drawn.Length != Key.Length) return true;
                for (int i = 0; i < drawn.Length; i++)
                    if (drawn[i] != Key[i]) return true;
                return false;
            }

            /// <summary>
            /// Stamps before drawing, destroys every old row, and switches between the empty text
            /// and the footnote. It then rebuilds rows at the list's width and sets the content
            /// height; for example, 3 rows give 3 × 62 − 6 = 180.
            /// </summary>
            internal static void Fill()
            {
                var p = It;
                var on = GemLooks.OnBoard();
                Build(on);
                p._drawn = Key.ToString();
                for (int i = p._list.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(p._list.GetChild(i).gameObject);
                p._rows.Clear();
                p._empty.gameObject.SetActive(on.Count == 0);
                p._note.gameObject.SetActive(on.Count > 0);
                var cw = p._list.sizeDelta.x;
                for (int i = 0; i < on.Count; i++)
                    Row(p, on[i], i, cw);
                float ch = on.Count > 0 ? on.Count * Step - 6f : 0f;
                p._list.sizeDelta = new Vector2(cw, ch);
                p._box.SetContentHeight(ch);
            }

            /// <summary>
            /// The icon is hidden when the gem has no art. Gems without options get a grey label
            /// and a null switch entry; the others get a switch plus a label, both showing the same
            /// tip.
            /// </summary>
            private static void Row(GemLooksPage p, GemDef def, int i, float cw)
            {
                var row = Ui.TL(p._list, "g" + i, 0f, i * Step, cw, RowH);
                Ui.Img(Ui.Stretch(row, "bg", 0f), p._rowSkin, Color.white).type = Image.Type.Sliced;
                // The gem itself, cut rank, at the left.
                var art = GemArt.Cut(def);
                var icon = Ui.Icon(row, "i", art, Color.white, 0f, 1f, 6f, -5f, 46f);
                icon.preserveAspect = true;
                icon.enabled = art != null;
                // Text width is the row minus the 64 px icon column, the side column and a 24 px
                // margin.
                float tw = cw - 64f - SideW - 24f;
                TextStyle nameStyle = TextStyles.CardTitle, stat = TextStyles.Legend;
                var name = Ui.Label(row, "n", nameStyle, 0f, 60f,
                    7f + nameStyle.Baseline(1.3f), tw, TextAlignmentOptions.Left);
                Kit.OneLine(name);
                string gem = GemCatalog.Name(def);
                name.text = gem;
                var role = Ui.Label(row, "r", stat, 0f, 60f,
                    31f + stat.Baseline(1.3f), tw, TextAlignmentOptions.Left);
                Kit.OneLine(role);
                role.text = GemCatalog.RoleLabel(def);
                role.color = Color.Lerp(GemCatalog.Colour(def), Color.white, 0.25f);

                // Centres one line of legend text vertically in the row.
                float baseY = (RowH - stat.Size * 1.3f) * 0.5f + stat.Baseline(1.3f);
                if (!GemLooks.HasOptions(def))
                {
                    var none = Ui.Label(row, "o", stat, 0f, cw - 14f - SideW, baseY, SideW,
                        TextAlignmentOptions.Right);
                    Kit.OneLine(none);
                    none.text = Valheiman.Api.Texts.Get("gemlooks.none", "No appearance options");
                    none.color = Palette.Ash;
                    p._rows.Add(new KeyValuePair<string, SwitchBox>(def.Id, null));
                    return;
                }

                string id = def.Id;
                // Declared before the callback so the lambda can reach the switch it belongs to.
                SwitchBox sw = null;
                sw = new SwitchBox(row, "sw",
                    v => { GemLooks.SetHidden(id, !GemLooks.IsHidden(id)); sw.Set(!GemLooks.IsHidden(id), false); Build(GemLooks.OnBoard()); p._drawn = Key.ToString(); });
                sw.Root.anchoredPosition = new Vector2(cw - 14f - 40f, -17f);
                sw.Set(!GemLooks.IsHidden(id), false);
                // The state on its own line; the tip on the row and on the switch both.
                float vw = 150f;
                var vis = Ui.Label(row, "v", stat, 0f, cw - 14f - SideW, baseY, vw,
                    TextAlignmentOptions.Right);
                Kit.OneLine(vis);
                vis.text = Valheiman.Api.Texts.Get("gemlooks.visuals", "Visual effects");
                var tip = new Tip();
                Func<Tip> tipFor = () => BridgeTips.Text(tip, gem,
                    Valheiman.Api.Texts.Get("gemlooks.visuals.tip",
                        "Off: nobody sees this aura's particles, light and glow; you alone "
                        + "keep the thin line of its radius. The aura works the same."));
                BridgeTips.Bind(sw.Root, tipFor);
                // A hit area over the label column, so the tip also shows there.
                var hit = Ui.TL(row, "vh", cw - 14f - SideW, 0f, vw, RowH);
                BridgeTips.Bind(Kit.Clicks(hit), hit, tipFor);
                p._rows.Add(new KeyValuePair<string, SwitchBox>(id, sw));
            }
        }

        /// <summary>
        /// The footnote gets NoteH below the scroll box. Clearing _drawn and _checkAt makes the
        /// first open tick run Fill.
        /// </summary>
        protected override void Build()
        {
            float w = Dlg.InnerW, h = Dlg.ContentH;
            _root = Ui.TL(Dlg.Panel, "page", 28f, Dlg.ContentTop, w, h);
            _rowSkin = Skin.Sliced(40, Styles.SkillRow, -1);

            _box = new ScrollBox(_root, "rows", w - 11f, h - NoteH, 96f);
            _box.Place(0f, 0f, w - 11f, h - NoteH, 8f);
            _list = Ui.TL(_box.Content, "list", 0f, 0f, w - 11f, 0f);

            // The empty state near the top; the footnote in the space kept below the rows.
            var style = TextStyles.Legend;
            _empty = Ui.Label(_root, "empty", TextStyles.CardLabel, 0f, 0f,
                40f + TextStyles.CardLabel.Baseline(1.3f), w, TextAlignmentOptions.Center);
            _empty.text = Valheiman.Api.Texts.Get("gemlooks.empty", "No skills or auras on the skill board");
            _note = Ui.Label(_root, "note", style, 0f, 0f,
                h - NoteH + 6f + style.Baseline(1.3f), w, TextAlignmentOptions.Center);
            _note.text = Valheiman.Api.Texts.Get("gemlooks.note",
                "Each gem keeps its setting, also off the board and back.");
            Kit.OneLine(_note);
            _empty.gameObject.SetActive(false);
            _note.gameObject.SetActive(false);
            MakeStrip();
            _drawn = null;
            _checkAt = 0f;
        }

        /// <summary>
        /// Rows tick every frame; the stale check is throttled.
        /// </summary>
        protected override void TickOpen(global::Player player)
        {
            _box.Tick(_root);
            foreach (var kv in _rows)
                if (kv.Value != null) kv.Value.Tick();
            // The board changes without telling anyone; the last fill's stamp is checked
            // against it every quarter second.
            var t = Time.unscaledTime;
            if (t < _checkAt) return;
            _checkAt = t + 0.25f;
            if (_stale()) _fill();
        }

        /// <summary>
        /// Reset so reopening checks the board at once.
        /// </summary>
        protected override void Hidden() => _checkAt = 0f;

        /// <summary>
        /// Drops the widgets and the stamp, so the next Build starts fresh.
        /// </summary>
        protected override void Forgot()
        {
            _root = _list = null;
            _box = null;
            _rows.Clear();
            _drawn = null;
        }
    }
}

/*
 * Mirrors the Runic Anvil window onto a craft page of its own. Patch resolves the window's private
 * statics, cell fields and handlers by reflection, then registers the page with CraftHost, whose
 * Make builds an AnvilView over a cover. Each Draw runs the potential bar, drop handling and the
 * pop and flight effects every frame. The rest of the refresh runs every 0.1 s, or sooner after a
 * click or a resize: it copies the texts, target item, rune slots, stock grid, costs and buttons.
 * Clicks go back to the window with the window cell each page cell mirrors, so the page only reads
 * state and never holds it. The static references are shared by all instances and stay unset until
 * Patch resolves them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using PassiveTree;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static HarmonyLib.AccessTools;

namespace LanlaNia.PovSkills
{
    // Runic Anvil as a craft page. PoV's own window keeps the state - the
    // item, the rune slots, the stock, its labels and buttons - and the page
    // mirrors it onto a plate of its own, with chips for what each step costs
    // and how much of it you carry.
    internal sealed class AnvilView : ICraftPage
    {
        /// <summary>
        /// Used both as the heading's fallback text and as the name the page is registered under.
        /// </summary>
        const string Name = "Runic Anvil";

        /// <summary>
        /// Tops of each band, measured down from the page's top edge; they are negated wherever
        /// they become an anchored y.
        /// </summary>
        const float TargetTop = 66f;
        const float BarTop = 140f;
        const float SlotsTop = 184f;
        const float ActionTop = 252f;
        const float WhyTop = 278f;
        const float CostTop = 306f;
        const float ForgeTop = 350f;
        const float StockTop = 416f;
        const int SlotSize = 56;
        const int StockSize = 44;

        private const TextAlignmentOptions Left = TextAlignmentOptions.Left | TextAlignmentOptions.Baseline;
        private const TextAlignmentOptions Mid = TextAlignmentOptions.Center | TextAlignmentOptions.Baseline;

        private readonly RectTransform _root;
        private readonly RectTransform _bar;
        private readonly RectTransform _fill, _cost;
        private readonly RectTransform _stockBox;
        private readonly float _w;
        private readonly TextMeshProUGUI _heading, _info, _potential, _action, _why;
        private readonly GoldButton _forgeBtn, _upgradeBtn, _repairBtn;
        private readonly Cell _target;
        private readonly Cell[] _slots = new Cell[4];
        private readonly List<Cell> _stock = new List<Cell>();
        private readonly ReqChip[] _dustChips = new ReqChip[2];
        private readonly ReqChip[] _upChips = new ReqChip[4];
        private readonly Tip _forgeHint = new Tip(), _upgradeHint = new Tip(), _repairHint = new Tip();
        private readonly Sprite _lock;
        /// <summary>
        /// _h is the root height seen by the last Draw, _next the unscaled time the next full
        /// refresh may run, and _fit the page height last computed for the host.
        /// </summary>
        private float _h, _next, _fit;
        /// <summary>
        /// Placeholder stock height until Place measures the real grid.
        /// </summary>
        private float _stockH = 100f;
        /// <summary>
        /// Starts at -1 so that the first Stock call always lays out the grid, even when the stock
        /// is empty.
        /// </summary>
        private int _placed = -1;

        private AnvilView(CraftView view, CraftCover cover)
        {
            _root = cover.Root;
            // Usable page width: the panel's width less a fixed 44 margin.
            _w = view.Panel.sizeDelta.x - 44f;
            _lock = Icons.Get("lock");

            var head = TextStyles.Heading;
            var legend = TextStyles.Legend;
            var bodyStyle = TextStyle.Body(14, Palette.Linen);
            _heading = Ui.Label(_root, "title", head, 0, 0, head.Baseline(1.3f), _w, Left);
            _info = Ui.Label(_root, "info", legend, 0, 0, 28f + legend.Baseline(1.3f), _w, Left);
            Ui.Img(Ui.TL(_root, "rule", 0, 54f, _w, 1f), null, Palette.BrassLine14);

            _target = NewCell(_root, "target", 64, StockSize, false);
            // Centres the 64-wide target cell horizontally.
            Put(_target, new Vector2((_w - 64f) * 0.5f, -TargetTop));
            _target.Input.m_onLeftDown = _ =>
            {
                // _runeArmed is left null when its lookup failed, so this check also covers a
                // missing member.
                if (_runeArmed != null && _runeArmed()) _claimPress!();
            };

            // Sized to fit left of the centred target: the free width there is (_w - 64) / 2, less
            // a 16 gap, capped at 220.
            _repairBtn = new GoldButton(_root, "repair", Mathf.Min(220f, (_w - 64f) * 0.5f - 16f),
                () => _onRepair(), 50, true, TextStyles.BtnDarkText);
            _repairBtn.Root.anchoredPosition = new Vector2(0, -73f);
            BridgeTips.Bind(_repairBtn.Root, () => BridgeTips.FromGame(_repairHint, _repairTip()));

            float bw = Mathf.Round(_w * 0.5f);
            _bar = Ui.TL(_root, "bar", (_w - bw) * 0.5f, BarTop, bw, 8f);
            Ui.Img(_bar, null, Palette.Black60);
            // Both overlays start at zero width; Bar sizes them each frame from the window's own
            // images.
            _fill = Ui.TL(_bar, "fill", 0, 0, 0, 8f); Ui.Img(_fill, null, Rune);
            _cost = Ui.TL(_bar, "cost", 0, 0, 0, 8f); Ui.Img(_cost, null, new Color(1f, 0.85f, 0.45f));

            _potential = Ui.Label(_root, "potential", bodyStyle, 0, 0, 154f + bodyStyle.Baseline(1.3f), _w, Mid);
            _potential.color = Rune;

            // Four 56-wide slots spaced 64 apart span 3 * 64 + 56 = 248, so each slot starts at
            // (_w - 248) / 2 + i * 64.
            float run = 248f;
            for (int i = 0; i < _slots.Length; i++)
            {
                var c = _slots[i] = NewCell(_root, "slot" + i, SlotSize, 38, false);
                c.Index = i;
                Put(c, new Vector2((_w - run) * 0.5f + i * 64f, -SlotsTop));
                // Outline that marks a slot opened beyond the anvil's own count; hidden until
                // Slots lights it.
                c.Own = Ui.Img(Ui.Stretch(c.Slot.Root, "own", 0), Skin.Sliced(24,
                    new BoxStyle(8f, Palette.Clear, Color.white, 1.5f), 0), Rune);
                c.Own.type = Image.Type.Sliced; c.Own.raycastTarget = false; c.Own.enabled = false;
            }
            _action = Ui.Label(_root, "action", TextStyle.Body(15, Palette.Linen), 0, 0, ActionTop + 15f, _w, Mid);
            Kit.OneLine(_action);
            _why = Ui.Label(_root, "why", TextStyle.Body(13, Palette.Ash), 0, 0, WhyTop + 13f, _w, Mid);
            Kit.OneLine(_why);

            for (int i = 0; i < _dustChips.Length; i++) _dustChips[i] = Chip("dust" + i);
            // Shared width of the forge and upgrade buttons, at most 300.
            float partner = Mathf.Min(300f, _w);
            // Zeroing _next makes the following Draw refresh at once, instead of waiting out the
            // 0.1 s throttle.
            _forgeBtn = new GoldButton(_root, "forge", partner, () => { _onForge(); _next = 0; },
                50, false, null);
            _forgeBtn.Root.anchoredPosition = new Vector2((_w - partner) * 0.5f, -ForgeTop);
            BridgeTips.Bind(_forgeBtn.Root, () => BridgeTips.FromGame(_forgeHint, _forgeTip()));

            _stockBox = Ui.TL(_root, "stock", 0, StockTop, _w, StockSize);
            for (int i = 0; i < _upChips.Length; i++) _upChips[i] = Chip("up" + i);
            // Its position is set in each Draw, because it sits a fixed distance above the page's
            // current bottom edge.
            _upgradeBtn = new GoldButton(_root, "upgrade", partner, () => { _onUpgrade(); _next = 0; },
                50, true, TextStyles.BtnDarkText);
            BridgeTips.Bind(_upgradeBtn.Root, () => BridgeTips.FromGame(_upgradeHint, _upgradeTip()));
        }

        private ReqChip Chip(string name)
        {
            // Each chip starts hidden; it is shown only once a cost fills it.
            var chip = new ReqChip(_root, name, true, false);
            chip.Show(false);
            return chip;
        }

        private Cell NewCell(Transform parent, string name, int size, int icon, bool count)
        {
            // Builds a page cell whose clicks go to Click, and whose hover and tooltip read from
            // the same object.
            var c = new Cell { Slot = new Slot(parent, name, 0, 0, size, icon, null, false) };
            c.Input = Kit.Clicks(c.Slot.Root);
            c.Input.m_onLeftClick = _ => Click(c, PointerEventData.InputButton.Left);
            c.Input.m_onRightClick = _ => Click(c, PointerEventData.InputButton.Right);
            c.Input.m_onPointerEnter = _ => c.Slot.SetHover(true);
            c.Input.m_onPointerExit = _ => c.Slot.SetHover(false);
            BridgeTips.Bind(c.Input, c.Slot.Root, () => TipOf(c));
            // A border that stays clear until Pop tints it.
            c.Flash = Ui.Img(Ui.Stretch(c.Slot.Root, "flash", 0), Skin.Sliced(24,
                new BoxStyle(8f, Palette.Clear, Color.white, 2f), 0), Palette.Clear);
            c.Flash.type = Image.Type.Sliced; c.Flash.raycastTarget = false;
            // Only stock cells pass true, and only those get a count label; Stock relies on this
            // when it writes Count.
            if (count)
            {
                var style = TextStyles.SlotCount;
                c.Count = Ui.LabelBottom(c.Slot.Root, "cnt", style, 1, -5, 3 + style.BaselineFromBottom(1), size,
                    TextAlignmentOptions.BottomRight);
                c.Count.raycastTarget = false;
            }
            return c;
        }

        // ---------------------------------------------------------------
        // Effects.
        //
        // PoV pops and flashes a cell the moment it takes a rune, and flies
        // the rune across to the item. Reading the same values PoV reads keeps
        // the page's cells on the draw's own clock.
        // ---------------------------------------------------------------
        private static FieldRef<RunicAnvilWindow.Cell, Color> _popColor = null!;
        /// <summary>
        /// The window cell's pop progress. Pop treats it as a phase: the sine term peaks at 0.5,
        /// and the flash's alpha scales with it.
        /// </summary>
        private static FieldRef<RunicAnvilWindow.Cell, float> _pop = null!;
        /// <summary>
        /// The window's list of rune images that are in flight; Animate copies each one once.
        /// </summary>
        private static FieldRef<List<RectTransform>> _flying = null!;

        // A rune flies from the cell that showed it to the item, on an arc.
        private readonly List<Flight> _flights = new List<Flight>();
        /// <summary>
        /// Instance IDs of the flying images already copied, so that each one starts a single
        /// flight.
        /// </summary>
        private readonly HashSet<int> _flown = new HashSet<int>();

        private static void ResolveEffects()
        {
            _popColor = Reflect.Field<RunicAnvilWindow.Cell, Color>("PopColor");
            _pop = Reflect.Field<RunicAnvilWindow.Cell, float>("Pop");
            _flying = Reflect.Static<List<RectTransform>>(typeof(RunicAnvilWindow), "flying");
        }

        /// <summary>
        /// Runs every frame. It mirrors pops onto all cells, starts a flight for each new flying
        /// image, and moves, fades and removes the flights in progress.
        /// </summary>
        private void Animate()
        {
            Pop(_target, 0.14f);
            foreach (var c in _slots) Pop(c, 0.18f);
            foreach (var c in _stock) Pop(c, 0.18f);

            var list = _flying.Invoke();
            // Forgetting seen IDs only once the window's list is empty keeps a reused instance ID
            // from being skipped in a later flight.
            if (list.Count == 0) _flown.Clear();
            foreach (var rt in list)
            {
                // Skips destroyed images and images already copied; HashSet.Add returns false for
                // an ID already present.
                if (!rt || !_flown.Add(rt.GetInstanceID())) continue;
                var img = rt.GetComponent<UnityEngine.UI.Image>();
                var src = img ? Holder(img.sprite) : null;
                if (src == null) continue;
                // Both ends are in root-local offsets from the top-left corner, as Centre returns
                // them.
                var f = new Flight { Rt = Ui.TL(_root, "fly", 0, 0, 30f, 30f), From = Centre(src), To = Centre(_target) };
                f.Rt.pivot = new Vector2(0.5f, 0.5f);
                f.Img = Ui.Img(f.Rt, img.sprite, Color.white);
                f.Img.preserveAspect = true;
                f.Img.raycastTarget = false;
                _flights.Add(f);
            }
            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                // T reaches 1 after 0.45 s of unscaled time. e is an ease-out: at t = 0.5, e =
                // 0.75.
                var f = _flights[i]; f.T += Time.unscaledDeltaTime / 0.45f;
                float t = Mathf.Min(1, f.T), e = 1 - (1 - t) * (1 - t);
                if (f.Rt)
                {
                    // Adds an arc that lifts by up to 18 at mid-flight. At e = 0.75 the lift is
                    // sin(0.75π) * 18 ≈ 12.7, the scale is 0.5875 and the alpha is 1 - 0.5625 =
                    // 0.4375.
                    f.Rt.anchoredPosition = Vector2.Lerp(f.From, f.To, e) + Vector2.up * Mathf.Sin(e * Mathf.PI) * 18f;
                    float s = Mathf.Lerp(1, 0.45f, e); f.Rt.localScale = new Vector3(s, s, 1);
                    f.Img.color = new Color(1, 1, 1, 1 - e * e);   // holds through the flight, melts at the end
                }
                // Finished flights are destroyed and dropped; a destroyed Rt is still removed.
                if (f.T >= 1)
                {
                    if (f.Rt) UnityEngine.Object.Destroy(f.Rt.gameObject);
                    _flights.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Scales a cell by up to 1 + by, following the pop of the window cell it mirrors, and
        /// tints its flash with the window's pop colour faded by p.
        /// </summary>
        private static void Pop(Cell c, float by)
        {
            float p = c.Pov ? _pop(c.Pov) : 0;
            // When p is no longer positive but the cell was popped last frame, the method runs
            // once more with s = 1. This resets the scale, position and flash, and the next frame
            // returns early.
            if (p <= 0 && !c.Popped) return;
            c.Popped = p > 0;
            // For example, by = 0.18 and p = 0.5 give s = 1.18.
            float s = 1 + by * Mathf.Sin(p * Mathf.PI);
            var rt = c.Slot.Root;
            // Half the added width: a 56-wide cell at s = 1.18 gives e = 28 * 0.18 = 5.04. The
            // cell is moved left and up by e from its resting point At.
            float e = rt.sizeDelta.x * 0.5f * (s - 1);
            rt.localScale = new Vector3(s, s, 1);
            rt.anchoredPosition = c.At + new Vector2(-e, e);
            var col = c.Popped ? _popColor(c.Pov) : Palette.Clear; col.a *= p;
            c.Flash.color = col;
        }

        // Which cell a flying image left, read from what the cell is showing.
        private Cell? Holder(Sprite? sprite)
        {
            // Slot cells match on the sprite their window icon currently shows. Stock cells match
            // on the icon of a sample item built from the cell's id.
            if (!sprite) return null;
            foreach (var c in _slots)
            {
                var img = c.Pov ? _icon(c.Pov) : null;
                if (img && img.enabled && img.sprite == sprite) return c;
            }
            foreach (var c in _stock)
            {
                if (c.Pov && RunicCraft.Anvil.Sample(_id(c.Pov))?.GetIcon() == sprite) return c;
            }
            return null;
        }

        /// <summary>
        /// Returns a cell's centre as an offset from the root's top-left corner, the same frame
        /// that Ui.TL children are placed in.
        /// </summary>
        private Vector2 Centre(Cell c)
        {
            var t = c.Slot.Root;
            var p = _root.InverseTransformPoint(t.TransformPoint(t.rect.center));
            return (Vector2)p - new Vector2(_root.rect.xMin, _root.rect.yMax);
        }

        private sealed class Cell
        {
            public Slot Slot = null!;
            public UIInputHandler Input = null!;
            public TextMeshProUGUI? Count;
            public Image Own = null!, Flash = null!;
            /// <summary>
            /// The window cell this page cell mirrors; Slots and Stock reassign it on every
            /// refresh.
            /// </summary>
            public RunicAnvilWindow.Cell? Pov;
            /// <summary>
            /// Resting position, which Pop offsets from and returns to.
            /// </summary>
            public Vector2 At;
            /// <summary>
            /// Whether the last Pop left the cell scaled, so that one more call can reset it.
            /// </summary>
            public bool Popped;
            /// <summary>
            /// Slot number for rune slots, used to index the chosen ids; -1 for the target and
            /// stock cells.
            /// </summary>
            public int Index = -1;
            public readonly Tip Tip = new Tip();
        }
        /// <summary>
        /// Accessors into the window's statics and cell fields, set by Patch. Every instance uses
        /// these instead of holding state of its own.
        /// </summary>
        static FieldRef<RunicAnvilWindow.Cell> _targetCell = null!;
        static FieldRef<List<RunicAnvilWindow.Cell>> _slotCells = null!, _stockCells = null!;
        static FieldRef<string[]> _chosen = null!;
        static FieldRef<TMP_Text> _title = null!, _potentialText = null!, _actionText = null!, _whyText = null!,
            _buttonLabel = null!, _upgradeLabel = null!, _repairLabel = null!;
        static FieldRef<Image> _potentialFill = null!, _potentialCost = null!;
        static FieldRef<Button> _forge = null!, _upgrade = null!, _repair = null!;
        static FieldRef<UITooltip> _forgeTip = null!, _upgradeTip = null!, _repairTip = null!;
        static FieldRef<RunicAnvilWindow.Cell, string?> _id = null!;
        static FieldRef<RunicAnvilWindow.Cell, Image> _icon = null!;
        static FieldRef<RunicAnvilWindow.Cell, TMP_Text?> _number = null!;
        static FieldRef<RunicAnvilWindow.Cell, UITooltip?> _tip = null!;
        static Action<RunicAnvilWindow.Cell, PointerEventData.InputButton> _click = null!;
        static Action _onForge = null!, _onUpgrade = null!, _onRepair = null!;
        /// <summary>
        /// The three members below are optional. Each stays null when its lookup fails, and the
        /// features that use it fall back or switch off.
        /// </summary>
        static Action<Container, RunicAnvilWindow.Cell, PointerEventData.InputButton, bool>? _clickNow;
        static Func<bool>? _runeArmed;
        static Action? _claimPress;

        /// <summary>
        /// Resolves everything the page reads and calls, then registers it. A missing member in the
        /// first group stops the page from being registered and returns Reflect.Missing.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            var t = typeof(RunicAnvilWindow);
            _targetCell = Reflect.Static<RunicAnvilWindow.Cell>(t, "targetCell");
            _slotCells = Reflect.Static<List<RunicAnvilWindow.Cell>>(t, "slotCells");
            _stockCells = Reflect.Static<List<RunicAnvilWindow.Cell>>(t, "stockCells");
            _chosen = Reflect.Static<string[]>(t, "chosen");
            _title = Reflect.Static<TMP_Text>(t, "title");
            _potentialText = Reflect.Static<TMP_Text>(t, "potentialText");
            _actionText = Reflect.Static<TMP_Text>(t, "actionText");
            _whyText = Reflect.Static<TMP_Text>(t, "whyText");
            _buttonLabel = Reflect.Static<TMP_Text>(t, "buttonLabel");
            _upgradeLabel = Reflect.Static<TMP_Text>(t, "upgradeLabel");
            _repairLabel = Reflect.Static<TMP_Text>(t, "repairLabel");
            _potentialFill = Reflect.Static<Image>(t, "potentialFill");
            _potentialCost = Reflect.Static<Image>(t, "potentialCost");
            _forge = Reflect.Static<Button>(t, "forge");
            _upgrade = Reflect.Static<Button>(t, "upgrade");
            _repair = Reflect.Static<Button>(t, "repair");
            _forgeTip = Reflect.Static<UITooltip>(t, "forgeTip");
            _upgradeTip = Reflect.Static<UITooltip>(t, "upgradeTip");
            _repairTip = Reflect.Static<UITooltip>(t, "repairTip");
            _id = Reflect.Field<RunicAnvilWindow.Cell, string?>("Id");
            _icon = Reflect.Field<RunicAnvilWindow.Cell, Image>("Icon");
            _number = Reflect.Field<RunicAnvilWindow.Cell, TMP_Text?>("Number");
            _tip = Reflect.Field<RunicAnvilWindow.Cell, UITooltip?>("Tip");
            _onForge = Reflect.Call<Action>(t, "OnForge", Type.EmptyTypes);
            _onUpgrade = Reflect.Call<Action>(t, "OnUpgrade", Type.EmptyTypes);
            _onRepair = Reflect.Call<Action>(t, "OnRepair", Type.EmptyTypes);
            _click = Reflect.Call<Action<RunicAnvilWindow.Cell, PointerEventData.InputButton>>(t,
                "Click", new[] { typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton) });
            ResolveEffects();
            // Required members end here; everything after this point may be absent without
            // blocking the page.
            if (Reflect.Missing != null) return Reflect.Missing;
            Reflect.Begin();
            // When ClickNow resolves, Click uses it for a right click on the target; otherwise
            // that click goes to the window's Click.
            _clickNow = Reflect.Call<Action<Container, RunicAnvilWindow.Cell, PointerEventData.InputButton, bool>>(t,
                "ClickNow", new[] { typeof(Container), typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton), typeof(bool) });
            if (Reflect.Missing != null)
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing + " is missing; a right click on the item does what PoV's own does.");
            // PoV arms a rune on the cursor (Identify); a left press on the item
            // while one is armed is claimed for it.
            Reflect.Begin();
            // Looks up the armed-rune check and the call that marks the press handled; without
            // both, the target's left-down handler is inert.
            _runeArmed = Reflect.Call<Func<bool>>(typeof(Identify), "get_Armed");
            _claimPress = Reflect.Call<Action>(typeof(Identify), "MarkHandled");
            if (Reflect.Missing != null)
            {
                // Also cleared when only MarkHandled is missing, so the left-down handler never
                // calls a null _claimPress.
                _runeArmed = null;
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing + " is missing; a rune on the cursor cannot be applied to the item.");
            }
            // Hook's result takes priority over AnvilMissing; any non-null result stops
            // registration and is returned.
            var left = CraftHost.Hook(harmony) ?? CraftHost.AnvilMissing;
            if (left != null) return left;
            return CraftHost.Add(harmony, new CraftHost.Window
            {
                Name = Name,
                Id = "povanvil",
                Pov = PovWindow.Anvil,
                AtChest = true,
                Wanted = view => CraftHost.Open(PovWindow.Anvil) && _targetCell() != null,
                Make = (view, cover) => new AnvilView(view, cover),
                PadHints = h =>
                {
                    // Gamepad hints shown while this page is open.
                    h.Add(Loc.HintPlace, Pad.Btn.South);
                    h.Add(Loc.HintQuickMove, Pad.Btn.West);
                },
            });
        }

        /// <summary>
        /// Index 0 is charged with plan.Dust and index 1 with plan.Divine, in Costs.
        /// </summary>
        static readonly string[] Dust = { "PT_AzuriteDust", "PT_DivineAzuriteDust" };
        static readonly Color Rune = new Color(0.45f, 0.85f, 1f);

        /// <summary>
        /// Completes a drag that was released over a cell by sending that cell a left click.
        /// Presses that began on a cell are left to that cell's own click handler.
        /// </summary>
        private void Drop()
        {
            if (Input.GetMouseButtonDown(0)) _pressedOnCell = Under() != null;
            // Acts only on the frame the button comes up, and only when the host accepts drops and
            // something is being dragged.
            if (!Input.GetMouseButtonUp(0) || _pressedOnCell || !CraftHost.TakesDrops || CraftHost.Dragged == null) return;
            var under = Under();
            if (under != null) Click(under, PointerEventData.InputButton.Left);
        }
        private bool _pressedOnCell;

        /// <summary>
        /// Forwards a click on a page cell to the window cell it mirrors. Cells with no window cell
        /// ignore it.
        /// </summary>
        private void Click(Cell c, PointerEventData.InputButton button)
        {
            if (!c.Pov) return;
            // A right click on the target runs ClickNow as a left click with the flag set, inside
            // Anvil.Do for the anvil's container. It needs ClickNow to be resolved, the inventory
            // to be open and nothing dragged.
            if (c == _target && button == PointerEventData.InputButton.Right && _clickNow != null
                && InventoryGui.instance && CraftHost.Dragged == null)
            {
                var box = CraftHost.AnvilBox;
                var pov = c.Pov;
                // Copies box and pov into locals so that the lambda uses this click's values.
                RunicCraft.Anvil.Do(box, () => _clickNow(box, pov, PointerEventData.InputButton.Left, true));
            }
            else _click(c.Pov, button);
            _next = 0;
        }

        /// <summary>
        /// Records the resting position alongside the anchored one, so Pop can restore it.
        /// </summary>
        private static void Put(Cell c, Vector2 at)
        {
            c.At = at;
            c.Slot.Root.anchoredPosition = at;
        }

        /// <summary>
        /// Checks the target first, then the slots, then the stock, and returns the first active
        /// cell under the pointer.
        /// </summary>
        private Cell? Under()
        {
            if (Over(_target)) return _target;
            foreach (var c in _slots) if (Over(c)) return c;
            foreach (var c in _stock) if (Over(c)) return c;
            return null;
        }

        private static bool Over(Cell c)
        {
            return c.Pov && c.Slot.Root.gameObject.activeInHierarchy && Kit.Over(c.Slot.Root);
        }

        /// <summary>
        /// Finds the item a cell stands for: the anvil's target item, the rune chosen for a slot,
        /// or a sample of a stock cell's id.
        /// </summary>
        private ItemDrop.ItemData? ItemOf(Cell c)
        {
            if (c == _target) return RunicCraft.Anvil.Target(CraftHost.AnvilBox);
            // Slot cells read the chosen ids by their index rather than the window cell's own Id.
            string? id = c.Index >= 0 ? _chosen()[c.Index] : _id(c.Pov);
            if (id == null) return null;
            return RunicCraft.Anvil.Sample(id);
        }

        /// <summary>
        /// Builds a cell's tooltip from the window's tooltip text, which is empty when the window
        /// cell has none.
        /// </summary>
        private Tip? TipOf(Cell c)
        {
            if (!c.Pov) return null;
            var tip = _tip(c.Pov);
            string text = tip ? Kit.TipText(tip.m_text) : "";
            int nl = text.IndexOf('\n');
            var item = ItemOf(c);
            // A one-line window tip on a known item is replaced by the item's own tooltip, with
            // mouse hints that depend on which kind of cell it is.
            if (item != null && nl < 0)
            {
                string lmb = BridgeTips.Lmb, rmb = BridgeTips.Rmb;
                if (c == _target) return BridgeTips.Item(item, new[] { lmb, "Pick up", rmb, "To the bag" });
                if (c.Index >= 0) return BridgeTips.Item(item, new[] { lmb, "Take out of the slot" });
                // Stock items that aren't modifiers get only the "To the bag" hint.
                if (!RunicCraft.Defs.IsModifier(_id(c.Pov))) return BridgeTips.Item(item, new[] { rmb, "To the bag" });
                return BridgeTips.Item(item, new[] { lmb, "Use in a slot", rmb, "To the bag" });
            }
            if (text.Length == 0) return null;
            // Otherwise the text up to the first newline becomes the title and the rest becomes
            // the body.
            if (nl >= 0) return BridgeTips.Text(c.Tip, text.Substring(0, nl), text.Substring(nl + 1));
            return BridgeTips.Text(c.Tip, text, "");
        }

        /// <summary>
        /// Height the page needs, as computed by the last full refresh.
        /// </summary>
        public float Fit => _fit;

        public void Released() { }

        public void Dropped() { }

        /// <summary>
        /// Called each frame by the host. The cheap mirroring runs every time; the full copy of the
        /// window's state is throttled.
        /// </summary>
        public void Draw()
        {
            Bar();
            Drop();
            Animate();
            // A change in height forces an immediate refresh, because the upgrade row and button
            // are placed from the bottom edge.
            float h = _root.sizeDelta.y;
            if (h != _h) { _h = h; _next = 0; }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.1f;

            var box = CraftHost.AnvilBox;
            var item = RunicCraft.Anvil.Target(box);
            var me = RunicCraft.Craft.Me();
            int open = RunicCraft.Anvil.SlotsOf(box);
            // Open slots plus the crafter's extra ones; for example, 2 open and 1 extra give 3
            // usable slots.
            int slots = open + me.ExtraSlots;

            _heading.text = L.Id("piece.runicanvil.name", Name);
            Kit.Copy(_info, _title());
            Kit.Copy(_potential, _potentialText());
            Kit.Copy(_action, _actionText());
            var why = _whyText();
            Kit.Copy(_why, why);
            // Takes the colour from the window's text as well; the other labels keep the page's
            // own colours.
            if (why) _why.color = why.color;

            _target.Pov = _targetCell();
            // With no target item, the cell is cleared but stays clickable through its window
            // cell.
            if (item != null) _target.Slot.Set(item);
            else _target.Slot.Clear();

            Slots(open, slots);
            Stock();
            Costs(box, item, slots, me);

            Kit.Mirror(_forgeBtn, _forge(), _buttonLabel(), true);
            Kit.Mirror(_repairBtn, _repair(), _repairLabel(), true);
            Kit.Mirror(_upgradeBtn, _upgrade(), _upgradeLabel(), true);
            // Keeps the upgrade button 50 above the page's bottom edge, centred.
            _upgradeBtn.Root.anchoredPosition = new Vector2((_w - _upgradeBtn.Root.sizeDelta.x) * 0.5f, -(h - 50f));
            // For example, with the upgrade button shown and _stockH = 44, Fit = 416 + 44 + 116 +
            // 40 = 616; with it hidden, 504.
            _fit = StockTop + _stockH + (_upgradeBtn.Root.gameObject.activeSelf ? 116f : 4f) + 40f;
        }

        // The potential bar, with the cost laid over it where PoV shows one.
        private void Bar()
        {
            float w = _bar.sizeDelta.x;
            var fill = _potentialFill();
            // The window's fill width is read as the fraction in its anchorMax.x, clamped to 0 to
            // 1.
            _fill.sizeDelta = new Vector2(fill ? w * Mathf.Clamp01(fill.rectTransform.anchorMax.x) : 0, 8f);
            var cost = _potentialCost();
            bool shown = cost && cost.gameObject.activeSelf;
            // SetActive is called only on a change.
            if (_cost.gameObject.activeSelf != shown) _cost.gameObject.SetActive(shown);
            if (!shown) return;
            // Copies the cost span as fractions. In a 200-wide bar, anchors at 0.3 and 0.5 put the
            // overlay at x 60, 40 wide.
            float from = Mathf.Clamp01(cost.rectTransform.anchorMin.x);
            float to = Mathf.Clamp01(cost.rectTransform.anchorMax.x);
            _cost.anchoredPosition = new Vector2(w * from, 0);
            _cost.sizeDelta = new Vector2(w * Mathf.Max(0, to - from), 8f);
        }

        /// <summary>
        /// Mirrors the first four window slot cells. Slots beyond the window's list lose their
        /// window cell and are skipped.
        /// </summary>
        private void Slots(int open, int slots)
        {
            var cells = _slotCells();
            for (int i = 0; i < _slots.Length; i++)
            {
                var c = _slots[i];
                c.Pov = i < cells.Count ? cells[i] : null;
                if (!c.Pov) continue;
                // Slots at or above the usable count show a lock ghost and no icon. With open = 2
                // and slots = 3, slots 0 and 1 are plain, slot 2 is outlined and slot 3 is locked.
                bool locked = i >= slots;
                var icon = _icon(c.Pov);
                // Shows the window's icon only while it is enabled and has a sprite.
                if (!locked && icon && icon.enabled && icon.sprite) c.Slot.SetIcon(icon.sprite, false);
                else c.Slot.Clear();
                c.Slot.Ghost(locked ? _lock : null, 22f, Palette.Ash);
                // Lit on a slot that is open beyond the anvil's own count.
                c.Own.enabled = !locked && i >= open;
            }
        }

        /// <summary>
        /// Grows the page's stock cells to match the window's list, lays them out when the count
        /// changes, and mirrors each cell's icon, tint and count.
        /// </summary>
        private void Stock()
        {
            var cells = _stockCells();
            // Cells are only ever added; surplus cells are hidden below.
            while (_stock.Count < cells.Count)
                _stock.Add(NewCell(_stockBox, "s" + _stock.Count, StockSize, 30, true));
            // The layout is rebuilt only when the number of cells changes, not when the window
            // moves cells.
            if (_placed != cells.Count)
            {
                _placed = cells.Count;
                Place(cells);
            }
            for (int i = 0; i < _stock.Count; i++)
            {
                var c = _stock[i];
                c.Pov = i < cells.Count ? cells[i] : null;
                // A destroyed or missing window cell reads as false here, through Unity's object
                // bool.
                bool shown = c.Pov;
                if (c.Slot.Root.gameObject.activeSelf != shown) c.Slot.Root.gameObject.SetActive(shown);
                if (!shown) continue;
                var sample = RunicCraft.Anvil.Sample(_id(c.Pov));
                if (sample != null) c.Slot.SetIcon(sample.GetIcon(), false);
                else c.Slot.Clear();
                var icon = _icon(c.Pov);
                // Takes the window icon's tint, while the sprite itself comes from a sample of the
                // cell's id.
                if (icon) c.Slot.SetTint(icon.color);
                var number = _number(c.Pov);
                string text = number ? number.text : "";
                // The text is assigned only on a change.
                if (c.Count!.text != text) c.Count.text = text;
                if (number) c.Count.color = number.color;
            }
        }

        // PoV's stock grid, scaled to the page's width: the widest row sets
        // the pitch, and every cell keeps its place in PoV's layout.
        private void Place(List<RunicAnvilWindow.Cell> stock)
        {
            // top is the first cell's y; run counts consecutive cells on one row, and step is the
            // first x gap seen between neighbours on a row.
            float top = 0, lastY = 0, lastX = 0, step = 0;
            int cols = 1, run = 0;
            for (int i = 0; i < stock.Count; i++)
            {
                var p = ((RectTransform)stock[i].transform).anchoredPosition;
                if (i == 0) top = p.y;
                // Cells within 0.5 of the previous cell's y count as the same row.
                if (i > 0 && Mathf.Abs(p.y - lastY) < 0.5f)
                {
                    run++;
                    if (step <= 0) step = p.x - lastX;
                }
                else run = 1;
                cols = Mathf.Max(cols, run);
                lastY = p.y;
                lastX = p.x;
            }
            // For example, three cells per row at x 0, 50 and 100 give step 50 and cols 3. With _w
            // = 300, the pitch is min(50, 100) = 50 and the scale is 1.
            float pitch = Mathf.Min(50f, Mathf.Floor(_w / cols));
            // When no row has two cells, step stays 0 and the window's spacing is kept as is.
            float scale = step > 0 ? pitch / step : 1;
            _stockH = StockSize;
            for (int i = 0; i < stock.Count; i++)
            {
                var p = ((RectTransform)stock[i].transform).anchoredPosition;
                // The stock band's height is the lowest row's scaled drop plus one cell.
                _stockH = Mathf.Max(_stockH, Mathf.Round((top - p.y) * scale) + StockSize);
                // Centres the window's x about the page's middle; 22 is half of StockSize.
                Put(_stock[i], new Vector2(Mathf.Round(_w * 0.5f + p.x * scale - 22f), -Mathf.Round((top - p.y) * scale)));
            }
        }

        /// <summary>
        /// Fills the dust chips from the forge plan and the upgrade chips from the upgrade cost,
        /// then centres each row.
        /// </summary>
        private void Costs(Container box, ItemDrop.ItemData? item, int slots, RunicCraft.Craft.Crafter me)
        {
            // With no target item there is no plan, so both dust needs are 0 and their chips hide.
            var plan = item != null ? RunicCraft.Craft.Prepare(item, _chosen(), slots, me) : null;
            var store = box ? box.GetComponent<RunicCraft.Anvil.Store>() : null;
            DustChip(_dustChips[0], Dust[0], plan != null ? plan.Dust : 0, store);
            DustChip(_dustChips[1], Dust[1], plan != null ? plan.Divine : 0, store);
            Row(_dustChips, CostTop);

            // Upgrade costs are shown only while the window's upgrade button is active.
            var up = _upgrade() && _upgrade().gameObject.activeSelf ? RunicCraft.Anvil.UpgradeCost(box) : null;
            for (int i = 0; i < _upChips.Length; i++)
            {
                // Each entry is used as (id, need, have). A missing id, or a slot past the list,
                // hides its chip.
                var sample = up != null && i < up.Count ? RunicCraft.Anvil.Sample(up[i].Item1) : null;
                if (sample == null) _upChips[i].Show(false);
                else Fill(_upChips[i], sample, up![i].Item2, up[i].Item3);
            }
            // Places the upgrade row above the upgrade button: 50 for the button, a 10 gap and 36
            // for the chips.
            Row(_upChips, _h - 50f - 10f - 36f);
        }

        /// <summary>
        /// Shows the dust needed, against the dust held in the anvil's store plus the dust in the
        /// bag; it hides the chip when nothing is needed.
        /// </summary>
        private static void DustChip(ReqChip chip, string id, int need, RunicCraft.Anvil.Store? store)
        {
            var sample = need > 0 ? RunicCraft.Anvil.Sample(id) : null;
            if (sample == null)
            {
                chip.Show(false);
                return;
            }
            Fill(chip, sample, need, (store ? store.Count(id) : 0L) + RunicCraft.Anvil.InBag(id));
        }

        private static void Fill(ReqChip chip, ItemDrop.ItemData sample, int need, long have)
        {
            // have is clamped to int.MaxValue for display, while the enough-or-not test compares
            // the full long value.
            chip.Fill(sample.GetIcon(), sample.m_shared.m_name, need, (int)Math.Min(have, int.MaxValue),
                have >= need, false, Loc.Have, 0);
        }

        // The shown chips of a row, centred across the page.
        private void Row(ReqChip[] chips, float top)
        {
            // Starting at -8 cancels the gap after the last chip. Chips 100 and 120 wide give a
            // width of 228, starting at round((_w - 228) / 2).
            float width = -8f;
            foreach (var chip in chips)
                if (chip.Root.gameObject.activeSelf) width += chip.Width + 8f;
            float x = Mathf.Round((_w - width) * 0.5f);
            foreach (var chip in chips)
            {
                if (!chip.Root.gameObject.activeSelf) continue;
                chip.Root.anchoredPosition = new Vector2(x, -top);
                x += chip.Width + 8f;
            }
        }

        /// <summary>
        /// A copy of one flying rune: its image, its path ends in root-local offsets, and T, the
        /// elapsed fraction of its 0.45 s flight, which may pass 1 on the last frame.
        /// </summary>
        private sealed class Flight
        {
            public RectTransform Rt = null!;
            public Image Img = null!;
            public Vector2 From, To;
            public float T;
        }
    }
}

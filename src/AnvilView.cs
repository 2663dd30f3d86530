/*
 * Mirrors the game's Runic Anvil window as a page of the craft panel and sends input back to it.
 * Patch looks up the window's private statics and handlers once and registers the page with
 * CraftHost. Each frame Draw runs the bar, drop and animation code, then at most every 0.1 s
 * copies texts, cells, costs and buttons from the window and lays the rows out. Clicks, drops and
 * button presses go back to the window's own Click, ClickNow and On* handlers. When the Beyond
 * plugin is loaded, its toolbar, hint, storage labels and per-material [+] buttons are mirrored
 * too, each group only if its members resolved.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// Runic Anvil page of the craft panel: mirrors PoV's own anvil window and forwards
    /// clicks on its cells and buttons to it.
    /// </summary>
    internal sealed class AnvilView : ICraftPage
    {
        /// <summary>
        /// Builds every widget once. Vertical positions set here are provisional, because Flow
        /// moves the rows on each refresh. _w is the panel width less 44, e.g. a 500-wide panel
        /// gives 456.
        /// </summary>
        private AnvilView(CraftView view, CraftCover cover)
        {
            _root = cover.Root;
            _w = view.Panel.sizeDelta.x - 44f;
            _lock = Icons.Get("lock");
            _veil = BeyondPersonal.Veil(_root, "beyond veil", 0);
            RectTransform m = _veil.rectTransform;
            // Grows the veil 22 past the left, right and bottom edges and 18 past the top; it
            // stays hidden until Personal turns it on for a personal station.
            m.offsetMin += new Vector2(-22f, -22f);
            m.offsetMax += new Vector2(22f, 18f);
            _veil.gameObject.SetActive(false);

            TextStyle heading = TextStyles.Heading;
            TextStyle info = TextStyles.Legend;
            TextStyle small = TextStyle.Body(14f, Palette.Linen);
            _heading = Ui.Label(_root, "title", heading, 0f, 0f, heading.Baseline(1.3f), _w, Left);
            // The heading's own colour is kept so Personal can restore it after showing Beyond's
            // gold title.
            _headingColor = _heading.color;
            _info = Ui.Label(_root, "info", info, 0f, 0f, WhyStep + info.Baseline(1.3f), _w, Left);
            BuildBeyond(info);

            Ui.Img(Ui.TL(_root, "rule", 0f, 54f, _w, 1f), null, Palette.BrassLine14);

            _target = NewCell(_root, "target", 64, 44, false);
            // Centres the 64-wide target cell on the page at TargetTop; with _w 456 it sits at x
            // 196, y -66.
            Put(_target, new Vector2((_w - 64f) * 0.5f, -TargetTop));
            // A left press on the target while a rune is on the cursor claims the press.
            // _runeArmed is null when the Identify members were not found, so the press is then
            // left alone.
            _target.Input.m_onLeftDown = _ =>
            {
                if (_runeArmed != null && _runeArmed()) _claimPress();
            };

            // The repair button is 220 wide, or narrower when half the space beside the target
            // (less 16) is smaller, so it never reaches the centred target.
            _repairBtn = new GoldButton(_root, "repair", Mathf.Min(220f, (_w - 64f) * 0.5f - 16f), () => _onRepair(), 50, true, TextStyles.BtnDarkText);
            _repairBtn.Root.anchoredPosition = new Vector2(0f, -73f);
            BridgeTips.Bind(_repairBtn.Root, () => BridgeTips.FromGame(_repairHint, _repairTip()));

            // The bar is half the page wide and centred. _fill and _cost are its children, and Bar
            // sizes them from the window's own bar images every frame.
            float barW = Mathf.Round(_w * 0.5f);
            _bar = Ui.TL(_root, "bar", (_w - barW) * 0.5f, 0f, barW, 8f);
            Ui.Img(_bar, null, Palette.Black60);
            _fill = Ui.TL(_bar, "fill", 0f, 0f, 0f, 8f);
            Ui.Img(_fill, null, Rune);
            _cost = Ui.TL(_bar, "cost", 0f, 0f, 0f, 8f);
            Ui.Img(_cost, null, new Color(1f, 0.85f, 0.45f));
            _potential = Ui.Label(_root, "potential", small, 0f, 0f, 14f + small.Baseline(1.3f), _w, Mid);
            _potential.color = Rune;
            // _potentialRest is the label's own offset below its row, so Flow can move the label
            // by the row top and keep that offset.
            _potentialRest = _potential.rectTransform.anchoredPosition.y;

            const float step = 64f;
            // Four 56-wide slots, 64 apart, span 3*64+56 = 248, so this left edge centres the row.
            float left = (_w - 248f) * 0.5f;
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = NewCell(_root, "slot" + i, SlotSize, 38, false);
                _slots[i].Index = i;
                Put(_slots[i], new Vector2(left + i * step, 0f));
                // The Own outline marks a slot granted by the crafter's extra slots rather than by
                // the box; Slots turns it on and off.
                _slots[i].Own = Ui.Img(Ui.Stretch(_slots[i].Slot.Root, "own", 0f),
                                       Skin.Sliced(24, new BoxStyle(8f, Palette.Clear, Color.white, 1.5f), 0), Rune);
                _slots[i].Own.type = Image.Type.Sliced;
                _slots[i].Own.raycastTarget = false;
                _slots[i].Own.enabled = false;
            }

            _action = Ui.Label(_root, "action", TextStyle.Body(15f, Palette.Linen), 0f, 0f, 15f, _w, Mid);
            Kit.OneLine(_action);
            _actionRest = _action.rectTransform.anchoredPosition.y;
            _why = Ui.Label(_root, "why", TextStyle.Body(13f, Palette.Ash), 0f, 0f, 13f, _w, Mid);
            Kit.OneLine(_why);
            _whyRest = _why.rectTransform.anchoredPosition.y;

            for (int i = 0; i < _dustChips.Length; i++) _dustChips[i] = Chip("dust" + i);

            float forgeW = Mathf.Min(300f, _w);
            // Resetting _next after the window's handler makes the next Draw refresh at once
            // instead of waiting out the 0.1 s throttle.
            _forgeBtn = new GoldButton(_root, "forge", forgeW, () => { _onForge(); _next = 0f; }, 50, false, null);
            _forgeBtn.Root.anchoredPosition = new Vector2((_w - forgeW) * 0.5f, 0f);
            BridgeTips.Bind(_forgeBtn.Root, () => BridgeTips.FromGame(_forgeHint, _forgeTip()));

            // Holds the stock cells. Flow sets its top, and Place sets the cell positions inside
            // it.
            _stockBox = Ui.TL(_root, "stock", 0f, 0f, _w, 44f);

            for (int i = 0; i < _upChips.Length; i++) _upChips[i] = Chip("up" + i);
            // The upgrade button's position is set on each refresh, pinned near the bottom of the
            // page, so none is given here.
            _upgradeBtn = new GoldButton(_root, "upgrade", forgeW, () => { _onUpgrade(); _next = 0f; }, 50, true, TextStyles.BtnDarkText);
            BridgeTips.Bind(_upgradeBtn.Root, () => BridgeTips.FromGame(_upgradeHint, _upgradeTip()));
        }

        /// <summary>
        /// Creates a requirement chip under the page root, hidden until a cost fills it.
        /// </summary>
        ReqChip Chip(string name)
        {
            ReqChip chip = new ReqChip(_root, name, true, false);
            chip.Show(false);
            return chip;
        }

        /// <summary>
        /// Builds a mirrored cell whose clicks, hover and tooltip all go through this class. Index
        /// stays -1 unless the caller sets it, which only the rune slots do. The Flash overlay
        /// starts clear and is coloured by Pop. The count flag adds a bottom-right number label,
        /// which only stock cells use.
        /// </summary>
        Cell NewCell(Transform parent, string name, int size, int icon, bool count)
        {
            Cell c = new Cell { Slot = new Slot(parent, name, 0f, 0f, size, icon, null, false) };
            c.Input = Kit.Clicks(c.Slot.Root);
            c.Input.m_onLeftClick = _ => Click(c, PointerEventData.InputButton.Left);
            c.Input.m_onRightClick = _ => Click(c, PointerEventData.InputButton.Right);
            c.Input.m_onPointerEnter = _ => c.Slot.SetHover(true);
            c.Input.m_onPointerExit = _ => c.Slot.SetHover(false);
            BridgeTips.Bind(c.Input, c.Slot.Root, () => TipOf(c));
            c.Flash = Ui.Img(Ui.Stretch(c.Slot.Root, "flash", 0f),
                             Skin.Sliced(24, new BoxStyle(8f, Palette.Clear, Color.white, 2f), 0), Palette.Clear);
            c.Flash.type = Image.Type.Sliced;
            c.Flash.raycastTarget = false;
            if (count)
            {
                TextStyle style = TextStyles.SlotCount;
                c.Count = Ui.LabelBottom(c.Slot.Root, "cnt", style, 1f, -5f, 3f + style.BaselineFromBottom(1f), size,
                                         TextAlignmentOptions.BottomRight);
                c.Count.raycastTarget = false;
            }
            return c;
        }

        void Click(Cell c, PointerEventData.InputButton button)
        {
            // A cell not yet paired with a window cell ignores clicks.
            if (!c.Pov) return;
            // A right click on the target goes to ClickNow as a left click with the extra flag
            // set, inside Anvil.Do for the box. This happens only when ClickNow resolved, the
            // inventory is open and nothing is being dragged. Every other click goes to the
            // window's own Click with the real button.
            if (c == _target && button == PointerEventData.InputButton.Right && _clickNow != null &&
                InventoryGui.instance && CraftHost.Dragged == null)
            {
                // The box and window cell are read before the lambda, so the call uses the values
                // from the moment of the click.
                Container box = CraftHost.AnvilBox;
                RunicAnvilWindow.Cell pov = c.Pov;
                PassiveTree.RunicCraft.Anvil.Do(box, () => _clickNow(box, pov, PointerEventData.InputButton.Left, true));
            }
            else _click(c.Pov, button);
            _next = 0f;
        }

        static void Put(Cell c, Vector2 at)
        {
            // At is the cell's rest position. Pop offsets from it while the cell scales, and Flow
            // compares against it to skip redundant moves.
            c.At = at;
            c.Slot.Root.anchoredPosition = at;
        }

        /// <summary>
        /// Returns the first cell under the pointer, checking the target, then the slots, then the
        /// stock.
        /// </summary>
        Cell Under()
        {
            if (Over(_target)) return _target;
            foreach (Cell c in _slots)
                if (Over(c)) return c;
            foreach (Cell c in _stock)
                if (Over(c)) return c;
            return null;
        }

        static bool Over(Cell c)
        {
            // Requires a paired window cell and an active object, so hidden spare stock cells are
            // never hit.
            return c.Pov && c.Slot.Root.gameObject.activeInHierarchy && Kit.Over(c.Slot.Root);
        }

        /// <summary>A drag released over a cell counts as a left click on it, unless the press
        /// itself started on a cell.</summary>
        void Drop()
        {
            // Drop runs every frame, ahead of the Draw throttle, so it sees both the press frame
            // and the release frame.
            if (Input.GetMouseButtonDown(0)) _pressedOnCell = Under() != null;
            // Acts only on the release frame, and only when the host accepts drops and an item is
            // being dragged.
            if (!Input.GetMouseButtonUp(0) || _pressedOnCell || !CraftHost.TakesDrops || CraftHost.Dragged == null) return;
            Cell c = Under();
            if (c != null) Click(c, PointerEventData.InputButton.Left);
        }

        /// <summary>
        /// Finds the item a cell stands for. The target uses the box's current target item. A rune
        /// slot uses the chosen id at its Index. A stock cell uses the window cell's Id. Null ids
        /// give null.
        /// </summary>
        ItemDrop.ItemData ItemOf(Cell c)
        {
            if (c == _target) return PassiveTree.RunicCraft.Anvil.Target(CraftHost.AnvilBox);
            string id = c.Index >= 0 ? _chosen()[c.Index] : _id(c.Pov);
            if (id == null) return null;
            return PassiveTree.RunicCraft.Anvil.Sample(id);
        }

        /// <summary>
        /// Builds a cell's tooltip from the window's tooltip text. When that text has no line break
        /// and the cell has an item, an item tooltip with mouse-button hints for that kind of cell
        /// is used instead. Otherwise the first line becomes the title and the rest the body, e.g.
        /// "Forge\nCosts 2" gives "Forge" and "Costs 2". With no text and no item it returns null.
        /// </summary>
        Tip TipOf(Cell c)
        {
            if (!c.Pov) return null;
            UITooltip tooltip = _tip(c.Pov);
            string text = tooltip ? Kit.TipText(tooltip.m_text) : "";
            int cut = text.IndexOf('\n');
            ItemDrop.ItemData item = ItemOf(c);
            if (item != null && cut < 0)
            {
                string lmb = BridgeTips.Lmb;
                string rmb = BridgeTips.Rmb;
                if (c == _target) return BridgeTips.Item(item, new[] { lmb, "Pick up", rmb, "To the bag" });
                if (c.Index >= 0) return BridgeTips.Item(item, new[] { lmb, "Take out of the slot" });
                // Stock items that are not modifiers cannot go in a slot, so only the right-click
                // hint is offered.
                if (!Defs.IsModifier(_id(c.Pov))) return BridgeTips.Item(item, new[] { rmb, "To the bag" });
                return BridgeTips.Item(item, new[] { lmb, "Use in a slot", rmb, "To the bag" });
            }
            if (text.Length == 0) return null;
            if (cut >= 0) return BridgeTips.Text(c.Tip, text.Substring(0, cut), text.Substring(cut + 1));
            return BridgeTips.Text(c.Tip, text, "");
        }

        /// <summary>Resolved once: absent Beyond leaves the page byte for byte as before.</summary>
        static void ResolveBeyond()
        {
            const string type = "Beyond.Plugin.Integration.PrivateAnvilPurchaseView";
            // Without the plugin every Beyond delegate stays null, and Beyond() then shows none of
            // its widgets.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("brom8.beyond")) return;
            Type owner = Reflect.Type(type, false);
            if (owner == null)
            {
                Plugin.Log.LogWarning("Runic Anvil: Beyond's PrivateAnvilPurchaseView" +
                                      " is missing; its toolbar, hint and [+] are not drawn.");
                return;
            }
            // Each Begin opens its own lookup group, checked by Reflect.Missing right after. A
            // missing toolbar member therefore drops only the toolbar, and the hint and badges
            // still resolve.
            Reflect.Begin();
            var stock = Reflect.Static<Button>(owner, "_stockButton", true);
            var buy = Reflect.Static<Button>(owner, "_buyModeButton", true);
            if (Reflect.Missing != null)
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing +
                                      " is missing; Beyond's Stock and Buy Materials are not drawn.");
            else
            {
                // The delegates are set only when the whole group resolved, so a null delegate
                // means "not drawn" everywhere it is used.
                _stockSrc = () => stock();
                _buySrc = () => buy();
            }
            Reflect.Begin();
            var hint = Reflect.Static<Text>(owner, "_hint", true);
            if (Reflect.Missing != null)
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing +
                                      " is missing; Beyond's hint is not drawn.");
            else _hintSrc = () => hint();

            Reflect.Begin();
            // The badges are instances of the nested MaterialBadge type, read from the static
            // Badges list. Cell and Button are read from each instance through untyped delegates.
            Type badge = Reflect.Inner(owner, "MaterialBadge", true);
            var badges = Reflect.Static<System.Collections.IList>(owner, "Badges", true);
            var cell = Reflect.Field<RunicAnvilWindow.Cell>(badge, "Cell", true);
            var button = Reflect.Field<Button>(badge, "Button", true);
            if (Reflect.Missing != null)
            {
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing +
                                      " is missing; Beyond's [+] is not drawn.");
                return;
            }
            _badges = () => badges();
            _badgeCell = b => cell(b);
            _badgeButton = b => button(b);
        }

        /// <summary>
        /// Creates Beyond's widgets hidden. half is the room beside the target, min(160, (_w-64)/2
        /// - 10); with _w 456 that is min(160, 186) = 160. When it falls below 76 the storage and
        /// owner labels are never shown.
        /// </summary>
        void BuildBeyond(TextStyle legend)
        {
            float half = Mathf.Min(160f, (_w - 64f) * 0.5f - RowGap);
            _roomOk = half >= 76f;
            _storage = Ui.Label(_root, "storage", legend, 0f, 0f, 66f + legend.Baseline(1.3f), half, Left);
            _storage.color = BeyondPersonal.Gold;
            _owner = Ui.Label(_root, "owner", legend, 0f, 0f, 94f + legend.Baseline(1.3f), half, Left);
            _owner.color = BeyondPersonal.Owner;
            Kit.OneLine(_storage);
            Kit.OneLine(_owner);
            _storage.gameObject.SetActive(false);
            _owner.gameObject.SetActive(false);

            // The toolbar is ToolbarW wide at the right edge. The 88-wide stock button plus a 6
            // gap plus the 160-wide buy button fill its 254, and the hint wraps below at 102 from
            // the top, 44 high.
            float toolbar = _w - ToolbarW;
            // A null source still reaches Press, which then only resets the refresh timer.
            _stockBtn = new GoldButton(_root, "beyond stock", 88f, () => Press(_stockSrc == null ? null : _stockSrc()), 32, true, TextStyles.BtnDarkText);
            _stockBtn.Root.anchoredPosition = new Vector2(toolbar, -66f);
            _stockBtn.Root.gameObject.SetActive(false);
            _buyBtn = new GoldButton(_root, "beyond buy", 160f, () => Press(_buySrc == null ? null : _buySrc()), 32, true, TextStyles.BtnDarkText);
            _buyBtn.Root.anchoredPosition = new Vector2(toolbar + 94f, -66f);
            _buyBtn.Root.gameObject.SetActive(false);
            TextStyle note = TextStyle.Body(13f, Palette.Linen);
            _hintLabel = Ui.Label(_root, "beyond hint", note, 0f, toolbar, 102f + note.Baseline(1.3f),
                                  ToolbarW, Left);
            _hintLabel.textWrappingMode = TextWrappingModes.Normal;
            _hintLabel.overflowMode = TextOverflowModes.Ellipsis;
            _hintLabel.rectTransform.sizeDelta = new Vector2(ToolbarW, 44f);
            _hintLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs on each refresh through Personal, with on meaning the box is a personal anvil. The
        /// labels also need _roomOk. The owner text comes from Beyond's own label when it is
        /// non-empty, and otherwise from the local player's name.
        /// </summary>
        void Beyond(bool on)
        {
            bool show = on && _roomOk;
            if (_storage.gameObject.activeSelf != show) _storage.gameObject.SetActive(show);
            if (_owner.gameObject.activeSelf != show) _owner.gameObject.SetActive(show);
            if (on)
            {
                Kit.Copy(_storage, BeyondPersonal.StorageText);
                Text src = BeyondPersonal.OwnerText;
                if (src && src.text.Length > 0) Kit.Copy(_owner, src);
                else if (Player.m_localPlayer && _owner.text != Player.m_localPlayer.GetPlayerName())
                    _owner.text = Player.m_localPlayer.GetPlayerName();
            }
            Kit.Mirror(_stockBtn, on && _stockSrc != null ? _stockSrc() : null, null, on);
            Kit.Mirror(_buyBtn, on && _buySrc != null ? _buySrc() : null, null, on);
            // The hint is shown only while Beyond's own hint object is active, and its text is
            // copied only then.
            Text note = on && _hintSrc != null ? _hintSrc() : null;
            bool active = note && note.gameObject.activeSelf;
            if (_hintLabel.gameObject.activeSelf != active) _hintLabel.gameObject.SetActive(active);
            if (active) Kit.Copy(_hintLabel, note);
            // Flow reads this flag to give the top area ToolbarH instead of 64.
            _toolbarShown = _stockBtn.Root.gameObject.activeSelf || _hintLabel.gameObject.activeSelf;
            Badges(on);
        }

        /// <summary>
        /// One mirrored cell. Pov is the window cell it copies. Popped records whether the last Pop
        /// had a positive value, so the frame after a pop ends still resets scale and flash. Plus
        /// is created on first need. Src is the Beyond badge button that the [+] presses.
        /// </summary>
        sealed class Cell
        {
            public Slot Slot;
            public UIInputHandler Input;
            public TextMeshProUGUI Count;
            public Image Own;
            public Image Flash;
            public RunicAnvilWindow.Cell Pov;
            public Vector2 At;
            public bool Popped;
            public int Index = -1;
            public RectTransform Plus;
            public Button Src;
            public readonly Tip Tip = new Tip();
        }

        /// <summary>Pairs each of Beyond's material badges with the stock cell it stands for
        /// and shows a [+] on that cell while the badge's button is shown.</summary>
        void Badges(bool on)
        {
            // Src is cleared first, so a cell whose badge is gone loses its [+] below.
            foreach (Cell c in _stock) c.Src = null;
            if (on && _badges != null)
            {
                System.Collections.IList list = _badges();
                for (int i = 0; i < list.Count; i++)
                {
                    RunicAnvilWindow.Cell cell = _badgeCell(list[i]);
                    // The cast makes this a plain reference test. Matching below is also by
                    // reference against each stock cell's Pov.
                    if ((object)cell == null) continue;
                    for (int j = 0; j < _stock.Count; j++)
                        if (ReferenceEquals(_stock[j].Pov, cell)) { _stock[j].Src = _badgeButton(list[i]); break; }
                }
            }
            foreach (Cell c in _stock)
            {
                // A [+] shows only while Beyond's own badge button is active, and it is only
                // hidden later, never destroyed.
                bool show = on && c.Pov && c.Src && c.Src.gameObject.activeSelf;
                if (show && !c.Plus) c.Plus = Plus(c);
                if (c.Plus && c.Plus.gameObject.activeSelf != show) c.Plus.gameObject.SetActive(show);
            }
        }

        RectTransform Plus(Cell c)
        {
            // The disk is clamp(44*0.5, 16, 22) = 22 across and sits in the cell's top-right
            // corner at x 44-22.
            float size = Mathf.Clamp(StockSize * 0.5f, 16f, 22f);
            RectTransform root = Ui.TL(c.Slot.Root, "plus", StockSize - size, 0f, size, size);
            // Goes through Press, so a hidden or disabled badge button is never invoked.
            Kit.Clicks(root).m_onLeftClick = _ => Press(c.Src);
            Image disk = Ui.Img(Ui.Stretch(root, "disk", 0f),
                                Skin.Sliced(24, new BoxStyle(size * 0.5f, BeyondPersonal.Gold, Palette.Clear, 1f), 0),
                                Color.white);
            disk.type = Image.Type.Sliced;
            disk.raycastTarget = false;
            TextStyle style = TextStyles.BtnDarkText;
            // The baseline offset centres one line of text vertically in the disk.
            TextMeshProUGUI txt = Ui.Label(root, "+", style, 0f, 0f, (size - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), size, Mid);
            txt.text = "+";
            txt.color = Palette.Ink;
            txt.raycastTarget = false;
            return root;
        }

        /// <summary>Runs a foreign button on its own click and only its own click: disabled
        /// or hidden buttons never move. The timer starts over so the new state lands this frame.</summary>
        void Press(Button b)
        {
            if (b && b.gameObject.activeSelf && b.interactable) b.onClick.Invoke();
            _next = 0f;
        }

        /// <summary>
        /// Resolves the window's members in one group; if any required one is missing, its name is
        /// returned and the page is never registered. The optional ClickNow, Identify and Beyond
        /// groups are resolved after that, and each only logs and disables its own feature. The
        /// result is the hook error, the anvil error, or whatever CraftHost.Add returns.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            Type t = typeof(RunicAnvilWindow);
            _targetCell = Reflect.Static<RunicAnvilWindow.Cell>(t, "targetCell", true);
            _slotCells = Reflect.Static<List<RunicAnvilWindow.Cell>>(t, "slotCells", true);
            _stockCells = Reflect.Static<List<RunicAnvilWindow.Cell>>(t, "stockCells", true);
            _chosen = Reflect.Static<string[]>(t, "chosen", true);
            _title = Reflect.Static<TMP_Text>(t, "title", true);
            _potentialText = Reflect.Static<TMP_Text>(t, "potentialText", true);
            _actionText = Reflect.Static<TMP_Text>(t, "actionText", true);
            _whyText = Reflect.Static<TMP_Text>(t, "whyText", true);
            _buttonLabel = Reflect.Static<TMP_Text>(t, "buttonLabel", true);
            _upgradeLabel = Reflect.Static<TMP_Text>(t, "upgradeLabel", true);
            _repairLabel = Reflect.Static<TMP_Text>(t, "repairLabel", true);
            _potentialFill = Reflect.Static<Image>(t, "potentialFill", true);
            _potentialCost = Reflect.Static<Image>(t, "potentialCost", true);
            _forge = Reflect.Static<Button>(t, "forge", true);
            _upgrade = Reflect.Static<Button>(t, "upgrade", true);
            _repair = Reflect.Static<Button>(t, "repair", true);
            _forgeTip = Reflect.Static<UITooltip>(t, "forgeTip", true);
            _upgradeTip = Reflect.Static<UITooltip>(t, "upgradeTip", true);
            _repairTip = Reflect.Static<UITooltip>(t, "repairTip", true);
            _id = Reflect.Field<RunicAnvilWindow.Cell, string>("Id", true);
            _icon = Reflect.Field<RunicAnvilWindow.Cell, Image>("Icon", true);
            _number = Reflect.Field<RunicAnvilWindow.Cell, TMP_Text>("Number", true);
            _tip = Reflect.Field<RunicAnvilWindow.Cell, UITooltip>("Tip", true);
            _onForge = Reflect.Call<Action>(t, "OnForge", Type.EmptyTypes, true);
            _onUpgrade = Reflect.Call<Action>(t, "OnUpgrade", Type.EmptyTypes, true);
            _onRepair = Reflect.Call<Action>(t, "OnRepair", Type.EmptyTypes, true);
            _click = Reflect.Call<Action<RunicAnvilWindow.Cell, PointerEventData.InputButton>>(
                t, "Click", new[] { typeof(RunicAnvilWindow.Cell), typeof(PointerEventData.InputButton) }, true);
            // These two are looked up with false and used only behind null checks in DustChip, so
            // their absence does not abort.
            _available = Reflect.Call<Func<Anvil.Store, string, long>>(typeof(Anvil.Store), "Available",
                                                                       new[] { typeof(string) }, false);
            _inBoxes = Reflect.Call<Func<string, int>>(typeof(Anvil), "InBoxes",
                                                       new[] { typeof(string) }, false);
            // The pop and flying members are in the same group, so a missing one also aborts the
            // patch.
            ResolveEffects();
            if (Reflect.Missing != null) return Reflect.Missing;
            BeyondPersonal.Patch();
            Reflect.Begin();
            _clickNow = Reflect.Call<Action<Container, RunicAnvilWindow.Cell,
                                            PointerEventData.InputButton, bool>>(
                t, "ClickNow",
                new[] { typeof(Container), typeof(RunicAnvilWindow.Cell),
                        typeof(PointerEventData.InputButton), typeof(bool) }, true);
            if (Reflect.Missing != null)
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing + " is missing; " +
                                      "a right click on the item does what PoV's own does.");
            Reflect.Begin();
            _runeArmed = Reflect.Call<Func<bool>>(typeof(Identify), "get_Armed", null, true);
            _claimPress = Reflect.Call<Action>(typeof(Identify), "MarkHandled", null, true);
            if (Reflect.Missing != null)
            {
                // Clearing _runeArmed disables the target's press handler even when only
                // MarkHandled was missing.
                _runeArmed = null;
                Plugin.Log.LogWarning("Runic Anvil: " + Reflect.Missing + " is missing; " +
                                      "a rune on the cursor cannot be applied to the item.");
            }
            ResolveBeyond();
            // A hook failure takes precedence; otherwise CraftHost.AnvilMissing is the error, if
            // any.
            string error = CraftHost.Hook(harmony) ?? CraftHost.AnvilMissing;
            if (error != null) return error;
            return CraftHost.Add(harmony, new CraftHost.Window
                   {
                       Name = Name,
                       Id = "povanvil",
                       Pov = PovWindow.Anvil,
                       AtChest = true,
                       Wanted = view => CraftHost.Open(PovWindow.Anvil) && (bool)_targetCell(),
                       Make = (view, cover) => new AnvilView(view, cover),
                       PadHints = h =>
                       {
                           h.Add(Loc.HintPlace, Pad.Btn.A, null, "+");
                           h.Add(Loc.HintQuickMove, Pad.Btn.X, null, "+");
                       },
                   });
        }

        /// <summary>
        /// Runs every frame, ahead of the throttle. It replays the window's pops on the mirrored
        /// cells and launches a copy for each new flying image, flying from the cell that holds the
        /// same sprite to the target. Flying images with no matching cell are skipped.
        /// </summary>
        void Animate()
        {
            Pop(_target, 0.14f);
            foreach (Cell c in _slots) Pop(c, 0.18f);
            foreach (Cell c in _stock) Pop(c, 0.18f);

            List<RectTransform> flying = _flying();
            // Once the window's flying list is empty, the seen set is cleared, so it only holds
            // IDs from the current batch.
            if (flying.Count == 0) _flown.Clear();
            foreach (RectTransform rt in flying)
            {
                if (!rt || !_flown.Add(rt.GetInstanceID())) continue;
                Image img = rt.GetComponent<Image>();
                Cell src = img ? Holder(img.sprite) : null;
                if (src == null) continue;
                Flight f = new Flight { Rt = Ui.TL(_root, "fly", 0f, 0f, 30f, 30f), From = Centre(src), To = Centre(_target) };
                f.Rt.pivot = new Vector2(0.5f, 0.5f);
                f.Img = Ui.Img(f.Rt, img.sprite, Color.white);
                f.Img.preserveAspect = true;
                f.Img.raycastTarget = false;
                _flights.Add(f);
            }
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                Flight f = _flights[i];
                // A flight lasts 0.45 s of unscaled time. e is an ease-out: at t 0.5, e is 0.75.
                // It arcs up to 18 px at e 0.5, shrinks from 1 to 0.45, and fades with alpha 1-e²,
                // which is 0.4375 at t 0.5.
                f.T += Time.unscaledDeltaTime / 0.45f;
                float t = Mathf.Min(1f, f.T);
                float e = 1f - (1f - t) * (1f - t);
                if (f.Rt)
                {
                    f.Rt.anchoredPosition = Vector2.Lerp(f.From, f.To, e) + Vector2.up * Mathf.Sin(e * Mathf.PI) * 18f;
                    float s = Mathf.Lerp(1f, 0.45f, e);
                    f.Rt.localScale = new Vector3(s, s, 1f);
                    f.Img.color = new Color(1f, 1f, 1f, 1f - e * e);
                }
                if (t >= 1f)
                {
                    if (f.Rt) UnityEngine.Object.Destroy(f.Rt.gameObject);
                    _flights.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Scales the cell by 1 + by*sin(t*pi) from the window's Pop value t. With by 0.18 at t 0.5
        /// the scale is 1.18. A 56-wide slot then shifts left and up by 56*0.5*0.18 = 5.04, so it
        /// grows around its centre. With t at 0 the scale returns to 1 and the flash to clear.
        /// </summary>
        static void Pop(Cell c, float by)
        {
            float t = c.Pov ? _pop(c.Pov) : 0f;
            if (t <= 0f && !c.Popped) return;
            c.Popped = t > 0f;
            float scale = 1f + by * Mathf.Sin(t * Mathf.PI);
            RectTransform r = c.Slot.Root;
            float off = r.sizeDelta.x * 0.5f * (scale - 1f);
            r.localScale = new Vector3(scale, scale, 1f);
            r.anchoredPosition = c.At + new Vector2(-off, off);
            // The flash takes the window cell's PopColor with alpha scaled by t; when there is no
            // pop it stays clear.
            Color col = c.Popped ? _popColor(c.Pov) : Palette.Clear;
            col.a *= t;
            c.Flash.color = col;
        }

        /// <summary>The cell showing the given sprite: a filled slot first, then a stock cell
        /// whose item has that icon.</summary>
        Cell Holder(Sprite sprite)
        {
            if (!sprite) return null;
            foreach (Cell c in _slots)
            {
                Image icon = c.Pov ? _icon(c.Pov) : null;
                if (icon && icon.enabled && icon.sprite == sprite) return c;
            }
            foreach (Cell c in _stock)
                if (c.Pov && PassiveTree.RunicCraft.Anvil.Sample(_id(c.Pov))?.GetIcon() == sprite) return c;
            return null;
        }

        /// <summary>
        /// Converts the cell's centre into page coordinates measured from the root's top-left
        /// corner, the same frame the top-left-anchored flight images use.
        /// </summary>
        Vector2 Centre(Cell c)
        {
            RectTransform r = c.Slot.Root;
            return (Vector2)_root.InverseTransformPoint(r.TransformPoint((Vector3)r.rect.center)) -
                   new Vector2(_root.rect.xMin, _root.rect.yMax);
        }

        const string Name = "Runic Anvil";
        /// <summary>
        /// Each step is the height a row takes in Flow when it is shown; a row that is skipped adds
        /// nothing.
        /// </summary>
        const float TargetTop = 66f;
        const float RowGap = 10f;
        const float BarStep = 44f;
        const float SlotsStep = 68f;
        const float ActionStep = 26f;
        const float WhyStep = 28f;
        const float CostStep = 44f;
        const float ForgeStep = 66f;
        const float PersonalFoot = 50f;
        const int SlotSize = 56;
        const int StockSize = 44;
        const float ToolbarW = 254f;
        const float ToolbarH = 80f;
        const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;
        const TextAlignmentOptions Mid = TextAlignmentOptions.Top;
        /// <summary>
        /// Item ids for the two dust costs. Costs pairs index 0 with plan.Dust and index 1 with
        /// plan.Divine.
        /// </summary>
        static readonly string[] Dust = { "PT_AzuriteDust", "PT_DivineAzuriteDust" };
        static readonly Color Rune = new Color(0.45f, 0.85f, 1f);

        /// <summary>
        /// Part of Patch's required group; Animate and Pop depend on these.
        /// </summary>
        static void ResolveEffects()
        {
            _popColor = Reflect.Field<RunicAnvilWindow.Cell, Color>("PopColor", true);
            _pop = Reflect.Field<RunicAnvilWindow.Cell, float>("Pop", true);
            _flying = Reflect.Static<List<RectTransform>>(typeof(RunicAnvilWindow), "flying", true);
        }

        /// <summary>
        /// These refer to the window's statics and are resolved once in Patch, so every page
        /// instance shares them.
        /// </summary>
        static AccessTools.FieldRef<RunicAnvilWindow.Cell> _targetCell;
        static AccessTools.FieldRef<List<RunicAnvilWindow.Cell>> _slotCells, _stockCells;
        static AccessTools.FieldRef<string[]> _chosen;
        static AccessTools.FieldRef<TMP_Text> _title, _potentialText, _actionText, _whyText;
        static AccessTools.FieldRef<TMP_Text> _buttonLabel, _upgradeLabel, _repairLabel;
        static AccessTools.FieldRef<Image> _potentialFill, _potentialCost;
        static AccessTools.FieldRef<Button> _forge, _upgrade, _repair;
        static AccessTools.FieldRef<UITooltip> _forgeTip, _upgradeTip, _repairTip;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, Color> _popColor;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, float> _pop;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, string> _id;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, Image> _icon;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, TMP_Text> _number;
        static AccessTools.FieldRef<RunicAnvilWindow.Cell, UITooltip> _tip;
        static AccessTools.FieldRef<List<RectTransform>> _flying;
        static Action<RunicAnvilWindow.Cell, PointerEventData.InputButton> _click;
        static Action _onForge, _onUpgrade, _onRepair;
        static Action<Container, RunicAnvilWindow.Cell, PointerEventData.InputButton, bool> _clickNow;
        static Func<bool> _runeArmed;
        static Action _claimPress;
        static Func<Anvil.Store, string, long> _available;
        static Func<string, int> _inBoxes;
        static Func<Button> _stockSrc, _buySrc;
        static Func<Text> _hintSrc;
        static Func<System.Collections.IList> _badges;
        static Func<object, RunicAnvilWindow.Cell> _badgeCell;
        static Func<object, Button> _badgeButton;

        readonly RectTransform _root, _bar, _fill, _cost, _stockBox;
        readonly float _w;
        readonly TextMeshProUGUI _heading, _info, _potential, _action, _why;
        readonly Color _headingColor;
        readonly Image _veil;
        readonly GoldButton _forgeBtn, _upgradeBtn, _repairBtn;
        readonly Cell _target;
        readonly List<Flight> _flights = new List<Flight>();
        readonly HashSet<int> _flown = new HashSet<int>();
        readonly Cell[] _slots = new Cell[4];
        readonly List<Cell> _stock = new List<Cell>();
        readonly Sprite _lock;
        readonly ReqChip[] _dustChips = new ReqChip[2];
        readonly ReqChip[] _upChips = new ReqChip[4];
        readonly float _potentialRest, _actionRest, _whyRest;
        readonly Tip _forgeHint = new Tip(), _upgradeHint = new Tip(), _repairHint = new Tip();
        /// <summary>
        /// _h is the last root height seen. _next is the unscaled time of the next refresh, and 0
        /// forces one. _placed is the stock count last laid out, and -1 forces the first Place.
        /// _fit is the height reported through Fit.
        /// </summary>
        float _h, _next;
        float _stockH = 100f;
        int _placed = -1;
        float _fit;
        bool _pressedOnCell;

        TextMeshProUGUI _storage, _owner, _hintLabel;
        GoldButton _stockBtn, _buyBtn;
        bool _roomOk, _toolbarShown;

        sealed class Flight
        {
            public RectTransform Rt;
            public Image Img;
            public Vector2 From, To;
            public float T;
        }

        public float Fit => _fit;
        public void Released() { _next = 0f; }
        public void Dropped() { }

        /// <summary>
        /// Bar, Drop and Animate run every frame. The rest refreshes every 0.1 s, or at once when
        /// the height changes or _next was reset. The order matters: Personal sets _toolbarShown,
        /// and the Costs and Mirror calls set chip and button visibility, all before Flow reads
        /// them.
        /// </summary>
        public void Draw()
        {
            Bar();
            Drop();
            Animate();
            float height = _root.sizeDelta.y;
            if (height != _h) { _h = height; _next = 0f; }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.1f;

            Container box = CraftHost.AnvilBox;
            ItemDrop.ItemData item = Anvil.Target(box);
            Craft.Crafter me = Craft.Me();
            int open = Anvil.SlotsOf(box);
            // Usable slots are the box's open slots plus the crafter's extra ones.
            int slots = open + me.ExtraSlots;
            bool personal = BeyondPersonal.Kind(box) == BeyondPersonal.Station.Anvil;
            float foot = personal ? PersonalFoot : 0f;

            Personal(personal);
            Kit.Copy(_info, _title());
            Kit.Copy(_potential, _potentialText());
            Kit.Copy(_action, _actionText());
            TMP_Text why = _whyText();
            Kit.Copy(_why, why);
            if (why) _why.color = why.color;
            _target.Pov = _targetCell();
            if (item != null) _target.Slot.Set(item);
            else _target.Slot.Clear();
            Slots(open, slots);
            Stock();
            Costs(box, item, slots, me, foot);
            Kit.Mirror(_forgeBtn, _forge(), _buttonLabel(), true);
            Kit.Mirror(_repairBtn, _repair(), _repairLabel(), true);
            Kit.Mirror(_upgradeBtn, _upgrade(), _upgradeLabel(), true);
            float y = Flow(personal);
            // Pins the upgrade button at PersonalFoot above the bottom, plus another foot on a
            // personal station.
            _upgradeBtn.Root.anchoredPosition = new Vector2((_w - _upgradeBtn.Root.sizeDelta.x) * 0.5f,
                                                            -(height - PersonalFoot - foot));
            // The page asks for the content height plus the upgrade area (116 + foot) when that
            // button shows, plus 40. For example, content 400 and no personal foot gives 556.
            _fit = y + (_upgradeBtn.Root.gameObject.activeSelf ? 116f + foot : personal ? foot : 4f) + 40f;
        }

        /// <summary>Lays the rows out down the page, skipping empty ones, and returns the
        /// height they take.</summary>
        float Flow(bool personal)
        {
            // The bar starts at 66 + 64 + 10 = 140, or 156 when a personal toolbar takes ToolbarH.
            // Slots then follow at 184, and action text at 252.
            float top = TargetTop + (personal && _toolbarShown ? ToolbarH : 64f) + RowGap;
            Top(_bar, 0f, top);
            Top(_potential.rectTransform, _potentialRest, top);
            top += BarStep;
            foreach (Cell c in _slots)
                if (c.At.y != -top) Put(c, new Vector2(c.At.x, -top));
            top += SlotsStep;
            if (_action.text.Length > 0) { Top(_action.rectTransform, _actionRest, top); top += ActionStep; }
            if (_why.text.Length > 0) { Top(_why.rectTransform, _whyRest, top); top += WhyStep; }
            if (_dustChips[0].Root.gameObject.activeSelf || _dustChips[1].Root.gameObject.activeSelf)
            { Row(_dustChips, top); top += CostStep; }
            if (_forgeBtn.Root.gameObject.activeSelf) { Top(_forgeBtn.Root, 0f, top); top += ForgeStep; }
            Top(_stockBox, 0f, top);
            return top + _stockH;
        }

        /// <summary>
        /// Places rt's top at rest below the row top, writing only when the value changes.
        /// </summary>
        static void Top(RectTransform rt, float rest, float top)
        {
            Vector2 p = rt.anchoredPosition;
            if (p.y != rest - top) rt.anchoredPosition = new Vector2(p.x, rest - top);
        }

        /// <summary>
        /// Shows the veil and Beyond's gold title on a personal station. Otherwise it shows the
        /// localized anvil name, with Name as the fallback text, in the saved colour.
        /// </summary>
        void Personal(bool on)
        {
            if (_veil.gameObject.activeSelf != on) _veil.gameObject.SetActive(on);
            string title = on ? BeyondPersonal.Title : null;
            _heading.text = !string.IsNullOrEmpty(title) ? title : Texts.Get("piece.runicanvil.name", Name);
            Color color = on ? BeyondPersonal.Gold : _headingColor;
            if (_heading.color != color) _heading.color = color;
            Beyond(on);
        }

        /// <summary>
        /// Copies the window's bar as fractions of this bar's width. For example, width 228 with
        /// cost anchors 0.4 to 0.6 gives a segment at x 91.2, 45.6 wide. Fractions are clamped to
        /// 0..1.
        /// </summary>
        void Bar()
        {
            float width = _bar.sizeDelta.x;
            Image fill = _potentialFill();
            _fill.sizeDelta = new Vector2(fill ? width * Mathf.Clamp01(fill.rectTransform.anchorMax.x) : 0f, 8f);
            Image cost = _potentialCost();
            bool shown = cost && cost.gameObject.activeSelf;
            if (_cost.gameObject.activeSelf != shown) _cost.gameObject.SetActive(shown);
            if (!shown) return;
            float a = Mathf.Clamp01(cost.rectTransform.anchorMin.x);
            float b = Mathf.Clamp01(cost.rectTransform.anchorMax.x);
            _cost.anchoredPosition = new Vector2(width * a, 0f);
            _cost.sizeDelta = new Vector2(width * Mathf.Max(0f, b - a), 8f);
        }

        /// <summary>
        /// Slots from index slots upward are locked: they show a lock ghost and no icon. Slots from
        /// open to slots get the Own outline. For example, open 2 with 1 extra gives slots 3, so
        /// slot 2 is outlined and slot 3 is locked.
        /// </summary>
        void Slots(int open, int slots)
        {
            List<RunicAnvilWindow.Cell> cells = _slotCells();
            for (int i = 0; i < _slots.Length; i++)
            {
                Cell c = _slots[i];
                c.Pov = i < cells.Count ? cells[i] : null;
                if (!c.Pov) continue;
                bool locked = i >= slots;
                Image icon = _icon(c.Pov);
                if (!locked && icon && icon.enabled && icon.sprite) c.Slot.SetIcon(icon.sprite, false);
                else c.Slot.Clear();
                c.Slot.Ghost(locked ? _lock : null, 22f, Palette.Ash);
                c.Own.enabled = !locked && !(i < open);
            }
        }

        void Stock()
        {
            // The cell pool only grows; cells past the window's count are hidden, not removed.
            List<RunicAnvilWindow.Cell> stock = _stockCells();
            while (_stock.Count < stock.Count) _stock.Add(NewCell(_stockBox, "s" + _stock.Count, StockSize, 30, true));
            // The grid is laid out again only when the stock count changes.
            if (_placed != stock.Count) { _placed = stock.Count; Place(stock); }
            for (int i = 0; i < _stock.Count; i++)
            {
                Cell c = _stock[i];
                c.Pov = i < stock.Count ? stock[i] : null;
                if (c.Slot.Root.gameObject.activeSelf != (bool)c.Pov) c.Slot.Root.gameObject.SetActive(c.Pov);
                if (!c.Pov) continue;
                ItemDrop.ItemData item = PassiveTree.RunicCraft.Anvil.Sample(_id(c.Pov));
                // The icon comes from the sample item, while tint and count text are copied from
                // the window's cell.
                if (item != null) c.Slot.SetIcon(item.GetIcon(), false);
                else c.Slot.Clear();
                Image icon = _icon(c.Pov);
                if (icon) c.Slot.SetTint(icon.color);
                TMP_Text number = _number(c.Pov);
                string text = number ? number.text : "";
                if (c.Count.text != text) c.Count.text = text;
                if (number) c.Count.color = number.color;
            }
        }

        /// <summary>Lays the stock cells out in PoV's own grid, scaled to fit the page and
        /// centred on it.</summary>
        void Place(List<RunicAnvilWindow.Cell> stock)
        {
            // The first pass takes the column count as the longest run of consecutive cells on one
            // row (y within 0.5), and the gap as the x step of the first neighbouring pair.
            float top = 0f, prev = 0f, left = 0f, gap = 0f;
            int columns = 1, run = 0;
            for (int i = 0; i < stock.Count; i++)
            {
                Vector2 at = ((RectTransform)stock[i].transform).anchoredPosition;
                if (i == 0) top = at.y;
                if (i > 0 && Mathf.Abs(at.y - prev) < 0.5f)
                {
                    run++;
                    if (gap <= 0f) gap = at.x - left;
                }
                else run = 1;
                columns = Mathf.Max(columns, run);
                prev = at.y;
                left = at.x;
            }
            // Cells are scaled so that columns fit the page, at most 50 each. For example, gap 60
            // with 8 columns on 456 gives size 50 and scale 0.833; with no gap the scale is 1.
            float size = Mathf.Min(50f, Mathf.Floor(_w / columns));
            float scale = gap > 0f ? size / gap : 1f;
            _stockH = StockSize;
            for (int i = 0; i < stock.Count; i++)
            {
                Vector2 at = ((RectTransform)stock[i].transform).anchoredPosition;
                _stockH = Mathf.Max(_stockH, Mathf.Round((top - at.y) * scale) + StockSize);
                // Treats the window's x as an offset from its centre line, and y as a distance
                // below the first cell. _stockH becomes the deepest row plus one cell height.
                Put(_stock[i], new Vector2(Mathf.Round(_w * 0.5f + at.x * scale - StockSize * 0.5f),
                                           -Mathf.Round((top - at.y) * scale)));
            }
        }

        /// <summary>
        /// Dust chips come from the plan for the target item with the chosen runes and usable
        /// slots; with no item both are hidden. Upgrade chips show only while the window's upgrade
        /// button is active. Their row sits 10+36 above the upgrade button, measured from the last
        /// seen height.
        /// </summary>
        void Costs(Container box, ItemDrop.ItemData item, int slots, Craft.Crafter me, float foot)
        {
            Craft.Plan plan = item != null ? Craft.Prepare(item, _chosen(), slots, me) : null;
            Anvil.Store store = box ? box.GetComponent<Anvil.Store>() : null;
            DustChip(_dustChips[0], Dust[0], plan != null ? plan.Dust : 0, store);
            DustChip(_dustChips[1], Dust[1], plan != null ? plan.Divine : 0, store);
            List<(string, int, long)> up =
                _upgrade() && _upgrade().gameObject.activeSelf ? Anvil.UpgradeCost(box) : null;
            for (int i = 0; i < _upChips.Length; i++)
            {
                ItemDrop.ItemData sample = up != null && i < up.Count ? PassiveTree.RunicCraft.Anvil.Sample(up[i].Item1) : null;
                if (sample == null) { _upChips[i].Show(false); continue; }
                Fill(_upChips[i], sample, up[i].Item2, up[i].Item3);
            }
            Row(_upChips, _h - PersonalFoot - foot - RowGap - 36f);
        }

        static void DustChip(ReqChip chip, string id, int need, Anvil.Store store)
        {
            ItemDrop.ItemData sample = need > 0 ? PassiveTree.RunicCraft.Anvil.Sample(id) : null;
            if (sample == null) { chip.Show(false); return; }
            // Have counts the store's stock, through Available when it resolved and Count
            // otherwise, or 0 with no store, plus the bag plus other boxes when InBoxes resolved.
            Fill(chip, sample, need, (store ? _available != null ? _available(store, id) : store.Count(id) : 0) +
                                     PassiveTree.RunicCraft.Anvil.InBag(id) + (_inBoxes?.Invoke(id) ?? 0));
        }

        static void Fill(ReqChip chip, ItemDrop.ItemData sample, int need, long have)
        {
            // The count is capped at int.MaxValue, and the chip is marked met when have reaches
            // need.
            chip.Fill(sample.GetIcon(), sample.m_shared.m_name, need, (int)Math.Min(have, int.MaxValue),
                      have >= need, false, Loc.Have, 0);
        }

        void Row(ReqChip[] chips, float top)
        {
            // Starting at -8 cancels the gap after the last chip. For example, chips 100 and 120
            // wide give 228, centred as one row.
            float width = -8f;
            foreach (ReqChip c in chips) if (c.Root.gameObject.activeSelf) width += c.Width + 8f;
            float left = Mathf.Round((_w - width) * 0.5f);
            foreach (ReqChip c in chips)
                if (c.Root.gameObject.activeSelf) { c.Root.anchoredPosition = new Vector2(left, -top); left += c.Width + 8f; }
        }
    }
}

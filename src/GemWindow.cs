/*
 * Shows another mod's gem board panel, found by reflection, inside a PanelWindow: the panel's
 * board is enlarged under a scaler and the window is sized and placed around it. Patch resolves
 * the panel type and hooks the module's skill view to open the window through WindowGroup. It also
 * keeps the pad away from vanilla's recipe list and the bag's dialogs while this window holds it,
 * and flags newly synced home hexes. Each drawn frame runs ScaleBoard, Restyle, PadCells and
 * PadTurn in that order, while Placed and Size fit the window over the crafting panel. Forgot
 * clears every per-board cache so a rebuilt board starts fresh, and Lesson drives the other mod's
 * gem tutorial against a Sheet built without its constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Valheiman.Api;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.PovSkills {
    /// The skill-gem board inside our own window: the filters line sits under the header, the board is scaled up,
    /// and the window grows with big boards.
    internal sealed class GemWindow : PanelWindow {
        /// <summary>
        /// The single instance; the static Harmony patches and lesson delegates reach the window
        /// state through it.
        /// </summary>
        internal static readonly GemWindow It = new GemWindow();
        /// <summary>
        /// Used by both ScaleBoard and Size, so the enlarged board and the window that fits it stay
        /// in step; a 400-wide board is drawn 500 wide.
        /// </summary>
        private const float BoardScale = 1.25f;
        /// <summary>
        /// Height of one filters line; Furnish doubles it when WindowGroup.Mutes is set.
        /// </summary>
        private const float FilterLine = 40f;
        /// <summary>
        /// Values of InventoryGui.ActiveGroup that PadTurn compares and sets.
        /// </summary>
        private const int TreeGroup = 1, CraftGroup = 2, SkillsGroup = 3;
        /// <summary>
        /// Reused buffer for GetComponentsInChildren in Restyle; it is cleared after each pass.
        /// </summary>
        private static readonly List<Image> Imgs = new List<Image>();
        /// <summary>
        /// Buffer for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right, so index 2 is the top-right corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Reused argument array for the two reflected Tick calls; the player slot is emptied after
        /// each call.
        /// </summary>
        private static readonly object[] LessonArgs = new object[2];

        /// <summary>
        /// A null _starterTick means the lesson is off; EveryFrame and LessonClosedStep both check
        /// it.
        /// </summary>
        private static MethodInfo _starterTick, _tutorTick;
        private static Func<Player, bool> _starterWaiting, _tutorDone, _tutorBindDone;
        private static Action _starterHide, _starterBagClosed, _tutorHide, _tutorBagClosed;
        private static Func<string> _hostedBy;
        /// <summary>
        /// Filled in only as needed by LessonStep, since the Sheet is built without its
        /// constructor.
        /// </summary>
        private static object _sheet;
        private static AccessTools.FieldRef<object, InventoryGui> _sheetGui;
        private static AccessTools.FieldRef<object, GameObject> _sheetOpener;
        private static AccessTools.FieldRef<object, object> _sheetBoard;
        private static AccessTools.FieldRef<InventoryGui, Animator> _guiAnim;
        private static Player _lessonPlayer;
        /// <summary>
        /// _lessonBroken is handed by ref to Plugin.Guard. _skip and _off carry results out of the
        /// cached Skip and Off delegates, which take no arguments.
        /// </summary>
        private static bool _lessonBroken, _skip, _off;
        /// <summary>
        /// Starts true so the first PadCells pass also looks at the home hexes.
        /// </summary>
        private static bool _homesNew = true;

        /// <summary>
        /// Filled by More from the panel type; board, boardBox, links and title are required, the
        /// rest may stay null.
        /// </summary>
        private FieldInfo _board, _boardBox, _links, _title, _banner, _homeCaption, _hexes, _homes;
        /// Click and hover call into the board panel's private methods.
        private MethodInfo _click, _hover;

        private readonly ForeignSkin _skin = new ForeignSkin();
        private RectTransform _scaler, _row;
        /// <summary>
        /// Home icons that already got handlers; the hover handlers are added with +=, so padding
        /// an icon twice would call the hover twice.
        /// </summary>
        private readonly HashSet<Component> _paddedHomes = new HashSet<Component>();
        /// <summary>
        /// _padCells marks the hexes as padded for this board. _snug is false on the first Size
        /// after showing, so that call uses the default W and H.
        /// </summary>
        private bool _padCells, _snug;
        /// <summary>
        /// -1 means the pad has not been turned since the window was shown or the pad went off.
        /// </summary>
        private int _group = -1;
        private float _curW, _curH, _skinAt, _filterH;
        /// <summary>
        /// The placement inputs and results last written by Placed, so an unchanged frame writes no
        /// transforms.
        /// </summary>
        private RectTransform _placedBy;
        private Vector3 _placedCorner, _placedWorld;
        private float _placedUnderW, _placedW, _placedUp;
        private Vector2 _placedAt;
        /// <summary>
        /// Cache for HintWidth, keyed on the text component, text, font and font size.
        /// </summary>
        private TMP_Text _hintOf;
        private string _hintText;
        private TMP_FontAsset _hintFont;
        private float _hintSize, _hintW;

        /// <summary>
        /// Describes the foreign panel to the base class: its type name and its constructor
        /// signature and arguments.
        /// </summary>
        private GemWindow() {
            Name = "Skill gem window";
            Type = "PassiveTree.Gems.GemBoardPanel";
            Feature = "gems";
            TipKey = "ui.item.type.gem";
            TipWord = "Skill gem";
            Icon = "hexagon";
            IconFallback = "diamond";
            TabIcon = "spark";
            CtorTypes = new[] { typeof(RectTransform), typeof(TMP_FontAsset), typeof(InventoryGui) };
            // The panel gets the host rect, no font and the current InventoryGui.
            CtorArgs = host => new object[] { host, null, InventoryGui.instance };
        }

        /// <summary>
        /// Returns null on success or a reason string. Hooks looked up with a false flag are
        /// skipped when absent, but a failure in Resolve or WindowGroup.Add stops before HexTips
        /// and the lesson are set up.
        /// </summary>
        internal static string Patch(Harmony harmony) {
            string why = It.Resolve();
            if (why != null) return why;

            Type module = Reflect.Type("PassiveTree.Gear.Module", false);
            MethodInfo showSkills = module == null ? null : Reflect.Method(module, "ShowSkills", null, false);
            if (showSkills != null) harmony.Patch(showSkills, postfix: new HarmonyMethod(typeof(GemWindow), nameof(ShowSkillsPostfix)));
            // The postfix BagPad can only clear a true result of PadNav.Dialogs.
            MethodInfo pad = Reflect.Method(typeof(PadNav), "Dialogs", new[] { typeof(InventoryGui) }, false);
            if (pad != null) harmony.Patch(pad, postfix: new HarmonyMethod(typeof(GemWindow), nameof(BagPad)));
            /// While our window is shown, vanilla's recipe list doesn't take the pad.
            MethodInfo recipes = Reflect.Method(typeof(InventoryGui), "UpdateRecipeGamepadInput", System.Type.EmptyTypes, false);
            if (recipes != null) harmony.Patch(recipes,
                prefix: new HarmonyMethod(typeof(GemWindow), nameof(NoRecipePad)));
            /// When the board syncs its home hexes, the new ones are padded on the next frame.
            Type boardType = Reflect.Type("PassiveTree.Gems.GemBoardPanel", false);
            // Without SyncHomes, only the first PadCells pass pads the home hexes.
            MethodInfo synced = boardType == null ? null : Reflect.Method(boardType, "SyncHomes", null, false);
            if (synced != null) harmony.Patch(synced, postfix: new HarmonyMethod(typeof(GemWindow), nameof(HomesSynced)));
            string why2 = WindowGroup.Add(harmony, It);
            if (why2 != null) return why2;
            HexTips.Patch(harmony);
            Lesson(harmony);
            return null;
        }

        /// <summary>
        /// The lesson is wired only when GemCutWindow has "chosen" and GemStarter exists. After
        /// Reflect.Begin, lookups flagged true are required, and Reflect.Missing afterwards gives
        /// the reason to switch it off.
        /// </summary>
        private static void Lesson(Harmony harmony) {
            if (Reflect.Info(typeof(GemCutWindow), "chosen", false) == null) return;
            Type starter = Reflect.Type("PassiveTree.Gems.GemStarter", false);
            if (starter == null) return;
            Reflect.Begin();
            Type sheetType = Reflect.Type("PassiveTree.Gear.Sheet", true);
            Type tutor = Reflect.Type("PassiveTree.Gems.GemTutorial", true);
            // Both Tick methods are looked up with the signature (Player, Sheet).
            Type[] tickArgs = new[] { typeof(Player), sheetType };
            _starterTick = sheetType == null ? null : Reflect.Method(starter, "Tick", tickArgs, true);
            _starterWaiting = Reflect.Call<Func<Player, bool>>(starter, "Waiting", new[] { typeof(Player) }, true);
            _starterHide = Reflect.Call<Action>(starter, "Hide", System.Type.EmptyTypes, true);
            _starterBagClosed = Reflect.Call<Action>(starter, "OnBagClosed", System.Type.EmptyTypes, true);
            _tutorTick = sheetType == null || tutor == null ? null : Reflect.Method(tutor, "Tick", tickArgs, true);
            _tutorDone = tutor == null ? null : Reflect.Call<Func<Player, bool>>(tutor, "Done", new[] { typeof(Player) }, true);
            _tutorHide = tutor == null ? null : Reflect.Call<Action>(tutor, "Hide", System.Type.EmptyTypes, true);
            // OnBagClosed and BindDone are optional; LessonClosed falls back to Hide, and
            // LessonStep treats a missing BindDone as not done.
            _tutorBagClosed = tutor == null ? null : Reflect.Call<Action>(tutor, "OnBagClosed", System.Type.EmptyTypes, false);
            _tutorBindDone = tutor == null ? null : Reflect.Call<Func<Player, bool>>(tutor, "BindDone", new[] { typeof(Player) }, false);
            _sheetGui = Reflect.Field<InventoryGui>(sheetType, "gui", true);
            _sheetOpener = Reflect.Field<GameObject>(sheetType, "skillsTab", true);
            _sheetBoard = Reflect.Field<object>(sheetType, "boardPanel", true);
            _guiAnim = Reflect.Field<InventoryGui, Animator>("m_animator", true);
            AccessTools.FieldRef<object, int> layer = Reflect.Field<int>(sheetType, "layer", true);
            Type enumType = Reflect.Inner(sheetType, "Layer", true);
            /// The lesson ticks against a Sheet built without its constructor, its layer set to Character;
            /// a missing member turns the lesson off.
            _hostedBy = Reflect.Call<Func<string>>(Reflect.Getter(typeof(Equipment), "HostedBy", true), true);
            string why = Reflect.Missing ?? (Enum.IsDefined(enumType, "Character") ? null : "PoV PassiveTree.Gear.Sheet.Layer.Character");
            if (why == null) {
                try {
                    // GetUninitializedObject skips Sheet's constructor, so only layer is set here
                    // and gui, skillsTab and boardPanel are filled by LessonStep.
                    _sheet = FormatterServices.GetUninitializedObject(sheetType);
                    layer.Invoke(_sheet) = Convert.ToInt32(Enum.Parse(enumType, "Character"));
                    // LessonClosedStep runs after the crafting host hides; a non-null return is a
                    // reason to switch the lesson off.
                    why = CraftHost.AfterHide(harmony, LessonClosedStep);
                } catch (Exception e) { why = e.Message; }
            }
            // On any reason, _starterTick is nulled, which keeps EveryFrame and LessonClosedStep
            // from running the lesson.
            if (why == null) return;
            _starterTick = null;
            Plugin.Log.LogWarning(It.Name + ": PoV's gem lesson is not shown under TalmeVik: " + why);
        }

        /// <summary>
        /// The static LessonStep takes no arguments, so the player is passed through _lessonPlayer.
        /// Once Guard sets _lessonBroken, the lesson stops for good.
        /// </summary>
        protected override void EveryFrame(Player player) {
            if (_starterTick == null || _lessonBroken) return;
            _lessonPlayer = player;
            Plugin.Guard(ref _lessonBroken, "PoV's gem lesson", LessonStep, HideLessons);
        }

        private static void LessonClosedStep() {
            if (_starterTick != null) Plugin.Guard(ref _lessonBroken, "PoV's gem lesson", LessonClosed, HideLessons);
        }

        /// <summary>
        /// Passed to Guard as the failure action, so a thrown lesson step hides both prompts.
        /// </summary>
        private static readonly Action HideLessons = () => { _starterHide(); _tutorHide(); };

        /// <summary>
        /// Runs only with a player, a hosting Equipment, a badge rect and the inventory animator's
        /// "visible" set. The starter ticks first while it waits; if its Tick returns true the
        /// tutorial is hidden, otherwise the tutorial ticks when still owed.
        /// </summary>
        private static readonly Action LessonStep = () => {
            Player player = _lessonPlayer;
            if (player == null || _hostedBy() == null || !It.BadgeRect) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !_guiAnim(gui).GetBool("visible")) return;
            bool waiting = _starterWaiting(player);
            // && binds tighter than ||: the tutorial is owed while not done, or, when OnBagClosed
            // exists, while BindDone is absent or false.
            bool order = !_tutorDone(player) || _tutorBagClosed != null && (_tutorBindDone == null || !_tutorBindDone(player));
            if (!waiting && !order) return;
            // Each Sheet field is compared before it is written, so the gui, badge and board stay
            // current after a rebuild without writing them every frame.
            if (_sheetGui(_sheet) != gui) _sheetGui(_sheet) = gui;
            if (_sheetOpener(_sheet) != It.BadgeRect.gameObject) _sheetOpener(_sheet) = It.BadgeRect.gameObject;
            if (_sheetBoard(_sheet) != It.Board) _sheetBoard(_sheet) = It.Board;
            LessonArgs[0] = player;
            LessonArgs[1] = _sheet;
            if (waiting && (bool)_starterTick.Invoke(null, LessonArgs)) _tutorHide();
            else if (order) _tutorTick.Invoke(null, LessonArgs);
            // Frees the player reference; the Sheet stays in slot 1.
            LessonArgs[0] = null;
        };

        /// <summary>
        /// Runs only while an Equipment hosts; the tutorial closes before the starter.
        /// </summary>
        private static readonly Action LessonClosed = () => {
            if (_hostedBy() == null) return;
            (_tutorBagClosed ?? _tutorHide)();
            _starterBagClosed();
        };

        /// <summary>
        /// Failure action for the pad guards; It.Broken is handed to Guard alongside it.
        /// </summary>
        private static readonly Action RetireIt = () => It.Retire();

        /// <summary>
        /// Vanilla's recipe pad is skipped whenever the window is wanted and shown.
        /// </summary>
        private static readonly Action Skip = () => {
            _skip = It.Want && It.Dlg != null && It.Dlg.Shown;
        };

        /// <summary>
        /// The bag's dialogs give up the pad only while this window is on top and the pad works
        /// outside the board.
        /// </summary>
        private static readonly Action Off = () => {
            _off = It.Want && It.Dlg != null && It.Dlg.PadManual && Dialog.Top == It.Dlg;
        };

        /// <summary>
        /// A Harmony prefix that returns false skips UpdateRecipeGamepadInput. _skip is reset
        /// first, so if the guard fails before Skip sets it, vanilla runs.
        /// </summary>
        private static bool NoRecipePad() {
            _skip = false;
            Plugin.Guard(ref It.Broken, It.Name, Skip, RetireIt);
            return !_skip;
        }

        /// While our window is on top and the pad works outside the board, the bag's dialogs don't hold the pad.
        private static void BagPad(ref bool __result) {
            // A false result is left as is; only true can be turned off.
            if (!__result) return;
            _off = false;
            Plugin.Guard(ref It.Broken, It.Name, Off, RetireIt);
            if (_off) __result = false;
        }

        private static void ShowSkillsPostfix() {
            WindowGroup.Go(It);
        }

        /// <summary>
        /// Typing needs the gem search field to exist and hold focus; CanType only needs it to
        /// exist.
        /// </summary>
        internal override bool Typing => WindowGroup.GemSearch != null && WindowGroup.GemSearch.Focused;
        internal override bool CanType => WindowGroup.GemSearch != null;

        /// <summary>
        /// Click takes (string, InputButton) and Hover takes (string, bool); without Click no hexes
        /// are padded.
        /// </summary>
        protected override void More(Type type) {
            _board = Reflect.Info(type, "board", true);
            _boardBox = Reflect.Info(type, "boardBox", true);
            _links = Reflect.Info(type, "links", true);
            _title = Reflect.Info(type, "title", true);
            _banner = Reflect.Info(type, "banner", false);
            _homeCaption = Reflect.Info(type, "homeCaption", false);
            _hexes = Reflect.Info(type, "hexes", false);
            _homes = Reflect.Info(type, "homes", false);
            _click = Reflect.Method(type, "Click", new[] { typeof(string), typeof(PointerEventData.InputButton) }, false);
            _hover = Reflect.Method(type, "Hover", new[] { typeof(string), typeof(bool) }, false);
        }

        private static void HomesSynced() { _homesNew = true; }

        /// <summary>
        /// The hexes are padded once per board; the home hexes again after each SyncHomes, skipping
        /// icons already in _paddedHomes.
        /// </summary>
        private void PadCells() {
            if (_click == null)
                return;
            if (!_padCells) {
                if (_hexes?.GetValue(Board) is IDictionary cells) {
                    _padCells = true;
                    foreach (DictionaryEntry cell in cells) PadCell(cell.Value as Component, cell.Key);
                }
            }
            /// Home hexes are recounted when synced; icons not padded yet get padded.
            if (_homesNew && _homes?.GetValue(Board) is IDictionary homes) {
                _homesNew = false;
                // With no homes and nothing padded before, there is nothing to add or prune.
                if (homes.Count == 0 && _paddedHomes.Count == 0) return;
                /// Destroyed icons leave the set.
                _paddedHomes.RemoveWhere(c => !c);
                foreach (DictionaryEntry cell in homes) {
                    // HashSet.Add returns false for an icon already padded, so each icon gets its
                    // handlers once.
                    if (!(cell.Value is Component icon) || !_paddedHomes.Add(icon)) continue;
                    PadCell(icon, cell.Key);
                }
            }
        }

        /// <summary>
        /// Reuses the cell's UIInputHandler or adds one. The board is captured now, so the handlers
        /// keep calling the panel that existed at padding time.
        /// </summary>
        private void PadCell(Component cell, object id) {
            if (!cell) return;
            object board = Board;
            UIInputHandler handler = cell.GetComponent<UIInputHandler>() ?? cell.gameObject.AddComponent<UIInputHandler>();
            // Clicks are forwarded only with the pad on and not on a frame when that mouse button
            // was released; assigning with = replaces any earlier click handler.
            handler.m_onLeftClick = h => {
                if (!Pad.On || Input.GetMouseButtonUp(0)) return;
                _click.Invoke(board, new object[] { id, PointerEventData.InputButton.Left });
            };
            handler.m_onRightClick = h => {
                if (!Pad.On || Input.GetMouseButtonUp(1)) return;
                _click.Invoke(board, new object[] { id, PointerEventData.InputButton.Right });
            };
            /// A hex the pad moves onto becomes the pad's default and gets the board's hover.
            RectTransform rt = (RectTransform)cell.transform;
            handler.m_onPointerEnter += h => {
                if (!Pad.On) return;
                Dlg.PadDefault = rt;
                _hover?.Invoke(board, new object[] { id, true });
            };
            handler.m_onPointerExit += h => { if (Pad.On) _hover?.Invoke(board, new object[] { id, false }); };
        }

        /// <summary>
        /// With no gui or the pad off, the turn is reset and the ring hidden. The first turn puts
        /// the pad on the board (group 3). When the game moves it to crafting (2), it goes to the
        /// other side: from the board to the tree (1), otherwise back to the board.
        /// </summary>
        private void PadTurn() {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !Pad.On) { Dlg.PadManual = false; _group = -1; NoRing(); return; }
            int group = gui.ActiveGroup;
            /// The pad starts on the board; from the crafting group it turns to the other side.
            if (_group < 0) group = SkillsGroup;
            else if (group == CraftGroup)
                group = _group == SkillsGroup ? TreeGroup : SkillsGroup;
            // SetActiveGroup runs only when the group actually changes.
            if (group != gui.ActiveGroup) CraftState.SetActiveGroup(gui, group, false);
            _group = group;
            // Outside the board the pad is manual, so the board's default hex and our ring stay
            // out of it.
            Dlg.PadManual = group != SkillsGroup;
            if (Dlg.PadManual) NoRing();
        }

        /// Our pad ring hides while the pad works outside the board.
        private void NoRing() {
            Transform ring = Dlg.Panel.Find("padfocus");
            if (ring && ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
        }

        /// <summary>
        /// The root image stops catching rays and turns clear, the panel is anchored at (-32, -196)
        /// with the default size, and the named backdrops are hidden. The filters line is built
        /// only when WindowGroup.GemFilterStep exists.
        /// </summary>
        protected override void Furnish() {
            Image scrim = Dlg.Root.GetComponent<Image>();
            if (scrim) { scrim.raycastTarget = false; scrim.color = Palette.Clear; }
            Ui.Place(Dlg.Panel, 1f, 1f, -32f, -196f, W, H);
            foreach (Transform t in Host.GetComponentsInChildren<Transform>(true))
                if (t.name == "Opaque underlay" || t.name == "Crafting wood") t.gameObject.SetActive(false);
            if (WindowGroup.GemFilterStep == null) return;
            // One line is 40 high, two lines with Mutes make 80; the row itself is 8 shorter, so
            // 72.
            _filterH = (WindowGroup.Mutes ? 2 : 1) * FilterLine;
            _row = Ui.TL(Dlg.Panel, "povgemfilter", 28f, Dlg.ContentTop, Dlg.InnerW, _filterH - 8f);
            /// The filters line sits above the board, so the board starts below it.
            Host.anchoredPosition -= new Vector2(0f, _filterH);
            Host.sizeDelta -= new Vector2(0f, _filterH);
        }

        /// <summary>
        /// Resets everything tied to the old board: scaler, size, placement, padding, pad group and
        /// the shared filters row.
        /// </summary>
        protected override void Forgot() {
            base.Forgot();
            _scaler = null;
            CraftHost.CoverCraft(Name, false);
            _snug = false;
            _curW = _curH = 0f;
            _placedBy = null;
            /// A new board needs its hexes padded again.
            _padCells = false;
            _homesNew = true;
            _paddedHomes.Clear();
            _group = -1;
            _row = null;
            WindowGroup.GemRow = null;
            WindowGroup.GemDimmed.Clear();
        }

        /// <summary>
        /// Publishes or withdraws the filters row, then places the window. Hiding also resets the
        /// size and pad state so the next show starts from the defaults.
        /// </summary>
        protected override void Placed(bool shown) {
            if (_row) {
                WindowGroup.GemRow = shown ? _row : null;
                if (!shown) WindowGroup.GemDimmed.Clear();
            }
            if (!shown) { _snug = false; _group = -1; Dlg.PadManual = false; }
            // Without a raised crafting host, the window moves by TabsView.Below - 32.
            float raise = CraftHost.Raised ? 0f : TabsView.Below - 32f;
            /// With the crafting panel open, the window is placed over it.
            RectTransform under = shown && InventoryGuiPatches.Craft != null ? InventoryGuiPatches.Craft.Panel : null;
            // An inactive crafting panel counts as none, so the fixed spot is used.
            if (under && !under.gameObject.activeInHierarchy) under = null;
            CraftHost.CoverCraft(Name, shown);
            // Switching to another crafting panel, or to none, forces a full placement.
            if (under != _placedBy) _placedBy = null;
            if (!shown) return;
            // Sized before placing, since the offset below uses _curW.
            Size();
            if (!under) {
                Vector2 spot = new Vector2(-32f, -196f + raise);
                Vector2 at = Dlg.Panel.anchoredPosition;
                if (at.x != spot.x || at.y != spot.y) Dlg.Panel.anchoredPosition = spot;
                return;
            }
            under.GetWorldCorners(Corners);
            float underW = under.rect.width;
            /// Unchanged inputs skip the transform writes.
            if (_placedBy && Corners[2].Equals(_placedCorner) && underW == _placedUnderW && _curW == _placedW
                && raise == _placedUp && Dlg.Panel.anchoredPosition.Equals(_placedAt)
                && Dlg.Panel.position.Equals(_placedWorld)) return;
            Dlg.Panel.position = Corners[2];
            // The pivot goes to the crafting panel's top-right corner, then shifts left by half
            // the width difference; a 600-wide panel under a 500-wide window gives 50 left, and a
            // wider window gives no shift.
            Dlg.Panel.anchoredPosition += new Vector2(-Mathf.Max(0f, (underW - _curW) * 0.5f), raise);
            _placedBy = under;
            _placedCorner = Corners[2];
            _placedUnderW = underW;
            _placedW = _curW;
            _placedUp = raise;
            _placedAt = Dlg.Panel.anchoredPosition;
            _placedWorld = Dlg.Panel.position;
        }

        /// <summary>
        /// The first call after showing keeps the default W and H. After that, a board at least 100
        /// by 100 sets the width from close button, visible tabs, banner text, filters line and the
        /// scaled board, and the height from the scaled board and home row.
        /// </summary>
        private void Size() {
            RectTransform board = _snug && Board != null ? _board.GetValue(Board) as RectTransform : null;
            _snug = true;
            float w = W, h = H;
            if (board && board.sizeDelta.x >= 100f && board.sizeDelta.y >= 100f) {
                float need = 56f + Dlg.Close.Root.sizeDelta.x + 12f;
                foreach (Tb tab in Tabs) if (tab.Root.gameObject.activeSelf) need += tab.Root.sizeDelta.x + 6f;
                /// What the window adds around the board.
                Vector2 kept = Dlg.Panel.sizeDelta - Host.sizeDelta;
                /// The banner's text has to fit.
                TMP_Text hint = _banner?.GetValue(Board) as TMP_Text;
                if (hint != null && hint) need = Mathf.Max(need, HintWidth(hint) + 32f + kept.x);
                /// So has the filters line, up to the default width.
                if (_row) need = Mathf.Max(need, Mathf.Min(W, WindowGroup.GemRowNeed + kept.x));
                // A 400 by 320 board without homes needs 400*1.25+20 = 520 plus the window's
                // margins.
                w = Mathf.Max(need, board.sizeDelta.x * BoardScale + 20f + kept.x);
                // For that board: max(400, 320*1.25+148 = 548) = 548, plus the margins.
                h = Mathf.Max(400f, (board.sizeDelta.y + HomeRow(board)) * BoardScale + 148f) + kept.y;
            }
            // Changes under half a pixel are ignored, so the dialog isn't resized every frame.
            if (Mathf.Abs(w - _curW) < .5f && Mathf.Abs(h - _curH) < .5f) return;
            _curW = w;
            _curH = h;
            Dlg.SetSize(w, h);
            /// The board fills the content below the filters line.
            Host.sizeDelta = new Vector2(Dlg.InnerW, Dlg.ContentH - (_row ? _filterH : 0f));
            if (_row) _row.sizeDelta = new Vector2(Dlg.InnerW, _filterH - 8f);
            // The footer tabs are laid out again for the new height.
            WindowGroup.FootTabs(Tabs, h);
        }

        /// <summary>
        /// Extra height for the home row, zero when there are no homes; a 320-high board gives 24 +
        /// 2*304/8 = 100.
        /// </summary>
        private float HomeRow(RectTransform board) {
            if (!(_homes?.GetValue(Board) is IDictionary homes) || homes.Count <= 0) return 0f;
            return 24f + 2f * (board.sizeDelta.y - 16f) / 8f;
        }

        /// Measured again only when the text, font or size changes.
        private float HintWidth(TMP_Text hint) {
            string text = hint.text;
            // Returns the cached width when the component, text, font and size all match.
            if (hint == _hintOf && text == _hintText && hint.font == _hintFont && hint.fontSize == _hintSize) return _hintW;
            _hintOf = hint;
            _hintText = text;
            _hintFont = hint.font;
            _hintSize = hint.fontSize;
            return _hintW = hint.GetPreferredValues(text).x;
        }

        /// <summary>
        /// The board is scaled before the images are restyled, and the hexes are padded before the
        /// pad is turned onto them.
        /// </summary>
        protected override void Drawn() {
            ScaleBoard();
            Restyle();
            PadCells();
            PadTurn();
            TMP_Text title = _title.GetValue(Board) as TMP_Text;
            /// The board's title shows our word.
            if (title != null && title && title.text != Word) title.text = Word;
        }

        /// The board's box, board and links move under a scaler that enlarges them; its pivot keeps the board
        /// centred in the panel.
        private void ScaleBoard() {
            // The scaler is made once per board under the panel's first child, stretched over it,
            // and the box, board, links and caption are moved into it.
            if (Host.childCount == 0) return;
            RectTransform root = Host.GetChild(0) as RectTransform;
            if (!root) return;
            if (!_scaler) {
                _scaler = new GameObject("povboardscale", typeof(RectTransform)).GetComponent<RectTransform>();
                _scaler.SetParent(root, false);
                _scaler.gameObject.layer = root.gameObject.layer;
                _scaler.anchorMin = Vector2.zero;
                _scaler.anchorMax = Vector2.one;
                foreach (FieldInfo info in new[] { _boardBox, _board, _links }) {
                    RectTransform piece = info.GetValue(Board) as RectTransform;
                    if (piece != null && piece) piece.SetParent(_scaler, false);
                }
                /// The home caption scales with the board.
                Component caption = _homeCaption?.GetValue(Board) as Component;
                if (caption != null && caption) caption.transform.SetParent(_scaler, false);
                _scaler.localScale = new Vector3(BoardScale, BoardScale, 1f);
            }
            // The content is taken as at least 400 high; cy is the middle of the area below a 138
            // top band and 10 of bottom margin.
            float height = Mathf.Max(400f, root.rect.height);
            float cy = 138f + (height - 148f) * 0.5f;
            /// The board's centre, home row included.
            float ch = cy;
            if (_board.GetValue(Board) is RectTransform part && part) ch = -part.anchoredPosition.y + (part.sizeDelta.y + HomeRow(part)) * 0.5f;
            // The pivot is solved so the board's centre, ch below the top, lands at cy after
            // scaling. With height 400, cy = 264; a board at y -104 and 320 high gives ch = 264
            // and pivot y = 1 - (330-264)/100 = 0.34.
            Vector2 pivot = new Vector2(0.5f, 1f - (BoardScale * ch - cy) / ((BoardScale - 1f) * height));
            if (_scaler.pivot == pivot) return;
            _scaler.pivot = pivot;
            // The offsets are zeroed again so the scaler still exactly fills its parent after the
            // pivot change.
            _scaler.offsetMin = _scaler.offsetMax = Vector2.zero;
        }

        /// Every frame the foreign skin is ticked; every half second the board's images that use the crafting
        /// panel's sprite or item_background are glassed.
        private void Restyle() {
            // The skin ticks every frame; the image pass runs at most every half second of
            // unscaled time, so it also runs while game time is paused.
            _skin.Tick(Host);
            if (Time.unscaledTime < _skinAt) return;
            _skinAt = Time.unscaledTime + .5f;
            InventoryGui gui = InventoryGui.instance;
            Image craftWood = gui && gui.m_recipeDecription
                ? gui.m_recipeDecription.transform.parent?.GetComponent<Image>() : null;
            // The sprite of the recipe description's parent image; null when that chain is
            // missing.
            Sprite glow = craftWood ? craftWood.sprite : null;
            Host.GetComponentsInChildren(true, Imgs);
            foreach (Image img in Imgs) {
                Sprite spr = img.sprite;
                // Images without a sprite are skipped; with no glow sprite, every sprite differs
                // from it, so only item_background is glassed.
                if (!spr || spr != glow && spr.name != "item_background") continue;
                VanillaSkin.Glass(img);
            }
            // Emptied so the shared buffer holds no images between passes.
            Imgs.Clear();
        }
    }
}

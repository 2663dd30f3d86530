/*
 * Redraws a hidden anvil window from another assembly as a themed page, driving it only through
 * members found by reflection. Patch binds the window's static fields, methods and recipe
 * accessors, then registers the page with CraftHost. Each Draw hides the original window and
 * routes mouse drops. It reads the two items from slots (0,0) and (1,0) of the open container and
 * rebuilds the tooltip cards only when a cached input changes. At most every 0.1s it copies texts,
 * slot contents and button states. Clicks on cells, buttons and frames call the window's own
 * handlers and zero _next, so the next Draw refreshes at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.PovSkills;

/// <summary>
/// Path of Valheiman's Looking-Glass Anvil, redrawn as an overlay: the
/// two sockets, the texts and the buttons follow PoV's own window, and
/// the two items' tooltip cards sit above the panel, where the unique
/// item's pickable properties get a clickable frame.
/// </summary>
internal sealed class GlassAnvilView : ICraftPage {
  private const string Name = "Looking-Glass Anvil";
  private const int CellSize = 64;
  private const float CellsTop = 70f;
  private const float NoteTop = 166f;
  private const float CountTop = 216f;
  private const float OddsTop = 262f;
  private const float WavesTop = 284f;
  private const float StrikeTop = 312f;
  private const TextAlignmentOptions Mid = TextAlignmentOptions.Top;
  private const TextAlignmentOptions Left = TextAlignmentOptions.TopLeft;

  private static Sprite _thin;
  private static Sprite _thick;
  private static bool _noModel;
  /// <summary>
  /// Bound once in Patch to static members of the window type. CraftHost.Add is reached only after
  /// every lookup resolved, so a registered page never sees these unset.
  /// </summary>
  private static AccessTools.FieldRef<RectTransform> _window;
  private static AccessTools.FieldRef<MonoBehaviour> _rareCell, _uniqueCell;
  private static AccessTools.FieldRef<Button> _strike, _less, _more;
  private static AccessTools.FieldRef<TMP_Text> _title, _note, _counter, _odds, _waves, _level;
  private static AccessTools.FieldRef<TMP_Text> _rareCaption, _uniqueCaption;
  private static AccessTools.FieldRef<UITooltip> _strikeTip;
  /// <summary>
  /// Open instance accessors: each takes the object to read, such as a cell component, a recipe or
  /// a recipe property.
  /// </summary>
  private static AccessTools.FieldRef<object, InventoryElement> _element;
  private static AccessTools.FieldRef<InventoryGui, Container> _container;
  private static Action<int> _step;
  private static Func<bool> _strikeNow;
  private static AccessTools.FieldRef<object> _recipe;
  private static AccessTools.FieldRef<string> _chosen;
  private static Action<string> _pick;
  private static AccessTools.FieldRef<object, IList> _choices;
  private static AccessTools.FieldRef<object, string> _error;
  private static AccessTools.FieldRef<object, object> _gear;
  private static AccessTools.FieldRef<object, object> _legacy;
  private static Func<object, string> _keyOf;
  private static Func<bool> _details;

  private readonly RectTransform _root;
  private readonly float _w;
  private readonly TextMeshProUGUI _heading;
  private readonly TextMeshProUGUI _rareLabel;
  private readonly TextMeshProUGUI _uniqueLabel;
  private readonly TextMeshProUGUI _noteLabel;
  private readonly TextMeshProUGUI _countLabel;
  private readonly TextMeshProUGUI _oddsLabel;
  private readonly TextMeshProUGUI _wavesLabel;
  private readonly TextMeshProUGUI _levelLabel;
  private readonly Cell _rare;
  private readonly Cell _unique;
  private readonly GoldButton _lessBtn;
  private readonly GoldButton _moreBtn;
  private readonly GoldButton _strikeBtn;
  /// <summary>
  /// Restored in Released; Draw calls Hide on it every frame.
  /// </summary>
  private Unseen _pov;
  /// <summary>
  /// Unscaled time before which Draw skips the copy step; setting it to 0 forces a copy on the next
  /// Draw.
  /// </summary>
  private float _next;
  private bool _pressedOnCell;
  private readonly RectTransform _panel;
  private readonly RectTransform _cardsAt;
  private readonly TooltipHost.Card _rareCard;
  private readonly TooltipHost.Card _uniqueCard;
  private readonly Action _layRare;
  private readonly Action _layUnique;
  /// <summary>
  /// Last inputs compared by Cards; any difference triggers a Rebuild.
  /// </summary>
  private ItemDrop.ItemData _kRare;
  private ItemDrop.ItemData _kUnique;
  private bool _kDetails;
  private bool _kOk;
  private int _kRoom;
  private float _kScale;
  /// <summary>
  /// The recipe object seen when the items last changed. While _waiting, a different recipe object
  /// counts as the answer and causes one more rebuild.
  /// </summary>
  private object _waitedOn;
  private bool _waiting;
  /// <summary>
  /// Non-null only during Rebuild, where Lay reads it for the card being built.
  /// </summary>
  private Tip _tip;
  private HashSet<string> _keys;
  private Vector2 _rareSize;
  private Vector2 _uniqueSize;
  private float _roomW;
  private float _roomH;
  /// <summary>
  /// Incremented for every card copy, so each copy gets a new number.
  /// </summary>
  private int _version;
  /// <summary>
  /// Items named in the last missing-row warning, so each pair is logged only once.
  /// </summary>
  private ItemDrop.ItemData _warnedRare;
  private ItemDrop.ItemData _warnedUnique;
  private string _paintedChosen;
  /// <summary>
  /// Set by Frames when a pickable property found no row on the unique card.
  /// </summary>
  private bool _missed;

  /// <summary>
  /// Returns null when the window type is absent, so nothing is registered. Returns a text naming
  /// the first problem when a lookup or check fails, and otherwise the result of CraftHost.Add.
  /// </summary>
  internal static string Patch(Harmony harmony) {
    Reflect.Begin();
    Type type = Reflect.Type("PassiveTree.Encounters.Mirror.GreatAnvilWindow", false);
    if (type == null) {
      Plugin.Log.LogInfo("Looking-Glass Anvil: not in this Path of Valheiman (7.1 and later)");
      return null;
    }
    _window = Reflect.Static<RectTransform>(type, "window", true);
    _rareCell = Reflect.Static<MonoBehaviour>(type, "rareCell", true);
    _uniqueCell = Reflect.Static<MonoBehaviour>(type, "uniqueCell", true);
    _strike = Reflect.Static<Button>(type, "strike", true);
    _less = Reflect.Static<Button>(type, "less", true);
    _more = Reflect.Static<Button>(type, "more", true);
    _title = Reflect.Static<TMP_Text>(type, "title", true);
    _note = Reflect.Static<TMP_Text>(type, "note", true);
    _counter = Reflect.Static<TMP_Text>(type, "counter", true);
    _odds = Reflect.Static<TMP_Text>(type, "odds", true);
    _waves = Reflect.Static<TMP_Text>(type, "waves", true);
    _level = Reflect.Static<TMP_Text>(type, "level", true);
    _rareCaption = Reflect.Static<TMP_Text>(type, "rareCaption", true);
    _uniqueCaption = Reflect.Static<TMP_Text>(type, "uniqueCaption", true);
    _strikeTip = Reflect.Static<UITooltip>(type, "strikeTip", true);
    _step = Reflect.Call<Action<int>>(type, "Step", new Type[] { typeof(int) }, true);
    _strikeNow = Reflect.Call<Func<bool>>(type, "Strike", Type.EmptyTypes, true);
    Type cell = Reflect.Inner(type, "Cell", true);
    _element = Reflect.Field<InventoryElement>(cell, "Element", true);
    _container = Reflect.Field<InventoryGui, Container>("m_currentContainer", true);
    _recipe = Reflect.Static<object>(type, "recipe", true);
    _chosen = Reflect.Static<string>(type, "chosen", true);
    _pick = Reflect.Call<Action<string>>(type, "Pick", new Type[] { typeof(string) }, true);
    Type recipe = Reflect.Type("PassiveTree.Encounters.Mirror.ReflectionRecipe", true);
    _choices = Reflect.Field<IList>(recipe, "Choices", true);
    _error = Reflect.Field<string>(recipe, "Error", true);
    Type property = Reflect.Inner(recipe, "Property", true);
    _gear = Reflect.Field<object>(property, "Gear", true);
    _legacy = Reflect.Field<object>(property, "Legacy", true);
    _keyOf = Reflect.Call<Func<object, string>>(property, "KeyOf", new Type[] { typeof(object) }, true);
    _details = Reflect.Call<Func<bool>>(Reflect.Getter(typeof(Tips), "DetailsHeld", true), true);
    // Every lookup above has already run by this point. A non-null value here is returned as is,
    // and nothing is registered.
    if (Reflect.Missing != null) {
      return Reflect.Missing;
    }
    // Click casts the cell component to IPointerClickHandler; this check makes a mismatch fail
    // here, at patch time.
    if (!typeof(IPointerClickHandler).IsAssignableFrom(cell)) {
      return "PoV " + cell.FullName.Replace('+', '.') + " (not a click handler)";
    }
    // TooltipHost.Cards runs only when PovModel.Resolve returned null.
    string missing = PovModel.Resolve() ?? TooltipHost.Cards();
    if (missing != null) {
      return missing;
    }
    CraftHost.GlassOpen = Shown;
    return CraftHost.Add(harmony, new CraftHost.Window {
      Name = Name,
      Id = "povglass",
      Pov = PovWindow.Glass,
      AtChest = true,
      Wanted = view => CraftHost.Open(PovWindow.Glass),
      Make = (view, cover) => new GlassAnvilView(view, cover),
      PadHints = hints => {
        hints.Add(Loc.HintPlace, Pad.Btn.A, null, "+");
        hints.Add(Loc.HintQuickMove, Pad.Btn.X, null, "+");
      },
    });
  }

  /// <summary>
  /// False when the window is destroyed or inactive, since Unity's bool conversion treats a
  /// destroyed object as false.
  /// </summary>
  private static bool Shown() {
    RectTransform window = _window();
    return window && window.gameObject.activeInHierarchy;
  }

  private readonly Tip _strikeHint = new Tip();
  private readonly List<Frame> _frames = new List<Frame>();
  /// <summary>
  /// int.MinValue never equals a real count (-1 or more), so the first Cards call always rebuilds.
  /// </summary>
  private int _kCount = int.MinValue;
  /// <summary>
  /// True so the first Paint after frames exist always styles them.
  /// </summary>
  private bool _repaint = true;

  private GlassAnvilView(CraftView view, CraftCover cover) {
    _root = cover.Root;
    // Content width: the panel width minus 44.
    _w = view.Panel.sizeDelta.x - 44f;
    TextStyle heading = TextStyles.Heading;
    TextStyle legend = TextStyles.Legend;
    TextStyle body = TextStyle.Body(14f, Palette.Linen);
    _heading = Ui.Label(_root, "title", heading, 0f, 0f, heading.Baseline(1.3f), _w, Left);
    Ui.Img(Ui.TL(_root, "rule", 0f, 54f, _w, 1f), null, Palette.BrassLine14);
    // The cell centres sit 60 either side of the middle, 120 apart. Each left edge is its centre
    // minus 32, half of CellSize. With _w = 400: rare at 108, unique at 228.
    float gap = 120f;
    _rare = NewCell("rare", _w * 0.5f - gap * 0.5f - 32f, () => _rareCell());
    _unique = NewCell("unique", _w * 0.5f + gap * 0.5f - 32f, () => _uniqueCell());
    float captionTop = 140f;
    float captionW = 160f;
    // Each 160-wide caption is centred on its cell's centre (middle ∓60, minus 80).
    _rareLabel = Ui.Label(_root, "rare caption", legend, 0f, _w * 0.5f - gap * 0.5f - captionW * 0.5f, captionTop + legend.Baseline(1.3f), captionW, Mid);
    _uniqueLabel = Ui.Label(_root, "unique caption", legend, 0f, _w * 0.5f + gap * 0.5f - captionW * 0.5f, captionTop + legend.Baseline(1.3f), captionW, Mid);
    _noteLabel = Ui.Label(_root, "note", TextStyle.Body(15f, Palette.Linen), 0f, 0f, NoteTop + 15f, _w, Mid);
    _noteLabel.textWrappingMode = TextWrappingModes.Normal;
    _countLabel = Ui.Label(_root, "count", TextStyle.Body(16f, Palette.Gold), 0f, 0f, CountTop + 22f, _w, Mid);
    _lessBtn = new GoldButton(_root, "less", 42f, () => Step(-1), 34, false, null);
    // The 42-wide minus and plus buttons are centred 177 either side of the middle (left edge =
    // centre minus 21).
    _lessBtn.Root.anchoredPosition = new Vector2(_w * 0.5f - 177f - 21f, -CountTop);
    _lessBtn.SetLabel("-");
    _moreBtn = new GoldButton(_root, "more", 42f, () => Step(1), 34, false, null);
    _moreBtn.Root.anchoredPosition = new Vector2(_w * 0.5f + 177f - 21f, -CountTop);
    _moreBtn.SetLabel("+");
    _oddsLabel = Ui.Label(_root, "odds", body, 0f, 0f, OddsTop + body.Baseline(1.3f), _w, Mid);
    _wavesLabel = Ui.Label(_root, "waves", TextStyle.Body(14f, Palette.Ash), 0f, 0f, WavesTop + body.Baseline(1.3f), _w, Mid);
    float strikeW = 280f;
    // The 280-wide strike button is centred 62 left of the middle. The level text starts 12 past
    // its right edge and is at least 60 wide.
    float strikeX = _w * 0.5f - 62f - strikeW * 0.5f;
    _strikeBtn = new GoldButton(_root, "strike", strikeW, () => {
      _strikeNow();
      // Zeroing _next makes the next Draw show the window's state after the strike.
      _next = 0f;
    }, 50, false, null);
    _strikeBtn.Root.anchoredPosition = new Vector2(strikeX, -StrikeTop);
    BridgeTips.Bind(_strikeBtn.Root, () => BridgeTips.FromGame(_strikeHint, _strikeTip()));
    float levelX = strikeX + strikeW + 12f;
    _levelLabel = Ui.Label(_root, "level", body, 0f, levelX, StrikeTop + 4f + body.Baseline(1.3f), Mathf.Max(60f, _w - levelX), Left);
    _levelLabel.richText = true;
    _levelLabel.textWrappingMode = TextWrappingModes.Normal;
    _panel = view.Panel;
    _cardsAt = Ui.Node(_root, "cards");
    // Anchored to the root's bottom-left corner with a top-left pivot, so the cards hang from that
    // corner. The -22 is half of the 44 removed for _w, and Rebuild widens this node to the full
    // panel width.
    _cardsAt.anchorMin = _cardsAt.anchorMax = Vector2.zero;
    _cardsAt.pivot = TopLeft;
    _cardsAt.anchoredPosition = new Vector2(-22f, -30f);
    _rareCard = new TooltipHost.Card("LanlaNia_GlassRare");
    _uniqueCard = new TooltipHost.Card("LanlaNia_GlassUnique");
    // Made once, so the same delegate is passed to Use on every rebuild.
    _layRare = () => Lay(_rareCard, false);
    _layUnique = () => Lay(_uniqueCard, true);
  }

  /// <summary>
  /// Builds a slot at a whole-pixel x and forwards left and right clicks to the window's matching
  /// cell. Its tooltip is taken from that cell's inventory element.
  /// </summary>
  private Cell NewCell(string name, float x, Func<MonoBehaviour> pov) {
    var cell = new Cell {
      Slot = new Slot(_root, name, 0f, 0f, CellSize, 44, null, false),
      Pov = pov,
    };
    cell.Slot.Root.anchoredPosition = new Vector2(Mathf.Round(x), -CellsTop);
    UIInputHandler clicks = Kit.Clicks(cell.Slot.Root);
    clicks.m_onLeftClick = handler => Click(cell, PointerEventData.InputButton.Left);
    clicks.m_onRightClick = handler => Click(cell, PointerEventData.InputButton.Right);
    clicks.m_onPointerEnter = handler => cell.Slot.SetHover(true);
    clicks.m_onPointerExit = handler => cell.Slot.SetHover(false);
    BridgeTips.Bind(clicks, cell.Slot.Root, () => TipOf(cell));
    return cell;
  }

  /// <summary>
  /// Returns null, so no tooltip shows, when the window's cell or its element is gone.
  /// </summary>
  private Tip TipOf(Cell cell) {
    MonoBehaviour pov = cell.Pov();
    InventoryElement element = pov ? _element(pov) : null;
    if (!element) {
      return null;
    }
    return BridgeTips.FromGame(cell.Tip, element.m_tooltip);
  }

  /// <summary>
  /// Sends a synthetic click with the given button to the window's own cell handler, so placing and
  /// taking items run in that code. It then forces a refresh.
  /// </summary>
  private void Click(Cell cell, PointerEventData.InputButton button) {
    MonoBehaviour pov = cell.Pov();
    if (!pov) {
      return;
    }
    ((IPointerClickHandler)pov).OnPointerClick(new PointerEventData(EventSystem.current) { button = button });
    _next = 0f;
  }

  private void Step(int by) {
    _step(by);
    _next = 0f;
  }

  /// <summary>
  /// Records whether the left press began over a cell. On release, a drag in progress that did not
  /// start on a cell and is dropped over a cell counts as a left click there.
  /// </summary>
  private void Drop() {
    if (Input.GetMouseButtonDown(0)) {
      _pressedOnCell = Under() != null;
    }
    // Every one of these must hold, or the release is ignored: button released this frame, press
    // not on a cell, drops allowed, and an item being dragged.
    if (!Input.GetMouseButtonUp(0) || _pressedOnCell || !CraftHost.TakesDrops || CraftHost.Dragged is null) {
      return;
    }
    Cell cell = Under();
    if (cell != null) {
      Click(cell, PointerEventData.InputButton.Left);
    }
  }

  /// <summary>
  /// Rare is tested first. A cell whose slot is inactive never counts as under the pointer.
  /// </summary>
  private Cell Under() {
    if (Over(_rare)) {
      return _rare;
    }
    if (!Over(_unique)) {
      return null;
    }
    return _unique;
  }

  private static bool Over(Cell cell) {
    return cell.Slot.Root.gameObject.activeInHierarchy && Kit.Over(cell.Slot.Root);
  }

  public float Fit => 402f;

  /// <summary>
  /// Gives the window back its own display, forces a copy, and resets _kCount so the next Cards
  /// call rebuilds.
  /// </summary>
  public void Released() {
    _pov.Restore();
    _next = 0f;
    _kCount = int.MinValue;
  }

  public void Dropped() {
    _rareCard.Drop();
    _uniqueCard.Drop();
  }

  /// <summary>
  /// Order: hide the window, handle drops, then update the cards every frame so frame hovers and
  /// the pulse stay live. Only after that comes the copy step, throttled to once per 0.1s.
  /// </summary>
  public void Draw() {
    _pov.Hide(_window(), false);
    Drop();
    InventoryGui gui = InventoryGui.instance;
    Container container = gui ? _container(gui) : null;
    Inventory inventory = container ? container.GetInventory() : null;
    // Both stay null when no container is open.
    ItemDrop.ItemData rare = inventory?.GetItemAt(0, 0);
    ItemDrop.ItemData unique = inventory?.GetItemAt(1, 0);
    Cards(rare, unique);
    if (Time.unscaledTime < _next) {
      return;
    }
    _next = Time.unscaledTime + 0.1f;
    Kit.Copy(_heading, _title());
    Caption(_rareLabel, _rareCaption());
    Caption(_uniqueLabel, _uniqueCaption());
    Caption(_noteLabel, _note());
    Kit.Copy(_countLabel, _counter());
    Kit.Copy(_oddsLabel, _odds());
    Kit.Copy(_wavesLabel, _waves());
    Kit.Copy(_levelLabel, _level());
    Fill(_rare, rare);
    Fill(_unique, unique);
    Follow(_lessBtn, _less());
    Follow(_moreBtn, _more());
    Kit.Mirror(_strikeBtn, _strike(), null, true);
  }

  /// <summary>
  /// Rebuilds the cards only when the items, the recipe's choice count or error state, the details
  /// key, the free height or the card scale changed, or when a pending recipe arrived. Paint runs
  /// every call either way.
  /// </summary>
  private void Cards(ItemDrop.ItemData rare, ItemDrop.ItemData unique) {
    object recipe = _recipe();
    // -1 marks "no recipe", which differs from any real count, including zero.
    int count = recipe != null ? _choices(recipe).Count : -1;
    bool ok = recipe != null && _error(recipe) == null;
    bool details = _details();
    // Screen height minus the panel and 72 of margins (32 + 8 + 32). With ScreenH 1080 and a
    // 402-high panel this gives 606.
    float roomH = InventoryView.ScreenH - 32f - _panel.sizeDelta.y - 8f - 32f;
    // Compared as a whole number, so sub-pixel changes don't trigger a rebuild.
    int room = Mathf.RoundToInt(roomH);
    float scale = TooltipHost.ScaleUnder(_cardsAt);
    bool changed = rare != _kRare || unique != _kUnique;
    bool answered = _waiting && recipe != _waitedOn;
    if (changed || answered || details != _kDetails || count != _kCount || ok != _kOk || room != _kRoom || scale != _kScale) {
      // Trace: the items change and _waiting becomes true, with _waitedOn set to the recipe read
      // now. A later call sees a different recipe object, so answered is true, it rebuilds, and
      // _waiting becomes false.
      _waiting = changed || _waiting && !answered;
      if (changed) {
        _waitedOn = recipe;
      }
      _kRare = rare;
      _kUnique = unique;
      _kDetails = details;
      _kCount = count;
      _kOk = ok;
      _kRoom = room;
      _kScale = scale;
      Rebuild(rare, unique, recipe, ok, roomH);
    }
    Paint();
  }

  /// <summary>
  /// Clears old frames, sizes the room, then builds each present card through Use and Lay. Both
  /// cards then get one shared scale factor and are placed at the left and right edges.
  /// </summary>
  private void Rebuild(ItemDrop.ItemData rare, ItemDrop.ItemData unique, object recipe, bool ok, float roomH) {
    ClearFrames();
    float width = _panel.sizeDelta.x;
    _cardsAt.sizeDelta = new Vector2(width, 0f);
    // Each card may take half the panel width, less 4.
    _roomW = width * 0.5f - 4f;
    _roomH = Mathf.Max(1f, roomH);
    _rareSize = _uniqueSize = Vector2.zero;
    _missed = false;
    Show(_rareCard, rare != null);
    if (rare != null) {
      _tip = _rareCard.Copy(rare, ++_version);
      _rareCard.Use(_cardsAt, _layRare);
    }
    Show(_uniqueCard, unique != null);
    if (unique != null) {
      // Filled before the unique card is built, because Frames reads it while that card is laid
      // out.
      _keys = Keys(recipe, ok);
      _tip = _uniqueCard.Copy(unique, ++_version);
      _uniqueCard.Use(_cardsAt, _layUnique);
    }
    _tip = null;
    float tallest = Mathf.Max(_rareSize.y * _rareCard.Scale, _uniqueSize.y * _uniqueCard.Scale);
    float widest = Mathf.Max(_rareSize.x * _rareCard.Scale, _uniqueSize.x * _uniqueCard.Scale);
    // One factor of at most 1, shared by both cards. Example: room height 606 and tallest scaled
    // card 800 give 0.7575, unless the width ratio is smaller.
    float fit = Mathf.Min(1f, Mathf.Min(tallest > 0f ? _roomH / tallest : 1f, widest > 0f ? _roomW / widest : 1f));
    if (rare != null) {
      Put(_rareCard, 0f, fit);
    }
    if (unique != null) {
      // Places the unique card's scaled right edge on the panel's right edge.
      Put(_uniqueCard, width - _uniqueSize.x * _uniqueCard.Scale * fit, fit);
    }
    if (_missed) {
      if (rare != _warnedRare || unique != _warnedUnique) {
        _warnedRare = rare;
        _warnedUnique = unique;
        Plugin.Log.LogWarning("Looking-Glass Anvil: a property of " + PrefabOf(unique) + " has no row on the card");
      }
    }
  }

  /// <summary>
  /// Falls back to the shared item name when the item has no drop prefab.
  /// </summary>
  private static string PrefabOf(ItemDrop.ItemData item) {
    if (!item.m_dropPrefab) {
      return item.m_shared.m_name;
    }
    return item.m_dropPrefab.name;
  }

  /// <summary>
  /// Callback for a card build. The root is sized to the room divided by the card's own scale, so
  /// after scaling it spans exactly the room. The tooltip is built from _tip and measured, and on
  /// the unique card the frames are added.
  /// </summary>
  private void Lay(TooltipHost.Card card, bool frames) {
    RectTransform root = card.Root;
    float scale = card.Scale;
    root.anchorMin = root.anchorMax = root.pivot = TopLeft;
    root.sizeDelta = new Vector2(_roomW / scale, _roomH / scale);
    CanvasGroup group = root.GetComponent<CanvasGroup>();
    if (group) {
      // Lets the frame click handlers on this card receive pointer events.
      group.blocksRaycasts = true;
    }
    RectTransform panel = card.Panel;
    panel.anchorMin = panel.anchorMax = panel.pivot = TopLeft;
    panel.anchoredPosition = Vector2.zero;
    if (!panel.gameObject.activeSelf) {
      panel.gameObject.SetActive(true);
    }
    TooltipHost.Build(_tip);
    TooltipHost.NoArrows();
    Vector2 size = TooltipHost.Size();
    if (!frames) {
      _rareSize = size;
      return;
    }
    _uniqueSize = size;
    Frames(card.Item, panel);
  }

  private static void Show(TooltipHost.Card card, bool on) {
    if (card.Root && card.Root.gameObject.activeSelf != on) {
      card.Root.gameObject.SetActive(on);
    }
  }

  /// <summary>
  /// The final scale is the card's own scale times the shared fit, and x is rounded to a whole
  /// pixel.
  /// </summary>
  private static void Put(TooltipHost.Card card, float x, float fit) {
    float scale = card.Scale * fit;
    card.Root.localScale = new Vector3(scale, scale, 1f);
    card.Root.anchoredPosition = new Vector2(Mathf.Round(x), 0f);
  }

  /// <summary>
  /// Empty when the recipe has an error. Otherwise it holds the keys of all choices; null keys are
  /// skipped and duplicates collapse.
  /// </summary>
  private static HashSet<string> Keys(object recipe, bool ok) {
    var keys = new HashSet<string>();
    if (!ok) {
      return keys;
    }
    foreach (object choice in _choices(recipe)) {
      string key = KeyOfChoice(choice);
      if (key != null) {
        keys.Add(key);
      }
    }
    return keys;
  }

  /// <summary>
  /// Uses the Gear value when present, and otherwise the Legacy value.
  /// </summary>
  private static string KeyOfChoice(object prop) {
    object gear = _gear(prop);
    if (gear != null) {
      return _keyOf(gear);
    }
    return _keyOf(_legacy(prop));
  }

  /// <summary>
  /// Matches implicits, then affixes, to tooltip rows in order. Claimed rows can't match twice. A
  /// matched name row also takes the next row when that row is muted and its text equals the affix
  /// effect. Only affixes whose key is among the choices get a frame.
  /// </summary>
  private void Frames(ItemDrop.ItemData unique, RectTransform panel) {
    if (_keys.Count == 0) {
      return;
    }
    PovModel model = PovModel.Build(unique, _kDetails);
    if (model == null) {
      // _noModel is static, so this warning is logged once for all items.
      if (!_noModel) {
        Plugin.Log.LogWarning("Looking-Glass Anvil: Path of Valheiman gave no item model for " + PrefabOf(unique) + "; its properties are not framed");
      }
      _noModel = true;
      return;
    }
    List<Tip.Row> rows = _tip.Rows;
    bool[] claimed = new bool[rows.Count];
    foreach (List<PovModel.Affix> list in new List<PovModel.Affix>[] { model.Implicits, model.Affixes }) {
      foreach (PovModel.Affix affix in list) {
        string key = affix.Source != null ? _keyOf(affix.Source) : null;
        bool pickable = key != null && _keys.Contains(key);
        string effect = ItemPaint.Norm(affix.Effect);
        int first = RowOf(rows, claimed, ItemPaint.Norm(ItemPaint.Words(affix.Name)), effect);
        if (first < 0) {
          // Only a missing pickable affix raises the warning; other unmatched affixes are ignored.
          _missed |= pickable;
        } else {
          claimed[first] = true;
          int last = first;
          if (first + 1 < rows.Count && !claimed[first + 1] && rows[first + 1].Muted && effect.Length > 0 && ItemPaint.Norm(rows[first + 1].Label) == effect) {
            claimed[last = first + 1] = true;
          }
          if (pickable) {
            NewFrame(panel, key, first, last);
          }
        }
      }
    }
  }

  /// <summary>
  /// With a name, it matches the first unclaimed non-heading row whose normalized label equals that
  /// name. Without one, it matches a muted row equal to the effect. It returns -1 when neither text
  /// is present or nothing matches.
  /// </summary>
  private static int RowOf(List<Tip.Row> rows, bool[] claimed, string name, string effect) {
    for (int i = 0; i < rows.Count; i++) {
      if (!claimed[i]) {
        Tip.Row row = rows[i];
        if (name.Length > 0 ? !row.Head && ItemPaint.Norm(row.Label) == name : effect.Length > 0 && row.Muted && ItemPaint.Norm(row.Label) == effect) {
          return i;
        }
      }
    }
    return -1;
  }

  /// <summary>
  /// Grows a box in panel space around the row label, its icon if shown, and the effect row. It
  /// then pads the box 4 horizontally and 2 vertically on each side and adds a clickable frame that
  /// picks this key.
  /// </summary>
  private void NewFrame(RectTransform panel, string key, int first, int last) {
    var min = new Vector2(float.MaxValue, float.MaxValue);
    Vector2 max = -min;
    Grow(panel, TooltipHost.RowLabel(first), ref min, ref max);
    RectTransform icon = TooltipHost.RowIcon(first);
    if (icon && icon.gameObject.activeSelf) {
      Grow(panel, icon, ref min, ref max);
    }
    if (last != first) {
      Grow(panel, TooltipHost.RowLabel(last), ref min, ref max);
    }
    // Still inverted only when none of the rects existed, so no frame is made.
    if (min.x > max.x) {
      return;
    }
    RectTransform root = Ui.Node(panel, "glass pick");
    root.anchorMin = root.anchorMax = TopLeft;
    root.pivot = Vector2.zero;
    root.anchoredPosition = new Vector2(min.x - 4f, min.y - 2f);
    root.sizeDelta = new Vector2(max.x - min.x + 8f, max.y - min.y + 4f);
    var frame = new Frame { Key = key, Root = root };
    frame.Fill = Ui.Img(Ui.Stretch(root, "fill", 0f), null, Palette.Clear);
    frame.Line = Ui.Img(Ui.Stretch(root, "line", 0f), Thin, Palette.Brass);
    frame.Line.type = Image.Type.Sliced;
    UIInputHandler clicks = Kit.Clicks(root);
    clicks.m_onLeftClick = handler => _pick(frame.Key);
    clicks.m_onPointerEnter = handler => {
      frame.Over = true;
      _repaint = true;
    };
    clicks.m_onPointerExit = handler => {
      frame.Over = false;
      _repaint = true;
    };
    _frames.Add(frame);
  }

  /// <summary>
  /// Widens min and max by the rect's four world corners, converted into the panel's local space. A
  /// null rect leaves them unchanged. The static Corners buffer is reused.
  /// </summary>
  private static void Grow(RectTransform panel, RectTransform rt, ref Vector2 min, ref Vector2 max) {
    if (!rt) {
      return;
    }
    rt.GetWorldCorners(Corners);
    for (int i = 0; i < Corners.Length; i++) {
      Vector2 local = panel.InverseTransformPoint(Corners[i]);
      min = Vector2.Min(min, local);
      max = Vector2.Max(max, local);
    }
  }

  private void ClearFrames() {
    foreach (Frame frame in _frames) {
      if (frame.Root) {
        UnityEngine.Object.Destroy(frame.Root.gameObject);
      }
    }
    _frames.Clear();
    _repaint = true;
  }

  /// <summary>
  /// Built on first use and rebuilt if Unity destroyed it. Thin and Thick differ only in border
  /// width, 1.5 against 3.
  /// </summary>
  private static Sprite Thin {
    get {
      if (!_thin) {
        return _thin = Skin.Sliced(24, new BoxStyle(8f, Palette.Clear, Color.white, 1.5f), 0);
      }
      return _thin;
    }
  }

  private static Sprite Thick {
    get {
      if (!_thick) {
        return _thick = Skin.Sliced(24, new BoxStyle(8f, Palette.Clear, Color.white, 3f), 0);
      }
      return _thick;
    }
  }

  /// <summary>
  /// Skips work when there are no frames. While nothing is chosen it restyles every call so the
  /// pulse animates. Otherwise it restyles only after a hover change, a rebuild or a new chosen
  /// key.
  /// </summary>
  private void Paint() {
    if (_frames.Count == 0) {
      return;
    }
    string chosen = _chosen();
    bool none = chosen == null;
    if (!none && !_repaint && chosen == _paintedChosen) {
      return;
    }
    _repaint = false;
    _paintedChosen = chosen;
    // Alpha pulses between 0.44 and 1.0.
    float pulse = 0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 3.4f);
    for (int i = 0; i < _frames.Count; i++) {
      Frame frame = _frames[i];
      bool picked = frame.Key == chosen;
      Color line = picked || frame.Over ? Palette.Gold : Palette.Brass;
      // Picked frames are solid, hovered ones 0.95, all frames pulse when nothing is chosen, and
      // the rest sit at 0.5.
      line.a = picked ? 1f : frame.Over ? 0.95f : none ? pulse : 0.5f;
      // Each property is written only when it differs from the current value.
      if (frame.Line.color != line) {
        frame.Line.color = line;
      }
      Sprite sprite = picked ? Thick : Thin;
      if (frame.Line.sprite != sprite) {
        frame.Line.sprite = sprite;
      }
      Color fill = Palette.Gold;
      fill.a = picked ? 0.16f : 0f;
      if (frame.Fill.color != fill) {
        frame.Fill.color = fill;
      }
    }
  }

  /// <summary>
  /// Copies the text and also the source's colour, which Kit.Copy alone is not relied on for here.
  /// </summary>
  private static void Caption(TextMeshProUGUI to, TMP_Text from) {
    Kit.Copy(to, from);
    if (from && to.color != from.color) {
      to.color = from.color;
    }
  }

  private static void Fill(Cell cell, ItemDrop.ItemData item) {
    if (item != null) {
      cell.Slot.Set(item);
      return;
    }
    cell.Slot.Clear();
  }

  /// <summary>
  /// Hides the button when the source is missing or inactive. While it is shown, its enabled state
  /// follows the source's interactable flag.
  /// </summary>
  private static void Follow(GoldButton to, Button from) {
    bool shown = from && from.gameObject.activeSelf;
    if (to.Root.gameObject.activeSelf != shown) {
      to.Root.gameObject.SetActive(shown);
    }
    if (shown) {
      to.SetEnabled(from.interactable);
    }
  }

  private static readonly Vector2 TopLeft = new Vector2(0f, 1f);
  private static readonly Vector3[] Corners = new Vector3[4];

  /// <summary>
  /// Pov returns the window's matching cell. Tip is reused for every tooltip of this cell.
  /// </summary>
  private sealed class Cell {
    public Slot Slot;
    public Func<MonoBehaviour> Pov;
    public readonly Tip Tip = new Tip();
  }

  /// <summary>
  /// Key is the choice passed to the pick call. Over is kept by the frame's hover handlers and read
  /// by Paint.
  /// </summary>
  private sealed class Frame {
    public string Key;
    public RectTransform Root;
    public Image Line;
    public Image Fill;
    public bool Over;
  }
}

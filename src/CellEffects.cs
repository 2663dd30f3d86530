/*
 * Runs PoV's cell cues from a postfix on InventoryGrid.UpdateGui. Patch resolves PoV's members by
 * reflection and reports the first missing required one. Each grid update hands its grid through
 * _grid to Draw, which walks the grid's element list and, per cell, either calls PoV's dim pass or
 * fades the cell, then runs the influence and quick-swap cues when they were found. Draw runs
 * under Plugin.Guard with Undo, which puts every cell's CanvasGroup back to full alpha. The _bag
 * array mirrors the player grid's element list by index, so a later draw can tell whether a cell
 * is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

namespace LanlaNia.PovSkills;

// Bag cells for TalmeVik UI. After every grid update PoV's own slot cues run on each cell: its dim
// pass, its influence effect and its quick-swap mark. Cells of items a gem window dims are faded.
// On the player's bag the dim pass is skipped for unchanged cells while nothing is armed.
internal static class CellEffects {
    /// <summary>
    /// PoV's dim pass and influence sync as delegates; _influence stays null when the influence
    /// effect cannot be driven, which turns that cue off in Draw.
    /// </summary>
    private static Action<InventoryElement, ItemData> _dim, _influence;
    private static Type _influenceType;
    /// <summary>
    /// Field on PoV's influence component that holds the effect's root transform; it is read in
    /// Influence.
    /// </summary>
    private static FieldInfo _influenceRoot;
    /// <summary>
    /// PoV's prefab list, keyed by prefab name; when it is null, every item is treated as possibly
    /// influenced.
    /// </summary>
    private static Dictionary<string, List<string>> _fixed;

    /// <summary>
    /// Draw tests only _quickSwap, so Patch nulls it unless all three quick-swap members were
    /// found.
    /// </summary>
    private static Action<GameObject, Image, Transform, ItemData> _quickSwap;
    private static Func<InventoryElement, Image> _background;
    private static Func<ItemData, bool> _swapMarked;
    private static Type _swapType;

    private const string InfluenceKey = "pt.influence";

    private static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> _elements;
    /// <summary>
    /// Grid of the current postfix call, kept here because Draw and Undo take no parameters.
    /// </summary>
    private static InventoryGrid _grid;
    /// <summary>
    /// Once set, every later UpdateGui postfix returns at once.
    /// </summary>
    private static bool _broken;

    /// <summary>
    /// Remembered state of one player-bag cell: the element seen at that index, its CanvasGroup,
    /// and whether it was faded on the last draw.
    /// </summary>
    private struct Cell
    {
        internal InventoryElement E;
        internal CanvasGroup G;
        internal bool Filtered;
    }

    /// <summary>
    /// Indexed like the player grid's element list; it grows to fit and is wiped when the count
    /// changes.
    /// </summary>
    private static Cell[] _bag = new Cell[0];
    private static int _bagCount;
    /// <summary>
    /// Reads PoV's armed item; when it is not found, Draw treats the bag as always armed and never
    /// skips the dim pass.
    /// </summary>
    private static AccessTools.FieldRef<ItemData> _armed;
    /// <summary>
    /// The start values make the first bag draw count as not steady: _wasArmed is true, and the
    /// frame minus -10 is well over 1.
    /// </summary>
    private static bool _wasArmed = true;
    private static int _bagFrame = -10;

    /// <summary>
    /// Returns null once patched, else the name of a missing required member; the quick-swap and
    /// influence cues only warn and switch themselves off.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        MethodInfo update = Reflect.Method(typeof(InventoryGrid), "UpdateGui");
        _elements = Reflect.Field<InventoryGrid, List<InventoryElement>>("m_elements");
        _dim = Reflect.Call<Action<InventoryElement, ItemData>>(typeof(PassiveTree.Identify), "DimSlot",
            new[] { typeof(InventoryElement), typeof(ItemData) });
        // Required lookups are checked here, before the optional ones below.
        if (Reflect.Missing != null) return Reflect.Missing;
        _armed = Reflect.Static<ItemData>(typeof(PassiveTree.Identify), "armed", false);

        _influenceType = Reflect.Type("PassiveTree.UI.InfluenceSlotFx", false);
        if (_influenceType != null)
        {
            _influence = Reflect.Call<Action<InventoryElement, ItemData>>(_influenceType, "Sync",
                new[] { typeof(InventoryElement), typeof(ItemData) }, false);
            _influenceRoot = Reflect.Info(_influenceType, "root", false);
            _fixed = Reflect.Static<Dictionary<string, List<string>>>(typeof(PassiveTree.Influences), "fixedByPrefab", false)?.Invoke();
        }
        if (_influence == null || _influenceRoot == null)
        {
            _influence = null;
            Plugin.Log.LogWarning("PoV's cell effects: " +
                (Reflect.Missing ?? "PassiveTree.UI.InfluenceSlotFx") + " is missing; influenced items show plain cells");
        }

        // Quick-swap members are looked for only when PoV's Stat enum has a QuickSwap value.
        if (Enum.IsDefined(typeof(PassiveTree.Stat), "QuickSwap"))
        {
            _swapType = Reflect.Type("PassiveTree.UI.QuickSwapMark", false);
            Type slot = Reflect.Type("PassiveTree.UI.InventorySlotSkin", false);
            Type quickSwap = Reflect.Type("PassiveTree.QuickSwap", false);
            _quickSwap = _swapType == null ? null :
                Reflect.Call<Action<GameObject, Image, Transform, ItemData>>(_swapType, "Sync",
                    new[] { typeof(GameObject), typeof(Image), typeof(Transform), typeof(ItemData) }, false);
            _background = slot == null ? null :
                Reflect.Call<Func<InventoryElement, Image>>(slot, "VisibleBackground", new[] { typeof(InventoryElement) }, false);
            _swapMarked = quickSwap == null ? null :
                Reflect.Call<Func<ItemData, bool>>(quickSwap, "IsMarked", new[] { typeof(ItemData) }, false);
            if (_quickSwap == null || _background == null || _swapMarked == null)
            {
                _quickSwap = null;
                Plugin.Log.LogWarning(
                    "PoV's cell effects: PoV 7.2's quick-swap mark (PassiveTree.UI.QuickSwapMark.Sync, InventorySlotSkin.VisibleBackground, QuickSwap.IsMarked) is missing; marked items show no mark");
            }
        }

        harmony.Patch(update, postfix: new HarmonyMethod(typeof(CellEffects), nameof(UpdatePostfix)));
        return null;
    }

    private static void UpdatePostfix(InventoryGrid __instance)
    {
        if (_broken) return;
        _grid = __instance;
        Plugin.Guard(ref _broken, "PoV's cell effects", Draw, Undo);
    }

    /// <summary>
    /// Fades a cell through a CanvasGroup: the cached one, else the element's own, else a newly
    /// added one. Alpha is written only when it differs.
    /// </summary>
    private static void Filtered(ref Cell c, InventoryElement e)
    {
        if (!c.G)
        {
            c.G = e.GetComponent<CanvasGroup>();
            if (!c.G) c.G = e.gameObject.AddComponent<CanvasGroup>();
        }
        if (c.G.alpha != 0.28f) c.G.alpha = 0.28f;
    }

    // Without PoV's prefab list every item may carry an influence.
    private static bool MayHaveInfluence(ItemData item)
    {
        if (item == null) return false;
        // An item with the influence key in its custom data counts without the prefab check.
        if (_fixed == null || item.m_customData != null && item.m_customData.ContainsKey(InfluenceKey))
            return true;
        return item.m_dropPrefab != null && Fixed(item.m_dropPrefab);
    }

    // Per-prefab answers, dropped whenever PoV's list changes size.
    private static readonly Dictionary<GameObject, bool> FixedMemo = new();
    private static int _memoCount = -1;

    /// <summary>
    /// Answers whether the prefab's name is in PoV's list. It is reached only with _fixed set,
    /// because MayHaveInfluence returns true before this call when _fixed is null.
    /// </summary>
    private static bool Fixed(GameObject prefab)
    {
        if (_fixed.Count != _memoCount)
        {
            FixedMemo.Clear();
            _memoCount = _fixed.Count;
        }
        if (!FixedMemo.TryGetValue(prefab, out bool v)) FixedMemo[prefab] = v = _fixed.ContainsKey(prefab.name);
        return v;
    }

    // PoV's influence effect, asked only for cells that have one or may get one. Its root is kept
    // off child 0 so the cell's first child stays in front of it.
    private static void Influence(InventoryElement e, ItemData item)
    {
        Component fx = e.GetComponent(_influenceType);
        // A cell that already carries the effect is always synced, so an effect whose item lost
        // its influence still gets updated.
        if (!fx && !MayHaveInfluence(item)) return;
        _influence(e, item);
        // Sync may have added the component, so it is looked up again before its root is read.
        if (!fx) fx = e.GetComponent(_influenceType);
        RectTransform root = fx ? _influenceRoot.GetValue(fx) as RectTransform : null;
        if (root && root.GetSiblingIndex() == 0 && root.parent.childCount > 1) root.SetSiblingIndex(1);
    }

    // PoV's quick-swap mark, asked for marked items and for cells that still show a mark.
    private static void QuickSwap(InventoryElement e, ItemData item)
    {
        GameObject button = e.m_button.gameObject;
        if ((item == null || !_swapMarked(item)) && !button.GetComponent(_swapType)) return;
        // The icon transform is passed as null when the cell has no icon.
        _quickSwap(button, _background(e), e.m_icon ? e.m_icon.transform : null, item);
    }

    private static readonly Action Draw = () =>
    {
        Inventory inventory = _grid.GetInventory();
        List<InventoryElement> elements = _elements(_grid);
        if (inventory == null || elements == null) return;

        InventoryGui gui = InventoryGui.instance;
        // Only the player's bag uses the gem-window fade and the per-cell memory.
        bool bag = gui && _grid == gui.m_playerGrid;
        HashSet<ItemData> dimmed = bag && WindowGroup.GemDimmed.Count > 0 ? WindowGroup.GemDimmed : null;
        bool steady = false;
        if (bag)
        {
            // A draw is steady only when nothing is armed on this draw and the previous one, and
            // the previous bag draw fell on this frame or the one before. E.g. bag draws at frames
            // 200 and 201 with nothing armed make the second steady; a gap to frame 205 does not.
            bool armed = _armed == null || _armed() != null;
            int frame = Time.frameCount;
            steady = !armed && !_wasArmed && frame - _bagFrame <= 1;
            _wasArmed = armed;
            _bagFrame = frame;
            // Growing keeps old entries; a changed count without growing clears them all, so stale
            // elements cannot match.
            if (_bag.Length < elements.Count) Array.Resize(ref _bag, elements.Count);
            else if (elements.Count != _bagCount) Array.Clear(_bag, 0, _bag.Length);
            _bagCount = elements.Count;
        }

        for (int i = 0; i < elements.Count; i++)
        {
            InventoryElement e = elements[i];
            if (!e || !e.m_button) continue;
            ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
            bool filtered = dimmed != null && item != null && dimmed.Contains(item);
            if (!bag)
            {
                _dim(e, item);
            }
            else
            {
                ref Cell cell = ref _bag[i];
                // A cell is fresh when its index now holds a different element object; its cached
                // state is then dropped.
                bool fresh = !ReferenceEquals(cell.E, e);
                if (fresh) cell = new Cell { E = e };
                // Filtered cells get the fade instead of PoV's dim. In a steady draw, only fresh
                // cells and cells faded last time get the dim pass again.
                if (!filtered && (!steady || fresh || cell.Filtered)) _dim(e, item);
            }
            // filtered can be true only on the bag, so _bag is indexed here only after it was
            // sized for this grid.
            if (filtered) Filtered(ref _bag[i], e);
            if (bag) _bag[i].Filtered = filtered;
            if (_influence != null) Influence(e, item);
            if (_quickSwap != null) QuickSwap(e, item);
        }
    };

    private static readonly Action Undo = () =>
    {
        // Uses the last grid the postfix saw; with none, nothing is reset.
        List<InventoryElement> elements = _grid ? _elements(_grid) : null;
        if (elements == null) return;
        foreach (InventoryElement e in elements)
        {
            CanvasGroup group = e ? e.GetComponent<CanvasGroup>() : null;
            if (group) group.alpha = 1f;
        }
    };
}

/*
 * Raises TalmeVik UI's stock counts by what PoV's chest talents make reachable. Postfixes on
 * Stock.Count and Stock.FromChests pass their arguments through static fields to RunLookup, which
 * caches one Counts per item name, per frame and per context; Compute builds each one from PoV's
 * delegates. Prefixes with finalizers on CraftView.TickRequirements and Reason record the recipe
 * being checked for the length of the call. Before any extra is given, Gates confirms PoV's own
 * requirement prefixes are still on Player's methods. Reset, as the guard's undo, clears the
 * context and the cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace LanlaNia.PovSkills;

/// Adds the items in reachable chests to TalmeVik UI's counts when PoV's chest talents apply, and
/// answers once a frame per item name:
///   LanlaNia.Core.Stock.Count(p, name, cap): the held count plus the chests' extra
///   LanlaNia.Core.Stock.FromChests(p, name): at least what the chests hold
///   LanlaNia.Inv.CraftView.TickRequirements / Reason: only mark the recipe being checked, so the
///       recipe's own chest talent decides.
/// Whether PoV's chest prefixes are still patched in is checked once every 60 frames.
internal static class ChestCount
{
    private const string Name = "chest count with PoV chest talents";

    /// <summary>
    /// Extra is added to Count's result; Chests is a floor for FromChests.
    /// </summary>
    private struct Counts
    {
        public int Extra, Chests;
    }

    private static Func<Player, List<Container>> _chests;
    private static Func<List<Container>, bool> _none;
    private static Func<Player, string, List<Container>, int> _everywhere;
    private static Func<Recipe, bool> _chestsForRecipe;
    private static Func<Player, bool?, bool> _chestsNow;
    private static MethodBase _checkCraft, _checkBuild;
    private static Type _povCraftPatch, _povBuildPatch;

    /// <summary>
    /// Recipe of the TickRequirements or Reason call in progress; _ctxSet tells such a call with a
    /// null recipe apart from no call at all.
    /// </summary>
    private static Recipe _ctxRecipe;
    private static bool _ctxSet;

    /// <summary>
    /// Per-frame answers by item name, valid only for the frame, recipe, context flag and build
    /// mode stored beside them.
    /// </summary>
    private static readonly Dictionary<string, Counts> Cache = new(16);
    private static int _cacheFrame = -1;
    private static Recipe _cacheRecipe;
    private static bool _cacheSet, _cacheBuild;

    /// <summary>
    /// Frame of the last gate check and its results for crafting and building.
    /// </summary>
    private static int _gateFrame;
    private static bool _gateKnown, _gateCraft, _gateBuild;

    /// <summary>
    /// Arguments and result passed to and from the parameterless RunLookup; _hit is set only when a
    /// lookup reaches its end.
    /// </summary>
    private static Player _argPlayer;
    private static string _argName;
    private static Counts _result;
    private static bool _hit;
    /// <summary>
    /// Starts true so no postfix acts until every patch is applied.
    /// </summary>
    private static bool _broken = true;

    internal static string Patch(Harmony harmony)
    {
        Reflect.Begin();
        MethodInfo count = Reflect.Method(typeof(LanlaNia.Core.Stock), "Count", new[] { typeof(Player), typeof(string), typeof(int) });
        // A member whose return type differs stops the patch with its own message.
        if (count != null && count.ReturnType != typeof(int))
            return "TalmeVik LanlaNia.Core.Stock.Count (return type)";
        MethodInfo fromChests = Reflect.Method(typeof(LanlaNia.Core.Stock), "FromChests", new[] { typeof(Player), typeof(string) });
        if (fromChests != null && fromChests.ReturnType != typeof(int))
            return "TalmeVik LanlaNia.Core.Stock.FromChests (return type)";
        MethodInfo tick = Reflect.Method(typeof(LanlaNia.Inv.CraftView), "TickRequirements");
        if (tick != null && !RecipeAt2(tick))
            return "TalmeVik LanlaNia.Inv.CraftView.TickRequirements (signature)";
        MethodInfo reason = Reflect.Method(typeof(LanlaNia.Inv.CraftView), "Reason");
        if (reason != null && !RecipeAt2(reason))
            return "TalmeVik LanlaNia.Inv.CraftView.Reason (signature)";
        Type conveniences = Reflect.Type("PassiveTree.Conveniences", true);
        Type attributes = Reflect.Type("PassiveTree.CraftAttributes", true);
        if (Reflect.Missing != null) return Reflect.Missing;

        _chests = Reflect.Call<Func<Player, List<Container>>>(conveniences, "Chests", new[] { typeof(Player) }, true);
        _none = Reflect.Call<Func<List<Container>, bool>>(conveniences, "None", new[] { typeof(List<Container>) }, true);
        _everywhere = Reflect.Call<Func<Player, string, List<Container>, int>>(conveniences, "CountEverywhere",
            new[] { typeof(Player), typeof(string), typeof(List<Container>) }, true);
        _chestsForRecipe = Reflect.Call<Func<Recipe, bool>>(attributes, "ChestsFor", new[] { typeof(Recipe) }, true);
        _chestsNow = Reflect.Call<Func<Player, bool?, bool>>(attributes, "ChestsNow", new[] { typeof(Player), typeof(bool?) }, true);
        _povCraftPatch = Reflect.Inner(conveniences, "Player_HaveRequirementItems", true);
        _povBuildPatch = Reflect.Inner(conveniences, "Player_HaveRequirements_Piece", true);
        _checkCraft = Reflect.Method(typeof(Player), "HaveRequirementItems",
            new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
        _checkBuild = Reflect.Method(typeof(Player), "HaveRequirements",
            new[] { typeof(Piece), typeof(Player.RequirementMode) });
        if (Reflect.Missing != null) return Reflect.Missing;

        harmony.Patch(count, postfix: new HarmonyMethod(typeof(ChestCount), nameof(CountPostfix)));
        harmony.Patch(fromChests, postfix: new HarmonyMethod(typeof(ChestCount), nameof(FromChestsPostfix)));
        // The finalizer clears the context even when the patched method throws, so a recipe never
        // carries over into later counts.
        harmony.Patch(tick, prefix: new HarmonyMethod(typeof(ChestCount), nameof(RecipePrefix)),
            finalizer: new HarmonyMethod(typeof(ChestCount), nameof(RecipeFinalizer)));
        harmony.Patch(reason, prefix: new HarmonyMethod(typeof(ChestCount), nameof(RecipePrefix)),
            finalizer: new HarmonyMethod(typeof(ChestCount), nameof(RecipeFinalizer)));
        _broken = false;
        return null;
    }

    /// <summary>
    /// The prefix reads the recipe as argument __2, so both methods must take a Recipe as their
    /// third parameter.
    /// </summary>
    private static bool RecipeAt2(MethodInfo m)
    {
        ParameterInfo[] parameters = m.GetParameters();
        return parameters.Length > 2 && parameters[2].ParameterType == typeof(Recipe);
    }

    private static void RecipePrefix(Recipe __2)
    {
        _ctxRecipe = __2;
        _ctxSet = true;
    }

    private static void RecipeFinalizer()
    {
        _ctxRecipe = null;
        _ctxSet = false;
    }

    private static void CountPostfix(Player __0, string __1, int __2, ref int __result)
    {
        // Only calls with a negative cap are raised.
        if (_broken || __2 >= 0 || __1 == null || __0 == null) return;
        _argPlayer = __0;
        _argName = __1;
        _hit = false;
        Plugin.Guard(ref _broken, Name, RunLookup, Reset);
        _argPlayer = null;
        _argName = null;
        // Adds only when RunLookup reached its end for this call.
        if (_hit) __result += _result.Extra;
    }

    private static void FromChestsPostfix(Player __0, string __1, ref int __result)
    {
        if (_broken || __1 == null || __0 == null) return;
        _argPlayer = __0;
        _argName = __1;
        _hit = false;
        Plugin.Guard(ref _broken, Name, RunLookup, Reset);
        _argPlayer = null;
        _argName = null;
        // Only raises the result, never lowers it.
        if (_hit && _result.Chests > __result) __result = _result.Chests;
    }

    private static Counts Compute(Player p, string name, Recipe recipe, bool build)
    {
        Gates();
        // Without PoV's prefix on the matching Player requirement check, no extra is given.
        if (build ? !_gateBuild : !_gateCraft) return default;
        // Inside a crafting recipe check, that recipe's own chest talent decides; otherwise
        // ChestsNow is asked, with true for crafting and false for building.
        bool chests = _ctxSet && !build
            ? recipe != null && _chestsForRecipe(recipe)
            : _chestsNow(p, !build);
        if (!chests) return default;
        List<Container> found = _chests(p);
        if (found == null || _none(found)) return default;
        Inventory inventory = p.GetInventory();
        if (inventory == null) return default;
        int everywhere = _everywhere(p, name, found);
        int held = inventory.CountItems(name, -1, true);
        int raw = Raw(inventory, name);
        // E.g. 30 everywhere, 10 by Raw and 12 held give Extra 20 and Chests 18; a negative
        // difference gives 0.
        return new Counts { Extra = Math.Max(0, everywhere - raw), Chests = Math.Max(0, everywhere - held) };
    }

    // Held items of the current world level or above.
    private static int Raw(Inventory inventory, string name)
    {
        int worldLevel = Game.m_worldLevel;
        int total = 0;
        List<ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemData item = items[i];
            // Items whose shared data is missing are skipped.
            if (item != null && item.m_shared != null && item.m_shared.m_name == name && item.m_worldLevel >= worldLevel)
                total += item.m_stack;
        }
        return total;
    }

    private static void Gates()
    {
        int frame = Time.frameCount;
        // Results are reused for 60 frames: checked at frame 100, reused through 159, checked
        // again at 160. A frame count lower than the stored one forces a check.
        if (_gateKnown && frame >= _gateFrame && frame - _gateFrame < 60) return;
        _gateKnown = true;
        _gateFrame = frame;
        _gateCraft = HasPrefix(_checkCraft, _povCraftPatch);
        _gateBuild = HasPrefix(_checkBuild, _povBuildPatch);
    }

    private static bool HasPrefix(MethodBase m, Type owner)
    {
        // A method with no patches gives null and counts as unpatched.
        HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
        if (info == null) return false;
        foreach (var patch in info.Prefixes)
        {
            // Only a prefix declared in PoV's own patch class counts, not one from another mod.
            if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == owner) return true;
        }
        return false;
    }

    private static readonly Action Reset = () =>
    {
        _ctxRecipe = null;
        _ctxSet = false;
        Cache.Clear();
    };

    private static readonly Action RunLookup = () =>
    {
        Player player = _argPlayer;
        // Only the local player's counts are changed.
        if (player != Player.m_localPlayer) return;
        // While any of these Stock flags is set, counts are left as they are.
        if (LanlaNia.Core.Stock.On || LanlaNia.Core.Stock.CraftyWins || LanlaNia.Core.Stock.PovWins) return;
        bool build = LanlaNia.Core.Stock.Build;
        Recipe recipe = _ctxSet ? _ctxRecipe : null;
        int frame = Time.frameCount;
        // The cache is cleared on a new frame, or when the recipe, its context flag or the build
        // mode differ from the cached ones, so answers from one recipe check are never reused for
        // another.
        if (frame != _cacheFrame || !ReferenceEquals(recipe, _cacheRecipe) || _ctxSet != _cacheSet || build != _cacheBuild)
        {
            Cache.Clear();
            _cacheFrame = frame;
            _cacheRecipe = recipe;
            _cacheSet = _ctxSet;
            _cacheBuild = build;
        }
        if (!Cache.TryGetValue(_argName, out Counts counts))
        {
            counts = Compute(player, _argName, recipe, build);
            Cache[_argName] = counts;
        }
        _result = counts;
        _hit = true;
    };
}

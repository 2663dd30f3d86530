/*
 * Adds a salvage and disenchant page to the crafting view, driven by PassiveTree's CraftSalvage
 * engine, whose private methods and fields Patch binds into delegates. The window host and
 * Recycling provider call List to fill the page and Gains to show returns. Take either salvages at
 * once or, at a rune carver table, queues one disenchant that the craft timer finishes through the
 * RecipePrefix and CraftPrefix hooks. Step runs every tick: it drops a queue that no longer
 * applies and switches between salvage and disenchant mode, which Word uses to pick its texts.
 * Every hook runs through Plugin.Guard with StopPending as the cleanup action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// PassiveTree's salvage and disenchant work, shown on the second page of the crafting view.
    /// The engine is PassiveTree's (reached through reflection); the list and the page are ours.
    /// </summary>
    internal sealed class SalvageTab : Recycler
    {
        private static Func<ItemDrop.ItemData, bool> _allowed;
        private static Func<ItemDrop.ItemData, Recipe> _recipeOf, _listRecipe;
        private static Func<Player, Recipe, bool> _atStation;
        private static Func<Player, ItemDrop.ItemData, bool> _inUse, _disenchant;
        private static Func<ItemDrop.ItemData, Recipe, List<(ItemDrop drop, int count, int chance)>> _returns;
        private static Func<Player, Inventory, ItemDrop.ItemData, bool> _salvage;
        private static AccessTools.FieldRef<Button> _povTab;
        private static AccessTools.FieldRef<CraftView, string> _lang;
        private static AccessTools.FieldRef<bool> _salvaging;
        private static AccessTools.FieldRef<CraftView, Button[]> _fbtn;
        private static AccessTools.FieldRef<CraftView, bool> _foreign;
        /// <summary>
        /// Set from outside; when non-null and salvaging is on, StopPending sets this view's
        /// _foreign flag.
        /// </summary>
        internal static CraftView PageView;
        /// <summary>
        /// True while the player stands at a rune carver table, as tracked by Step. It chooses
        /// disenchant over salvage throughout.
        /// </summary>
        private static bool _rune;
        /// <summary>
        /// Socketed sigil count from the last Sigils call, read by Word("RecycleAsk").
        /// </summary>
        private static int _sigils;
        /// <summary>
        /// The item whose returns GainsCache and Chance currently hold; null forces Gains to
        /// rebuild them.
        /// </summary>
        private static ItemDrop.ItemData _gainsFor;
        private static AccessTools.FieldRef<ReqChip, TextMeshProUGUI> _chipCount;
        private static AccessTools.FieldRef<ReqChip, float> _chipTextX;
        private static Action<ReqChip, float> _chipLayout;
        /// <summary>
        /// At most one disenchant waiting for the craft timer. Take sets it; CraftPrefix, Step and
        /// StopPending clear it.
        /// </summary>
        private static ItemDrop.ItemData _pending;
        private static Func<InventoryGui, Player, float, float, float> _stepFor;
        private const string Part = "Salvage / Disenchant tab";
        private static CraftView _view;
        private static string _key;
        private static string _word;
        /// <summary>
        /// Starts true, so every hook and TabIndex stays idle until Patch has bound everything.
        /// </summary>
        private static bool _broken = true;
        /// <summary>
        /// Keyed by an item's shared m_name; the value holds the extra count and the chance of
        /// getting it, as used by GainPostfix.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<int, float>> Chance
            = new Dictionary<string, KeyValuePair<int, float>>();
        private static readonly List<KeyValuePair<ItemDrop, int>> GainsCache = new List<KeyValuePair<ItemDrop, int>>();
        internal static readonly SalvageTab Self = new SalvageTab();

        /// <summary>
        /// Returns null on success, or a message naming the first step that failed. Required
        /// bindings are checked before any patch is applied. The ReqChip bindings are optional:
        /// without them, only the chance display is left out.
        /// </summary>
        internal static string Patch(Harmony harmony)
        {
            Reflect.Begin();
            _allowed = Reflect.Call<Func<ItemDrop.ItemData, bool>>(typeof(PassiveTree.CraftSalvage), "Allowed");
            _recipeOf = Reflect.Call<Func<ItemDrop.ItemData, Recipe>>(typeof(PassiveTree.CraftSalvage), "RecipeOf");
            _listRecipe = Reflect.Call<Func<ItemDrop.ItemData, Recipe>>(typeof(PassiveTree.CraftSalvage), "ListRecipe");
            _atStation = Reflect.Call<Func<Player, Recipe, bool>>(typeof(PassiveTree.CraftSalvage), "AtStation");
            _inUse = Reflect.Call<Func<Player, ItemDrop.ItemData, bool>>(typeof(PassiveTree.CraftSalvage), "InUse");
            _disenchant = Reflect.Call<Func<Player, ItemDrop.ItemData, bool>>(typeof(PassiveTree.CraftSalvage), "Disenchant");
            _returns = Reflect.Call<Func<ItemDrop.ItemData, Recipe, List<(ItemDrop drop, int count, int chance)>>>(
                typeof(PassiveTree.CraftSalvage), "Returns");
            _salvage = Reflect.Call<Func<Player, Inventory, ItemDrop.ItemData, bool>>(typeof(PassiveTree.CraftSalvage), "Salvage");
            _stepFor = Reflect.Call<Func<InventoryGui, Player, float, float, float>>(typeof(PassiveTree.CraftSalvage), "StepFor");
            _povTab = Reflect.Static<Button>(typeof(PassiveTree.CraftSalvage), "tab");
            _lang = Reflect.Field<CraftView, string>("_lang");
            var loc = Reflect.Method(typeof(Loc), "T", new[] { typeof(string) });
            var needs = Reflect.Method(typeof(RecycleView), "Needs");
            var updatePanel = Reflect.Method(typeof(InventoryGui), "UpdateCraftingPanel");
            var recipeShown = Reflect.Method(typeof(InventoryGui), "UpdateRecipe");
            var uiCraft = Reflect.Method(typeof(InventoryGui), "DoCrafting");
            _salvaging = Reflect.Static<bool>(typeof(PassiveTree.CraftSalvage), "salvaging");
            _fbtn = Reflect.Field<CraftView, Button[]>("_fbtn");
            _foreign = Reflect.Field<CraftView, bool>("_foreign");
            if (Reflect.Missing != null) return Reflect.Missing;

            // The tick hook goes in before the window, so Step keeps _rune current once the page
            // can be shown.
            var tickFault = CraftHost.BeforeTick(harmony, TickStep);
            if (tickFault != null) return tickFault;
            var windowFault = CraftHost.Add(harmony, new CraftHost.Window
            {
                Name = Part, Id = "povsalv",
                Keep = CraftHost.TabKeeps, Sized = false,
                Wanted = v => TabIndex(v) >= 0 && _salvaging.Invoke(),
                Make = (v, c) => new SalvagePage(v, c),
                Tab = TabIndex,
                Leave = LeavePage,
                Broke = HandBack,
                KeyHints = h => h.Add(Word("RecycleBtn"), "Alt", Loc.RMB),
            });
            if (windowFault != null) return windowFault;

            harmony.Patch(loc, postfix: new HarmonyMethod(typeof(SalvageTab), nameof(TextPostfix)));
            harmony.Patch(needs, postfix: new HarmonyMethod(typeof(SalvageTab), nameof(NeedsPostfix)));
            harmony.Patch(updatePanel, postfix: new HarmonyMethod(typeof(SalvageTab), nameof(PanelPostfix)) { priority = Priority.Last });
            harmony.Patch(recipeShown, prefix: new HarmonyMethod(typeof(SalvageTab), nameof(RecipePrefix)) { priority = Priority.Last });
            // Returning false from CraftPrefix skips DoCrafting, so a finished disenchant does not
            // also run the ordinary craft.
            harmony.Patch(uiCraft, new HarmonyMethod(typeof(SalvageTab), nameof(CraftPrefix)) { priority = 800 });

            _chipCount = Reflect.Field<ReqChip, TextMeshProUGUI>("_count", false);
            _chipTextX = Reflect.Field<ReqChip, float>("_textX", false);
            _chipLayout = Reflect.Call<Action<ReqChip, float>>(typeof(ReqChip), "Layout", new[] { typeof(float) }, false);
            var chipGain = Reflect.Method(typeof(ReqChip), "Gain", null, false);
            if (_chipCount == null || _chipTextX == null || _chipLayout == null || chipGain == null)
            {
                Plugin.Log.LogWarning("Salvage tab: TalmeVik's chip has changed, "
                    + "the recovery chance is not shown.");
            }
            else harmony.Patch(chipGain, postfix: new HarmonyMethod(typeof(SalvageTab), nameof(GainPostfix)));

            // Registers as provider only when no other provider has claimed Recycling.
            if (Recycling.Provider == null) Recycling.Register(Self);
            _broken = false;
            return null;
        }

        /// <summary>
        /// PassiveTree's tab index in the page's strip; -1 without its button.
        /// </summary>
        internal static int TabIndex(CraftView view)
        {
            // Returns 5 plus the button's slot in the view's fixed tabs, for example 7 when
            // PassiveTree's button sits at slot 2. A destroyed button also counts as missing.
            if (_broken) return -1;
            var povTab = _povTab();
            if (!povTab) return -1;
            var fixedTabs = _fbtn(view);
            for (int i = 0; i < fixedTabs.Length; i++)
                if (fixedTabs[i] == povTab) return 5 + i;
            return -1;
        }

        private static void LeavePage(CraftView view)
        {
            // Only when PassiveTree's salvaging mode is on does leaving turn it off and make its
            // own tab button clickable again.
            if (TabIndex(view) < 0 || !_salvaging()) return;
            _salvaging() = false;
            _povTab().interactable = true;
        }

        private static void HandBack(CraftView view)
        {
            if (_salvaging()) _foreign(view) = true;
        }

        public override bool On
        {
            get
            {
                // True only at a station with a craft tab.
                if (_broken) return false;
                var player = Player.m_localPlayer;
                var station = player ? player.GetCurrentCraftingStation() : null;
                return station && station.m_hasCraftTab;
            }
        }

        public override void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why)
        {
            // Both caches are emptied, so the next Gains call rebuilds them even for the same
            // item.
            _gainsFor = null; Chance.Clear();
            Plugin.Guard(ref _broken, Part, () =>
            {
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    // Items reported as in use are left out of the list.
                    if (_inUse(player, item)) continue;
                    Recipe recipe;
                    if (_rune)
                    {
                        // In disenchant mode, any item Disenchant.Can accepts is listed, whatever
                        // the station.
                        recipe = PassiveTree.Loot.Disenchant.Can(item) ? _listRecipe(item) : null;
                    }
                    else
                    {
                        recipe = _allowed(item) ? _recipeOf(item) : null;
                        // A salvage recipe must also be usable at the current station, or the item
                        // is skipped.
                        if (recipe && !_atStation(player, recipe)) recipe = null;
                    }
                    if (!recipe) continue;
                    // The three lists stay index-aligned, one entry per item, and every listed
                    // item is marked as possible. The why dictionary is never filled.
                    recipes.Add(recipe); items.Add(item); can.Add(true);
                }
            }, StopPending);
        }

        public override void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into)
        {
            // Compared by reference, so repeated calls for the same item only copy GainsCache.
            if (!ReferenceEquals(item, _gainsFor))
            {
                _gainsFor = item; GainsCache.Clear(); Chance.Clear();
                Plugin.Guard(ref _broken, Part, () =>
                {
                    if (_rune)
                    {
                        PassiveTree.Loot.Disenchant.Returns(item,
                            out string dust, out int amount, out int total);
                        Gain(dust, amount);
                        // A disenchant returns the item's own dust plus a total of
                        // PT_DivineAzuriteDust; Gain drops either one when its amount is zero or
                        // less.
                        Gain("PT_DivineAzuriteDust", total);
                        return;
                    }
                    foreach (var (drop, count, chance) in _returns(item, recipe))
                    {
                        // A return chance is looked up only for drops whose chance is above zero.
                        float part = chance > 0 ? PassiveTree.CraftSalvage.ReturnChance(drop.name) : 0f;
                        // A drop with no fixed count but a positive chance is still listed, with
                        // count 0, so its chance can be shown.
                        if (count <= 0 && part <= 0) continue;
                        GainsCache.Add(new KeyValuePair<ItemDrop, int>(drop, count));
                        if (part > 0) Chance[drop.m_itemData.m_shared.m_name] = new KeyValuePair<int, float>(chance, part);
                    }
                }, StopPending);
            }
            into.AddRange(GainsCache);
        }

        private static void Gain(string prefab, int amount)
        {
            // No entry is added for a non-positive amount or for a prefab that Kit.Drop does not
            // resolve.
            var drop = amount > 0 ? Kit.Drop(prefab) : null;
            if (drop) GainsCache.Add(new KeyValuePair<ItemDrop, int>(drop, amount));
        }

        /// <summary>
        /// Salvage runs at once; a disenchant is queued and starts the craft timer, and
        /// the work is done from CraftPrefix when the timer ends.
        /// </summary>
        public override bool Take(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            var gui = InventoryGui.instance;
            if (_rune)
            {
                // A new disenchant is queued only when none is waiting and the craft timer is idle
                // (below zero). Setting the timer to 0 starts it.
                if (_pending == null && gui && CraftState.CraftTimer(gui) < 0f)
                {
                    _pending = item;
                    CraftState.CraftTimer(gui) = 0f;
                }
                // Always returns false, in both modes.
                return false;
            }
            Work(player, item);
            return false;
        }

        /// <summary>
        /// Salvages or disenchants the item and refreshes the panel when that was done.
        /// </summary>
        internal static bool Work(Player p, ItemDrop.ItemData item)
        {
            var done = false;
            Plugin.Guard(ref _broken, Part, () =>
                done = _rune ? _disenchant(p, item)
                             : _salvage(p, p.GetInventory(), item)
            , StopPending);
            // The panel is refreshed only when the engine reports that the item was consumed.
            if (done) Refresh();
            return done;
        }

        internal static bool Rune { get { return _rune; } }

        private static void Refresh()
        {
            if (!InventoryGui.instance) return;
            // Marks the view dirty before asking the game to rebuild its crafting panel.
            CraftView.Dirty = true;
            CraftState.UpdatePanel(InventoryGui.instance, false);
        }

        private static void RecipePrefix(InventoryGui __instance, Player player, ref float dt)
        {
            // Acts only while a queued disenchant has its timer running.
            if (_pending == null || _broken || CraftState.CraftTimer(__instance) < 0f) return;
            // The step starts as the game's dt, so a failed StepFor call leaves this frame's step
            // unchanged.
            float step = dt;
            Plugin.Guard(ref _broken, Part, () =>
                step = _stepFor(__instance, player, Time.deltaTime, 0.5f)
            , StopPending);
            dt = step;
        }

        private static IEnumerator GiveBack()
        {
            // Waits one frame before refreshing, and only when the inventory is still open.
            yield return null;
            try
            {
                if (InventoryGui.IsVisible()) Refresh();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Salvage / Disenchant tab: putting things back failed: " + e.Message);
            }
        }

        private static bool CraftPrefix(Player player)
        {
            // With nothing queued, the game's own crafting runs.
            if (_pending == null) return true;
            var item = _pending;
            // The queue is cleared before the work runs, so the item cannot be worked twice.
            _pending = null;
            Work(player, item);
            return false;
        }

        private static void PanelPostfix()
        {
            if (!_broken) Plugin.Guard(ref _broken, Part, HidePovTab, StopPending);
        }

        /// <summary>
        /// The cleanup action passed to every Guard: it drops a queued disenchant, stops a running
        /// timer, marks the page view foreign while salvaging is on, and refreshes the panel one
        /// frame later.
        /// </summary>
        private static readonly Action StopPending = () =>
        {
            var gui = InventoryGui.instance;
            if (_pending != null)
            {
                _pending = null;
                if (gui && CraftState.CraftTimer(gui) >= 0f) CraftState.CraftTimer(gui) = -1f;
            }
            if (PageView != null && _salvaging()) _foreign(PageView) = true;
            if (gui) gui.StartCoroutine(GiveBack());
        };

        private static readonly Action HidePovTab = () =>
        {
            // PassiveTree's own tab button is hidden only while this tab is the native provider
            // and crafting prefs are active.
            if (!Mine || !LanlaNia.Core.Prefs.Craft.Active) return;
            var povTab = _povTab();
            if (povTab && povTab.gameObject.activeSelf) povTab.gameObject.SetActive(false);
        };

        private static void TextPostfix(string key, ref string __result)
        {
            if (_broken) return;
            // The key is kept in a static field because Reword is a cached parameterless Action.
            // When Reword leaves _word null, the original text is kept.
            _key = key; _word = null;
            Plugin.Guard(ref _broken, Part, Reword, StopPending);
            if (_word != null) __result = _word;
        }

        private static readonly Action Reword = () =>
        {
            if (!Mine) return;
            // The empty-list texts are replaced only when Recycling.Own is set.
            if ((_key == "NoRecipes" || _key == "NoRecipesHint")
                    && !LanlaNia.Inv.Recycling.Own) return;
            _word = Word(_key);
        };

        internal static string Word(string key)
        {
            switch (key)
            {
                case "TabRecycle": return _rune ? Texts.Get("ui.disenchant.tab", "Disenchant") : Texts.Get("ui.salvage.tab", "Salvage");
                case "RecycleBtn": return _rune ? Texts.Get("ui.disenchant.button", "Disenchant") : Texts.Get("ui.salvage.button", "Salvage");
                case "RecyclingNow": return _rune ? "Disenchanting…" : "Salvaging…";
                case "RecycleGives": return _rune ? Texts.Get("ui.disenchant.returns", "Disenchanting returns:") : Texts.Get("ui.salvage.returns", "Salvaging returns:");
                case "RecycleWhole": return _rune ? "Disenchant into dust" : "Salvage into materials";
                case "GroupCanRecycle": return _rune ? "Ready to disenchant" : "Ready to salvage";
                case "RecycleConfirm": return "Destroy socketed sigils?";
                // The count shown is the one saved by the last Sigils call.
                case "RecycleAsk": return string.Format(Texts.Get("ui.disenchant.sigils", "Socketed sigils are destroyed and cannot be recovered ({0})"), _sigils);
                case "NoRecipes": return _rune ? "Nothing to disenchant" : "Nothing to salvage";
                case "PageEmpty":
                case "NoRecipesHint": return _rune
                    ? Texts.Get("ui.disenchant.empty", "Nothing to disenchant: items of magic rarity or better that lie in the bag (not worn, not on the hotbar) appear here.")
                    : Texts.Get("ui.salvage.empty", "Nothing to salvage here: items made at this station that lie in the bag (not worn, not on the hotbar) appear here.");
                default: return null;
            }
        }

        /// <summary>
        /// A disenchant asks for confirmation when the item holds socketed sigils.
        /// </summary>
        private static void NeedsPostfix(ItemDrop.ItemData item, ref bool __result)
        {
            // An existing request for confirmation is kept; otherwise a disenchant asks only when
            // the item has at least one non-empty socket.
            if (__result || !_rune || item == null || !Mine) return;
            __result = Sigils(item) > 0;
        }

        internal static int Sigils(ItemDrop.ItemData item)
        {
            int count = 0;
            try
            {
                // Empty socket names are not counted. A read that throws logs a warning and keeps
                // the count reached so far.
                foreach (var name in PassiveTree.Loot.ItemSockets.Contents(item))
                    if (!string.IsNullOrEmpty(name)) count++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Disenchant: socketed sigils could not be read: " + e.Message); }
            _sigils = count;
            return count;
        }

        private static bool Mine
        {
            // True only when nothing has failed and this tab is the registered, native recycling
            // provider.
            get { return !_broken && LanlaNia.Inv.Recycling.Provider is SalvageTab && LanlaNia.Inv.Recycling.Native; }
        }

        /// <summary>
        /// Adds the chance of an extra return to a chip's count.
        /// </summary>
        private static void GainPostfix(ReqChip __instance, string name, int amount)
        {
            if (_broken) return;
            Plugin.Guard(ref _broken, Part, () =>
            {
                var count = _chipCount(__instance);
                // For amount 2 with Chance holding (1, 0.25), the chip reads "+2  (+1 at 25%
                // each)".
                string wanted = "+" + amount.ToString();
                if (Chance.Count > 0 && !_rune
                    && Chance.TryGetValue(name, out var part)
                    && (Mine && Recycling.Own || PageView != null))
                    wanted += "  (+" + part.Key + " at " + Mathf.RoundToInt(part.Value * 100f) + "% each)";
                // Layout is redone only when the text actually changes, at the chip's stored text
                // position.
                if (count.text == wanted) return;
                count.text = wanted;
                _chipLayout(__instance, _chipTextX(__instance));
            }, StopPending);
        }

        private static void TickStep(CraftView view)
        {
            if (_broken) return;
            // The view is kept in a static field because StepView is a cached parameterless
            // Action.
            _view = view;
            Plugin.Guard(ref _broken, Part, StepView, StopPending);
        }

        private static readonly Action StepView = () => Step(_view);

        /// <summary>
        /// Drops a queued disenchant that no longer applies and follows whether the
        /// current station is a rune station.
        /// </summary>
        private static void Step(CraftView view)
        {
            var player = Player.m_localPlayer;
            var station = player ? player.GetCurrentCraftingStation() : null;
            if (_pending != null)
            {
                var gui = InventoryGui.instance;
                bool timerRunning = gui && CraftState.CraftTimer(gui) >= 0f;
                // The queue is dropped when the timer has stopped, the player is not at a rune
                // carver table, Recycling.Own is off, or the selected recipe no longer refers to
                // the queued item. A timer still running is then stopped.
                if (!timerRunning || !station || !PassiveTree.RuneCarverTable.Is(station)
                        || !Recycling.Own || CraftState.ItemOf(CraftState.Selected(gui)) != _pending)
                {
                    _pending = null;
                    if (timerRunning) CraftState.CraftTimer(gui) = -1f;
                }
            }
            bool rune = station && PassiveTree.RuneCarverTable.Is(station);
            if (rune == _rune) return;
            _rune = rune;
            // The view's _lang is cleared only when the mode actually flips.
            _lang(view) = null;
        }
    }
}

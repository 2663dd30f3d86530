// Stand-in for Path of Valheiman: what it shows on the game's bag cells. An armed rune or Mark dims
// the items it cannot go on (Identify.DimSlot); an influenced item (custom data "pt.influence")
// carries the influence effect; a quick-swap item ("pov.quickswap") its frame and glow, and its
// cell's button PoV's QuickSwapMark. Gems bound to hotbar slots (HotbarBinds), greyed once off the
// player's gem board, are bound through PoV's bind squares on the bag's top row while a gem is
// armed (HotbarBindView). PoV hooks the game as the mod does: a use of an uncut stone opens its
// cutting window, and each grid update puts the bind squares on the player's bag.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree
{
    public static partial class Identify
    {
        /// <summary>The rune or Mark armed to go on an item, or null.</summary>
        public static ItemDrop.ItemData armed;

        static bool Takes(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or
            ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
            ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder => true,
            _ => false
        };

        /// <summary>Dims the cell (its canvas group) while an armed rune cannot go on its item, and lights it again after.</summary>
        public static void DimSlot(InventoryElement e, ItemDrop.ItemData item)
        {
            float alpha = armed != null && item != null && !Takes(item) ? 0.35f : 1f;
            CanvasGroup group = e.GetComponent<CanvasGroup>();
            if (!group && alpha < 1f) group = e.gameObject.AddComponent<CanvasGroup>();
            if (group) group.alpha = alpha;
        }
    }

    public static class Influences
    {
        /// <summary>Item prefabs that always carry an influence, with their influences.</summary>
        public static Dictionary<string, List<string>> fixedByPrefab = new Dictionary<string, List<string>>();
    }

    public static class QuickSwap
    {
        public static bool IsMarked(ItemDrop.ItemData item) => item.m_customData.ContainsKey("pov.quickswap");
    }

    /// <summary>A boss's PoV modifiers (rarity marks), shown in a row on its enemy HUD.</summary>
    public class BossModifiers : MonoBehaviour
    {
        public List<string> Names = new List<string>();
    }

    /// <summary>PoV 7.1.1's HUD: the row its rarity marks go in, on an enemy's HUD.</summary>
    public static class RarityHud
    {
        const string Row = "PT_RarityModifiers";

        public static RectTransform RowRoot(GameObject hud) => hud ? hud.transform.Find(Row) as RectTransform : null;

        /// <summary>An enemy with modifiers gets their row on its HUD: a mark a modifier.</summary>
        internal static void Shown(EnemyHud __instance, global::Character c)
        {
            var mods = c.GetComponent<BossModifiers>();
            var huds = (System.Collections.IDictionary)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(__instance);
            if (!mods || !huds.Contains(c)) return;
            GameObject gui = ((EnemyHud.HudData)huds[c]).m_gui;
            if (RowRoot(gui)) return;
            RectTransform row = Make(gui.transform, Row);
            row.sizeDelta = new Vector2(24f * mods.Names.Count, 24f);
            for (int i = 0; i < mods.Names.Count; i++)
            {
                Image mark = Make(row, mods.Names[i]).gameObject.AddComponent<Image>();
                mark.rectTransform.anchoredPosition = new Vector2(24f * i, 0f);
                mark.rectTransform.sizeDelta = new Vector2(24f, 24f);
            }
        }
    }

    /// <summary>PoV's patches on the game.</summary>
    static class GamePatches
    {
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "UseItem"), prefix: new HarmonyMethod(typeof(GamePatches), nameof(UseItem)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"), postfix: new HarmonyMethod(typeof(GamePatches), nameof(UpdateGui)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), postfix: new HarmonyMethod(typeof(GamePatches), nameof(UpdateCraftingPanel)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Show"), postfix: new HarmonyMethod(typeof(GamePatches), nameof(Show)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"), postfix: new HarmonyMethod(typeof(GamePatches), nameof(Hide)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Update"), postfix: new HarmonyMethod(typeof(GamePatches), nameof(Update)));
            harmony.Patch(AccessTools.Method(typeof(Container), "StackAll"), prefix: new HarmonyMethod(typeof(GamePatches), nameof(StackAll)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(typeof(QuiverSlot.Equip), nameof(QuiverSlot.Equip.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "UnequipItem"), postfix: new HarmonyMethod(typeof(QuiverSlot.Check), nameof(QuiverSlot.Check.Postfix)));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip"), postfix: new HarmonyMethod(typeof(Quivers.Tooltip), nameof(Quivers.Tooltip.Postfix)));
            Encounters.MerchantsUi.Apply(harmony);
            Conveniences.Apply(harmony);
            harmony.Patch(AccessTools.Method(typeof(EnemyHud), "ShowHud"), postfix: new HarmonyMethod(typeof(RarityHud), nameof(RarityHud.Shown)));
        }

        static void Update(InventoryGui __instance)
        {
            UI.RuneChestWindow.Refresh(__instance);
            UI.RunicAnvilWindow.Refresh();
            Encounters.Mirror.GreatAnvilWindow.Refresh();
            Encounters.HallMaps.HallMapShopWindow.Refresh();
        }

        static void StackAll(Container __instance)
        {
            if (RuneChest.Is(__instance)) RuneChest.StackCurrency(__instance);
        }

        /// <summary>An uncut stone is not used up: it opens the cutting window.</summary>
        static bool UseItem(ItemDrop.ItemData item)
        {
            if (!item.m_customData.ContainsKey("pov.uncut")) return true;
            GemCutWindow.Open(item);
            return false;
        }

        /// <summary>PoV's tabs on the game's crafting panel follow the station.</summary>
        static void UpdateCraftingPanel(InventoryGui __instance)
        {
            CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            CraftSalvage.Tab(__instance, station);
            UI.EnchantWindow.Tab(__instance, station);
        }

        /// <summary>The inventory opened at a Runic Anvil or a Looking-Glass Anvil opens its window.</summary>
        static void Show(InventoryGui __instance, Container container)
        {
            if (RunicCraft.Anvil.Is(container)) UI.RunicAnvilWindow.Open(__instance, container);
            if (container && container.GetComponent<Encounters.Mirror.GreatAnvil>()) Encounters.Mirror.GreatAnvilWindow.Open(__instance, container);
        }

        static void Hide()
        {
            UI.RunicAnvilWindow.Close();
            Encounters.Mirror.GreatAnvilWindow.Close();
        }

        static void UpdateGui(InventoryGrid __instance)
        {
            if (InventoryGui.instance && __instance == InventoryGui.instance.m_playerGrid) HotbarBindView.Squares(__instance);
        }
    }
}

namespace PassiveTree.Gems
{
    /// <summary>The gems bound to the hotbar's slots.</summary>
    public static class HotbarBinds
    {
        public enum Look { Empty, Lit, NoFit, Gone }

        public struct Bind
        {
            public GemDef Def;
            public GemInstance Gem;
        }

        static readonly Dictionary<int, GemInstance> Slots = new Dictionary<int, GemInstance>();

        public static int Count => Slots.Count;
        public static int Revision { get; private set; }

        public static void Set(int slot, GemInstance gem)
        {
            Slots[slot] = gem;
            Revision++;
        }

        /// <summary>The slot's bound gem, whether it is still on the player's board, and whether it fits the item in that slot.</summary>
        public static Look LookOf(Player player, int slot, ref Bind bind)
        {
            if (!Slots.TryGetValue(slot, out GemInstance gem)) { bind = default; return Look.Empty; }
            bind = new Bind { Def = gem.Def, Gem = gem };
            if (!SkillBoard.Of(player).Gems.Values.Any(g => GemItems.DefOf(g) == gem.Def)) return Look.Gone;
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(slot, 0);
            return item != null && (gem.Def.Fits == null || System.Array.IndexOf(gem.Def.Fits, item.m_shared.m_itemType) >= 0) ? Look.Lit : Look.NoFit;
        }
    }

    /// <summary>Binding a gem to the hotbar: a gem is armed, then a bind square on the bag's top row takes it.</summary>
    public static class HotbarBindView
    {
        static ItemDrop.ItemData _armed;

        public static bool Armed => _armed != null;
        public static void Arm(ItemDrop.ItemData gem) => _armed = gem;
        public static void Disarm() => _armed = null;

        /// <summary>One bind square on each of the top row's first eight cells, shown while a gem is armed.</summary>
        internal static void Squares(InventoryGrid grid)
        {
            foreach (InventoryElement e in grid.GetComponentsInChildren<InventoryElement>(true))
            {
                if (e.Position.y != 0 || e.Position.x >= 8) continue;
                Transform square = e.transform.Find("PT hotbar bind");
                if (!square)
                {
                    square = Make(e.transform, "PT hotbar bind");
                    square.gameObject.AddComponent<Image>();
                    int slot = e.Position.x;
                    square.gameObject.AddComponent<Button>().onClick.AddListener(() => BindTo(slot));
                }
                if (square.gameObject.activeSelf != Armed) square.gameObject.SetActive(Armed);
            }
        }

        static void BindTo(int slot)
        {
            if (!Armed || GemItems.DefOf(_armed) is not GemDef def) return;
            HotbarBinds.Set(slot, new GemInstance { Def = def, Iid = slot.ToString(), Rank = GemItems.RankOf(_armed) });
            Disarm();
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>An influenced item's effect on its cell.</summary>
    public class InfluenceSlotFx : MonoBehaviour
    {
        public RectTransform root;

        public static void Sync(InventoryElement e, ItemDrop.ItemData item)
        {
            bool on = item != null && (item.m_customData.ContainsKey("pt.influence") || item.m_dropPrefab && Influences.fixedByPrefab.ContainsKey(item.m_dropPrefab.name));
            var fx = e.GetComponent<InfluenceSlotFx>();
            if (!fx)
            {
                if (!on) return;
                fx = e.gameObject.AddComponent<InfluenceSlotFx>();
                fx.root = Make(e.transform, "PT influence");
                fx.root.SetAsFirstSibling();
                fx.root.gameObject.AddComponent<Image>().color = new Color(0.6f, 0.3f, 0.9f, 0.6f);
            }
            fx.root.gameObject.SetActive(on);
        }
    }

    public static class InventorySlotSkin
    {
        /// <summary>The cell's background image that shows.</summary>
        public static Image VisibleBackground(InventoryElement e) => e.GetComponent<Image>();
    }

    /// <summary>A quick-swap item's frame and glow on its cell's button, which carries this mark while they show.</summary>
    public class QuickSwapMark : MonoBehaviour
    {
        public static void Sync(GameObject button, Image background, Transform icon, ItemDrop.ItemData item)
        {
            bool on = item != null && QuickSwap.IsMarked(item);
            QuickSwapMark carried = button.GetComponent<QuickSwapMark>();
            if (on && !carried) button.AddComponent<QuickSwapMark>();
            else if (!on && carried) Object.Destroy(carried);
            foreach (string name in new[] { "QuickSwapFrame", "QuickSwapGlow" })
            {
                Transform mark = button.transform.Find(name);
                if (on && !mark) Make(button.transform, name).gameObject.AddComponent<Image>();
                else if (!on && mark) Object.Destroy(mark.gameObject);
            }
        }
    }
}

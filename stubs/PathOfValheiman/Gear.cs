// Stand-in for Path of Valheiman: its quivers (PoV's own, and other mods' registered with its
// equipment API) and the quiver cell that holds the one worn, an item's sockets and sigils drawn
// on a cell (custom data "pt.sockets", a count, and "pt.sigils", a comma list), and the rune
// vault's window (a target cell and one cell per rune kind it holds) and its stacking.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree
{
    /// <summary>Quivers: PoV's own, and the prefabs other mods register.</summary>
    public static class Quivers
    {
        internal static readonly HashSet<string> Registered = new HashSet<string>();

        public static bool Is(ItemDrop.ItemData item) =>
            item != null && (item.m_dropPrefab && Registered.Contains(item.m_dropPrefab.name) ||
                             item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && item.m_shared.m_name.Contains("quiver"));

        /// <summary>PoV's patch on the game's item tooltip: a quiver says how many arrow cells it has.</summary>
        public static class Tooltip
        {
            public static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                if (Is(__instance)) __result += "\nQuiver: " + Gear.EquipmentApi.CellsOf(__instance) + " arrow cells";
            }
        }
    }

    /// <summary>The quiver cell: a quiver being worn goes into it.</summary>
    public static class QuiverSlot
    {
        public static ItemDrop.ItemData Get(Player p)
        {
            Vector2i at = Valheiman.Api.Equipment.GridPosition(p, "quiver");
            return p.GetInventory().GetItemAt(at.x, at.y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Put(Humanoid h, ItemDrop.ItemData it) => h is Player p && Valheiman.Api.Equipment.Put(p, "quiver", it);

        /// <summary>PoV's patch on the game's equipping: a quiver worn from the bag goes into the quiver cell.</summary>
        public static class Equip
        {
            public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!Quivers.Is(item) || !(__instance is Player p) || Get(p) == item) return true;
                return !Put(__instance, item);
            }
        }

        /// <summary>PoV's patch after an unequip: a quiver taken off leaves the quiver cell for the bag.</summary>
        public static class Check
        {
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (__instance is Player p && item != null && Get(p) == item && !item.m_equipped)
                    Valheiman.Api.Equipment.TakeOut(p, "quiver");
            }
        }
    }
}

namespace PassiveTree.Gear
{
    /// <summary>PoV's equipment API for other mods: their quivers, worn through their own code.</summary>
    public static class EquipmentApi
    {
        sealed class Quiver
        {
            public int Cells;
            public Func<Player, ItemDrop.ItemData, bool> Equip;
            public Action<Player, ItemDrop.ItemData> Unequip;
            public Func<Player, ItemDrop.ItemData, bool> Worn;
        }

        static readonly Dictionary<string, Quiver> Quivers = new Dictionary<string, Quiver>();

        public static void RegisterQuiver(string prefab, int cells, Func<Player, ItemDrop.ItemData, bool> equip,
                                          Action<Player, ItemDrop.ItemData> unequip, Func<Player, ItemDrop.ItemData, bool> worn)
        {
            Quivers[prefab] = new Quiver { Cells = cells, Equip = equip, Unequip = unequip, Worn = worn };
            PassiveTree.Quivers.Registered.Add(prefab);
        }

        internal static int CellsOf(ItemDrop.ItemData item) =>
            item.m_dropPrefab && Quivers.TryGetValue(item.m_dropPrefab.name, out Quiver q) ? q.Cells : 2;

        /// <summary>Wears a registered mod's quiver through its own code; false for any other item.</summary>
        internal static bool Equip(Player p, ItemDrop.ItemData item) =>
            item.m_dropPrefab && Quivers.TryGetValue(item.m_dropPrefab.name, out Quiver q) && q.Equip(p, item);
    }
}

namespace PassiveTree.Loot
{
    public static partial class ItemSockets
    {
        /// <summary>Draws the item's sockets on <paramref name="host"/>: one mark a socket, lit where a sigil sits.</summary>
        public static void Sync(Transform host, ItemDrop.ItemData item, InventoryElement e)
        {
            int count = item != null && item.m_customData.TryGetValue("pt.sockets", out string n) && int.TryParse(n, out int c) ? c : 0;
            Transform root = host.Find("PT_Sockets");
            if (count == 0) { if (root) root.gameObject.SetActive(false); return; }
            if (!root) root = Make(host, "PT_Sockets");
            root.gameObject.SetActive(true);
            string[] sigils = item.m_customData.TryGetValue("pt.sigils", out string s) ? s.Split(',') : new string[0];
            for (int i = 0; i < Math.Max(count, root.childCount); i++)
            {
                Transform mark = i < root.childCount ? root.GetChild(i) : Make(root, "socket" + i);
                Image img = mark.GetComponent<Image>() ?? mark.gameObject.AddComponent<Image>();
                mark.gameObject.SetActive(i < count);
                img.color = i < sigils.Length && sigils[i].Length > 0 ? new Color(0.6f, 0.4f, 1f) : new Color(0.3f, 0.3f, 0.3f);
            }
        }

        /// <summary>The socket under the pointer on a bag cell, or -1.</summary>
        public static int SocketUnderMouse(InventoryElement e)
        {
            Transform root = e ? e.m_icon.transform.Find("PT_Sockets") : null;
            if (!root) return -1;
            for (int i = 0; i < root.childCount; i++)
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)root.GetChild(i), Input.mousePosition, null)) return i;
            return -1;
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>PoV's rune vault window: the target cell (for an item) and one cell per rune kind the vault holds.</summary>
    public static class RuneChestWindow
    {
        public class Cell : MonoBehaviour
        {
            /// <summary>The rune kind, or null for the target cell.</summary>
            public string Id;
            public UITooltip Tip;
            public TMP_Text Number;
        }

        static RectTransform window;
        public static List<Cell> cells = new List<Cell>();

        /// <summary>Draws the window for the open vault, or takes it down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh(InventoryGui gui)
        {
            Container box = (Container)typeof(InventoryGui).GetField("m_currentContainer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(gui);
            bool open = InventoryGui.IsVisible() && RuneChest.Is(box);
            if (!window) window = Make(gui.m_crafting.parent, "PT_RuneVault");
            window.gameObject.SetActive(open);
            if (!open) return;
            List<string> kinds = box.GetInventory().GetAllItems().Where(i => i.m_gridPos != new Vector2i(0, 0)).Select(i => i.m_shared.m_name).Distinct().ToList();
            kinds.Insert(0, null);
            while (cells.Count < kinds.Count)
            {
                RectTransform rt = Make(window, "cell" + cells.Count);
                rt.sizeDelta = new Vector2(64f, 64f);
                rt.anchoredPosition = new Vector2(cells.Count * 70f, 0f);
                Cell cell = rt.gameObject.AddComponent<Cell>();
                cell.Tip = rt.gameObject.AddComponent<UITooltip>();
                cell.Number = Text(rt, "n", null);
                cells.Add(cell);
            }
            for (int i = 0; i < cells.Count; i++)
            {
                Cell cell = cells[i];
                cell.gameObject.SetActive(i < kinds.Count);
                if (i >= kinds.Count) continue;
                cell.Id = kinds[i];
                int count = cell.Id == null ? 0 : box.GetInventory().CountItems(cell.Id);
                cell.Number.text = count > 0 ? count.ToString() : "";
                cell.Tip.Set(cell.Id ?? "$pov_runevault_target", "");
            }
        }

        /// <summary>A click on a cell: a rune cell's left click takes one to the bag.</summary>
        static void Click(Cell cell, PointerEventData.InputButton button)
        {
            Container box = (Container)typeof(InventoryGui).GetField("m_currentContainer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(InventoryGui.instance);
            if (!box || cell.Id == null || button != PointerEventData.InputButton.Left) return;
            ItemDrop.ItemData one = RuneChest.Sample(box, cell.Id);
            if (one == null) return;
            box.GetInventory().RemoveItem(cell.Id, 1);
            Player.m_localPlayer.GetInventory().AddItem(one);
        }
    }
}

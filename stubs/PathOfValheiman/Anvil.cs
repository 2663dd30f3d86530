// Stand-in for Path of Valheiman: the Runic Anvil. Its container holds the item being worked in
// its single cell (0, 0) and its stock of runes and dust elsewhere; its window, drawn in the
// game's crafting panel while the inventory is open at it, shows the item, the item's potential,
// four rune slots (two open, more with the anvil's level), the stock, and Forge, Upgrade and
// Repair. Forge sets the chosen runes into the item (each rune one affix, paid in dust from the
// stock, the bag and the anvils nearby); a rune costs the item's potential, 100 in all.
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.RunicCraft;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree
{
    public static partial class Identify
    {
        static bool _handled;
        /// <summary>A rune or Mark is on the cursor.</summary>
        public static bool Armed => armed != null;
        /// <summary>The press that applies the armed rune is taken by a view.</summary>
        public static void MarkHandled() => _handled = true;
    }

    /// <summary>PoV's material kinds.</summary>
    public static class Defs
    {
        /// <summary>A rune that modifies an item (it goes in a slot); dust does not.</summary>
        public static bool IsModifier(string id) => id != null && id.StartsWith("PT_Rune");
    }
}

namespace PassiveTree.RunicCraft
{
    public partial class Anvil
    {
        /// <summary>The anvil's stock: what its container holds outside its single cell.</summary>
        public class Store : MonoBehaviour
        {
            public long Count(string id)
            {
                ItemDrop drop = CraftSalvage.Drop(id);
                return drop ? GetComponent<Container>().GetInventory().GetAllItems()
                    .Where(i => i.m_gridPos != new Vector2i(0, 0) && i.m_shared.m_name == drop.m_itemData.m_shared.m_name).Sum(i => i.m_stack) : 0;
            }
        }

        /// <summary>The anvil's level: two open rune slots at level 1, one more a level.</summary>
        public int Level = 1;

        public static ItemDrop.ItemData Target(Container box) => box ? box.GetInventory().GetItemAt(0, 0) : null;
        public static ItemDrop.ItemData Sample(string id) => CraftSalvage.Drop(id)?.m_itemData.Clone();
        public static int SlotsOf(Container box) => box && box.GetComponent<Anvil>() is Anvil a ? Math.Min(4, 1 + a.Level) : 0;
        /// <summary>The dust in the anvils in reach other than the one shown, which Pay takes from too.</summary>
        public static int InBoxes(string id) => Near(Player.m_localPlayer).Where(a => a.GetComponent<Container>() != UI.RunicAnvilWindow.Shown)
            .Sum(a => Count(a.GetComponent<Container>().GetInventory(), id));
        public static void Do(Container box, Action act) => act();

        /// <summary>The next level's cost: bronze and dust, more each level.</summary>
        public static List<(string, int, long)> UpgradeCost(Container box)
        {
            int level = box.GetComponent<Anvil>().Level;
            return new List<(string, int, long)> { ("PT_AzuriteDust", 10 * level, box.GetComponent<Store>().Count("PT_AzuriteDust")) };
        }
    }

    /// <summary>Forging: what the player's craft adds, and the cost of a plan.</summary>
    public static class Craft
    {
        public sealed class Crafter { public int ExtraSlots; }
        public sealed class Plan { public int Dust, Divine; public int Potential; }

        public static Crafter Me() => new Crafter { ExtraSlots = (int)Character.Of(Player.m_localPlayer).Get("AnvilSlots") };

        /// <summary>Two dust a rune, a divine dust for a rune past the second.</summary>
        public static Plan Prepare(ItemDrop.ItemData item, string[] chosen, int slots, Crafter me)
        {
            int runes = chosen.Take(slots).Count(r => r != null);
            return new Plan { Dust = runes * 2, Divine = Math.Max(0, runes - 2), Potential = runes * 25 };
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>PoV's Runic Anvil window.</summary>
    public static class RunicAnvilWindow
    {
        public class Cell : MonoBehaviour, IPointerClickHandler
        {
            public string Id;
            public Image Icon;
            public TMP_Text Number;
            public UITooltip Tip;
            public Color PopColor;
            public float Pop;

            public void OnPointerClick(PointerEventData eventData) => Click(this, eventData.button);
        }

        static RectTransform window;
        static Container shown;
        static Cell targetCell;
        static List<Cell> slotCells = new List<Cell>(), stockCells = new List<Cell>();
        static string[] chosen = new string[4];
        static TMP_Text title, potentialText, actionText, whyText, buttonLabel, upgradeLabel, repairLabel;
        static Image potentialFill, potentialCost;
        static Button forge, upgrade, repair;
        static UITooltip forgeTip, upgradeTip, repairTip;
        static List<RectTransform> flying = new List<RectTransform>();

        internal static Container Shown => shown;

        static Cell NewCell(Transform parent, string name)
        {
            RectTransform rt = Make(parent, name);
            Cell c = rt.gameObject.AddComponent<Cell>();
            c.Icon = Make(rt, "icon").gameObject.AddComponent<Image>();
            c.Number = Text(rt, "n", null);
            c.Tip = rt.gameObject.AddComponent<UITooltip>();
            return c;
        }

        static Button NewButton(string name, Action click, out TMP_Text label, out UITooltip tip)
        {
            RectTransform rt = Make(window, "PT_AnvilButton");
            rt.name = "PT_AnvilButton";
            Button b = rt.gameObject.AddComponent<Button>();
            b.image = rt.gameObject.AddComponent<Image>();
            b.onClick.AddListener(() => click());
            label = Text(rt, name, null);
            tip = rt.gameObject.AddComponent<UITooltip>();
            return b;
        }

        internal static void Open(InventoryGui gui, Container anvil)
        {
            if (!window)
            {
                window = Make(gui.m_crafting, "PT_RunicAnvil");
                title = Text(window, "title", null);
                potentialText = Text(window, "potential", null);
                actionText = Text(window, "action", null);
                whyText = Text(window, "why", null);
                potentialFill = Make(window, "fill").gameObject.AddComponent<Image>();
                potentialCost = Make(window, "cost").gameObject.AddComponent<Image>();
                targetCell = NewCell(window, "target");
                for (int i = 0; i < 4; i++) slotCells.Add(NewCell(window, "slot" + i));
                forge = NewButton("forge", OnForge, out buttonLabel, out forgeTip);
                upgrade = NewButton("upgrade", OnUpgrade, out upgradeLabel, out upgradeTip);
                repair = NewButton("repair", OnRepair, out repairLabel, out repairTip);
            }
            shown = anvil;
            if (!anvil.GetComponent<Anvil.Store>()) anvil.gameObject.AddComponent<Anvil.Store>();
            chosen = new string[4];
            window.gameObject.SetActive(true);
            Refresh();
        }

        internal static void Close()
        {
            shown = null;
            if (window) window.gameObject.SetActive(false);
        }

        /// <summary>The window's state from the anvil: the item, its potential, the slots, the stock, the buttons.</summary>
        internal static void Refresh()
        {
            if (!shown) return;
            ItemDrop.ItemData item = Anvil.Target(shown);
            int slots = Anvil.SlotsOf(shown) + Craft.Me().ExtraSlots;
            Craft.Plan plan = item == null ? null : Craft.Prepare(item, chosen, slots, Craft.Me());
            int used = item != null && item.m_customData.TryGetValue("pov.potential", out string p) && int.TryParse(p, out int u) ? u : 0;
            title.text = "Runic Anvil · level " + shown.GetComponent<Anvil>().Level;
            potentialText.text = item == null ? "" : "Potential " + (100 - used) + " / 100";
            potentialFill.rectTransform.anchorMax = new Vector2(used / 100f, 1f);
            potentialCost.gameObject.SetActive(plan != null && plan.Potential > 0);
            if (plan != null) { potentialCost.rectTransform.anchorMin = new Vector2(used / 100f, 0f); potentialCost.rectTransform.anchorMax = new Vector2((used + plan.Potential) / 100f, 1f); }
            targetCell.Id = null;
            targetCell.Icon.sprite = item?.GetIcon();
            targetCell.Icon.enabled = item != null;
            for (int i = 0; i < slotCells.Count; i++)
            {
                slotCells[i].Id = chosen[i];
                slotCells[i].Icon.sprite = chosen[i] == null ? null : Anvil.Sample(chosen[i])?.GetIcon();
                slotCells[i].Icon.enabled = chosen[i] != null;
            }
            var kinds = shown.GetInventory().GetAllItems().Where(i => i.m_gridPos != new Vector2i(0, 0) && i.m_dropPrefab)
                .Select(i => i.m_dropPrefab.name).Distinct().ToList();
            while (stockCells.Count < kinds.Count)
            {
                Cell c = NewCell(window, "stock" + stockCells.Count);
                ((RectTransform)c.transform).anchoredPosition = new Vector2(stockCells.Count * 50f, -300f);
                stockCells.Add(c);
            }
            while (stockCells.Count > kinds.Count)
            {
                UnityEngine.Object.Destroy(stockCells[kinds.Count].gameObject);
                stockCells.RemoveAt(kinds.Count);
            }
            for (int i = 0; i < stockCells.Count; i++)
            {
                stockCells[i].Id = kinds[i];
                stockCells[i].Number.text = shown.GetComponent<Anvil.Store>().Count(kinds[i]).ToString();
                stockCells[i].Tip.Set(kinds[i], "");
            }
            buttonLabel.text = "Forge";
            forge.interactable = item != null && chosen.Any(c => c != null);
            upgradeLabel.text = "Upgrade";
            upgrade.gameObject.SetActive(shown.GetComponent<Anvil>().Level < 3);
            repairLabel.text = "Repair";
            repair.gameObject.SetActive(item != null);
        }

        /// <summary>A click on a cell: a stock rune goes in the first open slot, a slot's rune comes out, the target takes the held item (left) or gives its item back (right).</summary>
        static void Click(Cell cell, PointerEventData.InputButton button) => ClickNow(shown, cell, button, false);

        static void ClickNow(Container box, Cell cell, PointerEventData.InputButton button, bool toBag)
        {
            if (!box) return;
            Inventory inv = box.GetInventory();
            if (cell == targetCell) PutOrTake(inv, new Vector2i(0, 0), button, toBag);
            else if (slotCells.Contains(cell)) chosen[slotCells.IndexOf(cell)] = null;
            else if (Defs.IsModifier(cell.Id) && button == PointerEventData.InputButton.Left)
            {
                int slots = Anvil.SlotsOf(box) + Craft.Me().ExtraSlots;
                int free = Array.FindIndex(chosen, 0, slots, r => r == null);
                int have = (int)box.GetComponent<Anvil.Store>().Count(cell.Id), picked = chosen.Count(r => r == cell.Id);
                if (free >= 0 && picked < have) chosen[free] = cell.Id;
            }
            Refresh();
        }

        /// <summary>Sets the chosen runes into the item: each one an affix, paid in runes and dust; with no item there is nothing to forge.</summary>
        static void OnForge()
        {
            ItemDrop.ItemData item = Anvil.Target(shown);
            actionText.text = "";
            if (item == null) { whyText.text = "Put an item on the anvil"; return; }
            int slots = Anvil.SlotsOf(shown) + Craft.Me().ExtraSlots;
            Craft.Plan plan = Craft.Prepare(item, chosen, slots, Craft.Me());
            string why = Enchants.Pay(plan.Dust, plan.Divine);
            if (why != null) { whyText.text = why; return; }
            whyText.text = "";
            Inventory inv = shown.GetInventory();
            var affixes = new List<string>();
            if (item.m_customData.TryGetValue("pov.affixes", out string had)) affixes.Add(had);
            foreach (string rune in chosen.Take(slots).Where(r => r != null))
            {
                inv.RemoveItem(CraftSalvage.Drop(rune).m_itemData.m_shared.m_name, 1);
                affixes.Add(rune.Substring("PT_Rune".Length) + "|+" + 10);
            }
            Enchants.Take("PT_AzuriteDust", plan.Dust);
            Enchants.Take("PT_DivineAzuriteDust", plan.Divine);
            item.m_customData["pov.affixes"] = string.Join("\n", affixes);
            int used = item.m_customData.TryGetValue("pov.potential", out string p) && int.TryParse(p, out int u) ? u : 0;
            item.m_customData["pov.potential"] = (used + plan.Potential).ToString();
            chosen = new string[4];
            actionText.text = "Forged";
            Refresh();
        }

        static void OnUpgrade()
        {
            var cost = Anvil.UpgradeCost(shown)[0];
            if (cost.Item3 < cost.Item2) { whyText.text = "Not enough dust"; return; }
            Enchants.Take(cost.Item1, cost.Item2);
            shown.GetComponent<Anvil>().Level++;
            Refresh();
        }

        static void OnRepair()
        {
            ItemDrop.ItemData item = Anvil.Target(shown);
            if (item == null) return;
            item.m_customData["pov.repaired"] = "1";
            actionText.text = "Repaired";
        }
    }
}

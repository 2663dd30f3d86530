// Stand-in for Path of Valheiman 7.1: the Looking-Glass Anvil. Its container holds a rare item in
// cell (0, 0) and a unique (Legendary) item in cell (1, 0); the recipe lists the unique's
// properties that can be reflected onto the rare one. The player picks one, sets how many mirror
// shards to spend (each a quarter of the odds, and a wave of the encounter) and strikes: the shards
// are used up and, on success, the property is on the rare item. Its window is drawn in the game's
// crafting panel while the inventory is open at the anvil.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>Marks a container as a Looking-Glass Anvil.</summary>
    public class GreatAnvil : MonoBehaviour
    {
        public int Level = 1;
    }

    /// <summary>What the two items allow: the unique's properties to pick from, or why there are none.</summary>
    public sealed class ReflectionRecipe
    {
        public sealed class Property
        {
            public object Gear, Legacy;
            public string Line;

            /// <summary>A property's key: the affix name it stands for.</summary>
            public static string KeyOf(object source) => source as string;
        }

        public List<Property> Choices = new List<Property>();
        public string Error;

        internal static ReflectionRecipe Of(ItemDrop.ItemData rare, ItemDrop.ItemData unique)
        {
            var recipe = new ReflectionRecipe();
            if (rare == null || unique == null) recipe.Error = "Put a rare item and a unique item on the anvil";
            else if (Rarity.Of(rare) != ItemRarity.Rare) recipe.Error = "The left item must be rare";
            else if (Rarity.Of(unique) != ItemRarity.Legendary) recipe.Error = "The right item must be unique";
            else if (unique.m_customData.TryGetValue("pov.affixes", out string lines))
                foreach (string line in lines.Split('\n').Where(l => l.Length > 0))
                    recipe.Choices.Add(new Property { Gear = line.Split('|')[0], Line = line });
            return recipe;
        }
    }

    /// <summary>The anvil's window.</summary>
    public static class GreatAnvilWindow
    {
        const string Shard = "$item_pov_mirrorshard";
        static readonly System.Random Roll = new System.Random();

        /// <summary>One of the two item cells: a left click puts the held item in, a right click takes it out.</summary>
        public class Cell : MonoBehaviour, IPointerClickHandler
        {
            public InventoryElement Element;
            public Vector2i Pos;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (!shown) return;
                PutOrTake(shown.GetInventory(), Pos, eventData.button, false);
                outcome = null;
                Refresh();
            }
        }

        static RectTransform window;
        static Container shown;
        static Cell rareCell, uniqueCell;
        static Button strike, less, more;
        static TMP_Text title, note, counter, odds, waves, level, rareCaption, uniqueCaption;
        static UITooltip strikeTip;
        static ReflectionRecipe recipe;
        static string chosen, outcome;
        static int shards = 1;

        static Cell NewCell(string name, int x)
        {
            RectTransform rt = Make(window, name);
            Cell c = rt.gameObject.AddComponent<Cell>();
            c.Pos = new Vector2i(x, 0);
            c.Element = rt.gameObject.AddComponent<InventoryElement>();
            c.Element.m_tooltip = rt.gameObject.AddComponent<UITooltip>();
            return c;
        }

        static Button NewButton(string name, Action click)
        {
            Button b = Make(window, name).gameObject.AddComponent<Button>();
            b.onClick.AddListener(() => click());
            return b;
        }

        internal static void Open(InventoryGui gui, Container anvil)
        {
            if (!window)
            {
                window = Make(gui.m_crafting, "PT_GreatAnvil");
                title = Text(window, "title", null);
                note = Text(window, "note", null);
                counter = Text(window, "counter", null);
                odds = Text(window, "odds", null);
                waves = Text(window, "waves", null);
                level = Text(window, "level", null);
                rareCaption = Text(window, "rareCaption", null);
                uniqueCaption = Text(window, "uniqueCaption", null);
                rareCell = NewCell("rare", 0);
                uniqueCell = NewCell("unique", 1);
                less = NewButton("less", () => Step(-1));
                more = NewButton("more", () => Step(1));
                strike = NewButton("strike", () => Strike());
                Text(strike.transform, "label", null).text = "Strike";
                strikeTip = strike.gameObject.AddComponent<UITooltip>();
            }
            shown = anvil;
            chosen = outcome = null;
            shards = 1;
            window.gameObject.SetActive(true);
            Refresh();
        }

        internal static void Close()
        {
            shown = null;
            if (window) window.gameObject.SetActive(false);
        }

        static int Held => Player.m_localPlayer.GetInventory().CountItems(Shard);

        /// <summary>The window's state from the anvil: the items, the recipe, the shards and the odds.</summary>
        internal static void Refresh()
        {
            if (!shown) return;
            Inventory inv = shown.GetInventory();
            ItemDrop.ItemData rare = inv.GetItemAt(0, 0), unique = inv.GetItemAt(1, 0);
            ReflectionRecipe now = ReflectionRecipe.Of(rare, unique);
            if (recipe == null || recipe.Error != now.Error || !recipe.Choices.Select(c => c.Line).SequenceEqual(now.Choices.Select(c => c.Line))) recipe = now;
            if (chosen != null && !recipe.Choices.Any(c => ReflectionRecipe.Property.KeyOf(c.Gear) == chosen)) chosen = null;
            shards = Mathf.Clamp(shards, 1, Math.Max(1, Held));
            title.text = "Looking-Glass Anvil";
            rareCaption.text = "Rare";
            uniqueCaption.text = "Unique";
            note.text = outcome ?? recipe.Error ?? (chosen == null ? "Pick a property of the unique item" : "Reflect " + chosen);
            counter.text = shards + " / " + Held + " shards";
            odds.text = "Odds " + Odds + "%";
            waves.text = shards + (shards == 1 ? " wave" : " waves");
            level.text = "Level " + shown.GetComponent<GreatAnvil>().Level;
            less.interactable = shards > 1;
            more.interactable = shards < Held;
            strike.interactable = recipe.Error == null && chosen != null && Held >= shards;
            strikeTip.Set("Strike", "Spends " + shards + " mirror shards");
            rareCell.Element.m_tooltip.Set(rare?.m_shared.m_name ?? "", "");
            uniqueCell.Element.m_tooltip.Set(unique?.m_shared.m_name ?? "", "");
        }

        static int Odds => Math.Min(100, 25 * shards);

        static void Step(int by)
        {
            shards += by;
            outcome = null;
            Refresh();
        }

        static void Pick(string key)
        {
            chosen = chosen == key ? null : key;
            outcome = null;
            Refresh();
        }

        /// <summary>Spends the shards; on success the chosen property is on the rare item. False when nothing was struck.</summary>
        static bool Strike()
        {
            Refresh();
            if (!strike.interactable) return false;
            Player.m_localPlayer.GetInventory().RemoveItem(Shard, shards);
            bool hit = Roll.Next(100) < Odds;
            if (hit)
            {
                ItemDrop.ItemData rare = shown.GetInventory().GetItemAt(0, 0);
                string line = recipe.Choices.First(c => ReflectionRecipe.Property.KeyOf(c.Gear) == chosen).Line;
                rare.m_customData["pov.affixes"] = rare.m_customData.TryGetValue("pov.affixes", out string had) ? had + "\n" + line : line;
                chosen = null;
            }
            outcome = hit ? "The reflection holds" : "The glass shatters";
            Refresh();
            return hit;
        }
    }
}

/*
 * Checks the vitals column of the HUD. The test adds six foods to the player's food list, with
 * "$ft_a" listed twice, and starts three snacks through CraftSnack.Eat. After two frames it
 * expects five food rows and the "x2" mark on row 0. Food times show as minutes and snack times as
 * minutes or seconds, and a snack with almost no time left is no longer shown. The test then
 * removes two foods, adds three snacks, and checks the food rows again.
 */
using System.Linq;
using LanlaNia.Hud;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PovSkills.Tests
{
    public class FoodTests
    {
        public FoodTests() => Host.Start();

        /// <summary>
        /// Builds a bare item with only a name and a burn time of 600 set, which is enough for the
        /// food and snack views to show it.
        /// </summary>
        static ItemDrop.ItemData Food(string name) => new ItemDrop.ItemData { m_shared = { m_name = name, m_foodBurnTime = 600f } };

        [Fact]
        public void FoodSlots_shows_five_eaten_foods_then_PoVs_running_snacks_with_their_time_left()
        {
            var foods = Player.m_localPlayer.GetFoods();
            // The food list is shared player state, so it is filled directly here and emptied
            // again in the finally block.
            foreach (string n in new[] { "$ft_a", "$ft_b", "$ft_c", "$ft_d", "$ft_e", "$ft_a" })
                foods.Add(new Player.Food { m_item = Food(n), m_time = 300f });
            CraftSnack.Eat(Food("$ft_snack1"), 150f);
            CraftSnack.Eat(Food("$ft_snack2"), 45f);
            // With 0.01 seconds to run, this snack is gone within the two frames below, so its row
            // "snack2" is expected to be hidden.
            CraftSnack.Eat(Food("$ft_gone"), 0.01f);
            try
            {
                Engine.Frames(2);
                Transform col = HudRoot.Root.Find("vitals");
                Assert.Equal(5, Enumerable.Range(0, 9).Count(i => col.Find("food" + i).gameObject.activeSelf));
                Assert.True(col.Find("food0/x2").gameObject.activeSelf);
                // The last of the five rows shows 300 seconds as "5m".
                Assert.Equal("5m", col.Find("time4").GetComponent<TMPro.TextMeshProUGUI>().text);
                // Snack times of 150 and 45 seconds show as "2m" and "45s", so 2.5 minutes rounds
                // down to whole minutes.
                Assert.Equal(new[] { "2m", "45s" }, new[] { 0, 1 }.Select(i => col.Find("snacktime" + i).GetComponent<TMPro.TextMeshProUGUI>().text));
                Assert.False(col.Find("snack2").gameObject.activeSelf);
                // No object named "PoV Snacks" is expected, because the snacks are shown in the
                // vitals column.
                Assert.Null(GameObject.Find("PoV Snacks"));

                // Two foods run out while three more snacks start: still five rows, but only three food rings.
                foods.RemoveAll(f => f.m_item.m_shared.m_name == "$ft_d" || f.m_item.m_shared.m_name == "$ft_e");
                foreach (string n in new[] { "$ft_snack3", "$ft_snack4", "$ft_snack5" }) CraftSnack.Eat(Food(n), 150f);
                Engine.Frames(2);
                Assert.Equal(3, Enumerable.Range(0, 9).Count(i => col.Find("food" + i).gameObject.activeSelf));
            }
            finally { foods.Clear(); Engine.Frame(); }
        }
    }
}

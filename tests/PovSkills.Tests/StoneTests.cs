/*
 * Tests two Beyond windows as the bridge redraws them: the stone's floor list and the Völva's
 * prophecies. Each test seeds Beyond's static state, clicks through the window, and asserts on
 * labels and on that state. Everything is reset in finally because the state is shared across
 * tests.
 */
using System.Linq;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace PovSkills.Tests
{
    public class StoneTests
    {
        public StoneTests() => Host.Start();

        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;

        [Fact]
        public void BeyondStoneWindow_draws_the_Stones_floors_and_opens_a_floor_with_Beyonds_own_button()
        {
            // With best 2 and balance 100, the summary reads "2 of 21", Floor 3 at 150 is refused,
            // and Floor 2 takes all 100.
            Trials.Best = 2;
            TraderBankView.Balance = 100;
            try
            {
                TrialClient.Instance.Presentation.OpenMenu();
                Engine.Frames(3);
                Transform window = GameObject.Find("Beyond HUD").transform.Find("LanlaNia_PovBeyondStone");
                Transform page = window.Find("panel/page");
                // Floor rows are the page's children named "r", in order, so Floor(i) is floor
                // i+1.
                Transform Floor(int i) => page.Cast<Transform>().Where(t => t.name == "r").ElementAt(i);
                Assert.Equal("BEYOND STONE", Text(window.Find("panel/title")));
                Assert.Equal("Floors cleared: 2 of 21", Text(page.Find("boss")));

                // Clicking floor 5 leaves the title at "Choose a floor", while clicking floor 3
                // opens that floor's page with its cost.
                Host.Click(Floor(4));
                Assert.Equal("Choose a floor", Text(page.Find("title")));
                Host.Click(Floor(2));
                Assert.Equal("Floor 3", Text(page.Find("title")));
                Assert.Equal("150 coins", Text(page.Find("cost/c")));
                Host.Click(page.Find("b0"));
                Assert.Equal("Not enough in Beyond's bank: Floor 3 costs 150", Text(page.Find("feedback")));

                // Opening Floor 2 takes the balance from 100 to 0 and starts the hub's
                // preparation. Cancelling restores the 100 and clears Session.Hub.
                Host.Click(Floor(1));
                Assert.Equal("Open Floor 2", Text(page.Find("b0/label")));
                Host.Click(page.Find("b0"));
                Assert.Equal(0, TraderBankView.Balance);
                Assert.Equal("Preparing Floor 2", Session.Hub.preparation);
                Assert.Equal("Cancel preparation", Text(page.Find("b1/label")));
                Assert.False(page.Find("feedback").gameObject.activeSelf);
                Host.Click(page.Find("b1"));
                Assert.Equal(100, TraderBankView.Balance);
                Assert.Null(Session.Hub);

                // Closing removes Beyond's own menu object and hides the bridge's window.
                Host.Click(window.Find("panel/close"));
                Assert.False(GameObject.Find("Beyond HUD/Beyond menu"));
                Assert.False(window.gameObject.activeSelf);
            }
            finally { Trials.Best = Trials.Runs = 0; TraderBankView.Balance = 0; Session.Hub = null; Session.LocalPreparing = false; Engine.Frames(2); }
        }

        [Fact]
        public void BeyondProphecyWindow_equips_a_target_through_the_Volvas_own_buttons_and_shows_its_help()
        {
            Prophecies.Lifetime = 150;
            try
            {
                ProphecyView.Open(false);
                Engine.Frames(3);
                Transform window = GameObject.Find("LanlaNia_PovProphecies/LanlaNia_PovProphecies/panel").transform;
                Transform page = window.Find("page"), mid = page.Find("middle");
                Assert.Equal("The Völva's prophecies", Text(window.Find("title")));

                // card1 is the second slot, which the status calls "Slot 2". Tab 1 and grid cell
                // c2 pick Eikthyr, whose help line then shows.
                Host.Click(page.Find("card1"));
                Host.Click(mid.Find("tabs").GetChild(1));
                Host.Click(mid.Find("grid/content/c2"));
                Assert.Equal("Eikthyr: 1 to fulfil", Text(mid.Find("help")));
                // lens2 is clicked after lens1 and ends up as the choice, Amber.
                Host.Click(page.Find("rail/lens1"));
                Host.Click(page.Find("rail/lens2"));
                Host.Click(mid.Find("equip"));

                Assert.Equal("Eikthyr", Prophecies.Slots[1].Target.Name);
                Assert.Equal("Amber", Prophecies.Slots[1].Lens.Name);
                Assert.Equal("Eikthyr", Text(page.Find("card1/title")));
                Assert.True(page.Find("card1/marker").gameObject.activeSelf);
                Assert.Equal("Slot 2 now foretells Eikthyr through the Amber lens", Text(page.Find("status")));
                // Recording Eikthyr and waiting 12 frames lets the favour label refresh.
                Prophecies.Record("Eikthyr");
                Engine.Frames(12);
                Assert.Equal("Favor: 7", Text(page.Find("favor")));

                Host.Click(window.Find("close"));
                Assert.False(ProphecyView.Shown);
            }
            finally { Prophecies.Slots[1] = new Prophecies.Slot(); Prophecies.Previous.Clear(); Prophecies.Favor = Prophecies.Lifetime = 0; Engine.Frames(2); }
        }
    }
}

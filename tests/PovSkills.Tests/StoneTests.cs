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
            Trials.Best = 2;
            TraderBankView.Balance = 100;
            try
            {
                TrialClient.Instance.Presentation.OpenMenu();
                Engine.Frames(3);
                Transform window = GameObject.Find("Beyond HUD").transform.Find("LanlaNia_PovBeyondStone");
                Transform page = window.Find("panel/page");
                Transform Floor(int i) => page.Cast<Transform>().Where(t => t.name == "r").ElementAt(i);
                Assert.Equal("BEYOND STONE", Text(window.Find("panel/title")));
                Assert.Equal("Floors cleared: 2 of 21", Text(page.Find("boss")));

                Host.Click(Floor(4));
                Assert.Equal("Choose a floor", Text(page.Find("title")));
                Host.Click(Floor(2));
                Assert.Equal("Floor 3", Text(page.Find("title")));
                Assert.Equal("150 coins", Text(page.Find("cost/c")));
                Host.Click(page.Find("b0"));
                Assert.Equal("Not enough in Beyond's bank: Floor 3 costs 150", Text(page.Find("feedback")));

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

                Host.Click(window.Find("panel/close"));
                Assert.False(GameObject.Find("Beyond HUD/Beyond menu"));
                Assert.False(window.gameObject.activeSelf);
            }
            finally { Trials.Best = Trials.Runs = 0; TraderBankView.Balance = 0; Session.Hub = null; Session.LocalPreparing = false; Engine.Frames(2); }
        }
    }
}

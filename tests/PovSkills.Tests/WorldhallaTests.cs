/*
 * Drives the world-creation dialog on the title screen from start to finish with simulated clicks,
 * typing and frames, then checks what NewWorld records. Each run builds a fresh FejdStartup, and
 * turning on its create-world panel shows the whNewWorld panel and hides the world one. The test
 * first checks that Return with no name is refused, then types a name and seed, picks the second
 * generator and confirms with done.
 */
using System.Linq;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Worldhalla;
using Xunit;

namespace PovSkills.Tests
{
    public class WorldhallaTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Host.Start runs before every test.
        /// </summary>
        public WorldhallaTests() => Host.Start();

        /// <summary>Clicks a box (the box clicked before lets go of the keys a frame later) and types into it.</summary>
        static void Type(Transform box, string keys)
        {
            Pointer.Click(box.gameObject);
            Engine.Frame();
            Input.inputString = keys;
            Engine.Frame();
        }

        [Fact]
        public void WorldhallaNewWorld_makes_the_world_with_the_name_seed_and_generator_typed_in_SeneaLs_dialog()
        {
            // Removes any FejdStartup left over so the Find calls below reach only the one made
            // here.
            foreach (FejdStartup old in Object.FindObjectsOfType<FejdStartup>()) Object.Destroy(old.gameObject);
            var title = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            // Worlds may already hold entries from earlier runs, so the count is taken now and
            // later compared as made and made + 1.
            int made = NewWorld.Worlds.Count;
            try
            {
                title.m_createWorldPanel.SetActive(true);
                Engine.Frames(2);
                Transform panel = title.transform.Find("SeneaL Menu/whNewWorld/panel");
                Assert.True(panel.gameObject.activeInHierarchy);
                Assert.False(title.transform.Find("SeneaL Menu/world").gameObject.activeSelf);
                Assert.Equal(new[] { "Vanilla", "Continents" }, new[] { "gen/o0/t", "gen/o1/t" }.Select(p => panel.Find(p).GetComponent<TMP_Text>().text));

                // No name: the tip says so in red, and Return makes no world.
                TMP_Text tip = panel.Find("tip").GetComponent<TMP_Text>();
                Assert.Equal("A world needs a name.", tip.text);
                Assert.Equal(Palette.Blood, tip.color);
                Input.Press(KeyCode.Return);
                Engine.Frames(2);
                Assert.Equal(made, NewWorld.Worlds.Count);
                Assert.True(title.m_createWorldPanel.activeSelf);

                Type(panel.Find("name"), "Asgard");
                // Ten backspaces come first, and Seed is later expected to be exactly Yggdrasil,
                // so any earlier text in the box must be gone.
                Type(panel.Find("seed"), new string('\b', 10) + "Yggdrasil");
                Pointer.Click(panel.Find("gen/o1").gameObject);
                Engine.Frames(2);
                // Picking o1 switches the text under desc/t to the Continents description.
                Assert.Equal("A few great landmasses parted by open sea.", panel.Find("desc/t").GetComponent<TMP_Text>().text);
                Pointer.Click(panel.Find("done").gameObject);
                Engine.Frames(2);

                MadeWorld world = NewWorld.Worlds.Last();
                Assert.Equal(made + 1, NewWorld.Worlds.Count);
                Assert.Equal(("Asgard", "Yggdrasil", "Continents", "Continents: Three, Sea level: 40"), (world.Name, world.Seed, world.Generator, world.Settings));
                Assert.False(title.m_createWorldPanel.activeSelf);
                Assert.False(panel.gameObject.activeInHierarchy);
            }
            finally { Pointer.Exit(); Object.Destroy(title.gameObject); Engine.Frames(1); }
        }
    }
}

/*
 * Drives the quest journal the bridge draws for Beyond's retained mines. A console command opens
 * it, then the test presses prepare, recovers and dismisses mines, and returns from a quest room,
 * checking labels and the static state after each press. The bag is filled so that only one of two
 * mines fits. The finally block clears the mines, the preparation flag, the quest room and the
 * bag, since these are static and would otherwise carry into the next test.
 */
using System.Linq;
using Beyond.Plugin.Runtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace PovSkills.Tests
{
    public class QuestJournalTests
    {
        public QuestJournalTests() => Host.Start();

        static Inventory Bag => Player.m_localPlayer.GetInventory();
        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;
        /// <summary>
        /// Max stack 1 means every item takes a slot of its own, which is what makes the free-slot
        /// arithmetic exact.
        /// </summary>
        static ItemDrop.ItemData Item(string name) => new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = 1 }, m_stack = 1 };

        /// <summary>
        /// Builds a mine holding `items` ores named after it plus one loose item per extra name.
        /// For example, Mine("copper", 2, "$item_stone") holds two $item_copper_ore and a loose
        /// $item_stone.
        /// </summary>
        static RetainedMine Mine(string name, int items, params string[] loose)
        {
            var mine = new RetainedMine { Name = name };
            mine.Items.AddRange(Enumerable.Range(0, items).Select(_ => Item("$item_" + name + "_ore")));
            mine.Loose.AddRange(loose.Select(Item));
            return mine;
        }

        [Fact]
        public void BeyondQuestJournal_draws_the_journal_and_presses_Beyonds_portal_recovery_and_dismissal()
        {
            Bag.GetAllItems().Clear();
            // Fills all but two bag slots with distinct pebbles, so copper's two ores fit and
            // tin's three do not.
            for (int i = 0; i < Bag.GetWidth() * Bag.GetHeight() - 2; i++) Bag.AddItem(Item("$item_pebble" + i));
            QuestPreviewService.Mines.Add(Mine("copper", 2, "$item_stone"));
            QuestPreviewService.Mines.Add(Mine("tin", 3));
            try
            {
                // Runs the beyond_quests command through a fresh Terminal, then waits two frames
                // for the journal to build.
                new GameObject("Console").AddComponent<Terminal>().TryRunCommand("beyond_quests");
                Engine.Frames(2);
                Transform page = GameObject.Find("LanlaNia_PovQuestJournal").transform.Find("LanlaNia_PovQuestJournal/panel/page");
                Transform panel = page.parent, rows = page.Find("recovery");
                Assert.Equal("Quest journal", Text(panel.Find("title")));
                Assert.Equal("The Last Ember", Text(page.Find("heading")));
                // Beyond's own journal under its HUD stays at alpha 0 while the bridge's journal
                // is shown.
                Assert.Equal(0f, GameObject.Find("Beyond HUD").transform.Find("quest journal").GetComponent<CanvasGroup>().alpha);

                Host.Click(panel.Find("act"));
                Assert.True(QuestPreviewService.Preparing);
                Assert.Equal("Cancel preparation", Text(panel.Find("act/label")));

                // Tin needs 3 slots with only 2 free, so its items stay and its row gives the
                // reason. Copper's 2 ores then fit, leaving only the loose stone behind.
                Host.Click(rows.Find("row1/recover"));
                Assert.Equal(3, QuestPreviewService.Mines[1].Items.Count);
                Assert.Equal("Your bag needs 3 free slots.", Text(rows.Find("row1/reason")));
                Host.Click(rows.Find("row0/recover"));
                Assert.Equal(2, Bag.CountItems("$item_copper_ore"));
                Assert.Equal("copper: 0 retained, 1 loose", Text(rows.Find("row0/title")));

                // Dismissing asks for confirmation first. Once the player agrees, copper's row
                // goes, tin moves up to row0, and row1 is hidden.
                Host.Click(rows.Find("row0/dismiss"));
                Assert.Equal("1 loose items beside copper ($item_stone) are left behind for good.", Text(panel.Find("confirm/body")));
                Host.Click(panel.Find("confirm/agree"));
                Assert.Equal("tin: 3 retained, 0 loose", Text(rows.Find("row0/title")));
                Assert.False(rows.Find("row1").gameObject.activeSelf);

                // Setting a quest room makes the act button read "Return safely" once a few frames
                // have passed. Pressing it clears the room.
                Session.QuestRoom = "Crypt";
                Engine.Frames(6);
                Assert.Equal("Return safely", Text(panel.Find("act/label")));
                Host.Click(panel.Find("act"));
                Assert.Null(Session.QuestRoom);
                Host.Click(panel.Find("close"));
                Assert.False(panel.gameObject.activeInHierarchy);
            }
            finally { QuestPreviewService.Mines.Clear(); QuestPreviewService.Preparing = false; Session.QuestRoom = null; Bag.GetAllItems().Clear(); Engine.Frames(2); }
        }
    }
}

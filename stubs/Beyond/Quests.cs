// Stand-in for Beyond: The Last Ember's quest journal (opened by Professor Elian in the trader
// refuge or the beyond_quests command). The quest, its brief and status; Open quest portal, which
// starts the preparation (Cancel preparation ends it), and Return safely while the quest is under
// way; the mines the player left in the quest, retained with what they dug (Recover takes it into
// the bag while the bag has room) and the loose items beside them (Dismiss, after a confirmation,
// leaves them for good).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Runtime
{
    /// <summary>A mine left in the quest: what it dug, and what lies loose beside it.</summary>
    public class RetainedMine
    {
        public string Name;
        public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        public readonly List<ItemDrop.ItemData> Loose = new List<ItemDrop.ItemData>();
    }

    /// <summary>The quest's state: the mines retained from it (the quest itself is Session's).</summary>
    public static class QuestPreviewService
    {
        public const string Quest = "The Last Ember";
        public static readonly List<RetainedMine> Mines = new List<RetainedMine>();
        /// <summary>The quest portal stands open while the quest is prepared.</summary>
        public static bool Preparing;

        internal static void Register() => new Terminal.ConsoleCommand("beyond_quests", "Beyond's quest journal", _ => QuestPreviewView.Open());

        /// <summary>One frame: the journal shows the quest as it now stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick() => QuestPreviewView.Refresh();

        internal static int Room(Inventory bag) => bag.GetWidth() * bag.GetHeight() - bag.NrOfItems();

        internal static void Recover(int i)
        {
            RetainedMine mine = Mines[i];
            Inventory bag = Player.m_localPlayer.GetInventory();
            if (Room(bag) < mine.Items.Count) return;
            foreach (ItemDrop.ItemData item in mine.Items) bag.AddItem(item);
            mine.Items.Clear();
            if (mine.Loose.Count == 0) Mines.RemoveAt(i);
        }

        internal static void Dismiss(RetainedMine mine)
        {
            mine.Loose.Clear();
            if (mine.Items.Count == 0) Mines.Remove(mine);
        }
    }

    /// <summary>The journal's panel: the page (quest, brief, status, recovery rows, hint, the portal button) or the confirmation.</summary>
    public static class QuestPreviewView
    {
        static GameObject _panel, _content, _recovery, _confirmation;
        static Text _heading, _brief, _status, _hint, _confirmationTitle, _confirmationBody, _confirmationReason;
        static Button _open, _return, _confirmDismiss;
        static Button[] RecoveryButtons, DismissButtons;
        static GameObject[] RecoveryRows;
        static Text[] RecoveryTitles, RecoveryReasons;
        static RetainedMine _dismissing;

        public static void Open()
        {
            if (!_panel) Build();
            _panel.SetActive(true);
            Refresh();
        }

        static void Build()
        {
            _panel = Make(BeyondPlugin.Hud, "quest journal").gameObject;
            Text(_panel.transform, "title", "Quest journal");
            _content = Make(_panel.transform, "content").gameObject;
            Transform page = _content.transform;
            _heading = Text(page, "heading", QuestPreviewService.Quest);
            _brief = Text(page, "brief", "Professor Elian asks you to carry the last ember through the crypt and bring it back alive.");
            _status = Text(page, "status");
            _recovery = Make(page, "recovery").gameObject;
            RecoveryRows = new GameObject[2];
            RecoveryTitles = new Text[2];
            RecoveryReasons = new Text[2];
            RecoveryButtons = new Button[2];
            DismissButtons = new Button[2];
            for (int i = 0; i < 2; i++)
            {
                int at = i;
                Transform row = Make(_recovery.transform, "row" + i);
                RecoveryRows[i] = row.gameObject;
                RecoveryTitles[i] = Text(row, "title");
                RecoveryReasons[i] = Text(row, "reason");
                RecoveryButtons[i] = Button(row, "recover", "Recover", () => QuestPreviewService.Recover(at));
                DismissButtons[i] = Button(row, "dismiss", "Dismiss loose items", () => { _dismissing = QuestPreviewService.Mines[at]; Refresh(); });
            }
            _hint = Text(page, "hint", "Esc: close");
            _open = Button(page, "open", "Open quest portal", () => QuestPreviewService.Preparing = true);
            _return = Button(page, "return", "Return safely", Return);
            _confirmation = Make(_panel.transform, "confirmation").gameObject;
            Transform card = _confirmation.transform;
            _confirmationTitle = Text(card, "title", "Dismiss loose items?");
            _confirmationBody = Text(card, "body");
            _confirmationReason = Text(card, "reason", "They cannot be recovered afterwards.");
            Button(card, "keep", "Keep them", CloseOrCancelConfirmation);
            _confirmDismiss = Button(card, "dismiss", "Dismiss", () => { QuestPreviewService.Dismiss(_dismissing); _dismissing = null; Refresh(); });
        }

        /// <summary>Ends the preparation, or leaves the quest under way with the player safe.</summary>
        static void Return()
        {
            QuestPreviewService.Preparing = false;
            Session.QuestRoom = null;
            Session.QuestObjective = null;
        }

        /// <summary>Esc and Close: the confirmation goes back to the page, the page closes the journal.</summary>
        public static void CloseOrCancelConfirmation()
        {
            if (_dismissing != null) _dismissing = null;
            else if (_panel) _panel.SetActive(false);
            Refresh();
        }

        internal static void Refresh()
        {
            if (!_panel || !_panel.activeSelf) return;
            bool confirm = _dismissing != null;
            _content.SetActive(!confirm);
            _confirmation.SetActive(confirm);
            bool inQuest = Session.QuestRoom != null, busy = inQuest || QuestPreviewService.Preparing;
            _open.gameObject.SetActive(!busy);
            _return.gameObject.SetActive(busy);
            _return.GetComponentInChildren<Text>(true).text = inQuest ? "Return safely" : "Cancel preparation";
            _status.gameObject.SetActive(busy);
            _status.text = inQuest ? "Under way: " + Session.QuestRoom : "The quest portal is open: step through when ready.";
            List<RetainedMine> mines = QuestPreviewService.Mines;
            _recovery.SetActive(mines.Count > 0);
            int room = QuestPreviewService.Room(Player.m_localPlayer.GetInventory());
            for (int i = 0; i < 2; i++)
            {
                RetainedMine mine = i < mines.Count ? mines[i] : null;
                RecoveryRows[i].SetActive(mine != null);
                if (mine == null) continue;
                RecoveryTitles[i].text = mine.Name + ": " + mine.Items.Count + " retained, " + mine.Loose.Count + " loose";
                RecoveryButtons[i].interactable = mine.Items.Count > 0 && room >= mine.Items.Count;
                DismissButtons[i].interactable = mine.Loose.Count > 0;
                RecoveryReasons[i].text = mine.Items.Count == 0 ? "Nothing retained to recover."
                    : room < mine.Items.Count ? "Your bag needs " + mine.Items.Count + " free slots." : "Recover takes what it dug into your bag.";
            }
            if (confirm)
                _confirmationBody.text = _dismissing.Loose.Count + " loose items beside " + _dismissing.Name + " (" +
                    string.Join(", ", _dismissing.Loose.Select(l => l.m_shared.m_name)) + ") are left behind for good.";
        }
    }
}

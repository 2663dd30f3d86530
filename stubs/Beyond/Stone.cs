// Stand-in for Beyond: the Beyond Stone's menu. Its records (floors cleared, rift rank, runs, loose
// items kept for recovery), the challenge floors and Astral Rifts to choose from, what a choice
// costs from Beyond's bank and what it gives, opening and cancelling its preparation, the rift
// view, and the settings (difficulty, the rift map's size and opacity) with the records' reset and
// the dismissal of loose items behind their confirmations. The trial client ticks the menu each
// frame from these records.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Beyond.Plugin.Integration;
using UnityEngine;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Runtime
{
    /// <summary>The player's records at the Beyond Stone and its settings.</summary>
    public static class Trials
    {
        public const int Floors = 21, Ranks = 10, Early = Floors, RiftFloor = 5;
        public static readonly string[] Difficulties = { "Normal", "Hard", "Brutal", "Mythic" };
        public static int Best, RiftRank, Runs, Loose, Difficulty;
        public static int MapSize = 200, MapOpacity = 80;

        public static bool RiftsOpen => Best >= RiftFloor;
        /// <summary>Floors up to one past the best are open; the early rift with the rifts; a rank up to one past the rank reached.</summary>
        public static bool Unlocked(int choice) => choice < Floors ? choice <= Best : RiftsOpen && (choice == Early || choice - Early - 1 <= RiftRank);
        public static int Cost(int choice) => (choice < Floors ? 50 * (choice + 1) : 300 + 100 * (choice - Early)) * (Difficulty + 1);
        public static int Favor(int choice) => (choice < Floors ? 10 * (choice + 1) : 100 + 50 * (choice - Early)) * (Difficulty + 1);
        public static string Title(int choice) => choice < 0 ? "Choose a floor" : choice < Floors ? "Floor " + (choice + 1) : choice == Early ? "Early rift" : "Rift rank " + (choice - Early);
    }

    /// <summary>A choice's frame: open or locked, chosen or not.</summary>
    public class MenuChoiceFrame : MonoBehaviour
    {
        bool _unlocked, _selected;

        internal void Set(bool unlocked, bool selected) { _unlocked = unlocked; _selected = selected; }
    }

    public partial class TrialPresentation
    {
        BeyondMenuView _menu;
        Action _close;

        /// <summary>Talking to the Beyond Stone: its menu opens (made the first time).</summary>
        public void OpenMenu()
        {
            _menu ??= new BeyondMenuView(BeyondPlugin.Hud);
            _close ??= () => _menu.Show(false);
            _menu.Show(true);
        }

        internal BeyondMenuView Menu => _menu;
        internal void CloseMenu() => _close?.Invoke();
    }

    /// <summary>Beyond's client of the trial realm: it ticks the Stone's menu and polls its shortcut.</summary>
    public class TrialClient
    {
        TrialPresentation _presentation;

        public TrialClient(TrialPresentation presentation)
        {
            _presentation = presentation;
            Instance = this;
        }

        public static TrialClient Instance { get; private set; }
        public TrialPresentation Presentation => _presentation;

        /// <summary>One frame: the open menu shows the records.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            if (_presentation.Menu != null && _presentation.Menu.Open) _presentation.Menu.Refresh();
        }

        /// <summary>Escape closes the open menu.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PollMenuShortcut()
        {
            if (_presentation.Menu != null && _presentation.Menu.Open && Input.GetKeyDown(KeyCode.Escape)) _presentation.CloseMenu();
        }
    }

    /// <summary>The Stone's menu: its panel and the controls on it.</summary>
    public class BeyondMenuView
    {
        GameObject _panel, _riftSummary, _confirmation, _mapSettings, _dismissalConfirmation;
        Text _bossProgress, _title, _costHeading, _cost, _funding, _entryNote, _reward, _rewardHint, _dropLeft, _dropRight, _feedback,
            _status, _bank, _since, _riftRequirements, _riftChoiceStatus, _riftSnapshotHeading, _riftObjective, _riftDifficultyHeading,
            _riftBenefitsHeading, _riftDifficulty, _riftBenefits, _riftWarm, _mapSize, _mapOpacity, _resetReason, _dismissalReason, _difficultyInfo;
        Button _open, _cancelPreparation, _trader, _activeProphecies, _settingsButton, _riftSelect, _numberedFloors, _settingsBack,
            _sizeDown, _sizeUp, _opacityDown, _opacityUp, _reset, _dismissal, _confirm, _finalConfirm, _dismissalConfirm, _earlyRift;
        Button[] _floors, _riftRanks, _difficultyButtons;
        MenuChoiceFrame[] _floorFrames, _riftRankFrames;
        MenuChoiceFrame _earlyRiftFrame;
        int _shownDifficulty;
        int _choice = -1, _preparing = -1;

        internal bool Open => _panel.activeSelf;

        public BeyondMenuView(Transform hud)
        {
            _panel = Make(hud, "Beyond menu").gameObject;
            Text(_panel.transform, "title", "BEYOND STONE");
            Text(_panel.transform, "sub", "Challenge floors and Astral Rifts");
            Text(_panel.transform, "foot", "You are visiting the Beyond Stone");
            Transform col = Make(_panel.transform, "floors");
            Text(col, "heading", "Challenge floors");
            _bossProgress = Text(col, "boss");
            _floors = Enumerable.Range(0, Trials.Floors).Select(i => Choice(col, i, "Floor " + (i + 1))).ToArray();
            _floorFrames = _floors.Select(b => b.GetComponent<MenuChoiceFrame>()).ToArray();
            _title = Text(col, "choice");
            _feedback = Text(col, "feedback");
            Transform cost = Make(_panel.transform, "cost");
            _costHeading = Text(cost, "heading", "Cost");
            _cost = Text(cost, "cost");
            _funding = Text(cost, "funding");
            _entryNote = Text(cost, "entry", "Paid from Beyond's bank when the floor opens");
            Transform rewards = Make(_panel.transform, "rewards");
            Text(rewards, "heading", "Rewards");
            _reward = Text(rewards, "reward");
            _rewardHint = Text(rewards, "hint", "Clear it to earn the Favor");
            _dropLeft = Drops(rewards, "common", "Common drops", "Coins\nAmber");
            _dropRight = Drops(rewards, "rare", "Rare drops", "Runes\nProphecy targets");
            _open = Button(_panel.transform, "open", "Open", OpenChoice);
            _cancelPreparation = Button(_panel.transform, "cancel", "Cancel preparation", Cancel);
            _trader = Button(_panel.transform, "trader", "Ruby's shop", () => { Show(false); BeyondShop.Instance.Open(); });
            _activeProphecies = Button(_panel.transform, "prophecies", "Active Prophecies", () => ProphecyView.Open(true));
            _settingsButton = Button(_panel.transform, "settings", "Settings", () => _mapSettings.SetActive(true));
            Transform records = Make(_panel.transform, "records");
            Text(records, "heading", "Records");
            _status = Text(records, "status");
            Text(records, "explain", "Records count every floor opened from this Stone");
            _bank = Text(records, "bank");
            _since = Text(records, "since");
            Transform rifts = Make(_panel.transform, "rifts");
            Text(rifts, "heading", "Astral Rifts");
            _riftRequirements = Text(rifts, "requirements");
            _earlyRift = Choice(rifts, Trials.Early, "Early rift");
            _earlyRiftFrame = _earlyRift.GetComponent<MenuChoiceFrame>();
            _riftRanks = Enumerable.Range(1, Trials.Ranks).Select(r => Choice(rifts, Trials.Early + r, r.ToString())).ToArray();
            _riftRankFrames = _riftRanks.Select(b => b.GetComponent<MenuChoiceFrame>()).ToArray();
            _riftChoiceStatus = Text(rifts, "choice");
            _riftSelect = Button(rifts, "select", "View the rift", () => _riftSummary.SetActive(true));
            _riftSummary = Make(_panel.transform, "rift summary").gameObject;
            _riftSnapshotHeading = Text(_riftSummary.transform, "heading");
            _numberedFloors = Button(_riftSummary.transform, "floors", "Numbered floors", () => _riftSummary.SetActive(false));
            _riftObjective = Text(_riftSummary.transform, "objective", "Close the rift before it spreads");
            _riftDifficultyHeading = Text(_riftSummary.transform, "difficulty heading", "Difficulty");
            _riftBenefitsHeading = Text(_riftSummary.transform, "benefits heading", "Benefits");
            _riftDifficulty = Text(_riftSummary.transform, "difficulty");
            _riftBenefits = Text(_riftSummary.transform, "benefits");
            _riftWarm = Text(_riftSummary.transform, "warm", "A rift warms up for a minute after you arrive");
            BuildSettings();
            foreach (GameObject o in new[] { _riftSummary, _confirmation, _mapSettings, _dismissalConfirmation }) o.SetActive(false);
            _panel.SetActive(false);
        }

        void BuildSettings()
        {
            Transform set = (_mapSettings = Make(_panel.transform, "settings").gameObject).transform;
            Text(set, "heading", "Settings");
            _settingsBack = Button(set, "back", "Back", () => _mapSettings.SetActive(false));
            Text(set, "difficulty heading", "Difficulty");
            _difficultyButtons = Enumerable.Range(0, Trials.Difficulties.Length).Select(d => Button(set, "difficulty" + d, Trials.Difficulties[d], () => Trials.Difficulty = _shownDifficulty = d)).ToArray();
            _difficultyInfo = Text(set, "difficulty info");
            Text(set, "map heading", "Rift map");
            Text(set, "map note", "The map shows in the rifts, top right");
            _mapSize = Text(set, "size");
            _sizeDown = Button(set, "size down", "-", () => Trials.MapSize = Math.Max(100, Trials.MapSize - 20));
            _sizeUp = Button(set, "size up", "+", () => Trials.MapSize = Math.Min(400, Trials.MapSize + 20));
            _mapOpacity = Text(set, "opacity");
            _opacityDown = Button(set, "opacity down", "-", () => Trials.MapOpacity = Math.Max(20, Trials.MapOpacity - 10));
            _opacityUp = Button(set, "opacity up", "+", () => Trials.MapOpacity = Math.Min(100, Trials.MapOpacity + 10));
            Text(set, "map note 2", "Size and opacity apply from the next rift");
            Button(set, "defaults", "Defaults", () => { Trials.MapSize = 200; Trials.MapOpacity = 80; });
            Text(set, "progress", "Progress");
            _reset = Button(set, "reset", "Reset records", () => { _confirmation.SetActive(true); _confirm.gameObject.SetActive(true); _finalConfirm.gameObject.SetActive(false); });
            _resetReason = Text(set, "reset reason");
            Text(set, "recovery", "Recovery");
            _dismissal = Button(set, "dismissal", "Dismiss loose items", () => _dismissalConfirmation.SetActive(true));
            _dismissalReason = Text(set, "dismissal reason");
            _confirmation = Confirmation("reset confirmation", "Reset the records?", "Floors cleared, rift ranks and runs go back to none.");
            _confirm = Button(_confirmation.transform, "confirm", "Reset", () => { _confirm.gameObject.SetActive(false); _finalConfirm.gameObject.SetActive(true); });
            _finalConfirm = Button(_confirmation.transform, "final", "Reset for good", () => { Trials.Best = Trials.RiftRank = Trials.Runs = 0; _choice = -1; _confirmation.SetActive(false); });
            _dismissalConfirmation = Confirmation("dismissal confirmation", "Dismiss loose items?", "Loose items kept for recovery are lost.");
            _dismissalConfirm = Button(_dismissalConfirmation.transform, "confirm", "Dismiss", () => { Trials.Loose = 0; _dismissalConfirmation.SetActive(false); });
        }

        GameObject Confirmation(string name, string head, string body)
        {
            GameObject card = Make(_panel.transform, name).gameObject;
            Text(card.transform, "head", head);
            Text(card.transform, "body", body);
            Text(card.transform, "note", "This cannot be undone.");
            Button(card.transform, "cancel", "Cancel", () => card.SetActive(false));
            return card;
        }

        Button Choice(Transform parent, int choice, string label)
        {
            Button b = Button(parent, "choice" + choice, label, () => _choice = choice);
            b.gameObject.AddComponent<MenuChoiceFrame>();
            return b;
        }

        static Text Drops(Transform parent, string name, string topic, string list)
        {
            Text t = Text(parent, name, topic);
            t.gameObject.AddComponent<UITooltip>().Set(topic, list);
            return t;
        }

        internal void Show(bool on)
        {
            _panel.SetActive(on);
            if (on) Refresh();
        }

        /// <summary>Opening the chosen floor or rift: paid from the bank, then prepared.</summary>
        void OpenChoice()
        {
            int cost = Trials.Cost(_choice);
            if (TraderBankView.Balance < cost) { _feedback.text = "Not enough in Beyond's bank: " + Trials.Title(_choice) + " costs " + cost; return; }
            TraderBankView.Balance -= cost;
            Trials.Runs++;
            _preparing = _choice;
            Session.Hub = new TrialState { preparation = "Preparing " + Trials.Title(_choice) };
            Session.LocalPreparing = true;
            _feedback.text = Trials.Title(_choice) + " is being prepared";
        }

        void Cancel()
        {
            TraderBankView.Balance += Trials.Cost(_preparing);
            _feedback.text = Trials.Title(_preparing) + " cancelled, refunded";
            _preparing = -1;
            Session.Hub = null;
            Session.LocalPreparing = false;
        }

        /// <summary>The texts, frames and buttons from the records.</summary>
        internal void Refresh()
        {
            for (int i = 0; i < Trials.Floors + 1 + Trials.Ranks; i++)
            {
                Button b = i < Trials.Floors ? _floors[i] : i == Trials.Early ? _earlyRift : _riftRanks[i - Trials.Early - 1];
                b.interactable = Trials.Unlocked(i) && _preparing < 0;
                b.GetComponent<MenuChoiceFrame>().Set(Trials.Unlocked(i), i == _choice);
            }
            bool chosen = _choice >= 0;
            _bossProgress.text = "Floors cleared: " + Trials.Best + " of " + Trials.Floors;
            _title.text = Trials.Title(_choice);
            _cost.text = chosen ? Trials.Cost(_choice) + " coins" : "";
            _funding.text = "Bank: " + TraderBankView.Balance + " coins";
            _reward.text = chosen ? Trials.Favor(_choice) + " Favor" : "";
            _open.interactable = chosen && _preparing < 0;
            _open.GetComponentInChildren<Text>().text = chosen ? "Open " + Trials.Title(_choice) : "Open";
            _cancelPreparation.gameObject.SetActive(_preparing >= 0);
            _feedback.gameObject.SetActive(_preparing < 0);
            _status.text = "Best floor: " + Trials.Best + "\nRift rank: " + Trials.RiftRank + "\nRuns: " + Trials.Runs;
            _bank.text = "Bank: " + TraderBankView.Balance + " coins";
            _since.text = "Since the last reset";
            _riftRequirements.text = Trials.RiftsOpen ? "The rifts are open" : "Clear floor " + Trials.RiftFloor + " to open the rifts";
            _riftChoiceStatus.text = _choice >= Trials.Early ? Trials.Title(_choice) + " chosen" : "Choose the early rift or a rank";
            _riftSelect.interactable = Trials.RiftsOpen;
            _riftSnapshotHeading.text = _choice >= Trials.Early ? Trials.Title(_choice) : "Astral Rift";
            _riftDifficulty.text = "Enemies +" + 25 * (Math.Max(0, _choice - Trials.Early) + Trials.Difficulty) + "% health";
            _riftBenefits.text = chosen ? "+" + Trials.Favor(_choice) + " Favor" : "";
            _shownDifficulty = Trials.Difficulty;
            _difficultyInfo.text = Trials.Difficulties[Trials.Difficulty] + ": costs and Favor x" + (Trials.Difficulty + 1);
            _mapSize.text = "Map size: " + Trials.MapSize;
            _mapOpacity.text = "Map opacity: " + Trials.MapOpacity + "%";
            bool any = Trials.Best + Trials.Runs + Trials.RiftRank > 0;
            _reset.interactable = any;
            _resetReason.text = any ? "Your records go back to none" : "Nothing to reset yet";
            _dismissal.interactable = Trials.Loose > 0;
            _dismissalReason.text = Trials.Loose > 0 ? Trials.Loose + " loose items are kept for recovery" : "No loose items are kept";
        }
    }
}

// Stand-in for Beyond: its HUD pieces. The travel picture (title, destination, status), the rift
// warm-up label, the trader realm's objective line in its hub, and the quest map (title, room,
// objective, legend, effects, north) over its viewport.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Runtime
{
    public static class BeyondTravelScreen
    {
        static GameObject _picture;
        static Text _destination, _status;

        /// <summary>One frame: the picture shows while the player travels, with where to and how it goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update(Hud hud, Player player)
        {
            bool on = Session.Destination != null;
            if (!_picture)
            {
                _picture = Make(BeyondPlugin.Hud, "travel").gameObject;
                Text(_picture.transform, "title", "BEYOND");
                _destination = Text(_picture.transform, "destination");
                _status = Text(_picture.transform, "status");
            }
            if (_picture.activeSelf != on) _picture.SetActive(on);
            if (!on) return;
            _destination.text = Session.Destination;
            _status.text = Session.TravelStatus ?? "";
        }
    }

    public class RiftLoadingHud
    {
        Text _label;

        public RiftLoadingHud(Transform hud) => _label = Text(hud, "rift loading");

        /// <summary>One frame of a rift's warm-up: its title and detail, or nothing once it is ready.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(string title, string detail)
        {
            _label.text = title == null ? "" : title + "\n" + detail;
            if (_label.gameObject.activeSelf != (title != null)) _label.gameObject.SetActive(title != null);
        }
    }

    /// <summary>Where the player is in the trader realm: its shared hub, a payment due, a preparation under way.</summary>
    public class TrialState
    {
        public bool sharedHub;
        public bool paymentPending;
        public string preparation;
    }

    public partial class TrialPresentation
    {
        Text _objective;

        public TrialPresentation(Transform hud) => _objective = Text(hud, "objective", "BEYOND");

        /// <summary>One frame: the objective line shows while the player is in a trial's realm.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(TrialState state, float dt, bool localPreparing, Player player)
        {
            bool on = state != null;
            if (_objective.gameObject.activeSelf != on) _objective.gameObject.SetActive(on);
            if (on) _objective.text = state.paymentPending ? "Pay Ruby to begin" : state.preparation ?? "BEYOND";
        }
    }

    public class RiftMapHud
    {
        GameObject _root;
        Image _panel;
        RectTransform _viewport;
        Text _title, _room, _objective, _legend, _effects, _north;
        object _questMap;

        public RiftMapHud(Transform hud)
        {
            _root = Make(hud, "quest map").gameObject;
            _panel = _root.AddComponent<Image>();
            _panel.color = new Color(0f, 0f, 0f, 0.8f);
            _viewport = Make(_root.transform, "viewport");
            _title = Text(_root.transform, "title", "QUEST");
            _room = Text(_root.transform, "room");
            _objective = Text(_root.transform, "objective");
            _legend = Text(_root.transform, "legend", "◇ door  ◆ exit  ● you  ○ ally");
            _effects = Text(_root.transform, "effects");
            _north = Text(_root.transform, "north", "N");
            _root.SetActive(false);
        }

        /// <summary>One frame: the map shows while a quest is under way, with its room and objective.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(bool visible)
        {
            _questMap = visible ? Session.QuestRoom : null;
            if (_root.activeSelf != visible) _root.SetActive(visible);
            if (!visible) return;
            _room.text = Session.QuestRoom;
            _objective.text = Session.QuestObjective ?? "";
        }
    }
}

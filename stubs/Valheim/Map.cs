// Stand-in for the game, Valheim: the map's pins (added, removed, listed), the game's world level,
// and the title screen, which wakes when the game starts and again after leaving a world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public bool m_save;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

/// <summary>The game being played: its world level.</summary>
public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

/// <summary>The title screen.</summary>
public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

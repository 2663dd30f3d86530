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

/// <summary>The bars over the enemies near the player: one HUD each, with the enemy's name.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMPro.TextMeshProUGUI m_name;
    }

    public static EnemyHud instance;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() => instance = this;

    /// <summary>The enemy comes near: its HUD is made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        var gui = new GameObject("EnemyHud " + c.m_name, typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        var name = new GameObject("Name", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        name.transform.SetParent(gui.transform, false);
        name.text = c.m_name;
        m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = name };
    }

    void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    /// <summary>Drops the HUDs of the enemies that are gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in new List<Character>(m_huds.Keys))
            if (!c) { Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
    }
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

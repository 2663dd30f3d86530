// Stand-in for the game, Valheim: the map's pins (added, removed, listed), the game's world level,
// and the title screen, which wakes when the game starts and again after leaving a world, with its
// New World panel (a name, a seed, Create) that makes a world.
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
    public GameObject m_createWorldPanel;
    public TMPro.TMP_InputField m_newWorldName, m_newWorldSeed;
    public UnityEngine.UI.Button m_newWorldDone;
    /// <summary>The world made last on this screen.</summary>
    public World m_world;

    /// <summary>Builds the New World panel as the scene holds it, shut until a new world is asked for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_createWorldPanel = new GameObject("CreateWorld", typeof(RectTransform));
        m_createWorldPanel.transform.SetParent(transform, false);
        m_createWorldPanel.SetActive(false);
        m_newWorldName = Child<TMPro.TMP_InputField>("Name", "Name of the world");
        m_newWorldName.placeholder = m_newWorldName.GetComponentInChildren<TMPro.TMP_Text>(true);
        m_newWorldSeed = Child<TMPro.TMP_InputField>("Seed", "");
        m_newWorldDone = Child<UnityEngine.UI.Button>("Done", "Create");
        // A world is made only with a name.
        m_newWorldDone.interactable = false;
        m_newWorldName.onValueChanged.AddListener(name => m_newWorldDone.interactable = name.Trim().Length > 0);
        m_newWorldDone.onClick.AddListener(OnNewWorldDone);
        m_newWorldSeed.text = World.GenerateSeed();
    }

    T Child<T>(string name, string label) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_createWorldPanel.transform, false);
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<TMPro.TextMeshProUGUI>().text = label;
        return go.AddComponent<T>();
    }

    /// <summary>Makes the world from the panel's name and seed (a new seed when none is given) and shuts the panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewWorldDone()
    {
        string name = m_newWorldName.text.Trim();
        if (name.Length == 0) return;
        m_world = new World(name, m_newWorldSeed.text.Length > 0 ? m_newWorldSeed.text : World.GenerateSeed());
        m_createWorldPanel.SetActive(false);
    }

    public void OnNewWorldBack() => m_createWorldPanel.SetActive(false);
}

/// <summary>A world: its name and the seed it grows from.</summary>
public class World
{
    public string m_name, m_seedName;
    public World(string name, string seedName) { m_name = name; m_seedName = seedName; }
    static readonly System.Random Dice = new System.Random();

    /// <summary>A new seed of ten letters and digits.</summary>
    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = chars[Dice.Next(chars.Length)];
        return new string(seed);
    }
}

// Stand-in for the game, Valheim: the characters, the inventory screen and the UI input helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class Character : MonoBehaviour
{
    public string m_name = "";
    protected float m_health = 100f;
    public float GetHealth() => m_health;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public long m_playerID = 1;
    public string m_playerName = "Player";

    void Awake()
    {
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
}

/// <summary>The game's inventory screen: shown over the world, with the container it has open.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    Container m_currentContainer;
    bool m_open;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_open = true;
        m_currentContainer = container;
        if (container) container.m_inUseBy = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.m_inUseBy = 0;
        m_currentContainer = null;
        m_open = false;
    }
}

/// <summary>The game's pointer helper: hands clicks and hovers on its object to the delegates set on it.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onMiddleClick, m_onLeftDown, m_onLeftUp, m_onPointerEnter, m_onPointerExit;

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (e.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else m_onMiddleClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this); }
    public void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this); }
    public void OnPointerEnter(PointerEventData e) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData e) => m_onPointerExit?.Invoke(this);
}

/// <summary>The game's own tooltip text on a UI object.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

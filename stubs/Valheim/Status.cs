// Stand-in for the game, Valheim: status effects (a name, an icon and a time to live) and each
// character's status effect manager, which lists the effects its HUD shows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : Object
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public float GetRemaningTime() => m_ttl - m_time;
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect se)
    {
        m_statusEffects.Add(se);
        return se;
    }

    public void RemoveStatusEffect(StatusEffect se) => m_statusEffects.Remove(se);

    /// <summary>The effects the HUD shows: those with an icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.m_icon) effects.Add(se);
    }
}

// Stand-in for the game's StatusEffect: a named, timed effect on a character that ticks, expires and modifies stats.
using System;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4
    }

    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList();
    public float m_ttl;

    [NonSerialized]
    public float m_time;
    [NonSerialized]
    protected Character m_character;
    [NonSerialized]
    private GameObject[] m_startEffectInstances;
    [NonSerialized]
    private int m_nameHash;

    public StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.m_startEffectInstances = null;
        copy.m_character = null;
        copy.m_time = 0f;
        return copy;
    }

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (m_character == null || m_startEffects == null)
        {
            return;
        }
        m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation,
            m_character.transform, 1f);
    }

    private void RemoveStartEffects()
    {
        if (m_startEffectInstances == null)
        {
            return;
        }
        foreach (GameObject go in m_startEffectInstances)
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
        }
        m_startEffectInstances = null;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual void Stop()
    {
        RemoveStartEffects();
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}

// Stand-in for the game's SE_Stats: a status effect that changes carry weight, speed, regeneration, skills and damage.
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    /// <summary>
    /// m_skillLevel and m_skillLevelModifier have no effect in this stub, while the game raises
    /// that skill.
    /// </summary>
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addMaxCarryWeight;
    public float m_speedModifier;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_damageModifier != 1f)
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        drain += baseDrain * m_runStaminaDrainModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }
}

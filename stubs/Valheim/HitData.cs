// Stand-in for the game's HitData: one hit's damage, point, direction, push and attacker.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        Boat,
        Impact
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost
                + m_lightning + m_poison + m_spirit;
        }

        public DamageTypes Clone()
        {
            return this;
        }

        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f)
            {
                return;
            }
            // Below half the armor, the stub gives total²/(2·armor); otherwise it subtracts the
            // armor. The game subtracts the armor while the armor is under half the damage;
            // otherwise it gives total²/(4·armor). With 100 damage and 100 armor, the stub leaves
            // 0 and the game leaves 25.
            float after = total < armor / 2f ? total * total / (armor * 2f) : total - armor;
            float k = Mathf.Max(after, 0f) / total;
            m_blunt *= k;
            m_slash *= k;
            m_pierce *= k;
            m_fire *= k;
            m_frost *= k;
            m_lightning *= k;
            m_poison *= k;
            m_spirit *= k;
        }

        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt);
            m_slash *= Factor(mods.m_slash);
            m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe);
            m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost);
            m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison);
            m_spirit *= Factor(mods.m_spirit);
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                DamageModifier now = GetModifier(pair.m_type);
                // A stronger resistance wins over a weaker one; Immune and Ignore win over all.
                if (Rank(pair.m_modifier) <= Rank(now))
                {
                    continue;
                }
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }

        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.VeryWeak: return 0;
                case DamageModifier.Weak: return 1;
                case DamageModifier.Normal: return 2;
                case DamageModifier.Resistant: return 3;
                case DamageModifier.VeryResistant: return 4;
                case DamageModifier.Immune: return 5;
                default: return 6;
            }
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    [NonSerialized]
    private Character m_attackerCharacter;

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageType major = DamageType.Blunt;
        float most = m_damage.m_blunt;
        (DamageType type, float value)[] parts =
        {
            (DamageType.Slash, m_damage.m_slash), (DamageType.Pierce, m_damage.m_pierce), (DamageType.Chop, m_damage.m_chop),
            (DamageType.Pickaxe, m_damage.m_pickaxe), (DamageType.Fire, m_damage.m_fire), (DamageType.Frost, m_damage.m_frost),
            (DamageType.Lightning, m_damage.m_lightning), (DamageType.Poison, m_damage.m_poison), (DamageType.Spirit, m_damage.m_spirit)
        };
        foreach ((DamageType type, float value) in parts)
        {
            if (value > most)
            {
                most = value;
                major = type;
            }
        }
        significantModifier = most > 0f ? modifiers.GetModifier(major) : DamageModifier.Normal;
        m_damage.ApplyResistance(modifiers);
    }

    public void ApplyArmor(float armor)
    {
        m_damage.ApplyArmor(armor);
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null)
        {
            return m_attackerCharacter;
        }
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

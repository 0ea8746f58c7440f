// Stand-in for the game's Attack: one swing, area blow or projectile launch of a weapon, started, triggered and finished in time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    /// <summary>
    /// The blow lands at a fixed 0.4 seconds into the attack in this stub. In the game,
    /// OnAttackTrigger is called by an animation event.
    /// </summary>
    private const float TriggerTime = 0.4f;

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public bool m_consumeItem;
    public float m_attackEitr;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public string m_attackOriginJoint = "";
    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    [NonSerialized]
    private Humanoid m_character;
    [NonSerialized]
    private ItemDrop.ItemData m_weapon;
    [NonSerialized]
    private ItemDrop.ItemData m_ammoItem;
    [NonSerialized]
    private ZSyncAnimation m_zanim;
    [NonSerialized]
    private float m_attackDrawPercentage = 1f;
    [NonSerialized]
    private float m_time;
    [NonSerialized]
    private float m_duration;
    [NonSerialized]
    private bool m_triggered;
    [NonSerialized]
    private bool m_stopped;
    [NonSerialized]
    private Character m_target;
    [NonSerialized]
    private int m_burstsLeft;
    [NonSerialized]
    private float m_nextBurst;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>
    /// This stub ignores body, animEvent, visEquipment, previousAttack and timeSinceLastAttack. The
    /// game uses previousAttack and timeSinceLastAttack to continue attack chains.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        if (character == null || weapon == null)
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        m_zanim = zanim;
        m_attackDrawPercentage = Mathf.Clamp01(attackDrawPercentage);
        m_time = 0f;
        m_triggered = false;
        m_stopped = false;
        m_ammoItem = null;
        if (m_attackType == AttackType.Projectile && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = FindAmmo(character, weapon);
            if (m_ammoItem == null)
            {
                character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
                return false;
            }
        }
        if (m_attackEitr > 0f && character is Player player)
        {
            if (!player.HaveEitr(m_attackEitr))
            {
                return false;
            }
            player.UseEitr(m_attackEitr);
        }
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation))
        {
            zanim.SetTrigger(m_attackAnimation);
        }
        // The attack lasts as long as the clip its animation plays (a second where it plays none).
        AnimatorClipInfo[] clips = zanim != null ? zanim.GetComponentInChildren<Animator>(true)?.GetCurrentAnimatorClipInfo(0) : null;
        m_duration = clips != null && clips.Length > 0 && clips[0].clip.length > 0f ? clips[0].clip.length : 1f;
        Transform t = character.transform;
        m_startEffect.Create(t.position, t.rotation, t, 1f);
        m_trailStartEffect.Create(t.position, t.rotation, t, 1f);
        weapon.m_shared.m_startEffect.Create(t.position, t.rotation, t, 1f);
        weapon.m_shared.m_trailStartEffect.Create(t.position, t.rotation, t, 1f);
        return true;
    }

    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        ItemDrop.ItemData equipped = character.GetAmmoItem();
        if (equipped != null && equipped != weapon && equipped.m_shared.m_ammoType == type
            && character.GetInventory().ContainsItem(equipped))
        {
            return equipped;
        }
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
        {
            ItemDrop.ItemData.ItemType it = item.m_shared.m_itemType;
            if (item != weapon && item.m_shared.m_ammoType == type
                && (it == ItemDrop.ItemData.ItemType.Ammo || it == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                    || it == ItemDrop.ItemData.ItemType.Consumable))
            {
                return item;
            }
        }
        return null;
    }

    public void Update(float dt)
    {
        if (m_stopped)
        {
            return;
        }
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            OnAttackTrigger();
        }
        if (m_burstsLeft > 0 && m_time >= m_nextBurst)
        {
            m_burstsLeft--;
            m_nextBurst = m_time + m_burstInterval;
            FireProjectileBurst();
        }
        if (m_time >= m_duration && m_burstsLeft <= 0)
        {
            m_stopped = true;
        }
    }

    public bool IsDone()
    {
        return m_stopped;
    }

    public void Stop()
    {
        m_stopped = true;
        m_burstsLeft = 0;
    }

    public void OnAttackTrigger()
    {
        if (m_triggered || m_character == null || m_weapon == null)
        {
            return;
        }
        m_triggered = true;
        Vector3 origin = GetAttackOrigin();
        Quaternion rot = m_character.transform.rotation;
        m_triggerEffect.Create(origin, rot, m_character.transform, 1f);
        m_weapon.m_shared.m_triggerEffect.Create(origin, rot, m_character.transform, 1f);
        if (m_attackType == AttackType.Projectile)
        {
            if (m_ammoItem != null && !m_character.GetInventory().RemoveOneItem(m_ammoItem))
            {
                return;
            }
            if (m_consumeItem)
            {
                if (m_weapon.m_stack <= 1)
                {
                    m_character.UnequipItem(m_weapon, false);
                }
                m_character.GetInventory().RemoveOneItem(m_weapon);
            }
            m_burstsLeft = Mathf.Max(1, m_projectileBursts) - 1;
            m_nextBurst = m_time + m_burstInterval;
            FireProjectileBurst();
        }
        else if (m_attackType == AttackType.Area)
        {
            HitAround(origin, m_attackRange + m_attackRayWidth, 360f);
        }
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical)
        {
            HitAround(origin, m_attackRange, m_attackAngle);
        }
        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger, origin, rot);
            IProjectile p = spawned.GetComponent<IProjectile>();
            if (p != null)
            {
                p.Setup(m_character, Vector3.zero, -1f, CreateHitData(origin, m_character.transform.forward), m_weapon, m_ammoItem);
            }
        }
    }

    private Vector3 GetAttackOrigin()
    {
        Transform t = m_character.transform;
        if (!string.IsNullOrEmpty(m_attackOriginJoint))
        {
            Transform joint = Utils.FindChild(t, m_attackOriginJoint);
            if (joint != null)
            {
                return joint.position + t.forward * m_attackOffset;
            }
        }
        return t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset;
    }

    internal void SetTarget(Character target)
    {
        m_target = target;
    }

    private Character GetTarget()
    {
        if (m_target != null && !m_target.IsDead())
        {
            return m_target;
        }
        BaseAI ai = m_character.GetBaseAI();
        return ai != null ? ai.GetTargetCreature() : null;
    }

    private HitData CreateHitData(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.GetDamage());
        }
        hit.m_pushForce = m_weapon.m_shared.m_attackForce;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_toolTier = m_weapon.m_shared.m_toolTier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_ranged = m_attackType == AttackType.Projectile;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        StatusEffect se = m_weapon.m_shared.m_attackStatusEffect;
        if (se != null && UnityEngine.Random.value <= m_weapon.m_shared.m_attackStatusEffectChance)
        {
            hit.m_statusEffectHash = se.NameHash();
        }
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        return hit;
    }

    private void HitAround(Vector3 origin, float range, float angle)
    {
        Transform t = m_character.transform;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c))
            {
                continue;
            }
            Vector3 center = c.GetCenterPoint();
            Vector3 to = center - origin;
            if (to.magnitude > range + c.GetRadius())
            {
                continue;
            }
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (angle < 360f && flat.sqrMagnitude > 1e-4f && Vector3.Angle(t.forward, flat) > angle * 0.5f)
            {
                continue;
            }
            Vector3 dir = flat.sqrMagnitude > 1e-4f ? flat.normalized : t.forward;
            HitData hit = CreateHitData(center, dir);
            c.Damage(hit);
            m_hitEffect.Create(center, Quaternion.identity, null, 1f);
            m_weapon.m_shared.m_hitEffect.Create(center, Quaternion.identity, null, 1f);
        }
        HashSet<IDestructible> done = new HashSet<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(origin, range, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            IDestructible target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
            if (target == null || target is Character || !done.Add(target))
            {
                continue;
            }
            Vector3 point = collider.bounds.ClosestPoint(origin);
            Vector3 flat = point - origin;
            flat.y = 0f;
            if (angle < 360f && flat.sqrMagnitude > 1e-4f && Vector3.Angle(t.forward, flat) > angle * 0.5f)
            {
                continue;
            }
            HitData hit = CreateHitData(point, flat.sqrMagnitude > 1e-4f ? flat.normalized : t.forward);
            target.Damage(hit);
            m_hitEffect.Create(point, Quaternion.identity, null, 1f);
        }
    }

    private void FireProjectileBurst()
    {
        GameObject prefab = m_attackProjectile;
        if (m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null)
        {
            prefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
        }
        if (prefab == null || m_character == null)
        {
            return;
        }
        Vector3 origin = GetAttackOrigin();
        Character target = GetTarget();
        Vector3 aim = target != null ? (target.GetCenterPoint() - origin) : m_character.GetLookDir();
        if (aim.sqrMagnitude < 1e-6f)
        {
            aim = m_character.transform.forward;
        }
        aim.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, aim);
        if (right.sqrMagnitude > 1e-6f)
        {
            aim = Quaternion.AngleAxis(m_launchAngle, right.normalized) * aim;
        }
        m_burstEffect.Create(origin, Quaternion.LookRotation(aim), m_character.transform, 1f);
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage);
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, m_attackDrawPercentage);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = aim;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            if (accuracy > 0f && side.sqrMagnitude > 1e-6f)
            {
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), side.normalized) * dir;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            HitData hit = CreateHitData(origin, dir);
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
            }
        }
    }
}

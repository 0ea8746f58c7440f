// Stand-in for the game's MonsterAI: finds an enemy in view, closes in, circles, picks a ready weapon and attacks; tamed ones follow and eat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_circulateWhileCharging;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_interceptTimeMax;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    public Action<ItemDrop> m_onConsumedItem;

    private Character m_targetCreature;
    private bool m_huntPlayer;
    private GameObject m_follow;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_pauseTimer;
    private float m_lastAttackTime = -1000f;
    private float m_circleAngle;

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character && IsEnemy(m_character, attacker) && !attacker.IsDead())
        {
            m_targetCreature = attacker;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        UpdateTarget();
        if (m_targetCreature == null)
        {
            if (m_follow != null)
            {
                Vector3 to = m_follow.transform.position - transform.position;
                MoveTo(dt, m_follow.transform.position, 3f, to.magnitude > 10f);
                return true;
            }
            if (UpdateConsumeItem(dt))
            {
                return true;
            }
            RandomMovement(dt, m_character.IsTamed() ? transform.position : m_spawnPoint);
            return true;
        }
        Character target = m_targetCreature;
        if ((m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
            || (m_fleeIfNotAlerted && !m_alerted))
        {
            Flee(dt, target.transform.position);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? SelectBestAttack(humanoid, target) : null;
        float gap = Vector3.Distance(target.transform.position, transform.position) - target.GetRadius();
        bool ready = Time.time - m_lastAttackTime >= m_minAttackInterval && !m_character.InAttack();
        m_pauseTimer += dt;
        if (m_circleTargetInterval > 0f && m_pauseTimer > m_circleTargetInterval)
        {
            if (m_pauseTimer > m_circleTargetInterval + m_circleTargetDuration)
            {
                m_pauseTimer = 0f;
            }
            else
            {
                CircleTarget(dt, target);
                return true;
            }
        }
        if (weapon == null)
        {
            MoveTo(dt, LeadPoint(target), 1f, true);
            return true;
        }
        ItemDrop.ItemData.SharedData s = weapon.m_shared;
        bool weaponReady = Time.time - weapon.m_lastAttackTime >= s.m_aiAttackInterval;
        if (!weaponReady && m_circulateWhileCharging && !m_character.InAttack())
        {
            CircleTarget(dt, target);
            return true;
        }
        if (gap > s.m_aiAttackRange)
        {
            MoveTo(dt, LeadPoint(target), s.m_aiAttackRange * 0.8f, true);
            return true;
        }
        if (gap < s.m_aiAttackRangeMin)
        {
            Flee(dt, target.transform.position);
            return true;
        }
        StopMoving();
        LookAt(target.GetCenterPoint());
        Vector3 flat = target.transform.position - transform.position;
        flat.y = 0f;
        bool aimed = flat.sqrMagnitude < 1e-4f || Vector3.Angle(transform.forward, flat) <= Mathf.Max(s.m_aiAttackMaxAngle, 1f);
        if (aimed && ready && weaponReady)
        {
            humanoid.EquipItem(weapon, false);
            DoAttack(target, false);
        }
        return true;
    }

    private void UpdateTarget()
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > Mathf.Max(m_viewRange, m_alertRange) * 2f))
        {
            m_targetCreature = null;
        }
        if (m_targetCreature != null || m_character.IsTamed() && m_follow != null)
        {
            return;
        }
        Character enemy = FindEnemy();
        if (enemy == null && (m_enableHuntPlayer || m_huntPlayer) && !m_character.IsTamed())
        {
            Player player = Player.GetClosestPlayer(transform.position, 9999f);
            if (player != null && IsEnemy(m_character, player) && !player.InGhostMode())
            {
                enemy = player;
            }
        }
        if (enemy == null)
        {
            return;
        }
        m_targetCreature = enemy;
        if (Vector3.Distance(enemy.transform.position, transform.position) <= m_alertRange)
        {
            SetAlerted(true);
        }
    }

    private Vector3 LeadPoint(Character target)
    {
        if (m_interceptTimeMax <= 0f)
        {
            return target.transform.position;
        }
        float speed = Mathf.Max(m_character.m_runSpeed, 0.1f);
        float t = Mathf.Min(Vector3.Distance(target.transform.position, transform.position) / speed, m_interceptTimeMax);
        Vector3 v = target.GetVelocity();
        v.y = 0f;
        return target.transform.position + v * t;
    }

    private void CircleTarget(float dt, Character target)
    {
        m_circleAngle += dt * 40f;
        Vector3 offset = Quaternion.Euler(0f, m_circleAngle, 0f) * Vector3.forward * m_circleTargetDistance;
        MoveTo(dt, target.transform.position + offset, 1f, false);
    }

    private ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, Character target)
    {
        float dist = Vector3.Distance(target.transform.position, transform.position) - target.GetRadius();
        float health = m_character.GetHealthPercentage();
        List<ItemDrop.ItemData> inRange = new List<ItemDrop.ItemData>();
        ItemDrop.ItemData charged = null;
        ItemDrop.ItemData any = null;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Only m_aiWhenWalking is checked here, and m_aiWhenFlying and m_aiWhenSwiming are
            // ignored, unlike the game, which checks the flag that matches whether the creature is
            // flying, swimming or walking.
            if (!item.IsWeapon() || !s.m_aiWhenWalking)
            {
                continue;
            }
            if (health < s.m_aiMinHealthPercentage || health > s.m_aiMaxHealthPercentage)
            {
                continue;
            }
            if (any == null)
            {
                any = item;
            }
            if (Time.time - item.m_lastAttackTime < s.m_aiAttackInterval)
            {
                continue;
            }
            if (charged == null || s.m_aiAttackRange > charged.m_shared.m_aiAttackRange)
            {
                charged = item;
            }
            if (dist >= s.m_aiAttackRangeMin && dist <= s.m_aiAttackRange)
            {
                inRange.Add(item);
            }
        }
        foreach (ItemDrop.ItemData item in inRange)
        {
            if (item.m_shared.m_aiPrioritized)
            {
                return item;
            }
        }
        if (inRange.Count > 0)
        {
            return inRange[UnityEngine.Random.Range(0, inRange.Count)];
        }
        return charged ?? any;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null)
        {
            return false;
        }
        bool started = humanoid.StartAttack(target, false);
        if (started)
        {
            m_lastAttackTime = Time.time;
        }
        return started;
    }

    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0)
        {
            return false;
        }
        m_consumeSearchTimer += dt;
        if (m_consumeTarget == null && m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindConsumable();
        }
        if (m_consumeTarget == null)
        {
            return false;
        }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop eaten = m_consumeTarget;
            m_consumeTarget = null;
            eaten.RemoveOne();
            m_onConsumedItem?.Invoke(eaten);
        }
        return true;
    }

    private ItemDrop FindConsumable()
    {
        ItemDrop best = null;
        float bestDist = m_consumeSearchRange;
        foreach (ItemDrop drop in ItemDrop.GetAllInstances())
        {
            if (drop == null || !drop.gameObject.activeInHierarchy)
            {
                continue;
            }
            bool wanted = false;
            foreach (ItemDrop kind in m_consumeItems)
            {
                if (kind != null && kind.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                {
                    wanted = true;
                    break;
                }
            }
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (wanted && d <= bestDist)
            {
                best = drop;
                bestDist = d;
            }
        }
        return best;
    }
}

// Stand-in for the game's BaseAI: the creature brain updated each physics step, with sight, alertness, steering and who counts as an enemy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public bool m_passiveAggresive;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected bool m_alerted;
    protected bool m_aggravated;
    protected Vector3 m_spawnPoint;
    private float m_idleSoundTimer;
    private float m_randomMoveTimer;
    private Vector3 m_randomMoveTarget;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = transform.position;
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer > m_idleSoundInterval)
        {
            m_idleSoundTimer = 0f;
            if (Random.value <= m_idleSoundChance)
            {
                m_idleSound.Create(transform.position, Quaternion.identity);
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup())
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        if (fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned)
        {
            return fa != Character.Faction.Players && fb != Character.Faction.Players;
        }
        if (fa == Character.Faction.Players || fb == Character.Faction.Players)
        {
            return true;
        }
        return fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    protected virtual void SetAlerted(bool alert)
    {
        if (alert && !m_alerted)
        {
            m_alertedEffects.Create(transform.position, Quaternion.identity);
        }
        m_alerted = alert;
    }

    internal virtual void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && IsEnemy(m_character, attacker))
        {
            m_aggravated = true;
        }
        SetAlerted(true);
    }

    /// <summary>
    /// Sight here is only range plus view cone, so nothing blocks it; the game's BaseAI also casts
    /// a ray, so walls and terrain hide the target there.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null || m_character == null)
        {
            return false;
        }
        Vector3 eye = m_character.GetEyePoint();
        Vector3 to = target.GetCenterPoint() - eye;
        if (to.magnitude > m_viewRange)
        {
            return false;
        }
        if (!m_alerted && m_viewAngle < 360f)
        {
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(transform.forward, flat) > m_viewAngle * 0.5f)
            {
                return false;
            }
        }
        return true;
    }

    public bool CanHearTarget(Character target)
    {
        return target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange
            && target.IsPlayer() && !target.IsCrouching();
    }

    protected Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c))
            {
                continue;
            }
            if (m_passiveAggresive && !m_aggravated)
            {
                continue;
            }
            if (c is Player player && player.InGhostMode())
            {
                continue;
            }
            if (!CanSeeTarget(c) && !(m_alerted && CanHearTarget(c)))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    public void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f)
        {
            StopMoving();
            return;
        }
        dir.Normalize();
        m_character.SetRun(run);
        m_character.SetWalk(false);
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir, 0f);
    }

    protected void LookTowards(Vector3 dir)
    {
        m_character.SetLookDir(dir, 0f);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetEyePoint();
        dir.y = 0f;
        LookTowards(dir);
    }

    /// <summary>
    /// Steers straight at the point and ignores m_avoidWater, whereas the game's BaseAI follows a
    /// path from its pathfinding.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.25f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to, run);
        return false;
    }

    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-4f)
        {
            away = -transform.forward;
        }
        MoveTowards(away, true);
        return true;
    }

    protected void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}

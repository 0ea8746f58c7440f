// Stand-in for the game's Character: a living creature with health, faction, status effects, movement, damage and death.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public Transform m_eye;

    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 8f;
    public float m_runTurnSpeed = 300f;
    public float m_jumpForce = 8f;

    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor = 0.5f;

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected CharacterAnimEvent m_animEvent;
    protected VisEquipment m_visEquipment;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;

    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected int m_level = 1;

    private Vector3 m_pushForce = Vector3.zero;
    private Vector3 m_rootMotion = Vector3.zero;
    private float m_maxHealth;
    private float m_currentHealth;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private bool m_tamed;
    private bool m_dead;
    // Set by ForceJump: the character is off the ground until it comes down onto it again.
    private bool m_jumped;
    [NonSerialized]
    private bool m_rpcRegistered;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_visEquipment = GetComponent<VisEquipment>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        RegisterRpcs();
        m_lookDir = transform.forward;
        SetupMaxHealth();
        m_currentHealth = m_maxHealth;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void RegisterRpcs()
    {
        if (!m_rpcRegistered && m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_rpcRegistered = true;
        }
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void FixedUpdate()
    {
        if (!IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - m_maxHealth * 0.1f * dt);
        CustomFixedUpdate(dt);
        if (!m_dead)
        {
            UpdateMotion(dt);
        }
        CheckDeath();
    }

    protected virtual void CustomFixedUpdate(float dt)
    {
    }

    protected virtual void SetupMaxHealth()
    {
        m_maxHealth = m_health * Mathf.Max(1, m_level);
    }

    public bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public ZDOID GetZDOID()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return ZDOID.None;
        }
        return m_nview.GetZDO().m_uid;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public string GetGroup()
    {
        return m_group;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        float fraction = GetHealthPercentage();
        m_level = Mathf.Max(1, level);
        SetupMaxHealth();
        m_currentHealth = m_maxHealth * fraction;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public float GetHealth()
    {
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, m_maxHealth);
        if (m_currentHealth < 0f)
        {
            m_currentHealth = 0f;
        }
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > m_maxHealth)
        {
            m_currentHealth = m_maxHealth;
        }
    }

    public float GetHealthPercentage()
    {
        return m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
    }

    /// <summary>
    /// showText is ignored in this stub, while the game shows a floating heal number when it is
    /// set.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        SetHealth(m_currentHealth + hp);
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    protected void MarkDead()
    {
        m_dead = true;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_staggerDamage = 0f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    public virtual bool IsCrouching()
    {
        return false;
    }

    /// <summary>
    /// Always false in this stub. In the game, a character swims once it is deep enough in water,
    /// so code that checks this flag never sees a swimming character here.
    /// </summary>
    public bool IsSwimming()
    {
        return false;
    }

    public bool IsOnGround()
    {
        return !m_jumped && TouchesGround();
    }

    private bool TouchesGround()
    {
        Vector3 pos = transform.position;
        float ground = Physics.GroundHeight != null ? Physics.GroundHeight(pos) : 0f;
        float feet = m_collider != null && m_collider.enabled ? m_collider.bounds.min.y : pos.y;
        return feet <= ground + 0.1f;
    }

    public Vector3 GetVelocity()
    {
        return m_body != null ? m_body.velocity : Vector3.zero;
    }

    public Vector3 GetCenterPoint()
    {
        if (m_collider != null && m_collider.enabled)
        {
            return m_collider.bounds.center;
        }
        return transform.position + Vector3.up * (GetHeight() * 0.5f);
    }

    public Vector3 GetEyePoint()
    {
        if (m_eye != null)
        {
            return m_eye.position;
        }
        return transform.position + Vector3.up * (GetHeight() * 0.9f);
    }

    public float GetRadius()
    {
        CapsuleCollider capsule = m_collider as CapsuleCollider;
        if (capsule != null)
        {
            Vector3 s = transform.lossyScale;
            return capsule.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        }
        return 0.5f;
    }

    public float GetHeight()
    {
        CapsuleCollider capsule = m_collider as CapsuleCollider;
        if (capsule != null)
        {
            return capsule.height * Mathf.Abs(transform.lossyScale.y);
        }
        return 1.8f;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 1e-6f)
        {
            return;
        }
        m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsRunning()
    {
        return m_run && !m_walk && m_moveDir.sqrMagnitude > 0.01f;
    }

    public void AddRootMotion(Vector3 vel)
    {
        m_rootMotion += vel;
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        if (m_body == null)
        {
            return;
        }
        m_body.velocity = vel;
        m_jumped = true;
    }

    public virtual float GetStamina()
    {
        return 0f;
    }

    public virtual float GetMaxStamina()
    {
        return 0f;
    }

    public virtual void AddStamina(float v)
    {
    }

    public virtual void AddEitr(float v)
    {
    }

    protected virtual float GetMoveSpeed()
    {
        float speed = m_walk ? m_walkSpeed : (m_run ? m_runSpeed : m_speed);
        if (IsCrouching())
        {
            speed = m_crouchSpeed;
        }
        float baseSpeed = speed;
        m_seman.ModifySpeed(baseSpeed, ref speed);
        return Mathf.Max(0f, speed);
    }

    protected virtual void UpdateMotion(float dt)
    {
        Vector3 move = m_moveDir;
        move.y = 0f;
        if (move.sqrMagnitude > 1f)
        {
            move.Normalize();
        }
        if (IsStaggering() || IsAttached())
        {
            move = Vector3.zero;
        }
        Vector3 horizontal = move * GetMoveSpeed() + m_pushForce;
        m_pushForce *= Mathf.Exp(-10f * dt);
        if (m_jumped && m_body.velocity.y <= 0f && TouchesGround())
        {
            m_jumped = false;
        }
        if (m_body != null && !m_body.isKinematic)
        {
            // In the air it keeps its velocity until it lands.
            if (IsOnGround())
            {
                Vector3 v = m_body.velocity;
                m_body.velocity = new Vector3(horizontal.x, v.y, horizontal.z);
            }
        }
        else if (!IsAttached())
        {
            transform.position += horizontal * dt;
        }
        if (m_rootMotion != Vector3.zero)
        {
            transform.position += m_rootMotion;
            if (m_body != null)
            {
                m_body.position = transform.position;
            }
            m_rootMotion = Vector3.zero;
        }
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 1e-4f && !IsAttached())
        {
            float turn = (m_run ? m_runTurnSpeed : m_turnSpeed) * dt;
            Quaternion to = Quaternion.LookRotation(look.normalized);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, to, turn);
        }
        if (m_zanim != null)
        {
            m_zanim.SetFloat("forward_speed", Vector3.Dot(horizontal, transform.forward));
            m_zanim.SetBool("onGround", IsOnGround());
        }
    }

    public virtual HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        RegisterRpcs();
        if (m_rpcRegistered && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
            return;
        }
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead() || GetHealth() <= 0f)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier _);
        ApplyArmorTo(hit);
        float damage = hit.GetTotalDamage();
        if (damage > 0f)
        {
            // God mode spares the player's health only.
            if (!IsPlayer() || !((Player)this).InGodMode())
            {
                SetHealth(GetHealth() - damage);
            }
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform, 1f);
        }
        if (hit.m_statusEffectHash != 0)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        }
        ApplyPushback(hit);
        m_staggerDamage += damage * hit.m_staggerMultiplier;
        if (m_maxHealth > 0f && m_staggerDamage >= m_maxHealth * m_staggerDamageFactor)
        {
            Stagger(hit.m_dir);
        }
        m_onDamaged?.Invoke(damage, attacker);
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null)
        {
            m_baseAI.OnDamaged(damage, attacker);
        }
        CheckDeath();
    }

    protected virtual void ApplyArmorTo(HitData hit)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce == 0f || hit.m_dir == Vector3.zero)
        {
            return;
        }
        float mass = m_body != null ? Mathf.Max(m_body.mass, 0.1f) : 1f;
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        m_pushForce = dir.normalized * hit.m_pushForce / mass;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (IsDead() || !IsOwner() || GetHealth() > 0f)
        {
            return;
        }
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        MarkDead();
        m_deathEffects.Create(transform.position, transform.rotation, transform, transform.localScale.x);
        if (m_boss && !string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public virtual string GetHoverText()
    {
        return m_name;
    }
}

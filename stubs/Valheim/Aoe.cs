// Stand-in for the game's Aoe: an area that damages the characters inside it at an interval until its time runs out.
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_placeOnGround;
    public bool m_attachToCaster;
    public EffectList m_hitEffects = new EffectList();

    private ZNetView m_nview;
    private Character m_owner;
    private HitData m_hitData;
    private float m_age;
    private float m_hitTimer;
    private bool m_hitOnce;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_placeOnGround)
        {
            Vector3 p = transform.position;
            transform.position = new Vector3(p.x, Physics.GroundHeight != null ? Physics.GroundHeight(p) : 0f, p.z);
        }
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
        }
        if (m_attachToCaster && owner != null)
        {
            transform.SetParent(owner.transform, true);
        }
    }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_ttl > 0f && m_age > m_ttl)
        {
            if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Object.Destroy(gameObject);
            }
            return;
        }
        m_hitTimer -= dt;
        if (m_hitTimer > 0f || (m_hitInterval <= 0f && m_hitOnce))
        {
            return;
        }
        m_hitTimer = m_hitInterval;
        m_hitOnce = true;
        CheckHits();
    }

    private bool ShouldHit(Character c)
    {
        if (c == null || c.IsDead())
        {
            return false;
        }
        if (c == m_owner)
        {
            return m_hitOwner;
        }
        if (m_owner == null)
        {
            return true;
        }
        if (!m_hitSame && Utils.GetPrefabName(c.gameObject) == Utils.GetPrefabName(m_owner.gameObject))
        {
            return false;
        }
        return BaseAI.IsEnemy(m_owner, c) ? m_hitEnemy : m_hitFriendly;
    }

    private bool Inside(Character c)
    {
        Vector3 center = c.GetCenterPoint();
        Collider[] shapes = GetComponentsInChildren<Collider>();
        if (shapes.Length == 0)
        {
            return Vector3.Distance(center, transform.position) <= m_radius + c.GetRadius();
        }
        foreach (Collider shape in shapes)
        {
            Bounds b = shape.bounds;
            b.Expand(c.GetRadius() * 2f);
            if (b.Contains(center))
            {
                return true;
            }
        }
        return false;
    }

    private void CheckHits()
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (!ShouldHit(c) || !Inside(c))
            {
                continue;
            }
            HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_point = c.GetCenterPoint();
            Vector3 dir = c.transform.position - transform.position;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : c.transform.forward;
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            m_hitEffects.Create(hit.m_point, Quaternion.identity, null, 1f);
        }
    }
}

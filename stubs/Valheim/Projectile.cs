// Stand-in for the game's Projectile: flies by its velocity under gravity each physics step and damages what it hits.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_attackForce;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public GameObject m_hideOnHit;
    public EffectList m_hitEffects = new EffectList();
    public bool m_respawnItemOnHit;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public bool m_spawnProjectileNewVelocity;
    public float m_spawnProjectileMinVel = 2f;
    public float m_spawnProjectileMaxVel = 15f;
    public float m_spawnProjectileRandomDir;
    public bool m_divideDamageBetweenProjectiles;

    public Action<Collider, Vector3, bool> m_onHit;

    private ZNetView m_nview;
    private Vector3 m_vel = Vector3.zero;
    private Character m_owner;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_spawnItem;
    private ItemDrop.ItemData m_ammo;
    private float m_age;
    private bool m_didHit;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// hitNoise is ignored in this stub; the game's projectile uses its hit noise to alert
    /// creatures near the impact.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_spawnItem = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
        }
        if (velocity.sqrMagnitude > 1e-6f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    private bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    private void FixedUpdate()
    {
        if (m_didHit || !IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl)
        {
            DestroyNow();
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        if (TryHit(from, to))
        {
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 1e-6f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    private bool TryHit(Vector3 from, Vector3 to)
    {
        Vector3 seg = to - from;
        float len = seg.magnitude;
        float best = float.MaxValue;
        Collider bestCollider = null;
        Vector3 bestPoint = to;
        Character bestCharacter = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead())
            {
                continue;
            }
            Vector3 center = c.GetCenterPoint();
            float t = len > 1e-6f ? Mathf.Clamp01(Vector3.Dot(center - from, seg) / (len * len)) : 0f;
            Vector3 closest = from + seg * t;
            float reach = m_rayRadius + c.GetRadius();
            if ((center - closest).sqrMagnitude <= reach * reach && t * len < best)
            {
                best = t * len;
                bestCharacter = c;
                bestPoint = closest;
                bestCollider = c.GetComponent<Collider>();
            }
        }
        if (len > 1e-6f)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(from, seg / len, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.distance >= best)
                {
                    continue;
                }
                if (hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                Character c = hit.collider.GetComponentInParent<Character>();
                if (c != null && (c == m_owner || c.IsDead()))
                {
                    continue;
                }
                best = hit.distance;
                bestCollider = hit.collider;
                bestPoint = hit.point;
                bestCharacter = c;
            }
        }
        float ground = Physics.GroundHeight != null ? Physics.GroundHeight(to) : 0f;
        if (bestCharacter == null && bestCollider == null && to.y <= ground)
        {
            bestPoint = new Vector3(to.x, ground, to.z);
            bestCollider = Physics.GroundCollider;
            best = 0f;
        }
        if (best == float.MaxValue)
        {
            return false;
        }
        transform.position = bestPoint;
        // The water flag is always false here, because only characters, colliders and the ground
        // are tested; the game's projectile can also register a hit on the water surface.
        OnHit(bestCollider, bestCharacter, bestPoint, false);
        return true;
    }

    private HitData MakeHit(Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_pushForce = m_attackForce;
        hit.m_point = point;
        hit.m_dir = m_vel.sqrMagnitude > 1e-6f ? m_vel.normalized : transform.forward;
        hit.m_ranged = true;
        if (m_originalHitData == null)
        {
            hit.SetAttacker(m_owner);
        }
        return hit;
    }

    private bool CanDamage(Character c)
    {
        if (c == null || c == m_owner || c.IsDead())
        {
            return false;
        }
        return m_owner == null || BaseAI.IsEnemy(m_owner, c);
    }

    private void OnHit(Collider collider, Character character, Vector3 hitPoint, bool water)
    {
        m_didHit = true;
        if (m_aoe > 0f)
        {
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (CanDamage(c) && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe + c.GetRadius())
                {
                    c.Damage(MakeHit(c.GetCenterPoint()));
                }
            }
        }
        else if (CanDamage(character))
        {
            character.Damage(MakeHit(hitPoint));
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity, null, 1f);
        SpawnOnHit(hitPoint);
        if (m_respawnItemOnHit && m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 1, hitPoint + Vector3.up * 0.2f, Quaternion.identity);
        }
        m_onHit?.Invoke(collider, hitPoint, water);
        if (m_hideOnHit != null)
        {
            m_hideOnHit.SetActive(false);
        }
        bool stay = character != null ? m_stayAfterHitDynamic : m_stayAfterHitStatic;
        if (stay)
        {
            if (character != null)
            {
                transform.SetParent(character.transform, true);
            }
            Invoke(nameof(DestroyNow), m_stayTTL);
            return;
        }
        DestroyNow();
    }

    private void SpawnOnHit(Vector3 point)
    {
        if (m_spawnOnHit == null || UnityEngine.Random.value > m_spawnOnHitChance)
        {
            return;
        }
        int count = Mathf.Max(1, m_spawnCount);
        for (int i = 0; i < count; i++)
        {
            Vector3 dir = m_vel.sqrMagnitude > 1e-6f ? m_vel.normalized : transform.forward;
            if (m_spawnProjectileRandomDir > 0f)
            {
                dir = Vector3.Slerp(dir, UnityEngine.Random.onUnitSphere, m_spawnProjectileRandomDir).normalized;
            }
            Vector3 vel = m_spawnProjectileNewVelocity
                ? dir * UnityEngine.Random.Range(m_spawnProjectileMinVel, m_spawnProjectileMaxVel)
                : dir * m_vel.magnitude;
            GameObject go = UnityEngine.Object.Instantiate(m_spawnOnHit, point - dir * 0.2f, Quaternion.LookRotation(dir));
            IProjectile p = go.GetComponent<IProjectile>();
            if (p == null)
            {
                continue;
            }
            HitData hit = MakeHit(point);
            if (m_divideDamageBetweenProjectiles)
            {
                hit.m_damage.Modify(1f / count);
            }
            p.Setup(m_owner, vel, -1f, hit, null, m_ammo);
        }
    }

    private void DestroyNow()
    {
        if (this == null)
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

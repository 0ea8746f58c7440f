// Stand-in for the game's WearNTear: a built piece's health and support; damage, weather wear and missing support break it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;

    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private Piece m_piece;
    [NonSerialized]
    private Rigidbody m_body;
    [NonSerialized]
    private float m_support;
    [NonSerialized]
    private float m_wearTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_body = GetComponentInParent<Rigidbody>();
        m_support = GetMaxSupport();
        if (m_nview != null && m_nview.IsValid())
        {
            s_allInstances.Add(this);
            if (m_nview.GetZDO().GetFloat("health", -1f) < 0f)
            {
                m_nview.GetZDO().Set("health", m_health);
            }
        }
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 1f)
        {
            return;
        }
        m_wearTimer = 0f;
        m_support = ComputeSupport();
        UpdateVisual();
        if (!m_nview.IsOwner())
        {
            return;
        }
        if (m_noSupportWear && m_support < GetMinSupport())
        {
            ApplyDamage(m_health, null);
            return;
        }
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (biome == Heightmap.Biome.AshLands && !m_ashDamageImmune)
        {
            ApplyDamage(m_health * 0.02f, null);
        }
        if (biome == Heightmap.Biome.DeepNorth && !m_snowDamageImmune)
        {
            ApplyDamage(m_health * 0.01f, null);
        }
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (m_noRoofWear && env != null && env.m_isWet && GetHealthPercentage() > 0.5f && !HaveRoof())
        {
            ApplyDamage(m_health * 0.005f, null);
        }
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    }

    private float GetMaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Iron: return 1500f;
            case MaterialType.HardWood: return 140f;
            case MaterialType.Marble: return 1500f;
            case MaterialType.Ashstone: return 2000f;
            case MaterialType.Ancient: return 1000f;
            default: return 100f;
        }
    }

    private float GetMinSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
            case MaterialType.Marble:
            case MaterialType.Ashstone: return 100f;
            case MaterialType.Iron: return 20f;
            default: return 10f;
        }
    }

    private float GetSupportLoss()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 100f;
            case MaterialType.Iron: return 8f;
            case MaterialType.HardWood: return 10f;
            case MaterialType.Marble: return 70f;
            case MaterialType.Ashstone: return 80f;
            case MaterialType.Ancient: return 10f;
            default: return 15f;
        }
    }

    private float GetSupport()
    {
        return m_support;
    }

    // Full support on the ground or on its own body (carts, sleds), else the best support a touching supporting
    // piece passes on, less this material's loss.
    private float ComputeSupport()
    {
        if (m_body != null)
        {
            return GetMaxSupport();
        }
        Bounds bounds = GetBounds();
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(bounds.center) : (Physics.GroundHeight != null ? Physics.GroundHeight(bounds.center) : 0f);
        if (bounds.min.y <= ground + 0.5f)
        {
            return GetMaxSupport();
        }
        Bounds touch = bounds;
        touch.Expand(0.2f);
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this || other == null || !other.m_supports)
            {
                continue;
            }
            Bounds ob = other.GetBounds();
            if (ob.Intersects(touch))
            {
                best = Mathf.Max(best, Mathf.Min(other.m_support, GetMaxSupport()) - GetSupportLoss());
            }
        }
        return best;
    }

    private Bounds GetBounds()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool first = true;
        foreach (Collider c in colliders)
        {
            if (c.isTrigger)
            {
                continue;
            }
            if (first)
            {
                bounds = c.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(c.bounds);
            }
        }
        return bounds;
    }

    private bool HaveRoof()
    {
        Vector3 top = GetBounds().center + Vector3.up * (GetBounds().extents.y + 0.1f);
        return Physics.Raycast(top, Vector3.up, out RaycastHit hit, 100f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
            && hit.collider != null && hit.collider.GetComponentInParent<WearNTear>() != null;
    }

    private void UpdateVisual()
    {
        float health = GetHealthPercentage();
        if (m_new != null)
        {
            m_new.SetActive(health > 0.75f);
        }
        if (m_worn != null)
        {
            m_worn.SetActive(health > 0.25f && health <= 0.75f);
        }
        if (m_broken != null)
        {
            m_broken.SetActive(health <= 0.25f);
        }
    }

    /// <summary>
    /// Applies the hit at once on this peer, whoever owns the piece, unlike the game, which sends
    /// it to the owner as an RPC.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() <= 0f)
        {
            return;
        }
        HitData copy = hit.Clone();
        copy.ApplyResistance(m_damages, out HitData.DamageModifier _);
        if (!m_burnable)
        {
            copy.m_damage.m_fire = 0f;
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        ApplyDamage(copy.GetTotalDamage(), copy);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ApplyDamage(float damage, HitData hitData)
    {
        float health = GetHealth();
        if (health <= 0f || damage <= 0f)
        {
            return false;
        }
        health -= damage;
        m_nview.GetZDO().Set("health", health);
        m_onDamaged?.Invoke();
        if (health <= 0f)
        {
            Destroy(hitData, false);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool blockDrop)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        Container container = GetComponentInChildren<Container>();
        if (container != null)
        {
            container.DropAllItems();
        }
        if (!blockDrop && m_piece != null)
        {
            foreach (Piece.Requirement req in m_piece.m_resources)
            {
                if (req == null || !req.m_recover || req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }
                Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                GameObject go = Instantiate(req.m_resItem.gameObject, pos, Quaternion.identity);
                go.GetComponent<ItemDrop>()?.SetStack(req.m_amount);
            }
        }
        // In this stub, the piece's ZDO goes with the object, even when this peer does not own it.
        ZNetScene.instance.Destroy(gameObject);
    }
}

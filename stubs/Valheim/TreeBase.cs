// Stand-in for the game's TreeBase: a standing tree that takes chopping damage and, felled, drops its items, stub and log.
using System;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_trunk;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_logSpawnPoint == null)
        {
            m_logSpawnPoint = Utils.FindChild(transform, "log_spawnp");
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("health", -1f) < 0f)
        {
            m_nview.GetZDO().Set("health", m_health);
        }
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        HitData copy = hit.Clone();
        copy.ApplyResistance(m_damageModifiers, out HitData.DamageModifier _);
        float damage = copy.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        // The hit is applied on whichever client calls Damage and is written straight into the
        // ZDO, whereas the game sends damage as an RPC that the tree's owner handles.
        float health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            Fell();
        }
    }

    private void Fell()
    {
        Vector3 pos = transform.position;
        m_destroyedEffect.Create(pos, transform.rotation);
        if (m_dropWhenDestroyed != null)
        {
            foreach (var stack in m_dropWhenDestroyed.GetDropStacks())
            {
                Vector2 spread = UnityEngine.Random.insideUnitCircle * 0.5f;
                GameObject go = Instantiate(stack.Key, pos + new Vector3(spread.x, 1f, spread.y), Quaternion.identity);
                go.GetComponent<ItemDrop>()?.SetStack(stack.Value);
            }
        }
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, pos, transform.rotation);
        }
        if (m_logPrefab != null)
        {
            Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
            Instantiate(m_logPrefab, at.position, at.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

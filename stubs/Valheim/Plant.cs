// Stand-in for the game's Plant: a sapling that grows over world time into one of its grown prefabs when healthy.
using System;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    private enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NotCultivated
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
        {
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
        InvokeRepeating("SUpdate", UnityEngine.Random.Range(1f, 2f), 10f);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public string GetHoverText()
    {
        string state = m_status switch
        {
            Status.NoSun => "$piece_plant_nosun",
            Status.NotEnoughSpace => "$piece_plant_nospace",
            Status.WrongBiome => "$piece_plant_wrongbiome",
            Status.NotCultivated => "$piece_plant_notcultivated",
            _ => "$piece_plant_healthy"
        };
        return Localization.instance.Localize(m_name + " ( " + state + " )");
    }

    public float GetGrowTime()
    {
        // Each plant draws its own time between the bounds, fixed by its id.
        int seed = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.GetHashCode() : GetInstanceID();
        // This stub draws with System.Random seeded from the hash of the ZDO id. A plant's grow
        // time here therefore need not match the time the game draws for the same plant.
        double t = new System.Random(seed).NextDouble();
        return Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), (float)t);
    }

    public double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong("plantTime", ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return;
        }
        m_status = CheckHealth();
        double age = TimeSincePlanted();
        float growTime = GetGrowTime();
        bool healthy = m_status == Status.Healthy;
        bool halfGrown = age > growTime * 0.5f;
        SetVisual(m_healthy, healthy && !halfGrown);
        SetVisual(m_unhealthy, !healthy && !halfGrown);
        SetVisual(m_healthyGrown, healthy && halfGrown);
        SetVisual(m_unhealthyGrown, !healthy && halfGrown);
        if (!m_nview.IsOwner())
        {
            return;
        }
        if (healthy && age > growTime)
        {
            Grow();
        }
        else if (!healthy && m_destroyIfCantGrow)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    private static void SetVisual(GameObject go, bool active)
    {
        if (go != null)
        {
            go.SetActive(active);
        }
    }

    private Status CheckHealth()
    {
        Vector3 pos = transform.position;
        if (m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & m_biome) == 0)
        {
            return Status.WrongBiome;
        }
        if (m_needCultivatedGround)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(pos);
            if (heightmap == null || !heightmap.IsCultivated(pos))
            {
                return Status.NotCultivated;
            }
        }
        foreach (Collider c in Physics.OverlapSphere(pos + Vector3.up * m_growRadius, m_growRadius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (c.transform.IsChildOf(transform))
            {
                continue;
            }
            if (c.GetComponentInParent<Piece>() != null || c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<TreeBase>() != null)
            {
                return Status.NotEnoughSpace;
            }
        }
        if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.up, out RaycastHit hit, 100f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
            && hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null)
        {
            return Status.NoSun;
        }
        return Status.Healthy;
    }

    private void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0)
        {
            return;
        }
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject grown = Instantiate(prefab, transform.position, rot);
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        grown.transform.localScale = prefab.transform.localScale * scale;
        ZNetView nview = grown.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set("scale", grown.transform.localScale);
        }
        m_growEffect.Create(transform.position, rot, null, scale);
        ZNetScene.instance.Destroy(gameObject);
    }
}

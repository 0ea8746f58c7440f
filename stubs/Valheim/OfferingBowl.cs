// Stand-in for the game's OfferingBowl: an altar that takes the boss item and summons its boss nearby after a delay.
using System;
using System.Collections.Generic;
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ancient bowl";
    public string m_useItemText = "Burn item";
    public string m_usedAltarText = "$msg_offerdone";
    public string m_cantOfferText = "$msg_cantoffer";
    public string m_wrongOfferText = "$msg_offerwrong";
    public string m_incompleteOfferText = "$msg_incompleteoffering";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public Transform m_itemSpawnPoint;
    public string m_setGlobalKey = "";
    public bool m_alertOnSpawn;
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 40f;
    public float m_spawnBossMinDistance;
    public float m_spawnBossMaxYDistance = 9999f;
    public int m_getSolidHeightMargin = 1000;
    public bool m_enableSolidHeightCheck = true;
    public float m_spawnPointClearingRadius;
    public float m_spawnYOffset = 1f;
    public List<Vector3> m_spawnPoints;
    public bool m_useItemStands;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();

    [NonSerialized]
    private Vector3 m_bossSpawnPoint;
    [NonSerialized]
    private bool m_spawning;

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub's Interact only shows the use text and returns true. In the game, a plain
        // interaction is refused unless m_useItemStands is set, and then the offering is gathered
        // from nearby item stands; this stub never reads that field.
        if (hold)
        {
            return false;
        }
        (user as Player)?.Message(MessageHud.MessageType.Center, m_useItemText);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (m_bossItem == null || item == null)
        {
            return false;
        }
        string wanted = m_bossItem.m_itemData.m_shared.m_name;
        if (item.m_shared.m_name != wanted)
        {
            player?.Message(MessageHud.MessageType.Center, m_wrongOfferText);
            return true;
        }
        int have = user.GetInventory().CountItems(wanted);
        if (have < m_bossItems)
        {
            player?.Message(MessageHud.MessageType.Center, m_incompleteOfferText + ": " + wanted + " " + have + " / " + m_bossItems);
            return true;
        }
        if (m_bossPrefab == null || m_spawning || !FindSpawnPoint(out Vector3 point))
        {
            player?.Message(MessageHud.MessageType.Center, m_cantOfferText);
            return true;
        }
        user.GetInventory().RemoveItem(wanted, m_bossItems);
        player?.Message(MessageHud.MessageType.Center, m_usedAltarText);
        Vector3 fxAt = m_itemSpawnPoint != null ? m_itemSpawnPoint.position : transform.position;
        m_fuelAddedEffects.Create(fxAt, transform.rotation);
        m_spawnBossStartEffects.Create(point, Quaternion.identity);
        m_bossSpawnPoint = point;
        m_spawning = true;
        // In this stub the delayed spawn runs on this client alone. The game sends the spawn
        // request through the bowl's ZNetView so that its owner carries it out.
        Invoke("DelayedSpawnBoss", m_spawnBossDelay);
        return true;
    }

    private bool FindSpawnPoint(out Vector3 point)
    {
        m_spawnPoints = m_spawnPoints ?? new List<Vector3>();
        m_spawnPoints.Clear();
        for (int i = 0; i < 100; i++)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(m_spawnBossMinDistance, m_spawnBossMaxDistance);
            Vector3 candidate = transform.position + new Vector3(dir.x, 0f, dir.y) * distance;
            float height;
            if (m_enableSolidHeightCheck)
            {
                if (!ZoneSystem.instance.GetSolidHeight(candidate, out height, m_getSolidHeightMargin))
                {
                    continue;
                }
            }
            else
            {
                height = ZoneSystem.instance.GetGroundHeight(candidate);
            }
            if (Mathf.Abs(height - transform.position.y) > m_spawnBossMaxYDistance || height < ZoneSystem.instance.m_waterLevel)
            {
                continue;
            }
            candidate.y = height + m_spawnYOffset;
            if (m_spawnPointClearingRadius > 0f
                && Physics.OverlapSphere(candidate + Vector3.up * m_spawnPointClearingRadius, m_spawnPointClearingRadius * 0.5f, Physics.AllLayers, QueryTriggerInteraction.Ignore).Length > 0)
            {
                continue;
            }
            m_spawnPoints.Add(candidate);
        }
        point = m_spawnPoints.Count > 0 ? m_spawnPoints[UnityEngine.Random.Range(0, m_spawnPoints.Count)] : Vector3.zero;
        return m_spawnPoints.Count > 0;
    }

    private void DelayedSpawnBoss()
    {
        m_spawning = false;
        GameObject boss = Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
        BaseAI ai = boss.GetComponent<BaseAI>();
        if (ai != null && m_alertOnSpawn)
        {
            ai.Alert();
        }
        if (!string.IsNullOrEmpty(m_setGlobalKey))
        {
            ZoneSystem.instance.SetGlobalKey(m_setGlobalKey);
        }
        m_spawnBossDoneffects.Create(m_bossSpawnPoint, Quaternion.identity);
    }
}

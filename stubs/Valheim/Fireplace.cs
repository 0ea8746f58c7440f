// Stand-in for the game's Fireplace: a fire that burns its fuel over time, is refuelled from the inventory and may spread fire.
using System;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public float m_igniteInterval;
    public float m_igniteChance;
    public float m_igniteSpread = 4f;
    public GameObject m_firePrefab;
    public EffectList m_fuelAddedEffects = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private float m_igniteTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat("fuel", -1f) < 0f)
        {
            zdo.Set("fuel", m_startFuel);
            zdo.Set("lastTime", ZNet.instance.GetTime().Ticks);
            zdo.Set("state", 1);
        }
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;
    }

    public bool IsBurning()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetInt("state", 1) == 0)
        {
            return false;
        }
        return m_infiniteFuel || GetFuel() > 0f;
    }

    private void UpdateFireplace()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        double elapsed = (now - new DateTime(zdo.GetLong("lastTime", now.Ticks))).TotalSeconds;
        if (m_nview.IsOwner())
        {
            zdo.Set("lastTime", now.Ticks);
            if (!m_infiniteFuel && zdo.GetInt("state", 1) != 0 && m_secPerFuel > 0f)
            {
                zdo.Set("fuel", Mathf.Max(0f, GetFuel() - (float)(elapsed / m_secPerFuel)));
            }
            if (IsBurning() && m_firePrefab != null && m_igniteInterval > 0f)
            {
                m_igniteTimer += (float)elapsed;
                if (m_igniteTimer > m_igniteInterval)
                {
                    m_igniteTimer = 0f;
                    if (UnityEngine.Random.value < m_igniteChance)
                    {
                        Vector2 spot = UnityEngine.Random.insideUnitCircle * m_igniteSpread;
                        Vector3 pos = transform.position + new Vector3(spot.x, 0f, spot.y);
                        pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                        Instantiate(m_firePrefab, pos, Quaternion.identity);
                    }
                }
            }
        }
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(IsBurning());
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        string fuel = m_infiniteFuel ? "" : " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )";
        string use = m_canRefill && m_fuelItem != null ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + fuel + use);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (alt && m_canTurnOff)
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set("state", zdo.GetInt("state", 1) == 0 ? 1 : 0);
            UpdateFireplace();
            return true;
        }
        if (!m_canRefill || m_fuelItem == null)
        {
            return false;
        }
        ItemDrop.ItemData fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        return fuel != null && UseItem(user, fuel);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        if (GetFuel() > m_maxFuel - 1f)
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return true;
        }
        user.GetInventory().RemoveItem(item, 1);
        // Here the fuel is written by claiming ownership; the game instead asks the owner to add
        // it by a network call.
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("fuel", Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        UpdateFireplace();
        return true;
    }
}

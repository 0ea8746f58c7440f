// Stand-in for the game's RandEventSystem: a plain timer that now and then starts a possible raid near the player, and runs it out.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem s_instance;

    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public float m_randomEventRange = 200f;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_randomEvent;
    private float m_eventTimer;

    public static RandEventSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        if (m_events.Count == 0)
        {
            foreach (RandomEvent ev in MainScene.Events)
            {
                m_events.Add(ev.Clone());
            }
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateRandomEvent(dt);
        if (m_randomEvent != null)
        {
            return;
        }
        m_eventTimer += dt;
        if (m_eventTimer > m_eventIntervalMin * 60f)
        {
            m_eventTimer = 0f;
            if (Random.Range(0f, 100f) <= m_eventChance)
            {
                StartRandomEvent();
            }
        }
    }

    private void StartRandomEvent()
    {
        List<KeyValuePair<RandomEvent, Vector3>> possible = GetPossibleRandomEvents();
        if (possible.Count == 0)
        {
            return;
        }
        KeyValuePair<RandomEvent, Vector3> pick = possible[Random.Range(0, possible.Count)];
        SetRandomEvent(pick.Key, pick.Value);
    }

    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        List<KeyValuePair<RandomEvent, Vector3>> possible = new List<KeyValuePair<RandomEvent, Vector3>>();
        // Only the local player's position is tested here; the game chooses events on the server
        // against every player's position.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return possible;
        }
        Vector3 pos = player.transform.position;
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled || !ev.m_random || !HaveGlobalKeys(ev))
            {
                continue;
            }
            if ((Heightmap.FindBiome(pos) & ev.m_biome) == 0)
            {
                continue;
            }
            if (ev.m_nearBaseOnly && EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 40f) == null)
            {
                continue;
            }
            possible.Add(new KeyValuePair<RandomEvent, Vector3>(ev, pos));
        }
        return possible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGlobalKeys(RandomEvent ev)
    {
        ZoneSystem zones = ZoneSystem.instance;
        foreach (string key in ev.m_requiredGlobalKeys)
        {
            if (zones == null || !zones.GetGlobalKey(key))
            {
                return false;
            }
        }
        foreach (string key in ev.m_notRequiredGlobalKeys)
        {
            if (zones != null && zones.GetGlobalKey(key))
            {
                return false;
            }
        }
        return true;
    }

    private void UpdateRandomEvent(float dt)
    {
        if (m_randomEvent == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        bool playerInside = player != null && IsInsideRandomEventArea(m_randomEvent, player.transform.position);
        if (m_randomEvent.m_pauseIfNoPlayerInArea && !playerInside)
        {
            return;
        }
        m_randomEvent.m_time += dt;
        if (m_randomEvent.m_time > m_randomEvent.m_duration)
        {
            EndRandomEvent(playerInside);
        }
    }

    private void EndRandomEvent(bool showMessage)
    {
        RandomEvent ended = m_randomEvent;
        m_randomEvent = null;
        if (ended != null && showMessage && MessageHud.instance != null && !string.IsNullOrEmpty(ended.m_endMessage))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ended.m_endMessage);
        }
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null)
        {
            EndRandomEvent(false);
        }
        if (ev == null)
        {
            return;
        }
        // The event exists only on this client in this stub; the game's system sends the current
        // event to all connected clients.
        m_randomEvent = ev.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        if (MessageHud.instance != null && !string.IsNullOrEmpty(ev.m_startMessage))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
        }
    }

    public RandomEvent GetCurrentRandomEvent()
    {
        return m_randomEvent;
    }

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position)
    {
        float range = re.m_eventRange > 0f ? re.m_eventRange : m_randomEventRange;
        return Utils.DistanceXZ(position, re.m_pos) < range;
    }
}

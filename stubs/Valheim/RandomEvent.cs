// Stand-in for the game's RandomEvent: a raid with its conditions, messages, forced weather and spawn list.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public float m_standaloneInterval;
    public float m_standaloneChance;
    public float m_spawnerDelay;
    public AnimationCurve m_cameraShakeCurve;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<ItemDrop> m_altRequiredKnownItems = new List<ItemDrop>();
    public List<ItemDrop> m_altRequiredNotKnownItems = new List<ItemDrop>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<string> m_altNotRequiredPlayerKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    [NonSerialized]
    public float m_time;
    [NonSerialized]
    public Vector3 m_pos;

    public RandomEvent Clone()
    {
        RandomEvent copy = (RandomEvent)MemberwiseClone();
        copy.m_requiredGlobalKeys = new List<string>(m_requiredGlobalKeys);
        copy.m_notRequiredGlobalKeys = new List<string>(m_notRequiredGlobalKeys);
        copy.m_altRequiredKnownItems = new List<ItemDrop>(m_altRequiredKnownItems);
        copy.m_altRequiredNotKnownItems = new List<ItemDrop>(m_altRequiredNotKnownItems);
        copy.m_altRequiredPlayerKeysAny = new List<string>(m_altRequiredPlayerKeysAny);
        copy.m_altRequiredPlayerKeysAll = new List<string>(m_altRequiredPlayerKeysAll);
        copy.m_altNotRequiredPlayerKeys = new List<string>(m_altNotRequiredPlayerKeys);
        copy.m_spawn = new List<SpawnSystem.SpawnData>();
        foreach (SpawnSystem.SpawnData data in m_spawn)
        {
            copy.m_spawn.Add(data.Clone());
        }
        return copy;
    }
}

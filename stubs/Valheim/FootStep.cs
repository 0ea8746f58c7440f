// Stand-in for the game's FootStep: plays step effects at the feet while its character walks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public float m_stepDistance = 1.2f;
    public List<StepEffect> m_effects = new List<StepEffect>();

    private Character m_character;
    private Vector3 m_lastStep;

    private void Start()
    {
        m_character = GetComponent<Character>();
        m_lastStep = transform.position;
    }

    /// <summary>
    /// Steps fire per distance walked, always with the first entry; the game fires them from
    /// animation events, chosen by ground material.
    /// </summary>
    private void Update()
    {
        if (m_character == null || !m_character.IsOnGround())
        {
            return;
        }
        Vector3 moved = transform.position - m_lastStep;
        moved.y = 0f;
        if (moved.magnitude < m_stepDistance)
        {
            return;
        }
        m_lastStep = transform.position;
        OnFoot();
    }

    private void OnFoot()
    {
        if (m_effects.Count == 0)
        {
            return;
        }
        StepEffect effect = m_effects[0];
        foreach (GameObject prefab in effect.m_effectPrefabs ?? new GameObject[0])
        {
            if (prefab != null)
            {
                UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
            }
        }
    }
}

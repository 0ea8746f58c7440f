// Stand-in for the game's LightFlicker: makes a light shimmer and sway like a flame, and fade out when its time is up.
using System;
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeDuration = 0.2f;
    public float m_fadeInDuration;

    [NonSerialized]
    private Light m_light;
    [NonSerialized]
    private float m_baseIntensity;
    [NonSerialized]
    private Vector3 m_basePosition;
    [NonSerialized]
    private float m_startTime;
    [NonSerialized]
    private float m_offset;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light != null ? m_light.intensity : 1f;
        m_basePosition = transform.localPosition;
        m_offset = UnityEngine.Random.Range(0f, 100f);
    }

    private void OnEnable()
    {
        m_startTime = Time.time;
    }

    private void Update()
    {
        if (m_light == null)
        {
            return;
        }
        float t = Time.time * m_flickerSpeed + m_offset;
        float flicker = 1f + (Mathf.PerlinNoise(t, 0.5f) - 0.5f) * 2f * m_flickerIntensity;
        float fade = 1f;
        float age = Time.time - m_startTime;
        if (m_fadeInDuration > 0f)
        {
            fade *= Mathf.Clamp01(age / m_fadeInDuration);
        }
        if (m_ttl > 0f)
        {
            fade *= m_fadeDuration > 0f ? Mathf.Clamp01((m_ttl - age) / m_fadeDuration) : (age < m_ttl ? 1f : 0f);
        }
        m_light.intensity = m_baseIntensity * flicker * fade;
        Vector3 sway = new Vector3(Mathf.PerlinNoise(t, 1.5f) - 0.5f, Mathf.PerlinNoise(t, 2.5f) - 0.5f, Mathf.PerlinNoise(t, 3.5f) - 0.5f);
        transform.localPosition = m_basePosition + sway * m_movement;
    }
}

// Stand-in for the game's LevelEffects: changes a creature's look (scale, tint, extra object) by its level.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    private void Start()
    {
        Character character = GetComponentInParent<Character>();
        if (character == null)
        {
            return;
        }
        int level = character.GetLevel();
        if (level <= 1 || m_levelSetups.Count < level - 1)
        {
            return;
        }
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = transform.localScale * setup.m_scale;
        if (m_mainRender != null)
        {
            Material material = m_mainRender.material;
            if (material.HasProperty("_Hue"))
            {
                material.SetFloat("_Hue", setup.m_hue);
            }
            if (material.HasProperty("_Saturation"))
            {
                material.SetFloat("_Saturation", setup.m_saturation);
            }
            if (material.HasProperty("_Value"))
            {
                material.SetFloat("_Value", setup.m_value);
            }
            if (setup.m_setEmissiveColor && material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", setup.m_emissiveColor);
            }
        }
        if (setup.m_enableObject != null)
        {
            setup.m_enableObject.SetActive(true);
        }
    }
}

// Stand-in for the game's EffectList: a list of effect prefabs that Create spawns at a point.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID parentID = default)
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return made.ToArray();
        }
        if (baseParent == null && !parentID.IsNone() && ZNetScene.instance != null)
        {
            GameObject owner = ZNetScene.instance.FindInstance(parentID);
            baseParent = owner != null ? owner.transform : null;
        }
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant)
            {
                continue;
            }
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(data.m_childTransform))
            {
                Transform child = FindChild(parent, data.m_childTransform);
                if (child != null)
                {
                    parent = child;
                }
            }
            Vector3 pos = basePos;
            if (parent != null && parent != baseParent)
            {
                pos = parent.position;
            }
            Quaternion rot = baseRot;
            if (data.m_inheritParentRotation && parent != null)
            {
                rot = parent.rotation;
            }
            if (data.m_randomRotation)
            {
                rot = UnityEngine.Random.rotation;
            }
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, pos, rot);
            if (data.m_scale || data.m_inheritParentScale)
            {
                Vector3 s = data.m_prefab.transform.localScale * scale;
                if (data.m_inheritParentScale && parent != null)
                {
                    s = Vector3.Scale(s, parent.lossyScale);
                }
                go.transform.localScale = s;
            }
            if ((data.m_attach || data.m_follow) && parent != null)
            {
                go.transform.SetParent(parent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }

    private static Transform FindChild(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }
        foreach (Transform child in root)
        {
            Transform found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

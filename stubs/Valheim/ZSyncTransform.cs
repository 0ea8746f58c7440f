// Stand-in for the game's ZSyncTransform: the owner writes its object's position, rotation and scale into the ZDO.
using System;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition)
        {
            zdo.SetPosition(transform.position);
        }
        if (m_syncRotation)
        {
            zdo.SetRotation(transform.rotation);
        }
        if (m_syncScale)
        {
            zdo.Set("scale", transform.localScale);
        }
    }
}

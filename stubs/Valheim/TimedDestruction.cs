// Stand-in for the game's TimedDestruction: removes its object after a timeout, from wake-up or from when it is triggered.
using System;
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Trigger(m_timeout);
    }

    public void Trigger(float timeout)
    {
        CancelInvoke("DestroyNow");
        Invoke("DestroyNow", timeout);
    }

    private void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        Destroy(gameObject);
    }
}

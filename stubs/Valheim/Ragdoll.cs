// Stand-in for the game's Ragdoll: the body left behind by a death effect, which drops its loot and vanishes after a while.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    private void Start()
    {
        Invoke(nameof(DestroyNow), m_ttl);
    }

    private void DestroyNow()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

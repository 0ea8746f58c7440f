// Stand-in for the game's AnimationEffect: animation events on a model that spawn effect prefabs at a joint.
using System.Runtime.CompilerServices;
using UnityEngine;

public class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Effect(AnimationEvent e)
    {
        GameObject prefab = e.objectReferenceParameter as GameObject;
        if (prefab == null)
        {
            return;
        }
        Transform at = transform;
        if (!string.IsNullOrEmpty(e.stringParameter))
        {
            Transform joint = Utils.FindChild(m_effectRoot != null ? m_effectRoot : transform, e.stringParameter);
            if (joint != null)
            {
                at = joint;
            }
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, at.position, at.rotation);
        if (e.intParameter == 1)
        {
            go.transform.SetParent(at, true);
        }
    }
}

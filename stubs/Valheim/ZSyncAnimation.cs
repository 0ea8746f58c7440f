// Stand-in for the game's ZSyncAnimation: sets animator triggers and parameters on the character's animator.
using UnityEngine;

/// <summary>
/// Drives only the local Animator, whereas the game's ZSyncAnimation also shares these values with
/// other peers.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    private Animator GetAnimator()
    {
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>(true);
        }
        return m_animator;
    }

    public void SetTrigger(string name)
    {
        Animator animator = GetAnimator();
        if (animator != null)
        {
            animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        Animator animator = GetAnimator();
        if (animator != null)
        {
            animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        Animator animator = GetAnimator();
        if (animator != null)
        {
            animator.SetFloat(name, value);
        }
    }
}

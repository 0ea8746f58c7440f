// Stand-in for the game's Console: the in-game command console and whether it is open.
using UnityEngine;

public class Console : MonoBehaviour
{
    private static Console s_instance;

    private bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }
}

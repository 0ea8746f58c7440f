// Stand-in for the game's Menu: the in-game pause menu and whether it is open.
using UnityEngine;

public class Menu : MonoBehaviour
{
    private static Menu s_instance;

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

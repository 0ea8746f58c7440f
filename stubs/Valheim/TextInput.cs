// Stand-in for the game's TextInput: the text entry dialog (sign texts, names) and whether it is open.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;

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

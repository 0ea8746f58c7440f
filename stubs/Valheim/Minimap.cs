// Stand-in for the game's Minimap: the large map's open state.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    private static Minimap s_instance;

    private MapMode m_mode = MapMode.Small;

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

    public static bool IsOpen()
    {
        // m_mode is never changed in this stub, so IsOpen always returns false, unlike the game,
        // where opening the large map switches the mode to Large.
        return s_instance != null && s_instance.m_mode == MapMode.Large;
    }
}

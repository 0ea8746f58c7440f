// Stand-in for the game's InventoryGui: the inventory screen, open on its own or on a container.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui s_instance;

    private bool m_visible;
    private Container m_currentContainer;

    public static InventoryGui instance => s_instance;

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

    private void Update()
    {
        // The container closes when its holder walks away from it.
        Player player = Player.m_localPlayer;
        if (m_currentContainer != null && (player == null
            || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > 4f))
        {
            Hide();
        }
    }

    /// <summary>
    /// Show only records the container and marks it in use; nothing is drawn, unlike the game's
    /// screen.
    /// </summary>
    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = container;
        if (container != null)
        {
            container.SetInUse(true);
        }
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_visible = false;
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }
}

// Stand-in for the game's StoreGui: the trader's shop, where the local player buys wares for coins.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    private static StoreGui s_instance;

    private Trader m_trader;

    public static StoreGui instance => s_instance;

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
        Player player = Player.m_localPlayer;
        if (m_trader != null && (player == null
            || Vector3.Distance(player.transform.position, m_trader.transform.position) > m_trader.m_standRange))
        {
            Hide();
        }
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
    }

    public void Hide()
    {
        m_trader = null;
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_trader != null;
    }
}

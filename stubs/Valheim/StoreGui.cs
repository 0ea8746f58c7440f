// Stand-in for the game's StoreGui: the trader's shop, where the local player buys wares for coins.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    private static StoreGui s_instance;

    public string m_coinPrefab = "Coins";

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

    public Trader GetTrader()
    {
        return m_trader;
    }

    public int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        ItemDrop coin = CoinItem();
        return player != null && coin != null ? player.GetInventory().CountItems(coin.m_itemData.m_shared.m_name) : 0;
    }

    public bool BuyItem(Trader.TradeItem item)
    {
        Player player = Player.m_localPlayer;
        ItemDrop coin = CoinItem();
        if (m_trader == null || player == null || coin == null || item == null || item.m_prefab == null
            || !m_trader.GetAvailableItems().Contains(item) || GetPlayerCoins() < item.m_price)
        {
            return false;
        }
        Inventory inventory = player.GetInventory();
        if (!inventory.AddItem(item.m_prefab.gameObject, item.m_stack))
        {
            return false;
        }
        inventory.RemoveItem(coin.m_itemData.m_shared.m_name, item.m_price);
        m_trader.OnBought(item);
        return true;
    }

    private ItemDrop CoinItem()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_coinPrefab) : null;
        return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_trader != null;
    }
}

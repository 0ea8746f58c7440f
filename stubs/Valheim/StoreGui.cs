// Stand-in for the game's StoreGui: the trader's shop, where the local player buys wares for coins and sells valuables.
using System.Collections.Generic;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    private static StoreGui s_instance;

    public ItemDrop m_coinPrefab;

    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;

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
        SelectItem(0);
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
    }

    private void SelectItem(int index)
    {
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
    }

    private int GetPlayerCoins()
    {
        return Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }

    private bool CanAfford(Trader.TradeItem item)
    {
        return item.m_price <= GetPlayerCoins();
    }

    // The buy button: the selected ware's stack for its price, when the coins suffice and it fits.
    public void OnBuyItem()
    {
        if (m_selectedItem == null || !CanAfford(m_selectedItem))
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack))
        {
            player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
            m_trader.OnBought();
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_selectedItem.m_prefab.m_itemData.m_shared.m_name, m_selectedItem.m_stack);
        }
    }

    // The sell button: the first valuable the player carries, for its value in coins.
    public void OnSellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        int coins = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject, coins);
        player.Message(MessageHud.MessageType.Center, "$msg_sold " + item.m_shared.m_name, coins);
        m_trader.OnSold();
    }

    private ItemDrop.ItemData GetSellableItem()
    {
        return Player.m_localPlayer.GetInventory().GetAllItems().Find(item => item.m_shared.m_value > 0
            && item.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// The stub has no panel, so the store counts as open exactly while Show has set a trader. That
    /// lasts until Hide runs or the player passes the trader's stand range, whereas the game's
    /// StoreGui opens and closes a real shop window.
    /// </summary>
    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_trader != null;
    }
}

// Stand-in for the game's Trader: an NPC shopkeeper with wares, greetings, goodbyes and chatter, opening the store when used.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public float m_dialogHeight = 1.5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    [NonSerialized]
    private bool m_didGreet;
    [NonSerialized]
    private float m_nextTalk;
    [NonSerialized]
    private Animator m_animator;

    private void Start()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nextTalk = Time.time + m_randomTalkInterval;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        float distance = Vector3.Distance(player.transform.position, transform.position);
        if (distance < m_standRange)
        {
            Vector3 look = player.transform.position - transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), Time.deltaTime * 200f);
            }
            if (Time.time > m_nextTalk)
            {
                m_nextTalk = Time.time + m_randomTalkInterval;
                RandomTalk();
            }
        }
        if (!m_didGreet && distance < m_greetRange)
        {
            m_didGreet = true;
            Say(m_randomGreets, "Greet");
            m_randomGreetFX.Create(transform.position, Quaternion.identity);
        }
        else if (m_didGreet && distance > m_byeRange)
        {
            m_didGreet = false;
            Say(m_randomGoodbye, "Greet");
            m_randomGoodbyeFX.Create(transform.position, Quaternion.identity);
        }
    }

    private void RandomTalk()
    {
        if (StoreGui.IsVisible())
        {
            return;
        }
        Say(m_randomTalk, "Talk");
        m_randomTalkFX.Create(transform.position, Quaternion.identity);
    }

    private void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0)
        {
            return;
        }
        Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    private void Say(string text, string trigger)
    {
        if (Chat.instance != null)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, "", text, false);
        }
        if (m_animator != null && !string.IsNullOrEmpty(trigger))
        {
            m_animator.SetTrigger(trigger);
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player))
        {
            return false;
        }
        if (StoreGui.instance != null)
        {
            StoreGui.instance.Show(this);
        }
        Say(m_randomStartTrade, "Talk");
        m_randomStartTradeFX.Create(transform.position, Quaternion.identity);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public List<TradeItem> GetAvailableItems()
    {
        return m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
    }

    public void OnBought()
    {
        Say(m_randomBuy, "Buy");
        m_randomBuyFX.Create(transform.position, Quaternion.identity);
    }

    public void OnSold()
    {
        Say(m_randomSell, "Sell");
        m_randomSellFX.Create(transform.position, Quaternion.identity);
    }
}

// Stand-in for the game's MessageHud: shows top-left and centre messages; every message shown is kept in a log.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
        public float m_time;
    }

    private static MessageHud s_instance;

    public readonly List<MsgData> m_messageLog = new List<MsgData>();
    private MsgData m_centerMessage;

    public static MessageHud instance => s_instance;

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

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        MsgData msg = new MsgData
        {
            m_type = type,
            m_text = Localization.instance.Localize(text),
            m_amount = amount,
            m_icon = icon,
            m_time = Time.time
        };
        m_messageLog.Add(msg);
        if (type == MessageType.Center)
        {
            m_centerMessage = msg;
        }
        // Nothing is drawn on screen in this stub; the message only goes to the Unity console and
        // the log, unlike the game, which shows it on the HUD.
        Debug.Log("Message (" + type + "): " + msg.m_text + (amount > 1 ? " x" + amount : ""));
    }
}

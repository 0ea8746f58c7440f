// Stand-in for the game's Chat: the chat input focus and the speech texts that NPCs say over their heads.
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_talker;
        public string m_topic;
        public string m_text;
        public float m_timeout;
    }

    private static Chat s_instance;

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();
    private bool m_focused;

    public static Chat instance => s_instance;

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
        m_npcTexts.RemoveAll(t => t.m_talker == null || Time.time > t.m_timeout);
    }

    /// <summary>
    /// Always false here, because nothing sets m_focused. In the game it is true while the chat
    /// input is open.
    /// </summary>
    public bool HasFocus()
    {
        return m_focused;
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
        m_npcTexts.Add(new NpcText
        {
            m_talker = talker,
            m_topic = Localization.instance.Localize(topic),
            m_text = Localization.instance.Localize(text),
            m_timeout = Time.time + ttl
        });
    }
}

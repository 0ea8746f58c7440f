// Stand-in for the game's Tameable: a creature that becomes tame after being fed for a while, can be petted and told to follow.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    /// <summary>
    /// Taming progress and the fed timer live only in these fields. Each Awake restarts the time
    /// left from m_tamingTime, and neither value reaches other clients, whereas the game keeps the
    /// feeding time and the time left in the creature's ZDO.
    /// </summary>
    private float m_fedTimer = -1f;
    private float m_tameTimeLeft;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_tameTimeLeft = m_tamingTime;
        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }
    }

    private void OnDestroy()
    {
        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem -= OnConsumedItem;
        }
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public bool IsHungry()
    {
        return m_fedTimer < 0f;
    }

    private void OnConsumedItem(ItemDrop item)
    {
        m_fedTimer = m_fedDuration;
        m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        if (m_fedTimer >= 0f)
        {
            m_fedTimer -= dt;
            if (!IsTamed() && (m_monsterAI == null || !m_monsterAI.IsAlerted()))
            {
                m_tameTimeLeft -= dt;
                if (m_tameTimeLeft <= 0f)
                {
                    Tame();
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        if (m_character == null || IsTamed())
        {
            return;
        }
        if (m_monsterAI != null)
        {
            m_monsterAI.MakeTame();
        }
        else
        {
            m_character.SetTamed(true);
        }
        m_tameTimeLeft = 0f;
        m_tamedEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null)
        {
            closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }
        if (m_commandable && !alt)
        {
            Command(user);
            return true;
        }
        m_petEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        return true;
    }

    public void Command(Humanoid user)
    {
        if (m_monsterAI == null || user == null)
        {
            return;
        }
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            user.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamefollow");
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return m_character != null ? m_character.m_name : "";
    }
}

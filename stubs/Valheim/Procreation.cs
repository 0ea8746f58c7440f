// Stand-in for the game's Procreation: tame, fed creatures with a partner nearby get pregnant and give birth to offspring.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
    public EffectList m_loveEffects = new EffectList();
    public EffectList m_birthEffects = new EffectList();

    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;
    private float m_pregnantTimer = -1f;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead() || !m_character.IsTamed() || m_offspring == null)
        {
            return;
        }
        if (m_pregnantTimer >= 0f)
        {
            m_pregnantTimer -= Time.deltaTime;
            if (m_pregnantTimer < 0f)
            {
                GiveBirth();
            }
            return;
        }
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval)
        {
            return;
        }
        m_timer = 0f;
        if (m_tameable != null && m_tameable.IsHungry())
        {
            return;
        }
        string kind = Utils.GetPrefabName(gameObject);
        int total = 0;
        bool partner = false;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != kind)
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= m_totalCheckRange)
            {
                total++;
            }
            if (c != m_character && d <= m_partnerCheckRange)
            {
                partner = true;
            }
        }
        if (!partner || total >= m_maxCreatures)
        {
            return;
        }
        m_loveEffects.Create(transform.position, Quaternion.identity);
        // One successful roll makes the creature pregnant here, and the countdown is kept only in
        // this component; the game first gathers love points up to m_requiredLovePoints and keeps
        // them and the pregnancy in the creature's network data.
        if (Random.value <= m_pregnancyChance)
        {
            m_pregnantTimer = m_pregnancyDuration;
        }
    }

    private void GiveBirth()
    {
        Vector3 pos = transform.position - transform.forward;
        GameObject child = Object.Instantiate(m_offspring, pos, Quaternion.LookRotation(transform.forward));
        Character c = child.GetComponent<Character>();
        if (c != null)
        {
            c.SetTamed(true);
        }
        m_birthEffects.Create(pos, Quaternion.identity);
    }
}

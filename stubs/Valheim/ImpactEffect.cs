// Stand-in for the game's ImpactEffect: when its body hits something hard enough, plays effects and deals damage to both sides.
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public float m_minVelocity = 2f;
    public float m_maxVelocity = 10f;
    public bool m_damageToSelf;
    public bool m_damagePlayers = true;
    public float m_hitDestroyChance;
    public HitData.DamageTypes m_damages;
    public float m_interval = 0.5f;

    private Rigidbody m_body;
    private Vector3 m_lastVelocity;
    private float m_lastHitTime = -1000f;
    private bool m_primed;

    private void Awake()
    {
        m_body = GetComponentInParent<Rigidbody>();
    }

    /// <summary>
    /// The stub finds impacts from the change in the body's velocity between physics steps, then
    /// damages whatever lies within a sphere of radius 1. The game reacts to collision callbacks
    /// instead.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_body == null)
        {
            return;
        }
        Vector3 v = m_body.velocity;
        float change = (m_lastVelocity - v).magnitude;
        Vector3 before = m_lastVelocity;
        m_lastVelocity = v;
        if (!m_primed)
        {
            m_primed = true;
            return;
        }
        if (change < m_minVelocity || Time.time - m_lastHitTime < m_interval)
        {
            return;
        }
        m_lastHitTime = Time.time;
        float strength = Mathf.InverseLerp(m_minVelocity, m_maxVelocity, change);
        Vector3 point = transform.position + before.normalized * 0.5f;
        m_hitEffect.Create(point, Quaternion.identity);
        Vector3 dir = before.sqrMagnitude > 1e-4f ? before.normalized : transform.forward;
        foreach (Collider c in Physics.OverlapSphere(point, 1f))
        {
            IDestructible target = c.GetComponentInParent<IDestructible>();
            if (target == null || c.transform.IsChildOf(transform.root))
            {
                continue;
            }
            if (!m_damagePlayers && target is Player)
            {
                continue;
            }
            target.Damage(MakeHit(point, dir, strength));
        }
        if (m_damageToSelf)
        {
            IDestructible self = GetComponentInParent<IDestructible>();
            if (self != null)
            {
                self.Damage(MakeHit(point, -dir, strength));
            }
        }
        if (m_hitDestroyChance > 0f && Random.value <= m_hitDestroyChance)
        {
            Object.Destroy(transform.root.gameObject);
        }
    }

    private HitData MakeHit(Vector3 point, Vector3 dir, float strength)
    {
        HitData hit = new HitData();
        hit.m_damage = m_damages;
        hit.m_damage.Modify(strength);
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = HitData.HitType.Impact;
        return hit;
    }
}

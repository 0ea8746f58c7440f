// Stand-in for the game's Vagon: a cart a character hitches to and pulls on a spring; its mass grows with its load.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Wagon";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Container m_container;
    public float m_detachDistance = 2f;
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_itemWeightMassFactor = 1f;
    public EffectList m_attachEffect = new EffectList();
    public EffectList m_detachEffect = new EffectList();

    [NonSerialized]
    private GameObject m_attachedObject;
    [NonSerialized]
    private LineRenderer m_lineRenderer;
    [NonSerialized]
    private Rigidbody m_body;
    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private float m_baseMass = 1f;
    [NonSerialized]
    private float m_updateMassTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lineRenderer = GetComponent<LineRenderer>();
        if (m_container == null)
        {
            m_container = GetComponentInChildren<Container>();
        }
        if (m_body != null)
        {
            m_baseMass = m_body.mass;
        }
        if (m_lineRenderer != null)
        {
            m_lineRenderer.enabled = false;
        }
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_body == null)
        {
            return;
        }
        m_updateMassTimer += Time.fixedDeltaTime;
        if (m_updateMassTimer > 1f)
        {
            m_updateMassTimer = 0f;
            UpdateMass();
        }
        if (m_attachedObject == null)
        {
            return;
        }
        Character character = m_attachedObject.GetComponent<Character>();
        if (character != null && character.IsDead())
        {
            Detach();
            return;
        }
        Vector3 hitch = m_attachPoint != null ? m_attachPoint.position : transform.position;
        Vector3 target = m_attachedObject.transform.position + m_attachedObject.transform.rotation * m_attachOffset;
        Vector3 stretch = target - hitch;
        if (stretch.magnitude > m_detachDistance)
        {
            Detach();
            return;
        }
        // The cart is pulled by a spring worked out by hand, whereas the game joins cart and
        // puller with a ConfigurableJoint. Example: a stretch of 0.5 m with the hitch at rest
        // gives 0.5 × 5000 = 2500 N, under the 10000 N break force.
        Vector3 force = stretch * m_spring - m_body.GetPointVelocity(hitch) * m_springDamping;
        if (force.magnitude > m_breakForce)
        {
            Detach();
            return;
        }
        m_body.AddForceAtPosition(force, hitch);
        if (m_lineRenderer != null)
        {
            m_lineRenderer.SetPosition(0, hitch);
            m_lineRenderer.SetPosition(1, target);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMass()
    {
        Inventory inventory = m_container != null ? m_container.GetInventory() : null;
        float load = inventory != null ? inventory.GetTotalWeight() : 0f;
        m_body.mass = m_baseMass + load * m_itemWeightMassFactor;
    }

    private void AttachTo(GameObject go)
    {
        m_attachedObject = go;
        if (m_lineRenderer != null)
        {
            m_lineRenderer.positionCount = 2;
            m_lineRenderer.enabled = true;
        }
        m_attachEffect.Create(transform.position, Quaternion.identity);
    }

    private void Detach()
    {
        if (m_attachedObject == null)
        {
            return;
        }
        m_attachedObject = null;
        if (m_lineRenderer != null)
        {
            m_lineRenderer.enabled = false;
        }
        m_detachEffect.Create(transform.position, Quaternion.identity);
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedObject != null && m_attachedObject == character.gameObject;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.ClaimOwnership();
        if (IsAttached(character))
        {
            Detach();
            return true;
        }
        Vector3 hitch = m_attachPoint != null ? m_attachPoint.position : transform.position;
        Vector3 target = character.transform.position + character.transform.rotation * m_attachOffset;
        if (Vector3.Distance(hitch, target) > m_detachDistance)
        {
            return false;
        }
        AttachTo(character.gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

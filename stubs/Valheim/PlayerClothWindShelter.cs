// Stand-in for the game's PlayerClothWindShelter: tells a worn cloth how much wind reaches its player (none under a roof).
using System;
using UnityEngine;

public class PlayerClothWindShelter : MonoBehaviour
{
    [NonSerialized]
    private Player m_player;
    [NonSerialized]
    private bool m_sheltered;

    public void SetPlayer(Player player)
    {
        m_player = player;
    }

    public Player GetPlayer()
    {
        return m_player;
    }

    private void Update()
    {
        if (m_player == null)
        {
            m_sheltered = false;
            return;
        }
        Vector3 head = m_player.transform.position + Vector3.up * 2f;
        m_sheltered = Physics.Raycast(head, Vector3.up, out RaycastHit hit, 10f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
            && hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null;
    }

    public bool IsSheltered()
    {
        return m_sheltered;
    }

    // The wind strength the cloth should feel: the weather's wind, or none when sheltered.
    public float GetWindFactor()
    {
        return m_sheltered || EnvMan.instance == null ? 0f : EnvMan.instance.GetWindIntensity();
    }
}

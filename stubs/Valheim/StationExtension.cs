// Stand-in for the game's StationExtension: a piece that raises the level of the nearest station of its kind.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private CraftingStation m_attachedStation;

    private void Start()
    {
        if (m_craftingStation == null)
        {
            return;
        }
        m_attachedStation = CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, transform.position, m_maxStationDistance);
        if (m_attachedStation != null)
        {
            m_attachedStation.AddExtension(this);
        }
    }

    private void OnDestroy()
    {
        if (m_attachedStation != null)
        {
            m_attachedStation.RemoveExtension(this);
        }
    }
}

// Stand-in for the game's Location: the root of a placed location, with its radius, no-build area and cleared ground.
using UnityEngine;

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_clearArea = true;
}

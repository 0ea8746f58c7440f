// Stand-in for the game's CraftingStation: a named station whose range lets pieces be built and items crafted nearby.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
}

// Stand-in for UnityEngine's Cloth: the component type, known to the plugin by its name (no cloth is simulated).
namespace UnityEngine
{
    public class Cloth : Component
    {
    }
}

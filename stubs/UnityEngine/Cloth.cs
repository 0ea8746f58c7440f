// Stand-in for UnityEngine's Cloth: the component's settings as plain state (no cloth is simulated).
namespace UnityEngine
{
    public class Cloth : Component
    {
        public bool enabled = true;
        public bool useGravity = true;
        public float damping;
        public float stretchingStiffness = 1f;
        public float bendingStiffness;
        public float worldVelocityScale = 0.5f;
        public float worldAccelerationScale = 1f;
        public CapsuleCollider[] capsuleColliders = new CapsuleCollider[0];
    }
}

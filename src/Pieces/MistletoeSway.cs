using UnityEngine;

namespace Yuletide.Pieces
{
    // The mistletoe bunch hangs from a knuckle and sways gently.
    //
    // It is a damped pendulum driven by the wind, by characters moving under
    // it, and by knocks whenever the piece takes damage.
    //
    // Client-local: no ZDO traffic, other players see their own copy sway.
    // Stays still on an unplaced copy.
    internal class MistletoeSway : MonoBehaviour
    {
        /// <summary>
        /// The damping ratio is Damping / Omega ≈ 0.21 at the default Omega. The swing is
        /// underdamped, and its amplitude falls to about a third (e^-1.1) each second.
        /// </summary>
        private const float Damping = 1.1f;
        private const float WindDrive = 5f;
        private float _seed;
        private Transform _pivot;
        private Vector2 _angle;   // radians, (pitch, roll) about the knuckle
        private Vector2 _vel;
        private Piece _piece;
        private float _gust;

        public float Omega = 5.2f;    // rad/s — ~1.2 s period
        public float MaxAngle = 55f;
        public float Drive = 1f;      // how strongly pushes move the bunch

        private void Awake()
        {
            _pivot = transform.Find("yule_mistletoe_pivot");
            _piece = GetComponent<Piece>();
            // Whatever hits the piece shivers the bunch too.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDamaged += Knock;
            // Random phases, so no two bunches move in step.
            _gust = Random.value * 10f;
            _seed = Random.value * 6.28f;
        }

        private void Knock()
        {
            // The knock has a random horizontal direction and magnitude 6 × Drive. If both draws
            // are near zero, normalized returns zero and the knock does nothing.
            Push(new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized * (6f * Drive));
        }

        // A world-space push becomes a tipping force about the knuckle: push in -z
        // pitches the bottom end away (a positive rotation about x).
        private void Push(Vector3 world)
        {
            Vector3 local = transform.InverseTransformDirection(world);
            // The push is added straight to velocity as an instant impulse, not scaled by dt.
            _vel.x += -local.z;
            _vel.y += local.x;
        }

        private void Update()
        {
            if (_pivot == null) return;
            if (_piece != null && !_piece.IsPlacedByPlayer()) return;
            Camera cam = Utils.GetMainCamera();
            if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > 50f * 50f) return;

            // The step is capped at 0.05 s so that a frame hitch cannot make the step overshoot.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector3 pushWorld = Vector3.zero;

            // Wind: intensity (set from weather) gated by a slowly meandering
            // envelope so it gusts rather than holding steady.
            if (EnvMan.instance != null)
            {
                _gust += dt * 0.6f;
                // The envelope ranges from 0.35 to 1 and the flutter from 0.2 to 1. Sampling the
                // noise at the bunch's x position gives neighbouring bunches different gusts.
                float env = 0.35f + 0.65f * Mathf.PerlinNoise(_gust, transform.position.x * 0.1f);
                float flutter = 0.6f + 0.4f * Mathf.Sin(Time.time * 1.7f + _seed);
                pushWorld += EnvMan.instance.GetWindDir()
                    * (EnvMan.instance.GetWindIntensity() * env * flutter * WindDrive);
            }

            // Characters moving under the bunch.
            Vector3 knuckle = _pivot.position + Vector3.down * 0.35f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 rel = c.transform.position - knuckle;
                float dist = new Vector2(rel.x, rel.z).magnitude;
                // A character counts only if it is within 1.3 m horizontally and between 2.4 below
                // and 0.6 above the knuckle.
                if (dist > 1.3f || rel.y > 0.6f || rel.y < -2.4f) continue;
                Vector3 v = c.GetVelocity();
                v.y = 0f; // only what moves the bunch sideways
                // Falloff is linear: weight 3 right under the knuckle, 1.5 at 0.65 m, and zero at
                // the edge.
                pushWorld += v * (1f - dist / 1.3f) * 3f;
            }

            Vector3 push = transform.InverseTransformDirection(pushWorld * Drive);

            // Angle about each axis; a push along local x tips about z, etc.
            Vector2 accel = new Vector2(-push.z, push.x)
                - Omega * Omega * _angle
                - 2f * Damping * _vel;
            // The accel line uses the same axis mapping as Push, so wind and knocks tip the bunch
            // the same way. Velocity is updated first, then angle from the new velocity
            // (semi-implicit Euler).
            _vel += accel * dt;
            _angle += _vel * dt;

            // Hard stop so a hard knock cannot snap the bunch around.
            float limit = MaxAngle * Mathf.Deg2Rad;
            // At the default 55° the limit is about 0.96 rad. On hitting it, the bunch bounces
            // back with 30% of its speed.
            if (Mathf.Abs(_angle.x) > limit) { _angle.x = Mathf.Sign(_angle.x) * limit; _vel.x *= -0.3f; }
            if (Mathf.Abs(_angle.y) > limit) { _angle.y = Mathf.Sign(_angle.y) * limit; _vel.y *= -0.3f; }

            _pivot.localRotation = Quaternion.Euler(_angle.x * Mathf.Rad2Deg, 0f, _angle.y * Mathf.Rad2Deg);
        }
    }
}

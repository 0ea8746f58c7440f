// Stand-in for UnityEngine's Rigidbody: integrates its velocity on each fixed step, with gravity, drag and the ground to rest on.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private const float SleepThreshold = 0.005f;

        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public float maxAngularVelocity = 7f;

        [SerializeField] private bool m_isKinematic;
        [SerializeField] private Vector3 m_centerOfMass;
        [NonSerialized] private Vector3 m_velocity;
        [NonSerialized] private Vector3 m_angularVelocity;

        // Forces gathered until the next step: accelerations, and changes of velocity.
        [NonSerialized] private Vector3 _acceleration, _velocityChange, _angularAcceleration, _angularChange;
        [NonSerialized] private bool _hasMove, _hasTurn;
        [NonSerialized] private Vector3 _movePosition;
        [NonSerialized] private Quaternion _moveRotation;
        [NonSerialized] private bool _sleeping;
        [NonSerialized] private int _stillSteps;

        public Rigidbody()
        {
            Physics.Bodies.Add(this);
        }

        public bool isKinematic
        {
            get { return m_isKinematic; }
            set { m_isKinematic = value; WakeUp(); }
        }

        public Vector3 velocity
        {
            get { return m_velocity; }
            set { m_velocity = value; WakeUp(); }
        }

        public Vector3 linearVelocity
        {
            get { return velocity; }
            set { velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_angularVelocity; }
            set { m_angularVelocity = value; WakeUp(); }
        }

        public Vector3 position
        {
            get { return transform.position; }
            // Unlike Unity, this moves the transform at once, where Unity updates the transform
            // only after the next physics step.
            set { transform.position = value; Physics.SyncTransforms(); WakeUp(); }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            // As with position, the transform turns at once here rather than after the next
            // physics step as in Unity.
            set { transform.rotation = value; Physics.SyncTransforms(); WakeUp(); }
        }

        public Vector3 centerOfMass
        {
            get { return m_centerOfMass; }
            set { m_centerOfMass = value; }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(m_centerOfMass);

        public void MovePosition(Vector3 position)
        {
            _movePosition = position;
            _hasMove = true;
            WakeUp();
        }

        public void MoveRotation(Quaternion rot)
        {
            _moveRotation = rot;
            _hasTurn = true;
            WakeUp();
        }

        public void WakeUp()
        {
            _sleeping = false;
            _stillSteps = 0;
        }

        public void Sleep()
        {
            _sleeping = true;
            m_velocity = Vector3.zero;
            m_angularVelocity = Vector3.zero;
        }

        public bool IsSleeping() => _sleeping;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_isKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force: _acceleration += force / Mass(); break;
                case ForceMode.Acceleration: _acceleration += force; break;
                case ForceMode.Impulse: _velocityChange += force / Mass(); break;
                case ForceMode.VelocityChange: _velocityChange += force; break;
            }
            WakeUp();
        }

        // The body turns as a unit sphere of its mass: torque over mass gives the angular acceleration.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_isKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force: _angularAcceleration += torque / Mass(); break;
                case ForceMode.Acceleration: _angularAcceleration += torque; break;
                case ForceMode.Impulse: _angularChange += torque / Mass(); break;
                case ForceMode.VelocityChange: _angularChange += torque; break;
            }
            WakeUp();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_velocity + Vector3.Cross(m_angularVelocity, worldPoint - worldCenterOfMass);
        }

        private float Mass() => Mathf.Max(mass, 1e-7f);

        // One fixed step: pending moves, forces, gravity, drag, motion, then the ground.
        internal void Step(float dt)
        {
            if (_hasMove)
            {
                transform.position = _movePosition;
                _hasMove = false;
            }
            if (_hasTurn)
            {
                transform.rotation = _moveRotation;
                _hasTurn = false;
            }
            if (m_isKinematic || _sleeping)
            {
                ClearForces();
                return;
            }
            Vector3 acc = _acceleration + (useGravity ? Physics.gravity : Vector3.zero);
            m_velocity += acc * dt + _velocityChange;
            m_angularVelocity += _angularAcceleration * dt + _angularChange;
            ClearForces();
            m_velocity *= 1f / (1f + drag * dt);
            m_angularVelocity *= 1f / (1f + angularDrag * dt);
            if (m_angularVelocity.magnitude > maxAngularVelocity)
            {
                m_angularVelocity = m_angularVelocity.normalized * maxAngularVelocity;
            }
            transform.position += m_velocity * dt;
            float turn = m_angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (turn > 0f)
            {
                transform.rotation = Quaternion.AngleAxis(turn, m_angularVelocity.normalized) * transform.rotation;
            }
            Rest(dt);
            if (m_velocity.sqrMagnitude * 0.5f + m_angularVelocity.sqrMagnitude * 0.5f < SleepThreshold)
            {
                if (++_stillSteps >= 10)
                {
                    Sleep();
                }
            }
            else
            {
                _stillSteps = 0;
            }
        }

        private void ClearForces()
        {
            _acceleration = _velocityChange = _angularAcceleration = _angularChange = Vector3.zero;
        }

        // Keeps the lowest solid collider (or the body's origin) on the ground, with its friction.
        private void Rest(float dt)
        {
            Vector3 pos = transform.position;
            float bottom = pos.y;
            float friction = 0.6f;
            bool any = false;
            if (detectCollisions)
            {
                foreach (Collider c in GetComponentsInChildren<Collider>())
                {
                    if (c.isTrigger || !c.enabled || c.attachedRigidbody != this)
                    {
                        continue;
                    }
                    Bounds b = c.WorldBounds(c.transform.localToWorldMatrix);
                    if (!any || b.min.y < bottom)
                    {
                        bottom = b.min.y;
                        friction = c.Friction();
                    }
                    any = true;
                }
            }
            float ground = Physics.Ground(pos);
            if (bottom > ground)
            {
                return;
            }
            transform.position = pos + Vector3.up * (ground - bottom);
            if (m_velocity.y < 0f)
            {
                m_velocity.y = 0f;
            }
            Vector3 flat = new Vector3(m_velocity.x, 0f, m_velocity.z);
            float slow = friction * Mathf.Abs(Physics.gravity.y) * dt;
            m_velocity -= flat.magnitude <= slow ? flat : flat.normalized * slow;
        }
    }
}

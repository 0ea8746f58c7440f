// Stand-in for UnityEngine's colliders and physics material: shapes whose world bounds the Physics queries test.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Multiply = 1,
        Minimum = 2,
        Maximum = 3
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
        public PhysicsMaterialCombine frictionCombine = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine = PhysicsMaterialCombine.Average;

        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }
    }

    public class Collider : Component
    {
        /// <summary>
        /// A plain field here, whereas Unity's Collider.enabled is a property; setting it runs no
        /// code, so its only effect here is that bounds reports an empty box while it is false.
        /// </summary>
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        // The transform the physics world last took for this collider (see Physics.SyncTransforms).
        [NonSerialized] private Matrix4x4 _pose;
        [NonSerialized] private int _poseGeneration = int.MinValue;

        public Collider()
        {
            Physics.Colliders.Add(this);
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World bounds as the physics world sees it; empty when the collider is off.
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                if (_poseGeneration != Physics.SyncGeneration)
                {
                    _pose = transform.localToWorldMatrix;
                    _poseGeneration = Physics.SyncGeneration;
                }
                return WorldBounds(_pose);
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Bounds WorldBounds(Matrix4x4 m) => Transformed(LocalBounds(), m);

        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                result.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return result;
        }

        // Friction this collider's material gives against the ground's default material.
        internal float Friction()
        {
            if (sharedMaterial == null)
            {
                return 0.6f;
            }
            float f = sharedMaterial.dynamicFriction, g = 0.6f;
            switch (sharedMaterial.frictionCombine)
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(f, g);
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(f, g);
                case PhysicsMaterialCombine.Multiply: return f * g;
                default: return (f + g) * 0.5f;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Vector3 s = m.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return new Bounds(m.MultiplyPoint3x4(center), Vector3.one * r * 2f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 s = Vector3.one * radius * 2f;
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }

        // Two end spheres along the axis, each as wide as the widest scale across it.
        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            Vector3 s = m.lossyScale;
            float across = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != direction) across = Mathf.Max(across, Mathf.Abs(s[i]));
            }
            float r = radius * across;
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s[direction]) - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = m.MultiplyPoint3x4(center);
            Vector3 worldAxis = m.MultiplyVector(axis).normalized * half;
            Bounds b = new Bounds(c + worldAxis, Vector3.one * r * 2f);
            b.Encapsulate(new Bounds(c - worldAxis, Vector3.one * r * 2f));
            return b;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}

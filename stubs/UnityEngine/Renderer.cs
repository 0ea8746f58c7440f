// Stand-in for UnityEngine's Renderer family: Renderer (materials, property block, world bounds), MeshRenderer, MeshFilter, SkinnedMeshRenderer (bones, bind poses), LineRenderer and LODGroup.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1
    }

    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];
        private MaterialPropertyBlock _propertyBlock;

        /// <summary>
        /// Only stored, since this stub draws nothing; in Unity, a disabled renderer is not drawn.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                Material[] mats = _sharedMaterials.Length > 0 ? (Material[])_sharedMaterials.Clone() : new Material[1];
                mats[0] = value;
                _sharedMaterials = mats;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The first read gives this renderer its own copies of its materials, as Unity does.
        public Material material
        {
            get
            {
                MakeInstances();
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Bounds bounds => WorldBounds();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_propertyBlock);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _propertyBlock = null;
                return;
            }
            _propertyBlock = new MaterialPropertyBlock();
            _propertyBlock.CopyFrom(properties);
        }

        // Axis-aligned world bounds; a renderer with nothing to draw is a point at its position.
        protected virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return world;
        }

        private void MakeInstances()
        {
            Material[] mats = (Material[])_sharedMaterials.Clone();
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && mats[i].InstanceOwner != this)
                {
                    mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)", InstanceOwner = this };
                }
            }
            _sharedMaterials = mats;
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                return base.WorldBounds();
            }
            return ToWorld(filter.sharedMesh.bounds, transform.localToWorldMatrix);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        private Bounds _localBounds;
        private bool _hasLocalBounds;

        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone { get; set; }

        public bool updateWhenOffscreen { get; set; }

        // Relative to the root bone (or this transform without one); the mesh's own bounds until set.
        public Bounds localBounds
        {
            get => _hasLocalBounds || sharedMesh == null ? _localBounds : sharedMesh.bounds;
            set
            {
                _localBounds = value;
                _hasLocalBounds = true;
            }
        }

        protected override Bounds WorldBounds()
        {
            Transform space = rootBone != null ? rootBone : transform;
            return ToWorld(localBounds, space.localToWorldMatrix);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        private AnimationCurve _widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        private Gradient _colorGradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;

        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var p = new Vector3[System.Math.Max(0, value)];
                System.Array.Copy(_positions, p, System.Math.Min(p.Length, _positions.Length));
                _positions = p;
            }
        }

        protected internal override void OnCloned(Object source)
        {
            _positions = (Vector3[])((LineRenderer)source)._positions.Clone();
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index " + index + " is out of bounds (positionCount " + _positions.Length + ").");
                return;
            }
            _positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, _positions, System.Math.Min(positions.Length, _positions.Length));
        }

        public AnimationCurve widthCurve
        {
            get => _widthCurve;
            set => _widthCurve = value ?? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        }

        public float startWidth
        {
            get => _widthCurve.Evaluate(0f) * widthMultiplier;
            set => SetWidths(value, endWidth);
        }

        public float endWidth
        {
            get => _widthCurve.Evaluate(1f) * widthMultiplier;
            set => SetWidths(startWidth, value);
        }

        public Gradient colorGradient
        {
            get => _colorGradient;
            set => _colorGradient = value ?? new Gradient();
        }

        public Color startColor
        {
            get => _colorGradient.Evaluate(0f);
            set => SetColors(value, endColor);
        }

        public Color endColor
        {
            get => _colorGradient.Evaluate(1f);
            set => SetColors(startColor, value);
        }

        private void SetWidths(float start, float end)
        {
            if (widthMultiplier == 0f)
            {
                widthMultiplier = 1f;
            }
            _widthCurve = new AnimationCurve(new Keyframe(0f, start / widthMultiplier), new Keyframe(1f, end / widthMultiplier));
        }

        private void SetColors(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            _colorGradient = g;
        }

        protected override Bounds WorldBounds()
        {
            if (_positions.Length == 0)
            {
                return base.WorldBounds();
            }
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(_positions[0]), Vector3.zero);
            foreach (Vector3 p in _positions)
            {
                b.Encapsulate(m.MultiplyPoint3x4(p));
            }
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }
    }

    // Nothing is drawn at a distance here, so a level-of-detail group only keeps its switch.
    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
}

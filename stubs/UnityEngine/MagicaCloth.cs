// Stand-in for the MagicaCloth2 cloth library: the component with its settings, a build that checks them and takes over the renderers' meshes, and colliders; no cloth is solved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    [Serializable]
    public struct VertexAttribute : IEquatable<VertexAttribute>
    {
        public const byte Flag_Fixed = 0x01;
        public const byte Flag_Move = 0x02;

        public byte Value;

        public VertexAttribute(byte value)
        {
            Value = value;
        }

        public static readonly VertexAttribute Invalid = new VertexAttribute(0);
        public static readonly VertexAttribute Fixed = new VertexAttribute(Flag_Fixed);
        public static readonly VertexAttribute Move = new VertexAttribute(Flag_Move);

        public bool IsInvalid() => (Value & (Flag_Fixed | Flag_Move)) == 0;
        public bool IsMove() => (Value & Flag_Move) != 0;

        public bool Equals(VertexAttribute other) => Value == other.Value;
        public override bool Equals(object obj) => obj is VertexAttribute a && Equals(a);
        public override int GetHashCode() => Value;
        public static bool operator ==(VertexAttribute a, VertexAttribute b) => a.Value == b.Value;
        public static bool operator !=(VertexAttribute a, VertexAttribute b) => a.Value != b.Value;
    }

    public struct ResultCode
    {
        public enum Code
        {
            None,
            Process,
            Success,
            SerializeData_Null,
            SerializeData_InvalidSourceRenderer,
            SerializeData_InvalidRootBones,
            SerializeData_InvalidPaintMaps,
            RenderMesh_NotReadable,
            Selection_InvalidData,
            Selection_NoMovingPoint
        }

        public Code Result;

        public void SetResult(Code code) => Result = code;
        public bool IsSuccess() => Result == Code.Success;
        public bool IsFaild() => Result != Code.None && Result != Code.Process && Result != Code.Success;
        public string GetResultString() => Result.ToString();
    }

    [Serializable]
    public class CurveSerializeData
    {
        public float value;
        public bool useCurve;
        public AnimationCurve curve = AnimationCurve.Linear(0f, 1f, 1f, 1f);

        public CurveSerializeData()
        {
        }

        public CurveSerializeData(float value)
        {
            this.value = value;
        }
    }

    [Serializable]
    public class ReductionSettings
    {
        public float simpleDistance = 0.05f;
        public float shapeDistance = 0.03f;
    }

    [Serializable]
    public class NormalAlignmentSettings
    {
        public Transform adjustmentTransform;
    }

    [Serializable]
    public class CullingSettings
    {
        public List<Renderer> cameraCullingRenderers = new List<Renderer>();
        public GameObject distanceCullingReferenceObject;
    }

    [Serializable]
    public class CustomSkinningSettings
    {
        public bool enable;
        public List<Transform> skinningBones = new List<Transform>();
    }

    public class DistanceConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public CurveSerializeData stiffness = new CurveSerializeData(1f);
        }
    }

    public class TriangleBendingConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public float stiffness = 1f;
        }
    }

    public class AngleConstraint
    {
        [Serializable]
        public class RestorationSerializeData
        {
            public bool useAngleRestoration = true;
            public CurveSerializeData stiffness = new CurveSerializeData(0.2f);
            public float velocityAttenuation = 0.8f;
        }
    }

    public class TetherConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public float distanceCompression = 0.4f;
        }
    }

    public class ColliderCollisionConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public float friction = 0.05f;
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
            public List<Transform> collisionBones = new List<Transform>();
        }
    }

    public class MotionConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public bool useMaxDistance;
            public CurveSerializeData maxDistance = new CurveSerializeData(0.3f);
            public float stiffness = 1f;
        }
    }

    public class SelfCollisionConstraint
    {
        public enum SelfCollisionMode
        {
            None = 0
        }

        [Serializable]
        public class SerializeData
        {
            public SelfCollisionMode selfMode = SelfCollisionMode.None;
            public SelfCollisionMode syncMode = SelfCollisionMode.None;
            public MagicaCloth syncPartner;
        }
    }

    public class InertiaConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public Transform anchor;
        }
    }

    // Every setting of one cloth.
    [Serializable]
    public class ClothSerializeData
    {
        public enum PaintMode
        {
            /// <summary>
            /// Only Manual is defined in this stub, while MagicaCloth2 also has paint modes that
            /// read the selection from paint textures; for those, Build only checks the paint map
            /// count and looks for nulls.
            /// </summary>
            Manual = 0
        }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture2D> paintMaps = new List<Texture2D>();
        public List<Transform> rootBones = new List<Transform>();
        public ReductionSettings reductionSetting = new ReductionSettings();
        public float gravity = 5f;
        public CurveSerializeData radius = new CurveSerializeData(0.02f);
        public DistanceConstraint.SerializeData distanceConstraint = new DistanceConstraint.SerializeData();
        public TriangleBendingConstraint.SerializeData triangleBendingConstraint = new TriangleBendingConstraint.SerializeData();
        public AngleConstraint.RestorationSerializeData angleRestorationConstraint = new AngleConstraint.RestorationSerializeData();
        public TetherConstraint.SerializeData tetherConstraint = new TetherConstraint.SerializeData();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();
        public MotionConstraint.SerializeData motionConstraint = new MotionConstraint.SerializeData();
        public NormalAlignmentSettings normalAlignmentSetting = new NormalAlignmentSettings();
        public CullingSettings cullingSettings = new CullingSettings();
        public CustomSkinningSettings customSkinningSetting = new CustomSkinningSettings();
        public SelfCollisionConstraint.SerializeData selfCollisionConstraint = new SelfCollisionConstraint.SerializeData();
        public InertiaConstraint.SerializeData inertiaConstraint = new InertiaConstraint.SerializeData();

        // Takes every setting of another cloth; a deep copy gets its own lists and setting objects.
        public void Import(ClothSerializeData sdata, bool deepCopy = false)
        {
            if (sdata == null)
            {
                throw new ArgumentNullException(nameof(sdata));
            }
            foreach (FieldInfo f in Fields(typeof(ClothSerializeData)))
            {
                object v = f.GetValue(sdata);
                f.SetValue(this, deepCopy ? Clone(v) : v);
            }
        }

        // The settings without their references to objects, as JSON.
        public string ExportJson()
        {
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream))
                {
                    Write(w, this);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        // Takes the settings of ExportJson; references to objects stay as they are.
        public bool ImportJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    Read(doc.RootElement, this);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IEnumerable<FieldInfo> Fields(Type t) => t.GetFields(BindingFlags.Public | BindingFlags.Instance);

        private static bool IsSetting(Type t) => t.IsClass && t.Namespace == typeof(ClothSerializeData).Namespace && t.IsSerializable;

        private static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(AnimationCurve) || IsSetting(t);

        private static object Clone(object v)
        {
            switch (v)
            {
                case null: return null;
                case UnityEngine.Object _: return v;
                case AnimationCurve c: return new AnimationCurve(c.keys);
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(Clone(item));
                    return copy;
            }
            if (!IsSetting(v.GetType()))
            {
                return v;
            }
            object o = Activator.CreateInstance(v.GetType());
            foreach (FieldInfo f in Fields(v.GetType()))
            {
                f.SetValue(o, Clone(f.GetValue(v)));
            }
            return o;
        }

        private static void Write(Utf8JsonWriter w, object o)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                if (!IsPlain(f.FieldType)) continue;
                object v = f.GetValue(o);
                w.WritePropertyName(f.Name);
                switch (v)
                {
                    case null: w.WriteNullValue(); break;
                    case bool b: w.WriteBooleanValue(b); break;
                    case float x: w.WriteNumberValue(x); break;
                    case int i: w.WriteNumberValue(i); break;
                    case string s: w.WriteStringValue(s); break;
                    case Enum e: w.WriteNumberValue(Convert.ToInt32(e)); break;
                    case AnimationCurve c:
                        w.WriteStartArray();
                        foreach (Keyframe k in c.keys)
                        {
                            w.WriteStartArray();
                            w.WriteNumberValue(k.time); w.WriteNumberValue(k.value); w.WriteNumberValue(k.inTangent); w.WriteNumberValue(k.outTangent);
                            w.WriteEndArray();
                        }
                        w.WriteEndArray();
                        break;
                    default: Write(w, v); break;
                }
            }
            w.WriteEndObject();
        }

        private static void Read(JsonElement e, object o)
        {
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                if (!IsPlain(f.FieldType) || !e.TryGetProperty(f.Name, out JsonElement p)) continue;
                Type t = f.FieldType;
                if (p.ValueKind == JsonValueKind.Null) { if (!t.IsValueType) f.SetValue(o, null); }
                else if (t == typeof(bool)) f.SetValue(o, p.GetBoolean());
                else if (t == typeof(float)) f.SetValue(o, p.GetSingle());
                else if (t == typeof(int)) f.SetValue(o, p.GetInt32());
                else if (t == typeof(string)) f.SetValue(o, p.GetString());
                else if (t.IsEnum) f.SetValue(o, Enum.ToObject(t, p.GetInt32()));
                else if (t == typeof(AnimationCurve))
                {
                    var keys = new List<Keyframe>();
                    foreach (JsonElement k in p.EnumerateArray())
                    {
                        keys.Add(new Keyframe(k[0].GetSingle(), k[1].GetSingle(), k[2].GetSingle(), k[3].GetSingle()));
                    }
                    f.SetValue(o, new AnimationCurve(keys.ToArray()));
                }
                else if (IsSetting(t))
                {
                    object inner = f.GetValue(o) ?? Activator.CreateInstance(t);
                    Read(p, inner);
                    f.SetValue(o, inner);
                }
            }
        }
    }

    // The vertices picked for the cloth: positions in the renderer's space and what each one does.
    [Serializable]
    public class SelectionData
    {
        public float3[] positions;
        public VertexAttribute[] attributes;
        public float maxConnectionDistance;
        public bool userEdit;

        public bool IsValid() => positions != null && attributes != null && positions.Length > 0 && positions.Length == attributes.Length;
    }

    [Serializable]
    public class PreBuildSerializeData
    {
    }

    // What the cloth was set up from when it was initialised.
    [Serializable]
    public class ClothInitSerializeData
    {
        public ClothProcess.ClothType clothType;
        public int rendererCount;
        public int vertexCount;
    }

    [Serializable]
    public class ClothSerializeData2
    {
        public SelectionData selectionData = new SelectionData();
        public PreBuildSerializeData preBuildData = new PreBuildSerializeData();
        public ClothInitSerializeData initData = new ClothInitSerializeData();
    }

    // What the cloth knows of one source renderer.
    public class RenderSetupData
    {
        public string name;
        public Renderer renderer;
        public int vertexCount;

        public RenderSetupData(Renderer renderer, Mesh mesh)
        {
            this.renderer = renderer;
            name = renderer != null ? renderer.name : "";
            vertexCount = mesh != null ? mesh.vertexCount : 0;
        }
    }

    // One renderer the cloth draws into: its own copy of the mesh stands in the renderer's place while the cloth runs.
    public class RenderData : IDisposable
    {
        private RenderSetupData setupData;
        private Mesh _originalMesh;
        private Mesh _customMesh;

        private Mesh originalMesh => _originalMesh;

        private Mesh customMesh => _customMesh;

        internal RenderData(RenderSetupData setup, Mesh original)
        {
            setupData = setup;
            _originalMesh = original;
            _customMesh = UnityEngine.Object.Instantiate(original);
            _customMesh.name = original.name;
            SetMesh(setup.renderer, _customMesh);
        }

        internal static Mesh GetMesh(Renderer r)
        {
            if (r is SkinnedMeshRenderer smr) return smr.sharedMesh;
            MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
            return mf != null ? mf.sharedMesh : null;
        }

        private static void SetMesh(Renderer r, Mesh m)
        {
            if (r is SkinnedMeshRenderer smr)
            {
                smr.sharedMesh = m;
                return;
            }
            MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
            if (mf != null) mf.sharedMesh = m;
        }

        // Writes the cloth's vertices (with no solve, those of the original mesh) into the renderer's copy.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteMesh()
        {
            if (_customMesh == null || _originalMesh == null)
            {
                return;
            }
            _customMesh.vertices = _originalMesh.vertices;
            _customMesh.normals = _originalMesh.normals;
        }

        internal void Write() => WriteMesh();

        public void Dispose()
        {
            if (setupData?.renderer != null && _originalMesh != null && GetMesh(setupData.renderer) == _customMesh)
            {
                SetMesh(setupData.renderer, _originalMesh);
            }
            if (_customMesh != null)
            {
                UnityEngine.Object.Destroy(_customMesh);
            }
            _customMesh = null;
        }
    }

    // Builds a cloth from its settings and keeps what the build made.
    public class ClothProcess : IDisposable
    {
        public enum ClothType
        {
            /// <summary>
            /// Only MeshCloth is defined in this stub, while MagicaCloth2 also has bone-based cloth
            /// types; for those, Build only checks for a non-null root bone.
            /// </summary>
            MeshCloth = 0
        }

        private readonly MagicaCloth cloth;
        private readonly List<RenderData> renderDataList = new List<RenderData>();

        public ResultCode Result;

        public bool IsInitialized { get; private set; }

        public ClothProcess(MagicaCloth cloth)
        {
            this.cloth = cloth;
        }

        public bool IsValid() => Result.IsSuccess() && (cloth.SerializeData.clothType != ClothType.MeshCloth || renderDataList.Count > 0);

        // Records what the cloth is set up from.
        public void Init()
        {
            ClothSerializeData sdata = cloth.SerializeData;
            ClothInitSerializeData init = cloth.GetSerializeData2().initData ?? (cloth.GetSerializeData2().initData = new ClothInitSerializeData());
            init.clothType = sdata.clothType;
            init.rendererCount = 0;
            init.vertexCount = 0;
            foreach (Renderer r in sdata.sourceRenderers)
            {
                Mesh m = r != null ? RenderData.GetMesh(r) : null;
                if (m == null) continue;
                init.rendererCount++;
                init.vertexCount += m.vertexCount;
            }
            IsInitialized = true;
        }

        // Checks the settings; on success the source renderers take the cloth's own meshes.
        public ResultCode.Code Build()
        {
            ClothSerializeData sdata = cloth.SerializeData;
            ClothSerializeData2 sdata2 = cloth.GetSerializeData2();
            if (sdata == null)
            {
                return ResultCode.Code.SerializeData_Null;
            }
            if (sdata.clothType != ClothType.MeshCloth)
            {
                return sdata.rootBones.Exists(b => b != null) ? ResultCode.Code.Success : ResultCode.Code.SerializeData_InvalidRootBones;
            }
            var meshes = new List<(Renderer, Mesh)>();
            foreach (Renderer r in sdata.sourceRenderers)
            {
                Mesh m = r != null ? RenderData.GetMesh(r) : null;
                if (m == null) return ResultCode.Code.SerializeData_InvalidSourceRenderer;
                if (!m.isReadable) return ResultCode.Code.RenderMesh_NotReadable;
                meshes.Add((r, m));
            }
            if (meshes.Count == 0)
            {
                return ResultCode.Code.SerializeData_InvalidSourceRenderer;
            }
            if (sdata.paintMode == ClothSerializeData.PaintMode.Manual)
            {
                SelectionData sel = sdata2?.selectionData;
                if (sel == null || !sel.IsValid()) return ResultCode.Code.Selection_InvalidData;
                if (!Array.Exists(sel.attributes, a => a.IsMove())) return ResultCode.Code.Selection_NoMovingPoint;
            }
            else if (sdata.paintMaps.Count != meshes.Count || sdata.paintMaps.Exists(t => t == null))
            {
                return ResultCode.Code.SerializeData_InvalidPaintMaps;
            }
            foreach (var (r, m) in meshes)
            {
                renderDataList.Add(new RenderData(new RenderSetupData(r, m), m));
            }
            return ResultCode.Code.Success;
        }

        internal void WriteMeshes()
        {
            foreach (RenderData rd in renderDataList)
            {
                rd.Write();
            }
        }

        public void Dispose()
        {
            foreach (RenderData rd in renderDataList)
            {
                rd.Dispose();
            }
            renderDataList.Clear();
        }
    }

    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField] private ClothSerializeData serializeData = new ClothSerializeData();
        [SerializeField] private ClothSerializeData2 serializeData2 = new ClothSerializeData2();

        [NonSerialized] private ClothProcess process;
        [NonSerialized] private bool autoBuild = true;
        [NonSerialized] private bool buildStarted;
        [NonSerialized] private bool completionDue;

        // Called once a build has finished, with whether it worked.
        [NonSerialized] public Action<MagicaCloth, bool> OnBuildComplete;

        public ClothSerializeData SerializeData => serializeData;

        public ClothSerializeData2 GetSerializeData2() => serializeData2;

        public ClothProcess Process => process ?? (process = new ClothProcess(this));

        public void Initialize()
        {
            if (!Process.IsInitialized)
            {
                Process.Init();
            }
        }

        public void DisableAutoBuild()
        {
            autoBuild = false;
        }

        // Starts the build; its end is reported through OnBuildComplete on the next frame.
        public bool BuildAndRun()
        {
            if (buildStarted)
            {
                return false;
            }
            Initialize();
            buildStarted = true;
            Process.Result.SetResult(ResultCode.Code.Process);
            // The whole build runs synchronously inside this call, while MagicaCloth2 builds in
            // background tasks; here only the OnBuildComplete report waits for the next Update.
            Process.Result.SetResult(Process.Build());
            completionDue = true;
            return true;
        }

        public bool IsValid() => process != null && buildStarted && process.IsValid();

        private void Start()
        {
            if (autoBuild && !buildStarted)
            {
                BuildAndRun();
            }
        }

        private void Update()
        {
            if (!completionDue)
            {
                return;
            }
            completionDue = false;
            OnBuildComplete?.Invoke(this, Process.Result.IsSuccess());
        }

        private void LateUpdate()
        {
            if (IsValid())
            {
                process.WriteMeshes();
            }
        }

        private void OnDestroy()
        {
            process?.Dispose();
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
        [SerializeField] protected Vector3 size;

        // The shape the running cloths use, taken by UpdateParameters.
        [NonSerialized] internal Vector3 usedCenter;
        [NonSerialized] internal Vector3 usedSize;

        public virtual void UpdateParameters()
        {
            usedCenter = center;
            usedSize = size;
        }

        private void Start()
        {
            UpdateParameters();
        }
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction
        {
            X = 0,
            Y = 1
        }

        public Direction direction = Direction.X;
        public bool radiusSeparation;
        public bool alignedOnCenter = true;

        [NonSerialized] internal Direction usedDirection;

        // Start radius, end radius and length.
        public void SetSize(float startRadius, float endRadius, float length)
        {
            size = new Vector3(startRadius, endRadius, length);
        }

        public override void UpdateParameters()
        {
            base.UpdateParameters();
            usedDirection = direction;
        }
    }
}

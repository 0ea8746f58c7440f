// Stand-in for UnityEngine's Mesh (vertex channels, sub-meshes over one index buffer, bind poses, bounds, raw buffers), BoneWeight, MeshTopology and GraphicsBuffer.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only Triangles is defined in this stub, unlike Unity, whose MeshTopology also has Quads,
    /// Lines, LineStrip and Points, so no sub-mesh here can hold another topology.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0
    }

    public struct BoneWeight
    {
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
    }

    // A copy of a mesh buffer's bytes, as the GPU would hand it back.
    public sealed class GraphicsBuffer : IDisposable
    {
        /// <summary>
        /// Only the Vertex and Index targets exist in this stub, unlike Unity, whose
        /// GraphicsBuffer.Target also has flags such as Structured, Raw, CopySource,
        /// CopyDestination and IndirectArguments.
        /// </summary>
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2
        }

        private byte[] _data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            _data = new byte[count * stride];
        }

        internal GraphicsBuffer(Target target, int count, int stride, byte[] data) : this(target, count, stride)
        {
            Buffer.BlockCopy(data, 0, _data, 0, Math.Min(data.Length, _data.Length));
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public void GetData(Array data)
        {
            if (_data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(_data, 0, data, 0, Math.Min(_data.Length, Buffer.ByteLength(data)));
        }

        public void Release() => _data = null;

        public void Dispose() => Release();
    }

    // Arrays held here are never changed in place, only replaced, so a copy of a mesh may share them (see OnCloned).
    public sealed class Mesh : Object
    {
        [NonSerialized]
        private Vector3[] _vertices = new Vector3[0];
        [NonSerialized]
        private Vector3[] _normals = new Vector3[0];
        [NonSerialized]
        private Vector4[] _tangents = new Vector4[0];
        [NonSerialized]
        private Vector2[][] _uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        [NonSerialized]
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        [NonSerialized]
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        [NonSerialized]
        private int[] _indices = new int[0];
        [NonSerialized]
        private SubMeshDescriptor[] _subMeshes = { new SubMeshDescriptor(0, 0) };
        // Set by SetVertexBufferParams; null means the layout follows the channels in use.
        [NonSerialized]
        private VertexAttributeDescriptor[] _layout;
        private IndexFormat _indexFormat = IndexFormat.UInt16;
        private Bounds _bounds;
        private bool _readable = true;

        // The filter whose mesh getter made this copy, if any.
        internal Component InstanceOwner;

        public bool isReadable => _readable;

        public int vertexCount => _vertices.Length;

        public IndexFormat indexFormat
        {
            get => _indexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && Array.Exists(_indices, i => i > ushort.MaxValue))
                {
                    Debug.LogError("Mesh '" + name + "': indices above 65535 cannot be kept in a 16-bit index buffer.");
                    return;
                }
                _indexFormat = value;
            }
        }

        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        public Vector3[] vertices
        {
            get => Read(_vertices, "vertices");
            set
            {
                Vector3[] v = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                bool first = _vertices.Length == 0;
                if (v.Length != _vertices.Length)
                {
                    Resize(v.Length);
                }
                _vertices = v;
                _layout = null;
                if (first)
                {
                    RecalculateBounds();
                }
            }
        }

        public Vector3[] normals
        {
            get => Read(_normals, "normals");
            set => _normals = Channel(value, "normals") ?? _normals;
        }

        public Vector4[] tangents
        {
            get => Read(_tangents, "tangents");
            set => _tangents = Channel(value, "tangents") ?? _tangents;
        }

        public Vector2[] uv
        {
            get => Read(_uvs[0], "uv");
            set => SetUv(0, Channel(value, "uv"));
        }

        public BoneWeight[] boneWeights
        {
            get => Read(_boneWeights, "boneWeights");
            set => _boneWeights = Channel(value, "boneWeights") ?? _boneWeights;
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles"))
                {
                    return new int[0];
                }
                var all = new List<int>(_indices.Length);
                for (int s = 0; s < _subMeshes.Length; s++)
                {
                    if (_subMeshes[s].topology == MeshTopology.Triangles)
                    {
                        all.AddRange(Slice(s));
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value ?? new int[0], 0);
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                if (value < 0)
                {
                    Debug.LogError("Mesh '" + name + "': subMeshCount cannot be negative.");
                    return;
                }
                var subs = new SubMeshDescriptor[value];
                int end = 0;
                for (int s = 0; s < value; s++)
                {
                    if (s < _subMeshes.Length)
                    {
                        subs[s] = _subMeshes[s];
                        end = subs[s].indexStart + subs[s].indexCount;
                    }
                    else
                    {
                        subs[s] = new SubMeshDescriptor(end, 0);
                    }
                }
                _subMeshes = subs;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= _uvs.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "The uv channel must be 0..7.");
            }
            SetUv(channel, Channel(uvs.ToArray(), "uv" + (channel == 0 ? "" : (channel + 1).ToString())));
        }

        public int[] GetTriangles(int submesh)
        {
            if (!CanRead("triangles"))
            {
                return new int[0];
            }
            if (submesh < 0 || submesh >= _subMeshes.Length)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return Slice(submesh);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            foreach (int i in triangles)
            {
                if (i + baseVertex < 0 || i + baseVertex >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                if (_indexFormat == IndexFormat.UInt16 && i > ushort.MaxValue)
                {
                    Debug.LogError("Failed setting triangles. The index format is 16-bit and an index is above 65535.");
                    return;
                }
            }
            var all = new List<int>(_indices.Length + triangles.Length);
            var subs = new SubMeshDescriptor[_subMeshes.Length];
            for (int s = 0; s < subs.Length; s++)
            {
                int[] part = s == submesh ? triangles : Slice(s, false);
                SubMeshDescriptor d = _subMeshes[s];
                d.indexStart = all.Count;
                d.indexCount = part.Length;
                if (s == submesh)
                {
                    d.topology = MeshTopology.Triangles;
                    d.baseVertex = baseVertex;
                }
                all.AddRange(part);
                subs[s] = d;
            }
            _indices = all.ToArray();
            for (int s = 0; s < subs.Length; s++)
            {
                subs[s] = Describe(subs[s]);
            }
            _subMeshes = subs;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= _subMeshes.Length)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            return _subMeshes[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= _subMeshes.Length)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > _indices.Length)
            {
                throw new ArgumentException("Bad sub mesh range: the index buffer holds " + _indices.Length + " indices.");
            }
            var subs = (SubMeshDescriptor[])_subMeshes.Clone();
            subs[index] = (flags & MeshUpdateFlags.DontRecalculateBounds) != 0 ? desc : Describe(desc);
            _subMeshes = subs;
        }

        public void RecalculateBounds()
        {
            _bounds = BoundsOf(_vertices, 0, _vertices.Length);
            var subs = (SubMeshDescriptor[])_subMeshes.Clone();
            for (int s = 0; s < subs.Length; s++)
            {
                subs[s] = Describe(subs[s]);
            }
            _subMeshes = subs;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            ForEachTriangle((a, b, c) =>
            {
                // The cross product's length is twice the area, so big faces weigh more.
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            });
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            _normals = n;
        }

        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var tan1 = new Vector3[count];
            var tan2 = new Vector3[count];
            Vector2[] uv0 = _uvs[0];
            ForEachTriangle((a, b, c) =>
            {
                Vector2 wa = a < uv0.Length ? uv0[a] : Vector2.zero;
                Vector2 wb = b < uv0.Length ? uv0[b] : Vector2.zero;
                Vector2 wc = c < uv0.Length ? uv0[c] : Vector2.zero;
                Vector3 e1 = _vertices[b] - _vertices[a];
                Vector3 e2 = _vertices[c] - _vertices[a];
                float s1 = wb.x - wa.x, s2 = wc.x - wa.x, t1 = wb.y - wa.y, t2 = wc.y - wa.y;
                float det = s1 * t2 - s2 * t1;
                if (Mathf.Abs(det) < 1e-12f)
                {
                    return;
                }
                float r = 1f / det;
                Vector3 sdir = (e1 * t2 - e2 * t1) * r;
                Vector3 tdir = (e2 * s1 - e1 * s2) * r;
                tan1[a] += sdir; tan1[b] += sdir; tan1[c] += sdir;
                tan2[a] += tdir; tan2[b] += tdir; tan2[c] += tdir;
            });
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                // Gram-Schmidt: the tangent is made perpendicular to the normal.
                Vector3 t = tan1[i] - n * Vector3.Dot(n, tan1[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    t = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        /// <summary>
        /// This stub only clears the readable flag and uploads nothing, unlike Unity, which sends
        /// the pending changes to the graphics API and, when markNoLongerReadable is true, frees
        /// the CPU-side copy of the mesh data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                _readable = false;
            }
        }

        // Raw buffer access. Every channel lives in stream 0 unless a layout set otherwise.

        public int vertexBufferCount
        {
            get
            {
                int streams = 0;
                foreach (VertexAttributeDescriptor d in Layout())
                {
                    streams = Math.Max(streams, d.stream + 1);
                }
                return streams;
            }
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])Layout().Clone();

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= vertexBufferCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "The mesh has " + vertexBufferCount + " vertex streams.");
            }
            int stride = Stride(index);
            // The buffer returned here is a byte snapshot taken at call time, so later changes to
            // the mesh do not show in it and nothing written to it reaches the mesh, unlike Unity,
            // where the returned buffer is the mesh's own GPU vertex buffer.
            return stride == 0 ? null : new GraphicsBuffer(GraphicsBuffer.Target.Vertex, _vertices.Length, stride, StreamBytes(index));
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, _indices.Length, IndexStride, IndexBytes());
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            foreach (VertexAttributeDescriptor d in attributes)
            {
                // A Color attribute throws in this stub, since it keeps no vertex colour channel,
                // unlike Unity, which accepts Color in a vertex layout and keeps colours per
                // vertex.
                if (d.attribute == VertexAttribute.Color)
                {
                    throw new ArgumentException("Vertex colours are not kept by this mesh stand-in.");
                }
                if (d.dimension < 1 || d.dimension > 4)
                {
                    throw new ArgumentException("Vertex attribute " + d.attribute + " has dimension " + d.dimension + "; it must be 1..4.");
                }
            }
            var keep = new HashSet<VertexAttribute>();
            foreach (VertexAttributeDescriptor d in attributes)
            {
                keep.Add(d.attribute);
            }
            _vertices = Sized(_vertices, vertexCount, keep.Contains(VertexAttribute.Position));
            _normals = Sized(_normals, vertexCount, keep.Contains(VertexAttribute.Normal));
            _tangents = Sized(_tangents, vertexCount, keep.Contains(VertexAttribute.Tangent));
            var uvs = new Vector2[_uvs.Length][];
            for (int c = 0; c < uvs.Length; c++)
            {
                uvs[c] = Sized(_uvs[c], vertexCount, keep.Contains(VertexAttribute.TexCoord0 + c));
            }
            _uvs = uvs;
            _boneWeights = Sized(_boneWeights, vertexCount,
                keep.Contains(VertexAttribute.BlendWeight) || keep.Contains(VertexAttribute.BlendIndices));
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] buffer = StreamBytes(stream);
            ReadOnlySpan<byte> src = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            int offset = meshBufferStart * Unsafe.SizeOf<T>();
            if (offset < 0 || offset + src.Length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "The data does not fit vertex stream " + stream + " (" + buffer.Length + " bytes).");
            }
            src.CopyTo(buffer.AsSpan(offset));
            LoadStream(stream, buffer);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            _indexFormat = format;
            int[] indices = new int[indexCount];
            Array.Copy(_indices, indices, Math.Min(indexCount, _indices.Length));
            _indices = indices;
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] buffer = IndexBytes();
            ReadOnlySpan<byte> src = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            int offset = meshBufferStart * Unsafe.SizeOf<T>();
            if (offset < 0 || offset + src.Length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "The data does not fit the index buffer (" + buffer.Length + " bytes).");
            }
            src.CopyTo(buffer.AsSpan(offset));
            int[] indices = new int[_indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = _indexFormat == IndexFormat.UInt16
                    ? BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(i * 2))
                    : BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(i * 4));
            }
            _indices = indices;
        }

        // Instantiate skips the [NonSerialized] arrays; sharing them is a full copy, since neither mesh changes them in place.
        protected internal override void OnCloned(Object source)
        {
            var m = (Mesh)source;
            _vertices = m._vertices;
            _normals = m._normals;
            _tangents = m._tangents;
            _uvs = m._uvs;
            _boneWeights = m._boneWeights;
            _bindposes = m._bindposes;
            _indices = m._indices;
            _subMeshes = m._subMeshes;
            _layout = m._layout;
            InstanceOwner = null;
        }

        private void SetUv(int channel, Vector2[] value)
        {
            if (value == null)
            {
                return;
            }
            var uvs = (Vector2[][])_uvs.Clone();
            uvs[channel] = value;
            _uvs = uvs;
        }

        private bool CanRead(string what)
        {
            if (_readable)
            {
                return true;
            }
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        private T[] Read<T>(T[] channel, string what) => CanRead(what) ? (T[])channel.Clone() : new T[0];

        // A per-vertex channel must match the vertex count; null or empty clears it.
        private T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0)
            {
                _layout = null;
                return new T[0];
            }
            if (value.Length != _vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            _layout = null;
            return (T[])value.Clone();
        }

        private void Resize(int count)
        {
            _normals = Sized(_normals, count, _normals.Length > 0);
            _tangents = Sized(_tangents, count, _tangents.Length > 0);
            var uvs = new Vector2[_uvs.Length][];
            for (int c = 0; c < uvs.Length; c++)
            {
                uvs[c] = Sized(_uvs[c], count, _uvs[c].Length > 0);
            }
            _uvs = uvs;
            _boneWeights = Sized(_boneWeights, count, _boneWeights.Length > 0);
        }

        private static T[] Sized<T>(T[] a, int count, bool present)
        {
            if (!present)
            {
                return new T[0];
            }
            var r = new T[count];
            Array.Copy(a, r, Math.Min(count, a.Length));
            return r;
        }

        private int[] Slice(int submesh, bool withBase = true)
        {
            SubMeshDescriptor d = _subMeshes[submesh];
            int start = Math.Min(d.indexStart, _indices.Length);
            int count = Math.Max(0, Math.Min(d.indexCount, _indices.Length - start));
            var r = new int[count];
            for (int i = 0; i < count; i++)
            {
                r[i] = _indices[start + i] + (withBase ? d.baseVertex : 0);
            }
            return r;
        }

        private void ForEachTriangle(Action<int, int, int> visit)
        {
            for (int s = 0; s < _subMeshes.Length; s++)
            {
                if (_subMeshes[s].topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] t = Slice(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    if (t[i] < _vertices.Length && t[i + 1] < _vertices.Length && t[i + 2] < _vertices.Length)
                    {
                        visit(t[i], t[i + 1], t[i + 2]);
                    }
                }
            }
        }

        // Fills in the vertex range and bounds a sub-mesh's indices reach.
        private SubMeshDescriptor Describe(SubMeshDescriptor d)
        {
            int lo = int.MaxValue, hi = -1;
            int end = Math.Min(d.indexStart + d.indexCount, _indices.Length);
            for (int i = d.indexStart; i < end; i++)
            {
                int v = _indices[i] + d.baseVertex;
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
            if (hi < 0 || hi >= _vertices.Length)
            {
                d.firstVertex = 0;
                d.vertexCount = 0;
                d.bounds = new Bounds(Vector3.zero, Vector3.zero);
                return d;
            }
            d.firstVertex = lo;
            d.vertexCount = hi - lo + 1;
            d.bounds = BoundsOf(_vertices, lo, hi - lo + 1);
            return d;
        }

        private static Bounds BoundsOf(Vector3[] v, int start, int count)
        {
            if (count <= 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            Vector3 min = v[start], max = v[start];
            for (int i = start + 1; i < start + count; i++)
            {
                min = Vector3.Min(min, v[i]);
                max = Vector3.Max(max, v[i]);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        private VertexAttributeDescriptor[] Layout()
        {
            if (_layout != null)
            {
                return _layout;
            }
            var list = new List<VertexAttributeDescriptor>();
            if (_vertices.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (_normals.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (_tangents.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            for (int c = 0; c < _uvs.Length; c++)
            {
                if (_uvs[c].Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, 2));
            }
            if (_boneWeights.Length > 0)
            {
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4));
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4));
            }
            _layout = list.ToArray();
            return _layout;
        }

        private static int FormatSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32:
                case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    return 2;
                default:
                    return 1;
            }
        }

        private int Stride(int stream)
        {
            int stride = 0;
            foreach (VertexAttributeDescriptor d in Layout())
            {
                if (d.stream == stream) stride += FormatSize(d.format) * d.dimension;
            }
            return stride;
        }

        private int IndexStride => _indexFormat == IndexFormat.UInt16 ? 2 : 4;

        private byte[] IndexBytes()
        {
            var bytes = new byte[_indices.Length * IndexStride];
            for (int i = 0; i < _indices.Length; i++)
            {
                if (_indexFormat == IndexFormat.UInt16)
                    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), (ushort)_indices[i]);
                else
                    BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), _indices[i]);
            }
            return bytes;
        }

        private byte[] StreamBytes(int stream)
        {
            int stride = Stride(stream);
            var bytes = new byte[stride * _vertices.Length];
            var values = new float[4];
            for (int i = 0; i < _vertices.Length; i++)
            {
                int offset = i * stride;
                foreach (VertexAttributeDescriptor d in Layout())
                {
                    if (d.stream != stream) continue;
                    GetValues(d.attribute, i, values);
                    int size = FormatSize(d.format);
                    for (int k = 0; k < d.dimension; k++)
                    {
                        Put(bytes.AsSpan(offset + k * size), d.format, values[k]);
                    }
                    offset += size * d.dimension;
                }
            }
            return bytes;
        }

        private void LoadStream(int stream, byte[] bytes)
        {
            // Fresh arrays, so a copy of this mesh that shares the old ones is left as it was.
            _vertices = (Vector3[])_vertices.Clone();
            _normals = (Vector3[])_normals.Clone();
            _tangents = (Vector4[])_tangents.Clone();
            _boneWeights = (BoneWeight[])_boneWeights.Clone();
            var uvs = new Vector2[_uvs.Length][];
            for (int c = 0; c < uvs.Length; c++)
            {
                uvs[c] = (Vector2[])_uvs[c].Clone();
            }
            _uvs = uvs;
            int stride = Stride(stream);
            var values = new float[4];
            for (int i = 0; i < _vertices.Length; i++)
            {
                int offset = i * stride;
                foreach (VertexAttributeDescriptor d in Layout())
                {
                    if (d.stream != stream) continue;
                    GetValues(d.attribute, i, values);
                    int size = FormatSize(d.format);
                    for (int k = 0; k < d.dimension; k++)
                    {
                        values[k] = Get(bytes.AsSpan(offset + k * size), d.format);
                    }
                    SetValues(d.attribute, i, values);
                    offset += size * d.dimension;
                }
            }
        }

        private void GetValues(VertexAttribute a, int i, float[] v)
        {
            Array.Clear(v, 0, 4);
            switch (a)
            {
                case VertexAttribute.Position: v[0] = _vertices[i].x; v[1] = _vertices[i].y; v[2] = _vertices[i].z; break;
                case VertexAttribute.Normal: v[0] = _normals[i].x; v[1] = _normals[i].y; v[2] = _normals[i].z; break;
                case VertexAttribute.Tangent: v[0] = _tangents[i].x; v[1] = _tangents[i].y; v[2] = _tangents[i].z; v[3] = _tangents[i].w; break;
                case VertexAttribute.BlendWeight:
                    v[0] = _boneWeights[i].weight0; v[1] = _boneWeights[i].weight1; v[2] = _boneWeights[i].weight2; v[3] = _boneWeights[i].weight3;
                    break;
                case VertexAttribute.BlendIndices:
                    v[0] = _boneWeights[i].boneIndex0; v[1] = _boneWeights[i].boneIndex1; v[2] = _boneWeights[i].boneIndex2; v[3] = _boneWeights[i].boneIndex3;
                    break;
                default:
                    Vector2 uv = _uvs[a - VertexAttribute.TexCoord0][i];
                    v[0] = uv.x; v[1] = uv.y;
                    break;
            }
        }

        // Writes into the channel arrays in place; LoadStream has just made them this mesh's own.
        private void SetValues(VertexAttribute a, int i, float[] v)
        {
            switch (a)
            {
                case VertexAttribute.Position: _vertices[i] = new Vector3(v[0], v[1], v[2]); break;
                case VertexAttribute.Normal: _normals[i] = new Vector3(v[0], v[1], v[2]); break;
                case VertexAttribute.Tangent: _tangents[i] = new Vector4(v[0], v[1], v[2], v[3]); break;
                case VertexAttribute.BlendWeight:
                    _boneWeights[i].weight0 = v[0]; _boneWeights[i].weight1 = v[1]; _boneWeights[i].weight2 = v[2]; _boneWeights[i].weight3 = v[3];
                    break;
                case VertexAttribute.BlendIndices:
                    _boneWeights[i].boneIndex0 = (int)v[0]; _boneWeights[i].boneIndex1 = (int)v[1];
                    _boneWeights[i].boneIndex2 = (int)v[2]; _boneWeights[i].boneIndex3 = (int)v[3];
                    break;
                default:
                    _uvs[a - VertexAttribute.TexCoord0][i] = new Vector2(v[0], v[1]);
                    break;
            }
        }

        private static void Put(Span<byte> b, VertexAttributeFormat f, float v)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: BinaryPrimitives.WriteSingleLittleEndian(b, v); break;
                case VertexAttributeFormat.Float16: BinaryPrimitives.WriteHalfLittleEndian(b, (Half)v); break;
                case VertexAttributeFormat.UNorm8: b[0] = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f); break;
                case VertexAttributeFormat.SNorm8: b[0] = (byte)(sbyte)Math.Round(Math.Clamp(v, -1f, 1f) * 127f); break;
                case VertexAttributeFormat.UNorm16: BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f)); break;
                case VertexAttributeFormat.SNorm16: BinaryPrimitives.WriteInt16LittleEndian(b, (short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f)); break;
                case VertexAttributeFormat.UInt8: b[0] = (byte)v; break;
                case VertexAttributeFormat.SInt8: b[0] = (byte)(sbyte)v; break;
                case VertexAttributeFormat.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); break;
                case VertexAttributeFormat.SInt16: BinaryPrimitives.WriteInt16LittleEndian(b, (short)v); break;
                case VertexAttributeFormat.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)v); break;
                case VertexAttributeFormat.SInt32: BinaryPrimitives.WriteInt32LittleEndian(b, (int)v); break;
            }
        }

        private static float Get(ReadOnlySpan<byte> b, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BinaryPrimitives.ReadSingleLittleEndian(b);
                case VertexAttributeFormat.Float16: return (float)BinaryPrimitives.ReadHalfLittleEndian(b);
                case VertexAttributeFormat.UNorm8: return b[0] / 255f;
                case VertexAttributeFormat.SNorm8: return Math.Max(-1f, (sbyte)b[0] / 127f);
                case VertexAttributeFormat.UNorm16: return BinaryPrimitives.ReadUInt16LittleEndian(b) / 65535f;
                case VertexAttributeFormat.SNorm16: return Math.Max(-1f, BinaryPrimitives.ReadInt16LittleEndian(b) / 32767f);
                case VertexAttributeFormat.UInt8: return b[0];
                case VertexAttributeFormat.SInt8: return (sbyte)b[0];
                case VertexAttributeFormat.UInt16: return BinaryPrimitives.ReadUInt16LittleEndian(b);
                case VertexAttributeFormat.SInt16: return BinaryPrimitives.ReadInt16LittleEndian(b);
                case VertexAttributeFormat.UInt32: return BinaryPrimitives.ReadUInt32LittleEndian(b);
                default: return BinaryPrimitives.ReadInt32LittleEndian(b);
            }
        }
    }
}

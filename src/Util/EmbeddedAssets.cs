/*
 * Loads meshes, text and textures that are packed as manifest resources in the plugin's own
 * assembly. Every loader finds its resource through Open, which takes the first resource name
 * ending with the requested file name, ignoring case. Exists uses the same suffix test but opens
 * nothing. Meshes are read from a gzip-compressed binary layout headed by "YMSH" and built into a
 * Unity Mesh. Textures are buffered into a byte array and decoded through
 * ImageConversion.LoadImage, which is looked up by reflection once and cached.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;

namespace Yuletide.Util
{
    internal static class EmbeddedAssets
    {
        private static readonly Assembly Asm = typeof(EmbeddedAssets).Assembly;

        /// <summary>
        /// Matching is by suffix, so "hat.png" would also match a resource ending in
        /// "santahat.png". When several names match, the first in GetManifestResourceNames order
        /// wins. With no match this throws instead of returning null, so callers never get a null
        /// stream.
        /// </summary>
        private static Stream Open(string fileName)
        {
            foreach (string name in Asm.GetManifestResourceNames())
                if (name.EndsWith(fileName, System.StringComparison.OrdinalIgnoreCase))
                    return Asm.GetManifestResourceStream(name);
            throw new FileNotFoundException("Embedded resource not found: " + fileName);
        }

        public static Mesh LoadMesh(string fileName, string meshName)
        {
            return LoadMesh(Open(fileName), fileName, meshName);
        }

        /// <summary>
        /// Layout after the magic: int32 vertex count, int32 index count, then all positions (3
        /// floats each), all normals (3 floats), all UVs (2 floats), then the int32 indices. For
        /// example, 4 vertices and 6 indices give 48 + 48 + 32 + 24 = 152 bytes after the 12-byte
        /// header. Disposing the GZipStream also closes the caller's stream.
        /// </summary>
        public static Mesh LoadMesh(Stream raw, string fileName, string meshName)
        {
            using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(gz))
            {
                // ReadChars uses the reader's default UTF-8 decoding. A stream shorter than four
                // characters yields a shorter string, which also fails this check.
                if (new string(br.ReadChars(4)) != "YMSH")
                    throw new InvalidDataException(fileName + " is not a YMSH mesh");
                int vertexCount = br.ReadInt32();
                int indexCount = br.ReadInt32();

                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uv = new Vector2[vertexCount];
                int[] triangles = new int[indexCount];

                for (int i = 0; i < vertexCount; i++)
                    vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < vertexCount; i++)
                    normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < vertexCount; i++)
                    uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < indexCount; i++)
                    triangles[i] = br.ReadInt32();

                Mesh mesh = new Mesh { name = meshName };
                // Unity's default 16-bit index format can address at most 65535 vertices. The
                // switch to 32-bit indices must happen before the triangles are assigned, or
                // indices above that limit would be rejected.
                if (vertexCount > ushort.MaxValue)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Vertices go in first because Unity checks the normals, UVs and triangle indices
                // against the current vertex count.
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                // Tangents are derived from the normals and UVs, so this call has to come after
                // both are set.
                mesh.RecalculateTangents();
                return mesh;
            }
        }

        public static string ReadText(string fileName)
        {
            using (StreamReader reader = new StreamReader(Open(fileName)))
                return reader.ReadToEnd();
        }

        public static bool Exists(string fileName)
        {
            foreach (string name in Asm.GetManifestResourceNames())
                if (name.EndsWith(fileName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// LoadImage only accepts a byte array, so the whole resource stream is copied into memory
        /// first. The linear flag is passed on unchanged.
        /// </summary>
        public static Texture2D LoadTexture(string fileName, string textureName, bool linear = false)
        {
            byte[] bytes;
            using (Stream raw = Open(fileName))
            using (MemoryStream ms = new MemoryStream())
            {
                raw.CopyTo(ms);
                bytes = ms.ToArray();
            }
            return TextureFromBytes(bytes, textureName, linear);
        }

        /// <summary>
        /// The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        /// image. Mipmaps are enabled, and linear selects non-sRGB sampling.
        /// </summary>
        public static Texture2D TextureFromBytes(byte[] bytes, string textureName, bool linear = false)
        {
            // ImageConversion.LoadImage is resolved by reflection because
            // UnityEngine.ImageConversionModule is not referenced.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = textureName };
            LoadImage(tex, bytes);
            // Clamp stops the edge texels from bleeding into the opposite edge when sampled near
            // the border.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>
        /// Stays null until the first LoadImage call and is reused after that.
        /// </summary>
        private static MethodInfo _loadImage;

        private static void LoadImage(Texture2D tex, byte[] bytes)
        {
            if (_loadImage == null)
            {
                // With throwOnError set to true, a missing module raises an exception here instead
                // of leaving t null.
                System.Type t = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                _loadImage = t.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                    null, new System.Type[] { typeof(Texture2D), typeof(byte[]) }, null)
                    ?? throw new System.MissingMethodException("UnityEngine.ImageConversion", "LoadImage");
            }
            // The method is static, so the target is null. It returns false when the bytes cannot
            // be decoded, and that result is turned into an exception naming the texture.
            if (!(bool)_loadImage.Invoke(null, new object[] { tex, bytes }))
                throw new InvalidDataException("Could not decode image for " + tex.name);
        }
    }
}

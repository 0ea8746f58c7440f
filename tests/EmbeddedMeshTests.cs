/*
 * Checks that EmbeddedAssets.LoadMesh reads a gzipped mesh stream made of a four-character tag, a
 * vertex count, an index count, float data and int indices. Gzip builds each stream in memory, so
 * a test can vary the tag, the counts and the number of floats written. The tests check the
 * decoded mesh, and the exceptions thrown for a wrong tag and for a stream that ends early.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;
using Yuletide.Util;

namespace Yuletide.Tests
{
    public class EmbeddedMeshTests
    {
        /// <summary>
        /// Writes exactly what it is given, with no checks. It writes floatsWritten floats as 0, 1,
        /// 2 and so on, so any value read back shows its position in the stream.
        /// </summary>
        private static MemoryStream Gzip(string magic, int vertices, int indices, int floatsWritten, int[] tris)
        {
            MemoryStream raw = new MemoryStream();
            // leaveOpen is true, so raw survives when the gzip stream and writer are disposed.
            // Disposing them first flushes the compressed tail, and only after that is raw rewound
            // for reading.
            using (GZipStream gz = new GZipStream(raw, CompressionMode.Compress, true))
            using (BinaryWriter w = new BinaryWriter(gz))
            {
                // Writing a char array adds no length prefix, unlike BinaryWriter.Write(string),
                // so the tag takes just its four bytes.
                w.Write(magic.ToCharArray());
                w.Write(vertices);
                w.Write(indices);
                for (int i = 0; i < floatsWritten; i++) w.Write((float)i);
                foreach (int t in tris) w.Write(t);
            }
            raw.Position = 0;
            return raw;
        }

        [Fact]
        public void LoadMeshReadsPositionsNormalsUvsAndIndicesInOrder()
        {
            // 4 vertices: 12 position floats (0..11), 12 normal floats (12..23), 8 uv floats (24..31).
            Mesh mesh = EmbeddedAssets.LoadMesh(Gzip("YMSH", 4, 6, 32, new[] { 0, 1, 2, 2, 1, 3 }), "quad.ymsh.gz", "quad");

            Assert.Equal("quad", mesh.name);
            // Positions take three floats per vertex (0..11), so vertex 3 is floats 9, 10, 11.
            // Normals start at float 12, and the UVs take floats 24..31 at two per vertex, which
            // gives vertex 3 the values 30, 31.
            Assert.Equal(new Vector3(9, 10, 11), mesh.vertices[3]);
            Assert.Equal(new Vector3(12, 13, 14), mesh.normals[0]);
            Assert.Equal(new Vector2(30, 31), mesh.uv[3]);
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 3 }, mesh.triangles);
            // The bounds span the positions: vertex 0 gives the minimum and vertex 3 the maximum.
            Assert.Equal(new Vector3(0, 1, 2), mesh.bounds.min);
            Assert.Equal(new Vector3(9, 10, 11), mesh.bounds.max);
        }

        [Fact]
        public void LoadMeshRejectsWrongMagicAndShortStreams()
        {
            Assert.Throws<InvalidDataException>(() =>
                EmbeddedAssets.LoadMesh(Gzip("OBJX", 4, 6, 32, new[] { 0, 1, 2, 2, 1, 3 }), "bad.ymsh.gz", "bad"));
            // Twenty floats cover the positions and only part of the normals, so the reader runs
            // out before the UVs and indices.
            Assert.Throws<EndOfStreamException>(() =>
                EmbeddedAssets.LoadMesh(Gzip("YMSH", 4, 6, 20, new int[0]), "short.ymsh.gz", "short"));
        }
    }
}

// Stand-in for UnityEngine's RenderTexture: a render target with its own pixel buffer, the active target, and a pool of temporary ones.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Released temporaries stay pooled here for as long as the program runs, while Unity frees
        /// pooled textures that have gone unused for a few frames.
        /// </summary>
        private static readonly List<RenderTexture> FreeTemporaries = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            SetSize(width, height);
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        public RenderTextureReadWrite readWrite { get; }

        public bool Create()
        {
            if (Pixels == null)
            {
                // A new surface starts as transparent black here, while the contents of a fresh
                // Unity render texture are undefined.
                Allocate(width, height, new Color32(0, 0, 0, 0));
            }
            return true;
        }

        // Made on first use, as Unity creates a render texture's surface lazily.
        internal override Color32[] Data()
        {
            Create();
            return Pixels;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (int i = 0; i < FreeTemporaries.Count; i++)
            {
                RenderTexture rt = FreeTemporaries[i];
                if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer
                    && rt.format == format && rt.readWrite == readWrite)
                {
                    FreeTemporaries.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !FreeTemporaries.Contains(temp))
            {
                FreeTemporaries.Add(temp);
            }
        }
    }
}

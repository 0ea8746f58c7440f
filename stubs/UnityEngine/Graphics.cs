// Stand-in for UnityEngine's Graphics.Blit and GL.Clear: pixel copies and clears on render textures.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Each target pixel samples the source at its uv times scale plus offset, with the source's filter and wrap modes.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (dest == null)
            {
                // The screen: this stand-in keeps no frame buffer for it.
                return;
            }
            Color32[] target = dest.Data();
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x;
                    target[y * w + x] = source.Sample(u, v);
                }
            }
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null)
            {
                System.Array.Fill(rt.Data(), (Color32)backgroundColor);
            }
        }
    }
}

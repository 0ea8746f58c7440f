// Stand-in for UnityEngine's Texture and Texture2D: real 8-bit pixel arrays (row 0 at the bottom), sampling, and read-back from RenderTexture.active.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        // Row by row from the bottom: pixel (x, y) is at y * width + x.
        [NonSerialized]
        internal Color32[] Pixels;
        private int _width;
        private int _height;

        public int width => _width;

        public int height => _height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>
        /// The value is stored only. Sample never reads it, while Unity's GPU sampling uses it for
        /// anisotropic filtering.
        /// </summary>
        public int anisoLevel { get; set; } = 1;

        internal void SetSize(int w, int h)
        {
            if (w <= 0 || h <= 0)
            {
                throw new ArgumentException("A texture needs a positive size, not " + w + "x" + h + ".");
            }
            _width = w;
            _height = h;
        }

        internal void Allocate(int w, int h, Color32 fill)
        {
            SetSize(w, h);
            Pixels = new Color32[w * h];
            if (fill.r != 0 || fill.g != 0 || fill.b != 0 || fill.a != 0)
            {
                Array.Fill(Pixels, fill);
            }
        }

        protected internal override void OnCloned(Object source)
        {
            Pixels = (Color32[])((Texture)source).Pixels?.Clone();
        }

        // The pixel buffer the GPU side reads and writes; a render texture makes its own on first use.
        internal virtual Color32[] Data() => Pixels;

        // Samples at uv with this texture's filter and wrap modes.
        internal Color Sample(float u, float v)
        {
            Color32[] data = Data();
            float x = u * _width - 0.5f;
            float y = v * _height - 0.5f;
            if (filterMode == FilterMode.Point)
            {
                return data[Wrap(Mathf.RoundToInt(y), _height) * _width + Wrap(Mathf.RoundToInt(x), _width)];
            }
            // Trilinear takes this same bilinear path here because the stub keeps no mip levels.
            // Unity's Trilinear also blends between mip levels.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = data[Wrap(y0, _height) * _width + Wrap(x0, _width)];
            Color c10 = data[Wrap(y0, _height) * _width + Wrap(x0 + 1, _width)];
            Color c01 = data[Wrap(y0 + 1, _height) * _width + Wrap(x0, _width)];
            Color c11 = data[Wrap(y0 + 1, _height) * _width + Wrap(x0 + 1, _width)];
            return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
        }

        internal int Wrap(int i, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    return ((i % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int period = ((i % (2 * size)) + 2 * size) % (2 * size);
                    return period < size ? period : 2 * size - 1 - period;
                case TextureWrapMode.MirrorOnce:
                    return Math.Min(Math.Abs(i < 0 ? i + 1 : i), size - 1);
                default:
                    return Math.Clamp(i, 0, size - 1);
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored: no mip levels are made, and the data is handled the
        /// same either way. Unity uses them to build a mip chain and to pick linear rather than
        /// sRGB colour.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat);
        }

        public TextureFormat format { get; private set; }

        public bool isReadable { get; private set; } = true;

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return Pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            var result = new Color[Pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Pixels[i];
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("The block " + blockWidth + "x" + blockHeight + " at " + x + "," + y + " does not fit the " + width + "x" + height + " texture.");
            }
            if (colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("SetPixels needs " + blockWidth * blockHeight + " colours, got " + colors.Length + ".");
            }
            for (int row = 0; row < blockHeight; row++)
            {
                for (int col = 0; col < blockWidth; col++)
                {
                    Pixels[(y + row) * width + x + col] = Store(colors[row * blockWidth + col]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length < Pixels.Length)
            {
                throw new ArgumentException("SetPixels32 needs " + Pixels.Length + " colours, got " + colors.Length + ".");
            }
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = Store(colors[i]);
            }
        }

        // The pixels are the ones the GPU side samples, so applying only has to honour the readability request.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored because no mip levels exist. Unity regenerates them here
            // when asked.
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null)
            {
                Debug.LogError("ReadPixels: no RenderTexture is active, and this stand-in keeps no screen to read from.");
                return;
            }
            Color32[] src = from.Data();
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            bool clipped = false;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int fx = sx + col, fy = sy + row, tx = destX + col, ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height)
                    {
                        clipped = true;
                        continue;
                    }
                    Pixels[ty * width + tx] = Store(src[fy * from.width + fx]);
                }
            }
            if (clipped)
            {
                Debug.LogError("Trying to read pixel out of bounds");
            }
        }

        // Resizes and clears the texture to a new size and format (image decoding uses this).
        internal void Reinitialize(int w, int h, TextureFormat textureFormat)
        {
            format = textureFormat;
            Allocate(w, h, textureFormat == TextureFormat.RGB24 ? new Color32(0, 0, 0, 255) : new Color32(0, 0, 0, 0));
        }

        internal void MarkNonReadable() => isReadable = false;

        // A format without alpha keeps every pixel opaque.
        internal Color32 Store(Color32 c)
        {
            if (format == TextureFormat.RGB24)
            {
                c.a = 255;
            }
            return c;
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }
    }
}

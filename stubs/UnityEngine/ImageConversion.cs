// Stand-in for UnityEngine's ImageConversion: PNG/JPEG decoding into a Texture2D (StbImageSharp) and encoding of one (StbImageWriteSharp).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null)
            {
                return false;
            }
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            // A texture in DXT1 or DXT5 format keeps no compression here: the decoded image is
            // stored as RGB24 or ARGB32, unlike Unity, which compresses JPG data to DXT1 and PNG
            // data to DXT5 in that case.
            TextureFormat format = !png ? TextureFormat.RGB24 : tex.format == TextureFormat.RGBA32 ? TextureFormat.RGBA32 : TextureFormat.ARGB32;
            tex.Reinitialize(image.Width, image.Height, format);
            int w = image.Width, h = image.Height;
            for (int y = 0; y < h; y++)
            {
                // Image rows run top down; texture rows bottom up.
                int srcRow = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = srcRow + x * 4;
                    tex.Pixels[y * w + x] = tex.Store(new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]));
                }
            }
            if (markNonReadable)
            {
                tex.MarkNonReadable();
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            byte[] rows = TopDown(tex, alpha);
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(rows, tex.width, tex.height,
                    alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
                return ms.ToArray();
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            byte[] rows = TopDown(tex, false);
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WriteJpg(rows, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms,
                    Math.Clamp(quality, 1, 100));
                return ms.ToArray();
            }
        }

        private static byte[] TopDown(Texture2D tex, bool alpha)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
            var bytes = new byte[w * h * n];
            for (int y = 0; y < h; y++)
            {
                int dst = (h - 1 - y) * w * n;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    int i = dst + x * n;
                    bytes[i] = c.r;
                    bytes[i + 1] = c.g;
                    bytes[i + 2] = c.b;
                    if (alpha) bytes[i + 3] = c.a;
                }
            }
            return bytes;
        }

        // Unity splits its classes over module assemblies and callers name them so (e.g.
        // "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", "UnityEngine.AudioClip,
        // UnityEngine.AudioModule"). This stand-in has all modules in one assembly, so a request for
        // any UnityEngine module is answered with it.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void MapModules()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                return name.StartsWith("UnityEngine.") && name.EndsWith("Module") ? typeof(ImageConversion).Assembly : null;
            };
        }
#pragma warning restore CA2255
    }
}

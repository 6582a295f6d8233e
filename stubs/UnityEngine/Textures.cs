// Stand-in for Unity's textures: Texture, Texture2D (keeps its pixels), ImageConversion (PNG/JPG through
// StbImageSharp and StbImageWriteSharp), ScreenCapture, RenderTexture and their enums, written from the game's
// call sites. Texture rows run bottom-up (y = 0 is the bottom row); image files run top-down.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB, R8G8_UNorm, R32_UInt }
}

namespace UnityEngine
{
    using UnityEngine.Experimental.Rendering;

    public enum TextureFormat { R8, RGB24, RGBA32, RFloat, RGHalf }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture that keeps its pixels, one byte array per mip level in the texture's format.</summary>
    public class Texture2D : Texture
    {
        static Texture2D white;
        readonly bool mips;
        TextureFormat format;
        byte[][] levels;

        public Texture2D(int w, int h, TextureFormat f, bool mip) : this(w, h, f, mip, false) { }

        public Texture2D(int w, int h, TextureFormat f, bool mip, bool linear)
        {
            mips = mip;
            Init(w, h, f);
        }

        /// <summary>A 4 x 4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "White" };
                    white.Fill(255, 255, 255, 255);
                }
                return white;
            }
        }

        public int mipmapCount
        {
            get
            {
                int n = 1;
                if (mips)
                    for (int s = Math.Max(width, height); s > 1; s >>= 1) n++;
                return n;
            }
        }

        void Init(int w, int h, TextureFormat f)
        {
            width = w;
            height = h;
            format = f;
            levels = new byte[mipmapCount][];
            for (int i = 0; i < levels.Length; i++)
                levels[i] = new byte[Math.Max(1, w >> i) * Math.Max(1, h >> i) * Bytes(f)];
        }

        static int Bytes(TextureFormat f) => f == TextureFormat.R8 ? 1 : f == TextureFormat.RGB24 ? 3 : 4;

        /// <summary>Copies raw data in the texture's format into a mip level, from element <paramref name="off"/> of the array.</summary>
        public void SetPixelData<T>(T[] d, int mip, int off = 0) where T : struct
        {
            Span<byte> src = MemoryMarshal.AsBytes(d.AsSpan(off));
            byte[] dst = levels[mip];
            src.Slice(0, Math.Min(src.Length, dst.Length)).CopyTo(dst);
        }

        public void SetPixels32(Color32[] c)
        {
            for (int i = 0; i < c.Length; i++) Write(i, new Color(c[i].r / 255f, c[i].g / 255f, c[i].b / 255f, c[i].a / 255f));
        }

        public Color32[] GetPixels32()
        {
            var c = new Color32[width * height];
            for (int i = 0; i < c.Length; i++)
            {
                Color p = Read(i);
                c[i] = new Color32(B(p.r), B(p.g), B(p.b), B(p.a));
            }
            return c;
        }

        public void SetPixels(Color[] c)
        {
            for (int i = 0; i < c.Length; i++) Write(i, c[i]);
        }

        public void SetPixel(int x, int y, Color c) => Write(y * width + x, c);

        /// <summary>Nothing to upload: there is no graphics card. The pixels stay as set; mip levels hold what SetPixelData put there.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Reads the active render target, where nothing is drawn: the area becomes opaque black.</summary>
        public void ReadPixels(Rect r, int x, int y)
        {
            for (int py = Math.Max(0, y); py < Math.Min(height, y + (int)r.height); py++)
                for (int px = Math.Max(0, x); px < Math.Min(width, x + (int)r.width); px++)
                    Write(py * width + px, new Color(0f, 0f, 0f, 1f));
        }

        internal void Fill(byte r, byte g, byte b, byte a)
        {
            for (int i = 0; i < width * height; i++) Write(i, new Color(r / 255f, g / 255f, b / 255f, a / 255f));
        }

        /// <summary>Takes a decoded image, top row first, as RGBA with 8 bits a channel.</summary>
        internal void Take(byte[] rgba, int w, int h)
        {
            Init(w, h, TextureFormat.RGBA32);
            for (int y = 0; y < h; y++) Buffer.BlockCopy(rgba, y * w * 4, levels[0], (h - 1 - y) * w * 4, w * 4);
        }

        /// <summary>The pixels as RGBA with 8 bits a channel, top row first, as image files hold them.</summary>
        internal byte[] TopDownRgba()
        {
            Color32[] c = GetPixels32();
            var rgba = new byte[c.Length * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 p = c[y * width + x];
                    int o = ((height - 1 - y) * width + x) * 4;
                    rgba[o] = p.r; rgba[o + 1] = p.g; rgba[o + 2] = p.b; rgba[o + 3] = p.a;
                }
            return rgba;
        }

        static byte B(float v) => (byte)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f);

        Color Read(int i)
        {
            byte[] p = levels[0];
            int o = i * Bytes(format);
            switch (format)
            {
                case TextureFormat.R8: return new Color(p[o] / 255f, 0f, 0f, 1f);
                case TextureFormat.RGB24: return new Color(p[o] / 255f, p[o + 1] / 255f, p[o + 2] / 255f, 1f);
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(p, o), 0f, 0f, 1f);
                case TextureFormat.RGHalf: return new Color(Half(BitConverter.ToUInt16(p, o)), Half(BitConverter.ToUInt16(p, o + 2)), 0f, 1f);
                default: return new Color(p[o] / 255f, p[o + 1] / 255f, p[o + 2] / 255f, p[o + 3] / 255f);
            }
        }

        void Write(int i, Color c)
        {
            byte[] p = levels[0];
            int o = i * Bytes(format);
            switch (format)
            {
                case TextureFormat.R8: p[o] = B(c.r); break;
                case TextureFormat.RGB24: p[o] = B(c.r); p[o + 1] = B(c.g); p[o + 2] = B(c.b); break;
                case TextureFormat.RFloat: BitConverter.GetBytes(c.r).CopyTo(p, o); break;
                case TextureFormat.RGHalf:
                    BitConverter.GetBytes(Mathf.FloatToHalf(c.r)).CopyTo(p, o);
                    BitConverter.GetBytes(Mathf.FloatToHalf(c.g)).CopyTo(p, o + 2);
                    break;
                default: p[o] = B(c.r); p[o + 1] = B(c.g); p[o + 2] = B(c.b); p[o + 3] = B(c.a); break;
            }
        }

        static float Half(ushort h)
        {
            int e = (h >> 10) & 31, m = h & 1023;
            float v = e == 0 ? m / 16777216f : e == 31 ? (m == 0 ? float.PositiveInfinity : float.NaN) : (1f + m / 1024f) * (float)Math.Pow(2, e - 15);
            return (h & 0x8000) != 0 ? -v : v;
        }
    }

    /// <summary>PNG and JPG to and from textures; the instance forms (tex.LoadImage, tex.EncodeToJPG) are these extensions.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, which takes the image's size; false when the bytes are no image.</summary>
        public static bool LoadImage(this Texture2D t, byte[] d)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(d, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            t.Take(img.Data, img.Width, img.Height);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D t) => Encode(t.TopDownRgba(), t.width, t.height, 0);

        public static byte[] EncodeToJPG(this Texture2D t, int q) => Encode(t.TopDownRgba(), t.width, t.height, q);

        /// <summary>PNG of raw RGBA rows given bottom row first, as a texture holds them.</summary>
        public static byte[] EncodeArrayToPNG(Array a, GraphicsFormat f, uint w, uint h, uint rb = 0)
        {
            int row = (int)(rb != 0 ? rb : w * 4);
            var src = new byte[Buffer.ByteLength(a)];
            Buffer.BlockCopy(a, 0, src, 0, src.Length);
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++) Buffer.BlockCopy(src, y * row, rgba, (int)((h - 1 - y) * w * 4), (int)w * 4);
            return Encode(rgba, (int)w, (int)h, 0);
        }

        /// <summary>Top-down RGBA to PNG (q = 0) or to JPG of quality q.</summary>
        static byte[] Encode(byte[] rgba, int w, int h, int q)
        {
            using (var ms = new MemoryStream())
            {
                var writer = new StbImageWriteSharp.ImageWriter();
                if (q > 0) writer.WriteJpg(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, q);
                else writer.WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>The screen as a texture of the screen's size. Nothing is rendered here, so it is opaque black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.Fill(0, 0, 0, 255);
            return t;
        }
    }

    public struct RenderTextureDescriptor
    {
        internal int width, height, depth;
        internal GraphicsFormat format;

        public RenderTextureDescriptor(int w, int h, GraphicsFormat f, int d)
        {
            width = w; height = h; format = f; depth = d;
            enableRandomWrite = false;
        }

        public bool enableRandomWrite { get; set; }
    }

    /// <summary>A render target. Nothing is drawn here, so it keeps only its settings.</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int d, GraphicsFormat f)
        {
            width = w;
            height = h;
        }

        public static RenderTexture active { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }

        public bool Create() => true;

        public void Release() { }

        public static RenderTexture GetTemporary(RenderTextureDescriptor d) =>
            new RenderTexture(d.width, d.height, d.depth, d.format) { enableRandomWrite = d.enableRandomWrite };

        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f) =>
            new RenderTexture(w, h, d, GraphicsFormat.R8G8B8A8_SRGB);

        public static void ReleaseTemporary(RenderTexture t) { }
    }
}

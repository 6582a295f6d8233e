/*
 * Gathers small drawing helpers: colour and vector extension methods, uploads of raw RGBA bytes to
 * mipmapped textures, and a mesh builder. Pixels holds the bytes and settings that Draw.Texture or
 * Draw.TextureKeepingCover turn into a texture. MeshData collects vertex streams and per-submesh
 * index lists that ToMesh copies into a Unity Mesh.
 */
using System;
using UnityEngine;

namespace GameOrient
{
    /// <summary>
    /// Smått om tegning som Unity ikke har.
    /// </summary>
    internal static class Draw
    {
        /// <summary>
        /// A full turn in radians.
        /// </summary>
        public const float Tau = (float)(Math.PI * 2);

        public static Color Lerp(this Color a, Color b, float t) => Color.LerpUnclamped(a, b, t);
        /// <summary>
        /// Moves each channel a fraction k toward black and keeps alpha: 0.8 with k = 0.25 gives
        /// 0.6.
        /// </summary>
        public static Color Darkened(this Color c, float k) => new Color(c.r * (1 - k), c.g * (1 - k), c.b * (1 - k), c.a);
        /// <summary>
        /// Moves each channel a fraction k toward white: 0.6 with k = 0.5 gives 0.8.
        /// </summary>
        public static Color Lightened(this Color c, float k) => new Color(c.r + (1 - c.r) * k, c.g + (1 - c.g) * k, c.b + (1 - c.b) * k, c.a);
        public static Vector2 Lerp(this Vector2 a, Vector2 b, float t) => a + (b - a) * t;
        public static float DistanceTo(this Vector2 a, Vector2 b) => Vector2.Distance(a, b);
        /// <summary>
        /// Rotates counter-clockwise by an angle in radians: (1, 0) by π/2 gives (0, 1).
        /// </summary>
        public static Vector2 Rotated(this Vector2 v, float angle)
        {
            float cs = Mathf.Cos(angle), sn = Mathf.Sin(angle);
            return new Vector2(v.x * cs - v.y * sn, v.x * sn + v.y * cs);
        }
        /// <summary>
        /// The angle is in radians and is turned into degrees for AngleAxis.
        /// </summary>
        public static Vector3 Rotated(this Vector3 v, Vector3 axis, float angle)
            => Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis) * v;

        /// <summary>
        /// GPU-opplasting, med mipmap og trilineær filtrering.
        /// </summary>
        public static Texture2D Texture(byte[] rgba, int w, int h, bool colour, bool repeat, string name)
        {
            // The last argument marks the texture as linear when it is not colour data, so values
            // such as masks skip sRGB conversion.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, !colour) { name = name };
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            // rgba must hold w*h*4 bytes in RGBA order.
            t.SetPixelData(rgba, 0);
            // Unity builds the mip levels, and then the CPU copy is released.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>
        /// Som Texture, men med mipmap som ikke visker ut tegningen: hvert nivå får
        /// samme andel piksler over <paramref name="cutoff"/> som originalen.
        /// </summary>
        public static Texture2D TextureKeepingCover(byte[] rgba, int w, int h, float cutoff, string name)
        {
            // Returns the fraction of pixels whose alpha, multiplied by scale, reaches cutoff.
            float Cover(float[] f, float scale)
            {
                int n = 0;
                for (int i = 0; i < f.Length / 4; i++) if (f[i * 4 + 3] * scale >= cutoff) n++;
                return (float)n / (f.Length / 4);
            }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            var f0 = new float[w * h * 4];
            for (int i = 0; i < f0.Length; i++) f0[i] = rgba[i] / 255f;
            // The coverage that every mip level tries to match.
            float target = Cover(f0, 1f);

            t.SetPixelData(rgba, 0);
            int mw = w, mh = h;
            var src = f0;
            // Each level is built by hand from the level above, not by Unity.
            for (int level = 1; level < t.mipmapCount; level++)
            {
                // Halves each side, never going below 1.
                int nw = Math.Max(1, mw / 2), nh = Math.Max(1, mh / 2);
                var f = new float[nw * nh * 4];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                    {
                        float s = 0, g = 0, b = 0, a = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                // Clamping keeps the 2x2 block inside odd or single-pixel sources;
                                // with a width of 1, both columns read x = 0.
                                int sx = Math.Min(mw - 1, 2 * x + dx), sy = Math.Min(mh - 1, 2 * y + dy);
                                int i = 4 * (sy * mw + sx);
                                float ga = src[i + 3];
                                // Colour is weighted by alpha, so transparent texels do not pull
                                // the average toward their own RGB.
                                s += src[i] * ga; g += src[i + 1] * ga; b += src[i + 2] * ga; a += ga;
                            }
                        int o = 4 * (y * nw + x);
                        if (a > 1e-5f) { f[o] = s / a; f[o + 1] = g / a; f[o + 2] = b / a; }
                        else
                        {
                            // Gjennomsiktig rundt tegningen — farga spiller ingen rolle for cutoff,
                            // men 0 er svart, og i noe som filtreres står svarte firkanter inn
                            int i = 4 * (Math.Min(mh - 1, 2 * y) * mw + Math.Min(mw - 1, 2 * x));
                            // Copies the colour of the block's top-left texel, so filtering does
                            // not blend in black.
                            f[o] = src[i]; f[o + 1] = src[i + 1]; f[o + 2] = src[i + 2];
                        }
                        // Alpha is the plain average of the four texels before it is scaled up.
                        f[o + 3] = a / 4f;
                    }
                // Alpha skaleres opp til det er samme andel dekket som i originalen.
                float lo = 1f, hi = 16f;
                // Fourteen halvings of [1, 16] narrow the scale to about 0.001. hi ends at the
                // smallest tested scale whose coverage reaches the target, or stays at 16 if none
                // does.
                for (int it = 0; it < 14; it++)
                {
                    float scale = (lo + hi) / 2f;
                    if (Cover(f, scale) < target) lo = scale;
                    else hi = scale;
                }
                var px = new byte[nw * nh * 4];
                for (int i = 0; i < nw * nh; i++)
                {
                    for (int c = 0; c < 3; c++) px[4 * i + c] = (byte)Mathf.Clamp(f[4 * i + c] * 255f + 0.5f, 0f, 255f);
                    // Stores alpha multiplied by the found scale, rounded and clamped to 0–255.
                    px[4 * i + 3] = (byte)Mathf.Clamp(f[4 * i + 3] * hi * 255f + 0.5f, 0f, 255f);
                }
                t.SetPixelData(px, level);
                // The next level is built from the unscaled float data, not from the rounded
                // bytes.
                src = f; mw = nw; mh = nh;
            }
            // updateMipmaps is false so the handmade levels are kept.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }
    }

    /// <summary>
    /// Rå RGBA-piksler som kan lastes opp som tekstur.
    /// </summary>
    internal sealed class Pixels
    {
        /// <summary>
        /// Raw bytes in RGBA order, W*H*4 long.
        /// </summary>
        public byte[] Rgba;
        public int W, H;
        public bool Colour, Repeat;
        public string Name;
        public Texture2D ToTexture() => Draw.Texture(Rgba, W, H, Colour, Repeat, Name);

        public Texture2D ToTextureKeepingCover(float cutoff) => Draw.TextureKeepingCover(Rgba, W, H, cutoff, Name);
    }

    /// <summary>
    /// Hjørner, normaler, UV-er og trekanter; <c>ToMesh</c> gir Unity et mesh.
    /// </summary>
    internal sealed class MeshData
    {
        public readonly System.Collections.Generic.List<Vector3> Verts = new System.Collections.Generic.List<Vector3>();
        public readonly System.Collections.Generic.List<Vector3> Normals = new System.Collections.Generic.List<Vector3>();
        public readonly System.Collections.Generic.List<Vector4> Tangents = new System.Collections.Generic.List<Vector4>();
        public readonly System.Collections.Generic.List<Vector2> Uvs = new System.Collections.Generic.List<Vector2>();
        public readonly System.Collections.Generic.List<Vector2> Uvs2 = new System.Collections.Generic.List<Vector2>();
        public readonly System.Collections.Generic.List<Color> Colors = new System.Collections.Generic.List<Color>();
        public readonly System.Collections.Generic.List<int[]> Subs = new System.Collections.Generic.List<int[]>();
        public string Name;

        public Mesh ToMesh()
        {
            var m = new Mesh();
            m.name = Name;
            // A Verts count above 65000 switches to 32-bit indices, since 16-bit indices stop at
            // 65535.
            m.indexFormat = Verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(Verts);
            // Optional streams are set only when filled; each filled list must have one entry per
            // vertex.
            if (Normals.Count > 0) m.SetNormals(Normals);
            if (Tangents.Count > 0) m.SetTangents(Tangents);
            if (Uvs.Count > 0) m.SetUVs(0, Uvs);
            if (Uvs2.Count > 0) m.SetUVs(1, Uvs2);
            if (Colors.Count > 0) m.SetColors(Colors);
            m.subMeshCount = Subs.Count;
            // Each entry in Subs is one submesh's triangle list. Bounds are calculated once
            // afterwards instead of on every call.
            for (int i = 0; i < Subs.Count; i++) m.SetTriangles(Subs[i], i, false);
            m.RecalculateBounds();
            return m;
        }
    }
}

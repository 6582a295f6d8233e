/*
 * Computes a shadow texture for the terrain height grid and the tree crowns with a compute shader.
 * It publishes the result as the global _SunBake texture, with texel size and strength in
 * _SunBakeInfo. The constructor uploads heights and crowns once. Follow bakes again only when the
 * sun has turned more than one degree, and Bake runs the Clear, Splat and March kernels in that
 * order over two shared temporary integer textures. Dispose releases the GPU objects and zeroes
 * the info vector.
 */
using System;
using UnityEngine;

namespace GameOrient
{
    // Skyggene fra terrenget og trærne bakes på GPU, og bakes på nytt når sola har flyttet seg.
    public sealed class SunBake : IDisposable
    {
        static readonly int InfoId = Shader.PropertyToID("_SunBakeInfo");
        static readonly int TexId = Shader.PropertyToID("_SunBake");

        readonly ComputeShader cs;
        readonly int size;
        readonly float highest;
        readonly ComputeBuffer trees;
        readonly int treeCount;
        readonly Texture2D heights;
        readonly RenderTexture shade;
        Vector3 bakedFor;

        public SunBake(World w, Vector4[] crowns, ComputeShader shader)
        {
            cs = shader; size = w.Size;
            float max = float.MinValue;
            foreach (var h in w.H) if (h > max) max = h;
            // The ceiling passed as _Highest is the tallest height sample plus 45, so a peak of
            // 300 gives 345.
            highest = max + 45f;

            treeCount = crowns.Length;
            // A compute buffer needs at least one element, so an empty crown list still gets a
            // one-element buffer with no data, and Splat is then never dispatched. A stride of 16
            // bytes fits one Vector4 per crown.
            trees = new ComputeBuffer(Math.Max(1, treeCount), 16);
            if (treeCount > 0) trees.SetData(crowns);

            heights = new Texture2D(size, size, TextureFormat.RFloat, false, true)
                { name = "Skyggehøyder", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Raw floats, point-sampled and clamped, so each texel is exactly one grid sample;
            // Apply with the second argument true drops the CPU copy.
            heights.SetPixelData(w.H, 0);
            heights.Apply(false, true);

            shade = new RenderTexture(size, size, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8_UNorm)
            {
                name = "Bakte skygger",
                enableRandomWrite = true, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, useMipMap = false
            };
            shade.Create();

            // The y component is the shadow strength, which starts at zero so the bake has no
            // strength until Follow sees a usable sun.
            Shader.SetGlobalTexture(TexId, shade);
            Shader.SetGlobalVector(InfoId, new Vector4(1f / size, 0f, 0f, 0f));
        }

        // Sola følges: tegnes på nytt når den har vridd seg nok.
        public void Follow(Light sun)
        {
            // A missing, disabled, shadowless or dark sun sets the strength to zero but keeps the
            // last bake.
            if (sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None || sun.intensity <= 0f)
            { Shader.SetGlobalVector(InfoId, new Vector4(1f / size, 0f, 0f, 0f)); return; }

            var toSun = -sun.transform.forward;
            // bakedFor is zero until the first bake, which forces one on the first usable call.
            if (bakedFor == Vector3.zero || Vector3.Angle(toSun, bakedFor) > 1f) Bake(toSun);

            Shader.SetGlobalVector(InfoId, new Vector4(1f / size, sun.shadowStrength, 0f, 0f));
        }

        void Bake(Vector3 toSun)
        {
            bakedFor = toSun;
            // Horizontal direction toward the sun with z negated, then normalised; a sun almost
            // straight overhead falls back to (1, 0).
            var dir = new Vector2(toSun.x, -toSun.z);
            float horizontal = dir.magnitude;
            if (horizontal < 1e-4f) dir = new Vector2(1f, 0f); else dir /= horizontal;
            // Rise per unit of horizontal run toward the sun, capped at 1000; a sun 45 degrees up
            // gives 1, and _ToSun.w is then sqrt(2), the 3D length of one unit step.
            float slope = Mathf.Min(horizontal < 1e-4f ? 1000f : toSun.y / horizontal, 1000f);
            var desc = new RenderTextureDescriptor(size, size, UnityEngine.Experimental.Rendering.GraphicsFormat.R32_UInt, 0) { enableRandomWrite = true };
            var top = RenderTexture.GetTemporary(desc);
            var bottom = RenderTexture.GetTemporary(desc);

            try
            {
                int k0 = cs.FindKernel("Clear"), k1 = cs.FindKernel("Splat"), k2 = cs.FindKernel("March");
                // Rounds up to whole 8 by 8 thread groups, so a size of 513 gives 65 groups per
                // axis.
                int groups = (size + 7) / 8;
                cs.SetInt("_Size", size);
                cs.SetInt("_TreeCount", treeCount);
                cs.SetFloat("_Highest", highest);
                cs.SetInt("_Steps", 230);
                cs.SetVector("_ToSun", new Vector4(dir.x, dir.y, slope, Mathf.Sqrt(1f + slope * slope)));
                cs.SetTexture(k0, "_Top", top); cs.SetTexture(k0, "_Bottom", bottom);
                cs.Dispatch(k0, groups, groups, 1);

                cs.SetTexture(k1, "_H", heights);
                cs.SetBuffer(k1, "_Trees", trees);
                cs.SetTexture(k1, "_Top", top); cs.SetTexture(k1, "_Bottom", bottom);
                // Trees are spread over groups of 64, so 130 crowns give 3 groups.
                if (treeCount > 0) cs.Dispatch(k1, (treeCount + 63) / 64, 1, 1);

                cs.SetTexture(k2, "_H", heights);
                cs.SetTexture(k2, "_Top", top); cs.SetTexture(k2, "_Bottom", bottom);
                cs.SetTexture(k2, "_Out", shade);
                cs.Dispatch(k2, groups, groups, 1);
            }
            finally
            {
                // The temporaries return to the pool even if a dispatch throws; only shade keeps
                // the result.
                RenderTexture.ReleaseTemporary(top);
                RenderTexture.ReleaseTemporary(bottom);
            }
        }

        public void Dispose()
        {
            // Zeroing the global info also zeroes the strength before the texture is destroyed.
            Shader.SetGlobalVector(InfoId, Vector4.zero);
            trees?.Release();
            if (heights != null) UnityEngine.Object.Destroy(heights);
            if (shade != null) { shade.Release(); UnityEngine.Object.Destroy(shade); }
        }
    }
}

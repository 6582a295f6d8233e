/*
 * Lays footprints behind a moving player on snow and draws them all in one instanced call. Update
 * turns position samples into alternating left and right prints, one per stride, and writes each
 * into a fixed-size GPU ring buffer. Draw renders as many instances as are stored. Clear only
 * resets the counters, so old entries get overwritten in place.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameOrient;

// Footprints in the snow, kept in a ring buffer on the GPU: two Vector4 per print.

internal sealed class Footprints : IDisposable
{   const int Most = 8192;
    /// <summary>
    /// Stride is the distance moved per print; Apart is the sideways offset of each foot from the
    /// path.
    /// </summary>
    const float Stride = 1.25f, Apart = 0.11f;
    const float FadeFrom = 45f, FadeTo = 80f;
    readonly World w; readonly Func<float, float, float> groundHeight;
    readonly Mesh quad; readonly Material mat; readonly ComputeBuffer buffer;
    /// <summary>
    /// next is the ring slot written next, count is how many slots hold prints, and left is the
    /// side of the last print.
    /// </summary>
    int count; int next; bool left;
    Vector2? last;
    readonly MaterialPropertyBlock props = new();
    readonly Vector4[] one = new Vector4[2];

    public Footprints(World w, Shader shader, Func<float, float, float> groundHeight)
    {   this.w = w; this.groundHeight = groundHeight;
        mat = new Material(shader) { name = "Fotspor" };
        mat.SetFloat("_FadeFrom", FadeFrom);
        mat.SetFloat("_FadeTo", FadeTo);
        // Each print takes two slots of 16 bytes each, one Vector4 apiece.
        buffer = new ComputeBuffer(Most * 2, 16);
        quad = new Mesh { name = "Fotspor" };
        quad.SetVertices(new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(.5f, 0, .5f), new Vector3(-.5f, 0, .5f) });
        quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        // The shared quad's bounds are unused for culling, since Draw passes its own world bounds.
        quad.bounds = new(Vector3.zero, Vector3.one);
    }

    public void Update(Vector2 pos, float fallen)
    {   if (last is not { } previous) { last = pos; return; }
        var delta = pos - previous;
        float gone = delta.magnitude;
        // A jump of more than 5 resets the reference point without laying a print.
        if (gone > 5f) { last = pos; return; }                // Teleported.
        // last is not updated here, so short moves add up until a full stride has been covered.
        if (gone < Stride) return;
        last = pos;
        if (fallen <= .05f) return;                           // No tracks without snow.
        var dir = delta / gone;
        var side = new Vector2(-dir.y, dir.x);
        left = !left;                                         // Left and right in turn.
        var at = pos + side * (left ? -Apart : Apart);
        float ground = groundHeight(at.x, at.y);
        float dx = groundHeight(at.x + .15f, at.y) - groundHeight(at.x - .15f, at.y);
        float dz = groundHeight(at.x, at.y + .15f) - groundHeight(at.x, at.y - .15f);
        // The slope comes from central differences over 0.30. The z term flips sign because world
        // z is the negative of map y.
        var normal = new Vector3(-dx / .30f, 1f, dz / .30f).normalized;
        float angle = Mathf.Atan2(dir.x, -dir.y);            // Heading of the foot.
        one[0] = new Vector4(at.x, ground, -at.y, angle);
        // Only the x and z of the normal are stored, along with the snow depth and a 1 or 0 flag
        // for the left foot.
        one[1] = new Vector4(normal.x, normal.z, fallen, left ? 1f : 0f);
        buffer.SetData(one, 0, 2 * next, 2);
        // After 8192 prints the oldest are overwritten, and count stays capped at Most.
        next = (next + 1) % Most;
        count = Math.Min(Most, count + 1);
    }

    public void Clear() { count = 0; next = 0; }

    public void Draw()
    {   if (count == 0) return;
        props.SetBuffer("_Prints", buffer);
        // The bounds cover the whole map and a 4000-tall span, so the batch isn't culled while
        // prints are on screen.
        var bounds = new Bounds(new Vector3(w.Size / 2f, 0f, -w.Size / 2f), new Vector3(w.Size, 4000f, w.Size));
        Graphics.DrawMeshInstancedProcedural(quad, 0, mat, bounds, count, props, ShadowCastingMode.Off, false, 0, null, LightProbeUsage.BlendProbes);
    }

    public void Dispose()
    {   buffer.Release();
        UnityEngine.Object.Destroy(quad);
        UnityEngine.Object.Destroy(mat);
}   }

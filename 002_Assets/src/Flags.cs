/*
 * Places three-sided control flags on the terrain and works out where their code labels appear on
 * screen. Add and AddAt both go through Putter, which builds the flag mesh and its three materials
 * once and returns a function that spawns one object per flag at map position (x, y), standing at
 * world (x, height, -y). Model assembles that mesh through Tri and Quad, and its three submeshes
 * line up with the three materials. Spot is shared by Add and Labels, so a label sits over the
 * same pushed-out point where a cliff control's flag stands.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using Color = UnityEngine.Color;

namespace GameOrient;

internal static class Flags
{
    const float Top = 0.95f, Side = 0.30f, Stake = 0.012f;
    const float LabelReach = 6f, FinishReach = 45f, Retro = 30f;

    public static void Add(Transform parent, World w, Course c, Shader shader) { var put = Putter(parent, w, shader);
        // The model repeats every 120 degrees, so turns in [0, 120) give every distinct look; code
        // 31 gives 31 * 47 = 1457, and 1457 % 120 = 17 degrees.
        foreach (var post in c.Controls) { var p = Spot(post); put($"Post {post.Code}", p.X, p.Y, post.Code * 47 % 120); }
        put("Mål", c.Finish.X, c.Finish.Y, 0f);
    }

    public static void AddAt(Transform parent, World w, IEnumerable<Vector2> spots, Shader shader)
    {   var put = Putter(parent, w, shader); int i = 0;
        // The name is built first, so i is already incremented when the turn is worked out: the
        // first spot is named 1 and turned 47 degrees.
        foreach (var p in spots) put($"Sted {++i}", p.x, p.y, i * 47 % 120);
    }

    static Action<string, float, float, float> Putter(Transform parent, World w, Shader shader) // One model, three coats.
    {   var mesh = Model().ToMesh();
        // Material order must match the submesh order in Model: white, orange, stake. The stake's
        // retro value is 0 and the others use Retro.
        var mats = new[] { Coat("Flagg hvit", new Color(250, 250, 245) / 255f), Coat("Flagg oransje", new Color(240, 100, 20) / 255f), Coat("Flaggstokk", new Color(70, 70, 70) / 255f, 0f) };
        return (name, x, y, turn) =>
        {   var o = new GameObject(name); o.transform.SetParent(parent, false);
            o.transform.position = new Vector3(x, w.Height(x, y), -y);
            o.transform.rotation = Quaternion.Euler(0f, turn, 0f);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterials = mats;
        };

        // Local function that captures the shader passed to Putter.
        Material Coat(string name, Color col, float retro = Retro) { var m = new Material(shader); m.name = name; m.SetColor("_BaseColor", col); m.SetFloat("_Retro", retro); return m; }
    }

    static MeshData Model() { var m = new MeshData { Name = "Postflagg" };
        var white = new List<int>(); var orange = new List<int>(); var stake = new List<int>();
        // The circumradius of an equilateral triangle is side / sqrt(3), so each panel is Side
        // wide.
        float r = Side / Mathf.Sqrt(3f);
        float k = 0.65f;
        // Each panel spans heights k to Top and is split along a diagonal into an upper white
        // triangle and a lower orange one.
        for (int x = 0; x < 3; x++)
        {   var a0 = x * 120 * Mathf.Deg2Rad; var a1 = (x + 1) * 120 * Mathf.Deg2Rad;
            var p0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * r; var p1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * r;
            var up = Vector3.Cross(Vector3.up, p0 - p1).normalized;
            // Swapping the corners also keeps the winding consistent with the flipped normal.
            if (Vector3.Dot(up, p0 + p1) < 0) { (p1, p0) = (p0, p1); up = -up; } // Normal points outward.
            var apex = p1 + Vector3.up * Top; var apex1 = p0 + Vector3.up * Top;
            var knee = p1 + Vector3.up * k;   var knee1 = p0 + Vector3.up * k;
            Tri(m, white,  apex, apex1, knee, up);
            Tri(m, orange, apex1, knee1, knee, up);
        }
        for (int x = 0; x < 4; x++) // The stake.
        {   var a0 = x * 90 * Mathf.Deg2Rad; var a1 = (x + 1) * 90 * Mathf.Deg2Rad;
            var p0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * Stake; var p1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * Stake;
            // Four outward-facing sides of a thin square post that rises 0.03 above the panels.
            Quad(m, stake, p1 + Vector3.up * (Top + 0.03f), p0 + Vector3.up * (Top + 0.03f), p1, p0, (p0 + p1).normalized);
        }
        m.Subs.Add(white.ToArray()); m.Subs.Add(orange.ToArray()); m.Subs.Add(stake.ToArray());
        return m;
    }

    /// <summary>
    /// Adds each triangle twice, once per side, each copy offset 0.001 along its own normal. The
    /// back copy has reversed winding, so both faces render with correct lighting and don't
    /// z-fight.
    /// </summary>
    static void Tri(MeshData m, List<int> idx, Vector3 a, Vector3 b, Vector3 c, Vector3 n) { foreach (var side in new[] { n, -n }) // Both sides, nudged apart.
        { int i0 = m.Verts.Count;
            m.Verts.Add(a + side * 0.001f); m.Verts.Add(b + side * 0.001f); m.Verts.Add(c + side * 0.001f);
            for (int j = 0; j < 3; j++) m.Normals.Add(side);
            if (side == n) { idx.Add(i0); idx.Add(i0 + 1); idx.Add(i0 + 2); }
            else           { idx.Add(i0); idx.Add(i0 + 2); idx.Add(i0 + 1); }
        }
    }

    static void Quad(MeshData m, List<int> idx, Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br, Vector3 n)
    { int i0 = m.Verts.Count;
        m.Verts.Add(tl); m.Verts.Add(tr); m.Verts.Add(bl); m.Verts.Add(br);
        for (int j = 0; j < 4; j++) m.Normals.Add(n);
        // Two triangles, (tl, tr, bl) and (tr, br, bl), share the diagonal tr to bl.
        idx.Add(i0); idx.Add(i0 + 1); idx.Add(i0 + 2); idx.Add(i0 + 1); idx.Add(i0 + 3); idx.Add(i0 + 2);
    }

    /// <summary>Where the flag goes. Where the control is, or for a cliff control, pushed out so it stands clear of the cliff.
    /// The position is used for where it stands, and the name over the screen.</summary>
    public static PointF Spot(Post post)
    {   var f = post.Feature;
        if (f.Kind != FeatureKind.Cliff) return post.Pos;
        float nx = -Mathf.Sin(f.Angle), ny = Mathf.Cos(f.Angle);
        float dx = post.Pos.X - f.X, dy = post.Pos.Y - f.Y;
        // along and across are the control's offsets in the feature's frame: along the direction
        // given by the angle, and across its normal (-sin, cos).
        float along = dx * Mathf.Cos(f.Angle) + dy * Mathf.Sin(f.Angle);
        float across = dx * nx + dy * ny;
        float limit = -(World.CliffLean(f, along) + Cliffs.Back + Cliffs.BlockOut + Side + 0.4f);
        // Moves the point along the normal until across equals limit. For example, across -0.5 and
        // limit -2 shift it by -1.5, which lands it at -2; points already at or past limit stay
        // put.
        return across <= limit ? post.Pos : new PointF(post.Pos.X + nx * (limit - across), post.Pos.Y + ny * (limit - across));
    }

    /// <summary>Screen positions of the names of controls within reach, in front of the camera and not hidden by the ground.</summary>
    public static List<(Vector2 At, string Text)> Labels(World w, Course c, Camera cam)
    {  var shown = new List<(Vector2 At, string Text)>(); var eye = cam.transform.position;
        var controls = new List<(PointF At, string Text, float Reach)>();
        foreach (var post in c.Controls) controls.Add((Spot(post), post.Code.ToString(), LabelReach));
        controls.Add((c.Finish, "Finish", FinishReach));
        foreach (var (at, text, reach) in controls)
        {   var top = new Vector3(at.X, w.Height(at.X, at.Y) + Top + 0.25f, -at.Y);
            var come = (top - eye).magnitude;
            // Reach is checked on horizontal distance only: 6 for controls and 45 for the finish.
            if (new Vector2(top.x - eye.x, top.z - eye.z).magnitude > reach) continue;
            var screen = Panini.WorldToScreenPoint(cam, top);
            // A depth of zero or less means the point is behind the camera.
            if (screen.z <= 0) continue;
            bool hidden = false; for (float t = 1; t < come - 0.5f && !hidden; t++) // Step along the line of sight, a meter at a time.
            {  var q = Vector3.Lerp(eye, top, t / come); hidden = w.Height(q.x, -q.z) > q.y; }
            // Screen y is flipped so that the origin is at the top-left.
            if (!hidden) shown.Add((new Vector2(screen.x, Screen.height - screen.y), text));
        }
        return shown;
} }

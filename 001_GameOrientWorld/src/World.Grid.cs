/*
 * Looks up terrain in a flat row-major grid, gives localized names for terrain kinds, and prunes
 * trees stored in per-cell buckets. Tree pruning near points first maps each circle's bounding box
 * to the 32 m cells it overlaps, then filters each touched bucket once against every circle
 * reaching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameOrient;

/// <summary>The world: size, terrain grid, tree index (grid by 32 m cells).</summary>
public sealed partial class World
{
    /// <summary>Terrain at ground plane position (clamped to the map edges).</summary>
    public Ground GroundAt(float x, float y)
    {
        // Casting truncates and the clamp keeps the cell on the map: x = -0.5 gives 0, and x =
        // Size + 3 gives Size - 1.
        int a = Math.Clamp((int)x, 0, Size - 1), b = Math.Clamp((int)y, 0, Size - 1);
        return G[b * Size + a];
    }

    public static string Name(Ground g) => g switch
    {
        Ground.Path => Lang.T("Sti", "Footpath", "Stig"),
        Ground.Open => Lang.T("Åpen mark", "Open land", "Öppen mark"),
        Ground.Forest => Lang.T("Lettløpt skog", "Easy forest", "Lättlöpt skog"),
        Ground.Marsh => Lang.T("Myr", "Marsh", "Myr"),
        Ground.Green => Lang.T("Tett skog", "Dense forest", "Tät skog"),
        _ => Lang.T("Vann", "Water", "Vatten"),
    };

    /// <summary>Remove all trees whose tile intersects any of the control circles (radius <paramref name="r" />).</summary>
    public void RemoveTreesNear(IEnumerable<System.Drawing.PointF> points, float r)
    {
        // Comparing squared distances avoids a square root; the strict > below removes a tree
        // lying exactly at distance r.
        float r2 = r * r;
        int bk = Buckets;
        var affected = new Dictionary<int, List<System.Drawing.PointF>>();
        foreach (var p in points)
        {
            // With p.X = 70 and r = 10, the columns run from 60/32 = 1 to 80/32 = 2.
            int c0 = Math.Clamp((int)((p.X - r) / 32), 0, bk - 1), c1 = Math.Clamp((int)((p.X + r) / 32), 0, bk - 1);
            int r0 = Math.Clamp((int)((p.Y - r) / 32), 0, bk - 1), r1 = Math.Clamp((int)((p.Y + r) / 32), 0, bk - 1);
            for (int q = r0; q <= r1; q++)
                for (int c = c0; c <= c1; c++)
                {
                    int i = q * bk + c;
                    // A cell gathers every point whose box overlaps it.
                    if (!affected.TryGetValue(i, out var l)) affected[i] = l = new List<System.Drawing.PointF>();
                    l.Add(p);
                }
        }
        foreach (var (i, pts) in affected)
        {
            var bucket = Trees[i];
            // The bucket array is replaced only when at least one tree falls inside some circle.
            if (!bucket.All(t => pts.All(p => (t.X - p.X) * (t.X - p.X) + (t.Y - p.Y) * (t.Y - p.Y) > r2)))
                Trees[i] = bucket.Where(t => pts.All(p => (t.X - p.X) * (t.X - p.X) + (t.Y - p.Y) * (t.Y - p.Y) > r2)).ToArray();
        }
    }

    /// <summary>Remove trees standing in water.</summary>
    private void RemoveTreesByWater()
    {
        for (int i = 0; i < Trees.Length; i++)
            if (Trees[i].Any(t => IsWater(t.X, t.Y)))
                Trees[i] = Trees[i].Where(t => !IsWater(t.X, t.Y)).ToArray();
    }
}

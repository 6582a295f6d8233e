using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GameOrient;
using Xunit;

/// <summary>A world read from a small .ekte map written here: a slope rising to the south with two knolls,
/// a 6 m cliff, a pond, a marsh, a footpath (y 150) crossing a track (x 300), and a stream (x 450) under the footpath.</summary>
public class RealWorldTests
{
    const int N = 600;
    static readonly Lazy<World> world = new Lazy<World>(Read);

    static World Read()
    {
        string file = Path.Combine(Path.GetTempPath(), $"gameorient-{Guid.NewGuid():N}.ekte");
        using (var w = new BinaryWriter(File.Create(file)))
        {
            w.Write("OEKT".ToCharArray()); w.Write(3); w.Write(N); w.Write(0.0); w.Write(0.0);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float h = 100 + 0.08f * y + 6f * Math.Clamp((y - 248f) / 2f, 0f, 1f) * Math.Clamp(Math.Min(x - 40f, 160f - x) / 20f, 0f, 1f);
                    foreach (var (cx, cy) in new[] { (220f, 330f), (420f, 420f) })
                        h += 4f * MathF.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / 72f);
                    w.Write(h);
                }
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    w.Write((byte)((x - 220) * (x - 220) + (y - 90) * (y - 90) < 225 ? RealGround.Water
                        : x >= 130 && x < 170 && y >= 440 && y < 480 ? RealGround.Marsh : RealGround.Forest));
            w.Write(2);
            w.Write((byte)PathKind.Footpath); w.Write(2); w.Write(30f); w.Write(150f); w.Write(570f); w.Write(150f);
            w.Write((byte)PathKind.Track); w.Write(2); w.Write(300f); w.Write(30f); w.Write(300f); w.Write(570f);
            w.Write(0);                                   // no boulders
            w.Write(100f); w.Write(150f);                 // the start
            w.Write(new byte[N * N]); w.Write(0);         // no canopy, no trees
            w.Write(1); w.Write(2); w.Write(450f); w.Write(40f); w.Write(450f); w.Write(560f);
        }
        try { return World.FromReal(file, null); }
        finally { File.Delete(file); }
    }

    [Fact]
    public void RealMapGivesFeaturesAndACourseOnThem()
    {
        var w = world.Value;
        var knoll = w.Features.Single(f => f.Kind == FeatureKind.Knoll && World.Dist(new PointF(f.X, f.Y), new PointF(220, 330)) < 2);
        var pond = w.Features.Single(f => f.Kind == FeatureKind.Pond);
        Assert.Contains(w.Features, f => f.Kind == FeatureKind.Cliff && Math.Abs(f.Y - 249.5f) < 2 && f.Size > 5);
        var junction = Assert.Single(w.Junctions);
        Assert.True(World.Dist(new PointF(junction.X, junction.Y), new PointF(300, 150)) < 0.5f);

        var pts = new List<PointF> { new(100, 150), new(knoll.FlagX, knoll.FlagY), new(300.4f, 150.3f), new(pond.FlagX, pond.FlagY), new(520, 150) };
        var course = Course.FromPoints(w, pts, null, Course.CurrentRules);

        Assert.Equal(new[] { knoll, junction, pond }, course.Controls.Select(c => c.Feature));
        Assert.Equal(new PointF(knoll.FlagX, knoll.FlagY), course.Controls[0].Pos);
        Assert.Equal(4, course.FastestTimes.Count);
        Assert.All(course.FastestTimes, t => Assert.InRange(t, 1f, 10000f));
    }

    [Fact]
    public void PathFromTheMapIsFoundBesideIt()
    {
        var w = world.Value;
        Assert.Equal(PathKind.Track, w.PathKindAt(303, 400));
        Assert.InRange(w.PathDistAt(303, 400), 2.9f, 3.1f);
        Assert.Equal(PathKind.Track, w.OnPath(300.4f, 400));
        Assert.Equal(PathKind.None, w.OnPath(303, 400));
        Assert.Equal(PathKind.None, w.PathKindAt(320, 400));
    }

    [Fact]
    public void StreamIsBridgedWhereThePathCrossesAndStopsARunnerElsewhere()
    {
        var w = world.Value;
        Assert.InRange(w.StreamDistAt(452, 300), 1.9f, 2.1f);
        var bridge = Assert.Single(w.Bridges);
        Assert.True(World.Dist(new PointF((bridge.A.X + bridge.B.X) / 2, (bridge.A.Y + bridge.B.Y) / 2), new PointF(450, 150)) < 1);
        Assert.Equal(World.Speed(PathKind.Footpath), w.SpeedAt(450, 150));
        Assert.Equal(0.01f, w.SpeedAt(450, 300));
        Assert.True(w.MapHeight(300 * N + 450) > w.H[300 * N + 450]); // the channel is cut into the ground
    }

    [Fact]
    public void SegDistMeasuresToTheNearestPointOfTheSegment()
    {
        PointF a = new(0, 0), b = new(10, 0);
        Assert.Equal(3f, World.SegDist(new PointF(4, 3), a, b));
        Assert.Equal(5f, World.SegDist(new PointF(13, 4), a, b));
        Assert.Equal(5f, World.SegDist(new PointF(3, 4), a, a));
    }

    [Fact]
    public void HillsAndTheMapSlowTheRunnerByThePaces()
    {
        Assert.Equal(1f, World.HillFactor(0));
        Assert.Equal(World.TrackPace / 400f, World.HillFactor(0.10f), 4);
        Assert.Equal(World.DownhillFactor, World.HillFactor(-0.10f));
        Assert.True(World.HillFactor(-0.30f) < 1f);
        Assert.Equal(World.MapFactor, World.MapCost(World.MapFactor, 1f));
        Assert.Equal(1f, World.MapCost(World.MapFactor, (float)World.TrackPace / World.MapFreePace));
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GameOrient;
using Xunit;

namespace GameOrient.Tests;

/// <summary>World.Generate, the terrain maker: one small world shared by the tests (800 m, the size of the
/// game's preview world and the smallest that holds every kind of ground and water), and the courses made on it.</summary>
public sealed class GenerateTests
{
    const int Seed = 1, Size = 800;
    static MapRecipe Recipe => new() { Ponds = MapRecipe.MaxPonds, Streams = MapRecipe.Many };
    static readonly Lazy<World> Made = new(() => World.Generate(Seed, Size, null, Recipe));

    [Fact]
    public void MakesEveryKindOfGroundAndACourseOnItsFeatures()
    {
        var w = Made.Value;
        int cells = Size * Size;
        foreach (var g in new[] { Ground.Forest, Ground.Open, Ground.Green, Ground.Marsh, Ground.Water })
            Assert.Contains(g, w.G);
        Assert.True(w.MaxH - w.MinH > 20);
        Assert.Contains(w.Rock, r => r >= 85); // bare rock
        Assert.Contains(w.Scree, s => s > 0);
        Assert.Contains(w.Tussock, t => t > 0);
        Assert.NotEmpty(w.Streams);
        Assert.Contains(w.StreamD, d => d < 20);
        Assert.Contains(w.Ford, f => f == 1);
        Assert.True(w.Trees.Sum(b => b.Length) > cells / 100);
        Assert.Contains(w.Sun, s => s > 0);
        Assert.Contains(w.Sky, s => s > 0);
        Assert.Equal(cells, w.Tex.Length);
        foreach (var k in new[] { FeatureKind.Knoll, FeatureKind.Depression, FeatureKind.Cliff, FeatureKind.Boulder, FeatureKind.Pond, FeatureKind.Reentrant })
            Assert.Contains(w.Features, f => f.Kind == k);

        var course = Course.Create(w, CourseSpec.Sprint, 3, null, null, Course.CurrentRules);
        var places = Course.Places(w, null);
        Assert.NotEmpty(course.Controls);
        foreach (var post in course.Controls)
        {
            Assert.Contains(post.Feature, places);
            Assert.Equal(new PointF(post.Feature.FlagX, post.Feature.FlagY), post.Pos);
            Assert.NotEqual(Ground.Water, w.GroundAt(post.Pos.X, post.Pos.Y));
        }
        var drawn = Course.FromPoints(w, course.Points().ToList(), null, Course.CurrentRules);
        Assert.Equal(course.Controls.Select(p => p.Feature), drawn.Controls.Select(p => p.Feature));
    }

    [Fact]
    public void WaterNeverStandsAboveTheLandBesideIt()
    {
        // Away from the stream channels cut through a shore, every cell beside a pond stands as high as its water.
        var w = Made.Value;
        var ponds = w.Features.Where(f => f.Kind == FeatureKind.Pond).ToList();
        Assert.NotEmpty(ponds);
        foreach (var p in ponds)
        {
            var water = Body(w, (int)p.Y * Size + (int)p.X);
            foreach (int i in water)
                foreach (int j in new[] { i - 1, i + 1, i - Size, i + Size })
                    if (w.G[j] != Ground.Water && w.StreamD[j] >= 100)
                        Assert.True(w.H[j] >= w.H[i] - 0.5f, $"shore at ({j % Size}, {j / Size}) lies {w.H[i] - w.H[j]:F2} m below the pond");
        }
    }

    [Fact]
    public void PathsOfEveryKindMeetAtJunctions()
    {
        var w = Made.Value;
        foreach (var k in new[] { PathKind.Track, PathKind.Footpath, PathKind.Trail })
            Assert.Contains(k, w.PathKinds);
        Assert.NotEmpty(w.Bridges);
        Assert.NotEmpty(w.Junctions);
        foreach (var j in w.Junctions)
        {
            var at = new PointF(j.X, j.Y);
            int ways = w.Paths.Count(p => Enumerable.Range(1, p.Count - 1).Any(s => World.SegDist(at, p[s - 1], p[s]) < 2.5f));
            Assert.True(ways >= 2, $"junction at ({j.X:F0}, {j.Y:F0}) lies on {ways} way(s)");
        }
    }

    [Fact]
    public void TheSameSeedMakesTheSameWorld()
    {
        var w = Made.Value;
        var again = World.Generate(Seed, Size, null, Recipe);
        Assert.Equal(w.H, again.H);
        Assert.Equal(w.G, again.G);
        Assert.Equal(w.Rock, again.Rock);
        Assert.Equal(w.Start, again.Start);
        Assert.Equal(w.Features.Select(f => (f.Kind, f.X, f.Y, f.FlagX, f.FlagY)), again.Features.Select(f => (f.Kind, f.X, f.Y, f.FlagX, f.FlagY)));
        Assert.Equal(w.Trees.Sum(b => b.Length), again.Trees.Sum(b => b.Length));
    }

    // The water cells joined to a cell of it.
    static List<int> Body(World w, int start)
    {
        var seen = new HashSet<int> { start };
        var todo = new Stack<int>(seen);
        var body = new List<int>();
        while (todo.Count > 0)
        {
            int i = todo.Pop();
            body.Add(i);
            foreach (int j in new[] { i - 1, i + 1, i - Size, i + Size })
                if (w.G[j] == Ground.Water && seen.Add(j)) todo.Push(j);
        }
        return body;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GameOrient;
using UnityEngine;
using Xunit;

namespace GameOrient.Tests;

// The scenery reads the game's statics (Things and PowerLines on the map, Quality, Music.Rate), which a game run
// in a test beside it would change: these tests run alone.
[CollectionDefinition(nameof(SceneryTests), DisableParallelization = true)]
public sealed class SceneryCollection { }

/// <summary>The scenery and sound classes the game draws and plays on a world: PowerLines, Plants, Scree, Music,
/// TreeTextures and the constellation figures. The world is OwnClassesTests' Steinbuåsen, read back from its cache
/// as a copy of its own, since the power lines clear their trees from it.</summary>
[Collection(nameof(SceneryTests))]
public sealed class SceneryTests
{
    static readonly Lazy<World> Kept = new(() =>
    {
        _ = OwnClassesTests.Made.Value;
        return WorldCache.Get(OwnClassesTests.Seed, OwnClassesTests.Size, OwnClassesTests.Dir, out _);
    });

    [Fact]
    public void PowerLinePolesBlockTheRunnerAndTheGateUnderTheWiresIsClearOfTrees()
    {
        var w = Kept.Value;
        PowerLines.Place(w, null, 2);
        var lines = PowerLines.Current;
        Assert.Equal(2, lines.Count);
        foreach (var p in lines.SelectMany(l => l))
        {
            Assert.NotEqual(Ground.Water, w.GroundAt(p.X, p.Y));
            Assert.True(PowerLines.Blocks(p.X + 0.3f, p.Y), $"pole at ({p.X:F1}, {p.Y:F1})");
            Assert.False(PowerLines.Blocks(p.X + 0.4f, p.Y));
        }
        var (a, b) = (lines[0][1], lines[0][2]);
        float len = Mathf.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        float mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, sx = -(b.Y - a.Y) / len, sy = (b.X - a.X) / len;
        bool Covers(float off, float margin) => PowerLines.Covers(mx + sx * off, my + sy * off, margin);
        Assert.False(PowerLines.Blocks(mx, my));
        Assert.True(Covers(3.9f, 0f) && Covers(-3.9f, 0f) && Covers(4.5f, 0.6f));
        Assert.False(Covers(4.1f, 0f) || Covers(-4.1f, 0f) || Covers(4.7f, 0.6f));
        foreach (var l in lines)
            for (int i = 1; i < l.Count; i++)
            {
                var (p, q) = (new System.Drawing.PointF(l[i - 1].X, l[i - 1].Y), new System.Drawing.PointF(l[i].X, l[i].Y));
                Assert.DoesNotContain(w.Trees.SelectMany(t => t), t => World.SegDist(new System.Drawing.PointF(t.X, t.Y), p, q) < 3.5f);
            }

        PowerLines.Clear();   // as for Topptur: nothing stands
        Assert.Empty(PowerLines.Current);
        Assert.False(PowerLines.Blocks(a.X, a.Y) || PowerLines.Covers(mx, my, 0f));
    }

    [Fact]
    public void PlantsAreLaidAroundTheRunnerAfterAStepOrAJumpTheSameEachTimeAndNeverWhereNothingGrows()
    {
        var w = Kept.Value;
        const float reach = 30f;
        var start = new Vector2(400f, 400f);
        var plan = Plants.Prepare(w, start, reach);
        var squares = plan.Squares;   // the runner's plants lay into them
        var first = squares.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        using var plants = new Plants(w, plan, Shader.Find("GameOrient/Plant"));
        plants.Update(start, true);

        // 6 m east a square comes within reach: not laid before the runner has gone 8 m, or jumped
        var near = new Vector2(406f, 400f);
        var east = ((int)((near.x + reach) / 16), (int)(near.y / 16));
        plants.Update(near, false);
        Assert.Equal(first.Keys.OrderBy(k => k), squares.Keys.OrderBy(k => k));
        plants.Update(near, true);
        Assert.Contains(east, squares.Keys);

        var away = new Vector2(600f, 500f);
        plants.Update(away, false);
        Assert.Contains(((int)(away.x / 16), (int)(away.y / 16)), squares.Keys);
        Assert.DoesNotContain(first.Keys, squares.ContainsKey);   // left far behind: forgotten
        var laid = squares.Values.SelectMany(l => l).ToList();
        Assert.NotEmpty(laid);
        foreach (var p in laid)
        {
            float x = p.At.x, y = -p.At.z;
            var (d, half, _, _, _, _) = w.StreamAt(x, y);
            Assert.True(w.GroundAt(x, y) != Ground.Water && d >= half + 0.1f && w.OnPath(x, y, 0.05f) == PathKind.None && !w.InScree(x, y),
                $"a plant at ({x:F1}, {y:F1})");
            Assert.Equal(w.Height(x, y), p.At.y);
        }

        plants.Update(start, false);
        foreach (var (key, list) in first) Assert.Equal(list, squares[key]);
    }

    [Fact]
    public void ScreeStonesLieOnTheWorldsScreeAndBankStonesAtTheWatersEdge()
    {
        var w = Kept.Value;
        int n = w.Size;
        var stones = Stones(Scree.Prepare(w));
        Assert.All(stones, s => Assert.True(w.Scree[(int)s.y * n + (int)s.x] >= 0.15f * 255, $"a stone at ({s.x:F1}, {s.y:F1})"));
        var perCell = stones.GroupBy(s => (int)s.y * n + (int)s.x).ToDictionary(g => g.Key, g => g.Count());
        var full = Enumerable.Range(0, n * n).Where(i => w.Scree[i] == 255).ToList();
        Assert.NotEmpty(full);
        Assert.All(full, i => Assert.InRange(perCell.GetValueOrDefault(i), 1, 2));   // about 1.6 a square metre

        var banks = Stones(Scree.PrepareBanks(w));
        Assert.NotEmpty(banks);
        foreach (var s in banks)
        {
            var (d, half, _, _, _, _) = w.StreamAt(s.x, s.y);
            Assert.True(d < half + 1f && w.OnBridge(s.x, s.y, 0.5f) == null, $"a bank stone at ({s.x:F1}, {s.y:F1})");
        }
    }

    // The stones of a plan, each checked to lie in its tile's box.
    static List<Vector3> Stones(Scree.Plan plan)
    {
        var all = new List<Vector3>();
        foreach (var (box, half, data) in plan.Tiles)
            foreach (var shape in data)
                for (int i = 0; i < shape.Length; i += 2)
                {
                    var at = shape[i];
                    Assert.True(Math.Abs(at.x - box.center.x) <= half.x && Math.Abs(at.y - box.center.y) <= half.y && Math.Abs(at.z - box.center.z) <= half.z);
                    all.Add(new Vector3(at.x, -at.z, at.y));
                }
        return all;
    }

    [Fact]
    public void MusicAddsItsTuneWhilePlayingAndNothingOnceItHasFadedOut()
    {
        Music.Rate = 44100;
        var (tune, same) = (new Music(), new Music());
        float[] Under() => Enumerable.Repeat(0.5f, 44100).ToArray();
        var buf = Under();
        tune.Render(buf, 1f);
        Assert.All(buf, v => Assert.Equal(0.5f, v));

        // walking: no drums, so two tunes play alike; one laid on silence, the other on what the forest had
        tune.Playing = same.Playing = true;
        var alone = new float[44100];
        tune.Render(alone, 1f);
        same.Render(buf, 1f);
        Assert.Contains(alone, v => Math.Abs(v) > 0.01f);
        Assert.All(alone, v => Assert.InRange(v, -1f, 1f));
        for (int i = 0; i < buf.Length; i++) Assert.Equal(alone[i], buf[i] - 0.5f, 1e-6f);

        tune.Playing = false;   // it glides out, then stays silent
        var tail = new float[4 * 44100];
        tune.Render(tail, 1f);
        Assert.Contains(tail.Take(4410), v => Math.Abs(v) > 0.01f);
        Assert.All(tail.Skip(3 * 44100), v => Assert.InRange(v, -1e-3f, 1e-3f));
        buf = Under();
        tune.Render(buf, 1f);
        Assert.All(buf, v => Assert.Equal(0.5f, v));
    }

    [Fact]
    public void TreeTexturesAreCutOutCardsAndBarkThatWrapsAndNoPhotoWhereNoneShips()
    {
        foreach (var card in new[] { TreeTextures.SpruceBranch(), TreeTextures.PineTuft(), TreeTextures.LeafSpray() })
        {
            var alpha = Enumerable.Range(0, card.W * card.H).Select(i => card.Rgba[4 * i + 3]).ToList();
            Assert.False(card.Repeat, card.Name);
            Assert.Contains((byte)0, alpha);
            Assert.Contains((byte)255, alpha);
        }
        foreach (var bark in new[] { TreeTextures.Bark(), TreeTextures.BirchBark() })
        {
            Assert.True(bark.Repeat, bark.Name);
            Assert.All(Enumerable.Range(0, bark.W * bark.H), i => Assert.Equal(255, bark.Rgba[4 * i + 3]));
        }
        Assert.Null(TreeTextures.BarkPhoto("finnes-ikke"));
    }

    [Fact]
    public void ConstellationFiguresRunThroughStarsOfTheConstellationDuskSkyNames()
    {
        var utc = new DateTime(2024, 1, 15, 20, 0, 0, DateTimeKind.Utc);
        Assert.Equal(ConstellationLines.All.Length, ConstellationLines.All.Select(c => c.id).Distinct().Count());
        foreach (var (id, lines) in ConstellationLines.All)
        {
            Assert.All(lines, l => Assert.True(l.Length >= 4 && l.Length % 2 == 0, id));
            var stars = lines.SelectMany(l => Enumerable.Range(0, l.Length / 2).Select(i => (ra: l[2 * i], dec: l[2 * i + 1]))).Distinct().ToList();
            int inside = stars.Count(s => DuskSky.ConstellationIdAt(DuskSky.SkyDir(s.ra, s.dec, utc), utc) == id);
            Assert.True(2 * inside > stars.Count, $"{id}: {inside} of {stars.Count} stars in it");
            Assert.Contains(stars, s => s.dec > -42.7);   // it rises where the game's sky is seen
        }
    }
}

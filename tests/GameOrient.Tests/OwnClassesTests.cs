using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameOrient;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The player's data folder for the whole run: GAMEORIENT_DATA, which the stand-in's Application reads once,
/// is set to a temp folder before any test runs, unless the run (or the game harness) names one already; a folder
/// made here is removed when the run ends.</summary>
static class TestData
{
    internal static string Folder => Environment.GetEnvironmentVariable("GAMEORIENT_DATA");

    [ModuleInitializer]
    internal static void Choose()
    {
        if (!string.IsNullOrEmpty(Folder)) return;
        string dir = Path.Combine(Path.GetTempPath(), "GameOrientTests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("GAMEORIENT_DATA", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }
}

/// <summary>The game's own keeping: worlds on disk (WorldCache), the Topptur world and its course, and snapshots.
/// The world is Steinbuåsen (rock and scree) at 800 m, made once in a folder of this run and shared with SceneryTests.</summary>
public sealed class OwnClassesTests
{
    internal const int Seed = 105, Size = 800;
    internal static readonly string Dir = Path.Combine(TestData.Folder, "Terreng-" + Guid.NewGuid().ToString("N"));
    static bool firstHit;
    // The first ask in the new folder makes the world and keeps it.
    internal static readonly Lazy<World> Made = new(() => WorldCache.Get(Seed, Size, Dir, out firstHit));

    [Fact]
    public void AWorldIsMadeKeptAndReadBackTheSame()
    {
        var made = Made.Value;
        Assert.False(firstHit);
        Assert.True(WorldCache.Has(Seed, Size, Dir));
        var back = WorldCache.Get(Seed, Size, Dir, out bool hit);
        Assert.True(hit);
        Same(made, back, "world");
        // a boulder is one of the features, not a copy of it
        Assert.NotEmpty(back.Boulders);
        Assert.All(back.Boulders, b => Assert.Contains(back.Features, f => ReferenceEquals(f, b)));
    }

    [Fact]
    public void AWorldKeptByOlderTerrainCodeIsMadeAgain()
    {
        string dir = Path.Combine(Dir, "eldre");
        int made = 0;
        World Make() { made++; return Made.Value; }
        WorldCache.GetPreview(dir, "x", Make);
        string kept = Assert.Single(Directory.GetFiles(dir));
        // one kept by an older MapVersion beside it, and the kept one as an older LooksVersion wrote it (after "GOVW", format, MapVersion)
        File.Copy(kept, kept.Replace($"-v{World.MapVersion}-", $"-v{World.MapVersion - 1}-"));
        var body = new MemoryStream();
        using (var gz = new GZipStream(File.OpenRead(kept), CompressionMode.Decompress)) gz.CopyTo(body);
        BitConverter.GetBytes(World.LooksVersion - 1).CopyTo(body.GetBuffer(), 12);
        using (var gz = new GZipStream(File.Create(kept), CompressionLevel.Fastest)) body.WriteTo(gz);

        WorldCache.GetPreview(dir, "x", Make);
        Assert.Equal(2, made);
        WorldCache.GetPreview(dir, "x", Make);
        Assert.Equal(2, made);
        Assert.Equal(new[] { kept }, Directory.GetFiles(dir));
    }

    // The game makes Topptur only at World.StandardSize (2400 m): about 45 s, once.
    [Fact]
    public void ToppturClimbsFromTheValleyToTheSummitPastItsViews()
    {
        string dir = Path.Combine(Dir, "topptur");
        try
        {
            var w = WorldCache.GetTopptur(dir, out Course c, out bool hit);
            Assert.False(hit);
            Assert.NotNull(Topptur.LastTiming);
            Assert.True(WorldCache.HasTopptur(dir));

            int n = w.Size, edge = 150;
            float top = Enumerable.Range(edge, n - 2 * edge).Max(y => Enumerable.Range(edge, n - 2 * edge).Max(x => w.H[y * n + x]));
            Assert.Equal(top, w.H[(int)c.Finish.Y * n + (int)c.Finish.X]);   // the summit: the highest cell
            Assert.InRange(World.Dist(c.Start, c.Finish), 800f, 1600f);
            var heights = c.Points().Select(p => w.Height(p.X, p.Y)).ToList();
            Assert.Equal(heights.OrderBy(h => h), heights);   // the views climb from the start to the summit
            Assert.InRange(c.Controls.Count, 1, 3);
            Assert.Equal(c.Controls.Count + 1, c.FastestRoutes.Count);
            Assert.All(c.FastestTimes, t => Assert.True(t > 0));

            // read back, the same tour: the times on it compare
            WorldCache.GetTopptur(dir, out Course again, out hit);
            Assert.True(hit);
            Assert.Equal(c.Points(), again.Points());
        }
        finally { Directory.Delete(dir, true); }   // not left to the end of the run
    }

    [Fact]
    public void ASnapshotIsSavedAndLoadedBack()
    {
        string dir = Path.Combine(Dir, "bilder");
        Directory.CreateDirectory(dir);
        // every field its own value, so one forgotten or read under another's name shows
        var s = new Snapshot();
        var fields = typeof(Snapshot).GetFields().Where(f => f.Name != nameof(Snapshot.Unclassified)).ToList();
        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            f.SetValue(s, f.FieldType == typeof(string) ? "Ørn " + i : f.FieldType == typeof(int) ? i + 2 : f.FieldType == typeof(float) ? i + 0.25f
                : f.FieldType == typeof(bool) ? i % 2 == 0 : (object)new DateTime(2024, 5, 1, 12, 30, i, DateTimeKind.Local));
        }
        s.Save(dir);
        var back = Snapshot.Load(s.JsonFile(dir));
        foreach (var f in fields) Assert.Equal(f.GetValue(s), f.GetValue(back));
        Assert.False(back.Unclassified);

        // a picture from before the classes: named as its file, no quality to set, and to be classified
        File.WriteAllText(Path.Combine(dir, "gammel.json"), "{\"X\": 12.5}");
        var old = Snapshot.Load(Path.Combine(dir, "gammel.json"));
        Assert.Equal(("gammel", "gammel", -1, 12.5f, null, true), (old.File, old.Name, old.Quality, old.X, old.Weather, old.Unclassified));
        File.WriteAllText(Path.Combine(dir, "ødelagt.json"), "{\"X\": ");
        Assert.Null(Snapshot.Load(Path.Combine(dir, "ødelagt.json")));
    }

    // The kept fields ([NonSerialized] ones are made again from the rest), deeply: lists item by item, features field by field.
    static void Same(object a, object b, string at)
    {
        if (a is World || a is Feature)
        {
            foreach (var f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsNotSerialized) Same(f.GetValue(a), f.GetValue(b), at + "." + f.Name);
        }
        else if (a is IEnumerable list && a is not string)
        {
            var x = list.Cast<object>().ToList();
            var y = ((IEnumerable)b).Cast<object>().ToList();
            Assert.True(x.Count == y.Count, $"{at}: {x.Count} read back as {y.Count}");
            for (int i = 0; i < x.Count; i++)
                if (!Equals(x[i], y[i])) Same(x[i], y[i], $"{at}[{i}]");
        }
        else Assert.True(Equals(a, b), $"{at}: {a} read back as {b}");
    }
}

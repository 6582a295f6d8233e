using System;
using System.IO;
using System.Linq;
using GameOrient;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The player's files (results, settings) and the language of the texts, through the world library.
/// Each test gets its own player folder and puts PlayerFolder and Lang.Code back as they were.</summary>
public sealed class WorldLibraryTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "GameOrientTests-" + Guid.NewGuid().ToString("N"));
    readonly string oldName = PlayerFolder.Name, oldCode = Lang.Code;

    // A rooted name takes the place of the whole AppData path.
    public WorldLibraryTests() => PlayerFolder.Name = folder;

    public void Dispose()
    {
        PlayerFolder.Name = oldName;
        Lang.Code = oldCode;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    static RunResult Run(CourseType type, Difficulty level) =>
        new(new DateTime(2024, 5, 1, 12, 30, 0), 7, type, level, 7500, 15, 7412.5f, 3601.25, 1, 3700,
            Splits: new[] { 60.5, 130.25 }, TimeScores: new[] { 80, 90 }, Points: new[] { 1.5f, 2.25f },
            Realistic: true, Dnf: true, Runner: "Kari");

    [Fact]
    public void ResultsAreKeptAndReadBack()
    {
        var run = Run(CourseType.Long, Difficulty.Hard);
        new ResultStore().Add(run);

        var back = new ResultStore();
        Assert.Null(back.Error);
        var r = Assert.Single(back.All);
        Assert.Equal(run with { Splits = null, TimeScores = null, Points = null }, r with { Splits = null, TimeScores = null, Points = null });
        Assert.Equal(run.Splits, r.Splits);
        Assert.Equal(run.TimeScores, r.TimeScores);
        Assert.Equal(run.Points, r.Points);
    }

    [Fact]
    public void AliasedKindsAreStoredUnderTheFullestNameAndReadBack()
    {
        new ResultStore().Add(Run(CourseType.OwnOnline, Difficulty.Default));

        string text = File.ReadAllText(Path.Combine(folder, "resultater.json"));
        Assert.Contains("\"Type\": \"Own\"", text);
        Assert.Contains("\"Level\": \"Medium\"", text);
        var r = Assert.Single(new ResultStore().All);
        Assert.Equal((CourseType.Own, Difficulty.Medium), (r.Type, r.Level));
        // an alias is no group of its own
        Assert.Equal(ResultStore.Groups.Length, ResultStore.Groups.Distinct().Count());
        Assert.Contains((CourseType.Own, Difficulty.Medium), ResultStore.Groups);
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        var s = new Settings { PaceSeconds = 210, WeatherChoice = "Fog", MapScale = 10000, Backdrop = Settings.Innsbruck, KompassDone = true };
        s.Save();

        var back = Settings.Load();
        Assert.True(File.Exists(Path.Combine(folder, "innstillinger.json")));
        Assert.Equal((210, "Fog", 10000, Settings.Innsbruck, true),
                     (back.PaceSeconds, back.WeatherChoice, back.MapScale, back.Backdrop, back.KompassDone));
    }

    [Fact]
    public void TextsFollowTheLanguageCode()
    {
        var post = new Post { Feature = new Feature { Kind = FeatureKind.Boulder, Where = "nordsiden" } };
        string Texts() => post.Placement + " | " + CourseSpec.TitleOf(CourseType.Custom, Difficulty.Hard) + " | " + Lang.T("Ruin", "Ruin (en)");

        Lang.Code = "no";
        Assert.Equal("På nordsiden av steinen | Egendefinert (vanskelig) | Ruin", Texts());
        Lang.Code = "en";
        Assert.Equal("On the north side of the boulder | Custom (hard) | Ruin (en)", Texts());
        Lang.Code = "sv";   // a text with no Swedish reads the Norwegian
        Assert.Equal("På norra sidan av stenen | Egen (svår) | Ruin", Texts());
    }
}

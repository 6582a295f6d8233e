using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The results, the map workshop, the settings, the language and the info pages, from the main menu
/// with the keys and clicks a player uses. Kept runs are laid down through the game's own ResultStore (as a race's
/// KeepResult keeps them); what a page keeps is read back from its file, as the next start reads it. Each test puts
/// back what it changed, so that the other tests meet the game as it starts.</summary>
[Collection(Game.Name)]
public sealed class MenuTests(Game game)
{
    static ResultStore Results => (ResultStore)typeof(Main).GetField("results", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    static int Granlia => Maps.At(0).Seed;
    static int Svartkollen => Maps.At(1).Seed;

    static RunResult Keep(int seed, CourseType type, bool real, string runner, int minutes, float[] points = null)
    {
        var run = new RunResult(DateTime.Now.AddMinutes(-minutes), seed, type, Difficulty.Easy, 2500, 2, 2500, minutes * 60, 0,
            minutes * 60, Points: points, Realistic: real, Runner: runner);
        Results.Add(run);
        if (points != null)     // and its route, straight from point to point, as a finished race leaves it
        {
            var legs = Enumerable.Range(1, points.Length / 2 - 1).Select(i => new List<PointF>
                { new(points[2 * i - 2], points[2 * i - 1]), new(points[2 * i], points[2 * i + 1]) }).ToList();
            RunMaps.SaveRoutes(Results.MapFolder, run, legs,
                legs.Select((_, i) => new List<double> { run.Time * i / legs.Count, run.Time * (i + 1) / legs.Count }).ToList(), legs);
        }
        return run;
    }

    static void Forget(params RunResult[] runs)
    {
        foreach (var r in runs) { Results.Remove(r); RunMaps.Delete(Results.MapFolder, r); }
    }

    /// <summary>Frames until a file the game writes in the background is there.</summary>
    void UntilFile(string path)
    {
        var clock = Stopwatch.StartNew();
        while (!File.Exists(path) && clock.Elapsed.TotalSeconds < 30) game.Play("frames 10");
        Assert.True(File.Exists(path), path);
    }

    /// <summary>An own course on Granlia: a start, two controls on the nearest features to the middle, and a finish.</summary>
    static readonly Lazy<float[]> OwnCourse = new(() =>
    {
        World w = WorldCache.Get(Granlia, 3600, WorldCache.Folder(), out _);
        var on = Course.Places(w, null).OrderBy(f => Math.Abs(f.FlagX - 1800) + Math.Abs(f.FlagY - 1800)).Take(2).ToArray();
        return [on[0].FlagX - 80, on[0].FlagY, on[0].FlagX, on[0].FlagY, on[1].FlagX, on[1].FlagY, on[1].FlagX, on[1].FlagY + 80];
    });

    /// <summary>PlayerPrefs as the next start reads them: the stand-in's file in the data folder.</summary>
    static JsonElement Pref(string key)
    {
        var all = JsonDocument.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"))).RootElement;
        foreach (var kind in all.EnumerateObject())
            if (kind.Value.TryGetProperty(key, out var v)) return v;
        return default;
    }

    /// <summary>A click on the centre of the first text drawn that starts so, or at x on its line.</summary>
    string At(string text, float x = -1)
    {
        var (r, shown) = Engine.Texts.FirstOrDefault(t => t.Text.StartsWith(text, StringComparison.Ordinal));
        Assert.True(shown != null, $"'{text}' is not shown:\n{game.Screen}");
        return FormattableString.Invariant($"click {(x < 0 ? r.center.x : x):0} {r.center.y:0}");
    }

    /// <summary>Frames until the text is no longer drawn (a background job done), two minutes at most.</summary>
    void UntilGone(string text)
    {
        var clock = Stopwatch.StartNew();
        while (game.Shows(text) && clock.Elapsed.TotalSeconds < 120) game.Play("frames 10");
        Assert.False(game.Shows(text), text);
    }

    // 12: the three boxes filter the list: an area, then (the area let go) a mode.
    [Fact]
    public void ResultsListIsFilteredByAreaAndMode()
    {
        var a = Keep(Granlia, CourseType.Middle, false, "Kari", 30);
        var b = Keep(Svartkollen, CourseType.Sprint, true, "Ola", 20);
        try
        {
            game.Play("key 6");
            Assert.True(game.Shows("Svartkollen (1)") && game.Shows("Granlia · Middle") && game.Shows("Svartkollen · Sprint"), game.Screen);
            game.Play("key down", "frames 2");                          // the first area, Granlia
            Assert.True(game.Shows("Kari") && !game.Shows("Ola"), game.Screen);
            game.Play("key delete", "frames 2");
            game.Play(At("I'm an orienteer ("), "frames 2");
            Assert.True(game.Shows("Ola") && !game.Shows("Kari") && !game.Shows("Granlia · Middle"), game.Screen);
        }
        finally { Forget(a, b); }
        game.ToMainMenu();
    }

    // 13: a run on an own course of two controls is opened from the list; the arrows step to the other runner, Space
    // plays, Esc goes back to the list.
    [Fact]
    public void SavedRunsAreReplayedRunnerByRunner()
    {
        var a = Keep(Granlia, CourseType.Own, false, "Kari", 12, OwnCourse.Value);
        var b = Keep(Granlia, CourseType.Own, false, "Ola", 15, OwnCourse.Value);
        try
        {
            foreach (var r in new[] { a, b }) UntilFile(Path.Combine(Results.MapFolder, r.When.Ticks + "-ruter.txt"));
            game.Play("key 6");
            game.Play(At("Kari"), "until Kari ran 300");
            Assert.Equal(0, game.Get<int>("replayIndex"));
            game.Play("key right", "until Ola ran 10", "key space", "frames 30");
            Assert.Equal(1, game.Get<int>("replayIndex"));
            Assert.True((bool)typeof(MapView).GetField("playing", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Get<MapView>("mapView")));
            game.Play("key esc", "until Pace – straight line 10");
        }
        finally { Forget(a, b); }
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.ToMainMenu();
    }

    // 14: the green arrow asks who runs it once more, and Enter makes the same course again and starts it; the pause
    // menu goes back to the list.
    [Fact]
    public void RunItAgainStartsTheSameCourse()
    {
        var a = Keep(Granlia, CourseType.Own, false, "Kari", 25, OwnCourse.Value);
        try
        {
            game.Play("key 6");
            game.Play(At("Kari", 1098), "frames 2");
            Assert.True(game.Shows("Once more"), game.Screen);
            game.Play("key enter", "until Press ENTER when you are ready 600", "key enter");
            var race = game.StartWhenReady();
            Assert.Equal(Race.State.Running, race.Now);
            Assert.Equal(a.Points, race.Course.Points().SelectMany(p => new[] { p.X, p.Y }));
            game.Play("key esc", "key down", "key enter", "until Pace – straight line 10");
        }
        finally { Forget(a); }
        game.ToMainMenu();
    }

    // 15: the bin asks, Enter deletes: the run leaves resultater.json and its map picture leaves resultater-kart/.
    [Fact]
    public void DeletedRunLeavesTheFileWithItsMapPicture()
    {
        var a = Keep(Svartkollen, CourseType.Long, false, "Kari", 40);
        RunMaps.Save(Task.FromResult((new byte[] { 137, 80, 78, 71 }, 0, 0)), Results.MapFolder, a);
        string picture = Path.Combine(Results.MapFolder, a.When.Ticks + "-0-0.png");
        for (int i = 0; i < 100 && !File.Exists(picture); i++) game.Play("frames 10");
        Assert.True(File.Exists(picture));
        try
        {
            game.Play("key 6");
            game.Play(At("Kari", 1466), "frames 2");
            Assert.True(game.Shows("Delete the run?"), game.Screen);
            game.Play("key enter", "frames 2");
            Assert.DoesNotContain(new ResultStore().All, r => r.When == a.When);
            Assert.False(File.Exists(picture));
        }
        finally { Forget(a); }
        game.ToMainMenu();
    }

    // 16: the plus by «Who is racing?» opens the runners: a runner added and left empty is dropped, and at five the list
    // offers no more; the names are kept in PlayerPrefs.
    [Fact]
    public void RunnersAreKeptUpToFiveAndAnEmptyNameIsDropped()
    {
        string before = PlayerPrefs.GetString("GameOrient.Lopere");
        try
        {
            game.Play("key 2", "key 2", "until Who is racing? 10");
            var (head, _) = Engine.Texts.First(t => t.Text == "Who is racing?");
            string plus = FormattableString.Invariant($"click {head.x + Gfx.Measure("Who is racing?", 14, true).x + 20:0} {head.center.y:0}");
            game.Play(plus, "frames 2");
            foreach (string name in new[] { "Kari", "Ola", "Per", "" })
            {
                game.Play(At("+  Add a runner"), "frames 2");
                if (name != "") game.Play("type " + name);
            }
            Assert.False(game.Shows("+  Add a runner"), game.Screen);   // five rows, the last one empty
            game.Play("key enter", "frames 2");
            Assert.Equal("Guest\nKari\nOla\nPer", Pref("GameOrient.Lopere").GetString());
            game.Play(plus, "frames 2");
            game.Play(At("+  Add a runner"), "type Anne", "frames 2");
            Assert.False(game.Shows("+  Add a runner"), game.Screen);
            game.Play("key enter", "frames 2");
            Assert.Equal("Guest\nKari\nOla\nPer\nAnne", Pref("GameOrient.Lopere").GetString());
        }
        finally
        {
            PlayerPrefs.SetString("GameOrient.Lopere", before);
            PlayerPrefs.SetInt("GameOrient.Loper", 0);
            typeof(Menus).GetField("runners", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }
        game.ToMainMenu();
    }

    // 17: a name and a slider make an own map in slot 6; its world is made in the background, and it is kept in
    // egne-kart.json and offered in the course menu; a new landscape gives it a new world; then it is deleted, with its
    // world.
    [Fact]
    public void OwnMapIsMadeOfferedAndDeleted()
    {
        string file = Path.Combine(PlayerFolder.Path, "egne-kart.json");
        game.Play("key 3", "until Empty place 10", "key enter", "until Write a name first 10", "type Testmark", "key down",
            "key right", "key enter", "until The map is done 900", "key enter", "frames 2");
        MapInfo made = Maps.Own[0];
        Assert.True(made.Name == "Testmark" && made.Recipe.Open > new MapRecipe().Open, made.Recipe.Open.ToString());
        Assert.Contains("\"Testmark\"", File.ReadAllText(file));
        Assert.True(WorldCache.Has(made.Seed, 3600, WorldCache.Folder()));
        game.Play("key esc", "key 2", "key 2", "until 6.  Testmark 10", "key esc", "key esc", "key 3", "key enter", "frames 2");
        // A new landscape with the same mix: asked first, then a new world in place of the old one; back to the list, and
        // the map opened again.
        game.Play(At("New landscape"), "frames 2", "key enter", "until The map is done 900", "key enter", "key enter", "frames 2");
        MapInfo old = made;
        made = Maps.Own[0];
        Assert.True(made.Seed != old.Seed && made.Recipe.Open == old.Recipe.Open, made.Seed.ToString());
        Assert.True(WorldCache.Has(made.Seed, 3600, WorldCache.Folder()) && !WorldCache.Has(old.Seed, 3600, WorldCache.Folder()));
        string delete = At("Delete the map");
        game.Play(delete, "frames 2");
        Assert.True(game.Shows("Yes, delete"), game.Screen);
        game.Play(delete, "frames 2");
        Assert.Null(Maps.Own[0]);
        Assert.DoesNotContain("Testmark", File.ReadAllText(file));
        Assert.False(WorldCache.Has(made.Seed, 3600, WorldCache.Folder()));
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.ToMainMenu();
    }

    // 18: a step each of the map scale and the screen height, kept in innstillinger.json.
    [Fact]
    public void MapScaleAndScreenHeightAreKept()
    {
        var was = Settings.Load();
        game.Play("key 4", "key 1", "key right", "key down", "key right");
        Assert.Equal((was.MapScale + 500, was.ScreenHeightCm - 1), (Settings.Load().MapScale, Settings.Load().ScreenHeightCm));
        game.Play("key left", "key up", "key left");
        Assert.Equal((was.MapScale, was.ScreenHeightCm), (Settings.Load().MapScale, Settings.Load().ScreenHeightCm));
        game.ToMainMenu();
    }

    // 19: the real pace 10 s faster (PlayerPrefs) and the game pace a step up (innstillinger.json).
    [Fact]
    public void RealPaceAndGamePaceAreKept()
    {
        int real = Race.RealPace, pace = Settings.Load().PaceSeconds;
        game.Play("key 4", "key 2", "key right", "key down", "key right");
        Assert.Equal(real - 10, Pref("GameOrient.Referansefart").GetInt32());
        Assert.True(Settings.Load().PaceSeconds < pace, game.Screen);
        game.Play("key left", "key up", "key left");
        Assert.Equal((real, pace), (Pref("GameOrient.Referansefart").GetInt32(), Settings.Load().PaceSeconds));
        game.ToMainMenu();
    }

    // 20: the graphics quality, the backdrop chosen from the list over its preview, the volume and the music.
    [Fact]
    public void GraphicsBackdropSoundAndMusicAreKept()
    {
        var q = Quality.Now;
        int backdrop = Settings.Load().Backdrop, volume = ForestSound.Volume;
        game.Play("key 4", "key 3", "key right", "key down", "key enter", "until No scenery 10", "key 3");
        UntilGone("Making the scenery");
        Assert.NotNull(game.Get<World>("previewWorld"));
        game.Play("key enter", "key down", "key right", "key down", "key right", "frames 2");
        Assert.Equal(((int)q + 1) % 3, Pref("GameOrient.Grafikk").GetInt32());
        Assert.Equal(2, Settings.Load().Backdrop);
        Assert.Equal((volume + 1, 1), (Pref("GameOrient.Skoglyd").GetInt32(), Pref("GameOrient.Musikk").GetInt32()));
        game.Play("key left", "key up", "key left", "key up", "key enter", "key " + (backdrop + 1), "key enter", "key up", "key left");
        Assert.Equal((q, backdrop, volume, false), (Quality.Now, Settings.Load().Backdrop, ForestSound.Volume, ForestSound.MusicOn));
        game.ToMainMenu();
    }

    // 21: Dusk (a time of day under Clear) is chosen and shown over the forest behind the list.
    [Fact]
    public void WeatherAndTimeOfDayAreKeptAndPreviewed()
    {
        string was = Settings.Load().WeatherChoice;
        game.Play("key 4", "key 4", "until Dusk at 10");
        game.Play(At("Dusk at"), "frames 2");
        Assert.Equal("Dusk", Settings.Load().WeatherChoice);
        UntilGone("Making the forest to show the weather in");
        Assert.Equal("Dusk", game.Get<string>("previewChoice"));
        game.Play(At("Clear"), "frames 2");
        Assert.Equal(was, Settings.Load().WeatherChoice);
        game.ToMainMenu();
    }

    // 22-24: stop the clock, the compass kind and the mouse, each kept in PlayerPrefs.
    [Fact]
    public void TimingIsKept()
    {
        game.Play("key 4", "key 5", "key right");
        Assert.Equal(0, Pref("GameOrient.StoppKlokka").GetInt32());
        game.Play("key right");
        Assert.True(Race.HoldClock);
        game.ToMainMenu();
    }

    [Fact]
    public void CompassKindIsKept()
    {
        game.Play("key 4", "key 6", "key 1");
        Assert.Equal(0, Pref("GameOrient.Linjekompass").GetInt32());
        game.Play("key 2");
        Assert.True(MapView.LineCompass);
        game.ToMainMenu();
    }

    [Fact]
    public void MouseSteeringSpeedAndSidewaysTurnAreKept()
    {
        game.Play("key 4", "key 7", "key 2", "key 3", "key up", "key right");
        Assert.Equal((1, 1, 110), (Pref("GameOrient.MusStyrerBlikket").GetInt32(), Pref("GameOrient.MusSnur2").GetInt32(),
            Pref("GameOrient.MusFart").GetInt32()));
        game.Play("key left", "key 3", "key 1");
        Assert.Equal((false, false, 100), (MouseSettings.Steer, MouseSettings.Turns, MouseSettings.Speed));
        game.ToMainMenu();
    }

    // 26: the Norwegian flag turns the texts and is kept for the next start; the British one turns them back.
    [Fact]
    public void FlagTurnsTheLanguageAndItIsKept()
    {
        game.Play("click 1206 225", "frames 2");
        Assert.True(game.Shows("Innstillinger") && game.Shows("Avslutt spillet"), game.Screen);
        Assert.Equal("no", Pref("GameOrient.Language").GetString());
        game.Play("click 1321 225", "frames 2");
        Assert.True(game.Shows("Settings"), game.Screen);
        Assert.Equal("en", Pref("GameOrient.Language").GetString());
    }

    // 27-29: the commands list, the guide's tabs and the privacy page.
    [Fact]
    public void CommandsGuideAndPrivacyPagesShow()
    {
        game.Play("key 5");
        Assert.True(game.Shows("run forward") && game.Shows("the main menu (the clock stops)"), game.Screen);
        game.Play("key esc", "key 7");
        Assert.True(game.Shows("The aim"), game.Screen);
        game.Play(At("Compass"), "frames 2");
        Assert.True(game.Shows("North lines") && !game.Shows("The aim"), game.Screen);
        game.Play("key esc", "key 8");
        Assert.True(game.Shows("We don't know who you are, and we don't want to know."), game.Screen);
        game.ToMainMenu();
    }

    // 31: the mastery bar says what GameOrient-mestring.json holds; the version line is below.
    [Fact]
    public void MainPageShowsTheMasteryAndTheVersion()
    {
        game.Play("frames 2");
        Assert.True(game.Shows($"You master {Mastery.Score} % of the game") && game.Shows("Version: 0.1 - Latest version: "), game.Screen);
    }

    // 31: a mastery file that can't be read is not saved over when a step is reached (the map symbols page is read).
    [Fact]
    public void AnUnreadableMasteryFileIsNotSavedOver()
    {
        const string Broken = "{\"Mestring\": 30, \"Steg\": [\"lop\", ";
        string dir = Directory.CreateTempSubdirectory("gameorient-quit-").FullName;
        string file = Path.Combine(dir, "Lanmenia AS", "GameOrient-mestring.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Broken);
            QuitsIn(dir, "key 1", "key 2", "until Easy forest 10", "key esc", "until 1.1  Hike 10", "key esc",
                "until Quit the game 10", "key 0", "until Do you want to quit the game? 60", "key enter");
            Assert.Equal(Broken, File.ReadAllText(file));
        }
        finally { Directory.Delete(dir, true); }
    }

    // 32: 10 asks, Esc stays; 10 and Enter quit the game by itself, from the menu and from the menu of a walk on Granlia
    // (a player process of its own each: it ends the game).
    [Fact]
    public void QuitAsksAndQuits()
    {
        game.Play("key 0");
        Assert.True(game.Shows("Do you want to quit the game?"), game.Screen);
        game.Play("key esc", "frames 2");
        Assert.True(game.Shows("Quit the game"), game.Screen);
        Quits("key 0", "until Do you want to quit the game? 60", "key enter");
        Quits("key digit2", "key digit1", "until 2.1 Walk 10", "key enter", "until Start :) 1200", "key enter", "frames 30",
            "key m", "frames 2", "key 0", "until Do you want to quit? The walk is not saved. 60", "key enter");
    }

    /// <summary>Plays the script in a player process of its own, with the kept worlds: it quits before the script's end.</summary>
    static void Quits(params string[] script)
    {
        string dir = Directory.CreateTempSubdirectory("gameorient-quit-").FullName;
        try { QuitsIn(dir, script); }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>As <see cref="Quits"/>, with the run's files in <paramref name="dir"/>, kept after it.</summary>
    static void QuitsIn(string dir, params string[] script)
    {
        Directory.CreateSymbolicLink(Path.Combine(dir, "Terreng"), Game.Worlds);
        File.WriteAllLines(Path.Combine(dir, "quit.txt"), [.. script, "frames 3000", "screen"]);
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "GameOrient.slnx"))) d = d.Parent;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = d.FullName };
        start.ArgumentList.Add(Path.Combine(d.FullName, "stubs", "Player", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Player.dll"));
        start.ArgumentList.Add(Path.Combine(dir, "quit.txt"));
        start.Environment["GAMEORIENT_DATA"] = dir;
        using var p = Process.Start(start);
        string shown = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        Assert.Equal(0, p.ExitCode);
        Assert.DoesNotContain("screen, frame", shown);                // quit before the script's end
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The developer's tools, reached with Ctrl+G and the password in Dev.cs: the overlay, the developer
/// page, snapshots and the test keys. The races are on the real map Sognsvann (11.1), the quickest to make. Each test
/// turns developer mode off again, so that the other tests see the game as a player does.</summary>
[Collection(Game.Name)]
public sealed class DevToolsTests(Game game)
{
    [Fact]
    public void DevModeComesOnWithThePasswordAndShowsItsOverlay()
    {
        DevOff();
        TestJump.Unlocked = false;                                   // as at the start: the password is asked
        game.Play("key ctrl+g", "type nei", "key enter", "until Wrong password 10", "key esc");
        Assert.False(Dev.On);
        try
        {
            game.Play("key ctrl+g", "type jadda", "key enter", "until Developer mode on 10");
            Assert.True(game.Shows("DEV") && game.Shows("Developer"), game.Screen);
            game.Play("key ctrl+f8", "until FPS 10", "key ctrl+f8", "frames 2");
            Assert.DoesNotContain("FPS", game.Screen);
        }
        finally { DevOff(); }
        game.ToMainMenu();
    }

    [Fact]
    public void TheRealMapIsMadeFromTheShippedFileAndRacedOn()
    {
        Race race = StartReal();
        Assert.NotEmpty(Directory.GetFiles(WorldCache.Folder(), "ekte-sognsvann-*.verden"));
        Vector2 start = race.Pos;
        game.Play("key g", "hold up 120");
        Assert.True((race.Pos - start).magnitude > 5f && race.Time > 0, $"{race.Pos} {race.Time}");
        Assert.True(game.Shows("Map data © Kartverket"), game.Screen);
        EndRace();
    }

    // Making every missing map takes minutes a world, so the maps are all there (empty stand-ins where missing):
    // the smallest work, which the page answers without making anything.
    [Fact]
    public void MakingTheMissingMapAreasFindsNoneMissingWhenAllAreMade()
    {
        string dir = WorldCache.Folder();
        var placed = new List<string>();
        try
        {
            foreach (MapInfo m in Maps.All)
                foreach (string name in new[] { $"{m.Seed}-3600-v{World.MapVersion}-l{World.LooksVersion}-{(World.LightInTex ? "lys" : "ulys")}.verden" }
                             .Concat(new[] { "kart-{0}.png", "flyfoto-{0}.png", "drone-{0}.bin", "tall-{0}.json", "bakgrunn-{0}.png" }
                                 .Select(n => Maps.MenuTag + string.Format(n, m.Seed))))
                    if (!File.Exists(Path.Combine(dir, name)))
                    {
                        File.WriteAllBytes(Path.Combine(dir, name), []);
                        placed.Add(Path.Combine(dir, name));
                    }
            DevPage();
            game.Play("key digit2", "until All the map areas are made 10");
            game.ToMainMenu();
        }
        finally
        {
            placed.ForEach(File.Delete);
            DevOff();
        }
    }

    [Fact]
    public void TheDevelopersPageJumpsToAFeatureType()
    {
        Race race = StartReal();
        game.Play("key m");
        Click("Developer   ·");
        game.Play("key digit3", "until Feature type 10");
        for (int i = 0; i < 12 && !game.Shows("◀  Veikryss  ▶"); i++) game.Play("key right");
        Vector2 before = race.Pos;
        game.Play("key enter", "frames 2");
        Assert.Equal(Race.State.Running, race.Now);
        Assert.Contains(game.Get<World>("world").Junctions, j => Near(race.Pos, new Vector2(j.X, j.Y), 9.9f, 50.1f));
        Assert.NotEqual(before, race.Pos);
        EndRace();
    }

    // The north half of Sognsvann (384 m; the page draws 3600 m on its 960 points), where its controls would be. (Its
    // start stays where the map has it: with no start kept 400 m from the edges, PickStart falls back on the map's.)
    [Fact]
    public void AnAreaToAvoidIsSavedAndTheCourseKeepsOutOfIt()
    {
        string file = Path.Combine(Application.streamingAssetsPath, "Unnga", RealMap.Seed + ".json");
        bool folderWas = Directory.Exists(Path.GetDirectoryName(file));
        try
        {
            DevPage();
            game.Play("key digit4", "until Click points round an area 5");
            Click("Sognsvann");
            game.Play("click 41 61", "click 150 61", "click 150 111", "click 41 111", "key enter", "until The area is made 5");
            Click("Save and close");
            game.Play("until Saved: 1 area(s) 5");
            Assert.True(File.Exists(file));
            game.Play("key digit1", "until Press ENTER when you are ready 300");
            PointF[] area = Assert.Single(Avoid.For(RealMap.Seed));
            Assert.InRange(area.Max(p => p.Y), 185f, 195f);
            Assert.DoesNotContain(game.Get<Course>("course").Points(), p => Course.Inside([area], p));
            game.Play("key esc");
            Click("Back to the menu");
            game.ToMainMenu();
        }
        finally
        {
            Avoid.Save(RealMap.Seed, []);
            if (!folderWas && Directory.Exists(Path.GetDirectoryName(file))) Directory.Delete(Path.GetDirectoryName(file));
            DevOff();
        }
    }

    [Fact]
    public void ASnapshotIsKeptWithItsRecipeAndTakesTheGameBackThere()
    {
        string folder = Path.Combine(TestData.Folder, "snapshots");
        Race race = StartReal();
        Vector2 at = race.Pos;
        game.Play("key f11", "until Folder for the pictures 10");
        game.Play(Enumerable.Repeat("key backspace", 40).Append("type " + folder).Append("key enter").ToArray());
        Click("New picture");
        game.Play("type Ved starten", "key enter", "until Saved: Ved starten 30");
        foreach (string kept in new[] { "ved-starten.png", "ved-starten.json", "klassifiseringer.json" })
            Assert.True(File.Exists(Path.Combine(folder, kept)), kept);
        Snapshot shot = Snapshot.Load(Path.Combine(folder, "ved-starten.json"));
        Assert.Equal(RealMap.Seed, shot.Seed);
        Assert.True((new Vector2(shot.X, shot.Y) - at).magnitude < 0.01f, $"{at} {shot.X} {shot.Y}");

        game.Play("key esc", "key f7", "until Jump to a control (test) 5", "key enter");
        Assert.NotEqual(at, race.Pos);
        game.Play("key f11", "until Ved starten 10", "key down", "key enter", "frames 2");
        Assert.True((race.Pos - at).magnitude < 0.01f, $"{at} {race.Pos}");
        EndRace();
    }

    [Fact]
    public void TheTestKeysMoveTheRunnerAndFinishWithoutKeepingTheRun()
    {
        int runs = new ResultStore().All.Count;
        Race race = StartReal();
        World world = game.Get<World>("world");

        float shade = Shader.GetGlobalFloat("_PlantOcclusion");
        game.Play("key f3");
        Assert.NotEqual(shade, Shader.GetGlobalFloat("_PlantOcclusion"));
        game.Play("key f3");

        Vector2 start = race.Pos;
        game.Play("click 1700 600 alt", "frames 2");                          // on the map beside the view
        Assert.True((race.Pos - start).magnitude > 20f, $"{start} {race.Pos}");

        game.Play("key ctrl+v");
        Assert.Contains(world.Junctions, j => Near(race.Pos, new Vector2(j.X, j.Y), 9.9f, 50.1f));

        game.Play("key f7", "until Jump to a control (test) 5", "key enter", "frames 2");
        Assert.Equal(1, race.Next);

        game.Play("key f9", "until Finish! (test) 10", "frames 30");
        Assert.Equal(Race.State.Finished, race.Now);
        Assert.Equal(runs, new ResultStore().All.Count);
        EndRace();
    }

    void DevOn()
    {
        if (Dev.On) return;
        game.Play("key ctrl+g");                                     // once it has been on, no password is asked
        if (Dev.Asking) game.Play("type jadda", "key enter");
        game.Play("until Developer mode on 10");
    }

    void DevOff()
    {
        if (Dev.On && game.Shows("Quit the game")) game.Play("key ctrl+g", "frames 2");   // from the main menu
    }

    void DevPage()
    {
        DevOn();
        Click("Developer   ·");
        game.Play("until Real map: Sognsvann 10");
    }

    /// <summary>The real map from the developer page, made and started (Enter until the race runs).</summary>
    Race StartReal()
    {
        DevPage();
        game.Play("key digit1", "until Press ENTER when you are ready 300", "key enter");
        Race race = game.Get<Race>("race");
        for (int i = 0; i < 300 && race.Now == Race.State.Briefing; i++) game.Play("key enter", "frames 30");
        Assert.Equal(Race.State.Running, race.Now);
        return race;
    }

    /// <summary>F9 ends the run, Esc closes the word on it, M goes to the main menu; developer mode off.</summary>
    void EndRace()
    {
        if (game.Get<Race>("race").Now != Race.State.Finished) game.Play("key f9", "until Finish! (test) 10");
        game.Play("key esc", "key m", "until Quit the game 10");
        DevOff();
        string errors = game.TakeErrors();
        Assert.False(errors.Contains("Exception"), errors);
        game.ToMainMenu();
    }

    void Click(string text)
    {
        var (r, _) = Engine.Texts.Last(t => t.Text.StartsWith(text, StringComparison.Ordinal));
        game.Play(FormattableString.Invariant($"click {r.center.x:0} {r.center.y:0}"));
    }

    static bool Near(Vector2 a, Vector2 b, float least, float most) => (a - b).magnitude >= least && (a - b).magnitude <= most;
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The start (issue 8): the main menu, and a course race run from it with the keys, as a player runs it.</summary>
[Collection(Game.Name)]
public sealed class StartTests(Game game)
{
    [Fact]
    public void TheStartShowsTheMainMenusRows()
    {
        foreach (string row in new[] { "Demo and training", "Start a new walk or race", "Map workshop", "Settings",
                     "Mouse / Keyboard commands", "Results", "Guide", "Privacy", "About GameOrient", "Quit the game" })
            Assert.True(game.Shows(row), row + " is not shown:\n" + game.Screen);
    }

    [Fact]
    public void ACourseRaceIsRunFromTheMenuToTheResultsAndKept()
    {
        int before = new ResultStore().All.Count;
        // Row 2, the race; on the course page Granlia and a middle course (clicks); Enter makes it.
        game.Play("key digit2", "key digit2", "until Granlia", "click 444 197", "click 444 477", "key enter",
            "until Press ENTER when you are ready 1200", "key enter");
        var race = game.Get<Race>("race");
        // Enter starts the race once it is made ready (the forest and the ground are made after the course).
        for (var clock = Stopwatch.StartNew(); race.Now == Race.State.Briefing && clock.Elapsed.TotalMinutes < 10;)
            game.Play("key enter", "frames 30");

        Run(race);

        Assert.Equal((Race.State.Finished, false), (race.Now, race.Dnf));
        game.Play("until To the results (R) 60");
        var kept = new ResultStore();
        RunResult run = kept.All.Last();
        Assert.Equal((before + 1, Maps.At(0).Seed, race.Course.Controls.Count + 1), (kept.All.Count, run.Seed, run.Splits.Length));
        // The run's map and routes are written in the background.
        string[] files = [];
        for (int i = 0; i < 100 && files.Length < 2; i++)
        {
            game.Play("frames 30");
            files = Directory.Exists(kept.MapFolder) ? Directory.GetFiles(kept.MapFolder, run.When.Ticks + "-*") : [];
        }
        Assert.Contains(files, f => f.EndsWith(".png"));
        Assert.Contains(files, f => f.EndsWith("-ruter.txt"));
        Assert.DoesNotContain("Exception", game.TakeErrors());
        // Put back: the run is forgotten, as the results page deletes one, so that later tests meet no kept runs.
        game.Get<ResultStore>("results").Remove(game.Get<RunResult>("lastResult"));
        RunMaps.Delete(kept.MapFolder, run);
    }

    // To each control and the finish in turn, with the keys: the runner turns with Left/Right toward the point of the
    // leg's fastest route 6 m ahead, runs with Up, steps aside when blocked (water, a cliff, a boulder), and goes on
    // from each control with G.
    void Run(Race race)
    {
        int leg = -1, along = 0;
        for (int step = 0; race.Now == Race.State.Running && step < 20000; step++)
        {
            if (race.AwaitGo) { game.Play("key g"); continue; }
            if (race.Next != leg) (leg, along) = (race.Next, 0);
            List<PointF> route = race.Course.FastestRoutes[leg];
            Vector2 at = race.Pos;
            while (along < route.Count - 1 && Distance(at, route[along]) < 6f) along++;
            float off = Mathf.DeltaAngle(game.Get<float>("yaw"), Mathf.Atan2(route[along].X - at.x, at.y - route[along].Y) * Mathf.Rad2Deg);
            if (Math.Abs(off) > 30f) { game.Play($"hold {(off > 0 ? "right" : "left")} {(int)(Math.Abs(off) / 0.7f)}"); continue; }
            game.Play($"hold {(off > 4f ? "up+right" : off < -4f ? "up+left" : "up")} 10");
            if ((race.Pos - at).magnitude < 0.2f) game.Play($"hold {(step % 2 == 0 ? "left" : "right")} 40", "hold up 90");
        }
    }

    static float Distance(Vector2 a, PointF b) => (a - new Vector2(b.X, b.Y)).magnitude;
}

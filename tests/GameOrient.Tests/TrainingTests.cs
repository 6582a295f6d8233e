using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GameOrient.Tests;

/// <summary>Row 1 of the main menu, Demo and training (jobs 6-11 and 36), from the main menu with the keys and
/// clicks a player uses. The walks are walked with the arrows (Walk), toward what the map shows; a done mark is put back
/// to false first and read back from innstillinger.json, as the next start reads it.</summary>
[Collection(Game.Name)]
public sealed class TrainingTests(Game game)
{
    const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static Settings Live => (Settings)typeof(Main).GetField("settings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    Race Race => game.Get<Race>("race");
    object Desk(string field) => typeof(MapView).GetField(field, Own).GetValue(game.Get<MapView>("mapView"));
    float DeskAngle(string field) => (float)Desk(field) * Mathf.Rad2Deg;

    static void Undone(Action<Settings> mark)
    {
        mark(Live);
        Live.Save();
    }

    /// <summary>G goes on from the start or a control once the map has turned to the next leg.</summary>
    void Go()
    {
        for (int i = 0; Race.AwaitGo && i < 40; i++) game.Play("frames 30", "key g");
        Assert.False(Race.AwaitGo, game.Screen);
    }

    /// <summary>Walks with the arrows to the point, along the way the map leads (RouteGrid), until the point is reached
    /// or the game stops the walker.</summary>
    void Walk(PointF to)
    {
        var race = Race;
        if (grid.World != race.World) grid = (race.World, new RouteGrid(race.World));
        var route = grid.Routes.Best(new PointF(race.Pos.x, race.Pos.y), to, true).Route;
        route.Add(to);
        for (int step = 0; step < 3000 && race.Now == Race.State.Running && !race.AwaitGo; step++) game.Steer(race, route);
    }

    (World World, RouteGrid Routes) grid;

    /// <summary>Each control of the course and the finish, going on from each with G, at three times the real pace
    /// (Ctrl+Up, the fastest the game offers; the pace kept in Settings is put back after).</summary>
    void WalkTheCourse()
    {
        int pace = Live.PaceSeconds;
        game.Play("key ctrl+up", "key ctrl+up", "key ctrl+up", "key ctrl+up");
        try
        {
            for (int leg = 0; Race.Now == Race.State.Running && leg < 20; leg++)
            {
                Go();
                Walk(Race.Next < Race.Course.Controls.Count ? Race.Course.Controls[Race.Next].Pos : Race.Course.Finish);
            }
        }
        finally
        {
            Live.PaceSeconds = pace;
            Live.Save();
        }
    }

    // 11: the tips page to its end; leaving it marks it done.
    [Fact]
    public void TheTipsAreReadAndMarkedDone()
    {
        Undone(s => s.TipsDone = false);
        game.Play("key 1", "key 6", "until How to become a better orienteer 10");
        Assert.True(game.Shows("Learn from the race"), game.Screen);
        game.Play("key esc", "until 1.1  Hike 10");
        Assert.True(Settings.Load().TipsDone);
        game.ToMainMenu();
    }

    // 7: the grid of map symbols, each with its picture from StreamingAssets/Kartsymboler, scrolls; a click on a picture
    // opens it large, Esc closes it and then the page.
    [Fact]
    public void MapSymbolsAreListedAndOneIsEnlarged()
    {
        game.Play("key 1", "key 2", "until Easy forest 10");
        Assert.True(game.Shows("Bare rock") && !game.Shows("Fence") && !game.Shows("Picture missing"), game.Screen);
        game.Play("click 381 337", "frames 2");
        Assert.True(game.Shows("Click or Esc to close"), game.Screen);
        game.Play("key esc", "key end", "frames 2");
        Assert.True(game.Shows("Fence") && !game.Shows("Click or Esc to close"), game.Screen);
        game.Play("key esc", "until 1.1  Hike 10");
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.ToMainMenu();
    }

    // 6: the hike with a map finds its five places; G at the end goes back to the hike's page.
    [Fact]
    public void AHikeWithAMapFindsTheFivePlaces()
    {
        Undone(s => s.ExploreDone = false);
        game.Play("key 1", "key 1", "key enter", "until Start :) 1800", "key space");
        var race = Race;
        Assert.Equal(5, race.Places.Count);
        for (int tries = 0; !race.AllPlacesFound && race.Now == Race.State.Running && tries < 20; tries++)
        {
            Go();
            var next = race.Places.Where(p => !p.Found).OrderBy(p => (p.At - race.Pos).magnitude).First();
            Walk(new PointF(next.At.x, next.At.y));
        }
        Assert.True(race.AllPlacesFound);
        game.Play("until Back to the demo menu (G) 10");
        Assert.True(Settings.Load().ExploreDone);
        game.Play("key g", "until Find the 5 places 10");
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.ToMainMenu();
    }

    // 8: the compass lesson: its parts clicked in turn, the plate turned (wheel) and laid (drag) along the leg, the
    // housing turned to north, out into the terrain, the needle settled by turning, the walk to control 1, and back.
    [Fact]
    public void TheCompassIsLearntStepByStep()
    {
        Undone(s => s.KompassDone = false);
        game.Play("key 1", "key 3", "key enter", "until Click the direction arrow 1800");
        var view = game.Get<MapView>("mapView");
        var partAt = typeof(MapView).GetMethod("PartAt", Own);
        for (int part = 0; part < 5; part++)
        {
            // The part's point nearest the middle of its points, as the names shown under the mouse find it.
            var spots = (from y in Enumerable.Range(0, 270) from x in Enumerable.Range(140, 340) select new Vector2(x * 4, y * 4))
                .Where(p => (int)partAt.Invoke(view, [p]) == part).ToList();
            var middle = spots.Aggregate(Vector2.zero, (s, p) => s + p) / spots.Count;
            var at = spots.OrderBy(p => (p - middle).magnitude).First();
            game.Play($"move {at.x:0} {at.y:0}", $"click {at.x:0} {at.y:0}");
        }
        Assert.True(game.Shows("Good! Now you know the compass."), game.Screen);

        var c = (Vector2)Desk("dc0");
        for (int i = 0; i < 200 && Math.Abs(Mathf.DeltaAngle(DeskAngle("dPlate"), DeskAngle("deskLeg"))) > 1f; i++)
            game.Play($"move {c.x:0} {c.y:0}", $"scroll {Math.Sign(Mathf.DeltaAngle(DeskAngle("dPlate"), DeskAngle("deskLeg")))}");
        // The edge 48 (x 2.6) from the middle is laid through the middle of the leg.
        float a = (float)Desk("dPlate");
        var across = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        var leg = ((Vector2)Desk("deskA") + (Vector2)Desk("deskB")) / 2;
        var by = new[] { -124.8f, 124.8f }.Select(edge => across * Vector2.Dot(leg - (c + across * edge), across)).OrderBy(v => v.magnitude).First();
        game.Play($"drag {c.x:0} {c.y:0} {c.x + by.x:0} {c.y + by.y:0}");
        game.Play("until Turn the housing until N points north 10");
        for (int i = 0; i < 200 && Math.Abs(Mathf.DeltaAngle(DeskAngle("dHouse"), 0)) > 4f; i++)
            game.Play($"scroll {Math.Sign(Mathf.DeltaAngle(DeskAngle("dHouse"), 0))}");
        game.Play("until Out into the terrain (Enter) 10", "key enter", "frames 2");

        for (int i = 0; i < 100 && game.Shows("Turn yourself and the compass"); i++)
        {
            float off = Mathf.DeltaAngle(game.Get<float>("yaw"), (float)Desk("lessonBearing"));
            game.Play(Math.Abs(off) > 2f ? $"hold {(off > 0 ? "right" : "left")} {Math.Max(1, (int)(Math.Abs(off) / 0.7f) - 6)}" : "frames 30");
        }
        Walk(Race.Course.Controls[0].Pos);
        game.Play("until I've got it, back to the menu 30", "key 1", "until 1.1  Hike 10");
        Assert.True(Settings.Load().KompassDone);
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.Play("key enter");
        game.ToMainMenu();
    }

    // 9: the hike with map and compass: its four controls and the finish; the walk's end.
    [Fact]
    public void AHikeWithMapAndCompassTakesItsControls()
    {
        Undone(s => s.VandringDone = false);
        game.Play("key 1", "key 4", "key enter", "until press ENTER to start 1800");
        game.StartWhenReady();
        Assert.Equal(4, Race.Course.Controls.Count);
        WalkTheCourse();
        game.Play("until The walk is over 10");
        Assert.True(game.Shows("All 4 controls are taken."), game.Screen);
        Assert.True(Settings.Load().VandringDone);
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.Play("key m", "until Quit the game 10");
    }

    // 10 and 36: the Topptur at dusk: a click on the sky names a star, B turns the constellation figures off and on,
    // the figure under the mouse is drawn; then the climb to the summit, its record kept in topptur.json.
    [Fact]
    public void TheToppturIsClimbedUnderANamedSkyAndItsTimeKept()
    {
        Undone(s => s.ToppturDone = false);
        string file = Path.Combine(PlayerFolder.Path, "topptur.json");
        int before = new ToppturRecords(false).All.Count;
        game.Play("key 1", "key 5", "key enter", "until press ENTER to start 1800");
        game.StartWhenReady();
        Go();
        game.Play("click 700 150", "frames 10");
        string name = game.Get<string>("skyName");
        Assert.True(name != null && game.Shows(name), game.Screen);
        bool on = PlayerPrefs.GetInt("GameOrient.Stjernebilder", 1) != 0;
        game.Play("key b", "frames 2");
        Assert.True(game.Shows(on ? "Constellation figures: off" : "Constellation figures: on"), game.Screen);
        if (on) game.Play("key b", "until Constellation figures: on 5");
        game.Play("move 700 160", "frames 20");
        Assert.NotNull(game.Get<string>("figureId"));
        Assert.NotEmpty((System.Collections.ICollection)typeof(Main).GetField("figure", Own).GetValue(game.Main));

        WalkTheCourse();
        game.Play("until You're at the summit! 10");
        var kept = new ToppturRecords(false);
        Assert.Equal(before + 1, kept.All.Count);
        Assert.Equal(Race.Time, kept.All.Last().Time, 3);
        Assert.True(File.Exists(file) && Settings.Load().ToppturDone);
        Assert.DoesNotContain("Exception", game.TakeErrors());
        game.Play("key m", "until Quit the game 10");
    }
}

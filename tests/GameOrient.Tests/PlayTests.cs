using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The other ways to play, each from the main menu as a player plays it: the walk, an own course
/// set, run and deleted, the ranked race, and the game menu, the pause and the review and rerun of a leg in a race.</summary>
[Collection(Game.Name)]
public sealed class PlayTests(Game game)
{
    const string Own = "Prøvesløyfa";

    [Fact]
    public void TheWalkFindsTheFivePlacesAndGoesBackToTheChoiceOfMap()
    {
        int results = new ResultStore().All.Count;
        bool explored = Settings.Load().ExploreDone;
        game.Play("key digit2", "key digit1", "until 2.1 Walk 10");
        Click("1.  Granlia");
        game.Play("key enter", "until Start :) 1200", "key enter");
        var race = game.Get<Race>("race");
        Assert.Equal(Race.PlaceCount, race.Places.Count);
        // To the nearest place not found, on its fastest route; G goes on from each.
        List<PointF> route = null;
        for (int step = 0; step < 20000 && !(race.AllPlacesFound && race.AwaitGo); step++)
        {
            if (race.AwaitGo) { game.Play("key g"); route = null; continue; }
            Vector2 at = race.Pos, place = race.Places.Where(p => !p.Found).OrderBy(p => (p.At - at).magnitude).First().At;
            route ??= race.Course.Grid.Best(new PointF(at.x, at.y), new PointF(place.x, place.y)).Route.Append(new PointF(place.x, place.y)).ToList();
            game.Steer(race, route);
        }
        Assert.True(game.Shows("You found all the places!"), game.Screen);
        game.Play("key g", "frames 5");
        // Back where Page.Tur leads: the choice of map for another walk; nothing of the walk is kept.
        Assert.Equal(Menus.Page.Tur, game.Get<Menus>("menus").Now);
        Assert.True(game.Shows("2.1 Walk"), game.Screen);
        Assert.Equal(results, new ResultStore().All.Count);
        Assert.Equal(explored, Settings.Load().ExploreDone);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void AnOwnCourseIsSetByClicksAndKept()
    {
        OwnCourses.Remove(OwnCourses.All.FirstOrDefault(c => c.Name == Own));
        SetOwnCourse();
        var kept = OwnCourses.All.Single(c => c.Name == Own);
        Assert.Equal((Maps.At(0).Seed, 4), (kept.Seed, kept.Points.Count));
        Assert.Contains("\"" + Own + "\"", File.ReadAllText(Path.Combine(PlayerFolder.Path, "egne-loyper.json")));
        Assert.True(game.Shows("2.4") && game.Shows("Run your own course"), game.Screen);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void AnOwnCourseIsRunToTheFinishAndDeleted()
    {
        var race = StartOwnCourse();
        int results = new ResultStore().All.Count;
        game.Run(race);
        Assert.Equal((Race.State.Finished, false), (race.Now, race.Dnf));
        RunResult run = new ResultStore().All.Last();
        Assert.Equal((results + 1, CourseType.OwnOnline), (new ResultStore().All.Count, run.Type));
        // Results, from the main menu, lists it under its course's card (not among the Steam races).
        game.ToMainMenu();
        game.Play("key digit6", "until «" + Own + "» 10");
        // The course page offers it again, and deletes it with its results.
        game.ToMainMenu();
        game.Play("key digit2", "key digit4", "until " + Own);
        Click(Own);
        Click("Delete course");
        game.Play("key enter", "frames 5");
        Assert.DoesNotContain(OwnCourses.All, c => c.Name == Own);
        Assert.DoesNotContain(new ResultStore().All, r => r.When == run.When);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void TheRankedRaceHasItsStudyTimeAndLockedPaceAndSaysSteamIsNotConnected()
    {
        // Listed in dev mode only: Ctrl+G and the password.
        if (!Dev.On) game.Play("key ctrl+g");
        if (Dev.Asking) game.Play("type jadda", "key enter");
        try
        {
            game.Play("key digit2", "until 2.5 10", "key digit5", "until 1.  Granlia 10");
            Click("1.  Granlia");
            game.Play("key enter", "until Press ENTER when you are ready 1200", "key enter", "until Study the map: 2:00 left 600");
            var race = game.Get<Race>("race");
            Assert.True(Ranked.Now);
            // The clock starts by itself when the study time is out.
            game.Play("frames 7140");
            Assert.Equal(Race.State.Idle, race.Now);
            game.Play("frames 90");
            Assert.Equal((Race.State.Running, 150), (race.Now, race.PaceSeconds));
            game.Play("key ctrl+up", "frames 2");
            Assert.True(game.Shows("The speed is locked"), game.Screen);
            game.Run(race);
            Assert.Equal((Race.State.Finished, false), (race.Now, race.Dnf));
            Assert.True(new ResultStore().All.Last().Course >= 1_000_000);
            game.Play("key enter", "frames 2");
            Assert.True(game.Shows("Steam is not connected"), game.Screen);
            Assert.DoesNotContain("Exception", game.TakeErrors());
        }
        finally
        {
            if (Dev.On) game.Play("key ctrl+g");
        }
    }

    [Fact]
    public void TheGameMenuStopsTheClockAndGivesUp()
    {
        var race = StartOwnCourse();
        game.Play("key g", "hold up 120");
        double time = race.Time;
        Assert.True(time > 0);
        game.Play("key m", "frames 120");
        Assert.Equal((Race.State.Paused, time), (race.Now, race.Time));
        Assert.True(game.Shows("Back to the race (Esc)"), game.Screen);
        game.Play("key esc", "hold up 30");
        Assert.True(race.Time > time);
        game.Play("key m", "frames 2");
        Click("Give up the race (DNF)");
        Assert.Equal((Race.State.Finished, true), (race.Now, race.Dnf));
        int results = new ResultStore().All.Count;
        game.Play("frames 2", "key enter", "frames 2");
        Assert.True(new ResultStore().All.Last().Dnf);
        Assert.Equal(results + 1, new ResultStore().All.Count);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void ThePauseGoesOnAndBackToTheMenu()
    {
        var race = StartOwnCourse();
        game.Play("key g", "hold up 60", "key esc", "frames 2");
        Assert.Equal(Race.State.Paused, race.Now);
        Assert.True(game.Shows("Pause") && game.Shows("The clock stands at"), game.Screen);
        game.Play("key enter", "frames 2");
        Assert.Equal(Race.State.Running, race.Now);
        game.Play("key esc", "key down", "key enter", "frames 5");
        // Back to the page the race was started from.
        Assert.Equal(Menus.Page.Course, game.Get<Menus>("menus").Now);
        Assert.True(game.Shows("2.4 Run your own course"), game.Screen);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void ALegIsReviewedAndRunAgain()
    {
        var race = StartOwnCourse();
        game.Run(race, () => race.Splits.Count == 1);
        game.Play("frames 30");
        Assert.True(race.CanReview);
        game.Play("key s", "frames 2");
        Assert.Equal(Race.State.Review, race.Now);
        double leg = race.LegTime(0);
        game.Play("key r", "frames 2");
        Assert.True(race.Rerunning);
        Assert.Equal(0, race.Next);
        game.Run(race, () => race.RerunDone);
        Assert.True(game.Shows("Now (does not count):"), game.Screen);
        game.Play("key r", "frames 2");
        Assert.False(race.Rerunning);
        Assert.Equal((1, leg), (race.Next, race.LegTime(0)));
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    // 21: the weather button in a race opens the weather page over it; Dusk chosen there is the race's weather at once,
    // and Esc goes back to the race.
    [Fact]
    public void TheQuickWeatherTurnsTheRaceToDusk()
    {
        var settings = game.Get<Settings>("settings");
        string was = settings.WeatherChoice;
        var race = StartOwnCourse();
        try
        {
            game.Play("key g", "frames 2");
            game.Play($"click {MapView.WeatherButton.center.x:0} {MapView.WeatherButton.center.y:0}", "frames 2");
            Click("Dusk at");
            var weather = (Weather)typeof(Race).GetField("weather", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(race);
            Assert.Equal(Weather.Kind.Dusk, weather.KindAt(race.Time));
            game.Play("key esc", "frames 2");
            Assert.Equal(Race.State.Running, race.Now);
            Assert.DoesNotContain("Exception", game.TakeErrors());
        }
        finally
        {
            settings.WeatherChoice = was;
            settings.Save();
        }
    }

    /// <summary>Sets <see cref="Own"/> on Granlia: the start in the middle, two controls on the features the cursor
    /// finds going out from it, the finish at the start, and the name; ends on the race menu.</summary>
    void SetOwnCourse()
    {
        game.Play("key digit2", "key digit3", "until 2.3 Set the course yourself 10");
        Click("1.  Granlia");
        game.Play("key enter", "until Click with the LEFT 300", "click 540 560");
        for (int r = 30, controls = 0; controls < 2; r += 12)
            for (int a = 0; a < 12 && controls < 2; a++)
            {
                int x = 540 + (int)(r * Math.Cos(a * Math.PI / 6)), y = 560 + (int)(r * Math.Sin(a * Math.PI / 6));
                game.Play($"move {x} {y}");
                // Over a feature the editor draws its description beside the cursor.
                if (!Engine.Texts.Any(t => t.Rect.x == x + 16 && t.Rect.y == y + 10)) continue;
                game.Play($"click {x} {y}");
                if (game.Shows($"{controls + 1} controls")) controls++;
            }
        game.Play("rclick 540 560");
        Click("Click here and write a name");
        game.Play("type " + Own, "key enter", "key enter", "until 2.4 10");
    }

    /// <summary>The own course from the race menu (set first when it is not there), made and started.</summary>
    Race StartOwnCourse()
    {
        if (!OwnCourses.All.Any(c => c.Name == Own)) SetOwnCourse();
        else game.Play("key digit2");
        game.Play("key digit4", "until " + Own);
        Click(Own);
        game.Play("key enter", "until Press ENTER when you are ready 1200", "key enter");
        return game.StartWhenReady();
    }

    void Click(string text)
    {
        var (rect, shown) = Engine.Texts.FirstOrDefault(t => t.Text.Contains(text, StringComparison.Ordinal));
        Assert.True(shown != null, $"'{text}' is not shown:\n{game.Screen}");
        game.Play($"click {(int)rect.center.x} {(int)rect.center.y}");
    }
}

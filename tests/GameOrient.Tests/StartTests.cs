using System.IO;
using System.Linq;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The start: the main menu, and a course race run from it with the keys, as a player runs it.</summary>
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
        var race = game.StartWhenReady();
        game.Run(race);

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
}

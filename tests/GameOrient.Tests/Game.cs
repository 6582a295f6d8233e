using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Sdk;

[assembly: GameOrient.Tests.AtMainMenu]

namespace GameOrient.Tests;

// The game played as the player in stubs/ plays it (its scene, its loop, its commands: README.md, "Start the game"),
// in this test process. The player loop (UnityEngine.StandIn.Engine) is static, so there is one game a process, booted
// once and shared by the tests of the Game collection, which run one after another, apart from the other tests. A test:
//
//     [Collection(Game.Name)]
//     public sealed class OwnCourseTests(Game game)
//     {
//         [Fact]
//         public void TheRaceMenuOffersOwnCourses()
//         {
//             game.Play("key digit2", "until Run your own course 10"); // command lines; a failed until throws
//             Assert.True(game.Shows("Set the course yourself"));      // a text drawn on the last frame (Engine.Texts)
//             Assert.Equal(Menus.Page.CourseMode, game.Get<Menus>("menus").Now); // Main's own objects (its fields), to read
//             Assert.DoesNotContain("Exception", game.TakeErrors());   // what the game logged since the last take
//         }
//     }
//
// Each test starts at the main menu, whatever the test before left (AtMainMenu). The run's files go to GAMEORIENT_DATA
// (a folder of this run, TestData; PlayerFolder is its Orienteringsspill/) and stay there for the later tests. The
// worlds the game makes (its Terreng/) are kept across runs in Worlds, beside the test build, so that only the first
// run makes them (Granlia: a few minutes).
[CollectionDefinition(Game.Name, DisableParallelization = true)]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>Before each test of the Game collection (the only tests running while the game is up): the main menu.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AtMainMenuAttribute : BeforeAfterTestAttribute
{
    public override void Before(MethodInfo test) => Game.Current?.ToMainMenu();
}

public sealed class Game : IDisposable
{
    public const string Name = "Game";
    internal static Game Current;
    public static readonly string Worlds = Path.Combine(AppContext.BaseDirectory, "kept-worlds");
    readonly string terrain = Path.Combine(TestData.Folder, "Terreng");
    readonly StringWriter errors = new();
    readonly TextWriter log;

    public Game()
    {
        Directory.CreateDirectory(Worlds);
        Directory.CreateDirectory(TestData.Folder);
        if (!Directory.Exists(terrain)) Directory.CreateSymbolicLink(terrain, Worlds);
        Player.Program.UseDataFolder();
        // The game limits the thread pool to the processor count (Main.LimitPool), its own main thread being no pool
        // thread; here the loop and the test runner hold pool threads too, which on two cores would leave the game's
        // jobs none. A floor above the processor count keeps that limit from being set.
        ThreadPool.GetMinThreads(out _, out int io);
        ThreadPool.SetMinThreads(Environment.ProcessorCount + 2, io);
        Console.SetError(log = TextWriter.Synchronized(errors));
        Assert.True(Player.Program.Boot());
        Play("until Quit the game 60");
        Current = this;
    }

    /// <summary>Plays the command lines, as the player reads them from a script.</summary>
    public void Play(params string[] lines)
    {
        foreach (string line in lines)
            if (!Player.Program.Line(line)) throw new XunitException($"'{line}' failed. The screen:\n{Screen}\n{TakeErrors()}");
    }

    /// <summary>The texts drawn on the last frame, one a line.</summary>
    public string Screen => string.Join("\n", Engine.Texts.Select(t => t.Text));

    public bool Shows(string text) => Engine.Texts.Any(t => t.Text.Contains(text, StringComparison.Ordinal));

    /// <summary>The scene's Main, and one of its fields (private and static ones too), to read.</summary>
    public Main Main => UnityEngine.Object.FindFirstObjectByType<Main>();

    public T Get<T>(string field) =>
        (T)typeof(Main).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Main);

    /// <summary>What the game wrote to standard error (warnings, errors, exceptions) since the last take.</summary>
    public string TakeErrors()
    {
        lock (log)
        {
            string taken = errors.ToString();
            errors.GetStringBuilder().Clear();
            return taken;
        }
    }

    /// <summary>Back to the main menu from a page, a race or its results: Esc, the pause menu's "Back to the menu", M.</summary>
    public void ToMainMenu()
    {
        for (int i = 0; i < 12 && !(Shows("Map workshop") && Shows("Quit the game")); i++)
            if (Shows("Pause") && Shows("Back to the menu")) Play("key down", "key enter", "frames 10");
            else Play(i % 3 == 2 ? "key m" : "key esc", "frames 10");
        Assert.True(Shows("Quit the game"), "not back at the main menu:\n" + Screen);
    }

    /// <summary>Enter starts the race once it is made ready (the forest and the ground are made after the course).</summary>
    internal Race StartWhenReady()
    {
        Race race;
        for (var clock = Stopwatch.StartNew(); (race = Get<Race>("race")).Now == Race.State.Briefing && clock.Elapsed.TotalMinutes < 10;)
            Play("key enter", "frames 30");
        return race;
    }

    /// <summary>Runs the legs on their fastest routes, going on from each control with G, until <paramref name="done"/>
    /// or the finish.</summary>
    internal void Run(Race race, Func<bool> done = null)
    {
        for (int step = 0, steered = 0; race.Now == Race.State.Running && done?.Invoke() != true && step < 20000; step++)
            if (race.AwaitGo) Play("key g");
            else Steer(race, race.Course.FastestRoutes[race.Next], steered++ == 0);
    }

    List<PointF> steered;
    int along, stuck;

    /// <summary>One step of the runner toward the point of the route 6 m ahead (from its start when <paramref
    /// name="anew"/>): a turn with Left/Right, or a run with Up; aside when blocked.</summary>
    internal void Steer(Race race, List<PointF> route, bool anew = false)
    {
        Vector2 at = race.Pos;
        if (anew || route != steered) (steered, along) = (route, 0);
        while (along < route.Count - 1 && (at - new Vector2(route[along].X, route[along].Y)).magnitude < 6f) along++;
        var goal = new Vector2(route[along].X, route[along].Y);
        float d = (goal - at).magnitude;
        float off = Mathf.DeltaAngle(Get<float>("yaw"), Mathf.Atan2(goal.x - at.x, at.y - goal.y) * Mathf.Rad2Deg);
        if (Math.Abs(off) > (d < 8f ? 10f : 30f)) { Play($"hold {(off > 0 ? "right" : "left")} {Math.Max(1, (int)(Math.Abs(off) / 0.7f))}"); return; }
        Play($"hold {(off > 4f ? "up+right" : off < -4f ? "up+left" : "up")} {(along == route.Count - 1 && d < 10f ? 2 : 10)}");
        // Blocked (water, a cliff, a boulder): aside, to each side in turn and farther each time round.
        if ((race.Pos - at).magnitude >= 0.05f) return;
        stuck++;
        Play($"hold {(stuck % 2 == 0 ? "left" : "right")} {40 + stuck / 2 % 4 * 25}", "hold up 90");
    }

    public void Dispose()
    {
        Current = null;
        Play("quit");
        Directory.Delete(terrain);
    }
}

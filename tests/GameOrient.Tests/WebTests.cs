using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GameOrient.Tests;

/// <summary>The game's web services as a player meets them: the stand-in server (stubs/WebServices) on a free
/// loopback port, and GAMEORIENT_WEB pointing the game at it. The feedback is sent from the shared game; the version
/// check and the licence are asked at boot (and the build date read once a run), so those two jobs run the player
/// (stubs/Player) as a process of their own, with a script.</summary>
[Collection(Game.Name)]
public sealed class WebTests : IDisposable
{
    const string Latest = "9.8.7";
    readonly Game game;
    readonly string dir = Directory.CreateTempSubdirectory("gameorient-web-").FullName;
    readonly string feedback, web;
    readonly Process server;
    readonly System.Text.StringBuilder served = new();

    public WebTests(Game game)
    {
        this.game = game;
        feedback = Path.Combine(dir, "feedback.txt");
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        web = "http://127.0.0.1:" + port;
        server = Dotnet("WebServices", "--port", port.ToString(), "--latest", Latest, "--feedback", feedback);
        server.Start();
        var up = new ManualResetEventSlim();
        // Read on threads of their own: the game in this process caps .NET's pool and keeps it busy.
        new Thread(() =>
        {
            for (string line; (line = server.StandardOutput.ReadLine()) != null; up.Set())
                lock (served) served.AppendLine(line);
        }) { IsBackground = true }.Start();
        Assert.True(up.Wait(TimeSpan.FromSeconds(30)), "the web services did not start");
    }

    public void Dispose()
    {
        try { game.ToMainMenu(); }
        finally
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    string Served { get { lock (served) return served.ToString(); } }

    // About (row 9): Send with nothing chosen or written is stopped before any request; stars (the fourth, right of the
    // question as the stand-in measures it), a text and an e-mail are sent, kept by the server, and the game says so.
    [Fact]
    public void FeedbackIsSentAndKeptAndAnEmptyOneIsNot()
    {
        game.TakeErrors();
        string before = Environment.GetEnvironmentVariable("GAMEORIENT_WEB");
        Environment.SetEnvironmentVariable("GAMEORIENT_WEB", web);
        try
        {
            game.Play("key 9", "until Give us your feedback 10", "click 1202 966", "frames 3");
            Assert.True(game.Shows("Choose stars or write something first."), game.Screen);
            game.Play("click 1023 566", "click 700 720", "type Fine forest, \"steep\" æøå", "click 700 820", "type ola@example.no",
                "click 1202 966", "until Thank you! Your feedback has been sent. 20");
        }
        finally { Environment.SetEnvironmentVariable("GAMEORIENT_WEB", before); }
        string kept = Assert.Single(File.ReadAllLines(feedback));
        Assert.EndsWith("\t{\"versjon\":\"0.1\",\"stjerner\":4,\"tekst\":\"Fine forest, \\\"steep\\\" æøå\",\"epost\":\"ola@example.no\"}", kept);
        Assert.DoesNotContain("Exception", game.TakeErrors());
    }

    [Fact]
    public void MainPageShowsTheLatestVersionFromTheCheck()
    {
        (int code, string shown) = Play(null, "until Latest version: 60", "until " + Latest + " 30", "screen");
        Assert.Equal(0, code);
        Assert.Matches(@"(?m): Version: 0\.1 - Latest version: $", shown);
        Assert.Matches(@"(?m): 9\.8\.7$", shown);
        Assert.Contains("POST /api/logapp/gameorient_version_check -> 200", Served);
    }

    // A copy with a build date asks the licence server, which refuses it (unsigned, so the game reads it as failed):
    // only the closed screen is drawn, and Esc quits the game by itself.
    [Fact]
    public void CopyWithABuildDateIsRefusedAndEscQuits()
    {
        string root = Path.Combine(dir, "copy"), assets = Path.Combine(root, "002_Assets");
        Directory.CreateDirectory(Path.Combine(assets, "Resources"));
        File.WriteAllText(Path.Combine(assets, "Resources", "GameOrientBygget.txt"), DateTime.UtcNow.ToString("yyyy-MM-dd") + "\n7\n");
        Directory.CreateSymbolicLink(Path.Combine(assets, "StreamingAssets"), Path.Combine(Repo, "002_Assets", "StreamingAssets"));
        (int code, string shown) = Play(root, "until Version check not done 60", "screen", "key esc", "frames 600", "until the game quit by itself 1");
        Assert.Equal(0, code);
        string[] texts = shown.Split('\n').Where(l => l.StartsWith("  ")).Select(l => l.Substring(l.IndexOf(": ") + 2).TrimEnd()).ToArray();
        Assert.Equal(new[] { "Version check not done", @"Please contact support@demo-game.example\nPress Esc or Enter to quit.", "© Lanmenia AS" }, texts);
        Assert.Contains("GameOrient: lisens Failed", shown);
        Assert.Contains("POST /api/logapp/gameorient_lisens -> 200", Served);
    }

    // The player as a process of its own on a script, its data in the test's folder; the exit code and what it printed.
    (int code, string shown) Play(string root, params string[] script)
    {
        string file = Path.Combine(dir, "script.txt");
        File.WriteAllLines(file, script);
        Process p = Dotnet("Player", file);
        p.StartInfo.Environment["GAMEORIENT_WEB"] = web;
        p.StartInfo.Environment["GAMEORIENT_DATA"] = Path.Combine(dir, "data");
        if (root != null) p.StartInfo.Environment["GAMEORIENT_ROOT"] = root;
        p.StartInfo.RedirectStandardError = true;
        p.Start();
        string errors = null;
        var reading = new Thread(() => errors = p.StandardError.ReadToEnd());
        reading.Start();
        string shown = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000) && reading.Join(10_000), "the player did not end");
        Assert.DoesNotContain("Exception", errors);
        return (p.ExitCode, shown + errors);
    }

    // A program built beside the tests (the solution builds stubs/ with them), run by dotnet.
    static Process Dotnet(string program, params string[] args)
    {
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Repo };
        start.ArgumentList.Add(Path.Combine(Repo, "stubs", program, "bin", config, "net10.0", program + ".dll"));
        foreach (string a in args) start.ArgumentList.Add(a);
        return new Process { StartInfo = start };
    }

    static string Repo
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "GameOrient.slnx"))) d = d.Parent;
            return d.FullName;
        }
    }
}

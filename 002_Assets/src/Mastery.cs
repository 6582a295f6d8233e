/*
 * Tracks which mastery steps the player has reached and turns them into a score capped at 100.
 * Every gain goes through Reach, both from Finished after a course and from the one-line calls
 * such as Explore or OwnMap; Reach loads lazily, pins the starting score, adds new ids and saves.
 * When no progress file exists yet, Load rebuilds progress with FromBefore from settings, own
 * maps, own courses and stored results, with saving held back, and then writes once. If an
 * existing file cannot be read, no later save is attempted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GameOrient;

/// <summary>Mestringen: stegene spilleren har nådd, opp til 100 prosent.</summary>
internal static class Mastery
{
    /// <summary>
    /// Id is the key written to the file. Points is this step's share of the score.
    /// </summary>
    private sealed class Step(string id, int points, string no, string en, string sv)
    {
        public readonly string Id = id;
        public readonly int Points = points;
        private readonly string no = no, en = en, sv = sv;
        public string Name => Lang.T(no, en, sv);
    }

    /// <summary>
    /// The points of all steps add up to exactly 100. Ids read from the file that match no step
    /// stay in done but give no points, and Save drops them.
    /// </summary>
    private static readonly Step[] Steps =
    [
        new("demo-kart", 3, "Vandret i terrenget med kart", "Hiked in the terrain with a map", "Vandrat i terrängen med karta"),
        new("demo-symboler", 2, "Lest om kartsymbolene", "Read about the map symbols", "Läst om kartsymbolerna"),
        new("demo-kompass", 5, "Lært å bruke kompass", "Learnt to use the compass", "Lärt dig använda kompassen"),
        new("demo-vandring", 3, "Vandret med kart og kompass", "Hiked with map and compass", "Vandrat med karta och kompass"),
        new("demo-topptur", 3, "Fullført en topptur", "Finished a summit climb", "Fullföljt en topptur"),
        new("demo-tips", 2, "Lest tipsene om å bli en bedre o-løper", "Read the tips on becoming a better orienteer", "Läst tipsen om att bli en bättre orienterare"),
        new("lop", 5, "Første løype fullført", "First course finished", "Första banan fullföljd"),
        new("niva-enkel", 3, "Fullført en enkel løype", "Finished an easy course", "Fullföljt en lätt bana"),
        new("niva-middels", 4, "Fullført en middels løype", "Finished a medium course", "Fullföljt en medelsvår bana"),
        new("niva-vanskelig", 5, "Fullført en vanskelig løype", "Finished a hard course", "Fullföljt en svår bana"),
        new("type-sprint", 3, "Fullført en sprint", "Finished a sprint", "Fullföljt en sprint"),
        new("type-mellom", 3, "Fullført en mellomdistanse", "Finished a middle distance", "Fullföljt en medeldistans"),
        new("type-lang", 4, "Fullført en langdistanse", "Finished a long distance", "Fullföljt en långdistans"),
        new("kart-101", 1, "Løpt på Granlia", "Ran on Granlia", "Sprungit på Granlia"),
        new("kart-102", 1, "Løpt på Svartkollen", "Ran on Svartkollen", "Sprungit på Svartkollen"),
        new("kart-103", 1, "Løpt på Tjernmarka", "Ran on Tjernmarka", "Sprungit på Tjernmarka"),
        new("kart-104", 1, "Løpt på Nordmarka", "Ran on Nordmarka", "Sprungit på Nordmarka"),
        new("kart-105", 1, "Løpt på Steinbuåsen", "Ran on Steinbuåsen", "Sprungit på Steinbuåsen"),
        new("o-loper", 22, "«Jeg er O-Løper» til mål, minst 12 poster, uten juks", "«I am an orienteer» to the finish, 12 controls or more, no cheating", "«Jag är orienterare» till mål, minst 12 kontroller, utan fusk"),
        new("bra-60", 2, "Løpt en løype på 60 % eller bedre", "Ran a course at 60 % or better", "Sprungit en bana på 60 % eller bättre"),
        new("bra-75", 2, "Løpt en løype på 75 % eller bedre", "Ran a course at 75 % or better", "Sprungit en bana på 75 % eller bättre"),
        new("bra-90", 2, "Løpt en løype på 90 % eller bedre", "Ran a course at 90 % or better", "Sprungit en bana på 90 % eller bättre"),
        new("bra-vanskelig", 2, "Løpt en vanskelig løype på 75 % eller bedre", "Ran a hard course at 75 % or better", "Sprungit en svår bana på 75 % eller bättre"),
        new("eget-kart", 3, "Laget ditt eget kart", "Made a map of your own", "Skapat en egen karta"),
        new("egen-loype", 3, "Lagt din egen løype", "Set a course of your own", "Lagt en egen bana"),
        new("egen-pa-eget", 14, "Løpt din egen løype på ditt eget kart", "Ran your own course on your own map", "Sprungit din egen bana på din egen karta")
    ];

    /// <summary>
    /// Null until Load has run; Load then fills it exactly once per session.
    /// </summary>
    private static HashSet<string>? done;
    /// <summary>
    /// True only while FromBefore replays old results. Reach then skips pinning AtStart, and Save
    /// writes nothing.
    /// </summary>
    private static bool importing;
    /// <summary>
    /// Set when an existing progress file failed to read, so Save leaves that file untouched for
    /// the rest of the session.
    /// </summary>
    private static bool unreadable;

    /// <summary>
    /// The editor uses its own file name, so play testing does not mix with the built game's
    /// progress.
    /// </summary>
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanmenia AS", GameData.Editor ? "GameOrient-mestring-Unity.json" : "GameOrient-mestring.json");

    /// <summary>
    /// Runs at Unity's subsystem registration, so no static state carries over between play
    /// sessions when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        done = null;
        atStart = null;
        LastGain = null;
        importing = false;
        unreadable = false;
    }

    public static int Score { get { Load(); return Math.Min(100, Steps.Where(s => done!.Contains(s.Id)).Sum(s => s.Points)); } }

    /// <summary>
    /// The first read caches the current Score, and later gains do not move it. Reach reads it
    /// before adding anything, so it holds the score from before this session's first gain.
    /// </summary>
    public static int AtStart => atStart ??= Score;
    public static string? LastGain { get; private set; }

    /// <summary>Mestringen slik den var før noe nytt ble nådd denne gangen.</summary>
    private static int? atStart;
    /// <summary>
    /// Builds every step id this finish could earn and hands them to Reach, which ignores ids
    /// already reached.
    /// </summary>
    public static void Finished(int seed, CourseSpec spec, int controls, bool realistic, int cheats, int timeScore, bool ownCourse)
    {
        List<string> ids = ["lop"];
        bool lesson = spec.Type == CourseType.Lesson;
        // Any level other than Easy or Hard counts as medium.
        if (!lesson) ids.Add(spec.Level switch { Difficulty.Easy => "niva-enkel", Difficulty.Hard => "niva-vanskelig", _ => "niva-middels" });
        if (spec.Type == CourseType.Sprint) ids.Add("type-sprint");
        if (spec.Type == CourseType.Middle) ids.Add("type-mellom");
        if (spec.Type == CourseType.Long) ids.Add("type-lang");
        // Only the fixed maps have a step. Seed 103 gives "kart-103", while own-map seeds from
        // SeedOf match no step.
        if (Maps.Fixed.Any(m => m.Seed == seed)) ids.Add("kart-" + seed.ToString(CultureInfo.InvariantCulture));
        if (cheats == 0)
        {
            // With no cheats and timeScore 80, this earns bra-60 and bra-75 but not bra-90.
            if (realistic && controls >= 12) ids.Add("o-loper");
            if (timeScore >= 60) ids.Add("bra-60");
            if (timeScore >= 75) ids.Add("bra-75");
            if (timeScore >= 90) ids.Add("bra-90");
            if (timeScore >= 75 && spec.Level == Difficulty.Hard && !lesson) ids.Add("bra-vanskelig");
        }
        // Find returns null for an unknown seed, and comparing with true treats that as not own.
        if (ownCourse && Maps.Find(seed)?.Own == true) ids.Add("egen-pa-eget");
        Reach([.. ids]);
    }

    public static void Explore() => Reach(["demo-kart"]);
    public static void MapSymbols() => Reach(["demo-symboler"]);
    public static void Kompass() => Reach(["demo-kompass"]);
    public static void Vandring() => Reach(["demo-vandring"]);
    public static void Topptur() => Reach(["demo-topptur"]);
    public static void Tips() => Reach(["demo-tips"]);
    public static void OwnMap() => Reach(["eget-kart"]);
    public static void OwnCourse() => Reach(["egen-loype"]);

    /// <summary>Markerer steg som er nådd, og lagrer fremgangen med én gang.</summary>
    private static void Reach(params string[] ids)
    {
        Load();
        if (!importing) { int _ = AtStart; }
        // The predicate calls done.Add, which is false for ids already reached, so only new steps
        // are kept, in Steps order. ToList is needed: a lazy query would run Add again in Count
        // and Sum and come up empty.
        List<Step> newly = Steps.Where(s => ids.Contains(s.Id) && done!.Add(s.Id)).ToList();
        if (newly.Count == 0) return;
        int gained = newly.Sum(s => s.Points);
        // For example, reaching only "lop" gives "+5 %: " followed by that step's name in the
        // current language.
        LastGain = string.Format("+{0} %: ", gained) + string.Join(", ", newly.Select(s => s.Name));
        Save();
    }

    /// <summary>Leser hva spilleren har klart – eller henter det fra før, første gang.</summary>
    private static void Load()
    {
        // Only the first call reads anything; later calls return at once.
        if (done != null) return;
        done = [];
        try
        {
            if (File.Exists(FilePath))
            {
                // Only string entries under "Steg" are taken. The return means old data is
                // imported only when no file exists.
                if (Json.Parse(File.ReadAllText(FilePath)) is Dictionary<string, object> d && d.TryGetValue("Steg", out object? s) && s is List<object> e) foreach (string f in e.OfType<string>()) done.Add(f);
                return;
            }
        }
        catch (Exception e) { Debug.LogWarning("GameOrient: kunne ikke lese mestringen (" + e.Message + ")"); unreadable = true; return; }
        // A failed import is only logged. Save still runs and stores whatever was gathered, so the
        // import is not tried again on a later launch.
        try { FromBefore(); } catch (Exception e) { Debug.LogWarning("GameOrient: kunne ikke lese det som er gjort før (" + e.Message + ")"); }
        Save();
    }

    /// <summary>Det spilleren allerede har fått til tidligere: fra innstillingene,
    /// egne kart og løyper, og resultatene som er lagret.</summary>
    private static void FromBefore()
    {
        Settings s = Settings.Load();
        if (s.ExploreDone) done!.Add("demo-kart");
        if (s.KompassDone) done!.Add("demo-kompass");
        if (s.VandringDone) done!.Add("demo-vandring");
        if (s.ToppturDone) done!.Add("demo-topptur");
        if (s.TipsDone) done!.Add("demo-tips");
        // Loads own maps if none are in memory yet, so the check below sees what is saved on disk.
        if (Maps.Own.All(m => m == null)) Maps.LoadOwn();
        if (Maps.Own.Any(m => m != null)) done!.Add("eget-kart");
        if (OwnCourses.All.Count > 0) done!.Add("egen-loype");
        // Finished below goes through Reach, and this flag keeps it from saving once per result.
        importing = true;
        try
        {
            // Each finished result is replayed with the rounded mean of its time scores, or 0 if
            // it has none. For example, [70, 81] averages 75.5, which Math.Round turns into 76.
            foreach (RunResult r in new ResultStore(UnityEngine.Application.isEditor ? ResultStore.TestFile : null).All.Where(r => !r.Dnf)) { int n; int[] ts = r.TimeScores; n = ts?.Length > 0 ? (int)Math.Round(ts.Average()) : 0; Finished(r.Seed, CourseSpec.Middle with { Type = r.Type, Level = r.Level }, r.Controls, r.Realistic == true, r.Cheats, n, r.Type == CourseType.Lesson); }
        }
        finally { importing = false; LastGain = null; }
    }

    private static void Save()
    {
        if (importing || unreadable) return;            // lagres samlet av {Load} når det gamle er lest inn
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // "Mestring" is the same capped sum that Score gives. "Steg" lists only known ids, in
            // Steps order.
            File.WriteAllText(FilePath, Json.Write(new Dictionary<string, object>
            {
                ["Mestring"] = (double)Math.Min(100, Steps.Where(s => done!.Contains(s.Id)).Sum(s => s.Points)),
                ["Steg"] = Steps.Where(s => done!.Contains(s.Id)).Select(s => s.Id).Cast<object>().ToList()
            }));
        }
        catch (Exception e) { Debug.LogWarning("GameOrient: kunne ikke lagre mestringen (" + e.Message + ")"); }
    }
}

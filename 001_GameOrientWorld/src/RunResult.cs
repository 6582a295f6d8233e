/*
 * RunResult holds one run as an immutable record and converts itself to and from the dictionary
 * form that the Json helper reads and writes. ResultStore loads every stored RunResult from a
 * per-user file when it is constructed. An unreadable or old-format file is moved aside, and the
 * store then starts empty. Add and Remove change the in-memory list and then rewrite the whole
 * file. Query methods only see results whose map version matches World.MapVersion and whose seed
 * still has a map file. Error holds the outcome of the most recent load or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameOrient;

/// <summary>En fullført løpsvariant.</summary>
public sealed record RunResult(DateTime When, int Seed, CourseType Type, Difficulty Level,
                               float Target, int Controls, float Length, double Time, int Cheats,
                               double Total, int Course = 1, int MapVersion = World.MapVersion,
                               double ChosenPace = 0, double[]? Splits = null,
                               int[]? TimeScores = null, float[]? Points = null,
                               double Played = 0, bool? Realistic = null, int Rules = 1,
                               bool Dnf = false, string? Runner = null)
{
    /// <summary>
    /// Any positive Cheats count marks the run as cheated, and that flag splits a group's results
    /// into separate lists.
    /// </summary>
    public bool Cheated => Cheats > 0;
    /// <summary>
    /// Time in seconds is divided by 60 to get minutes, and Length in metres is divided by 1000 to
    /// get km. The km value is floored at 0.1 so a zero-length course cannot divide by zero.
    /// Example: 1800 s over 5000 m gives 30 / 5 = 6 min/km, and 1800 s over 0 m gives 30 / 0.1 =
    /// 300.
    /// </summary>
    public double Pace => Time / 60 / System.Math.Max(0.1, Length / 1000f); // min/km

    /// <summary>Samme kart-variant.</summary>
    public bool SameCourse(RunResult o)
        => o.Seed == Seed && o.Course == Course && o.MapVersion == MapVersion
           && o.Rules == Rules && SameGroup(o) && o.Target == Target && o.Controls == Controls;

    /// <summary>
    /// Only type and difficulty are compared here, so runs on different seeds and courses still
    /// rank against each other.
    /// </summary>
    public bool SameGroup(RunResult o) => o.Type == Type && o.Level == Level;

    /// <summary>
    /// The timestamp is the current local time. Level data comes from spec, while length and rules
    /// come from course. The course points are flattened into one array as x0, y0, x1, y1, and so
    /// on.
    /// </summary>
    public static RunResult From(CourseSpec spec, Course course, int seed,
                                 double time, int cheats, double total,
                                 int courseNo = 1, double chosenPace = 0,
                                 double[]? splits = null, int[]? timeScores = null,
                                 double played = 0, bool? realistic = null, bool dnf = false,
                                 string? runner = null)
        => new(DateTime.Now, seed, spec.Type, spec.Level, spec.Target, spec.Controls,
               course.Length, time, cheats, total, courseNo, 31, chosenPace,
               splits, timeScores,
               course.Points().SelectMany(p => new[] { p.X, p.Y }).ToArray(), played, realistic,
               course.Rules, dnf, runner);

    // ---------- JSON (tidspunkt skrives som "o" og leses inn som lokal tid) --------
    internal Dictionary<string, object?> ToJson() => new()
    {
        ["When"] = When.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
        ["Seed"] = Seed, ["Type"] = Enum.GetName(Type), ["Level"] = Enum.GetName(Level),
        ["Target"] = Target, ["Controls"] = Controls, ["Length"] = Length,
        ["Time"] = Time, ["Cheats"] = Cheats, ["Total"] = Total,
        ["Course"] = Course, ["MapVersion"] = MapVersion, ["ChosenPace"] = ChosenPace,
        ["Splits"] = Splits, ["TimeScores"] = TimeScores, ["Points"] = Points,
        ["Played"] = Played, ["Realistic"] = Realistic, ["Rules"] = Rules, ["Dnf"] = Dnf,
        ["Runner"] = Runner, ["Cheated"] = Cheated, ["Pace"] = Pace
    };

    /// <summary>
    /// "When" is parsed in round-trip form and converted to local time; a missing value parses as
    /// an empty string and throws FormatException. Type and Level are parsed by enum name, so an
    /// unknown or missing name throws ArgumentException, which the ResultStore constructor catches.
    /// In Splits, TimeScores and Points only double elements are kept, and any others are dropped
    /// silently. An empty Runner becomes null.
    /// </summary>
    internal static RunResult FromJson(Dictionary<string, object?> o)
        => new(System.DateTimeOffset.Parse(Json.Text(o, "When", ""), System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.RoundtripKind).LocalDateTime,
               (int)Json.Num(o, "Seed", 0),
               (CourseType)System.Enum.Parse(typeof(CourseType), Json.Text(o, "Type", "")),
               (Difficulty)System.Enum.Parse(typeof(Difficulty), Json.Text(o, "Level", "")),
               (float)Json.Num(o, "Target", 0), (int)Json.Num(o, "Controls", 0),
               (float)Json.Num(o, "Length", 0), Json.Num(o, "Time", 0), (int)Json.Num(o, "Cheats", 0),
               Json.Num(o, "Total", 0), (int)Json.Num(o, "Course", 1), (int)Json.Num(o, "MapVersion", 1),
               Json.Num(o, "ChosenPace", 0),
               o.TryGetValue("Splits", out var sp) && sp is List<object?> sl ? sl.OfType<double>().ToArray() : null,
               o.TryGetValue("TimeScores", out var ts) && ts is List<object?> tl ? tl.OfType<double>().Select(v => (int)v).ToArray() : null,
               o.TryGetValue("Points", out var pt) && pt is List<object?> pl ? pl.OfType<double>().Select(v => (float)v).ToArray() : null,
               Json.Num(o, "Played", 0),
               o.TryGetValue("Realistic", out var rs) && rs is bool rb ? (bool?)rb : null,
               (int)Json.Num(o, "Rules", 1), Json.Flag(o, "Dnf", false),
               Json.Text(o, "Runner", "") is { Length: > 0 } rn ? rn : null);
}

/// <summary>Alle resultater for denne brukeren. Fila skrives ved hver endring.</summary>
public sealed class ResultStore
{
    /// <summary>
    /// The path is fixed at construction, and MapFolder is derived from it.
    /// </summary>
    readonly string file;
    /// <summary>
    /// Holds results from every map version; Current and the query methods filter this list.
    /// </summary>
    public List<RunResult> All { get; } = new();

    /// <summary>Bare resultat fra dagens kartmotor, og bare om det finnes en fil for
    /// seedet.</summary>
    public System.Collections.Generic.IEnumerable<RunResult> Current
        => All.Where(r => r.MapVersion == World.MapVersion
                          && (MapExists is null || MapExists(r.Seed)));

    /// <summary>Om seedet fortsatt har en lagret kartfil.</summary>
    public static System.Func<int, bool>? MapExists;

    /// <summary>Tittelen på gruppa.</summary>
    public static string GroupName((CourseType Type, Difficulty Level) g)
        => CourseSpec.TitleOf(g.Type, g.Level);

    /// <summary>Feil ved lesing eller skriving av resultatfila. En fil som ikke kunne
    /// leses er lagt til side som <c>.ødelagt</c>.</summary>
    public string? Error { get; private set; }

    /// <summary>Brukerens mappe.</summary>
    static string Folder => PlayerFolder.Path;
    public static string TestFile => System.IO.Path.Combine(Folder, "resultater-test.json");

    /// <summary>
    /// A null path selects the default results file in the player folder.
    /// </summary>
    public ResultStore(string? path = null)
    {
        file = path ?? System.IO.Path.Combine(Folder, "resultater.json");
        // A missing file leaves All empty and Error null.
        if (!System.IO.File.Exists(file))
            return;                         // Førstegangsbruk – ikke en feil å gjøre noe med.
        try
        {
            // The top level of the file must be a JSON array; anything else is treated like a
            // damaged file.
            if (Json.Parse(System.IO.File.ReadAllText(file)) is not List<object?> raw)
                throw new System.FormatException("JSON: ikke en liste");
            // Resultater uten Course er fra et eldre format og legges til side.
            if (raw.Any(item => item is Dictionary<string, object?> r && !r.ContainsKey("Course")))
            {
                // One entry without Course is enough to set aside the whole file, overwriting any
                // earlier .gammel copy. No entries are loaded in that case.
                System.IO.File.Copy(file, file + ".gammel", true);
                System.IO.File.Delete(file);    // slik at første lagring ikke blander
                return;
            }
            // Array items that are not objects are skipped without error.
            foreach (var item in raw)
                if (item is Dictionary<string, object?> r)
                    All.Add(RunResult.FromJson(r));
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.ArgumentException
                                           or System.OverflowException or System.IO.IOException
                                           or System.NotSupportedException)
        {
            // Entries parsed before the failing one are dropped, so a later Write cannot save a
            // partial list over the set-aside copy.
            All.Clear();
            // If moving the file fails, the next Add or Remove overwrites it with the current
            // list.
            try { System.IO.File.Copy(file, file + ".ødelagt", true); System.IO.File.Delete(file); }
            catch (System.IO.IOException) { /* kunne ikke legges til side – fila blir liggende */ }
            // The message text is chosen by Lang.T from Norwegian, English and Swedish versions.
            Error = Lang.T("Resultatfila kunne ikke leses og er lagt til side.",
                           "The results file could not be read and has been put aside.",
                           "Resultatfilen kunde inte läsas och har lagts åt sidan.");
        }
    }

    /// <summary>Mappa med kart: ligger ved siden av resultatfila.</summary>
    public string MapFolder => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(file)!,
        System.IO.Path.GetFileNameWithoutExtension(file) + "-kart");

    /// <summary>
    /// Every Add rewrites the complete file, so its cost grows with the number of stored results.
    /// </summary>
    public void Add(RunResult r) { All.Add(r); Write(); }

    public void Remove(RunResult r)
    {
        // Removal uses record value equality on all fields; the array fields compare by reference.
        // The file is rewritten only when an entry was actually removed.
        if (All.Remove(r))
            Write();
    }

    /// <summary>Lagrer alle resultater samlet.</summary>
    void Write()
    {
        try
        {
            // Creating the directory first lets the first save succeed in a fresh player folder.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            System.IO.File.WriteAllText(file,
                Json.Write(All.Select(x => x.ToJson()).ToList()));
            // A successful write also clears an Error left over from loading.
            Error = null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // On failure the result stays in memory, so it is still listed until the program ends,
            // and a later successful write saves it.
            Error = Lang.T("Resultatet ble ikke lagret: ",
                           "The result was not saved: ",
                           "Resultatet sparades inte: ") + ex.Message;
        }
    }

    /// <summary>Resultatene i en gruppe, med eller uten juks – fullførte først, så etter
    /// antall juks og fart.</summary>
    public System.Collections.Generic.List<RunResult> List((CourseType, Difficulty) g, bool cheated)
        => Current.Where(r => r.Type == g.Item1 && r.Level == g.Item2 && r.Cheated == cheated)
                  .OrderBy(r => r.Dnf).ThenBy(r => r.Cheats).ThenBy(r => r.Pace).ToList();

    /// <summary>Alle løp på samme bane, sortert etter tid.</summary>
    public System.Collections.Generic.List<RunResult> SameCourse(RunResult r)
        => Current.Where(o => o.SameCourse(r)).OrderBy(o => o.Dnf).ThenBy(o => o.Cheats).ThenBy(o => o.Time).ToList();

    /// <summary>Alle løp i samme gruppe, på tvers av seed, sortert etter fart.</summary>
    public System.Collections.Generic.List<RunResult> SameGroup(RunResult r)
        => Current.Where(o => o.SameGroup(r)).OrderBy(o => o.Dnf).ThenBy(o => o.Cheats).ThenBy(o => o.Pace).ToList();

    /// <summary>Alle kombinasjoner av løypetype og vanskelighet.</summary>
    public static readonly (CourseType Type, Difficulty Level)[] Groups =
        Enum.GetValues<CourseType>().SelectMany(t => Enum.GetValues<Difficulty>().Select(d => (t, d))).ToArray();
}

/*
 * Builds a repeatable weather timeline from a seed, reads and writes a small JSON dialect, and
 * stores user settings through it. Weather draws spells from a weighted chain of kinds, and At
 * blends the numeric State of neighbouring spells over a fade window. Json turns text into
 * Dictionary, List, string, double, bool or null, and Write turns such values back into indented
 * text. Settings.Load and Save use Json on a file under PlayerFolder.Path, so changing
 * PlayerFolder.Name first redirects both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static System.Math;

namespace GameOrient;
// ════════════ Vær ════════════
public sealed class Weather
{
    /// <summary>
    /// Numeric look of a kind: Overcast is cloud cover from 0 to 1, Sight is visibility in the same
    /// units as ClearSight, and Rain and Snow are intensities that default to zero.
    /// </summary>
    public readonly record struct State(float Overcast, float Sight, float Rain = 0f, float Snow = 0f);
    /// <summary>
    /// Dawn shares Sunrise's value, so every switch treats the two alike; the generator only
    /// reaches Clear, Overcast, Mist, Fog, Drizzle, Rain and Snow, so the other kinds come only
    /// through fixedKind.
    /// </summary>
    public enum Kind
    {
        Clear,
        Overcast,
        Mist,
        Fog,
        Drizzle,
        Rain,
        Snow,
        Dusk,
        Night,
        Sunrise,
        HeavyRain,
        LightDrizzle,
        Hail,
        ThickFog,
        SeaFog,
        Dawn = Sunrise,
    }

    public const float ClearSight = 330f;
    /// <summary>
    /// Seconds over which At eases from the previous spell's State into the new one.
    /// </summary>
    private const double Fade = 30d;
    private const double MinSpell = 60d, MaxSpell = 180d;

    /// <summary>
    /// Ordered by StartSeconds so SpellAt can scan back from the end.
    /// </summary>
    private readonly List<(Kind K, double StartSeconds)> spells = new(); // kronologisk, alltid 1 først

    public Weather(int seed, Kind? fixedKind)
    {
        // A fixed kind gives one spell for all time, so Changes is false and At never blends.
        if (fixedKind is { } fk) { spells.Add((fk, 0)); return; }

        // A seeded Random makes the same seed give the same timeline.
        var rng = new Random(seed ^ 0x5EA70E5);
        double x = rng.NextDouble();
        // Weighted first kind: Clear 50 %, Overcast and Mist 15 % each, Fog 10 %, Drizzle and Rain
        // 5 % each.
        Kind cur = x < 0.5 ? Kind.Clear : x < 0.65 ? Kind.Overcast : x < 0.8 ? Kind.Mist
                 : x < 0.9 ? Kind.Fog : x < 0.95 ? Kind.Drizzle : Kind.Rain;
        double t = 0;
        // Spells are generated until four hours (14400 s) are covered; the last one lasts from its
        // start onward.
        while (t < 4 * 3600)
        {
            spells.Add((cur, t));
            var next = Next(cur);
            cur = next[rng.Next(next.Length)];
            // Each spell lasts MinSpell plus up to 120 s, so from 60 s to just under 180 s.
            t += MinSpell + rng.NextDouble() * 120;
        }
    }

    /// <summary>
    /// Repeated entries weight the draw: Overcast goes to Clear with 3 in 6 chance and to Mist,
    /// Drizzle or Snow with 1 in 6 each; Rain and any unlisted kind go to Drizzle.
    /// </summary>
    private static Kind[] Next(Kind k) => k switch
    {
        Kind.Clear    => new[] { Kind.Overcast },
        Kind.Overcast => new[] { Kind.Clear, Kind.Clear, Kind.Clear, Kind.Mist, Kind.Drizzle, Kind.Snow },
        Kind.Mist     => new[] { Kind.Overcast, Kind.Overcast, Kind.Fog },
        Kind.Fog      => new[] { Kind.Mist },
        Kind.Drizzle  => new[] { Kind.Overcast, Kind.Overcast, Kind.Rain },
        Kind.Snow     => new[] { Kind.Overcast },
        _             => new[] { Kind.Drizzle },
    };

    /// <summary>
    /// Dusk, Night and Sunrise share Clear's State, so they differ only by name; the fallback arm
    /// is Rain's State.
    /// </summary>
    private static State Of(Kind k) => k switch
    {
        Kind.Clear or Kind.Dusk or Kind.Night or Kind.Sunrise => new State(0, ClearSight),
        Kind.Overcast => new State(0.9f, ClearSight),
        Kind.Mist     => new State(1.0f, 150),
        Kind.Fog      => new State(1.0f, 75),
        Kind.Drizzle  => new State(0.95f, 250, 0.35f),
        Kind.Snow     => new State(1.0f, 140, 0, 1),
        Kind.HeavyRain    => new State(1.0f, 110, 1.6f),
        Kind.LightDrizzle => new State(0.9f, 290, 0.15f),
        Kind.Hail     => new State(1.0f, 190, 0.6f, 0.4f),
        Kind.ThickFog => new State(1.0f, 40),
        Kind.SeaFog   => new State(0.7f, 60),
        _             => new State(1.0f, 170, 1.0f),
    };

    public static string Name(Kind k) => k switch
    {
        Kind.Clear => Lang.T("klart", "clear", "klart"),
        Kind.Overcast => Lang.T("overskyet", "overcast", "mulet"),
        Kind.Mist => Lang.T("dis", "mist", "dis"),
        Kind.Fog => Lang.T("tåke", "fog", "dimma"),
        Kind.Drizzle => Lang.T("yr", "drizzle", "duggregn"),
        Kind.Snow => Lang.T("snø", "snow", "snö"),
        Kind.Dusk => Lang.T("skumring i klart vær", "dusk in clear weather", "skymning i klart väder"),
        Kind.Night => Lang.T("natt med hodelykt", "night with a headlamp", "natt med pannlampa"),
        Kind.Sunrise => Lang.T("soloppgang i klart vær", "sunrise in clear weather", "soluppgång i klart väder"),
        Kind.HeavyRain => Lang.T("styrtregn", "heavy rain", "skyfall"),
        Kind.LightDrizzle => Lang.T("lett yr", "light drizzle", "lätt duggregn"),
        Kind.Hail => Lang.T("hagl", "hail", "hagel"),
        Kind.ThickFog => Lang.T("tett tåke", "thick fog", "tät dimma"),
        Kind.SeaFog => Lang.T("havtåke", "sea fog", "havsdimma"),
        _ => Lang.T("regn", "rain", "regn"),
    };

    public bool Changes => spells.Count > 1;
    /// <summary>
    /// Steps back from the end to the latest spell starting at or before t; times before zero fall
    /// to index 0.
    /// </summary>
    private int SpellAt(double t)
    {
        int i = spells.Count - 1;
        while (i > 0 && spells[i].StartSeconds > t) i--;
        return i;
    }
    public Kind KindAt(double t) => spells[SpellAt(t)].K;

    /// <summary>
    /// Inside the first Fade seconds of a spell, returns a smoothstep blend from the previous
    /// spell's State; after that, the spell's own State.
    /// </summary>
    public State At(double t)
    {
        int i = SpellAt(t);
        var cur = Of(spells[i].K);
        // The first spell has no predecessor, so it starts at full weight; 15 s into a later spell
        // gives f = 0.5.
        double f = i == 0 ? 1 : (t - spells[i].StartSeconds) / Fade;
        if (f >= 1) return cur;
        // Only reached when i > 0, since i == 0 forces f = 1.
        var prev = Of(spells[i - 1].K);
        float s = (float)(f * f * (3 - 2 * f));                  // butta mellom to godvær
        // Example: Clear to Overcast at f = 0.5 gives s = 0.5 and Overcast 0.45; Fog to Mist gives
        // Sight 75 + 75 * 0.5 = 112.5.
        return new State(prev.Overcast + (cur.Overcast - prev.Overcast) * s,
                         prev.Sight    + (cur.Sight    - prev.Sight)    * s,
                         prev.Rain     + (cur.Rain     - prev.Rain)     * s,
                         prev.Snow     + (cur.Snow     - prev.Snow)     * s);
    }

    /// <summary>
    /// Arm order matters: the Clear arm comes before the from-Snow arm, so Snow to Clear says it is
    /// clearing, while Snow to Overcast reaches the from-Snow arm. The last arm covers Rain and
    /// every kind not matched above.
    /// </summary>
    public static string Change(Kind from, Kind to) => to switch
    {
        Kind.Clear                              => Lang.T("Det klarner opp", "It is clearing up", "Det klarnar upp"),
        Kind.Snow                               => Lang.T("Det begynner å snø", "It is starting to snow", "Det börjar snöa"),
        Kind.Overcast when from == Kind.Drizzle => Lang.T("Det slutter å regne", "The rain is stopping", "Det slutar regna"),
        Kind.Overcast when from == Kind.Mist    => Lang.T("Disen letter", "The mist is lifting", "Diset lättar"),
        _ when from == Kind.Snow                => Lang.T("Det slutter å snø", "The snow is stopping", "Det slutar snöa"),
        Kind.Overcast                           => Lang.T("Det skyer over", "It is clouding over", "Det mulnar"),
        Kind.Mist    when from == Kind.Fog      => Lang.T("Tåka letter litt", "The fog is lifting a little", "Dimman lättar lite"),
        Kind.Mist                               => Lang.T("Det blir disig", "It is getting misty", "Det blir disigt"),
        Kind.Fog                                => Lang.T("Tåka siger inn", "Fog is rolling in", "Dimman kryper in"),
        Kind.Drizzle when from == Kind.Rain     => Lang.T("Regnet avtar", "The rain is easing", "Regnet avtar"),
        Kind.Drizzle                            => Lang.T("Det begynner å yre", "It is starting to drizzle", "Det börjar dugga"),
        _                                       => Lang.T("Det regner kraftig", "It is raining hard", "Det regnar kraftigt"),
    };
}

// ════════════ JSON ════════════
public static class Json
{
    /// <summary>
    /// Parses one value, then throws FormatException if anything but whitespace follows; i is the
    /// cursor every helper advances.
    /// </summary>
    public static object? Parse(string text) { int i = 0; var v = Value(text, ref i); Space(text, ref i); if (i != text.Length) throw new FormatException($"JSON: noe etter slutten, tegn {i}"); return v; }
    static void Space(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    /// <summary>
    /// Recursive descent on the first non-space character; objects become Dictionary&lt;string,
    /// object?&gt;, arrays List&lt;object?&gt;, and every number a double.
    /// </summary>
    static object? Value(string s, ref int i)
    {
        Space(s, ref i); if (i >= s.Length) throw new FormatException("JSON: slutt for tidlig");
        char c = s[i];
        if (c == '{') { var d = new Dictionary<string, object?>(); i++; Space(s, ref i); if (i < s.Length && s[i] == '}') { i++; return d; }
            // A repeated key overwrites the earlier value; a trailing comma throws because Str
            // then expects a quote.
            while (true) { Space(s, ref i); var k = Str(s, ref i); Space(s, ref i); Expect(s, ref i, ':'); d[k] = Value(s, ref i); Space(s, ref i); if (i < s.Length && s[i] == ',') { i++; continue; } break; }
            Expect(s, ref i, '}'); return d; }
        if (c == '[') { var l = new List<object?>(); i++; Space(s, ref i); if (i < s.Length && s[i] == ']') { i++; return l; }
            // A trailing comma throws because Value then meets ']' as an unexpected character.
            while (true) { l.Add(Value(s, ref i)); Space(s, ref i); if (i < s.Length && s[i] == ',') { i++; continue; } break; }
            Expect(s, ref i, ']'); return l; }
        if (c == '"') return Str(s, ref i);
        if (Word(s, ref i, "true")) return true;
        if (Word(s, ref i, "false")) return false;
        if (Word(s, ref i, "null")) return null;
        // Gathers digits, signs, dots and exponent letters and leaves the grammar to double.Parse,
        // so "1-2" is gathered but rejected there with FormatException.
        int start = i; while (i < s.Length && (char.IsDigit(s[i]) || NumberChar(s[i]))) i++;
        if (i == start) throw new FormatException($"JSON: uventet tegn '{c}', tegn {i}");
        return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        // The comma is excluded so it still separates items.
        static bool NumberChar(char x) => x is '-' or '+' or '.' or 'e' or 'E' or ',' ? x is not ',' : false;
    }
    static bool Word(string s, ref int i, string w) { if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false; i += w.Length; return true; }
    static void Expect(string s, ref int i, char c) { if (i >= s.Length || s[i] != c) throw new FormatException($"JSON: ventet '{c}', tegn {i}"); i++; }
    /// <summary>
    /// Decodes the n, t, r, b, f and u escapes; any other escaped character is kept as is, which
    /// covers \", \\ and \/.
    /// </summary>
    static string Str(string s, ref int i)
    {
        Expect(s, ref i, '"'); var b = new StringBuilder();
        while (true)
        {
            if (i >= s.Length) throw new FormatException("JSON: tekst uten slutt");
            char c = s[i++];
            if (c == '"') break;
            if (c != '\\') { b.Append(c); continue; }
            char e = s[i++];
            switch (e) { case 'n': b.Append('\n'); break; case 't': b.Append('\t'); break; case 'r': b.Append('\r'); break;
                case 'b': b.Append('\b'); break; case 'f': b.Append('\f'); break;
                // Takes exactly four hex digits as one UTF-16 unit, so a surrogate pair arrives as
                // two escapes.
                case 'u': b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                default: b.Append(e); break; }
        }
        return b.ToString();
    }

    /// <summary>
    /// Indents two spaces per nesting level and puts each item on its own line.
    /// </summary>
    public static string Write(object? v) { var b = new StringBuilder(); Write(b, v, 0); return b.ToString(); }
    /// <summary>
    /// Test order matters: string implements IEnumerable and is caught first, and key-value
    /// sequences come before the plain IEnumerable so dictionaries become objects, not arrays.
    /// </summary>
    static void Write(StringBuilder b, object? v, int depth)
    {
        if (v is null) { b.Append("null"); return; }
        if (v is bool bo) { b.Append(bo ? "true" : "false"); return; }
        if (v is string t) { Quote(b, t); return; }
        // "R" with invariant culture writes a round-trippable number with '.' as separator.
        if (v is float f) { b.Append(f.ToString("R", CultureInfo.InvariantCulture)); return; }
        if (v is double d) { b.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
        // Int is the only integer type handled; long, byte, decimal and other non-sequence types
        // reach the exception.
        if (v is int i) { b.Append(i.ToString(CultureInfo.InvariantCulture)); return; }
        if (v is IEnumerable<KeyValuePair<string, object?>> m)
        {
            var pairs = m.ToList();
            if (pairs.Count == 0) { b.Append("{}"); return; }
            b.Append('{');
            for (int k = 0; k < pairs.Count; k++) { b.Append(k == 0 ? "" : ",").Append('\n').Append(' ', 2 * (depth + 1)); Quote(b, pairs[k].Key); b.Append(": "); Write(b, pairs[k].Value, depth + 1); }
            b.Append('\n').Append(' ', 2 * depth).Append('}'); return;
        }
        if (v is System.Collections.IEnumerable e)
        {
            var items = e.Cast<object?>().ToList();
            if (items.Count == 0) { b.Append("[]"); return; }
            b.Append('[');
            for (int l = 0; l < items.Count; l++) { b.Append(l == 0 ? "" : ",").Append('\n').Append(' ', 2 * (depth + 1)); Write(b, items[l], depth + 1); }
            b.Append('\n').Append(' ', 2 * depth).Append(']'); return;
        }
        throw new ArgumentException($"JSON: kan ikke skrive {v.GetType().Name}");
    }
    static void Quote(StringBuilder b, string s)
    {
        b.Append('"');
        foreach (char c in s) switch (c)
        {
            case '"': b.Append("\\\""); break;  case '\\': b.Append("\\\\"); break;
            case '\n': b.Append("\\n"); break;  case '\r': b.Append("\\r"); break;  case '\t': b.Append("\\t"); break;
            default: if (c < 0x20) b.Append($"\\u{(int)c:x4}"); else b.Append(c); break;
        }
        b.Append('"');
    }

    // ════════════ Lesing — med backup når verdien mangler ════════════
    public static double Num(Dictionary<string, object?> o, string key, double fallback = 0) => o.TryGetValue(key, out var v) && v is double x ? x : fallback;
    /// <summary>
    /// These readers return the fallback when the key is missing or holds another type; Parse
    /// yields numbers only as double, so Num matches every parsed number.
    /// </summary>
    public static string Text(Dictionary<string, object?> o, string key, string fallback = "") => o.TryGetValue(key, out var v) && v is string s ? s : fallback;
    public static bool Flag(Dictionary<string, object?> o, string key, bool fallback = false) => o.TryGetValue(key, out var v) && v is bool b ? b : fallback;
}

/// <summary>
/// Defaults live in the initializers; Load overlays what the file holds and Save writes every
/// property back.
/// </summary>
public sealed class Settings
{
    public const int NoBackdrop = 0, DagsAlps = 1, MontBlanc = 2, Innsbruck = 3, Dolomites = 4, BlueHills = 5;
    /// <summary>
    /// Numbering version for Backdrop; Load remaps Backdrop from files where it is missing or
    /// lower.
    /// </summary>
    private const int BackdropList = 2;

    public bool ShowFrameTiming { get; set; }
    public bool ShowMountains                  // den gamle på/av-visninga, som ei sanning over lista
    {
        get => Backdrop != NoBackdrop;
        // Off clears Backdrop; on keeps the current backdrop, or picks DagsAlps if there was none.
        set => Backdrop = !value ? NoBackdrop : Backdrop == NoBackdrop ? DagsAlps : Backdrop;
    }
    public bool FixedScale { get; set; }
    public int PaceSeconds { get; set; } = 150;
    public string WeatherChoice { get; set; } = "Clear";
    public bool UseGpu { get; set; } = true;
    public int Backdrop { get; set; } = DagsAlps;
    public int LastNewCourse { get; set; }
    public int ScreenHeightCm { get; set; } = 34;
    public int MapScale { get; set; } = 7500;
    public bool ExploreDone { get; set; }
    public bool VandringDone { get; set; }
    public bool ToppturDone { get; set; }
    public bool KompassDone { get; set; }
    public bool TipsDone { get; set; }


    /// <summary>
    /// Recomputed on each use, so it follows PlayerFolder.Name.
    /// </summary>
    static string FilePath => Path.Combine(PlayerFolder.Path, "innstillinger.json");

    /// <summary>
    /// Keys that are missing or of the wrong type keep their defaults, and a root that is not an
    /// object keeps all of them; a listed parse or file error discards what was read and returns
    /// plain defaults.
    /// </summary>
    public static Settings Load()
    {
        var s = new Settings();
        try
        {
            if (File.Exists(FilePath) && Json.Parse(File.ReadAllText(FilePath)) is Dictionary<string, object?> o)
            {
                s.PaceSeconds = (int)Json.Num(o, "PaceSeconds", s.PaceSeconds);
                s.WeatherChoice = Json.Text(o, "WeatherChoice", s.WeatherChoice)!;
                s.ShowFrameTiming = Json.Flag(o, "ShowFrameTiming", s.ShowFrameTiming);
                s.UseGpu = Json.Flag(o, "UseGpu", s.UseGpu);
                // Read before Backdrop, so a stored Backdrop takes precedence; a file with only
                // ShowMountains still sets on or off.
                s.ShowMountains = Json.Flag(o, "ShowMountains", s.ShowMountains);
                s.Backdrop = (int)Json.Num(o, "Backdrop", s.Backdrop);
                // Example: a file with Backdrop 6 and no BackdropList reads 1 < 2, so 6 becomes
                // BlueHills (5), 5 becomes DagsAlps and others stay.
                if (Json.Num(o, "BackdropList", 1) < BackdropList)
                    s.Backdrop = s.Backdrop == BlueHills ? DagsAlps : s.Backdrop == 6 ? BlueHills : s.Backdrop;
                s.LastNewCourse = (int)Json.Num(o, "LastNewCourse", s.LastNewCourse);
                s.ScreenHeightCm = (int)Json.Num(o, "ScreenHeightCm", s.ScreenHeightCm);
                // Example: 50000 loads as 20000; no other number is range-checked.
                s.MapScale = Math.Clamp((int)Json.Num(o, "MapScale", s.MapScale), 3000, 20000);
                s.FixedScale = Json.Flag(o, "FixedScale", s.FixedScale);
                s.ExploreDone = Json.Flag(o, "ExploreDone", s.ExploreDone);
                s.VandringDone = Json.Flag(o, "VandringDone", s.VandringDone);
                s.ToppturDone = Json.Flag(o, "ToppturDone", s.ToppturDone);
                s.KompassDone = Json.Flag(o, "KompassDone", s.KompassDone);
                s.TipsDone = Json.Flag(o, "TipsDone", s.TipsDone);
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IOException or UnauthorizedAccessException or NotSupportedException)
        { return new Settings(); }
        return s;
    }

    /// <summary>
    /// Writes the current BackdropList too, so the next Load skips the remap; IO and access errors
    /// are swallowed.
    /// </summary>
    public void Save()
    {
        try
        {
            // The per-user folder may not exist on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, Json.Write(new Dictionary<string, object?>
            {
                ["PaceSeconds"] = PaceSeconds,
                ["WeatherChoice"] = WeatherChoice,
                ["ShowFrameTiming"] = ShowFrameTiming,
                ["UseGpu"] = UseGpu,
                ["Backdrop"] = Backdrop,
                ["BackdropList"] = BackdropList,
                ["LastNewCourse"] = LastNewCourse,
                ["ScreenHeightCm"] = ScreenHeightCm,
                ["MapScale"] = MapScale,
                ["FixedScale"] = FixedScale,
                ["ExploreDone"] = ExploreDone,
                ["VandringDone"] = VandringDone,
                ["ToppturDone"] = ToppturDone,
                ["KompassDone"] = KompassDone,
                ["TipsDone"] = TipsDone,
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

public static class PlayerFolder
{
    public static string Name { get; set; } = "Orienteringsspill";
    /// <summary>
    /// Combined on each access, so assigning Name first redirects Load and Save.
    /// </summary>
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);
}

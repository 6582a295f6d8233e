using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GameOrient;

// Laptoppens egne toppturrekorder. Samme form som HS: De let å dele, ikke å forfalske — men de er det som finnes.
public sealed record ToppturRun(DateTime When, int Seed, int Version, int MapVersion, double Time, double[] Splits)
{
    public bool IsCurrent => Seed == 101 && Version == 5 && MapVersion == World.MapVersion;

    internal Dictionary<string, object> ToJson() => new()
    {
        ["When"] = When.ToString("o", CultureInfo.InvariantCulture), ["Seed"] = Seed, ["Version"] = Version,
        ["MapVersion"] = MapVersion, ["Time"] = Time, ["Splits"] = Splits,
    };

    internal static ToppturRun FromJson(Dictionary<string, object> o) => new(
        DateTimeOffset.Parse(Json.Text(o, "When"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).LocalDateTime,
        (int)Json.Num(o, "Seed"), (int)Json.Num(o, "Version"), (int)Json.Num(o, "MapVersion"), Json.Num(o, "Time"),
        o.TryGetValue("Splits", out var s) && s is List<object> list ? list.OfType<double>().ToArray() : new double[0]);
}

// En egen liste — ingen server, ingen kø: er du kortere på banen enn du var sist, vet alle det nå.
public sealed class ToppturRecords
{
    readonly string file;
    static string Folder => PlayerFolder.Path;

    public readonly List<ToppturRun> All = new();

    public ToppturRecords(bool test)
    {
        file = Path.Combine(Folder, test ? "topptur-test.json" : "topptur.json");
        if (File.Exists(file))
        {
            try { if (Json.Parse(File.ReadAllText(file)) is List<object> list) foreach (var o in list) if (o is Dictionary<string, object> d) All.Add(ToppturRun.FromJson(d)); }
            // Ugyldig JSON = ingen oversikt, ikke tom oversikt. Den brutte filen blir liggende til side,
            // så ingenting gjøres med en fil som ikke ble lest. Tidligere rekorder kan ikke lagres på nytt.
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or IOException)
            {
                All.Clear();
                try { File.Copy(file, file + ".ødelagt", overwrite: true); File.Delete(file); } catch (IOException) { }
            }
        }
    }

    // Beste tid som kan dokumenterte rekorder (ikke ute av versjon): da er det disse som utfordrer.
    public ToppturRun? Best => All.Where(r => r.IsCurrent).OrderBy(r => r.Time).FirstOrDefault();

    public int Count => All.Count(r => r.IsCurrent);

    public void Add(ToppturRun run)
    {
        All.Add(run);
        // Disken er ikke poenget: en rekord klemt inn er god nok for rundens øvrige del.
        try { Directory.CreateDirectory(Folder); File.WriteAllText(file, Json.Write(All.Select(r => r.ToJson()).ToList())); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameOrient;

/// <summary>Et av kartene man kan løpe på.</summary>
public sealed class MapInfo(string name, int seed, MapRecipe recipe, string? aboutNo = null, string? aboutEn = null, string? aboutSv = null)
{
    public string Name = name;
    public int Seed = seed;
    public int Layout = seed;
    public MapRecipe Recipe = recipe;
    /// <summary>Et kart man har laget selv.</summary>
    public bool Own;

    /// <summary>Et ord eller to om hva slags terreng kartet er</summary>
    private readonly string? aboutNo = aboutNo, aboutEn = aboutEn, aboutSv = aboutSv;
    public string About => aboutNo is null ? Lang.T("eget kart", "own map", "egen karta") : Lang.T(aboutNo, aboutEn!, aboutSv!);
}

/// <summary>Kartene man kan velge mellom. Hvert har sin grunnoppskrift
/// og heter noe, så man vet omtrent hva slags terreng som venter.</summary>
public static class Maps
{
    /// <summary>Sidene i riket. Løyper og kart trenger dette samme tallet.</summary>
    public const int Size = 3600;

    /// <summary>Hvert kart har sin grunnoppskrift: mye av det ene og lite av det andre,
    /// slik at hvert av dem blir sitt terreng.</summary>
    private static MapRecipe R(int open, int dense, int marsh, int rock, int ponds, int height, int hilly, int streams = 3) => new MapRecipe { Open = open, Dense = dense, Marsh = marsh, Rock = rock, Ponds = ponds, Height = height, Hilly = hilly, Streams = streams };

    public const int Slots = 10;

    /// <summary>Første plass for egne kart.</summary>
    public const int FirstOwn = 5;

    public static string MenuTag => string.Format("meny-v{0}-", World.MapVersion);

    public static MapInfo At(int i) => i < Maps.FirstOwn ? Fixed[i] : Own[i - Maps.FirstOwn];

    public static IEnumerable<MapInfo> All => Fixed.Concat(Own.Where(m => m != null));

    public static MapInfo? Find(int seed) => All.FirstOrDefault(m => m.Seed == seed);

    /// <summary>Hvor mange kraftlinjer et kart har – eller -1 for et fastkart.</summary>
    public static int PowerLinesFor(int seed)
    {
        MapInfo? map = Maps.Find(seed);
        return map is not { Own: true } ? -1 : Math.Clamp(map.Recipe.PowerLines, 0, 2);
    }

    /// <summary>Hva kartet heter når løpet skal vises.</summary>
    public static string Name(int seed) =>
        Maps.Find(seed)?.Name
        ?? (seed == 111 ? RealMap.Name : seed.ToString());

    /// <summary>Lager kartet.</summary>
    public static World Generate(int seed, IProgress<string>? progress = null)
    {
        MapInfo? found = Maps.Find(seed);
        return World.Generate(found?.Layout ?? seed, Maps.Size, progress, found?.Recipe);
    }

    /// <summary>Et tall på kartet: samme terreng og samme recept gir samme tall, så
    /// hvilken som helst pc lager kartet og løypa på nytt. Ligger UTENFOR de tusen fastnummerne.</summary>
    public static int SeedOf(int layout, MapRecipe r)
    {
        uint h = 2166136261u;      // FNV-1a, fordi seeden må være den samme på alle pc-er
        foreach (int v in new[] { layout }.Concat(r.Values)) { h ^= (uint)v; h *= 16777619u; }
        return 1_000_000 + (int)(h % 2_000_000_000u);
    }

    public static int NewLayout() => new Random().Next(1000, 1000000000);

    private static string FilePath => Path.Combine(PlayerFolder.Path, "egne-kart.json");
    private static bool unreadable;

    /// <summary>De kartene spilleren har laget, i plassene deres.</summary>
    public static void LoadOwn()
    {
        Array.Clear(Maps.Own, 0, Maps.Own.Length);
        try
        {
            if (!File.Exists(Maps.FilePath) || Json.Parse(File.ReadAllText(Maps.FilePath)) is not List<object> list) return;
            foreach (object? o in list)
            {
                if (o is not Dictionary<string, object> d) continue;
                int slot = (int)Json.Num(d, "Plass", -1) - 1 - FirstOwn;
                if (slot < 0 || slot >= Maps.Own.Length) continue;
                MapRecipe r = new()
                {
                    Open = (int)Json.Num(d, "Aapen", 9),
                    Dense = (int)Json.Num(d, "Tett", 7),
                    Marsh = (int)Json.Num(d, "Myr", 22),
                    Rock = (int)Json.Num(d, "Fjell", 4),
                    Ponds = (int)Json.Num(d, "Tjern", 22),
                    Height = (int)Json.Num(d, "Hoyde", 140),
                    Cliffs = (int)Json.Num(d, "Stup", 2),
                    Scree = (int)Json.Num(d, "Steinur", 2),
                    Things = (int)Json.Num(d, "Objekter", 2),
                    Hilly = (int)Json.Num(d, "Kupering", 100),
                    DenseLight = (int)Json.Num(d, "LittTett", -1),
                    Paths = (int)Json.Num(d, "Stier", 2),
                    Boulders = (int)Json.Num(d, "Steiner", 2),
                    Streams = (int)Json.Num(d, "Bekker", 2),
                    Pits = (int)Json.Num(d, "Groper", 2),
                    Fences = (int)Json.Num(d, "Gjerder", 2),
                    PowerLines = (int)Json.Num(d, "Kraftlinjer", -1),
                };
                Maps.Own[slot] = Maps.MakeOwn(Json.Text(d, "Navn", Lang.T("Mitt kart", "My map", "Min karta")), (int)Json.Num(d, "Terreng", 1000), r);
            }
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException or OverflowException)
        {
            UnityEngine.Debug.LogWarning("GameOrient: kunne ikke lese egne kart (" + e.Message + ").");
            unreadable = true;
        }
    }

    public static MapInfo MakeOwn(string name, int layout, MapRecipe r) =>
        new(name, Maps.SeedOf(layout, r), r) { Layout = layout, Own = true };

    public static bool SaveOwn()
    {
        try
        {
            if (unreadable) return false;      // fila fra før kunne ikke leses, og skrives ikke over
            List<object> list = [];
            for (int i = 0; i < Maps.Own.Length; i++)
            {
                MapInfo? m = Maps.Own[i];
                if (m != null) list.Add(new Dictionary<string, object>
                {
                    ["Plass"] = Maps.FirstOwn + i + 1,
                    ["Navn"] = m.Name,
                    ["Terreng"] = m.Layout,
                    ["Aapen"] = m.Recipe.Open,
                    ["Tett"] = m.Recipe.Dense,
                    ["Myr"] = m.Recipe.Marsh,
                    ["Fjell"] = m.Recipe.Rock,
                    ["Tjern"] = m.Recipe.Ponds,
                    ["Hoyde"] = m.Recipe.Height,
                    ["Stup"] = m.Recipe.Cliffs,
                    ["Steinur"] = m.Recipe.Scree,
                    ["Objekter"] = m.Recipe.Things,
                    ["Kupering"] = m.Recipe.Hilly,
                    ["LittTett"] = m.Recipe.DenseLight,
                    ["Stier"] = m.Recipe.Paths,
                    ["Steiner"] = m.Recipe.Boulders,
                    ["Bekker"] = m.Recipe.Streams,
                    ["Groper"] = m.Recipe.Pits,
                    ["Gjerder"] = m.Recipe.Fences,
                    ["Kraftlinjer"] = m.Recipe.PowerLines
                });
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Maps.FilePath)!);
            File.WriteAllText(Maps.FilePath, Json.Write(list));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("GameOrient: kunne ikke lagre egne kart (" + e.Message + ")."); return false; }
    }

    /// <summary>Når et eget kart er slettet, slettes også filene som hørte til det.</summary>
    public static void Forget(int seed, string dir)
    {
        if (Maps.Find(seed) != null || seed < 1_000_000) return;
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir))
            {
                string n = Path.GetFileName(f);
                if (n.StartsWith(seed + "-") || (n.StartsWith("meny-") && Path.GetFileNameWithoutExtension(n).EndsWith("-" + seed))) File.Delete(f);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("GameOrient: kunne ikke slette filene til et gammelt kart (" + e.Message + ")."); }
    }

    public static readonly MapInfo[] Fixed =
    [
        new("Granlia", 101, Maps.R(6, 12, 18, 3, 18, 140, 80), "granskog, mye tett gran", "spruce forest, much dense spruce", "granskog, mycket tät gran"),
        new("Svartkollen", 102, Maps.R(4, 18, 14, 6, 12, 175, 100), "høyt og bratt, mørk og tett skog", "high and steep, dark and dense forest", "högt och brant, mörk och tät skog"),
        new("Tjernmarka", 103, Maps.R(7, 6, 30, 2, 40, 80, 50, 2), "mange tjern og store myrer, slakt", "many ponds and big marshes, gentle", "många tjärnar och stora myrar, flackt"),
        new("Nordmarka", 104, Maps.R(4, 8, 12, 4, 20, 220, 100), "kupert granskog med lange åsrygger, små myrer og tjern", "hilly spruce forest with long ridges, small marshes and ponds", "kuperad granskog med långa åsar, små myrar och tjärnar"),
        new("Steinbuåsen", 105, Maps.R(14, 6, 10, 14, 12, 160, 100), "steinete åser, bart fjell og steinur", "stony ridges, bare rock and scree", "steniga åsar, kalt berg och stenur")
    ];

    public static readonly MapInfo[] Own = new MapInfo[5];
}

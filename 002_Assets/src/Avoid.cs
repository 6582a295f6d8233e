using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GameOrient
{
  // Områdene løypa skal unngå, én fil per spillbane. Faste spillbaner og 111
  // har fila si under streamingAssetsPath, resten ligger hos brukeren.
  static class Avoid
  {
    static readonly Dictionary<int, List<PointF[]>> read = new();

    // Fila ligger under streamingAssetsPath for faste spillbaner og 111,
    // ellers der brukeren laster ned spillbaner.
    static string FileFor(int seed) =>
      Maps.Fixed.Any(m => m.Seed == seed) || seed == 111
        ? Path.Combine(Application.streamingAssetsPath, "Unnga", seed + ".json")
        : Path.Combine(PlayerFolder.Path, "unnga", seed + ".json");

    public static List<PointF[]> For(int seed)
    {
      // Cached lists are returned as is; later file changes are not seen.
      if (read.TryGetValue(seed, out var a)) return a;
      var ar = new List<PointF[]>();
      try
      {
        var path = FileFor(seed);
        if (File.Exists(path) && Json.Parse(File.ReadAllText(path)) is Dictionary<string, object> f &&
            f.TryGetValue("Omrader", out var o) && o is List<object> lista)
          foreach (var x in lista)
            if (x is List<object> l && l.Count >= 6)
            {
              // Values are x,y pairs; an odd trailing value is dropped, and fewer than three
              // points are skipped.
              var p = new PointF[l.Count / 2];
              for (int i = 0; i < p.Length; i++)
                p[i] = new PointF(Convert.ToSingle(l[2 * i]), Convert.ToSingle(l[2 * i + 1]));
              ar.Add(p);
            }
      }
      catch (Exception e) { Debug.LogWarning("GameOrient: kunne ikke lese områdene løypa skal unngå (" + e.Message + ")."); }
      // Cached even when missing or unreadable, so each seed is read and warned about once.
      return read[seed] = ar;
    }

    // Skriv områdene. En tom liste sletter fila.
    // Returnerer null, eller feilmeldingen dersom noe gikk galt.
    public static string Save(int seed, List<PointF[]> areas)
    {
      try
      {
        var path = FileFor(seed);
        if (areas.Count == 0)
        {
          if (File.Exists(path)) File.Delete(path);
        }
        else
        {
          Directory.CreateDirectory(Path.GetDirectoryName(path));
          // Flattened as x,y,x,y with one decimal, e.g. 12.34 becomes 12.3.
          var omrader = areas.Select(a => (object)a.SelectMany(p => new object[] { Math.Round(p.X, 1), Math.Round(p.Y, 1) }).ToList()).ToList();
          File.WriteAllText(path, Json.Write(new Dictionary<string, object> { ["Omrader"] = omrader }));
        }
        // Copies keep the cache apart from the caller's arrays; it holds the unrounded values.
        read[seed] = areas.Select(a => (PointF[])a.Clone()).ToList();
        return null;
      }
      catch (Exception e) { return e.Message; }
    }
  }
}

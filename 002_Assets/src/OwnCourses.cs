/*
 * Loads your own courses from a JSON file in the player folder the first time All is read, keeps
 * them in a static list, and writes the whole list back after each Keep or Remove. Callers pick
 * courses by map seed, and each course's number comes from Course.OwnNumber applied to its points.
 * Write returns null on success or an error message, and it refuses to write once a read has
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GameOrient
{
    /// <summary>
    /// Courses of your own, each with a name and a number, kept per map seed so
    /// the same course can be raced again later.
    /// </summary>
    static class OwnCourses
    {
        /// <summary>
        /// Null until All is first read, then the cache used by every other member.
        /// </summary>
        static List<Saved> all;
        /// <summary>
        /// Message from a failed read; once set, Write returns it instead of writing.
        /// </summary>
        static string unreadable;

        static string FilePath => Path.Combine(PlayerFolder.Path, "egne-loyper.json");

        public static List<Saved> All
        {
            get
            {
                if (all != null)
                {
                    return all;
                }
                // The list is set before reading, so a failed or missing file still leaves an
                // empty cache and is not read again.
                all = new List<Saved>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        if (Json.Parse(File.ReadAllText(FilePath)) is List<object> list)
                        {
                            foreach (object item in list)
                            {
                                if (item is Dictionary<string, object> entry && entry.TryGetValue("Points", out object raw))
                                {
                                    if (raw is List<object> numbers)
                                    {
                                        // Points are stored flat as x, y, x, y; entries that are
                                        // not numbers are dropped and an odd last value is
                                        // ignored, so [1,2,3,4,5] gives (1,2) and (3,4).
                                        List<float> values = numbers.OfType<double>().Select(d => (float)d).ToList();
                                        List<PointF> points = new List<PointF>();
                                        for (int j = 0; j + 1 < values.Count; j += 2)
                                        {
                                            points.Add(new PointF(values[j], values[j + 1]));
                                        }
                                        // Courses with fewer than three points are skipped and
                                        // will be missing from the next write.
                                        if (points.Count >= 3)
                                        {
                                            all.Add(new Saved
                                            {
                                                Name = Json.Text(entry, "Name", ""),
                                                Seed = (int)Json.Num(entry, "Seed", 0),
                                                Points = points
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("GameOrient: kunne ikke lese egne løyper (" + e.Message + ")");
                    unreadable = e.Message;
                }
                return all;
            }
        }

        public static List<Saved> For(int seed)
        {
            // Sorted by name, ignoring case under the current culture.
            return All.Where(s => s.Seed == seed)
                      .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
        }

        public static string NameOf(int seed, int number)
        {
            // Null when no course on that seed has this number; if several do, the first in the
            // list wins.
            return All.FirstOrDefault(s => s.Seed == seed && s.Number == number)?.Name;
        }

        public static string Keep(string name, int seed, List<PointF> pts)
        {
            // A course with the same name on the same seed, compared without case, is replaced;
            // calling All here also makes sure the list is loaded before all is used below.
            All.RemoveAll(s => s.Seed == seed && string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
            // The points are copied, so later changes to the caller's list do not reach the saved
            // course.
            all.Add(new Saved { Name = name, Seed = seed, Points = new List<PointF>(pts) });
            Mastery.OwnCourse();
            return Write();
        }

        public static string Remove(Saved s)
        {
            All.Remove(s);
            return Write();
        }

        static string Write()
        {
            if (unreadable != null) return unreadable;    // the file could not be read, so it is not written over
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, Json.Write(all.Select(s => (object)new Dictionary<string, object>
                {
                    ["Name"] = s.Name,
                    ["Seed"] = s.Seed,
                    ["Points"] = s.Points.SelectMany(p => new object[] { (double)p.X, (double)p.Y }).ToList()
                }).ToList()));
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public sealed class Saved
        {
            public string Name;

            public int Seed;

            public List<PointF> Points;

            public int Number => Course.OwnNumber(Points);
        }
    }
}

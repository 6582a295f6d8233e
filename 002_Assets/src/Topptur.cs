using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient
{
    /// <summary>
    /// Toppturen: fra dalbunnen opp til toppen av Kvitnuten, med utsiktspunkter på veien der klokka står stille.
    /// Terrenget er det første faste kartet reist til et fjell; turen finnes i terrenget, så samme terreng gir
    /// samme tur, og tidene kan sammenlignes (ToppturRun: kart 101, utgave 5).
    /// </summary>
    public static class Topptur
    {
        /// <summary>Utgaven av turen; en ny utgave lager terrenget på nytt.</summary>
        private const int Version = 5;

        /// <summary>Utsiktspunktene på veien opp, toppen ikke medregnet.</summary>
        private const int Views = 3;

        /// <summary>Så langt fra kanten holder turen seg, i meter.</summary>
        private const float Edge = 150f;

        /// <summary>Hva det tok å lage turen sist den ble laget (terreng, lagring, løype).</summary>
        public static string LastTiming { get; internal set; }

        internal static string Key => "topptur-" + Version;

        /// <summary>Det første faste kartets terreng og oppskrift, men høyt og med bart fjell på toppene.</summary>
        internal static World Make()
        {
            MapInfo map = Maps.Fixed[0];
            MapRecipe recipe = map.Recipe.Copy();
            recipe.Height = 420;
            recipe.Rock = 12;
            return World.Generate(map.Layout, World.StandardSize, null, recipe);
        }

        /// <summary>
        /// Turen i terrenget: start på det laveste stedet i dalen et stykke unna toppen, mål på det høyeste
        /// punktet, og utsiktspunktene der den raskeste veien opp har nådd en fjerdedel, halvparten og tre
        /// fjerdedeler av stigningen: det høyeste stedet man kan stå på i nærheten.
        /// </summary>
        internal static Course Climb(World w)
        {
            int n = w.Size;
            bool Inside(PointF q) => q.X > Edge && q.Y > Edge && q.X < n - Edge && q.Y < n - Edge;
            float Height(PointF q) => w.Height(q.X, q.Y);

            int top = -1;
            for (int y = (int)Edge; y < n - Edge; y++)
                for (int x = (int)Edge; x < n - Edge; x++)
                    if (top < 0 || w.H[y * n + x] > w.H[top]) top = y * n + x;
            var summit = new PointF(top % n + 0.5f, top / n + 0.5f);

            // Starten: det laveste tørre stedet på en sti 800–1600 m fra toppen; uten sti der, på tørr mark.
            IEnumerable<PointF> Valley(IEnumerable<PointF> spots) => spots
                .Where(q => Inside(q) && w.GroundAt(q.X, q.Y) != Ground.Water && w.StreamDistAt(q.X, q.Y) > 4f)
                .Where(q => World.Dist(q, summit) > 800f && World.Dist(q, summit) < 1600f)
                .OrderBy(Height);
            var cells = Enumerable.Range(0, n / 10)
                .SelectMany(y => Enumerable.Range(0, n / 10).Select(x => new PointF(x * 10 + 5f, y * 10 + 5f)));
            PointF start = Valley(w.Paths.SelectMany(l => l)).Concat(Valley(cells)).DefaultIfEmpty(w.Start).First();

            var grid = new RouteGrid(w);
            List<PointF> way = grid.Best(start, summit, true).Route;
            float low = Height(start), climb = Height(summit) - low;
            // Der man står med utsikt: ikke i en grop, et søkk, et tjern eller en myr.
            List<Feature> spots = Course.Places(w, null).Where(f => f.Kind != FeatureKind.Depression
                && f.Kind != FeatureKind.Reentrant && f.Kind != FeatureKind.Pond && f.Kind != FeatureKind.Marsh).ToList();
            var views = new List<Feature>();
            for (int k = 1; k <= Views; k++)
            {
                float from = low + climb * k / (Views + 1), below = low + climb * (k + 1) / (Views + 1);
                PointF at = way.FirstOrDefault(q => Height(q) >= from);
                Feature view = spots
                    .Select(f => (f, flag: new PointF(f.FlagX, f.FlagY)))
                    .Where(s => Inside(s.flag) && World.Dist(s.flag, at) < 300f && Height(s.flag) < below
                        && World.Dist(s.flag, summit) > 100f
                        && views.All(v => World.Dist(s.flag, new PointF(v.FlagX, v.FlagY)) > 60f))
                    .OrderByDescending(s => Height(s.flag)).Select(s => s.f).FirstOrDefault();
                if (view != null) views.Add(view);
            }

            var course = new Course { Spec = CourseSpec.Middle, Start = start, Finish = summit, Rules = Course.CurrentRules, Grid = grid };
            for (int i = 0; i < views.Count; i++) course.Controls.Add(new Post { Feature = views[i], Code = 31 + i });
            var legs = course.Points().ToList();
            var ways = new List<PointF>[legs.Count - 1];
            var secs = new float[ways.Length];
            Parallel.For(0, ways.Length, i => (secs[i], _, ways[i]) = grid.Best(legs[i], legs[i + 1], true));
            course.FastestRoutes.AddRange(ways);
            course.FastestTimes.AddRange(secs);
            for (int i = 1; i < legs.Count; i++) course.Length += World.Dist(legs[i - 1], legs[i]);
            return course;
        }
    }
}

using System.Collections.Generic;
using System.Drawing; // PointF, shared with World/Core
using UnityEngine;

namespace GameOrient
{
    // What the finished race showed, said plainly: how long was spent reading the map at the controls,
    // how the route choices went next to the best, and the time against the optimal one. Made once per
    // race and kept until the next.
    internal static class FinishTalk
    {
        // the race the note was last made for, and the note
        private static Race madeFor;  private static string made;

        public static string For(Race race)
        {
            if (race != madeFor) { madeFor = race; try { made = Make(race); } catch (System.Exception e) { Debug.LogWarning("GameOrient: kunne ikke lage praten etter målgang (" + e.Message + ")."); made = null; } }
            return made;
        }

        private static float stars;

        // The overall rating out of 10, as worked out when the note was made.
        public static float Stars(Race race) { For(race); return stars; }

        // One leg's rating from 1 to 10, one decimal: the time score weighted 70 %, the route choice 30 %.
        public static float StarsOf(int time, int choice)
        {
            float plays = 0.7f * time + 0.3f * choice;
            return Mathf.Round(Mathf.Clamp(1 + 9 * (plays - 30) / 70, 1, 10) * 10) / 10;
        }

        // the legs' ratings averaged, one decimal
        public static float MeanStars(Race race)
        {
            int n = System.Math.Min(race.Splits.Count, race.LegScores.Count);
            if (n == 0) return 0;
            float sum = 0;
            for (int i = 0; i < n; i++)
            {
                var (timeP, choiceP, betterP) = race.LegScores[i];
                sum += StarsOf(Race.Percent(timeP, race.Splits[i] - (i > 0 ? race.Splits[i - 1] : 0)), Race.Percent(choiceP, betterP));
            }
            return Mathf.Round(sum / n * 10) / 10;
        }

        // A rating with a decimal comma, except in English
        public static string StarText(float stars)
        {
            string text = stars.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return Lang.English ? text : text.Replace('.', ',');
        }

        // The story of the run: the reading at the controls, the route choices, the time against the optimal, the score.
        private static string Make(Race race)
        {
            int legs = System.Math.Min(race.Splits.Count, race.LegScores.Count);
            if (legs == 0) return null;

            var txt = new List<string>();

            // time spent reading the map at the controls
            int read = (int)System.Math.Round(race.ReadAtControls);
            int m = read / 60, s = read % 60;
            string made = m == 0 ? Lang.T($"{s} sekunder", $"{s} seconds", $"{s} sekunder") : Lang.T($"{m} {(m == 1 ? "minutt" : "minutter")} og {s} sekunder", $"{m} {(m == 1 ? "minute" : "minutes")} and {s} seconds", $"{m} {(m == 1 ? "minut" : "minuter")} och {s} sekunder");
            txt.Add(Lang.T($"Du brukte til sammen {made} for å lese kartet mens du sto på postene.", $"In all you spent {made} reading the map while standing at the controls.", $"Du använde sammanlagt {made} till att läsa kartan medan du stod vid kontrollerna."));

            // the route choices over the race
            var (timePct, choicePct) = race.TotalScores();
            int fine = 0;
            for (int i = 0; i < legs; i++) if (Race.Percent(race.LegScores[i].Item2, race.LegScores[i].Item3) >= 95) fine++;
            string word = choicePct >= 95 ? Lang.T("Veivalgene dine var nesten like gode som de beste.", "Your route choices were nearly as good as the best.", "Dina vägval var nästan lika bra som de bästa.") : choicePct >= 85 ? Lang.T("Veivalgene dine var gode.", "Your route choices were good.", "Dina vägval var bra.") : choicePct >= 70 ? Lang.T("Veivalgene var greie, men noen omveier kostet tid.", "Your route choices were all right, but some detours cost time.", "Vägvalen var okej, men några omvägar kostade tid.") : Lang.T("Mange av veivalgene ble lange omveier.", "Many of your routes became long detours.", "Många av vägvalen blev långa omvägar.");
            txt.Add(word + " " + Lang.T($"På {fine} av {legs} strekk valgte du like god vei som den beste.", $"On {fine} of {legs} legs you chose as good a way as the best.", $"På {fine} av {legs} sträckor valde du lika bra väg som den bästa."));

            // the competition time against the optimal one at the runner's own pace
            double done = 0; for (int i = 0; i < legs; i++) done += race.LegScores[i].Item1;
            double basis = race.Splits[legs - 1];
            double result = race.ResultTotal;
            double best = basis > 0 ? result * done / basis : result;
            double lost = System.Math.Max(0, result - best);
            int lostPct = best > 0 ? (int)System.Math.Round(100 * lost / best) : 0;
            txt.Add(Lang.T("Konkurransetiden din ble " + Race.Fmt(result) + ". Optimal tid, med de beste veivalgene i ditt eget tempo, var " + Race.Fmt(best) + ".", "Your competition time was " + Race.Fmt(result) + ". The optimal time, on the best routes at your own pace, was " + Race.Fmt(best) + ".", "Din tävlingstid blev " + Race.Fmt(result) + ". Optimal tid, med de bästa vägvalen i din egen takt, var " + Race.Fmt(best) + ".")
                + (lost >= 1 ? " " + Lang.T($"Du brukte {Race.Fmt(lost)} ({lostPct} %) mer.", $"You took {Race.Fmt(lost)} ({lostPct} %) longer.", $"Du använde {Race.Fmt(lost)} ({lostPct} %) mer.") : ""));

            stars = MeanStars(race);
            string starText = StarText(stars);
            txt.Add(Lang.T("Samlet score: " + starText + " av 10.", "Overall score: " + starText + " out of 10.", "Sammanlagt betyg: " + starText + " av 10."));

            return string.Join("\n\n", txt);
        }

        // One leg of the run, measured against the best route.
        private sealed class Leg
        {
            public int I;
            public double Lost;    // seconds lost on this leg
            public int Time;       // 0..100, the time score
            public int Choice;     // 0..100, the route choice score
            public bool Miss;      // went past the control and back, or far off the best route with poor scores
            public bool OtherWay; // far off the best route without a miss
            public PointF? WentWrong, TurnedBack;
        }

        // Scores one leg and finds where the run left the best route and where it turned back.
        private static Leg LegOf(Race race, int i)
        {
            var c = race.Course;
            var (timeSc, choiceSc, better) = race.LegScores[i];
            double time = timeSc;
            double legNow = race.LegTime(i);
            var l = new Leg
            {
                I = i,
                Time = Race.Percent(timeSc, legNow),
                Choice = Race.Percent(choiceSc, better),
                Lost = System.Math.Max(0, race.ResultLeg(i) * (1 - time / System.Math.Max(1, legNow))),
            };
            var route = race.LegRoutes[i];
            if (route == null || route.Count < 3) return l;

            var best = i < c.FastestRoutes.Count ? c.FastestRoutes[i] : null;
            if (best == null || best.Count < 2) return l;

            var control = route[route.Count - 1];
            double minDist = double.MaxValue, miss = 0, bestDist = 0;
            int turn = -1, wrong = -1;
            for (int j = 0; j < route.Count; j++)
            {
                double d = World.Dist(route[j], control);
                if (d < minDist) minDist = d; else if (d - minDist > miss) { miss = d - minDist; turn = j; }
            }
            int away = -1;
            for (int j = 0; j < route.Count; j++)
            {
                double dist = DistTo(best, route[j]);
                if (dist > bestDist) { bestDist = dist; away = j; }
            }
            l.Miss = miss > 40 || (bestDist > 60 && l.Choice < 75 && l.Time < 70);
            l.OtherWay = !l.Miss && bestDist > 60 && l.Choice < 90;
            if (bestDist > 30 && away > 0)
            {
                int j = away;
                // track back to where the run last matched the best route
                while (j > 0 && DistTo(best, route[j]) > 15) j--;
                l.WentWrong = route[j];
                l.TurnedBack = route[l.Miss ? (turn > 0 ? turn : away) : away];
            }
            return l;
        }

        // What the runner did where the run left the best route.
        private static string WentWrongText(Race race, Leg l, System.Func<string[], string> pick)
        {
            var w = race.World;
            if (l.WentWrong is PointF p)
            {
                foreach (var f in w.Features)   // a path junction near by ...
                    if (f.Kind == FeatureKind.Junction && World.Dist(new PointF(f.X, f.Y), p) < 30)
                        return Lang.T("tok du feil sti ut av et stikryss", "took the wrong path out of a junction", "tog du fel stig ut ur en stigkorsning");
                if (w.GroundAt(p.X, p.Y) == Ground.Path || OnPath(w, p, 6))
                    return Lang.T("fulgte du stien litt for langt", "followed the path a bit too far", "följde du stigen lite för långt");
                if (w.StreamDistAt(p.X, p.Y) < 15)
                    return Lang.T("tok du feil ved bekken", "went wrong at the stream", "tog du fel vid bäcken");
                // which side of the line to the control the run turned to
                var c = race.LegRoutes[l.I][race.LegRoutes[l.I].Count - 1];
                var t = l.TurnedBack ?? p;
                if ((c.X - p.X) * (t.Y - p.Y) - (c.Y - p.Y) * (t.X - p.X) <= 0)
                    return pick(new[] { Lang.T("dro du for langt mot høyre", "drifted too far to the right", "drog du för långt åt höger"), Lang.T("havnet du for langt til høyre", "ended up too far to the right", "hamnade du för långt till höger") });
                return pick(new[] { Lang.T("dro du for langt mot venstre", "drifted too far to the left", "drog du för långt åt vänster"), Lang.T("havnet du for langt til venstre", "ended up too far to the left", "hamnade du för långt till vänster") });
            }
            return Lang.T("bommet du litt", "missed a little", "bommade du lite");
        }

        // What the runner came to where the run turned back: a cliff, a marked feature near by,
        // water or marsh around, a stream, a path or open ground.
        private static string TurnedBackText(Race race, Leg l)
        {
            if (l.TurnedBack is not PointF at) return null;
            var w = race.World;
            foreach (var (a, b) in Cliffs.WallLines(w))
                if (SegDist(a, b, at) < 40) return Lang.T("så stupet", "saw the cliff", "såg stupet");
            Feature near = null;   // the nearest marked feature
            float nearDist = 45;
            foreach (var f in w.Features)
            {
                float dist = World.Dist(new PointF(f.X, f.Y), at);
                if (dist < nearDist && f.Kind is FeatureKind.Mark or FeatureKind.Pond or FeatureKind.Boulder or FeatureKind.Cliff or FeatureKind.Junction)
                { nearDist = dist; near = f; }
            }
            if (near != null) return near.Kind switch
            {
                FeatureKind.Cliff => Lang.T("så stupet", "saw the cliff", "såg stupet"),
                FeatureKind.Pond => Lang.T("kom til tjernet", "came to the pond", "kom till tjärnen"),
                FeatureKind.Mark => Lang.T("kjente igjen knollen", "recognised the knoll", "kände igen kullen"),
                FeatureKind.Boulder => Lang.T("så steinen", "saw the boulder", "såg stenen"),
                FeatureKind.Junction => Lang.T("kom til stikrysset", "came to the path junction", "kom till stigkorsningen"),
                _ => null,
            };
            // nothing marked: water or marsh around the point
            for (int d = 0; d <= 30; d += 10)
                foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    var ground = w.GroundAt(at.X + dx * d, at.Y + dy * d);
                    if (ground == Ground.Water) return Lang.T("kom til vannet", "came to the water", "kom till vattnet");
                    if (ground == Ground.Bog) return Lang.T("kom ut på myra", "came out onto the marsh", "kom ut på myren");
                }
            if (w.StreamDistAt(at.X, at.Y) < 20) return Lang.T("kom til bekken", "came to the stream", "kom till bäcken");
            if (OnPath(w, at, 20)) return Lang.T("traff stien", "hit the path", "träffade stigen");
            if (w.GroundAt(at.X, at.Y) == Ground.Open) return Lang.T("kom ut på det åpne", "came out into the open", "kom ut på det öppna");
            return null;
        }

        // whether the best route bends more than 60 m off the straight line between its ends
        private static bool Bends(Course c, int i)
        {
            if (i >= c.FastestRoutes.Count) return false;
            var a = c.FastestRoutes[i];
            if (a.Count < 3) return false;
            var from = a[0]; var to = a[a.Count - 1];
            float far = 0;
            foreach (var p in a) far = System.Math.Max(far, SegDist(from, to, p));
            return far > 60;
        }

        // lost time in rough words: tens of seconds, about a minute, or whole minutes
        private static string LostText(double s)
        {
            if (s < 55) { int n = System.Math.Max(10, (int)System.Math.Round(s / 10) * 10); return Lang.T($"ca. {n} sekunder", $"about {n} seconds", $"ca {n} sekunder"); }
            double min = s / 60;
            if (min < 1.5) return Lang.T("ca. ett minutt", "about a minute", "ca en minut");
            int n2 = (int)System.Math.Round(min); return Lang.T($"ca. {n2} minutter", $"about {n2} minutes", $"ca {n2} minuter");
        }

        private static bool OnPath(World w, PointF p, float within)
        {
            foreach (var path in w.Paths)
                for (int i = 1; i < path.Count; i++)
                    if (SegDist(path[i - 1], path[i], p) < within) return true;
            return false;
        }

        private static float DistTo(List<PointF> line, PointF p)
        {
            float d = float.MaxValue;
            for (int i = 1; i < line.Count; i++) d = System.Math.Min(d, SegDist(line[i - 1], line[i], p));
            return d;
        }

        private static float SegDist(PointF a, PointF b, PointF p)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            float t = l2 < 1e-6f ? 0 : Mathf.Clamp01(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2);
            float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return Mathf.Sqrt(x * x + y * y);
        }
    }
}

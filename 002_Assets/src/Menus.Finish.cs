/*
 * Draws the end-of-run screens: a results table with per-leg times, percentages, smileys and
 * stars, a summit screen for the climb mode, and a pop-up commentary window with a star rating.
 * DrawResults first hands the climb and stroll modes to their own screens, then lays out the table
 * top-down with a running y coordinate. It stores the rectangles it drew in static fields
 * (ResultRows, PrevRun, NextRun, MainMenuButton, ResultsButton, TalkButton). Shapes are batched
 * between Gfx.Begin and Gfx.End, and labels are drawn outside those batches. TalkUp and CloseTalk
 * share talkClosed so that a commentary closed for one race object is not offered again for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>Resultatsiden: strekktider, prosenter og stjerner for hvert strekk, med knapper tilbake.</summary>
        public static void DrawResults(Material shapes, Race race, ResultStore results, RunResult last, int chosenLeg = -1, string runLine = null)
        {
            // Cleared first so that the summit and stroll screens, which return early, leave no
            // row or arrow rectangles from an earlier draw.
            ResultRows = new Rect[0];
            PrevRun = NextRun = Rect.zero;
            if (race.Topptur)
            {
                DrawToppturEnd(shapes, race);
                return;
            }
            if (race.Stroll)
            {
                DrawStrollEnd(shapes, race);
                return;
            }
            Course course = race.Course;
            bool failed = results.Error != null;
            // Panel height is a 396 px base, plus 32 for the run line, 34 per control plus one for
            // the finish, and 24 each for the cheat and error lines. For example, 10 controls with
            // a run line and no cheats or error gives 396 + 32 + 11 * 34 = 802.
            float height = 396f + (runLine != null ? 32 : 0) + (course.Controls.Count + 1) * 34 + (race.Cheats > 0 ? 24 : 0) + (failed ? 24 : 0);
            // Capped at 1032 px. On long courses the row loop below then stops early instead of
            // overflowing the panel.
            Rect panel = new Rect(ListAir, ListAir, ResultsW, Math.Min(height, 1032));
            (int gps, int err) = race.TotalScores();
            Color32 gray = new Color32(110, 100, 80, 255);
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 240);
            Gfx.End();
            string who = last?.Runner ?? Lang.T("Du", "You", "Du");
            string dist = $"{course.Length / 1000f:0.0} km";
            string thisMap = last != null ? Maps.Name(last.Seed) : null;
            string head = thisMap != null
                ? Lang.T($"{who} løp {dist} i {thisMap}", $"{who} ran {dist} in {thisMap}", $"{who} sprang {dist} i {thisMap}")
                : Lang.T($"{who} løp {dist}", $"{who} ran {dist}", $"{who} sprang {dist}");
            // Appended in red right after the heading. Empty when there is no cheating and no DNF,
            // and then nothing extra is drawn.
            string tags = (race.Cheats > 0 ? Lang.T(" med juks", " with cheating", " med fusk") : "") + (race.Dnf ? " – DNF" : "");
            Gfx.Label(new Rect(panel.x + 18, panel.y + 12, 640, 36), head, 26.7f, Gfx.Purple, true);
            if (tags != "")
            {
                // The x position is the measured width of the heading at the same size and weight,
                // so the red suffix follows on directly from the purple text.
                Gfx.Label(new Rect(panel.x + 18 + Gfx.Measure(head, 26.7f, true).x, panel.y + 12, ResultsW, 36), tags, 26.7f, Gfx.Red, true);
            }
            float y = panel.y + 56;
            // Only with a run line are the previous and next arrows given real rectangles.
            // Otherwise they stay Rect.zero from the reset at the top.
            if (runLine != null)
            {
                PrevRun = new Rect(panel.xMax - 92, y - 2, 34, 28);
                NextRun = new Rect(panel.xMax - 52, y - 2, 34, 28);
                Gfx.Begin(shapes);
                Gfx.Fill(PrevRun, WithAlpha(Gfx.Purple, 40));
                Gfx.Fill(NextRun, WithAlpha(Gfx.Purple, 40));
                Gfx.End();
                Gfx.Label(PrevRun, "◀", 14, Gfx.Purple, true, TextAnchor.MiddleCenter);
                Gfx.Label(NextRun, "▶", 14, Gfx.Purple, true, TextAnchor.MiddleCenter);
                Gfx.Label(new Rect(panel.x + 20, y, 540, 24), runLine, 14, Gfx.Purple, true);
                y += 32;
            }
            // Collects smiley positions so they can all be drawn in one shape batch after the rows
            // and totals. Leg rows use radius 7 and the totals row uses radius 11.
            List<(Vector2 at, float r, int score)> would = new List<(Vector2, float, int)>();
            if (race.Cheats > 0)
            {
                Gfx.Label(new Rect(panel.x + 20, y, 640, 22), Lang.T($"Juksetall: {race.Cheats}", $"Cheat count: {race.Cheats}", $"Fusktal: {race.Cheats}"), 14, Gfx.Red);
                y += 24;
            }
            if (failed)
            {
                Gfx.Label(new Rect(panel.x + 20, y, 640, 22), results.Error, 14, Gfx.Red);
                y += 24;
            }
            Gfx.Label(new Rect(panel.x + 20, y, 630, 24), Lang.T("Klikk på en post for å se strekket i detalj på kartet.", "Click a control to see its leg in detail on the map.", "Klicka på en kontroll för att se sträckan i detalj på kartan."), 14, Gfx.Purple, true);
            y += 30;
            Gfx.Label(new Rect(panel.x + 20, y, 44, 22), Lang.T("Post", "Control", "Kontroll"), 14, gray);
            Gfx.Label(new Rect(panel.x + 64, y, 186, 22), Lang.T("Beskrivelse", "Description", "Beskrivning"), 14, gray);
            Gfx.Label(new Rect(panel.x + 250, y, 75, 22), Lang.T("Tid", "Time", "Tid"), 14, gray);
            Gfx.Label(new Rect(panel.x + 318, y, 80, 22), Lang.T("Strekk", "Leg", "Sträcka"), 14, gray);
            Gfx.Label(new Rect(panel.x + 390, y, 70, 22), Lang.T("KmTid", "Pace", "KmTid"), 14, gray);
            Gfx.Label(new Rect(panel.x + 462, y, 60, 22), Lang.T("Tid %", "Time %", "Tid %"), 14, gray);
            Gfx.Label(new Rect(panel.x + 528, y, 90, 22), Lang.T("Veivalg %", "Route %", "Vägval %"), 14, gray);
            Gfx.Begin(shapes);
            // The darker, larger star drawn first shows as an outline around the smaller gold star
            // drawn on top.
            Star(new Vector2(panel.x + 606 + 16, y + 11), 10.5f, 1, new Color32(205, 120, 30, 255));
            Star(new Vector2(panel.x + 606 + 16, y + 11), 9, 1, new Color32(250, 185, 20, 255));
            Gfx.End();
            y += 22;
            Color32 faint = new Color32(110, 100, 80, 160);
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(panel.x + 16, y + 1, 638, 1.5f), faint);
            Gfx.End();
            y += 8;
            int fin = race.Splits.Count;
            // There is one row per reached split. With a DNF and more leg routes than splits, one
            // extra row shows the abandoned leg. For example, 5 splits with 6 leg routes gives 6
            // rows, and the last one reads DNF.
            int rows = fin + (race.Dnf && race.LegRoutes.Count > race.Splits.Count ? 1 : 0);
            List<Rect> marks = new List<Rect>();
            // Rows stop once y comes within 150 px of the panel bottom, which keeps room for the
            // legend and buttons. Because rows are added in order from 0, index i in ResultRows is
            // leg i.
            for (int pos = 0; pos < rows && y < panel.yMax - 150; pos++)
            {
                Rect rowBand = new Rect(panel.x + 10, y - 6, 650, 34);
                marks.Add(rowBand);
                // The default chosenLeg of -1 matches no row, so nothing is highlighted.
                if (pos == chosenLeg)
                {
                    Gfx.Begin(shapes);
                    Gfx.Fill(rowBand, WithAlpha(Gfx.Purple, 45));
                    Gfx.End();
                }
                // Strekket der løpet ble brutt: bare tiden etter siste post.
                if (pos == race.Splits.Count)
                {
                    // Time after the last reached control, or the whole result time when no
                    // control was reached. For example, ResultTime 900 with NormSplits[2] = 600 at
                    // pos 3 shows +600's remainder, +300.
                    double tailLeg = race.ResultTime - (pos > 0 ? race.NormSplits[pos - 1] : 0);
                    // Legs within the control count are numbered pos + 1. The leg after the last
                    // control is labelled as the finish.
                    Gfx.Label(new Rect(panel.x + 20, y, 44, 22), pos < course.Controls.Count ? $"{pos + 1}" : Lang.T("Mål", "Finish", "Mål"), 14, gray);
                    if (pos < course.Controls.Count)
                    {
                        Gfx.Label(new Rect(panel.x + 64, y, 178, 22), course.Controls[pos].Description, 13.3f, gray);
                    }
                    Gfx.Label(new Rect(panel.x + 250, y, 75, 22), "DNF", 14, Gfx.Red, true);
                    Gfx.Label(new Rect(panel.x + 318, y, 80, 22), "+" + Race.Fmt(tailLeg), 14, gray);
                    y += 34;
                    continue;
                }
                // The Time column shows the cumulative normalised split, and the Leg column shows
                // this per-leg value.
                double norm = race.ResultLeg(pos);
                Gfx.Label(new Rect(panel.x + 20, y, 44, 22), pos < course.Controls.Count ? $"{pos + 1}" : Lang.T("Mål", "Finish", "Mål"), 14, Color.black);
                if (pos < course.Controls.Count)
                {
                    Gfx.Label(new Rect(panel.x + 64, y, 178, 22), course.Controls[pos].Description, 13.3f, Gfx.Ink);
                }
                Gfx.Label(new Rect(panel.x + 250, y, 75, 22), Race.Fmt(race.NormSplits[pos]), 14, Color.black);
                Gfx.Label(new Rect(panel.x + 318, y, 80, 22), "+" + Race.Fmt(norm), 14, gray);
                float ownAir = race.LegKmAir(pos);
                // Pace is the leg time divided by the leg's air distance in km, rounded. For
                // example, 240 over 0.8 km gives 300. Legs shorter than 0.02 km show a dash
                // instead of an inflated figure.
                Gfx.Label(new Rect(panel.x + 390, y, 70, 22), ownAir < 0.02f ? "–" : Race.Fmt(Math.Round(norm / ownAir)), 14, gray);
                // LegScores can be shorter than the rows. Rows without a score leave the percent,
                // smiley and star columns blank.
                if (pos < race.LegScores.Count)
                {
                    (double gap, float own, float best) = race.LegScores[pos];
                    // The time score compares the gap with the raw leg time taken from Splits, not
                    // the normalised one. The route score compares the route taken with the best
                    // route.
                    int score = Race.Percent(gap, race.Splits[pos] - (pos > 0 ? race.Splits[pos - 1] : 0));
                    int route = Race.Percent(own, best);
                    Gfx.Label(new Rect(panel.x + 462, y, 40, 22), $"{score}", 14, Color.black);
                    Gfx.Label(new Rect(panel.x + 528, y, 40, 22), $"{route}", 14, Color.black);
                    // Each smiley sits just past the right edge of its 40 px number cell.
                    would.Add((new Vector2(panel.x + 462 + 40, y + 10), 7, score));
                    would.Add((new Vector2(panel.x + 528 + 40, y + 10), 7, route));
                    Gfx.Label(new Rect(panel.x + 606, y, 40, 22), FinishTalk.StarText(FinishTalk.StarsOf(score, route)), 14, Color.black, false, TextAnchor.MiddleCenter);
                }
                y += 34;
            }
            ResultRows = marks.ToArray();
            // The totals row appears only if the leg rows left room above the legend area.
            if (y < panel.yMax - 150)
            {
                // Places the rule 2 px below the top of where the next row band would have
                // started.
                float line = y - 6 + 2;
                Gfx.Begin(shapes);
                Gfx.Fill(new Rect(panel.x + 16, line, 638, 1.5f), faint);
                Gfx.End();
                y = line + 10;
                if (race.Dnf)
                {
                    Gfx.Label(new Rect(panel.x + 250, y, 75, 24), "DNF", SymTextPx, Gfx.Red, true);
                }
                else
                {
                    // Pace uses ResultTime over the total air distance in km, while the time shown
                    // beside it is ResultTotal.
                    double pace = race.ResultTime / (race.AirRun / 1000f);
                    Gfx.Label(new Rect(panel.x + 250, y, 75, 24), Race.Fmt(race.ResultTotal), SymTextPx, Color.black, true);
                    Gfx.Label(new Rect(panel.x + 390, y, 70, 24), Race.Fmt(Math.Round(pace)), SymTextPx, Color.black, true);
                    Gfx.Label(new Rect(panel.x + 462, y, 40, 24), $"{gps}", SymTextPx, Color.black, true);
                    Gfx.Label(new Rect(panel.x + 528, y, 40, 24), $"{err}", SymTextPx, Color.black, true);
                    would.Add((new Vector2(panel.x + 462 + 44, y + 11), 11, gps));
                    would.Add((new Vector2(panel.x + 528 + 44, y + 11), 11, err));
                    float stars = FinishTalk.MeanStars(race);
                    // A zero mean gives neither the star text nor the star row.
                    if (stars > 0)
                    {
                        Gfx.Label(new Rect(panel.x + 606 - 4, y, 48, 24), FinishTalk.StarText(stars), SymTextPx, Color.black, true, TextAnchor.MiddleCenter);
                        // Ten stars 42 px apart span 9 * 42 = 378 px. Starting 189 px left of
                        // centre centres the row in the panel.
                        float starsL = panel.center.x - 189;
                        float starsY = y + 24 + 26 + 17;
                        Gfx.Begin(shapes);
                        for (int i = 0; i < 10; i++)
                        {
                            Vector2 c = new Vector2(starsL + i * 42, starsY);
                            Star(c, 18.5f, 1, new Color32(205, 120, 30, 255));
                            Star(c, 17, 1, new Color32(235, 225, 195, 255));
                            // Each star takes the part of the rating above its index, clamped to
                            // 0–1. A rating of 6.4 fills stars 0–5, fills star 6 to 0.4 and leaves
                            // the rest as empty outlines.
                            float part = Mathf.Clamp01(stars - i);
                            if (part > 0)
                            {
                                Star(c, 17, part, new Color32(250, 185, 20, 255));
                            }
                        }
                        Gfx.End();
                    }
                }
            }
            Gfx.Begin(shapes);
            foreach ((Vector2 at, float r, int score) in would)
            {
                Gfx.Smiley(at, r, score);
            }
            Gfx.End();
            // The legend sits at the same yMax - 150 line that bounds the rows, so the two never
            // overlap.
            Gfx.Label(new Rect(panel.x + 20, panel.yMax - 150, 640, 88), Lang.T("Gul strek: der du løp.\nGrønn strek: beste veivalg.\nKlikk på en post: se strekket (klikk igjen: hele løypa).", "Yellow line: where you ran.\nGreen line: the best route.\nClick a control: see its leg (click again: the whole course).", "Gul linje: där du sprang.\nGrön linje: bästa vägvalet.\nKlicka på en kontroll: se sträckan (klicka igen: hela banan)."), 14, Gfx.Ink);
            // The default is a single full-width main-menu button, with ResultsButton zero-sized.
            MainMenuButton = new Rect(panel.x + 20, panel.yMax - 54, 630, 40);
            ResultsButton = Rect.zero;
            // The button is split in two only when no run line is given and a last result exists.
            // Two 309 px halves plus a 12 px gap make the same 630 px as the single button.
            if (runLine == null && last != null)
            {
                float half = 309;
                ResultsButton = new Rect(panel.x + 20, panel.yMax - 54, half, 40);
                MainMenuButton = new Rect(panel.x + 20 + half + 12, panel.yMax - 54, half, 40);
                MenuButton(shapes, ResultsButton, Lang.T("Til resultatlisten (R)", "To the results (R)", "Till resultatlistan (R)"), 17);
                MenuButton(shapes, MainMenuButton, Lang.T("Til hovedmeny (M)", "To the main menu (M)", "Till huvudmenyn (M)"), 17);
            }
            else
            {
                // With a run line, the single button leads back to the results instead of the main
                // menu.
                MenuButton(shapes, MainMenuButton, runLine != null ? Lang.T("Tilbake til resultatene (Esc)", "Back to the results (Esc)", "Tillbaka till resultaten (Esc)") : Lang.T("Til hovedmeny (M)", "To the main menu (M)", "Till huvudmenyn (M)"), SymNamePx);
            }
        }

        /// <summary>Kommentaren til et fullført løp, eller null når den ikke skal vises.</summary>
        public static string TalkUp(Race race, RunResult last)
        {
            // Returns null for the race last closed, compared by reference so that a different
            // Race object is still eligible. It also returns null with no result, after a DNF, in
            // the stroll or climb modes, or while Ranked.Now is true.
            return race != null && !ReferenceEquals(race, talkClosed) && last != null && !race.Dnf && !race.Stroll && !race.Topptur && !Ranked.Now
                ? FinishTalk.For(race)
                : null;
        }

        /// <summary>Lukker kommentaren for dette løpet.</summary>
        public static void CloseTalk(Race race)
        {
            // Only one closed race is remembered, so closing another race replaces it.
            talkClosed = race;
        }

        /// <summary>Kommentarvinduet med stjerner og en knapp for å se på løpet.</summary>
        public static void DrawFinishTalk(Material shapes, string talk, float stars)
        {
            // Measures the wrapped height of the text at 584 px, the 640 px panel width less the
            // 28 px margins on each side.
            float talkH = Gfx.Tall(talk, 17, 584, false, false);
            // Panel height stacks the header (66), the text, a 12 px gap, the star row band (56),
            // spacing (24), the button (50) and a bottom margin (28).
            Rect panel = new Rect((MapView.Width - 640) / 2f, 0, 640, 66 + talkH + 12 + 56 + 24 + 50 + 28);
            // Centred vertically in a 1080 px-high layout, but never closer than 12 px to the top.
            // A 400 px panel lands at y = 340.
            panel.y = Math.Max(12f, (1080 - panel.height) / 2f);
            Gfx.Begin(shapes);
            Gfx.Dim();
            Gfx.RoundRect(panel, 10, new Color32(255, 244, 205, 250), 15);
            Gfx.RoundOutline(panel, 10, 2, new Color32(235, 140, 40, 255));
            // The corner decoration is built from four triangles and four discs, all offset from
            // corkL and corkT.
            float corkL = panel.xMax - 70;
            float corkT = panel.y + 14;
            Gfx.Tri(new Vector2(corkL, corkT), new Vector2(corkL + 18, corkT), new Vector2(corkL + 15, corkT + 26), new Color32(220, 225, 230, 255));
            Gfx.Tri(new Vector2(corkL, corkT), new Vector2(corkL + 15, corkT + 26), new Vector2(corkL + 3, corkT + 26), new Color32(220, 225, 230, 255));
            Gfx.Tri(new Vector2(corkL + 1.5f, corkT + 6), new Vector2(corkL + 16.5f, corkT + 6), new Vector2(corkL + 14.5f, corkT + 24), new Color32(240, 120, 30, 255));
            Gfx.Tri(new Vector2(corkL + 1.5f, corkT + 6), new Vector2(corkL + 14.5f, corkT + 24), new Vector2(corkL + 3.5f, corkT + 24), new Color32(240, 120, 30, 255));
            Vector2 stopper = new Vector2(corkL + 40, corkT + 17);
            Gfx.Disc(stopper, 11, new Color32(170, 105, 45, 255));
            Gfx.Disc(stopper + new Vector2(-2, -3), 7, new Color32(205, 145, 75, 255));
            Gfx.Disc(stopper + new Vector2(2, -6), 1.5f, new Color32(250, 245, 230, 255));
            Gfx.Disc(stopper + new Vector2(-4, -5), 1.5f, new Color32(250, 245, 230, 255));
            // Ten stars 52 px apart span 468 px, so starting 234 px left of centre centres them.
            float starsL = panel.center.x - 234;
            float starsY = panel.y + 66 + talkH + 12 + 28;
            for (int i = 0; i < 10; i++)
            {
                Vector2 c = new Vector2(starsL + i * 52f, starsY);
                Star(c, 23.5f, 1, new Color32(205, 120, 30, 255));
                Star(c, 22, 1, new Color32(235, 225, 195, 255));
                float part = Mathf.Clamp01(stars - i);
                if (part > 0)
                {
                    Star(c, 22, part, new Color32(250, 185, 20, 255));
                }
            }
            Gfx.End();
            Gfx.Label(new Rect(panel.x + 28, panel.y + 16, panel.width - 56 - 90, 34), Lang.T("Kommentar til løpet ditt", "A word on your race", "Kommentar till ditt lopp"), 24, Gfx.Purple, true);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 66, panel.width - 56, talkH + 4), talk, 17, Gfx.Ink, wrap: true);
            // Centred horizontally, 28 px above the bottom edge less a 10 px nudge downward.
            TalkButton = new Rect(panel.center.x - 140, panel.yMax - 28 - 50 + 10, 280, 50);
            MenuButton(shapes, TalkButton, Lang.T("Se på løpet ditt", "Look at your race", "Titta på ditt lopp"), 20);
        }

        /// <summary>Tegner en femtagget stjerne, fylt fra venstre opp til andelen part.</summary>
        private static void Star(Vector2 c, float r, float part, Color col)
        {
            // Sets the clip edge. A part of 0 puts it at the star's left extent, so nothing is
            // drawn, and a part of 1 puts it at the right extent. With r = 10 and part 0.5, right
            // equals c.x.
            float right = c.x - r + 2 * r * part;
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Points start at the top (-π/2) and step 36°, alternating between the outer
                // radius and 0.45 of it to form the five tips.
                float a = -Mathf.PI / 2 + i * Mathf.PI / 5;
                float r2 = i % 2 == 0 ? r : r * 0.45f;
                pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r2;
            }
            var keep = new List<Vector2>(5);
            // Each of the ten centre-to-edge triangles is clipped against the half-plane x <=
            // right. Edges crossing the line gain an intersection point. The interpolation only
            // runs when the endpoints lie on opposite sides, so b.x never equals a.x there.
            for (int i = 0; i < 10; i++)
            {
                keep.Clear();
                Vector2[] tri = { c, pts[i], pts[(i + 1) % 10] };
                for (int k = 0; k < 3; k++)
                {
                    Vector2 a = tri[k];
                    Vector2 b = tri[(k + 1) % 3];
                    bool inA = a.x <= right;
                    bool inB = b.x <= right;
                    if (inA) keep.Add(a);
                    if (inA != inB) keep.Add(Vector2.Lerp(a, b, (right - a.x) / (b.x - a.x)));
                }
                // Fan-triangulates the clipped polygon of up to four points. A triangle clipped
                // away entirely leaves fewer than three points and draws nothing.
                for (int k = 1; k + 1 < keep.Count; k++)
                {
                    Gfx.Tri(keep[0], keep[k], keep[k + 1], col);
                }
            }
        }

        /// <summary>Sluttskjermen for toppturen: tid, stigning og mellomtider mot rekorden.</summary>
        private static void DrawToppturEnd(Material shapes, Race race)
        {
            Course course = race.Course;
            // Climb is the terrain height at the finish minus that at the start, rounded to whole
            // metres.
            int climb = Mathf.RoundToInt(race.World.Height(course.Finish.X, course.Finish.Y) - race.World.Height(course.Start.X, course.Start.Y));
            ToppturRun best = ToppturBest;
            List<double> times = race.Splits;
            // The panel grows by 20 px for each split line.
            Rect panel = new Rect(ListAir, ListAir, 340, 300 + times.Count * 20f);
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 225);
            Gfx.End();
            Gfx.Label(new Rect(panel.x + 18, panel.y + 12, 300, 36), "Kvitnuten", 26.7f, Gfx.Purple, true);
            Gfx.Label(new Rect(panel.x + 20, panel.y + 50, 300, 22), Lang.T("Du er på toppen!", "You're at the summit!", "Du är på toppen!"), SymTextPx, Gfx.Ink, true);
            Gfx.Label(new Rect(panel.x + 20, panel.y + 76, 300, 66), Lang.T("Tid: " + Race.Fmt(race.Time) + "\nStigning: " + climb + " m\nGått: " + $"{race.Walked() / 1000f:0.0} km", "Time: " + Race.Fmt(race.Time) + "\nClimbed: " + climb + " m\nWalked: " + $"{race.Walked() / 1000f:0.0} km", "Tid: " + Race.Fmt(race.Time) + "\nStigning: " + climb + " m\nGått: " + $"{race.Walked() / 1000f:0.0} km"), 14, Color.black, true, TextAnchor.UpperLeft, wrap: true);
            // A test climb takes precedence over everything else. After that come the first-climb
            // message, then a new record when strictly faster, and otherwise the best time with
            // the difference.
            string beat = ToppturTest
                ? Lang.T("Testtur (F9) – ikke lagret.", "Test climb (F9) – not kept.", "Testtur (F9) – inte sparad.")
                : best == null ? Lang.T("Første tur – dette er rekorden din!", "First climb – this is your record!", "Första turen – det här är ditt rekord!")
                : race.Time < best.Time ? Lang.T("Ny rekord! " + Race.Fmt(best.Time - race.Time) + " raskere enn før.", "New record! " + Race.Fmt(best.Time - race.Time) + " faster than before.", "Nytt rekord! " + Race.Fmt(best.Time - race.Time) + " snabbare än förut.")
                : Lang.T("Beste tid: " + Race.Fmt(best.Time) + " (" + Diff(race.Time - best.Time) + ")", "Best time: " + Race.Fmt(best.Time) + " (" + Diff(race.Time - best.Time) + ")", "Bästa tid: " + Race.Fmt(best.Time) + " (" + Diff(race.Time - best.Time) + ")");
            Gfx.Label(new Rect(panel.x + 20, panel.y + 146, 300, 24), beat, 15, Gfx.Purple, true);
            float ty = panel.y + 176;
            for (int i = 0; i < times.Count; i++)
            {
                string what = i == times.Count - 1 ? Lang.T("Toppen", "Summit", "Toppen") : Lang.T($"Utsiktspunkt {i + 1}", $"Viewpoint {i + 1}", $"Utsiktspunkt {i + 1}");
                Gfx.Label(new Rect(panel.x + 20, ty, 150, 20), what, 14, Gfx.Ink);
                Gfx.Label(new Rect(panel.x + 170, ty, 70, 20), Race.Fmt(times[i]), 14, Color.black, true);
                // Per-split differences appear only when the record has the same number of splits
                // as this run, so the indexes match. Times at or under the record are green.
                if (best != null && !ToppturTest && i < best.Splits.Length && best.Splits.Length == times.Count)
                {
                    Gfx.Label(new Rect(panel.x + 245, ty, 80, 20), Diff(times[i] - best.Splits[i]), 14, times[i] <= best.Splits[i] ? new Color32(30, 120, 50, 255) : new Color32(170, 40, 40, 255), true);
                }
                ty += 20;
            }
            // The climb count is hidden for test climbs and when the count is zero.
            if (!ToppturTest && ToppturCount > 0)
            {
                Gfx.Label(new Rect(panel.x + 20, ty + 6, 300, 22), Lang.T($"Tur nummer {ToppturCount}", $"Climb number {ToppturCount}", $"Tur nummer {ToppturCount}"), 14, Gfx.Ink);
            }
            Gfx.Label(new Rect(panel.x + 20, panel.yMax - 84, 300, 30), Lang.T("Gå rundt og nyt utsikten. Klokka står stille.", "Walk round and enjoy the view. The clock has stopped.", "Gå runt och njut av utsikten. Klockan står still."), 14, Gfx.Ink, wrap: true);
            MainMenuButton = new Rect(panel.x + 20, panel.yMax - 54, 300, 40);
            MenuButton(shapes, MainMenuButton, Lang.T("Til hovedmeny (M)", "To the main menu (M)", "Till huvudmenyn (M)"), SymNamePx);
        }
    }
}

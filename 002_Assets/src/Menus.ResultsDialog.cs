/*
 * Draws the results screen and its small modal prompts in an immediate-mode style. Each call
 * recomputes the layout and stores hit rectangles in fields. It then fills shapes between
 * Gfx.Begin and Gfx.End and draws text labels over them. The results screen puts three scrollable
 * choice boxes above a scrolling table of run rows taken from RunRows, each run with a tick box, a
 * replay arrow and a bin. The runners overlay and the delete prompt are drawn on top when open.
 * Static helpers build the publish and keep-DNF prompts and the weather, light and pace texts,
 * where a Toppturpass weather overrides the saved choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>Results: the puzzle, course and runner boxes over the runs list, with the back button below.</summary>
        private void DrawResultsDialog(Material shapes)
        {
            FitChoices();
            // Each row is a tuple: Item1 the runs of its group, Item2 the run it shows or null
            // when it carries none, Item3 the place, Item4 a kind that sets the height (1 draws
            // the course heading, 2 the column headings, 3 is drawn 6 px shorter).
            var rows = RunRows();
            float w = Math.Min(1100f, MapView.Width - 24f);
            // h is always 1000, so the panel top is Math.Max(12, 40) = 40; with w = 1100 that
            // gives boxY = 146, listY = 306, listBottom = 940 and listH = 634.
            float h = Math.Min(1056f, 1000f);
            Rect panel = new Rect((MapView.Width - w) / 2f, Math.Max(12f, (1080f - h) / 2f), w, h);
            float boxW = (w - 48f - 40f) / 3f;
            float boxY = panel.y + 76f + 30f;
            float boxH = 136f;
            float listY = boxY + boxH + 24f;
            float listBottom = panel.yMax - 84f - 16f;
            // listH never drops below 36, even when the panel is too short to leave room between
            // the boxes and the back button.
            listH = Math.Max(36f, listBottom - listY);
            listFrame = new Rect(panel.x + ListAir, listY, w - 48f, listH);
            // The scroll is clamped to the range 0 to MaxResultsScroll; if that maximum comes out
            // negative, the outer Math.Max still leaves 0.
            resultsScroll = Math.Max(0, Math.Min(resultsScroll, MaxResultsScroll(rows)));
            // Each box tuple gives Item1 the heading, Item2 the entries and Item3 the index of the
            // chosen entry, compared against absolute entry indices below.
            var boxes = new[] { ResultBox(0), ResultBox(1), ResultBox(2) };

            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);
            for (int b = 0; b < 3; b++)
            {
                // Three boxes share the width minus 48 px of margins and two 20 px gaps; at w =
                // 1100 each is (1100 − 88) / 3 ≈ 337 px wide.
                Rect frame = boxFrames[b] = new Rect(panel.x + ListAir + b * (boxW + 20f), boxY, boxW, boxH);
                Gfx.Fill(frame, WithAlpha(Gfx.Purple, 18));
                // resultsFocus 0–2 names one of the boxes and 3 the runs list; only the focused
                // box gets the 2 px purple border.
                if (resultsFocus == b)
                {
                    Gfx.Fill(new Rect(frame.x, frame.y, frame.width, 2), Gfx.Purple);
                    Gfx.Fill(new Rect(frame.x, frame.yMax - 2, frame.width, 2), Gfx.Purple);
                    Gfx.Fill(new Rect(frame.x, frame.y, 2, frame.height), Gfx.Purple);
                    Gfx.Fill(new Rect(frame.xMax - 2, frame.y, 2, frame.height), Gfx.Purple);
                }
                int count = boxes[b].Item2.Count;
                // Four entries show at once, so the scroll stays between 0 and count − 4; with 10
                // entries it stops at 6, showing entries 7–10.
                boxScroll[b] = Math.Max(0, Math.Min(boxScroll[b], count - 4));
                boxRects[b].Clear();
                // Entries sit 32 px apart and 28 px high, so four of them fill 4 + 3·32 + 28 = 128
                // px of the 136 px box; fewer are laid out when fewer remain.
                for (int i = 0; i < Math.Min(4, count - boxScroll[b]); i++)
                {
                    Rect r = new Rect(frame.x + 4, frame.y + 4 + i * 32f, frame.width - 8, 28);
                    boxRects[b].Add(r);
                    // The chosen entry gets a solid purple bar here, and the label pass draws its
                    // text in white over it.
                    if (boxScroll[b] + i == boxes[b].Item3) Gfx.Fill(r, Gfx.Purple);
                }
            }
            resultsRects.Clear();
            float y = listY;
            // The loop stops before any row that would not fit wholly in the list. resultsRects
            // therefore holds consecutive rows starting at resultsScroll, and the label pass maps
            // them back as rows[resultsScroll + i].
            for (int i = resultsScroll; i < rows.Count && y + RowHeight(rows[i].Item4) <= listY + listH; i++)
            {
                float rowH = RowHeight(rows[i].Item4);
                // Kind 3 rows are drawn 6 px shorter while y still advances by the full height,
                // leaving a gap under them.
                Rect row = new Rect(panel.x + ListAir, y, w - 48f, rows[i].Item4 == 3 ? rowH - 6 : rowH);
                y += rowH;
                resultsRects.Add(row);
                // Rows without a run get no background; the run row under resultsRow is solid
                // purple only while the list itself has focus.
                if (rows[i].Item2 != null)
                    Gfx.Fill(row, i == resultsRow && resultsFocus == 3 ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
            }
            // The shape batch is closed before any label is drawn, so all text lands on top of the
            // fills.
            Gfx.End();

            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16f, w - 48f, 40),
                string.Format("{0}. ", Num(9)) + Lang.T("Resultater", "Results", "Resultat"), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
            for (int b = 0; b < 3; b++)
            {
                Rect frame = boxFrames[b];
                var box = boxes[b];
                Gfx.Label(new Rect(frame.x + 4, frame.y - 28, frame.width - 8, 24), box.Item1, SymTextPx, Gfx.Ink, true, TextAnchor.UpperLeft);
                int count = box.Item2.Count;
                // The range counter shares the heading's rect but is right-aligned; with boxScroll
                // 2 and 9 entries it reads "3–6 of 9".
                if (count > 4)
                    Gfx.Label(new Rect(frame.x + 4, frame.y - 28, frame.width - 8, 24),
                        string.Format("{0}–{1} ", boxScroll[b] + 1, boxScroll[b] + 4) + Lang.T("av", "of", "av") + string.Format(" {0}", count),
                        13.3f, Gfx.Hint, false, TextAnchor.MiddleRight);
                for (int i = 0; i < boxRects[b].Count; i++)
                {
                    Rect r = boxRects[b][i];
                    bool chosen = boxScroll[b] + i == box.Item3;
                    // boxRects holds only the visible slots, so slot i shows entry boxScroll + i.
                    Gfx.Label(new Rect(r.x + 10f, r.y, r.width - 20f, r.height), box.Item2[boxScroll[b] + i], 15f,
                        chosen ? Color.white : Gfx.Ink, true, TextAnchor.MiddleLeft);
                }
                // The empty-state hint appears only in the first box.
                if (count == 0 && b == 0)
                    Gfx.Label(new Rect(frame.x + 14, frame.y + 8, frame.width - 28, 32),
                        Lang.T("Ingen løp ennå", "No runs yet", "Inga lopp ännu"), 14f, Gfx.Hint, false, TextAnchor.MiddleLeft);
            }

            if (rows.Count == 0)
            {
                // resultsSteam chooses the wording for an empty list.
                Gfx.Label(new Rect(panel.x + 28, listY, w - 56, 36),
                    resultsSteam ? Lang.T("Fullfør en konkurranse på Steam, så kommer den her.", "Finish a race on Steam and it shows here.", "Fullfölj en tävling på Steam, så kommer den här.")
                                 : Lang.T("Fullfør et løp, så kommer det her.", "Finish a race and it shows here.", "Fullfölj ett lopp, så kommer det här."),
                    15f, Gfx.Hint, false, TextAnchor.UpperLeft);
            }
            else
            {
                // These are x offsets from the row's left edge for place, name, time, pace, game
                // time, an empty slot and the cheat count; the replay arrow sits in the empty slot
                // at 650 − 8.
                float[] cols = { 44, 90, 290, 390, 540, 650, 780 };
                // againRects, binRects and tickRects are rebuilt in step with resultsRects, one
                // entry per visible row.
                againRects.Clear();
                binRects.Clear();
                tickRects.Clear();
                for (int i = 0; i < resultsRects.Count; i++)
                {
                    var item = rows[resultsScroll + i];
                    Rect row = resultsRects[i];
                    // If any run in the group cheated, every row of that group gets the extra
                    // cheat column, and clean runs show 0 there.
                    bool anyCheat = item.Item1.Any(x => x.Cheated);
                    if (item.Item4 == 1)
                        Gfx.Label(new Rect(row.x + 8, row.y, row.width - 16, row.height), CourseHead(item.Item1), 17f, Gfx.Purple, true, TextAnchor.MiddleLeft);
                    if (item.Item4 == 2)
                    {
                        var heads = new List<string> {
                            Lang.T("Pl.", "Pl.", "Pl."),
                            Lang.T("Navn", "Name", "Namn"),
                            Lang.T("Tid", "Time", "Tid"),
                            Lang.T("Fart – luftlinje", "Pace – straight line", "Fart – fågelvägen"),
                            Lang.T("Spilletid", "Game time", "Speltid"),
                            ""
                        };
                        if (anyCheat) heads.Add(Lang.T("Juksetall", "Cheat count", "Fusktal"));
                        for (int c = 0; c < heads.Count; c++)
                            Gfx.Label(new Rect(row.x + cols[c], row.y, 160, row.height), heads[c], 13.3f, Gfx.Hint, true, TextAnchor.MiddleLeft);
                        Gfx.Label(new Rect(row.xMax - 40 - 150, row.y, 150, row.height), Lang.T("Dato", "Date", "Datum"), 13.3f, Gfx.Hint, true, TextAnchor.MiddleLeft);
                    }
                    // Rows with no run still add Rect.zero to all three lists, so index i means
                    // the same row in each of them.
                    if (item.Item2 == null)
                    {
                        againRects.Add(Rect.zero);
                        binRects.Add(Rect.zero);
                        tickRects.Add(Rect.zero);
                        continue;
                    }

                    RunResult run = item.Item2;
                    // A row counts as selected only while the runs list has focus, and that turns
                    // its tick, arrow hover, bin and text white.
                    bool selected = resultsScroll + i == resultsRow && resultsFocus == 3;
                    // The tick box appears only when the group holds two or more runs; otherwise
                    // the zero-width rect skips drawing.
                    Rect tick = item.Item1.Count >= 2
                        ? new Rect(row.x + 12f, row.y + (row.height - 20f) / 2f, 20f, 20f)
                        : Rect.zero;
                    tickRects.Add(tick);
                    if (tick.width > 0)
                    {
                        Color edge = selected ? Color.white : Gfx.Purple;
                        Color inside = selected ? Gfx.Purple : Color.white;
                        Gfx.Begin(shapes);
                        Gfx.Fill(tick, edge);
                        Gfx.Fill(new Rect(tick.x + 2, tick.y + 2, 16, 16), inside);
                        // RunsTicked is looked up by the run's When timestamp, and a ticked run
                        // gets a filled inner square.
                        if (RunsTicked.Contains(run.When)) Gfx.Fill(new Rect(tick.x + 5, tick.y + 5, 10, 10), edge);
                        Gfx.End();
                    }

                    Vector2 mouse = MouseNow();
                    // Steam runs get no replay arrow, only a zero rect.
                    Rect again = resultsSteam ? Rect.zero : new Rect(row.x + cols[5] - 8, row.y + 3, 44, row.height - 6);
                    againRects.Add(again);
                    if (!resultsSteam)
                    {
                        // Hover is ignored while the delete prompt or the runners overlay is open,
                        // since those are drawn over the list.
                        bool hover = again.Contains(mouse) && deleteRun == null && !runnersOpen;
                        Gfx.Begin(shapes);
                        if (hover) Gfx.Fill(again, selected ? new Color32(255, 255, 255, 230) : new Color32(60, 150, 60, 40));
                        DrawAgainArrow(again, hover ? new Color32(30, 120, 30, 255) : new Color32(55, 160, 55, 255));
                        Gfx.End();
                    }

                    // The bin takes the last 40 px of the row, right of the date column.
                    Rect bin = new Rect(row.xMax - 40 + 4, row.y + 3, 32, row.height - 6);
                    binRects.Add(bin);
                    DrawBin(shapes, bin, selected);

                    // Selection wins over cheating: a selected cheated row is white, not red.
                    Color ink = selected ? Color.white : run.Cheated ? Gfx.Red : Gfx.Ink;
                    // A DNF run shows a dash for place and pace and "DNF" for time. Pace is
                    // multiplied by 60 before formatting. Game time shows a dash unless Played is
                    // above 0.
                    var cells = new List<string> {
                        run.Dnf ? "–" : string.Format("{0}.", item.Item3),
                        RunnerOf(run),
                        run.Dnf ? "DNF" : Race.Fmt(run.Time),
                        run.Dnf ? "–" : Race.Fmt(run.Pace * 60d) + " /km",
                        run.Played > 0 ? Race.Fmt(Math.Round(run.Played)) : "–",
                        ""
                    };
                    if (anyCheat) cells.Add(run.Cheated ? string.Format("{0}", run.Cheats) : "0");
                    for (int c = 0; c < cells.Count; c++)
                        Gfx.Label(new Rect(row.x + cols[c], row.y, c + 1 < cols.Length ? cols[c + 1] - cols[c] : 300, row.height), cells[c], SymTextPx, ink, true, TextAnchor.MiddleLeft);
                    // The date sits 150 px wide, ending 40 px short of the row's right edge where
                    // the bin is.
                    Gfx.Label(new Rect(row.xMax - 40 - 150, row.y, 150, row.height), run.When.ToString("dd.MM.yy HH:mm"), SymTextPx, ink, true, TextAnchor.MiddleLeft);
                }
            }

            drawnBack = BackButton(panel, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            // Overlays come last so they cover the list, with the delete prompt above the runners
            // overlay.
            if (runnersOpen) DrawRunners(shapes);
            if (deleteRun != null) DrawDelete(shapes);
        }

        /// <summary>
        /// The publish prompt is 600 × 280, centred horizontally at a fixed y of 400.
        /// </summary>
        private static Rect PublishPanel() { return new Rect((MapView.Width - 600) / 2f, 400, 600, 280); }

        /// <summary>Asks whether to publish a finished run, naming the account it would go up under.
        /// With no account name it only says that Steam was not reached, and <paramref name="name"/> is null.</summary>
        public static void DrawPublish(Material shapes, string name, double total, string title)
        {
            Rect p = PublishPanel();
            bool have = name != null;
            // With an account name the two buttons split the inner width: (600 − 56 − 20) / 2 =
            // 262 px each.
            PublishYes = new Rect(p.x + 28, p.yMax - 72, (p.width - 56 - 20) / 2f, 50);
            PublishNo = have ? new Rect(PublishYes.xMax + 20, PublishYes.y, PublishYes.width, 50) : Rect.zero;
            // Without a name there is no No button, and the Yes button becomes a single 240 px
            // button centred 180 px in from the panel's left edge.
            if (!have) PublishYes = new Rect(p.x + (p.width - 2f * 120) / 2f, p.yMax - 72, 240, 50);
            Gfx.Begin(shapes);
            // The whole 1080 px high screen is dimmed to 35 % black before the panel is drawn.
            Gfx.Fill(new Rect(0, 0, MapView.Width, 1080), new Color(0, 0, 0, 0.35f));
            Gfx.Panel(p, 252);
            Gfx.RoundOutline(p, 10, 2, Gfx.Purple);
            Gfx.End();
            Gfx.Label(new Rect(p.x + 28, p.y + 18, p.width - 56, 40),
                have ? Lang.T("Vil du publisere resultatet ditt?", "Do you want to publish your result?", "Vill du publicera ditt resultat?")
                     : Lang.T("Steam er ikke tilkoblet", "Steam is not connected", "Steam är inte anslutet"),
                24f, Gfx.Purple, true);
            // The line under the heading shows the given title and the formatted total time,
            // whether or not a name is known.
            Gfx.Label(new Rect(p.x + 28, p.y + 66, p.width - 56, 26), title + " · " + Race.Fmt(total), SymTextPx, Gfx.Ink, true, TextAnchor.MiddleLeft);
            if (have)
            {
                Gfx.Label(new Rect(p.x + 28, p.y + 100, 170, 34), Lang.T("Navn på Steam:", "Name on Steam:", "Namn på Steam:"), SymTextPx, Gfx.Hint, false, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(p.x + 198, p.y + 100, p.width - 226, 34), name, 22, Gfx.Purple, true, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(p.x + 28, p.y + 140, p.width - 56, 50),
                    Lang.T("Tiden kommer på topplisten på Steam under dette navnet. Navnet endrer du i Steam.", "The time goes on the Steam leaderboard under this name. You change the name in Steam.", "Tiden hamnar på topplistan på Steam under det här namnet. Namnet ändrar du i Steam."),
                    14f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
            }
            else
                Gfx.Label(new Rect(p.x + 28, p.y + 100, p.width - 56, 80),
                    Lang.T("Tiden kan ikke publiseres nå. Den er lagret her, under Resultater → Steam-konkurranser.", "The time cannot be published now. It is kept here, under Results → Steam races.", "Tiden kan inte publiceras nu. Den sparas här, under Resultat → Steam-tävlingar."),
                    15f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
            // The same PublishYes rect reads "OK" when there is no account name.
            MenuButton(shapes, PublishYes, have ? Lang.T("Ja, publiser (Enter)", "Yes, publish (Enter)", "Ja, publicera (Enter)") : "OK", 18f);
            if (have) MenuButton(shapes, PublishNo, Lang.T("Nei (Esc)", "No (Esc)", "Nej (Esc)"), 18f);
        }

        /// <summary>Asks whether to keep the DNF in the results list or drop it (default keep).</summary>
        public static void DrawKeepDnf(Material shapes)
        {
            Rect p = new Rect((MapView.Width - 600) / 2f, 425, 600, 230);
            // The two buttons use the same 262 px split as the publish prompt, and both are always
            // present.
            KeepYes = new Rect(p.x + 28, p.yMax - 72, (p.width - 56 - 20) / 2f, 50);
            KeepNo = new Rect(KeepYes.xMax + 20, KeepYes.y, KeepYes.width, 50);
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(0, 0, MapView.Width, 1080), new Color(0, 0, 0, 0.35f));
            Gfx.Panel(p, 252);
            Gfx.RoundOutline(p, 10, 2, Gfx.Purple);
            Gfx.End();
            Gfx.Label(new Rect(p.x + 28, p.y + 18, p.width - 56, 40),
                Lang.T("Du brøt løpet", "You gave up the race", "Du bröt loppet"), 24f, Gfx.Purple, true);
            Gfx.Label(new Rect(p.x + 28, p.y + 66, p.width - 56, 60),
                Lang.T("Skal løpet med i resultatlisten? Det står da som DNF, nederst.", "Should the run go in the results list? It then shows as DNF, at the bottom.", "Ska loppet med i resultatlistan? Det står då som DNF, längst ned."),
                17f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            MenuButton(shapes, KeepYes, Lang.T("Ja, ta det med (Enter)", "Yes, keep it (Enter)", "Ja, ta med det (Enter)"), 18f);
            MenuButton(shapes, KeepNo, Lang.T("Nei (Esc)", "No (Esc)", "Nej (Esc)"), 18f);
        }

        /// <summary>The arrow for "Do this course again", in the given colour.</summary>
        private static void DrawAgainArrow(Rect r, Color col)
        {
            // Sizes follow the rect height but cap at 22; with a 34 px rect, size = 22, the arrow
            // is 29.7 px wide, the head 13.64 px long and the shaft 8.8 px thick.
            float size = Mathf.Min(r.height - 6, 22), w = size * 1.35f;
            float cx = r.center.x, cy = r.center.y;
            float bodyL = cx - w / 2, tipR = cx + w / 2, headL = tipR - size * 0.62f;
            Gfx.Tri(new Vector2(tipR, cy), new Vector2(headL, cy - size / 2), new Vector2(headL, cy + size / 2), col);
            // The shaft reaches half a pixel under the triangle so the two shapes meet without a
            // seam.
            Gfx.Fill(new Rect(bodyL, cy - size * 0.2f, headL - bodyL + 0.5f, size * 0.4f), col);
        }

        /// <summary>A little waste bin: grey, or white on the purple selection bar.</summary>
        private static void DrawBin(Material shapes, Rect r, bool onPurple)
        {
            Color cl = onPurple ? Color.white : Gfx.Hint;
            // The bin is centred 3 px below the rect's centre.
            float cx = r.center.x, cy = r.center.y + 3;
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(cx - 2.5f, cy - 6.5f - 5.5f, 5, 1.5f), cl);               // handle
            Gfx.Fill(new Rect(cx - 7.5f, cy - 6.5f - 3.5f, 15, 2), cl);                // lid
            Rect body = new Rect(cx - 6, cy - 6.5f, 12, 13);
            // Two side walls and a floor make an open-topped 12 × 13 body under the lid.
            Gfx.Fill(new Rect(body.x, body.y, 2, body.height), cl);
            Gfx.Fill(new Rect(body.xMax - 2, body.y, 2, body.height), cl);
            Gfx.Fill(new Rect(body.x, body.yMax - 2, body.width, 2), cl);
            // Two 1.5 px slats, at 3.75 and 6.75 px in, run inside the body.
            for (int f = 0; f < 2; f++) Gfx.Fill(new Rect(body.x + 3.75f + f * 3, body.y + 2.5f, 1.5f, body.height - 6), cl);
            Gfx.End();
        }

        /// <summary>"Delete the run?" with the run in question, and YES in red.</summary>
        private void DrawDelete(Material shapes)
        {
            // The prompt works on deleteRun, which the results screen opens only when that field
            // is non-null.
            Rect p = DeletePanel();
            RunResult r = deleteRun;
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(0, 0, MapView.Width, 1080), new Color(0, 0, 0, 0.35f));
            Gfx.Panel(p, 252);
            Gfx.RoundOutline(p, 10, 2, Gfx.Purple);
            Rect yes = DeleteYes();
            // The red Yes button turns a darker red while the mouse is over it.
            Gfx.Fill(yes, yes.Contains(MouseNow()) ? (Color)new Color32(200, 40, 40, 255) : Gfx.Red);
            Gfx.End();
            Gfx.Label(new Rect(p.x + 28, p.y + 18, p.width - 56, 40), Lang.T("Slette løpet?", "Delete the run?", "Radera loppet?"), 26.7f, Gfx.Purple, true);
            // The detail reads runner · time or DNF, then a cheat count only for cheated runs,
            // then the date, e.g. "Name · 12:34 · 01.02.24 10:30".
            string detail = string.Format("{0} · {1}{2} · {3:dd.MM.yy HH:mm}", RunnerOf(r), r.Dnf ? "DNF" : Race.Fmt(r.Time),
                r.Cheated ? Lang.T(string.Format(" · juksetall {0}", r.Cheats), string.Format(" · cheat count {0}", r.Cheats), string.Format(" · fusktal {0}", r.Cheats)) : "", r.When);
            Gfx.Label(new Rect(p.x + 28, p.y + 68, p.width - 56, 28), detail, 17f, Gfx.Ink, true, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(p.x + 28, p.y + 98, p.width - 56, 28),
                Lang.T("Løpet blir borte for godt og kan ikke hentes tilbake.", "The run is gone for good and cannot be brought back.", "Loppet försvinner för gott och kan inte hämtas tillbaka."),
                15f, Gfx.Hint, false, TextAnchor.MiddleLeft);
            Gfx.Label(yes, Lang.T("Slett (Enter)", "Delete (Enter)", "Radera (Enter)"), SymNamePx, Color.white, true, TextAnchor.MiddleCenter);
            MenuButton(shapes, DeleteNo(), Lang.T("Avbryt (Esc)", "Cancel (Esc)", "Avbryt (Esc)"), SymNamePx);
        }

        /// <summary>The light a run is held in, with its clock time for sunrise, dusk and night.</summary>
        private static string ClearTimeLabel(Weather.Kind k)
        {
            string label;
            switch (k)
            {
                case Weather.Kind.Sunrise: label = Lang.T("Soloppgang", "Sunrise", "Soluppgång") + Lang.T(" kl. ", " at ", " kl. ") + DuskSky.SunriseClock(); break;
                case Weather.Kind.Dusk: label = Lang.T("Skumring", "Dusk", "Skymning") + Lang.T(" kl. ", " at ", " kl. ") + DuskSky.Clock(); break;
                case Weather.Kind.Night: label = Lang.T("Natt med hodelykt", "Night with a headlamp", "Natt med pannlampa") + Lang.T(" kl. ", " at ", " kl. ") + DuskSky.NightClock(); break;
                default: label = Lang.T("Dag", "Day", "Dag"); break;
            }
            return label;
        }

        /// <summary>The index of the current weather choice in <see cref="WeatherChoices"/>, 0 when none matches.</summary>
        public static int WeatherIndex(Settings s)
        {
            // Null entries in WeatherChoices compare as "Random"; a current choice that matches
            // nothing, null included, gives index 0.
            return Math.Max(0, Array.FindIndex(WeatherChoices, k => (k?.ToString() ?? "Random") == WeatherChoiceNow(s)));
        }

        /// <summary>Sets up a Toppturpass run.</summary>
        public static void ToppturStart(bool on, Weather.Kind weather = Weather.Kind.Sunrise, int backdrop = 3)
        {
            // Turning it off clears both the weather and the backdrop (-1), so WeatherChoiceNow
            // falls back to the settings.
            toppturWeather = on ? weather.ToString() : null;
            toppturBackdrop = on ? backdrop : -1;
        }

        /// <summary>
        /// A Toppturpass weather set by ToppturStart takes precedence over the saved choice, and
        /// with neither the result is null.
        /// </summary>
        public static string WeatherChoiceNow(Settings s) { return toppturWeather ?? (s == null ? null : s.WeatherChoice); }

        private static string WeatherLabel(Weather.Kind? k)
        {
            if (k == null) return Lang.T("Tilfeldig, skifter underveis", "Random, changing on the way", "Slumpmässigt, växlar under loppet");
            // The weather name is shown with its first letter in upper case.
            string w = char.ToUpper(Weather.Name(k.Value)[0]) + Weather.Name(k.Value).Substring(1);
            string when;
            switch (k.Value)
            {
                case Weather.Kind.Sunrise: when = Lang.T(" kl. ", " at ", " kl. ") + DuskSky.SunriseClock(); break;
                case Weather.Kind.Dusk: when = Lang.T(" kl. ", " at ", " kl. ") + DuskSky.Clock(); break;
                case Weather.Kind.Night: when = Lang.T(" kl. ", " at ", " kl. ") + DuskSky.NightClock(); break;
                default: when = ""; break;
            }
            return w + when;
        }

        /// <summary>The pace item: label and value for the line, hint for the help card.</summary>
        private static (string, string, string) PaceItem(Settings s)
        {
            string minutes = Race.Times(s.PaceSeconds), track = Race.Fmt(World.TrackPace);
            // The track pace is formatted once here and put into all three language versions of
            // the hint.
            string runnerSec = Race.Times(150, World.TrackPace);
            return (Lang.T("Spillhastighet", "Game speed", "Spelhastighet"),
                "◀  " + minutes + " " + Lang.T("din løpshastighet", "your running speed", "din löphastighet") + "  ▶",
                Lang.T(
                    "Du kan endre hastighet når du spiller med Ctrl + ↑ og Ctrl + ↓.\n\nDersom du skal løpe orienteringsløpet med din\nreelle hastighet så vil du kanskje synes at spillet går for sakte.\nDu får derfor muligheten til å speede opp hastigheten når du spiller.\nViktig: For at tidene skal bli realistiske så vil kilometertid og\nkonkurransetid i spillet bli kalibrert med din løpshastighet.\n\nDette kan medføre at klokken kan gå raskere(!) enn virkeligheten.\n\nNB: I Steam-spill låses Løpshastighet og Spillhastighet til\n" + track + " og " + runnerSec + " for å lage like konkurranseforhold.",
                    "You can change the speed while you play with Ctrl + ↑ and Ctrl + ↓.\n\nIf you run the orienteering race at your\nreal speed, you may find that the game goes too slowly.\nSo you can speed it up while you play.\nImportant: so that the times are realistic, the pace per km and\nthe race time in the game are calibrated to your running speed.\n\nThis may make the clock run faster(!) than reality.\n\nNB: In Steam races, running speed and game speed are locked at\n" + track + " and " + runnerSec + " to give everyone the same conditions.",
                    "Du kan ändra hastigheten medan du spelar med Ctrl + ↑ och Ctrl + ↓.\n\nOm du ska springa orienteringsloppet med din\nverkliga hastighet tycker du kanske att spelet går för långsamt.\nDu får därför möjlighet att snabba upp hastigheten när du spelar.\nViktigt: för att tiderna ska bli realistiska kalibreras kilometertid och\ntävlingstid i spelet med din löphastighet.\n\nDetta kan göra att klockan går snabbare(!) än verkligheten.\n\nOBS: I Steam-tävlingar låses löphastighet och spelhastighet till\n" + track + " och " + runnerSec + " för att ge lika tävlingsvillkor."));
        }
    }
}

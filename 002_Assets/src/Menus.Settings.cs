/*
 * Draws the settings menu pages with immediate-mode GUI calls on every draw, and records where
 * rows and slider tracks landed so the touch controls can hit-test them. DrawSettings lays a page
 * out in two passes: first it measures each row's wrapped height to size and place the panel and
 * store the row rectangles, then it draws the panel, the marked row and the labels. On the speed
 * page it adds a map-and-compass block under the rows and the speed tables to their right. The
 * scale page goes instead to DrawScaleGuide, which draws three numbered steps, calls
 * DrawRulerPicture beside them and DrawMapSize below. DrawMapSize stores rulerMetres, which the
 * guide and ruler picture read on the next draw.
 */
using System;
using System.Globalization;
using Rect = UnityEngine.Rect;
using UnityEngine;

namespace GameOrient
{
    sealed partial class Menus
    {
        /// <summary>A settings page: each row's name, value and explanation, and on the
        /// speed page the map-reading table and the speed tables beside it.</summary>
        void DrawSettings(Material shapes)
        {
            // Turns a speed factor into a percent-slower label: a factor of 0.8 gives 1/0.8 - 1 =
            // 0.25, shown as "25 % slower", and a factor of 1 gives 0 %.
            System.Func<float, string> Slower = dy =>
                string.Format("{0} % ", Math.Round(100 * (1 / dy - 1))) +
                Lang.T("saktere", "slower", "långsammare");

            // The scale page has its own layout and touch targets, so nothing below runs for it.
            if (Now == Page.Scale) { DrawScaleGuide(shapes); return; }
            Setting[] rows = SettingsOn(Now);
            // The pace rows draw their value, between Slower and Faster, under their explanation.
            bool UnderLine(int i) { var s = rows[i]; return s == Setting.Pace || s == Setting.RealPace; }

            drawnGrounds.Clear();

            (string Head, string Sub, string Tall)[] list = new (string, string, string)[rows.Length];
            // Each row's name, current value and explanation, in the page's row order; list and
            // rows share indices throughout.
            for (int i = 0; i < rows.Length; i++) list[i] = ItemOf(rows[i], Settings);

            bool speed = Now == Page.Speed;
            bool tune = Now == Page.Timing;
            // The speed page's panel is widened by 640 to hold the speed tables, which are drawn
            // at rect.x + panel with that width; the rows themselves stay in the left 600 (620 on
            // other pages).
            float panel = speed ? 600 : 620, taller = speed ? panel + 640 : panel;
            float valueCol = speed ? 250 : 200;
            // Built above the panel so its height is known: every page grows with what it lists.
            float below = tune ? 43.2f : 21.6f;                  // the name, and on the timing page the value under it
            // Wrap width for explanation text: the panel less 25 on each side.
            float fit = panel - 50;
            float[] rowTall = new float[list.Length];
            // Called with false and no material only for its return value, which serves as the
            // tables' height both when sizing the panel and when drawing them further down.
            float speedW = speed ? SpeedTables(new UnityEngine.Rect(0, 0, 640, 0), false, null) : 0;
            // Starts with the 14-unit gaps between rows; the gap after the last row is counted in
            // the map block's 39.6 below.
            float needed = 14f * (list.Length - 1);
            for (int i = 0; i < list.Length; i++)
            {
                // Row height is the name line(s) + 4 + wrapped explanation + 10, plus 29.6 for a
                // pace row's Slower/Faster line. On a non-timing page with a 32-unit explanation:
                // 21.6 + 4 + 32 + 10 = 67.6, or 97.2 for a pace row. The drawing loop must advance
                // y by exactly these values.
                rowTall[i] = below + 4 + Gfx.Tall(list[i].Tall, 13.3f, fit)
                    + 10
                    + ( UnderLine(i) ? 29.6f : 0 );                 // the Slower/Faster line under a pace row
                needed += rowTall[i];
            }

            string mapHead = Lang.T("Kart og kompass", "Map and compass", "Karta och kompass");
            string mapNote = Lang.T("Du vil bevege deg saktere i terrenget når du ser på kartet, og sjekker kompasset.",
                "You move more slowly through the terrain while you look at the map and check the compass.",
                "Du rör dig långsammare i terrängen när du tittar på kartan och kollar kompassen.");
            (string side, string value)[] mapPart =
            {
                (Lang.T("Bare kart", "Map only", "Bara karta"), Slower(World.MapFactor)),
                (Lang.T("Bare kompass", "Compass only", "Bara kompass"), Slower(World.CompassFactor)),
                (Lang.T("Kart og kompass", "Map and compass", "Karta och kompass"), Slower(World.MapCompassFactor)),
            };
            // Both pace thresholds are scaled by RealPace / TrackPace before formatting, so the
            // text follows the current pace setting.
            string mapFoot = Lang.T("Går du saktere enn " + Race.Fmt(World.MapFullPace * Race.RealPace / World.TrackPace)
                + " /km, blir tillegget mindre, og fra " + Race.Fmt(World.MapFreePace * Race.RealPace / World.TrackPace)
                + " /km er det borte: i bratt motbakke rekker du å lese kart mens du går.\nNår du står stille vil dette selvsagt ikke ha betydning.",
                "If you go slower than " + Race.Fmt(World.MapFullPace * Race.RealPace / World.TrackPace)
                + " /km, the cost gets smaller, and from " + Race.Fmt(World.MapFreePace * Race.RealPace / World.TrackPace)
                + " /km it is gone: on a steep climb you have time to read the map as you walk.\nWhen you stand still, this of course makes no difference.",
                "Går du långsammare än " + Race.Fmt(World.MapFullPace * Race.RealPace / World.TrackPace)
                + " /km blir tillägget mindre, och från " + Race.Fmt(World.MapFreePace * Race.RealPace / World.TrackPace)
                + " /km är det borta: i brant uppförsbacke hinner du läsa kartan medan du går.\nNär du står still har detta förstås ingen betydelse.");
            float mapNoteH = Gfx.Tall(mapNote, 13.3f, fit);
            float partLines = 20.955f;
            float footH = Gfx.Tall(mapFoot, 13.3f, fit);
            // Only on the speed page: 39.6 is the 14 gap after the last row plus the 21.6 + 4 head
            // line, then the note, + 6, three 20.955 lines, + 4 and the wrapped footer, matching
            // the y steps of the drawing block.
            float mapPanel = speed ? 39.6f + mapNoteH + 6f + mapPart.Length * partLines + 4f + footH + 10f : 0f;
            needed += mapPanel;
            const float pageAir = 176;              // the pad above and below the rows in the panel
            // The panel is as tall as the taller of the row column and the speed tables, plus
            // pageAir.
            float hh = pageAir + Math.Max(needed, speedW - 6);
            // Centred across, except on the weather page, which pins it 60 from the left; centred
            // down a 1080-tall layout but never above 12, so an 800-tall panel sits at 140 and a
            // 1200-tall one at 12.
            Rect rect = new Rect(Now == Page.Weather ? 60 : (MapView.Width - taller) / 2,
                Math.Max(12, (1080 - hh) / 2), taller, hh);

            // Where each row was drawn, for the touch controls.
            drawnRows = new Rect[list.Length];
            // Each row's value centre x, filled in by the draw loop.
            drawnMids = new float[list.Length];
            // Slider tracks belong to the scale page; zeroing them means touches on this page
            // cannot hit tracks left from it.
            drawnSizeTrack = drawnScaleTrack = UnityEngine.Rect.zero;
            float y = rect.y + 76;

            for (int i = 0; i < list.Length; i++)
            {
                // Row rectangles start 6 above the text and are 4 taller, so the highlight wraps
                // the row; they are built before drawing so the highlight can go under the labels.
                drawnRows[i] = new Rect(rect.x + 14, y - 6, panel - 28, rowTall[i] + 4);
                y += rowTall[i] + 14;
            }

            // the panel, then the marked row on it
            Gfx.Begin(shapes);
            Gfx.Panel(rect, 245);
            // settingRow must index a row on this page; an empty page has no row to mark.
            Gfx.Fill(drawnRows[settingRow], WithAlpha(Gfx.Purple, 40));
            Gfx.End();

            int page = (int)Now;
            Gfx.Label(new Rect(rect.x + ListAir, rect.y + 16, taller - 48, 40),
                PageHead((Page)page), 26.7f, Gfx.Purple, true);

            y = rect.y + 76;

            for (int i = 0; i < list.Length; i++)
            {
                Color ink = (i == settingRow ? Gfx.Purple : Gfx.Ink);
                // On the timing page the name takes the full width because the value goes under
                // it; elsewhere it stops at the value column.
                Gfx.Label(new Rect(rect.x + 25, y, Now == Page.Timing ? panel - 50 : valueCol - 25, 24), list[i].Head, SymTextPx, ink, true);
                // Default centre of the value text; the pace branch below replaces it with the
                // centre of its own placement.
                drawnMids[i] = (Now == Page.Timing ? rect.x + 25 : rect.x + valueCol) + Gfx.Measure(list[i].Sub, SymTextPx, true).x / 2;
                if (Now == Page.Timing)
                {
                    // 21.6 down, the second line of the doubled below (43.2) reserved on the
                    // timing page.
                    Gfx.Label(new Rect(rect.x + 25, y + 21.6f, panel - 50, 24), list[i].Sub, SymTextPx, ink, true);
                }
                else if (rows[i] == Setting.Pace || rows[i] == Setting.RealPace)
                {
                    // Going by the values, faster holds the Slower word, drawn left of the value,
                    // and quicker holds the Faster word, drawn right of it.
                    string faster = Lang.T("Saktere", "Slower", "Långsammare"), quicker = Lang.T("Raskere", "Faster", "Snabbare");
                    bool under = UnderLine(i);
                    // UnderLine(i) holds for every row in this branch, so the line starts at the
                    // left margin, 6 below the explanation, inside the 29.6 added to rowTall.
                    float left = under ? rect.x + 25 : rect.x + valueCol, tl = under ? y + below + 4 + Gfx.Tall(list[i].Tall, 13.3f, fit) + 6 : y;
                    float wf = Gfx.Measure(faster, 13.3f, false).x, wv = Gfx.Measure(list[i].Sub, SymTextPx, true).x;
                    // The hint words are drawn 2 lower than the value, as they use the smaller
                    // 13.3 size.
                    Gfx.Label(new Rect(left, tl + 2, wf + 4, 24), faster, 13.3f, Gfx.Hint, false);
                    Gfx.Label(new Rect(left + wf + 10, tl, wv + 4, 24), list[i].Sub, SymTextPx, ink, true);
                    drawnMids[i] = left + wf + 10 + wv / 2f;
                    Gfx.Label(new Rect(left + wf + 10 + wv + 10, tl + 2, Gfx.Measure(quicker, 13.3f, false).x + 4, 24), quicker, 13.3f, Gfx.Hint, false);
                }
                else
                    Gfx.Label(new Rect(rect.x + valueCol, y, panel - valueCol - 25, 24), list[i].Sub, SymTextPx, ink, true);

                // The explanation gets the whole row height as its box, so wrapped lines are not
                // cut off.
                Gfx.Label(new Rect(rect.x + 25, y + below + 4, fit, rowTall[i]), list[i].Tall, 13.3f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
                y += rowTall[i] + 14;
            }

            // These y steps must keep pace with mapPanel's sum above, or the block runs past the
            // panel's bottom.
            if (speed)
            {
                Gfx.Label(new Rect(rect.x + 25, y, panel - 50, 24), mapHead, SymTextPx, Gfx.Ink, true);
                y += 21.6f + 4;
                Gfx.Label(new Rect(rect.x + 25, y, fit, mapNoteH + 4), mapNote, 13.3f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
                y += mapNoteH + 6;
                foreach ((string side, string value) in mapPart)
                {
                    Gfx.Label(new Rect(rect.x + 25, y, 200, partLines), side, 13.3f, Gfx.Ink, false);
                    Gfx.Label(new Rect(rect.x + 25 + 200, y, 200, partLines), value, 13.3f, Gfx.Ink, true);
                    y += partLines;
                }

                Gfx.Label(new Rect(rect.x + 25, y + 4, fit, footH + 4), mapFoot, 13.3f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
            }

            // Right of the rows, starting 10 above the first row, with the height measured
            // earlier.
            if (speed) SpeedTables(new Rect(rect.x + panel, rect.y + 76 - 10, 640, speedW), true, shapes);

            drawnBack = BackButton(rect, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            DrawLockNote(rect);
        }

        /// <summary>The scale page: three numbered steps for setting the map's scale and
        /// size with a ruler, beside a picture of the ruler.</summary>
        void DrawScaleGuide(Material shapes)
        {
            // Clears every touch target first, so with no Settings the page draws nothing and
            // leaves no rows or tracks from another page; DrawMapSize sets the tracks again.
            drawnGrounds.Clear(); drawnRows = new UnityEngine.Rect[0]; drawnMids = new float[0];
            drawnSizeTrack = drawnScaleTrack = UnityEngine.Rect.zero;
            if (Settings == null) return;

            float taller = UnityEngine.Mathf.Min(MapView.Width - 60, 1100);
            // Paper centimetres for the ruler bar's length: 100000/scale is cm per km, times
            // rulerMetres/1000. At 1:10 000 with a 500 m bar that is 10 × 0.5 = 5 cm. rulerMetres
            // is written by DrawMapSize at the end of this method, so this uses the previous
            // draw's value. Scales under 1000 count as 1000.
            float wantScale = Math.Max(1000, Settings.MapScale), cm = 100000 / wantScale * rulerMetres / 1000;
            string centimetres = CmText(cm);
            (string head, string sub)[] steps =
            {
                (Lang.T("Velg målestokken du skal løpe med.", "Choose the scale you will race at.",
                  "Välj skalan du ska springa med."),
                 Lang.T("Den øverste glideren over kartet. 1:7 500 og 1:10 000 er vanlig i Norge.",
                   "The top slider over the map. 1:10 000 and 1:15 000 are common.",
                   "Det översta reglaget över kartan. 1:10 000 är vanligt i Sverige.")),
                (Lang.T("Still inn kartstørrelsen med en linjal.",
                   "Set the map size with a ruler.", "Ställ in kartstorleken med en linjal."),
                 Lang.T("Finn en linjal.\nHold linjalen i samme avstand fra øynene som om du skulle lest et fysisk kart.\nSett tommelen på " + centimetres + " cm, og dra mot Nærmere eller Fjernere til linjalstykket matcher meterlinjen <b><color=#B928AF>nederst</color></b> på skjermen.",
                   "Find a ruler.\nHold the ruler as far from your eyes as you would hold a paper map to read it.\nPut your thumb on " + centimetres + " cm, and drag towards Closer or Farther until that piece of the ruler matches the metre line <b><color=#B928AF>at the bottom</color></b> of the screen.",
                        "Hitta en linjal.\nHåll linjalen på samma avstånd från ögonen som om du skulle läsa en riktig karta.\nSätt tummen på " + centimetres + " cm, och dra mot Närmare eller Längre bort tills linjalbiten matchar meterlinjen <b><color=#B928AF>längst ner</color></b> på skärmen.")),
                (Lang.T("Ferdig.", "Done.", "Klart."),
                 Lang.T("I «Jeg er O-Løper» vises kartet alltid i denne målestokken og størrelsen. I «Gaming orientering» tilpasses kartet hvert strekk.",
                   "In «I'm an orienteer» the map is always shown at this scale and size. In «Gaming mode» it is fitted to each leg.",
                   "I «Jag är orienterare» visas kartan alltid i den här skalan och storleken. I «Gaming mode» anpassas den till varje sträcka."))
            };

            const float rowAir = 25.6f, number = 30, subGap = 21.6f;
            // Text column width: the panel less 62 to the text's left edge, the 25 right margin,
            // the 400-wide ruler picture and a 30 gap; at 1100 wide that is 583.
            float rulerW = 400, fit = taller - 62 - 25 - rulerW - 30;
            float[] rowTall = new float[steps.Length];
            float rows = 0;
            for (int i = 0; i < steps.Length; i++)
            {
                // Each step takes 25.6 for its head, the wrapped sub text, and 14 of space.
                rowTall[i] = rowAir + Gfx.Tall(steps[i].sub, 13.3f, fit, false, true) + 14;
                rows += rowTall[i];
            }

            const float listTop = 76, pageAir = listTop + 84;       // head + the drawn shape below the last line
            // At least 180 tall, the ruler picture's height, even when the steps are shorter.
            float ph = pageAir + Math.Max(rows, 180);               // the ruler picture (400 px wide) is the tallest bit
            // Pinned 24 from the top rather than centred, leaving room under it for DrawMapSize's
            // panel.
            Rect rect = new Rect((MapView.Width - taller) / 2, 24, taller, ph);
            Gfx.Begin(shapes);
            Gfx.Panel(rect, 245);
            Gfx.End();

            int page = (int)Now;
            Gfx.Label(new Rect(rect.x + ListAir, rect.y + 16, taller - 48, 40),
                PageHead((Page)page), 26.7f, Gfx.Purple, true);

            float y = rect.y + listTop;
            for (int i = 0; i < steps.Length; i++)
            {
                // The step's number, on a round badge.
                Gfx.Begin(shapes);
                // A radius-15 disc centred 15 in from rect.x + 25, so the 30-wide number label at
                // that x centres on it.
                Gfx.Disc(new UnityEngine.Vector2(rect.x + 25 + 15, y + 11), 15, Gfx.Purple);
                Gfx.End();
                Gfx.Label(new Rect(rect.x + 25, y - 2, number, 26), (i + 1).ToString(CultureInfo.InvariantCulture), SymTextPx,
                    UnityEngine.Color.white, true, TextAnchor.MiddleCenter);
                Gfx.Label(new Rect(rect.x + 25 + 37, y, fit, 24), steps[i].head, SymTextPx, Gfx.Ink, true);
                Gfx.Label(new Rect(rect.x + 25 + 37, y + subGap + 4, fit, rowTall[i]), steps[i].sub, 13.3f, Gfx.Hint, false,
                    TextAnchor.UpperLeft, true, false, true);
                y += rowTall[i];
            }

            // Against the panel's right margin, level with the first step.
            DrawRulerPicture(shapes, new Rect(rect.xMax - 25 - rulerW, rect.y + listTop, rulerW, 180), cm, rulerMetres);

            drawnBack = BackButton(rect, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);

            // Drawn last because it places itself 16 under this panel.
            DrawMapSize(shapes, rect);
        }

        /// <summary>The ruler picture beside the scale steps: the map's scale bar over a
        /// ruler, with the centimetres to measure and a thumb marking them.</summary>
        void DrawRulerPicture(Material shapes, Rect a, float cm, int metres)
        {
            // Length of the scale bar in the picture, leaving 30 on the left and 100 on the right.
            float len = a.width - 130;
            float x0 = a.x + 30, scale = a.y + 46, strip = a.y + 86, stripH = 46;
            // One tick per 100 m: 10 for 1 km, 5 for 500 m, 2 for 200 m.
            int steps = metres / 100;
            // Pixels per ruler centimetre, chosen so the bar spans exactly cm centimetres; cm is
            // floored at 1. With a 270 bar and 5 cm: 54 per cm.
            float pt = len / Math.Max(1, cm);
            // Shows more than a centimetre past the mark: 5 cm gives ceil(6.2) = 7.
            int cmsShown = (int)Math.Ceiling(cm + 1.2f);
            UnityEngine.Color32 paper = new UnityEngine.Color32(60, 45, 20, 255);
            // The ruler starts 14 left of zero so its 0 mark lies inside, and ends at cmsShown
            // centimetres or the picture's right edge, whichever is nearer. With 54 per cm in a
            // 400-wide picture: min(384, 392) = 384.
            Rect band = new Rect(x0 - 14, strip, Math.Min(a.xMax - (x0 - 14), cmsShown * pt + 14), stripH);

            Gfx.Begin(shapes);
            Gfx.Line(null, new UnityEngine.Vector2(x0, scale), new UnityEngine.Vector2(x0 + len, scale), 2.5f, Gfx.Ink);
            for (int i = 0; i <= steps; i++)
            {
                // End ticks are tallest; on a 1 km bar the 500 m tick is middle height.
                bool big = i == 0 || i == steps, mid = metres == 1000 && i == 5;
                float tall = big ? 16 : mid ? 12 : 6, x = x0 + len * i / steps;
                Gfx.Line(null, new UnityEngine.Vector2(x, scale - tall), new UnityEngine.Vector2(x, scale + 1), big || mid ? 2.5f : 1.5f, Gfx.Ink);
            }
            // the ruler, marked at every half centimetre
            Gfx.RoundRect(band, 4, new UnityEngine.Color32(244, 208, 96, 255), 15);
            Gfx.Outline(band, 1.2f, new UnityEngine.Color32(150, 110, 30, 255));
            // Half-centimetre ticks, whole ones longer; the loop stops once a tick would fall
            // within 3 of the ruler's end.
            for (int i = 0; i <= cmsShown * 2; i++)
            {
                float x = x0 + i * pt / 2f;
                if (x > band.xMax - 3) break;
                bool whole = i % 2 == 0;
                Gfx.Line(null, new UnityEngine.Vector2(x, strip), new UnityEngine.Vector2(x, strip + (whole ? 14 : 8)), whole ? 1.5f : 1f, paper);
            }
            // the two ends of the scale bar, carried down to the ruler
            UnityEngine.Color edge = WithAlpha(Gfx.Purple, 200);
            Gfx.Line(null, new UnityEngine.Vector2(x0, scale + 4), new UnityEngine.Vector2(x0, strip + stripH), 1.8f, edge);
            // Since len = cm × pt, this line lands exactly on the cm mark of the ruler.
            Gfx.Line(null, new UnityEngine.Vector2(x0 + len, scale + 4), new UnityEngine.Vector2(x0 + len, strip + stripH), 1.8f, edge);
            Gfx.End();

            Gfx.Label(new Rect(x0 - 30, scale - 40, 60, 22), "0", 14, Gfx.Ink, true, TextAnchor.UpperCenter);
            Gfx.Label(new Rect(x0 + len - 50, scale - 40, 100, 22), metres == 1000 ? "1 km" : metres + " m",
                14, Gfx.Ink, true, TextAnchor.UpperCenter);

            // a digit at every centimetre, or at every second one where they stand close
            int every = pt >= 22 ? 1 : 2;
            // Digits every centimetre when marks are at least 22 apart, else every second; digits
            // stop 8 before the ruler's end.
            for (int cmI = 0; cmI <= cmsShown; cmI += every)
            {
                float x = x0 + cmI * pt;
                if (x > band.xMax - 8) break;
                Gfx.Label(new Rect(x - 15, strip + 15, 30, 20), cmI.ToString(CultureInfo.InvariantCulture),
                    12, paper, false, TextAnchor.UpperCenter);
            }

            // what the two put together reads as: the number of centimetres to go by
            float xe = x0 + len;
            // The same figure as in the guide's step text, under the bar's right end.
            Gfx.Label(new Rect(xe - 60, strip + stripH + 8, 120, 26), CmText(cm) + " cm",
                18, Gfx.Purple, true, TextAnchor.UpperCenter);

            // a thumb: rotated on its own, at a centre that is not the image's own, so the
            // rotation goes around the tip it is asked about rather than the art's middle
            Texture2D thumb = MenuPhoto("tommel");
            if (thumb != null)
            {
                // Width keeps the image's aspect at 88 tall; layout values are multiplied by
                // MapView.Ui because GUI.DrawTexture and GUI.matrix work in screen pixels.
                float thumbW = 88f * thumb.width / Math.Max(1, thumb.height), u = MapView.Ui, half = 352f / thumb.height;
                var pivot = new UnityEngine.Vector2(xe - half, strip + stripH / 2);
                Matrix4x4 saved = GUI.matrix;
                // RotateAroundPivot changes GUI.matrix, so the saved matrix is put back after
                // drawing; otherwise everything drawn later would be rotated too.
                GUIUtility.RotateAroundPivot(-90f, pivot * u);
                // The rectangle is centred on the pivot across and starts at it going down, before
                // the -90° turn is applied.
                GUI.DrawTexture(new Rect((pivot.x - thumbW / 2) * u, pivot.y * u, thumbW * u, 88 * u), thumb, ScaleMode.StretchToFill, true);
                GUI.matrix = saved;
            }
        }
        /// <summary>
        /// Formats centimetres with at most one decimal, invariant; Norwegian and Swedish get a
        /// decimal comma: 7.5 gives "7,5" or "7.5", and 10 gives "10".
        /// </summary>
        static string CmText(float v)
        {
            string dot = v.ToString("0.#", CultureInfo.InvariantCulture);
            return Lang.T(dot.Replace('.', ','), dot, dot.Replace('.', ','));
        }

        /// <summary>The sliders for the map's scale and size under the scale steps, with
        /// a picture of the screen and a scale bar at the chosen size.</summary>
        void DrawMapSize(Material shapes, Rect above)
        {
            if (Settings == null) return;
            // Layout units per map metre: 100000/want paper cm per km, times 1080/ScreenHeightCm
            // units per screen cm, over 1000. At 1:10 000 on a 20 cm tall screen: 10 × 54 = 540
            // per km, so secured is 0.54. Scale under 1000 counts as 1000, height under 1 as 1.
            float want = Math.Max(1000, Settings.MapScale), secured = 108000 / (want * Math.Max(1, Settings.ScreenHeightCm));
            float km = 1000 * secured, top = above.yMax + 16;
            // Room from 16 under the guide panel down to 1064.
            float avail = 1064 - top;
            float taller = UnityEngine.Mathf.Min(MapView.Width - 60, 1100);
            float panelH = avail;
            // Returns before drawing or setting the tracks, so they stay zero from DrawScaleGuide
            // and rulerMetres keeps its last value.
            if (panelH < 238) return;            // the tape needs the room it was measured for
            Rect slot = new Rect((MapView.Width - taller) / 2, top, taller, panelH);
            Gfx.Begin(shapes);
            Gfx.Panel(slot, 245);
            Gfx.End();

            float labelW(string s) => Gfx.Measure(s, 14, true).x + 6;
            string bigger = Lang.T("Større målestokk", "Larger scale", "Större skala"),
                   smaller = Lang.T("Mindre målestokk", "Smaller scale", "Mindre skala"),
                   farther = Lang.T("Fjernere", "Farther", "Längre bort"),
                   nearer = Lang.T("Nærmere", "Closer", "Närmare");
            // Both sliders share one track position, so each side takes the wider of its two
            // labels.
            float lw = Math.Max(labelW(bigger), labelW(farther)), rw = Math.Max(labelW(smaller), labelW(nearer));
            // The track is at most 380 long; x0 centres labels plus track within the slot.
            float track = Mathf.Min(380, slot.width - 28 - lw - rw - 28 - 16), x0 = slot.x + 14 + 8 + lw + 14 + (slot.width - 28 - 16 - lw - rw - 28 - track) / 2;
            // Draws one slider at height ty with its thumb at fraction at of the track (0 left, 1
            // right), and returns the track rect for the touch controls.
            System.Func<float, float, string, string, bool, Setting, Rect> slider = (ty, at, left, right, held, which) =>
            {
                Rect t = new Rect(x0, ty - 3, track, 6);
                float thumbX = x0 + track * at;
                // The slider is marked when the page's selected row, clamped to the first two, is
                // this setting.
                Color ink = SettingsOn(Page.Scale)[Mathf.Clamp(settingRow, 0, 1)] == which ? Gfx.Purple : Gfx.Ink;
                Gfx.Label(new Rect(x0 - 14 - lw, ty - 11, lw, 24), left, 14, ink, true,
                    TextAnchor.UpperRight);
                Gfx.Label(new Rect(x0 + track + 14, ty - 11, rw, 24), right, 14, ink, true);
                Gfx.Begin(shapes);
                Gfx.RoundRect(t, 3, new UnityEngine.Color32(200, 195, 185, 255), 15);
                // The filled part runs from the left end to the thumb, never under 6 wide.
                Gfx.RoundRect(new Rect(x0, ty - 3, Math.Max(6, thumbX - x0), 6), 3, Gfx.Purple, 15);
                // The thumb grows while it is being dragged.
                Gfx.Disc(new UnityEngine.Vector2(thumbX, ty), held ? 13 : 12, Gfx.Purple);
                Gfx.Disc(new UnityEngine.Vector2(thumbX, ty), 5, UnityEngine.Color.white);
                Gfx.End();
                return t;
            };
            float track0 = top + 14 + 20 - 2;
            // Bigger scale and Farther are on the left; the returned rects are where drags are
            // tested.
            drawnScaleTrack = slider(track0, ScaleAt(Settings.MapScale), bigger,
                smaller, dragging == Setting.MapScale, Setting.MapScale);
            drawnSizeTrack = slider(track0 + 40, SizeAt(Settings.ScreenHeightCm), farther,
                nearer, dragging == Setting.ScreenHeight, Setting.ScreenHeight);

            // The picture of the screen sits between the sliders and the Back button,
            // and is no larger than a 1280x720 screen shown at this size.
            float pictW = slot.width - 88, pictH = slot.height - 28 - 84 - 86;
            // The picture sits under the sliders, 86 down, with 44 in on each side.
            Rect picture = new Rect(slot.x + 44, slot.y + 14 + 86, pictW, pictH);
            // Capped at a 1280 by 720 picture drawn at secured units per pixel and re-centred when
            // shrunk: at 0.54 that is 691.2 by 388.8.
            if (picture.width > 1280 * secured) { picture.width = 1280 * secured; picture.x = slot.center.x - picture.width / 2; }
            if (picture.height > 720 * secured) { picture.y += (picture.height - 720 * secured) / 2; picture.height = 720 * secured; }
            if (Background != null)
            {
                // Fraction of the background texture that fits; only its centre is sampled, so the
                // picture crops rather than stretches as scale and size change. A 600-wide box at
                // 0.54 shows 600/691.2 ≈ 0.87 of the width.
                float shownThird = picture.width / secured / 1280, shownTall = picture.height / secured / 720, u = MapView.Ui;
                GUI.DrawTextureWithTexCoords(new Rect(picture.x * u, picture.y * u, picture.width * u, picture.height * u),
                    Background, new Rect(0.5f - shownThird / 2, 0.5f - shownTall / 2, shownThird, shownTall));
                Gfx.Begin(shapes);
                Gfx.Outline(picture, 1.5f, Gfx.Ink);
                Gfx.End();
            }

            // The longest of 1 km, 500 m or 200 m that fits the slot less 88: at 540 per km a 1 km
            // bar fits an 1100 slot; at 2160 per km even 500 m (1080) exceeds 1012, so 200 m.
            int metres = km <= slot.width - 88 ? 1000 : km / 2 <= slot.width - 88 ? 500 : 200;
            // Read by DrawScaleGuide and its ruler picture on the next draw.
            rulerMetres = metres;
            float len = metres * secured;
            // One tick per 100 m; the bar is centred under the picture.
            float start = picture.center.x - len / 2, y = slot.yMax - 14 - 84 + 26, span = metres / 100;
            Gfx.Begin(shapes);
            Gfx.Line(null, new UnityEngine.Vector2(start, y), new UnityEngine.Vector2(start + len, y), 2.5f, Gfx.Ink);
            for (int i = 0; i <= span; i++)
            {
                bool big = i == 0 || i == span, mid = metres == 1000 && i == 5;
                float tall = big ? 18 : mid ? 13 : 7, x = start + len * i / span;
                Gfx.Line(null, new UnityEngine.Vector2(x, y - tall), new UnityEngine.Vector2(x, y + 1), big || mid ? 2.5f : 1.6f, Gfx.Ink);
            }
            Gfx.End();
            Gfx.Label(new Rect(start - 30, y + 4, 60, 22), "0", 14, Gfx.Ink, true, TextAnchor.UpperCenter);
            if (metres == 1000) Gfx.Label(new Rect(start + len / 2 - 40, y + 4, 80, 22), "500 m", 14, Gfx.Ink, true, TextAnchor.UpperCenter);
            Gfx.Label(new Rect(start + len - 40, y + 4, 80, 22), metres == 1000 ? "1 km" : metres + " m", 14, Gfx.Ink, true, TextAnchor.UpperCenter);
            // Paper centimetres per km: 1:15 000 gives 6.666…, shown as "6.7".
            string scale = (100000 / want).ToString("0.#", CultureInfo.InvariantCulture);
            string swedish = scale.Replace('.', ',');
            // The space in "# ###" is a literal, so 7500 shows as "1:7 500" and 10000 as "1:10
            // 000".
            string ratio = string.Format("1:{0:# ###}", (int)want);
            Gfx.Label(new Rect(slot.x + 14, y + 24, slot.width - 28, 28),
                Lang.T(ratio + " · 1 km = " + swedish + " cm på papiret", ratio + " · 1 km = " + scale + " cm on paper", ratio + " · 1 km = " + swedish + " cm på papperet"),
                18, Gfx.Purple, true, TextAnchor.UpperCenter);
        }
    }
}

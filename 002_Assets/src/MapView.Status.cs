/*
 * Draws the race screen's status elements: the compass bar with its control mark, the status card
 * with the clock, pace and the next control's description grid, the speed bar, the weather and
 * key-binding buttons, the key panel, and small tooltips and icons. Each method lays itself out
 * from fixed pixel sizes and measured text. It wraps shape drawing in Gfx.Begin/Gfx.End and draws
 * text after End. Several methods store the rectangle they just drew in a field (CompassBar,
 * WeatherButton, KeysButton, KeysPanel, speedSpot), so those fields hold the latest layout.
 * DrawSpeed moves to speedSpot once DrawStatus has set it. Route smoothing is cached per route
 * list instance.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using static UnityEngine.Mathf;
using PointF = System.Drawing.PointF;

namespace GameOrient
{
    internal sealed partial class MapView
    {
        private void DrawCompass()
        {
            const float w = 440;
            float h = 34;
            // The bar is centred on ViewMid and sits 14 px above the bottom edge, so its left edge
            // is ViewMid - 220. DrawStatus uses that same 220 to keep its card clear of the bar.
            float mid = ViewMid, left = mid - w / 2, top = Height - h - 14;
            var r = new Rect(left, top, w, h);
            // The rectangle is stored before the early return below, so CompassBar is updated even
            // when only the button is drawn.
            CompassBar = r;

            bool hover = MousePoint() is { } pt && r.Contains(pt);
            // When the bar is switched off, only the compass button is drawn. Realistic mode skips
            // this branch and always shows the bar.
            if (!CompassBarOn && !Realistic)
            {
                CompassButton();
                return;
            }

            Gfx.Begin(shapeMat);
            Gfx.RoundRect(r, 4, new Color32(245, 243, 235, 200), 15);

            // The card turns with the runner's heading while the needle points at the control.
            float card = yaw - NeedleOff;
            Ticks(r, yaw, 1);

            // The bearing is in radians. The source is chosen by the first true case in this
            // order: explore mode, then review, then running, then Angle.
            float bearing = race.Explore ? exploreAngle : Reviewing ? reviewHeading : Running ? legHeading : Angle;
            // The result is the signed angle to the control in degrees, wrapped to [-180, 180).
            // The + 540 step is needed because C# % keeps the sign of the dividend: -370 % 360 is
            // -10, then (-10 + 540) % 360 - 180 gives -10. With bearing 0 and card 90, the steps
            // are -90 % 360 = -90, then 450 % 360 = 90, then 90 - 180 = -90.
            float toControl = (-(bearing + card * Mathf.Deg2Rad) * Mathf.Rad2Deg % 360 + 540) % 360 - 180;
            // The scale is 3.2 px per degree. -90° lands at mid - 288, outside the ±208 px
            // drawable band, so the mark shows only while the control is within about ±65° of the
            // heading.
            float x = mid + toControl * 3.2f;
            if (x > left + 12 && x < left + w - 12)
            {
                Gfx.Tri(new Vector2(x - 12, top - 16), new Vector2(x + 12, top - 16),
                        new Vector2(x, top), Gfx.Red);
            }
            // The white centre mark stays fixed at mid, so the red mark's offset from it reads
            // directly as the turn needed.
            Gfx.Tri(new Vector2(mid - 6, top - 8), new Vector2(mid + 6, top - 8), new Vector2(mid, top), Color.white);
            Gfx.End();
            ScaleLabels(r, yaw, 1, 12);

            // The tooltip appears only in the non-realistic mode. While the race waits for the
            // start, it says the compass is free instead of quoting its cost.
            if (hover && !Realistic)
                BarTip(r, race.AwaitGo ? FreeHere : Lang.T(
                  $"Løpsperioder med kompass gir {CompassCost} % dårligere resultat",
                  $"Running with the compass gives a {CompassCost} % worse result",
                  $"Löpperioder med kompass ger {CompassCost} % sämre resultat"));
        }

        /// <summary>
        /// The cache is keyed by the list instance, not its contents. A list whose points change
        /// after its first call keeps returning the first smoothed result. TryGetValue runs before
        /// Add because ConditionalWeakTable.Add throws on a key that is already present.
        /// </summary>
        private static List<PointF> Smooth(List<PointF> route)
        {
            if (smoothed.TryGetValue(route, out var done)) return done;
            var result = Race.SmoothRoute(route);
            smoothed.Add(route, result);
            return result;
        }

        private static string FreeHere => Lang.T(
          "Kompasset er gratis mens du står på posten",
          "The compass is free while you stand at the control",
          "Kompassen är gratis medan du står vid kontrollen");

        /// <summary>
        /// Gives the extra result percentage for running with the compass, rounded. For example,
        /// factors of 1.08 without and 1.00 with give (1.08 / 1.00 - 1) * 100 = 8.
        /// </summary>
        private int CompassCost =>
            Mathf.RoundToInt((FactorWith(false) / FactorWith(true) - 1) * 100);

        private void PinTip(Rect pin, string text)
        {
            // The box width is the bold text width plus 24 px of padding. PinTip and BarTip differ
            // only in where the box sits.
            float w = Gfx.Measure(text, 14, true).x + 24, h = 30;
            // The tip is right-aligned to the pin's right edge and floats 8 px above it.
            var r = new Rect(pin.xMax - w, pin.y - 8 - h, w, h);
            Gfx.Begin(shapeMat);
            Gfx.RoundRect(r, 10, new Color32(18, 44, 82, 240), 15);
            Gfx.End();
            Gfx.Label(r, text, 14, Color.white, bold: true, TextAnchor.MiddleCenter);
        }

        private void BarTip(Rect box, string text)
        {
            float w = Gfx.Measure(text, 14, true).x + 24, h = 30;
            // The tip is centred over the box and floats 26 px above it.
            var r = new Rect(box.center.x - w / 2, box.y - 26 - h, w, h);
            Gfx.Begin(shapeMat);
            Gfx.RoundRect(r, 10, new Color32(18, 44, 82, 240), 15);
            Gfx.End();
            Gfx.Label(r, text, 14, Color.white, bold: true, TextAnchor.MiddleCenter);
        }

        // The map sheet's caption: the next control being sought, counted from one.
        private void DrawStatus()
        {
            // Next equal to the control count means every control is taken, and the caption
            // switches to the finish text. Every later indexing into Controls[race.Next] is
            // guarded by this flag.
            bool unfinished = race.Next < c.Controls.Count;
            string stat = unfinished ? Lang.T(
              $"Post {race.Next + 1}  ·  kode {c.Controls[race.Next].Code}",
              $"Control {race.Next + 1}  ·  code {c.Controls[race.Next].Code}",
              $"Kontroll {race.Next + 1}  ·  kod {c.Controls[race.Next].Code}")
              : Lang.T("Mål", "Finish", "Mål");

            var skeleton = new List<PointF>(c.Points());
            // The distance between skeleton points Next and Next + 1 is appended in metres. It is
            // left out in Realistic mode and when no point follows Next.
            if (!Realistic && race.Next + 1 < skeleton.Count)
            {
                stat += $"  ·  {Mathf.RoundToInt(World.Dist(skeleton[race.Next], skeleton[race.Next + 1]))} "
                      + Lang.T("meter", "metres", "meter");
            }

            // The extra 32 px row holds the description grid, and it only exists while a control
            // remains.
            float lineH = unfinished ? 32 : 0;
            // 218 is the grid's 8 cells × 26 px plus the 10 px gap that DescriptionLine leaves
            // before the description text. The extra 8 px is margin.
            float picW = unfinished
              ? 218 + Gfx.Measure(c.Controls[race.Next].Description, 14, true).x + 8
              : 0;

            // split is still empty when the card width is measured below. Hover text therefore
            // never widens the card; its font is shrunk to fit instead.
            string split = "", clock = Race.Fmt(race.ShownTime);
            float run = race.Rerunning ? 0 : race.AirRun;
            double used = race.NormalisedSoFar;
            // Below 50 in AirRun a placeholder is shown, which avoids dividing by a near-zero
            // distance. Otherwise pace = used / (run / 1000) / 60. For example, used 600 and run
            // 2000 give 5.0. The decimal point becomes a comma for the Norwegian and Swedish
            // texts.
            string pace = run < 50
              ? Lang.T("–,– min/km", "–.– min/km", "–,– min/km")
              : (used / (run / 1000f) / 60.0)
                .ToString("0.0", CultureInfo.InvariantCulture)
                .Replace(".", Lang.T(",", ".", ","))
                  + " min/km";
            // The clock row width adds 38 px only when the smiley is drawn (run ≥ 50). The card
            // takes whichever is wider: that row, or the widest of the caption, the
            // grid-plus-description and split, plus 28 px of padding.
            float textW = Mathf.Max(
              14 + Gfx.Measure(clock, 27, true).x + Gfx.Measure(pace, 16, true).x
                + 28 + (run < 50 ? 0 : 38),
              Mathf.Max(Mathf.Max(Gfx.Measure(stat, 14, true).x, picW),
                        Gfx.Measure(split, 12, false).x) + 28);

            // In the wide layout the card stops 24 px short of the compass bar's left edge at
            // ViewMid - 220.
            float cap = Wide ? ViewMid - 220 - 24
              : Room - 28;
            float held = race.Held ? 36 : 0;
            // The bottom edge stays fixed while the optional description row and clock-stopped
            // banner grow the card upward. The outer Max means the 300 px minimum wins even if cap
            // is smaller.
            var card = new Rect(14, 962 - lineH - held,
                                Mathf.Max(300, Mathf.Min(textW, cap)), BarH + lineH + held);
            // The banner, when shown, takes the top 36 px, and every row below is placed from
            // barTop.
            float barTop = card.y + held;

            Gfx.Begin(shapeMat);
            Gfx.RoundRect(card, 10, new Color32(245, 243, 235, 225), 15);
            Gfx.End();

            float topOfStack = card.y;
            if (Wide || maxedHud)
            {
                // A rectangle for the speed bar is reserved just above the card. DrawSpeed reads
                // speedSpot and moves there instead of its default place beside the keys button.
                speedSpot = new Rect(card.x, card.y - 8 - SpeedH, SpeedW, SpeedH);
                topOfStack = speedSpot.Value.y;
            }
            // The weather button stacks 8 px above whichever is topmost, the speed spot or the
            // card. It is hidden in ranked races and in Kompass races.
            if (!Ranked.Now && !race.Kompass)
                DrawWeatherButton(new Rect(card.x, topOfStack - 8 - WeatherButtonH, WeatherButtonW,
                                            WeatherButtonH));
            Gfx.Label(new Rect(26, barTop + 4, 200, 40), clock, 27,
                      race.Held ? new Color32(150, 145, 135, 255) : new Color32(30, 30, 25, 255),
                      bold: true, TextAnchor.UpperLeft);
            float after = 26 + Gfx.Measure(clock, 27, true).x + 14;
            Gfx.Label(new Rect(after, barTop + 14, 120, 24), pace, 16,
                      new Color32(60, 55, 45, 255), bold: true, TextAnchor.UpperLeft);
            after += Gfx.Measure(pace, 16, true).x + 14;

            if (run >= 50)
            {
                Gfx.Begin(shapeMat);
                // In Dev mode the smiley is pinned at 100. Otherwise it is scored from the same
                // seconds-per-km value that the pace text is built from.
                Gfx.Smiley(new Vector2(after + SmileyR - 4, barTop + 26), SmileyR,
                           Dev.On ? 100 : Race.PaceScore(used / (run / 1000f)), 1);
                Gfx.End();

                after += 34;
            }

            if (race.Held)
            {
                var hold = new Rect(26, card.y + 9, 150, 28);
                // Unscaled time keeps the pulse moving even when game time is paused. The pulse
                // swings between 0.5 and 1.0, so the green channel runs from 0.37 to 0.62.
                float pulse = 0.75f + 0.25f * Sin(Time.unscaledTime * 4);
                Gfx.Begin(shapeMat);
                Gfx.RoundRect(hold, 5, new Color(0.1f, 0.5f * pulse + 0.12f, 0.2f, 1), 15);
                Gfx.Fill(new Rect(hold.x + 10, hold.y + 7, 4, 14), Color.white);
                Gfx.Fill(new Rect(hold.x + 18, hold.y + 7, 4, 14), Color.white);
                Gfx.End();
                Gfx.Label(new Rect(hold.x + 28, hold.y, hold.width - 32, hold.height),
                          Lang.T("KLOKKA STÅR", "CLOCK STOPPED", "KLOCKAN STÅR"), 13.3f, Color.white, bold: true,
                          TextAnchor.MiddleCenter);
            }

            // The cheat count is placed after the pace and smiley, and never left of x = 150.
            if (race.Cheats > 0)
                Gfx.Label(
                  new Rect(Mathf.Max(150, after), barTop + 16, 200, 20),
                  Lang.T("juksetall ", "cheat count ", "fusktal ") + $"{race.Cheats}", 12, Gfx.Red,
                  align: TextAnchor.UpperLeft);

            Gfx.Label(new Rect(28, barTop + 46, card.xMax - 38, 22), stat, 14,
                      PurpleCol, bold: true, TextAnchor.UpperLeft);
            if (unfinished)
                DescriptionLine(
                  new Rect(28, barTop + 72, card.xMax - 38, 26),
                  race.Next, 26);
            Color distColor = new Color32(60, 55, 45, 255);
            bool hover = false;
            float fit = 12;
            // The hover band is the grid's eight 26 px cells, 208 px wide, starting at x = 28.
            if (unfinished && ControlSymbols.MousePoint() is { } at &&
                new Rect(28, barTop + 72, 208, 26).Contains(at))
            {
                // Converts the pointer's x to a cell index. For example, at.x = 100 gives (100 -
                // 28) / 26 = 2.77, which becomes cell 2. The clamp guards the right edge, where
                // the quotient reaches 8.
                int i = Mathf.Clamp((int)((at.x - 28) / 26), 0, 7);
                var row = ControlSymbols.Of(c.Controls[race.Next].Feature);
                if (!ControlSymbols.Empty(row, i))
                {
                    split = ControlSymbols.Explain(row, i, race.Next + 1, c.Controls[race.Next].Code);
                    distColor = PurpleCol;
                    hover = true;
                    fit = 14;

                    while (fit > 9 && Gfx.Measure(split, fit, true).x > card.xMax - 38 - 28) fit -= 0.5f;
                }
            }

            // Without a hover this draws the empty split, so the line under the grid stays blank.
            Gfx.Label(new Rect(28, barTop + 72 + lineH, card.xMax - 38, 22), split, fit,
                      distColor, bold: hover, TextAnchor.UpperLeft);
        }

        private void DescriptionLine(Rect r, int i, float cell)
        {
            // Cell col sits col × cell to the right of r.x, as a square of side cell.
            Rect At(int col) => new Rect(r.x + col * cell, r.y, cell, cell);
            var row = ControlSymbols.Of(c.Controls[i].Feature);
            var purple = PurpleCol;
            var gridCol = new Color(0.1f, 0.1f, 0.1f);

            Gfx.Begin(shapeMat);
            Gfx.Fill(new Rect(r.x, r.y, 8 * cell, cell), Color.white);
            // Nine vertical rules, at 0 through 8, bound the eight cells. Each 1 px rule is
            // shifted by half a pixel so it straddles the cell boundary.
            for (int i2 = 0; i2 <= 8; i2++)
                Gfx.Fill(new Rect(r.x + i2 * cell - 0.5f, r.y, 1, cell),
                         gridCol);
            Gfx.Fill(new Rect(r.x, r.y - 0.5f, 8 * cell, 1), gridCol);
            Gfx.Fill(new Rect(r.x, r.y + cell - 0.5f, 8 * cell, 1), gridCol);
            // Cells 0 and 1 hold the control's number and code, and 3 to 6 hold the symbols. Cells
            // 2 and 7 are left blank.
            ControlSymbols.Draw(At(3), row.D, purple);
            if (row.E != ControlSymbols.Feature.None) ControlSymbols.Draw(At(4), row.E, purple);
            if (row.Junction) ControlSymbols.DrawJunction(At(5), purple);
            if (row.G != ControlSymbols.Place.None) ControlSymbols.Draw(At(6), row.G, row.Way, purple);
            Gfx.End();
            float px = cell * 0.5f;
            Gfx.Label(At(0), $"{i + 1}", px, purple, bold: true, TextAnchor.MiddleCenter);
            Gfx.Label(At(1), $"{c.Controls[i].Code}", px, purple, bold: false, TextAnchor.MiddleCenter);
            // Cell 5 shows either the junction symbol or the text F, never both.
            if (!row.Junction && row.F != "")
                Gfx.Label(At(5), row.F, px, purple, bold: false, TextAnchor.MiddleCenter);
            // The free-text description starts 10 px past the grid. Its width is floored at 0 when
            // r is narrower than the grid.
            Gfx.Label(
              new Rect(r.x + 8 * cell + 10, r.y,
                       Mathf.Max(0, r.width - 8 * cell - 10), cell), c.Controls[i].Description, 14,
              purple, bold: true, TextAnchor.MiddleLeft);
        }

        // The speed bar: how fast the runner is moving, against his top speed downhill.
        private void DrawSpeed()
        {
            // top is the level speed on dirt, and downhill is the bar's full scale, so the fill
            // reaches the end only at downhill speed.
            float top = Race.TopSpeed * World.Speed(Ground.Dirt), downhill = Race.TopSpeed * World.DownhillFactor;
            string cap = Lang.T("Spillhastighet: ", "Game speed: ", "Spelhastighet: ") +
              Race.Times(race.PaceSeconds) + "  (Ctrl";
            float bar = 150;
            // This sum has to match the caption layout drawn at the end of the method: caption, 6
            // px gap, the 12 px up-arrow slot, " – Ctrl", 6 px, the 8 px down-arrow slot, ")" and
            // the padding. Changing one without the other misplaces the arrows.
            float wText = 12 + Gfx.Measure(cap, 13.3f, false).x + 6 + 12
              + Gfx.Measure(" – Ctrl", 13.3f, false).x + 6 + 8 + Gfx.Measure(")", 13.3f, false).x
              + 12;
            float pText = 12 + bar + 12 + Gfx.Measure("00:00 /km", 13.3f, true).x
              + 12;
            float w = Mathf.Max(wText, pText);
            float h = SpeedH;
            float bottom = Height - h - 14;

            // In the maxed layout the bar gives up its excess width, down to 60 px. For example, w
            // = 400 with Column.x = 388 leaves 360, so the bar shrinks by 40 to 110. w is then
            // recomputed, and the caption width can still keep it wider.
            if (maxedHud && w > Column.x - 28) { bar = Mathf.Max(60, bar - (w - (Column.x - 28))); w = Mathf.Max(wText, 12 + bar + 12 + Gfx.Measure("00:00 /km", 13.3f, true).x + 12); }

            float buttonLeft = Room - HeightW - 14;
            float left = buttonLeft - 8 - w;
            if (maxedHud) DrawKeysButton(new Rect(Width - 14 - HeightW, bottom, HeightW, h));
            else DrawKeysButton(new Rect(buttonLeft, bottom, HeightW, h));
            // The speed bar's default position is replaced by the spot DrawStatus reserved, but
            // only its left and bottom; the width stays as computed here.
            if (speedSpot is { } ss) { left = ss.x; bottom = ss.y; }

            var track = new Rect(left + 12, bottom + 10, bar, 14);
            // ≥ 95 % of the level top speed is green, ≥ 65 % is amber, and anything below is red.
            float ratio = speedShown / top;
            var color = ratio >= 0.95f ? new Color32(60, 150, 60, 255)
                      : ratio >= 0.65f ? new Color32(215, 170, 30, 255) : new Color32(200, 60, 40, 255);
            Gfx.Begin(shapeMat);
            Gfx.RoundRect(new Rect(left, bottom, w, h), 10, new Color32(245, 243, 235, 200), 15);
            Gfx.Fill(track, new Color32(60, 60, 50, 70));
            Gfx.Fill(new Rect(track.x, track.y, track.width * Mathf.Clamp01(speedShown / downhill), track.height),
                     color);

            // The level top speed, as a tick on a bar that tops at the downhill speed.
            float edge = track.x + track.width * top / downhill;
            Gfx.Line(null, new Vector2(edge, track.y - 3), new Vector2(edge, track.yMax + 3),
                     2, new Color32(40, 40, 35, 255));
            Gfx.End();
            // Below 0.3 the pace reads as standing still. Otherwise the value is 1000 / (speed ×
            // Warp), scaled by ClockRate and divided by MapCostNow. Speed 4 with Warp, ClockRate
            // and MapCostNow all 1 gives 250 before Race.Fmt.
            string pace = speedShown < 0.3f ? Lang.T("står", "still", "står")
              : Race.Fmt(1000f / (speedShown * race.Warp) * race.ClockRate / race.MapCostNow) +
                " /km";
            Gfx.Label(new Rect(track.xMax + 12, bottom + 8, 100, 20), pace, 13.3f,
                      new Color32(30, 30, 25, 255), bold: true, TextAnchor.UpperLeft);

            Gfx.Label(new Rect(left + 12, bottom + 30, w - 24, 20), cap, 13.3f, Gfx.Hint,
                      align: TextAnchor.UpperLeft);

            float p = left + 12 + Gfx.Measure(cap, 13.3f, false).x + 6;
            // y is the arrows' vertical centre in the caption row, 9 px below the text row's top.
            float y = bottom + 39;
            DrawKeyArrow(p, y, true);
            p += 12;
            Gfx.Label(new Rect(p, bottom + 30, 80, 20), " – Ctrl", 13.3f, Gfx.Hint,
                      align: TextAnchor.UpperLeft);
            p += Gfx.Measure(" – Ctrl", 13.3f, false).x + 6;
            DrawKeyArrow(p, y, false);
            Gfx.Label(new Rect(p + 8, bottom + 30, 20, 20), ")", 13.3f, Gfx.Hint,
                      align: TextAnchor.UpperLeft);
        }

        private void DrawAheadMark()
        {
            // The mark is pinned at the horizontal centre with its base at y = 1074, independent
            // of Height.
            float x = Width / 2, bottom = 1074;
            var mirror = new Color32(0, 0, 0, 110);
            Gfx.Begin(shapeMat);
            // A black, 110-alpha copy that is 1.5 px wider on each side and slightly taller is
            // drawn first, so it frames the white triangle.
            Gfx.Tri(new Vector2(x - 9 - 1.5f, bottom + 1), new Vector2(x + 9 + 1.5f, bottom + 1),
                    new Vector2(x, bottom - 16 - 2.5f), mirror);
            Gfx.Tri(new Vector2(x - 9, bottom), new Vector2(x + 9, bottom),
                    new Vector2(x, bottom - 16), Color.white);
            Gfx.End();
        }

        // The up key's arrow points up and the down key's down.
        private void DrawKeyArrow(float x, float mid, bool up)
        {
            // s flips every vertical offset. With s = -1, the shaft runs from mid + 5 to mid - 2
            // and the head's apex lands at mid - 6, so the arrow points toward smaller y.
            float s = up ? -1 : 1;
            Gfx.Begin(shapeMat);
            Gfx.Line(null, new Vector2(x, mid - 5 * s), new Vector2(x, mid + 2 * s), 1.8f, Gfx.Hint);
            Gfx.Tri(new Vector2(x - 4.5f, mid + s), new Vector2(x + 4.5f, mid + s),
                    new Vector2(x, mid + 6 * s), Gfx.Hint);
            Gfx.End();
        }

        private void DrawWeatherButton(Rect r)
        {
            // Stored each time the button is drawn, so the field follows the current layout.
            WeatherButton = r;
            bool over = MousePoint() is { } m && r.Contains(m);

            // The button is split into four equal slots, whose centres sit at 0.5, 1.5, 2.5 and
            // 3.5 slot widths.
            float w = r.width / 4;
            float mid = r.center.y;

            Gfx.Begin(shapeMat);
            Gfx.RoundRect(r, r.height / 2, over
              ? new Color32(255, 255, 255, 245) : new Color32(245, 243, 235, 225), 15);
            if (over) Gfx.RoundOutline(r, r.height / 2, 1.5f, Gfx.Purple);
            var sun = new Vector2(r.x + w * 0.5f + 2, mid);
            var sunCol = new Color32(250, 190, 20, 255);
            var iceCol = new Color32(120, 130, 140, 255);
            var rainCol = new Color32(40, 120, 220, 255);
            // Eight rays at 45° steps, from 7.5 to 10.5 px out, ring the 5.5 px sun disc.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Gfx.Line(null, sun + d * 7.5f, sun + d * 10.5f, 1.8f, sunCol);
            }
            Gfx.Disc(sun, 5.5f, sunCol);
            var cloud = new Vector2(r.x + w * 1.5f, mid - 3);
            Cloud(cloud, iceCol);
            for (int i = -1; i <= 1; i++)
                Gfx.Line(null, cloud + new Vector2(i * 4.5f + 1, 6),
                         cloud + new Vector2(i * 4.5f - 1, 11), 1.6f, rainCol);
            var snow = new Vector2(r.x + w * 2.5f, mid);
            // Three horizontal strokes 5 px apart. The middle one is shortened by 2 px on the left
            // and the bottom one by 3 px on the right.
            for (int i = -1; i <= 1; i++)
                Gfx.Line(null, snow + new Vector2(-9 + (i == 0 ? 2 : 0), i * 5), snow + new Vector2(9 - (i == 1 ? 3 : 0), i * 5), 2.2f,
                         iceCol);

            var fog = new Vector2(r.x + w * 3.5f - 2, mid);
            // Three 16 px strokes at 60° steps cross at the centre and make six spokes around a
            // small dot.
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI / 3 + Mathf.PI / 2;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 8;
                Gfx.Line(null, fog - d, fog + d, 1.6f, rainCol);
            }
            Gfx.Disc(fog, 1.8f, rainCol);
            Gfx.End();
        }


        private static void Cloud(Vector2 c, Color col)
        {
            Gfx.Disc(c + new Vector2(-4.5f, 1), 4, col);
            Gfx.Disc(c + new Vector2(0.5f, -1.5f), 5, col);
            Gfx.Disc(c + new Vector2(5, 1), 3.5f, col);
            // The band under the three discs gives the cloud a flat base.
            Gfx.Fill(new Rect(c.x - 8, c.y + 1, 16, 3.5f), col);
        }

        private void DrawKeysButton(Rect r)
        {
            KeysButton = r;
            bool over = MousePoint() is { } m && r.Contains(m);

            Gfx.Begin(shapeMat);
            // The button stays highlighted while the panel is open, not only on hover.
            Gfx.RoundRect(r, 7, KeysOpen || over ? new Color32(255, 255, 255, 245) : new Color32(245, 243, 235, 225), 15);
            if (KeysOpen || over) Gfx.RoundOutline(r, 7, 1.5f, Gfx.Purple);
            Gfx.End();
            Gfx.Label(new Rect(r.x + 4, r.y, r.width - 8, r.height),
                      Lang.T("Mus og\nkeyboard", "Mouse and\nkeyboard", "Mus och\ntangentbord"), 15, new Color32(30, 30, 25, 255),
                      bold: true, TextAnchor.MiddleCenter);
        }

        // The open panel above its button: the key bindings for the current mode.
        private void DrawKeysPanel()
        {
            var rows = Menus.RaceKeys(race, Realistic, Walk);
            var rhythm = 23.845f;
            // Topptur takes precedence over Walk, and Walk over Realistic.
            string mode = race.Topptur ? "Topptur"
                : Walk ? Lang.T("Vandring", "Hiking", "Vandring")
                : Realistic ? Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare")
                : "Gaming mode";
            // The header is 70 px, each row 23.845 px, and the footer 30 + 22 px. Ten rows give 70
            // + 238.45 + 52 = 360.45.
            float panelH = 70 + rows.Count * rhythm + 30 + 22;
            // The 760 px panel is right-aligned to the button's right edge, capped at Room - 12,
            // and kept at least 12 px from the left. In the maxed layout it is right-aligned to
            // the window instead.
            float panelX = Mathf.Max(12, Mathf.Min(KeysButton.xMax, Room - 12) - 760);
            if (maxedHud) panelX = Width - 12 - 760;
            // The panel opens 10 px above the button. If it is too tall for that, it is pinned 12
            // px from the top and may cover the button.
            float panelY = Mathf.Max(12, KeysButton.y - 10 - panelH);
            var panel = new Rect(panelX, panelY, 760, panelH);
            KeysPanel = panel;
            Gfx.Begin(shapeMat);
            Gfx.RoundRect(panel, 10, new Color32(18, 44, 82, 255), 15);
            Gfx.RoundRect(new Rect(panel.x, panel.y, panel.width, 72), 10, new Color32(0, 110, 185, 255), 15);
            // This band, in the body colour, covers the blue header's rounded bottom corners so
            // the header meets the body with a straight edge.
            Gfx.Fill(new Rect(panel.x, panel.y + 22 + 40, panel.width, 10), new Color32(18, 44, 82, 255));
            Gfx.RoundOutline(panel, 10, 2, new Color32(255, 255, 255, 255));
            Gfx.End();

            var white = Color.white;
            var yel = new Color32(255, 222, 110, 255);
            Gfx.Label(new Rect(panel.x + 22, panel.y + 22 - 8, panel.width - 44, 34),
                      Lang.T("Mus og keyboard", "Mouse and keyboard", "Mus och tangentbord") + "  ·  " + mode, 22, Color.white, bold: true,
                      TextAnchor.MiddleLeft);
            float y = panel.y + 22 + 48;
            foreach (var row in rows)
            {
                var (keyName, what) = row;
                // Keys go in a 270 px yellow column, and the descriptions fill the rest of the
                // width.
                Gfx.Label(new Rect(panel.x + 22, y, 270, rhythm), keyName, 14.7f, yel, bold: true,
                          TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(panel.x + 22 + 270, y, panel.width - 44 - 270, rhythm),
                          what, 14.7f, white, bold: false,
                          TextAnchor.MiddleLeft);
                y += rhythm;
            }
            Gfx.Label(new Rect(panel.x + 22, y + 6, panel.width - 44, 22),
                      Lang.T("Klikk for å lukke", "Click to close", "Klicka för att stänga"), 13, new Color32(190, 200, 215, 255),
                      bold: false, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// One row per compass part, with names in the same language order that Lang.T takes:
        /// Norwegian, English, Swedish.
        /// </summary>
        private static readonly string[][] PartNames =
        {
            new[] { "Marsjpilen", "The direction arrow", "Marschpilen" },
            new[] { "Sidekanten", "The edge", "Sidokanten" },
            new[] { "Kompasshuset", "The housing", "Kompasshuset" },
            new[] { "Nordlinjene i huset", "The north lines in the housing", "Nordlinjerna i huset" },
            new[] { "Nålen", "The needle", "Nålen" },
        };

        /// <summary>
        /// Six ascending values.
        /// </summary>
        private static readonly int[] Speeds = { 1, 5, 10, 30, 60, 120 };

        /// <summary>
        /// Eight fixed colours.
        /// </summary>
        private static readonly Color32[] RunnerCols =
        {
            new Color32(225, 30, 40, 255), new Color32(30, 90, 230, 255),
            new Color32(20, 150, 60, 255), new Color32(240, 130, 0, 255),
            new Color32(150, 40, 190, 255), new Color32(0, 160, 170, 255),
            new Color32(140, 80, 30, 255), new Color32(230, 60, 150, 255),
        };
        private static readonly Color32 TrailInk = new Color32(20, 15, 0, 255);
        private static readonly Color32 TrailYellow = new Color32(255, 225, 0, 255);

        // Memoises Race.SmoothRoute per route.
        private static readonly ConditionalWeakTable<List<PointF>, List<PointF>> smoothed = new();
    }
}

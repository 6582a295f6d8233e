/*
 * Draws the race screen's overlays: the banner and comparison panel for a practice rerun of one
 * leg, the fading message box with its review button and smileys, and small "?" marks whose help
 * box is drawn separately. Several static rectangles (RerunButton, ReviewButton, GuideLink,
 * GoArrow, ReturnButton) are cleared or set on each draw, so none keeps a value from an earlier
 * frame. HelpMark only records the hovered text in helpTip and helpAt, and DrawHelpTip reads and
 * clears them, so every HelpMark call of a frame has to come before DrawHelpTip. Shapes go between
 * Gfx.Begin and Gfx.End, and labels are drawn after End so text lies on top.
 */
using System;
using UnityEngine;

namespace GameOrient
{
    sealed partial class Menus
    {
        /// <summary>The practice run: post back to post, nothing counted, the splits what they were.</summary>
        public static void DrawRerun(Material shapes, Race race, float centre)
        {
            // No rerun button is offered while the practice banner is up, so its rectangle stays
            // empty.
            RerunButton = Rect.zero;
            // race.Next is used as the leg index: leg i runs from control i, or the start when i
            // is 0, to control i + 1. Next = 0 gives "Start → 1", and Next = 3 gives "3 → 4".
            int i = race.Next;
            string from = i == 0 ? Lang.T("Start", "Start", "Start")
                : Lang.T($"Post {i}", $"Control {i}", $"Kontroll {i}");
            string to = Lang.T($"Post {i + 1}", $"Control {i + 1}", $"Kontroll {i + 1}");
            var head = Lang.T($"Øvingsløp: {from} → {to}",
                $"Practice run: {from} → {to}", $"Övningslopp: {from} → {to}");
            var live = Lang.T("Tiden og veivalget her teller ikke i konkurransen.\nLøpet venter ved posten der du var, med klokka slik den sto.",
                "The time and the route here do not count in the race.\nThe race waits at the control where you were, its clock as it stood.",
                "Tiden och vägvalet här räknas inte i tävlingen.\nLoppet väntar vid kontrollen där du var, med klockan som den stod.");
            // The wrapped height of the note at 17 px over 600 wide sizes the box: 54 for the
            // heading, then liveH, then 14 of bottom padding.
            float liveH = Gfx.Tall(live, 17, 600, false);
            // The 640-wide box is centred on centre, but its left edge is held at 12 or more;
            // centre 200 gives max(12, -120) = 12.
            var box = new Rect(Math.Max(12, centre - 320), 62, 640, 54 + liveH + 14);
            Gfx.Begin(shapes);
            Gfx.Fill(box, new Color32(40, 90, 170, 235));
            Gfx.End();
            Gfx.Label(new Rect(box.x + 20, box.y + 12, 600, 34), head, 24, Color.white, true, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(box.x + 20, box.y + 52, 600, liveH), live, 17, Color.white, false, TextAnchor.UpperLeft, true);

            // The return button sits 10 below the box at its left edge and is set on every call,
            // unlike the rerun button.
            ReturnButton = new Rect(box.x, box.yMax + 10, 320, 56);
            Button(shapes, ReturnButton, Lang.T("Returner til løpet (R)", "Return to the race (R)", "Återvänd till loppet (R)"), 22,
                new Color32(30, 130, 60, 255));
            // Until the practice run is finished, only the banner and the return button are shown.
            if (!race.RerunDone)
                return;

            // Three bars: the first time, now, and the fastest route.
            double mine = race.LegTime(i), back = race.RerunTime;
            // The first item of leg i's LegScores tuple is shown as the fastest route time.
            float fastest = (float)race.LegScores[i].Item1;
            var panel = new Rect(box.x, ReturnButton.yMax + 16, 640, 230);
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 240);
            float base0 = panel.y + 190;
            // Each legend sample is a 50-wide stroke on the baseline 190 below the panel top. The
            // first two are drawn twice, a wider dark stroke under a narrower bright one, which
            // gives them a dark edge; the third is a single stroke.
            Gfx.Line(null, new Vector2(panel.x + 28, base0), new Vector2(panel.x + 78, base0), 7, new Color32(40, 30, 0, 170));
            Gfx.Line(null, new Vector2(panel.x + 28, base0), new Vector2(panel.x + 78, base0), 4.5f, new Color32(255, 225, 0, 255));
            Gfx.Line(null, new Vector2(panel.x + 220, base0), new Vector2(panel.x + 270, base0), 7, new Color32(10, 20, 60, 170));
            Gfx.Line(null, new Vector2(panel.x + 220, base0), new Vector2(panel.x + 270, base0), 4.5f, new Color32(60, 150, 255, 255));
            Gfx.Line(null, new Vector2(panel.x + 420, base0), new Vector2(panel.x + 470, base0), 5, new Color32(20, 160, 50, 235));
            Gfx.End();
            var ink = new Color32(52, 64, 72, 255);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 16, panel.width - 56, 34), Lang.T($"Fram til post {i + 1}", $"At control {i + 1}", $"Framme vid kontroll {i + 1}"), 24, Gfx.Purple, true, TextAnchor.UpperLeft);
            // The rows sit at 62, 96 and 130 below the panel top, 34 apart, and their values are
            // right-aligned in a 160-wide column starting at x + 340.
            Gfx.Label(new Rect(panel.x + 28, panel.y + 62, 300, 30), Lang.T("Første gang (teller):", "The first time (counts):", "Första gången (räknas):"), 20, ink, false, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(panel.x + 340, panel.y + 62, 160, 30), Race.Fmt(mine), 20, ink, true, TextAnchor.MiddleRight);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 96, 300, 30), Lang.T("Nå (teller ikke):", "Now (does not count):", "Nu (räknas inte):"), 20, ink, false, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(panel.x + 340, panel.y + 96, 160, 30), Race.Fmt(back), 20, ink, true, TextAnchor.MiddleRight);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 130, 300, 30), Lang.T("Raskeste vei:", "The fastest route:", "Snabbaste vägen:"), 20, ink, false, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(panel.x + 340, panel.y + 130, 160, 30), Race.Fmt(fastest), 20, ink, true, TextAnchor.MiddleRight);
            // Each legend label starts 12 past the end of its stroke (78 + 12 = 90, 270 + 12 =
            // 282, 470 + 12 = 482) and is centred on the baseline by a 28-tall rectangle that
            // starts 14 above it.
            Gfx.Label(new Rect(panel.x + 90, base0 - 14, 130, 28), Lang.T("første gang", "the first time", "första gången"), 17, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(panel.x + 282, base0 - 14, 130, 28), Lang.T("nå", "now", "nu"), 17, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(panel.x + 482, base0 - 14, 150, 28), Lang.T("raskeste vei", "fastest route", "snabbaste vägen"), 17, Gfx.Ink, false, TextAnchor.MiddleLeft);
        }

        /// <summary>The message box, with its review button and smileys where there are any.</summary>
        public static void DrawMessage(Material shapes, Race race, float centre)
        {
            // All four rectangles are cleared before any early return, so when no message is drawn
            // none of them is left set. GuideLink and GoArrow are not set again in this method.
            ReviewButton = Rect.zero;
            RerunButton = Rect.zero;
            GuideLink = Rect.zero;
            GoArrow = Rect.zero;
            if (race.Message == null) return;
            float fade = Mathf.Clamp01(race.MessageFade);
            if (fade <= 0) return;
            // A calm message that has a note is drawn by DrawNote instead of the plain box.
            if (race.Note != null && race.MessageCalm)
            {
                DrawNote(shapes, race, race.Note, centre, fade);
                return;
            }
            // The box is the bold 18.7 px text size, plus 34 for a smiley column when there are
            // smileys, plus 18 on each side and 14 in height. Text 300 wide with smileys gives
            // size.x = 334, a width of 370 and x = centre - 185.
            var size = Gfx.Measure(race.Message, 18.7f, true);
            var smiley = race.MessageSmileys;
            if (smiley != null) size.x += 34;
            var box = new Rect(Math.Max(12, centre - size.x / 2 - 18), 62, size.x + 36, size.y + 14);
            bool calm = race.MessageCalm;
            Color back = calm ? (Color)new Color32(248, 246, 240, 255) : Gfx.Purple;
            Color text = calm ? (Color)new Color32(52, 64, 72, 255) : Color.white;
            // Background alpha is 240/255 when calm and 230/255 otherwise, scaled by fade; at fade
            // 0.5 a calm box gets about 0.47.
            back.a = (calm ? 240 : 230) / 255f * fade;
            text.a = fade;
            Gfx.Begin(shapes);
            Gfx.RoundRect(box, 10, back, 15);
            if (calm)
                Gfx.RoundOutline(box, 10, 1, new Color(150f / 255, 140f / 255, 120f / 255, 120f / 255 * fade));
            Gfx.End();
            // Several lines in the box are seated like the lines of a note, left one above another.
            var at = calm ? new Rect(box.x + 18, box.y, box.width - 36, box.height) : box;
            Gfx.Label(at, race.Message, 18.7f, text, true, calm ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);

            // The review button waits until the box has faded in.
            ReviewButton = race.CanReview && fade >= 1 ? ReviewButtonAt(box.center.x, box.yMax + 10) : Rect.zero;
            // A zero width means the button was not placed this frame.
            if (ReviewButton.width > 0)
                Button(shapes, ReviewButton, ReviewText, ReviewPx, new Color32(30, 130, 60, 255));

            if (smiley == null) return;

            // Each smiley goes right after the end of its line.
            string[] lines = race.Message.Split('\n');
            // One line's height is measured from "Ag", and the block of lines is taken as
            // vertically centred in the box: top = box.y + (box.height - lines × rowH) / 2.
            float rowH = Gfx.Measure("Ag", 18.7f, true).y;
            float top = box.y + (box.height - lines.Length * rowH) / 2;
            Gfx.Begin(shapes);
            // Each smiley entry is a (row, points) pair; a row past the last line of the message
            // is skipped.
            foreach (var (row, points) in smiley)
            {
                if (row >= lines.Length) continue;
                // x is 4 past the end of the line's text, and the disc's centre is moved right by
                // its radius, 0.42 × rowH, so its left edge sits at x.
                float x = at.x + Gfx.Measure(lines[row], 18.7f, true).x + 4;
                // This is the middle of the row; with rowH 24, row 1 gives top + 36.
                float y = top + row * rowH + rowH / 2;
                Gfx.Smiley(new Vector2(x + rowH * 0.42f, y), rowH * 0.42f, points, fade);
            }
            Gfx.End();
        }

        /// <summary>What the "?" by the race time explains: the running speed and how it is counted.</summary>
        static string RaceTimeHelp => Ranked.Now
            ? RaceTimeHelpText + " " + Lang.T("Dette er årsaken til at hastigheten er låst til " + Race.Times(150) + " i konkurranser på Steam.",
                "This is why the speed is locked at " + Race.Times(150) + " in races on Steam.",
                "Detta är anledningen till att hastigheten är låst till " + Race.Times(150) + " i tävlingar på Steam.")
            : RaceTimeHelpText;

        /// <summary>
        /// This is the base text of the race time help; RaceTimeHelp adds one more sentence, built
        /// with Race.Times(150), only while Ranked.Now is true.
        /// </summary>
        static string RaceTimeHelpText => Lang.T("I spillet kan du variere løpshastigheten med Ctrl + ↑ (raskere) og Ctrl + ↓ (saktere). Dette vil ikke påvirke resultatet ditt, fordi et orienteringsløp er noe helt annet enn et bilrace.\n\nDersom du skulle bevege deg i samme hastighet som i et reelt orienteringsløp, ville du sannsynligvis synes at det gikk for sakte.\n\nDerfor regner vi om hastigheten til konkurransetid. Det er derfor klokka av og til går veldig fort! Din løpshastighet er i utgangspunktet 5 minutter per km på flat traktorvei, noe som tilsvarer ca. 50 minutter på 10 000 meter. Det er en god tid for en godt trent mosjonist.\n\nI spillet vil du sannsynligvis ønske å bevege deg rundt 2 ganger så fort (2×). Mens du løper, går klokka derfor 2 ganger så fort. Når du har kart og kompass oppe, får du et tillegg på 20 til 30 prosent. Går du sakte, for eksempel i en bratt motbakke, blir tillegget mindre. I praksis senkes nemlig hastigheten når du leser kart og kompass samtidig som du løper. Unntak når du står stille: Da teller klokka normal tid, for du tenker ikke fortere selv om du løper fortere.\n\nI orienteringsmiljøet er 10 min/km et kjent begrep. De fleste er fornøyd om de greier denne gjennomsnittshastigheten for hele løpet. Eliten ligger gjerne på 6 min/km.\n\nHint: Du vil sannsynligvis få bedre konkurransetid dersom du løper sakte. Du har da mer tid til å tenke deg om.",
            "In the game you can vary your running speed with Ctrl + ↑ (faster) and Ctrl + ↓ (slower). This does not affect your result, because an orienteering race is something quite different from a car race.\n\nIf you moved at the same speed as in a real orienteering race, you would probably find it too slow.\n\nSo we convert the speed to race time. That is why the clock sometimes runs very fast! Your running speed is at first 5 minutes per km on a flat vehicle track, about 50 minutes for 10,000 metres. That is a good time for a well-trained recreational runner.\n\nIn the game you will probably want to move about 2 times as fast (2×). While you run, the clock therefore runs 2 times as fast. With the map and compass up you get 20 to 30 per cent added. If you go slowly, up a steep hill say, less is added. In practice you slow down when you read the map and compass while running. Except when you stand still: then the clock counts normal time, for you don't think faster even if you run faster.\n\nIn orienteering, 10 min/km is a well-known measure. Most are happy if they manage that average over the whole race. The elite are often at 6 min/km.\n\nHint: You will probably get a better race time if you run slowly. You then have more time to think.",
            "I spelet kan du variera löphastigheten med Ctrl + ↑ (snabbare) och Ctrl + ↓ (långsammare). Det påverkar inte ditt resultat, eftersom ett orienteringslopp är något helt annat än ett bilrace.\n\nOm du skulle röra dig i samma hastighet som i ett riktigt orienteringslopp skulle du förmodligen tycka att det gick för långsamt.\n\nDärför räknar vi om hastigheten till tävlingstid. Det är därför klockan ibland går väldigt fort! Din löphastighet är från början 5 minuter per km på flack traktorväg, ungefär 50 minuter på 10 000 meter. Det är en bra tid för en vältränad motionär.\n\nI spelet vill du förmodligen röra dig ungefär 2 gånger så fort (2×). Medan du springer går klockan därför 2 gånger så fort. När du har karta och kompass uppe får du ett tillägg på 20 till 30 procent. Går du långsamt, till exempel i en brant uppförsbacke, blir tillägget mindre. I praktiken sjunker nämligen hastigheten när du läser karta och kompass samtidigt som du springer. Undantag när du står still: då räknar klockan normal tid, för du tänker inte fortare även om du springer fortare.\n\nInom orientering är 10 min/km ett känt begrepp. De flesta är nöjda om de klarar den genomsnittshastigheten för hela loppet. Eliten ligger ofta på 6 min/km.\n\nTips: Du får förmodligen bättre tävlingstid om du springer långsamt. Du har då mer tid att tänka efter.");

        /// <summary>Headers that carry a "?" beside them.</summary>
        static bool HasHelp(string header) => header == Lang.T("Konkurransetid", "Race time", "Tävlingstid") || header == Lang.T("Km-tid", "Pace", "Km-tid");

        /// <summary>How wide each of the summary's columns has to be, counting what they say.</summary>
        static float[] SumWidths(string[][] sum, float px, int scores, float smileyW, float helpW)
        {
            // The header row sets the column count, so sum needs at least one row, or sum[0]
            // throws.
            int cols = sum[0].Length;
            var w = new float[cols];
            for (int c = 0; c < cols; c++)
            {
                float need = 0;
                for (int r = 0; r < sum.Length; r++)
                {
                    if (c >= sum[r].Length) continue; // a row shorter than the header
                    // The header row and the first column are measured bold, and the top-left cell
                    // 2 px larger, to match how they are drawn.
                    bool bold = r == 0 || c == 0;
                    float width = Gfx.Measure(sum[r][c], r == 0 && c == 0 ? px + 2 : px, bold).x;
                    // Columns from index scores on get room for smileys: half of smileyW minus 11
                    // in the header, and smileyW + 4 in the other rows. With smileyW = 30 that is
                    // +4 and +34.
                    if (c >= scores) width += r == 0 ? smileyW / 2 - 11 : smileyW + 4;
                    need = Math.Max(need, width);
                }
                if (c > 0 && HasHelp(sum[0][c])) need += helpW; // A time carries a "?" next to it
                // The first column gets 20 of padding and the others 30. A widest cell of 80 plus
                // a help mark of 16 gives 96 + 30 = 126.
                w[c] = need + (c == 0 ? 20 : 30);
            }
            return w;
        }

        /// <summary>What the "?" by the pace explains.</summary>
        static string PaceHelp => Lang.T(
            "Kilometertid er basert på rett luftlinje mellom postene. 10 min/km er regnet som en god kilometertid i relativt flatt terreng. Dersom det er mye oppoverbakke eller kratt/myr, vil det selvsagt gå litt senere.",
            "The pace is based on the straight line between the controls. 10 min/km is reckoned a good pace in fairly flat terrain. With a lot of uphill or thicket/marsh it will of course be a little slower.",
            "Kilometertiden bygger på fågelvägen mellan kontrollerna. 10 min/km räknas som en bra kilometertid i relativt flack terräng. Om det är mycket uppförsbacke eller snår/myr går det förstås lite långsammare.");

        /// <summary>The small circled "?"; hovering it opens a box with its text.</summary>
        /// <param name="text">What the box says instead of the race time help.</param>
        static void HelpMark(Material shapes, Vector2 at, float fade = 1, string text = null)
        {
            // The circle is 16 by 16 around at, and the hover area grows it by 4 on each side to
            // 24 by 24.
            var circle = new Rect(at.x - 8, at.y - 8, 16, 16);
            // With no pointer position, the mark is never hovered.
            var pointer = ControlSymbols.MousePoint();
            bool hover = pointer.HasValue &&
                new Rect(circle.x - 4, circle.y - 4, circle.width + 8, circle.height + 8).Contains(pointer.Value);
            var paint = hover ? new Color(0f, 110f / 255, 185f / 255, fade)
                : new Color(185f / 255, 180f / 255, 170f / 255, fade);
            Gfx.Begin(shapes);
            Gfx.SoftDisc(at, 8, paint);
            Gfx.End();
            // The "?" is nudged by about a screen pixel to sit in the middle of the circle.
            float unitPx = 1f / Mathf.Max(0.5f, MapView.Ui);
            Gfx.Label(new Rect(circle.x + unitPx, circle.y - 1.4f * unitPx, circle.width, circle.height),
                "?", 11.5f, new Color(1, 1, 1, fade), true, TextAnchor.MiddleCenter);
            // A tip is recorded only once the mark is fully faded in. If several marks are hovered
            // in one frame, the last call's text wins.
            if (hover && fade >= 1)
            {
                // A null text falls back to the race time help.
                helpTip = text ?? RaceTimeHelp;
                helpAt = circle;
            }
        }

        /// <summary>The (i)'s box for this frame. Measures itself, so it is placed in the end, after the rest.</summary>
        public static void DrawHelpTip(Material shapes)
        {
            if (helpTip == null) return;
            string text = helpTip;
            // Clearing on read means a tip shows only in frames where HelpMark records it again.
            helpTip = null;
            // The height is the text wrapped at 680, plus 20 of padding at the top and 20 at the
            // bottom.
            float h = Gfx.Tall(text, 15.5f, 680, false) + 40;
            // The 720-wide box is centred on the mark and held at least 12 from either edge of
            // MapView.Width; a mark centred at 100 gives -260, which becomes 12.
            float x = Mathf.Clamp(helpAt.center.x - 360, 12, MapView.Width - 720 - 12);
            // The box goes 10 below the mark if its bottom stays within 1068, otherwise 10 above
            // it, but no higher than 12. With yMax 900 and h 200, 1110 is over 1068, so y =
            // max(12, helpAt.y - 210).
            float y = helpAt.yMax + 10 + h <= 1068 ? helpAt.yMax + 10 : Mathf.Max(12, helpAt.y - 10 - h);
            var box = new Rect(x, y, 720, h);
            Gfx.Begin(shapes);
            Gfx.RoundRect(box, 10, new Color32(18, 44, 82, 245), 15);
            Gfx.RoundOutline(box, 10, 2, Color.white);
            Gfx.End();
            Gfx.Label(new Rect(box.x + 20, box.y + 20, 680, h - 40), text, 15.5f, Color.white, false, TextAnchor.UpperLeft, true);
        }

        static string ReviewText => Lang.T("Stress ned, og trykk S for å se siste strekk i ro og mak. Klokka står så lenge.",
            "Calm down, and press S to see the last leg at your leisure. The clock stands meanwhile.",
            "Varva ner, och tryck S för att se sista sträckan i lugn och ro. Klockan står så länge.");

        /// <summary>The review button, centred on the given x, as wide as its text.</summary>
        static Rect ReviewButtonAt(float centreX, float y)
        {
            // The button is the bold text width at ReviewPx plus 40, and 50 tall, centred on
            // centreX.
            float w = Gfx.Measure(ReviewText, ReviewPx, true).x + 40;
            return new Rect(centreX - w / 2, y, w, 50);
        }

        /// <summary>The row the note's place line is shown on, or -1 where the note has no place.</summary>
        static int PlaceRowShown(Race.LegNote note)
        {
            // A note without a place feature, or with a negative place row, has no place line.
            if (note.PlaceFeature is null || note.PlaceRow < 0) return -1;
            int row = note.PlaceRow;
            // In the realistic view, a distance row that comes before the place row is counted as
            // skipped, so the place line moves up one: PlaceRow 3 with DistanceRow 1 gives 2.
            int skipped = MapView.Realistic && note.DistanceRow >= 0 && note.DistanceRow < note.PlaceRow ? 1 : 0;
            return row - skipped;
        }
    }
}

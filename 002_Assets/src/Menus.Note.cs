/*
 * Draws the note panel shown between legs, and the green go arrow and its button below it.
 * DrawNote first adds up the panel's height from the same blocks it later lays out, so the height
 * pass and the drawing passes must move down by the same amounts. Shapes are drawn between
 * Gfx.Begin and Gfx.End before the text labels, so the text lands on top. Click boxes such as
 * TrailOffButton, GuideLink and ReviewButton are reset each call and set again only once fade
 * reaches 1. GuideHidden keeps its choice in PlayerPrefs, so hiding the guidance lasts from one
 * run to the next.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>The leg note panel: the results table or the title, the controls found,
        /// the offer to hide the trail, the guidance, and the go arrow under it all.</summary>
        static void DrawNote(Material shapes, Race race, Race.LegNote note, float centre, float fade)
        {
            // Table rows from the note; when this is null the panel shows the note's title in the
            // table's place instead.
            string[][] summary = note.Summary;
            // A panel counts as secret only with no table, no found controls and the start title
            // in the current language; it then drops the title area and the gap below the rows.
            bool secret = summary == null && note.Found.Count == 0
                && note.Title == Lang.T("Klar til start", "Ready to start", "Redo att starta");
            string showGuide = Lang.T("Vis veiledning", "Show guidance", "Visa vägledning");
            // Column widths of the table; with no table this is empty, so ColumnX sums nothing.
            float[] sumW = summary == null ? new float[0] : Menus.SumWidths(summary, 18f, 5, 34f, 26f);
            // A table column's left edge: the widths of the columns before it.
            float ColumnX(int column) => sumW.Take(column).Sum();
            // The leg rows shown: in realistic mode the distance row is left out, as PlaceRowShown counts it.
            bool keepStep((string, string) step, int index) => !(MapView.Realistic && index == note.DistanceRow);
            // The 52 is 26 of padding on each side, matching x = panel.x + 26. A secret panel with
            // hidden guidance shrinks to fit the show-guidance link. Otherwise the width is 620,
            // which gives an inner width of 568.
            float width = summary != null ? sumW.Sum() + 52f
                : secret && Menus.GuideHidden ? Gfx.Measure(showGuide, Menus.SymTextPx, true).x + 52f : 620f;
            float inner = width - 52f;
            // Each table row is 34 high plus 14 below, so 3 rows give 116; the title takes 42; a
            // secret panel takes none.
            float sumH = summary != null ? summary.Length * 34f + 14f
                : secret ? 0f : 42f;
            var leg = note.Leg.Where((step, index) => keepStep(step, index)).ToList();
            bool more = false; if (!more) leg.Clear();
            // 26 is the top padding, matching y = panel.y + 26 in the drawing pass.
            float h = 26f + sumH;
            // Two found controls add 2 × 34 + 14 = 82.
            if (note.Found.Count > 0) h += note.Found.Count * 34f + 14f;
            // The offer to hide the trail is shown only while the trail is actually on.
            bool offerOff = note.TrailOffer
                && race.TrailShown;
            string hiddenNote = Lang.T(
                "I ekte orientering er GPS ikke lov, så du ser aldri hvor du er. Vil du prøve uten det gule sporet?",
                "In real orienteering GPS is not allowed, so you never see where you are. Do you want to try without the yellow trail?",
                "I riktig orientering är GPS inte tillåtet, så du ser aldrig var du är. Vill du prova utan det gula spåret?");
            // The text wraps beside the 210-wide button with 36 of padding. The box is at least
            // 44, the button's height, plus 24 of inner padding and a 12 gap; a 40-high text gives
            // 44 + 36 = 80.
            float ownH = offerOff
                ? Mathf.Max(
                    Gfx.Tall(
                        hiddenNote,
                        17f,
                        inner - 210f - 36f,
                        false,
                        false),
                    44f)
                    + 24f + 12f : 0f;
            h += ownH;
            if (more && note.Heading != null) h += 48.8f + leg.Count * 34f + 16f;
            else h += secret ? 0 : 16;
            if (note.Clock != null && !Menus.GuideHidden) h += Gfx.Tall(note.Clock, 17f, inner, false, false) + Menus.StepAir;
            // In realistic mode the realistic steps replace the normal ones where they exist, and
            // the advice is left out.
            string[] table = MapView.Realistic && note.RealisticSteps != null ? note.RealisticSteps : note.Steps;
            string advice = MapView.Realistic ? null : note.Advice;
            bool guide = !Menus.GuideHidden;
            if (guide)
            {
                // Each step's wrapped height plus StepAir, the same amount the drawing loop adds
                // per step.
                foreach (string step in table) h += Gfx.Tall(step, 17f, inner, false, false) + Menus.StepAir;
                // The 16 here matches the drawing pass: 10 before the advice and 6 after it.
                if (advice != null) h += Gfx.Tall(advice, 17f, inner, false, false) + 16f;
            }
            h += 28f;
            // 20 of bottom padding under the link row.
            h += 20f;
            // The left edge is kept at least 12 from the screen edge; the top sits at a fixed 62.
            Rect panel = new Rect(Mathf.Max(12f, centre - width / 2f), 62f, width, h);
            Color ink = new Color32(52, 64, 72, 255), rule = new Color32(150, 140, 120, 255),
                purple = Gfx.Purple;
            // All colours fade together; the rule colour is then lightened further to 45%.
            ink.a = rule.a = purple.a = fade;
            rule.a *= 0.45f;
            float x = panel.x + 26f, y = panel.y + 26f;
            Gfx.Begin(shapes);
            Gfx.RoundRect(panel, 10f, new Color(0.972549f, 0.9647059f, 0.9411765f, 0.9411765f * fade));
            Gfx.RoundOutline(panel, 10f, 1f, new Color(0.5882353f, 0.54901963f, 0.47058824f, 0.47058824f * fade));
            // The table's rules: under the header row and under the last row.
            if (summary != null)
            {
                // One rule at y + 34 under the header, one at y + rows × 34 under the last row.
                Gfx.Fill(new Rect(x, y + 34f, inner, 1.5f), rule);
                Gfx.Fill(new Rect(x, y + summary.Length * 34f, inner, 1.5f), rule);
                // A smiley for each score; rows without scores are skipped.
                if (note.SummaryScores != null)
                    for (int ri = 0; ri < note.SummaryScores.Length; ri++)
                    {
                        // Score row ri matches table row ri, and score ci goes to table column 5 +
                        // ci. The smiley is centred 17 in from that column's right edge at the
                        // row's middle, so for ri = 1 it sits at y + 51.
                        var srow = note.SummaryScores[ri];
                        if (srow == null)
                            continue;
                        for (int ci = 0; ci < srow.Length; ci++)
                            Gfx.Smiley(
                                new Vector2(
                                    x + ColumnX(5 + ci) + sumW[5 + ci] - 17f,
                                    y + 34f * (ri + 0.5f)),
                                11f, srow[ci], fade);
                    }
            }

            // gy tracks height in the shape pass and y in the label pass; both must advance by the
            // same steps.
            float gy = y + sumH;
            // A smiley after each found control's status, where it has a score.
            if (note.Found.Count > 0)
            {
                for (int k = 0; k < note.Found.Count; k++)
                {
                    var fd = note.Found[k];
                    string fstatus = fd.Item2;
                    int? fscore = fd.Item3;
                    if (fscore != null)
                    {
                        int fs = fscore ?? default;
                        Gfx.Smiley(new Vector2(x + 250f + Gfx.Measure(fstatus, 18f, true).x
                            + 20f, gy + 34f * (k + 0.5f)), 11f, fs, fade);
                    }
                }
                gy += note.Found.Count * 34f + 14f;
                // The rule sits in the middle of the 14 gap.
                Gfx.Fill(new Rect(x, gy - 7f, inner, 1.5f), rule);
            }
            Rect own = new Rect();
            if (offerOff)
            {
                // Half of the 12 gap goes above the box, and the box's height leaves out the full
                // 12; a 6-wide yellow bar marks its left side.
                own = new Rect(x, gy + 12f * 0.5f, inner, ownH - 12f);
                Gfx.Fill(own, new Color(1f, 0.972549f, 0.8039216f, fade));
                Gfx.Fill(new Rect(own.x, own.y, 6f, own.height), new Color(1f, 0xE1 / 255f, 0f, fade));
                gy += ownH;
            }
            if (more && note.Heading != null)
            {
                gy += 48.8f;
                // The loop uses <= so there is one more rule than rows, closing the last row.
                for (int k = 0; k <= leg.Count; k++)
                    Gfx.Fill(new Rect(x, gy + k * 34f, inner, 1f), rule);
            }

            // The control description symbol for the row that names the place.
            int place = more ? PlaceRowShown(note) : -1;
            // Each symbol cell is 28 square, so the five cells drawn from x + 250 span 140.
            const float sc = 16f + 12f;
            ControlSymbols.Row symbol = default(ControlSymbols.Row);
            if (place >= 0)
            {
                symbol = ControlSymbols.Of(note.PlaceFeature);
                var symColor = new Color(0.08f, 0.08f, 0.08f, fade);

                // The cells start in the text column at x + 250, 3 below the top of the place row.
                ControlSymbols.DrawCells(new Vector2(x + 250f, gy + place * 34f + 3f),
                    sc, symbol, symColor);
            }
            Gfx.End();
            if (summary != null)
            {
                for (int ri = 0; ri < summary.Length; ri++)
                    for (int ci = 0; ci < summary[ri].Length; ci++)
                    {
                        // The first five columns reserve nothing. The score columns keep 6 in the
                        // header and 38 in other rows, which leaves room for the smiley of radius
                        // 11 at 17 from the edge.
                        float room = ci < 5 ? 0 : ri == 0 ? 6f : 38f;
                        var cell = new Rect(x + ColumnX(ci), y + ri * 34f, sumW[ci] - room, 34f);
                        // Help marks appear only on header cells in columns 1 to 4, and are picked
                        // by matching the translated header text.
                        string hlp = ri == 0 && ci > 0 && ci < 5
                            ? summary[ri][ci] == Lang.T("Konkurransetid", "Race time", "Tävlingstid") ? Menus.RaceTimeHelp
                            : summary[ri][ci] == Lang.T("Km-tid", "Pace", "Km-tid") ? Menus.PaceHelp : null : null;
                        // A column whose header has help narrows its labels by 26 to clear the
                        // mark drawn at xMax − 10. The header row and first column are bold, and
                        // the top-left cell is purple.
                        Gfx.Label(HasHelp(summary[0][ci]) ? new Rect(cell.x, cell.y, cell.width - 26f, cell.height) : cell,
                            summary[ri][ci], ri == 0 && ci == 0 ? Menus.SymNamePx : 18f, ri == 0 && ci == 0 ? purple : ink,
                            ri == 0 || ci == 0, ci == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, false);
                        if (hlp != null) HelpMark(shapes, new Vector2(cell.xMax - 10f, cell.center.y),
                            fade, hlp);
                    }
            }
            else if (!secret)
                Gfx.Label(new Rect(x, y, inner, 39.2f), note.Title, 28f, purple, true, TextAnchor.MiddleLeft);
            y += sumH;
            foreach (var found in note.Found)
            {
                string name = found.Item1, status = found.Item2;
                Gfx.Label(new Rect(x, y, 250f, 34f), name, 18f, ink, false, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(x + 250f, y, inner - 250f, 34f), status, 18f, ink, true, TextAnchor.MiddleLeft);
                y += 34f;
            }
            if (note.Found.Count > 0) y += 14f;
            // Cleared first so a box from an earlier frame cannot be clicked when the offer is not
            // drawn.
            Menus.TrailOffButton = Rect.zero;
            if (offerOff)
            {
                Gfx.Label(
                    new Rect(own.x + 6f + 12f, own.y + 12f,
                        inner - 210f - 36f - 6f, own.height - 24f),
                    hiddenNote, 17f, ink, false, TextAnchor.MiddleLeft, true);
                // The button is right-aligned 12 in from the box's edge and vertically centred,
                // 210 by 44.
                var at = new Rect(own.xMax - 12f - 210f,
                    own.center.y - 22f, 210f, 44f);
                if (fade >= 1f) Menus.TrailOffButton = at;
                Menus.Button(shapes, at, Lang.T("Skru av sporet (T)", "Hide the trail (T)", "Stäng av spåret (T)"), 17f,
                    new Color32(30, 130, 60, 255));
                y += ownH;
            }

            if (more && note.Heading != null)
            {
                y += Menus.StepAir;
                Gfx.Label(new Rect(x, y, inner, 34.5f), note.Heading, 23f, ink, true, TextAnchor.MiddleLeft);
                y += 36.8f;
            }
            for (int i = 0; i < leg.Count; i++)
            {
                string stepLabel = leg[i].Item1, text = leg[i].Item2;
                Gfx.Label(new Rect(x + 4f, y, 250f, 34f), stepLabel, 18f, ink, true, TextAnchor.MiddleLeft);
                if (i == place)
                {
                    // The feature letter goes in the fourth cell, 3 × sc across.
                    if (!symbol.Junction && symbol.F != "")
                        Gfx.Label(
                            new Rect(x + 250f + 3f * sc, y + 3f, sc, sc), symbol.F,
                            sc * 0.5f, ink, false, TextAnchor.MiddleCenter);
                    // Pointing at a symbol cell shows what that cell means.
                    float tx = 250f + 5f * sc + Menus.StepAir;
                    var cells = new Rect(x + 250f, y + 3f, 5f * sc, sc);
                    Vector2? clicked = ControlSymbols.MousePoint();
                    if (clicked is Vector2 at && cells.Contains(at))
                    {
                        // The cell comes from the pointer's offset divided by 28; for example, 70
                        // in gives cell 2. It is clamped to 0–4, and Explain takes it shifted by
                        // 2.
                        int cell = Mathf.Clamp((int)((at.x - cells.x) / sc), 0, 4);
                        if (!ControlSymbols.Empty(symbol, cell + 2))
                            text = ControlSymbols.Explain(symbol, cell + 2, 0, 0);
                    }
                    float textPx = 18f;
                    // The font shrinks by 0.5 at a time until the text fits beside the cells, but
                    // not below 11.
                    while (textPx > 11f
                        && Gfx.Measure(text, textPx, false).x > inner - tx) textPx -= 0.5f;
                    Gfx.Label(new Rect(x + tx, y, inner - tx, 34f), text,
                        textPx, ink, false, TextAnchor.MiddleLeft);
                }
                else Gfx.Label(new Rect(x + 250f, y, inner - 250f, 34f), text,
                    18f, ink, false, TextAnchor.MiddleLeft);
                y += 34f;
            }
            y += secret ? 0 : 16;
            // Reset here and set again only by GuideLinkAt once fade reaches 1.
            Menus.GuideLink = Rect.zero;
            if (!guide)
            {
                Menus.GuideLinkAt(shapes, x, y, showGuide, fade);
                y += 28f;
            }
            if (note.Clock != null & guide)
            {
                float ch = Gfx.Tall(note.Clock, 17f, inner, false, false);
                Gfx.Label(new Rect(x, y, inner, ch), note.Clock, 17f, ink, false, TextAnchor.UpperLeft, true);
                y += ch + Menus.StepAir;
            }
            if (guide)
                foreach (string step in table)
                {
                    float sh = Gfx.Tall(step, 17f, inner, false, false);
                    Gfx.Label(new Rect(x, y, inner, sh), step, 17f, ink, false, TextAnchor.UpperLeft, true);
                    y += sh + Menus.StepAir;
                }
            if (advice != null && guide)
            {
                y += 10f;
                float ch = Gfx.Tall(advice, 17f, inner, false, false);
                Gfx.Label(new Rect(x, y, inner, ch), advice, 17f, ink, false, TextAnchor.UpperLeft, true);
                y += ch + 6f;
            }
            // The hide link sits at panel bottom − 48, in the 28 row reserved above the 20 of
            // bottom padding.
            if (guide) Menus.GuideLinkAt(shapes, x, panel.yMax - 26f + 6f - 28f,
                Lang.T("Skjul veiledning", "Hide guidance", "Dölj vägledning"), fade);
            // Clickable and drawn only when the race allows review and the panel has fully faded
            // in.
            Menus.ReviewButton = race.CanReview && fade >= 1f
                ? Menus.ReviewButtonAt(panel.center.x, panel.yMax + 10f) : Rect.zero;
            if (Menus.ReviewButton.width > 0)
                Menus.Button(shapes, Menus.ReviewButton, Menus.ReviewText, Menus.ReviewPx,
                    new Color32(30, 130, 60, 255));
            Menus.RerunButton = Rect.zero;
            // The arrow goes below the review button (10 gap + 50 + 24) when there is one, and
            // otherwise 28 below the panel.
            float hereY = race.CanReview ? panel.yMax + 10f
                + 50f + 24f : panel.yMax + 28f;
            // While exploring the arrow waits for AwaitGo, and it is never drawn while the map
            // turns.
            if (race.Explore && !race.AwaitGo) return;
            if (MapView.LegTurning) return;
            // The label is chosen in order: back to the map choice, back to the demo menu, walk
            // on, start, then next control.
            var word = race.Explore && race.AllPlacesFound && race.Tur
                ? Lang.T("Tilbake til kartvalget (G)", "Back to the choice of map (G)", "Tillbaka till kartvalet (G)")
                : race.Explore && race.AllPlacesFound
                ? Lang.T("Tilbake til demomenyen (G)", "Back to the demo menu (G)", "Tillbaka till demomenyn (G)")
                : race.Explore ? Lang.T("Gå videre (G)", "Walk on (G)", "Gå vidare (G)")
                : note.AtStart ? Lang.T("Klikk her for å starte (G)", "Click here to start (G)", "Klicka här för att starta (G)")
                : Lang.T("Fortsett til neste post (G)", "Go on to the next control (G)", "Fortsätt till nästa kontroll (G)");
            float arrowBottom = Menus.StartArrow(shapes, panel.center.x, hereY, word, fade);
            // The trail note goes under the arrow only at the start of a Vandring race that is not
            // in explore mode.
            if (race.Vandring && note.AtStart && !race.Explore)
            {
                string trailNote = Lang.T(
                    "Bevegelsene dine blir markert med en gul sti på kartet. Dette tillates for at du skal bli kjent med spillet. I et reelt løp får du ikke se hvor du er. Det er det som er hele poenget med konkurransen :)",
                    "Your movements are marked with a yellow trail on the map. This is allowed so you can get to know the game. In a real race you don't get to see where you are. That is the whole point of the competition :)",
                    "Dina rörelser markeras med ett gult spår på kartan. Det tillåts för att du ska lära känna spelet. I ett riktigt lopp får du inte se var du är. Det är det som är hela poängen med tävlingen :)");
                // Same width as the panel, with 18 of padding on every side.
                float tw = width, to = 18f;
                float th = Gfx.Tall(trailNote, 17f, tw - 2 * to, false, false);
                var tb = new Rect(panel.center.x - tw / 2f, arrowBottom + 16f, tw, th + 2 * to);
                Gfx.Begin(shapes);
                Gfx.RoundRect(tb, 10f, new Color(0.972549f, 0.9647059f, 0.9411765f, 0.9411765f * fade));
                Gfx.RoundOutline(tb, 10f, 1f, new Color(0.5882353f, 0.54901963f, 0.47058824f, 0.47058824f * fade));
                Gfx.Fill(new Rect(tb.x, tb.y, 6f, tb.height), new Color(1f, 0xE1 / 255f, 0f, fade));
                Gfx.End();
                Gfx.Label(new Rect(tb.x + to, tb.y + to, tw - 2 * to, th), trailNote, 17f, ink, false,
                    TextAnchor.UpperLeft, true);
            }
        }

        /// <summary>The green arrow with its labelled button below it. Returns the
        /// button's bottom edge.</summary>
        static float StartArrow(Material shapes, float cx, float top, string word, float fade)
        {
            // The arrow is 60 high, and the button sits 10 below its base.
            float droneH = 60f;
            Vector2 size = Gfx.Measure(word, 26f, true);
            var at = new Rect(cx - size.x / 2f - 16f, top + droneH + 10f,
                size.x + 32f, size.y + 10f);
            // The hit box spans the arrow's widened outline (37 + 8 either side), from 8 above the
            // tip down to the button's bottom, and is set only when fully faded in.
            if (fade >= 1f) Menus.GoArrow = Rect.MinMaxRect(Math.Min(at.x, cx - 37f - 8f), top - 8f,
                Math.Max(at.xMax, cx + 37f + 8f), at.yMax);
            Color outline = new Color32(15, 60, 25, 255);
            Color faceLit = new Color32(95, 215, 115, 255);
            Color faceDim = new Color32(18, 130, 45, 255);
            outline.a *= 0.85f * fade;
            faceLit.a *= fade;
            faceDim.a *= fade;
            var apex = new Vector2(cx, top);
            var left = new Vector2(cx - 37f, top + droneH);
            var right = new Vector2(cx + 37f, top + droneH);
            Gfx.Begin(shapes);
            Color soft = new Color(0f, 0f, 0f, 0.25f * fade);
            var lift = new Vector2(0f, 4f);
            // The shadow is shifted 4 down; the outline triangle is the face grown by 7; the face
            // shades from lit at the tip to dim at the base.
            Gfx.Tri(apex + lift + new Vector2(0f, -7f), left + lift + new Vector2(-7f, 3.5f), right + lift + new Vector2(7f, 3.5f), soft);
            Gfx.Tri(apex + new Vector2(0f, -7.7000003f), left + new Vector2(-7f, 3.5f), right + new Vector2(7f, 3.5f), outline);
            Gfx.Tri(apex, left, right, faceLit, faceDim, faceDim);
            // A soft highlight near the tip and a faint one along the base.
            float fb = top + 33.6f, half = 14.719999f;
            // The tip highlight runs from 9.6 to 33.6 below the top and fades out toward its base.
            Gfx.Tri(new Vector2(cx, top + 9.6f), new Vector2(cx - half, fb), new Vector2(cx + half, fb),
                new Color(1f, 1f, 1f, 0.65f * fade), new Color(1f, 1f, 1f, 0.06f * fade),
                new Color(1f, 1f, 1f, 0.06f * fade));
            float goalY = top + droneH - 4f, reach = 31.533333f;
            // This faint band points upward from 4 above the arrow's base.
            Gfx.Tri(new Vector2(cx - reach, goalY), new Vector2(cx + reach, goalY), new Vector2(cx, goalY - 10f),
                new Color(1f, 1f, 1f, 0.22f * fade), new Color(1f, 1f, 1f, 0.22f * fade),
                new Color(1f, 1f, 1f, 0f));
            // The outline is a round rect 1.5 larger on each side at half alpha, under the white
            // face.
            RoundFill(new Rect(at.x - 1.5f, at.y - 1.5f, at.width + 3f, at.height + 3f),
                11.5f, new Color(outline.r, outline.g, outline.b, 0.5f * fade));
            RoundFill(at, 10f, new Color(1f, 1f, 1f, 0.96f * fade));
            Gfx.End();
            Color wordColor = new Color32(30, 150, 55, 255);
            wordColor.a = fade;
            Gfx.Label(at, word, 26f, wordColor, true, TextAnchor.MiddleCenter);
            // DrawNote places the trail note 16 below this edge.
            return at.yMax;
        }

        static void RoundFill(Rect r, float rad, Color col) { Gfx.RoundRect(r, rad, col); }

        /// <summary>Whether the player has hidden the guidance text; kept between runs.</summary>
        public static bool GuideHidden
        {
            // Stored as 1 or 0; with no stored value the default 0 means the guidance is shown.
            get { return PlayerPrefs.GetInt("GameOrient.SkjulVeiledning", 0) == 1; }
            set
            {
                PlayerPrefs.SetInt("GameOrient.SkjulVeiledning", value ? 1 : 0);
                // Saved at once so the choice survives even if the game does not close normally.
                PlayerPrefs.Save();
            }
        }

        /// <summary>The underlined link that shows or hides the guidance; its box is kept
        /// for clicks once the panel has fully faded in.</summary>
        static void GuideLinkAt(Material shapes, float x, float y, string text, float fade)
        {
            Vector2 size = Gfx.Measure(text, Menus.SymTextPx, true);
            // The link is centred vertically in a 28 row; its underline is drawn along the bottom
            // edge of the text box.
            var link = new Rect(x, y + (28f - size.y) / 2f, size.x, size.y);
            Color linkColor = Gfx.Purple;
            linkColor.a = fade;
            Gfx.Label(link, text, Menus.SymTextPx, linkColor, true, TextAnchor.MiddleLeft);
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(link.x, link.yMax - 1f, link.width, 1.5f), linkColor);
            Gfx.End();
            // Kept for clicks only once fully faded in; DrawNote clears it beforehand.
            if (fade >= 1f) Menus.GuideLink = link;
        }
    }
}

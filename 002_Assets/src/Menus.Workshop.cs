/*
 * Draws and drives two menu pages and times the map maker's progress bar. The race course panel
 * paints a layout from LayoutCourse in passes: shapes first, then the labels over them, then the
 * preview, the buttons and the runners list on top. The map workshop lists the own map slots.
 * WorkshopKeys moves workRow and sets workNote from keys and clicks, and DrawWorkshop reads both
 * to paint rows, notes and buttons. The making steps' expected durations are cached in stepTimes
 * as shares adding to about one. StepTimes reads them from PlayerPrefs, and LearnStepTimes blends
 * in the last run's timings and saves them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>
        /// Paints a rounded button, lighter purple while the mouse is over it, and shrinks the text
        /// to fit within 10 of each side. For example, a 220 wide button with text 250 wide at size
        /// 20 gets size max(13, 20 * 200 / 250) = 16; the size never drops below 13, even if the
        /// text still overflows.
        /// </summary>
        private static void MenuButton(Material shapes, Rect r, string text, float size = 20)
        {
            bool over = r.Contains(MouseNow());
            Gfx.Begin(shapes);
            Gfx.RoundRect(r, 7, over ? (Color)new Color32(150, 60, 160, 255) : Gfx.Purple, 15);
            Gfx.End();

            // Measured bold at the asked size, the same way the label below draws it.
            float w = Gfx.Measure(text, size, true).x;
            if (w > r.width - 20)
            {
                size = Mathf.Max(13, size * (r.width - 20) / w);
            }
            Gfx.Label(r, text, size, Color.white, true, TextAnchor.MiddleCenter);
        }

        #region Draw

        /// <summary>
        /// The mode, the course, the map, the runner and the level in one panel, with the map
        /// preview beside it and, for a ranked race, its rules and its leaderboard.
        /// </summary>
        private void DrawCourse(Material shapes)
        {
            // kilometres from the metres the lengths come in
            string Km(float t)
            {
                // Formatted in the current culture, so the decimal sign may be a comma, unlike K
                // below.
                return (t / 1000).ToString("0.0");
            }

            string TypeName(CourseType t)
            {
                // The own-loop type has no preset range, so it shows only its name.
                if (t == CourseType.OrdLoype)
                {
                    return CourseSpec.Name(t);
                }

                CourseSpec preset = CourseSpec.Preset(t, Difficulty.Medium);
                // The range shown is the Medium preset's; for a preset of 2000 to 3000 metres this
                // gives "name 2.0-3.0 km".
                return CourseSpec.Name(t) + " " + K(preset.MinLength) + "-" + K(preset.MaxLength) + " km";
            }

            // one number of kilometres, with a decimal point
            string K(float m)
            {
                // The invariant culture keeps a point as the decimal sign in every language.
                return (m / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Runs before Spec, CourseMap and the layout are read below, so they all see the same
            // state.
            SyncOwnMap();

            // The length and control-count rows exist only for this one course type, and not in a
            // ranked race or a stroll.
            bool numbers = menuType == CourseType.OrdLoype && !RankedOn && !Stroll;
            CourseSpec spec = Spec;

            // Half the 1400 wide screen; the title below is given cx - 48 of width.
            float cx = 1400 / 2f;
            Rect panel = CoursePanel();
            MapInfo map = SlotMap(CourseMap);
            // Kept so that OptionName can number maps by their place in this list.
            List<int> shownMaps = CourseMaps();

            // one option of one group's own list of what Enter does on its row
            string OptionName(int group, int value)
            {
                // Groups 0, 1, 5 and 6 have their own names; any other group is read as a
                // difficulty. In group 1, values from OwnValue up are own options, so OwnValue + 2
                // names own option 2.
                switch (group)
                {
                    // A map missing from shownMaps gets IndexOf -1 and so the number 0; a null map
                    // gives an empty name.
                    case 0:     { return (shownMaps.IndexOf(value) + 1) + ".  " + SlotMap(value)?.Name; }   // the number is where the map is in the list, not the map's number in the bank
                    case 1:     { return value >= OwnValue ? OwnOptionName(value - OwnValue) : TypeName((CourseType)value); }
                    // A runner index past the list end draws as an empty name.
                    case 5:     { return value < Runners.Count ? Runners[value] : ""; }
                    case 6:     { return value == 0 ? "Gaming mode" : Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare"); }
                    default:    { return CourseSpec.Name((Difficulty)value); }
                }
            }

            // the whole panel's hit areas, shared with the mouse
            CourseLayout L = LayoutCourse();
            // Read once, so that both option passes and the plus button agree on what is hovered.
            Vector2 now_ = MouseNow();

            // paint: the panel, the number rows, the lines, then the options
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);

            {
                // Row 3 is the length row and row 4 the count row; the tint is skipped when those
                // rows are not laid out.
                if (numbers && (menuRow == 3 || menuRow == 4))
                {
                    Gfx.Fill(menuRow == 3 ? L.KmRow : L.CountRow, WithAlpha(Gfx.Purple, 40));
                }
            }
            Gfx.Fill(L.OwnLine, new Color32(150, 145, 135, 255));
            Gfx.Fill(L.RealLine, new Color32(150, 145, 135, 255));

            // First pass over the options, shapes only: the background tint and the check box.
            foreach ((int group, int at, Rect r) in L.Options)
            {
                // A chosen option gets the strongest tint, and hover is only tinted when the
                // option is not chosen.
                bool chosen = Chosen(group, at);
                if (chosen)
                {
                    Gfx.Fill(r, WithAlpha(Gfx.Purple, 34));
                }
                else if (r.Contains(now_))
                {
                    // A locked map gets no hover tint, so it does not look clickable.
                    if (group != 0 || !MapLocked(at))
                    {
                        Gfx.Fill(r, WithAlpha(Gfx.Purple, 16));
                    }
                }

                // Boxes in the small lists are 16 square, the others 18.
                float ck = SmallList(group) ? 16 : 18;
                // The box sits 8 from the row's right edge, centred in height.
                Rect mark = new Rect(r.xMax - ck - 8, r.y + (r.height - ck) / 2, ck, ck);
                Gfx.Fill(mark, Color.white);
                Gfx.Outline(mark, 1.5f, chosen ? Gfx.Purple : (Color)new Color32(150, 145, 135, 255));
                if (chosen)
                {
                    float s = ck / 18;      // the tick is drawn for a box of 18 and scaled to this one
                    // Two strokes make the tick; for a box of 16, s is about 0.89, so the first
                    // stroke runs from (3.1, 8.4) to (6.7, 12) inside the box.
                    Gfx.Line(default, new Vector2(mark.x + 3.5f * s, mark.y + 9.5f * s), new Vector2(mark.x + 7.5f * s, mark.y + 13.5f * s), 2.6f * s, Gfx.Purple);
                    Gfx.Line(default, new Vector2(mark.x + 7.5f * s, mark.y + 13.5f * s), new Vector2(mark.x + 14.5f * s, mark.y + 4.5f * s), 2.6f * s, Gfx.Purple);
                }
            }
            // Closing the shapes pass here is what lets the titles and names drawn next lie on
            // top.
            Gfx.End();

            // the titles next, after the whole shapes pass — otherwise the labels sit drawn under the shapes
            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, cx - 48, 40), Num(1) + "." + (System.Array.IndexOf(ModeOrder, Mode) + 1) + " " + ModeName(Mode), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);

            // Reset each frame, so that with no runners head laid out its width stays 0 and no
            // plus is drawn.
            drawnPlus = new Rect();
            foreach ((int group, Rect r, string title) in L.Heads)
            {
                Gfx.Label(new Rect(r.x + 6, r.y, r.width - 12, r.height), title, SmallList(group) ? 14 : 17, Gfx.Ink, true, TextAnchor.MiddleLeft);
                if (group == 5)
                {   // the runners' head: a plus after the title opens the list of known runners
                    // The plus is a 20 square placed 10 past the title's width measured at size
                    // 14, and centred in the head's height.
                    drawnPlus = new Rect(r.x + 6 + Gfx.Measure(title, 14, true).x + 10, r.y + (r.height - 20) / 2, 20, 20);
                }
            }

            // A second, small shapes pass, after the head labels.
            if (drawnPlus.width > 0)
            {
                Gfx.Begin(shapes);
                Gfx.Fill(drawnPlus, drawnPlus.Contains(now_) ? (Color)new Color32(150, 60, 160, 255) : Gfx.Purple);
                Vector2 c = drawnPlus.center;
                // A horizontal and a vertical white bar, 11 long and 2.2 thick, both centred on
                // the square, make the plus.
                Gfx.Fill(new Rect(c.x - 5.5f, c.y - 1.1f, 11, 2.2f), Color.white);
                Gfx.Fill(new Rect(c.x - 1.1f, c.y - 5.5f, 2.2f, 11), Color.white);
                Gfx.End();
            }

            // the options next, above the shapes: a marked one is what will be run
            foreach ((int group, int at, Rect r) in L.Options)
            {
                // Second pass: the names. Chosen ones are purple and bold, locked levels (group 2)
                // and locked maps (group 0) are grey, and all others are ink.
                bool chosen = Chosen(group, at);
                string name = OptionName(group, at);
                Color col = chosen ? Gfx.Purple
                          : ((group == 2 && LevelLocked(at)) || (group == 0 && MapLocked(at))) ? (Color)new Color32(170, 165, 155, 255)
                          : Gfx.Ink;
                float fs = SmallList(group) ? 13.5f : 15;
                float fsSide = SmallList(group) ? 11.5f : 12.5f;
                // Measured bold when chosen, as the label draws it, so the default mark follows
                // right after the name.
                float w = Gfx.Measure(name, fs, chosen).x;
                // The width leaves room at the right for the check box.
                Gfx.Label(new Rect(r.x + 10, r.y, r.width - 44, r.height), name, fs, col, chosen, TextAnchor.MiddleLeft);

                if (IsDefault(group, at) && (!OwnRunOn || group != 0))
                {   // «(standard)» marks the default option, but not on the map list of an own course
                    // Never narrower than 10, even when the name fills the row.
                    Gfx.Label(new Rect(r.x + 10 + w + 6, r.y, System.Math.Max(10, r.width - w - 60), r.height),
                              Lang.T("(standard)", "(default)", "(standard)"), fsSide, Gfx.Hint, false, TextAnchor.MiddleLeft);
                }
            }

            // Each number row has a bold caption, purple while its row is selected, and the value
            // between arrow glyphs.
            if (numbers)
            {
                Gfx.Label(new Rect(L.KmRow.x + 10, L.KmRow.y, 70, L.KmRow.height), Lang.T("Lengde", "Length", "Längd"), 13, menuRow == 3 ? Gfx.Purple : Gfx.Ink, true, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(L.KmRow.x + 84, L.KmRow.y, L.KmRow.width - 90, L.KmRow.height), "◀  " + Km(spec.Target) + " km  ▶", 13, Gfx.Ink, false, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(L.CountRow.x + 10, L.CountRow.y, 70, L.CountRow.height), Lang.T("Antall", "Number", "Antal"), 13, menuRow == 4 ? Gfx.Purple : Gfx.Ink, true, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(L.CountRow.x + 84, L.CountRow.y, L.CountRow.width - 90, L.CountRow.height), "◀  " + spec.Controls + "  ▶", 13, Gfx.Ink, false, TextAnchor.MiddleLeft);
            }

            // A hint rect of zero width means the layout left that hint out.
            if (L.OwnHint.width > 0)
            {
                Gfx.Label(new Rect(L.OwnHint.x + 10, L.OwnHint.y, L.OwnHint.width - 20, L.OwnHint.height), Lang.T("Egne kart lager du i «Kartverksted» i hovedmenyen.", "You make your own maps in «Map workshop» in the main menu.", "Egna kartor skapar du i «Kartverkstad» i huvudmenyn."), 13, Gfx.Hint, false, TextAnchor.UpperLeft, true);
            }

            // The layout holds two game hints, each with its own text from GameText.
            for (int i = 0; i < 2; i++)
            {
                if (L.GameHints[i].width > 0)
                {
                    Gfx.Label(new Rect(L.GameHints[i].x + 10, L.GameHints[i].y, L.GameHints[i].width - 20, L.GameHints[i].height), GameText(i), 13, Gfx.Hint, false, TextAnchor.UpperLeft, true);
                }
            }

            if (L.CourseHint.width > 0)
            {
                Gfx.Label(new Rect(L.CourseHint.x + 10, L.CourseHint.y, L.CourseHint.width - 20, L.CourseHint.height), Lang.T("Ingen egne løyper på dette kartet ennå. Lag en i «Legg løypen selv».", "No courses of your own on this map yet. Make one in «Set the course yourself».", "Inga egna banor på den här kartan ännu. Gör en i «Lägg banan själv»."), 13, Gfx.Hint, false, TextAnchor.UpperLeft, true);
            }

            // A ranked race has a choice here; for any other race the rules and leaderboard are
            // skipped.
            RankedCourse? rc = RankedChoice;

            if (rc != null)
            {
                string weather = Ranked.WeatherName(rc.Weather);
                string speed = Race.Times(150);
                string time = Race.Fmt(120d);
                // The rules are built from the weather name and the formatted speed and study
                // time, in the current language. When Steam is not ready a note is appended and
                // the whole text turns red.
                string body = Lang.T(
                    "Samme løype og vær for alle (" + weather + "): 2,3-2,7 km, middels poster og Gaming mode.\n\n" +
                    "Farten er " + speed + ", og klokka går hele tiden, også etter hver post.\n\n" +
                    "Du får " + time + " til å studere løypa, så starter klokka. Du kan ikke jukse eller hoppe. Ved hver post kan du se det siste strekket eller løpe det på nytt: klokka står da, og det teller ikke.\n\n" +
                    "Nye løyper på alle fem kartene hver fredag kl. 09:00.",

                    "The same course and weather for everyone (" + weather + "): 2.3-2.7 km, medium controls and Gaming mode.\n\n" +
                    "The speed is " + speed + ", and the clock runs all the time, after each control too.\n\n" +
                    "You get " + time + " to study the course, then the clock starts. You cannot cheat or jump. At each control you can see the last leg or run it again: the clock stands then, and it does not count.\n\n" +
                    "New courses on all five maps every Friday at 09:00 Norwegian time.",

                    "Samma bana och väder för alla (" + weather + "): 2,3-2,7 km, medelsvåra kontroller och Gaming mode.\n\n" +
                    "Farten är " + speed + ", och klockan går hela tiden, även efter varje kontroll.\n\n" +
                    "Du får " + time + " att studera banan, sedan startar klockan. Du kan inte fuska eller hoppa. Vid varje kontroll kan du se sista sträckan eller springa den igen: klockan står då, och det räknas inte.\n\n" +
                    "Nya banor på alla fem kartor varje fredag kl. 09:00 norsk tid.")
                    + (SteamManager.Ready ? "" : Lang.T("\n\nSteam er ikke tilkoblet: tiden lagres bare her.", "\n\nSteam is not connected: the time is only kept here.", "\n\nSteam är inte anslutet: tiden sparas bara här."));

                // the text box starts under the last list's line
                float rw = 700 - 48;                            // the options column's width
                // Height measured at the column's width and size 14, with 4 spare.
                float textH = Gfx.Tall(body, 14, rw) + 4;
                // 22 below the lowest thing the layout placed.
                float ry = L.Bottom + 22;

                Gfx.Label(new Rect(panel.x + ListAir, ry, rw, 24), rc.FullTitle, 16, Gfx.Purple, true, TextAnchor.MiddleLeft);
                ry += 30;

                Gfx.Label(new Rect(panel.x + ListAir, ry, rw, textH), body, 14, SteamManager.Ready ? Gfx.Ink : Gfx.Red, false, TextAnchor.UpperLeft, true);
                // the leaderboard comes after the rules, in the room left above the back button
                float TopY = ry + textH + 20f;
                // Despite its name this is a height: the room from TopY down to 14 above the back
                // button.
                float BottomY = BackButton(panel, true).y - 14 - TopY;

                // The leaderboard is drawn only with more than 110 of room. For example, TopY 600
                // and a back button at 800 give 186; after the 32 taken by its heading, the list
                // gets 154, starting at 632.
                if (BottomY > 110)
                {
                    Gfx.Label(new Rect(panel.x + ListAir, TopY, rw, 26), Lang.T("Toppliste: ", "Leaderboard: ", "Topplista: ") + rc.FullTitle, 17, Gfx.Purple, true, TextAnchor.MiddleLeft);
                    TopY += 32;
                    BottomY -= 32;
                    SteamList.Get(rc.Board, 10).Draw(shapes, new Rect(panel.x + ListAir, TopY, rw, BottomY), "Gaming");
                }
            }

            // Slot 10 is a real place's map. ownReal holds only for an own course on it whose
            // terrain folder PaintReal fails for.
            bool ownReal = CourseMap == 10 && (OwnOn || OwnRunOn) && TerrainDir != null && !MenuBackground.PaintReal(TerrainDir);
            // Slot 10 shows the no-picture note unless ownReal holds; every other map gets no
            // note.
            DrawPreview(shapes, PreviewRect(panel), map, CourseMap == 10 && !ownReal ? Lang.T("Stedfast kart fra Kartverkets data. Det har ikke kartbilde her; terrenget lages når du starter.", "A map of a real place, from Kartverket's data. It has no picture here; the terrain is made when you start.", "Platsbunden karta från Kartverkets data. Den har ingen kartbild här; terrängen skapas när du startar.") : null);

            MenuButton(shapes, BackButton(panel, true), BackLabel, 20);

            if (OwnRunOn && PickedOwn == null)
            {   // without a clicked course there is nothing to run
                // The dead button says there are no courses at all, or that one must be picked.
                DeadButton(shapes, StartButton(panel), OwnCourses.All.Count == 0 ? Lang.T("Ingen løype ennå", "No course yet", "Ingen bana än") : Lang.T("Velg en løype", "Choose a course", "Välj en bana"), 18f);
            }
            else
            {
                // With OwnOn, Enter makes a course instead of starting one.
                MenuButton(shapes, StartButton(panel), OwnOn ? Lang.T("Lag løype (Enter)", "Make course (Enter)", "Gör bana (Enter)") : Lang.T("Start (Enter)", "Start (Enter)", "Start (Enter)"), 20);
            }

            if (Note != null)
            {
                // Any pending note goes under the panel in pale red, centred and wrapped.
                Gfx.Label(new Rect(panel.x, panel.yMax + 12, panel.width, 60), Note, 16, (Color)new Color32(255, 200, 200, 255), true, TextAnchor.UpperCenter, true);
            }

            DrawOwnDelete(shapes, panel);

            // the list of runners, drawn last so that it lies over everything else
            if (runnersOpen)
            {
                // Skipped while the list is closed.
                DrawRunners(shapes);
            }
        }

        #endregion

        #region My maps

        /// <summary>
        /// The map workshop: the saved own maps, one row each. A map made here is chosen later
        /// in the race menu.
        /// </summary>
        private void OpenWorkshop(int slot)
        {
            // The page is opened first; then the row is clamped into the slots, so slot -3 gives
            // row 0 and a slot past the end gives the last row.
            Open(Page.Workshop);
            workRow = Mathf.Clamp(slot, 0, Maps.Own.Length - 1);
            // A note from an earlier visit would otherwise still show.
            workNote = null;
        }

        private Rect WorkRow(int i)
        {
            Rect panel = CoursePanel();
            // Rows are 50 tall on a 56 step, leaving a gap of 6; row 2 starts 186 + 112 = 298
            // below the panel's top.
            return new Rect(panel.x + ListAir, panel.y + 186 + i * 56, 652, 50);
        }

        private void WorkshopKeys(Keyboard k)
        {
            Rect panel = CoursePanel();

            // When the preview's drone takes the keys, nothing else on the page reacts this frame.
            if (DroneKeys(k, PreviewRect(panel)))
            {
                return;
            }

            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(panel, true)))
            {
                OpenMain();
                return;
            }

            // An empty slot previews with seed 0.
            PreviewMouse(PreviewRect(panel), Maps.Own[workRow]?.Seed ?? 0);

            int rows = Maps.Own.Length;
            bool go = false;

            // Adding rows - 1 instead of subtracting 1 keeps the remainder from going negative;
            // with 6 rows, row 0 goes up to row 5. Each move clears the note.
            if (Pressed(k.upArrowKey, k.wKey))      { workRow = (workRow + rows - 1) % rows; workNote = null; }
            if (Pressed(k.downArrowKey, k.sKey))    { workRow = (workRow + 1) % rows; workNote = null; }

            // A click on the row already selected opens it, like Enter; a click on another row
            // only selects it.
            for (int i = 0; i < rows; i++)
            {
                if (Clicked(WorkRow(i)))
                {
                    go = i == workRow;
                    workRow = i;
                    workNote = null;
                }
            }

            // Enter or the start button opens the selected row whatever the clicks did.
            if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(StartButton(panel)))
            {
                go = true;
            }

            if (!go)
            {
                return;
            }

            // only one map is made at a time
            if (MakingMap && makingSlot != workRow)
            {
                // The refusal names the map being made. Choosing the slot being made is let
                // through, so its maker can be watched.
                workNote = Lang.T("Vent til «" + makingName + "» er ferdig laget.", "Wait until «" + makingName + "» is made.", "Vänta tills «" + makingName + "» är klar.");
                return;
            }

            // Opens the maker on the selected slot, whether it is empty or holds a map.
            OpenMaker(workRow);
        }

        private void DrawWorkshop(Material shapes)
        {
            Rect panel = CoursePanel();
            float cx = 1400 / 2f;
            Vector2 now = MouseNow();

            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);

            for (int i = 0; i < Maps.Own.Length; i++)
            {
                // Three tints: 40 for the selected row, 16 under the mouse and 8 for the rest.
                Gfx.Fill(WorkRow(i), i == workRow ? WithAlpha(Gfx.Purple, 40) : WorkRow(i).Contains(now) ? WithAlpha(Gfx.Purple, 16) : WithAlpha(Gfx.Purple, 8));
            }
            Gfx.End();

            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, cx - 48, 40), Num(2) + ". " + Items[2], 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);

            string text = Lang.T(
                "Her lager du dine egne kart, med den blandingen av terreng du vil ha. Når et kart er laget, velger du det i løpsmenyen, under de faste kartene.",
                "Here you make your own maps, with the mix of terrain you want. Once a map is made, you choose it in the race menu, below the fixed maps.",
                "Här skapar du dina egna kartor, med den blandning av terräng du vill ha. När en karta är klar väljer du den i loppmenyn, under de fasta kartorna.");

            // The intro's height is measured so the second paragraph lands 18 below it.
            float tall = Gfx.Tall(text, 14, cx - 56);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 68, cx - 56, tall + 4), text, 14, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            Gfx.Label(new Rect(panel.x + 28, panel.y + 68 + tall + 18, cx - 56, 50),
                Lang.T("Men det er ikke her du starter GameOrient. Dette er for kartnerdene.\nStart heller med menypunkt nummer 1 :)",
                       "But this is not where you start GameOrient. This is for the map nerds.\nStart with menu item number 1 instead :)",
                       "Men det är inte här du startar GameOrient. Det här är för kartnördarna.\nBörja hellre med menyval nummer 1 :)"), 14, Gfx.Ink, false, TextAnchor.UpperLeft, true, true);

            Color32 hintColor = new Color32(150, 145, 135, 255);

            for (int i = 0; i < Maps.Own.Length; i++)
            {
                Rect r = WorkRow(i);
                MapInfo ?map = Maps.Own[i];
                bool over = i == workRow;
                // Slots are numbered from 6, so slot 0 shows "6.".
                Gfx.Label(new Rect(r.x + 14, r.y, 34, r.height), (5 + i + 1) + ".", 17, over ? Gfx.Purple : Gfx.Ink, true, TextAnchor.MiddleLeft);

                // An empty slot shows an invitation in grey instead of a name and recipe.
                if (map == null)
                {
                    Gfx.Label(new Rect(r.x + 50, r.y, r.width - 64, r.height), Lang.T("Tom plass – lag et nytt kart", "Empty place – make a new map", "Tom plats – skapa en ny karta"), 16, hintColor, false, TextAnchor.MiddleLeft);
                }
                else
                {
                    Gfx.Label(new Rect(r.x + 50, r.y, 260, r.height), map.Name, 17, over ? Gfx.Purple : Gfx.Ink, true, TextAnchor.MiddleLeft);
                    // a map being made shows moving dots instead of its recipe, so it is seen to be alive
                    string Recipe = MakingMap && makingSlot == i
                        ? Lang.T("lages nå", "being made", "skapas nu") + new string('.', 1 + (int)(Time.unscaledTime * 2) % 3)
                        : Lang.T("åpent " + map.Recipe.Open + " %, tett " + map.Recipe.Dense + " %, myr " + map.Recipe.Marsh + " %, fjell " + map.Recipe.Rock + " %, " + map.Recipe.Height + " m, småkupering " + map.Recipe.Hilly + " %",
                                 "open " + map.Recipe.Open + " %, dense " + map.Recipe.Dense + " %, marsh " + map.Recipe.Marsh + " %, rock " + map.Recipe.Rock + " %, " + map.Recipe.Height + " m, small-scale hilliness " + map.Recipe.Hilly + " %",
                                 "öppet " + map.Recipe.Open + " %, tät " + map.Recipe.Dense + " %, myr " + map.Recipe.Marsh + " %, berg " + map.Recipe.Rock + " %, " + map.Recipe.Height + " m, småkuperat " + map.Recipe.Hilly + " %");
                    // A slot being made shows one to three dots that change every half second: at
                    // 1.2 s, (int)(2.4) % 3 = 2, so three dots.
                    bool busy = MakingMap && makingSlot == i;
                    // The recipe column starts 300 in; for the 652 wide row it is 338 wide.
                    float recipeW = r.width - 300 - 14;
                    float recipeS = 13f;
                    // Shrinks by 0.5 from 13, but not below 10.5.
                    while (recipeS > 10.5f && Gfx.Measure(Recipe, recipeS, busy).x > recipeW)
                    {
                        recipeS -= 0.5f;
                    }
                    // Text that still overflows at 10.5 is left-aligned so its start stays
                    // visible; otherwise it is right-aligned. A slot being made is bold and
                    // orange.
                    Gfx.Label(new Rect(r.x + 300, r.y, recipeW, r.height), Recipe, recipeS, busy ? (Color)new Color32(170, 100, 10, 255) : Gfx.Hint, busy, Gfx.Measure(Recipe, recipeS, busy).x > recipeW ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
                }
            }

            // the list ends after the last slot's row
            float below = WorkRow(Maps.Own.Length - 1).yMax + 16;

            // The progress box is 124 tall.
            if (MakingMap)
            {
                DrawMaking(shapes, new Rect(panel.x + ListAir, below, cx - 48, 124));
            }
            else if (workNote != null)
            {
                Gfx.Label(new Rect(panel.x + 28, below, cx - 56, 30), workNote, 15, Gfx.Red, true, TextAnchor.UpperLeft);
            }

            // While a map is being made, the note goes 132 below the list, under the progress box.
            if (MakingMap && workNote != null)
            {
                Gfx.Label(new Rect(panel.x + 28, below + 132, cx - 56, 30), workNote, 15, Gfx.Red, true, TextAnchor.UpperLeft);
            }

            // The preview follows the selected slot, with a hint when it is empty.
            MapInfo slotMap = Maps.Own[workRow];
            DrawPreview(shapes, PreviewRect(panel), slotMap, slotMap == null ? Lang.T("Tom plass. Trykk Enter for å lage et nytt kart her.", "An empty place. Press Enter to make a new map here.", "Tom plats. Tryck Enter för att skapa en ny karta här.") : null);

            MenuButton(shapes, BackButton(panel, true), BackLabel, 20);

            // The same test WorkshopKeys refuses on, so the dead button matches what Enter would
            // do.
            if (MakingMap && makingSlot != workRow)
            {
                DeadButton(shapes, StartButton(panel), Lang.T("Et annet kart lages", "Another map is being made", "En annan karta skapas"), 17f);
            }
            else
            {
                // While this slot is being made the button offers to watch it; otherwise it offers
                // to make or change the map.
                MenuButton(shapes, StartButton(panel), MakingMap ? Lang.T("Se hvordan det går", "See how it goes", "Se hur det går") : slotMap == null ? Lang.T("Lag nytt kart (Enter)", "Make a new map (Enter)", "Skapa ny karta (Enter)") : Lang.T("Endre kartet (Enter)", "Change the map (Enter)", "Ändra kartan (Enter)"), 18f);
            }
        }

        #endregion

        #region Making

        /// <summary>
        /// Which making step a maker status line is on; -1 for any other status, so nothing runs
        /// over the wrong bar.
        /// </summary>
        private static int StepOf(string? text)
        {
            // Null is read as an empty status, so the prefix tests below can run.
            text ??= "";
            // Steps are tested in array order, and the first matching prefix wins.
            for (int i = 0; i < MakingSteps.Length; i++)
            {
                if (text.StartsWith(MakingSteps[i]))
                {
                    return i;
                }
            }
            // A drawing status, in either language, counts as step 11.
            return text.StartsWith("Tegner") || text.StartsWith("Drawing") ? 11 : -1;
        }

        /// <summary>
        /// How long each step is thought to take, as learnt from earlier runs, or the defaults.
        /// Always twelve long, always positive.
        /// </summary>
        private double[] StepTimes()
        {
            // Cached after the first call; LearnStepTimes replaces the cache.
            if (stepTimes != null)
            {
                return stepTimes;
            }

            // The defaults go in first, so a missing or bad saved value leaves them in place.
            stepTimes = Normalised(DefaultStepTimes);

            // the numbers are stored in the invariant culture
            try
            {
                // An unparsable entry becomes -1, and a missing key splits to a single empty
                // entry. Either way the check below rejects the whole saved set.
                double[] took = (UnityEngine.PlayerPrefs.GetString(StepTimesKey, "")
                    .Split(';', System.StringSplitOptions.None)
                    .Select(s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : -1d)
                    .ToArray());

                if (took.Length == StepCount && took.All(v => v > 0))
                {
                    stepTimes = Normalised(took);
                }
            }
            catch (System.Exception reading)
            {
                // A read failure is only logged, and the defaults stay.
                UnityEngine.Debug.LogWarning("GameOrient: kunne ikke lese tidene for kartlagingen (" + reading.Message + ").");
            }

            return stepTimes;
        }

        private static double[] Normalised(double[] a)
        {
            // Each value is divided by the sum, so the results add to about one: {2, 6, 2} gives
            // {0.2, 0.6, 0.2}. Values under 1e-4 are raised first, which keeps every share
            // positive.
            double sum = a.Sum();
            return a.Select(v => Math.Max(v, 1e-4) / sum).ToArray();
        }

        /// <summary>
        /// Take the last run's timings in for next time: each is the average of what was seen and
        /// what was known, so one odd run does not move them very far.
        /// </summary>
        private void LearnStepTimes()
        {
            // Took is cleared once read, so the same run is not learnt twice.
            double[]? took = makerProgress.Took;

            if (took == null)
            {
                return;
            }

            makerProgress.Took = null;

            double[] known = StepTimes();
            // Both sides are shares, so only how the run split its time counts, not how long it
            // took in all. A known 0.2 and a seen 0.4 average to 0.3 before the renormalising.
            double[] now = Normalised(took);

            stepTimes = Normalised(known.Select((v, i) => (v + now[i]) / 2).ToArray());
            // Saved as invariant numbers with up to five decimals, joined by ';', the form
            // StepTimes parses back.
            UnityEngine.PlayerPrefs.SetString(StepTimesKey, string.Join(";", stepTimes.Select(v => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture))));
            UnityEngine.PlayerPrefs.Save();
        }

        #endregion
    }
}

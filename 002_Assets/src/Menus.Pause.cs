/*
 * Handles the settings steps for pace, weather, map size and map scale, the key help shown during
 * a race, and the drawing of the pause menu, the pre-start banner and the last-leg review card.
 * Each Step method changes one Settings field, clamps or wraps it to its allowed range and saves
 * at once. The slider helpers turn a value into a 0..1 share of the track and back: logarithmic
 * for size, linear for scale. The draw methods store the rectangles they draw (pausePanel,
 * pauseRects, FlyButton, ContinueButton, RerunButton), so the mouse tests always use the layout of
 * the most recent draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        // The map size's item on the settings page
        private static (string En, string No, string Sv) ScreenHeightItem(Settings s) => (
            Lang.T("Kartstørrelse", "Map size", "Kartstorlek"),
            "",
            Lang.T("Gjør kartet like stort som et ekte kart du holder i hånden ute i løypa. Linjalen under kartet er 1 km i målestokken du har valgt, og teksten under den sier hvor mange cm det er på papiret: hold en linjal ca. 40 cm fra øynene, der du holder kartet, og dra knappen over kartet til så mange cm på den dekker linjalen på skjermen fra 0 til 1 km. Alle målestokkene følger denne størrelsen. ←→: små steg.",
                   "Make the map as big as a real map held in your hand out on the course. The ruler under the map is 1 km at the scale you have chosen, and the text under it says how many cm that is on paper: hold a ruler about 40 cm from your eyes, where you hold the map, and drag the knob over the map until that many cm on it covers the ruler on the screen from 0 to 1 km. Every scale follows this size. ←→: small steps.",
                   "Gör kartan lika stor som en riktig karta du håller i handen ute på banan. Linjalen under kartan är 1 km i den skala du har valt, och texten under den säger hur många cm det är på papperet: håll en linjal ca 40 cm från ögonen, där du håller kartan, och dra knappen över kartan tills så många cm på den täcker linjalen på skärmen från 0 till 1 km. Alla skalor följer den här storleken. ←→: små steg."));
        // Size as share of room, logarithmic: 0 at the largest, 1 at ten cm
        private static float SizeAt(int cm)
        {
            // cm is first clamped to 10..SizeMaxCm, then the result is log(SizeMaxCm/cm) divided
            // by log(SizeMaxCm/10). At cm = SizeMaxCm this is log 1 = 0, and at cm = 10 the two
            // logs are equal, giving 1. The geometric mean, sqrt(10 × SizeMaxCm), lands at 0.5, so
            // the small sizes get as much track as the large ones.
            return Mathf.Clamp01(Mathf.Log((float)SizeMaxCm / Mathf.Clamp(cm, 10, SizeMaxCm)) / Mathf.Log(SizeMaxCm / 10f));
        }
        // Share back to cm, logarithmic
        private static int SizeCm(float t)
        {
            // This is the inverse of SizeAt: SizeMaxCm × (10/SizeMaxCm)^t gives SizeMaxCm at t = 0
            // and 10 at t = 1. The result is rounded to whole centimetres and clamped, so
            // SizeCm(SizeAt(cm)) gives cm back for any cm in range.
            return Mathf.Clamp(Mathf.RoundToInt(SizeMaxCm * Mathf.Pow((float)(10.0 / SizeMaxCm), t)), 10, SizeMaxCm);
        }
        // The map scale's own item, 1:3 000 to 1:20 000
        private static (string En, string No, string Sv) MapScaleItem(Settings s) => (
            Lang.T("Målestokk", "Map scale", "Skala"),
            string.Format("1:{0:# ###}", s.MapScale),
            Lang.T("Kartets målestokk på skjermen, fra 1:3 000 til 1:20 000 i steg på 500: dra knappen over kartet (←→ ett steg, Shift: 2 500). 1:7 500 er vanlig i Norge. Velg den du skal løpe med, så trener du på den. Linjalen til høyre på kartet har et hakk for hver 100 m. Under løpet vises kartet alltid i denne målestokken i «Jeg er O-Løper», uten zoom; i «Gaming orientering» tilpasses det hvert strekk.",
                   "The map's scale on the screen, from 1:3 000 to 1:20 000 in steps of 500: drag the knob over the map (←→ one step, Shift: 2 500). 1:10 000 and 1:15 000 are common. Choose the one you will race at, and you train on it. The ruler on the right of the map has a mark every 100 m. While running, the map is always shown at this scale in «I'm an orienteer», without zoom; in «Gaming mode» it is fitted to each leg.",
                   "Kartans skala på skärmen, från 1:3 000 till 1:20 000 i steg om 500: dra knappen över kartan (←→ ett steg, Shift: 2 500). 1:10 000 är vanligt i Sverige. Välj den du ska springa med, så tränar du på den. Linjalen till höger på kartan har ett streck för varje 100 m. Under loppet visas kartan alltid i den här skalan i «Jag är orienterare», utan zoom; i «Gaming mode» anpassas den till varje sträcka."));

        // Step along the pace ladder, from the nearest step
        public static void StepPace(Settings s, int step)
        {
            // The stored pace does not have to sit on the ladder, so the closest rung is found
            // first. Because the comparison is a strict <, a tie keeps the lower index.
            var steps = Race.PaceSteps;
            int nearest = 0;
            for (int i = 1; i < steps.Length; i++)
                if (System.Math.Abs(steps[i] - s.PaceSeconds) < System.Math.Abs(steps[nearest] - s.PaceSeconds))
                    nearest = i;
            // The ladder does not wrap. Stepping past either end gives the end rung again, so
            // repeated presses at the limit change nothing but still save.
            s.PaceSeconds = steps[Mathf.Clamp(nearest + step, 0, steps.Length - 1)];
            s.Save();
        }
        // Step along the choices, Random first
        public static Weather.Kind? StepWeather(Settings s, int step)
        {
            int n = WeatherChoices.Length;
            // Adding n before the modulo keeps a backward step from index 0 non-negative: (0 − 1 +
            // n) % n = n − 1, the last choice.
            int i = (WeatherIndex(s) + step + n) % n;
            // A null entry in WeatherChoices is the Random choice and is stored as the text
            // "Random". Every other entry is stored by its ToString. The returned value is null
            // for Random.
            s.WeatherChoice = WeatherChoices[i]?.ToString() ?? "Random";
            toppturWeather = null;   // a new choice, so the walk's remembered weather is dropped
            s.Save();
            return WeatherChoices[i];
        }
        // Map size in 1 cm steps
        public static void StepScreenHeight(Settings s, int step)
        {
            // The limits are the same 10..SizeMaxCm that SizeAt and SizeCm use, so the keys and
            // the slider agree on the range.
            s.ScreenHeightCm = Mathf.Clamp(s.ScreenHeightCm + step, 10, SizeMaxCm);
            s.Save();
        }
        // Map scale, 500 at a time, so that real scales are what you set rather than combinations that cannot be produced
        public static void StepMapScale(Settings s, int step)
        {
            // The current scale is snapped to the 500 grid before the step is added. For example,
            // 7 300 / 500 = 14.6 rounds to 15, giving 7 500, and one step up gives 8 000.
            // Mathf.RoundToInt sends an exact half to the even integer, so 7 250 (14.5) snaps to 7
            // 000.
            s.MapScale = Mathf.Clamp(Mathf.RoundToInt(s.MapScale / 500f) * 500 + step * 500, ScaleMin, ScaleMax);
            s.Save();
        }
        // The map scale's share of room, linear
        private static float ScaleAt(int scale)
        {
            // ScaleMin maps to 0 and ScaleMax to 1, evenly spaced in between. Values outside the
            // range pin to the ends.
            return Mathf.Clamp01((scale - ScaleMin) / (float)(ScaleMax - ScaleMin));
        }
        // Back from share to steps of 500
        private static int ScaleOf(float t)
        {
            // The share is turned back into a scale, rounded to the nearest multiple of 500 and
            // then clamped. A drag can therefore only land on the same grid that StepMapScale
            // uses.
            return Mathf.Clamp(Mathf.RoundToInt((ScaleMin + t * (ScaleMax - ScaleMin)) / 500f) * 500, ScaleMin, ScaleMax);
        }
        // The keys while running: an id, the keys, and what they do
        private static (string T, string Keys, string What)[] KeyCommands(bool stroll)
        {
            // The first item of each row is an id. RaceKeys matches these ids as exact strings to
            // drop or reword rows, so renaming one here without changing it there breaks the
            // filter. Only the J row's text depends on stroll.
            return new[]
            {
                ("fwd",     Lang.T("↑ / W / høyre musknapp", "↑ / W / right mouse button", "↑ / W / höger musknapp"),                         Lang.T("løp fremover", "run forward", "spring framåt")),
                ("back",    "↓ / S",                          Lang.T("gå bakover", "walk backwards", "gå bakåt")),
                ("turn",    Lang.T("← / A  → / D / musa sideveis", "← / A  → / D / the mouse sideways", "← / A  → / D / musen i sidled"), Lang.T("snu (musa: når kartet er borte)", "turn (the mouse: with the map away)", "vänd (musen: när kartan är borta)")),
                ("pace",   "Ctrl + ↑ ↓",                         Lang.T("raskere / saktere (som i Løpshastighet)", "faster / slower (as in Running speed)", "snabbare / långsammare (som i Löphastighet)")),
                ("look",    Lang.T("hold venstre musknapp i terrenget", "hold the left button in the terrain", "håll vänster musknapp i terrängen"),                Lang.T("se deg rundt (slipp: musa er fri igjen)", "look round (let go: the mouse is free again)", "se dig omkring (släpp: musen är fri igen)")),
                ("space",  Lang.T("Mellomrom", "Space", "Mellanslag"),                                Lang.T("mellom postene: hold for å se kartet (J og tegnestiften under kartet holder det framme til Mellomrom); ved start og post: fjern kartet / få det tilbake", "between the controls: hold to see the map (J and the drawing pin under the map keep it out until Space); at the start and a control: hide the map / bring it back", "mellan kontrollerna: håll för att se kartan (J och häftstiftet under kartan håller den framme till Mellanslag); vid start och kontroll: ta bort kartan / få tillbaka den")),
                ("compasses", "Ctrl + Space", Lang.T("som K", "as K", "som K")),
                ("enter",   "Enter",                           Lang.T("sentrer kart / kart til høyre", "centre map / map to the right", "centrera karta / karta till höger")),
                ("mapturn", Lang.T("Ctrl + ← → / A D, eller Q / E", "Ctrl + ← → / A D, or Q / E", "Ctrl + ← → / A D, eller Q / E"),        Lang.T("drei kartet (terrenget står stille)", "turn the map (the terrain stays still)", "vrid kartan (terrängen står still)")),
                ("wheel",   Lang.T("hjul / dra i kartet", "wheel / drag the map", "hjul / dra i kartan"),      Lang.T("zoom (ikke i «Jeg er O-Løper») og flytt kartet", "zoom (not in «I'm an orienteer») and move the map", "zooma (inte i «Jag är orienterare») och flytta kartan")),
                ("zero",    "0",                              Lang.T("kartet tilbake til strekket (før start: valgt målestokk)", "the map back to the leg (before the start: the chosen scale)", "kartan tillbaka till sträckan (före start: vald skala)")),
                ("scroll",  Lang.T("Shift + piltaster / W A S D", "Shift + arrow keys / W A S D", "Shift + piltangenter / W A S D"), Lang.T("rull kartet (↑ ↓; ← → også før start og etter mål)", "scroll the map (↑ ↓; ← → also before the start and after the finish)", "rulla kartan (↑ ↓; ← → även före start och efter mål)")),
                ("thumb",   Lang.T("klikk i kartet", "click on the map", "klicka i kartan"),                      Lang.T("flytt tommelen (den står der du er ved hver post)", "move the thumb (it stands where you are at each control)", "flytta tummen (den står där du är vid varje kontroll)")),
                ("L",       "L",                              Lang.T("postbeskrivelser", "control descriptions", "kontrollbeskrivningar")),
                ("K",       "K",                              Lang.T("se/fjerne kompass: på kartet ved tommelen (rødt i hus: kartet er orientert) og nederst i terrenget", "show/hide the compass: on the map by the thumb (red in the shed: the map is oriented) and at the bottom of the terrain", "visa/ta bort kompassen: på kartan vid tummen (rött i huset: kartan är orienterad) och längst ner i terrängen")),
                ("I",       Lang.T("I (hold)", "I (hold)", "I (håll)"),                                Lang.T("strekklengder, ikke i «Jeg er O-Løper»", "leg lengths, not in «I'm an orienteer»", "sträcklängder, inte i «Jag är orienterare»")),
                ("punch",   Lang.T("(av seg selv)", "(by itself)", "(av sig själv)"),                     Lang.T("den elektroniske brikken stempler innen 4 m fra posten", "the electronic chip punches within 4 m of the control", "den elektroniska brickan stämplar inom 4 m från kontrollen")),
                ("S",       "S",                                Lang.T("se siste strekk (etter stempling) / fortsett", "see the last leg (after punching) / go on", "se sista sträckan (efter stämpling) / fortsätt")),
                ("R",       "R",                              Lang.T("i «Se siste strekk»: løp strekket på nytt (teller ikke) / returner til løpet", "in «See the last leg»: run the leg again (does not count) / return to the race", "i «Se sista sträckan»: spring sträckan igen (räknas inte) / återvänd till loppet")),
                ("J",       "J",                              (stroll ? Lang.T("vis hvor du er", "show where you are", "visa var du är") : Lang.T("jukse (øker juksetallet)", "cheat (raises the cheat count)", "fuska (ökar fusktalet)")) + Lang.T(", ikke i «Jeg er O-Løper» eller på Steam", ", not in «I'm an orienteer» or on Steam", ", inte i «Jag är orienterare» eller på Steam")),
                ("esc",     "Esc",                            "pause"),
                ("M",       "M",                              Lang.T("hovedmenyen (klokka stopper)", "the main menu (the clock stops)", "huvudmenyn (klockan stannar)")),
                ("jump",    Lang.T("Ctrl + bokstav", "Ctrl + letter", "Ctrl + bokstav"),               Lang.T("hopp (for testing)", "jump (for testing)", "hoppa (för testning)")),
            };
        }
        // The keys in play, leaving out the rows that don't apply to this race
        public static List<(string T, string Action)> RaceKeys(Race race, bool realistic, bool walk)
        {
            // Builds the key list from KeyCommands in table order and drops the rows whose
            // conditions rule them out. It can reword the zero and wheel rows, and it can insert
            // up to two extra rows after the punch row.
            var keyRows = new List<(string T, string Action)>();
            foreach (var command in KeyCommands(race.Stroll))
            {
                (string T, string k, string a) = command;
                // A row is off if any one condition holds. Several ids appear more than once, here
                // and in the explore line below. Any single match removes the row.
                bool off = (T == "pace" && Ranked.Now)                          // ranked steps not available
                    || (T == "space" && walk)
                    || (T == "compasses" && race.NoCompass)
                    || (T == "mapturn" && race.Explore)
                    || (T == "L" && race.Topptur)
                    || (T == "K" && race.NoCompass)
                    || (T == "I" && realistic)
                    || (T == "J" && (realistic || walk || race.Topptur))
                    || (T == "jump" && !Application.isEditor);
                // When exploring there are no controls: the rows about punching, controls and the compass go
                if (race.Explore && (T == "thumb" || T == "punch" || T == "compasses" || T == "I" || T == "J" || T == "K" || T == "L" || T == "R" || T == "S")) off = true;
                if (off) continue;
                // When exploring, 0 brings the map back to you; in a realistic race the wheel only moves the map
                if (T == "zero" && race.Explore) a = Lang.T("kartet tilbake på deg", "the map back on you", "kartan tillbaka på dig");
                if (T == "wheel" && realistic) a = Lang.T("flytt kartet (zoom er ikke lov her)", "move the map (no zoom here)", "flytta kartan (zoom är inte tillåtet här)");
                // Only the keys and the action text are kept, and the id is dropped. The two rows
                // added just below depend on the punch row, so they come right after it and only
                // when it survives the filter. Exploring always removes the punch row, so neither
                // extra row appears then.
                keyRows.Add((k, a));
                // The yellow trail, where it may be hidden
                if (T == "punch" && race.TrailCanHide) keyRows.Add(("T", Lang.T("skru det gule sporet av/på (av: som i et ekte løp uten GPS)", "turn the yellow trail off/on (off: as in a real race without GPS)", "stäng av/på det gula spåret (av: som i ett riktigt lopp utan GPS)")));
                // Going on from a control or viewpoint
                if (T == "punch" && !race.Explore) keyRows.Add((Lang.T("G / klikk på den grønne pilen", "G / click the green arrow", "G / klicka på den gröna pilen"), race.Topptur ? Lang.T("videre fra utsiktspunktet", "on from the viewpoint", "vidare från utsiktspunkten") : Lang.T("videre fra posten (og fra start)", "on from the control (and from the start)", "vidare från kontrollen (och från start)")));
            }
            return keyRows;
        }

        // Which button is under the mouse, -1 if none
        public static int PauseUnderMouse()
        {
            // Tests against the rectangles stored by the last DrawPauseMenu call and returns the
            // first one that contains the mouse. Pointer.Over is called only when a button is hit.
            Vector2 m = MouseNow();
            for (int i = 0; i < pauseRects.Length; i++)
                if (pauseRects[i].Contains(m)) { Pointer.Over(); return i; }
            return -1;
        }

        /// <summary>
        /// Uses the panel rectangle stored by the last DrawPauseMenu call. Before the first draw it
        /// is whatever pausePanel was set to.
        /// </summary>
        public static bool MouseOverPause { get => pausePanel.Contains(MouseNow()); }

        public static void DrawPause(Material shapes, Race race)
        {
            // A stroll shows no clock line. A walk or a topptur passes walk = true, so the third
            // button offers to end the walk instead of giving up the race.
            string line = race.Stroll ? Lang.T("Turen venter på deg.", "Your walk is waiting for you.", "Promenaden väntar på dig.")
                : Lang.T("Klokka står på ", "The clock stands at ", "Klockan står på ") + Race.Fmt(race.Time) + ".";
            DrawPauseMenu(shapes, race.Stroll || race.Topptur, line);
        }

        // The pause menu, shared with the walk
        public static void DrawPauseMenu(Material shapes, bool walk, string line, bool dnf = true)
        {
            // The box is 420 × 330, centred across MapView.Width, with its top at y 375. Every
            // button is placed relative to it. The third button is inset 40 on each side of the
            // 372-wide column (40 + 292 + 40 = 372), which makes it the smaller one.
            Rect box = new Rect((MapView.Width - 420) / 2f, 375f, 420, 330);
            // Stored so that MouseOverPause can test against the panel as it was drawn.
            pausePanel = box;
            // Clicking is measured against the same rectangles that are drawn
            pauseRects[0] = new Rect(box.x + ListAir, box.y + 104, 372, 56f);
            pauseRects[1] = new Rect(box.x + ListAir, box.y + 170, 372, 56f);
            pauseRects[2] = new Rect(box.x + ListAir + 40f, box.y + 238, 292f, 42f);
            // The labels are indexed the same way as pauseRects. The third label is chosen by walk
            // first, and dnf only decides between the two race wordings.
            string[] labels = new string[]
            {
                Lang.T("Fortsett", "Go on", "Fortsätt"),
                Lang.T("Tilbake til meny", "Back to the menu", "Tillbaka till menyn"),
                walk ? Lang.T("Avslutt turen", "End the walk", "Avsluta promenaden")
                   : dnf ? Lang.T("Bryt løpet (DNF)", "Give up the race (DNF)", "Bryt loppet (DNF)")
                   : Lang.T("Bryt løpet", "Give up the race", "Bryt loppet"),
            };
            // The shapes go into one Begin/End batch, in order: the dim layer, then the panel,
            // then the button fills. The selected row (PauseRow) is filled with full purple and
            // the others with purple at alpha 28.
            Gfx.Begin(shapes);
            Gfx.Dim();
            Gfx.Panel(box, 245);
            for (int i = 0; i < 3; i++)
                Gfx.Fill(pauseRects[i], i == PauseRow ? (Color)Gfx.Purple : WithAlpha(Gfx.Purple, 28));
            Gfx.End();

            // The labels are drawn after Gfx.End so that the text sits on top of the shapes.
            Gfx.Label(new Rect(box.x + ListAir, box.y + 16, 372, 40), "Pause", 29.3f, Gfx.Purple, true);
            Gfx.Label(new Rect(box.x + ListAir + 2, box.y + 64, 372, 26), line, 14.7f, Gfx.Ink);
            // The first two buttons use 20 px text and the third uses 16. The selected row's text
            // turns white to stand out against its full purple fill.
            for (int i = 0; i < 3; i++)
                Gfx.Label(pauseRects[i], labels[i], i < 2 ? 20f : 16f,
                    i == PauseRow ? Color.white : Gfx.Ink, true, TextAnchor.MiddleCenter);
        }

        // The banner before the start, with the time left to study the map, and the drone button
        public static void DrawBriefing(Material shapes, Race race, bool ready, double studyLeft = -1)
        {
            // A negative studyLeft (the default is −1) means there is no countdown. Otherwise the
            // remaining time is rounded up, so 2.3 seconds shows as 3.
            string t = studyLeft >= 0 ? Lang.T("Studer kartet: " + Race.Fmt(System.Math.Ceiling(studyLeft)) + " igjen. ENTER starter nå.",
                                              "Study the map: " + Race.Fmt(System.Math.Ceiling(studyLeft)) + " left. ENTER starts now.",
                                              "Studera kartan: " + Race.Fmt(System.Math.Ceiling(studyLeft)) + " kvar. ENTER startar nu.")
                                       : Lang.T("Studer kartet, og trykk ENTER for å starte.", "Study the map, and press ENTER to start.", "Studera kartan och tryck ENTER för att starta.");
            // The banner is as wide as the bold 32 px text plus 60 px of padding. It is centred
            // across the view at y 980.
            float w = Gfx.Measure(t, 32f, true).x + 60;
            Rect r = new Rect((MapView.Width - w) / 2, 980, w, 74);
            Gfx.Begin(shapes);
            Gfx.Panel(r, 235);
            Gfx.End();
            // The text is purple when ready and grey when not.
            Gfx.Label(r, t, 32f, ready ? (Color)Gfx.Purple : (Color)new Color32(160, 150, 165, 255), true, TextAnchor.MiddleCenter);
            // The drone button is cleared on every draw before the early return. This way no click
            // area from an earlier frame remains when the button is not shown.
            FlyButton = Rect.zero;
            if (!ready || !DroneFlightOn) return;
            // The wording depends on whether the flight has already been watched.
            string d = MapView.DroneSeen ? Lang.T("Fly over løypa igjen (F)  ·  løpet går i Gaming mode", "Fly over the course again (F)  ·  the race is in Gaming mode", "Flyg över banan igen (F)  ·  loppet går i Gaming mode")
                : Lang.T("Fly over løypa med drone (F)  ·  bare i Gaming mode", "Fly over the course by drone (F)  ·  Gaming mode only", "Flyg över banan med drönare (F)  ·  bara i Gaming mode");
            float dw = Gfx.Measure(d, 18f, true).x + 48;
            // The button is 50 tall and its top is 62 above the banner's top, so 12 px separate
            // the two.
            FlyButton = new Rect((MapView.Width - dw) / 2, r.y - 62, dw, 50);
            // The hover colour is chosen from the mouse position at draw time.
            Button(shapes, FlyButton, d, 18f, FlyButton.Contains(MouseNow()) ? (Color)new Color32(150, 60, 160, 255) : Gfx.Purple);
        }

        // A clickable rounded button
        private static void Button(Material shapes, Rect r, string text, float px = 16, Color? back = null)
        {
            // The rounded shape goes in its own Begin/End batch before the label is drawn over it.
            // With no colour given, the button is purple.
            Gfx.Begin(shapes);
            Gfx.RoundRect(r, 7, back ?? Gfx.Purple);
            Gfx.End();
            Gfx.Label(r, text, px, Color.white, true, TextAnchor.MiddleCenter);
        }

        // The review of the last leg
        public static void DrawReview(Material shapes, Race race, float centre)
        {
            // On the walk only the button to go on is shown
            if (race.Topptur) { ContinueButton = new Rect(centre - 200, 505, 400f, 70f); Button(shapes, ContinueButton, Lang.T("Fortsett (Enter)", "Continue (Enter)", "Fortsätt (Enter)"), 28f, (Color)new Color32(30, 130, 60, 255)); return; }
            // The card shows race.LastLeg. Leg 0 runs from the start to control 1, and leg n runs
            // from control n to control n + 1.
            Course c = race.Course;
            int leg = race.LastLeg;
            // The leg time is the difference between two cumulative splits. Leg 0 uses its split
            // directly. For example, splits of 95 and 230 give 135 seconds for leg 1.
            double mine = race.Splits[leg] - (leg > 0 ? race.Splits[leg - 1] : 0);
            (double best, float myPath, float rivalPath) = race.LegScores[leg];
            // These two numbers feed both the percent column and the smiley in each row. Note the
            // argument order: the best time comes first, and your own path length comes first.
            int timePercent = Race.Percent(best, mine), pathPercent = Race.Percent(myPath, rivalPath);
            // With five controls, leg 5 runs from control 5 (index 4) to the finish.
            bool final = leg >= c.Controls.Count;
            System.Drawing.PointF from = leg == 0 ? c.Start : c.Controls[leg - 1].Pos, to = final ? c.Finish : c.Controls[leg].Pos;
            // The distance is rounded to the nearest 10 m. For example, 347 becomes 34.7, rounds
            // to 35 and shows as 350. System.Math.Round sends an exact half to the even integer,
            // so 345 shows as 340.
            int metres = (int)System.Math.Round(World.Dist(from, to) / 10f) * 10;
            string fromName = leg == 0 ? Lang.T("Start", "Start", "Start") : Lang.T("Post " + leg, "Control " + leg, "Kontroll " + leg);
            string toName = final ? Lang.T("Mål", "Finish", "Mål") : Lang.T("Post " + (leg + 1), "Control " + (leg + 1), "Kontroll " + (leg + 1));
            string head = fromName + " → " + metres + " m → " + toName;
            // The card is 720 wide and centred on centre, but its left edge never goes below 12.
            Rect card = new Rect(System.Math.Max(12, centre - 360), 339, 720, 402f);
            Color32 ink = new Color32(52, 64, 72, 255);
            // The score rows, the percent column, the smileys, and the legend of the two trails below
            float rowY = card.y + 188;
            float percentX = card.x + 200, smileyX = card.x + 330;
            float legendY = rowY + 84 + 34;
            Gfx.Begin(shapes);
            Gfx.Panel(card, 240);
            // Three hairlines mark the top, the middle and the bottom of the two score rows. They
            // run from the left margin to 40 past the smiley column.
            for (int i = 0; i <= 2; i++)
                Gfx.Fill(new Rect(card.x + 28, rowY + i * 42, smileyX + 40 - card.x - 28, 1.5f), (Color)new Color32(52, 64, 72, 90));
            // The smileys are centred vertically in their rows: 21 is half of 42, and 63 is 42 +
            // 21.
            Gfx.Smiley(new Vector2(smileyX + 14, rowY + 21), 14, timePercent, 1f);
            Gfx.Smiley(new Vector2(smileyX + 14, rowY + 63), 14, pathPercent, 1f);
            // Where you ran: yellow on a dark edge; the fastest route: green
            Gfx.Line(null, new Vector2(card.x + 28, legendY), new Vector2(card.x + 78, legendY), 7f, (Color)new Color32(40, 30, 0, 170));
            Gfx.Line(null, new Vector2(card.x + 28, legendY), new Vector2(card.x + 78, legendY), 4.5f, (Color)new Color32(255, 225, 0, 255));
            Gfx.Line(null, new Vector2(card.x + 250, legendY), new Vector2(card.x + 300, legendY), 5f, (Color)new Color32(20, 160, 50, 235));
            Gfx.End();
            Gfx.Label(new Rect(card.x + 28, card.y + 18, 664, 40), head, 29.3f, Gfx.Purple, true);
            // Game time is the raw leg time, rounded to whole seconds. Race time is the leg time
            // passed through NormalisedLeg.
            Gfx.Label(new Rect(card.x + 28, card.y + 66, 664, 30), Lang.T("Spilletid: ", "Game time: ", "Speltid: ") + Race.Fmt(System.Math.Round(race.PlayedLeg(leg))), 20f, Gfx.Ink);
            string raceTime = Lang.T("Konkurransetid: ", "Race time: ", "Tävlingstid: ") + Race.Fmt(race.NormalisedLeg(mine));
            Gfx.Label(new Rect(card.x + 28, card.y + 98, 664, 30), raceTime, 20f, Gfx.Ink);
            // The help mark is placed 18 px past the measured text and centred on the 30-high row
            // (+15).
            HelpMark(shapes, new Vector2(card.x + 28 + Gfx.Measure(raceTime, 20f, false).x + 18, card.y + 98 + 15), 1f, null);
            // Pace is per kilometre of the straight line along the leg
            string pace = Lang.T("Kilometertid: ", "Pace: ", "Kilometertid: ") + Race.KmPace(race.NormalisedLeg(mine), World.Dist(from, to) / 1000f);
            Gfx.Label(new Rect(card.x + 28, card.y + 130, 664, 30), pace, 20f, Gfx.Ink);
            HelpMark(shapes, new Vector2(card.x + 28 + Gfx.Measure(pace, 20f, false).x + 18, card.y + 130 + 15), 1f, PaceHelp);
            Gfx.Label(new Rect(card.x + 28, rowY, 170, 42), Lang.T("Tid", "Time", "Tid"), 22f, ink, true, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(percentX, rowY, 110, 42), timePercent + " %", 22f, ink, true, TextAnchor.MiddleRight);
            Gfx.Label(new Rect(card.x + 28, rowY + 42, 170, 42), Lang.T("Veivalg", "Route choice", "Vägval"), 22f, ink, true, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(percentX, rowY + 42, 110, 42), pathPercent + " %", 22f, ink, true, TextAnchor.MiddleRight);
            Gfx.Label(new Rect(card.x + 90, legendY - 14, 150, 28), Lang.T("der du løp", "where you ran", "där du sprang"), ReviewPx, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(card.x + 312, legendY - 14, 180, 28), Lang.T("raskeste vei", "fastest route", "snabbaste vägen"), ReviewPx, Gfx.Ink, false, TextAnchor.MiddleLeft);
            bool rerun = race.CanRerun;
            // With a rerun on offer, two 350-wide buttons sit side by side with a 20 px gap (from
            // −360 to −10 and from +10 to +360 around the card's centre). Otherwise a single
            // 460-wide button is centred.
            ContinueButton = rerun ? new Rect(card.center.x - 360, card.yMax + 18, 350, 70) : new Rect(card.center.x - 230, card.yMax + 18, 460, 70);
            Button(shapes, ContinueButton, Lang.T("Tilbake til løpet (Enter)", "Back to the race (Enter)", "Tillbaka till loppet (Enter)"), rerun ? 24 : 28, (Color)new Color32(30, 130, 60, 255));
            // The rerun button is set to Rect.zero when no rerun is offered, so a click cannot hit
            // a button left over from an earlier review.
            RerunButton = rerun ? new Rect(card.center.x + 10, card.yMax + 18, 350, 70) : Rect.zero;
            if (rerun)
                Button(shapes, RerunButton, Lang.T("Løp strekket på nytt (R)", "Run the leg again (R)", "Spring sträckan igen (R)"), 24, (Color)new Color32(40, 90, 170, 255));
        }
    }
}

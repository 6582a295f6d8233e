// The drawing of the menu screen: the root menu, the tour pages, the version line, the head link,
// the chosen values shown on the root rows, the saved language and the flags.
namespace GameOrient
{
    using System;
    using System.IO;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;

    internal sealed partial class Menus
    {
        /// <summary>
        /// Draws one page for three different pages (Vandring, VandringKart and Kompass): the
        /// panel, the title, the picture, a page-specific text and the Back and Start buttons.
        /// VandringNumber picks both the panel size and the picture, so all three pages share the
        /// same layout code.
        /// </summary>
        void DrawVandring(Material shapes)
        {
            // A walk on a district's own map, or the compass lesson: one panel with the Start button.
            int number = VandringNumber;
            Rect panel = VandringPanel(number);
            Rect start = StartButton(panel);
            // Start is the only entry in drawnRows on this page. The Back button is kept apart in
            // drawnBack.
            drawnRows = new Rect[] { start };

            // The panel is filled inside its own Begin/End pair because Gfx.Label is called
            // outside any Begin/End here. Shapes are drawn first so the text lands on top.
            Gfx.Begin(shapes); Gfx.Panel(panel, 245); Gfx.End();
            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16f, panel.width - 2f * ListAir, 40f),
                DemoTitle(Now), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);

            DrawDemoPicture(panel, number);
            // Under the picture: what the page is about. The compass lesson also gets a compass
            // laid over the picture.
            float pict = DemoPictureH(number);
            // The compass is only laid over the picture when the picture has height. With pict at
            // zero there is nothing to lay it on.
            if (Now == Page.Kompass && pict > 0f)
            {
                // The compass centre is placed inside a 16:9 box as wide as the panel's inner
                // width. It sits 60% across and 80% down from the box top at panel.y + 64. With an
                // inner width of 640 the box is 360 high, so the centre lands 384 across and 288
                // below that top.
                float boxW = panel.width - 2f * ListAir, boxH = boxW * 9f / 16f, cx = panel.x + ListAir + boxW * 0.6f;
                Vector2 c = new Vector2(cx, panel.y + 64f + boxH * 0.8f);
                // The bearing of 72 degrees becomes the direction (sin, -cos), so 0 degrees points
                // up the screen. At 72 degrees that gives roughly (0.95, -0.31), up and to the
                // right. Both angle arguments are converted to radians before the call.
                float to = 72f * Mathf.Deg2Rad, nod = -12f * Mathf.Deg2Rad;
                Gfx.Begin(shapes);
                MapView.CompassShape(c, new Vector2(Mathf.Sin(to), -Mathf.Cos(to)), 1.15f, nod,
                    (byte)150, nod, null, 0.8f);
                Gfx.End();
            }
            // Three texts are chosen here: Kompass gets the lesson text, Vandring gets the tour
            // text with the map's name, and every other page (VandringKart) gets the text about
            // the five blue rings.
            bool onTour = Now == Page.Vandring;
            string mapName = VandringMap.Name;
            // The body text starts below the picture, at panel.y + 76 + pict, and is 130 high. It
            // therefore ends at 206 + pict, which is where the note below begins.
            Gfx.Label(new Rect(panel.x + 30f, panel.y + 76f + pict, panel.width - 60f, 130f),        
                Now == Page.Kompass ? Lang.T("Med kompasset finner du fram.\n\nLær det steg for steg, i ditt eget tempo.\n\nSett kursen på kartet, og gå rett på posten.", "With the compass you find your way.\n\nLearn it step by step, at your own pace.\n\nSet the bearing on the map, and walk straight to the control.", "Med kompassen hittar du rätt.\n\nLär dig steg för steg, i din egen takt.\n\nSätt kursen på kartan, och gå rakt på kontrollen.")
                : onTour ? Lang.T("En rolig tur i skogen på kartet «" + mapName + "», med kart og kompass: start, 4 lette poster og mål, uten klokke og uten resultater. Kartet er alltid fremme, og et gult spor viser hvor du har gått. Løypa er den samme hver gang.", "A quiet walk in the forest on the map «" + mapName + "», with map and compass: start, 4 easy controls and the finish, with no clock and no results. The map is always out, and a yellow trail shows where you have walked. The course is the same every time.", "En lugn promenad i skogen på kartan «" + mapName + "», med karta och kompass: start, 4 lätta kontroller och mål, utan klocka och utan resultat. Kartan är alltid framme, och ett gult spår visar var du har gått. Banan är densamma varje gång.")
                : Lang.T("En rolig tur i terrenget hvor du med piltaster kan vandre i terrenget.\nDu vil samtidig se at det tegnes en gul stripe på kartet som markerer hvor du går.\nFinn de 5 stedene som er merket med blå ring på kartet.", "A quiet walk where you wander through the terrain with the arrow keys.\nAt the same time you will see a yellow line drawn on the map, marking where you walk.\nFind the 5 places marked with a blue ring on the map.", "En lugn tur där du vandrar i terrängen med piltangenterna.\nSamtidigt ser du att en gul linje ritas på kartan som visar var du går.\nHitta de 5 platserna som är markerade med blå ring på kartan."),
                SymTextPx, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            // An empty or null Note draws nothing, so the note line only appears when something
            // has set it.
            if (!string.IsNullOrEmpty(Note))
                Gfx.Label(new Rect(panel.x + 30f, panel.y + 206f + pict, panel.width - 60f, 26f),
                    Note, 14f, Gfx.Purple, false, TextAnchor.UpperLeft, true);

            // drawnBack is stored before drawing, so the same rectangle drawn here is the one kept
            // for later use.
            drawnBack = BackButton(panel, true);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            MenuButton(shapes, start, Lang.T("Start (Enter)", "Start (Enter)", "Starta (Enter)"), SymNamePx);
        }

        /// <summary>
        /// Reads the Topptur page's keys and clicks for one frame. It returns MenuAct.Start with
        /// the seed filled only when Start is chosen. On every other path the out value stays 0.
        /// </summary>
        MenuAct ToppturKeys(Keyboard k, out int seed)
        {
            seed = 0;
            // Topptur is one run: Start begins it on the first fixed map, Back returns to the demos.
            Rect panel = ToppturPanel();
            Rect start = StartButton(panel);
            // Back is tested before Start. If Escape and Enter arrive in the same frame, the page
            // goes back to the demos and does not start a run. The rectangles are rebuilt from
            // ToppturPanel, matching the ones DrawTopptur draws.
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(panel, true)))
            { Open(Page.Demo); return MenuAct.None; }
            if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(start))
            { seed = Maps.Fixed[0].Seed; return MenuAct.Start; }
            return MenuAct.None;
        }

        // Topptur: one panel with the Start button, a text about the climb and the best time.
        void DrawTopptur(Material shapes)
        {
            Rect panel = ToppturPanel();
            Rect start = StartButton(panel);
            drawnRows = new Rect[] { start };

            Gfx.Begin(shapes); Gfx.Panel(panel, 245); Gfx.End();
            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16f, panel.width - 2f * ListAir, 40f),
                DemoTitle(Page.Topptur), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
            // Picture number 3 is passed to both DrawDemoPicture and DemoPictureH. The text offset
            // below then matches the picture actually drawn.
            DrawDemoPicture(panel, 3); // Topptur's picture
            float pict = DemoPictureH(3);
            string peak = "Kvitnuten";
            // The climb text is 200 high, starting at 76 + pict. The best-time line is placed at
            // 280 + pict, just below it.
            Gfx.Label(new Rect(panel.x + 30f, panel.y + 76f + pict, panel.width - 60f, 200f),
                Lang.T("Start i dalbunnen og gå opp til toppen av " + peak + " i skumringen, i ditt eget tempo. Nyt utsikten underveis: klokka står stille ved hvert utsiktspunkt. Følg med på den gule streken på kartet, som viser hvor du har gått. Da blir du kjent med sammenhengen mellom kart og terreng. Din beste tid blir lagret, så du kan prøve å slå deg selv.", "Start in the valley bottom and climb to the summit of " + peak + " at dusk, at your own pace. Enjoy the view on the way: the clock stops at each viewpoint. Keep an eye on the yellow line on the map, which shows where you have walked. That way you get to know how the map and the terrain fit together. Your best time is kept, so you can try to beat yourself.", "Starta i dalbotten och gå upp till toppen av " + peak + " i skymningen, i ditt eget tempo. Njut av utsikten på vägen: klockan står still vid varje utsiktspunkt. Följ den gula linjen på kartan, som visar var du har gått. Då lär du känna sambandet mellan karta och terräng. Din bästa tid sparas, så du kan försöka slå dig själv."),
                SymTextPx, Gfx.Ink, false, TextAnchor.UpperLeft, true);

            // The null-conditional covers the case where the records object is missing. The check
            // after it covers the case where there are no runs yet. In both cases the best-time
            // line is left out.
            ToppturRun best = ToppturRecords?.Best;
            if (best != null)
            {
                // The count shown is the number of stored runs in ToppturRecords, next to the
                // single best time.
                Gfx.Label(new Rect(panel.x + 30f, panel.y + 280f + pict, panel.width - 60f, 26f),
                    Lang.T("Din beste tid: " + Race.Fmt(best.Time) + " (" + ToppturRecords.Count + " turer)", "Your best time: " + Race.Fmt(best.Time) + " (" + ToppturRecords.Count + " climbs)", "Din bästa tid: " + Race.Fmt(best.Time) + " (" + ToppturRecords.Count + " turer)"),
                    SymTextPx, Gfx.Purple, true, TextAnchor.MiddleLeft);
            }

            drawnBack = BackButton(panel, true);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            MenuButton(shapes, start, Lang.T("Start (Enter)", "Start (Enter)", "Starta (Enter)"), SymNamePx);
        }

        // One menu photo, loaded at first use and kept for the session;
        // null if the file is missing or won't load - the caller keeps its own picture then.
        static Texture2D MenuPhoto(string name)
        {
            // A name already tried returns its cached entry, even when that entry is null. A
            // missing or unreadable photo is therefore looked up only once per session.
            if (menuPhotos.TryGetValue(name, out Texture2D t))
                return t;
            // The null is stored before any file work. Both early returns below (no path, failed
            // decode) leave the name cached as missing.
            menuPhotos[name] = null; // missing stays missing (one check)
            string path = GroundTextures.PhotoFile(name);
            if (path == null)
                return null;
            // The 2×2 size is only a placeholder, because LoadImage replaces the size and pixels
            // with the decoded image. Mipmaps are requested so trilinear filtering has levels to
            // blend when the photo is scaled down.
            Texture2D photo = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            if (!photo.LoadImage(File.ReadAllBytes(path)))
            {
                // A texture that fails to decode is destroyed, so it does not linger. The cache
                // keeps the null stored above.
                UnityEngine.Object.Destroy(photo);
                return null;
            }
            // This flag keeps Unity's unused-asset sweep from unloading the photo. The cached
            // reference then stays valid for the session.
            photo.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return menuPhotos[name] = photo;
        }

        static Texture2D SteinbuPhoto()
        {
            return MenuPhoto("steinbuasen");
        }

        /// <summary>
        /// Returns true when any of the given keys went down this frame. With no keys given it
        /// returns false.
        /// </summary>
        static bool Pressed(params KeyControl[] keys)
        {
            foreach (KeyControl k in keys)
                if (k.wasPressedThisFrame)
                    return true;
            return false;
        }

        /// <summary>
        /// Draws one frame of the whole menu. First comes the backdrop, then a veil or dim, then
        /// exactly one page chosen from Now, and last the compass note, which lies over the page.
        /// </summary>
        public void DrawMenu(Material shapes, ResultStore results, RunResult last)
        {
            LearnStepTimes();
            float ui = MapView.Ui;

            // The backdrop behind everything: the home-place photo on the scale page, else the lent picture;
            // not while a race is paused or the weather stands behind.
            {
                // On the Scale page the home-place photo is used when it loads. Otherwise, as on
                // every other page, the Background picture is used. Either may be null, and then
                // no backdrop is drawn.
                Texture pic = Now == Page.Scale ? (SteinbuPhoto() ?? Background) : Background;
                // GUI.DrawTexture gets the layout size multiplied by MapView.Ui. The Gfx calls
                // below use the unscaled layout, which is 1080 units high.
                if (pic != null && !InRace && !WeatherBehind)
                    GUI.DrawTexture(new Rect(0f, 0f, MapView.Width * ui, 1080f * ui), pic, ScaleMode.ScaleAndCrop);
            }

            Gfx.Begin(shapes);
            // When the weather stands behind, nothing is laid over it. During a paused race the
            // view is dimmed. Otherwise a dark green fill is drawn: translucent (alpha 70) when a
            // backdrop picture exists, and fully opaque when there is none.
            if (!WeatherBehind)
                { if (InRace) Gfx.Dim(); // a paused race is dimmed behind the menu
                          else Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f),
                              Background != null ? new Color32(20, 24, 20, 70) : new Color32(28, 34, 28, 255)); }
            Gfx.End();

            // The weather page draws its waiting weather first, behind the list.
            if (Now == Page.Weather && !WeatherBehind) DrawWeatherWaiting(shapes);

            // The first matching test picks the page. The explicit pages above the SettingsOn test
            // win over it, so a page that is both listed here and has settings is drawn by its own
            // method.
            if (Now == Page.Main) DrawMain(shapes);
            else if (Now == Page.CourseMode) DrawModes(shapes);
            else if (Now == Page.Course) DrawCourse(shapes);
            else if (Now == Page.Demo) DrawDemo(shapes);
            else if (Now == Page.MapSymbols) DrawMapSymbols(shapes);
            else if (Now == Page.Tips) DrawTips(shapes);
            else if (Now == Page.OwnPlan) DrawOwn(shapes);
            else if (Now == Page.Settings) DrawSettingsMenu(shapes);
            else if (Now == Page.CompassChoice) DrawCompassChoice(shapes);
            else if (Now == Page.Mouse) DrawMouse(shapes);
            else if (Now == Page.ResultsMenu) DrawResultsMenu(shapes);
            else if (Now == Page.Topptur) DrawTopptur(shapes);
            else if (Now == Page.Vandring || Now == Page.VandringKart || Now == Page.Kompass) DrawVandring(shapes);
            else if (Now == Page.Workshop || Now == Page.MapMaker)
            {
                // CheckMakerDone runs after the workshop or maker page is drawn. The done panel is
                // then drawn last, on top of that page.
                if (Now == Page.Workshop) DrawWorkshop(shapes); else DrawMaker(shapes);
                CheckMakerDone();
                if (MakerDoneUp) DrawMakerDone(shapes);
            }
            else if (Now == Page.Weather) DrawWeatherList(shapes);
            else if (SettingsOn(Now).Length > 0) DrawSettings(shapes);
            else if (Now == Page.Input) DrawInput(shapes);
            else if (Now == Page.Results) DrawResultsDialog(shapes);
            else if (Now == Page.Help) DrawHelp(shapes);
            else if (Now == Page.Privacy) DrawPrivacy(shapes);
            else if (Now == Page.About) DrawAbout(shapes);
            else if (Now == Page.Jump) DrawJump(shapes);
            else if (Now == Page.Backdrops) DrawBackdrops(shapes);
            else if (Now == Page.Reset) DrawReset(shapes);
            else if (Now == Page.Quit) DrawQuit(shapes);
            else if (Now == Page.Developer) DrawDeveloper(shapes);
            else if (Now == Page.Avoid) DrawAvoid(shapes);
            else DrawEmpty(shapes); // pages not written yet
            // The note is tested after the page switch, so it covers whichever page is showing.
            if (KompassNoteOpen) DrawKompassNote(shapes);
        }

        /// <summary>
        /// The note is never shown during a race, even when KompassNote is set.
        /// </summary>
        bool KompassNoteOpen => KompassNote && !InRace;

        void DrawKompassNote(Material shapes)
        {
            string text = Lang.T("I spillet har vi automatisert kompassrutinen litt for deg, da dette vil gi litt bedre flyt i spillet.\n\nDu slipper å sette kompasset i riktig retning på kartet, og du slipper å snu kompasshuset slik at linjene matcher nordmeridianen.", "In the game we have automated the compass routine a little for you, as this gives a better flow in the game.\n\nYou don't have to set the compass in the right direction on the map, and you don't have to turn the housing so the lines match the north meridian.", "I spelet har vi automatiserat kompassrutinen lite åt dig, eftersom det ger lite bättre flyt i spelet.\n\nDu slipper att lägga kompassen i rätt riktning på kartan, och du slipper att vrida kompasshuset så att linjerna matchar nordmeridianen.");
            // The text is measured at 648 wide, which is the 720 box minus 36 on each side. The
            // box height can then follow the text.
            float textH = Gfx.Tall(text, ReviewPx, 648f);
            // The height is a 36 top margin, the text, a 30 gap, the 50-high button and a 36
            // bottom margin. With a text 200 high the box is 352 high and is centred vertically in
            // 1080.
            float boxH = 36f + textH + 30f + 50f + 36f;
            Rect box = new Rect((MapView.Width - 720f) / 2f, (1080f - boxH) / 2f, 720f, boxH);
            // The 240-wide button starts 240 in from the 720-wide box's left edge, which centres
            // it. It sits 36 above the box bottom.
            Rect accept = new Rect(box.x + 240f, box.yMax - 36f - 50f, 240f, 50f);
            Gfx.Begin(shapes);
            Gfx.Dim();
            Gfx.Panel(box, 250);
            Gfx.End();
            Gfx.Label(new Rect(box.x + 36f, box.y + 36f, 648f, textH + 4f),
                text, ReviewPx, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            MenuButton(shapes, accept, "OK (Enter)", SymNamePx);
        }

        // The root menu: the numbered rows, the game's name above them, the flags along the top.
        void DrawMain(Material shapes)
        {
            // Draws the root menu in two passes. All row fills and the flags are drawn in one
            // Begin/End, then all labels after it, so no fill covers a label.
            Rect panel = MainPanel();
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 240);
            for (int i = 0; i < MainRows; i++)
            {
                bool on = Enabled(MainItem(i));
                // A disabled row gets a faint grey fill, the selected row gets full purple, and
                // every other enabled row gets purple at alpha 28.
                Gfx.Fill(ItemRect(i), !on ? (Color)new Color32(120, 120, 120, 22)
                    : i == mainRow ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
            }
            DrawFlags();
            Gfx.End();
            DrawHeadLink(shapes, panel);
            { Color32 grey = new Color32(160, 158, 150, 255);
              for (int i = 0; i < MainRows; i++)
              {
                  // MainItem maps the row position to an item. The number shown below is i + 1,
                  // the row's place on screen, not the item's own number.
                  int item = MainItem(i);
                  Rect row = ItemRect(i);
                  Color label = !Enabled(item) ? (Color)grey : i == mainRow ? Color.white : Gfx.Ink;
                  // Item 3 uses SettingsName instead of its ItemName. The DevItem row also carries
                  // the build version after a dot.
                  string name = (item == 3 ? SettingsName : ItemName(item))
                                + (item == DevItem ? "   ·   " + Demo.Version : "");
                  // Rows that only work during a race say so.
                  if (!Enabled(item) && !StartMenuOnly(item)) name += Lang.T("  (bare under løpet)", "  (only during a race)", "  (bara under loppet)");
                  Gfx.Label(new Rect(row.x + 18f, row.y, 40f, row.height), $"{i + 1}.", 18f, label,
                      true, TextAnchor.MiddleLeft);
                  Gfx.Label(new Rect(row.x + 58f, row.y, row.width - 70f, row.height), name, 18f, label,
                      true, TextAnchor.MiddleLeft);
                  // An item's page is taken as item + 1. No chosen value is shown for DevItem,
                  // item 3 or the Course page. Every other row shows what Chosen returns for its
                  // page, which may be empty.
                  string shown = item == DevItem || item == 3 || (Page)(item + 1) == Page.Course ? "" : Chosen((Page)(item + 1));
                  // The value column starts at least 330 in. A name measuring 200 gives 58 + 200 +
                  // 20 = 278, so it starts at 330. A name measuring 300 pushes it to 378.
                  float nameW = Math.Max(330f, 58f + Gfx.Measure(name, 18f, true).x + 20f);
                  if (shown != "")
                      Gfx.Label(new Rect(row.x + nameW, row.y, row.width - nameW - 18f, row.height), shown, SymTextPx,
                          i == mainRow ? (Color)new Color32(235, 225, 240, 255) : Gfx.Hint,
                          false, TextAnchor.MiddleRight);
              } }
            // The mastery bar and the latest gain are drawn before the version line. The gain
            // takes the right half of the same strip that DrawVersion uses.
            DrawMastery(shapes, panel);
            DrawVersion(new Rect(panel.x + ListAir, panel.yMax - VersionH - 8f, panel.width - 2f * ListAir, VersionH), shapes);
            // During a paused race two extra buttons appear. The first reads as giving up with a
            // DNF when RaceCanBreak is true, and as ending the race when it is false.
            if (InRace)
            {
                MenuButton(shapes, EndRaceButton(), RaceCanBreak ? Lang.T("Bryt løpet (DNF)", "Give up the race (DNF)", "Bryt loppet (DNF)") : Lang.T("Avslutt løpet", "End the race", "Avsluta loppet"), SymNamePx);
                MenuButton(shapes, RaceButton(), Lang.T("Tilbake til løpet (Esc)", "Back to the race (Esc)", "Tillbaka till loppet (Esc)"), SymNamePx);
            }
        }

        // How much of the game the learner has mastered - a percentage bar on the root menu, and the
        // latest gain beside the version line.
        void DrawMastery(Material shapes, Rect r)
        {
            // Mastery.Score is used as a percentage of the 220-wide bar.
            int pct = Mastery.Score;
            Rect bar = new Rect(r.x + ListAir, r.y + 50f, 220f, 10f);

            Gfx.Begin(shapes);
            Gfx.RoundRect(bar, bar.height / 2f, new Color32(225, 220, 208, 255), 15);
            // The filled part is never narrower than the bar's height, so a small score still
            // draws a full round end. For example, 3% gives 6.6, which is widened to 10, and 50%
            // gives 110.
            if (pct > 0) Gfx.RoundRect(new Rect(bar.x, bar.y,
                Mathf.Max(bar.height, bar.width * pct / 100f), bar.height), bar.height / 2f, Gfx.Purple, 15);
            Gfx.End();
            Gfx.Label(new Rect(bar.x, r.y + 20f, 260f, 26f),
                Lang.T($"Du mestrer {pct} % av spillet", $"You master {pct} % of the game",
                    $"Du behärskar {pct} % av spelet"), SymTextPx, Gfx.Purple, true, TextAnchor.MiddleLeft);
            // A null gain draws nothing on the right of the version line.
            string gain = Mastery.LastGain; // the latest gain, if any
            if (gain != null) Gfx.Label(new Rect(r.x + r.width / 2f, r.yMax - VersionH - 8f, r.width / 2f - ListAir, 24f),
                gain, 14f, Gfx.Purple, false, TextAnchor.MiddleRight);
        }

        // The version line - and, if a newer build is out, its number over a slow gold pulse; the number
        // is a link, underlined under the mouse.
        void DrawVersion(Rect r, Material shapes)
        {
            // versionLink is reset every frame. When the build is up to date, no stale clickable
            // area is left from an earlier frame.
            string v = Application.version.Trim();
            versionLink = Rect.zero;
            // When UsageLog.Latest is null, a localised "unknown" text is shown in the place of
            // the latest version.
            string latest = UsageLog.Latest ?? Lang.T("ukjent (ikke kontakt med serveren ennå)", "unknown (no contact with the server yet)", "okänd (ingen kontakt med servern ännu)");
            if (!UsageLog.Behind)
            {
                Gfx.Label(new Rect(r.x, r.y, r.width, 24f),
                    Lang.T("Versjon: " + v + " - Siste versjon: " + latest, "Version: " + v + " - Latest version: " + latest, "Version: " + v + " - Senaste version: " + latest),
                    15f, Gfx.Hint, false, TextAnchor.MiddleLeft);
                return;
            }
            string pre = Lang.T("Versjon: " + v + " - Siste versjon: ", "Version: " + v + " - Latest version: ", "Version: " + v + " - Senaste version: ");
            // The pulse: a two-second cycle, eased at both ends.
            float t = 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI);
            t = t * t * (3f - 2f * t);
            // The latest number is measured in bold, because it is drawn bold. The prefix is
            // measured in regular weight and sets where the number starts.
            float startX = r.x + Gfx.Measure(pre, 15f, false).x;
            float w = Gfx.Measure(latest, 15f, true).x;
            Gfx.Begin(shapes);
            // The gold halo reaches 6 past the number on each side. Its alpha follows the pulse,
            // up to 0.45.
            Gfx.RoundRect(new Rect(startX - 6f, r.y + 1f, w + 12f, 22f), 11f, new Color(1f, 0.82f, 0.25f, 0.45f * t), 15);
            Gfx.End();
            Gfx.Label(new Rect(r.x, r.y, r.width, 24f), pre, 15f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            // The clickable area is the same size as the halo, but spans the full 24-high line.
            versionLink = new Rect(startX - 6f, r.y, w + 12f, 24f);
            bool hot = versionLink.Contains(MousePoint(out bool _));
            // Under the mouse the number turns a fixed dark purple. Otherwise its colour drifts
            // between Ink and Purple in step with the pulse.
            Color ink = hot ? (Color)new Color32(110, 20, 120, 255) : Color.Lerp(Gfx.Ink, Gfx.Purple, t);
            Gfx.Label(new Rect(startX, r.y, w + 4f, 24f), latest, 15f, ink, true, TextAnchor.MiddleLeft);
            if (hot)
            {
                Gfx.Begin(shapes);
                // The underline starts at the number's left edge and is exactly as wide as the
                // measured number, not the wider halo.
                Gfx.Fill(new Rect(startX, r.y + 20f, w, 1.5f), ink);
                Gfx.End();
            }
        }

        // The game's name over the root menu, a link to the site.
        void DrawHeadLink(Material shapes, Rect r)
        {
            // Centred at the top; underlined under the mouse.
            Vector2 teksts = Gfx.Measure("GameOrient", 32f, true);
            // headLink is rebuilt each frame from the measured bold title, so the clickable area
            // matches the drawn text width.
            headLink = new Rect(r.center.x - teksts.x / 2f, r.y + 18f, teksts.x, 44f);
            bool hot = headLink.Contains(MousePoint(out bool _));
            Color on = hot ? (Color)new Color32(110, 20, 120, 255) : Gfx.Purple;
            Gfx.Label(headLink, "GameOrient", 32f, on, true, TextAnchor.MiddleCenter);
            if (hot)
            {
                Gfx.Begin(shapes);
                // The underline sits 18.56 below the title's centre, inside the 44-high rectangle.
                Gfx.Fill(new Rect(headLink.x, headLink.center.y + 18.56f, headLink.width, 2f), on);
                Gfx.End();
            }
        }

        /// <summary>
        /// The Norwegian and Swedish codes get one address, and every other language code gets the
        /// other.
        /// </summary>
        static string SiteUrl => Lang.Code is "no" or "sv" ? "https://forest-compass.example" : "https://forest-compass.example/en"; // the site in the learner's language

        // What is chosen on a root row's page - shown after the row's name, smaller, to the right.
        string Chosen(Page p)
        {
            // Each case builds a short text for one page. Cases that read settings return an empty
            // string when Settings is null.
            Settings s = Settings;
            switch (p)
            {
                // A ranked course shows its full title marked as a Steam competition. Otherwise
                // the text is the course map's name (empty when SlotMap returns null), then either
                // the walk label or the lower-cased course type.
                case Page.Course: return RankedChoice is RankedCourse r
                    ? r.FullTitle + Lang.T(", Steam-konkurranse", ", Steam competition", ", Steam-tävling")
                    : SlotMap(CourseMap)?.Name + ", " + (Stroll ? Lang.T("tur", "walk", "promenad") : Spec.Title.ToLowerInvariant());
                // The name being made is only shown while a map is being made into a valid slot
                // (makingSlot of 0 or more).
                case Page.Workshop: return MakingMap && makingSlot >= 0 ? Lang.T("lager «" + makingName + "» …", "making «" + makingName + "» …", "skapar «" + makingName + "» …") : "";
                // The space in the custom format is a literal group separator, so a scale of 15000
                // shows as "1:15 000".
                case Page.Scale: return s != null ? string.Format("1:{0:# ###}", s.MapScale) : "";
                case Page.Speed: return s != null ? Race.Times(s.PaceSeconds) + Lang.T(", din løpshastighet ", ", your running speed ", ", din löphastighet ") + Race.Fmt(Race.RealPace) + " /km" : "";
                // Backdrop 0 means no scenery. Any other index is looked up in BackdropNames.
                // Music is only mentioned when the volume is above zero and music is on.
                case Page.Scenery: return Quality.Names[(int)Quality.Now].ToLowerInvariant() + " " + Lang.T("grafikk", "graphics", "grafik")
                    + (s == null ? "" : BackdropOf(s) == 0 ? Lang.T(", ingen kulisser", ", no scenery", ", inga kulisser") : ", " + BackdropNames[BackdropOf(s)]) + Lang.T(", lyd ", ", sound ", ", ljud ") + $"{ForestSound.Volume}"
                    + (ForestSound.Volume > 0 && ForestSound.MusicOn ? Lang.T(", musikk", ", music", ", musik") : "");
                case Page.Weather: return s != null ? WeatherLabel(WeatherChoices[WeatherIndex(s)]) : "";
                case Page.CompassChoice: return MapView.LineCompass ? Lang.T("linjekompass", "compass bar", "linjekompass") : Lang.T("vanlig kompass", "ordinary compass", "vanlig kompass");
                case Page.Mouse: return (MouseSettings.Steer
                    ? Lang.T("styrer blikket", "steers the gaze", "styr blicken")
                    : Lang.T("drar i bildet", "drags the picture", "drar i bilden"))
                    + Lang.T(", fart ", ", speed ", ", fart ") + string.Format("{0} %", MouseSettings.Speed)
                    + (MouseSettings.Turns
                        ? Lang.T(", snur sideveis", ", turns sideways", ", vänder i sidled")
                        :  "");
                case Page.Timing: return Race.HoldClock
                        ? Lang.T("stopp klokka på", "stop the clock on", "stoppa klockan på")
                        : Lang.T("stopp klokka av", "stop the clock off", "stoppa klockan av");
                default: return "";
            }
        }


        /// <summary>
        /// Pages are numbered one above their item, so a page value of 5 shows item 4's number and
        /// name.
        /// </summary>
        void DrawEmpty(Material shapes)
        {
            Rect panel = EmptyPanel();
            Gfx.Begin(shapes); Gfx.Panel(panel, 245); Gfx.End();
            int item = (int)Now;
            Gfx.Label(new Rect(panel.x + 28f, panel.y + 22f, panel.width - 56f, 44f),
                $"{Num(item - 1)}. {Items[item - 1]}", 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(panel.x + 30f, panel.y + 90f, panel.width - 60f, 60f),
                Lang.T("Kommer senere.", "Coming later.", "Kommer senare."), SymTextPx, Gfx.Hint, false, TextAnchor.UpperLeft);
            MenuButton(shapes, BackButton(panel, false), BackLabel, SymNamePx);
        }

        // The chosen interface language, as saved; English on the first run.
        public static void LoadLanguage()
        {
            // When no language has ever been saved, English is used.
            Lang.Code = PlayerPrefs.HasKey("GameOrient.Language") ? PlayerPrefs.GetString("GameOrient.Language") : "en";
        }

        // Sets the interface language and saves it.
        static void SetLanguage(string code)
        {
            Lang.Code = code;
            // The language is saved to PlayerPrefs at once. Save writes it out straight away, so
            // the choice survives even if the game exits soon after.
            PlayerPrefs.SetString("GameOrient.Language", Lang.Code);
            PlayerPrefs.Save();
        }

        // The three flags along the top right: English rightmost, then Swedish, then Norwegian.
        Rect BritainFlag => new Rect(MainPanel().xMax - ListAir - BritainW, MainPanel().y + 22f, BritainW, 30f);

        /// <summary>
        /// Each flag is placed to the left of the one after it, separated by FlagGap. Moving or
        /// resizing the British flag shifts the other two with it. All three share the same top and
        /// height.
        /// </summary>
        Rect SwedenFlag => new Rect(BritainFlag.x - FlagGap - SwedenW, MainPanel().y + 22f, SwedenW, 30f);

        /// <summary>
        /// The Norwegian flag's x depends on SwedenFlag, which in turn depends on BritainFlag, so
        /// MainPanel is computed several times for this one rectangle.
        /// </summary>
        Rect NorwayFlag => new Rect(SwedenFlag.x - FlagGap - NorwayW, MainPanel().y + 22f, NorwayW, 30f);
    }
}

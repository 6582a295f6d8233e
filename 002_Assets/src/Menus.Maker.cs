/*
 * Runs the map workshop: it draws the panel, saves or deletes custom maps, and starts terrain
 * building in the background. MakeMap stores a new MapInfo in Maps.Own, then either shows the done
 * message at once, if the terrain and pictures are already cached, or starts makerTask.
 * CheckMakerDone polls that task and raises the done message, and MakerDoneKeys dismisses it by
 * reopening the workshop. Deleting and replacing a map each take two presses, tracked in asking.
 * The drone helpers convert between previewZoom/previewMid and a drone position in both
 * directions.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
internal sealed partial class Menus
{
    /// <summary>Om meldingen om at kartet er ferdig står oppe.</summary>
    private bool MakerDoneUp { get { return makerDoneShown && (Now == Page.Workshop || Now == Page.MapMaker); } }

    /// <summary>Når lagingen er ferdig uten feil, vises meldingen så lenge verkstedet er oppe.</summary>
    private void CheckMakerDone()
    {
        // Polled until the task started by MakeMap has finished; clearing makerDonePending ensures
        // each task can raise the message at most once.
        if (!makerDonePending || makerTask == null || !makerTask.IsCompleted) return;
        makerDonePending = false;
        // A faulted build shows no done message; the exception is logged by the continuation set
        // up in MakeMap.
        if (makerTask.IsFaulted) return;
        // If the player has left the workshop pages by the time the task ends, the message is
        // dropped rather than saved for later.
        if (Now == Page.Workshop || Now == Page.MapMaker) makerDoneShown = true;
    }

    /// <summary>Enter, Esc, mellomrom eller knappen legger meldingen bort og åpner verkstedet på kartet som ble laget.</summary>
    private void MakerDoneKeys(Keyboard k)
    {
        // Enter, numpad Enter, Esc and Space all do the same thing here, because the message
        // offers only one button.
        if (!Pressed(k.enterKey, k.numpadEnterKey) && !Pressed(k.escapeKey) && !Pressed(k.spaceKey)
            && !Clicked(makerDoneButton)) return;
        // The flag is cleared before OpenWorkshop, so that call starts with the message already
        // down.
        makerDoneShown = false;
        OpenWorkshop(makerDoneSlot);
    }

    /// <summary>
    /// Draws the done message over a dimmed screen and records the button rectangle that
    /// MakerDoneKeys tests clicks against, so a click counts only where the button was last drawn.
    /// </summary>
    private void DrawMakerDone(Material shapes)
    {
        float w = 520, h = 190;
        // Centred horizontally; with w = 520 the panel's left edge is at (MapView.Width − 520) /
        // 2.
        Rect panel = new Rect((MapView.Width - w) / 2, 445, w, h);
        Gfx.Begin(shapes);
        Gfx.Dim();
        Gfx.Panel(panel, 250);
        Gfx.End();
        Gfx.Label(new Rect(panel.x, panel.y + 30, w, 44),
            Lang.T("Kartet er ferdig", "The map is done", "Kartan är klar"), 30, Gfx.Purple, true, TextAnchor.MiddleCenter);
        // A 320-wide button centred on the panel, 82 above its bottom edge.
        makerDoneButton = new Rect(panel.center.x - 160, panel.yMax - 82, 320, 52);
        MenuButton(shapes, makerDoneButton,
            Lang.T("Tilbake til kartlisten", "Back to the list of maps", "Tillbaka till kartlistan"), SymNamePx);
    }

    /// <summary>
    /// Kartverkstedet: navnet, blandingen linje for linje, meldingen, forhåndsvisningen og knappene.
    /// </summary>
    private void DrawMaker(Material shapes)
    {
        Rect panel = MakerPanel();
        float width = 700;
        bool making = MakingMap;

        // The highlight for the selected row is skipped for row 0 and while a map is being made,
        // because the name field marks itself with a thicker purple outline instead.
        Gfx.Begin(shapes);
        Gfx.Panel(panel, 245);
        if (!making && makerRow != 0)
            Gfx.Fill(MakerRow(makerRow), WithAlpha(Gfx.Purple, 40));
        Gfx.End();

        Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, width - 48, 40),
            Lang.T("Kartverksted", "Map workshop", "Kartverkstad"), 26.7f, Gfx.Purple, true);

        // The caret blinks with a one-second period, visible for the first 0.6 s of each second,
        // and only while the name row is selected.
        bool showCaret = makerRow == 0 && !making && Time.unscaledTime % 1f < 0.6f;
        Rect nameRect = MakerNameRect();
        bool nameIsCurrent = makerRow == 0 && !making;
        // A name of only spaces counts as missing, matching the Trim check in MakeMap.
        bool missing = makerName.Trim() == "";
        Gfx.Label(new Rect(panel.x + 28, nameRect.y + 6, 76, 26),
            Lang.T("Navn:", "Name:", "Namn:"), SymTextPx,
            nameIsCurrent ? Gfx.Purple : Gfx.Ink, true);
        Gfx.Begin(shapes);
        Gfx.Fill(nameRect, Color.white);
        Gfx.Outline(nameRect, nameIsCurrent ? 2 : 1, nameIsCurrent ? Gfx.Purple : new Color32(150, 140, 120, 255));
        // Draws a small slanted stroke ending in a dark triangle at the box's right end; it turns
        // purple along with the outline when the name row is selected.
        Vector2 tip = new Vector2(nameRect.xMax - 26, nameRect.yMax - 9);
        Vector2 grip = tip + new Vector2(14, -14);
        Gfx.Line(null, tip + new Vector2(2.5f, -2.5f), grip, 5,
            nameIsCurrent ? Gfx.Purple : new Color32(150, 140, 120, 255));
        Gfx.Tri(tip, tip + new Vector2(5.5f, -1), tip + new Vector2(1, -5.5f), new Color32(60, 50, 40, 255));
        Gfx.End();
        float namePageX = nameRect.x + 10, namePageY = nameRect.y + 6;
        if (!missing) Gfx.Label(new Rect(namePageX, namePageY, nameRect.width - 50, 26),
            makerName, 17, Gfx.Ink, true);
        // The caret goes right after the measured width of the name, at the same 17 px bold size,
        // so it follows the end of the typed text.
        float bladx = missing ? 0 : Gfx.Measure(makerName, 17, true).x;
        if (showCaret) Gfx.Label(new Rect(namePageX + bladx - 1, namePageY - 1, 12, 26), "|",
            17, Gfx.Purple, true);
        // Priority order: a missing name gives a red warning; otherwise the hint says "type" when
        // the row is selected and "click" when it is not.
        string nameNote = missing ? Lang.T("Kartet må ha et navn", "The map must have a name", "Kartan måste ha ett namn")
            : nameIsCurrent ? Lang.T("Skriv for å endre navnet", "Type to change the name", "Skriv för att ändra namnet")
            : Lang.T("Klikk for å endre navnet", "Click to change the name", "Klicka för att ändra namnet");
        Gfx.Label(new Rect(nameRect.xMax + 14, nameRect.y + 9, width - (nameRect.xMax - panel.x) - 30, 22), nameNote,
            14, missing ? Gfx.Red : Gfx.Hint, missing);

        float top = panel.y + MakerTop;
        // Each row is MakerRowH below the one before, starting MakerTop below the panel top; row 0
        // is the forest line.
        float SlotY(int slot) { return top + slot * MakerRowH; }
        float y = top;
        // Shifts the forest percentage right by the width of the left arrow and its spaces, so it
        // lines up with the numbers inside the "◀ value ▶" of the slider rows.
        float valueMid = panel.x + MakerValueX
            + Gfx.Measure("◀  ", SymTextPx, true).x;

        // Den første linja er ikke en glidebryter: lettløpt skog er det som blir igjen av blandingen.
        Gfx.Begin(shapes);
        MakerSymbol(new Rect(panel.x + 28, SlotY(0) + 3, 36, 21), 0);
        Gfx.End();
        Gfx.Label(new Rect(panel.x + 76, SlotY(0) + 4, 170, 26), Lang.T("Lettløpt skog", "Easy forest", "Lättlöpt skog"),
            SymTextPx, Gfx.Ink, true);
        Gfx.Label(new Rect(valueMid, SlotY(0) + 4, 170, 26), makerRecipe.Forest + "%",
            SymTextPx, Gfx.Ink, true);
        Gfx.Label(new Rect(panel.x + MakerValueX + 180, SlotY(0) + 6, width - MakerValueX - 200, 26),
            Lang.T("resten", "the rest", "resten"), 13.3f, Gfx.Hint);
        Color32 rule = new Color32(110, 100, 80, 160);
        Gfx.Begin(shapes);
        // Separator rules sit 6 px above rows 1 and 6, splitting the rows into groups.
        Gfx.Fill(new Rect(panel.x + ListAir, SlotY(1) - 6, width - 48, 1.5f), rule);
        Gfx.Fill(new Rect(panel.x + ListAir, SlotY(6) - 6, width - 48, 1.5f), rule);
        Gfx.End();
        for (int i = 1; i < MakerRows; i++)
        {
            y = SlotY(i);
            Color ink = i == makerRow && !making ? Gfx.Purple : Gfx.Ink;
            var s = Slider(i);
            // Long row names shrink in 0.5 px steps until they fit in 168 px or reach 11 px; a
            // name that is still too wide at 11 px is drawn at that size anyway.
            float namePx = SymTextPx;
            while (namePx > 11 && Gfx.Measure(s.Item1, namePx, true).x > 168) namePx -= 0.5f;
            Gfx.Begin(shapes);
            MakerSymbol(new Rect(panel.x + 28, y + 3, 36, 21), i);
            Gfx.End();
            // The shrink is split evenly above and below the text to keep it vertically centred;
            // for example 2 px less font moves it down 1 px.
            Gfx.Label(new Rect(panel.x + 76, y + 4 + (SymTextPx - namePx) / 2, 170, 26), s.Item1, namePx, ink, true);
            Gfx.Label(new Rect(panel.x + MakerValueX, y + 4, 170, 26), MakerValue(i), SymTextPx, ink, true);
            // Rows 9 and above, except PowerRow, show a level name instead of a number with a
            // unit; MakerValue uses the same test.
            bool level = i >= 9 && i != PowerRow;
            string Shown(int v) { return level ? LevelName(v) : v + s.Item7; }
            // The hint shows the slider's normal value (Item5) in the same format as its current
            // value.
            Gfx.Label(new Rect(panel.x + MakerValueX + 180, y + 6, width - MakerValueX - 200, 26),
                Lang.T("normalt ", "normal ", "normalt ") + Shown(s.Item5), 13.3f, Gfx.Hint);
        }
        y = SlotY(MakerRows);
        // The note is chosen in priority order: progress while making, then the replace or delete
        // question in red, then makerNote, then a lines-only change, then unsaved changes, then
        // the finished-map text, then the first-time instructions.
        Color status = Gfx.Ink;
        string note;
        if (making)
        {
            DrawMaking(shapes, new Rect(panel.x + ListAir, y + 6, width - 48, 124));
            note = "";
        }
        else if (asking == Ask.Replace)
        {
            note = Lang.T("Dette lager et nytt kart i stedet for «" + Saved.Name + "», og resultatene fra det gamle kartet forsvinner fra resultatlistene. Enter: ja, lag det nye. Esc: angre.",
                "This makes a new map in place of «" + Saved.Name + "», and the results on the old map disappear from the results lists. Enter: yes, make the new one. Esc: cancel.",
                "Det här skapar en ny karta i stället för «" + Saved.Name + "», och resultaten från den gamla kartan försvinner från resultatlistorna. Enter: ja, skapa den nya. Esc: ångra.");
            status = Gfx.Red;
        }
        else if (asking == Ask.Delete)
        {
            note = Lang.T("Slette «" + Saved.Name + "»? Resultatene på kartet forsvinner fra resultatlistene. Klikk «Ja, slett» eller trykk Delete igjen. Esc: angre.",
                "Delete «" + Saved.Name + "»? The results on the map disappear from the results lists. Click «Yes, delete» or press Delete again. Esc: cancel.",
                "Radera «" + Saved.Name + "»? Resultaten på kartan försvinner från resultatlistorna. Klicka «Ja, radera» eller tryck Delete igen. Esc: ångra.");
            status = Gfx.Red;
        }
        else if (makerNote != null) note = makerNote;
        else if (!Changed && LinesChanged) note = Lang.T("Kraftlinjene legges inn når du lagrer. Terrenget og resultatene på kartet er de samme.",
            "The power lines are put in when you save. The terrain and the results on the map stay the same.",
            "Kraftledningarna läggs in när du sparar. Terrängen och resultaten på kartan är desamma.");
        else if (Changed) note = Lang.T("Endringene er ikke laget ennå. Lager du dem, blir det et nytt kart, og resultatene på det gamle forsvinner fra listene.",
            "The changes are not made yet. If you make them, it becomes a new map, and the results on the old one disappear from the lists.",
            "Ändringarna är inte gjorda ännu. Gör du dem blir det en ny karta, och resultaten på den gamla försvinner från listorna.");
        else if (Saved != null) note = Lang.T("Kartet er klart. «Lagre endringene» beholder åsene og dalene og bruker blandingen du velger. «Nytt landskap, samme blanding» gir nye åser, daler og tjern. Endrer du blandingen eller tar nytt landskap, blir det et nytt kart, og resultatene på det gamle forsvinner fra listene.",
            "The map is ready. «Save the changes» keeps the hills and valleys and uses the mix you choose. «New landscape, same mix» gives new hills, valleys and ponds. If you change the mix or take a new landscape, it becomes a new map, and the results on the old one disappear from the lists.",
            "Kartan är klar. «Spara ändringarna» behåller höjderna och dalarna och använder blandningen du väljer. «Nytt landskap, samma blandning» ger nya höjder, dalar och tjärnar. Ändrar du blandningen eller tar nytt landskap blir det en ny karta, och resultaten på den gamla försvinner från listorna.");
        else note = Lang.T("Gi kartet et navn, velg blandingen og trykk Enter for å lage det (et minutt eller mer).",
            "Give the map a name, choose the mix and press Enter to make it (a minute or more).",
            "Ge kartan ett namn, välj blandningen och tryck Enter för att skapa den (en minut eller mer).");
        // The note's height is limited to the space left above the button area, 84 + 40 above the
        // panel bottom.
        Gfx.Label(new Rect(panel.x + 28, y + 6, width - 56, panel.yMax - 84 - 40 - y),
            note, 14, status, false, TextAnchor.UpperLeft, true);

        // Existing pictures are shown only for a saved map whose mix is unchanged; otherwise the
        // preview shows a text instead.
        MapInfo pictures = Saved != null && !Changed ? Saved : null;
        int hot = -1;
        Vector2 cursor = MouseNow();
        // Finds the row under the mouse so the preview can show that row's help; no row is hot
        // while making, and with overlapping rows the last one wins.
        for (int row = 0; row < MakerRows && !making; row++)
            if (MakerRow(row).Contains(cursor)) hot = row;
        DrawPreview(shapes, PreviewRect(panel), pictures,
            pictures != null ? null
            : making ? Lang.T("Kartet lages nå …", "The map is being made …", "Kartan skapas nu …")
            : Lang.T("Her kommer kartet når det er laget.", "The map shows here when it is made.", "Här kommer kartan när den är skapad."),
            hot >= 0 ? MakerHelp(hot) : null);

        MenuButton(shapes, BackButton(panel, true), BackLabel, SymNamePx);
        // While making, every action button is drawn disabled, but the delete and new-landscape
        // buttons appear only when a saved map exists.
        if (making)
        {
            if (Saved != null) DeadButton(shapes, MakerDelete(), Lang.T("Slett kartet", "Delete the map", "Radera kartan"), SymNamePx);
            if (Saved != null) DeadButton(shapes, MakerNew(), NewLandscape, 17);
            DeadButton(shapes, StartButton(panel), Lang.T("Lager kart …", "Making a map …", "Skapar karta …"), SymNamePx);
        }
        else
        {
            if (Saved != null)
                MenuButton(shapes, MakerDelete(), asking == Ask.Delete ? Lang.T("Ja, slett", "Yes, delete", "Ja, radera") : Lang.T("Slett kartet", "Delete the map", "Radera kartan"), SymNamePx);
            // Enabled buttons need a non-blank name; the start label follows the state order
            // shown: confirming a replace, lines only, name only, changed mix, new map.
            bool hasName = makerName.Trim() != "";
            if (Saved != null && hasName) MenuButton(shapes, MakerNew(), NewLandscape, 17);
            else if (Saved != null) DeadButton(shapes, MakerNew(), NewLandscape, 17);
            if (!hasName) DeadButton(shapes, StartButton(panel), Lang.T("Skriv et navn først", "Write a name first", "Skriv ett namn först"), 18);
            else if (NothingToSave) DeadButton(shapes, StartButton(panel), Lang.T("Kartet er klart", "The map is ready", "Kartan är klar"), 17);
            else MenuButton(shapes, StartButton(panel),
                asking == Ask.Replace ? Lang.T("Ja, lag nytt kart", "Yes, make a new map", "Ja, skapa ny karta")
                : Saved != null && !Changed && LinesChanged ? Lang.T("Lagre (Enter)", "Save (Enter)", "Spara (Enter)")
                : Saved != null && !Changed ? Lang.T("Lagre navnet (Enter)", "Save the name (Enter)", "Spara namnet (Enter)")
                : Saved != null ? Lang.T("Lagre endringene (Enter)", "Save the changes (Enter)", "Spara ändringarna (Enter)")
                : Lang.T("Lag kartet (Enter)", "Make the map (Enter)", "Skapa kartan (Enter)"), 17);
        }
    }

    /// <summary>Teksten på knappen som gir nytt landskap med samme blanding.</summary>
    private static string NewLandscape { get { return Lang.T("Nytt landskap, samme blanding", "New landscape, same mix", "Nytt landskap, samma blandning"); } }
    /// <summary>
    /// Called on Enter or the start button. A pending delete question is confirmed here, and a
    /// changed mix needs a second call before anything is replaced.
    /// </summary>
    private void MakeMap()
    {
        // Pressing Enter while the delete question is open carries out the delete.
        if (asking == Ask.Delete) { DeleteMap(); return; }
        string name = makerName.Trim();
        // Without a name, nothing is made and the selection jumps to the name row so the player
        // can type straight away.
        if (name == "")
        {
            makerNote = Lang.T("Kartet må ha et navn.", "The map needs a name.", "Kartan måste ha ett namn.");
            makerRow = 0;
            return;
        }
        // The first call only raises the replace question; the second call finds asking already
        // set to Replace and goes on.
        if (Changed && asking != Ask.Replace)
        {
            asking = Ask.Replace;                 // neste trykk svarer ja
            return;
        }
        asking = Ask.None;
        MapInfo old = Saved;
        // Computed before the new MapInfo is stored, while Changed and LinesChanged still compare
        // against the old map.
        bool linesOnly = !Changed && LinesChanged;  // bare kraftlinjene er nye
        // The map gets a copy of the recipe from Copy(), not the live makerRecipe object.
        MapInfo m = Maps.MakeOwn(name, makerLayout, makerRecipe.Copy());
        Maps.Own[makerSlot] = m;
        Mastery.OwnMap();
        if (linesOnly)
        {
            // Bildene fra før har ikke de nye kraftlinjene, så de tegnes på nytt.
            MenuBackground.ForgetMapPictures(TerrainDir, m.Seed);
            // Only the non-aerial preview texture is dropped, along with its order entry and
            // lookedFor mark, so the plain map picture is searched for and loaded again.
            long key = PictureKey(m.Seed, false);
            if (previews.TryGetValue(key, out Texture2D shown))
            {
                UnityEngine.Object.Destroy(shown);
                previews.Remove(key);
                previewOrder.Remove(key);
            }
            lookedFor.Remove(key);
        }
        // Melder om disken ikke tok imot; kartet finnes til spillet avsluttes
        bool saved = Maps.SaveOwn();
        // The failure note is kept even when building starts; on success it is cleared at the end,
        // after the task is set up.
        makerNote = saved
            ? Lang.T("Lagret.", "Saved.", "Sparad.")
            : Lang.T("Kartet kunne ikke lagres på disk; det finnes til du avslutter spillet.", "The map could not be saved to disk; it is there until you quit the game.", "Kartan kunde inte sparas på disk; den finns tills du avslutar spelet.");
        // Et nytt frø gir et nytt kart: det gamle glemmes, med linjene og bildene sine.
        if (old != null && old.Seed != m.Seed) Maps.Forget(old.Seed, TerrainDir);
        // Er terrenget og bildene der fra før, er kartet ferdig med en gang.
        makerDoneSlot = makerSlot;
        // Needs both the cached world and the loaded figures; if either is missing, the full build
        // runs.
        if (WorldCache.Has(m.Seed, Maps.Size, TerrainDir)
            && MenuBackground.LoadFigures(TerrainDir, m.Seed) != null)
        {
            makerDoneShown = true;
            return;
        }
        // CheckMakerDone watches this flag to raise the done message once makerTask completes.
        makerDonePending = true;
        // The seed and directory are copied into locals so the background delegate does not read
        // fields that the main thread may change.
        int seed = makerSeed = m.Seed; string dir = TerrainDir;
        makerProgress.Reset();
        makingName = name; makingSlot = makerSlot; makingIndex = 0; makingCount = 1; makerStarted = Time.unscaledTime;
        // Runs on a thread-pool thread: it loads or generates the world and reports progress, then
        // prepares the pictures and marks the progress as done.
        makerTask = Task.Run(delegate
        {
            bool from;
            World world = WorldCache.Get(seed, Maps.Size, dir, out from, makerProgress);
            makerProgress.Report(Lang.T("Tegner kartet …", "Drawing the map …", "Ritar kartan …"));
            MenuBackground.Prepare(world, seed, dir);
            makerProgress.Done();
        });
        // En feil i den andre tråden skrives til loggen.
        makerTask.ContinueWith(delegate (Task t) { Debug.LogException(t.Exception); },
            TaskContinuationOptions.OnlyOnFaulted);
        // Runs whether the task succeeds or fails, clearing Building so no half-built world stays
        // visible through makerProgress.
        makerTask.ContinueWith(delegate (Task _) { makerProgress.Building = null; return (World)null; });
        // On success the "Saved." note is dropped again, so the state-based notes take over once
        // making ends.
        if (saved) makerNote = null;
    }

    /// <summary>
    /// Første trykk spør; neste sletter kartet og det som hører til det.
    /// </summary>
    private void DeleteMap()
    {
        // The first press only raises the question; DrawMaker then relabels the delete button
        // "Yes, delete".
        if (asking != Ask.Delete)
        {
            asking = Ask.Delete;                  // første trykk spør bare
            return;
        }
        asking = Ask.None;
        MapInfo old = Saved;
        // The slot is emptied and the list saved before the map's files are forgotten; the result
        // of SaveOwn is not checked here.
        Maps.Own[makerSlot] = null;
        Maps.SaveOwn();
        // Linjene og bildene til kartet ryddes bort
        if (old != null) Maps.Forget(old.Seed, TerrainDir);
        // Reopens the workshop on the same, now empty, slot.
        OpenWorkshop(makerSlot);
    }

    /// <summary>Verdien til ett oppsett, med pilene på hver side.</summary>
    private string MakerValue(int i)
    {
        var s = Slider(i);
        // For example, a numeric slider with value 30 and unit "%" gives "◀  30%  ▶".
        return "◀  " + (i >= 9 && i != PowerRow ? LevelName(s.Item2) : s.Item2 + "" + s.Item7) + "  ▶";
    }

    /// <summary>Midten på verdien, rundt der tegnene til høyre for den står.</summary>
    private float MakerValueMid(int i)
    {
        // Half the measured width of the whole "◀ value ▶" string, counted from the value column's
        // left edge.
        return MakerPanel().x + MakerValueX
            + Gfx.Measure(MakerValue(i), SymTextPx, true).x / 2;
    }
    /// <summary>
    /// Symbolet til én linje i verkstedet, i ei lita rute.
    /// </summary>
    private static void MakerSymbol(Rect r, int i)
    {
        // Approximates an ellipse with radii rx and ry around h, using 24 straight segments.
        void Oval(Vector2 h, float rx, float ry, float width, Color col)
        {
            for (int k = 0; k < 24; k++)
            {
                float v0 = k * Mathf.PI * 2 / 24, v1 = (k + 1) * Mathf.PI * 2 / 24;
                Gfx.Line(null, h + new Vector2(Mathf.Cos(v0) * rx, Mathf.Sin(v0) * ry),
                    h + new Vector2(Mathf.Cos(v1) * rx, Mathf.Sin(v1) * ry), width, col);
            }
        }
        Color pink = new Color32(190, 105, 40, 255), blue = new Color32(0, 150, 220, 255), ink = new Color32(20, 20, 20, 255);
        Gfx.Fill(r, Color.white);
        Vector2 c = r.center;
        // Rows 1–3 and 5 are plain colour fills. Row 0 keeps the white fill. Index 11, and any
        // index not listed, falls to the default pair of discs.
        switch (i)
        {
            case 1:
                Gfx.Fill(r, new Color32(250, 190, 70, 255));
                break;
            case 2:
                Gfx.Fill(r, new Color32(208, 240, 194, 255));
                break;
            case 3:
                Gfx.Fill(r, new Color32(112, 196, 88, 255));
                break;
            case 4:
                for (float y = r.y + 4; y < r.yMax - 2; y += 4)
                    Gfx.Line(null, new Vector2(r.x + 4, y), new Vector2(r.xMax - 4, y), 1.4f, blue);
                break;
            case 5:
                Gfx.Fill(r, MapPicture.BareRock);
                break;
            case 6:
                Rect basin = new Rect(c.x - 12, c.y - 7, 24, 14);
                for (float y = basin.y; y < basin.yMax; y++)
                {
                    // Fills the pond one pixel row at a time. t is the row's offset from the
                    // centre over the 7 px vertical radius. For the top row, t = −6.5/7 ≈ −0.93,
                    // so the half-width is 12·√(1−0.86) ≈ 4.5 px.
                    float t = (y + 0.5f - c.y) / 7, halved = 12 * Mathf.Sqrt(Mathf.Max(0, 1 - t * t));
                    Gfx.Fill(new Rect(c.x - halved, y, 2 * halved, 1), new Color32(90, 180, 235, 255));
                }
                Oval(c, 12, 7, 1.2f, ink);
                break;
            case 7:
                Oval(c + new Vector2(0, 2), 15, 8, 1.3f, pink);
                Oval(c + new Vector2(1, 1), 9.5f, 5, 1.3f, pink);
                Oval(c + new Vector2(2, 0), 4, 2.2f, 1.3f, pink);
                break;
            case 8:
                Oval(c + new Vector2(-10, -3), 4, 3, 1.3f, pink);
                Oval(c + new Vector2(1, 4), 5, 3, 1.3f, pink);
                Oval(c + new Vector2(11, -2), 3.5f, 2.5f, 1.3f, pink);
                break;
            case 9:
                Gfx.Line(null, new Vector2(r.x + 5, c.y - 3), new Vector2(r.xMax - 5, c.y - 5), 2.2f, ink);
                for (int k = 0; k < 4; k++)
                {
                    // The ticks follow the sloping line, which falls 2 px over its length; at the
                    // first tick, fx − r.x − 5 = 4, so with a 36-wide box fy ≈ c.y − 3.3.
                    float fx = r.x + 9 + k * 6.5f, fy = c.y - 3 - 2 * (fx - r.x - 5) / (r.width - 10);
                    Gfx.Line(null, new Vector2(fx, fy), new Vector2(fx, fy + 6), 1.3f, ink);
                }
                break;
            case 10:
                foreach (var s in new[] { (-12, -5), (-5, -2), (2, -6), (9, -3), (-9, 3), (-1, 5), (6, 2), (13, 5), (-14, 6) })
                    Gfx.Disc(c + new Vector2(s.Item1, s.Item2), 1.3f, ink);
                break;
            case 12:
                Gfx.Disc(c + new Vector2(-9, -2), 2.4f, ink);
                Gfx.Disc(c + new Vector2(2, 3), 2.4f, ink);
                Gfx.Disc(c + new Vector2(11, -3), 2.4f, ink);
                break;
            case 13:
                foreach (float fx in new float[] { -8, 8 })
                {
                    Gfx.Line(null, c + new Vector2(fx - 4, -3), c + new Vector2(fx, 4), 1.6f, pink);
                    Gfx.Line(null, c + new Vector2(fx, 4), c + new Vector2(fx + 4, -3), 1.6f, pink);
                }
                break;
            case 14:
                for (int k = 0; k < 12; k++)
                {
                    // The box width minus 3 px margins is split into 12 segments, which together
                    // trace a sine wave of amplitude 4 px.
                    float x0 = r.x + 3 + k * (r.width - 6) / 12, x1 = r.x + 3 + (k + 1) * (r.width - 6) / 12;
                    Gfx.Line(null, new Vector2(x0, c.y + 4 * Mathf.Sin(k * 0.9f)),
                        new Vector2(x1, c.y + 4 * Mathf.Sin((k + 1) * 0.9f)), 1.6f, blue);
                }
                break;
            case 15:
                // A dashed diagonal that rises 8 px from left to right.
                Gfx.Dashed(r, new Vector2(r.x + 3, c.y + 4), new Vector2(r.xMax - 3, c.y - 4), 1.8f, ink, 3, 1.6f);
                break;
            case 16:
                Gfx.Line(null, new Vector2(r.x + 3, c.y - 2), new Vector2(r.xMax - 3, c.y - 2), 1.4f, ink);
                for (float x = r.x + 6; x < r.xMax - 3; x += 6)
                    Gfx.Line(null, new Vector2(x, c.y - 2), new Vector2(x, c.y + 3), 1.2f, ink);
                break;
            case 17:
                Gfx.Line(null, new Vector2(r.x + 3, c.y), new Vector2(r.xMax - 3, c.y), 1.2f, ink);
                for (float x = r.x + 8; x < r.xMax - 3; x += 10)
                    Gfx.Line(null, new Vector2(x, c.y - 4), new Vector2(x, c.y + 4), 1.2f, ink);
                break;
            case 0:
                break;      // lettløpt skog: den hvite ruta er symbolet
            default:
                Gfx.Disc(c + new Vector2(-7, 0), 3, ink);
                Gfx.Disc(c + new Vector2(7, 0), 3, pink);
                break;
        }
        Gfx.Outline(r, 1, ink);
    }

    /// <summary>
    /// Packs a seed and a picture kind into one key, 2·seed for the map and 2·seed + 1 for the
    /// aerial view; each pair gives a different key, including negative seeds. The long arithmetic
    /// avoids int overflow.
    /// </summary>
    private static long PictureKey(int seed, bool aerial)
    {
        return 2L * seed + (aerial ? 1 : 0);
    }

    /// <summary>Én av de tre fanene under forhåndsvisningen.</summary>
    private static Rect PreviewTab(Rect preview, int kind)
    {
        // Three equal tabs with 6 px gaps, spanning exactly the preview width; for a width of 594
        // each tab is 194 wide, starting at 0, 200 and 400.
        return new Rect(preview.x + kind * (preview.width + 6) / 3f, preview.yMax + 8, (preview.width + 6) / 3f - 6, 36);
    }

    /// <summary>
    /// Høyden over terrenget som gir dronen omtrent like mye av kartet i bildet som zoomen viser, mellom 120 og 1400 m.
    /// </summary>
    private static float DroneHeightFor(float zoom)
    {
        // The zoomed view covers 3600 / zoom across; a slant distance d covers 2·d·tan(0.6544985),
        // so d = span / (2·tan), and the height is d·sin(DronePitch).
        return Mathf.Clamp(3600 / zoom / (2 * Mathf.Tan(0.6544985f)) * Mathf.Sin(DronePitch), 120, DroneHighest);
    }

    /// <summary>Zoomen som svarer til en dronehøyde, mellom 1 og 6.</summary>
    private static float ZoomForDrone(float height)
    {
        // The inverse of DroneHeightFor: for heights inside both clamps,
        // ZoomForDrone(DroneHeightFor(z)) gives back z.
        float slant = height / Mathf.Sin(DronePitch), span = 2 * slant * Mathf.Tan(0.6544985f);
        return Mathf.Clamp(3600 / span, 1f, 6f);
    }

    /// <summary>
    /// Setter dronen slik at siktlinjen treffer terrenget der midten av utsnittet er.
    /// </summary>
    private void PlaceDrone()
    {
        // The height comes from the current zoom, so the drone's view roughly matches the extent
        // shown in the preview.
        droneHeight = DroneHeightFor(previewZoom);
        // previewMid is in 0–1 map units and the drone works in 0–3600.
        float tx = previewMid.x * 3600f, ty = previewMid.y * 3600f;
        (float x, float y) = DroneView.Over(tx, ty, droneHeading, DronePitch, droneHeight);
        droneX = x; droneY = y;
        // The altitude is fixed from the ground under the target, and it stays the same while the
        // loop below moves the drone sideways.
        droneZ = DroneView.GroundBelow(droneScene, tx, ty) + droneHeight;
        // Flytter dronen etter hvor siktlinjen traff, noen ganger, og beholder det beste forsøket.
        float bestX = droneX, bestY = droneY, bestAway = float.MaxValue;
        // Up to five corrections: each one shifts the drone by the gap between the target and
        // where the sight line hit, which allows for hills that stop the line early.
        for (int k = 0; k < 5; k++)
        {
            (float gx, float gy)? sees = DroneView.Hit(droneScene, droneX, droneY, droneZ, droneHeading, DronePitch);
            // With no hit, the loop stops and the initial position stays as the best one.
            if (sees == null) break;
            (float hitX, float hitY) = sees.Value;
            float away = (tx - hitX) * (tx - hitX) + (ty - hitY) * (ty - hitY);
            if (away < bestAway) { bestAway = away; bestX = droneX; bestY = droneY; }
            if (away < 0.5f * 0.5f) break;          // innenfor en halv meter er nok
            // The position after the last shift is never tested; only positions that were measured
            // can be picked as best.
            droneX += tx - hitX; droneY += ty - hitY;
        }
        droneX = bestX; droneY = bestY;
        dronePlaced = true;
    }

    /// <summary>Punktet på bakken rett fram for dronen, regnet uten terreng.</summary>
    private (float x, float y) DroneAhead()
    {
        // On flat ground, the point seen at pitch p from height h lies h / tan(p) ahead along the
        // heading.
        float range = droneHeight / Mathf.Tan(DronePitch);
        return (droneX + Mathf.Cos(droneHeading) * range, droneY + Mathf.Sin(droneHeading) * range);
    }

    /// <summary>
    /// The reverse of PlaceDrone: it sets previewZoom and previewMid from the drone, using the
    /// terrain hit point, or the flat-ground point when the sight line hits nothing.
    /// </summary>
    private void MapFollowsDrone()
    {
        (float hx, float hy)? sees = DroneView.Hit(droneScene, droneX, droneY, droneZ, droneHeading, DronePitch);
        (float x, float y) = sees ?? DroneAhead();      // uten treff: punktet rett fram
        previewZoom = ZoomForDrone(droneHeight);
        // The view covers 1/zoom of the map, so its centre is clamped to keep the whole window
        // inside; at zoom 4 the half-width is 0.125 and the centre stays within 0.125–0.875.
        float half = 0.5f / previewZoom;
        previewMid = new Vector2(Mathf.Clamp(x / 3600f, half, 1 - half),
                                 Mathf.Clamp(y / 3600f, half, 1 - half));
    }
}
}

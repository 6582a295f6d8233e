/*
 * Draws the own-course editor page and keeps the menu's Back navigation and the fields those pages
 * use. DrawOwn paints the map preview, then the course shapes, then a cover over everything
 * outside the map box, then the numbers, hints and the side panel. Each frame it also stores the
 * rectangles it drew (name field, saved-course rows, delete link, save button). Parent gives the
 * page that Back returns to, PathName gives a page's caption, and BackLabel joins the two into the
 * Back button's text.
 */
using System;
using System.Collections.Generic;
using PointF = System.Drawing.PointF;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient;

internal sealed partial class Menus
{
    // The own-course editor: the map with the course drawn on it, its controls ringed and numbered,
    // and a panel with the steps, the course's name, the saved courses on this map and the legs.
    private void DrawOwn(Material shapes)
    {
        // Read once at the top so every block below uses the same map box, UI scale and readiness
        // for this frame.
        var area = OwnMap;
        float f = MapView.Ui;
        bool ready = OwnReady();
        Gfx.Begin(shapes);
        Gfx.Fill(new Rect(0, 0, MapView.Width, 1080), OwnCover);
        Gfx.Fill(area, new Color32(232, 228, 216, 255));
        Gfx.End();
        // While the map is still being drawn from the terrain data, say so rather than leave the box blank.
        bool downloading = ownSeed == 111 && TerrainDir != null && MenuBackground.PaintReal(TerrainDir);
        bool preparing = downloading;
        // While the terrain download is running, Preview is not called at all. Otherwise a null
        // picture together with preparing tells the "being drawn" case apart from "not made yet".
        Texture2D pic = downloading ? null : Preview(ownSeed, false, out _, out preparing);
        if (pic != null) {
            // sh is the share of the texture that is visible, centred on ownMid. For example, zoom
            // 2 with ownMid (0.5, 0.5) gives the UV rect (0.25, 0.25, 0.5, 0.5). The y value is
            // flipped because ownMid.y counts from the top while texture coordinates count from
            // the bottom.
            float sh = 1f / ownZoom;
            GUI.DrawTextureWithTexCoords(
                new Rect(area.x * f, area.y * f, area.width * f, area.height * f), pic,
                new Rect(ownMid.x - sh / 2, 1 - (ownMid.y + sh / 2), sh, sh));
        } else {
            Gfx.Label(new Rect(area.x + 40, area.y + 40, area.width - 80, area.height - 80),
                downloading
                    ? Lang.T("Kartet tegnes fra Kartverkets data (et minutt eller to) …",
                             "The map is being drawn from Kartverket's data (a minute or two) …",
                             "Kartan ritas från Kartverkets data (en minut eller två) …")
                    : preparing
                        ? Lang.T("Kartet tegnes …", "The map is being drawn …", "Kartan ritas …")
                        : Lang.T("Kartbildet finnes ikke ennå.", "The map picture is not made yet.",
                                 "Kartbilden finns inte ännu."),
                18, Gfx.Hint, false, TextAnchor.MiddleCenter, true);
        }
        // The ring radius grows with the map width and the zoom, with a floor of 9. A 1000-wide
        // map at zoom 1 gives about 9.7, and at zoom 2 about 19.4.
        float r = Mathf.Max(9f, 0.009722223f * area.width * ownZoom);
        var m = ownPts.Select(OwnToScreen).ToList();
        Vector2 cur = MouseNow();
        Gfx.Begin(shapes);
        for (int i = 1; i < m.Count; i++) { // the legs stop short of the rings
            Vector2 a = m[i - 1], b = m[i], d = b - a;
            // gap is slightly larger than the ring radius, so a leg ends just outside both rings.
            // With r = 10 the gap is 11.5, so a leg is drawn only if it is longer than 23. Shorter
            // legs are skipped, because trimming them would make the line run backwards.
            float L = d.magnitude, gap = r * 1.15f;
            if (L > 2 * gap) Gfx.Line(area, a + d / L * gap, b - d / L * gap, 2.5f, OwnPurple);
        }
        for (int i = 0; i < m.Count; i++) {
            // Markers outside the map box are skipped. Legs are still drawn, and the cover fills
            // below hide the parts past the edge.
            if (!area.Contains(m[i])) continue;
            if (i == 0) {
                // The start triangle points at the first control, so the runner sees which way the course goes.
                Vector2 dir = m.Count > 1 && (m[1] - m[0]).magnitude > 1 ? (m[1] - m[0]).normalized : -Vector2.up;
                Vector2 side = new Vector2(-dir.y, dir.x);
                float L = r * 1.2f;
                // The tip lies L ahead of the start, and the base corners lie 0.5·L behind and
                // ±0.87·L to the side. That puts all three corners on a circle of radius L, giving
                // an equilateral triangle.
                Vector2 tip = m[0] + dir * L, base1 = m[0] - dir * L * 0.5f + side * L * 0.87f, base2 = m[0] - dir * L * 0.5f - side * L * 0.87f;
                const float t = 2.5f;
                Gfx.Line(area, tip, base1, t, OwnPurple);
                Gfx.Line(area, base1, base2, t, OwnPurple);
                Gfx.Line(area, base2, tip, t, OwnPurple);
            }
            else if (ownFinish && i == m.Count - 1) {
                // The finish is drawn as two rings, and only once the finish has been placed and
                // this is the last point.
                Gfx.Ring(m[i], r * 0.75f, 2.5f, OwnPurple);
                Gfx.Ring(m[i], r * 1.05f, 2.5f, OwnPurple);
            }
            else { Gfx.Ring(m[i], r, 2.5f, OwnPurple); Gfx.Disc(m[i], 2f, OwnPurple); }
        }
        // Where the next click would land: a ring on the nearest feature, and its description beside the cursor.
        Feature snapAt = null;
        // The snap preview appears only after the start is placed and before the finish, with the
        // cursor over the map, no drag press pending and the name field not focused.
        if (ready && ownPts.Count > 0 && !ownFinish && area.Contains(cur) && !ownPress.HasValue && !ownNameFocus) {
            snapAt = OwnSnap(cur);
            if (snapAt != null) Gfx.Ring(OwnToScreen(new PointF(snapAt.FlagX, snapAt.FlagY)), r, 2, OwnHover);
        }
        // Cover everything outside the map box, so legs and rings past its edge are hidden.
        Gfx.Fill(new Rect(0, 0, MapView.Width, area.y), OwnCover);
        Gfx.Fill(new Rect(0, area.yMax, MapView.Width, 1080 - area.yMax), OwnCover);
        Gfx.Fill(new Rect(0, area.y, area.x, area.height), OwnCover);
        Gfx.Fill(new Rect(area.xMax, area.y, MapView.Width - area.xMax, area.height), OwnCover);
        // The outline is drawn after the four cover strips so it stays visible on top of them.
        Gfx.Outline(area, 1.5f, new Color32(150, 145, 130, 255));
        Gfx.End();
        // Numbers start at index 1, so the start gets no number and the first control reads "1".
        // The finish is excluded when it has been placed. The labels are drawn after the cover, so
        // numbers outside the box are skipped here instead.
        for (int i = 1; i < m.Count - (ownFinish ? 1 : 0); i++) {
            if (!area.Contains(m[i])) continue;
            Gfx.Label(new Rect(m[i].x + r + 2, m[i].y - r - 18, 40, 24), i.ToString(), 17, OwnPurple);
        }
        if (snapAt != null) {
            // A temporary Post wrapped around the snapped feature supplies its description text.
            Gfx.Label(new Rect(cur.x + 16, cur.y + 10, 320, 24), new Post { Feature = snapAt }.Description, 14, Gfx.Ink);
        }
        // This banner is shown only once the terrain is read and no point has been placed yet.
        if (ready && ownPts.Count == 0) {
            var hint = new Rect(area.x + 40, area.y + 24, area.width - 80, 64);
            Gfx.Begin(shapes);
            Gfx.RoundRect(hint, 7, new Color32(190, 40, 170, 235), 15);
            Gfx.End();
            Gfx.Label(hint, Lang.T("Klikk med VENSTRE musknapp på kartet der starten skal stå",
                "Click with the LEFT mouse button on the map where the start is to be",
                "Klicka med VÄNSTER musknapp på kartan där starten ska stå"), 21,
                Color.white, true, TextAnchor.MiddleCenter, true);
        }
        // The title numbers this page as Num(1) followed by mode 3's 1-based position in
        // ModeOrder.
        Gfx.Label(new Rect(area.x, 14, MapView.Width - 80, 40),
            $"{Num(1)}.{Array.IndexOf(ModeOrder, 3) + 1} {ModeName(3)} – {ownName}", 26.7f, Gfx.Purple);
        // The panel flows top to bottom; each block's height is fixed.
        var panel = OwnPanel;
        float y = panel.y;
        // The status line picks the next step from the state: terrain not read, no start, no
        // finish, blank name, or ready to save.
        string status = !ready ? Lang.T("Leser terrenget …", "Reading the terrain …", "Läser terrängen …")
            : ownPts.Count == 0 ? Lang.T("1. Klikk med venstre musknapp på kartet der starten skal stå.",
                  "1. Click with the left mouse button on the map where the start is to be.",
                  "1. Klicka med vänster musknapp på kartan där starten ska stå.")
            : !ownFinish
                ? Lang.T("2. Klikk ut postene i rekkefølge med venstre musknapp.\n3. Høyreklikk der målet skal stå.",
                      "2. Click the controls in order with the left mouse button.\n3. Right-click where the finish is to be.",
                      "2. Klicka ut kontrollerna i ordning med vänster musknapp.\n3. Högerklicka där målet ska stå.")
                : ownCourseName.Trim() == ""
                    ? Lang.T("4. Gi løypa et navn i feltet under.", "4. Give the course a name in the field below.",
                          "4. Ge banan ett namn i fältet nedanför.")
                    : Lang.T("Løypa er klar. Trykk Enter for å lagre den. Du løper den i «Løp din egen løype».",
                          "The course is ready. Press Enter to save it. You run it in «Run your own course».",
                          "Banan är klar. Tryck Enter för att spara den. Du springer den i «Spring din egen bana».");
        Gfx.Label(new Rect(panel.x, y, panel.width, 56), status, 17, Gfx.Purple, true, TextAnchor.UpperLeft, true);
        // Each block's height plus a small gap is added to y, so the blocks never overlap.
        y += 60;
        Gfx.Label(new Rect(panel.x, y, panel.width, 84), Lang.T(
            "Posten settes på den nærmeste detaljen der du klikker.\nBackspace: fjern den siste.\nHjul: zoom.\nDra: flytt kartet.",
            "The control is put on the nearest feature where you click.\nBackspace: remove the last one.\nWheel: zoom.\nDrag: move the map.",
            "Kontrollen sätts på närmaste detalj där du klickar.\nBackspace: ta bort den sista.\nHjul: zoom.\nDra: flytta kartan."), 14, Gfx.Hint, false, TextAnchor.UpperLeft, true);
        y += 86;
        Gfx.Label(new Rect(panel.x, y, panel.width, 24), Lang.T("Navn på løypa (må fylles ut)", "The course's name (required)", "Banans namn (måste fyllas i)"), 14, Gfx.Ink);
        y += 26;
        ownNameRect = new Rect(panel.x, y, panel.width, 34);
        Gfx.Begin(shapes);
        Gfx.Fill(ownNameRect, Color.white);
        Gfx.Outline(ownNameRect, ownNameFocus ? 2.5f : 1.5f, ownNameFocus ? Gfx.Purple : new Color32(150, 145, 135, 255));
        Gfx.End();
        // The caret blinks once a second: the whole number of half-seconds is even for half of
        // each second.
        bool caret = ownNameFocus && (int)(Time.unscaledTime * 2) % 2 == 0;
        Gfx.Label(new Rect(ownNameRect.x + 8, ownNameRect.y, ownNameRect.width - 16, ownNameRect.height),
            ownCourseName == "" && !ownNameFocus ? Lang.T("Klikk her og skriv et navn", "Click here and write a name", "Klicka här och skriv ett namn")
            : ownCourseName + (caret ? "|" : ""), 15, ownCourseName == "" && !ownNameFocus ? Gfx.Hint : Gfx.Ink, false, TextAnchor.MiddleLeft);
        y += 44;
        var onMap = OwnCourses.For(ownSeed);
        // The row list and the delete rectangle are rebuilt every frame, so none of last frame's
        // rectangles remain once the list shrinks or no row matches.
        ownSavedRows.Clear();
        ownDropRect = default;
        if (onMap.Count > 0) {
            Gfx.Label(new Rect(panel.x, y, panel.width, 22),
                Lang.T("Lagrede løyper på dette kartet (klikk for å åpne)", "Saved courses on this map (click to open)", "Sparade banor på den här kartan (klicka för att öppna)"), 14, Gfx.Ink);
            y += 24;
            // At most six saved courses are listed, and the rest are counted in the line below.
            foreach (var saved in onMap.Take(6)) {
                Rect row = new Rect(panel.x, y, panel.width, 24);
                // A row counts as chosen when its name matches the typed name after trimming,
                // ignoring case.
                bool chosen = string.Equals(saved.Name, ownCourseName.Trim(), StringComparison.CurrentCultureIgnoreCase);
                if (chosen || row.Contains(cur)) {
                    Gfx.Begin(shapes);
                    Gfx.Fill(row, WithAlpha(Gfx.Purple, chosen ? (byte)34 : (byte)16));
                    Gfx.End();
                }
                // The control count subtracts 2 from the saved points, which leaves out the start
                // and the finish.
                Gfx.Label(new Rect(row.x + 8, row.y, row.width - 90, row.height),
                    $"{saved.Name}  ·  {saved.Points.Count - 2} " + Lang.T("poster", "controls", "kontroller"), 14, chosen ? Gfx.Purple : Gfx.Ink, chosen, TextAnchor.MiddleLeft);
                ownSavedRows.Add((saved, row));
                if (chosen) {
                    // The Delete link appears only on the chosen row, right-aligned in its last 76
                    // units.
                    ownDropRect = new Rect(row.xMax - 76, row.y + 2, 70, row.height - 4);
                    Gfx.Label(ownDropRect, Lang.T("Slett", "Delete", "Radera"), 13, ownDropRect.Contains(cur) ? Gfx.Red : Gfx.Hint, align: TextAnchor.MiddleRight);
                }
                y += 26;
            }
            if (onMap.Count > 6) {
                Gfx.Label(new Rect(panel.x + 8, y, panel.width, 20),
                    Lang.T($"… og {onMap.Count - 6} til", $"… and {onMap.Count - 6} more", $"… och {onMap.Count - 6} till"), 13, Gfx.Hint, false);
                y += 22;
            }
            y += 8;
        }
        // The course, piece by piece: start, each control with its feature and the leg length, then the
        // finish. Only the last rows that fit above the total and the buttons are drawn.
        float legTotal = 0;
        var rows = new List<string>();
        if (ownPts.Count > 0) rows.Add(Lang.T("Start", "Start", "Start"));
        // ownFeatures[i - 1] belongs to ownPts[i], so the feature list has no entry for the start.
        // The finish row looks up no feature.
        for (int i = 1; i < ownPts.Count; i++) {
            float dist = World.Dist(ownPts[i - 1], ownPts[i]);
            legTotal += dist;
            bool isFinish = ownFinish && i == ownPts.Count - 1;
            rows.Add(isFinish
                ? Lang.T($"Mål   {dist:0} m", $"Finish   {dist:0} m", $"Mål   {dist:0} m")
                : $"{i}.  {new Post { Feature = ownFeatures[i - 1] }.Description}   {dist:0} m");
        }
        const float rowH = 22;
        // The leg list and the total must end 60 above the Back button's top.
        float btnTop = BackButton(panel, true).y - 60; // the total sits above the Back/Save band with a gap
        bool total = ownPts.Count > 1;
        // room is the number of leg rows that fit, minus one for the total line when there is one,
        // and never less than 1. For example, 200 units of space gives 9 rows, minus 1 for the
        // total, leaving 8.
        int room = Math.Max(1, (int)((btnTop - y) / rowH) - (total ? 1 : 0));
        // When rows overflow, the earliest are dropped, so the newest legs and the finish stay in
        // view.
        for (int i = Math.Max(0, rows.Count - room); i < rows.Count; i++) {
            Gfx.Label(new Rect(panel.x, y, panel.width, rowH), rows[i], 14, Gfx.Ink, false);
            y += rowH;
        }
        if (total) {
            Gfx.Label(new Rect(panel.x, y + 2, panel.width, 24),
                ownFinish ? Lang.T($"Lengde: {legTotal / 1000:0.00} km · {OwnControls} poster",
                    $"Length: {legTotal / 1000:0.00} km · {OwnControls} controls", $"Längd: {legTotal / 1000:0.00} km · {OwnControls} kontroller")
                : Lang.T($"Foreløpig lengde: {legTotal / 1000:0.00} km · {OwnControls} poster",
                    $"Length so far: {legTotal / 1000:0.00} km · {OwnControls} controls", $"Längd hittills: {legTotal / 1000:0.00} km · {OwnControls} kontroller"),
                15, Gfx.Purple);
        }
        if (ownNote != null) {
            // The note sits 30 below btnTop, green when ownNoteGood and red otherwise.
            Gfx.Label(new Rect(panel.x, btnTop + 30, panel.width, 40), ownNote, 14,
                ownNoteGood ? new Color32(20, 130, 50, 255) : new Color32(190, 30, 30, 255), true, TextAnchor.UpperLeft, true);
        }
        MenuButton(shapes, BackButton(panel, true), BackLabel, 20);
        // The save button is 240 wide, aligned to the panel's right edge and level with Back.
        ownGo = new Rect(panel.xMax - 240, BackButton(panel, true).y, 240, 50);
        // Saving is offered only when the terrain is read, the course is complete and the name is
        // not blank. Otherwise a dead button shows why: a missing name, or simply the normal
        // caption.
        if (ready && OwnComplete && ownCourseName.Trim() != "") MenuButton(shapes, ownGo, Lang.T("Lagre løypa (Enter)", "Save the course (Enter)", "Spara banan (Enter)"), 18);
        else DeadButton(shapes, ownGo, ready && OwnComplete ? Lang.T("Skriv et navn først", "Write a name first", "Skriv ett namn först")
            : Lang.T("Lagre løypa (Enter)", "Save the course (Enter)", "Spara banan (Enter)"), 17);
    }

    // Where Back leads from each page.
    private static Page Parent(Page p)
    {
        // The settings and demo groups are checked before the switch, so any page in those arrays
        // goes to its group page whatever the switch says.
        if (Array.IndexOf(SettingPages, p) >= 0) return Page.Settings;
        if (Array.IndexOf(DemoPages, p) >= 0) return Page.Demo;
        // The jump and avoid pages sit under the developer page.
        if (p == Page.Jump || p == Page.Avoid) return Page.Developer;
        // Any page not listed here returns to the main menu.
        return p switch { Page.Course => Page.CourseMode, Page.OwnPlan => Page.Course, Page.MapMaker => Page.Workshop, Page.Backdrops => Page.Scenery, _ => Page.Main };
    }
    private string PathName(Page p)
    {
        // Demo and settings pages take their captions from their own naming methods before the
        // switch is reached.
        if (Array.IndexOf(DemoPages, p) >= 0) return DemoName(p);
        if (Array.IndexOf(SettingPages, p) >= 0) return PageName(p);
        return p switch {
            Page.Main => Lang.T("Hovedmeny", "Main menu", "Huvudmeny"),
            Page.Settings => SettingsName,
            Page.CourseMode => Items[1],
            Page.Course => ModeName(Mode),
            Page.OwnPlan => ModeName(3),
            Page.MapMaker => Lang.T("Lag eller endre kart", "Make or change a map", "Gör eller ändra karta"),
            Page.Backdrops => Lang.T("Kulisser", "Scenery", "Kulisser"),
            Page.Developer => Items[DevItem],
            Page.Results or Page.ResultsMenu => Lang.T("Resultater", "Results", "Resultat"),
            _ => (int)p - 1 < Items.Length ? Items[(int)p - 1] : p.ToString() };
    }
    // The Back button's caption names the page it leads to; after a quick weather change it leads back to the race.
    private string BackLabel => (quickWeather && Now == Page.Weather) ? Lang.T("Tilbake til løpet", "Back to the race", "Tillbaka till loppet")
        : Lang.T("Tilbake til ", "Back to ", "Tillbaka till ") + (Parent(Now) == Page.Main ? Lang.T("hovedmenyen", "the main menu", "huvudmenyn")
            : Parent(Now) == Page.CourseMode ? Lang.T("løpsmenyen", "the race menu", "loppmenyn")
                : Parent(Now) == Page.Course ? Lang.T("løypevalget", "the course choice", "banvalet")
                    : Parent(Now) == Page.Scenery ? Lang.T("Grafikk og lyd", "Graphics and sound", "Grafik och ljud")
                        : Parent(Now) == Page.Demo ? "Demo"
                            : Parent(Now) == Page.Workshop ? Lang.T("Kartverksted", "Map workshop", "Kartverkstad")
                                : PathName(Parent(Now)));
    /// <summary>
    /// Rectangles and values recorded while drawing the menu pages, kept between frames.
    /// </summary>
    private Rect[] drawnRows = new Rect[0];
    private string hillGround = "Traktorvei";
    private readonly List<(Rect where, string ground)> drawnGrounds = new();
    private float[] drawnMids = new float[0];
    private Rect[] drawnTabs = new Rect[0];
    private CourseType menuType = CourseType.Rebus;
    /// <summary>
    /// With the default, every map counts as ready until another delegate is assigned.
    /// </summary>
    public Func<int, bool> MapReady = _ => true;
    private float customKm = 5f;
    private int customControls = 14;
    private Difficulty menuLevel = Difficulty.Easy;
    private readonly HashSet<int> ownMapPick = new();
    private int menuOwnPick = -1;
    private int rulerMetres = 1000;
    public string[] JumpKinds = new string[0];
    public string JumpNote = "";
    private readonly List<(Rect where, int kind)> symPics = new();
    private int symBig = -1;
    private readonly MakerProgress makerProgress = new();
    private readonly StringBuilder typed = new();
    private float growAt = -1f;
    /// <summary>
    /// volatile, so a value written on one thread is seen by reads on another without caching.
    /// </summary>
    private volatile string makingName = "";
    private int makingSlot = -1;
    private volatile int makingCount = 1;
    /// <summary>
    /// Preview textures keyed by a long, with previewOrder holding the keys in a separate list.
    /// </summary>
    private readonly Dictionary<long, Texture2D> previews = new();
    private readonly List<long> previewOrder = new();
    private float droneHeading = -Mathf.PI / 2;
    private float droneHeight = 200f;
    private string droneKey = "";
    private bool previewLetters = true;
    private bool previewMapArrows = true;
    private float previewZoom = PreviewZoomStart;
    private Vector2 previewMid = new(0.5f, 0.5f);
    private readonly Dictionary<int, MapFigures> figures = new();
    private readonly Dictionary<long, float> lookedFor = new();
    /// <summary>
    /// The scroll positions, row rectangles and frames below each hold one entry per box, three in
    /// all, matched by index.
    /// </summary>
    private readonly int[] boxScroll = new int[3];
    private readonly List<Rect>[] boxRects = { new(), new(), new() };
    private readonly Rect[] boxFrames = new Rect[3];
    private readonly List<Rect> resultsRects = new();
    private float listH = 400f;
    private readonly List<Rect> againRects = new();
    private readonly List<Rect> binRects = new();
    public readonly HashSet<DateTime> RunsTicked = new();
    private readonly List<Rect> tickRects = new();
    private string aboutText = "";
    private string aboutEmail = "";
    private readonly Rect[] aboutStarRects = new Rect[5];
    private List<PointF[]> avAreas = new();
    private readonly List<PointF> avDraft = new();
    private float avZoom = 1f;
    private Vector2 avMid = new(0.5f, 0.5f);
    private Vector2 mouseTryAt = new(0.5f, 0.5f);
    /// <summary>
    /// The course's points in map coordinates. The first is the start, and the last is the finish
    /// once ownFinish is set.
    /// </summary>
    private readonly List<PointF> ownPts = new();
    // The feature under each control, for its description in the leg list.
    private readonly List<Feature> ownFeatures = new();
    private float ownZoom = 1f;                                                        // the own-course view's zoom (1 = the whole map)
    private Vector2 ownMid = new(0.5f, 0.5f);                                          // the own-course view's centre, as fractions of the map
    private string ownCourseName = "";                                                 // the name the player typed for the course
    private readonly List<(OwnCourses.Saved Saved, Rect Rect)> ownSavedRows = new();  // this map's saved courses, for a click
}

/*
 * Implements the menu page where the player builds their own course on a terrain map: a start,
 * then controls snapped to terrain features, then a finish. The course can then be named, saved,
 * reopened, deleted or run. OwnKeys runs each frame and edits the shared state: ownPts holds the
 * start, the controls and an optional finish, ownFeatures holds one feature per control, and
 * ownFinish says whether the last point is the finish. OwnToWorld and OwnToScreen convert map
 * positions using ownMid and ownZoom. The terrain arrives from a background task that OwnReady
 * picks up, so points of a course opened earlier wait in ownToLoad until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using UnityEngine;
using UnityEngine.InputSystem;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace GameOrient
{
    sealed partial class Menus
    {
        /// <summary>
        /// Maps a world point to the screen. Dividing by 3600 gives a 0..1 map fraction, which is
        /// offset from the view centre ownMid, scaled by ownZoom and the map rect, and added to the
        /// rect centre. With zoom 1 and ownMid (0.5, 0.5), world (1800, 1800) lands on the rect
        /// centre.
        /// </summary>
        Vector2 OwnToScreen(PointF p)
        {
            Rect ss = OwnMap;
            return new Vector2(
                ss.center.x + (p.X / 3600f - ownMid.x) * ownZoom * ss.width,
                ss.center.y + (p.Y / 3600f - ownMid.y) * ownZoom * ss.height);
        }

        /// <summary>
        /// Inverse of OwnToScreen, used to turn cursor positions into world points for placing and
        /// snapping.
        /// </summary>
        PointF OwnToWorld(Vector2 p)
        {
            Rect ss = OwnMap;
            return new PointF(
                (ownMid.x + (p.x - ss.center.x) / ss.width / ownZoom) * 3600f,
                (ownMid.y + (p.y - ss.center.y) / ss.height / ownZoom) * 3600f);
        }

        /// <summary>
        /// Returns true once terrain and features are available. It polls the loading task without
        /// waiting, so it can be called every frame.
        /// </summary>
        bool OwnReady()
        {
            if (ownWorld == null)
            {
                if (ownLoading == null || !ownLoading.IsCompleted)
                    return false;
                // A faulted load is reported and the task is dropped, so the message appears once
                // and OwnReady keeps returning false afterwards.
                if (ownLoading.IsFaulted)
                {
                    OwnSay(Lang.T("Kunne ikke lese terrenget: ", "Could not read the terrain: ", "Kunde inte läsa terrängen: ") + ownLoading.Exception?.GetBaseException().Message);
                    ownLoading = null;
                    return false;
                }
                (ownWorld, ownPlaces) = ownLoading.Result;
            }
            // Points of a saved course opened before loading finished were parked in ownToLoad.
            // The field is cleared before loading so this runs only once.
            if (ownToLoad != null)
            {
                var pts = ownToLoad;
                ownToLoad = null;
                OwnLoadPoints(pts);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the course from a saved list whose first entry is the start and last entry the
        /// finish. Each middle point is re-snapped to a feature within 1.5 world units. A point
        /// with no feature that close is left out, so the rebuilt course can have fewer controls
        /// than were saved. pts must hold at least one entry.
        /// </summary>
        void OwnLoadPoints(List<PointF> pts)
        {
            ownPts.Clear();
            ownFeatures.Clear();
            ownFinish = false;
            ownPts.Add(pts[0]);
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var onf = Course.Nearest(ownPlaces, pts[i], 1.5f);
                if (onf != null)
                {
                    ownPts.Add(new PointF(onf.FlagX, onf.FlagY));
                    ownFeatures.Add(onf);
                }
            }
            ownPts.Add(pts[pts.Count - 1]);
            ownFinish = true;
        }

        void OwnSay(string note, bool good = false)
        {
            ownNote = note;
            ownNoteGood = good;
        }

        /// <summary>
        /// Counts the controls: all points minus the start, and minus the finish when it is set.
        /// For example, 5 points with a finish give 3.
        /// </summary>
        int OwnControls => ownPts.Count - 1 - (ownFinish ? 1 : 0);
        /// <summary>
        /// Three points with a finish means a start, at least one control and a finish.
        /// </summary>
        bool OwnComplete => ownPts.Count >= 3 && ownFinish;

        Feature OwnSnap(Vector2 p)
        {
            if (ownPlaces == null)
                return null;
            // The search radius is ten screen pixels expressed in world units, since 3600 world
            // units span width * zoom pixels, with a floor of 40. A 900-wide map at zoom 1 gives
            // 40; a 300-wide map gives 120; at zoom 4 the floor applies.
            return Course.Nearest(ownPlaces, OwnToWorld(p), Math.Max(40f, 36000f / OwnMap.width / ownZoom));
        }

        /// <summary>
        /// Accepts a point only when the terrain is loaded, the point lies more than 20 units
        /// inside every edge, and GroundAt does not report a building there.
        /// </summary>
        bool OwnDry(PointF w)
        {
            return ownWorld != null && w.X > 20 && w.Y > 20
                && w.X < ownWorld.Size - 20 && w.Y < ownWorld.Size - 20
                && ownWorld.GroundAt(w.X, w.Y) != Ground.Building;
        }

        /// <summary>
        /// Checks the name and completeness before calling OwnCourses.Keep, which returns an error
        /// text or null. Every outcome sets the note line.
        /// </summary>
        bool OwnKeep()
        {
            string name = ownCourseName.Trim();
            if (name == "")
            {
                OwnSay(Lang.T("Skriv et navn på løypa først.", "Write a name for the course first.", "Skriv ett namn på banan först."));
                return false;
            }
            if (!OwnComplete)
            {
                OwnSay(Lang.T("Løypa trenger start, minst én post og mål før den kan lagres.", "The course needs a start, at least one control and a finish before it can be saved.", "Banan behöver start, minst en kontroll och mål innan den kan sparas."));
                return false;
            }
            var err = OwnCourses.Keep(name, ownSeed, ownPts);
            if (err != null)
            {
                OwnSay(Lang.T("Kunne ikke lagre: ", "Could not save: ", "Kunde inte spara: ") + err);
                return false;
            }
            OwnSay(Lang.T("«" + name + "» er lagret.", "«" + name + "» is saved.", "«" + name + "» är sparad."), true);
            return true;
        }

        /// <summary>
        /// Handles input for the page each frame. Order matters: the name field takes keys first,
        /// then back, saved rows and delete, then Backspace and Enter, then wheel, drag, left and
        /// right clicks, and finally the view is clamped. Every path returns MenuAct.None with seed
        /// 0; a run is started through RunOwnNext instead.
        /// </summary>
        MenuAct OwnKeys(Keyboard k, out int seed)
        {
            seed = 0;
            // Text input is subscribed once and collected into typed. Draining it every frame
            // stops characters typed while the field is unfocused from arriving later.
            if (!typing)
            {
                k.onTextInput += OnText;
                typing = true;
            }
            string chars = typed.ToString();
            typed.Clear();

            Rect ss = OwnMap;
            Mouse mo = Mouse.current;
            Vector2 mouse = MouseNow();
            bool over = ss.Contains(mouse);
            // Called before any early return, so a finished terrain load is picked up even while
            // the name field has focus.
            bool ready = OwnReady();

            if (Clicked(ownNameRect))
            {
                ownNameFocus = true;
                return MenuAct.None;
            }
            if (ownNameFocus)
            {
                // Appends the typed text and cuts the result at OwnNameMax characters.
                if (chars.Length > 0)
                    ownCourseName = (ownCourseName + chars).Substring(0, Math.Min(OwnNameMax, ownCourseName.Length + chars.Length));
                if (k.backspaceKey.wasPressedThisFrame && ownCourseName.Length > 0)
                    ownCourseName = ownCourseName.Substring(0, ownCourseName.Length - 1);
                if (Pressed(k.enterKey, k.numpadEnterKey, k.escapeKey))
                {
                    ownNameFocus = false;
                    return MenuAct.None;
                }
                // A click outside the field drops focus and falls through, so the same click is
                // still handled below. Any other frame ends here, which is why Backspace edits the
                // name rather than the course.
                if (mo != null && (mo.leftButton.wasPressedThisFrame || mo.rightButton.wasPressedThisFrame) && !ownNameRect.Contains(mouse))
                    ownNameFocus = false;
                else
                    return MenuAct.None;
            }
            if (Pressed(k.escapeKey) || Clicked(BackButton(OwnPanel, true)))
            {
                Open(Page.Course);
                return MenuAct.None;
            }
            // Opening a saved row replaces the current course. When the terrain is not ready, the
            // points wait in ownToLoad for OwnReady.
            foreach (var row in ownSavedRows)
                if (Clicked(row.Rect))
                {
                    var saved = row.Saved;
                    ownCourseName = saved.Name;
                    if (ready)
                        OwnLoadPoints(saved.Points);
                    else
                        ownToLoad = saved.Points;
                    OwnSay(Lang.T("«" + saved.Name + "» er åpnet. Endre den og lagre igjen.", "«" + saved.Name + "» is open. Change it and save again.", "«" + saved.Name + "» är öppnad. Ändra den och spara igen."), true);
                    return MenuAct.None;
                }
            if (Clicked(ownDropRect))
            {
                // Deletes the saved course on this seed whose name matches the field, ignoring
                // case and surrounding spaces. With no match the click does nothing.
                var course = OwnCourses.For(ownSeed).FirstOrDefault(x => string.Equals(x.Name, ownCourseName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (course != null)
                {
                    var err = OwnCourses.Remove(course);
                    OwnSay(err != null
                        ? Lang.T("Kunne ikke slette: ", "Could not delete: ", "Kunde inte radera: ") + err
                        : Lang.T("«" + course.Name + "» er slettet.", "«" + course.Name + "» is deleted.", "«" + course.Name + "» är raderad."),
                        err == null);
                }
                return MenuAct.None;
            }

            // Removes the newest item: the finish if set, otherwise the last control together with
            // its feature, otherwise the start. This keeps one ownFeatures entry per control.
            if (k.backspaceKey.wasPressedThisFrame && ownPts.Count > 0)
            {
                if (ownFinish) ownFinish = false;
                else if (ownFeatures.Count > 0) ownFeatures.RemoveAt(ownFeatures.Count - 1);
                ownPts.RemoveAt(ownPts.Count - 1);
                ownNote = null;
            }
            // Enter or Go checks the course, saves it, clears the editor and starts a run under
            // the saved name. While the terrain is loading it does nothing.
            if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(ownGo))
            {
                if (ready)
                {
                    if (!OwnComplete)
                    {
                        OwnSay(Lang.T("Løypa trenger start, minst én post og mål (høyreklikk).", "The course needs a start, at least one control and a finish (right-click).", "Banan behöver start, minst en kontroll och mål (högerklick)."));
                        return MenuAct.None;
                    }
                    if (ownCourseName.Trim() == "")
                    {
                        ownNameFocus = true;
                        OwnSay(Lang.T("Gi løypa et navn før du lagrer den. Skriv det i feltet over.", "Give the course a name before you save it. Write it in the field above.", "Ge banan ett namn innan du sparar den. Skriv det i fältet ovanför."));
                        return MenuAct.None;
                    }
                    if (!OwnKeep())
                        return MenuAct.None;
                    string run = ownCourseName.Trim();
                    OwnClear();
                    ownNote = null;
                    RunOwnNext(ownSeed, run);
                    return MenuAct.None;
                }
            }
            if (mo == null)
                return MenuAct.None;

            float wheel = mo.scroll.ReadValue().y;
            if (wheel != 0 && over)
            {
                // Zooms about the cursor. under is the map fraction beneath the mouse, and ownMid
                // is recomputed so the same fraction stays under it. Each step is ×1.25 in or ×0.8
                // out, clamped to 1..16.
                Vector2 rel = (mouse - ss.center) / ss.width;
                Vector2 under = ownMid + rel / ownZoom;
                ownZoom = Mathf.Clamp(ownZoom * (wheel > 0 ? 1.25f : 0.8f), 1f, 16f);
                ownMid = under - rel / ownZoom;
            }

            // A press starts a possible drag. It only counts as a drag after the mouse moves more
            // than 6 pixels, so a still click places a point on release.
            if (mo.leftButton.wasPressedThisFrame && over)
            {
                ownPress = mouse;
                ownLast = mouse;
                ownDragging = false;
            }
            if (ownPress != null)
            {
                Vector2 press = ownPress.Value;
                if (mo.leftButton.isPressed)
                {
                    if (!ownDragging && (mouse - press).magnitude > 6)
                        ownDragging = true;
                    if (ownDragging && ownLast != null)
                        ownMid -= (mouse - ownLast.Value) / ss.width / ownZoom;
                    ownLast = mouse;
                }
                if (mo.leftButton.wasReleasedThisFrame)
                {
                    // A release without a drag, over the map, acts as a click. The press state is
                    // cleared even when the button is released outside the map.
                    if (!ownDragging && over && ready)
                        OwnClick(mouse);
                    ownPress = ownLast = null;
                    ownDragging = false;
                }
            }
            // Right-click sets the finish, or moves it if it is already set. It needs a start, at
            // least one control and a point that passes OwnDry.
            if (mo.rightButton.wasPressedThisFrame && over && ready)
            {
                var w = OwnToWorld(mouse);
                if (ownPts.Count == 0 || ownFeatures.Count == 0)
                    OwnSay(Lang.T("Sett start og minst én post før målet.", "Set the start and at least one control before the finish.", "Sätt start och minst en kontroll före målet."));
                else if (!OwnDry(w))
                    OwnSay(Lang.T("Målet kan ikke stå i vann.", "The finish cannot be in water.", "Målet kan inte stå i vatten."));
                else
                {
                    if (ownFinish)
                        ownPts[ownPts.Count - 1] = w;
                    else
                    {
                        ownPts.Add(w);
                        ownFinish = true;
                    }
                    ownNote = null;
                }
            }
            // Keeps the visible window inside the map. At zoom 2, half is 0.25, so ownMid stays in
            // 0.25..0.75; at zoom 1 it is fixed at 0.5.
            float half = .5f / ownZoom;
            ownMid = new Vector2(Mathf.Clamp(ownMid.x, half, 1f - half), Mathf.Clamp(ownMid.y, half, 1f - half));
            return MenuAct.None;
        }

        /// <summary>
        /// Handles a left-click placement. The first click sets the start on ground that passes
        /// OwnDry; later clicks add a control snapped to a feature near the cursor. No control can
        /// be added after the finish, and the same feature twice in a row is refused.
        /// </summary>
        void OwnClick(Vector2 p)
        {
            var w = OwnToWorld(p);
            if (ownPts.Count == 0)
            {
                if (!OwnDry(w))
                {
                    OwnSay(Lang.T("Starten kan ikke stå i vann.", "The start cannot be in water.", "Starten kan inte stå i vatten."));
                    return;
                }
                ownPts.Add(w);
                ownNote = null;
                return;
            }
            if (ownFinish)
            {
                OwnSay(Lang.T("Målet er satt. Fjern det med Backspace hvis du vil legge til flere poster.", "The finish is set. Remove it with Backspace if you want to add more controls.", "Målet är satt. Ta bort det med Backspace om du vill lägga till fler kontroller."));
                return;
            }
            var onf = OwnSnap(p);
            if (onf == null)
            {
                OwnSay(Lang.T("Ingen detalj å sette posten på her. Klikk nærmere en kolle, stein, stup, myr, et tjern eller stikryss.", "Nothing here to put the control on. Click nearer a knoll, boulder, cliff, marsh, pond or path junction.", "Ingen detalj att sätta kontrollen på här. Klicka närmare en kulle, sten, stup, myr, tjärn eller stigkorsning."));
                return;
            }
            // Only the previous control is compared, so a feature may appear again later in the
            // course.
            if (ownFeatures.Count > 0 && ownFeatures[^1] == onf)
            {
                OwnSay(Lang.T("Posten står der allerede.", "The control is there already.", "Kontrollen står redan där."));
                return;
            }
            int at = ownFinish ? ownPts.Count - 1 : ownPts.Count;
            ownPts.Insert(at, new PointF(onf.FlagX, onf.FlagY));
            // ownFeatures grows in step with the control points, so Backspace can remove both
            // together.
            ownFeatures.Add(onf);
            ownNote = null;
        }

        /// <summary>
        /// The panel uses the side area, but no wider than 520.
        /// </summary>
        Rect OwnPanel => new Rect(OwnSide.x, OwnSide.y, Math.Min(OwnSide.width, 520f), OwnSide.height);

        /// <summary>
        /// Places the delete link right-aligned under the preview, 22 high, and centred vertically
        /// between 44 units below the preview and the top of the start button.
        /// </summary>
        Rect OwnDeleteButton(Rect panel)
        {
            Rect top = PreviewRect(panel);
            float w = Gfx.Measure(OwnDeleteText, 14f).x + 4f;
            float y = top.yMax + 44f;
            float nameBottom = StartButton(panel).y;
            return new Rect(top.xMax - w, (y + nameBottom) / 2f - 11f, w, 22f);
        }

        static string OwnDeleteText => Lang.T("Slett løype", "Delete course", "Radera bana");

        /// <summary>
        /// The confirm dialog is DeletePanel grown by 40 on each side and by 30 at top and bottom.
        /// </summary>
        static Rect OwnAskPanel
        {
            get { Rect p = DeletePanel(); return new Rect(p.x - 40, p.y - 30, p.width + 80, p.height + 60); }
        }
        static Rect OwnAskYes
        {
            get
            {
                Rect p = OwnAskPanel;
                // Two equal buttons with 28-unit margins and a 20-unit gap. For a 600-wide panel
                // each is (600 - 76) / 2 = 262.
                float w = (p.width - 56 - 20) / 2f;
                return new Rect(p.x + 28, p.yMax - 72, w, 50);
            }
        }
        static Rect OwnAskNo
        {
            get
            {
                Rect y = OwnAskYes;
                return new Rect(y.xMax + 20, y.y, y.width, y.height);
            }
        }

        /// <summary>
        /// Collects the results that belong to a saved course: own-online runs with the same seed
        /// and course number. Returns an empty list when no results are loaded.
        /// </summary>
        List<RunResult> OwnRuns(OwnCourses.Saved s)
        {
            if (Results == null)
                return new List<RunResult>();
            return Results.All.Where(x => x.Type == CourseType.OwnOnline && x.Seed == s.Seed && x.Course == s.Number).ToList();
        }

        /// <summary>
        /// Returns true when it used this frame's input, so the caller skips its own handling.
        /// While a deletion is pending the dialog takes all input. Enter or Yes removes every run
        /// and its stored map, then the course; Esc, Backspace or No cancels.
        /// </summary>
        bool OwnDeleteKeys(Keyboard k)
        {
            if (ownDeleting != null)
            {
                if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(OwnAskYes))
                {
                    foreach (var r in OwnRuns(ownDeleting))
                    {
                        Results.Remove(r);
                        RunMaps.Delete(Results.MapFolder, r);
                    }
                    var err = OwnCourses.Remove(ownDeleting);
                    Note = err != null ? Lang.T("Kunne ikke slette løypa: ", "Could not delete the course: ", "Kunde inte radera banan: ") + err : null;
                    ownDeleting = null;
                    // Clears the selection whether or not the removal reported an error.
                    menuOwnPick = -1;
                }
                else if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(OwnAskNo))
                    ownDeleting = null;
                return true;
            }
            if (OwnRunOn && PickedOwnCourse != null && Clicked(OwnDeleteButton(CoursePanel())))
            {
                ownDeleting = PickedOwnCourse;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws the underlined delete link, red under the cursor. While a deletion is pending it
        /// also draws the modal dialog over a dimmed screen, warning how many results will be
        /// deleted with the course.
        /// </summary>
        void DrawOwnDelete(Material shapes, Rect panel)
        {
            if (!OwnRunOn)
                return;
            if (PickedOwnCourse != null && ownDeleting == null)
            {
                Rect b = OwnDeleteButton(panel);
                Color c = b.Contains(MouseNow()) ? Gfx.Red : Gfx.Purple;
                Gfx.Label(b, OwnDeleteText, 14f, c, align: TextAnchor.MiddleRight);
                Gfx.Begin(shapes);
                Gfx.Fill(new Rect(b.x + 2, b.yMax - 2, b.width - 2, 1.2f), c);
                Gfx.End();
            }
            if (ownDeleting == null)
                return;

            Rect ss = OwnAskPanel, yes = OwnAskYes, no = OwnAskNo;
            int n = OwnRuns(ownDeleting).Count;
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(0, 0, MapView.Width, 1080f), new Color(0, 0, 0, .35f));
            Gfx.Panel(ss, 252);
            Gfx.RoundOutline(ss, 10f, 2f, Gfx.Purple);
            Gfx.Fill(yes, yes.Contains(MouseNow()) ? (Color)new Color32(200, 40, 40, 255) : Gfx.Red);
            Gfx.End();
            Gfx.Label(new Rect(ss.x + 28, ss.y + 18, ss.width - 56, 40), Lang.T("Slette løypa?", "Delete the course?", "Radera banan?"), 26.7f, Gfx.Purple, true);
            Gfx.Label(new Rect(ss.x + 28, ss.y + 68, ss.width - 56, 28), Maps.Name(ownDeleting.Seed) + " · " + ownDeleting.Name, 17, Gfx.Ink, true, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(ss.x + 28, ss.y + 100, ss.width - 56, 60),
                (n == 0 ? Lang.T("Løypa har ingen resultater.", "The course has no results.", "Banan har inga resultat.")
                    : Lang.T("Alle " + n + " resultater på løypa blir også slettet.", "All " + n + " results on the course are deleted too.", "Alla " + n + " resultat på banan raderas också.")) + " "
                + Lang.T("Det kan ikke angres.", "It cannot be undone.", "Det kan inte ångras."),
                16, n > 0 ? Gfx.Red : Gfx.Hint, n > 0, wrap: true);
            Gfx.Label(yes, Lang.T("Slett (Enter)", "Delete (Enter)", "Radera (Enter)"), 20, Color.white, true, TextAnchor.MiddleCenter);
            MenuButton(shapes, no, Lang.T("Avbryt (Esc)", "Cancel (Esc)", "Avbryt (Esc)"), 20);
        }

        /// <summary>
        /// Draws a course in map symbols: a triangle for the start, one ring per control and a
        /// double ring for the finish. Legs are shortened by 1.15 × ringR at each end so they stop
        /// outside the circles, and are skipped when shorter than twice that. Control numbers 1..n
        /// are drawn after Gfx.End, outside the shape batch, at the upper right of each ring.
        /// </summary>
        void DrawOwnCourse(Material shapes, Rect clip, List<PointF> course, Func<PointF, Vector2> toScreen, float ringR)
        {
            var pts = course.Select(toScreen).ToList();
            Gfx.Begin(shapes);
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1];
                var d = pts[i];
                var cut = d - a;
                float len = cut.magnitude;
                float back = ringR * 1.15f;
                if (len > 2 * back)
                    Gfx.Line(clip, a + cut / len * back, d - cut / len * back, 2f, OwnPurple);
            }
            for (int i = 0; i < pts.Count; i++)
            {
                // Points outside the clip rect get no symbol, but the legs to them were still
                // passed to Gfx.Line above.
                if (!clip.Contains(pts[i]))
                    continue;
                if (i == 0)
                {
                    // start triangle, pointing towards the next point
                    var toward = pts.Count > 1 && (pts[1] - pts[0]).magnitude > 1 ? (pts[1] - pts[0]).normalized : Vector2.down;
                    // cs is toward turned a quarter turn. Vertices at f along toward, and at -0.5f
                    // along and ±0.87f across it, lie on a circle of radius f, which gives an
                    // equilateral triangle.
                    var cs = new Vector2(-toward.y, toward.x);
                    float f = ringR * 1.2f;
                    var a = pts[0] + toward * f;
                    var b = pts[0] - toward * f * .5f + cs * f * .87f;
                    var c = pts[0] - toward * f * .5f - cs * f * .87f;
                    Gfx.Line(clip, a, b, 2f, OwnPurple);
                    Gfx.Line(clip, b, c, 2f, OwnPurple);
                    Gfx.Line(clip, c, a, 2f, OwnPurple);
                }
                else if (i == pts.Count - 1)
                {
                    Gfx.Ring(pts[i], ringR * 0.75f, 2f, OwnPurple);
                    Gfx.Ring(pts[i], ringR * 1.05f, 2f, OwnPurple);
                }
                else
                {
                    Gfx.Ring(pts[i], ringR, 2f, OwnPurple);
                }
            }
            Gfx.End();
            for (int i = 1; i < pts.Count - 1; i++)
                if (clip.Contains(pts[i]))
                    Gfx.Label(new Rect(pts[i].x + ringR + 1, pts[i].y - ringR - 14, 30, 18),
                              i.ToString(), 13, OwnPurple, true);
        }
    }
}

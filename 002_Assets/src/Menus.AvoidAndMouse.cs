/*
 * Draws and handles two menu pages and opens a third. The avoid page shows a cropped map picture
 * with the saved avoid areas filled by ear clipping, the area being drawn, a list of maps and the
 * save and cancel buttons. The mouse page is built from one chain of rectangles, each placed from
 * the one before it inside a centred panel. MouseKeys hit-tests the same rectangles that DrawMouse
 * and its helpers draw, so a rectangle changed in one place moves both. MouseKeys keeps mouseRow
 * (0 and 1 the two choices, 2 the speed bar, 3 the turning box) and writes MouseSettings. OpenOwn
 * resets the course plan and builds the map's world, things and control places in a background
 * task, reusing that task when the same map is opened again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using PointF = System.Drawing.PointF;

namespace GameOrient;

/// <summary>
/// The game's menus.
/// </summary>
sealed partial class Menus
{
    /// <summary>Draw the page for marking the areas a course is to avoid.</summary>
    void DrawAvoid(Material shapes)
    {
        // The rectangles are in UI units. Gfx calls take them as they are, while the GUI texture
        // call further down needs them multiplied by px.
        Rect avoidRect = AvoidMap, side = AvoidSide;
        float px = MapView.Ui;
        Gfx.Begin(shapes);
        // The whole screen is covered first, and the map area gets a light base, so the loading
        // and missing messages show on a plain background.
        Gfx.Fill(new Rect(0, 0, MapView.Width, MapView.Height), Cover);
        Gfx.Fill(avoidRect, new Color32(232, 228, 216, 255));
        Gfx.End();

        // PaintReal is only called when avSeed is 111 and TerrainDir is set, because && stops at
        // the first false. If it returns true, no Preview is asked for, photo stays null and the
        // label shows the Kartverket message.
        bool real = avSeed == 111 && TerrainDir != null && MenuBackground.PaintReal(TerrainDir);
        bool waitingHeights = real;
        // Preview reports through waitingHeights whether the picture is still being made. A null
        // photo with waitingHeights false means the picture does not exist yet.
        Texture2D photo = real
            ? null : Preview(avSeed, false, out _, out waitingHeights);
        if (photo != null)
        {
            // tile is the width and height of the shown part in texture coordinates, centred on
            // avMid, with y flipped because texture y runs upwards. For example, avZoom 2 and
            // avMid (0.5, 0.3) give tile 0.5 and the source rect (0.25, 0.45, 0.5, 0.5).
            float tile = 1 / avZoom;
            GUI.DrawTextureWithTexCoords(new Rect(avoidRect.x * px, avoidRect.y * px, avoidRect.width * px, avoidRect.height * px),
                photo, new Rect(avMid.x - tile / 2, 1 - (avMid.y + tile / 2), tile, tile));
        }
        else
            Gfx.Label(new Rect(avoidRect.x + 40, avoidRect.y + 40, avoidRect.width - 80, avoidRect.height - 80),
                real
                    ? Lang.T("Kartet tegnes fra Kartverkets data (et minutt eller to) …",
                        "The map is being drawn from Kartverket's data (a minute or two) …",
                        "Kartan ritas från Kartverkets data (en minut eller två) …")
                    : waitingHeights ? Lang.T("Kartet tegnes …", "The map is being drawn …", "Kartan ritas …")
                    : Lang.T("Kartbildet finnes ikke ennå. Lag det med «Lag kartområdene som mangler».",
                        "The map picture is not made yet. Make it with «Make the map areas that are missing».",
                        "Kartbilden finns inte ännu. Skapa den med «Skapa kartområdena som saknas»."),
                18, Gfx.Hint, false, TextAnchor.MiddleCenter, true);

        // Areas already drawn, then the one being drawn.
        Gfx.Begin(shapes);
        // Each saved area is mapped to the screen with AvToScreen, filled with the triangles from
        // EarClip and then outlined.
        foreach (PointF[] area in avAreas)
        {
            var pts = area.Select(AvToScreen).ToList();
            foreach (var tri in EarClip(pts))
                Gfx.Tri(tri.a, tri.b, tri.c, AvoidFill);
            // (i + 1) % Count joins the last point back to the first, so the outline is closed.
            for (int i = 0; i < pts.Count; i++)
                Gfx.Line(avoidRect, pts[i], pts[(i + 1) % pts.Count], 2.5f, AvoidEdge);
        }
        // The unfinished area is an open line with no fill. The dashed line from its last point to
        // the mouse shows only while the mouse is on the map. Once there are three points, a ring
        // marks the first point, where a click closes the area.
        if (avDraft.Count > 0)
        {
            var pts = avDraft.Select(AvToScreen).ToList();
            for (int i = 1; i < pts.Count; i++)
                Gfx.Line(avoidRect, pts[i - 1], pts[i], 2.5f, AvoidEdge);
            Vector2 mouse = MouseNow();
            if (avoidRect.Contains(mouse))
                Gfx.Dashed(avoidRect, pts[^1], mouse, 2, AvoidEdge, 8, 6);
            foreach (Vector2 p in pts)
                if (avoidRect.Contains(p)) Gfx.Disc(p, 4, AvoidEdge);
            if (pts.Count >= 3 && avoidRect.Contains(pts[0]))
                Gfx.Ring(pts[0], 9, 2, AvoidEdge);
        }
        // Cover what lies outside the map, so the drawn lines end at its edge.
        Gfx.Fill(new Rect(0, 0, MapView.Width, avoidRect.y), Cover);
        // These four strips around the map are drawn in the same pass after the areas, so any
        // polygon parts that reach past the map edge when zoomed or moved are painted over.
        Gfx.Fill(new Rect(0, avoidRect.yMax, MapView.Width, MapView.Height - avoidRect.yMax), Cover);
        Gfx.Fill(new Rect(0, avoidRect.y, avoidRect.x, avoidRect.height), Cover);
        Gfx.Fill(new Rect(avoidRect.xMax, avoidRect.y, MapView.Width - avoidRect.xMax, avoidRect.height), Cover);
        // The outline comes after the cover strips, so they do not hide it.
        Gfx.Outline(avoidRect, 1.5f, new Color32(150, 145, 130, 255));
        Gfx.End();

        // The page title is numbered from Num(DevItem) with ".4" after it.
        Gfx.Label(new Rect(avoidRect.x, 14, MapView.Width - 80, 40),
            $"{Num(DevItem)}.4 " + Lang.T("Områder løypa skal unngå – ", "Areas for the course to avoid – ",
                "Områden banan ska undvika – ") + avName, 26.7f, Gfx.Purple, true);
        string guide = Lang.T(
            "Klikk punkter rundt et område. Enter eller klikk på første punkt lukker det.\nBackspace: fjern siste punkt. Esc: avbryt området.\nHøyreklikk i et område: slett det.\nHjul: zoom. Dra: flytt kartet.\n\nOmrådene er usynlige i løpet. Løypa får ingen poster, start eller mål i dem, og ingen strekk der beste vei går gjennom.",
            "Click points round an area. Enter or a click on the first point closes it.\nBackspace: remove the last point. Esc: cancel the area.\nRight-click in an area: delete it.\nWheel: zoom. Drag: move the map.\n\nThe areas are unseen in the race. The course gets no controls, start or finish in them, and no leg whose best route goes through.",
            "Klicka punkter runt ett område. Enter eller klick på första punkten stänger det.\nBackspace: ta bort sista punkten. Esc: avbryt området.\nHögerklicka i ett område: radera det.\nHjul: zoom. Dra: flytta kartan.\n\nOmrådena syns inte i loppet. Banan får inga kontroller, start eller mål i dem, och inga sträckor där bästa vägen går igenom.");
        // AvoidRows fills the map rows (slot and rectangle) and the header rectangles, and returns
        // the bottom y of the list, where the guide text starts.
        var rows = new List<(int slot, Rect r)>();
        var headers = new List<Rect>();
        float bottom = AvoidRows(rows, headers);
        Vector2 mouse2 = MouseNow();
        Gfx.Label(new Rect(side.x + 6, side.y, side.width, 28), Lang.T("Kart", "Map", "Karta"), 17, Gfx.Ink, true, TextAnchor.MiddleLeft);
        Gfx.Begin(shapes);
        foreach (Rect r in headers) Gfx.Fill(r, new Color32(150, 145, 135, 255));
        // The open slot gets the stronger tint (alpha 34), and a row under the mouse gets the
        // lighter one (16). These shapes are drawn before the labels, so the text sits on top.
        foreach (var (slot, r) in rows)
        {
            if (slot == avSlot)
                Gfx.Fill(r, WithAlpha(Gfx.Purple, 34));
            else if (r.Contains(mouse2))
                Gfx.Fill(r, WithAlpha(Gfx.Purple, 16));
        }
        Gfx.End();
        foreach (var (slot, r) in rows)
        {
            MapInfo m = SlotMap(slot);
            // For the open slot the count comes from avAreas, which includes edits not yet saved.
            // Other slots read the stored areas through Avoid.For. A count of zero shows no
            // brackets.
            int areaCount = slot == avSlot ? avAreas.Count : Avoid.For(m.Seed).Count;
            bool chosen = slot == avSlot;
            Gfx.Label(new Rect(r.x + 10, r.y, r.width - 20, r.height), m.Name + (areaCount > 0 ? $" ({areaCount})" : ""),
                15, chosen ? Gfx.Purple : Gfx.Ink, chosen, TextAnchor.MiddleLeft);
        }
        // The guide starts 18 below the list in a box 230 high, and y then moves on 240, so the
        // status line sits just under that box.
        float y = bottom + 18;
        Gfx.Label(new Rect(side.x, y, side.width, 230), guide, 14, Gfx.Ink, false, TextAnchor.UpperLeft, true);
        y += 240;
        // The status line joins the area count, the point count of the unfinished area when it has
        // points, and a not-saved mark while avChanged is set.
        Gfx.Label(new Rect(side.x, y, side.width, 26),
            Lang.T($"{avAreas.Count} område(r)", $"{avAreas.Count} area(s)", $"{avAreas.Count} område(n)")
            + (avDraft.Count > 0 ? Lang.T($" · nytt område: {avDraft.Count} punkter", $" · new area: {avDraft.Count} points", $" · nytt område: {avDraft.Count} punkter") : "")
            + (avChanged ? Lang.T(" · ikke lagret", " · not saved", " · inte sparat") : ""), SymTextPx, Gfx.Hint, true);
        // The note's colour is picked from its text: red when it starts with the translated
        // "Could", green otherwise.
        if (avNote != null)
            Gfx.Label(new Rect(side.x, y + 32, side.width, 50), avNote,
                SymTextPx, avNote.StartsWith(Lang.T("Kunne", "Could", "Kunde")) ? Gfx.Red : (Color)new Color32(40, 120, 60, 255), wrap: true);
        // The two buttons sit at the bottom of the side column. Each is at most 240 wide, or half
        // of what is left after a 20 gap. Their rectangles are stored in fields on every draw.
        avSave = new Rect(side.x, side.yMax - 50, Math.Min(240, (side.width - 20) / 2f), 50);
        avCancel = new Rect(avSave.xMax + 20, avSave.y, avSave.width, 50);
        MenuButton(shapes, avSave, Lang.T("Lagre og lukk", "Save and close", "Spara och stäng"), 18);
        MenuButton(shapes, avCancel, Lang.T("Avbryt", "Cancel", "Avbryt"), 18);
    }

    /// <summary>Split a polygon (screen coordinates) into triangles by ear clipping.</summary>
    static List<(Vector2 a, Vector2 b, Vector2 c)> EarClip(List<Vector2> pts)
    {
        // Cross is the z part of (b − a) × (c − a). After the ring is turned counter-clockwise, a
        // convex corner gives a positive value.
        float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        var triangles = new List<(Vector2, Vector2, Vector2)>();
        // The work is done on a copy, so the caller's list stays unchanged.
        var ring = new List<Vector2>(pts);

        // Make sure the ring is counter-clockwise.
        float area = 0;
        // This is the shoelace sum, twice the signed area. For the square (0,0), (1,0), (1,1),
        // (0,1) it is 2, so that ring is kept as it is. A negative sum means the other winding,
        // which is reversed so convex corners test positive.
        for (int i = 0; i < ring.Count; i++)
        {
            Vector2 p = ring[i], q = ring[(i + 1) % ring.Count];
            area += p.x * q.y - q.x * p.y;
        }
        if (area < 0) ring.Reverse();

        // safety caps the outer loop at 10000 passes. Each pass either cuts one corner or stops
        // the loop.
        int safety = 0;
        while (ring.Count > 3 && safety++ < 10000)
        {
            bool cut = false;
            for (int i = 0; i < ring.Count; i++)
            {
                // The neighbours wrap around the ring. Adding ring.Count before subtracting 1
                // keeps the index from going negative at i = 0.
                Vector2 a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
                // Collinear corners (a cross of zero) are not cut either.
                if (Cross(a, b, c) <= 0) continue; // not an ear
                bool empty = true;
                foreach (Vector2 p in ring)
                {
                    // Points are compared by value, so a copy of a corner found elsewhere in the
                    // ring is skipped as well. The >= tests count a point lying on the triangle's
                    // edge as inside, and such a point blocks the ear.
                    if (p == a || p == b || p == c) continue;
                    if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty) continue;
                triangles.Add((a, b, c));
                // Cutting corner b makes the ring one shorter. The break starts the scan again
                // from i = 0.
                ring.RemoveAt(i);
                cut = true;
                break;
            }
            // The triangles found so far are returned, and the rest of the area stays unfilled.
            if (!cut) break; // a self-crossing line - stop here
        }
        // Three points left become the last triangle. Input with fewer than three points gives no
        // triangles, and a ring still larger than three after an early stop adds none here.
        if (ring.Count == 3) triangles.Add((ring[0], ring[1], ring[2]));
        return triangles;
    }

    /// <summary>
    /// Layout of the mouse dialog in UI units: a 700 × 798 panel, rows inset 18 from the left, and
    /// the first choice 76 below the top.
    /// </summary>
    const int DialogW = 700, DialogH = 798, DialogLeft = 18, DialogGap = 76;

    static string MouseName => Lang.T("Mus", "Mouse", "Mus");

    /// <summary>
    /// A new array is built on every read, so Lang.T runs each time and the text follows the
    /// current language. Index 0 leaves Steer false and index 1 sets it true, as MouseKeys and
    /// DrawMouse expect.
    /// </summary>
    static (string head, string hint)[] MouseChoices => new[]
    {
        (Lang.T("Musa drar i bildet", "The mouse drags the picture", "Musen drar i bilden"),
            Lang.T("Bildet følger musa: dra ned, så ser du mer himmel; dra til venstre, "
                + "så ser du mer av det som er til høyre. Som når du drar i et bilde eller et kart på mobilen.",
                "The picture follows the mouse: drag down and you see more sky; drag left and you "
                + "see more of what is to the right. As when you drag a picture or a map on a phone.",
                "Bilden följer musen: dra nedåt så ser du mer himmel; dra åt vänster så ser du mer "
                + "av det som är till höger. Som när du drar i en bild eller en karta på mobilen.")),
        (Lang.T("Musa styrer blikket", "The mouse steers your gaze", "Musen styr blicken"),
            Lang.T("Du ser dit musa går: før den opp, så ser du opp mot himmelen; før den til høyre, "
                + "så snur du deg mot høyre. Som om musa var hodet ditt, slik det er i de fleste dataspill.",
                "You look where the mouse goes: move it up and you look up at the sky; move it right "
                + "and you turn to the right. As if the mouse were your head, as in most computer games.",
                "Du tittar dit musen går: för den uppåt så tittar du upp mot himlen; för den åt höger "
                + "så vänder du dig åt höger. Som om musen vore ditt huvud, som i de flesta datorspel.")),
    };

    /// <summary>
    /// The panel is centred in the MapView area.
    /// </summary>
    Rect MousePanel() => new Rect((MapView.Width - DialogW) / 2f, (MapView.Height - DialogH) / 2f, DialogW, DialogH);

    /// <summary>
    /// The choices are 86 high and placed 94 apart, leaving an 8 gap. Measured from the panel top,
    /// choice 0 spans 76–162 and choice 1 spans 170–256.
    /// </summary>
    Rect MouseChoiceRect(int i)
    {
        Rect p = MousePanel();
        return new Rect(p.x + DialogLeft, p.y + DialogGap + i * 94f, p.width - 36, 86);
    }

    /// <summary>
    /// The try photo starts 12 below choice 1, at 268 from the panel top, and ends at 498. The
    /// speed row starts 20 below it, and the turns row 8 below the speed row, so changing any
    /// height moves every row under it.
    /// </summary>
    Rect MouseTryRect()
    {
        Rect p = MousePanel();
        return new Rect(p.x + DialogLeft, MouseChoiceRect(1).yMax + 12, p.width - 36, 230);
    }

    Rect MouseSpeedRect()
    {
        Rect p = MousePanel();
        return new Rect(p.x + DialogLeft, MouseTryRect().yMax + 20, p.width - 36, MouseSpeedH);
    }

    Rect MouseSpeedTrack()
    {
        Rect r = MouseSpeedRect();
        // The bar is 6 high, 46 below the row top, and inset 150 on each side to leave room for
        // the Slower and Faster labels.
        return new Rect(r.x + 150, r.y + 46, r.width - 300, 6);
    }

    /// <summary>
    /// Turns a speed percent into a fraction along the bar: 30 gives 0, 300 gives 1 and 100 gives
    /// 70/270 ≈ 0.26. Values are not clamped, so a speed outside 30–300 puts the knob off the bar.
    /// </summary>
    static float SpeedAt(int speed) => (speed - 30) / 270f;

    /// <summary>Keyboard and mouse control on the mouse page.</summary>
    void MouseKeys(Keyboard k)
    {
        // Mouse.current can be null. The keyboard handling still runs, and the mouse part stops at
        // the null check further down.
        var mouse = Mouse.current;
        // Both drag flags are cleared on leaving, so a drag in progress does not carry over when
        // the page is opened again.
        if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack))
        {
            mouseTryDragging = mouseSpeedDragging = false;
            Back();
            return;
        }
        // Up adds 3 modulo 4, which is one step back with wrap-around: row 0 goes to row 3.
        if (Pressed(k.upArrowKey, k.wKey)) mouseRow = (mouseRow + 3) % 4;
        if (Pressed(k.downArrowKey, k.sKey)) mouseRow = (mouseRow + 1) % 4;
        // Rows are marked by hovering only while over is true. Clicks go through Clicked.
        Vector2 mouse2 = MousePoint(out bool over);
        // Pointing at a choice marks it; a click or its number key picks it.
        for (int i = 0; i < 2; i++)
        {
            if (over && MouseChoiceRect(i).Contains(mouse2)) mouseRow = i;
            // A click or the number key both mark the choice and pick it. Steer is true only for
            // index 1.
            if (Clicked(MouseChoiceRect(i)))
            {
                mouseRow = i;
                MouseSettings.Steer = i == 1;
            }
            // Key.Digit1 + i is Digit1 for i = 0 and Digit2 for i = 1, and the same holds for
            // Numpad1.
            if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame)
            {
                mouseRow = i;
                MouseSettings.Steer = i == 1;
            }
        }
        if (over && MouseSpeedRect().Contains(mouse2)) mouseRow = 2;
        if (over && MouseTurnsRect().Contains(mouse2)) mouseRow = 3;
        // The turning box is toggled by a click on its row, by the 3 keys, and by Enter, Space or
        // the side keys while row 3 is marked.
        if (Clicked(MouseTurnsRect()))
        {
            mouseRow = 3;
            MouseSettings.Turns = !MouseSettings.Turns;
        }
        if (k.digit3Key.wasPressedThisFrame || k.numpad3Key.wasPressedThisFrame)
        {
            mouseRow = 3;
            MouseSettings.Turns = !MouseSettings.Turns;
        }
        // On row 3 the left and right keys toggle the box, while on row 2 they change the speed.
        if (mouseRow == 3 && Pressed(k.enterKey, k.numpadEnterKey, k.spaceKey, k.leftArrowKey, k.aKey, k.rightArrowKey, k.dKey))
            MouseSettings.Turns = !MouseSettings.Turns;
        if (MouseTurnsRect().Contains(mouse2)) Pointer.Over();
        // On row 0 or 1, Enter or Space picks the marked choice.
        if (mouseRow < 2 && Pressed(k.enterKey, k.numpadEnterKey, k.spaceKey))
            MouseSettings.Steer = mouseRow == 1;
        // The speed moves in steps of 10. No bounds are applied here.
        if (mouseRow == 2 && Pressed(k.leftArrowKey, k.aKey)) MouseSettings.Speed -= 10;
        if (mouseRow == 2 && Pressed(k.rightArrowKey, k.dKey)) MouseSettings.Speed += 10;
        if (mouse == null) return;
        Rect track = MouseSpeedTrack();
        // The grab area pads the bar by 14 on the sides and 16 above and below, so the knob, 12–13
        // in radius, can be caught.
        Rect hit = new Rect(track.x - 14, track.y - 16, track.width + 28, track.height + 32);
        if (mouse.leftButton.wasPressedThisFrame && hit.Contains(mouse2))
        {
            mouseSpeedDragging = true;
            mouseRow = 2;
        }
        // The drag ends on the first frame the button is up.
        if (!mouse.leftButton.isPressed) mouseSpeedDragging = false;
        if (mouseSpeedDragging)
        {
            // The pointer's place on the bar is mapped back to 30–300 and rounded to the nearest
            // 10. For example, t = 0.25 gives 97.5, then 9.75 rounds to 10, which gives 100.
            float t = Mathf.Clamp01((mouse2.x - track.x) / track.width);
            int speed = Mathf.RoundToInt((30 + t * 270) / 10f) * 10;
            if (speed != MouseSettings.Speed) MouseSettings.Speed = speed;
        }
        if (hit.Contains(mouse2)) Pointer.Over();
        // Dragging in the photo moves it the way the chosen setting does.
        Rect tryArea = MouseTryRect();
        // A drag starts only with a press inside the photo, and it ends when the button is
        // released.
        if (mouse.leftButton.wasPressedThisFrame && tryArea.Contains(mouse2)) mouseTryDragging = true;
        if (!mouse.leftButton.isPressed) mouseTryDragging = false;
        // At 100 % the scale is 0.17/120 ≈ 0.0014 texture units per pixel. Subtracting the delta
        // makes the picture follow the pointer. Steer flips the delta so the view moves the other
        // way, like turning a head. Clamping is done later in DrawMouseTry.
        if (mouseTryDragging)
        {
            Vector2 delta = mouse.delta.ReadValue();
            float scale = 0.17f * MouseSettings.Speed / 100f / 120f;
            if (MouseSettings.Steer) delta = -delta;
            mouseTryAt.x -= delta.x * scale;
            mouseTryAt.y -= delta.y * scale;
        }
    }

    /// <summary>The mouse page: the two ways to drag, a photo to try them in, the speed and the turning.</summary>
    void DrawMouse(Material shapes)
    {
        Rect panel = MousePanel();
        // The chosen index uses the same mapping as MouseChoices: 1 when Steer is set.
        int chosen = MouseSettings.Steer ? 1 : 0;
        Gfx.Begin(shapes);
        Gfx.Panel(panel, 245);
        // The tint goes on whichever row mouseRow marks, using the same rectangles that MouseKeys
        // tests.
        Gfx.Fill(mouseRow < 2 ? MouseChoiceRect(mouseRow) : mouseRow == 2 ? MouseSpeedRect() : MouseTurnsRect(), WithAlpha(Gfx.Purple, 40));
        for (int i = 0; i < 2; i++)
        {
            // Each choice gets a radio ring, and only the chosen one gets the filled dot.
            Vector2 dot = new Vector2(MouseChoiceRect(i).x + 26, MouseChoiceRect(i).y + 24);
            Gfx.Ring(dot, 10, 2, i == chosen ? Gfx.Purple : Gfx.Ink);
            if (i == chosen) Gfx.Disc(dot, 5.5f, Gfx.Purple);
        }
        Gfx.End();
        Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 48, 40), PageHead(Page.Mouse), 26.7f, Gfx.Purple, true);
        var choices = MouseChoices;
        for (int i = 0; i < 2; i++)
        {
            Rect r = MouseChoiceRect(i);
            Gfx.Label(new Rect(r.x + 48, r.y + 10, r.width - 60, 26), choices[i].head,
                18, i == chosen ? Gfx.Purple : Gfx.Ink, true);
            Gfx.Label(new Rect(r.x + 48, r.y + 36, r.width - 60, r.height - 38), choices[i].hint,
                15, Gfx.Hint, wrap: true);
        }
        DrawMouseTry(shapes, MouseTryRect());
        DrawMouseSpeed(shapes);
        DrawMouseTurns(shapes);
        // drawnBack is set here and read by MouseKeys through Clicked(drawnBack), so the back
        // button is hit-tested against the last drawn rectangle.
        drawnBack = BackButton(panel, false);
        MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
    }

    /// <summary>The photo in which the chosen way to drag can be tried.</summary>
    void DrawMouseTry(Material shapes, Rect area)
    {
        float px = MapView.Ui;
        Texture2D photo = SteinbuPhoto();
        if (photo != null)
        {
            // The view shows 55 % of the photo's width, and vSize keeps the crop at the area's
            // aspect, capped at 1. For example, a 664 × 230 area and a 2:1 photo give 0.55 ×
            // 230/664 × 2 ≈ 0.38.
            const float size = 0.55f;
            float vSize = Mathf.Min(1f, size * area.height / area.width * photo.width / photo.height);
            // The clamp keeps the crop inside the texture. It is written back to mouseTryAt, so
            // dragging past an edge does not build up an offset.
            mouseTryAt.x = Mathf.Clamp(mouseTryAt.x, size / 2, 1 - size / 2);
            mouseTryAt.y = Mathf.Clamp(mouseTryAt.y, vSize / 2, 1 - vSize / 2);
            GUI.DrawTextureWithTexCoords(new Rect(area.x * px, area.y * px, area.width * px, area.height * px),
                photo, new Rect(mouseTryAt.x - size / 2, mouseTryAt.y - vSize / 2, size, vSize));
        }
        else
        {
            // Without the photo, a green rounded rectangle fills the area instead.
            Gfx.Begin(shapes);
            Gfx.RoundRect(area, 7, new Color32(90, 110, 80, 255), 15);
            Gfx.End();
        }
        Rect strip = new Rect(area.x, area.y, area.width, 30);
        Gfx.Begin(shapes);
        Gfx.Fill(strip, new Color32(20, 30, 20, 170));
        // The purple outline shows only while a drag in the photo is in progress.
        if (mouseTryDragging) Gfx.Outline(area, 3, Gfx.Purple);
        Gfx.End();
        Gfx.Label(strip, Lang.T("Prøv selv: hold inne venstre musknapp i bildet og dra opp og ned",
            "Try it: hold the left mouse button down in the picture and drag up and down",
            "Prova själv: håll ned vänster musknapp i bilden och dra upp och ned"),
            15, Color.white, true, TextAnchor.MiddleCenter);
        if (area.Contains(MouseNow())) Pointer.Over();
    }

    Rect MouseTurnsRect()
    {
        Rect p = MousePanel();
        return new Rect(p.x + DialogLeft, MouseSpeedRect().yMax + 8, p.width - 36, MouseTurnsH);
    }

    /// <summary>Whether moving the mouse sideways turns you, as the arrow keys do.</summary>
    void DrawMouseTurns(Material shapes)
    {
        Rect row = MouseTurnsRect();
        bool on = MouseSettings.Turns;
        // The row is purple while mouseRow marks it, the same rule as on the speed row.
        Color c = mouseRow == 3 ? Gfx.Purple : Gfx.Ink;
        Rect box = new Rect(row.x + 14, row.y + 9, 24, 24);
        Gfx.Begin(shapes);
        Gfx.Fill(box, Color.white);
        Gfx.Outline(box, 2, c);
        // The checkbox shows an inner purple square when turning is on.
        if (on) Gfx.Fill(new Rect(box.x + 5, box.y + 5, box.width - 10, box.height - 10), Gfx.Purple);
        Gfx.End();
        Gfx.Label(new Rect(box.xMax + 12, row.y + 8, row.width - 160, 26),
            Lang.T("Musa sideveis snur deg, som ← →", "The mouse moved sideways turns you, as ← →",
                "Musen i sidled vänder dig, som ← →"), 18, c, true);
        // OnOff is drawn right-aligned on the same line as the title.
        Gfx.Label(new Rect(row.x + 14, row.y + 8, row.width - 28, 26), OnOff(on), 18, c, true, TextAnchor.MiddleRight);
        Gfx.Label(new Rect(box.xMax + 12, row.y + 36, row.width - 70, row.height - 38),
            Lang.T("Når kartet er borte, snur du deg mot venstre eller høyre når du flytter "
                + "musa dit, uten å holde inne noen knapp.",
                "With the map away, you turn left or right as you move the mouse that way, "
                + "without holding any button.",
                "När kartan är borta vänder du dig åt vänster eller höger när du flyttar musen dit, "
                + "utan att hålla ned någon knapp."), 15, Gfx.Hint, wrap: true);
    }

    /// <summary>How fast the mouse turns the view, set on a bar.</summary>
    void DrawMouseSpeed(Material shapes)
    {
        Rect row = MouseSpeedRect();
        Rect track = MouseSpeedTrack();
        int speed = MouseSettings.Speed;
        Color c = mouseRow == 2 ? Gfx.Purple : Gfx.Ink;
        Gfx.Label(new Rect(row.x + 14, row.y + 6, row.width - 28, 26),
            Lang.T("Musefart: hvor fort bildet snur når du drar",
                "Mouse speed: how fast the view turns as you drag",
                "Musfart: hur fort bilden vänder när du drar"), 18, c, true);
        Gfx.Label(new Rect(row.x + 14, row.y + 6, row.width - 28, 26), $"{speed} %", 18, c, true, TextAnchor.MiddleRight);
        Gfx.Label(new Rect(row.x + 14, track.y - 10, track.x - row.x - 28, 24),
            Lang.T("Saktere", "Slower", "Långsammare"), 14, c, true, TextAnchor.MiddleRight);
        Gfx.Label(new Rect(track.xMax + 14, track.y - 10, 120, 24),
            Lang.T("Raskere", "Faster", "Snabbare"), 14, c, true, TextAnchor.MiddleLeft);
        // The filled part runs from the start of the bar to the knob and is at least 6 wide, so it
        // still shows at 30 %.
        float knob = track.x + track.width * SpeedAt(speed);
        float cy = track.center.y;
        Gfx.Begin(shapes);
        Gfx.RoundRect(track, 3, new Color32(200, 195, 185, 255), 15);
        Gfx.RoundRect(new Rect(track.x, track.y, Mathf.Max(6, knob - track.x), track.height), 3, Gfx.Purple, 15);
        // The small upright tick marks where 100 % lies on the bar.
        float mark = track.x + track.width * SpeedAt(100);
        Gfx.Line(default, new Vector2(mark, cy - 10), new Vector2(mark, cy + 10), 2, Gfx.Ink);
        // The knob grows by 1 while it is being dragged.
        Gfx.Disc(new Vector2(knob, cy), mouseSpeedDragging ? 13 : 12, Gfx.Purple);
        Gfx.Disc(new Vector2(knob, cy), 5, Color.white);
        Gfx.End();
    }

    /// <summary>Open the page for planning an own course on a map; the map's world is loaded in the background.</summary>
    void OpenOwn(MapInfo map)
    {
        // A null map is ignored, and the page is not opened.
        if (map == null) return;
        // The plan contents, zoom and centre are reset every time the page opens, even when the
        // loaded world is kept.
        OwnClear();
        ownZoom = 1;
        ownMid = new Vector2(0.5f, 0.5f);
        // A new load starts only for a different seed or when there is no task yet. Opening the
        // same map again reuses the existing task, even one that has finished. ownWorld and
        // ownPlaces are cleared only when a new task starts.
        if (ownSeed != map.Seed || ownLoading == null)
        {
            ownSeed = map.Seed;
            ownName = map.Name;
            ownWorld = null;
            ownPlaces = null;
            // The map's own recipe decides the things and the fences on it.
            int seed = map.Seed;
            // The folder, recipe and file are read here on the calling thread and captured by the
            // task, which reads no fields.
            string dir = WorldCache.Folder();
            MapRecipe recipe = map.Recipe;
            // The real terrain is read from its own file.
            string realFile = seed == 111 ? RealMap.File() : null;
            // The task loads the world from the cache (seed 111 through the separate file), places
            // things with the recipe's counts (2 when there is no recipe), adds power lines, and
            // then returns the world with the course places found among those things.
            ownLoading = Task.Run(() =>
            {
                World real = realFile != null
                        ? WorldCache.GetReal(realFile, dir, out _)
                        : WorldCache.Get(seed, Maps.Size, dir, out _);
                var things = Things.Place(real, recipe?.Things ?? 2, recipe?.Fences ?? 2);
                PowerLines.Place(real, things, Maps.PowerLinesFor(seed));
                return (real, Course.Places(real, Things.AsControls(things)));
            });
        }
        // Leftover pointer, drag, note and name-focus state from an earlier visit is cleared
        // before the page opens.
        ownLast = ownPress = null;
        ownDragging = false;
        ownNote = null;
        ownNameFocus = false;
        Open(Page.OwnPlan);
    }

    void OwnClear()
    {
        // Only the course contents are cleared. The loaded world and its task are left as they
        // are.
        ownPts.Clear();
        ownFeatures.Clear();
        ownFinish = false;
        ownCourseName = "";
        ownToLoad = null;
    }

    /// <summary>The map with the course on it, shown square.</summary>
    static Rect OwnMap { get { float s = MapView.Height - 2 * 40; return new Rect(40, 60, s, s); } }
    /// <summary>
    /// The map is a square of side MapView.Height − 80 at (40, 60). The side column starts 30 to
    /// its right and ends 40 before the right edge.
    /// </summary>
    static Rect OwnSide { get { Rect m = OwnMap; return new Rect(m.xMax + 30, m.y, MapView.Width - m.xMax - 70, m.height); } }
}

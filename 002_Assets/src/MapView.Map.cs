/*
 * Renders the map panel: a textured map quad, then route, trail and marker shapes in one
 * shape-material batch, then every text label after that batch is closed. DrawMap picks what to
 * show from the race state: playback, fastest and run routes, a rerun comparison, the live trail
 * with a direction arrow, exploration places, the thumb, the compasses, leg boxes and the
 * descriptions panel. The helper methods all project through ToScreen and draw with Gfx calls, so
 * most of them need the shape batch to be open when they are called. Boxes and the error count are
 * placed during the shape pass and are only labelled after Gfx.End, which is why they are gathered
 * into locals first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using PointF = System.Drawing.PointF;

namespace GameOrient
{
internal sealed partial class MapView
{
    // ---- Kartan -------------------------------------------------------------

    private void DrawMap(Rect r, bool showRoute)
    {
        CourseUpTo();
        Gfx.Begin(mapMat);
        GL.Begin(GL.QUADS);
        GL.Color(Color.white);
        // Corners are sent in quad order. Each corner is taken back to map coordinates and divided
        // by w.Size, so a map point at w.Size becomes texture coordinate 1.
        foreach (Vector2 p in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) })
        {
            Vector2 m = ToMap(r, p);
            GL.TexCoord2(m.x / w.Size, m.y / w.Size);
            GL.Vertex3(p.x, p.y, 0);
        }
        GL.End();
        Gfx.End();

        // Scale factor shared by the descriptions panel, the rose and its letter, so their shapes
        // and texts line up.
        float a = 1;
        Gfx.Begin(shapeMat);

        // Playback replaces the stored routes when it is on and has data.
        if (showRoute && PlaybackOn && playT != null)
            DrawPlayback(r);
        else if (showRoute)
        {
            // A negative FinishLeg draws every leg; otherwise only that leg is drawn.
            for (int n = 0; n < c.FastestRoutes.Count; n++)
                if (FinishLeg < 0 || n == FinishLeg)
                    BestLine(r, c.FastestRoutes[n]);
            // Pass 0 lays the wide ink outline under all legs before pass 1 adds the yellow fill,
            // so no leg's outline covers another leg's fill.
            for (int gen = 0; gen < 2; gen++)
                for (int leg = 0; leg < race.LegRoutes.Count; leg++)
                    if (FinishLeg < 0 || leg == FinishLeg)
                        RouteLine(r, race.LegRoutes[leg], gen, TrailYellow);
        }
        if (race.Now == Race.State.Review)
        {
            BestLine(r, c.FastestRoutes[race.LastLeg]);
            RouteLine(r, race.LastLegRoute, 0, TrailYellow);
            RouteLine(r, race.LastLegRoute, 1, TrailYellow);
        }
        // Omkörd sträcka: den första färdvägen i gult, den nya i blått.
        if (race.Rerunning && race.RerunDone)
        {
            // race.Next is the index of the rerun leg. Each route gets its outline and its fill
            // before the next route, so the blue rerun sits on top of the yellow first run.
            int leg = race.Next;
            BestLine(r, c.FastestRoutes[leg]);
            foreach (var (route, col) in new (IReadOnlyList<PointF>, Color32)[] { (race.LegRoutes[leg], TrailYellow), (race.RerunTrail, new Color32(60, 150, 255, 255)) })
            {
                RouteLine(r, route, 0, col);
                RouteLine(r, route, 1, col);
            }
        }

        // Färdvägen under löpningen, med en pil i löparens riktning.
        if (Walk || race.Topptur)
        {
            if (Running)
            {
                IReadOnlyList<PointF> trail = race.Trail;
                Vector2 now = ToScreen(r, race.Pos);
                int shown = Math.Min(trail.Count, race.TrailDrawnTo);
                float rad = yaw * Mathf.Deg2Rad;
                // A point 10 map units ahead along yaw, projected through ToScreen, gives the
                // arrow's on-screen direction. Yaw 0 gives (0, -1), which is up.
                Vector2 fwd = ToScreen(r, race.Pos + new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)) * 10f);
                Vector2 dd = fwd - now;
                // The arrow is drawn only when the trail is shown, the runner is inside the panel
                // and the direction is not degenerate.
                bool arrow = race.TrailShown && r.Contains(now) && dd.sqrMagnitude > 0.000001f;
                Vector2 d = arrow ? dd.normalized : Vector2.zero;
                Vector2 side = new(-d.y, d.x);
                // The tip sits 4 px behind the position and the base 16 px behind the tip, so the
                // arrow spans 20 px back from the runner.
                Vector2 center = now - d * 4;             // pilens spets
                Vector2 back = center - d * 16f;          // pilens bas
                // A point counts as under the arrow if it lies along d between just behind the
                // base and just past the position, and within 8 px sideways, which is half the
                // base width.
                bool UnderArrow(Vector2 id) => Vector2.Dot(id - back, d) > -0.5f
                    && Vector2.Dot(id - now, d) < 1f && Mathf.Abs(Vector2.Dot(id - now, side)) < 8f;
                // The last trail link ends at the arrow base, or at the position when there is no
                // arrow.
                Vector2 linkeBak = arrow ? back : now;
                // Punkterna som ligger under pilen ritas inte
                if (arrow)
                    while (shown > 1 && UnderArrow(ToScreen(r, V(trail[shown - 1]))))
                        shown--;
                Color32 ink = TrailInk, yellow = TrailYellow;
                Rect fitr = new(r.xMin + 3, r.yMin + 3, r.width - 6, r.height - 6);
                for (int gen = 0; gen < 2; gen++)
                {
                    // Pass 0 is a 6.5 px ink outline and pass 1 is the yellow centre at
                    // TrailWidth.
                    float wPx = gen == 0 ? 6.5f : TrailWidth;
                    Color col = gen == 0 ? ink : yellow;
                    Vector2 last = ToScreen(r, V(trail[0]));
                    // The dash phase carries over between hidden pieces that follow each other, so
                    // the pattern runs on without a break. A visible piece resets it to 0.
                    float dash = 0;                       // streckad linje: 10 px streck, 7 px mellanrum
                    for (int i = 1; i < shown; i++)
                    {
                        Vector2 p = ToScreen(r, V(trail[i]));
                        if (race.TrailPieceHidden(i))
                            dash = DashedPiece(r, last, p, wPx, col, dash);
                        else
                        {
                            Gfx.Line(r, last, p, wPx, col);
                            dash = 0;
                            // Discs at the joints round the corners. They are left out within 3 px
                            // of the edge.
                            if (fitr.Contains(p)) Gfx.Disc(p, wPx / 2, col);
                        }
                        last = p;
                    }
                    if (race.TrailShown) Gfx.Line(r, last, linkeBak, wPx, col);
                }
                if (arrow)
                {
                    // The base corners sit 8 px to each side of the base, making a 16 px wide
                    // arrow.
                    Vector2 l = back + side * 8f, rr = back - side * 8f;
                    // The ink triangle, the 5 px edges and the 2.5 px discs (half the edge width)
                    // form a rounded dark border. The yellow triangle drawn last fills its inside.
                    Gfx.Tri(center, l, rr, ink);
                    Gfx.Line(r, l, center, 5f, ink);
                    Gfx.Line(r, rr, center, 5f, ink);
                    Gfx.Line(r, l, rr, 5f, ink);
                    Gfx.Disc(center, 2.5f, ink);     // runda hörn
                    Gfx.Disc(l, 2.5f, ink);
                    Gfx.Disc(rr, 2.5f, ink);
                    Gfx.Tri(center, l, rr, yellow);
                }
            }
        }

        // Utforskning: pulserande ring vid starten och platserna att hitta.
        if (race.Explore)
        {
            Vector2 smiley = ToScreen(r, V(c.Start));
            // pulse swings between 0 and 1, so the ring's alpha ranges from 0.3 to 1.0.
            float pulse = Mathf.Sin(Time.unscaledTime * 5f) * 0.5f + 0.5f;
            // The 19 px inset keeps the whole ring inside the panel: its radius of 16 plus half
            // its 5 px width is 18.5.
            Rect fit = new(r.xMin + 19, r.yMin + 19, r.width - 38, r.height - 38);
            if (fit.Contains(smiley))
                Gfx.Ring(smiley, 16, 5, new Color(20 / 255f, 160 / 255f, 50 / 255f, 0.3f + 0.7f * pulse));
            DrawPlaces(r);
        }

        if (race.Now == Race.State.Finished)
        {
            Vector2 p = ToScreen(r, race.Pos);
            if (r.Contains(p)) Gfx.Disc(p, 7, new Color32(230, 20, 20, 230));
        }

        // Streckad linje från sträckans utgångspunkt till nästa kontroll.
        if (Running && courseFrom is { } from)
        {
            List<PointF> goals = new(c.Points());
            // goals[race.Next + 1] is the target. Nothing is drawn when that index is past the end
            // of the list.
            if (race.Next + 1 < goals.Count)
                Gfx.Dashed(r, ToScreen(r, from), ToScreen(r, V(goals[race.Next + 1])), 2, new Color32(60, 55, 50, 220), 9f, 6f);
        }
        Vector2? thumbCountPos = null;
        // The thumb is hidden after the finish and during review.
        if (thumb is { } th && race.Now != Race.State.Finished && !Reviewing)
        {
            Vector2 ts = ToScreen(r, th);
            if (r.Contains(ts))
            {
                // Tummen pekar mot nästa kontroll, annars norrut.
                Vector2 o = new(0, -1);
                List<PointF> goals = new(c.Points());
                if (Running && race.Next + 1 < goals.Count)
                {
                    Vector2 dv = ToScreen(r, V(goals[race.Next + 1])) - ts;
                    // More than 2 px away (squared length over 4) is needed before the thumb
                    // turns; otherwise it keeps pointing north.
                    if (dv.sqrMagnitude > 4) o = dv.normalized;
                }
                if (thumbMat != null)
                { PhotoThumb(ts, false, o); shapeMat.SetPass(0); }
                else Thumb(ts, false, o);
                // The count sits behind the thumb, opposite its pointing direction, at a distance
                // that depends on which thumb was drawn. Its text is drawn after Gfx.End.
                if (thumbRed && race.Cheats > 0) thumbCountPos = ts - o * (thumbMat != null ? 55.04f : 83f);
            }
        }

        if (Running && ThumbCompass && !race.Kompass) DrawThumbCompass(r);

        // Tangenten I: kontrollnumren visas så länge den hålls nere.
        bool peek = Keyboard.current is { iKey: { isPressed: true } };

        var boxesList = new List<(Rect, string)>();
        if (!race.Explore && (!Realistic || race.Now == Race.State.Finished)
            && (peek || (InColumn && !Running && race.Now != Race.State.Review)))
            LegBoxes(r, peek ? null : Running ? race.Next : race.LastLeg, boxesList);
        foreach (var (b, _) in boxesList)
        { Gfx.Fill(b, new Color32(255, 255, 255, 225)); Gfx.Outline(b, 1, PurpleCol); }
        if (ShowDescriptions)
        {
            Rect panel = DescriptionRect(r, a);
            Gfx.Fill(panel, new Color32(255, 255, 255, 235));
            DescriptionShapes(r, a);
            Gfx.Outline(panel, Mathf.Max(2, DescriptionCell(a) * 0.1f), new Color(0.1f, 0.1f, 0.1f));
        }
        if (race.Now == Race.State.Review) Rose(new Vector2(r.xMax - 44 * a, r.y + 44 * a), a);
        if (Running) Rose(new Vector2(r.xMax - 44 * a, r.y + 44 * a), a);
        Ruler(r);
        Gfx.Outline(r, 2, new Color32(70, 60, 40, 255));
        // Closes the shape batch. Everything below is text.
        Gfx.End();

        // Felantalet i rött med vit kant.
        if (thumbCountPos is { } bx)
        {
            Rect nr = new Rect(bx.x - 20, bx.y - 10, 40, 20);
            string num = race.Cheats.ToString();
            // The number is drawn in white at four 1 px offsets, which gives the red number on top
            // a white edge.
            foreach (var off in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
                Gfx.Label(new Rect(nr.x + off.x, nr.y + off.y, nr.width, nr.height), num, 15, Color.white, true, TextAnchor.MiddleCenter, false, false, false);
            Gfx.Label(nr, num, 15, Gfx.Red, true, TextAnchor.MiddleCenter, false, false, false);
        }

        foreach (var (box, t) in boxesList)
            Gfx.Label(box, t, 12, PurpleCol, true, TextAnchor.MiddleCenter, false, false, false);
        if (ShowDescriptions) DescriptionTexts(r, a);
        RulerLabel(r);
        if (race.Now == Race.State.Review) RoseLetter(new Vector2(r.xMax - 44 * a, r.y + 44 * a), a);
        if (Running) RoseLetter(new Vector2(r.xMax - 44 * a, r.y + 44 * a), a);
    }

    private static Vector2 V(PointF p) => new(p.X, p.Y);

    private void DrawPlaces(Rect r)
    {
        Color32 blue = new(0, 110, 200, 255), green = new(20, 160, 50, 255);
        // A 20 px inset keeps the 15 px ring, with its 4 px width, inside the panel.
        Rect fit = new(r.xMin + 20, r.yMin + 20, r.width - 40, r.height - 40);
        foreach (Race.Place p in race.Places)
        {
            Vector2 s = ToScreen(r, p.At);
            Color32 col = p.Found ? green : blue;       // funnen: ringen blir grön och får en fylld mitt
            if (fit.Contains(s))
            {
                Gfx.Ring(s, 15, 4, col);
                if (p.Found) Gfx.Disc(s, 5, green);
            }
            else if (!p.Found)     // utanför kartan: en pil vid kanten mot platsen
            {
                // The ray from the centre toward the place is cut at the inset border. The
                // half-width over |dir.x| and the half-height over |dir.y| say where each side is
                // hit, and the smaller one wins. For a 200x100 inset and dir (0.6, 0.8), tx is
                // about 166.7 and ty is 62.5, so the chevron lands on the top or bottom edge.
                Vector2 mid = r.center, dir = (s - mid).normalized;
                float tx = Mathf.Abs(dir.x) > 1e-4f ? fit.width / 2 / Mathf.Abs(dir.x) : float.MaxValue;
                float ty = Mathf.Abs(dir.y) > 1e-4f ? fit.height / 2 / Mathf.Abs(dir.y) : float.MaxValue;
                Vector2 edge = mid + dir * Mathf.Min(tx, ty);
                Vector2 norm = new(-dir.y, dir.x);
                // Two lines from points 16 px back and 10 px to each side meet at the edge,
                // forming a chevron that points outward.
                Vector2 neck = edge - dir * 16f;
                Gfx.Line(r, neck + norm * 10f, edge, 5f, col);
                Gfx.Line(r, neck - norm * 10f, edge, 5f, col);
            }
        }
    }

    private void RouteLine(Rect r, IReadOnlyList<PointF> pts, int pass, Color fill)
    {
        // Null input, or fewer than two points, draws nothing.
        if (pts == null || pts.Count < 2) return;
        float w = pass == 0 ? 6.5f : TrailWidth;
        Color col = pass == 0 ? TrailInk : fill;
        Rect fit = new(r.xMin + 3, r.yMin + 3, r.width - 6, r.height - 6);
        Vector2 last = ToScreen(r, V(pts[0]));
        for (int i = 1; i < pts.Count; i++)
        {
            Vector2 p = ToScreen(r, V(pts[i]));
            Gfx.Line(r, last, p, w, col);
            // No joint disc at the last point, and none within 3 px of the edge.
            if (i < pts.Count - 1 && fit.Contains(p)) Gfx.Disc(p, w / 2, col);
            last = p;
        }
    }

    /// <summary>Sträckans snabbaste väg, utjämnad, i grönt.</summary>
    private void BestLine(Rect r, List<PointF> route)
    {
        // The route is smoothed before drawing; if fewer than two points are left, nothing is
        // drawn.
        List<PointF> box = Smooth(route);
        if (box.Count < 2) return;
        Color32 green = new(20, 160, 50, 255);
        Rect fit = new(r.xMin + 3, r.yMin + 3, r.width - 6, r.height - 6);
        Vector2 last = ToScreen(r, V(box[0]));
        for (int i = 1; i < box.Count; i++)
        {
            Vector2 p = ToScreen(r, V(box[i]));
            Gfx.Line(r, last, p, 4f, green);
            if (i < box.Count - 1 && fit.Contains(p)) Gfx.Disc(p, 2f, green);
            last = p;
        }
    }

    /// <summary>En streckad bit (10 px streck, 7 px mellanrum); returnerar läget i mönstret.</summary>
    private static float DashedPiece(Rect r, Vector2 a, Vector2 b, float width, Color col, float dash)
    {
        // The pattern repeats every 17 px: draw while the phase is below 10, gap up to 17. With
        // dash 8 and length 20, it draws 2, skips 7, draws 10, skips 1 and returns 28. A
        // zero-length piece returns dash unchanged.
        float len = (b - a).magnitude;
        float travel = 0;
        if (len < 1e-3f) return dash;
        Vector2 u = (b - a) / len;
        while (travel < len)
        {
            float ph = dash % 17f;
            if (ph < 10f)
            {
                float seg = Mathf.Min(10f - ph, len - travel);
                Gfx.Line(r, a + u * travel, a + u * (travel + seg), width, col);
                travel += seg; dash += seg;
            }
            else
            {
                float seg = Mathf.Min(17f - ph, len - travel);
                travel += seg; dash += seg;
            }
        }
        return dash;
    }

    /// <summary>Tummens foto, laddat en gång; null om det saknas.</summary>
    private static Texture2D ThumbPhoto()
    {
        // Once it has loaded, the texture is cached and returned.
        if (thumbPhoto != null) return thumbPhoto;
        // After a lookup finds no file, later calls return null without searching again.
        if (thumbLooked && thumbMissing) return null;
        thumbLooked = true;
        string path = GroundTextures.PhotoFile("tommel");
        thumbMissing = path == null;
        if (path == null) return null;
        // The 2x2 size is only a placeholder that LoadImage replaces. The texture has mipmaps and
        // linear colour.
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, true, true)
        {
            name = "Tommel",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
        };
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
        {
            UnityEngine.Object.Destroy(tex);
            return null;
        }
        // Keeps the texture when unused assets are unloaded, since the static field still refers
        // to it.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return thumbPhoto = tex;
    }

    private void PhotoThumb(Vector2 p, bool red, Vector2 fwd)
    {
        // The quad is 33.6 px wide, with its p edge at texture v = 1, and runs 64 px opposite fwd.
        // The photo's far end therefore points along fwd and p lies at the base.
        Vector2 up = -fwd;
        Vector2 across = new(up.y, -up.x);
        float width = 33.6f;
        Vector2 tl = p - across * (0.5f * width);
        Vector2 tr = p + across * (0.5f * width);
        void Quad(Vector2 off, Color col)
        {
            GL.Color(col);
            GL.TexCoord2(0, 1);
            GL.Vertex3(tl.x + off.x, tl.y + off.y, 0);
            GL.TexCoord2(1, 1);
            GL.Vertex3(tr.x + off.x, tr.y + off.y, 0);
            GL.TexCoord2(1, 0);
            GL.Vertex3(tr.x + up.x * 64f + off.x, tr.y + up.y * 64f + off.y, 0);
            GL.TexCoord2(0, 0);
            GL.Vertex3(tl.x + up.x * 64f + off.x, tl.y + up.y * 64f + off.y, 0);
        }
        thumbMat.SetPass(0);
        GL.Begin(GL.QUADS);
        // Red tints the photo through the vertex colour.
        Quad(Vector2.zero, red ? new Color(1f, 0.4f, 0.4f, 1f) : Color.white);
        GL.End();
    }

    private static void Thumb(Vector2 p, bool red, Vector2 fwd)
    {
        Vector2 up = -fwd;
        // Layers are drawn largest first (outline, skin, nail), each a Piece plus a disc at its
        // start, so every smaller layer leaves a rim of the one below.
        Vector2 tip = p + up * 11f;
        Color skin = red ? new Color32(215, 35, 35, 255) : new Color32(232, 186, 152, 255);
        Color edge = red ? new Color32(110, 10, 10, 255) : new Color32(120, 80, 55, 255);
        Color nail = red ? new Color32(250, 150, 150, 255) : new Color32(250, 220, 210, 255);
        Piece(tip, tip + up * 46f, 13f, 15f, edge);
        Gfx.Disc(tip, 13f, edge);
        Piece(tip, tip + up * 46f, 11f, 13f, skin);
        Gfx.Disc(tip, 11f, skin);
        Piece(tip + up * 1f, tip + up * 13f, 6f, 7f, nail);
        Gfx.Disc(tip + up * 1f, 6f, nail);
    }

    private void DrawThumbCompass(Rect r)
    {
        const float s = 1.4f;      // kompassens skala
        List<PointF> goals = new(c.Points());
        // The index is clamped to the last goal, so after the final control the compass aims at
        // that control.
        Vector2 goal = ToScreen(r, V(goals[Math.Min(race.Next + 1, goals.Count - 1)]));
        Vector2? sc = thumb is { } t ? ToScreen(r, t) : null;
        // Vid tummen om den syns, annars ovanför kompassfältet.
        bool tommen = sc is { } ts && r.Contains(ts);
        Vector2 from = tommen ? sc.Value : ToScreen(r, V(goals[Math.Min(race.Next, goals.Count - 1)]));
        Vector2 d = goal - from;
        // A zero-length direction falls back to north.
        d = d.sqrMagnitude > 1f ? d.normalized : new Vector2(0, -1);
        Vector2 norm = new(-d.y, d.x);
        Vector2 C;
        if (tommen)
            C = from + d * (70 * s) + norm * (54 * s);
        else
            C = new Vector2(r.center.x, MapCompassRect(r, 1f).y - 56f - 26 * s);
        // k = 78*s (109.2 px) is kept as a margin, so the compass centre stays inside r.
        float k = 78 * s;
        C.x = Mathf.Clamp(C.x, r.x + k, r.xMax - k);
        C.y = Mathf.Clamp(C.y, r.y + k, r.yMax - k);
        CompassShape(C, d, s, Angle + houseOff, 105);
        if (houseGlow > 0.01f)      // kompassen lyser när motorn nått målkursen
        {
            for (int i = 0; i < 6; i++)
                Gfx.Ring(C, (54 + 5 * i) * s, 6 * s, new Color(1, 0.86f, 0.25f, 0.16f * (1f - i / 6f) * houseGlow));
            Gfx.Ring(C, 47 * s, 7 * s, new Color(1, 0.8f, 0.12f, 0.95f * houseGlow));
            Gfx.Ring(C, 47 * s, 2.5f * s, new Color(1, 0.97f, 0.7f, 0.8f * houseGlow));
            Gfx.Ring(C, 37 * s, 5 * s, new Color(1, 0.88f, 0.3f, 0.3f * houseGlow));
        }
    }

    /// <summary>Handkompassen nere i mitten, vriden mot nästa kontroll.</summary>
    private void DrawHandCompass()
    {
        List<PointF> goals = new(c.Points());
        Vector2 goal = V(goals[Math.Min(race.Next + 1, goals.Count - 1)]);
        Vector2 from = thumb is { } th ? th : V(goals[Math.Min(race.Next, goals.Count - 1)]);
        Vector2 delta = goal - from;
        // Atan2(dx, -dy) is the clockwise angle from up in radians: up gives 0 and right gives
        // π/2.
        float houseAngle = delta.sqrMagnitude > 0.01f ? Mathf.Atan2(delta.x, -delta.y) : 0;
        Vector2 c0 = new(ViewMid, 979.6f);
        // The bar is a 96 x 132 unit box scaled by the same 1.6 passed to CompassShape.
        CompassBar = new Rect(c0.x - 76.8f, c0.y - 124.8f, 153.6f, 211.2f);
        // This compass opens and closes its own shape batch, so it is drawn outside DrawMap's
        // batch.
        Gfx.Begin(shapeMat);
        CompassShape(c0, new Vector2(0, -1), 1.6f, -houseAngle, 170);
        Gfx.End();
    }

    /// <summary>
    /// Fills in needle, null and a scale of 1 for the longer overload.
    /// </summary>
    private void CompassShape(Vector2 c0, Vector2 u, float k, float house, byte plateAlpha) =>
        CompassShape(c0, u, k, house, plateAlpha, needle, null, 1f);
}
}

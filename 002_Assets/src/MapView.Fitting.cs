/*
 * Draws the replay bar and the jump marker, and fits the map view to the next leg, the whole
 * course or the last leg for review. The fitting methods set the shared fields `center`, `zoom`
 * and the leg or review angles. `ToScreen` and `ToMap` then read these through `Angle` and `Scale`
 * to convert points between map and screen. `Dry` moves a point out of water by searching rings
 * around it. The remaining members decide when the map is held, open or resized.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using PointF = System.Drawing.PointF;

namespace GameOrient {
    internal sealed partial class MapView {
        /// <summary>
        /// Shapes are drawn in one `Gfx.Begin`/`End` batch and text is drawn only after `End`. When
        /// `playT` is null, `now` falls back to `end` and the floating labels are cleared.
        /// </summary>
        private void DrawPlayBar() {
            Rect bar = PlayBar;
            double end = PlayEnd;
            double now = playT.GetValueOrDefault(end);
            Color ink = new Color32(30, 30, 25, 255);
            if (!playT.HasValue) {
                playLabels.Clear();
            }
            // Each label box is its own shape batch, so its text can be drawn straight after it.
            // The box is the measured text width plus 10, placed 12 right of the anchor and
            // centred vertically on it.
            foreach ((Vector2 at, string text, Color colour) in playLabels) {
                Rect label = new Rect(at.x + 12f, at.y - 11f, Gfx.Measure(text, 13f, true).x + 10f, 22f);
                Gfx.Begin(shapeMat);
                Gfx.RoundRect(label, 4f, new Color32(255, 255, 255, 220), 15);
                Gfx.End();
                Gfx.Label(label, text, 13f, colour, true, TextAnchor.MiddleCenter, false, false, false);
            }
            Gfx.Begin(shapeMat);
            Gfx.RoundRect(bar, 10f, new Color32(245, 243, 235, 235), 15);
            Rect button = PlayButton;
            // The button is purple only when there is something to play (`end` > 0), and grey
            // otherwise.
            Gfx.RoundRect(button, button.height / 2f, end > 0d ? Gfx.Purple : (Color)new Color32(160, 155, 145, 255), 15);
            Vector2 mid = button.center;
            // Two white bars show pause while playing, and a right-pointing triangle shows play
            // otherwise.
            if (playing) {
                Gfx.Fill(new Rect(mid.x - 8f, mid.y - 9f, 5f, 18f), Color.white);
                Gfx.Fill(new Rect(mid.x + 3f, mid.y - 9f, 5f, 18f), Color.white);
            } else {
                Gfx.Tri(new Vector2(mid.x - 6f, mid.y - 10f), new Vector2(mid.x - 6f, mid.y + 10f), new Vector2(mid.x + 11f, mid.y), Color.white);
            }
            Rect track = PlayTrack;
            // This is the played fraction; for example, now 30 and end 120 give 0.25. A zero `end`
            // gives 0 instead of dividing by zero.
            float done = end > 0d ? Mathf.Clamp01((float)(now / end)) : 0f;
            Gfx.RoundRect(track, track.height / 2f, new Color32(60, 60, 50, 60), 15);
            if (done > 0f) {
                // The fill is at least `track.height` wide, so a small fraction still draws a full
                // round cap.
                Gfx.RoundRect(new Rect(track.x, track.y, Mathf.Max(track.height, track.width * done), track.height), track.height / 2f, Gfx.Purple, 15);
            }
            if (end > 0d) {
                double[] splits = ShownRun?.Splits;
                if (splits != null) {
                    foreach (double split in splits) {
                        // Each split is a 2-wide tick centred on its fraction of the track. The
                        // fraction is clamped, so splits past `end` sit at the right edge.
                        Gfx.Fill(new Rect(track.x + track.width * Mathf.Clamp01((float)(split / end)) - 1f, track.y - 5f, 2f, track.height + 10f), ink);
                    }
                }
            }
            Vector2 knob = new Vector2(track.x + track.width * done, track.center.y);
            Gfx.Disc(knob, 11f, Gfx.Purple);
            Gfx.Disc(knob, 6f, Color.white);
            for (int s = 0; s < Speeds.Length; s++) {
                Gfx.RoundRect(SpeedButton(s), 6f, s == speedIdx ? Gfx.Purple : (Color)new Color32(255, 255, 255, 220), 15);
            }
            if (RunnerRows > 0) {
                Gfx.RoundRect(RunnerPanel, 10f, new Color32(245, 243, 235, 235), 15);
                Played();
                for (int t = 0; t < RunnerRows; t++) {
                    Rect row = RunnerRow(t);
                    // A row's box is filled with the runner colour when it is the shown runner or
                    // its `When` is in `PlayChosen`. The shown runner's box gets a grey border
                    // instead of ink.
                    bool shown = t == PlayShown || PlayChosen.Contains(PlayRuns[t].When);
                    Rect box = new Rect(row.x + 12f, row.center.y - 9f, 18f, 18f);
                    Gfx.RoundRect(box, 3f, t == PlayShown ? (Color)new Color32(160, 155, 145, 255) : ink, 15);
                    Gfx.RoundRect(new Rect(box.x + 2f, box.y + 2f, 14f, 14f), 2f, shown ? RunnerCol(t) : Color.white, 15);
                    Gfx.Fill(new Rect(row.x + 40f, row.center.y - 3f, 24f, 6f), RunnerCol(t));
                }
            }
            Gfx.End();
            Gfx.Label(new Rect(bar.x + 66f, bar.y, 92f, bar.height), Race.Fmt(now), 22f, ink, true, TextAnchor.MiddleLeft, false, false, false);
            for (int s = 0; s < Speeds.Length; s++) {
                Gfx.Label(SpeedButton(s), string.Format("{0}×", Speeds[s]), 15f, s == speedIdx ? Color.white : ink, true, TextAnchor.MiddleCenter, false, false, false);
            }
            for (int t = 0; t < RunnerRows; t++) {
                Rect row = RunnerRow(t);
                RunResult run = PlayRuns[t];
                // The name fills the row after the 74-wide left part (box and colour swatch),
                // leaving 90 for the time column.
                Gfx.Label(new Rect(row.x + 74f, row.y, row.width - 74f - 90f, row.height), RunnerName(t), 14f, ink, t == PlayShown, TextAnchor.MiddleLeft, false, false, false);
                Gfx.Label(new Rect(row.xMax - 90f, row.y, 78f, row.height), run.Dnf ? "DNF" : Race.Fmt(run.Time), 14f, ink, t == PlayShown, TextAnchor.MiddleRight, false, false, false);
            }
        }

        /// <summary>The point itself if it is on land, otherwise the nearest point on land found in widening rings.</summary>
        private Vector2 Dry(Vector2 p) {
            // The point is clamped to [5, Size-6] first, so every ground lookup stays inside the
            // world.
            float lo = 5f;
            float hi = w.Size - 6;
            p = new Vector2(Mathf.Clamp(p.x, lo, hi), Mathf.Clamp(p.y, lo, hi));
            if (w.GroundAt(p.x, p.y) != Ground.Water) {
                return p;
            }
            // Rings grow by 2 up to radius 398, each sampled at 48 angles 7.5° apart, and the
            // first land point found wins. The first probe is (p.x+2, p.y). If no land is found,
            // the clamped point is returned even though it is water.
            for (float radius = 2f; radius < 400f; radius += 2f) {
                for (int step = 0; step < 48; step++) {
                    float angle = step * Mathf.PI * 2f / 48f;
                    Vector2 q = new Vector2(Mathf.Clamp(p.x + Mathf.Cos(angle) * radius, lo, hi), Mathf.Clamp(p.y + Mathf.Sin(angle) * radius, lo, hi));
                    if (w.GroundAt(q.x, q.y) != Ground.Water) {
                        return q;
                    }
                }
            }
            return p;
        }

        private void DrawJump() {
            if (!jumpFrom.HasValue || !jumpTo.HasValue) {
                return;
            }
            Vector2 from = jumpFrom.Value;
            Vector2 to = jumpTo.Value;
            Color colour = new Color32(185, 40, 175, 255);
            Gfx.Begin(shapeMat);
            Gfx.Ring(from, 12f, 3f, colour);
            Gfx.Disc(from, 3f, colour);
            // The arrow is drawn only when the points are more than 6 apart, so `normalized` has a
            // usable direction. The shaft starts at the ring edge (12). The head's tip is 4 past
            // `to`, and its 16-wide base is 14 behind it.
            if ((to - from).magnitude > 6f) {
                Vector2 dir = (to - from).normalized;
                Vector2 side = new Vector2(-dir.y, dir.x);
                Gfx.Line(null, from + dir * 12f, to, 3f, colour);
                Gfx.Tri(to + dir * 4f, to - dir * 14f + side * 8f, to - dir * 14f - side * 8f, colour);
            }
            Gfx.End();
        }

        private void FitLegNow() {
            FitLegNow(race.Next, true);
        }

        /// <summary>
        /// In explore mode the view faces north and follows the player. Zoom is set only on the
        /// first explore fit, so later zoom changes by the user survive.
        /// </summary>
        private void FitLegNow(int next, bool thumb) {
            if (race.Explore) {
                legAngle = legHeading = 0f;
                center = race.Pos;
                follow = true;
                if (!exploreZoomed) {
                    zoom = ZoomAt(ExploreScale);
                    exploreZoomed = true;
                }
                return;
            }
            List<PointF> points = new List<PointF>(c.Points());
            // The leg needs both control `next` and `next + 1`; otherwise the view is left
            // unchanged.
            if (next < 0 || next + 1 >= points.Count) {
                return;
            }
            PointF from = points[next];
            PointF to = points[next + 1];
            // With `thumb` set, the leg starts from `courseFrom` instead of the control, unless
            // `courseFrom` lies within 10 of the target.
            if (thumb && courseFrom.HasValue) {
                Vector2 start = courseFrom.Value;
                if (World.Dist(new PointF(start.x, start.y), to) > 10f) {
                    from = new PointF(start.x, start.y);
                }
            }
            // Example: a leg running along +x gives atan2 0, so the angle is -π/2.
            legAngle = legHeading = -Mathf.PI / 2f - Mathf.Atan2(to.Y - from.Y, to.X - from.X);
            float cover = NoteCover;
            // `space` is the frame height left after the note cover.
            float space = Frame().height - cover;
            float length = Math.Max(1f, World.Dist(from, to));
            // The zoom makes the leg fill `MaxHeight` of that space, capped at the zoom of the
            // largest scale. `Math.Max(1, …)` avoids dividing by zero when both ends coincide.
            zoom = Mathf.Min(space * MaxHeight / length, ZoomAt(LargestScale));
            center = new Vector2((from.X + to.X) / 2f, (from.Y + to.Y) / 2f);
            // At a fixed scale, a leg whose half-length exceeds 35% of the space (in map units) is
            // not centred. Instead the centre moves `reach` along the leg from its start, so the
            // start stays in view.
            if (AtScale) {
                zoom = ScaleZoom;
                float reach = space * 0.35f / zoom;
                if (length / 2f > reach) {
                    center = new Vector2(from.X + (to.X - from.X) / length * reach, from.Y + (to.Y - from.Y) / length * reach);
                }
            }
            // The centre is shifted along the heading by half the cover in map units, so the leg
            // sits in the uncovered part of the frame.
            center += new Vector2(Mathf.Sin(legAngle), Mathf.Cos(legAngle)) * (cover / 2f / zoom);
        }

        /// <summary>
        /// The point is translated by `center`, scaled, rotated by `Angle`, then offset to the rect
        /// centre. `ToMap` undoes these steps in reverse.
        /// </summary>
        private Vector2 ToScreen(Rect r, Vector2 p) {
            float angle = Angle;
            float scale = Scale;
            float dx = (p.x - center.x) * scale;
            float dy = (p.y - center.y) * scale;
            return new Vector2(r.center.x + dx * Mathf.Cos(angle) - dy * Mathf.Sin(angle), r.center.y + dx * Mathf.Sin(angle) + dy * Mathf.Cos(angle));
        }

        private Vector2 ToMap(Rect r, Vector2 s) {
            float angle = -Angle;
            float dx = (s.x - r.center.x) / Scale;
            float dy = (s.y - r.center.y) / Scale;
            return new Vector2(center.x + dx * Mathf.Cos(angle) - dy * Mathf.Sin(angle), center.y + dx * Mathf.Sin(angle) + dy * Mathf.Cos(angle));
        }

        /// <summary>
        /// Returns null without a mouse or while the cursor is locked. The position is divided by
        /// `Ui` and y is flipped, because Input System positions start at the bottom-left.
        /// </summary>
        private static Vector2? MousePoint() {
            if (Mouse.current == null || Cursor.lockState == CursorLockMode.Locked) {
                return null;
            }
            Vector2 pos = Mouse.current.position.ReadValue();
            return new Vector2(pos.x / Ui, Height - pos.y / Ui);
        }

        /// <summary>
        /// The result is half of `Width` only when the map is in the column, open and in Max mode;
        /// otherwise it is half of `Room`.
        /// </summary>
        public float MessageCentre {
            get {
                if (!InColumn || !Open || mode != MapView.Mode.Max) {
                    return Room / 2f;
                }
                return Width / 2f;
            }
        }

        public bool UnderMouse() {
            if (Visible) {
                Vector2? point = MousePoint();
                if (point.HasValue) {
                    return (InColumn ? Column : Frame()).Contains(point.Value);
                }
            }
            return false;
        }

        /// <summary>
        /// Outside explore mode the view centres on the bounding box of all course points. Without
        /// `whole` it keeps the scale zoom.
        /// </summary>
        private void Fit(bool whole = false) {
            if (race.Explore) {
                center = V(c.Start);
                zoom = ZoomAt(ExploreScale);
                return;
            }
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach (PointF p in c.Points()) {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
            center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            zoom = ScaleZoom;
            if (!whole) {
                return;
            }
            // Example: a 800×600 frame and a 500×300 course give spans of 652.5 and 412.5. The
            // ratios are 800/652.5≈1.23 and 480/412.5≈1.16, so the zoom is 1.16. The centre then
            // shifts by 60 screen pixels' worth to account for the 120 reserved.
            Rect frame = Frame();
            float margin = 52.5f;
            float spanX = (maxX - minX) * 1.2f + margin;
            float spanY = (maxY - minY) * 1.2f + margin;
            zoom = Mathf.Clamp(Math.Min(frame.width / spanX, (frame.height - 120f) / spanY), 0.02f, 8f);
            center.y += 60f / zoom;
        }

        private void FitLastLeg() {
            List<PointF> points = new List<PointF>(c.Points());
            PointF from = points[race.LastLeg];
            PointF to = points[race.LastLeg + 1];
            // The review angle uses the same formula as `FitLegNow`, so the leg is oriented the
            // same way.
            reviewAngle = reviewHeading = -Mathf.PI / 2f - Mathf.Atan2(to.Y - from.Y, to.X - from.X);
            // The fit covers the player's route, both controls and the fastest routes for this
            // leg.
            List<PointF> route = new List<PointF>(race.LastLegRoute) { from, to };
            route.AddRange(c.FastestRoutes[race.LastLeg]);
            Vector2 mid = new Vector2((from.X + to.X) / 2f, (from.Y + to.Y) / 2f);
            float cos = Mathf.Cos(reviewAngle);
            float sin = Mathf.Sin(reviewAngle);
            float near = float.MaxValue;
            float far = float.MinValue;
            float side = 0f;
            foreach (PointF p in route) {
                // `along` is a point's position on the leg axis measured from the midpoint, and
                // `across` is its sideways offset. For a leg from (0,0) to (10,0), `to` gets along
                // -5 and `from` gets +5.
                float along = (p.X - mid.x) * sin + (p.Y - mid.y) * cos;
                float across = (p.X - mid.x) * cos - (p.Y - mid.y) * sin;
                near = Math.Min(near, along);
                far = Math.Max(far, along);
                side = Math.Max(side, Math.Abs(across));
            }
            Rect frame = Frame();
            float margin = 26.25f;
            // The width term uses half the frame minus 16, because `side` is the largest distance
            // to one side of the axis.
            zoom = Realistic ? ScaleZoom : Mathf.Min(frame.height * MaxHeight / Math.Max(1f, far - near), (frame.width / 2f - 16f) / (side + margin), ZoomAt(LargestScale));
            float middle = (near + far) / 2f;
            // The midpoint of the along-range is turned back into map coordinates along the same
            // axis.
            center = mid + new Vector2(middle * sin, middle * cos);
        }

        public void HideOnArrival() { hideOnArrival = true; }

        /// <summary>
        /// True only while running, after the start wait, and when not on a walk, exploring or in
        /// Kompass mode.
        /// </summary>
        private bool HoldingMap => Running && !race.AwaitGo && !Walk && !race.Explore && !race.Kompass;

        private void Toggle() {
            // On a walk with the map open, toggling is refused and a three-language notice is
            // shown instead.
            if (Walk && Open) { Notice(Lang.T("På vandring er kartet alltid fremme. Enter sentrerer det eller setter det til høyre.",
                "On a hike the map is always out. Enter centres it or puts it to the right.",
                "På vandring är kartan alltid framme. Enter centrerar den eller lägger den till höger."), 3); return; }
            // An open map closes to Off, and a closed map reopens in `shownAs`.
            mode = Open ? MapView.Mode.Off : shownAs;
        }

        /// <summary>
        /// Max switches to Full, and every other mode switches to Max.
        /// </summary>
        private void ToggleSize() { SetMode(mode == MapView.Mode.Max ? MapView.Mode.Full : MapView.Mode.Max); }
    }
}

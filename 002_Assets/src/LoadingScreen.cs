/*
 * Draws the waiting screen shown while a course is built, using either an animated demo course or
 * a still picture, with status text, a progress bar and buttons drawn over it. Restart resets the
 * shared static state, and each later Draw call advances the animation from Time.unscaledTime. On
 * its first call after Restart, Draw builds a course with NewCourse, then replays it and swaps in
 * a fresh one after each finish. NewCourse fills parallel lists of way points, distances and
 * times. Along, Index and At turn a running time into a runner position from those lists.
 */
using System.Collections.Generic; using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    // The screen shown while a new course is made. Instead of a spinner it
    // draws a made-up course being run, and then draws another one.
    static class LoadingScreen
    {
        /// <summary>
        /// Size of the map area in map units; course points, the camera and texture coordinates all
        /// use this space.
        /// </summary>
        const float MapW = 1280f, MapH = 720f;
        /// <summary>
        /// Seconds for all controls to appear, pause before the runner starts, and the stop at each
        /// control after it is reached.
        /// </summary>
        const float DrawTime = 3.8f, Wait = 0.8f, Punch = 0.45f;
        // Splits stay this long after the finish before the course fades out.
        const float HoldTime = 2.4f, FadeTime = 0.9f;
        /// <summary>
        /// Runner pace in map units per second before the per-leg random factor, control circle
        /// radius, and line width.
        /// </summary>
        const float Speed = 105f, CircleR = 26f, Pen = 4f;

        /// <summary>
        /// Shared random source for DrawLot; course shapes use their own seeded generator in
        /// NewCourse.
        /// </summary>
        static readonly System.Random lot = new System.Random();
        /// <summary>
        /// Demo numbers picked most recently, oldest first, so DrawLot can avoid repeating them.
        /// </summary>
        static readonly Queue<int> recent = new Queue<int>();
        static int number;
        /// <summary>
        /// Time the current course started appearing; a negative value makes the next Draw build a
        /// new course.
        /// </summary>
        static float began = -1f;
        /// <summary>
        /// Time of the last Restart, which drives the fade-in of the dark cover.
        /// </summary>
        static float shown;
        static float lastFrame;
        static Rect bounds;
        /// <summary>
        /// Control positions in map units, start first and finish last.
        /// </summary>
        static readonly List<Vector2> points = new List<Vector2>();
        /// <summary>
        /// The route as a polyline through all legs, with along holding the running distance at
        /// each of its points.
        /// </summary>
        static readonly List<Vector2> way = new List<Vector2>();
        static readonly List<float> along = new List<float>();
        /// <summary>
        /// reach holds the distance at each control. leave and speed are indexed by leg, while
        /// arrive and splits are indexed by control, with a placeholder at index 0 for the start.
        /// </summary>
        static readonly List<float> reach = new List<float>();
        static readonly List<float> leave = new List<float>();
        static readonly List<float> arrive = new List<float>();
        static readonly List<float> speed = new List<float>();
        static readonly List<string> splits = new List<string>();
        static Vector2 eye = new Vector2(640f, 360f);
        static float zoom = 1f;

        public static List<DemoCourse> Demos;
        /// <summary>
        /// Fraction from 0 to 1 of course building; negative values hide the progress bar.
        /// </summary>
        public static float Progress = -1f;
        public static bool Paused;
        /// <summary>
        /// Set on each Draw so clicks can be tested against it; it stays the default empty rect
        /// until the first draw.
        /// </summary>
        public static Rect PauseButton;
        public static bool CourseMade;
        public static Rect ReadyButton;

        /// <summary>
        /// Called when a new waiting period begins: the next Draw builds a course for the new lot,
        /// and the cover fades in again from now.
        /// </summary>
        public static void Restart()
        {
            began = -1f;
            shown = Time.unscaledTime;
            number = DrawLot();
            CourseMade = false;
            ReadyButton = default(Rect);
            Paused = false;
        }

        static void ProgressBar(Rect r)
        {
            Gfx.Fill(r, new Color32(250, 248, 240, 235));
            // The green part spans the clamped Progress, so 0.4 on a 680-wide bar fills 272 units.
            Gfx.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(Progress), r.height), new Color32(40, 130, 60, 255));
            Gfx.RoundOutline(r, 6f, 2f, new Color32(120, 110, 90, 255));
        }

        static void ProgressLabel(Rect r)
        {
            string text = Lang.T("Lager løypa … ", "Making the course … ", "Skapar banan … ")
                + string.Format("{0} %", Mathf.FloorToInt(Mathf.Clamp01(Progress) * 100f));
            // A shadow copy offset by 1.5 units is drawn first so the white text stays readable on
            // the bar.
            Gfx.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, 20f, new Color(0f, 0f, 0f, 0.55f), true, TextAnchor.MiddleCenter, false, false, false);
            Gfx.Label(r, text, 20f, Color.white, true, TextAnchor.MiddleCenter, false, false, false);
        }

        public static void Draw(Material shapes, Texture map, string status)
        {
            float now = Time.unscaledTime;
            // dt is the real elapsed time, used to shift the clock while paused. step is capped at
            // 0.1 s so a long stall cannot make the camera jump in one frame.
            float dt = Mathf.Max(0f, now - lastFrame);
            float step = Mathf.Min(dt, 0.1f);
            lastFrame = now;
            // First frame for this course: the camera snaps to the whole course instead of easing
            // in from the last one.
            if (began < 0f)
            {
                NewCourse();
                began = now;
                eye = bounds.center;
                zoom = FitZoom();
            }
            else if (Paused)
            {
                // Moving the start forward by the elapsed time keeps t fixed, which freezes the
                // course animation. The camera sway and the runner pulse still follow real time.
                began += dt;
            }

            float t = now - began;
            // The runner starts DrawTime + Wait = 4.6 s after the course starts appearing, so run
            // is negative while the controls are still being drawn.
            float run = t - DrawTime - Wait;
            int count = points.Count;
            float end = arrive[count - 1];
            // After the finish, splits are held for HoldTime and then faded out over FadeTime. If
            // the last arrival is 20 s, the next course starts at run 23.3, which is t 27.9.
            if (run > end + HoldTime + FadeTime)
            {
                number = DrawLot();
                NewCourse();
                began = now;
                t = 0f;
                run = -DrawTime - Wait;
                end = arrive[points.Count - 1];
                count = points.Count;
            }
            // Fades across the last FadeTime. For example, 0.45 s into the fade gives 1 − 0.45/0.9
            // = 0.5.
            float alpha = run > end + HoldTime ? 1f - (run - end - HoldTime) / FadeTime : 1f;
            float s = Along(run);
            Vector2 runner = At(s);

            // Camera: follow the runner while running, otherwise show the whole course.
            bool follow = run >= 0f && run < end + 0.6f;
            // The camera aims 80% of the way from the course centre to the runner. It zooms in to
            // at least 1.55 times the fitting zoom and at least 1.6, and it keeps following for
            // 0.6 s after the finish.
            Vector2 target = follow ? Vector2.Lerp(bounds.center, runner, 0.8f) : bounds.center;
            float wantZoom = follow ? Mathf.Max(FitZoom() * 1.55f, 1.6f) : FitZoom();
            wantZoom *= 1f + 0.04f * Mathf.Sin(now * 0.4f);
            // Exponential smoothing that does not depend on frame rate. At 60 fps, each frame
            // closes about 2.5% of the remaining gap in position.
            eye = Vector2.Lerp(eye, target, 1f - Mathf.Exp(-step * 1.5f));
            zoom = Mathf.Lerp(zoom, wantZoom, 1f - Mathf.Exp(-step * 0.9f));
            float aspect = MapView.Width / 1080f;
            // This zoom keeps the view no wider than the map. A 1920-wide view (aspect 1.78) gives
            // exactly 1, while a 2560-wide view needs 1.33.
            float minZoom = Mathf.Max(1f, aspect * MapH / MapW);
            zoom = Mathf.Clamp(zoom, minZoom, 2.6f);
            float viewH = MapH / zoom;
            float viewW = viewH * aspect;
            // Keeps the visible window inside the map, so the texture coordinates below stay
            // within 0 to 1.
            eye.x = Mathf.Clamp(eye.x, viewW / 2f, MapW - viewW / 2f);
            eye.y = Mathf.Clamp(eye.y, viewH / 2f, MapH - viewH / 2f);
            Vector2 corner = eye - new Vector2(viewW / 2f, viewH / 2f);
            // Scale from map units to the 1080-high layout space. P maps a map point to the screen
            // by offsetting it by the view corner and scaling.
            float k = 1080f / viewH;
            Vector2 P(Vector2 q)
            {
                return (q - corner) * k;
            }

            float ui = MapView.Ui;
            Rect screen = new Rect(0f, 0f, MapView.Width * ui, 1080f * ui);
            if (map != null)
                GUI.DrawTextureWithTexCoords(screen, map, new Rect(corner.x / MapW, 1f - (corner.y + viewH) / MapH, viewW / MapW, viewH / MapH));

            Gfx.Begin(shapes);
            // Without a map texture a paper-coloured fill stands in; with one, a faint dark wash
            // is laid over it.
            if (map == null)
                Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color32(250, 248, 240, 255));
            else
                Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color32(20, 24, 20, 30));

            // Controls and legs appear one after another.
            Color purple = Faded(Gfx.Purple, alpha);
            // Each control gets an equal slot of DrawTime. With 10 controls that is 0.38 s, and
            // control n grows over [n·per, (n+1)·per].
            float per = DrawTime / count;
            for (int n = 0; n < count; n++)
            {
                float grow = Mathf.Clamp01((t - n * per) / per);
                // Slots come in order, so once one has not started, none of the later ones have
                // either.
                if (grow <= 0f)
                    break;
                Vector2 c = P(points[n]);
                // Each symbol starts at 1.6 times its size and settles to full size during the
                // first half of its slot, while fading in over the first third.
                float pop = 1f + 0.6f * (1f - Ease(Mathf.Clamp01(grow * 2f)));
                Color col = Faded(purple, Mathf.Clamp01(grow * 3f));
                if (n == 0)
                {
                    // The start is a triangle pointing at the first control, which needs at least
                    // two points.
                    Triangle(c, P(points[1]) - c, 30f * pop, col);
                }
                else if (n == count - 1)
                {
                    Gfx.Ring(c, CircleR * 0.75f * pop, Pen, col);
                    Gfx.Ring(c, CircleR * 1.08f * pop, Pen, col);
                }
                else
                {
                    Gfx.Ring(c, CircleR * pop, Pen, col);
                }
                if (n != count - 1)
                {
                    // A leg starts drawing halfway through its start control's slot. It is clipped
                    // at both symbol edges and skipped when the symbols overlap so far that its
                    // ends would cross.
                    float leg = Mathf.Clamp01((t - (n + 0.5f) * per) / per);
                    if (!(leg <= 0f))
                    {
                        Vector2 next = P(points[n + 1]);
                        Vector2 dir = (next - c).normalized;
                        Vector2 from = c + dir * (n == 0 ? 30f : CircleR + Pen);
                        Vector2 to = next - dir * (n + 1 == count - 1 ? CircleR * 1.08f + Pen : CircleR + Pen);
                        if (Vector2.Dot(to - from, dir) > 0f)
                            Gfx.Line(null, from, Vector2.Lerp(from, to, Ease(leg)), Pen, purple);
                    }
                }
            }

            if (run >= 0f)
            {
                // The trail behind the runner, fading with distance.
                int at = Index(s);
                // Segments up to the runner's segment use the stored points. The segment after it
                // ends at the runner, so the trail stops exactly at the marker.
                for (int n = 1; n <= at + 1 && n < way.Count; n++)
                {
                    Vector2 a = way[n - 1];
                    Vector2 b = n <= at ? way[n] : runner;
                    // A segment is at full width and opacity at the runner and fades linearly to
                    // thin over 260 units behind it.
                    float fresh = Mathf.Clamp01(1f - (s - along[n - 1]) / 260f);
                    Gfx.Line(null, P(a), P(b), 3f + 2f * fresh, new Color(0.08f, 0.63f, 0.2f, (0.35f + 0.6f * fresh) * alpha));
                }
                for (int n = 1; n < count; n++)
                {
                    // Arrivals rise with n, so the loop stops at the first control not yet
                    // reached. Each reached control gets a ripple that lasts for Wait seconds.
                    float since = run - arrive[n];
                    if (since < 0f)
                        break;
                    Vector2 c = P(points[n]);
                    if (n < count - 1)
                        Gfx.Disc(c, 24f, Faded(new Color(0.73f, 0.16f, 0.69f, 0.18f), alpha));
                    if (since < Wait)
                    {
                        float f = since / Wait;
                        Gfx.Ring(c, CircleR * (1f + 2.2f * Ease(f)), 5f * (1f - f) + 1f, new Color(1f, 1f, 1f, (1f - f) * alpha));
                        Gfx.Ring(c, CircleR * (1f + 1.4f * Ease(f)), 3f, Faded(purple, 1f - f));
                    }
                }
                Vector2 me = P(runner);
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 7f);
                Gfx.Disc(me, 15f + 6f * pulse, new Color(0.1f, 0.68f, 0.22f, (0.18f + 0.12f * pulse) * alpha));
                Gfx.Disc(me, 9.5f, new Color(1f, 1f, 1f, alpha));
                Gfx.Disc(me, 7f, new Color(0.08f, 0.63f, 0.2f, alpha));
            }

            string text = status ?? "";
            float panelW = Mathf.Min(1500f, MapView.Width - 80f);
            float textW = panelW - 130f;
            // Height of the wrapped status text; the bottom panel grows with it and sits 22 units
            // above the bottom.
            float textH = Gfx.Tall(text, 21.3f, textW, false, false);
            Rect panel = new Rect((MapView.Width - panelW) / 2f, 1080f - (textH + 50f) - 22f, panelW, textH + 50f);
            Gfx.Panel(panel, 232);
            Gfx.RoundOutline(panel, 10f, 2f, new Color32(120, 110, 90, 255));
            Compass(new Vector2(panel.x + 58f, panel.center.y), 32f, now);

            string info = CourseMade
                ? Lang.T("Løypen er klar. Se gjerne på flere lure veivalg i en fiktiv løype før du starter.", "The course is ready. Have a look at more clever route choices on a made-up course before you start.", "Banan är klar. Titta gärna på fler smarta vägval i en påhittad bana innan du startar.")
                : Lang.T("Vi venter på at løypen skal genereres. I mellomtiden kan du titte litt på lure veivalg i en fiktiv løype.", "We are waiting for the course to be made. Meanwhile, have a look at some clever route choices on a made-up course.", "Vi väntar på att banan ska skapas. Under tiden kan du titta lite på smarta vägval i en påhittad bana.");
            string help = Lang.T("Starter og stopper visning av fiktiv løype med veivalg.\nHar ingen betydning for generering av ny løype.", "Starts and stops the showing of a made-up course with route choices.\nHas no effect on making the new course.", "Startar och stoppar visningen av en påhittad bana med vägval.\nPåverkar inte skapandet av den nya banan.");
            // The panel is sized for the taller of the two texts, so it does not change height
            // when hovering swaps in the help text.
            float infoH = Mathf.Max(Gfx.Tall(info, 21.3f, 940f, false, false), Gfx.Tall(help, 21.3f, 940f, false, false));
            // This uses the button rect from the previous frame, because it is reassigned just
            // below.
            if (PauseButton.Contains(Mouse()))
                info = help;
            Rect top = new Rect((MapView.Width - 1000f) / 2f, 30f, 1000f, infoH + 36f);
            Gfx.Panel(top, 232);
            Gfx.RoundOutline(top, 10f, 2f, new Color32(120, 110, 90, 255));

            PauseButton = new Rect((MapView.Width - 96f) / 2f, top.yMax + 12f, 96f, 54f);
            Gfx.RoundRect(PauseButton, 8f, PauseButton.Contains(Mouse()) ? new Color32(40, 130, 60, 255) : new Color32(20, 95, 40, 255), 15);
            Vector2 mid = PauseButton.center;
            // While paused the button shows a play triangle; otherwise it shows two pause bars.
            if (Paused)
            {
                Gfx.Tri(new Vector2(mid.x - 11f, mid.y - 14f), new Vector2(mid.x - 11f, mid.y + 14f), new Vector2(mid.x + 15f, mid.y), Color.white);
            }
            else
            {
                Gfx.Fill(new Rect(mid.x - 12f, mid.y - 14f, 8f, 28f), Color.white);
                Gfx.Fill(new Rect(mid.x + 4f, mid.y - 14f, 8f, 28f), Color.white);
            }

            // One slot above the status panel serves both as the ready button, once the course is
            // made, and as the progress bar before that.
            Rect bar = new Rect((MapView.Width - 680f) / 2f, panel.y - 58f - 20f, 680f, 58f);
            // Outside code sees an empty rect until the course is made, so a click on the bar area
            // before then does not count as ready.
            ReadyButton = CourseMade ? bar : default(Rect);
            string ready = Lang.T("Løypen er ferdig. Klikk ENTER når du er klar", "The course is ready. Press ENTER when you are ready", "Banan är klar. Tryck ENTER när du är redo");
            bool hover = CourseMade && bar.Contains(Mouse());
            if (CourseMade)
                Gfx.Fill(bar, hover ? new Color32(60, 160, 80, 255) : new Color32(40, 130, 60, 255));
            bool progress = !CourseMade && Progress >= 0f;
            if (progress)
                ProgressBar(bar);

            // A dark cover fades out over 0.6 s after Restart.
            float cover = 1f - Mathf.Clamp01((now - shown) / 0.6f);
            if (cover > 0f)
                Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color(0.11f, 0.13f, 0.11f, cover));
            // Shapes are ended before any labels, so all text below is drawn on top of the shapes.
            Gfx.End();

            for (int n = 1; n < count - 1; n++)
            {
                // Control numbers appear with their outgoing legs, halfway through each slot. The
                // start and finish get no number.
                if (t < (n + 0.5f) * per)
                    break;
                Vector2 c = P(points[n]);
                Vector2 off = Away(n) * 46f;
                Gfx.Label(new Rect(c.x + off.x - 30f, c.y + off.y - 18f, 60f, 36f), n.ToString(), 26f, purple, true, TextAnchor.MiddleCenter, false, false, false);
            }
            for (int n = 1; n < count; n++)
            {
                if (run < arrive[n])
                    break;
                Vector2 c = P(points[n]);
                // Split times sit on the opposite side of a control from its number. They fade in
                // over 0.25 s after arrival and fade out with the course.
                Vector2 off = -Away(n) * 52f;
                string split = n == count - 1 ? Lang.T("Mål  ", "Finish  ", "Mål  ") + splits[n] : splits[n];
                float show = Mathf.Clamp01((run - arrive[n]) * 4f) * alpha;
                Rect box = new Rect(c.x + off.x - 70f, c.y + off.y - 16f, 140f, 32f);
                Gfx.Label(new Rect(box.x + 1.5f, box.y + 1.5f, box.width, box.height), split, 19f, new Color(0f, 0f, 0f, 0.8f * show), true, TextAnchor.MiddleCenter, false, false, false);
                Gfx.Label(box, split, 19f, new Color(1f, 1f, 1f, show), true, TextAnchor.MiddleCenter, false, false, false);
            }
            Gfx.Label(new Rect(panel.x + 110f, panel.y + 25f, textW, textH), text, 21.3f, Gfx.Ink, false, TextAnchor.MiddleLeft, true, false, false);
            Gfx.Label(new Rect(top.x + 30f, top.y + 18f, 940f, infoH), info, 21.3f, Gfx.Ink, false, TextAnchor.MiddleCenter, true, false, false);
            if (CourseMade)
                Gfx.Label(bar, ready, 22f, Color.white, true, TextAnchor.MiddleCenter, false, false, false);
            if (progress)
                ProgressLabel(bar);
        }

        /// <summary>
        /// A still-picture version of the waiting screen: the picture is cropped to fill, with the
        /// status panel and compass drawn over it. The progress bar shows only while Progress is
        /// from 0 up to but not including 1, and the cover fades over 0.8 s.
        /// </summary>
        public static void DrawPicture(Material shapes, Texture picture, string status)
        {
            float now = Time.unscaledTime;
            float ui = MapView.Ui;
            GUI.DrawTexture(new Rect(0f, 0f, MapView.Width * ui, 1080f * ui), picture, ScaleMode.ScaleAndCrop);
            string text = status ?? "";
            float panelW = Mathf.Min(1100f, MapView.Width - 80f);
            float textW = panelW - 130f;
            float textH = Gfx.Tall(text, 21.3f, textW, false, false);
            Rect panel = new Rect((MapView.Width - panelW) / 2f, 1080f - (textH + 50f) - 40f, panelW, textH + 50f);
            float cover = 1f - Mathf.Clamp01((now - shown) / 0.8f);
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 225);
            Gfx.RoundOutline(panel, 10f, 2f, new Color32(120, 110, 90, 255));
            Compass(new Vector2(panel.x + 58f, panel.center.y), 32f, now);
            Rect bar = new Rect((MapView.Width - 680f) / 2f, panel.y - 58f - 20f, 680f, 58f);
            bool progress = Progress >= 0f && Progress < 1f;
            if (progress)
                ProgressBar(bar);
            if (cover > 0f)
                Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color(0.11f, 0.13f, 0.11f, cover));
            Gfx.End();
            if (progress)
                ProgressLabel(bar);
            Gfx.Label(new Rect(panel.x + 110f, panel.y + 25f, textW, textH), text, 21.3f, Gfx.Ink, false, TextAnchor.MiddleLeft, true, false, false);
        }

        /// <summary>
        /// Returns the pointer in the same 1080-high layout units the screen is drawn in, with y
        /// flipped because the Input System measures y upward. With no mouse it returns (-1, -1),
        /// which lies outside all rects placed here.
        /// </summary>
        static Vector2 Mouse()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
                return new Vector2(-1f, -1f);
            Vector2 p = mouse.position.ReadValue();
            return new Vector2(p.x / MapView.Ui, 1080f - p.y / MapView.Ui);
        }

        // Picks a demo course that was not among the last ones shown.
        static int DrawLot()
        {
            // Uses 10000 possible numbers when no demos are loaded.
            int total = Demos != null && Demos.Count > 0 ? Demos.Count : 10000;
            // At most half of the possible numbers are excluded, so the retry loop always has free
            // picks. With 4 demos the last 2 are avoided; with one demo the queue empties and 0 is
            // always picked.
            int keep = Math.Min(15, total / 2);
            while (recent.Count > keep)
                recent.Dequeue();
            int pick;
            do
            {
                pick = lot.Next(total);
            } while (recent.Contains(pick));
            recent.Enqueue(pick);
            return pick;
        }

        /// <summary>
        /// Builds the course for number: the controls, a route polyline through them, and the
        /// running timetable. Seeding with number makes a generated course repeat exactly for the
        /// same number.
        /// </summary>
        static void NewCourse()
        {
            System.Random rnd = new System.Random(number * 7919 + 13);
            float R(float lo, float hi)
            {
                return lo + (float)rnd.NextDouble() * (hi - lo);
            }

            points.Clear();
            // number picks a demo modulo the demo count; with no demos a course is generated.
            DemoCourse demo = Demos != null && Demos.Count > 0 ? Demos[number % Demos.Count] : null;
            if (demo != null)
                points.AddRange(demo.Points);
            else
                points.Add(new Vector2(R(384f, 896f), R(216.00002f, 504f)));

            float heading = R(0f, 6.2831855f);
            // A demo's points are already complete, so -1 skips the loop. Otherwise the loop adds
            // legs + 1 points, which gives 9 to 12 controls in all.
            int legs = demo != null ? -1 : rnd.Next(7, 11);
            for (int l = 0; l <= legs; l++)
            {
                Vector2 best = points[points.Count - 1];
                float bestGap = -1f;
                float bestHeading = heading;
                // Up to 40 tries turn within 1.7 rad of the current heading and step 130 to 260
                // units. A try is kept if it stays inside the margin box and lies farthest from
                // all existing points, and the search stops early once a try is more than 110
                // units clear.
                for (int tries = 0; tries < 40; tries++)
                {
                    float h = heading + R(-1.7f, 1.7f);
                    float len = R(130f, 260f);
                    Vector2 p = points[points.Count - 1] + new Vector2(Mathf.Cos(h), Mathf.Sin(h)) * len;
                    if (p.x < 150f || p.x > 1130f || p.y < 110f || p.y > 610f)
                        continue;
                    float gap = float.MaxValue;
                    foreach (Vector2 other in points)
                        gap = Mathf.Min(gap, (other - p).magnitude);
                    if (gap > bestGap)
                    {
                        bestGap = gap;
                        best = p;
                        bestHeading = h;
                    }
                    if (gap > 110f)
                        break;
                }
                // If no try stayed inside the box, the next point is placed 180 units from the
                // last one toward the map centre.
                if (bestGap < 0f)
                {
                    Vector2 last = points[points.Count - 1];
                    best = last + (new Vector2(640f, 360f) - last).normalized * 180f;
                    bestHeading = Mathf.Atan2(best.y - last.y, best.x - last.x);
                }
                points.Add(best);
                heading = bestHeading;
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 p in points)
            {
                minX = Mathf.Min(minX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxY = Mathf.Max(maxY, p.y);
            }
            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);

            way.Clear();
            along.Clear();
            reach.Clear();
            leave.Clear();
            arrive.Clear();
            speed.Clear();
            splits.Clear();
            // Index 0 of reach and arrive stands for the start, so these lists line up with
            // points. splits gets an empty entry there for the same reason.
            way.Add(points[0]);
            along.Add(0f);
            reach.Add(0f);
            float clock = 0f;
            float run = 0f;
            splits.Add("");
            arrive.Add(0f);
            for (int n = 1; n < points.Count; n++)
            {
                Vector2 from = points[n - 1];
                Vector2 to = points[n];
                Vector2 d = to - from;
                // Unit vector perpendicular to the leg, used to bend the route sideways.
                Vector2 side = new Vector2(-d.y, d.x).normalized;
                float len = d.magnitude;
                if (demo != null)
                {
                    // The demo's first route point is skipped and the distance is measured from
                    // the current end of the way, so the first route point is not counted again.
                    List<Vector2> route = demo.Routes[n - 1];
                    for (int i = 1; i < route.Count; i++)
                    {
                        along.Add(along[along.Count - 1] + (route[i] - way[way.Count - 1]).magnitude);
                        way.Add(route[i]);
                    }
                }
                else
                {
                    List<Vector2> knots = new List<Vector2> { from };
                    int bends = rnd.Next(1, 3);
                    for (int i = 1; i <= bends; i++)
                        knots.Add(from + d * (i / (bends + 1f)) + side * (len * R(-0.22f, 0.22f)));
                    knots.Add(to);
                    float phase = R(0f, 10f);
                    // About one sample per 4 units, with at least 8. A 200-unit leg gives 50
                    // samples.
                    int steps = Mathf.Max(8, (int)(len / 4f));
                    for (int i = 1; i <= steps; i++)
                    {
                        float u = (float)i / (float)steps;
                        Vector2 p = Spline(knots, u);
                        // The wiggle is scaled by sin(πu), which is zero at both ends, so each leg
                        // still starts and ends exactly on its controls.
                        float taper = Mathf.Sin(3.1415927f * u);
                        float x = u * len;
                        p += side * (taper * (3f * Mathf.Sin(x * 0.19f + phase) + 1.5f * Mathf.Sin(x * 0.61f + 2f * phase)));
                        along.Add(along[along.Count - 1] + (p - way[way.Count - 1]).magnitude);
                        way.Add(p);
                    }
                }
                reach.Add(along[along.Count - 1]);
                float legLen = reach[n] - reach[n - 1];
                // Each leg runs at 84 to 126 units/s. The runner leaves when the previous leg's
                // punch pause ends and arrives after legLen / pace seconds.
                float pace = Speed * R(0.8f, 1.2f);
                speed.Add(pace);
                leave.Add(run);
                run += legLen / pace;
                arrive.Add(run);
                run += Punch;
                // The shown clock is separate from the animation time, at about 0.33 s per unit. A
                // 200-unit leg with a factor of 1 adds 66 s, so a first split would read "1:06".
                clock += legLen * 0.33f * R(0.95f, 1.15f);
                splits.Add(string.Format("{0}:{1:00}", (int)clock / 60, (int)clock % 60));
            }
        }

        /// <summary>
        /// Catmull-Rom spline through the knots, with u from 0 to 1 across the whole list. The end
        /// knots are repeated to stand in for missing neighbours. With 4 knots, u = 0.5 gives pos
        /// 1.5, so segment 1 at t = 0.5.
        /// </summary>
        static Vector2 Spline(List<Vector2> k, float u)
        {
            float pos = u * (k.Count - 1);
            // The clamp makes u = 1 land at t = 1 on the last segment instead of indexing past the
            // end.
            int i = Mathf.Min((int)pos, k.Count - 2);
            float t = pos - i;
            Vector2 p0 = k[Mathf.Max(0, i - 1)];
            Vector2 p1 = k[i];
            Vector2 p2 = k[i + 1];
            Vector2 p3 = k[Mathf.Min(k.Count - 1, i + 2)];
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        // Distance along the way the runner has covered after the given running time.
        static float Along(float run)
        {
            if (run <= 0f)
                return 0f;
            for (int i = 0; i < leave.Count; i++)
            {
                // Before leg i starts, the runner is standing at control i, which covers the punch
                // pause. While running, the distance grows at that leg's speed. After the last leg
                // the result stays at the finish.
                if (run < leave[i])
                    return reach[i];
                if (run < arrive[i + 1])
                    return reach[i] + (run - leave[i]) * speed[i];
            }
            return reach[reach.Count - 1];
        }

        static int Index(float s)
        {
            // along is sorted, so a miss returns the complement of the insertion point, and one
            // less is the start of the segment holding s. With along = [0, 4, 8] and s = 5, ~i = 2
            // gives segment 1.
            int i = along.BinarySearch(s);
            if (i < 0)
                return Math.Max(0, ~i - 1);
            return i;
        }

        static Vector2 At(float s)
        {
            int i = Index(s);
            if (i >= way.Count - 1)
                return way[way.Count - 1];
            // Interpolates within the segment; the small floor avoids dividing by zero when two
            // way points coincide.
            float f = (s - along[i]) / Mathf.Max(0.0001f, along[i + 1] - along[i]);
            return Vector2.Lerp(way[i], way[i + 1], f);
        }

        // Direction pointing away from both legs at a control.
        static Vector2 Away(int i)
        {
            Vector2 back = (points[i - 1] - points[i]).normalized;
            Vector2 ahead = i + 1 < points.Count ? (points[i + 1] - points[i]).normalized : -back;
            // Minus the sum of the unit vectors to both neighbours points out of the angle the
            // legs make. When the legs run straight through, and at the finish where ahead is set
            // to -back, the sum is near zero and a perpendicular is used instead.
            Vector2 away = -(back + ahead);
            if (!(away.sqrMagnitude < 0.01f))
                return away.normalized;
            return new Vector2(-back.y, back.x);
        }

        /// <summary>
        /// Zoom that fits the course bounds with a margin of 260 units in height and 300 in width,
        /// with the width turned into height by the aspect. For bounds of 600×400 at aspect 1.78, h
        /// = max(660, 506) = 660 and zoom ≈ 1.09.
        /// </summary>
        static float FitZoom()
        {
            float aspect = MapView.Width / 1080f;
            float h = Mathf.Max(bounds.height + 260f, (bounds.width + 300f) / aspect);
            return MapH / h;
        }

        /// <summary>
        /// Cubic ease-out: it starts fast and settles at 1, so Ease(0.5) = 0.875.
        /// </summary>
        static float Ease(float x)
        {
            return 1f - (1f - x) * (1f - x) * (1f - x);
        }

        static Color Faded(Color c, float a)
        {
            c.a *= a;
            return c;
        }

        static void Triangle(Vector2 c, Vector2 towards, float r, Color col)
        {
            Vector2 V(float ang)
            {
                return c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            }
            // An equilateral triangle around c, with one corner pointing along towards. 2.094 rad
            // is about 120°, and small discs round off the corners.
            float h = Mathf.Atan2(towards.y, towards.x);
            Vector2 a = V(h);
            Vector2 b = V(h + 2.094f);
            Vector2 d = V(h - 2.094f);
            Gfx.Line(null, a, b, Pen, col);
            Gfx.Line(null, b, d, Pen, col);
            Gfx.Line(null, d, a, Pen, col);
            Gfx.Disc(a, 2f, col);
            Gfx.Disc(b, 2f, col);
            Gfx.Disc(d, 2f, col);
        }

        static void Compass(Vector2 c, float r, float now)
        {
            Gfx.Disc(c, r + 3f, new Color32(60, 55, 45, 255));
            Gfx.Disc(c, r, new Color32(235, 238, 232, 255));
            for (int i = 0; i < 8; i++)
            {
                float ang = i * 3.1415927f / 4f;
                // Screen y points downward, so (sin, -cos) points up at angle 0. Even ticks mark
                // the main directions and are longer and thicker.
                Vector2 dir = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
                Gfx.Line(null, c + dir * r * (i % 2 == 0 ? 0.72f : 0.82f), c + dir * r * 0.95f, i % 2 == 0 ? 2.5f : 1.5f, new Color32(60, 55, 45, 255));
            }
            // The needle swings and settles every five seconds.
            float cycle = now % 5f;
            // A decaying swing of up to 1.4 rad restarts each cycle. By the end of a cycle it has
            // shrunk to about 0.15% of its size, and only the small extra wobble is left.
            float swing = 1.4f * Mathf.Exp(-cycle * 1.3f) * Mathf.Sin(cycle * 7f) + 0.05f * Mathf.Sin(now * 2.3f);
            Vector2 needle = new Vector2(Mathf.Sin(swing), -Mathf.Cos(swing));
            Vector2 across = new Vector2(needle.y, -needle.x) * (r * 0.16f);
            // The red half of the needle points along the swing and the white half points the
            // other way. A faint dark layer over the white half shades it.
            Gfx.Tri(c + needle * r * 0.82f, c + across, c - across, new Color32(205, 30, 30, 255));
            Gfx.Tri(c - needle * r * 0.82f, c - across, c + across, new Color32(250, 250, 250, 255));
            Gfx.Tri(c - needle * r * 0.82f, c - across, c + across, new Color32(0, 0, 0, 40));
            Gfx.Disc(c, r * 0.1f, new Color32(60, 55, 45, 255));
        }
    }
}

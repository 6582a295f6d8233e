/*
 * Each frame, Input turns keyboard and mouse into changes of the map view: it follows race-state
 * and leg changes, opens, closes and sizes the map, turns, pans and zooms it, and drops a thumb
 * position on a short click. Moved advances the compass needle as a damped spring that chases the
 * heading plus a random shake that grows with speed. Draw, on repaint only, clears the hit
 * rectangles and draws the compass, status, speed, map and column buttons. Some of those
 * rectangles, such as courseNoteLink, are tested by Input on the next frame, and fields like mode,
 * shownAs, legAngle, zoom, center, press and dragFrom carry the view between frames.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace GameOrient
{
    internal sealed partial class MapView
    {
        public void Input(float dt, float yawNow)
        {
            // Stores this frame's yaw, which Moved and NeedleOff read to get the compass heading.
            yaw = yawNow;
            Ease(dt);
            // Playback advances on unscaled time, so it keeps its pace whatever Time.timeScale is.
            PlaybackStep(Time.unscaledDeltaTime);
            if (race.Explore)
            {
                float heading = -yaw * Mathf.Deg2Rad;
                // On the first explore frame the angle snaps to the heading, so the easing below
                // does not sweep in from zero.
                if (!exploreTurned) { exploreAngle = heading; exploreTurned = true; }
                // DeltaAngle gives the shortest signed difference. Going from 170° to -170° gives
                // +20°, not -340°, so the view never spins the long way round.
                float d = Mathf.DeltaAngle(exploreAngle * Mathf.Rad2Deg, heading * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                // Eases by the fraction 1 - exp(-5·dt) of the remaining gap, which does not depend
                // on frame rate. At dt = 0.02 that is about 9.5% per frame.
                exploreAngle += d * (1f - Mathf.Exp(-dt * 5f));
                if (follow && Running)
                {
                    float a = -exploreAngle;
                    // Aims at a point ahead of the runner along exploreAngle: 20% of the frame
                    // height, divided by Scale to get map units. A 1000 px frame at Scale 2 puts
                    // it 100 units ahead.
                    Vector2 toward = race.Pos + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * (Frame().height * 0.2f / Scale);
                    center = Vector2.Lerp(center, toward, 1f - Mathf.Exp(-dt * 4f));
                }
            }
            HouseStep(dt);
            // Toggling the guidance changes what the course note draws over the top of the map, so
            // while the note is up the leg is fitted again.
            if (Menus.GuideHidden != guideWas)
            {
                guideWas = Menus.GuideHidden;
                if (Running && courseNote) FitLeg();
            }
            var keyboard = Keyboard.current;
            // This is the state from before this frame's transitions. The Enter check further down
            // uses it, so Enter is ignored on the frame the race first becomes Running.
            bool running = lastState == Race.State.Running;
            if (race.Now != lastState)
            {
                // On finish, no leg is shown and the thumb position is cleared.
                if (race.Now == Race.State.Finished) { FinishLeg = -1; ShowLeg(-1); thumb = null; }
                if (race.Now == Race.State.Review)
                {
                    // Entering Review brings the map back in the mode it was last shown in, if it
                    // was off.
                    if (mode == Mode.Off) mode = shownAs;
                    FitLastLeg();
                }
                if (lastState == Race.State.Review && race.Now == Race.State.Running) FitLeg(false);
                lastState = race.Now;
            }
            // While the map is open during a normal run, the current view is remembered every
            // frame. A new leg can then glide from it even if the map has been put away since.
            if (Open && Running && !race.Explore) { shownAngle = legAngle; shownZoom = zoom; shownCenter = center; shownKept = true; }
            // A change in the count of legs shown marks a new leg. The thumb, compass, note and
            // mode are reset before the view is fitted.
            if (race.LegsShown != legsSeen)
            {
                legsSeen = race.LegsShown;
                thumb = race.Explore ? (Vector2?)null : race.Pos;
                thumbRed = false;
                courseFrom = null;
                if (Walk) compassHidden = false;
                if (Walk && Menus.GuideHidden) Menus.GuideHidden = false;
                ControlCompassOut();
                courseNote = true;
                HouseWrong();
                // Glides only after at least one split, outside explore and review, and when a
                // view is open or kept. The kept view is restored first so the fit starts from
                // where the runner last saw the map.
                bool glide = race.Splits.Count > 0 && !race.Explore && !Reviewing && (Open || shownKept);
                if (glide && !Open) { legAngle = shownAngle; zoom = shownZoom; center = shownCenter; }
                mode = Mode.Side; shownAs = Mode.Side;
                if (Reviewing) FitLastLeg();
                else if (glide) FitLeg(false, 6.5f);
                else FitLeg(false);
            }
            // hideOnArrival is consumed once, on the first running frame, and closes the map and
            // the thumb compass.
            if (hideOnArrival && Running) { hideOnArrival = false; mode = Mode.Off; ThumbCompass = false; courseNote = false; }
            // Uses wasChoosing from the previous frame to catch the moment BeforeSetOff turns
            // false during a run, and fits the leg just then.
            if (wasChoosing && !BeforeSetOff && Running)
            {
                courseNote = true;
                FitLeg(false);
                ControlCompassOut();
                HouseWrong();
            }
            wasChoosing = BeforeSetOff;
            Scrolling = false;
            if (race.Kompass)
            {
                LessonInput(dt, keyboard);
                // The lesson desk takes all input, and pointer state is dropped so a press cannot
                // carry over when it closes.
                if (LessonDesk) { press = null; dragFrom = null; return; }
            }
            // Without a keyboard the rest is skipped, the mouse handling included.
            if (keyboard == null) return;
            // The compass key is K without Ctrl, or Ctrl+Space.
            bool makeIt = Running && ((keyboard.kKey.wasPressedThisFrame && !keyboard.ctrlKey.isPressed) ||
                (keyboard.spaceKey.wasPressedThisFrame && keyboard.ctrlKey.isPressed));
            // When AwaitGo turns from true to false during a run, the first Space after the start
            // is armed to open the map in Max.
            if (Running && awaitWas && !race.AwaitGo)
            {
                firstSpaceMax = true;
                legMax = false;
            }
            awaitWas = Running && race.AwaitGo;
            // In hold mode the map shows while Space is held, while J has made it stay, or while
            // it is pinned. A new Space press clears both stay and pin.
            if (HoldingMap)
            {
                if (keyboard.jKey.wasPressedThisFrame && !keyboard.ctrlKey.isPressed) mapStays = true;
                if (keyboard.spaceKey.wasPressedThisFrame) mapStays = pinned = false;
                bool peek = (keyboard.spaceKey.isPressed && !keyboard.ctrlKey.isPressed) || mapStays || pinned;
                // The first held Space after the start opens Max and fits the leg. legMax then
                // keeps later peeks in Max until the next start re-arms it.
                if (peek && !Open && firstSpaceMax && keyboard.spaceKey.isPressed && !keyboard.ctrlKey.isPressed)
                {
                    firstSpaceMax = false; legMax = true; mode = Mode.Max;
                    FitLeg(false);
                }
                else if (peek && !Open && legMax)
                    mode = Mode.Max;
                else if (peek && !Open) mode = shownAs;
                else if (!peek && Open) mode = Mode.Off;
                // Once the map is open the first-peek case is spent.
                if (Open) firstSpaceMax = false;
            }
            else
            {
                mapStays = false;
                if (keyboard.spaceKey.wasPressedThisFrame && !keyboard.ctrlKey.isPressed) pinned = false;
                // In toggle mode Space unpins the map and flips it open or closed while running.
                if (Running && keyboard.spaceKey.wasPressedThisFrame && !keyboard.ctrlKey.isPressed) Toggle();
            }
            if (Running && running && Open && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)) ToggleSize();
            if (InColumn && keyboard.lKey.wasPressedThisFrame && !race.Explore) descriptions = !descriptions;
            if (Running && race.TrailCanHide && keyboard.tKey.wasPressedThisFrame && !keyboard.ctrlKey.isPressed)
            {
                race.SetTrail(!race.TrailShown);
                Notice(race.TrailShown
                    ? Lang.T("Det gule sporet vises igjen. Stiplet: der du gikk uten spor.", "The yellow trail shows again. Dashed: where you walked without it.", "Det gula spåret visas igen. Streckat: där du gick utan spår.")
                    : Lang.T("Det gule sporet tegnes ikke videre herfra, som i et ekte løp uten GPS. T viser det igjen.", "The yellow trail is not drawn on from here, as in a real race without GPS. T shows it again.", "Det gula spåret ritas inte vidare härifrån, som i ett riktigt lopp utan GPS. T visar det igen."), 3f);
            }
            // The first matching case wins. With no compass only a notice shows; the realistic and
            // gaming modes have their own handlers; otherwise the thumb compass flips and
            // compassHidden is kept as its opposite.
            if (makeIt)
            {
                if (race.NoCompass)
                    Notice(Lang.T("Denne turen er uten kompass: bare kart.", "This walk has no compass: the map only.", "Den här promenaden är utan kompass: bara karta."), 3f);
                else if (Realistic) RealisticK();
                else if (GamingK) GamingCompassK();
                else { ThumbCompass = !ThumbCompass; compassHidden = !ThumbCompass; }
            }
            // The course note goes when the thumb compass is off, when the race is not running, or
            // when Up sets off. This is the same Up test as the SetOff line below, so the note
            // drops on the frame the runner sets off.
            if (courseNote && (!ThumbCompass || !Running ||
                (!race.AwaitGo && !keyboard.ctrlKey.isPressed && Arrows.UpNow(keyboard) && !keyboard.shiftKey.isPressed)))
                courseNote = false;
            if (Running && !Realistic && !race.AwaitGo && !keyboard.ctrlKey.isPressed && Arrows.UpNow(keyboard) && !keyboard.shiftKey.isPressed) SetOff();
            // 0 resets the view: the current leg while running, the last leg in review, otherwise
            // the base ScaleZoom.
            if (Visible && (keyboard.digit0Key.wasPressedThisFrame || keyboard.numpad0Key.wasPressedThisFrame))
            {
                if (Running) FitLeg(false);
                else if (Reviewing) FitLastLeg();
                else zoom = ScaleZoom;
            }
            // J is checked in order. Realistic mode and ranked runs that are not reruns only open
            // the map and refuse. Otherwise, outside walks, the cheat marks the true position with
            // a red thumb and starts a new course from it.
            if (Running && keyboard.jKey.wasPressedThisFrame && Realistic)
            {
                if (!Open) Toggle();
                Notice(Lang.T("Det er ikke lov å jukse i «Jeg er O-Løper». Finn ut hvor du er på egenhånd.",
                    "Cheating is not allowed in «I'm an orienteer». Work out where you are on your own.",
                    "Det är inte tillåtet att fuska i «Jag är orienterare». Ta reda på var du är på egen hand."), 3f);
            }
            else if (Running && keyboard.jKey.wasPressedThisFrame && Ranked.Now && !race.Rerunning)
            {
                if (!Open) Toggle();
                Notice(Lang.T("Det er ikke lov å jukse i en Steam-konkurranse. Finn ut hvor du er på egenhånd.",
                    "Cheating is not allowed in a Steam race. Work out where you are on your own.",
                    "Det är inte tillåtet att fuska i en Steam-tävling. Ta reda på var du är på egen hand."), 3f);
            }
            else if (Running && keyboard.jKey.wasPressedThisFrame && !Walk)
            {
                race.Cheat();
                if (!Open) Toggle();
                thumb = race.Pos; thumbRed = true;
                courseFrom = race.Pos;
                NewCourseFromThumb();
            }
            if (Running && Open && Realistic && keyboard.iKey.wasPressedThisFrame)
                Notice(Lang.T("Strekklengdene vises ikke i «Jeg er O-Løper». Bruk linjalen på kartet.",
                    "Leg lengths are not shown in «I'm an orienteer». Use the ruler on the map.",
                    "Sträcklängderna visas inte i «Jag är orienterare». Använd linjalen på kartan."), 3f);
            float turn = Arrows.Turn(keyboard);
            bool keysLR = Arrows.Left(keyboard) || Arrows.Right(keyboard);
            // Map turning starts only with Ctrl and left or right. It then stays on while the
            // arrow is held, even after Ctrl is let go, and Shift cancels it.
            TurningMap = keysLR && (TurningMap || keyboard.ctrlKey.isPressed) && !keyboard.shiftKey.isPressed;
            // The rate is multiplied by dt, so the turn speed does not depend on frame rate.
            if (TurningMap && Running && Open && !race.Explore) legAngle += turn * 1.05f * dt;
            if (TurningMap && Reviewing) reviewAngle += turn * 1.05f * dt;
            // E minus Q gives +1, -1 or 0. It turns the map at the same rate as the arrows, but
            // only when no arrow turn or modifier is active.
            float compassTurn = (keyboard.eKey.isPressed ? 1 : 0) - (keyboard.qKey.isPressed ? 1 : 0);
            if (compassTurn != 0f && !TurningMap && !keyboard.ctrlKey.isPressed && !keyboard.shiftKey.isPressed)
            {
                if (Running && Open && !race.Explore) legAngle += compassTurn * 1.05f * dt;
                if (Reviewing) reviewAngle += compassTurn * 1.05f * dt;
            }
            // Shift with arrows pans the map, except while paused.
            Scrolling = keyboard.shiftKey.isPressed && Visible && race.Now != Race.State.Paused;
            if (Scrolling)
            {
                // 500 screen pixels per second, divided by Scale to give map units. At Scale 2
                // that is 250 units per second.
                float pan = turn * 500f * dt / Scale;
                float upDown = (Arrows.Down(keyboard) ? 1 : 0) - (Arrows.Up(keyboard) ? 1 : 0);
                float along = upDown * 500 * dt / Scale;
                float a = -Angle;
                // Rotates the screen offset by -Angle into map axes, so panning follows what is on
                // screen however the map is turned.
                center += new Vector2(pan * Mathf.Cos(a) - along * Mathf.Sin(a), pan * Mathf.Sin(a) + along * Mathf.Cos(a));
            }
            var mouse = Mouse.current;
            // With no mouse or no visible map, all pointer state is cleared so no drag or jump
            // survives into a later frame.
            if (mouse == null || !Visible) { press = null; dragFrom = null; jumpTo = null; jumpFrom = null; return; }
            float scroll = mouse.scroll.ReadValue().y;
            var cursor = MousePoint();
            Rect frame0 = Frame();
            // Jump and playback controls get the first claim on the mouse. If either takes it, the
            // press cannot also pan or place a thumb.
            if (JumpInput(mouse, frame0, cursor)) { press = null; dragFrom = null; return; }
            if (PlaybackInput(mouse, cursor)) { press = null; dragFrom = null; return; }
            // Scroll zooms when the cursor is unknown, or inside the frame and not over the
            // results. Each notch multiplies or divides by 1.2, clamped to 0.02–8; at 8, scrolling
            // up does nothing.
            if (scroll != 0 && (!cursor.HasValue || (frame0.Contains(cursor.Value) && !OverResults(cursor.Value))))
            {
                if (Locked) Notice(Lang.T("Det er ikke lov å zoome i «Jeg er O-Løper»", "Zooming is not allowed in «I'm an orienteer»", "Det är inte tillåtet att zooma i «Jag är orienterare»"), 3f);
                else zoom = Mathf.Clamp(zoom * (scroll > 0 ? 1.2f : 1f / 1.2f), 0.02f, 8f);
            }
            // Column clicks are tested in order. A hit ends the frame's input and clears press, so
            // the same click does not also drag or drop a thumb.
            if (cursor.HasValue && InColumn && mouse.leftButton.wasPressedThisFrame)
            {
                var p = cursor.Value;
                if (courseNoteLink.Contains(p)) { Menus.GuideHidden = !Menus.GuideHidden; press = null; dragFrom = null; return; }
                Rect gaming = GamingButton;
                if (gaming.Contains(p)) { Realistic = false; FitLeg(false); press = null; dragFrom = null; return; }
                Rect gfit = ScaleAutoButton;
                if (gfit.Contains(p)) { GamingFixed = false; FitLeg(); press = null; dragFrom = null; return; }
                Rect gfixed = ScaleFixedButton;
                if (gfixed.Contains(p)) { GamingFixed = true; FitLeg(); press = null; dragFrom = null; return; }
                Rect real = RealisticButton;
                // Once the drone has shown the course, switching to realistic is refused.
                if (real.Contains(p)) { if (DroneSeen) Notice(Lang.T("Du har sett løypa fra dronen, så dette løpet går i Gaming mode.", "You have seen the course from the drone, so this race is in Gaming mode.", "Du har sett banan från drönaren, så det här loppet går i Gaming mode."), 3f); else { Realistic = true; FitLeg(false); } press = null; dragFrom = null; return; }
                Rect remove = RemoveButton;
                if (remove.Contains(p)) { Toggle(); press = null; dragFrom = null; return; }
                Rect size = SizeButton;
                if (size.Contains(p)) { ToggleSize(); press = null; dragFrom = null; return; }
                Rect pin = PinButton;
                if (pin.Contains(p)) { pinned = !pinned; press = null; dragFrom = null; return; }
            }
            if (cursor.HasValue)
            {
                var m = cursor.Value;
                Rect frame = Frame();
                // A press inside the frame and off the results starts both a drag and a possible
                // click.
                if (mouse.leftButton.wasPressedThisFrame && frame.Contains(m) && !OverResults(m)) dragFrom = press = m;
                if (dragFrom.HasValue)
                {
                    var p = dragFrom.Value;
                    if (mouse.leftButton.isPressed)
                    {
                        float a = -Angle;
                        float dx = (m.x - p.x) / Scale, dy = (m.y - p.y) / Scale;
                        // The center moves against the drag, rotated into map axes. dragFrom is
                        // then updated, so each frame applies only the new movement.
                        center -= new Vector2(dx * Mathf.Cos(a) - dy * Mathf.Sin(a), dx * Mathf.Sin(a) + dy * Mathf.Cos(a));
                        // Any real movement turns off follow, which ends the explore camera
                        // following set up earlier in Input.
                        if (dx != 0 || dy != 0) follow = false;
                        dragFrom = m;
                    }
                }
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    bool readingCourse = race.Now == Race.State.Setup || (Running && race.AwaitGo);
                    if (press.HasValue)
                    {
                        var s = press.Value;
                        // A release within 4 px Manhattan distance of the press counts as a click.
                        // Moving 3 px across and 2 px down gives 5, so that is a drag and places
                        // nothing.
                        if (Mathf.Abs(m.x - s.x) + Mathf.Abs(m.y - s.y) <= 4f && frame.Contains(m) && !race.Explore && !readingCourse)
                        {
                            thumb = ToMap(frame, m); thumbRed = false;
                            // While running, the clicked point also becomes the start of a new
                            // course.
                            if (Running) { courseFrom = thumb; NewCourseFromThumb(); }
                        }
                    }
                    press = null; dragFrom = null;
                }
            }
            else { press = null; dragFrom = null; }
        }
        public void Moved(float dt)
        {
            // The shown speed eases at 6 per second. The factor is capped at 1 so a long frame
            // lands on the target instead of overshooting.
            speedShown += (race.SpeedNow - speedShown) * Mathf.Min(1f, dt * 6f);
            float heading = -yaw * Mathf.Deg2Rad;
            // On the first call the needle snaps to the heading at rest.
            if (!needleSet) { needle = heading; needleSpeed = 0; needleSet = true; }
            // Each spring step is limited to 50 ms, so a long frame cannot kick the needle far.
            dt = Mathf.Min(dt, 0.05f);
            float speed = race.SpeedNow * race.Warp;
            float sigma = 0f;
            if (speed > 0.05f)
            {
                // Shake grows as (speed / ShakeFull)^1.5, capped at full. At half of ShakeFull and
                // wet 1, sigma is 6 · 0.354 ≈ 2.1.
                float high = Mathf.Pow(Mathf.Clamp01(speed / ShakeFull), 1.5f);
                // The factor runs from 1 up to 1.6 as SpeedAt at the runner's position falls from
                // 1 toward 0.
                float wet = 1f + 0.6f * (1f - Mathf.Min(1f, w.SpeedAt(race.Pos.x, race.Pos.y, 1f)));
                sigma = 6.0f * high * wet;
            }
            float tau = 0.50f;
            // a is this step's fraction of the 0.5 s time constant, capped at 1.
            float a = Mathf.Min(1f, dt / tau);
            // Box–Muller turns two uniform draws into a standard normal value. u1 is taken as 1 -
            // NextDouble so it lies in (0, 1] and the log never sees zero.
            double u1 = 1.0 - shakeRandom.NextDouble(), u2 = shakeRandom.NextDouble();
            float n = (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
            // shakeA decays toward zero and gets fresh noise scaled by sqrt(2a). Its variance
            // settles at 2/(2 - a), close to 1 while a is small.
            shakeA += -shakeA * a + Mathf.Sqrt(2f * a) * n;
            // shakeB follows shakeA at twice the rate, smoothing the raw noise into a wander.
            shakeB += (shakeA - shakeB) * Mathf.Min(1f, 2f * a);
            // The shake strength eases toward sigma at 2 per second, so shaking fades in and out
            // with speed.
            shakeSd += (sigma - shakeSd) * Mathf.Min(1f, dt * 2f);
            // The target is the heading plus the shake, given in degrees and converted to radians.
            float target = heading + ShakeGain * shakeSd * shakeB * Mathf.Deg2Rad;
            float x = Mathf.DeltaAngle(needle * Mathf.Rad2Deg, target * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            // Spring and damper: velocity first, then position from the new velocity, a
            // semi-implicit Euler step.
            needleSpeed += (NeedleStiff * x - NeedleDamp * needleSpeed) * dt;
            needle += needleSpeed * dt;
        }
        /// <summary>
        /// The needle's offset from the true heading in degrees, compared against -yaw to match
        /// heading = -yaw; it is 0 before the needle is set.
        /// </summary>
        private float NeedleOff => needleSet ? Mathf.DeltaAngle(-yaw, needle * Mathf.Rad2Deg) : 0f;
        private static Color PurpleCol => Gfx.Purple;
        public void Draw()
        {
            // IMGUI calls Draw for several event types per frame, so drawing happens on Repaint
            // only. The hit rectangles are cleared first, so anything not drawn this frame is not
            // clickable.
            if (Event.current.type != EventType.Repaint) return;
            CompassBar = default;
            WeatherButton = default;
            KeysPanel = default;
            KeysButton = default;
            speedSpot = null;
            // The lesson desk replaces every other part of the view.
            if (LessonDesk && Running && !lessonAsk) { DrawDesk(); return; }
            // full means the map fills the view in Max. maxedHud is set while that holds outside
            // the pre-start FullMap case.
            bool full = Running && Open && mode == Mode.Max && !race.Kompass;
            maxedHud = full && !FullMap;
            // The first matching case picks the compass drawn, so the cases are checked in this
            // order.
            if (Running && !full)
            {
                if (race.Kompass) { if (lessonStep >= LessonStep.Now) DrawFieldCompass(); }
                else if (HandCompass)
                {
                    if (TakingBearing || !Wide || !LineCompass) DrawHandCompass();
                    else DrawCompass();
                }
                else if (Realistic && Wide && !race.NoCompass) CompassButton();
                else if (BarShows && !LineCompass && CompassBarOn) DrawHandCompass();
                else if (BarShows) DrawCompass();
                if (Wide && race.NoCompass) DrawAheadMark();
            }
            if (Running && !FullMap)
            {
                if (!race.Explore) DrawStatus();
                else if (Wide || full) speedSpot = new Rect(14f, 1012f, SpeedW, SpeedH);
                if (Wide || full) DrawSpeed();
            }
            if (Visible)
            {
                DrawMap(Frame(), race.Now == Race.State.Finished);
                DrawJump();
                if (PlaybackOn) DrawPlayBar();
            }
            if (InColumn && Open) DrawButtons();
            if (Running && !Open) DrawMapAway();
            if (Running && race.Kompass && !lessonAsk) DrawFieldPanel();
            if (Running && lessonAsk) DrawAsk();
        }

        public void DrawKeysOnTop()
        {
            // Draws only on repaint, while running in the wide layout with the keys panel open.
            if (Event.current.type == EventType.Repaint && Running && Wide && KeysOpen) DrawKeysPanel();
            PaniniButton = default;
        }

        private void DrawPaniniButton()
        {
            // A 200×34 button centered at the top. Its rectangle is stored so clicks can be tested
            // against it.
            var rect = new Rect(Room / 2f - 100f, 10f, 200f, 34f);
            PaniniButton = rect;
            bool hover = MousePoint() is Vector2 c && rect.Contains(c);
            Gfx.Begin(shapeMat);
            // Green when Panini.Wanted is set, grey otherwise; darker and more opaque under the
            // cursor.
            Gfx.RoundRect(rect, 7f,
                Panini.Wanted ? (hover ? new Color32(20, 120, 45, 245) : new Color32(30, 140, 55, 225))
                              : (hover ? new Color32(70, 70, 65, 245) : new Color32(90, 90, 85, 225)), 15);
            Gfx.End();
            Gfx.Label(rect, Panini.Wanted ? Lang.T("Panini: på", "Panini: on", "Panini: på")
                                          : Lang.T("Panini: av", "Panini: off", "Panini: av"),
                15f, Color.white, true, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// True before the start, while the map is open in Max outside the compass lesson.
        /// </summary>
        public bool FullMap => Running && race.AwaitGo && Open && mode == Mode.Max && !race.Kompass;
        private void DrawMapAway()
        {
            var c = Column;
            // The pill sits at the foot of the column, where the buttons would be.
            var pill = new Rect(c.x, c.yMax - ButtonsH, c.width, ButtonsH);
            Gfx.Begin(shapeMat);
            // Floating columns get rounded corners, docked ones square corners.
            if (Floating)
            {
                Gfx.RoundRect(pill, 10f, new Color32(40, 35, 25, 170), 15);
                Gfx.RoundRect(new Rect(pill.x + 3f, pill.y + 3f, pill.width - 6f, pill.height - 6f), 7f, WithAlpha(Gfx.Purple, 150), 15);
            }
            else
            {
                Gfx.Fill(pill, new Color32(40, 35, 25, 170));
                Gfx.Fill(new Rect(pill.x + 3f, pill.y + 3f, pill.width - 6f, pill.height - 6f), WithAlpha(Gfx.Purple, 150));
            }
            Gfx.End();
            Gfx.Label(new Rect(pill.x, pill.y + 7f, pill.width, 30f), Lang.T("Kartet er borte", "The map is away", "Kartan är borta"),
                18f, Color.white, true, TextAnchor.MiddleCenter);
            // The hint follows the same HoldingMap choice that Input uses for Space.
            Gfx.Label(new Rect(pill.x, pill.y + 35f, pill.width, 20f),
                HoldingMap ? Lang.T("Hold MELLOMROM nede for å se det", "Hold SPACE down to see it", "Håll MELLANSLAG nedtryckt för att se den")
                : Lang.T("Trykk MELLOMROM for å få det tilbake", "Press SPACE to get it back", "Tryck MELLANSLAG för att få tillbaka den"),
                12f, new Color(1f, 1f, 1f, 0.85f), false, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// What the column holds around the map: the head naming the mode, with the choices the input
        /// answers (Gaming or realistic, automatic or fixed scale), the note of a new compass bearing over
        /// the top of the map, and the buttons under it that put the map away, move it and pin it.
        /// </summary>
        private void DrawButtons()
        {
            Vector2? at = MousePoint();
            // Hover test against the cursor read once for this draw.
            bool Over(Rect r) => at is Vector2 m && r.Contains(m);
            Color edge = new Color32(40, 35, 25, 170), paper = new Color32(245, 243, 235, 235), ink = new Color32(30, 30, 25, 255);
            Rect head = ModeBox;
            var choices = new[] { (GamingButton, "Gaming mode", !Realistic), (RealisticButton, Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare"), Realistic),
                (ScaleAutoButton, "Auto", !GamingFixed), (ScaleFixedButton, ScaleChoiceText, GamingFixed) };
            var buttons = new[] { (RemoveButton, Lang.T("Fjern kartet (Mellomrom)", "Put the map away (Space)", "Ta bort kartan (Mellanslag)"), false),
                (SizeButton, mode == Mode.Max ? Lang.T("Til høyre (Enter)", "To the right (Enter)", "Till höger (Enter)") : Lang.T("Midt på (Enter)", "In the middle (Enter)", "I mitten (Enter)"), false),
                (PinButton, "", pinned) };
            Gfx.Begin(shapeMat);
            ColumnBox(head, edge, paper);
            // A choice with zero width is not laid out and is skipped, both here and in the
            // labels.
            foreach (var (r, _, on) in choices)
                if (r.width > 0) Gfx.RoundRect(r, 6f, on ? Gfx.Purple : Over(r) ? WithAlpha(Gfx.Purple, 60) : (Color)new Color32(225, 222, 212, 255), 15);
            foreach (var (r, _, on) in buttons)
                if (r.width > 0) ColumnBox(r, edge, WithAlpha(Gfx.Purple, (byte)(on || Over(r) ? 235 : 150)));
            if (PinButton.width > 0)
            {
                // The pin glyph is a white stem with a disc at its top.
                Vector2 pin = PinButton.center;
                Gfx.Line(null, pin + new Vector2(0f, -4f), pin + new Vector2(0f, 14f), 2.5f, Color.white);
                Gfx.Disc(pin + new Vector2(0f, -6f), 8f, Color.white);
            }
            Gfx.End();
            // The mode name is taken in order: Topptur, then walk, then realistic, then Gaming
            // mode.
            string name = race.Topptur ? "Topptur" : Walk ? Lang.T("Vandring", "Hiking", "Vandring")
                : Realistic ? Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare") : "Gaming mode";
            Gfx.Label(new Rect(head.x + 12f, head.y, head.width - 2 * 12f, HeadH), name, 18f, ink, true, TextAnchor.MiddleLeft);
            // Only realistic and walk modes get the second head line.
            if (Realistic || Walk)
                Gfx.Label(new Rect(head.x + 12f, head.y + HeadH - 10f, head.width - 2 * 12f, RealisticHeadH - HeadH), Walk
                    ? Lang.T("Kartet er alltid fremme", "The map is always out", "Kartan är alltid framme")
                    : Lang.T("Fast målestokk " + ScaleChoiceText + ", uten zoom", "Fixed scale " + ScaleChoiceText + ", no zoom", "Fast skala " + ScaleChoiceText + ", utan zoom"),
                    14f, Gfx.Hint, false, TextAnchor.MiddleLeft);
            foreach (var (r, text, on) in choices)
                if (r.width > 0) Gfx.Label(r, text, 15f, on ? Color.white : ink, true, TextAnchor.MiddleCenter);
            foreach (var (r, text, _) in buttons)
                if (r.width > 0 && text.Length > 0) Gfx.Label(r, text, 16f, Color.white, true, TextAnchor.MiddleCenter);
            DrawCourseNote();
        }

        /// <summary>The note of a new compass bearing across the top of the map, as high as <see cref="NoteCover"/>;
        /// its link shows or hides the guidance.</summary>
        private void DrawCourseNote()
        {
            // Cleared first, so a click cannot land on a note that is not drawn.
            courseNoteLink = default;
            float cover = NoteCover;
            if (cover <= 0f) return;
            Rect f = Frame(), note = new Rect(f.x, f.y, f.width, cover);
            float x = note.x + 12f, inner = note.width - 2 * 12f, y = note.y + 12f;
            // Splits at the first newline only: a heading drawn bold in purple, then the guidance
            // text.
            string[] text = CourseNoteText.Split(new[] { '\n' }, 2);
            Gfx.Begin(shapeMat);
            Gfx.Fill(note, new Color32(255, 255, 255, 235));
            Gfx.Fill(new Rect(note.x, note.yMax - 1f, note.width, 1f), new Color32(70, 60, 40, 255));
            Gfx.End();
            float th = Gfx.Tall(text[0], 16f, inner, true);
            Gfx.Label(new Rect(x, y, inner, th), text[0], 16f, Gfx.Purple, true, TextAnchor.UpperLeft, true);
            y += th;
            // With guidance hidden, the link moves up to sit under the heading.
            if (!Menus.GuideHidden)
            {
                float gh = Gfx.Tall(text[1], 14f, inner);
                Gfx.Label(new Rect(x, y, inner, gh), text[1], 14f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
                y += gh + 6f;
            }
            string link = Menus.GuideHidden ? Lang.T("Vis veiledning", "Show guidance", "Visa vägledning") : Lang.T("Skjul veiledning", "Hide guidance", "Dölj vägledning");
            // The link rectangle is as wide as its measured text. Input tests clicks against it on
            // the next frame.
            courseNoteLink = new Rect(x, y, Gfx.Measure(link, 14f, true).x, 21f);
            Gfx.Label(courseNoteLink, link, 14f, Gfx.Purple, true, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Sets alpha as a byte from 0 to 255 through Color32, then converts back to Color.
        /// </summary>
        private static Color WithAlpha(Color c, byte a) { var x = (Color32)c; x.a = a; return x; }
    }
}

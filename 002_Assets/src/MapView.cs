// MapView.cs — the course map and compass.

using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    internal sealed partial class MapView
    {
        /// <summary>
        /// Race whose progress drives the lesson. Next is read as the index of the current leg's
        /// start in c.Points(), a change in LegsShown reopens the desk, and AwaitGo is cleared once
        /// the bearing has been held.
        /// </summary>
        private readonly Race race;

        public MapPicture.Under Under;

        private readonly Settings settings;
        private readonly World w;
        private readonly Course c;
        private readonly Texture2D map;
        private readonly Material mapMat;
        private readonly Material shapeMat;
        private readonly Material thumbMat;

        private const float SideShare = 0.2f;
        private const float MaxShare = 0.54f;
        private const float MaxHeight = 0.7f;
        private const float ButtonsFullH = 64f;
        private const float Air = 0.15f;
        private const float LargestScale = 1000f;
        private bool descriptions;

        private UnityEngine.Texture2D underTex;
        private float finishAngle;
        private bool compassHidden;
        public static bool DroneSeen;
        private bool ThumbCompass;
        private bool courseNote;
        private Rect courseNoteLink;
        private bool guideWas;
        private float houseOff;
        private float houseFrom;
        private const float HouseWait = 0.9f;
        private const float HouseTurn = 1.1f;
        private bool houseAfterGlide;
        private float houseGlow;
        private const float GlowHold = 0.8f;
        private const float GlowFade = 1.4f;
        private const float GlideHouseWait = 0.1f;
        private const float GlideHouseTurn = 1.4f;
        /// <summary>
        /// Needle angle in radians. The Turn step compares it, in degrees, with the negated
        /// lessonBearing, and PartAt reads it relative to the plate angle.
        /// </summary>
        private float needle;
        private float needleSpeed;
        private bool needleSet;
        private const float CapsuleR = 56f;
        private const float HandR = 64f;
        private bool handCompassOn;
        private const float HeadH = 46f;
        private const float ChoiceH = 56f;
        private bool wasChoosing;
        public static Rect CompassBar;
        private const float Edge = 14f;
        private const float RealisticHeadH = 82f;
        private const float KeysLineH = 21f;
        private const float ScaleChoiceH = 28f;
        private const float ScaleChoicePad = 12f;
        private const float PinW = 64f;
        private float legAngle;
        private float reviewAngle;
        private float legHeading;
        private float reviewHeading;

        private Vector2 center;
        private Vector2? thumb;
        private bool thumbRed;
        private Vector2? courseFrom;
        private int legsSeen;
        private Race.State lastState;
        /// <summary>
        /// Facing in degrees. During the Turn step it must sit within 5° of lessonBearing.
        /// </summary>
        private float yaw;
        private float speedShown;

        private Vector2? press;
        private Vector2? dragFrom;

        public bool PlaybackOn = false;
        public List<RunResult> PlayRuns;
        public int PlayShown;
        public Func<RunResult, List<(double t, Vector2 p)>> PlayTrackOf;
        private double? playT;
        private bool playing;
        private const double TailSeconds = 60;
        private const int MaxRunnerRows = 12;

        private List<RunResult> playRunsWas = null;
        private const float RunnerRowH = 30f;
        private const float RunnerW = 320f;

        private  bool sliding;
        private float exploreAngle;
        private float shownAngle;
        private float shownZoom;
        private Vector2 shownCenter;
        private bool shownKept;
        private bool mapStays;
        private bool pinned;

        private float deskZoom;
        private Vector2 deskCenter;
        private bool deskDrawing;
        private bool exploreZoomed;

        private string notice;
        public static Rect PaniniButton = default(Rect);

        private bool exploreTurned;
        Vector2? jumpFrom;
        Vector2? jumpTo;
      /// <summary>The point the view was asked to jump to, with
      /// the scale it was asked at if it said one.</summary>
      public (Vector2 at, float? zoom)? JumpWanted;

        /// <summary>
        /// Layout height. DrawAsk centres its box on it, and the desk rects use 1056 = 1080 minus
        /// 12 at the top and bottom.
        /// </summary>
        public const float Height = 1080f;

        /// <summary>
        /// Rad, Dir, AngleOf and Off share one angle convention. Angle 0 points up on a y-down
        /// screen, and angles grow clockwise: Dir(0) = (0, -1) and Dir(π/2) = (1, 0).
        /// </summary>
        private static float Rad(float deg) { return deg * Mathf.Deg2Rad; }
        private static Vector2 Dir(float a) { return new Vector2(Mathf.Sin(a), -Mathf.Cos(a)); }
        /// <summary>
        /// Inverse of Dir. AngleOf(Dir(a)) = atan2(sin a, cos a), which gives a back, wrapped into
        /// (-π, π].
        /// </summary>
        private static float AngleOf(Vector2 v) { return Mathf.Atan2(v.x, -v.y); }
        /// <summary>
        /// Takes radians but returns the signed shortest turn from a to b in degrees, within
        /// -180..180. For example, Off(0, 3π/2) = DeltaAngle(0, 270) = -90.
        /// </summary>
        private static float Off(float a, float b) { return Mathf.DeltaAngle(a * Mathf.Rad2Deg, b * Mathf.Rad2Deg); }

        /// <summary>
        /// Per-frame lesson input in a fixed priority. A new leg reopens the desk, then the
        /// control-1 question takes all input, then the desk. Only when neither is up does the Turn
        /// step check the needle and facing. Each earlier branch returns, so later branches never
        /// see that frame.
        /// </summary>
        private void LessonInput(float dt, Keyboard k)
        {
            // Out of a race, the desk and the question close
            courseNote = false;
            // Both flags are cleared and nothing else runs, so no desk or question can stay up
            // outside a race.
            if (!Running) { LessonDesk = lessonAsk = false; return; }

            // Each new leg handed over opens the desk again
            if (race.LegsShown != lessonLegsSeen
                && race.Next + 1 < new List<PointF>(c.Points()).Count)
            {
                // The count check above keeps pts[race.Next + 1] in OpenDesk inside the list. With
                // 5 points, Next 3 opens a desk for leg 3→4, while Next 4 opens none.
                lessonLegsSeen = race.LegsShown;
                // OpenDesk resets every desk field from race.Next but leaves lessonAsk alone.
                // Because lessonAsk is set after it, the question at Next 1 is answered before the
                // freshly opened desk takes input.
                OpenDesk();
                lessonAsk = race.Next == 1;   // only the first control gets the choice
            }

            // While the question is up, partFlash does not decay and the desk gets no input.
            if (lessonAsk) { AskInput(k); return; }
            // Counts down the highlight that ClickPart starts at 0.6 s, stopping at zero.
            partFlash = Math.Max(0, partFlash - dt);
            if (LessonDesk) { DeskInput(dt, k); return; }

            // The needle has to settle on the bearing while facing it
            if (lessonStep == LessonStep.Turn)
            {
                // Both readings must agree at once. For a bearing of 30, the needle must read
                // within 4° of -30 and the yaw must lie between 25 and 35.
                bool onIt = Mathf.Abs(Mathf.DeltaAngle(needle * Mathf.Rad2Deg, -lessonBearing)) < 4f
                         && Mathf.Abs(Mathf.DeltaAngle(yaw, lessonBearing)) < 5f;
                // Any frame off the bearing resets the timer, so the hold must be unbroken.
                redHeld = onIt ? redHeld + dt : 0;
                // After more than 0.4 s held, the lesson moves to Walk and releases the race's
                // wait for the go.
                if (redHeld > 0.4f) { lessonStep = LessonStep.Walk; race.AwaitGo = false; }
            }
        }
        /// <summary>
        /// race.Next captured when the desk opened. Level and the starting offsets of the plate and
        /// housing are derived from it.
        /// </summary>
        private int lessonLeg;
        private bool deskHelp;
        /// <summary>
        /// True from OpenDesk until take-off, or until the race stops running.
        /// </summary>
        public bool LessonDesk { get; private set; }

        /// <summary>While the lesson is at the desk, turning to the bearing, or
        /// walking without a leg underway, other messages stay hidden.</summary>
        public bool LessonHidesMessages
        {
            get
            {
                // Needs both race.Kompass and Running. In the Walk step, messages also stay hidden
                // while race.Note is non-null, even with a leg underway.
                return race.Kompass && Running
                    && (LessonDesk || lessonStep == LessonStep.Turn ||
                        (lessonStep == LessonStep.Walk
                         && (!race.LegUnderway || race.Note != null)));
            }
        }
        /// <summary>Set when the player chooses to go back to the menu
        /// after the first control.</summary>
        public bool LessonQuit { get; set; }

        /// <summary>
        /// Keys 1 and 2 (top row or numpad) or clicks on the buttons answer. askBack and askMore
        /// are the rects DrawAsk last laid out, so clicks land on what was drawn. With no keyboard,
        /// only the mouse can answer.
        /// </summary>
        private void AskInput(Keyboard k)
        {
            bool back = k != null && (k.digit1Key.wasPressedThisFrame || k.numpad1Key.wasPressedThisFrame);
            bool more = k != null && (k.digit2Key.wasPressedThisFrame || k.numpad2Key.wasPressedThisFrame);
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2? p = MousePoint();
                if (p.HasValue)
                {
                    Vector2 pt = p.Value;
                    if (askBack.Contains(pt)) { Pointer.Over(); if (mouse.leftButton.wasPressedThisFrame) back = true; }
                    if (askMore.Contains(pt)) { Pointer.Over(); if (mouse.leftButton.wasPressedThisFrame) more = true; }
                }
            }
            // If both answers come in one frame, going back wins. Nothing in these methods clears
            // LessonQuit again.
            if (back) { lessonAsk = false; LessonQuit = true; return; }
            // Only the question closes; the desk opened for this leg stays up.
            if (more) lessonAsk = false;
        }

        /// <summary>
        /// Draws the control-1 question and stores the two button rects that AskInput hit-tests.
        /// The shapes go inside one Begin/End pass, and the labels come after it.
        /// </summary>
        private void DrawAsk()
        {
            Gfx.Begin(shapeMat);
            // Black at alpha 110 dims the whole screen behind the box.
            Gfx.Fill(new Rect(0f, 0f, Width, Height), new Color32(0, 0, 0, 110));
            string title = Lang.T("Post 1 funnet!", "Control 1 found!", "Kontroll 1 hittad!");
            // 560×242 box centred on screen: x = Width/2 − 280 and y = 540 − 121 = 419.
            Rect box = new Rect(Width / 2f - 280f, 0f, 560f, 242f);
            box.y = Height / 2f - box.height / 2f;
            Gfx.Panel(box, 250);
            // Placed below a 28 padding, a 40 title and a 20 gap, so y = box.y + 88. The width 504
            // is 560 − 2·28. askMore then starts 14 lower, at box.y + 158, and ends at box.y +
            // 214, leaving the same 28 at the bottom.
            askBack = new Rect(box.x + 28f, box.y + 28f + 40f + 20f, 504f, 56f);
            askMore = new Rect(askBack.x, askBack.yMax + 14f, askBack.width, 56f);
            Gfx.RoundRect(askBack, 7f, new Color32(30, 130, 60, 255), 15);
            Gfx.RoundRect(askMore, 7f, Gfx.Purple, 15);
            Gfx.End();
            Gfx.Label(new Rect(box.x + 28f, box.y + 28f, 504f, 40f), title, 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft, false, false, false);
            Gfx.Label(askBack, Lang.T("1  Jeg har skjønt det, gå tilbake til menyen", "1  I've got it, back to the menu", "1  Jag har förstått, tillbaka till menyn"), 18.7f, UnityEngine.Color.white, true, TextAnchor.MiddleCenter, false, false, false);
            Gfx.Label(askMore, Lang.T("2  Jeg vil prøve det samme på en post til", "2  I want to try the same on one more control", "2  Jag vill prova samma sak på en kontroll till"), 18.7f, UnityEngine.Color.white, true, TextAnchor.MiddleCenter, false, false, false);
        }

        // === The desk ===
        private const float DeskK = 2.6f;
        private const float DeskPanelW = 560f;
        private const float FieldK = 2.1f;
        /// <summary>
        /// Map area to the right of the instruction panel: x = 560 + 24 = 584, with a 12 right
        /// margin, so its width is Width − 596.
        /// </summary>
        private Rect DeskMapRect { get { return new Rect(DeskPanelW + 24f, 12f, Width - DeskPanelW - 36f, 1056f); } }
        private Rect DeskPanel { get { return new Rect(12f, 12f, DeskPanelW, 1056f); } }
        /// <summary>
        /// 0 on the first leg, 1 on the second and 2 on every later leg. Level 1 alone has the H
        /// help, and Levels 0 and 1 get the "direction is right, now move it" hint.
        /// </summary>
        private int Level { get { return Math.Min(lessonLeg, 2); } }
        /// <summary>
        /// Screen angles in radians, in the Dir convention. deskLeg runs from start to control,
        /// dPlate is the direction-arrow heading and dHouse is the absolute heading of the
        /// housing's north.
        /// </summary>
        private float deskLeg, dPlate, dHouse;
        private Vector2 dc0;                       // the compass middle
        private Vector2 deskA, deskB;              // screen: start, and the control
        private string deskSay;
        private bool deskSayGood;
        private int partNow;                       // PartNames index wanted clicked next
        /// <summary>
        /// Which drag is live: moving the plate, turning the plate by its handle, or turning the
        /// housing. It is reset on every press and release, and by Done.
        /// </summary>
        private Grip grip = Grip.None;
        /// <summary>
        /// Pointer position on the previous drag frame. Move offsets and turn angles are measured
        /// from it.
        /// </summary>
        private Vector2 gripLast;
        private Rect deskButton;
        private Rect helpLink;
        /// <summary>
        /// Degrees in 0..360, set at take-off from the plate and housing angles. The Turn step
        /// needs the yaw to match it.
        /// </summary>
        private float lessonBearing;
        /// <summary>
        /// Seconds the needle and facing have stayed on lessonBearing without a break.
        /// </summary>
        private float redHeld;
        private float partFlash;
        /// <summary>
        /// Seconds since the desk opened. It is zeroed in OpenDesk and advanced each desk frame.
        /// </summary>
        private float deskClock;
        /// <summary>
        /// Set by any nonzero turn, whether from a drag or the wheel.
        /// </summary>
        private bool plateTurned, houseTurned;
        private bool lessonAsk;
        private  Rect askBack, askMore;

        /// <summary>
        /// Resets the desk for leg race.Next → race.Next + 1. It fits that leg into the desk map,
        /// finds where both flags land on screen, then places the compass beside the leg's middle
        /// with the plate and housing turned off the answer.
        /// </summary>
        private void OpenDesk()
        {
            LessonDesk = true;
            lessonLeg = race.Next;
            // Only the first leg starts by naming the instrument's parts; later legs go straight
            // to laying the plate.
            lessonStep = lessonLeg == 0 ? LessonStep.Title : LessonStep.Plate;
            deskHelp = false;
            deskSay = null;
            // −1 means no timed step advance is pending; Done sets it positive.
            stepWait = -1;
            partNow = 0;
            grip = Grip.None;
            redHeld = 0;
            plateTurned = houseTurned = false;
            deskClock = 0;

            List<PointF> pts = new List<PointF>(c.Points());
            Vector2 start = V(pts[race.Next]), goal = V(pts[race.Next + 1]);
            Rect r = DeskMapRect;
            // Leg length in map units, floored at 20, with the resulting zoom clamped to 0.05..4.
            // A leg of 100 gives 2.12784, while a leg of 10 is treated as 20, gives about 10.6 and
            // is clamped to 4.
            float len = Math.Max(20f, (goal - start).magnitude);
            deskZoom = Mathf.Clamp(212.784f / len, 0.05f, 4f);
            deskCenter = (start + goal) / 2f;

            // Borrow the view's center and zoom to place the two flags on the desk
            Vector2 keptCenter = center;
            float keptZoom = zoom;
            center = deskCenter;
            zoom = deskZoom;
            // The swapped center and zoom last only for the two ToScreen calls, and the saved
            // values go back right after, so the live map view keeps its own framing.
            deskDrawing = true;
            deskA = ToScreen(r, start);
            deskB = ToScreen(r, goal);
            center = keptCenter;
            zoom = keptZoom;
            deskDrawing = false;

            // The answer for the Plate step: the screen heading from the start flag to the control
            // flag.
            deskLeg = AngleOf(deskB - deskA);
            Vector2 along = (deskB - deskA).normalized;
            Vector2 side = new Vector2(-along.y, along.x);
            // Compass middle 260 px off the leg's midpoint, on its right-hand side. If that falls
            // outside the map rect, the left side is used instead.
            dc0 = (deskA + deskB) / 2f + side * 260f;
            if (!r.Contains(dc0)) dc0 = (deskA + deskB) / 2f - side * 260f;
            // Keeps the compass clear of the rect's edges: 140 at each side, 220 at the top and
            // 160 at the bottom.
            dc0.x = Mathf.Clamp(dc0.x, r.x + 140f, r.xMax - 140f);
            dc0.y = Mathf.Clamp(dc0.y, r.y + 220f, r.yMax - 160f);
            // Starts the plate off the leg so it must always be turned. Even legs start 75°
            // clockwise of the leg and odd legs 70° the other way. The housing sits a further 50°
            // or −60° beyond the plate.
            dPlate = deskLeg + Rad(lessonLeg % 2 == 0 ? 75 : -70);
            dHouse = dPlate + Rad(lessonLeg % 2 == 0 ? 50 : -60);
        }

        /// <summary>
        /// Row i of PartNames, its three entries passed to Lang.T in the same order as the literal
        /// strings elsewhere.
        /// </summary>
        private static string PartName(int i) { return Lang.T(PartNames[i][0], PartNames[i][1],PartNames[i][2]); }
        /// <summary>
        /// Indexes follow PartAt: 0 arrow, 1 edge, 2 housing, 3 north lines. Any other index falls
        /// to the needle text.
        /// </summary>
        private static string PartText(int i)
        {
            switch (i)
            {
                case 0: return Lang.T("Marsjpilen viser retningen du skal gå.", "The direction arrow shows the way to go.", "Marschpilen visar riktningen du ska gå.");
                case 1: return Lang.T("Sidekanten er en linjal. Den legger du langs strekket på kartet.", "The edge is a ruler. You lay it along the leg on the map.", "Sidokanten är en linjal. Den lägger du längs sträckan på kartan.");
                case 2: return Lang.T("Kompasshuset kan dreies rundt på platen.", "The housing turns round on the plate.", "Kompasshuset kan vridas runt på plattan.");
                case 3: return Lang.T("Nordlinjene og pilen i huset skal ligge langs kartets blå nordlinjer, med pilen mot nord.", "The north lines and the arrow in the housing are to lie along the map's blue north lines, the arrow to the north.", "Nordlinjerna och pilen i huset ska ligga längs kartans blå nordlinjer, med pilen mot norr.");
                default: return Lang.T("Nålen peker alltid mot nord. Den røde enden er nord.", "The needle always points north. The red end is north.", "Nålen pekar alltid mot norr. Den röda änden är norr.");
            }
        }

        /// <summary>
        /// One desk frame, in order: clock, help key, any pending step advance, then take-off and
        /// the mouse. Mouse presses go to naming parts in Title and to dragging otherwise.
        /// </summary>
        private void DeskInput(float dt, Keyboard k)
        {
            deskClock += dt;
            if (k != null && Level == 1 && k.hKey.wasPressedThisFrame) deskHelp = !deskHelp;
            // Done starts a 1.2 s wait; when it runs out, Plate becomes House and House becomes
            // Ready, and the message clears. Other steps are left as they are.
            if (stepWait > 0) { if ((stepWait -= dt) <= 0) { stepWait = -1; lessonStep = lessonStep == LessonStep.Plate ? LessonStep.House : lessonStep == LessonStep.House ? LessonStep.Ready : lessonStep; deskSay = null; } }
            // Enter or numpad Enter can take off only in Ready.
            bool takeOff = lessonStep == LessonStep.Ready && k != null && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame);
            Mouse mouse = Mouse.current;
            Vector2? p = MousePoint();
            if (mouse != null && p.HasValue)
            {
                Vector2 pt = p.Value;

                if (lessonStep == LessonStep.Ready && deskButton.Contains(pt)) { Pointer.Over(); if (mouse.leftButton.wasPressedThisFrame) takeOff = true; }
                // A click on the help link returns at once, so that frame neither names a part nor
                // starts a drag.
                if (Level == 1 && helpLink.Contains(pt)) { Pointer.Over(); if (mouse.leftButton.wasPressedThisFrame) { deskHelp = !deskHelp; return; } }

                // Hover is recomputed every frame and set to −1 when there is no mouse point.
                partHover = PartAt(pt);
                if (partHover >= 0 || HandleAt(pt)) Pointer.Over();
                // During the 1.2 s wait after Done, stepWait is positive and DeskMouse is skipped,
                // so the plate and housing cannot be moved mid-advance.
                if (lessonStep == LessonStep.Title && mouse.leftButton.wasPressedThisFrame && partHover >= 0)
                    ClickPart(partHover);
                else if (stepWait < 0) DeskMouse(mouse, pt);
            }
            else partHover = -1;

            if (takeOff)
            {
                // Plate minus housing in degrees, wrapped into 0..360. The second modulo is needed
                // because C#'s % keeps the sign: −30 % 360 = −30, then +360 gives 330. A plate at
                // 100° with the housing at 0 gives 100.
                lessonBearing = (((dPlate - dHouse) * Mathf.Rad2Deg) % 360f + 360f) % 360f;
                LessonDesk = false;
                lessonStep = LessonStep.Turn;
                redHeld = 0;
            }
        }

        // The purple handle ahead of the direction arrow
        private Vector2 HandlePoint { get { return dc0 + Dir(dPlate) * 260f; } }

        /// <summary>
        /// Turns pointer presses, drags and the wheel into moves of the compass middle and turns of
        /// the plate and housing. What a press can grab depends on the step. Check judges the
        /// result only on release or after a wheel step, never mid-drag.
        /// </summary>
        private void DeskMouse(Mouse mouse, Vector2 p)
        {
            bool over = OnCompass(p);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                grip = Grip.None;
                // The handle is tested before the body, so a press on it turns the plate rather
                // than moving it.
                if (lessonStep == LessonStep.Plate && HandleAt(p)) grip = Grip.Turn;
                else if (lessonStep == LessonStep.Plate && over) grip = Grip.Move;
                else if (lessonStep == LessonStep.House && (p - dc0).magnitude < 46f * DeskK) grip = Grip.House;
                else if (lessonStep == LessonStep.House && over)
                    Say(Lang.T("Ikke flytt platen nå: drei bare kompasshuset.", "Don't move the plate now: turn only the housing.", "Flytta inte plattan nu: vrid bara kompasshuset."));
                // Recorded on every press, even when nothing is gripped.
                gripLast = p;
            }
            if (grip != Grip.None && mouse.leftButton.isPressed)
            {
                // Signed angle the pointer swept around the compass middle since the last frame,
                // returned by Off in degrees and turned back into radians. Moving from straight
                // above dc0 to straight right of it gives +90°, so a = π/2.
                float a = Off(AngleOf(gripLast - dc0), AngleOf(p - dc0)) * Mathf.Deg2Rad;
                if (grip == Grip.Move) dc0 += p - gripLast;
                // the plate carries the housing round with it
                if (grip == Grip.Turn) { dPlate += a; dHouse += a; if (a != 0) plateTurned = true; }
                // Only the housing turns here; the plate and deskLeg stay fixed.
                if (grip == Grip.House) { dHouse += a; if (a != 0) houseTurned = true; }
                gripLast = p;
            }

            // Each frame with wheel input turns 2° in the scroll's direction. The plate turns only
            // with the pointer over the compass, but the housing turns wherever the pointer is.
            // Check runs right away, since no release follows.
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll != 0 && lessonStep == LessonStep.Plate && over) { float a = Rad(scroll > 0 ? 2 : -2); dPlate += a; dHouse += a; plateTurned = true; Check(); }
            if (scroll != 0 && lessonStep == LessonStep.House) { dHouse += Rad(scroll > 0 ? 2 : -2); houseTurned = true; Check(); }

            if (mouse.leftButton.wasReleasedThisFrame && grip != Grip.None)
            {
                // Remembered before grip is cleared, because the hint below applies only to moving
                // the body.
                bool body = grip == Grip.Move;
                grip = Grip.None;
                Check();
                // Letting go after moving the plate teaches the turn — but not with a
                // wrong answer still on screen
                bool wrong = deskSay != null && !deskSayGood;
                // Off is in degrees here: the plate is 5° or more off the leg.
                if (body && stepWait < 0 && Mathf.Abs(Off(dPlate, deskLeg)) >= 5f && !wrong)
                    Say(Lang.T("Kompasset peker feil vei. Dra i den lilla rundingen foran marsjpilen for å dreie det rundt.", "The compass points the wrong way. Drag the purple round button ahead of the direction arrow to turn it.", "Kompassen pekar åt fel håll. Dra i den lila rundeln framför marschpilen för att vrida den."));
            }
        }

        /// <summary>The one teaching: the direction arrow along the leg, tip
        /// first, the edge through both flags, then the housing to north.
        /// The housing counts only once the plate is done, so the two
        /// mistakes are seen one at a time.</summary>
        private void Check()
        {
            // Tries both plate edges, ±48 desk units across from the middle (±124.8 px). An edge
            // counts when both flags lie within 16 px of its line. An edge found with the arrow
            // within 5° of the leg snaps and passes; an edge found with the arrow within 8° of
            // reversed gets the turn-round message.
            if (lessonStep == LessonStep.Plate)
            {
                Vector2 d = Dir(dPlate), n = new Vector2(-d.y, d.x);
                // Degrees from the plate to the leg; adding Rad(e) turns the plate exactly onto
                // the leg.
                float e = Off(dPlate, deskLeg);
                foreach (float pre in new[] {-48f, 48f})
                {
                    Vector2 pin = dc0 + n * pre * DeskK;
                    float sa = Vector2.Dot(deskA - pin, n), sb = Vector2.Dot(deskB - pin, n);
                    bool edgeAt = Mathf.Abs(sa) < 16f && Mathf.Abs(sb) < 16f;
                    if (edgeAt && Mathf.Abs(e) < 5f)
                    {
                        // snap it onto the line
                        dPlate += Rad(e); dHouse += Rad(e);
                        d = Dir(dPlate); n = new Vector2(-d.y, d.x);
                        // With the plate now parallel to the leg, this slides the middle across so
                        // the edge line runs exactly through the start. Since the line is parallel
                        // to start→control, it also passes through the control.
                        dc0 += n * Vector2.Dot(deskA - (dc0 + n * pre * DeskK), n);
                        Done(Lang.T("Riktig! Kanten går fra start til post, og marsjpilen peker mot posten.", "Right! The edge runs from the start to the control, and the direction arrow points to the control.", "Rätt! Kanten går från start till kontrollen, och marschpilen pekar mot kontrollen."));
                        // Later legs swap in a short message. deskSayGood stays true from Done.
                        if (lessonLeg > 0) deskSay = Lang.T("Riktig!", "Right!", "Rätt!");
                        return;
                    }
                    if (edgeAt && Mathf.Abs(Mathf.DeltaAngle(dPlate * Mathf.Rad2Deg, deskLeg * Mathf.Rad2Deg + 180)) < 8)
                    { Say(Lang.T("Kanten ligger riktig, men marsjpilen peker mot start. Snu kompasset, så pilen peker mot posten.", "The edge is right, but the direction arrow points to the start. Turn the compass round, so the arrow points to the control.", "Kanten ligger rätt, men marschpilen pekar mot start. Vänd kompassen, så att pilen pekar mot kontrollen.")); return; }
                }
                if (Level < 2 && Mathf.Abs(e) < 5f)
                { Say(Lang.T("Retningen er riktig. Flytt nå kompasset så kanten går gjennom både start og post.", "The direction is right. Now move the compass so the edge runs through both the start and the control.", "Riktningen är rätt. Flytta nu kompassen så att kanten går genom både start och kontrollen."), true); return; }
                // Clears any earlier message, including a wrong one, when nothing applies.
                deskSay = null;
            }
            else if (lessonStep == LessonStep.House)
            {
                // dHouse 0 is screen-up in the Dir convention. Within 5° of it counts and snaps; a
                // reading near 180° (within 12°) is reported as the reversed housing.
                if (Mathf.Abs(Off(dHouse, 0f)) < 5f)
                {
                    dHouse = 0;                     // snapped onto it, same as the plate
                    Done(Lang.T("Riktig! Nordlinjene i huset ligger langs kartets nordlinjer, og N peker mot nord.", "Right! The north lines in the housing lie along the map's north lines, and N points north.", "Rätt! Nordlinjerna i huset ligger längs kartans nordlinjer, och N pekar mot norr."));
                    if (lessonLeg > 0) deskSay = Lang.T("Riktig!", "Right!", "Rätt!");
                }
                else if (Mathf.Abs(Mathf.DeltaAngle(dHouse * Mathf.Rad2Deg, 180f)) < 12f)
                { Say(Lang.T("Linjene ligger langs nordlinjene, men N peker mot sør! Drei huset en halv runde. Det er den vanligste feilen, og da går du feil vei. Husk: teksten på kartet peker mot nord.", "The lines lie along the north lines, but N points south! Turn the housing half a turn. It is the commonest mistake, and you would walk the wrong way. Remember: the text on the map points north.", "Linjerna ligger längs nordlinjerna, men N pekar mot söder! Vrid huset ett halvt varv. Det är det vanligaste felet, och då går du åt fel håll. Kom ihåg: texten på kartan pekar mot norr.")); }
                else deskSay = null;
            }
        }

        /// <summary>
        /// Also drops the grip, so a wheel step that completes the step cannot carry on into a
        /// drag.
        /// </summary>
        private void Done(string s) { Say(s, true); stepWait = 1.2f; grip = Grip.None; }
        private void Say(string s, bool good = false) { deskSay = s; deskSayGood = good; }

        /// <summary>
        /// Parts must be clicked in PartNames order. A wrong click names both the clicked part and
        /// the wanted one, and leaves partNow unchanged. After the last part the desk moves on to
        /// Plate.
        /// </summary>
        private void ClickPart(int i)
        {
            if (i != partNow)
                Say(Lang.T("Det der er " + PartName(i).ToLowerInvariant() + ". Finn " + PartName(partNow).ToLowerInvariant() + ".", "That is " + PartName(i).ToLowerInvariant() + ". Find " + PartName(partNow).ToLowerInvariant() + ".", "Det där är " + PartName(i).ToLowerInvariant() + ". Hitta " + PartName(partNow).ToLowerInvariant() + "."));
            else
            {
                partFlash = 0.6f;
                deskSay = null;
                if (++partNow >= PartNames.Length)
                {
                    lessonStep = LessonStep.Plate;
                    Say(Lang.T("Bra! Nå kjenner du kompasset.", "Good! Now you know the compass.", "Bra! Nu känner du kompassen."), true);
                }
            }
        }

        // A point in the compass's own frame, in desk units, with the
        // direction arrow pointing up
        private Vector2 Local(Vector2 p)
        {
            // Divides by DeskK and rotates so +x is to the arrow's right and −y is toward its tip.
            // A point 260 px straight ahead of dc0 gives (0, −100).
            Vector2 along = Dir(dPlate), n = new Vector2(-along.y, along.x), d = (p - dc0) / DeskK;
            return new Vector2(Vector2.Dot(d, n), -Vector2.Dot(d, along));
        }
        /// <summary>Over the instrument at all: its housing or its plate.</summary>
        private bool OnCompass(Vector2 p)
        {
            Vector2 d = Local(p);
            // Inside the housing circle of radius 42, or inside the plate rectangle from −50 to 50
            // across and −80 to 56 along.
            return d.magnitude < 42f || (Mathf.Abs(d.x) <= 50f && d.y >= -80f && d.y <= 56f);
        }
        /// <summary>
        /// 22 px around HandlePoint, and only while laying the plate.
        /// </summary>
        private bool HandleAt(Vector2 p) { return lessonStep == LessonStep.Plate && (p - HandlePoint).magnitude < 22f; }
        // Which instrument part is under the point; -1 is nothing
        private int PartAt(Vector2 p)
        {
            // Tests run from the narrowest target outward. Inside radius 40, the needle strip (34
            // along, 6 across) wins, then the north lines (the bands near ±24 across or the middle
            // strip under 15) within 36, else the housing. Then come the ring, the arrow strip
            // near the tip and the two edge bands.
            Vector2 d = Local(p);
            float along = d.magnitude;
            if (along < 40f)
            {
                // The needle is stored in screen terms, so it is rotated into the plate's frame
                // before the distance test.
                float na = needle - dPlate; Vector2 nd = new Vector2(Mathf.Sin(na), -Mathf.Cos(na));
                float pos = Vector2.Dot(d, nd), w = Mathf.Abs(nd.x * d.y - nd.y * d.x);
                if (Mathf.Abs(pos) < 34f && w < 6f) return 4;                 // the needle, somewhere along it
                float ha = dHouse - dPlate; Vector2 belt = new Vector2(Mathf.Sin(ha), -Mathf.Cos(ha));
                Vector2 bn = new Vector2(-belt.y, belt.x); float across = Vector2.Dot(d, bn);
                if (along < 36f && (Mathf.Abs(Mathf.Abs(across) - 24f) < 5f || Mathf.Abs(across) < 15f)) return 3;
                return 2;                                                      // the housing
            }
            if (along < 44f) return 2;                                         // its beaded ring
            if (Mathf.Abs(d.x) < 11f && d.y > -80f && d.y < -40f) return 0;    // the direction arrow
            if (Mathf.Abs(d.x) >= 40f && Mathf.Abs(d.x) <= 52f && d.y >= -80f && d.y <= 56f) return 1; // the edge
            return -1;
        }

        // === Zoom ===
        const float ExploreBelow = 0.2f;
        const float ExploreScale = 2100f;
        float thenAngle, thenZoom, thenFor;
        float nextAngle, nextZoom, nextFor;
        Vector2 thenCenter, nextCenter;
        const float BackSeconds = 2.5f;
        bool easing;
        float goalAngle, goalZoom;
        float easedAngle, easedZoom;
        Vector2 goalCenter, easedCenter;
        float fromAngle, fromZoom;
        Vector2 fromCenter;
        float turnTime, turnFor;
        const float LegTurnSeconds = 6.5f;
        bool follow;
        const float Around = 0.2f;
        bool hideOnArrival;
        const bool HoldSpaceMap = true;
        bool firstSpaceMax;

        bool awaitWas;
        bool legMax;

        const float NeedleStiff = 60f;
        const float NeedleDamp = 8.5f;
        const float ShakeDeg = 6f;
        const float ShakeFull = 4.5f;
        const float ShakeTime = 0.5f;
        const float ShakeGain = 1.18f;

        float shakeA;
        float shakeB;
        float shakeSd;

        const float TrailEdgeWidth = 6.5f;
        const float TrailWidth = 3.5f;

        static Texture2D thumbPhoto;
        static bool thumbLooked;
        static bool thumbMissing;

        const float ThumbH = 64f;
        const float ThumbAspect = 0.525f;
        const float ThumbTipX = 0.5f;

        const float BarH = 104f;
        const float BarGap = 14f;
        const float SmileyR = 13f;
        const float HeightW = 124f;

        bool maxedHud;

        const float SpeedW = 340f, SpeedH = 54f;
        Rect? speedSpot;

        // The ? opens the key to everything on the screen
        public static Rect KeysButton;
        public static Rect KeysPanel;
        public static Rect WeatherButton;
        private const float WeatherButtonW = 132f, WeatherButtonH = 34f;
        public bool KeysOpen;
    }
}

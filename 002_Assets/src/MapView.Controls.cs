/*
 * Shows, hides and cycles the thumb, bar and hand compasses, and eases the map view onto a leg,
 * sometimes by way of the previous leg first. It animates the compass housing back to the bearing,
 * lays out the side column with its buttons and note, and plays back recorded runs along timed
 * tracks. ThumbCompass, CompassBarOn, handCompassOn and courseNote are shared flags that several
 * toggles read and write. legAngle, zoom and center are the view that FitLeg sets up and Ease
 * moves, while their eased copies let Ease notice when anything else has moved the view. Both
 * HouseStep and Ease write LegTurning, so its value comes from whichever of them ran last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using PointF = System.Drawing.PointF;

namespace GameOrient
{
    /// <summary>
    /// The course as the runner sees it: pannable, rotatable, with a compass that can be shown
    /// or put away, and a playback of recorded runs.
    /// </summary>
    internal sealed partial class MapView
    {
        /// <summary>
        /// Stored in PlayerPrefs with a default of 1, so it starts on; each set saves at once, so
        /// the choice outlives the session.
        /// </summary>
        public static bool LineCompass
        {
            get => PlayerPrefs.GetInt("GameOrient.Linjekompass", 1) != 0;
            set { PlayerPrefs.SetInt("GameOrient.Linjekompass", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Stored like LineCompass but with a default of 0, so it starts off.
        /// </summary>
        public static bool GamingFixed
        {
            get => PlayerPrefs.GetInt("GameOrient.GamingFastMalestokk", 0) != 0;
            set { PlayerPrefs.SetInt("GameOrient.GamingFastMalestokk", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||: true in Realistic, or with the fixed-scale option when
        /// neither walking nor exploring.
        /// </summary>
        private bool AtScale => Realistic || GamingFixed && !Walk && !race.Explore;

        public static bool Walk { get; private set; }

        public void SetOff()
        {
            // Only in gaming modes of an Explore or Kompass race; in Realistic, walking or other
            // races the thumb compass is left as it is.
            if (Running && !Realistic && !Walk && (race.Explore || race.Kompass))
                ThumbCompass = false; // map off, no key: press the thumb again to have it
        }

        private void CompassOut()
        {
            // A compass the walker has hidden stays hidden here; only NewCourseFromThumb clears
            // compassHidden.
            if (Walk && compassHidden) return;
            // In gaming with the bar off (BarAway), the thumb compass is not opened either.
            if (!race.NoCompass && !BarAway) ThumbCompass = true;
        }

        /// The compass chosen in the station (Realistic / Gaming).
        private void ControlCompassOut()
        {
            // Races without a compass open nothing, not even the thumb.
            if (race.NoCompass) return;
            ThumbCompass = true;
            if (Realistic) handCompassOn = true;
            if (GamingK) CompassBarOn = true;
        }

        /// <summary>
        /// Needs Wide as well, so on a narrow screen gaming never puts the bar up from a control.
        /// </summary>
        private bool GamingK => !Realistic && !Walk && !race.Kompass && Wide;

        /// <summary>
        /// Three-step cycle: thumb shown turns off thumb, bar and note; bar alone turns the bar
        /// off; nothing shown turns on bar and thumb.
        /// </summary>
        private void GamingCompassK()
        {
            if (ThumbCompass) { ThumbCompass = false; CompassBarOn = false; courseNote = false; } // away, bar and all
            else if (CompassBarOn) CompassBarOn = false;
            else { CompassBarOn = true; ThumbCompass = true; }
        }

        /// <summary>
        /// Same cycle for the hand compass: thumb open closes both, hand alone closes the hand,
        /// nothing open opens both.
        /// </summary>
        private void RealisticK()
        {
            if (ThumbCompass) { ThumbCompass = false; handCompassOn = false; return; }
            if (handCompassOn) { handCompassOn = false; return; }
            handCompassOn = true; ThumbCompass = true;
        }

        private bool BarAway => !CompassBarOn && !Realistic;

        /// <summary>
        /// Realistic toggles the hand compass and leaves the bar alone; every other mode toggles
        /// the bar.
        /// </summary>
        public void ToggleCompassBar()
        {
            if (Realistic)
            {
                handCompassOn = !handCompassOn;
                if (handCompassOn && Running && !race.NoCompass) ThumbCompass = true;
                return;
            }

            CompassBarOn = !CompassBarOn;
            // Putting the bar away also closes the thumb compass and the course note.
            if (!CompassBarOn) { ThumbCompass = false; courseNote = false; }
            else
            {
                // Turning the bar on at a control (awaiting go or held) reopens the compass with
                // its housing turned off the bearing.
                AtControlCompassOut();
                if (Running && !race.NoCompass) ThumbCompass = true;
            }
        }

        private void AtControlCompassOut()
        {
            // Reads as !Running || (!AwaitGo && !Held): acts only while running and waiting at a
            // control.
            if (!Running || !race.AwaitGo && !race.Held) return;
            CompassOut();
            HouseWrong();
        }

        /// <summary>
        /// The next leg, with the compass shown and its housing turned away from the bearing,
        /// so the runner has to turn it back.
        /// </summary>
        private void NewCourseFromThumb()
        {
            // Set before FitLeg, so the note is already counted when the eased view is fitted.
            courseNote = true;
            FitLeg(ease: true);
            if (!race.NoCompass)
            {
                if (Walk) compassHidden = false;
                ThumbCompass = true;
                if (Realistic) handCompassOn = true;
                if (Wide && !Realistic) CompassBarOn = true;
            }
            // Runs even when the race has no compass, so the housing offset starts fresh for each
            // leg.
            HouseWrong();
        }

        // turns the housing a quarter-ish either way, never off, never the same way each time.
        private void HouseWrong() { houseFrom = (UnityEngine.Random.value < .5f ? -50 : 50) * Mathf.Deg2Rad; houseOff = houseFrom; houseClock = 0f; }

        /// <summary>
        /// Two jobs per frame: fade the glow left after a glide, and turn houseOff from houseFrom
        /// back to 0. The glow counts up in real time, holds at 1 for GlowHold seconds, then falls
        /// over 1.4 s through smoothstep p²(3−2p); 0.7 s into the fall p is 0.5 and so is the glow.
        /// </summary>
        private void HouseStep(float dt)
        {
            houseGlow = 0f;
            if (glowAfter >= 0f)
            {
                glowAfter += Time.unscaledDeltaTime;
                float p = glowAfter < GlowHold ? 1f : 1f - (glowAfter - GlowHold) / 1.4f;
                // At the end of the fall glowAfter goes back to -1, the idle mark checked above.
                if (p <= 0f) glowAfter = -1f;
                else houseGlow = p * p * (3f - 2f * p);
            }

            // A glide is a timed leg turn from FitLeg with seconds > 0, not the open-ended ease.
            bool glide = easing && turnFor > 0f;
            // houseClock below zero means no housing turn is pending.
            if (houseClock < 0f) { houseAfterGlide = false; LegTurning = glide; return; }

            // While the course glides, the housing is held at its full offset with its clock at
            // zero and any glow cut off.
            if (glide)
            {
                glowAfter = -1f;
                houseAfterGlide = true;
                houseClock = 0f; houseOff = houseFrom;
                LegTurning = true; // the course goes first; the housing turns back once it has stood still
                return;
            }

            // After a glide the wait uses GlideHouseWait and a fixed 1.4 s turn on unscaled time;
            // otherwise HouseWait and HouseTurn on dt.
            float wait = houseAfterGlide ? GlideHouseWait : HouseWait;
            float time = houseAfterGlide ? 1.4f : HouseTurn;
            houseClock += houseAfterGlide ? Time.unscaledDeltaTime : dt;
            // Smoothstep of the clamped progress: at f = 0.25 pace is 0.156, at 0.5 it is 0.5.
            float f = Mathf.Clamp01((houseClock - wait) / time), pace = f * f * (3f - 2f * f);
            houseOff = houseFrom * (1f - pace);
            // After a glide the glow follows the turn's progress once the wait has passed.
            if (houseAfterGlide && houseClock > wait) houseGlow = Mathf.Max(houseGlow, pace);
            LegTurning = houseAfterGlide;
            // Done: the housing sits on the bearing, houseClock -1 parks the turn, and a turn that
            // followed a glide starts the glow fade.
            if (pace >= 1f) { if (houseAfterGlide) glowAfter = 0f; houseOff = 0f; houseClock = -1f; houseAfterGlide = false; LegTurning = false; }
        }

        /// <summary>
        /// What the note says while a fresh leg's compass is open.
        /// </summary>
        private string CourseNoteText => race.Next < c.Controls.Count
            ? Lang.T("Ny kompasskurs\nKompasshuset er automatisk dreiet i retning nordmeridianen.\nBruk sidepilene for å dreie retningen slik at den røde nålen går parallelt med pilen.\nDu vil da se i retning posten.",
                     "New compass bearing\nThe compass housing has been turned to the north lines automatically.\nUse the side arrows to turn until the red needle runs parallel with the arrow.\nYou will then be looking towards the control.",
                     "Ny kompasskurs\nKompasshuset har automatiskt vridits efter nordlinjerna.\nAnvänd sidopilarna för att vrida dig tills den röda nålen går parallellt med pilen.\nDå ser du i riktning mot kontrollen.")
            : Lang.T("Ny kompasskurs\nKompasshuset er automatisk dreiet i retning nordmeridianen.\nBruk sidepilene for å dreie retningen slik at den røde nålen går parallelt med pilen.\nDu vil da se i retning mål.",
                     "New compass bearing\nThe compass housing has been turned to the north lines automatically.\nUse the side arrows to turn until the red needle runs parallel with the arrow.\nYou will then be looking towards the finish.",
                     "Ny kompasskurs\nKompasshuset har automatiskt vridits efter nordlinjerna.\nAnvänd sidopilarna för att vrida dig tills den röda nålen går parallellt med pilen.\nDå ser du i riktning mot mål.");

        /// <summary>
        /// How much of the top of the map the note of a new compass bearing covers, 0 when it is not up:
        /// its first line, the rest of it unless the guidance is hidden, and the link that shows or hides that.
        /// </summary>
        private float NoteCover
        {
            get
            {
                // Zero unless the note is up, the thumb compass open, the run going, and the
                // layout in the column with the map open.
                if (!courseNote || !ThumbCompass || !Running || !InColumn || !Open) return 0f;
                // Split into at most two parts at the first newline: the heading, and the body
                // with its own line breaks kept.
                string[] text = CourseNoteText.Split(new[] { '\n' }, 2);
                // Text width inside 12 px padding on each side.
                float inner = Frame().width - 2 * 12f;
                // Padding top and bottom, the bold 16 px heading, and 21 px for the show/hide
                // link.
                float h = 2 * 12f + Gfx.Tall(text[0], 16f, inner, true) + 21f;
                // With guidance hidden only the heading block counts; otherwise the 14 px body and
                // 6 px more are added.
                return Menus.GuideHidden ? h : h + Gfx.Tall(text[1], 14f, inner) + 6f;
            }
        }

        private bool HandCompass => Running && Realistic && handCompassOn;

        /// <summary>
        /// True at a control awaiting go or held, or while a new bearing's note is up.
        /// </summary>
        private bool TakingBearing => race.AwaitGo || race.Held || courseNote;

        /// <summary>
        /// The notice is timed from unscaled time, so it keeps counting while game time is paused.
        /// </summary>
        public void Notice(string text, float seconds = 3f) { notice = text; noticeAt = Time.unscaledTime; noticeFor = seconds; }

        /// <summary>
        /// Zoom that shows the map at its printed scale on a screen of the given height: 1:10000 on
        /// a 30 cm screen gives 108000 / 300000 = 0.36; a height under 1 counts as 1.
        /// </summary>
        private float ScaleZoom => 108000f / ((float)settings.MapScale * Math.Max(1, settings.ScreenHeightCm));

        private float ZoomAt(float scale) => 108000f / (scale * Math.Max(1, settings.ScreenHeightCm));

        /// <summary>
        /// While running and while reviewing, "to scale" fits the leg; only otherwise is the
        /// printed-scale zoom used directly.
        /// </summary>
        public void ToScale()
        {
            if (Running) FitLeg();
            else if (Reviewing) FitLastLeg();
            else zoom = ScaleZoom;
        }

        public float Factor
        {
            get
            {
                if (!Running) return 1f;
                // A compass counts only once the run has left the control; while awaiting go it
                // does not change the factor.
                return FactorWith(CompassShown && !race.AwaitGo);
            }
        }

        /// <summary>
        /// Reads as HandCompass || (Open &amp;&amp; ThumbCompass) || (BarShows &amp;&amp;
        /// CompassBarOn).
        /// </summary>
        private bool CompassShown =>
            HandCompass || Open && ThumbCompass || BarShows && CompassBarOn;

        /// <summary>
        /// Four cases: compass with map open, compass alone, map alone, or neither (1).
        /// </summary>
        private float FactorWith(bool compass) => compass
            ? (Open ? World.MapCompassFactor : World.CompassFactor)
            : (Open ? World.MapFactor : 1f);

        private bool BarShows => Running && !HandCompass && Wide && !Realistic && !race.NoCompass && !race.Kompass;

        /// <summary>
        /// Full map takes the whole screen; Max centres a MaxShare-wide block from y 324; otherwise
        /// a strip on the right fifth, e.g. x 1536 and 370 wide when Width is 1920.
        /// </summary>
        private Rect Column =>
            FullMap ? new Rect(0, 0, Width, Height) :
            mode == Mode.Max ? new Rect(Width * (1f - MaxShare) / 2f, 324, Width * MaxShare, 742) :
            new Rect(Width * 0.8f, 14, Width * 0.2f - 14f, 1052);

        private bool Floating => !FullMap;

        /// <summary>Which corners of a box lie flush against the column's:
        /// 1 top left, 2 top right, 4 bottom right, 8 bottom left.</summary>
        private int ColumnCorners(Rect r)
        {
            // Full map has no floating column, so no corner is flush; a half-pixel slack allows
            // for rounding.
            if (!Floating) return 0;
            Rect c = Column;
            bool left = r.x <= c.x + .5f, right = r.xMax >= c.xMax - .5f;
            bool top = r.y <= c.y + .5f, bottom = r.yMax >= c.yMax - .5f;
            // A box across the column's whole top gives 1 | 2 = 3; one filling the column gives
            // 15.
            return (top && left ? 1 : 0) | (top && right ? 2 : 0) | (bottom && right ? 4 : 0) | (bottom && left ? 8 : 0);
        }

        /// <summary>
        /// Outer rectangle in the edge colour, then the fill inset by ring with its radius shrunk
        /// by ring so both curves share a centre; both get the same corner mask.
        /// </summary>
        private void ColumnBox(Rect r, Color edgeCol, Color fill, float ring = 3f)
        {
            int corners = ColumnCorners(r);
            Gfx.RoundRect(r, 10f, edgeCol, corners);
            Gfx.RoundRect(new Rect(r.x + ring, r.y + ring, r.width - 2 * ring, r.height - 2 * ring), 10f - ring, fill, corners);
        }

        private Rect Frame()
        {
            // Outside the column the frame is the screen less a 12 px margin.
            if (!InColumn) return new Rect(12f, 12f, Width - 24f, 1056f);
            Rect col = Column;
            float top = col.y + ModeBox.height;
            // Inside the column it runs from under the mode header down to the buttons.
            return new Rect(col.x, top, col.width, col.yMax - ButtonsH - top);
        }

        /// <summary>
        /// Always false, so GamingButton and RealisticButton are empty and the header uses HeadH or
        /// RealisticHeadH.
        /// </summary>
        private bool Choosing => false;

        /// <summary>
        /// Running and not yet off from the start, except when walking or in a ranked run.
        /// </summary>
        private bool BeforeSetOff => Running && !race.SetOff && !Walk && !Ranked.Now;

        private Rect ModeBox => InColumn
            ? new Rect(Column.x, Column.y, Column.width, Choosing ? 102f : Realistic || Walk ? RealisticHeadH : HeadH)
            : default;

        private Rect GamingButton => !Choosing ? default : new Rect(Column.x, Column.y + HeadH, Column.width / 2, 56);
        private Rect RealisticButton => !Choosing ? default : new Rect(Column.x + Column.width / 2, Column.y + HeadH, Column.width / 2, 56);

        /// <summary>
        /// The scale buttons show only in a gaming race with a column that is neither walking nor
        /// exploring.
        /// </summary>
        private bool ScaleChoiceShown => InColumn && Running && !Choosing && !Realistic && !Walk && !race.Explore;
        /// <summary>
        /// "# ###" puts a space before the last three digits: 15000 shows as "1:15 000".
        /// </summary>
        private string ScaleChoiceText => $"1:{settings.MapScale:# ###}";

        private float ScaleChoiceW(string s) => Gfx.Measure(s, 15, true).x + ScaleChoicePad * 2;
        private Rect ScaleFixedButton => ScaleChoiceShown ? new Rect(Column.xMax - 10f - ScaleChoiceW(ScaleChoiceText), Column.y + 9f, ScaleChoiceW(ScaleChoiceText), ScaleChoiceH) : default; // what the scale label holds: measured, not guessed
        /// <summary>
        /// Sits directly to the left of the scale button, same row and height.
        /// </summary>
        private Rect ScaleAutoButton => ScaleChoiceShown ? new Rect(ScaleFixedButton.x - ScaleChoiceW("Auto"), ScaleFixedButton.y, ScaleChoiceW("Auto"), ScaleChoiceH) : default;

        /// <summary>The buttons take the whole width while there is nothing to put between them.</summary>
        private bool OneButton => Reviewing || Walk || mode == Mode.Max || Running;

        /// <summary>
        /// Empty when one button takes the whole width; otherwise the left half of the button row.
        /// </summary>
        private Rect RemoveButton => OneButton ? default : new Rect(Column.x, Column.yMax - ButtonsH, Column.width / 2, ButtonsH);

        private bool PinShown => Running && mode == Mode.Side && !Walk && !race.Explore && !race.Kompass;
        /// <summary>
        /// A 64 px square-ish button at the right end of the button row, only in side mode during a
        /// gaming Kompass-free, non-explore run.
        /// </summary>
        private Rect PinButton => !PinShown ? default : new Rect(Column.xMax - 64, Column.yMax - ButtonsH, 64, ButtonsH);

        /// <summary>
        /// With one button it leaves room for the pin, whose width is 0 when the pin is hidden.
        /// </summary>
        private Rect SizeButton => OneButton ? new Rect(Column.x, Column.yMax - ButtonsH, Column.width - PinButton.width, ButtonsH)
                                             : new Rect(Column.x + Column.width / 2, Column.yMax - ButtonsH, Column.width / 2, ButtonsH);

        /// <summary>
        /// Reads as !InColumn || (!Open &amp;&amp; !Running): then the whole width is free;
        /// otherwise the room ends at the column.
        /// </summary>
        private float Room => !InColumn || !Open && !Running ? Width : Column.x;

        /// Middle of the room left beside the column.
        private float ViewMid => Room >= Width / 2f + 240 ? Width / 2f : Room / 2f;

        /// <summary>
        /// Off only sets mode; any other mode is remembered in shownAs, drops legMax and refits to
        /// the last leg when reviewing or the current leg otherwise.
        /// </summary>
        private void SetMode(Mode m) { mode = m; if (m != Mode.Off) { shownAs = m; legMax = false; if (Reviewing) FitLastLeg(); else FitLeg(); } }

        /// <summary>Fits the view to the current leg, either at once or easing there; with
        /// <paramref name="viaLastLeg"/> it first goes back by the previous leg when that is far enough away.</summary>
        private void FitLeg(bool ease = false, float seconds = 0f, bool viaLastLeg = false)
        {
            // FitLegNow writes the target straight into legAngle, zoom and center, so the current
            // view is saved first to ease from.
            float wasAngle = legAngle, wasZoom = zoom;
            Vector2 wasCenter = center;
            thenFor = 0f;
            // The detour by the previous leg needs a timed glide and a leg behind the current one.
            if (viaLastLeg && seconds > 0f && race.Next >= 1)
            {
                FitLegNow(race.Next - 1, false);
                thenAngle = legAngle; thenZoom = zoom; thenCenter = center;
                // Distance score: 20° of turn, a zoom factor of e^0.3 (about 1.35), or 150 px of
                // movement each count 1; a 10° turn plus 75 px gives 1, which is the full
                // BackSeconds.
                float away = Mathf.Abs(Mathf.DeltaAngle(wasAngle * Mathf.Rad2Deg, thenAngle * Mathf.Rad2Deg)) / 20f
                           + Mathf.Abs(Mathf.Log(wasZoom / thenZoom)) / 0.3f
                           + (wasCenter - thenCenter).magnitude * thenZoom / 150f;
                thenFor = BackSeconds * Mathf.Clamp01(away);
            }
            // The current leg's fit overwrites the previous leg's, so the final goal is always the
            // current leg.
            FitLegNow();
            turnTime = turnFor = 0f;
            // Neither ease nor seconds: the new view stays as fitted and any running glide stops.
            if (!ease && seconds <= 0f) { easing = false; return; }

            // The fitted view becomes the goal and the saved view is put back, so the glide starts
            // from where the runner was.
            goalAngle = legAngle; goalZoom = zoom; goalCenter = center;
            legAngle = wasAngle; zoom = wasZoom; center = wasCenter;
            // Ease compares the view against these eased copies each frame to detect other
            // changes.
            easedAngle = legAngle; easedZoom = zoom; easedCenter = center;
            fromAngle = legAngle; fromZoom = zoom; fromCenter = center;
            turnFor = seconds;
            // Only a back stage longer than 0.3 s is used: the glide goes first to the previous
            // leg for thenFor, then on to the current leg for seconds.
            if (thenFor > 0.3f)
            {
                nextAngle = goalAngle; nextZoom = goalZoom; nextCenter = goalCenter; nextFor = seconds;
                goalAngle = thenAngle; goalZoom = thenZoom; goalCenter = thenCenter;
                turnFor = thenFor;
            }
            else thenFor = 0f;
            easing = true;
        }

        public static bool LegTurning { get; private set; }

        /// <summary>
        /// Two motions: a timed glide when turnFor &gt; 0, otherwise an open-ended exponential ease
        /// towards the goal.
        /// </summary>
        private void Ease(float dt)
        {
            LegTurning = easing && turnFor > 0f;
            if (!easing) return;
            // Stopping the run, or anything else moving the view, ends the glide where it stands.
            if (!Running || legAngle != easedAngle || zoom != easedZoom || center != easedCenter)
            {
                // something else moved the view: the glide gives way
                easing = false;
                LegTurning = false;
                return;
            }

            if (turnFor > 0f)
            {
                turnTime += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(turnTime / turnFor);
                // Smootherstep 6p⁵ − 15p⁴ + 10p³: p 0.25 becomes about 0.10, 0.5 stays 0.5.
                p = p * p * p * (p * (6f * p - 15f) + 10f);
                // Shortest signed turn, so 350° to 10° turns 20° and not 340°.
                float turn = Mathf.DeltaAngle(fromAngle * Mathf.Rad2Deg, goalAngle * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                legAngle = fromAngle + turn * p;
                // Zoom moves in log space: from 1 to 4, halfway is 2, so each step looks like the
                // same scale change.
                zoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(fromZoom), Mathf.Log(goalZoom), p));
                center = Vector2.Lerp(fromCenter, goalCenter, p);
                // End of the back stage: the previous leg becomes the start and the current leg
                // the goal of a second stage.
                if (turnTime >= turnFor && thenFor > 0f)
                {
                    legAngle = goalAngle; zoom = goalZoom; center = goalCenter;
                    fromAngle = goalAngle; fromZoom = goalZoom; fromCenter = goalCenter;
                    goalAngle = nextAngle; goalZoom = nextZoom; goalCenter = nextCenter;
                    turnFor = nextFor;
                    turnTime = 0f;
                    thenFor = 0f;
                }
                else if (turnTime >= turnFor)
                {
                    legAngle = goalAngle; zoom = goalZoom; center = goalCenter;
                    easing = false;
                    turnFor = 0f;
                    LegTurning = false;
                }
                easedAngle = legAngle; easedZoom = zoom; easedCenter = center;
                return;
            }

            // Frame-rate independent approach: k = 1 − e^(−2·dt), about 0.033 at 60 fps.
            float k = 1f - Mathf.Exp(-dt * 2f);
            float d = Mathf.DeltaAngle(legAngle * Mathf.Rad2Deg, goalAngle * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            legAngle += d * k;
            zoom = Mathf.Lerp(zoom, goalZoom, k);
            center = Vector2.Lerp(center, goalCenter, k);
            // Snaps once within about 0.002 rad, 0.2 % of zoom and half a unit of center.
            if (Mathf.Abs(d) < 0.002f && Mathf.Abs(zoom - goalZoom) < goalZoom * 0.002f && (center - goalCenter).sqrMagnitude < 0.25f)
            {
                legAngle = goalAngle; zoom = goalZoom; center = goalCenter;
                easing = false;
            }
            easedAngle = legAngle; easedZoom = zoom; easedCenter = center;
        }

        /// <summary>
        /// Developer jump: alt+drag on the map asks for a new position, and a direction when the
        /// drag was long enough to have one.
        /// </summary>
        private bool JumpInput(Mouse mouse, Rect r, Vector2? m)
        {
            Keyboard kb = Keyboard.current;
            bool alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            // Outside developer mode, or with no pointer position, any drag in progress is
            // dropped.
            if (!Dev.On || !m.HasValue) { jumpFrom = jumpTo = null; return false; }

            Vector2 at = m.Value;
            if (!jumpFrom.HasValue)
            {
                // A drag starts only with alt held, on a fresh left press inside the map and not
                // over the results.
                if (!alt || !mouse.leftButton.wasPressedThisFrame || !r.Contains(at) || OverResults(at)) return false;
                jumpFrom = jumpTo = at;
                return true;
            }

            jumpTo = at;
            // Still held: keep following the pointer until the button is released.
            if (mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame) return true;

            Vector2 from = jumpFrom.Value;
            Vector2 pos = Dry(ToMap(r, from));
            Vector2 aim = ToMap(r, at);
            // A drag under 6 px sets no direction; otherwise the angle is 0° when aim lies at
            // lower y than pos and 90° towards +x.
            float? angle = (at - from).magnitude > 6f ? Mathf.Atan2(aim.x - pos.x, -(aim.y - pos.y)) * Mathf.Rad2Deg : (float?)null;
            JumpWanted = (pos, angle);
            jumpFrom = jumpTo = null;
            return true;
        }

        public void StopPlayback()
        {
            playT = null;
            playing = sliding = false;
        }

        /// <summary>
        /// Null whenever there is no list or PlayShown falls outside it.
        /// </summary>
        private RunResult ShownRun => PlayRuns == null || PlayShown < 0 || PlayShown >= PlayRuns.Count ? null : PlayRuns[PlayShown];

        /// <summary>The runs being played: the one shown and those picked in the runner list.</summary>
        private List<RunResult> Played()
        {
            var played = new List<RunResult>();
            if (PlayRuns == null) return played;
            // Compares references: a new list of runs empties the track cache.
            if (PlayRuns != playRunsWas)
            {
                playRunsWas = PlayRuns;
                playTracks.Clear();
            }
            foreach (RunResult run in PlayRuns)
                if (run == ShownRun || PlayChosen.Contains(run.When)) played.Add(run);
            return played;
        }

        private List<(double, Vector2)> Track(RunResult run)
        {
            if (playTracks.TryGetValue(run, out var known)) return known;
            // Without a track source, or when it returns null, the run is a single point at the
            // course start.
            var pts = PlayTrackOf?.Invoke(run) ?? new List<(double, Vector2)> { (0d, V(c.Start)) };
            // Only tracks with more than one point are cached, so a single-point result is asked
            // for again next time.
            if (pts.Count > 1) playTracks[run] = pts;
            return pts;
        }

        private double PlayEnd
        {
            get
            {
                // Latest final time over all played tracks; 0 when none are played, which
                // TogglePlay treats as nothing to play.
                double end = 0d;
                foreach (RunResult run in Played())
                {
                    var pts = Track(run);
                    end = Math.Max(end, pts[pts.Count - 1].Item1);
                }
                return end;
            }
        }

        /// <summary>Position on a timed track at <paramref name="t"/>; <paramref name="idx"/> is the last point at or before it.</summary>
        private static Vector2 PlayAt(List<(double, Vector2)> pts, double t, out int idx)
        {
            int lo = 0, hi = pts.Count - 1;
            // Times outside the track clamp to its first or last point.
            if (t <= pts[0].Item1) { idx = 0; return pts[0].Item2; }
            if (t >= pts[hi].Item1) { idx = hi; return pts[hi].Item2; }
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                // Binary search keeps pts[lo].t ≤ t < pts[hi].t; for times 0, 10, 20 and t = 15 it
                // ends at lo 1, hi 2, halfway between them.
                if (pts[mid].Item1 <= t) lo = mid;
                else hi = mid;
            }
            idx = lo;
            double span = pts[hi].Item1 - pts[lo].Item1;
            // Two points with the same time give the later point.
            return Vector2.Lerp(pts[lo].Item2, pts[hi].Item2, span > 0d ? (float)((t - pts[lo].Item1) / span) : 1f);
        }

        private Rect PlayBar
        {
            get
            {
                Rect f = Frame();
                float w = Mathf.Min(820f, f.width - 40f);
                // Up to 820 px wide, centred in the frame, 16 px above its bottom.
                return new Rect(f.center.x - w / 2f, f.yMax - 64f - 16f, w, 64f);
            }
        }

        private Rect PlayButton
        {
            get
            {
                Rect bar = PlayBar;
                return new Rect(bar.x + 10f, bar.y + 10f, 44f, 44f);
            }
        }

        private Rect SpeedButton(int i)
        {
            Rect bar = PlayBar;
            // Speed buttons sit right-aligned on a 54 px pitch, the last one's left edge 60 px in
            // from the bar's right end.
            return new Rect(bar.xMax - 10f - (Speeds.Length - i) * 54f + 4f, bar.y + 14f, 50f, 36f);
        }

        private Rect PlayTrack
        {
            get
            {
                Rect bar = PlayBar;
                // Starts after the play button and 92 px more for the time label.
                float left = bar.x + 10f + 44f + 12f + 92f;
                float right = SpeedButton(0).x - 18f;
                return new Rect(left, bar.y + 26f, right - left, 12f);
            }
        }

        /// <summary>
        /// The runner list shows only with two or more runs, capped at MaxRunnerRows rows.
        /// </summary>
        private int RunnerRows => PlayRuns != null && PlayRuns.Count >= 2 ? Math.Min(PlayRuns.Count, MaxRunnerRows) : 0;

        private Rect RunnerPanel
        {
            get
            {
                Rect bar = PlayBar;
                float h = RunnerRows * RunnerRowH + 16f;
                // Right-aligned with the bar and 10 px above it.
                return new Rect(bar.xMax - RunnerW, bar.y - 10f - h, RunnerW, h);
            }
        }

        private Rect RunnerRow(int i)
        {
            Rect panel = RunnerPanel;
            return new Rect(panel.x, panel.y + 8f + i * RunnerRowH, panel.width, RunnerRowH);
        }

        private void PlaybackStep(float dt)
        {
            if (!PlaybackOn)
            {
                // Turning playback off also clears the playhead.
                if (playT.HasValue) StopPlayback();
                return;
            }
            if (!playing || !playT.HasValue) return;

            double t = playT.Value;
            t += dt * Speeds[speedIdx];
            double end = PlayEnd;
            // Stops at the end of the longest track and stays there.
            if (t >= end)
            {
                t = end;
                playing = false;
            }
            playT = t;
        }

        private void TogglePlay()
        {
            double end = PlayEnd;
            if (end <= 0d) return;
            if (playing) { playing = false; return; }
            // Pressing play at the end starts again from 0.
            if (!playT.HasValue || playT.Value >= end) playT = 0d; // from the start once played to the end
            playing = true;
        }

        private void SlideTo(float x)
        {
            Rect track = PlayTrack;
            // The pointer's place along the track maps to a time from 0 to PlayEnd, clamped at
            // both ends.
            playT = Mathf.Clamp01((x - track.x) / track.width) * PlayEnd;
        }

        private bool PlaybackInput(Mouse mouse, Vector2? m)
        {
            if (!PlaybackOn) return false;
            Keyboard kb = Keyboard.current;
            // Space toggles play wherever the pointer is.
            if (kb != null && kb.spaceKey.wasPressedThisFrame) TogglePlay();

            // Once a slide has started it keeps the input until the button is released, even off
            // the bar.
            if (sliding)
            {
                if (!mouse.leftButton.isPressed) sliding = false;
                else if (m.HasValue) SlideTo(m.Value.x);
                return true;
            }

            if (!m.HasValue) return false;
            Vector2 at = m.Value;
            bool overRunners = RunnerRows > 0 && RunnerPanel.Contains(at);
            // Clicks outside the bar and the runner panel go on to other input.
            if (!PlayBar.Contains(at) && !overRunners) return false;

            if (mouse.leftButton.wasPressedThisFrame)
            {
                if (PlayButton.Contains(at)) TogglePlay();
                for (int i = 0; i < Speeds.Length; i++)
                    if (SpeedButton(i).Contains(at)) speedIdx = i;

                Rect grip = PlayTrack;
                grip.yMin -= 12f;
                // The 12 px track gets a 36 px tall grip so it is easy to hit.
                grip.yMax += 12f;
                if (grip.Contains(at) && PlayEnd > 0d)
                {
                    sliding = true;
                    SlideTo(at.x);
                }

                for (int j = 0; j < RunnerRows; j++)
                {
                    // The shown run is always played, so its row does not toggle.
                    if (RunnerRow(j).Contains(at) && j != PlayShown)
                    {
                        // Called for its cache reset when PlayRuns has been replaced.
                        Played();
                        RunResult run = PlayRuns[j];
                        // Remove returns false when the run was not picked, and then it is added.
                        if (!PlayChosen.Remove(run.When)) PlayChosen.Add(run.When);
                    }
                }
            }
            return true;
        }

        private string RunnerName(int i) =>
            PlayRuns[i].Runner ?? Lang.T($"Løper {i + 1}", $"Runner {i + 1}", $"Löpare {i + 1}");

        private Color RunnerCol(int i) => RunnerCols[i % RunnerCols.Length];

        private void DrawPlayback(Rect r)
        {
            // With no playhead the runners are drawn at time 0.
            double t = playT.GetValueOrDefault();
            playLabels.Clear();
            foreach (RunResult run in Played())
            {
                // Colour comes from the run's place in PlayRuns, so it stays the same whichever
                // runs are played.
                int i = PlayRuns.IndexOf(run);
                Color col = RunnerCol(i);
                var pts = Track(run);
                Vector2 at = PlayAt(pts, t, out int idx);

                // the last TailSeconds of the route, up to where the runner is now
                var tail = new List<PointF>();
                int from = idx;
                while (from > 0 && pts[from].Item1 > t - TailSeconds) from--;
                for (int n = from; n <= idx; n++) tail.Add(new PointF(pts[n].Item2.x, pts[n].Item2.y));
                // Ends at the interpolated position, not at the last recorded point.
                tail.Add(new PointF(at.x, at.y));
                if (tail.Count > 1)
                {
                    RouteLine(r, tail, 0, col);
                    RouteLine(r, tail, 1, col);
                }

                Vector2 p = ToScreen(r, at);
                // A 10 px white disc under an 8 px coloured one leaves a 2 px white ring.
                Gfx.Disc(p, 10f, Color.white);
                Gfx.Disc(p, 8f, col);
                // Labels only when there is more than one run to tell apart.
                if (PlayRuns.Count > 1) playLabels.Add((p, RunnerName(i), col));
            }
        }
    }
}

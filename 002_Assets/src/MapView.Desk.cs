/*
 * Draws the compass lesson and keeps the map view's framing and state. DrawDesk paints the map at
 * the desk's own centre and zoom and puts the compass on it, with glows, pulses, hint bubbles and
 * a side panel whose text comes from DeskWords and whose steps bar comes from StepIndex.
 * DrawFieldCompass and DrawFieldPanel show the set bearing once the player is out in the terrain.
 * The rest holds shared fields, the constructor that builds the materials, the review underlay
 * kept in mapMat, the framing of the finish room (ShowLeg through CentreIn), and the
 * realistic-mode switch stored in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using Color = UnityEngine.Color;

namespace GameOrient
{
  sealed partial class MapView
  {
    void DrawDesk()
    {
      // A dark, partly see-through fill over the whole screen sets the desk apart from whatever
      // lies behind it.
      Gfx.Begin(shapeMat);
      Gfx.Fill(new Rect(0, 0, Width, Height), new Color32(28, 34, 28, 235));
      Gfx.End();
      Rect r0 = DeskMapRect;
      // The live center and zoom are saved and put back after DrawMap, so the desk can show its
      // own view without moving the normal map. deskDrawing makes Angle return 0, so the desk map
      // is drawn north-up.
      Vector2 ce = center; float ze = zoom;
      center = deskCenter; zoom = deskZoom;
      deskDrawing = true;
      DrawMap(r0, false);
      center = ce; zoom = ze;
      deskDrawing = false;
      Gfx.Begin(shapeMat);
      if (lessonStep == LessonStep.Parts && partHover >= 0)
        PartGlow(partHover, new Color32(255, 150, 20, 150));
      // While partFlash runs, the part before the one now asked for (partNow - 1) glows green, the
      // same part that DeskWords describes.
      if (partFlash > 0 && partNow > 0)
        PartGlow(partNow - 1, new Color32(40, 190, 70, 170));
      // When Off puts the housing within 5 of zero, the colour passed to CompassShape turns green;
      // otherwise it is blue.
      bool onNorth = Mathf.Abs(Off(dHouse, 0)) < 5f;
      CompassShape(dc0, Dir(dPlate), DeskK, dHouse, 200, needle, (Color)(onNorth ? new Color32(55, 215, 85, 255) : new Color32(40, 90, 200, 210)));
      if (lessonStep == LessonStep.Plate)
      {
        Vector2 o = HandlePoint;
        // A line joins the plate's leading edge, 202.8 out along Dir(dPlate), to the purple turn
        // handle.
        Gfx.Line(null, dc0 + Dir(dPlate) * 202.8f, o, 2, WithAlpha(Gfx.Purple, 160));
        Gfx.Disc(o, 20, Gfx.Purple);
        Gfx.Ring(o, 12, 2.5f, Color.white);
        Vector2 t = o + new Vector2(12, 0);
        Gfx.Tri(t + new Vector2(-5, -2), t + new Vector2(5, -2), t + new Vector2(0, 6), Color.white);
        // ph runs from 0 to 1 and wraps 1.2 times for each unit of deskClock, so the ring grows
        // from radius 20 to 46 and fades from alpha 220 to 0. At ph = 0.5 it has radius 33 and
        // alpha 110. It stops once the plate has been turned.
        if (!plateTurned) { float ph = (deskClock * 1.2f) % 1f; Gfx.Ring(o, 20 + 26 * ph, 3, WithAlpha(Gfx.Purple, (byte)(220 * (1 - ph)))); }
      }
      if (lessonStep == LessonStep.House && !houseTurned)
      { float ph = (deskClock * 1.2f) % 1f; Gfx.Ring(dc0, 108 + 22 * ph, 3, WithAlpha(Gfx.Purple, (byte)(220 * (1 - ph)))); }
      Gfx.End();
      // Bubbles are drawn after Gfx.End, since Bubble opens its own shape batch and then draws a
      // label.
      if (lessonStep == LessonStep.Plate && !plateTurned) Bubble(HandlePoint, Lang.T("Dra her for å dreie kompasset", "Drag here to turn the compass", "Dra här för att vrida kompassen"));
      // This bubble sits 104 out from the centre, square to the plate direction, on the side of
      // the housing.
      if (lessonStep == LessonStep.House && !houseTurned) Bubble(dc0 + Dir(dPlate + Mathf.PI / 2) * 104f, Lang.T("Ta tak i huset og drei det", "Take hold of the housing and turn it", "Ta tag i huset och vrid det"));
      if (lessonStep == LessonStep.Parts && partHover >= 0)
      {
        // If MousePoint gives null, the tooltip falls back to the compass centre. The box sits 18
        // right of and 14 below that point.
        Vector2 m = MousePoint() ?? dc0;
        string word = PartName(partHover);
        Vector2 tw = Gfx.Measure(word, 16f);
        Rect box = new Rect(m.x + 18, m.y + 14, tw.x + 20, tw.y + 10);
        Gfx.Begin(shapeMat); Gfx.RoundRect(box, 6, new Color32(40, 40, 35, 230)); Gfx.End();
        Gfx.Label(box, word, 16f, Color.white);
      }
      DrawDeskPanel();
    }
    /// <summary>
    /// Puts the box to the right of at when it fits inside DeskMapRect, and to the left otherwise.
    /// For example, with a text width of 200, at.x = 900 and desk.xMax = 1100, 900+34+200+24 = 1158
    /// does not fit, so box.x = 642 and the tip is at x 878. The box is then clamped to 4 inside
    /// the desk's top and bottom.
    /// </summary>
    void Bubble(Vector2 at, string text)
    {
      Vector2 size = Gfx.Measure(text, 16f); Rect desk = DeskMapRect;
      bool right = at.x + 34 + size.x + 24 < desk.xMax;
      Rect box = new Rect(right ? at.x + 34 : at.x - 34 - size.x - 24, at.y - size.y / 2 - 8, size.x + 24, size.y + 16);
      box.y = Mathf.Clamp(box.y, desk.y + 4, desk.yMax - box.height - 4);
      // ty is the x of the tail's base, 1 inside the box edge. tcy keeps the 16-wide base at least
      // 10 from the box corners, while the tip stays at at.y.
      Vector2 tip = new Vector2(right ? box.x - 12 : box.xMax + 12, at.y); float ty = right ? box.x + 1 : box.xMax - 1, tcy = Mathf.Clamp(at.y, box.y + 10, box.yMax - 10);
      Gfx.Begin(shapeMat);
      Gfx.RoundRect(box, 8, new Color32(40, 40, 35, 235)); Gfx.Tri(tip, new Vector2(ty, tcy - 8), new Vector2(ty, tcy + 8), new Color32(40, 40, 35, 235));
      Gfx.End();
      Gfx.Label(box, text, 16f, Color.white);
    }
    void PartGlow(int i, Color col) { // the thing the text is about, drawn in the colour as well as named, since the player is asked to point
      Vector2 u = Dir(dPlate), side = new Vector2(-u.y, u.x);
      switch (i)
      {
        // Each case draws one part in desk coordinates scaled by DeskK. A partHover or partNow
        // index above 3 falls to the needle case.
        case 0: Piece(nq(0, -42), nq(0, -78), 11.7f, 14.3f, col); break;
        case 1: Gfx.Line(null, nq(-48, -78), nq(-48, 54), 12, col); Gfx.Line(null, nq(48, -78), nq(48, 54), 12, col); break;
        case 2: Gfx.Ring(dc0, 104, 12, col); break;
        // The two housing lines at ±24 are cut to the chord of a radius-40 circle, less 2:
        // sqrt(1600 - 576) - 2 = 30. h is set here, before nr reads it through capture.
        case 3: float h = dHouse; foreach (float off in new[] { -24f, 24f }) { float hw = Mathf.Sqrt(40f * 40f - off * off) - 2; Gfx.Line(null, nr(off, -hw), nr(off, hw), 10, col); } Piece(nr(0, 28), nr(0, -31), 28.6f, 28.6f, col); break;
        // n is set here for the same reason, since ns reads it through capture.
        default: float n = needle; Piece(ns(-35), ns(35), 9, 9, col); break;
        // Points on the desk compass as CompassShape draws it: nq on the base plate, nr in the housing turned to h, ns along the needle at n.
        Vector2 nq(float x, float y) => dc0 + (side * x + u * y) * DeskK;
        Vector2 nr(float x, float y) => dc0 + new Vector2(x * Mathf.Cos(h) - y * Mathf.Sin(h), x * Mathf.Sin(h) + y * Mathf.Cos(h)) * DeskK;
        Vector2 ns(float y) => dc0 + new Vector2(-y * Mathf.Sin(n), y * Mathf.Cos(n)) * DeskK;
      }
    }
    /// <summary>
    /// Maps the lesson step onto the four bar positions. Parts shares position 0 with Plate, and
    /// Turn shares 2 with Ready. Any other step, Walk included, counts as 3, so the bar shows
    /// everything as done.
    /// </summary>
    int StepIndex => lessonStep switch
    {
      LessonStep.Parts or LessonStep.Plate => 0,
      LessonStep.House => 1,
      LessonStep.Ready or LessonStep.Turn => 2,
      _ => 3,
    };

    /// <summary>
    /// Any index other than 0 to 2 gets the walking label.
    /// </summary>
    static string StepName(int i) => i switch { 0 => Lang.T("Legg på kartet", "Lay on the map", "Lägg på kartan"), 1 => Lang.T("Drei huset", "Turn the housing", "Vrid huset"), 2 => Lang.T("Nåla i nordpilen", "Needle in the arrow", "Nålen i nordpilen"), _ => Lang.T("Gå", "Walk", "Gå") };
    // Which of the four is still ahead: read by glance across the bar, without reading a word.
    void DrawSteps(float x, float y, float w)
    {
      // Each of the four steps gets a quarter of w, and its disc is centred in that quarter, 16
      // below y.
      float sw = w / 4;
      for (int i = 0; i < 4; i++)
      {
        Vector2 c = new Vector2(x + sw * i + sw / 2, y + 16);
        bool om = i < StepIndex; // already done: a tick, the one symbol in the room that means having done something
        // In Ready, position 2 is neither done nor current, so it is drawn grey with its number
        // until the player leaves the desk.
        bool now = i == StepIndex && !(lessonStep == LessonStep.Ready && i == 2);
        Gfx.Begin(shapeMat);
        // The connector runs from 18 past the previous disc's centre to 18 short of this one, just
        // clear of the radius-15 discs.
        if (i > 0) Gfx.Line(null, new Vector2(c.x - sw + 18, c.y), new Vector2(c.x - 18, c.y), 2, new Color32(150, 140, 120, 160));
        Gfx.Disc(c, 15, om ? new Color32(30, 150, 60, 255) : now ? (Color32)Gfx.Purple : new Color32(200, 195, 180, 255));
        if (om) { Gfx.Line(null, c + new Vector2(-6, 0), c + new Vector2(-1, 5), 3, Color.white); Gfx.Line(null, c + new Vector2(-1, 5), c + new Vector2(7, -5), 3, Color.white); }
        Gfx.End();
        // A done step shows the tick instead of its number.
        if (!om) Gfx.Label(new Rect(c.x - 15, c.y - 15, 30, 30), $"{i + 1}", 16f, Color.white);
        Gfx.Label(new Rect(c.x - sw / 2, c.y + 18, sw, 22), StepName(i), 13.3f, now ? Gfx.Purple : Gfx.Hint, now, TextAnchor.UpperCenter);
      }
    }
    /// <summary>
    /// After the first leg, the title names the control just found. It then names the next control
    /// while race.Next is still below the control count, and the finish once every control is
    /// behind.
    /// </summary>
    string LessonTitle => lessonLeg == 0
      ? Lang.T("Lær å bruke kompass", "Learn to use the compass", "Lär dig använda kompassen")
      : race.Next < c.Controls.Count
        ? Lang.T($"Post {lessonLeg} funnet! Nå til post {lessonLeg + 1}", $"Control {lessonLeg} found! Now to control {lessonLeg + 1}", $"Kontroll {lessonLeg} hittad! Nu till kontroll {lessonLeg + 1}")
        : Lang.T($"Post {lessonLeg} funnet! Nå til mål", $"Control {lessonLeg} found! Now to the finish", $"Kontroll {lessonLeg} hittad! Nu till mål");
    string ToWhere => race.Next < c.Controls.Count ? Lang.T("posten", "the control", "kontrollen") : Lang.T("mål", "the finish", "mål");
    /// <summary>
    /// Before any control is reached (race.Next is 0), the leg starts at the start.
    /// </summary>
    string FromWhere => race.Next == 0 ? Lang.T("start", "the start", "start") : Lang.T("posten du står på", "the control you stand at", "kontrollen du står vid");
    (string, string) DeskWords => lessonStep switch
    {
      LessonStep.Parts => (Lang.T($"Klikk på {PartName(partNow).ToLowerInvariant()}.", $"Click {PartName(partNow).ToLowerInvariant()}.", $"Klicka på {PartName(partNow).ToLowerInvariant()}."),
        Lang.T("Bli først kjent med kompasset. Hold musa over delene for å se hva de heter, og klikk på dem i den rekkefølgen teksten ber om.\n\n", "First get to know the compass. Hold the mouse over its parts to see their names, and click them in the order asked for.\n\n", "Bli först bekant med kompassen. Håll musen över delarna för att se vad de heter, och klicka på dem i den ordning texten ber om.\n\n") + (partNow > 0 ? PartName(partNow - 1) + ": " + PartText(partNow - 1) : "")),
      LessonStep.Plate => (Lang.T($"Legg kompasset med kanten fra {FromWhere} til {ToWhere}.", $"Lay the compass with its edge from {FromWhere} to {ToWhere}.", $"Lägg kompassen med kanten från {FromWhere} till {ToWhere}."),
        Lang.T($"Dra i kompasset for å flytte det. Dra i den lilla rundingen foran marsjpilen for å dreie det (eller bruk musehjulet).\n\nDen ene langsiden skal gå gjennom både {FromWhere} og {ToWhere}, og marsjpilen skal peke mot {ToWhere}. Bry deg ikke om nålen ennå.",
          $"Drag the compass to move it. Drag the purple round button ahead of the direction arrow to turn it (or use the mouse wheel).\n\nOne long side is to run through both {FromWhere} and {ToWhere}, and the direction arrow is to point to {ToWhere}. Never mind the needle yet.",
          $"Dra i kompassen för att flytta den. Dra i den lila rundeln framför marschpilen för att vrida den (eller använd mushjulet).\n\nDen ena långsidan ska gå genom både {FromWhere} och {ToWhere}, och marschpilen ska peka mot {ToWhere}. Bry dig inte om nålen ännu.")),
      LessonStep.House => (Lang.T("Drei kompasshuset til N peker mot nord på kartet.", "Turn the housing until N points north on the map.", "Vrid kompasshuset tills N pekar mot norr på kartan."),
        Lang.T("Hold kompasset stille på kartet. Ta tak i kompasshuset med musa og drei det (eller bruk musehjulet).\n\nLinjene i huset skal ligge langs kartets blå nordlinjer, og pilen i huset skal peke mot nord, mot toppen av kartet. Når de ligger riktig, blir de grønne.\n\nHvor er nord? Teksten på kartet peker alltid mot nord: den står rett vei når nord er opp, også postnumrene. Står skriften på hodet, er kartet snudd.",
          "Keep the compass still on the map. Take hold of the housing with the mouse and turn it (or use the mouse wheel).\n\nThe lines in the housing are to lie along the map's blue north lines, and the arrow in the housing is to point north, to the top of the map. When they lie right, they turn green.\n\nWhere is north? The text on the map always points north: it reads the right way up when north is up, the control numbers too. If the writing is upside down, the map is turned round.",
          "Håll kompassen still på kartan. Ta tag i kompasshuset med musen och vrid det (eller använd mushjulet).\n\nLinjerna i huset ska ligga längs kartans blå nordlinjer, och pilen i huset ska peka mot norr, mot kartans överkant. När de ligger rätt blir de gröna.\n\nVar är norr? Texten på kartan pekar alltid mot norr: den står rättvänd när norr är upp, även kontrollnumren. Står skriften upp och ner är kartan vänd.")),
      _ => (Lang.T($"Kursen er satt: {Mathf.RoundToInt(((dPlate - dHouse) * Mathf.Rad2Deg % 360 + 360) % 360)}°", $"The bearing is set: {Mathf.RoundToInt(((dPlate - dHouse) * Mathf.Rad2Deg % 360 + 360) % 360)}°", $"Kursen är satt: {Mathf.RoundToInt(((dPlate - dHouse) * Mathf.Rad2Deg % 360 + 360) % 360)}°"),
        Lang.T("Nå er kursen lagret i kompasset. Du trenger ikke kartet for å holde retningen: bare kompasset.\n\nUte i terrenget holder du kompasset vannrett foran deg, med marsjpilen rett fram, og snur deg til den røde nålen ligger i huset.",
          "Now the bearing is kept in the compass. You don't need the map to hold the direction: only the compass.\n\nOut in the terrain you hold the compass level in front of you, the direction arrow straight ahead, and turn until the red needle lies in the house.",
          "Nu är kursen sparad i kompassen. Du behöver inte kartan för att hålla riktningen: bara kompassen.\n\nUte i terrängen håller du kompassen vågrätt framför dig, med marschpilen rakt fram, och vänder dig tills den röda nålen ligger i huset.")),
    };
    /// <summary>
    /// Lays the panel out top-down, with py as a running cursor. Each block moves it by the
    /// measured height of its wrapped text, so the blocks never overlap whatever the language.
    /// </summary>
    void DrawDeskPanel()
    {
      Rect b = DeskPanel;
      Gfx.Begin(shapeMat); Gfx.Panel(b, 245); Gfx.End();
      float px = b.x + 24, pw = b.width - 48, py = b.y + 18;
      Gfx.Label(new Rect(px, py, pw, 40), LessonTitle, 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft, true); py += Gfx.Tall(LessonTitle, 26.7f, pw, true) + 18;
      DrawSteps(px, py, pw); py += 74;
      var (main, help) = DeskWords;
      Gfx.Label(new Rect(px, py, pw, 200), main, 20f, Gfx.Ink, true, TextAnchor.UpperLeft, true); py += Gfx.Tall(main, 20f, pw, true) + 12;
      // Cleared each frame, so a link rect from an earlier frame does not linger while the link is
      // hidden.
      helpLink = new Rect();
      // Help text shows always at Level 0, at Level 1 only when toggled on, and at Ready for any
      // level below 2. From Level 2 up it never shows.
      if (Level == 0 || (Level == 1 && deskHelp) || (lessonStep == LessonStep.Ready && Level < 2))
      {
        Gfx.Label(new Rect(px, py, pw, 400), help, 16f, Gfx.Ink, false, TextAnchor.UpperLeft, true); py += Gfx.Tall(help, 16f, pw, false) + 12;
      }
      if (Level == 1 && lessonStep != LessonStep.Ready)
      {
        string hl = deskHelp ? Lang.T("Skjul hjelp (H)", "Hide help (H)", "Dölj hjälp (H)") : Lang.T("Vis hjelp (H)", "Show help (H)", "Visa hjälp (H)");
        helpLink = new Rect(px, py, Gfx.Measure(hl, 16f).x, 24);
        Gfx.Label(helpLink, hl, 16f, Gfx.Purple, true, TextAnchor.UpperLeft); py += 34;
      }
      if (!string.IsNullOrEmpty(deskSay))
      {
        // Height is measured 24 narrower than the panel, to match the 12 padding on each side of
        // the label below.
        float th = Gfx.Tall(deskSay, 16f, pw - 24, true);
        Rect row = new Rect(px, py, pw, th + 18);
        Gfx.Begin(shapeMat); Gfx.RoundRect(row, 8, deskSayGood ? new Color32(220, 240, 222, 255) : new Color32(250, 225, 215, 255)); Gfx.End();
        Gfx.Label(new Rect(px + 12, py + 9, pw - 24, th), deskSay, 16f, deskSayGood ? new Color32(20, 110, 40, 255) : new Color32(160, 40, 20, 255), true, TextAnchor.UpperLeft, true);
        py += th + 30;
      }
      deskButton = new Rect();
      if (lessonStep == LessonStep.Ready)
      {
        // The button is pinned 24 above the panel's bottom, not placed at py, so it stays in the
        // same spot while the text above changes.
        deskButton = new Rect(px, b.yMax - 24 - 56, pw, 56);
        Gfx.Begin(shapeMat); Gfx.RoundRect(deskButton, 7, new Color32(30, 130, 60, 255)); Gfx.End();
        Gfx.Label(deskButton, Lang.T("Ut i terrenget (Enter)", "Out into the terrain (Enter)", "Ut i terrängen (Enter)"), 20f, Color.white);
      }
    }
    void DrawFieldCompass()
    {
      Vector2 c = new Vector2(Width / 2, 938.4f);
      Gfx.Begin(shapeMat);
      // The plate always points straight up (0, -1). The housing is turned by minus the lesson
      // bearing in radians.
      CompassShape(c, new Vector2(0, -1), FieldK, -lessonBearing * Mathf.Deg2Rad, 175);
      Gfx.End();
    }
    void DrawFieldPanel()
    {
      string why, look;
      // Turn gets only the instruction line. Walking text shows below Level 2, except at Level 1
      // once the leg is underway. Otherwise no panel is drawn.
      if (lessonStep == LessonStep.Turn)
      {
        why = Lang.T("Snu deg og kompasset slik at kompassnåla ligger inne i kompasshusets nordpil.", "Turn yourself and the compass so that the needle lies inside the housing's north arrow.", "Vänd dig och kompassen så att kompassnålen ligger inne i kompasshusets nordpil.");
        look = null;
      }
      else if (Level < 2 && !(race.LegUnderway && Level == 1)) { why = Lang.T("Gå", "Walk", "Gå"); look = Lang.T($"Nå ser du mot {ToWhere}. Hold kompassnålen inne i den brede pilen hele veien.\nI spillet blir det ikke så enkelt. Da blir du dyttet ut av kurs av trær og hindringer, samt at du får tidsstraff for å ha kompasset fremme.", $"Now you face {ToWhere}. Keep the needle inside the broad arrow all the way.\nIn the game it won't be that easy. There you are pushed off course by trees and obstacles, and you get a time penalty for having the compass out.", $"Nu ser du mot {ToWhere}. Håll kompassnålen inne i den breda pilen hela vägen.\nI spelet blir det inte så enkelt. Där knuffas du ur kurs av träd och hinder, och du får tidsstraff för att ha kompassen framme."); }
      else return;
      // A 560-wide box centred on the screen, with its left edge never under 12. Its height is
      // filled in once the text is measured.
      Rect b = new Rect(Math.Max(12f, Width / 2 - 280), 52, 560, 0);
      float wh = Gfx.Tall(why, 20f, 520, true), lh = look == null ? 0 : Gfx.Tall(look, 16f, 520, false);
      // The height is 14 top padding, the title, then either 14 bottom padding or a 4 gap, the
      // body and 16. With wh = 50 and lh = 80 this gives 164.
      b.height = 14 + wh + (look == null ? 14 : 4 + lh + 16);
      Gfx.Begin(shapeMat); Gfx.Panel(b, 235); Gfx.End();
      Gfx.Label(new Rect(b.x + 20, b.y + 14, 520, wh + 4), why, 20f, Gfx.Purple, true, TextAnchor.UpperLeft, true);
      if (look != null) Gfx.Label(new Rect(b.x + 20, b.y + 18 + wh, 520, lh + 4), look, 16f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
    }
    /// <summary>
    /// Ui is screen pixels per layout unit, so Width is the screen width in those units. A screen
    /// twice the layout height gives Ui = 2.
    /// </summary>
    public static float Ui => Screen.height / Height;
    public static float Width => Screen.width / Ui;
    float ButtonsH => 64;
    public bool Open => mode != Mode.Closed;
    void CourseUpTo()
    {
      // The shader flag is set on every call, so the underlay turns off as soon as neither review
      // nor a rerun applies.
      bool on = Under != null && (Reviewing || race.Rerunning);
      mapMat.SetFloat("_UseUnder", on ? 1 : 0);
      if (!on) return;
      int legs = race.Splits.Count;
      // underFor starts at -1, so the first call always builds the texture. After that it is
      // rebuilt only when the number of splits changes.
      if (underFor != legs)
      {
        // The old texture is destroyed before it is replaced, because Unity textures are not freed
        // by garbage collection alone.
        if (underTex != null) UnityEngine.Object.Destroy(underTex);
        underTex = MapPicture.UpTo(Under, c, legs).ToTexture();
        underTex.anisoLevel = 4;
        underFor = legs;
        float s = Under.Size;
        mapMat.SetTexture("_Under", underTex);
        // The underlay's rectangle in 0..1 units of Under.Size, given as min x, min y, max x, max
        // y. For example, X = 100, W = 300 and Size 1000 give 0.1 to 0.4 across.
        mapMat.SetVector("_UnderRect", new Vector4(Under.X / s, Under.Y / s, (Under.X + Under.W) / s, (Under.Y + Under.H) / s));
      }
    }
    LessonStep lessonStep = LessonStep.Walk;
    int lessonLegsSeen = -1;
    float stepWait = -1;
    /// <summary>
    /// -1 means no part is under the mouse. DrawDesk checks for &gt;= 0.
    /// </summary>
    int partHover = -1;
    Mode mode = Mode.Side, shownAs = Mode.Side;
    float zoom = 1.2f;
    int underFor = -1;
    /// <summary>
    /// -1 means the finish view frames the whole course rather than one leg.
    /// </summary>
    public int FinishLeg { get; private set; } = -1;
    readonly float[] noteH = new float[] { 150f, 45f };
    float houseClock = -1, glowAfter = -1, noticeAt = -100, noticeFor = 3;
    public bool CompassBarOn = true;
    int speedIdx = 2;
    public HashSet<DateTime> PlayChosen = new HashSet<DateTime>();
    /// <summary>
    /// Keeps one list of timed points for each result drawn in playback.
    /// </summary>
    readonly Dictionary<RunResult, List<(double t, Vector2 pt)>> playTracks = new Dictionary<RunResult, List<(double, Vector2)>>();
    readonly List<(Vector2, string, Color)> playLabels = new List<(Vector2, string, Color)>();
    readonly System.Random shakeRandom = new System.Random();
    public MapView(Race race, Settings settings, Pixels picture, Shader shader)
    {
      this.race = race; this.settings = settings; w = race.World; c = race.Course;
      picture.Colour = false;
      map = picture.ToTexture(); map.anisoLevel = 4;
      mapMat = new Material(shader) { name = "Kart", mainTexture = map };
      var thumb = ThumbPhoto();
      // thumbMat stays null when ThumbPhoto gives no picture.
      thumbMat = thumb is null ? null : new Material(shader) { name = "Tommel", mainTexture = thumb };
      // Shapes use the plain white texture, so no picture shows under them.
      shapeMat = new Material(shader) { name = "Kartfigurer", mainTexture = Texture2D.whiteTexture };
      lastState = race.Now;
      // DroneSeen and Walk are read by the static Realistic, so each new view resets what it sees.
      DroneSeen = false;
      Walk = race.Vandring;
      Fit(race.Now == Race.State.Briefing);
    }
    bool Running => race.Now == Race.State.Running;
    bool Reviewing => race.Now == Race.State.Review;
    bool InColumn => Running || Reviewing;
    public bool Visible => race.Now == Race.State.Briefing || (race.Now == Race.State.Finished && !race.Roaming) || race.Now == Race.State.Review || (Running && Open);
    public bool Scrolling { get; private set; }
    public bool TurningMap { get; private set; }
    /// <summary>
    /// Precedence: the desk first, then explore, review, running and finished. Any other state gets
    /// 0.
    /// </summary>
    float Angle => deskDrawing ? 0 : race.Explore ? exploreAngle : race.Now == Race.State.Review ? reviewAngle : Running ? legAngle : (race.Now == Race.State.Finished ? finishAngle : 0);
    bool ShowDescriptions => !race.Explore && (InColumn ? descriptions : race.Now != Race.State.Finished);
    /// <summary>
    /// While finished, points left of FinishRoom fall on the results column, not the map.
    /// </summary>
    bool OverResults(Vector2 p) => race.Now == Race.State.Finished && p.x < FinishRoom.x;
    /// <summary>
    /// The map room starts 706 from the left and keeps a margin of 12 at the top and right.
    /// </summary>
    static Rect FinishRoom { get { float gap = 706; return new Rect(gap, 12, Width - gap - 12, 1056); } }
    void CentreIn(Rect room, Vector2 p) // the map point p, on the middle of the room, at the angle asked for
    {
      // d is the room centre's offset from the frame centre, in map units, rotated back by the
      // view angle. Subtracting it from p puts p in the room centre. At angle 0 and zoom 2, a room
      // 300 right of the frame gives center = p - (150, 0).
      Vector2 d = (room.center - Frame().center) / zoom; float a = -Angle;
      center = p - new Vector2(d.x * Mathf.Cos(a) - d.y * Mathf.Sin(a), d.x * Mathf.Sin(a) + d.y * Mathf.Cos(a));
    }
    public void ShowLeg(int leg)
    {
      var pts = new List<PointF>(c.Points());
      // Asking for the shown leg again, a negative leg, or a leg with no following point switches
      // back to the whole course.
      FinishLeg = leg == FinishLeg || leg < 0 || leg + 1 >= pts.Count ? -1 : leg;
      if (FinishLeg < 0)
      {
        finishAngle = 0;
        Rect room = FinishRoom;
        float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
        foreach (var p in pts) { x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X); y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y); }
        float margin = 52.5f;
        // The 52.5 margin also keeps the divisor above zero when all points share an x or y. The
        // zoom is held between 0.02 and the largest allowed scale.
        zoom = Mathf.Clamp(Math.Min((room.width - 80) / (x1 - x0 + margin), (room.height - 80) / (y1 - y0 + margin)), 0.02f, ZoomAt(LargestScale));
        CentreIn(room, new Vector2((x0 + x1) / 2, (y0 + y1) / 2));
      }
      else
      {
        PointF a = pts[FinishLeg], b = pts[FinishLeg + 1];
        // The view turns by -π/2 minus the leg's direction, so every leg ends up at the same
        // heading on screen.
        finishAngle = -Mathf.PI / 2 - Mathf.Atan2(b.Y - a.Y, b.X - a.X);
        Rect room = FinishRoom;
        // Math.Max(1f, …) avoids dividing by zero when both ends of the leg lie on the same point.
        zoom = Mathf.Min(room.height * MaxHeight / Math.Max(1f, World.Dist(a, b)), ZoomAt(LargestScale));
        CentreIn(room, new Vector2((a.X + b.X) / 2, (a.Y + b.Y) / 2));
      }
    }
    float Scale => zoom;
    bool Locked => Realistic && InColumn;
    /// <summary>
    /// Realistic mode applies only when it was chosen and no drone view, walk or ranked run is
    /// active. The setter stores only the choice.
    /// </summary>
    public static bool Realistic { get => !DroneSeen && !Walk && !Ranked.Now && RealisticChosen; set => RealisticChosen = value; }
    /// <summary>
    /// The choice is kept as 0 or 1 under one PlayerPrefs key, and it is saved straight away.
    /// </summary>
    public static bool RealisticChosen { get => UnityEngine.PlayerPrefs.GetInt("GameOrient.Realistisk", 0) != 0; set { UnityEngine.PlayerPrefs.SetInt("GameOrient.Realistisk", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); } }
  }
}

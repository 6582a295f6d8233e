using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
  /// <summary>
  /// Flight over the course. A camera flies from post to post, slows down near each
  /// one, turns towards the course a little ahead, and keeps above the terrain around it.
  /// </summary>
  sealed class CourseFlight
  {
    /// <summary>
    /// The camera keeps this height above the averaged ground around it, not just above the point
    /// below it, so single bumps do not jerk it up and down.
    /// </summary>
    const float Height = 200f;                  // over the terrain the camera is flying over
    const float Pitch = 30f;                    // looking down at the course
    const float Speed = 90f;                    // flight speed
    const float Look = 150f;                   // how far ahead the camera looks
    const float RingR = 25f;                    // the control's circle, as on the course view
    const float StartSide = 50f;

    readonly List<Vector2> pts = new List<Vector2>();
    /// <summary>
    /// at[0] is 0 and at[i] is the distance along the course to pts[i], so at[i] is also where post
    /// i sits when seeking.
    /// </summary>
    float[] at;                                 // length of the course up to each point
    System.Func<float, float, float> ground;    // terrain height anywhere on the course

    float along, hold, heading;                 // position along the course; timing; the smoothed bearing
    float camX, camY, camZ;                     // the camera
    bool placed, paused;
    public bool Active { get; private set; }

    // === flight ==============================================================

    public void TakeOff(Course course, System.Func<float, float, float> groundAt)
    {
      pts.Clear();
      foreach (System.Drawing.PointF p in course.Points()) pts.Add(new Vector2(p.X, p.Y));
      at = new float[pts.Count];
      for (int i = 1; i < pts.Count; i++)
        at[i] = at[i - 1] + Vector2.Distance(pts[i - 1], pts[i]);
      ground = groundAt;
      along = 0f;
      // The countdown runs only while not paused; after it, the camera starts moving.
      hold = 1.5f;                              // let them see the start first
      // placed must be false before Move(0) so that the heading and the height snap into place
      // instead of easing in from the last flight.
      placed = paused = false;
      Active = true;
      Quality.Flying(true);
      Move(0f);
    }

    // Ends the flight.
    public void Stop()
    {
      if (!Active) return;
      Active = false;
      Quality.Flying(false);
    }

    float Total { get { return at[at.Length - 1]; } }

    // Which leg we are on: the last point we have passed.
    int LegAt(float d)
    {
      // The result stays between 0 and at.Length - 2, so at[i + 1] and pts[i + 1] always exist for
      // the caller.
      int i = 0;
      while (i + 2 < at.Length && d >= at[i + 1]) i++;
      return i;
    }

    Vector2 PointAt(float d)
    {
      d = Mathf.Clamp(d, 0f, Total);
      int i = LegAt(d);
      float span = at[i + 1] - at[i];
      // Two posts on the same spot: return the post rather than divide by zero.
      if (span < 0.001f) return pts[i];
      return Vector2.Lerp(pts[i], pts[i + 1], (d - at[i]) / span);
    }

    // Terrain height where the camera is, averaged with eight points in a ring around it.
    float GroundBelow(float x, float y)
    {
      float here = ground(x, y), around = 0f;
      const int N = 8;
      for (int i = 0; i < N; i++)
      {
        float a = i * Mathf.PI * 2f / N;
        around += ground(x + 40f * Mathf.Cos(a), y + 40f * Mathf.Sin(a));
      }
      // Nine samples weigh the same, so the ring of eight counts for 8/9 of the result.
      return (here + around) / (N + 1);
    }

    // === keys ================================================================

    public void Keys(UnityEngine.InputSystem.Keyboard k, float dt)
    {
      if (k.escapeKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame ||
          k.numpadEnterKey.wasPressedThisFrame || k.fKey.wasPressedThisFrame)
      {
        Stop();
        return;
      }
      if (k.spaceKey.wasPressedThisFrame) paused = !paused;

      // back and forth over the course
      if (Arrows.RightNow(k))
      {
        // Jumps to the next post and stops at the finish.
        along = at[Mathf.Min(at.Length - 1, LegAt(along) + 1)];
        hold = .8f;
      }
      if (Arrows.LeftNow(k))
      {
        int leg = LegAt(along);
        // More than 20 m past the post this leg starts from: go back to that post. Closer than
        // that: go to the one before, so a second press keeps stepping back.
        along = along > at[leg] + 20f ? at[leg] : at[Mathf.Max(0, leg - 1)];
        hold = .8f;
      }

      if (!paused)
      {
        if (hold > 0f) hold -= dt;
        else
        {
          // pass by the posts: slow down near one, speed up again when we are clear
          float near = float.MaxValue;
          // Distance to the nearest post, before or after the camera.
          foreach (float a in at) near = Mathf.Min(near, Mathf.Abs(along - a));
          // Speed falls with closeness: at 120 m or more it is 90 m/s, at 60 m it is 45 m/s, and
          // at 36 m or closer it stays at 27 m/s. Shift triples each of these.
          float pace = Speed * (k.shiftKey.isPressed ? 3 : 1) * Mathf.Clamp(near / 120f, .3f, 1f);
          along = Mathf.Min(Total, along + pace * dt);
        }
      }
      Move(dt);
    }

    void Move(float dt)
    {
      Vector2 p = PointAt(along);
      Vector2 ahead = PointAt(along + Look);
      // With the point ahead less than 1 m away, as at the finish, the bearing would be noise, so
      // the old heading is kept.
      if ((ahead - p).sqrMagnitude > 1f)
      {
        float want = Mathf.Atan2(ahead.y - p.y, ahead.x - p.x);
        heading = placed
          ? heading + Mathf.DeltaAngle(heading * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad * Mathf.Min(1f, 2f * dt)
          : want;
      }
      // 200 / tan 30° ≈ 346 m behind the point, so that a 30° downward view meets the course
      // there.
      float backOff = Height / Mathf.Tan(Pitch * Mathf.Deg2Rad);
      camX = p.x - Mathf.Cos(heading) * backOff;
      camY = p.y - Mathf.Sin(heading) * backOff;

      float minY = GroundBelow(camX, camY) + Height;
      // The height eases towards its target at 1.5 × dt per frame, except on the first placement.
      camZ = placed ? camZ + (minY - camZ) * Mathf.Min(1f, 1.5f * dt) : minY;
      placed = true;
    }

    // Puts the camera where the flight has got to; the ground's y runs along Unity's -z
    // and its height along Unity's y.
    public void Place(Camera cam)
    {
      // Bearing 0 (ground +x) gives yaw 90, facing Unity +x. Bearing 90° (ground +y) gives yaw
      // 180, facing Unity -z.
      float yaw = heading * Mathf.Rad2Deg + 90f;   // from the bearing on the ground to Unity's yaw
      ((Component)cam).transform.SetPositionAndRotation(
        new Vector3(camX, camZ, -camY), Quaternion.Euler(Pitch, yaw, 0f));
    }

    public void Draw(Material shapes, Camera cam)
    {
      float W = MapView.Width, H = 1080f;
      int at0 = LegAt(along);
      int n = pts.Count;

      // the course over the ground it flies over
      DrawCourse(shapes, cam);

      Gfx.Begin(shapes);
      Gfx.Fill(new Rect(0, 0, W, 64), new Color32(20, 24, 20, 150));
      Gfx.Fill(new Rect(0, H - 70, W, 70), new Color32(20, 24, 20, 150));
      Gfx.End();

      // Leg 0 leaves the start and leg n - 2 ends at the finish. Any other leg runs between two
      // numbered posts.
      string seg = n >= 2
        ? (at0 == 0 ? Lang.T("Start → post 1", "Start → control 1", "Start → kontroll 1") :
           at0 == n - 2 ? Lang.T("Post " + at0 + " → mål", "Control " + at0 + " → finish", "Kontroll " + at0 + " → mål") :
           Lang.T("Post " + at0 + " → post " + (at0 + 1), "Control " + at0 + " → control " + (at0 + 1),
                  "Kontroll " + at0 + " → kontroll " + (at0 + 1)))
        : "";

      Gfx.Label(new Rect(24, 12, W - 48, 40),
                Lang.T("Drone over løypa", "Drone over the course", "Drönare över banan") + "   ·   " + seg +
                (paused ? Lang.T("   ·   pause", "   ·   paused", "   ·   paus") : ""),
                26, Color.white, true, TextAnchor.UpperLeft);
      Gfx.Label(new Rect(24, 12, W - 48, 40), Lang.T("Bare i Gaming mode", "Gaming mode only", "Bara i Gaming mode"), 20,
                new Color32(240, 205, 245, 255), true, TextAnchor.MiddleRight);
      Gfx.Label(new Rect(24, H - 64, W - 48, 60),
                Lang.T("Mellomrom: pause   ←→: forrige / neste post   Shift: fortere   Esc, Enter eller F: tilbake til kartet\n" +
                       "Har du sett løypa fra dronen, går løpet i Gaming mode.",
                       "Space: pause   ←→: previous / next control   Shift: faster   Esc, Enter or F: back to the map\n" +
                       "Once you have seen the course from the drone, the race is in Gaming mode.",
                       "Mellanslag: paus   ←→: föregående / nästa kontroll   Shift: fortare   Esc, Enter eller F: tillbaka till kartan\n" +
                       "Har du sett banan från drönaren går loppet i Gaming mode."),
                16, new Color32(225, 225, 215, 255));
    }

    void DrawCourse(Material shapes, Camera cam)
    {
      int n = pts.Count;

      Color32 purple = new Color32(200, 40, 190, 230);
      Rect screen = new Rect(0, 0, MapView.Width, 1080);
      float ui = MapView.Ui;

      // Project a ground point, a metre over the terrain, into the window; false when
      // it lies behind the camera or right in front of it.
      bool Project(Vector2 m, out Vector2 s)
      {
        // The ground's y is flipped into Unity's -z, as in Place.
        Vector3 w = Panini.WorldToScreenPoint(cam, new Vector3(m.x, ground(m.x, m.y) + 1f, -m.y));
        s = new Vector2(w.x / ui, 1080f - w.y / ui);
        // Points less than 5 units deep are dropped rather than projected wildly.
        return w.z > 5f;
      }

      // The same rounded ends and circles as on the course map, so the course reads
      // the same from above and from the air.
      void Outline(IList<Vector2> line, float width)
      {
        for (int i = 1; i < line.Count; i++)
        {
          // A piece is left out whole if either end cannot be projected.
          if (!Project(line[i - 1], out Vector2 a) || !Project(line[i], out Vector2 b)) continue;
          Gfx.Line(screen, a, b, width, purple);
        }
      }
      IList<Vector2> Round(Vector2 c, float rad)
      {
        var o = new List<Vector2>();
        int N = 28;
        for (int i = 0; i <= N; i++)
          o.Add(c + rad * new Vector2(Mathf.Cos(i * Mathf.PI * 2 / N), Mathf.Sin(i * Mathf.PI * 2 / N)));
        return o;
      }

      Gfx.Begin(shapes);
      for (int i = 0; i + 1 < n; i++)
      {
        Vector2 a = pts[i], b = pts[i + 1];
        float len = Vector2.Distance(a, b);
        // The first leg begins 30 m out, just clear of the start triangle (corners ≈ 28.9 m from
        // its centre). Every other leg begins and ends at the edge of a ring.
        float from = i == 0 ? StartSide * .6f : RingR, to = len - RingR;
        if (to <= from) continue;               // posts so close that the circles meet the line
        var seg = new List<Vector2>();
        // 12 m steps, so the drawn line follows the terrain rather than cutting through hills.
        for (float t = from; t < to; t += 12f) seg.Add(Vector2.Lerp(a, b, t / len));
        seg.Add(Vector2.Lerp(a, b, to / len));
        Outline(seg, 3.5f);
      }
      if (n > 1)
      {
        Vector2 ahead = (pts[1] - pts[0]).normalized;
        var tri = new List<Vector2>();
        // Four corners; the fourth repeats the first and closes the triangle, with one corner
        // pointing along the first leg.
        for (int i = 0; i <= 3; i++)
        {
          float ang = Mathf.Atan2(ahead.y, ahead.x) + i * Mathf.PI * 2 / 3;
          tri.Add(pts[0] + (StartSide / Mathf.Sqrt(3f)) * new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)));
        }
        Outline(tri, 4);
      }
      for (int i = 1; i < n; i++)
      {
        Outline(Round(pts[i], RingR), 4);
        // The finish gets a second, inner ring.
        if (i == n - 1) Outline(Round(pts[i], 16.25f), 4);
      }
      Gfx.End();

      // the number by each control, put on the ground by the camera as the rest
      for (int i = 1; i < n - 1; i++)
        if (Project(pts[i] + new Vector2(RingR * 1.1f, -RingR * 1.1f), out Vector2 s) && screen.Contains(s))
        {
          // Drawn a pixel lower and to the right first, as a white edge behind the purple number.
          Gfx.Label(new Rect(s.x - 1, s.y - 15, 60, 32), i.ToString(), 26, new Color32(255, 255, 255, 200), true, TextAnchor.UpperLeft);
          Gfx.Label(new Rect(s.x - 2, s.y - 16, 60, 32), i.ToString(), 26, purple, true, TextAnchor.UpperLeft);
        }
    }
  }
}

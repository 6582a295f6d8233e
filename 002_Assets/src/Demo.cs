using System;
using System.Globalization;
using UnityEngine;

namespace GameOrient
{
  static class Demo
  {
    /// <summary>
    /// The number of days a timed copy runs, with the build day counted as the first.
    /// </summary>
    public const int Days = 14;

    // The copyright line.
    public const string Copyright = "© Lanmenia AS";

    // The line at the foot of the window, with an address for suggestions.
    public static string RaceLine =>
      "© GameOrient by Lanmenia AS (" + Lang.T("Forslag sendes til", "Send suggestions to", "Förslag skickas till") + " forslag@demo-game.example)";

    // The build number written into the build's resource file.
    public static int BuildNumber { get { Read(); return buildNumber; } }

    const string SeenKey = "GameOrient.SistSett";
    const string SiteUrl = "https://demo-game.example/en";

    static DateTime? built;          // the copy's own age: a date written when it was made
    static bool read;

    static void Read()
    {
      if (read) return;
      // Set before loading, so a missing resource is looked for only once.
      read = true;
      TextAsset certificate = Resources.Load<TextAsset>("GameOrientBygget");
      if (certificate == null) return;
      string[] lines = certificate.text.Split('\n');
      // The first line holds the build date and the second the build number; the number is still
      // read in the editor.
      if (lines.Length > 1) int.TryParse(lines[1].Trim(), out buildNumber);
      // Leaving built null in the editor makes Limited false there.
      if (Application.isEditor) return;  // the editor is worked on day by day, not timed
      if (DateTime.TryParseExact(lines[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime at)) built = at.Date;
    }
    static DateTime? Built { get { Read(); return built; } }

    static int buildNumber;

    // The version number and the build number on one line. In the editor the number
    // is that of the last build, not of the copy being run.
    public static string Version
    {
      get
      {
        Read();
        if (Application.isEditor)
          return Application.version + (buildNumber > 0
            ? Lang.T(" (editor, siste bygg " + buildNumber + ")", " (editor, last build " + buildNumber + ")",
                     " (editor, senaste bygge " + buildNumber + ")")
            : " (editor)");
        return Application.version + (buildNumber > 0 ? " (build " + buildNumber + ")" : "");
      }
    }

    // The last day the copy runs: the licence's last paid day, otherwise counted
    // from the day the copy was built.
    public static DateTime LastDay =>
      Licence.Asks && Licence.LastDay is DateTime paid ? paid : (Built ?? DateTime.UtcNow.Date).AddDays(Days - 1);

    // The last day written out in the chosen language.
    public static string LastDayText
    {
      get
      {
        DateTime last = LastDay;
        string[] nb = { "januar", "februar", "mars", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "desember" };
        string[] en = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
        string[] sv = { "januari", "februari", "mars", "april", "maj", "juni", "juli", "augusti", "september", "oktober", "november", "december" };
        return Lang.T(last.Day + ". " + nb[last.Month - 1] + " " + last.Year,
                      last.Day + " " + en[last.Month - 1] + " " + last.Year,
                      last.Day + " " + sv[last.Month - 1] + " " + last.Year);
      }
    }

    public static bool Limited => Built != null;

    // The days the demo has left, counted from the day it was built. The last day
    // the copy was seen is remembered, so that a clock set back earns nothing.
    public static int DaysLeft
    {
      get
      {
        // int.MaxValue stands for no limit; Line tests for it.
        if (Built is not DateTime began) return int.MaxValue;     // a copy without a build date
        if (Licence.Asks)
          return Licence.LastDay is DateTime paid ? (int)(paid - (Licence.ServerToday ?? DateTime.UtcNow.Date)).TotalDays + 1 : int.MaxValue;
        DateTime today = DateTime.UtcNow.Date;
        DateTime first = DateTime.TryParseExact(PlayerPrefs.GetString(SeenKey, ""), "yyyy-MM-dd",
                 CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                 out DateTime seen) ? seen.Date : today;
        // The remembered day only ever moves forward.
        if (today > first || !PlayerPrefs.HasKey(SeenKey))
        {
          PlayerPrefs.SetString(SeenKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
          PlayerPrefs.Save();
          first = today;
        }
        DateTime baseline = first > today ? first : today;   // a clock set back earns nothing
        // A clock up to one day before the build is still accepted.
        if (today < began.AddDays(-1)) return 0;              // a clock set back to before the build
        // 14 on the build day, 1 thirteen days later, 0 after that, which matches LastDay.
        return Days - (int)(baseline - began).TotalDays;
      }
    }

    // Remembers the server's day as the last day seen, when it is later than the
    // one already remembered.
    public static void ServerDay(DateTime utc)
    {
      if (Built is not DateTime began) return;
      DateTime today = utc.Date;
      DateTime first = DateTime.TryParseExact(PlayerPrefs.GetString(SeenKey, ""), "yyyy-MM-dd",
               CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
               out DateTime seen) ? seen.Date : DateTime.MinValue;
      if (today <= first) return;
      PlayerPrefs.SetString(SeenKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
      PlayerPrefs.Save();
    }

    public static bool Expired => Limited && (Licence.Asks
      ? Licence.Now == Licence.Answer.Closed
      : DaysLeft <= 0);

    // Nothing can be done with the copy: it has expired, the usage check failed, or
    // the licence server could not be asked.
    public static bool Blocked
    {
      get
      {
        if (Expired) return true;
        // A copy without a build date is never blocked.
        return Limited && (UsageLog.CheckFailed || (Licence.Asks && Licence.Now == Licence.Answer.Failed));
      }
    }

    // The copyright line, with the days left when the copy is a timed demo.
    public static string Line
    {
      get
      {
        if (!Limited) return Copyright;
        int left = DaysLeft;
        if (left == int.MaxValue) return Copyright;
        return Copyright + "   ·   " +
               (left == 1 ? Lang.T("Demo: 1 dag igjen", "Demo: 1 day left", "Demo: 1 dag kvar")
                          : Lang.T("Demo: " + left + " dager igjen", "Demo: " + left + " days left", "Demo: " + left + " dagar kvar"));
      }
    }

    // === the screen once the demo has run out ================================

    static Rect siteLink;               // where the address was last written, for the click

    // The mouse in the picture's own units
    static Vector2 MousePoint()
    {
      var mouse = UnityEngine.InputSystem.Mouse.current;
      // Off every rect, so a missing mouse never hits the link.
      if (mouse == null) return new Vector2(-1, -1);
      Vector2 at = mouse.position.ReadValue();
      // Window pixels to units 1080 high with y running down, as the drawing uses.
      return new Vector2(at.x / MapView.Ui, 1080f - at.y / MapView.Ui);
    }

    // A click on the address opens the site, once the demo has run out.
    public static void Click()
    {
      var mouse = UnityEngine.InputSystem.Mouse.current;
      // siteLink is set only while the expired screen is drawn; before that it is empty and
      // catches no click.
      if (Expired && mouse != null && mouse.leftButton.wasPressedThisFrame && siteLink.Contains(MousePoint()))
        Application.OpenURL(SiteUrl);
    }

    // The plain screen in place of the game: what has happened, whom to ask, and the
    // address of the site.
    public static void DrawExpired(Material shapes)
    {
      float W = MapView.Width, H = 1080f;
      Gfx.Begin(shapes);
      Gfx.Fill(new Rect(0, 0, W, H), new Color32(28, 34, 28, 255));
      Gfx.End();

      Rect promise = new Rect(0, 450, W, 60);
      // Blocked without having run out: no link is drawn, so siteLink stays as it was.
      if (!Expired)
      {
        Gfx.Label(promise, "Version check not done", 40, Color.white, true);
        Gfx.Label(new Rect(0, promise.yMax + 10, W, 80),
                  "Please contact support@demo-game.example\nPress Esc or Enter to quit.", 20, new Color(1, 1, 1, .85f),
                  false, TextAnchor.UpperCenter, true);
        Gfx.Label(new Rect(0, 1020, W, 30), Copyright, 16, new Color(1, 1, 1, .6f));
        return;
      }
      Gfx.Label(promise, "The demo has run out", 40, Color.white, true);
      Rect need = new Rect(0, promise.yMax + 10, W, 34);
      Gfx.Label(need, Licence.Asks ? "This copy of the game can no longer be used."
                                   : "This copy of the game worked for " + Days + " days after it was made.",
                20, new Color(1, 1, 1, .85f), false, TextAnchor.UpperCenter, true);
      // whom to ask to keep access
      Rect ask = new Rect(40, need.yMax + 24, W - 80, 50);
      Gfx.Label(ask, "If you would like to keep access: send a request to support@demo-game.example",
                30, new Color32(255, 205, 60, 255), true, TextAnchor.MiddleCenter, true);
      // The lead-in and the address are measured as separate pieces so that the pair
      // is centred as one.
      float lead = Gfx.Measure("More info at ", 24, false).x, addr = Gfx.Measure(SiteUrl, 24, true).x;
      float x = (W - lead - addr) / 2, y = ask.yMax + 16;
      Gfx.Label(new Rect(x, y, lead + 4, 36), "More info at ", 24, new Color(1, 1, 1, .9f), false, TextAnchor.MiddleLeft);
      siteLink = new Rect(x + lead, y, addr, 36);
      bool there = siteLink.Contains(MousePoint());
      Color lit = there ? new Color32(255, 255, 255, 255) : new Color32(120, 180, 255, 255);
      Gfx.Label(siteLink, SiteUrl, 24, lit, true, TextAnchor.MiddleLeft);
      Gfx.Begin(shapes);
      // A 2-unit underline just below the middle of the address, in the same colour.
      Gfx.Fill(new Rect(siteLink.x, siteLink.center.y + 13, siteLink.width, 2), lit);
      Gfx.End();
      if (there) Pointer.Over();
      Gfx.Label(new Rect(0, y + 36 + 24, W, 30), "Press Esc or Enter to quit.", 20, new Color(1, 1, 1, .85f),
                false, TextAnchor.UpperCenter);
      Gfx.Label(new Rect(0, 1020, W, 30), Copyright, 16, new Color(1, 1, 1, .6f));
    }
  }
}

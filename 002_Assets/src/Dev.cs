/*
 * Runs a hidden developer mode from the keyboard, with all state held in static fields shared by
 * its methods. Frame is called once per frame with the current keyboard and returns whether the
 * keys were used here. Draw is called once per frame to show the mode label, a short switch
 * notice, the optional FPS line and the password dialog. While the mode is locked, Ctrl+G opens
 * the dialog: characters arrive through the keyboard's text-input event into a buffer, and Keys
 * moves them into the password on each Frame call. Once unlocked, Ctrl+G toggles the mode without
 * asking.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    /// <summary>
    /// Developermodus: et verktøy for å bygge og feilsøke spillet.
    /// Inngangen er Ctrl+G og et passord, ikke en knapp: ingen
    /// vanlig bruker skal kunne trykke seg inn i det ved et uhell.
    /// </summary>
    internal static class Dev
    {
        /// <summary>
        /// Om utviklingsmodusen er på fra første bilde.
        /// </summary>
        public const bool OnAtStart = false;

        /// <summary>
        /// Password typed so far; Draw shows it only as one bullet per character.
        /// </summary>
        private static string pw = "";
        /// <summary>
        /// Error text shown in place of the hint; null means there is no error to show.
        /// </summary>
        private static string wrong;
        /// <summary>
        /// Time of the last switch; starting at -10 keeps the 2.5-second notice hidden at startup.
        /// </summary>
        private static float shownAt = -10f;
        /// <summary>
        /// Keyboard that currently has OnText subscribed, so that a new keyboard moves the
        /// subscription instead of adding a second handler.
        /// </summary>
        private static Keyboard hooked;
        /// <summary>
        /// Notice text that replaces the default mode message; Switch clears it.
        /// </summary>
        private static string noteText;
        /// <summary>
        /// Characters collected by the text-input event between frames, waiting for Keys to take
        /// them.
        /// </summary>
        private static readonly StringBuilder typed = new StringBuilder();

        public static bool On { get; private set; }
        /// <summary>
        /// Only Reset sets this back to false; once the mode has been on, it stays true.
        /// </summary>
        public static bool WasOn { get; private set; }
        public static bool Asking { get; private set; }

        /// <summary>
        /// Statiske felt kan overleve mellom avspillinger i editoren, derfor nullstilles de her.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            On = OnAtStart;
            WasOn = OnAtStart;
            // Resetting the unlock means Ctrl+G asks for the password again after a restart,
            // unless OnAtStart is true.
            TestJump.Unlocked = OnAtStart;
            Asking = false;
            pw = "";
            wrong = null;
            shownAt = -10f;
        }

        private static void OnText(char c)
        {
            // Control characters are skipped because Keys reads Backspace and Enter from key state
            // instead.
            if (Asking && !char.IsControl(c)) typed.Append(c);
        }

        /// <summary>
        /// Kalles hvert bilde; true betyr at tastene er brukt opp her.
        /// </summary>
        public static bool Frame(Keyboard k)
        {
            // With no keyboard, this still reports the keys as used while the dialog is open, so
            // other input stays blocked.
            if (k == null) return Asking;
            if (Asking)
            {
                Keys(k);
                return true;
            }
            // Ctrl+F8 works only while the mode is on; it toggles the FPS line and shows a notice
            // about it.
            if (On && k.ctrlKey.isPressed && k.f8Key.wasPressedThisFrame)
            {
                ShowData = !ShowData;
                // Setting shownAt restarts the 2.5-second notice in Draw.
                shownAt = Time.unscaledTime;
                noteText = ShowData ? Lang.T("Data på skjermen: på (Ctrl+F8 slår av)", "Data on the screen: on (Ctrl+F8 turns it off)", "Data på skärmen: på (Ctrl+F8 stänger av)")
                                    : Lang.T("Data på skjermen: av", "Data on the screen: off", "Data på skärmen: av");
                return true;
            }
            // Ctrl+G is ignored while Snapshots or TestJump is open.
            if (k.ctrlKey.isPressed && k.gKey.wasPressedThisFrame && !Snapshots.Open && !TestJump.Open)
            {
                if (On || TestJump.Unlocked) Switch(!On);
                else
                {
                    // Subscribes only once per keyboard object.
                    if (hooked != k)
                    {
                        if (hooked != null) hooked.onTextInput -= OnText;
                        k.onTextInput += OnText;
                        hooked = k;
                    }
                    Asking = true;
                    pw = "";
                    wrong = null;
                    // Drops any text buffered before the dialog opened.
                    typed.Clear();
                    // Frees and shows the mouse cursor while the dialog is open.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                return true;
            }
            return false;
        }

        private static void Switch(bool on)
        {
            On = on;
            // Clearing noteText makes Draw show the default on/off message. Turning the mode on
            // also unlocks later toggles and sets WasOn.
            noteText = null;
            if (on) { TestJump.Unlocked = true; WasOn = true; }
            shownAt = Time.unscaledTime;
        }

        private static void Keys(Keyboard k)
        {
            // Esc, or Ctrl+G again, closes the dialog without changing the mode; pw is emptied the
            // next time the dialog opens.
            if (k.escapeKey.wasPressedThisFrame || (k.ctrlKey.isPressed && k.gKey.wasPressedThisFrame))
            {
                Asking = false;
                typed.Clear();
                return;
            }
            if (typed.Length > 0)
            {
                pw += typed.ToString();
                typed.Clear();
                // Any new typing removes the error message.
                wrong = null;
            }
            if (k.backspaceKey.wasPressedThisFrame && pw.Length > 0)
                pw = pw.Substring(0, pw.Length - 1);
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)
            {
                // A matching entry closes the dialog and turns the mode on; a wrong one shows the
                // error and empties the field.
                if (pw == "jadda") { Asking = false; Switch(true); }
                else { wrong = Lang.T("Feil passord", "Wrong password", "Fel lösenord"); pw = ""; }
            }
        }

        // --- FPS ------------------------------------------------------------

        private static double fpsFrom = -1, lastFrame = -1;
        /// <summary>
        /// Stays empty, so nothing is drawn, until the first half-second window has been measured.
        /// </summary>
        private static string fpsText = "";

        /// <summary>
        /// Om FPS-linja vises; Ctrl+F8 slår den av og på.
        /// </summary>
        public static bool ShowData { get; private set; }

        /// <summary>
        /// Called from Draw on every frame. It gathers one measurement window and rebuilds fpsText
        /// each time at least 0.5 s have passed.
        /// </summary>
        private static void FpsStep()
        {
            double n = Time.realtimeSinceStartupAsDouble;
            // Keeps the longest gap between two calls within the current window.
            if (lastFrame >= 0) fpsWorst = Mathf.Max(fpsWorst, (float)(n - lastFrame));
            lastFrame = n;
            // GPU-tiden for siste bilde, når den er tilgjengelig.
            if (On && ShowData)
            {
                // GPU timings are captured only while the FPS line is visible in developer mode.
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].gpuFrameTime > 0)
                {
                    gpuSum += timing[0].gpuFrameTime;
                    gpuCount++;
                }
            }
            // The first call only opens a window and counts no frame.
            if (fpsFrom < 0) { fpsFrom = n; fpsFrames = 0; fpsWorst = 0; return; }
            fpsFrames++;
            float span = (float)(n - fpsFrom);
            if (span < 0.5f) return;
            // Example: 30 frames over 0.5 s gives 60 FPS, shown as 16.7 ms per frame.
            float fps = fpsFrames / span;
            // The GPU part is the average GPU frame time over the window, shown only if any timing
            // was read.
            string gpu = gpuCount > 0 ? $"  ·  kort {gpuSum / gpuCount:0.0} ms" : "";
            fpsText = $"{fps:0} FPS  ·  {1000f / fps:0.0} ms  ·  tregeste {fpsWorst * 1000f:0} ms{gpu}";
            // Starts the next window from now.
            fpsFrom = n;
            fpsFrames = 0;
            fpsWorst = 0;
            gpuSum = 0;
            gpuCount = 0;
        }

        private static int fpsFrames;
        private static double gpuSum;
        private static int gpuCount;
        private static float fpsWorst;
        /// <summary>
        /// One-element buffer reused on every frame for the latest timing.
        /// </summary>
        private static readonly FrameTiming[] timing = new FrameTiming[1];

        private static void DrawFps()
        {
            if (fpsText.Length == 0) return;
            // Øverst til venstre, med en mørk skygge under teksten.
            Rect r = new Rect(12f, 34f, 700f, 20f);
            // Draws the same text one pixel down and to the right in translucent black to form the
            // shadow.
            Gfx.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), fpsText, 14f, new Color(0f, 0f, 0f, 0.7f), true, TextAnchor.MiddleLeft, false, false);
            Gfx.Label(r, fpsText, 14f, Color.white, true, TextAnchor.MiddleLeft, false, false);
        }

        /// <summary>
        /// Moduslabelen er liten og rød slik at man ikke jobber i
        /// utviklingsmodus uten å merke det.
        /// </summary>
        public static void Draw(Material mat)
        {
            float age = Time.unscaledTime - shownAt;
            // Runs on every frame, even while the FPS line is hidden, so the frame measurements
            // keep going.
            FpsStep();
            if (On)
            {
                // «DEV» — så man aldri er i tvil om modusen. Byttebeskjeden forsvinner på 2,5 sekunder.
                Gfx.Label(new Rect(MapView.Width - 70f, 1054f, 60f, 20f), "DEV",
                    13f, new Color32(200, 60, 60, 200), true, TextAnchor.MiddleRight, false, false);
                if (ShowData) DrawFps();
            }
            // The notice stays for 2.5 seconds after each switch or Ctrl+F8.
            if (age < 2.5f)
            {
                Rect r = new Rect((MapView.Width - 500f) / 2f, 70f, 500f, 48f);
                Gfx.Begin(mat);
                Gfx.Panel(r, 235);
                Gfx.End();
                // Uses noteText when Ctrl+F8 set it; otherwise it shows the current mode.
                Gfx.Label(r, noteText ?? (On
                        ? Lang.T("Developermodus på", "Developer mode on", "Utvecklarläge på")
                        : Lang.T("Vanlig bruker", "Ordinary player", "Vanlig användare")),
                    20f, Gfx.Ink, true, TextAnchor.MiddleCenter, false, false);
            }
            if (!Asking) return;
            Rect p = new Rect((MapView.Width - 520f) / 2f, 435f, 520f, 210f);
            Rect field = new Rect(p.x + 24f, p.y + 80f, p.width - 48f, 46f);
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(p, 245);
            Gfx.RoundOutline(p, 10f, 2f, new Color32(120, 110, 90, 255));
            Gfx.Fill(field, Color.white);
            Gfx.Outline(field, 1.5f, new Color32(120, 110, 90, 255));
            Gfx.End();
            Gfx.Label(new Rect(p.x + 24f, p.y + 18f, p.width - 48f, 36f), Lang.T("Developermodus", "Developer mode", "Utvecklarläge"),
                24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            // The cursor blinks every half second: at 1.2 s, 2.4 rounds down to 2, which is even,
            // so it is shown; at 1.7 s, 3 is odd, so it is hidden.
            bool cursor = ((int)(Time.unscaledTime * 2f) % 2 == 0);
            Gfx.Label(new Rect(field.x + 14f, field.y, field.width - 28f, field.height),
                new string('•', pw.Length) + (cursor ? "|" : ""), 24f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            // Shows the error in red if there is one; otherwise it shows the usage hint.
            Gfx.Label(new Rect(p.x + 24f, field.yMax + 14f, p.width - 48f, 30f),
                wrong ?? Lang.T("Passord, og Enter. Esc avbryter.", "Password, then Enter. Esc cancels.", "Lösenord, och Enter. Esc avbryter."),
                18f, wrong != null ? Gfx.Red : Gfx.Hint, false, TextAnchor.UpperLeft);
        }
    }
}

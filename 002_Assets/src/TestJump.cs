/*
 * A test overlay that first asks for a typed password, then lists rows from a start index and
 * returns the row picked so the caller can jump there. Show attaches the keyboard's text input and
 * opens the panel. Keys is called each frame to read input and returns a control index or -1,
 * closing the panel on any pick or cancel. Draw paints the same layout, since both Keys and Draw
 * place rows through Box and Row, which keeps hit testing and drawing in step. Show and Close
 * never clear the unlocked flag, so after one correct password the panel opens straight to the
 * list.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    // Testmeny: hopp til en valgt post, bak et passord.
    internal static class TestJump
    {
        /// <summary>
        /// Compared exactly with the whole typed text when Enter is pressed.
        /// </summary>
        internal const string Password = "<test-password>";

        /// <summary>
        /// Sizes in the 1080-high layout space: panel width, row height and side padding.
        /// </summary>
        const float W = 520f, RowH = 38f, Pad = 24f;
        const int MaxRows = 14;
        public static bool Open { get; private set; }

        static bool unlocked;
        internal static bool Unlocked { get => unlocked; set => unlocked = value; }

        static string wrong;
        static string pw = "";
        static readonly StringBuilder typed = new StringBuilder();
        static int sel, top; // utvalget, og hvilken rad som ligger øverst
        /// <summary>
        /// The keyboard that OnText is attached to, kept so Show can detach it when a different
        /// keyboard is passed.
        /// </summary>
        static Keyboard hooked;

        // Tegnene fra tastaturet samles her og leses i Keys.
        static void OnText(char c)
        {
            // Only printable characters typed while the password prompt is open are buffered;
            // backspace and Enter are read as key presses in Keys.
            if (Open && !unlocked && !char.IsControl(c)) typed.Append(c);
        }

        public static void Show(Keyboard k)
        {
            if (hooked != k)
            {
                if (hooked != null) hooked.onTextInput -= OnText;
                k.onTextInput += OnText;
                hooked = k;
            }
            Open = true;
            pw = ""; wrong = null; sel = 0; top = 0; typed.Clear();
            // Frees the pointer so rows can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Close()
        {
            Open = false;
            pw = "";
            typed.Clear();
        }

        // Gir valgt post, eller -1 når ingenting er valgt.
        public static int Keys(Keyboard k, int first, int count)
        {
            if (k.escapeKey.wasPressedThisFrame || k.f7Key.wasPressedThisFrame) { Close(); return -1; }
            bool enter = k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;

            // Passordet tastes inn; backspace sletter.
            if (!unlocked)
            {
                if (typed.Length > 0)
                {
                    // Buffered characters are moved into pw each frame, and new typing hides the
                    // wrong-password message.
                    pw += typed.ToString();
                    typed.Clear(); wrong = null;
                }
                if (k.backspaceKey.wasPressedThisFrame && pw.Length > 0)
                    pw = pw.Substring(0, pw.Length - 1);
                if (enter)
                {
                    // A wrong attempt empties pw and keeps the message shown until the next
                    // character arrives.
                    if (pw == Password) { unlocked = true; wrong = null; }
                    else { wrong = Lang.T("Feil passord", "Wrong password", "Fel lösenord"); pw = ""; }
                }
                // While locked, Keys never returns a control, even on Enter.
                return -1;
            }

            typed.Clear();
            // Rows run from first through count inclusive: first 3 and count 10 give 8 rows.
            int n = count - first + 1;
            if (n <= 0) { Close(); return -1; }
            if (k.downArrowKey.wasPressedThisFrame) sel = Math.Min(n - 1, sel + 1);
            if (k.upArrowKey.wasPressedThisFrame) sel = Math.Max(0, sel - 1);
            if (k.pageDownKey.wasPressedThisFrame) sel = Math.Min(n - 1, sel + MaxRows);
            if (k.pageUpKey.wasPressedThisFrame) sel = Math.Max(0, sel - MaxRows);

            // Hjulet ruller lista; flyttes valget med tastene, følger lista med.
            float wheel = Mouse.current?.scroll.ReadValue().y ?? 0f;
            // Each frame with wheel movement shifts the view by one row without changing sel.
            if (wheel < 0f) top++;
            else if (wheel > 0f) top--;
            if (k.downArrowKey.wasPressedThisFrame || k.upArrowKey.wasPressedThisFrame ||
                k.pageDownKey.wasPressedThisFrame || k.pageUpKey.wasPressedThisFrame)
            {
                // Key moves pull the view so sel stays among the 14 visible rows: sel 20 with top
                // 0 gives top 7.
                if (sel < top) top = sel;
                if (sel >= top + MaxRows) top = sel - MaxRows + 1;
            }
            // Clamps so the last page stays full: with 8 rows top becomes 0, with 30 rows top is
            // at most 16.
            top = Math.Max(0, Math.Min(top, n - MaxRows));

            var m = Mouse.current;
            if (m != null)
            {
                var mp = MousePoint();
                for (int r = 0; r < Math.Min(MaxRows, n - top); r++)
                    if (Row(r, n).Contains(mp))
                    {
                        // Hovering selects a row only while the mouse moves, so a resting pointer
                        // does not undo keyboard selection.
                        if (m.delta.ReadValue().sqrMagnitude > 0f) sel = top + r;
                        // A click returns the row under the pointer, not sel.
                        if (m.leftButton.wasPressedThisFrame) { Close(); return first + top + r; }
                    }
            }
            // Both return paths add first to turn a row position back into a control index.
            if (enter) { Close(); return first + sel; }
            return -1;
        }

        static Vector2 MousePoint()
        {
            var sp = Mouse.current.position.ReadValue();
            float s = MapView.Ui;
            // Screen pixels are divided by the UI scale and y is flipped, giving top-down
            // coordinates in the 1080-high layout.
            return new Vector2(sp.x / s, 1080f - sp.y / s);
        }

        static Rect Box(int n)
        {
            // Locked, the box is 210 high; unlocked it is 70 for the header, 38 per visible row
            // and 50 for the footer, so 14 rows give 652.
            float h = unlocked ? 70f + Math.Min(MaxRows, n) * RowH + 50f : 210f;
            return new Rect((MapView.Width - W) / 2f, (1080f - h) / 2f, W, h);
        }

        static Rect Row(int r, int n)
        {
            var b = Box(n);
            // Rows start 70 below the box top, 38 apart and 34 tall, which leaves a 4-unit gap
            // between them.
            return new Rect(b.x + Pad, b.y + 70f + r * RowH, b.width - 48f, RowH - 4f);
        }

        static Rect Inset(Rect r)
        {
            return new Rect(r.x + 14f, r.y, r.width - 28f, r.height);
        }

        public static void Draw(Material mat, Course course, int first)
        {
            if (!Open) return;
            int n1 = course.Controls.Count;
            int n = n1 - first + 1;
            var b = Box(n);
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(b, 245);
            Gfx.RoundOutline(b, 10f, 2f, new Color32(120, 110, 90, 255));
            // The password field, used only while locked.
            var head = new Rect(b.x + Pad, b.y + 80f, b.width - 48f, 46f);
            if (!unlocked)
            {
                Gfx.Fill(head, Color.white);
                Gfx.Outline(head, 1.5f, new Color32(120, 110, 90, 255));
            }
            else
            {
                // Only the selected row, if it is in view, gets the green fill.
                for (int r = 0; r < Math.Min(MaxRows, n - top); r++)
                    if (top + r == sel) Gfx.Fill(Row(r, n), new Color32(40, 130, 60, 255));
            }
            Gfx.End();

            Gfx.Label(new Rect(b.x + Pad, b.y + 18, b.width - 48, 36), Lang.T("Hopp til post (test)", "Jump to a control (test)", "Hoppa till kontroll (test)"), 24, Gfx.Ink, true);

            if (!unlocked)
            {
                // Toggles every half second, so the text cursor blinks.
                bool cur = (int)(Time.unscaledTime * 2f) % 2 == 0;
                Gfx.Label(new Rect(head.x + 14, head.y, head.width - 28, head.height),
                    new string('•', pw.Length) + (cur ? "|" : ""), 24, Gfx.Ink, false, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(b.x + Pad, head.yMax + 14, b.width - 48, 30),
                    wrong ?? Lang.T("Passord, og Enter. Esc avbryter.", "Password, then Enter. Esc cancels.", "Lösenord, och Enter. Esc avbryter."),
                    18, wrong != null ? Gfx.Red : Gfx.Hint);
                return;
            }

            for (int r = 0; r < Math.Min(MaxRows, n - top); r++)
            {
                int i = first + top + r;
                var rr = Row(r, n);
                bool s = top + r == sel;
                // The index equal to the control count is the finish row; other rows show their
                // one-based number and the control's description.
                string what = i == n1 ? Lang.T("Mål", "Finish", "Mål")
                    : Lang.T($"Post {i + 1}", $"Control {i + 1}", $"Kontroll {i + 1}") + "   " + course.Controls[i].Description;
                Gfx.Label(Inset(rr), what, 20,
                    s ? Color.white : Gfx.Ink, s, TextAnchor.MiddleLeft);
            }
            // Page info appears only when there are more than 14 rows, so top 7 of 30 shows 8–21
            // of 30.
            string more = n > MaxRows ? $"  ·  {top + 1}–{Math.Min(n, top + MaxRows)} {Lang.T("av", "of", "av")} {n}" : "";
            Gfx.Label(new Rect(b.x + Pad, b.yMax - 44, b.width - 48, 30),
                Lang.T("↑↓ og Enter, eller klikk. Esc avbryter.", "↑↓ and Enter, or click. Esc cancels.", "↑↓ och Enter, eller klicka. Esc avbryter.") + more, 17, Gfx.Hint);
        }
    }
}

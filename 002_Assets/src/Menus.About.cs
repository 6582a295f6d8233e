/*
 * Draws and drives three screens of the menu: a summary panel shown when a walk ends, the About
 * page with a feedback form, and an editor for drawing polygons that a course must avoid on a map.
 * Each frame the draw methods compute rectangles and store them in fields, such as the text boxes,
 * star rectangles, link, back and send buttons and map rows; the key handlers read those
 * rectangles for their click tests. Typed text collects in aboutText and aboutEmail. SendFeedback
 * checks it, hands it to Feedback.Send and tracks progress in aboutSend. The avoid editor keeps
 * its areas, draft polygon, zoom and pan in the av* fields and writes them through Avoid.Save only
 * when avChanged is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameOrient;
using UnityEngine;
using UnityEngine.InputSystem;
using PointF = System.Drawing.PointF;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>
        /// Draws the end-of-walk panel: a background, a message with the control count and both
        /// distances, two score rows with smileys, and the main-menu button. Distances are in
        /// metres and are divided by 1000 with one decimal, so 4530 walked shows as 4.5 km.
        /// </summary>
        private static void DrawStrollEnd(Material shapes, Race race)
        {
            Course c = race.Course;
            Rect panel = new Rect(24f, 24f, 320f, 266f);
            (int timeScore, int routeScore) = race.TotalScores();
            // Shapes are drawn between Begin and End, and labels are drawn outside that batch. The
            // panel comes first so the text lies on top of it.
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 240);
            Gfx.End();
            Gfx.Label(new Rect(panel.x + 18f, panel.y + 12f, 290f, 36f), Lang.T("Turen er ferdig", "The walk is over", "Promenaden är slut"), 26.7f, Gfx.Purple, bold: true);
            Gfx.Label(new Rect(panel.x + 20f, panel.y + 58f, 290f, 44f), Lang.T(
                $"Alle {c.Controls.Count} poster er tatt.\nDu gikk {race.Walked() / 1000f:0.0} km, løypa er {c.Length / 1000f:0.0} km i luftlinje.",
                $"All {c.Controls.Count} controls are taken.\nYou walked {race.Walked() / 1000f:0.0} km, the course is {c.Length / 1000f:0.0} km in a straight line.",
                $"Alla {c.Controls.Count} kontroller är tagna.\nDu gick {race.Walked() / 1000f:0.0} km, banan är {c.Length / 1000f:0.0} km fågelvägen."), 14f, Color.black, wrap: true);
            Color32 gray = new Color32(52, 64, 72, 255);
            Gfx.Label(new Rect(panel.x + 52f, panel.y + 106f, 258f, 22f), Lang.T("Score for tid: ", "Score for time: ", "Poäng för tid: ") + $"{timeScore} %", 14f, gray, bold: true);
            Gfx.Label(new Rect(panel.x + 52f, panel.y + 125f, 258f, 22f), Lang.T("Score for veivalg: ", "Score for route: ", "Poäng för vägval: ") + $"{routeScore} %", 14f, gray, bold: true);
            Gfx.Begin(shapes);
            // The smiley centres sit 10 px below the top of each 22 px score row, so each face
            // lines up with its label.
            Gfx.Smiley(new Vector2(panel.x + 29f, panel.y + 116f), 9f, timeScore, 1f);
            Gfx.Smiley(new Vector2(panel.x + 29f, panel.y + 135f), 9f, routeScore, 1f);
            Gfx.End();
            Gfx.Label(new Rect(panel.x + 20f, panel.yMax - 106f, 290f, 44f), Lang.T("Rød strek viser hvor du gikk.", "The red line shows where you walked.", "Röd linje visar var du gick."), 14f, Gfx.Ink);
            // The rectangle is kept in a field so click checks outside this method can test the
            // same rectangle that was drawn. It ends 14 px above the panel bottom.
            MainMenuButton = new Rect(panel.x + 20f, panel.yMax - 54f, panel.width - 40f, 40f);
            MenuButton(shapes, MainMenuButton, Lang.T("Til hovedmeny (M)", "To the main menu (M)", "Till huvudmenyn (M)"), 20f);
        }

        /// <summary>
        /// Lang.T takes the Norwegian, English and Swedish texts in that order. DrawAbout uses this
        /// one string both to measure the intro height and to draw it, so the measured box fits the
        /// text.
        /// </summary>
        private static string AboutIntro => Lang.T(
            "For o-løpere, gamere og alle andre interesserte som vil ha en virtuell opplevelse i skogen :)",
            "For orienteers, gamers, and everyone else who is interested in a virtual experience in the forest :)",
            "För orienterare, gamers och alla andra intresserade som vill ha en virtuell upplevelse i skogen :)");

        /// <summary>Ett tegn fra tastaturet: skrives inn i det feltet som har fokus — meldingen eller e-posten.</summary>
        private void AboutChar(char c)
        {
            // Control characters such as backspace, enter and tab are ignored here because
            // AboutKeys handles those keys itself. While a send is in progress the fields are
            // frozen.
            if (char.IsControl(c) || aboutSend == SendState.Sending)
                return;
            // Focus 0 is the message and 1 is the e-mail field. The message is capped at 2000
            // characters and the e-mail at 120, and spaces are refused in the e-mail.
            if (aboutFocus == 0)
            {
                if (aboutText.Length < 2000)
                    aboutText += c;
            }
            else if (aboutEmail.Length < 120 && c != ' ')
                aboutEmail += c;
            if (aboutSend != SendState.Sending)
                aboutSend = SendState.Idle;                // rett å skrive på nytt etter feilmelding
        }


        /// <summary>
        /// Handles the About page once per frame in this order: hook text input, Back or Escape,
        /// the link, star clicks, focus changes, and then editing and sending, which are skipped
        /// while a send is running.
        /// </summary>
        private void AboutKeys(Keyboard k)
        {
            // The typing flag makes sure OnText is added to onTextInput only once. Adding it again
            // would make the event call the handler once per subscription.
            if (!typing)
            {
                k.onTextInput += OnText;
                typing = true;
            }
            // Leaving the page returns at once, so no other input is handled in the same frame.
            if (Pressed(k.escapeKey) || Clicked(drawnBack))
            {
                OpenMain();
                return;
            }
            if (aboutLink.Contains(MouseNow()))
                Pointer.Over();
            if (Clicked(aboutLink))
                Application.OpenURL(SiteUrl);
            // Clicking star s sets the rating to s+1, and clicking the star of the current rating
            // clears it to 0. For example, with rating 3, clicking the third star (s=2) gives 0
            // and clicking the fifth gives 5. Any change clears the status line.
            for (int s = 0; s < 5; s++)
                if (Clicked(aboutStarRects[s]))
                {
                    aboutStars = aboutStars == s + 1 ? 0 : s + 1;
                    aboutSend = SendState.Idle;
                }
            // Focus can change even while sending. Tab toggles between 0 and 1.
            if (Clicked(aboutTextBox)) aboutFocus = 0;
            if (Clicked(aboutEmailBox)) aboutFocus = 1;
            if (Pressed(k.tabKey)) aboutFocus = 1 - aboutFocus;
            if (aboutSend == SendState.Sending)
                return;
            bool ctrl = k.ctrlKey.isPressed;
            // Ctrl+Backspace in the message removes the last word and its trailing spaces. In the
            // e-mail field Backspace always removes one character.
            if (Pressed(k.backspaceKey))
            {
                if (aboutFocus == 0 && aboutText.Length > 0)
                    aboutText = aboutText.Substring(0, aboutText.Length - (ctrl ? LastWord(aboutText) : 1));
                if (aboutFocus == 1 && aboutEmail.Length > 0)
                    aboutEmail = aboutEmail.Substring(0, aboutEmail.Length - 1);
            }
            bool enter = Pressed(k.enterKey, k.numpadEnterKey);
            // Plain Enter in the message adds a line break and returns. At the 2000-character
            // limit it does nothing, because the else branch is not reached. Ctrl+Enter in the
            // message, Enter in the e-mail field, or clicking Send submits.
            if (enter && aboutFocus == 0 && !ctrl)
            {
                if (aboutText.Length < 2000)
                {
                    aboutText += "\n";                       // i meldingen — linjeskift hører med i en melding
                    return;
                }
            }
            else if (enter || Clicked(aboutSendButton))
                SendFeedback();
        }

        /// <summary>Lengden på det siste ordet, med mellomrommene etter det, som slettes med Ctrl+Backspace.</summary>
        private static int LastWord(string s)
        {
            // Walks back over trailing whitespace and then over the word before it. For "hei du  "
            // (length 8), cut goes 8→6→4, so 4 is returned and "hei " is left. An empty string
            // gives 0, and an all-space string gives its full length.
            int cut = s.Length;
            while (cut > 0 && char.IsWhiteSpace(s[cut - 1]))
                cut--;
            while (cut > 0 && !char.IsWhiteSpace(s[cut - 1]))
                cut--;
            return s.Length - cut;
        }


        /// <summary>
        /// Checks the trimmed fields before sending. The stored fields keep their untrimmed text if
        /// the check fails.
        /// </summary>
        private void SendFeedback()
        {
            string text = aboutText.Trim(), email = aboutEmail.Trim();
            // A send needs either some text or a star rating.
            if (text.Length == 0 && aboutStars == 0)
            {
                aboutSend = SendState.Missing;
                return;
            }
            if (email.Length > 0 && (email.IndexOf('@') < 1 || email.IndexOf('.', email.IndexOf('@')) < 0))
            {
                aboutSend = SendState.BadEmail;
                aboutFocus = 1;
                return;
            }
            // Sending blocks editing and resubmitting in AboutKeys until the callback sets Sent or
            // Failed.
            aboutSend = SendState.Sending;
            // Only a successful send clears the form and the rating. On failure everything typed
            // is kept so the user can retry.
            Feedback.Send(aboutStars, text, email, ok =>
            {
                aboutSend = ok ? SendState.Sent : SendState.Failed;
                if (!ok)
                    return;
                aboutText = aboutEmail = "";
                aboutStars = 0;
                aboutFocus = 0;
            });
        }



        /// <summary>
        /// Lays out the About page from top to bottom each frame. It measures the wrapped intro
        /// texts, sums them with fixed gaps into the panel height, and centres the panel. It stores
        /// the hit rectangles for AboutKeys, then draws shapes first and labels over them.
        /// </summary>
        private void DrawAbout(Material shapes)
        {
            const float innerW = 716f;
            string t1 = Lang.T(
                "Nesten som et ekte orienteringsløp",
                "Almost like a real orienteering race",
                "Nästan som ett riktigt orienteringslopp");
            string t2 = Lang.T(
                "GameOrient er laget med lidenskap for sporten. Målet er å komme så nær et fysisk orienteringsløp som mulig: Du står på start med kartet i hånden, leser deg gjennom terrenget og velger din egen vei til hver post, akkurat som i skogen.",
                "GameOrient is made with a passion for the sport. The goal is to come as close as possible to a real orienteering race: you stand at the start with the map in your hand, read your way through the terrain and choose your own route to each control, just like in the forest.",
                "GameOrient är gjort med passion för sporten. Målet är att komma så nära ett fysiskt orienteringslopp som möjligt: Du står på start med kartan i handen, läser dig genom terrängen och väljer din egen väg till varje kontroll, precis som i skogen.");
            string t3 = Lang.T(
                "Spillet er også god mental trening når det er vinter, is og snø og forholdene ute ikke egner seg for fysiske orienteringsløp.",
                "The game is also good mental training in winter, when ice and snow make the conditions outside unfit for real orienteering races.",
                "Spelet är också bra mental träning när det är vinter, is och snö och förhållandena ute inte passar för fysiska orienteringslopp.");
            // Leaves 26 px of padding on each side inside the intro box, which matches the
            // introBox.x + 26 used by the text labels.
            float textW = innerW - 52f;
            float h2 = Gfx.Tall(t2, 17f, textW);
            float h3 = Gfx.Tall(t3, 17f, textW);
            string intro = Lang.T(
                "Dette er en demo som virker til og med " + Demo.LastDayText,
                "This is a demo that works until " + Demo.LastDayText,
                "Det här är en demo som fungerar till och med " + Demo.LastDayText);
            float hIntro = Gfx.Tall(AboutIntro, 15f, textW);
            // The box height matches the text offsets below: 20 top + 36 title + 8 gap = 64 to the
            // first paragraph, then h2, 10, h3, 14, the intro height, and 22 bottom.
            float boxH = 64f + h2 + 10f + h3 + 14f + hIntro + 22f;
            float panelH = 76f + boxH + 14f + 26f + 28f + 18f + 26f + 34f + 40f + 28f + AboutTextH + 14f + 28f
                           + AboutEmailH + 10f + 40f + 30f + 84f;
            // Centred horizontally across MapView.Width and vertically in a 1080 px height, with
            // at least 12 px at the top. For example, panelH 900 gives a top of 90.
            Rect panel = new Rect((MapView.Width - AboutW) / 2f, Mathf.Max(12f, (1080f - panelH) / 2f), AboutW, panelH);
            float lx = panel.x + 32f;
            float y = panel.y + 76f;
            Rect introBox = new Rect(lx, y, innerW, boxH);
            y += boxH + 14f;
            float titleY = introBox.y + 20f;
            float t2Y = titleY + 36f + 8f;
            float t3Y = t2Y + h2 + 10f;
            float introY = t3Y + h3 + 14f;
            float demoY = y;
            y += 26f;
            float linkY = y;
            y += 28f;
            float lineY = y + 9f;
            y += 44f;
            float feedbackY = y;
            y += 34f;
            float starsY = y;
            y += 40f;
            float textHintY = y;
            y += 28f;
            aboutTextBox = new Rect(lx, y, innerW, AboutTextH);
            y += 164f;
            float emailHintY = y;
            y += 28f;
            aboutEmailBox = new Rect(lx, y, innerW, AboutEmailH);
            y += 48f;
            float enterHintY = y;
            y += 40f;
            float statusY = y;
            // The back and send buttons are stored for AboutKeys. The send button is 240×50 and
            // anchored 28 px from the right and 72 px above the panel bottom.
            drawnBack = BackButton(panel, true);
            aboutSendButton = new Rect(panel.xMax - 28f - 240f, panel.yMax - 72f, 240f, 50f);

            string stars = Lang.T("Hvor godt liker du spillet?", "How much do you like the game?", "Hur mycket gillar du spelet?");
            // The stars start 18 px after the measured bold question, so they follow the text
            // width in every language. Each is 38 px wide, on a 40 px step.
            float starX = lx + Gfx.Measure(stars, 16f, bold: true).x + 18f;
            int hovered = -1;
            for (int i = 0; i < 5; i++)
            {
                aboutStarRects[i] = new Rect(starX + i * 40f, starsY - 4f, 38f, 38f);
                if (aboutStarRects[i].Contains(MouseNow()))
                {
                    hovered = i;
                    Pointer.Over();
                }
            }
            if (aboutTextBox.Contains(MouseNow()) || aboutEmailBox.Contains(MouseNow()))
                Pointer.Over();

            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);
            Gfx.RoundRect(introBox, 10f, WithAlpha(Gfx.Purple, 18), 15);
            Gfx.Fill(new Rect(introBox.center.x - 40f, titleY + 39f, 80f, 2f), WithAlpha(Gfx.Purple, 110));
            Gfx.Fill(new Rect(lx, lineY, innerW, 1.5f), WithAlpha(Gfx.Purple, 60));
            // While a star is hovered, the preview lights up to that star; otherwise it shows the
            // saved rating. With rating 2 and star index 3 hovered, 4 stars are lit: indices 0–1
            // in full gold, 2–3 in the paler translucent gold, and 4 stays grey.
            int shown = hovered >= 0 ? hovered + 1 : aboutStars;
            for (int i = 0; i < 5; i++)
                Star(aboutStarRects[i].center, 16f,
                     i < shown
                         ? hovered >= 0 && i >= aboutStars ? new Color32(250, 205, 70, 200) : new Color32(245, 180, 20, 255)
                         : new Color32(200, 196, 185, 255));
            // Both fields are white rounded boxes. The focused one gets a thicker purple outline.
            foreach ((Rect box, int field) in new[] { (aboutTextBox, 0), (aboutEmailBox, 1) })
            {
                Gfx.RoundRect(box, 7f, Color.white, 15);
                Gfx.RoundOutline(box, 7f, aboutFocus == field ? 2.5f : 1.2f,
                                 aboutFocus == field ? Gfx.Purple : (Color)new Color32(170, 165, 150, 255));
            }
            Gfx.End();

            // Labels are drawn after End so they appear above the panel and boxes.
            Gfx.Label(new Rect(panel.x + 24f, panel.y + 16f, 732f, 40f), PageHead(Page.About), 26.7f, Gfx.Purple, bold: true);
            Gfx.Label(new Rect(introBox.x + 26f, titleY, textW, 34f), t1, 24f, Gfx.Purple, bold: true, align: TextAnchor.MiddleCenter);
            Gfx.Label(new Rect(introBox.x + 26f, t2Y, textW, h2 + 4f), t2, 17f, Gfx.Ink, align: TextAnchor.UpperCenter, wrap: true);
            Gfx.Label(new Rect(introBox.x + 26f, t3Y, textW, h3 + 4f), t3, 17f, Gfx.Ink, align: TextAnchor.UpperCenter, wrap: true);
            Gfx.Label(new Rect(introBox.x + 26f, introY, textW, hIntro + 4f), AboutIntro, 15f, Gfx.Hint, align: TextAnchor.UpperCenter, wrap: true, italic: true);
            Gfx.Label(new Rect(lx, demoY, innerW, 26f), intro, 15f, Gfx.Purple, bold: true, align: TextAnchor.MiddleCenter);

            // The link rectangle is the measured width of the URL, centred under the intro box.
            // AboutKeys uses it for hover and clicks, and the underline is a 1.5 px fill drawn
            // just below the text centre.
            Vector2 at = Gfx.Measure(SiteUrl, 16f, bold: true);
            aboutLink = new Rect(introBox.center.x - at.x / 2f, linkY, at.x, 26f);
            Color linkCol = aboutLink.Contains(MouseNow()) ? Gfx.Ink : (Color)new Color32(30, 90, 200, 255);
            Gfx.Label(aboutLink, SiteUrl, 16f, linkCol, bold: true, align: TextAnchor.MiddleCenter);
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(aboutLink.x, aboutLink.center.y + 8.8f, aboutLink.width, 1.5f), linkCol);
            Gfx.End();

            Gfx.Label(new Rect(lx, feedbackY, innerW, 30f), Lang.T("Gi oss en tilbakemelding", "Give us your feedback", "Ge oss din återkoppling"), 20f, Gfx.Ink, bold: true);

            Gfx.Label(new Rect(lx, starsY, innerW, 30f), stars, 16f, Gfx.Ink, bold: true, align: TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(lx, textHintY, innerW, 24f), Lang.T(
                "Hva vil du si til oss? Ris, ros, ønsker eller feil du har funnet.",
                "What would you like to tell us? Praise, criticism, wishes or bugs you have found.",
                "Vad vill du säga till oss? Ris, ros, önskemål eller fel du har hittat."), 15f, Gfx.Hint);
            Gfx.Label(new Rect(lx, emailHintY, innerW, 24f), Lang.T(
                "Din e-post, bare hvis du vil ha svar (valgfritt)",
                "Your email, only if you would like an answer (optional)",
                "Din e-post, bara om du vill ha svar (valfritt)"), 15f, Gfx.Hint);
            // The cursor is visible for 0.55 s of each second. Unscaled time keeps it blinking
            // even when the game's time scale is changed.
            bool blink = Time.unscaledTime % 1f < 0.55f;
            Rect textArea = new Rect(aboutTextBox.x + 10f, aboutTextBox.y + 8f, aboutTextBox.width - 20f, aboutTextBox.height - 16f);
            string shownText = aboutText + (aboutFocus == 0 & blink ? "|" : "");
            // The placeholder replaces the message only when the message is empty and not focused.
            if (aboutText.Length == 0 && aboutFocus != 0)
                Gfx.Label(textArea, Lang.T("Klikk her og skriv …",
                                           "Click here and write …",
                                           "Klicka här och skriv …"), 16f, Gfx.Hint);
            else
            {
                // When the text is too tall, leading characters are dropped in steps of one eighth
                // of what remains, at least 1, until it fits. Then "… " is prefixed. Because the
                // cursor is part of shownText, the end of the text stays visible.
                int from = 0;
                while (from < shownText.Length && Gfx.Tall(shownText.Substring(from), 16f, textArea.width) > textArea.height)
                    from += Mathf.Max(1, (shownText.Length - from) / 8);
                Gfx.Label(textArea, (from > 0 ? "… " : "") + shownText.Substring(Mathf.Min(from, shownText.Length)),
                          16f, Gfx.Ink, wrap: true, align: TextAnchor.UpperLeft);
            }
            // The e-mail is drawn on one unwrapped line, vertically centred in its box.
            Gfx.Label(new Rect(aboutEmailBox.x + 10f, aboutEmailBox.y, aboutEmailBox.width - 20f, aboutEmailBox.height),
                      aboutEmail + (aboutFocus == 1 & blink ? "|" : ""), 16f, Gfx.Ink,
                      align: TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(lx, enterHintY, innerW, 40f),
                      Lang.T("Enter gir ny linje, Ctrl+Enter sender.",
                             "Enter gives a new line, Ctrl+Enter sends.",
                             "Enter ger ny rad, Ctrl+Enter skickar."),
                      13f, Gfx.Hint, wrap: true);

            // The Idle state maps to an empty string, and then no status line is drawn.
            string feedbackStatus = aboutSend switch
            {
                SendState.Sending       => Lang.T("Sender …", "Sending …", "Skickar …"),
                SendState.Sent          => Lang.T("Takk! Tilbakemeldingen er sendt.",
                                                  "Thank you! Your feedback has been sent.",
                                                  "Tack! Din återkoppling har skickats."),
                SendState.Failed        => Lang.T("Kunne ikke sende nå. Sjekk nettet og prøv igjen.",
                                                  "Could not send now. Check the internet and try again.",
                                                  "Kunde inte skicka nu. Kontrollera internet och försök igen."),
                SendState.Missing       => Lang.T("Velg stjerner eller skriv noe først.",
                                                  "Choose stars or write something first.",
                                                  "Välj stjärnor eller skriv något först."),
                SendState.BadEmail      => Lang.T("E-postadressen ser ikke riktig ut.",
                                                  "The email address does not look right.",
                                                  "E-postadressen ser inte rätt ut."),
                _                       => "",
            };
            if (feedbackStatus != "")
            {
                // The status colour is green for Sent, ink for Sending, and purple for the error
                // states.
                Gfx.Label(new Rect(lx, statusY, innerW, 28f), feedbackStatus,
                          17f, aboutSend == SendState.Sent ? (Color)new Color32(30, 140, 55, 255) : aboutSend == SendState.Sending ? Gfx.Ink : Gfx.Purple, bold: true);
            }

            MenuButton(shapes, drawnBack, BackLabel, 20f);
            MenuButton(shapes, aboutSendButton, aboutSend == SendState.Sending
                                              ? Lang.T("Sender …", "Sending …", "Skickar …")
                                              : Lang.T("Send", "Send", "Skicka"), 20f);
        }

        /// <summary>
        /// Builds 10 points that alternate between radius r and 0.45·r, 36° apart. The first point
        /// is at angle −π/2, which is offset (0, −r) from the centre. The star is then filled as a
        /// fan of 10 triangles from the centre.
        /// </summary>
        private static void Star(Vector2 c, float r, Color col)
        {
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float ang = -Mathf.PI / 2 + i * Mathf.PI / 5;
                float rad = i % 2 == 0 ? r : r * 0.45f;
                pts[i] = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rad;
            }
            for (int i = 0; i < 10; i++)
                Gfx.Tri(c, pts[i], pts[(i + 1) % 10], col);
        }

        private void OpenAvoid()
        {
            // Tries the course's map slot first and falls back to slot 0. If neither has a map,
            // the page does not change.
            if (!AvoidLoad(CourseMap) && !AvoidLoad(0))
                return;
            avNote = null;
            Open(Page.Avoid);
        }

        /// <summary>Henter kartet i plassen og områdene løypa skal unngå på det, og nullstiller tegning og visning.</summary>
        private bool AvoidLoad(int slot)
        {
            // An empty slot returns false before any editor state is touched.
            MapInfo map = SlotMap(slot);
            if (map == null)
                return false;
            avSlot = slot;
            avSeed = map.Seed;
            avName = map.Name;
            // Each polygon array is cloned, so editing avAreas does not change the arrays returned
            // by Avoid.For.
            avAreas = Avoid.For(avSeed).Select(area => (PointF[])area.Clone()).ToList();
            avDraft.Clear();
            // Resets the view to the whole map, with zoom 1 and the centre at the middle, and
            // clears any drag.
            avZoom = 1f;
            avMid = new Vector2(0.5f, 0.5f);
            avPress = avLast = null;
            avDragging = avChanged = false;
            return true;
        }

        private static List<int> AvoidSlots()
        {
            // Lists slots 0–9 that hold a map, then slot 10 if RealThere is set.
            var slots = new List<int>();
            for (int slot = 0; slot < 10; slot++)
            {
                if (Maps.At(slot) != null)
                    slots.Add(slot);
            }
            if (RealThere)
                slots.Add(10);
            return slots;
        }

        /// <summary>Radene i kartlisten til høyre, med en skillestrek mellom gruppene. Gir y under siste rad.</summary>
        private float AvoidRows(List<(int slot, Rect row)> rows, List<Rect> lines)
        {
            // Slots are grouped as 0–4, 5–9 and 10. A separator is added each time the group
            // changes. Rows are 27 px high on a 30 px step, and a separator adds 12 px. For slots
            // 0, 2, 6 and 10, rows start at 32, 62, 104 and 146 below side.y, and 176 is returned.
            Rect side = AvoidSide;
            float w = Math.Min(side.width, 420f);
            float y = side.y + 32f;
            int group = 0;
            foreach (int slot in AvoidSlots())
            {
                int g = slot == 10 ? 2 : slot >= 5 ? 1 : 0;
                if (g != group)
                {
                    lines.Add(new Rect(side.x + 6f, y + 5f, w - 12f, 1.5f));
                    y += 12f;
                    group = g;
                }
                rows.Add((slot, new Rect(side.x, y, w, 27f)));
                y += 30f;
            }
            return y;
        }

        private void AvoidSwitch(int slot)
        {
            // Choosing the current map does nothing. A draft with at least 3 points is kept as an
            // area, and a shorter draft is discarded.
            if (slot == avSlot)
                return;
            if (avDraft.Count >= 3)
                AvoidCloseDraft();
            else
                avDraft.Clear();
            string saved = null;
            // Unsaved changes are written before the new map loads. If saving fails, the editor
            // stays on the current map and shows the error.
            if (avChanged)
            {
                string error = Avoid.Save(avSeed, avAreas);
                if (error != null)
                {
                    avNote = Lang.T("Kunne ikke lagre: ", "Could not save: ", "Kunde inte spara: ") + error;
                    return;
                }
                saved = Lang.T($"Lagret {avAreas.Count} område(r) på {avName}.",
                               $"Saved {avAreas.Count} area(s) on {avName}.",
                               $"Sparade {avAreas.Count} område(n) på {avName}.");
            }
            AvoidLoad(slot);
            // The note is set after loading. When nothing was saved it is null, which clears the
            // old note.
            avNote = saved;
        }

        /// <summary>Kartet i verktøyet, et kvadrat til venstre på skjermen.</summary>
        private static Rect AvoidMap
        {
            // A fixed 960 px square placed at (40, 60).
            get
            {
                float size = 960f;
                return new Rect(40f, 60f, size, size);
            }
        }

        /// <summary>Feltet til høyre for kartet, med listen over kartene.</summary>
        private static Rect AvoidSide
        {
            get
            {
                Rect map = AvoidMap;
                // Takes the width to the right of the map, with a 30 px gap and a 40 px right
                // margin.
                return new Rect(map.xMax + 30f, map.y, MapView.Width - map.xMax - 70f, map.height);
            }
        }

        /// <summary>
        /// World coordinates run from 0 to 3600 on each axis and are divided into the 0–1 range.
        /// avMid is the normalised point shown at the map centre, and avZoom scales around it. At
        /// zoom 1 with mid 0.5, world (0, 0) lands on the map corner (40, 60) and (1800, 1800) on
        /// the centre. AvToWorld is the exact inverse.
        /// </summary>
        private Vector2 AvToScreen(PointF p)
        {
            Rect map = AvoidMap;
            return new Vector2(map.center.x + (p.X / 3600f - avMid.x) * avZoom * map.width,
                               map.center.y + (p.Y / 3600f - avMid.y) * avZoom * map.height);
        }

        private PointF AvToWorld(Vector2 p)
        {
            Rect map = AvoidMap;
            return new PointF((avMid.x + (p.x - map.center.x) / map.width / avZoom) * 3600f,
                              (avMid.y + (p.y - map.center.y) / map.height / avZoom) * 3600f);
        }

        /// <summary>
        /// Handles the editor in this order: Save and Cancel buttons, map rows, keys, then the
        /// mouse. Each handled button or row returns at once.
        /// </summary>
        private void AvoidKeys(Keyboard k)
        {
            Rect map = AvoidMap;
            Mouse mouse = Mouse.current;
            Vector2 at = MouseNow();
            bool over = map.Contains(at);
            if (Clicked(avSave))
            {
                AvoidClose(true);
                return;
            }
            if (Clicked(avCancel))
            {
                AvoidClose(false);
                return;
            }
            var rows = new List<(int slot, Rect row)>();
            // The rows are rebuilt with the same layout that is drawn. The separator lines are not
            // needed here.
            AvoidRows(rows, new List<Rect>());
            foreach ((int slot, Rect row) in rows)
            {
                if (Clicked(row))
                {
                    AvoidSwitch(slot);
                    return;
                }
            }
            // The first Escape drops an unfinished draft. Escape with no draft saves and leaves.
            if (k.escapeKey.wasPressedThisFrame)
            {
                if (avDraft.Count > 0)
                {
                    avDraft.Clear();
                    return;
                }
                AvoidClose(true);
                return;
            }
            if (k.backspaceKey.wasPressedThisFrame && avDraft.Count > 0)
                avDraft.RemoveAt(avDraft.Count - 1);
            if ((k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) && avDraft.Count >= 3)
                AvoidCloseDraft();
            if (mouse == null)
                return;
            // Zooms around the cursor, so the map point under it stays fixed. For example, going
            // from zoom 1 to 1.25 with mid 0.5 and the cursor 0.25 right of centre, the focus is
            // 0.75 and the new mid is 0.75 − 0.2 = 0.55. Zoom stays between 1 and 16.
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll != 0f && over)
            {
                Vector2 rel = (at - map.center) / map.width;
                Vector2 focus = avMid + rel / avZoom;
                avZoom = Mathf.Clamp(avZoom * (scroll > 0f ? 1.25f : 0.8f), 1f, 16f);
                avMid = focus - rel / avZoom;
            }
            if (mouse.leftButton.wasPressedThisFrame && over)
            {
                avPress = avLast = at;
                avDragging = false;
            }
            // Moving more than 6 px from the press turns it into a drag. The drag pans by the
            // mouse movement converted to normalised map units.
            if (avPress is Vector2 press && mouse.leftButton.isPressed)
            {
                if (!avDragging && (at - press).magnitude > 6f)
                    avDragging = true;
                if (avDragging && avLast is Vector2 last)
                    avMid -= (at - last) / map.width / avZoom;
                avLast = at;
            }
            // A release without dragging, inside the map, adds a point. If the draft already has 3
            // or more points and the release is within 10 px of its first point on screen, the
            // draft is closed instead.
            if (avPress.HasValue && mouse.leftButton.wasReleasedThisFrame)
            {
                if (!avDragging && over)
                {
                    if (avDraft.Count >= 3 && (AvToScreen(avDraft[0]) - at).magnitude < 10f)
                        AvoidCloseDraft();
                    else
                        avDraft.Add(AvToWorld(at));
                }
                avPress = avLast = null;
                avDragging = false;
            }
            // Right-click deletes the last-drawn area that contains the point, but only when no
            // draft is in progress.
            if (mouse.rightButton.wasPressedThisFrame && over && avDraft.Count == 0)
            {
                PointF world = AvToWorld(at);
                int hit = avAreas.FindLastIndex(area => Course.Inside(new[] { area }, world));
                if (hit >= 0)
                {
                    avAreas.RemoveAt(hit);
                    avChanged = true;
                    avNote = Lang.T("Området er slettet.", "The area is deleted.", "Området är raderat.");
                }
            }
            // Keeps the view inside the map. At zoom 2, half is 0.25, so mid stays in [0.25,
            // 0.75]. At zoom 1, mid is forced to 0.5.
            float half = 0.5f / avZoom;
            avMid = new Vector2(Mathf.Clamp(avMid.x, half, 1f - half), Mathf.Clamp(avMid.y, half, 1f - half));
        }

        /// <summary>
        /// Copies the draft into a new area. Callers only call this with at least 3 points; the
        /// method itself does not check.
        /// </summary>
        private void AvoidCloseDraft()
        {
            avAreas.Add(avDraft.ToArray());
            avDraft.Clear();
            avChanged = true;
            avNote = Lang.T("Området er laget.", "The area is made.", "Området är skapat.");
        }

        /// <summary>
        /// Saving writes only when something changed. On an error it stays on the page with the
        /// message. Leaving without saving drops the in-memory edits. Either way the draft is
        /// cleared and the Developer page opens.
        /// </summary>
        private void AvoidClose(bool save)
        {
            if (save && avChanged)
            {
                string error = Avoid.Save(avSeed, avAreas);
                if (error != null)
                {
                    avNote = Lang.T("Kunne ikke lagre: ", "Could not save: ", "Kunde inte spara: ") + error;
                    return;
                }
                devNote = Lang.T($"Lagret: {avAreas.Count} område(r) løypa skal unngå på {avName}.",
                                 $"Saved: {avAreas.Count} area(s) for the course to avoid on {avName}.",
                                 $"Sparat: {avAreas.Count} område(n) banan ska undvika på {avName}.");
            }
            avDraft.Clear();
            Open(Page.Developer);
        }
    }
}

/*
 * Draws and handles the menu's information pages: the language flags, the tabbed help guide, the
 * first tips, the jump, reset and quit confirmations, the privacy text, the developer list and the
 * card that starts a walk. Each page has a Draw method that lays out rectangles from fixed
 * game-size pixel numbers and stores the clickable ones in the shared fields drawnTabs, drawnRows
 * and drawnBack. The matching Keys method reads those fields on a later frame to turn clicks and
 * keys into page changes or actions. Shape drawing is always wrapped in Gfx.Begin and Gfx.End, and
 * text labels go on afterwards so they sit on top. Guide and tip texts come in three languages and
 * are picked through Lang on each access.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    /// <summary>
    /// The menu system. Everything here is drawn in code.
    /// </summary>
    internal sealed partial class Menus
    {
        /// <summary>
        /// The three flags of the language choice: Norwegian, Swedish and English.
        /// The one in use is underlined, the others are washed pale.
        /// </summary>
        private void DrawFlags()
        {
            // The mouse is read once so that every flag's hover test in this frame uses the same
            // position.
            Vector2 mouse = MouseNow();
            Rect no = NorwayFlag;
            Rect sv = SwedenFlag;
            Rect en = BritainFlag;

            // Bokmål: red with a blue cross fimbriated in white.
            float u = no.height / 16f;
            // One unit u is a sixteenth of the flag's height: the white band is 4 units wide
            // starting at 6, and the blue band is 2 units wide starting at 7, so the blue sits
            // centred on the white. The base is filled first, and each later fill paints over it.
            Gfx.Fill(no, new Color32(0xBA, 0x0C, 0x2F, 0xFF));
            Gfx.Fill(new Rect(no.x + 6f * u, no.y, 4f * u, no.height), Color.white);
            Gfx.Fill(new Rect(no.x, no.y + 6f * u, no.width, 4f * u), Color.white);
            Gfx.Fill(new Rect(no.x + 7f * u, no.y, 2f * u, no.height), new Color32(0x00, 0x20, 0x5B, 0xFF));
            Gfx.Fill(new Rect(no.x, no.y + 7f * u, no.width, 2f * u), new Color32(0x00, 0x20, 0x5B, 0xFF));

            // Svenska: blue with the yellow cross.
            float v = sv.height / 10f;
            // Here one unit is a tenth of the height: the upright bar spans units 5 to 7 across
            // and the crossbar spans units 4 to 6 down.
            Gfx.Fill(sv, new Color32(0x00, 0x6A, 0xA7, 0xFF));
            Gfx.Fill(new Rect(sv.x + 5f * v, sv.y, 2f * v, sv.height), new Color32(0xFE, 0xCC, 0x00, 0xFF));
            Gfx.Fill(new Rect(sv.x, sv.y + 4f * v, sv.width, 2f * v), new Color32(0xFE, 0xCC, 0x00, 0xFF));

            // English: a thin oblique cross in red on blue, white behind it.
            float w = en.height / 30f;
            // One unit w is a thirtieth of the height; the diagonals, then the straight cross, are
            // laid over the blue base in that order.
            Gfx.Fill(en, new Color32(0x01, 0x21, 0x69, 0xFF));
            // The two corner-to-corner strokes: top-left to bottom-right, and bottom-left to
            // top-right.
            Vector2[][] strokes =
            {
                new[] { new Vector2(en.xMin, en.yMin), new Vector2(en.xMax, en.yMax) },
                new[] { new Vector2(en.xMin, en.yMax), new Vector2(en.xMax, en.yMin) },
            };
            foreach (Vector2[] s in strokes)
            {
                // Each diagonal is drawn white 6 units wide and then red 2 units wide on top,
                // leaving a white edge on both sides of the red.
                Gfx.Line(en, s[0], s[1], 6f * w, Color.white);
                Gfx.Line(en, s[0], s[1], 2f * w, new Color32(0xC8, 0x10, 0x2E, 0xFF));
            }
            // The straight cross comes after the diagonals so that it covers them at the centre:
            // white 10 units wide, then red 6 units wide, centred on the flag's middle.
            Gfx.Fill(new Rect(en.center.x - 5f * w, en.y, 10f * w, en.height), Color.white);
            Gfx.Fill(new Rect(en.x, en.center.y - 5f * w, en.width, 10f * w), Color.white);
            Gfx.Fill(new Rect(en.center.x - 3f * w, en.y, 6f * w, en.height), new Color32(0xC8, 0x10, 0x2E, 0xFF));
            Gfx.Fill(new Rect(en.x, en.center.y - 3f * w, en.width, 6f * w), new Color32(0xC8, 0x10, 0x2E, 0xFF));

            // Norwegian counts as chosen only when Lang.Code is exactly "no"; the other two use
            // Lang's own flags.
            foreach ((Rect flag, bool chosen) in new[] { (no, Lang.Code == "no"), (sv, Lang.Swedish), (en, Lang.English) })
            {
                if (!chosen)
                {
                    // A white wash pales every flag not in use, and a hovered one gets a thinner
                    // wash (0.25 instead of 0.55 alpha), so more of its colour shows through.
                    Gfx.Fill(flag, new Color(1f, 1f, 1f, flag.Contains(mouse) ? 0.25f : 0.55f));
                }
                // Every flag gets the same thin outline, whether it is chosen or not.
                Gfx.Outline(flag, 1f, new Color32(0x78, 0x73, 0x69, 0xFF));
                // An under-line marks the tongue in use.
                if (chosen)
                {
                    // The underline sits a sixth of the flag's height below its lower edge and is
                    // 3 pixels tall.
                    Gfx.Fill(new Rect(flag.x, flag.yMax + flag.height / 6f, flag.width, 3f), Gfx.Purple);
                }
            }
        }

        // --------------------------------------------------------------- help screen

        /// <summary>The guide in the language in use, without the Steam race sentences when there are no Steam races.</summary>
        private static (string tab, (string head, string tip)[] rows)[] Guide =>
            SteamRaces ? GuideAll : WithoutSteam(GuideAll);

        /// <summary>
        /// Norwegian is the fallback whenever neither English nor Swedish is set.
        /// </summary>
        private static (string tab, (string head, string tip)[] rows)[] GuideAll =>
            Lang.English ? GuideEn : Lang.Swedish ? GuideSv : GuideNo;

        /// <summary>
        /// Cuts every tip short where it starts talking about races on Steam,
        /// wherever in the guide it sits.
        /// </summary>
        private static (string tab, (string head, string tip)[] rows)[] WithoutSteam((string tab, (string head, string tip)[] rows)[] g) =>
            g.Select(t => (t.tab, t.rows.Select(p =>
            {
                // The marker phrases are tried in this order, and the first one found cuts the
                // tip; its leading space means the space before it is dropped too. A tip with none
                // of them is returned unchanged.
                foreach (string s in new[] { " Konkurranse på Steam: fem", " Race on Steam: five", " Tävling på Steam: fem" })
                {
                    // Ordinal matching compares the characters exactly, with no culture rules.
                    int i = p.tip.IndexOf(s, StringComparison.Ordinal);
                    if (i >= 0) return (p.head, p.tip.Substring(0, i));
                }
                return p;
            }).ToArray())).ToArray();

        /// <summary>How wide a tip runs, in game-size pixels.</summary>
        private static float GuideText => 622f;

        /// <summary>How tall one row on the guide is, whichever screen is asking.</summary>
        private static float GuidePartH((string head, string tip) p) =>
            Math.Max(Gfx.Tall(p.head, 14.7f, GuideHeadW, bold: true), Gfx.Tall(p.tip, 14f, GuideText)) + 12f;

        /// <summary>
        /// Moves between guide tabs with the arrow keys or A and D, selects a tab by clicking it,
        /// and returns to the main menu.
        /// </summary>
        private void HelpKeys(Keyboard k)
        {
            int count = Guide.Length;
            // Right or D gives +1 and left or A gives −1; when both are pressed, right wins.
            int dir = Pressed(k.rightArrowKey, k.dKey) ? 1 : Pressed(k.leftArrowKey, k.aKey) ? -1 : 0;
            // The double modulo keeps the index in range when it goes below zero: with 4 tabs, tab
            // 0 and dir −1 gives ((−1 % 4) + 4) % 4 = 3, so the selection wraps to the last tab.
            helpTab = ((helpTab + dir) % count + count) % count;

            // drawnTabs comes from the last DrawHelp, so the loop is bounded by both its length
            // and the current tab count.
            for (int i = 0; i < drawnTabs.Length && i < count; i++)
            {
                if (Clicked(drawnTabs[i])) helpTab = i;
            }
            // Escape, Backspace, Enter or the back button all leave the guide.
            if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey) || Clicked(drawnBack)) OpenMain();
        }

        private void DrawHelp(Material shapes)
        {
            // The height is taken from the tallest tab, the largest sum of row heights among all
            // tabs, so the window keeps one size while the player switches tabs.
            float rawW = Guide.Max(g => g.rows.Sum(GuidePartH));
            // The fixed parts are 118 pixels of header and tabs, 34 of space and 84 for the back
            // button, and the whole is capped at 1056. For example, rows totalling 500 give 736,
            // and the box starts at (1080 − 736) / 2 = 172.
            float height = Math.Min(118f + rawW + 34f + 84f, 1056f);
            // The box is centred in the 1080-pixel-high screen, but its top never goes above 12.
            Rect box = new Rect((MapView.Width - GuideW) / 2f, Math.Max(12f, (1080f - height) / 2f), GuideW, height);

            // The tabs share the width of the rule below them, six pixels apart.
            int count = Guide.Length;
            // The tabs split the 816-pixel rule with 6-pixel gaps; with 4 tabs each is (816 − 18)
            // / 4 = 199.5 wide.
            float tabW = (816f - (count - 1) * 6) / count;
            // The tab rectangles are rebuilt every frame so that HelpKeys tests clicks against
            // what was last drawn.
            drawnTabs = new Rect[count];
            for (int i = 0; i < count; i++)
            {
                drawnTabs[i] = new Rect(box.x + 22f + i * (tabW + 6f), box.y + 58f, tabW, 40f);
            }
            Vector2 mouse = MouseNow();

            Gfx.Begin(shapes);
            Gfx.Panel(box, 245);
            for (int i = 0; i < count; i++)
            {
                bool chosen = i == helpTab;
                bool hot = !chosen && drawnTabs[i].Contains(mouse);
                // The chosen tab is filled purple, a hovered tab gets one pale tint, and the rest
                // get another.
                Gfx.Fill(drawnTabs[i], chosen ? Gfx.Purple : hot ? (Color)new Color32(0xE1, 0xD7, 0xE4, 0xFF) : (Color)new Color32(0xE4, 0xE0, 0xD4, 0xFF));
            }
            // The rule runs right under the tabs, at 58 + 40 pixels from the top.
            Gfx.Fill(new Rect(box.x + 22f, box.y + 58f + 40f, 816f, 3f), Gfx.Purple);
            Gfx.End();

            // The title is the main menu's item 10 with its number, so it matches the entry that
            // opened this page.
            Gfx.Label(new Rect(box.x + 22f, box.y + 14f, 816f, 36f), Num(10) + ". " + Items[10], 24f, Gfx.Purple, true);
            // Chosen tab text is white, so it stands out on the purple fill.
            for (int i = 0; i < count; i++) Gfx.Label(drawnTabs[i], Guide[i].tab, 14f, i == helpTab ? Color.white : Gfx.Ink, true, TextAnchor.MiddleCenter);

            // The rows start 20 pixels below the tab strip.
            float y = box.y + 58f + 40f + 20f;
            foreach ((string line1, string tip) in Guide[helpTab].rows)
            {
                // Each row is measured with the same GuidePartH used for the box height, so the
                // drawn rows add up to the height that was reserved.
                float rowH = GuidePartH((line1, tip));
                // The head goes in the left column at GuideHeadW, and the tip goes 12 pixels to
                // its right at GuideText width.
                Gfx.Label(new Rect(box.x + 28f, y, GuideHeadW, rowH), line1, 14.7f, Gfx.Purple, true, wrap: true);
                Gfx.Label(new Rect(box.x + 28f + GuideHeadW + 12f, y, GuideText, rowH), tip, 14f, Gfx.Ink, wrap: true);
                y += rowH;
            }

            // The back button is placed from the finished box, and its rectangle is kept for
            // HelpKeys.
            drawnBack = BackButton(box, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        }

        // -------------------------------------------------------------- the first tips

        /// <summary>The first tips, in the language in use.</summary>
        private static (string line1, string tip)[] Tips =>
            Lang.English ? TipsEn : Lang.Swedish ? TipsSv : TipsNo;

        /// <summary>
        /// Leaving the tips marks them as seen and goes on to the demo page instead of returning to
        /// the main menu.
        /// </summary>
        private void TipsKeys(Keyboard k)
        {
            if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey) || Clicked(drawnBack))
            {
                // The settings file is written only the first time, while TipsDone is still false;
                // with no Settings object, nothing is stored.
                if (Settings != null && !Settings.TipsDone)
                {
                    Settings.TipsDone = true;
                    Settings.Save();
                }
                // Mastery.Tips is called on every exit from this page, before the demo page opens.
                Mastery.Tips();
                Open(Page.Demo);
            }
        }

        /// <summary>
        /// Every tip, over as many lines as it needs, in a window as tall as the
        /// tips make it, up to the height of the screen.
        /// </summary>
        private void DrawTips(Material shapes)
        {
            // Unlike the guide, there is one list here, so the height is simply the sum of its
            // rows.
            float rawW = Tips.Sum(GuidePartH);

            // The 78-pixel header is the guide's 118 without the 40-pixel tab strip; the other
            // parts and the 1056 cap are the same.
            float height = Math.Min(78f + rawW + 34f + 84f, 1056f);
            Rect box = new Rect((MapView.Width - GuideW) / 2f, Math.Max(12f, (1080f - height) / 2f), GuideW, height);

            Gfx.Begin(shapes);
            Gfx.Panel(box, 245);
            // The rule sits at the height where the guide's tabs begin, since there are no tabs
            // here.
            Gfx.Fill(new Rect(box.x + 22f, box.y + 58f, 816f, 3f), Gfx.Purple);
            Gfx.End();

            Gfx.Label(new Rect(box.x + 22f, box.y + 14f, 816f, 36f), DemoTitle(Page.Tips), 24f, Gfx.Purple, true);

            // The rows start 20 pixels under the rule, laid out the same way as in DrawHelp.
            float y = box.y + 58f + 20f;
            foreach ((string line1, string tip) in Tips)
            {
                float rowH = GuidePartH((line1, tip));
                Gfx.Label(new Rect(box.x + 28f, y, GuideHeadW, rowH), line1, 14.7f, Gfx.Purple, true, wrap: true);
                Gfx.Label(new Rect(box.x + 28f + GuideHeadW + 12f, y, GuideText, rowH), tip, 14f, Gfx.Ink, wrap: true);
                y += rowH;
            }

            drawnBack = BackButton(box, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        }

        // ----------------------------------------------------------- settings pages

        private void DrawJump(Material shapes)
        {
            // The jump page has a fixed size, centred across the width with its top at 375.
            Rect pageRect = new Rect((MapView.Width - 620f) / 2f, 375f, 620f, 330f);
            Rect jumpRow = new Rect(pageRect.x + 14f, pageRect.y + 74f, 592f, 40f);
            // The action button sits 28 pixels in from the right edge and 72 up from the bottom.
            Rect reqRow = new Rect(pageRect.xMax - 28f - 240f, pageRect.yMax - 72f, 240f, 50f);   // Enter is always the right hand button.

            // drawnRows is the shared list of clickable rows for the open page; here it holds the
            // feature row and then the jump button.
            drawnRows = new[] { jumpRow, reqRow };
            Gfx.Begin(shapes);
            Gfx.Panel(pageRect, 245);
            // A faint purple band shows the feature row as the one that arrows and clicks change.
            Gfx.Fill(jumpRow, WithAlpha(Gfx.Purple, 40));
            Gfx.End();

            Gfx.Label(new Rect(pageRect.x + ListAir, pageRect.y + 16f, 572f, 40f), Num(DevItem) + ".3 " + Items[13], 26.7f, Gfx.Purple, true);
            Gfx.Label(new Rect(jumpRow.x + 14f, jumpRow.y + 8f, 170f, 26f),
                Lang.T("Kart-tema-type", "Feature type", "Kartobjekttyp"), SymTextPx, Gfx.Purple, true);
            // With no feature kinds the label is left blank, so JumpKinds is never indexed.
            Gfx.Label(new Rect(jumpRow.x + 186f, jumpRow.y + 8f, 400f, 26f),
                JumpKinds.Length == 0 ? "" : "◀  " + JumpKinds[JumpKind] + "  ▶", SymTextPx, Gfx.Purple, true);
            // JumpNote is added after two spaces only when it is not empty.
            Gfx.Label(new Rect(pageRect.x + 36f, pageRect.y + 128f, 548f, 70f),
                Lang.T("←→ eller klikk velger kart-tema-type, Enter hopper til den nærmeste du ikke har vært ved ennå. Menyen lukkes, og klokka går videre.", "←→ or a click chooses the feature type, Enter jumps to the nearest one you have not been to yet. The menu closes, and the clock runs on.", "←→ eller klick väljer kartobjekttyp, Enter hoppar till den närmaste du inte har varit vid ännu. Menyn stängs, och klockan går vidare.") +
                (JumpNote != "" ? "  " + JumpNote : ""),
                13.3f, Gfx.Hint, wrap: true);

            // Passing true places the back button beside an action button, whereas the guide pages
            // pass false.
            drawnBack = BackButton(pageRect, true);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            // The jump button is drawn over reqRow, the same rectangle stored in drawnRows.
            MenuButton(shapes, reqRow, Lang.T("Hopp (Enter)", "Jump (Enter)", "Hoppa (Enter)"), SymNamePx);
        }

        private void DrawReset(Material shapes)
        {
            // A fixed confirmation panel, centred across the width, that explains what Reset keeps
            // and what it changes.
            Rect pageRect = new Rect((MapView.Width - 600f) / 2f, 390f, 600f, 300f);
            Rect resetRow = new Rect(pageRect.xMax - 28f - 240f, pageRect.yMax - 72f, 240f, 50f);   // Enter is always the right hand button.

            // The only clickable row is the reset button.
            drawnRows = new[] { resetRow };
            Gfx.Begin(shapes);
            Gfx.Panel(pageRect, 245);
            Gfx.End();

            Gfx.Label(new Rect(pageRect.x + ListAir, pageRect.y + 16f, 552f, 40f), Num(14) + ". " + Items[14], 26.7f, Gfx.Purple, true);
            // The text names the defaults shown to the player; ResetToDefaults sets the values
            // that actually take effect.
            Gfx.Label(new Rect(pageRect.x + 30f, pageRect.y + 76f, 540f, 130f),
                Lang.T("Alle valgene settes tilbake til det en ny spiller får: målestokk 1:7 500, hastighet 3:00 /km, skjermhøyde, vær, grafikk, kulisser, lyd og musikk, tidtaking og Gaming mode. Resultatene, de egne kartene og språket beholdes.",
                       "Every choice goes back to what a new player gets: scale 1:7 500, speed 3:00 /km, screen height, weather, graphics, scenery, sound and music, timing and Gaming mode. Your results, your own maps and the language are kept.",
                       "Alla val återställs till det en ny spelare får: skala 1:7 500, hastighet 3:00 /km, skärmhöjd, väder, grafik, kulisser, ljud och musik, tidtagning och Gaming mode. Resultaten, de egna kartorna och språket behålls."),
                SymTextPx, Gfx.Ink, wrap: true);

            drawnBack = BackButton(pageRect, true);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            MenuButton(shapes, resetRow, Lang.T("Nullstill (Enter)", "Reset (Enter)", "Återställ (Enter)"), SymNamePx);
        }

        /// <summary>
        /// Puts every choice on this page back to what a new player starts with,
        /// and writes the file, so that the next look at the menu agrees with
        /// what is in force. Results, the player's own maps and the language are
        /// left as they are.
        /// </summary>
        private void ResetToDefaults()
        {
            // Each stored default is read from a freshly built Settings, so the values match those
            // of a new player.
            Settings fresh = new Settings();
            // Without a Settings object, the stored values are skipped, but the live state below
            // is still reset.
            if (Settings != null)
            {
                Settings.PaceSeconds = fresh.PaceSeconds;
                Settings.WeatherChoice = fresh.WeatherChoice;
                Settings.ShowFrameTiming = fresh.ShowFrameTiming;
                Settings.UseGpu = fresh.UseGpu;
                Settings.Backdrop = fresh.Backdrop;
                Settings.ScreenHeightCm = fresh.ScreenHeightCm;
                Settings.MapScale = fresh.MapScale;
                Settings.FixedScale = fresh.FixedScale;
                // Saving right after the copies writes the defaults to the file.
                Settings.Save();
            }
            // These are live values outside Settings, reset in place: suggested graphics quality,
            // sound volume 5 with music off, a held clock, the race pace taken from
            // World.TrackPace, the guide shown and the plain map view.
            Quality.Now = Quality.Suggested;
            Quality.Apply(null);
            ForestSound.Volume = 5;
            ForestSound.MusicOn = false;
            Race.HoldClock = true;
            Race.RealPace = World.TrackPace;
            GuideHidden = false;
            MapView.Realistic = false;
        }

        /// <summary>
        /// A fixed confirmation panel whose question depends on whether a run or a walk is under
        /// way.
        /// </summary>
        private void DrawQuit(Material shapes)
        {
            Rect pageRect = new Rect((MapView.Width - 560f) / 2f, 410f, 560f, 260f);
            Rect quitRow = new Rect(pageRect.xMax - 28f - 240f, pageRect.yMax - 72f, 240f, 50f);   // Enter is always the right hand button.

            drawnRows = new[] { quitRow };
            Gfx.Begin(shapes);
            Gfx.Panel(pageRect, 245);
            Gfx.End();

            Gfx.Label(new Rect(pageRect.x + ListAir, pageRect.y + 16f, 512f, 40f), Num(15) + ". " + Items[15], 26.7f, Gfx.Purple, true);
            // Outside a race the question is a plain quit; in a walk the player is told the walk
            // is not saved; in any other race, that the run is left out of the results.
            string question = !InRace ? Lang.T("Vil du avslutte spillet?", "Do you want to quit the game?", "Vill du avsluta spelet?")
                : RaceStroll ? Lang.T("Vil du avslutte? Turen blir ikke lagret.", "Do you want to quit? The walk is not saved.", "Vill du avsluta? Promenaden sparas inte.")
                : Lang.T("Vil du avslutte? Løpet blir ikke lagret i resultatlista.", "Do you want to quit? The run is not saved in the results.", "Vill du avsluta? Loppet sparas inte i resultatlistan.");
            // The question wraps within 500 pixels, two lines' room at this height.
            Gfx.Label(new Rect(pageRect.x + 30f, pageRect.y + 80f, 500f, 60f), question, SymTextPx, Gfx.Ink, wrap: true);

            drawnBack = BackButton(pageRect, true);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
            // The quit button uses the same right-hand place as the other confirmation pages.
            MenuButton(shapes, quitRow, Lang.T("Avslutt (Enter)", "Quit (Enter)", "Avsluta (Enter)"), SymNamePx);
        }

        // ---------------------------------------------------------------- the privacy page

        private void DrawPrivacy(Material shapes)
        {
            // Four paragraphs in the language in use; the first is drawn bold.
            string[] text =
            {
                Lang.T("Vi vet ikke hvem du er, og vi vil ikke vite det.",
                       "We don't know who you are, and we don't want to know.",
                       "Vi vet inte vem du är, och vi vill inte veta det."),
                Lang.T("Når spillet starter og når du avslutter, sender det en kort, anonym melding: versjon, språk, hvor lenge du spilte og hvor mye du har lært. Slik kan vi si fra om nye versjoner og se om spillet blir brukt.",
                       "When the game starts and when you quit, it sends a short, anonymous message: version, language, how long you played and how much you have learnt. That way we can tell you about new versions and see whether the game is used.",
                       "När spelet startar och när du avslutar skickar det ett kort, anonymt meddelande: version, språk, hur länge du spelade och hur mycket du har lärt dig. Så kan vi säga till om nya versioner och se om spelet används."),
                Lang.T("Ingen navn, e-post eller IP-adresse lagres, og vi kan ikke følge deg fra dag til dag. Løpene og kartene dine blir liggende på din egen PC.",
                       "No name, email or IP address is stored, and we cannot follow you from day to day. Your runs and maps stay on your own PC.",
                       "Inget namn, ingen e-post eller IP-adress lagras, och vi kan inte följa dig från dag till dag. Dina lopp och kartor stannar på din egen dator."),
                Lang.T("Spørsmål? Skriv til support@forestrun.example.",
                       "Questions? Write to support@forestrun.example.",
                       "Frågor? Skriv till support@forestrun.example."),
            };
            // The text column is 696 pixels wide, and each paragraph is followed by a 12-pixel
            // gap.
            float width = 696f;
            float gap = 12f;

            float[] heights = new float[text.Length];
            float bodyH = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Each paragraph is measured with the same size and boldness used to draw it, so
                // the stored heights match the labels below.
                heights[i] = Gfx.Tall(text[i], SymTextPx, width, bold: i == 0);
                // The gap is added after every paragraph, the last one included.
                bodyH += heights[i] + gap;
            }
            // The page is 76 pixels of header, the paragraphs, 12 pixels of space and 84 for the
            // back button. For example, heights 20, 60, 40 and 20 give a body of 140 + 48 = 188
            // and a page of 360. There is no upper cap here; only the top is kept at least 12
            // pixels down.
            float pageH = 76f + bodyH + 12f + 84f;
            Rect pageRect = new Rect((MapView.Width - 760f) / 2f, Math.Max(12f, (1080f - pageH) / 2f), 760f, pageH);

            Gfx.Begin(shapes);
            Gfx.Panel(pageRect, 245);
            Gfx.End();

            Gfx.Label(new Rect(pageRect.x + ListAir, pageRect.y + 16f, 712f, 40f), PageHead(Page.Privacy), 26.7f, Gfx.Purple, true);

            // The paragraphs are laid from the top of the body using the heights measured above,
            // not measured again.
            float y = pageRect.y + 76f;
            for (int i = 0; i < text.Length; i++)
            {
                Gfx.Label(new Rect(pageRect.x + 32, y, width, heights[i]), text[i], SymTextPx, Gfx.Ink, bold: i == 0, wrap: true);
                y += heights[i] + gap;
            }

            drawnBack = BackButton(pageRect, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        }

        // --------------------------------------------------------- the developer page

        /// <summary>The developer page's choices, in the language in use.</summary>
        private string[] DevItems => new[]
        {
            Lang.T("Ekte kart: Sognsvann (Kartverkets data)",
                              "Real map: Sognsvann (Kartverket's data)",
                              "Riktig karta: Sognsvann (Kartverkets data)"),
            Lang.T("Lag kartområdene som mangler (terreng og menybilder)",
                              "Make the map areas that are missing (terrain and menu pictures)",
                              "Skapa kartområdena som saknas (terräng och menybilder)"),
            Items[13],                                                 // Jump to a map feature
            Lang.T("Områder løypa skal unngå",
                              "Areas for the course to avoid",
                              "Områden banan ska undvika"),
        };

        /// <summary>Jumping means nothing until a run is under way; the other choices wait until no run is under way and no map is being made.</summary>
        private bool DevEnabled(int i) =>
            i == 2 ? InRace && JumpKinds.Length > 0 : !InRace && !MakingMap;

        private MenuAct DeveloperKeys(Keyboard k, out int seed)
        {
            // The seed is zero unless the real map is chosen.
            seed = 0;
            // Escape, Backspace or the back button return at once, before any choice is read.
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack)) { OpenMain(); return MenuAct.None; }

            // The handler works through the developer choices: the real map, making the missing
            // areas, jumping, and the avoid areas. It returns MenuAct.Start with a seed only for
            // the real map.
            int count = DevItems.Length;
            int dev = -1;
            // Up wraps from the first row to the last through the same double modulo used for the
            // guide tabs; down wraps with a single modulo, since it never goes negative.
            if (Pressed(k.upArrowKey, k.wKey)) devRow = ((devRow - 1) % count + count) % count;
            if (Pressed(k.downArrowKey, k.sKey)) devRow = (devRow + 1) % count;

            // drawnRows was filled by DrawDeveloper on an earlier frame, so the loop is bounded by
            // both lengths.
            Vector2 mouse = MouseNow();
            for (int i = 0; i < drawnRows.Length && i < count; i++)
            {
                if (drawnRows[i].Contains(mouse)) devRow = i;               // Hover chooses, as on the other pages.
                if (Clicked(drawnRows[i])) dev = i;                         // Left mouse button chooses, the same way Enter does.
                // Digit keys 1 to 9 on either the top row or the numpad choose row i. This relies
                // on those keys following each other in the Input System's Key enum, from Digit1
                // and from Numpad1.
                if (i < 9 && (k[(Key)((int)Key.Digit1 + i)].wasPressedThisFrame || k[(Key)((int)Key.Numpad1 + i)].wasPressedThisFrame)) dev = i;
            }
            // Enter is checked last, so within one frame it overrides a click or digit and acts on
            // the highlighted row.
            if (Pressed(k.enterKey, k.numpadEnterKey)) dev = devRow;
            // A choice that DevEnabled rules out does nothing, even when it was clicked.
            if (dev < 0 || !DevEnabled(dev)) return MenuAct.None;

            if (dev == 0)
            {
                // The real map starts with a fixed seed.
                Note = null;
                // The caller receives 111 through the out parameter together with MenuAct.Start.
                seed = 111;
                return MenuAct.Start;
            }
            // Choices 1 to 3 act within the menu and return None, so no run starts.
            if (dev == 1) MakeAllMissing();
            if (dev == 2) Open(Page.Jump);
            if (dev == 3) OpenAvoid();
            return MenuAct.None;
        }

        /// <summary>
        /// Draws the developer list with greyed rows for the choices DevEnabled refuses, plus a
        /// note area under the list.
        /// </summary>
        private void DrawDeveloper(Material shapes)
        {
            string[] items = DevItems;
            bool making = MakingMap;
            // The page grows by 140 pixels while a map is being made, to fit the progress box, or
            // by 40 when there is a note to show. With 4 rows it is 96 + 4 × ItemH + 110, plus
            // that extra.
            float pageH = 96f + items.Length * ItemH + 110f + (making ? 140 : devNote != null || Note != null ? 40 : 0);
            // This page is centred vertically with no top limit, unlike the guide and tips.
            Rect pageRect = new Rect((MapView.Width - GuideW) / 2f, (1080f - pageH) / 2f, GuideW, pageH);
            drawnRows = new Rect[items.Length];
            // The rows are spaced ItemH apart from 80 pixels down, each 47 high, and stored for
            // DeveloperKeys.
            for (int i = 0; i < items.Length; i++) drawnRows[i] = new Rect(pageRect.x + ListAir, pageRect.y + 80f + i * ItemH, 812f, 47f);
            Gfx.Begin(shapes);
            Gfx.Panel(pageRect, 245);
            for (int i = 0; i < items.Length; i++)
            {
                bool enabled = DevEnabled(i);
                // A row DevEnabled refuses gets a faint grey fill; otherwise the highlighted row
                // is purple and the rest a light purple.
                Gfx.Fill(drawnRows[i], !enabled ? (Color)new Color32(0x78, 0x78, 0x78, 0x16) : i == devRow ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
            }
            Gfx.End();
            // The page heading is the main menu's own DevItem entry with its number.
            Gfx.Label(new Rect(pageRect.x + ListAir, pageRect.y + 16f, 812f, 40f), Num(DevItem) + ". " + Items[DevItem], 26.7f, Gfx.Purple, true);
            for (int i = 0; i < items.Length; i++)
            {
                Rect row = drawnRows[i];
                // The text colour follows the fill: grey when refused, white on the purple
                // highlight, otherwise ink.
                Color c = !DevEnabled(i) ? (Color)new Color32(0xA0, 0x9E, 0x96, 0xFF) : i == devRow ? Color.white : Gfx.Ink;
                // Each row is numbered under the page's own number.
                Gfx.Label(new Rect(row.x + 18f, row.y, 52f, row.height), Num(DevItem) + "." + (i + 1), 18, c, bold: true, align: TextAnchor.MiddleLeft);
                // The name begins 72 pixels in, after the number column.
                Gfx.Label(new Rect(row.x + 72f, row.y, row.width - 84f, row.height),
                    items[i], 18, c, bold: true, align: TextAnchor.MiddleLeft);

                // Only the real-map row shows what Enter would start, right-aligned at the row's
                // end; its hint colour is lighter on the highlighted row unless a map is being
                // made.
                if (i == 0)
                {
                    // What Enter would start: the map's title, and whether it is a walk.
                    Gfx.Label(new Rect(row.x + 330f, row.y, row.width - 348f, row.height),
                        Spec.Title.ToLowerInvariant() + (Stroll ? Lang.T(", tur", ", walk", ", promenad") : ""),
                        SymTextPx, i == devRow && !making ? (Color)new Color32(0xEB, 0xE1, 0xF0, 0xFF) : Gfx.Hint,
                        align: TextAnchor.MiddleRight);
                }
            }

            // The notes begin 6 pixels under the last row. Making a map takes precedence over
            // devNote, which takes precedence over Note, so only one of them is shown.
            float notes = pageRect.y + 80f + items.Length * ItemH + 6f;
            if (making) DrawMaking(shapes, new Rect(pageRect.x + ListAir, notes, 812f, 124f));
            else if (devNote != null) Gfx.Label(new Rect(pageRect.x + 30f, notes, 800f, 30f), devNote, 15, new Color32(0x28, 0x78, 0x3C, 0xFF), true);
            else if (Note != null) Gfx.Label(new Rect(pageRect.x + 30f, notes, 800f, 30f), Note, 15, Gfx.Red, true);

            // The back button is placed from the page height computed above, which already
            // includes the note space.
            drawnBack = BackButton(pageRect, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        }

        // ---------------------------------------------------------------- the intro card

        public static void DrawWalkStart(Material shapes)
        {
            // A fixed card that asks the player to start moving, with one large button below the
            // text.
            Rect card = new Rect((MapView.Width - 640f) / 2f, 400f, 640f, 280f);
            // The button's rectangle goes into the static WalkStartButton, so code outside this
            // page can test clicks against it.
            WalkStartButton = new Rect(card.x + 160f, card.yMax - 116f, 320f, 84f);
            Gfx.Begin(shapes);
            // Gfx.Dim is drawn before the card within the same shape pass.
            Gfx.Dim();
            Gfx.Panel(card, 250);
            Gfx.End();
            // The text goes on between the two shape passes, after the card and before the button.
            Gfx.Label(new Rect(card.x + ListAir, card.y + 36f, 592f, 90f),
                Lang.T("Start å bevege deg med piltaster,\neller «ASWD»",
                "Start moving with the arrow keys,\nor «ASWD»",
                "Börja röra dig med piltangenterna,\neller «ASWD»"), 26f, Gfx.Ink, true, TextAnchor.MiddleCenter);
            // Hovering the button switches it to its second green.
            bool hot = WalkStartButton.Contains(MouseNow());
            Gfx.Begin(shapes);
            // A rounded rectangle with a 7-pixel corner radius.
            Gfx.RoundRect(WalkStartButton, 7f, hot ? new Color32(0x28, 0x9B, 0x4B, 0xFF) : new Color32(0x1E, 0x82, 0x3C, 0xFF), 15);
            Gfx.End();
            // The button label is drawn last, so it sits over the button's fill.
            Gfx.Label(WalkStartButton, "Start :)", 36f, Color.white, true, TextAnchor.MiddleCenter);
        }
    }
}

/*
 * Draws several menu pages and turns keyboard and mouse input into menu actions. Pages covered are
 * the ground and hill speed tables, the key list, the main list, the race mode list, the jump page
 * and the course setup page. Settings panel sizing is here too. Layout helpers such as
 * ModePanel/ModeRect and SettingsPanel/SettingsRect are called both when drawing and when
 * hit-testing clicks, so both sides always see the same rectangles. ModeOrder maps a visible row
 * index to a Mode value, and OpenModes and ModeKeys depend on it. Fields such as drawnBack,
 * drawnRows and drawnGrounds are filled while drawing and read by input code afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        /// <summary>
        /// Lays out the speed tables from the top of r. With draw false nothing is painted and only
        /// y advances, so the same call both measures and draws. The returned height is y minus r.y
        /// plus a 24-unit bottom margin. When drawing, every ground row's rect is appended to
        /// drawnGrounds together with its id.
        /// </summary>
        private float SpeedTables(Rect r, bool draw, Material shapes = null)
        {
            const float shareX = 390f;
            float y = r.y + 4f;
            float x = r.x + 25f;
            float width = r.width - 50f;
            // Converts a speed share to a whole percent through World.Squeeze. If Squeeze returned
            // 0.8, the text would be "80 %".
            static string Share(float share) => string.Format("{0} %", Math.Round((double)(100f * World.Squeeze(share))));
            // Chooses the swatch fill and the line or pattern from the Norwegian ground id, not
            // the translated text, so swatches do not change with the language. The grey outline
            // is drawn last, over the pattern.
            static void MapSwatch(Rect v, string ground)
            {
                Gfx.Fill(v, ground == "Åpen mark" ? (Color)MapPicture.OpenLand
                    : ground == "Tett skog og kratt" ? (Color)MapPicture.Thicket
                    : ground == "Lys grønn" ? (Color)MapPicture.ThicketLight
                    : ground == "Mørk grønn" ? (Color)MapPicture.ThicketDark : Color.white);
                float mid = v.center.y;
                Vector2 a = new Vector2(v.xMin + 2f, mid), b = new Vector2(v.xMax - 2f, mid);
                if (ground == "Traktorvei") Gfx.Dashed(v, a, b, 2.6f, MapPicture.Black, 5.7f, 0.7f);
                else if (ground == "Sti") Gfx.Dashed(v, a, b, 1.9f, MapPicture.Black, 8f, 1f);
                else if (ground == "Smal sti") Gfx.Dashed(v, a, b, 1.35f, MapPicture.Black, 5.5f, 1.4f);
                else if (ground == "Vading i bekk") Gfx.Line(v, a, b, 1.35f, MapPicture.Blue);
                else if (ground == "Myr")
                    for (float gy = v.yMin + 2f; gy < v.yMax - 1f; gy += 3f)
                        Gfx.Fill(new Rect(v.xMin, gy, v.width, 0.8f), MapPicture.MarshHatch);
                else if (ground == "Steinur")
                    for (int stone = 0; stone < 18; stone++)
                        Gfx.Disc(new Vector2(v.xMin + 3f + (stone * 7.3f % (v.width - 6f)), v.yMin + 3f + (stone * 4.1f % (v.height - 6f))), 0.9f, MapPicture.Black);
                Gfx.Outline(v, 1f, new Color32(150, 145, 130, 255));
            }
            void Cell(float dx, float w, string label, Color ink, bool bold, TextAnchor anchor)
            {
                // Cells only paint when draw is set; the caller advances y separately, so
                // measuring and drawing give the same height.
                if (draw) Gfx.Label(new Rect(x + dx, y, w, 20.955f), label, 13.3f, ink, bold, anchor);
            }
            void Rule(float at)
            {
                if (!draw) return;
                Gfx.Begin(shapes);
                Gfx.Fill(new Rect(x, at, width, 1f), WithAlpha(Gfx.Hint, 90));
                Gfx.End();
            }
            string Pace(float speed) => PaceText(speed);
            // The note height is measured even when not drawing, so the measure pass reserves room
            // for the wrapped footnote.
            void Footnote(string note)
            {
                float h = Gfx.Tall(note, 13.3f, width, false, false);
                if (draw) Gfx.Label(new Rect(x, y, width, h), note, 13.3f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
                y += h;
            }

            Cell(0f, width, Lang.T("Underlag i flatt terreng", "Ground in flat terrain", "Underlag i flack terräng"), Gfx.Hint, true, TextAnchor.UpperLeft);
            y += 22.955f;
            Rule(y);
            y += 10f;
            // Each entry holds a stable id used for swatches and selection, the localized label,
            // and a speed share. Wading and scree use a fixed 0.01 share.
            var grounds = new List<(string Id, string Text, float Speed)> {
                ("Traktorvei", Lang.T("Traktorvei", "Vehicle track", "Traktorväg"),  World.Speed(PathKind.VehicleTrack)),
                ("Sti",        Lang.T("Sti", "Footpath", "Stig"),                    World.Speed(PathKind.Footpath)),
                ("Smal sti",   Lang.T("Smal sti", "Small path", "Smal stig"),        World.Speed(PathKind.SmallPath)),
                ("Åpen mark",  Lang.T("Åpen mark", "Open land", "Öppen mark"),       World.Speed(Ground.OpenLand)),
                ("Lettløpt skog", Lang.T("Lettløpt skog", "Easy forest", "Lättlöpt skog"), World.Speed(Ground.LightForest)),
                ("Myr",        Lang.T("Myr", "Marsh", "Myr"),                        World.Speed(Ground.Marsh)),
                ("Lys grønn",  Lang.T("Skog, sakte løp (lys grønn)", "Forest, slow running (light green)", "Skog, långsam löpning (ljusgrön)"), World.GreenSpeed(1)),
                ("Mørk grønn", Lang.T("Kratt, svært vanskelig (mørk grønn)", "Thicket, very difficult (dark green)", "Snår, mycket svår (mörkgrön)"), World.GreenSpeed(3)),
                ("Vading i bekk", Lang.T("Vading i bekk", "Wading in a stream", "Vadning i bäck"), 0.01f),
                ("Steinur", Lang.T("Steinur", "Scree", "Stenur"), 0.01f)
            };
            // Sorts by descending speed so the fastest ground comes first. List.Sort is not
            // stable, so entries with equal speed may appear in either order.
            grounds.Sort((a, b) => b.Speed.CompareTo(a.Speed));
            // Find on a list of value tuples returns the default tuple when nothing matches, so a
            // null Text means hillGround named no listed ground; the vehicle track is then used.
            var current = grounds.Find(g => g.Id == hillGround);
            if (current.Text == null) current = grounds.Find(g => g.Id == "Traktorvei");
            foreach (var (id, text, speed) in grounds)
            {
                // The hit and highlight rect extends 6 units past the columns on each side and
                // starts 1 unit above the text.
                var rowRect = new Rect(x - 6f, y - 1f, width + 12f, 20.955f);
                if (draw)
                {
                    drawnGrounds.Add((rowRect, id));
                    // The selected ground gets a stronger tint (alpha 40) than a row that is only
                    // hovered (alpha 18).
                    if (id == current.Id || rowRect.Contains(MouseNow()))
                    {
                        Gfx.Begin(shapes);
                        Gfx.RoundRect(rowRect, 4f, WithAlpha(Gfx.Purple, (byte)(id == current.Id ? 40 : 18)), 15);
                        Gfx.End();
                    }
                }
                if (draw)
                {
                    Gfx.Begin(shapes);
                    MapSwatch(new Rect(x, y + 3f, 48f, 13.955f), id);
                    Gfx.End();
                }
                Cell(60f, 200f, text, Gfx.Ink, false, TextAnchor.UpperLeft);
                Cell(260f, 120f, Pace(speed), Gfx.Ink, true, TextAnchor.UpperRight);
                // The percent is relative to the vehicle track, because the speeds are shares of
                // that track's speed.
                Cell(shareX, 200f, Share(speed) + Lang.T(" av traktorvei", " of a vehicle track", " av traktorväg"), Gfx.Hint, false, TextAnchor.UpperLeft);
                y += 20.955f;
            }

            y += 22f;
            // Both grade arrays are indexed by the same i, so each table row pairs a downhill and
            // an uphill grade and the arrays must keep equal length.
            int[] downPct = { 0, -5, -10, -15, -20, -30, -40 };
            int[] upPct = { 0, 5, 10, 15, 20, 25, 30 };
            float half = width / 2f;
            // Lowercases only the first letter so the label reads as a continuation, for example
            // "Downhill, open land". This needs a non-empty Text.
            string groundName = char.ToLowerInvariant(current.Text[0]) + current.Text.Substring(1);
            float flatSpeed = current.Speed;
            Cell(0f, half, Lang.T("Nedoverbakke, ", "Downhill, ", "Nedförsbacke, ") + groundName, Gfx.Hint, true, TextAnchor.UpperLeft);
            Cell(half, half, Lang.T("Motbakke, ", "Uphill, ", "Uppförsbacke, ") + groundName, Gfx.Hint, true, TextAnchor.UpperLeft);
            y += 22.955f;
            Rule(y);
            y += 10f;
            for (int i = 0; i < downPct.Length; i++)
            {
                // Grades are passed as fractions, so −5 % becomes −0.05 and +30 % becomes 0.30.
                float hillX = World.HillFactor(downPct[i] / 100f);
                float hillY = World.HillFactor(upPct[i] / 100f);
                Cell(0f, 60f, string.Format("{0} %", downPct[i]), Gfx.Ink, false, TextAnchor.UpperLeft);
                // The hill pace is the chosen ground's flat share multiplied by the hill factor,
                // so the hill table follows whichever ground row is selected.
                Cell(60f, 100f, Pace(flatSpeed * hillX), Gfx.Ink, true, TextAnchor.UpperRight);
                Cell(175f, 160f, Share(hillX) + Lang.T(" av flatt", " of flat", " av flackt"), Gfx.Hint, false, TextAnchor.UpperLeft);
                // Uphill grades get an explicit "+", except 0, which is shown as "0 %".
                Cell(half, 60f, upPct[i] == 0 ? "0 %" : string.Format("+{0} %", upPct[i]), Gfx.Ink, false, TextAnchor.UpperLeft);
                Cell(half + 60f, 100f, Pace(flatSpeed * hillY), Gfx.Ink, true, TextAnchor.UpperRight);
                Cell(half + 175f, 160f, Share(hillY) + Lang.T(" av flatt", " of flat", " av flackt"), Gfx.Hint, false, TextAnchor.UpperLeft);
                y += 20.955f;
            }

            y += 4f;
            // The cap in the note is World.DownhillFactor shown as a rounded percent, in each of
            // the three languages.
            Footnote(Lang.T(string.Format("Slakt nedover går fortere enn flatt, men aldri mer enn {0} % av farten på flat traktorvei.\n", Math.Round((double)(100f * World.DownhillFactor))) + "I bratt terreng nedover må du bremse.", string.Format("Gently downhill is faster than flat, but never more than {0} % of the speed on a flat vehicle track.\n", Math.Round((double)(100f * World.DownhillFactor))) + "In steep terrain downhill you must brake.", string.Format("Svagt nedför går fortare än flackt, men aldrig mer än {0} % av farten på flack traktorväg.\n", Math.Round((double)(100f * World.DownhillFactor))) + "I brant terräng nedför måste du bromsa."));
            return y - r.y + 24f;
        }

        /// <summary>The pace at a share of the flat vehicle track's speed, from the player's own pace there.</summary>
        private static string PaceText(float speed) => Race.Fmt(Math.Round(Race.RealPace / World.Squeeze(speed))) + " /km";

        private void DrawInput(Material shapes)
        {
            // While in a race in walk view, the row whose key is "J" is left out of the list.
            var rows = KeyCommands(RaceStroll).Where(x => !InRace || !MapView.Walk || x.Item2 != "J").ToArray();
            float keyW = 0f, whatW = 0f;
            // First pass: finds the widest key text and the widest description so the description
            // column starts at one shared x.
            foreach (var (_, key, what) in rows)
            {
                keyW = Math.Max(keyW, Gfx.Measure(key, 13.3f).x);
                whatW = Math.Max(whatW, Gfx.Measure(what, 13.3f).x);
            }
            keyW += ListAir;
            // The width is at least 560 and otherwise fits the content. The screen cap of
            // MapView.Width − 40 is applied last, so it wins. With keyW 100 and whatW 300,
            // 28+100+300+32 = 460, which becomes 560.
            float width = Mathf.Min(MapView.Width - 40f, Math.Max(560f, 28f + keyW + whatW + 32f));
            float whatRoom = width - 28f - keyW - ListAir;
            // Each row is at least 17.955 units tall, or taller when the description wraps within
            // whatRoom, plus 4 units of spacing.
            float[] rowH = rows.Select(x => Math.Max(17.955f, Gfx.Tall(x.Item3, 13.3f, whatRoom, false, false)) + 4f).ToArray();
            // The height is a 76-unit header, the rows, a 20-unit gap, and 84 units for the back
            // button area.
            float height = 76f + rowH.Sum() + 20f + 84f;
            // Centered on a 1080-unit reference height, but never starting above y = 12.
            var panel = new Rect((MapView.Width - width) / 2f, Math.Max(12f, (1080f - height) / 2f), width, height);

            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);
            Gfx.End();
            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16f, panel.width - 48f, 40f), Num(8) + ". " + Items[8], 26.7f, Gfx.Purple, true);

            float y = panel.y + 70f;
            for (int i = 0; i < rows.Length; i++)
            {
                Gfx.Label(new Rect(panel.x + 28f, y, keyW, rowH[i]), rows[i].Item2, 13.3f, Gfx.Purple);
                Gfx.Label(new Rect(panel.x + 28f + keyW, y, whatRoom, rowH[i]), rows[i].Item3, 13.3f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
                y += rowH[i];
            }
            // The back button rect is stored in drawnBack so later input code can test clicks
            // against it.
            drawnBack = BackButton(panel, false);
            MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        }

        /// <summary>
        /// Input checks run in order, and later matches overwrite picked. A click, a digit or Enter
        /// in the same frame resolve to the last one checked, and Enter is checked last.
        /// </summary>
        private MenuAct MainKeys(Keyboard k)
        {
            // During a race, Escape, M or the race button closes the menu before any other input
            // is read.
            if (InRace && (Pressed(k.escapeKey, k.mKey) || Clicked(RaceButton()))) return MenuAct.Close;
            if (InRace && Clicked(EndRaceButton())) return MenuAct.EndRace;
            if (Clicked(NorwayFlag)) { SetLanguage("no"); }
            if (Clicked(SwedenFlag)) { SetLanguage("sv"); }
            if (Clicked(BritainFlag)) { SetLanguage("en"); }
            if (headLink.width > 0f && headLink.Contains(MousePoint(out _))) Pointer.Over();
            if (Clicked(headLink)) Application.OpenURL(SiteUrl);
            if (versionLink.width > 0f && versionLink.Contains(MousePoint(out _))) Pointer.Over();
            if (Clicked(versionLink)) Application.OpenURL(SiteUrl);
            // Clamps the remembered row in case MainRows is now smaller than it was when the row
            // was stored.
            mainRow = Math.Min(mainRow, MainRows - 1);
            // Up and down wrap around. With 10 rows, up from row 0 gives (0+10−1)%10 = 9.
            if (Pressed(k.upArrowKey, k.wKey)) mainRow = (mainRow + MainRows - 1) % MainRows;
            if (Pressed(k.downArrowKey, k.sKey)) mainRow = (mainRow + 1) % MainRows;
            var mouse = MousePoint(out bool over);
            int picked = -1;
            for (int i = 0; i < MainRows; i++)
            {
                if (over && ItemRect(i).Contains(mouse)) mainRow = i;
                if (Clicked(ItemRect(i)))
                {
                    mainRow = i;
                    picked = MainItem(i);
                }
                // Digits 1–9 pick rows 0–8, and 0 picks row 9, from either the top row or the
                // numpad.
                if (i < 9 && (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame))
                {
                    mainRow = i;
                    picked = MainItem(i);
                }
                if (i == 9 && (k.digit0Key.wasPressedThisFrame || k.numpad0Key.wasPressedThisFrame))
                {
                    mainRow = i;
                    picked = MainItem(i);
                }
            }
            if (Pressed(k.enterKey, k.numpadEnterKey)) picked = MainItem(mainRow);
            // The developer item opens its own page and returns at once, skipping the page mapping
            // below.
            if (picked == DevItem && Enabled(picked))
            {
                Open(Page.Developer);
                return MenuAct.None;
            }
            if (picked >= 0 && Enabled(picked))
            {
                // Pages are numbered one above their main row index, so row i opens Page i+1.
                // Exceptions: the course row opens the mode list, results clear resultsSteam
                // first, and row 3 opens Settings.
                var page = (Page)(picked + 1);
                if (page == Page.Course) OpenModes();
                else if (page == Page.Results)
                {
                    resultsSteam = false;
                    Open(Page.Results);
                }
                else if (picked == 3) Open(Page.Settings);
                else Open(page);
            }
            return MenuAct.None;
        }

        private static bool SteamRaces => Dev.On;

        /// <summary>
        /// Maps visible mode rows to Mode values. Mode 2 is listed only when SteamRaces is on. A
        /// new array is built on every read.
        /// </summary>
        private static int[] ModeOrder => SteamRaces
            ? new[] { 1, 0, 3, 4, 2 }
            : new[] { 1, 0, 3, 4 };

        /// <summary>
        /// If mode 2 is not offered, it falls back to 0 so the highlighted row exists. IndexOf
        /// returns −1 for an unlisted mode, and that is clamped to row 0.
        /// </summary>
        private void OpenModes()
        {
            Open(Page.CourseMode);
            if (!SteamRaces && Mode == 2) Mode = 0;
            modeRow = Math.Max(0, Array.IndexOf(ModeOrder, Mode));
        }

        private static Rect ModePanel()
        {
            float width = 520f;
            // The height is a 72-unit header, one ItemH per mode row, a 24-unit gap, and the
            // 84-unit button area, centered on the 1080 reference height.
            float height = 72f + ModeOrder.Length * ItemH + 24f + 84f;
            return new Rect((MapView.Width - width) / 2f, (1080f - height) / 2f, width, height);
        }

        private static Rect ModeRect(int i)
        {
            Rect panel = ModePanel();
            // Each row is 47 units tall at its ItemH step. The same rect serves drawing in
            // DrawModes and hit tests in ModeKeys.
            return new Rect(panel.x + ListAir, panel.y + 72f + i * ItemH, panel.width - 48f, 47f);
        }

        private void ModeKeys(Keyboard k)
        {
            // Escape, Backspace or the back button returns to the main list before any row is
            // handled.
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(ModePanel(), false))) { OpenMain(); return; }
            int n = ModeOrder.Length;
            int picked = -1;
            if (Pressed(k.upArrowKey, k.wKey)) modeRow = (modeRow + n - 1) % n;
            if (Pressed(k.downArrowKey, k.sKey)) modeRow = (modeRow + 1) % n;
            var mouse = MousePoint(out bool over);
            for (int i = 0; i < n; i++)
            {
                if (over && ModeRect(i).Contains(mouse)) modeRow = i;
                if (Clicked(ModeRect(i))) { modeRow = i; picked = i; }
                // Digit keys 1..n pick rows directly; with at most five modes, Key.Digit1 + i
                // stays within the digit keys.
                if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame) { modeRow = i; picked = i; }
            }
            if (Pressed(k.enterKey, k.numpadEnterKey)) picked = modeRow;
            if (picked < 0) return;
            // picked is a row index, so it is translated through ModeOrder into the actual mode
            // value.
            Mode = ModeOrder[picked];
            // Changing mode while running own courses clears the own-map selection so no earlier
            // pick carries over.
            if (OwnRunOn)
            {
                ownMapPick.Clear();
                menuOwnPick = -1;
            }
            Open(Page.Course);
            // FixRow runs after the course page opens, on the new mode.
            FixRow();
        }

        private void DrawModes(Material shapes)
        {
            Rect panel = ModePanel();
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 245);
            // All row backgrounds are filled in one shape batch before any label, so text is drawn
            // on top.
            for (int i = 0; i < ModeOrder.Length; i++) Gfx.Fill(ModeRect(i), i == modeRow ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
            Gfx.End();
            Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16f, panel.width - 48f, 40f), Num(1) + ". " + Items[1], 26.7f, Gfx.Purple, true);
            for (int i = 0; i < ModeOrder.Length; i++)
            {
                Rect row = ModeRect(i);
                Color ink = i == modeRow ? Color.white : Gfx.Ink;
                // Row numbers read as sub-items of main item 1, for example "1.2".
                Gfx.Label(new Rect(row.x + 18f, row.y, 40, row.height), Num(1) + "." + (i + 1), 18f, ink, true, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(row.x + 58, row.y, row.width - 70, row.height), ModeName(ModeOrder[i]), 18f, ink, true, TextAnchor.MiddleLeft);
            }
            MenuButton(shapes, BackButton(panel, false), BackLabel, SymNamePx);
        }

        private MenuAct JumpKeys(Keyboard k)
        {
            // drawnBack comes from the last drawn page, so the click test matches whatever back
            // button was shown.
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack)) { Open(Page.Developer); return MenuAct.None; }
            int n = JumpKinds.Length;
            int hor = Pressed(k.rightArrowKey, k.dKey) ? +1 : Pressed(k.leftArrowKey, k.aKey) ? -1 : 0;
            // A click on the first drawn row steps the kind left or right, depending on which half
            // of the row was clicked.
            if (drawnRows.Length > 0 && Clicked(drawnRows[0])) hor = MouseNow().x < drawnRows[0].center.x ? -1 : +1;
            // Returns before the modulo so an empty JumpKinds never causes division by zero.
            if (n == 0) return MenuAct.None;
            // Changing the kind clears JumpNote. The +n keeps the index non-negative when stepping
            // left from 0.
            if (hor != 0) { JumpKind = (JumpKind + hor + n) % n; JumpNote = ""; }
            if (Pressed(k.enterKey, k.numpadEnterKey) || (drawnRows.Length > 1 && Clicked(drawnRows[1]))) return MenuAct.Jump;
            return MenuAct.None;
        }

        /// <summary>
        /// Steps run in order, and each earlier handler can end the frame: own-map sync, delete
        /// keys, the runners overlay, drone keys, then back. Only after those are rows, options and
        /// Start handled. seed is set only when Start is returned.
        /// </summary>
        private MenuAct CourseKeys(Keyboard k, out int seed)
        {
            seed = 0;
            SyncOwnMap();
            if (OwnDeleteKeys(k)) return MenuAct.None;
            if (runnersOpen) { RunnersKeys(k); return MenuAct.None; }
            // Subscribes to text input once and uses typing to avoid adding the handler again.
            if (!typing) { k.onTextInput += OnText; typing = true; }
            // plusTyped is read and reset every frame, so a typed "+" only counts in the frame
            // after it arrived.
            bool plusAtKey = plusTyped;
            plusTyped = false;
            if (DroneKeys(k, PreviewRect(CoursePanel()))) return MenuAct.None;
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(CoursePanel(), true))) { OpenModes(); return MenuAct.None; }
            if (Mode == 0 || OwnRunOn)
            {
                // The runners list opens from a click on the plus, or from "+" while row 5 is
                // selected, in mode 0 or when running own courses.
                if (Clicked(drawnPlus) || (menuRow == 5 && (plusAtKey || Pressed(k.numpadPlusKey)))) { menuRow = 5; OpenRunners(); return MenuAct.None; }
            }

            Rect previewRect = PreviewRect(CoursePanel());
            // CourseMap 10 has no slot map, so the preview seed is 0.
            int previewSeed = (CourseMap == 10 ? null : SlotMap(CourseMap))?.Seed ?? 0;
            PreviewMouse(previewRect, previewSeed);

            var rows = Rows();
            // A row not in the current list counts as index 0. Up and down clamp at the ends
            // instead of wrapping.
            int at = Math.Max(0, rows.IndexOf(menuRow));
            if (Pressed(k.upArrowKey, k.wKey)) menuRow = rows[Math.Max(0, at - 1)];
            if (Pressed(k.downArrowKey, k.sKey)) menuRow = rows[Math.Min(rows.Count - 1, at + 1)];
            int hor = Pressed(k.rightArrowKey, k.dKey) ? +1 : Pressed(k.leftArrowKey, k.aKey) ? -1 : 0;
            var mouse = MouseNow();
            var lay = LayoutCourse();
            foreach (var (opt, slot, rect) in lay.Options)
            {
                if (!Clicked(rect)) continue;
                // After a click, the layout is rebuilt and the loop stops, because the old option
                // rects no longer match.
                menuRow = opt; Choose(opt, slot); lay = LayoutCourse();
                break;
            }
            foreach (var (head, rect, _) in lay.Heads)
            {
                if (Clicked(rect)) menuRow = head;
            }
            if (lay.KmRow.width > 0f && Clicked(lay.KmRow))
            {
                menuRow = 3;
                // A click left of the middle of the "◀ km ▶" text, which starts 84 units into the
                // row, steps down; a click right of it steps up.
                hor = mouse.x < lay.KmRow.x + 84f + Gfx.Measure("◀  " + (Spec.Target / 1000f).ToString("0.0") + " km  ▶", 13f).x / 2f ? -1 : +1;
            }
            if (lay.CountRow.width > 0f && Clicked(lay.CountRow))
            {
                menuRow = 4;
                hor = mouse.x < lay.CountRow.x + 84f + Gfx.Measure(string.Format("◀  {0}  ▶", Spec.Controls), 13f).x / 2f ? -1 : +1;
            }
            if (hor != 0)
            {
                // Only unlocked maps can be cycled. An unlisted CourseMap counts as index 0 before
                // stepping.
                var maps = CourseMaps().Where(i => !MapLocked(i)).ToList();
                if (menuRow == 0 && !OwnRunOn && maps.Count > 0)
                    Choose(0, maps[(Math.Max(0, maps.IndexOf(CourseMap)) + hor + maps.Count) % maps.Count]);
                else if (menuRow == 1 && OwnRunOn)
                {
                    int n = MapOwnCourses().Count;
                    // With no own course picked yet, right selects the first and left the last.
                    if (n > 0) menuOwnPick = OwnPickIndex < 0 ? (hor > 0 ? 0 : n - 1) : (OwnPickIndex + hor + n) % n;
                }
                else if (menuRow == 1)
                {
                    var types = TypeValues();
                    int n = types.Count, pos = Math.Max(0, types.IndexOf((int)menuType));
                    Choose(1, types[(pos + hor + n) % n]);
                }
                else if (menuRow == 2) Choose(2, ((int)menuLevel + hor + 3) % 3);
                else if (menuRow == 5) Choose(5, (runner + hor + Runners.Count) % Runners.Count);
                else if (menuRow == 6) Choose(6, MapView.RealisticChosen ? 0 : 1);
                else if (menuRow == 3) customKm = Mathf.Clamp(customKm + hor * 0.5f, 1.5f, 10f);
                else if (menuRow == 4) customControls += hor;
                // After any horizontal change, the control count is reset to what
                // CourseSpec.Custom allows for the current distance and level, since row 4 adds to
                // it without bounds.
                customControls = CourseSpec.Custom(customKm, customControls, menuLevel).Controls;
                FixRow();
            }

            if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(StartButton(CoursePanel())))
            {
                MapInfo p = SlotMap(CourseMap);
                // Starting is refused while a map is still being made, and Note names that map.
                if (MakingMap)
                {
                    Note = Lang.T("Kartverkstedet lager «" + makingName + "» nå. Vent til det er ferdig.", "The map workshop is making «" + makingName + "» now. Wait until it is done.", "Kartverkstaden skapar «" + makingName + "» nu. Vänta tills den är klar.");
                    return MenuAct.None;
                }
                Note = null;
                // In own-course edit mode, Start opens the editor instead of a race.
                if (OwnOn) { OpenOwn(p); return MenuAct.None; }
                if (OwnRunOn && PickedOwn == null)
                {
                    // The message depends on whether any own course exists at all or one just has
                    // not been picked.
                    Note = OwnCourses.All.Count == 0
                        ? Lang.T("Det finnes ingen egen løype å løpe. Lag en i «Legg løypen selv».", "There is no course of your own to run. Make one in «Set the course yourself».", "Det finns ingen egen bana att springa. Gör en i «Lägg banan själv».")
                        : Lang.T("Velg en løype under «Løype» først.", "Choose a course under «Course» first.", "Välj en bana under «Bana» först.");
                    return MenuAct.None;
                }
                // An own-course run takes its seed from the picked course; otherwise it comes from
                // the slot map.
                seed = OwnRunOn ? PickedOwnCourse.Seed : p.Seed;
                return MenuAct.Start;
            }
            return MenuAct.None;
        }

        /// <summary>Tonen for avvikelsen fra rekorden.</summary>
        private static string Diff(double s) => (s < 0 ? "−" : "+") + Race.Fmt(Math.Abs(s));

        private static Rect ToppturPanel()
        {
            // Picture 3's height is added only when that picture exists.
            float height = 390f + DemoPictureH(3);
            return new Rect((MapView.Width - 600f) / 2f, (1080f - height) / 2f, 600f, height);
        }

        /// <summary>
        /// The panel reserves 324 units when picture n exists and nothing when it does not.
        /// </summary>
        private static float DemoPictureH(int n) => DemoPictures.Get(n) != null ? 324 : 0;

        private static void DrawDemoPicture(Rect r, int n)
        {
            var tex = DemoPictures.Get(n);
            if (tex == null) return;
            // GUI.DrawTexture works in screen pixels, so every layout coordinate is multiplied by
            // MapView.Ui.
            float s = MapView.Ui;
            float w = r.width - 48f;
            // 16:9 height from the width inside the margins. For a 600-wide panel, 552 × 9/16 =
            // 310.5.
            float h = w * 9f / 16;
            // The picture is cropped to fill the rect and drawn with rounded corners of 7 scaled
            // units.
            GUI.DrawTexture(new Rect((r.x + ListAir) * s, (r.y + 64f) * s, w * s, h * s), tex,
                            ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 7f * s);
        }

        private static string SettingsName => Lang.T("Innstillinger", "Settings", "Inställningar");

        private static string PageHead(Page p)
        {
            int sub = Array.IndexOf(SettingPages, p);
            // Settings sub-pages are numbered under item 3, for example "3.2 Name". Other pages
            // use their main item number, one below the page value.
            return sub < 0 ? Num((int)p - 1) + ". " + ItemName((int)p - 1) : Num(3) + "." + (sub + 1) + " " + PageName(p);
        }

        /// <summary>
        /// Item 12's name has the application version appended.
        /// </summary>
        private static string ItemName(int i) => i == 12 ? Items[i] + " " + Application.version : Items[i];

        private static string PageName(Page p) => p == Page.Mouse ? MouseName : p == Page.CompassChoice ? CompassChoiceName : Items[(int)p - 1];

        private void Back()
        {
            int sub = Array.IndexOf(SettingPages, Now);
            // A weather page opened as a quick shortcut asks to close the menu and goes straight
            // to Main instead of returning to Settings.
            if (quickWeather && Now == Page.Weather)
            {
                quickWeather = false;
                closeAsked = true;
                Now = Page.Main;
                return;
            }
            // A settings sub-page returns to Settings with its own row selected again.
            if (sub >= 0) { Open(Page.Settings); settingsMenuRow = sub; }
            else OpenMain();
        }

        private Rect SettingsPanel()
        {
            // The height is a 96-unit header, one ItemH per settings page, a 16-unit gap, and the
            // button area, centered on the 1080 reference height.
            float height = 96f + SettingPages.Length * ItemH + 16f + 84f;
            return new Rect((MapView.Width - 820f) / 2f, (1080f - height) / 2f, 820f, height);
        }

        private Rect SettingsRect(int i)
        {
            Rect panel = SettingsPanel();
            // The rows start 86 units below the panel top, 10 units above the header height used
            // in SettingsPanel.
            return new Rect(panel.x + ListAir, panel.y + 86f + i * ItemH, panel.width - 48f, 47f);
        }
    }
}

/*
 * Part of the Menus class: lays out the start screen's choice columns, applies a clicked option to
 * the menu state, and routes each frame's keyboard and mouse input to the handler for the open
 * page. LayoutCourse walks a shared y cursor down two columns, recording headings and (group,
 * value, rect) options. Chosen reads the state fields (menuMap, menuType, menuLevel, runner,
 * ownMapPick, menuOwnPick) to mark the picked option, and Choose writes them. Own courses are
 * rebuilt from the picked maps on every access and are told apart from course types in group 1 by
 * values starting at OwnValue. SettingKeys adjusts the settings pages, including slider dragging.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    sealed partial class Menus
    {
        /// <summary>
        /// Tells whether an option is its group's default: value 1 in groups 1 and 2, no option in
        /// group 5, and value 0 in every other group.
        /// </summary>
        static bool IsDefault(int group, int value)
        {
            if (group == 1) return value == 1;
            if (group == 0) return value == 0;
            if (group == 5) return false;
            if (group == 2) return value == 1;      // controls: Some
            return value == 0;
        }

        /// <summary>
        /// Only in a ranked race are these four settings locked; SettingKeys ignores steps on them.
        /// </summary>
        bool Locked(Setting x) => InRace && Ranked.Now && x is Setting.Pace or Setting.ScreenHeight or Setting.MapScale or Setting.Weather;

        /// <summary>
        /// Draws the lock note 12 px below the bottom of r, in a 60 px tall box.
        /// </summary>
        void DrawLockNote(Rect r)
        {
            if (!InRace || !Ranked.Now) return;
            // The note is shown only on the weather page or on a page that holds at least one
            // locked setting.
            if (Now != Page.Weather && !SettingsOn(Now).Any(Locked)) return;
            Gfx.Label(new Rect(r.x, r.yMax + 12f, r.width, 60f),
                Lang.T("Låst i topplisteløp: fart, vær og klokke er like for alle.", "Locked in a leaderboard race: pace, weather and clock are the same for everyone.", "Låst i topplistelopp: fart, väder och klocka är lika för alla."),
                16f, new Color32(255, 200, 200, 255), true, TextAnchor.UpperCenter, true, false, false);
        }

        /// The own courses of the maps picked on the start screen, at most ten.
        System.Collections.Generic.List<OwnCourses.Saved> MapOwnCourses() =>
            OwnRunOn
                ? CourseMaps().Where(i => ownMapPick.Count == 0 || ownMapPick.Contains(i)).SelectMany(i => OwnCourses.For(SlotMap(i)?.Seed ?? 0)).Take(10).ToList()
                : new System.Collections.Generic.List<OwnCourses.Saved>();

        /// <summary>
        /// Null when no valid pick exists; the index goes through OwnPickIndex, so a pick left over
        /// after the map selection shrinks the list yields null rather than an out-of-range index.
        /// </summary>
        public OwnCourses.Saved PickedOwnCourse => OwnPickIndex < 0 ? null : MapOwnCourses()[OwnPickIndex];

        /// <summary>
        /// Gives -1 when menuOwnPick is negative or no longer within the current list, otherwise
        /// menuOwnPick itself.
        /// </summary>
        int OwnPickIndex => menuOwnPick < 0 || menuOwnPick >= MapOwnCourses().Count ? -1 : menuOwnPick;
        /// <summary>
        /// The picked course's points, or null when nothing is picked.
        /// </summary>
        public System.Collections.Generic.List<System.Drawing.PointF> PickedOwn => PickedOwnCourse?.Points;

        /// <summary>
        /// In ranked play only difficulty value 1 may be chosen; Choose leaves menuLevel unchanged
        /// for any other.
        /// </summary>
        bool LevelLocked(int value) => RankedOn && value != 1;

        /// <summary>
        /// Sets Mode to 4 and opens the mode page.
        /// </summary>
        private void RunOwnNext(int seed, string name) { Mode = 4; OpenModes(); }

        /// <summary>
        /// Builds the label for own course i, or an empty string past the list's end. A course with
        /// 7 points whose target is 4200 shows "(5 controls, 4.2 km)".
        /// </summary>
        private string OwnOptionName(int i)
        {
            var all = MapOwnCourses();
            if (i >= all.Count) return "";
            var c = all[i];
            // The map's name comes first when the list spans several maps.
            var mapName = all.Select(x => x.Seed).Distinct().Count() > 1 ? Maps.Name(c.Seed) + " · " : "";
            return $"{mapName}{c.Name}  ({c.Points.Count - 2} " + Lang.T("poster", "controls", "kontroller") + $", {CourseSpec.Own(c.Points).Target / 1000f:0.0} km)";
        }

        /// <summary>
        /// Without an own run, the three course types 0 to 2. With one, a value per own course
        /// starting at OwnValue, and at least one even when the list is empty: 3 courses give
        /// OwnValue, OwnValue+1 and OwnValue+2, and no courses give just OwnValue.
        /// </summary>
        private System.Collections.Generic.List<int> TypeValues()
        {
            if (!OwnRunOn) return new System.Collections.Generic.List<int> { 0, 1, 2 };
            return Enumerable.Range(0, Math.Max(1, MapOwnCourses().Count)).Select(i => OwnValue + i).ToList();
        }

        /// What the start screen draws, and where: group 0 is the map column, group 1 the
        /// course column, groups 2, 5 and 6 difficulty, competitors and the type of orienteering.
        private CourseLayout LayoutCourse()
        {
            var panel = CoursePanel();
            var l = new CourseLayout();
            // x0 is the left column's left edge, 332 px wide; both columns start at c, 66 px below
            // the panel's top.
            float x0 = panel.x + ListAir, col = 332f;
            float c = panel.y + 66f;
            float y = c;
            // The local helpers share and advance y, so the call order sets the vertical order. A
            // heading rect is 4 px shorter than the step it takes.
            void Head(int group, float x, float w, float n, string name)
            {
                l.Heads.Add((group, new Rect(x, y, w, n - 4f), name));
                y += n;
            }
            // Adds count rows with values 0 to count-1, each 3 px shorter than its step.
            void Opts(int group, float x, float w, float o, int count)
            {
                for (int i = 0; i < count; i++) { l.Options.Add((group, i, new Rect(x, y, w, o - 3f))); y += o; }
            }
            // Places the own-map divider and its hint once, and never in ranked play; together
            // they take 12 px plus ItemH.
            void OwnEnd()
            {
                if (l.OwnLine.width > 0 || RankedOn) return;
                l.OwnLine = new Rect(x0 + 6f, y + 5f, col - 12f, 1.5f); y += 12f;
                l.OwnHint = new Rect(x0, y, col, ItemH); y += ItemH;
            }

            Head(0, x0, col, 32, Lang.T("Kartområde", "Map area", "Kartområde"));
            foreach (var i in CourseMaps())
            {
                // Map 10 gets a RealLine divider above it, and the first map from 5 up gets
                // OwnLine. When no map from 5 to 9 is listed, OwnEnd adds OwnLine and the hint
                // just before map 10 instead.
                if (i == 10) { OwnEnd(); l.RealLine = new Rect(x0 + 6f, y + 5f, col - 12f, 1.5f); y += 12f; }
                else if (i >= 5 && l.OwnLine.width == 0) { l.OwnLine = new Rect(x0 + 6f, y + 5f, col - 12f, 1.5f); y += 12f; }
                l.Options.Add((0, i, new Rect(x0, y, col, SmallOptH))); y += SmallOptH + 3f;
            }
            // Adds the divider and hint after the list only when none was placed inside it.
            OwnEnd();
            y += 10f;
            // A stroll or ranked play shows only the map column.
            if (Stroll || RankedOn) { l.Bottom = y; return l; }
            if (OwnRunOn)
            {
                Head(1, x0, col, 28, Lang.T("Løype", "Course", "Bana"));
                var owns = MapOwnCourses();
                // Own course values start at OwnValue so they cannot clash with course types 0 to
                // 2 in the same group; each row is 24 px tall but advances by SmallOptH.
                for (int i = 0; i < owns.Count; i++) { l.Options.Add((1, OwnValue + i, new Rect(x0, y, col, 24f))); y += SmallOptH; }
                // An empty own list gets a hint row in place of options.
                if (owns.Count == 0) { l.CourseHint = new Rect(x0, y, col, ItemH); y += ItemH; }
            }
            else if (!OwnOn)
            {
                Head(1, x0, col, 28, Lang.T("Løype", "Course", "Bana"));
                Opts(1, x0, col, SmallOptH, 3);
                // The Custom course type adds rows for distance and control count below the three
                // types.
                if (menuType == CourseType.Custom && !RankedOn)
                {
                    l.KmRow = new Rect(x0, y, col, 24f); y += SmallOptH;
                    l.CountRow = new Rect(x0, y, col, 24f); y += SmallOptH;
                }
            }
            // The left column's bottom is kept because y is reset for the second column.
            float lBottom = y;

            // Second column: difficulty, who is racing, and the type of orienteering.
            float x1 = x0 + col + 12f + ListAir, cw = col - 48f;
            y = c;
            // Difficulty is hidden both for an own plan and for an own run.
            if (!OwnOn && !OwnRunOn)
            {
                Head(2, x1, cw, 28, Lang.T("Vanskelighetsgrad postene", "Difficulty of the controls", "Svårighetsgrad kontrollerna"));
                Opts(2, x1, cw, 27, 3);
            }
            if (Mode == 0 || OwnRunOn)
            {
                // A 14 px gap comes before the runner list except in an own run.
                if (!OwnRunOn) y += 14f;
                Head(5, x1, cw, 28, Lang.T("Hvem konkurrerer?", "Who is racing?", "Vem tävlar?"));
                Opts(5, x1, cw, 27, Runners.Count);
            }
            if (GameChoice)
            {
                y += 14f;
                Head(6, x1, cw, 28, Lang.T("Type orientering", "Type of orienteering", "Typ av orientering"));
                // Each of the two options is followed by a hint whose height is measured from its
                // text at size 13, in the column width less 20, plus 4 px.
                for (int i = 0; i < 2; i++)
                {
                    l.Options.Add((6, i, new Rect(x1, y, cw, 24f))); y += 27f;
                    float h = Gfx.Tall(GameText(i), 13f, cw - 20f) + 4f;
                    l.GameHints[i] = new Rect(x1, y, cw, h); y += h + 6f;
                }
            }
            // The layout ends at whichever column reaches lower.
            l.Bottom = Math.Max(lBottom, y);
            return l;
        }

        /// <summary>
        /// Value 0 describes the zoomable map fitted to each leg; any other value describes the
        /// fixed-scale map.
        /// </summary>
        private static string GameText(int v)
            => v == 0 ? Lang.T("Kartet tilpasses hvert strekk, og du kan zoome. Juks (J) er lov, men blir synlig i resultatlisten.",
                              "The map is fitted to each leg, and you can zoom. Cheating (J) is allowed, but it shows in the results.", "Kartan anpassas till varje sträcka, och du kan zooma. Fusk (J) är tillåtet, men syns i resultatlistan.")
            : Lang.T("Kartet i fast målestokk uten zoom, som med kartet i hånda. Ingen juks og ingen strekklengder.",
                              "The map at a fixed scale without zoom, as with the map in your hand. No cheating and no leg lengths.", "Kartan i fast skala utan zoom, som med kartan i handen. Inget fusk och inga sträcklängder.");

        /// <summary>
        /// In an own run several maps can be picked, so group 0 tests membership in ownMapPick. In
        /// group 1, values from OwnValue up are compared with the own pick index. Group 6 treats
        /// value 1 as the realistic view.
        /// </summary>
        bool Chosen(int group, int value) => group switch
        {
            0 => OwnRunOn ? ownMapPick.Contains(value) : menuMap == value,
            1 => value >= OwnValue ? OwnPickIndex == value - OwnValue : menuType == (CourseType)value,
            2 => menuLevel == (Difficulty)value,
            5 => runner == value,
            6 => MapView.RealisticChosen == (value == 1),
            _ => false,
        };

        private void Choose(int group, int value)
        {
            if (group == 0)
            {
                // A locked map takes no click.
                if (MapLocked(value)) return;
                if (OwnRunOn)
                {
                    // Toggles the map: Remove returns false when it was absent, and then it is
                    // added.
                    if (!ownMapPick.Remove(value)) ownMapPick.Add(value);
                    // The own course list depends on the picked maps, so the pick is cleared and
                    // FixRow runs; returning here skips the custom control recount below.
                    menuOwnPick = -1;
                    SyncOwnMap();
                    FixRow();
                    return;
                }
                // Switching to another map clears the own course pick; clicking the same map keeps
                // it.
                if (menuMap != value) menuOwnPick = -1;
                menuMap = value;
            }
            else if (group == 1)
            {
                // Clicking the picked own course again clears it; picking a course type also
                // clears any own course.
                if (value >= OwnValue) menuOwnPick = menuOwnPick == value - OwnValue ? -1 : value - OwnValue;
                else { menuType = (CourseType)value; menuOwnPick = -1; }
            }
            else if (group == 2)
            {
                if (!LevelLocked(value)) menuLevel = (Difficulty)value;
            }
            else if (group == 5)
            {
                // The runner choice is saved at once.
                runner = value;
                SaveRunners();
            }
            else if (group == 6)
            {
                MapView.RealisticChosen = value == 1;
            }
            // After every other choice the custom control count is recomputed from the current
            // distance, count and difficulty, so a new difficulty can change it.
            customControls = CourseSpec.Custom(customKm, customControls, menuLevel).Controls;
            FixRow();
        }

        /// <summary>
        /// A 240 by 50 button, 28 px in from the panel's right edge, with its bottom 22 px above
        /// the panel's bottom.
        /// </summary>
        static Rect StartButton(Rect panel) => new Rect(panel.xMax - 28f - 240f, panel.yMax - 72f, 240f, 50f);

        public MenuAct MenuKeys(Keyboard k, out int seed)
        {
            // seed stays zero unless the page handler sets it.
            seed = 0;
            CheckMakerDone();
            // The compass note is modal: those keys or a click anywhere in the MapView.Width by
            // 1080 area close it, and no other input is handled that frame.
            if (KompassNoteOpen)
            {
                if (Pressed(k.enterKey, k.numpadEnterKey, k.escapeKey, k.spaceKey)
                    || Clicked(new Rect(0f, 0f, MapView.Width, 1080f))) KompassNote = false;
                return MenuAct.None;
            }
            // In a race, M closes the menu from any page but the main page, and not while the
            // runner list is open.
            if (InRace && Now != Page.Main && !runnersOpen && k.mKey.wasPressedThisFrame) return MenuAct.Close;
            // Developer pages fall back to the main page when Dev.On is off.
            if (!Dev.On && (Now == Page.Developer || Now == Page.Jump || Now == Page.Avoid)) { OpenMain(); return MenuAct.None; }

            if (Now == Page.Main) return MainKeys(k);
            if (Now == Page.Developer) return DeveloperKeys(k, out seed);
            if (Now == Page.Avoid) { AvoidKeys(k); return MenuAct.None; }
            if (Now == Page.Jump) return JumpKeys(k);
            if (Now == Page.Reset)
            {
                // Enter, J or a click on the first drawn row confirms; the Rect.zero fallback
                // covers the case where no row has been drawn yet.
                if (Pressed(k.enterKey, k.numpadEnterKey, k.jKey) || Clicked(drawnRows.Length > 0 ? drawnRows[0] : Rect.zero)) { ResetToDefaults(); OpenMain(); }
                else if (Pressed(k.escapeKey, k.backspaceKey, k.nKey) || Clicked(drawnBack)) OpenMain();
                return MenuAct.None;
            }
            if (Now == Page.Quit)
            {
                if (Pressed(k.enterKey, k.numpadEnterKey, k.jKey) || Clicked(drawnRows.Length > 0 ? drawnRows[0] : Rect.zero)) return MenuAct.Quit;
                if (Pressed(k.escapeKey, k.backspaceKey, k.nKey) || Clicked(drawnBack)) OpenMain();
                return MenuAct.None;
            }
            if (Now == Page.CourseMode) { ModeKeys(k); return MenuAct.None; }
            if (Now == Page.Course) return CourseKeys(k, out seed);
            if (Now == Page.Demo) { DemoKeys(k); return MenuAct.None; }
            if (Now == Page.MapSymbols) { MapSymbolsKeys(k); return MenuAct.None; }
            if (Now == Page.Tips) { TipsKeys(k); return MenuAct.None; }
            if (Now == Page.OwnPlan) return OwnKeys(k, out seed);
            if (Now == Page.Settings) { SettingsMenuKeys(k); return MenuAct.None; }
            if (Now == Page.CompassChoice) { CompassChoiceKeys(k); return MenuAct.None; }
            if (Now == Page.Mouse) { MouseKeys(k); return MenuAct.None; }
            if (Now == Page.ResultsMenu) { ResultsMenuKeys(k); return MenuAct.None; }
            if (Now == Page.Topptur) return ToppturKeys(k, out seed);
            if (Now == Page.Vandring || Now == Page.VandringKart || Now == Page.Kompass) return VandringKeys(k, out seed);
            // Pages checked from here on give their keys to the finished-maker overlay while it is
            // up.
            CheckMakerDone();
            if (MakerDoneUp) { MakerDoneKeys(k); return MenuAct.None; }
            if (Now == Page.Workshop) { WorkshopKeys(k); return MenuAct.None; }
            if (Now == Page.MapMaker) { MakerKeys(k); return MenuAct.None; }
            if (Now == Page.Help) { HelpKeys(k); return MenuAct.None; }
            if (Now == Page.Privacy)
            { if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey) || Clicked(drawnBack)) OpenMain(); return MenuAct.None; }
            if (Now == Page.About) { AboutKeys(k); return MenuAct.None; }
            if (Now == Page.Backdrops) { BackdropKeys(k); return MenuAct.None; }
            if (Now == Page.Weather)
            {
                WeatherKeys(k);
                // closeAsked is consumed here so the close happens once. This branch must come
                // before the generic settings branch, which also matches the weather page.
                if (closeAsked) { closeAsked = false; return MenuAct.Close; }
                return MenuAct.None;
            }
            // Any other page holding settings goes to SettingKeys, which relies on the list being
            // non-empty.
            if (SettingsOn(Now).Length > 0) { SettingKeys(k); return MenuAct.None; }
            if (Now == Page.Results) return ResultsKeys(k);

            // Any remaining page only goes back; the Input page has its own drawn back button.
            Rect back = Now == Page.Input ? drawnBack : BackButton(EmptyPanel(), false);
            if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey) || Clicked(back))
                OpenMain();
            return MenuAct.None;
        }

        /// The settings pages and what they hold.
        private static Setting[] SettingsOn(Page p) => p switch
        {
            Page.Timing => new[] { Setting.HoldClock },
            Page.Weather => new[] { Setting.Weather },
            Page.Scenery => new[] { Setting.Graphics, Setting.Mountains, Setting.ForestSound, Setting.Music },
            Page.Speed => new[] { Setting.RealPace, Setting.Pace },
            Page.Scale => new[] { Setting.MapScale, Setting.ScreenHeight },
            _ => Array.Empty<Setting>(),
        };

        /// The label and value shown for each setting, alone or in a group.
        private static (string, string, string) ItemOf(Setting x, Settings s) => x switch
        {
            Setting.RealPace => RealPaceItem(),
            Setting.HoldClock => HoldClockItem(),
            Setting.Music => MusicItem(),
            Setting.ForestSound => ForestSoundItem(),
            Setting.Mountains => MountainsItem(s),
            Setting.Graphics => GraphicsItem(),
            Setting.Pace => PaceItem(s),
            Setting.MapScale => MapScaleItem(s),
            Setting.ScreenHeight => ScreenHeightItem(s),
            _ /* Weather */ => WeatherItem(s),
        };

        /// Adjusting the setting under the cursor; every change is saved at once,
        /// since these are just preferences and there is nothing to confirm.
        void SettingKeys(Keyboard k)
        {
            // Widens a rect by 14 px on each side, so a 200 by 8 track can be grabbed within a 228
            // by 36 area.
            Rect Grab(Rect @as) => new Rect(@as.x - 14, @as.y - 14, @as.width + 28, @as.height + 28);
            var items = SettingsOn(Now);
            if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack)) { Back(); return; }
            // A click on a drawn ground picks it and ends handling for the frame.
            foreach (var (gra, gname) in drawnGrounds)
                if (Clicked(gra)) { hillGround = gname; return; }
            if (Pressed(k.upArrowKey, k.wKey)) settingRow = Math.Max(0, settingRow - 1);
            if (Pressed(k.downArrowKey, k.sKey)) settingRow = Math.Min(items.Length - 1, settingRow + 1);
            int dir = Pressed(k.rightArrowKey, k.dKey) ? 1 : Pressed(k.leftArrowKey, k.aKey) ? -1 : 0;
            // Enter steps forward only on these five settings.
            if (dir == 0 && Pressed(k.enterKey, k.numpadEnterKey) && items[settingRow] is Setting.ForestSound or Setting.Mountains or Setting.Pace or Setting.MapScale or Setting.ScreenHeight) dir = 1;

            var mp = MouseNow();
            for (int i = 0; i < drawnRows.Length && i < items.Length; i++)
                if (Clicked(drawnRows[i]))
                {
                    settingRow = i;
                    // Clicking a row selects it. RealPace and HoldClock rows only select, while
                    // others step -1 or +1 depending on whether the click fell left or right of
                    // the row's middle, taken from drawnMids or else the row's centre.
                    dir = (items[i] is Setting.RealPace or Setting.HoldClock) ? 0 : mp.x < (i < drawnMids.Length ? drawnMids[i] : drawnRows[i].center.x) ? -1 : 1;
                }
            // A slider can be grabbed and dragged: pressing on it jumps there, and keeps
            // following the mouse while the button is down.
            var mouse = Mouse.current;
            if (mouse != null && Settings != null)
            {
                foreach (var (track, which) in new[] { (drawnSizeTrack, Setting.ScreenHeight), (drawnScaleTrack, Setting.MapScale) })
                {
                    // A track with zero width is skipped.
                    if (track.width <= 0) continue;
                    if (Grab(track).Contains(mp))
                    {
                        Pointer.Over();
                        if (mouse.leftButton.wasPressedThisFrame)
                        {
                            dragging = which;
                            int row = Array.IndexOf(items, which);
                            if (row >= 0) settingRow = row;            // so the arrows adjust the same one
                        }
                    }
                }
                if (dragging != null && mouse.leftButton.isPressed)
                {
                    var track = dragging == Setting.ScreenHeight ? drawnSizeTrack : drawnScaleTrack;
                    // u runs from 0 at the track's left edge to 1 at its right: on a track at x
                    // 100, 400 px wide, a mouse at 300 gives 0.5. The 1 px floor avoids dividing
                    // by zero.
                    float u = Mathf.Clamp01((mp.x - track.x) / Math.Max(1f, track.width));
                    if (dragging == Setting.ScreenHeight)
                    {
                        int cm = SizeCm(u);
                        // Saved only when the converted value actually changes, not on every
                        // dragged frame.
                        if (cm != Settings.ScreenHeightCm) { Settings.ScreenHeightCm = cm; Settings.Save(); }
                    }
                    else
                    {
                        int num = ScaleOf(u);
                        if (num != Settings.MapScale) { Settings.MapScale = num; Settings.Save(); }
                    }
                    // While a drag is held, arrow and click steps are skipped.
                    return;
                }
                // Releasing the button ends the drag.
                if (!mouse.leftButton.isPressed) dragging = null;
            }

            if (dir == 0 || Settings == null) return;
            if (Locked(items[settingRow])) return;
            // Shift turns 1 into 5. Most cases below reduce the direction to its sign, so only
            // RealPace, MapScale and ScreenHeight see the larger step.
            if (k.shiftKey.isPressed) dir *= 5;        // coarser steps on the sliders
            switch (items[settingRow])
            {
                case Setting.RealPace:
                    // Takes the current ratio of RealPace to PaceSeconds and snaps it to the
                    // nearest preset, so that after RealPace moves, PaceSeconds is recomputed from
                    // that same preset.
                    float was = (float)Race.RealPace / Settings.PaceSeconds;
                    // the nearest preset
                    was = Race.SpeedSteps.OrderBy(f => Math.Abs(f - was)).First();
                    // Moving right lowers RealPace by 10 per step (50 with Shift), kept within 210
                    // to 600.
                    Race.RealPace = Mathf.Clamp(Race.RealPace - dir * 10, 210, 600);
                    Settings.PaceSeconds = Race.PaceFor(was);
                    Settings.Save();
                    break;
                case Setting.Weather:
                    StepWeather(Settings, Math.Sign(dir));
                    break;
                case Setting.HoldClock:
                    // Toggles whichever way was pressed.
                    Race.HoldClock = !Race.HoldClock;
                    break;
                case Setting.Music:
                    ForestSound.MusicOn = !ForestSound.MusicOn;
                    break;
                case Setting.ForestSound:
                    // The volume moves by one step even when Shift is held.
                    ForestSound.Volume += Math.Sign(dir);
                    break;
                case Setting.Mountains:
                    OpenBackdrops();
                    break;
                case Setting.Graphics:
                    StepGraphics(Math.Sign(dir));
                    break;
                case Setting.Pace:
                    StepPace(Settings, Math.Sign(dir));
                    break;
                case Setting.MapScale:
                    StepMapScale(Settings, dir);
                    break;
                case Setting.ScreenHeight:
                    // The direction is reversed for the screen height.
                    StepScreenHeight(Settings, -dir);
                    break;
            }
        }

    }
}

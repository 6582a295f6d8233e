/*
 * Holds the state and layout of the game's menu pages and the player's runner list. Mouse
 * positions are turned into a UI space MapView.Width wide and 1080 high with y growing downward,
 * and every panel, row and button rectangle is computed in that space. Open resets the per-page
 * state before a page is shown. The Mode flags decide which course rows Rows offers and which
 * CourseSpec Spec builds. The runner list is read from PlayerPrefs on first use, edited in a panel
 * (OpenRunners, then RunnersKeys and DrawRunners each frame, then CloseRunners) and written back
 * by SaveRunners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace GameOrient
{
    sealed partial class Menus
    {
        private const int DevItem = 16;

        // Which page is on screen
        public Page Now;
        public bool InRace;    // the menu is open while a race runs
        public bool RaceStroll; // the race running is a walk
        public bool RaceCanBreak;
        int mainRow;
        /// <summary>
        /// Last position MousePoint returned, so it can report whether the mouse moved between
        /// calls.
        /// </summary>
        Vector2 lastMouse;
        public Texture Background;
        public bool SceneBehind;
        Rect weatherPanel;
        Rect weatherClearHead;
        public bool SceneryWaiting;
        Rect backdropPanel;
        public Settings Settings;
        int settingRow;
        Rect drawnSizeTrack;
        Rect drawnScaleTrack;
        Setting? dragging;
        Rect drawnBack;
        Rect drawnTitle;
        /// <summary>
        /// Row pitch of the main page; ItemRect makes each item 47 high, which leaves a 7-unit gap
        /// between items.
        /// </summary>
        const float ItemH = 54f;
        /// <summary>
        /// Set only by OpenQuickWeather and cleared by OpenMain; Open leaves it as it is.
        /// </summary>
        bool quickWeather;
        bool closeAsked;
        int menuRow;
        int menuMap;
        public string TerrainDir;
        public bool Stroll;
        public bool RankedOn;
        public bool OwnOn;
        public bool OwnRunOn;
        public string Note;
        /// <summary>
        /// Row ids used by Rows and FixRow. Rows adds ids 3 and 4 directly, and only for a custom
        /// course type.
        /// </summary>
        const int MapRow = 0;
        const int TypeRow = 1;
        const int LevelRow = 2;
        const int RunnerRow = 5;
        const int GameRow = 6;
        const int MaxRunners = 5;
        const int RunnerNameMax = 20;
        /// <summary>
        /// PlayerPrefs key for the runner names, stored as one newline-separated string; the next
        /// key holds the chosen index.
        /// </summary>
        const string RunnersKey = "GameOrient.Lopere";
        const string RunnerKey = "GameOrient.Loper";
        /// <summary>
        /// Static, so every Menus instance shares one runner list. It stays null until the Runners
        /// getter first loads it.
        /// </summary>
        static List<string> runners;
        static int runner;
        bool runnersOpen;
        int runnersRow;
        bool plusTyped;
        Rect drawnPlus;
        const float CourseRowH = 40f;
        const float CourseW = 700f;
        const float PreviewSide = 660f;
        const float PanelW = 1388f;
        /// <summary>
        /// Slot number CourseMaps lists for the real map, just past the ten ordinary slots 0 to 9.
        /// </summary>
        const int RealSlot = 10;
        /// <summary>
        /// Caches whether the real-map file exists; null means it has not been checked yet.
        /// </summary>
        static bool? realThere;
        const float OptH = 30f;
        const float HeadH = 32f;
        const float SmallOptH = 27f;
        const float SmallHeadH = 28f;
        const float ListAir = 24f;
        const int OwnValue = 100;
        const int OwnListed = 10;
        int modeRow;
        public static ToppturRecords ToppturRecords;
        public static ToppturRun ToppturBest;
        public static bool ToppturTest;
        public static int ToppturCount;
        int settingsMenuRow;
        const int SettingsItem = 3;
        int compassChoiceRow;
        const float CompassChoiceH = 86f;
        const float CompassPreviewH = 230f;
        int demoRow;
        float symScroll;
        bool symDragging;
        float symDragFrom;
        float symScrollFrom;
        const int SymCols = 3;
        const float SymGap = 28f;
        const float SymSwW = 120f;
        const float SymSwH = 44f;
        const float SymNamePx = 20f;
        const float SymTextPx = 16f;
        const float SymBarW = 14f;
        const float SymTop = 76f;
        const float SymBottom = 96f;
        const float SymRowGap = 64f;
        public static bool KompassNote;
        const float VersionH = 52f;
        Rect headLink;
        Rect versionLink;
        const float FlagH = 30f;
        const float BritainW = 50f;
        const float FlagGap = 10f;
        const float NorwayW = 44.0625f;
        const float SwedenW = 48f;
        int helpTab;
        const float GuideW = 860f;
        const float GuideTabH = 40f;
        const float GuideHeadW = 170f;
        const float GuidePad = 28f;
        int devRow;
        public static Rect WalkStartButton;
        int workRow;
        string workNote;
        int makerSlot;
        string makerName;
        int makerLayout;
        MapRecipe makerRecipe;
        int makerRow;
        Ask asking;
        string makerNote;
        Task makerTask;
        int makerSeed;
        /// <summary>
        /// True once OnText is subscribed to the keyboard's text input, so RunnersKeys subscribes
        /// only once.
        /// </summary>
        bool typing;
        const int PowerRow = 17;
        const int NameMax = 24;
        const int MakerRows = 18;
        const int StepCount = 12;
        double[] stepTimes;
        const string StepTimesKey = "GameOrient.MakingStepTimes";
        const int GrowSide = 600;
        Texture2D growTex;
        Color32[] growPix;
        /// <summary>
        /// Volatile, so every read fetches the most recently written value instead of a cached one.
        /// </summary>
        volatile int makingIndex;
        float makerStarted;
        volatile string devNote;
        const float MakerTop = 124f;
        const float MakerRowH = 31f;
        bool makerDonePending;
        bool makerDoneShown;
        int makerDoneSlot;
        Rect makerDoneButton;
        const float MakerNameX = 76f;
        const float MakerValueX = 248f;
        int previewKind;
        const int MapKind = 0;
        const int PhotoKind = 1;
        const int DroneKind = 2;
        const float PreviewTabH = 44f;
        /// <summary>
        /// π/6 radians, that is 30 degrees.
        /// </summary>
        const float DronePitch = 0.5235988f;
        const float DroneSpeed = 60f;
        const float DroneTurn = 1.1f;
        const float DroneLowest = 120f;
        const float DroneHighest = 1400f;
        float droneX;
        float droneY;
        float droneZ;
        bool dronePlaced;
        bool droneFlying;
        DroneScene droneScene;
        int droneSceneSeed;
        Task<DroneScene> droneLoading;
        int droneLoadingSeed;
        float droneRetry;
        Texture2D droneTex;
        const float PreviewZoomMax = 6f;
        int zoomSeed;
        const float PreviewZoomStart = 2.5f;
        Vector2? previewDrag;
        bool paintingNow;
        public ResultStore Results;
        int? resultsMap;
        CourseType? resultsType;
        bool? resultsReal;
        int resultsFocus;
        int resultsRow;
        int resultsScroll;
        Rect listFrame;
        const int BoxShown = 4;
        public List<RunResult> RunsToShow;
        public int RunToShow;
        public RunResult RunAgain;
        RunResult deleteRun;
        bool resultsSteam;
        int resultsMenuRow;
        const int RowGap = 0;
        const int RowHead = 1;
        const int RowCols = 2;
        const int RowRun = 3;
        public static Rect PublishYes;
        public static Rect PublishNo;
        public static Rect KeepYes;
        public static Rect KeepNo;
        public int JumpKind;
        const int ClearTimes = 4;
        static string toppturWeather;
        int backdropRow;
        Rect drawnSave;
        const int SizeMinCm = 10;
        const int SizeMaxCm = 200;
        const int ScaleMin = 3000;
        const int ScaleMax = 20000;
        public static int PauseRow;
        static Rect pausePanel;
        public static Rect FlyButton;
        public static Rect ReviewButton;
        public static Rect ContinueButton;
        public static Rect RerunButton;
        public static Rect ReturnButton;
        public static Rect TrailOffButton;
        public static Rect MainMenuButton;
        public static Rect ResultsButton;
        static string helpTip;
        static Rect helpAt;
        const float ReviewPx = 19f;
        const float StepAir = 12f;
        public static Rect GoArrow;
        public static Rect GuideLink;
        const float GuideLinkH = 28f;
        public const float ResultsW = 670f;
        public static Rect PrevRun;
        public static Rect NextRun;
        public static Rect TalkButton;
        static Race talkClosed;
        int aboutStars;
        int aboutFocus;
        SendState aboutSend;
        Rect aboutTextBox;
        Rect aboutEmailBox;
        Rect aboutSendButton;
        Rect aboutLink;
        const float AboutW = 780f;
        const float AboutTextH = 150f;
        const float AboutEmailH = 38f;
        int avSeed;
        int avSlot;
        string avName;
        Vector2? avPress;
        Vector2? avLast;
        bool avDragging;
        bool avChanged;
        string avNote;
        Rect avSave;
        Rect avCancel;
        const float AvRowH = 30f;
        const float AvHeadH = 32f;
        int mouseRow;
        bool mouseTryDragging;
        bool mouseSpeedDragging;
        const float MouseW = 700f;
        const float MouseChoiceH = 86f;
        const float MouseTryH = 230f;
        const float MouseSpeedH = 70f;
        const float MouseTurnsH = 94f;
        const float SnapReach = 40f;
        const int OwnNameMax = 40;
        const int OwnSavedShown = 6;
        int ownSeed;
        string ownName;
        bool ownFinish;
        Task<(World, List<Feature>)> ownLoading;
        World ownWorld;
        List<Feature> ownPlaces;
        Vector2? ownPress;
        Vector2? ownLast;
        bool ownDragging;
        string ownNote;
        bool ownNoteGood;
        Rect ownGo;
        Rect ownNameRect;
        Rect ownDropRect;
        bool ownNameFocus;
        List<System.Drawing.PointF> ownToLoad;
        OwnCourses.Saved ownDeleting;

        private static string[] WithoutLast(string[] a)
        {
            // Copies every element but the last. An empty array gives a length of -1 here and the
            // allocation throws, so callers must pass at least one element.
            var b = new string[a.Length - 1];
            Array.Copy(a, b, b.Length);
            return b;
        }

        private static bool DevShown => Dev.On;
        /// <summary>
        /// Developer builds get the full item list and players a shorter one. English is checked
        /// first, then Swedish, and Norwegian is the fallback.
        /// </summary>
        private static string[] Items => DevShown
            ? (Lang.English ? ItemsEn : Lang.Swedish ? ItemsSv : ItemsNo)
            : (Lang.English ? PlayerItemsEn : Lang.Swedish ? PlayerItemsSv : PlayerItemsNo);

        /// <summary>
        /// Counts the visible main-page lines. This assumes each HiddenItems index is distinct and
        /// lies inside Items.
        /// </summary>
        private static int MainRows => Items.Length - HiddenItems.Length;

        /// <summary>The main-page line shown as row, skipping the hidden lines.</summary>
        private static int MainItem(int row)
        {
            // row counts down only on visible items, because && skips the decrement for hidden
            // ones. Example with HiddenItems {1} and row 1: i=0 is visible and row drops to 0; i=1
            // is hidden and skipped; i=2 is visible with row 0, so it returns 2.
            for (var i = 0; i < Items.Length; i++)
                if (Array.IndexOf(HiddenItems, i) < 0 && row-- == 0) return i;
            // A row past the last visible line falls back to the last item index.
            return Items.Length - 1;
        }

        /// <summary>The number shown beside a main-page line: hidden lines are not counted.</summary>
        private static int Num(int item)
        {
            var n = 1;
            // Example with HiddenItems {1}: Num(2) starts at 1, adds 1 for i=0 and skips i=1, so
            // item 2 is shown as 2.
            for (var i = 0; i < item; i++) if (Array.IndexOf(HiddenItems, i) < 0) n++;
            return n;
        }

        /// <summary>
        /// The weather and backdrop pages count as drawn over the world only when a scene is loaded
        /// behind them or a race is running.
        /// </summary>
        bool WeatherBehind =>
            (Now == Page.Weather || Now == Page.Backdrops)
            && (SceneBehind || InRace);
        /// <summary>
        /// On the backdrop page the highlighted row is previewed; on any other page the stored
        /// setting is shown.
        /// </summary>
        public int BackdropShown => Now == Page.Backdrops
            ? backdropRow : BackdropOf(Settings);

        public bool SkyClickable => WeatherBehind;

        public bool MouseOverWeatherPanel => weatherPanel.Contains(MouseNow());
        public bool MouseOverBackdropPanel => backdropPanel.Contains(MouseNow());
        Rect MainPanel()
        {
            const float w = 820f;
            // Height is a 96 header, one ItemH per visible row, 16 of padding and the version
            // line, plus 72 for the race buttons during a race. Example: 10 rows outside a race
            // gives 96+540+16+52 = 704.
            var h = 96f + MainRows * ItemH + 16f + VersionH + (InRace ? 72 : 0);
            // Centered in the 1080-high space, but never closer than 12 to the top. The 704-high
            // example sits at y 188.
            return new Rect((MapView.Width - w) / 2f, System.Math.Max(12, (1080 - h) / 2f), w, h);
        }

        Rect ItemRect(int i)
        {
            var panel = MainPanel();
            // Rows start 86 below the panel top and are inset 24 on each side.
            return new Rect(panel.x + 24, panel.y + 86 + i * ItemH, panel.width - 48, 47);
        }

        Rect RaceButton()
        {
            var panel = MainPanel();
            // Sits 10 right of the panel centre, mirroring EndRaceButton, which sits 10 left of
            // it, so the two leave a 20-wide gap above the version line.
            return new Rect(panel.x + panel.width / 2f + 10f,
                            panel.yMax - 70 - VersionH, 300, 50);
        }
        Rect EndRaceButton()
        {
            var panel = MainPanel();
            return new Rect(panel.x + panel.width / 2f - 10f - 300f,
                            panel.yMax - 70 - VersionH, 300, 50);
        }

        bool Enabled(int i)
        {
            // Start-menu-only items are disabled while a race runs.
            if (StartMenuOnly(i)) return !InRace;
            // i is zero-based, so this is item 14, which needs a running race and at least one
            // jump kind; every other item is enabled.
            return i + 1 != 14 || InRace && JumpKinds.Length != 0;
        }

        bool StartMenuOnly(int i)
        {
            // Converts to the 1-based item numbers, so items 1, 2, 3 and 15 belong only to the
            // start menu.
            var item = i + 1;
            return item == 2 || item == 15
                || item == 3 || item == 1;
        }

        static Rect EmptyPanel()
        {
            return new Rect((MapView.Width - 640f) / 2f, 360f, 640f, 360f);
        }

        static Rect BackButton(Rect panel, bool left = false)
        {
            // 240x50 button 72 above the panel bottom, either centred or 28 in from the left edge.
            return new Rect(left ? panel.x + 28f : panel.x + (panel.width - 240f) / 2f,
                            panel.yMax - 72f, 240f, 50f);
        }

        UnityEngine.Vector2 MousePoint(out bool moved)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // With no mouse the point (-1,-1) is used; it is still stored in lastMouse.
            var position = mouse == null ? new UnityEngine.Vector2(-1f, -1f)
                : mouse.position.ReadValue();
            // Divides by the UI scale and flips y to top-down. Example: with Ui 2, a screen point
            // (400, 1000) becomes (200, 580).
            position = new UnityEngine.Vector2(position.x / MapView.Ui, 1080f - position.y / MapView.Ui);
            moved = position != lastMouse;
            lastMouse = position;
            return position;
        }

        static Vector2 MouseNow()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // (-1,-1) lies outside every panel, so hover and click tests fail when there is no
            // mouse.
            if (mouse == null) return new Vector2(-1f, -1f);
            var position = mouse.position.ReadValue();
            return new Vector2(position.x / MapView.Ui, 1080f - position.y / MapView.Ui);
        }

        static bool Clicked(Rect r)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Rects with zero width, such as the Rect.zero values Open stores, never register a
            // click.
            if (mouse == null || r.width <= 0f || !r.Contains(MouseNow())) return false;
            // Hovering is reported even on frames without a press; the result is true only on the
            // frame the left button goes down.
            Pointer.Over();
            return mouse.leftButton.wasPressedThisFrame;
        }

        public void OpenMain() { Now = Page.Main; quickWeather = false; }

        /// <summary>
        /// quickWeather is set after Open, which does not touch it.
        /// </summary>
        public void OpenQuickWeather() { Open(Page.Weather); quickWeather = true; }

        public void Open(Page p)
        {
            Now = p;
            // Leaving a page stops any drone flight and clears rects drawn for the old page, so
            // stale rects cannot be clicked before the new page is drawn.
            droneFlying = false;
            settingRow = 0;
            drawnRows = new Rect[0];
            drawnBack = drawnTitle = Rect.zero;
            deleteRun = null;
            // The compass and mouse pages open with the row of the current setting selected.
            if (p == Page.CompassChoice) compassChoiceRow = MapView.LineCompass ? 1 : 0;
            if (p == Page.Mouse) { mouseRow = MouseSettings.Steer ? 1 : 0; mouseTryAt = new Vector2(0.5f, 0.5f); }
            if (p == Page.Results)
            {
                // The results page opens with no map, type or real-map filter and with row 1
                // selected.
                resultsMap = null;
                resultsType = null;
                resultsReal = null;
                resultsFocus = 0;
                resultsRow = 1;
                resultsScroll = 0;
            }
        }
        int Mode
        {
            // Flags are read in priority order ranked, walk, own, own-run, and none of them means
            // mode 0.
            get => RankedOn ? 2 : Stroll ? 1 : OwnOn ? 3 : OwnRunOn ? 4 : 0;
            set
            {
                // Setting Mode leaves exactly one flag set, or none for mode 0.
                Stroll = value == 1; RankedOn = value == 2; OwnOn = value == 3; OwnRunOn = value == 4;
                // Ranked runs use the simple level only, and CourseMaps lists slots 0 to 4 for
                // them.
                if (RankedOn)
                {
                    menuLevel = Difficulty.Simple;
                    if (menuMap >= 5) menuMap = 0;   // a course every run can start on
                }
            }
        }
        /// <summary>
        /// Looks up the ranked course by the current map's seed; an empty slot looks up seed 0.
        /// </summary>
        public RankedCourse RankedChoice => RankedOn ? Ranked.Find(SlotMap(CourseMap)?.Seed ?? 0) : null;

        /// <summary>
        /// Precedence: a ranked course's spec first, then a picked own course shape, then a custom
        /// course, then a preset of the chosen type and level.
        /// </summary>
        public CourseSpec Spec => RankedChoice?.Spec
            ?? (PickedOwn is List<System.Drawing.PointF> shape ? CourseSpec.Own(shape)
                : menuType == CourseType.Custom
                    ? CourseSpec.Custom(customKm, customControls, menuLevel)
                    : CourseSpec.Preset(menuType, menuLevel));

        /// <summary>
        /// Only a normal race or a run of an own course offers the game row.
        /// </summary>
        bool GameChoice => (Mode == 0 || OwnRunOn) && !Stroll && !RankedOn && !OwnOn;

        List<int> Rows()
        {
            var rows = new List<int> { MapRow };
            if (Stroll || RankedOn) return rows;   // a walk or a ranked run uses no other parameter
            if (OwnOn) return rows;     // the map is all there is to choose
            // Running an own course offers type, runner and game rows but no level.
            if (OwnRunOn) { rows.Add(TypeRow); rows.Add(RunnerRow); rows.Add(GameRow); return rows; }
            rows.Add(TypeRow); rows.Add(LevelRow);
            if (menuType == CourseType.Custom && !RankedOn) { rows.Add(3); rows.Add(4); }
            // The runner row appears only for a normal race.
            if (Mode == 0) rows.Add(RunnerRow);
            if (GameChoice) rows.Add(GameRow);
            return rows;
        }

        void FixRow()
        {
            var rows = Rows();
            // When the current row is no longer offered, moves to the nearest offered row above
            // it, or to 0. Example: row 4 with rows {0,1,2,5,6} becomes 2.
            if (!rows.Contains(menuRow))
                menuRow = rows.Where(x => x <= menuRow).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// The Steam persona name is preferred; without it a localized guest name is used.
        /// </summary>
        static string DefaultRunner() => SteamName() ?? Lang.T("Gjest", "Guest", "Gäst");

        public static string SteamName()
        {
            // Steam is queried only once SteamManager reports ready. Any exception or a blank name
            // gives null.
            if (SteamManager.Ready)
            {
                try
                {
                    var name = Steamworks.SteamFriends.GetPersonaName();
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        static List<string> Runners
        {
            get
            {
                if (runners == null)
                {
                    // Names are trimmed, blank lines dropped and at most MaxRunners kept. The
                    // saved index is read along with them.
                    runners = PlayerPrefs.GetString(RunnersKey, "").Split('\n')
                        .Select(s => s.Trim()).Where(s => s != "").Take(MaxRunners).ToList();
                    runner = PlayerPrefs.GetInt(RunnerKey, 0);
                }
                // Every read guarantees at least one name and a valid index, so RunnerName can
                // index directly.
                if (runners.Count == 0) runners.Add(DefaultRunner());
                runner = Mathf.Clamp(runner, 0, runners.Count - 1);
                return runners;
            }
        }

        public static string RunnerName => Runners[runner];

        static void SaveRunners()
        {
            // Reads through Runners, so an emptied list is saved with its default name.
            PlayerPrefs.SetString(RunnersKey, string.Join("\n", Runners));
            PlayerPrefs.SetInt(RunnerKey, runner);
            PlayerPrefs.Save();
        }

        void OpenRunners()
        {
            runnersOpen = true;
            // The panel opens with the active runner selected and with no leftover typed text.
            runnersRow = runner;
            typed.Clear();
            plusTyped = false;
        }

        static Rect RunnersPanel() => new Rect((MapView.Width - 600f) / 2f, 313f, 600f, 454f);

        static Rect RunnerRect(int i)
        {
            var panel = RunnersPanel();
            // Runner rows are 48 apart and 42 high, starting 76 below the panel top;
            // RunnerRect(MaxRunners) is also used to place the hint line.
            return new Rect(panel.x + 28f, panel.y + 76f + i * 48, panel.width - 56f, 42f);
        }

        static Rect RunnerRemove(int i)
        {
            var r = RunnerRect(i);
            // A 32x32 remove box inset inside the row's right end.
            return new Rect(r.xMax - 40f, r.y + 5f, 32f, 32f);
        }

        bool RunnersKeys(UnityEngine.InputSystem.Keyboard k)
        {
            if (!typing) { k.onTextInput += OnText; typing = true; }
            // Text typed since the last frame is taken and the buffer emptied, so each character
            // is applied once.
            var text = typed.ToString();
            typed.Clear();
            var list = Runners;
            var count = list.Count;
            // An extra "add" row follows the names while fewer than MaxRunners exist.
            var rows = count + (count < MaxRunners ? 1 : 0);

            // Escape still saves through CloseRunners but returns false. Only Enter on a name row
            // or a click on the button returns true.
            if (Pressed(new[] { k.escapeKey })) { CloseRunners(); return false; }
            // Enter on the add row is excluded here and handled below as adding a runner.
            if (runnersRow < count && Pressed(new[] { k.enterKey, k.numpadEnterKey }) || Clicked(BackButton(RunnersPanel())))
            {
                CloseRunners();
                return true;
            }
            // Up and down wrap around. Example with 3 names (4 rows): up from row 0 gives
            // (0+4-1)%4 = 3, the add row.
            if (Pressed(new[] { k.upArrowKey })) runnersRow = (runnersRow + rows - 1) % rows;
            if (Pressed(new[] { k.downArrowKey })) runnersRow = (runnersRow + 1) % rows;
            for (var i = 0; i < count; i++)
            {
                // The last remaining runner cannot be removed.
                if (count > 1 && Clicked(RunnerRemove(i))) { RemoveRunner(i); return false; }
                if (Clicked(RunnerRect(i))) runnersRow = i;
            }
            // Adding appends an empty name and selects it so typing fills it in. CloseRunners
            // drops it if it is left empty.
            if (count < MaxRunners
                && (Clicked(RunnerRect(count)) || runnersRow == count && Pressed(new[] { k.enterKey, k.numpadEnterKey })))
            {
                list.Add("");
                runnersRow = count;
                return false;
            }
            // Nothing more to do while the add row is selected.
            if (runnersRow >= count) return false;
            if (text != "")
            {
                // Typed text is appended and the name cut to RunnerNameMax characters.
                var name = list[runnersRow] + text;
                list[runnersRow] = name.Length > RunnerNameMax ? name.Substring(0, RunnerNameMax) : name;
            }
            if (Pressed(new[] { k.backspaceKey }) && list[runnersRow].Length > 0)
                list[runnersRow] = list[runnersRow].Substring(0, list[runnersRow].Length - 1);
            if (Pressed(new[] { k.deleteKey }) && count > 1) RemoveRunner(runnersRow);
            return false;
        }

        void RemoveRunner(int i)
        {
            runners.RemoveAt(i);
            // A removal before the active runner shifts its index down by one. If the index falls
            // past the end, it steps back one, never below 0.
            if (runner > i || runner >= runners.Count) runner = System.Math.Max(0, runner - 1);
            // Keeps the selection on a valid row after the list shrinks.
            runnersRow = System.Math.Min(runnersRow, runners.Count - 1);
        }

        void CloseRunners()
        {
            // Chosen and active names are captured before the list is cleaned, because cleaning
            // can shift indices.
            var chosen = runnersRow < runners.Count ? runners[runnersRow].Trim() : null;
            var current = runner < runners.Count ? runners[runner].Trim() : null;
            var kept = new List<string>();
            // Trims names and drops blanks and repeats, keeping the first copy.
            foreach (var name in runners.Select(s => s.Trim()))
                if (name != "" && !kept.Contains(name)) kept.Add(name);
            runners = kept;
            // Picks the chosen name, else the previously active one, else index 0. Example: [Ann,
            // "", Ann, Bo] with row 3 chosen becomes [Ann, Bo] and the runner index becomes 1.
            var at = chosen != null ? runners.IndexOf(chosen) : -1;
            if (at < 0 && current != null) at = runners.IndexOf(current);
            runner = System.Math.Max(0, at);
            SaveRunners();
            runnersOpen = false;
        }

        void DrawRunners(Material shapes)
        {
            var panel = RunnersPanel();
            var list = Runners;
            var count = list.Count;
            var now = MouseNow();
            // The text cursor is shown for 0.55 s of each second.
            var blink = Time.unscaledTime % 1f < 0.55f;

            // Overlay, panel and row fills are drawn in one shape batch; labels follow after End
            // so they appear on top.
            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color(0f, 0f, 0f, 0.35f));
            Gfx.Panel(panel, 252);
            Gfx.RoundOutline(panel, 10f, 2f, Gfx.Purple);
            for (var i = 0; i < count + (count < MaxRunners ? 1 : 0); i++)
            {
                var r = RunnerRect(i);
                var selected = i == runnersRow;
                if (i < count)
                {
                    // Selected rows get a stronger purple tint, hovered rows a lighter one, and
                    // others white.
                    Gfx.Fill(r, selected ? WithAlpha(Gfx.Purple, 34)
                        : r.Contains(now) ? WithAlpha(Gfx.Purple, 16) : Color.white);
                    Gfx.Outline(r, 1.5f, selected ? Gfx.Purple : (Color)new Color32(150, 145, 135, 255));
                    if (count > 1 && RunnerRemove(i).Contains(now))
                        Gfx.Fill(RunnerRemove(i), WithAlpha(Gfx.Red, 40));
                }
                else if (selected || r.Contains(now))
                    Gfx.Fill(r, WithAlpha(Gfx.Purple, (byte)(selected ? 34 : 16)));
            }
            Gfx.End();

            // The title and the "once more" note share one rect, one anchored left and one right.
            Gfx.Label(new Rect(panel.x + 28f, panel.y + 18f, panel.width - 56f, 40f),
                Lang.T("Hvem konkurrerer?", "Who is racing?", "Vem tävlar?"), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
            if (RunAgain != null)
                Gfx.Label(new Rect(panel.x + 28f, panel.y + 18f, panel.width - 56f, 40f),
                    Lang.T("En gang til", "Once more", "En gång till"), 16f, Gfx.Hint, true, TextAnchor.MiddleRight);
            for (var i = 0; i < count; i++)
            {
                var r = RunnerRect(i);
                var selected = i == runnersRow;
                // Only the selected name shows the blinking cursor.
                Gfx.Label(new Rect(r.x + 14f, r.y, r.width - 70f, r.height),
                    list[i] + (selected && blink ? "|" : ""), 17f, Gfx.Ink, selected, TextAnchor.MiddleLeft);
                if (count > 1)
                    Gfx.Label(RunnerRemove(i), "×", 22f, RunnerRemove(i).Contains(now) ? Gfx.Red : Gfx.Hint,
                        true, TextAnchor.MiddleCenter);
            }
            if (count < MaxRunners)
            {
                var add = RunnerRect(count);
                Gfx.Label(new Rect(add.x + 14f, add.y, add.width - 28f, add.height),
                    "+  " + Lang.T("Legg til løper", "Add a runner", "Lägg till löpare"), 17f, Gfx.Purple, true,
                    TextAnchor.MiddleLeft);
            }
            // The hint sits where a sixth row would be, below the last possible runner row.
            var hintY = RunnerRect(MaxRunners).y + 4f;
            Gfx.Label(new Rect(panel.x + 28f, hintY, panel.width - 56f, 24f),
                Lang.T(string.Format("Høyst {0} løpere. ↑↓ velg · skriv for å endre navnet · Delete: fjern · Enter: ferdig", MaxRunners),
                       string.Format("At most {0} runners. ↑↓ choose · type to change the name · Delete: remove · Enter: done", MaxRunners),
                       string.Format("Högst {0} löpare. ↑↓ välj · skriv för att ändra namnet · Delete: ta bort · Enter: klar", MaxRunners)),
                13.3f, Gfx.Hint, false, TextAnchor.UpperLeft);
            // When a run is to be repeated, closing the panel is labelled as starting it.
            MenuButton(shapes, BackButton(panel),
                RunAgain != null ? Lang.T("Start (Enter)", "Start (Enter)", "Starta (Enter)") : Lang.T("Ferdig", "Done", "Klar"),
                20f);
        }

        static string ModeName(int mode)
        {
            // Mode numbers match the Mode property.
            switch (mode)
            {
                case 2: return Lang.T("Konkurranse på Steam", "Race on Steam", "Tävling på Steam");
                case 4: return Lang.T("Løp din egen løype", "Run your own course", "Spring din egen bana");
                case 3: return Lang.T("Legg løypen selv", "Set the course yourself", "Lägg banan själv");
                case 1: return Lang.T("Tur", "Walk", "Promenad");
                default:
                    return Lang.T("Løp et ordentlig virtuelt O-Løp", "Run a real virtual orienteering race",
                                  "Spring ett riktigt virtuellt O-lopp");
            }
        }

        Rect CoursePanel()
        {
            // Max(500, 908) is always 908, so the panel top is at (1080-908)/2 = 86.
            var h = System.Math.Max(500f, 908f);
            return new Rect((MapView.Width - PanelW) / 2f, System.Math.Max(12f, (1080f - h) / 2f), PanelW, h);
        }

        /// <summary>
        /// A 660 square in the panel's top-right corner, 28 from the right and 24 from the top.
        /// </summary>
        static Rect PreviewRect(Rect panel) =>
            new Rect(panel.xMax - 28f - PreviewSide, panel.y + 24f, PreviewSide, PreviewSide);

        List<int> CourseMaps()
        {
            var maps = new List<int>();
            // Ranked runs list only slots 0 to 4.
            for (var i = 0; i < (RankedOn ? 5 : 10); i++)
            {
                var map = Maps.At(i);
                // Empty slots are skipped. While a map is being made, the slot whose seed matches
                // the one being made is hidden.
                if (map != null && (!MakingMap || makingSlot < 0 || map.Seed != makerSeed)) maps.Add(i);
            }
            // Slot 10, the real map, is listed only for developers outside ranked mode and when
            // its file exists.
            if (!RankedOn && Dev.On && RealThere) maps.Add(RealSlot);
            return maps;
        }

        static bool RealThere
        {
            get
            {
                // The file check runs once per session; later calls reuse the cached answer.
                if (realThere == null) realThere = RealMap.File() != null;
                return realThere.Value;
            }
        }

        /// <summary>
        /// Slot 10 resolves to the real map; other slots are read from Maps.
        /// </summary>
        static MapInfo SlotMap(int i) => i == RealSlot ? RealMap.Info : Maps.At(i);

        int CourseMap
        {
            get
            {
                // Reading resets the choice to slot 0 whenever the stored slot is no longer
                // listed.
                if (!CourseMaps().Contains(menuMap)) menuMap = 0;
                return menuMap;
            }
        }

        void SyncOwnMap()
        {
            var own = OwnRunOn ? PickedOwnCourse : null;
            if (own == null) return;
            // FirstOrDefault gives 0 when no slot matches, so the next line checks the seed before
            // switching.
            var slot = CourseMaps().FirstOrDefault(i => SlotMap(i)?.Seed == own.Seed);
            if (SlotMap(slot)?.Seed == own.Seed) menuMap = slot;
        }

        /// <summary>
        /// In own-run mode a map with no saved own course cannot be chosen; an empty slot is
        /// checked as seed 0.
        /// </summary>
        bool MapLocked(int slot) => OwnRunOn && OwnCourses.For(SlotMap(slot)?.Seed ?? 0).Count == 0;

        /// <summary>
        /// Group 0 is the only full-size list; every other group counts as small.
        /// </summary>
        static bool SmallList(int group) => group != 0;
    }
}

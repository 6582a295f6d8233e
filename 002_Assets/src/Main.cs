/*
 * Drives the whole game scene as one Unity component: the menu with a live landscape behind some
 * of its pages, the loading of a chosen map, the race or walk on it, the watching of saved runs,
 * and all screen drawing. The static fields (request, menus, settings, results, goTo) outlive a
 * scene load, while the instance fields live only for one scene. NewCourse stores the next Request
 * and reloads the scene, and Start reads that Request and calls Make. Make runs a background task
 * that reads or makes the World, lays the course and paints the map. Meanwhile Beside prepares the
 * scenery plans on the pool. Update polls these tasks, calls BuildRace once the world exists, and
 * calls Build3D once the plans are done; after that each frame walks, draws and handles keys, and
 * OnGUI draws the 2D layers over it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using PointF = System.Drawing.PointF;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace GameOrient {
  /// <summary>
  /// Several tasks write the instance fields below from pool threads: the making task, Beside's
  /// jobs, and the preview task. Update reads them only after the task that writes them reports
  /// IsCompleted, so each plan field has one writer at a time.
  /// </summary>
  public sealed class Main : MonoBehaviour {
    /// <summary>
    /// What was asked for: a map, a course, and the rules.
    /// </summary>
    private sealed class Request {
      /// <summary>
      /// The course kind. Make hands it to Course.Create, except for Topptur, an own course or a
      /// replay whose points come from elsewhere.
      /// </summary>
      public CourseSpec Spec;
      public int Seed;
      /// <summary>Which course on the map; the course is made from this and the seed together.</summary>
      public int Course;
      /// <summary>
      /// The flags combine rather than exclude each other. NewRequest sets Kompass together with
      /// Stroll and Vandring, and sets Explore together with Vandring and NoCompass. Make,
      /// DemoNumber and BuildRace test Explore and Kompass before plain Vandring, so the more
      /// specific mode wins.
      /// </summary>
      public bool Stroll;
      public bool Topptur;
      public bool Vandring;
      public bool NoCompass;
      public bool Explore;
      public bool Tur;
      public bool Kompass;
      /// <summary>Set when the race is a saved run being watched again.</summary>
      public List<RunResult> Runs;
      /// <summary>
      /// Index in Runs of the run shown first. ShowRun wraps it with a modulo, so any value is safe
      /// as long as Runs has at least one entry.
      /// </summary>
      public int First;
      /// <summary>
      /// When set, Name takes its title and BuildRace turns on Ranked.Now (unless Runs is set),
      /// which locks the pace at 150 and makes RaceKind take the weather from here.
      /// </summary>
      public RankedCourse Ranked;
      /// <summary>The points of a course made by dragging.</summary>
      public List<PointF> Own;

      /// <summary>The seed of the course — map and course together.</summary>
      public int CourseSeed {
        get {
          // A single int built from both numbers. For example, Seed 3 and Course 2 give 3 × 7919 +
          // 2 × 104729 = 233215. The arithmetic is unchecked, so very large seeds wrap around
          // rather than throw. The Kompass retry loop in Make repeats this formula with Course +
          // tries, but this property always gives the first course's value, so RaceWeather stays
          // tied to the request.
          return this.Seed * 7919 + this.Course * 104729;
        }
      }

      /// <summary>What the results and the saved runs call the run.</summary>
      public string Name {
        get {
          // Precedence: a ranked title, then Topptur's fixed name, then the map's name with the
          // own-course word, and otherwise the map's name with the course number.
          if (this.Ranked != null) {
            return this.Ranked.Title;
          }
          if (this.Topptur) {
            return "Topptur – Kvitnuten";
          }
          if (this.Own != null) {
            return Maps.Name(this.Seed) + ", " +
                   Lang.T("egen løype",
                       "own course",
                       "egen bana");
          }
          return Maps.Name(this.Seed) + ", " +
                 Lang.T("løype",
                     "course",
                     "bana") + $" {this.Course}";
        }
      }

      /// <summary>
      /// Eight unless a saved run or snapshot says otherwise; GoToSnapshot falls back to 8 when the
      /// stored value is zero or negative.
      /// </summary>
      public int Rules = 8;
    }

    /// <summary>
    /// One 128 m ground square. Its coarse renderer always exists. Its fine mesh goes through three
    /// states: FineMaking is the background task, FineData is a made mesh not yet turned into a
    /// GameObject, and Fine is the renderer once ShowGroundTiles puts it in.
    /// </summary>
    private sealed class Square {
      public Rect Area;
      public MeshData FineData;
      public Task<MeshData> FineMaking;
      public MeshRenderer Fine;
      public MeshRenderer Coarse;
    }

    /// <summary>
    /// Adapts a delegate to IProgress so Course.Create can report. Report runs on whatever thread
    /// calls it; in Make that is the making task, so the delegate writes status from a pool thread
    /// while OnGUI reads it.
    /// </summary>
    private sealed class SlowCourse : IProgress<string> {
      private readonly Action<string> tell;

      public SlowCourse(Action<string> tell) {
        this.tell = tell;
      }

      public void Report(string value) {
        this.tell(value);
      }
    }

    /// <summary>
    /// Which of the three big states Update and DrawScreen are in; Loading lasts until the world
    /// exists, even while a replay's vista shows.
    /// </summary>
    private enum View {
      Menu,
      Loading,
      Race,
    }

    /// <summary>What was asked for; null while the menu is showing.</summary>
    private static Request request;

    /// <summary>
    /// Static, like request below, so the menu's page, choices and loaded data survive the scene
    /// reload that every NewCourse does.
    /// </summary>
    private static readonly Menus menus = new Menus();

    /// <summary>
    /// The result of the last finished race; kept across the reload so the results page opened
    /// after it can show it.
    /// </summary>
    private static RunResult lastResult;
    private static Settings settings;
    private static ResultStore results;
    private static readonly Stopwatch makeWatch = new Stopwatch();
    /// <summary>
    /// Ctrl plus the key at index i calls Jump(i). Jump treats an index equal to jumps.Length as
    /// the pond views, which Ctrl+M asks for with JumpKeys.Length.
    /// </summary>
    private static readonly Key[] JumpKeys = {
        Key.S, Key.V, Key.T, Key.K, Key.O, Key.R, Key.B, Key.Y,
    };
    /// <summary>
    /// Fixed map point used as the start of Vandring courses; Course.Create also gets it for
    /// Kompass and for the Kompass retries.
    /// </summary>
    private static readonly PointF VandringStart = new PointF(1949.2f, 3062.1f);
    /// <summary>
    /// Offset from the Explore start handed to Race.PlacesFor as one extra place, except on a Tur,
    /// where null is passed instead.
    /// </summary>
    private static readonly Vector2 ExploreMarsh = new Vector2(-14f, 156f);
    /// <summary>
    /// The menu page a race was started from; BackToMenu returns there.
    /// </summary>
    private static Menus.Page startedFrom = Menus.Page.Main;
    /// <summary>
    /// Static so a place chosen from a snapshot survives the scene reload; Update applies it once
    /// Build3D is done and then clears it.
    /// </summary>
    private static (Vector2 At, float Yaw, float Pitch)? goTo;
    /// <summary>
    /// Written by ExploreStart on the making task and read by BuildRace on the main thread after
    /// that task has completed.
    /// </summary>
    private static float exploreYaw;
    /// <summary>
    /// Mirror of whether HoldGarbage has switched the collector to manual; it lets repeated calls
    /// with the same value do nothing.
    /// </summary>
    private static bool holding;

    /// <summary>
    /// Side of a ground square in metres. Fine and Coarse are the vertex spacings of the two
    /// meshes, and FineReach is how near a square's edge must be for its fine mesh to show.
    /// </summary>
    private const float Tile = 128f;
    private const float Fine = 1f;
    private const float Coarse = 2f;
    private const float FineReach = 300f;
    private const float FineAhead = 150f;
    private const float EyeHeight = 1.75f;
    /// <summary>
    /// Public so other code can use the same fog density that Start gives RenderSettings.
    /// </summary>
    public const float Haze = 0.0007f;
    /// <summary>
    /// Prefix of the PlayerPrefs keys that hold the running average of each loading step's time.
    /// </summary>
    private const string GuessKey = "GameOrient.Lastetid.";
    /// <summary>
    /// Pace in seconds that BuildRace gives an Explore walk in place of the runner's own setting.
    /// </summary>
    private const int ExplorePace = 100;
    /// <summary>
    /// Size, seed and timings of the menu's preview world and of its camera's slow swing;
    /// PreviewSpeed is how many times faster than real time the preview weather clock runs.
    /// </summary>
    private const int PreviewSize = 800;
    private const int PreviewSeed = 12;
    private const float PreviewSwing = 25f;
    private const float PreviewSwingSeconds = 60f;
    private const float PreviewSpeed = 8f;
    private const float PreviewSettle = 40f;
    private const float PreviewEarly = 0f;
    /// <summary>
    /// Metres above the highest ground where TopView puts the eye.
    /// </summary>
    private const float TopAbove = 30f;
    /// <summary>
    /// CalmFrames drops to CalmRate once the view is still; Update sets MenuRate whenever the race
    /// loop did not run in the previous frame.
    /// </summary>
    private const int CalmRate = 30;
    private const int MenuRate = 60;
    private const int DemoCourse = 1;
    /// <summary>
    /// Seconds a clicked sky name stays up, and seconds its fade-in takes (SkyNameRise is also the
    /// fade-in of a constellation figure).
    /// </summary>
    private const float SkyNameSeconds = 8f;
    private const float SkyNameRise = 2.7f;
    /// <summary>
    /// Seconds a hovered name or figure stays after the mouse leaves it; SkyHover and
    /// FocusConstellation refresh it while the mouse stays.
    /// </summary>
    private const float HoverSeconds = 1.5f;
    /// <summary>
    /// How long a sideways mouse move keeps acting as a turn key, and how strong that turn is
    /// compared with a held arrow key (1).
    /// </summary>
    private const float MouseTurnHold = 0.1f;
    private const float MouseTurnPower = 0.8f;
    /// <summary>
    /// Seconds turnNow takes to go from still to a full turn.
    /// </summary>
    private const float TurnEase = 0.2f;

    private View screen;
    private bool gameMenu;
    private bool gameMenuWasRunning;
    private bool resultKept;
    private bool askPublish;
    /// <summary>Whether the saved one is kept.</summary>
    private bool askKeep;
    /// <summary>
    /// Copied when a ranked race finishes, so the publish prompt and SteamBoard.Send use the values
    /// of that run even if state changes later.
    /// </summary>
    private string publishBoard;
    private string publishTitle;
    private string publishName;
    private double publishTotal;

    /// <summary>True once the run has been moved on by a test key; that run is not saved.</summary>
    private bool testFinish;

    /// <summary>
    /// Last value given to Quality.ViewShadows; Update calls it only when Stillness.ViewExtra
    /// crosses FineReach.
    /// </summary>
    private bool farShadows;
    private Material shapeMat;
    private WeatherView weatherView;
    private Footprints footprints;
    private ForestSound forestSound;
    /// <summary>
    /// worstNow collects the longest frame of the current second, and worstShown keeps the previous
    /// second's value once Update rolls over.
    /// </summary>
    private float worstNow;
    private float worstShown;
    private float worstSince;
    /// <summary>
    /// The global _AlpsCount as it was right after the mountains were added; ShowMountains sets the
    /// global back to this value or to 0.
    /// </summary>
    private float alpsCount;

    /// <summary>
    /// Set in the inspector. Most uses fall back to Shader.Find when one is left empty, but
    /// groundShader, instancedShader, waterShader, cullShader and sunBakeShader are used as they
    /// are.
    /// </summary>
    public Shader groundShader;
    public Shader instancedShader;
    public Shader waterShader;
    public Shader mountainShader;
    public Shader mapShader;
    public Shader litShader;
    public Shader deckShader;
    public Shader particleShader;
    public Shader footprintShader;
    public Shader duskShader;
    public Shader starShader;
    public Shader flagShader;
    public Shader snowShader;
    public ComputeShader cullShader;
    public ComputeShader sunBakeShader;

    /// <summary>
    /// world stays null until the making task completes and Update takes its result, and DrawScreen
    /// and Update use this to tell loading from racing.
    /// </summary>
    private World world;
    private Course course;
    private Race race;
    private MapView mapView;
    private Pixels mapPx;
    private MapPicture.Under mapUnder;
    /// <summary>
    /// The map picture cut to the course by RunMaps.Cut, kept for KeepResult to save; null for
    /// strolls and replays.
    /// </summary>
    private Task<(byte[], int, int)> runMap;
    private long mapMs;
    /// <summary>
    /// making produces the world; rest is Beside together with the forest plan, and Build3D may run
    /// only once rest has completed.
    /// </summary>
    private Task<World> making;
    private Task rest;
    private bool ready;
    private bool walkStartOpen;
    private bool hideGui;
    private float studyEnds;
    private Stopwatch restWatch;
    /// <summary>
    /// Volatile because the making task writes it and MakeProgress reads it on the main thread each
    /// frame.
    /// </summary>
    private volatile int makeStep;
    /// <summary>
    /// True when the terrain is not cached and must be generated; it selects the slower time guess
    /// and its own PlayerPrefs key.
    /// </summary>
    private bool terrainMade;
    /// <summary>
    /// Highest progress shown so far, so the bar never moves back when a later guess proves too
    /// small.
    /// </summary>
    private float shownProgress;
    private long readMs;
    private long placeMs;
    private long generateMs;
    private long courseMs;
    private long groundMs;
    /// <summary>
    /// Pixel arrays filled by Beside's jobs, from GroundCache or freshly made, and turned into
    /// textures by GroundMaterial.
    /// </summary>
    private byte[] macroPx;
    private byte[] pathPx;
    private byte[] streamPx;
    private byte[] kindPx;
    private byte[] forestPx;
    private byte[] heatherPx;
    private byte[] marshPx;
    private byte[] barePx;
    private byte[] slopePx;
    /// <summary>
    /// Plans made off the main thread; Build3D turns each into scene objects and sets most of them
    /// to null afterwards.
    /// </summary>
    private Forest.Plan forestPlan;
    private SunBake sunBake;
    private Boulders.Plan boulderPlan;
    private Scree.Plan screePlan;
    private Scree.Plan bankPlan;
    private Cliffs.Plan cliffPlan;
    private Things.Plan thingPlan;
    private PowerLines.Plan powerPlan;
    private Water.Plan waterPlan;
    /// <summary>
    /// One entry per square: its corner x and y, its fine mesh (made only near the start, otherwise
    /// null) and its coarse mesh.
    /// </summary>
    private List<(float, float, MeshData, MeshData)> groundPlan;
    private Plants.Plan plantPlan;
    private Transform groundParent;
    private Material groundMat;
    private Stopwatch startWatch;
    /// <summary>
    /// makingAlps is the first mountain load, taken by Build3D. switchingAlps and switchingTo are a
    /// later load for another backdrop photo, which SwitchMountains puts in. alpsBackdrop is the
    /// photo that the shown mountains were made from.
    /// </summary>
    private Task<(byte[], int)[]> makingAlps;
    private int alpsBackdrop;
    private Task<(byte[], int)[]> switchingAlps;
    private int switchingTo;
    private float alpsSize;
    private Forest forest;
    private Boulders boulders;
    private Scree scree;
    private Scree bankStones;
    private Cliffs cliffs;
    private Things things;
    private PowerLines powerLines;
    private Plants plants;
    private Camera cam;
    private Transform alps;
    private float yaw;
    private float pitch;
    private Vector2 pos;
    /// <summary>
    /// Jump spots by kind, made by BesideRest; eastViews is the list of pond west shores that the
    /// last jump kind cycles through.
    /// </summary>
    private Jumps[] jumps;
    private List<Vector2> eastViews;
    private List<Race.Place> explorePlaces;
    /// <summary>
    /// Index into request.Runs of the run being watched.
    /// </summary>
    private int replayIndex;
    /// <summary>
    /// Menu preview state: its own world and task, camera spot and swing, the weather and page it
    /// was last set up for, and timings for the log.
    /// </summary>
    private World previewWorld;
    private Task<World> previewMaking;
    private Vector2 previewAt;
    private float previewYaw;
    private float previewTime;
    private string previewChoice;
    private Weather previewWeather;
    private double previewClock;
    private Menus.Page? previewPage;
    private Stopwatch previewWatch;
    private long previewGenerateMs;
    /// <summary>
    /// Camera spots found by VistaSpot and RockSpot on the preview world, with fallbacks set by
    /// StartPreview.
    /// </summary>
    private (Vector2 At, float Yaw, float Pitch) vista;
    private (Vector2 At, float Pitch) rock;
    /// <summary>
    /// Cached highest point of the race world for TopView; it is searched only on first use.
    /// </summary>
    private Vector2? top;
    private float topYaw;
    /// <summary>
    /// Decided once per press by SceneryDrag: a drag counts only when the press started outside the
    /// backdrop panel.
    /// </summary>
    private bool sceneryDragging;
    private bool previewWaitShown;
    private bool vistaSet;
    private bool takingSnapshot;
    private bool makingMenu;
    /// <summary>
    /// State of one left-button press in Look: where and when it began, what sky name was under it,
    /// and whether the cursor must be warped back after a locked drag.
    /// </summary>
    private bool lookHeld;
    private Vector2 pressAt;
    private string pressName;
    private Vector3 pressDir;
    private float pressTime;
    private int pressFrame;
    private bool warpBack;
    /// <summary>
    /// The sky name shown, its direction, when it goes, and when its fade-in started.
    /// </summary>
    private string skyName;
    private Vector3 skyDir;
    private float skyUntil;
    private string skyNameDrawn;
    private float skyNameSince;
    private float hoverNext;
    /// <summary>
    /// The constellation whose figure is drawn, how long it stays, when it appeared, and when and
    /// where its lines were last worked out.
    /// </summary>
    private string figureId;
    private float figureUntil;
    private float figureSince;
    private float figureNoteUntil;
    private Vector3 figureMadeAt;
    /// <summary>
    /// Sign and end time of the last sideways mouse move that MouseAsArrows turned into a turn.
    /// </summary>
    private float mouseTurnDir;
    private float mouseTurnUntil;
    private float turnNow;
    /// <summary>
    /// Set by race.Found for a control that is not the finish; Walk frees the cursor once after the
    /// next tick if a review is then possible.
    /// </summary>
    private bool freeMouse;
    /// <summary>
    /// A Go given by click or key; Walk turns it into one forward step on the next frame that is
    /// not held.
    /// </summary>
    private bool goClicked;
    /// <summary>
    /// Extra pitch from the slope ahead, added to pitch when the camera is placed; Turn limits
    /// pitch so their sum stays within ±80°.
    /// </summary>
    private float lookPitch;
    /// <summary>
    /// Phase of the head bob; it grows with speed and feeds a sine in Walk.
    /// </summary>
    private float bob;

    private readonly CourseFlight flight = new CourseFlight();
    /// <summary>
    /// Thread-safe because Timed jobs run on several pool threads at once.
    /// </summary>
    private readonly ConcurrentBag<(string, long)> jobTimes = new ConcurrentBag<(string, long)>();
    /// <summary>
    /// Start time in ms of each of the four steps, indexed by makeStep; index 3 is set but
    /// MakeProgress returns 1 before reading it.
    /// </summary>
    private readonly long[] stepFrom = new long[4];
    /// <summary>
    /// Guessed ms for terrain, course and map; Make replaces them with the stored averages.
    /// </summary>
    private float[] stepGuess = { 6000f, 5000f, 3000f };
    private string terrainFrom = "";
    private readonly List<Square> squares = new List<Square>();
    /// <summary>
    /// Log text appended by Build3D's Lap for each part it builds.
    /// </summary>
    private string steps = "";
    private float frameTime = 1f / 60f;
    private string status = "Lager terrenget …";
    private string lastJump = "";
    private float paceShownAt = -10f;
    private float plantOcclusion = 1f;
    /// <summary>
    /// Starts at -1 so the first pond jump lands on index 0.
    /// </summary>
    private int eastView = -1;
    /// <summary>
    /// Negative means unset; Preview stores the time of its first call here.
    /// </summary>
    private float menuSince = -1f;
    /// <summary>
    /// Negative while TopView is not running; Update sets it back whenever the backdrop page
    /// closes, so the next opening resets the yaw to 45°.
    /// </summary>
    private float topTime = -1f;
    /// <summary>
    /// Far in the past so that the first MakeFigure after a new constellation is chosen always
    /// rebuilds.
    /// </summary>
    private float figureMade = -10f;
    private readonly List<List<(Vector3 Dir, bool Up)>> figure = new List<List<(Vector3 Dir, bool Up)>>();

    /// <summary>
    /// Runs when play begins, before any scene loads, and clears the statics so each session starts
    /// at the main menu with no request or result, including repeated play starts in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void NewSession() {
      request = null;
      lastResult = null;
      menus.OpenMain();
    }

    /// <summary>Which demo picture the run has: 0 for none.</summary>
    private int DemoNumber {
      // The number picks one of three loading pictures for the walking modes; Explore and Kompass
      // share picture 1.
      get {
        if (request == null) {
          return 0;
        }
        if (request.Explore || request.Kompass) {
          return 1;
        }
        if (request.Vandring) {
          return 2;
        }
        return request.Topptur ? 3 : 0;
      }
    }

    /// <summary>
    /// A Tur shows the menu's own background instead of a demo picture; the other modes without a
    /// number show none.
    /// </summary>
    private Texture DemoPicture {
      get {
        if (request?.Tur == true) {
          return menus.Background;
        }
        return this.DemoNumber > 0 ? DemoPictures.Get(this.DemoNumber) : null;
      }
    }

    /// <summary>How far the making has come, from the guessed time of each step; never goes back.</summary>
    private float MakeProgress() {
      // Read once so one value is used throughout even if the making task moves on meanwhile. Step
      // 3 is the end, so the bar is full.
      var step = this.makeStep;
      if (step >= 3) {
        return 1f;
      }

      var total = this.stepGuess[0] + this.stepGuess[1] + this.stepGuess[2];
      var done = 0f;
      for (var i = 0; i < step; i++) {
        done += this.stepGuess[i];
      }

      float elapsed = makeWatch.ElapsedMilliseconds - this.stepFrom[step];
      // The current step's share rises along 1 − e^(−1.2·t/guess), approaching but never reaching
      // its guess, so an overrunning step slows down instead of stopping. For example, with
      // guesses 6000, 5000 and 3000 (total 14000) and step 1 running for 5000 ms: part = 5000 × (1
      // − e^−1.2) ≈ 3494, and (6000 + 3494) / 14000 ≈ 0.68.
      var part = this.stepGuess[step] * (1f - Mathf.Exp(-1.2f * elapsed / this.stepGuess[step]));
      return this.shownProgress = Mathf.Max(this.shownProgress, Mathf.Clamp01((done + part) / total));
    }

    private void Step(int k) {
      // The start time is written before the volatile makeStep, so a reader that sees the new step
      // also sees its start.
      this.stepFrom[k] = makeWatch.ElapsedMilliseconds;
      this.makeStep = k;
    }

    /// <summary>Keeps the measured times of the steps, for the next loading screen's guess.</summary>
    private void KeepGuesses() {
      // Each store halves the distance to the new measurement: an old 6000 and a new 4000 give
      // 5000. The first time, the default is the measurement itself, so it is stored unchanged. A
      // zero time, which means the step did not run, is skipped.
      void Keep(string key, long ms) {
        if (ms > 0) {
          PlayerPrefs.SetFloat(GuessKey + key,
              (PlayerPrefs.GetFloat(GuessKey + key, ms) + ms) / 2f);
        }
      }

      // Generated and cached terrain have separate keys, so a slow first generation does not spoil
      // the guess for later cached loads.
      Keep(this.terrainMade ? "terrengLaget" : "terreng", this.generateMs);
      Keep("loype", this.courseMs);
      Keep("kart", this.mapMs);
      PlayerPrefs.Save();
    }

    /// <summary>
    /// Called once when the scene starts: the menu, or the map that was asked for.
    /// </summary>
    private void Start() {
      // The pool is capped before anything starts work on it; see LimitPool.
      LimitPool();
      this.cam = Camera.main;
      if (this.cam == null) {
        // A scene without a main camera still gets one, because all later code uses cam.
        this.cam = new GameObject("Kamera", typeof(Camera)).GetComponent<Camera>();
      }
      this.cam.fieldOfView = 70f;
      Shader.SetGlobalFloat("_PlantOcclusion", this.plantOcclusion);
      this.cam.nearClipPlane = 0.1f;
      this.cam.farClipPlane = 20000f;
      var camera = this.cam.GetUniversalAdditionalCameraData();
      // Colour and depth textures are requested because later rendering code uses them.
      camera.requiresColorTexture = true;
      camera.requiresDepthTexture = true;
      Quality.Apply(this.cam);
      Panini.Apply(this.cam);
      Stillness.Calm();
      this.forestSound = ForestSound.Add(this.cam);
      World.LightInTex = false;
      RenderSettings.fogDensity = Haze;
      Menus.LoadLanguage();
      this.status = Lang.T("Lager terrenget …", "Making the terrain …", "Skapar terrängen …");
      // Settings and results load only once per session; on each scene reload the same objects are
      // handed to menus again.
      settings ??= Settings.Load();
      if (results == null) {
        Maps.LoadOwn();
        ResultStore.MapExists = seed => Maps.Find(seed) != null;
        // Only results are kept in the test file in the editor, away from a build's real results.
        results = new ResultStore(Application.isEditor ? ResultStore.TestFile : null);
        Menus.ToppturRecords =
            new ToppturRecords(Application.isEditor);
      }

      menus.Settings = settings;
      menus.Results = results;
      menus.InRace = false;
      var terrains = WorldCache.Folder();
      menus.TerrainDir = terrains;
      // A map counts as ready when its terrain is in the cache folder; Make also uses this to pick
      // the time guess and the first-time note.
      menus.MapReady = seed => WorldCache.Has(seed, Maps.Size, terrains);
      MenuBackground.Choose(menus, terrains, false, 0);
      // Used by all 2D drawing through Gfx and the menus, with a white texture so shapes take
      // their colour from the vertices.
      this.shapeMat = new Material(this.mapShader != null
          ? this.mapShader
          : Shader.Find("GameOrient/Map")) {
          name = "Skjermfigurer",
          mainTexture = Texture2D.whiteTexture,
      };
      // No request means the menu, and Update then handles menu input and the preview.
      if (request == null) {
        this.screen = View.Menu;
        return;
      }

      this.Make(request);
    }

    private void Make(Request req) {
      // Each walking mode sets its own sky for Menus.ToppturStart; a plain race leaves it as it
      // is, and NewCourse turns it off for races.
      if (req.Explore) {
        Menus.ToppturStart(true, Weather.Kind.Sunrise, 3);
      } else if (req.Kompass) {
        Menus.ToppturStart(true, Weather.Kind.Clear, 3);
      } else if (req.Vandring) {
        Menus.ToppturStart(true, Weather.Kind.Clear, 3);
      } else if (req.Topptur) {
        Menus.ToppturStart(true, Weather.Kind.Dusk, 3);
      }
      this.screen = View.Loading;
      var plantReach = Quality.Current.PlantReach;
      MenuBackground.Choose(menus,
          WorldCache.Folder(),
          true,
          req.Seed);
      LoadingScreen.Restart();
      HoldGarbage(true);
      // Seed 111 selects the real map file instead of a generated world.
      var real = req.Seed == 111;
      var realFile = real ? RealMap.File() : null;
      var what = req.Runs != null
          ? Lang.T("Henter løpet på ",
                "Fetching the run on ",
                "Hämtar loppet på ") + req.Name + " …"
          : req.Topptur
              ? Lang.T("Lager Topptur …",
                  "Making Topptur …",
                  "Skapar Topptur …")
              : Lang.T("Lager ", "Making ", "Skapar ") + req.Spec.Title.ToLowerInvariant() + $", {req.Name} …";
      // An empty note when the terrain is cached or real; otherwise the status adds a note that
      // the first making takes a minute or more.
      var firstTime = real || (req.Topptur ? WorldCache.HasTopptur(WorldCache.Folder())
                                           : menus.MapReady(req.Seed))
          ? ""
          : Lang.T("\n\nFørste gang kartet brukes etter en endring i terrengkoden, lages terrenget på nytt, og det tar et minutt eller mer. Siden leses det fra disk.",
              "\n\nThe first time the map is used after a change in the terrain code, the terrain is made again, which takes a minute or more. After that it is read from disk.",
              "\n\nFörsta gången kartan används efter en ändring i terrängkoden skapas terrängen på nytt, och det tar en minut eller mer. Sedan läses den från disk.");
      this.status = what + firstTime;
      // Areas the course must keep clear of; Topptur has none.
      List<PointF[]> avoid = req.Topptur ? null : Avoid.For(req.Seed);
      var cacheDir = WorldCache.Folder();
      this.terrainMade =
          !real &&
          !(req.Topptur ? WorldCache.HasTopptur(cacheDir)
                       : menus.MapReady(req.Seed));
      // The stored averages, with 90 s as the default for a generated terrain against 6 s for a
      // cached one.
      this.stepGuess = new[] {
          PlayerPrefs.GetFloat(GuessKey +
                               (this.terrainMade ? "terrengLaget"
                                                  : "terreng"),
              this.terrainMade ? 90000f : 6000f),
          PlayerPrefs.GetFloat(GuessKey + "loype", 5000f),
          PlayerPrefs.GetFloat(GuessKey + "kart", 3000f),
      };
      // A floor of 300 ms keeps the division by the guess in MakeProgress away from zero or tiny
      // values.
      for (var i = 0; i < 3; i++) {
        this.stepGuess[i] = Mathf.Max(300f, this.stepGuess[i]);
      }

      this.shownProgress = 0f;
      makeWatch.Restart();
      this.Step(0);
      // Everything inside this lambda runs on a pool thread. The main thread only looks at status
      // and makeStep until the task completes, and takes the other fields it writes after that.
      this.making = Task.Run(() => {
        var watch = Stopwatch.StartNew();
        var cacheHit = false;
        Course makeTopptur = null;
        World made;
        if (real) {
          // All three readers report through cacheHit whether the terrain came from disk; that
          // only changes the log text and the Topptur timing log.
          made = WorldCache.GetReal(realFile, cacheDir, out cacheHit, null);
        } else if (req.Topptur) {
          made = WorldCache.GetTopptur(cacheDir, out makeTopptur, out cacheHit);
          if (!cacheHit) {
            Debug.Log("GameOrient Topptur: " + Topptur.LastTiming);
          }
        } else {
          made = WorldCache.Get(req.Seed, Maps.Size, cacheDir, out cacheHit, null);
        }
        this.readMs = watch.ElapsedMilliseconds;
        // Objects and fences come from the map's recipe and default to 2 when the map has none;
        // Topptur places no objects.
        var controls = Things.Place(made,
            req.Topptur ? 0 : Maps.Find(req.Seed)?.Recipe?.Things ?? 2,
            Maps.Find(req.Seed)?.Recipe?.Fences ?? 2);
        this.placeMs = watch.ElapsedMilliseconds - this.readMs;
        // Cliffs.RemoveTreesIn runs after the objects are placed and before the course is made, so
        // the course works on the final tree set.
        Cliffs.RemoveTreesIn(made);
        if (req.Topptur) {
          // PowerLines keeps its lines in static state, so Topptur clears any left from an earlier
          // map.
          PowerLines.Clear();
        } else {
          PowerLines.Place(made, controls, Maps.PowerLinesFor(req.Seed));
        }
        // generateMs covers reading, placing and tree removal; the log subtracts readMs and
        // placeMs to show the last part.
        this.generateMs = watch.ElapsedMilliseconds;
        this.terrainFrom = real ? cacheHit ? "det ekte kartet, lest fra disk" : "laget fra det ekte kartet og lagret"
                : req.Topptur
                    ? (cacheHit ? "Topptur, lest fra disk"
                                : "laget for Topptur og lagret")
                    : cacheHit ? "lest fra disk"
                          : "laget og lagret";
        // Started here so groundMs in Update counts from when Beside begins until its completion
        // is seen.
        this.restWatch = Stopwatch.StartNew();

        // Topptur's start comes with its course, an own course starts at its first point, and
        // Explore uses the high spot from ExploreStart. Vandring starts at the fixed point, and
        // any other race asks Course.PickStart with the course's seed.
        var start = req.Topptur ? makeTopptur.Start
                        : req.Own != null
                            ? req.Own[0]
                            : req.Explore ? ExploreStart(made)
                            : req.Vandring ? VandringStart
                                       : Course.PickStart(made,
                                           req.CourseSeed,
                                           req.Rules, avoid);
        // Beside reads the world and writes its own arrays only, so it runs beside the course.
        var beside = req.Runs != null
            ? Task.CompletedTask
            : this.Beside(made,
                controls,
                new Vector2(start.X, start.Y),
                plantReach,
                real ? null : req.Topptur ? "topptur" : req.Seed.ToString(),
                cacheDir);
        this.Step(1);
        watch.Restart();
        if (req.Topptur) {
          this.course = makeTopptur;
        } else if (req.Own != null) {
          // Any failure is thrown on, so the making task faults and Update shows it or goes back
          // to the menu.
          try {
            this.course = Course.FromPoints(made,
                req.Own,
                Things.AsControls(controls),
                req.Rules);
          } catch {
            beside.ContinueWith(_ => {
            });
            throw;
          }
        } else {
          try {
            var before = this.status;
            // before is captured once, so each report replaces the last one under the original
            // text instead of piling up.
            var progress = new SlowCourse(s => this.status = before + "\n\n" + s);
            this.course = Course.Create(made,
                req.Spec,
                req.CourseSeed,
                Things.AsControls(controls),
                progress,
                req.Rules,
                req.Vandring && !req.Explore ? VandringStart : (PointF?)null,
                avoid);
            // A Kompass course that crosses itself is made again with the next course number, up
            // to 29 more times. These retries report no progress and always start at
            // VandringStart. If all of them cross, the last one is kept.
            for (var tries = 1; req.Kompass && CrossesItself(this.course) &&
                                tries < 30;
                tries++) {
              this.course = Course.Create(made,
                  req.Spec,
                  req.Seed * 7919 + (req.Course + tries) * 104729,
                  Things.AsControls(controls),
                  null,
                  req.Rules,
                  VandringStart,
                  avoid);
            }
          } catch {
            beside.ContinueWith(_ => {
            });
            throw;
          }
        }

        if (req.Explore) {
          // Explore keeps the course only as a frame; the walk starts at ExploreStart's spot,
          // which the course may not have used.
          this.course.Start = start;
        }

        // Trees within 3 m of the start, the controls and the finish are removed, so none stands
        // on a flag.
        made.RemoveTreesNear(this.course.Points(), 3f);
        // Explore's places to find are laid around the start, and their trees are cleared the same
        // way as the course's.
        this.explorePlaces = req.Explore
            ? Race.PlacesFor(made,
                start,
                req.Tur ? null
                    : (Vector2?)(new Vector2(start.X, start.Y) + ExploreMarsh))
            : null;
        if (this.explorePlaces != null) {
          made.RemoveTreesNear(
              this.explorePlaces.ConvertAll(p => new PointF(p.At.x,
                  p.At.y)),
              3f);
        }

        this.courseMs = watch.ElapsedMilliseconds;

        // Replays draw no 3D scene, so neither the forest nor Beside's plans are made for them.
        // The forest plan needs the course points, so it can start only here.
        var forestJob = req.Runs != null
            ? Task.CompletedTask
            : Task.Run(this.Timed("skog", () => {
              this.forestPlan = Forest.Prepare(made, this.course.Points());
            }));
        // rest is complete only when both the scenery jobs and the forest are done; Update waits
        // for it before Build3D.
        this.rest = Task.WhenAll(beside, forestJob);
        this.Step(2);
        watch.Restart();
        // An Explore map is painted without the course. The callback hands the map's lower layer
        // to mapUnder, which BuildRace gives the MapView.
        this.mapPx = MapPicture.Paint(made,
            req.Explore ? null : this.course,
            controls,
            u => this.mapUnder = u,
            -1);
        this.mapMs = watch.ElapsedMilliseconds;
        // Step 3 makes MakeProgress return 1 even before Update sees the task complete.
        this.Step(3);

        return made;
      });
      this.startWatch = Stopwatch.StartNew();
      if (req.Runs == null) {
        // Mountains are loaded beside the making; Build3D takes the result and sizes them to the
        // world.
        this.makingAlps = Mountains.Prepare(3600f, this.alpsBackdrop = PhotoBackdrop);
      }
    }

    /// <summary>
    /// Whether the course's line crosses itself.
    /// </summary>
    private static bool CrossesItself(Course c) {
      // Twice the signed area of triangle o, u, v: positive on one side of the line o–u and
      // negative on the other.
      float Side(PointF o, PointF u, PointF v) {
        return (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
      }

      var pts = new List<PointF>(c.Points());
      // Each segment is tested against those at least two further on, so neighbours that share a
      // point are skipped. Both products must be strictly negative, so segments that only touch or
      // lie on one line do not count. For example, (0,0)–(2,2) and (2,0)–(0,2) cross at (1,1).
      for (int i = 0; i + 1 < pts.Count; i++) {
        for (int j = i + 2; j + 1 < pts.Count; j++) {
          if (Side(pts[i], pts[i + 1], pts[j]) * Side(pts[i], pts[i + 1], pts[j + 1]) <
              0 && Side(pts[j], pts[j + 1], pts[i]) * Side(pts[j], pts[j + 1], pts[i + 1]) <
              0) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// The start of the free walk: a dry spot near the middle of the map that stands high over its
    /// surroundings; the view turns towards where the ground falls away most.
    /// </summary>
    private static PointF ExploreStart(World w) {
      // Searches a square ±900 m around the middle on a 10 m grid. The second pass runs only when
      // the first found no bare rock at all, and if neither finds a spot the middle is returned
      // with yaw 0.
      var s = w.Size / 2f;
      var best = float.MinValue;
      var bestYaw = 0f;
      var spot = new PointF(s, s);
      for (int pass = 0; pass < 2 && best == float.MinValue; pass++) {
        for (var z = s - 900f; z <= s + 900f; z += 10f) {
          for (var x = s - 900f; x <= s + 900f; x += 10f) {
            var g = w.GroundAt(x, z);
            if (g != Ground.Forest && g != Ground.Open) {
              continue;
            }
            if (pass == 0 && w.RockAt(x, z) < 0.5f) {
              continue;  // the first pass wants bare rock to stand on
            }
            // Paths and spots within 5 m of a stream are skipped.
            if (w.PathKindAt(x, z) != PathKind.None || w.StreamDistAt(x, z) < 5f) {
              continue;
            }
            var here = w.Height(x, z);
            var aheadSum = 0f;
            var steepCount = 0f;
            var nearest = float.MaxValue;
            var nearestYaw = 0f;
            for (var i = 0; i < 16; i++) {
              // Direction (sin a, −cos a) in map coordinates is the way a camera with yaw a faces,
              // since the camera's z is minus the map's y, so the best angle can be stored
              // directly as a yaw.
              var at = i * 2 * Mathf.PI / 16f;
              var cx = Mathf.Sin(at);
              var cz = -Mathf.Cos(at);
              aheadSum += w.Height(x + cx * 150f, z + cz * 150f) / 16f;
              var far = w.Height(x + cx * 300f, z + cz * 300f);
              if (far < here - 8f) {
                steepCount++;
              }
              if (far < nearest) {
                nearest = far;
                nearestYaw = at;
              }
            }

            // The score is height over the mean at 150 m, plus 3 for each of the 16 directions
            // that drops more than 8 m within 300 m, minus distance from the middle over 60. For
            // example: 300 m high, mean 290, 5 steep directions and 200 m from the middle gives 10
            // + 15 − 3.3 ≈ 21.7. The view faces the lowest ground at 300 m.
            var score = here - aheadSum +
                        3f * steepCount -
                        Mathf.Sqrt((x - s) * (x - s) + (z - s) * (z - s)) / 60f;
            if (score > best) {
              best = score;
              spot = new PointF(x, z);
              bestYaw = nearestYaw * Mathf.Rad2Deg;
            }
          }
        }
      }

      // Written to a static because this runs on the making task, and BuildRace reads it later on
      // the main thread.
      exploreYaw = bestYaw;
      return spot;
    }

    /// <summary>
    /// A saved run's course, for making it again.
    /// </summary>
    private static CourseSpec SpecOf(RunResult x) {
      // An own course whose points are missing or too few is not rebuilt from points; it falls
      // through to CourseSpec.Preset with its type.
      var points = x.Type == CourseType.Own ? OwnPoints(x) : null;
      return points != null ? CourseSpec.Own(points)
          : x.Type == CourseType.Custom ? CourseSpec.Custom(
                  Mathf.Round((float)x.Target / 500f) / 2f,
                  x.Controls,
                  x.Level)
              : CourseSpec.Preset(x.Type, x.Level);
    }

    /// <summary>The points a saved own course runs over; null for any other kind.</summary>
    private static List<PointF> OwnPoints(RunResult x) {
      // Fewer than six values, that is three points, give null; AgainRequest and the replay
      // request then have no own points.
      if (x.Type != CourseType.Own || x.Points == null || x.Points.Length < 6) {
        return null;
      }

      var points = new List<PointF>();
      // Points are stored flat as x, y pairs; an odd last value is ignored.
      for (var i = 0; i + 1 < x.Points.Length; i += 2) {
        points.Add(new PointF(x.Points[i], x.Points[i + 1]));
      }

      return points;
    }

    /// <summary>Shows a runner's run, and keeps the list so the arrows can step between them.</summary>
    private void ShowRun(int i) {
      var count = request.Runs.Count;
      // Wraps in both directions: with 3 runs, i = −1 gives ((−1 % 3) + 3) % 3 = 2 and i = 3 gives
      // 0.
      this.replayIndex = ((i % count) + count) % count;
      var run = request.Runs[this.replayIndex];
      // The race replays this run's saved routes and times. The map view gets the full list and
      // PlayTrack, so it can play any ticked runs together, and StopPlayback starts it from rest.
      this.race.Replay(run,
          RunMaps.Routes(results.MapFolder, run)?.Item1,
          RunMaps.RouteTimes(results.MapFolder, run));
      this.mapView.PlaybackOn = true;
      this.mapView.PlayRuns = request.Runs;
      this.mapView.PlayShown = this.replayIndex;
      this.mapView.PlayChosen = menus.RunsTicked;
      this.mapView.PlayTrackOf = this.PlayTrack;
      this.mapView.StopPlayback();
    }

    /// <summary>
    /// One run's track, as time and place, from its saved routes and times; where no times were
    /// saved, each leg is spread evenly between its splits.
    /// </summary>
    private List<(double, Vector2)> PlayTrack(RunResult run) {
      // Every track starts at time 0 at the course's start; a run with no saved routes gives only
      // that point.
      var track = new List<(double, Vector2)> {
          (0, new Vector2(this.course.Start.X, this.course.Start.Y))
      };
      var routes = RunMaps.Routes(results.MapFolder, run)?.Item1;
      if (routes == null) {
        return track;
      }

      var times = RunMaps.RouteTimes(results.MapFolder, run);
      var splits = run.Splits ?? new double[0];
      for (var a = 0; a < routes.Count; a++) {
        var pts = routes[a];
        var saved = times != null && a < times.Count &&
                    times[a].Count == pts.Count;
        // A leg runs from the previous split to its own split. Missing splits fall back to the
        // run's total time, so such a leg has no length in time.
        var legStart = a == 0 ? 0 : a - 1 < splits.Length ? splits[a - 1] : run.Time;
        var legEnd = a < splits.Length ? splits[a] : run.Time;
        var step = Math.Max(1, pts.Count - 1);
        for (var k = 0; k < pts.Count; k++) {
          // Without saved times the points share the leg evenly: 5 points from 60 s to 100 s get
          // 60, 70, 80, 90 and 100.
          var at = saved ? times[a][k] : legStart + (legEnd - legStart) * k / step;
          // A point earlier than the last one kept is dropped, so the track's times never go back.
          if (at >= track[track.Count - 1].Item1) {
            track.Add((at, pts[k]));
          }
        }
      }

      return track;
    }

    /// <summary>The runs are films to watch, not a race — the arrows and Escape belong to them.</summary>
    private void ReplayFrame(Keyboard keys) {
      // Replays are watched with a free cursor for the buttons and the map.
      if (Cursor.lockState != CursorLockMode.None) {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
      }

      var legClicked = Array.FindIndex(Menus.ResultRows, Clicked);
      if (legClicked >= 0) {
        this.mapView.ShowLeg(legClicked);
      }

      // With Shift held, the arrows are left to the map view's Input instead of stepping between
      // runs.
      var moving = keys != null && keys.shiftKey.isPressed;
      if (Clicked(Menus.PrevRun) || keys != null && !moving && Arrows.LeftNow(keys)) {
        this.ShowRun(this.replayIndex - 1);
      }

      if (Clicked(Menus.NextRun) || keys != null && !moving && Arrows.RightNow(keys)) {
        this.ShowRun(this.replayIndex + 1);
      }

      // Escape, Backspace, M or the main menu button open the results of the watched run and
      // reload the scene with no request.
      if (Clicked(Menus.MainMenuButton) ||
          keys != null && (keys.escapeKey.wasPressedThisFrame ||
                           keys.backspaceKey.wasPressedThisFrame ||
                           keys.mKey.wasPressedThisFrame)) {
        menus.OpenResults(request.Runs[this.replayIndex]);
        this.mapView.PlaybackOn = false;
        this.NewCourse(null);
        return;
      }

      this.mapView.Input(Time.deltaTime, 0f);
      this.mapView.Moved(Time.deltaTime);
    }

    /// <summary>
    /// Runs a step and measures it.
    /// </summary>
    private Action Timed(string name, Action job) {
      // A time is recorded only when the job returns. If it throws, the exception goes on to
      // Parallel.Invoke and no time is recorded.
      return () => {
        var watch = Stopwatch.StartNew();
        job();
        this.jobTimes.Add((name, watch.ElapsedMilliseconds));
      };
    }

    /// <summary>The jobs that read only the world: the ground textures, the tile meshes, the plants, the jumps, the water.</summary>
    private Task Beside(World made,
        List<Things.Thing> placed,
        Vector2 at,
        float plantReach,
        string cacheKey = null,
        string cacheDir = null) {
      // The ground pictures come from GroundCache when a key is given and the cache has them;
      // otherwise they are made as six more jobs alongside the rest. The preview passes no key, so
      // its pictures are never cached.
      return Task.Run(() => {
        GroundCache.Pictures stored = null;
        if (cacheKey != null) {
          var watch = Stopwatch.StartNew();
          stored = GroundCache.Read(cacheDir, cacheKey, made.Size);
          if (stored != null) {
            this.macroPx = stored.Macro;
            this.kindPx = stored.Kinds;
            this.forestPx = stored.Forest;
            this.heatherPx = stored.Heather;
            this.marshPx = stored.Marsh;
            this.barePx = stored.Bare;
            this.jobTimes.Add(("bakkebilder lest", watch.ElapsedMilliseconds));
          }
        }

        var work = new List<Action>();
        if (stored == null) {
          work.AddRange(new Action[] {
              this.Timed("bakkefarger", () => { this.macroPx = GroundTextures.MacroWithoutPaths(made); }),
              this.Timed("bakketyper", () => { this.kindPx = GroundTextures.Kinds(made); }),
              this.Timed("skogbunn", () => { this.forestPx = GroundTextures.ForestFloor(); }),
              this.Timed("lyng", () => { this.heatherPx = GroundTextures.Heather(); }),
              this.Timed("myr", () => { this.marshPx = GroundTextures.Marsh(); }),
              this.Timed("bar jord", () => { this.barePx = GroundTextures.BareEarth(); }),
          });
        }
        work.AddRange(this.BesideRest(made, placed, at, plantReach));
        // Parallel.Invoke waits for all jobs and then throws if any failed, which faults this task
        // and skips the cache write.
        Parallel.Invoke(work.ToArray());
        // Only pictures made here are written back, under the same key and world size they were
        // looked up with.
        if (stored == null && cacheKey != null) {
          GroundCache.Write(cacheDir, cacheKey, made.Size, new GroundCache.Pictures {
              Macro = this.macroPx, Kinds = this.kindPx, Forest = this.forestPx,
              Heather = this.heatherPx, Marsh = this.marshPx, Bare = this.barePx,
          });
        }
      });
    }

    /// <summary>The jobs Beside runs alongside the ground pictures.</summary>
    private Action[] BesideRest(World made,
        List<Things.Thing> placed,
        Vector2 at,
        float plantReach) {
      // Each job writes its own field and only reads the world, so they can run in any order and
      // at the same time.
      return new Action[] {
          this.Timed("stier", () => { this.pathPx = GroundTextures.Paths(made); }),
          this.Timed("bekkebredder", () => { this.streamPx = GroundTextures.Streams(made); }),
          this.Timed("helling", () => { this.slopePx = GroundTextures.Slopes(made); }),
          this.Timed("steiner", () => { this.boulderPlan = Boulders.Prepare(made); }),
          this.Timed("steinur", () => { this.screePlan = Scree.Prepare(made); }),
          this.Timed("bekkesteiner", () => { this.bankPlan = Scree.PrepareBanks(made); }),
          this.Timed("stup", () => { this.cliffPlan = Cliffs.Prepare(made); }),
          this.Timed("objekter", () => { this.thingPlan = Things.Prepare(made, placed); }),
          this.Timed("kraftlinje", () => { this.powerPlan = PowerLines.Prepare(made, PowerLines.Current); }),
          this.Timed("bakkeruter", () => { this.groundPlan = GroundTiles(made, at); }),
          this.Timed("planter", () => {
            this.plantPlan = Plants.Prepare(made, at, plantReach);
          }),
          this.Timed("hoppesteder", () => {
            // The ponds' south shores are ordered by distance from the start, and the west shores
            // are the list that the last jump kind cycles through.
            this.jumps = Jumps.Make(made, PondShores(made, at));
            this.eastViews = PondWestShores(made);
          }),
          this.Timed("vann", () => {
            // Water.Prepare gets the higher of the two drawn ground meshes at each point, so
            // either mesh can be showing around the water.
            this.waterPlan = Water.Prepare(made,
                (a, b) => Math.Max(GroundMeshHeight(made, a, b, Fine),
                    GroundMeshHeight(made, a, b, Coarse)));
          }),
      };
    }

    /// <summary>
    /// The preview's terrain recipe: lakes, rock and a strong hill that make a backdrop worth
    /// looking at.
    /// </summary>
    private static MapRecipe PreviewRecipe =>
        new MapRecipe { Ponds = 40, Rock = 20, Height = 220 };

    /// <summary>The backdrop's own world, cached separately from the live maps'.</summary>
    public static World MakePreviewWorld(string dir) {
      var recipe = PreviewRecipe;
      // The cache key holds the seed, size and recipe values, so changing any of them gives a new
      // cached world instead of reusing the old one; the values above give "12-800-p40r20h220".
      return WorldCache.GetPreview(dir,
          $"{PreviewSeed}-{PreviewSize}-p{recipe.Ponds}r{recipe.Rock}h{recipe.Height}",
          () => World.Generate(PreviewSeed, PreviewSize, null, recipe));
    }

    /// <summary>Starts making the preview's world in the background.</summary>
    private void StartPreview() {
      // Read on the main thread before the task starts and captured by it.
      var plantReach = Quality.Current.PlantReach;
      var dir = WorldCache.Folder();
      this.previewWatch = Stopwatch.StartNew();
      // Fills the same plan and picture fields as a race would. That is why Update reloads the
      // scene with NewCourse rather than calling Make once a preview has been started.
      this.previewMaking = Task.Run(() => {
        var made = MakePreviewWorld(dir);
        this.previewGenerateMs = this.previewWatch.ElapsedMilliseconds;
        var controls = Things.Place(made, 2, 2);
        PowerLines.Place(made, controls, -1);
        // A marsh spot is preferred; PreviewSpot always returns something. The vista falls back to
        // that spot facing the same way with a pitch of 4, and the rock spot falls back to the
        // vista with a pitch of 12.
        var place = MarshSpot(made) ?? PreviewSpot(made);
        this.previewAt = place.At;
        this.previewYaw = place.Yaw;
        this.vista = VistaSpot(made) ?? (place.At, place.Yaw, 4f);
        this.rock = RockSpot(made) ?? (this.vista.At, 12f);
        var rest = this.Beside(made,
            controls,
            place.At,
            plantReach,
            null,
            null);
        // The preview has no course, so the forest is planned around no points; the task waits for
        // Beside so the world is returned only with all plans done.
        this.forestPlan = Forest.Prepare(made, new PointF[0]);
        rest.Wait();
        return made;
      });
      // Preview mountains are sized for the 800 m preview world; Build3D replaces alpsSize with
      // the world's size.
      this.makingAlps = Mountains.Prepare(800f, this.alpsBackdrop = PhotoBackdrop);
    }

    /// <summary>
    /// A flat open spot in a marsh, free of trees, with the forest edge some way off and a long,
    /// low view beyond it; null on a map without one.
    /// </summary>
    private static (Vector2 At, float Yaw)? MarshSpot(World w) {
      // Scans a 4 m grid with a 60 m margin. A spot needs marsh ground, less than 1.2 m of height
      // change across 10 m in x and y together, and no tree within 4 m (16 is 4²).
      var size = w.Size;
      var trees = new List<Tree>();
      foreach (var cell in w.Trees) {
        trees.AddRange(cell);
      }

      float best = float.MinValue;
      (Vector2 At, float Yaw)? pick = null;
      for (var z = 60; z < size - 60; z += 4) {
        for (var x = 60; x < size - 60; x += 4) {
          if (w.G[z * size + x] != Ground.Marsh) {
            continue;
          }
          if (Mathf.Abs(w.Height(x + 5, z) - w.Height(x - 5, z)) +
              Mathf.Abs(w.Height(x, z + 5) - w.Height(x, z - 5)) >
              1.2f) {
            continue;
          }
          if (trees.Exists(t => (t.X - x) * (t.X - x) + (t.Y - z) * (t.Y - z) < 16)) {
            continue;
          }
          var eye = w.Height(x, z) + EyeHeight;
          // For each of 36 directions, the first forest or thicket is searched from 4 m to 90 m.
          // Water ends the search, and so does finding nothing; both leave distance at −1, which
          // the range check then drops.
          for (var i = 0; i < 36; i++) {
            var at = i * 2 * Mathf.PI / 36;
            var dx = Mathf.Cos(at);
            var dz = Mathf.Sin(at);
            float distance = -1;
            for (float s = 4f; s <= 90f; s += 2f) {
              var ground = w.GroundAt(x + dx * s, z + dz * s);
              if (ground == Ground.Forest || ground == Ground.Thicket) {
                distance = s;
                break;
              }

              if (ground == Ground.Water) {
                break;
              }
            }

            // Only a forest edge 35 to 70 m away counts for a direction.
            if (distance is < 35 or > 70) {
              continue;
            }

            var far = -90f;
            var reach = 0f;
            // The ground beyond the edge, raised 18 m, is sampled every 10 m up to 700 m or the
            // map's border. Its highest elevation angle from the eye becomes far, and a direction
            // that reaches less than 300 m is dropped.
            for (float s = distance; s <= 700f; s += 10) {
              var sx = x + dx * s;
              var sz = z + dz * s;
              if (sx < 1f || sz < 1f || sx > size - 2 || sz > size - 2) {
                break;
              }
              reach = s;
              far = Mathf.Max(far, Mathf.Atan2(w.Height(sx, sz) + 18f - eye, s) * Mathf.Rad2Deg);
            }

            if (reach < 300f) {
              continue;
            }

            var yaw = Mathf.Atan2(dx, -dz) * Mathf.Rad2Deg;
            // The score favours an edge near 50 m, a skyline no higher than 4°, and facing east
            // (yaw 90). For example, an edge at 50 m, a skyline of 2° and yaw 90 score 0.6, and
            // the same view at yaw 270 scores −0.6.
            var score = -Mathf.Abs(distance - 50f) / 20f -
                        Mathf.Max(0f, far - 4f) / 3f +
                        0.6f * Mathf.Cos((yaw - 90) * Mathf.Deg2Rad);
            if (score > best) {
              best = score;
              pick = (new Vector2(x, z), yaw);
            }
          }
        }
      }

      return pick;
    }

    /// <summary>
    /// A forest spot near the middle with no open ground next to it, facing the direction with the
    /// most open ground in sight, clear of trees.
    /// </summary>
    private static (Vector2 At, float Yaw) PreviewSpot(World w) {
      // Marsh and water count as open ground here, as well as Open.
      static bool Open(Ground g) {
        return g == Ground.Open || g == Ground.Marsh || g == Ground.Water;
      }

      var center = w.Size / 2f;
      var trees = new List<Tree>();
      foreach (var cell in w.Trees) {
        trees.AddRange(cell);
      }

      var cands = new List<(float Score, Vector2 At, float Yaw)>();
      // Forest spots within ±220 m of the middle, on a 4 m grid, with no open ground 4 m away in
      // any of 8 directions.
      for (var z = center - 220f; z <= center + 220f; z += 4f) {
        for (var x = center - 220f; x <= center + 220f; x += 4f) {
          if (w.GroundAt(x, z) != Ground.Forest) {
            continue;
          }

          var nearOpen = false;
          for (var k = 0; k < 8 && !nearOpen; k++) {
            var ang = k * 2 * Mathf.PI / 8;
            if (Open(w.GroundAt(x + 4f * Mathf.Cos(ang), z + 4f * Mathf.Sin(ang)))) {
              nearOpen = true;
            }
          }

          if (nearOpen) {
            continue;
          }

          var sights = new float[32];
          for (var b = 0; b < 32; b++) {
            var ang = b * 2 * Mathf.PI / 32;
            float dx = Mathf.Cos(ang), dz = Mathf.Sin(ang);
            var openSamples = 0;
            // Thirteen samples from 8 to 80 m in 6 m steps; a direction's sight is the share of
            // them that are open.
            for (float t = 8f; t <= 80f; t += 6f) {
              if (Open(w.GroundAt(x + dx * t, z + dz * t))) {
                openSamples++;
              }
            }

            sights[b] = openSamples / 13f;
          }

          var bestB = 0;
          float bestSight = -1;
          for (var b = 0; b < 32; b++) {
            // Each direction is averaged with its two neighbours, so a single open gap does not
            // win over a broad view.
            var s = (sights[b] + sights[(b + 1) % 32] + sights[(b + 32 - 1) % 32]) / 3f;
            if (s > bestSight) {
              bestSight = s;
              bestB = b;
            }
          }

          // Rewards a closed forest behind the eye, judged from the opposite direction and the
          // ones two steps to either side of it.
          var opposite = 1f -
                         (sights[(bestB + 16) % 32] + sights[(bestB + 16 + 2) % 32] +
                          sights[(bestB + 16 - 2) % 32]) /
                         3f;
          var score = bestSight + 0.5f * opposite -
                      0.0005f *
                      (Math.Abs(x - center) + Math.Abs(z - center));
          var yaw = bestB * 2 * Mathf.PI / 32;
          // The math-convention angle (cos, sin) is turned into a camera yaw with atan2(cos,
          // −sin), to match the minus-y forward used elsewhere.
          cands.Add((score, new Vector2(x, z),
              Mathf.Atan2(Mathf.Cos(yaw), -Mathf.Sin(yaw)) * Mathf.Rad2Deg));
        }
      }

      // Candidates are tried best first; the first with no tree within 2.5 m wins, and the map's
      // middle with yaw 200 is the last resort.
      cands.Sort((a, b) => b.Score.CompareTo(a.Score));
      foreach (var c in cands) {
        if (!trees.Exists(t => (t.X - c.At.x) * (t.X - c.At.x) +
                               (t.Y - c.At.y) * (t.Y - c.At.y) <
                               2.5f * 2.5f)) {
          return (c.At, c.Yaw);
        }
      }

      return (new Vector2(center, center), 200f);
    }

    /// <summary>
    /// The view from above the highest point of the map, turned by dragging, while the backdrop
    /// page is open in a race.
    /// </summary>
    private void TopView(float dt) {
      // The highest point on a 4 m grid, 20 m from the border, is found once per scene and kept in
      // top.
      if (!this.top.HasValue) {
        var best = float.MinValue;
        var spot = new Vector2(this.world.Size / 2f, this.world.Size / 2f);
        for (var z = 20; z < this.world.Size - 20; z += 4) {
          for (var x = 20; x < this.world.Size - 20; x += 4) {
            var height = this.world.Height(x, z);
            if (height > best) {
              best = height;
              spot = new Vector2(x, z);
            }
          }
        }

        this.top = spot;
      }

      // A negative topTime means this view was not running last frame, so each opening starts
      // again facing yaw 45.
      if (this.topTime < 0f) {
        this.topTime = 0f;
        this.topYaw = 45f;
      }

      this.topTime += dt;
      this.topYaw += this.SceneryDrag();
      var at = this.top.Value;
      // The eye sits TopAbove over the ground. Euler x of −4 tilts it 4° up, because a positive x
      // rotation in Unity tilts down.
      this.cam.transform.SetPositionAndRotation(
          new Vector3(at.x, this.world.Height(at.x, at.y) + TopAbove, -at.y),
          Quaternion.Euler(-4f, this.topYaw, 0f));
    }

    /// <summary>How far a mouse drag outside the backdrop panel turns the view, in degrees.</summary>
    private float SceneryDrag() {
      var mouse = Mouse.current;
      if (mouse == null) {
        return 0f;
      }

      if (mouse.leftButton.wasPressedThisFrame) {
        // Whether this press may turn the view is settled on the frame it begins.
        this.sceneryDragging = !menus.MouseOverBackdropPanel;
      }

      if (!mouse.leftButton.isPressed) {
        this.sceneryDragging = false;
        return 0f;
      }

      if (!this.sceneryDragging) {
        return 0f;
      }

      // A drag across the whole screen turns by the horizontal field of view. With a vertical 70°
      // at 16:9 that is about 102°, so a drag of a tenth of the width turns about 10°. The minus
      // sign makes the scenery follow the mouse.
      var across = Camera.VerticalToHorizontalFieldOfView(this.cam.fieldOfView, this.cam.aspect);
      return -mouse.delta.ReadValue().x * across / Mathf.Max(1, Screen.width);
    }

    /// <summary>
    /// A bare-rock spot with much rock around it and a low skyline, for the backdrop page.
    /// </summary>
    private static (Vector2 At, float Pitch)? RockSpot(World w) {
      // Looks for bare rock away from trees, with a low skyline weighted toward the north-east,
      // and returns the spot with a pitch instead of a yaw.
      var size = w.Size;
      var trees = new List<Tree>();
      foreach (var cell in w.Trees) {
        trees.AddRange(cell);
      }

      // A coarse grid of the highest tree tops, so the skyline search is quick.
      const int Cell = 4;
      // Tree tops are kept per 4 m cell as their highest absolute height, so the skyline march can
      // read one array instead of looping over all trees.
      var side = (size + Cell - 1) / Cell;
      var cover = new float[side * side];
      foreach (var t in trees) {
        int tx = Mathf.Clamp((int)(t.X / Cell), 0, side - 1);
        int tz = Mathf.Clamp((int)(t.Y / Cell), 0, side - 1);
        var height = w.Height(t.X, t.Y) + t.H;
        if (height > cover[tz * side + tx]) {
          cover[tz * side + tx] = height;
        }
      }

      float best = float.MinValue;
      (Vector2 At, float Pitch)? pick = null;
      for (var z = 40; z < size - 40; z += 4) {
        for (var x = 40; x < size - 40; x += 4) {
          if (!w.OnBareRock(x, z)) {
            continue;
          }

          // No tree within 6 m (36 is 6²).
          if (trees.Exists(t => (t.X - x) * (t.X - x) + (t.Y - z) * (t.Y - z) < 36)) {
            continue;
          }

          var eye = w.Height(x, z) + EyeHeight;
          var rocky = 0;
          var rays = 0;
          float drop = 0;
          float dropWeight = 0;
          for (var i = 0; i < 24; i++) {
            var at = i * 360f / 24;
            var ang = at * Mathf.Deg2Rad;
            var dx = Mathf.Sin(ang);
            var dz = -Mathf.Cos(ang);
            if (i % 1 == 0) {
              // Five samples at 6 to 30 m per direction, 24 directions, give the share of bare
              // rock around the spot.
              for (float s = 6f; s <= 30f; s += 6f) {
                rays++;
                if (w.OnBareRock(x + dx * s, z + dz * s)) {
                  rocky++;
                }
              }
            }

            var skyline = -90f;
            // Marches 4 m steps to the border, taking the higher of the ground and the tree cover,
            // and keeps the steepest angle above the eye.
            for (float s = 8f; ; s += 4f) {
              var sx = x + dx * s;
              var sz = z + dz * s;
              if (sx < 0 || sz < 0 || sx >= size || sz >= size) {
                break;
              }

              var ground = Math.Max(w.Height(sx, sz), cover[(int)(sz / Cell) * side + (int)(sx / Cell)]);
              skyline = Math.Max(skyline, Mathf.Atan2(ground - eye, s) * Mathf.Rad2Deg);
            }

            // The weight is 2.2 toward 45° and 0.2 toward 225°, so a low skyline in the north-east
            // counts most. Only angles above the horizon add to drop.
            var weight = 1.2f + Mathf.Cos((at - 45f) * Mathf.Deg2Rad);
            drop += weight * Math.Max(0, skyline);
            dropWeight += weight;
          }

          var score = -drop / dropWeight + 1.5f * rocky / rays;
          if (!(score > best)) {
            continue;
          }

          best = score;
          pick = (new Vector2(x, z), 0);
        }
      }

      if (pick == null) {
        // The default of this nullable tuple is null, so StartPreview's fallback applies.
        return default;
      }

      // 35° minus the angle down to the ground 6 m ahead: atan(1.75 / 6) ≈ 16.3°, which leaves a
      // pitch of about 18.7.
      var look = Mathf.Atan2(EyeHeight, 6f) * Mathf.Rad2Deg;
      return (pick.Value.At, 35f - look);
    }

    /// <summary>
    /// A tree-free bare-rock spot above the map's water, looking down at it past as few trees as
    /// possible; null on a map without water.
    /// </summary>
    private static (Vector2 At, float Yaw, float Pitch)? VistaSpot(World w) {
      // The target is the mean of all water cells. With several ponds this mean can fall between
      // them, and its height is read there.
      var size = w.Size;
      long sumX = 0, sumZ = 0;
      var waterCount = 0;
      for (var i = 0; i < size * size; i++) {
        if (w.G[i] != Ground.Water) {
          continue;
        }

        sumX += i % size;
        sumZ += i / size;
        waterCount++;
      }

      if (waterCount == 0) {
        return null;
      }

      var waterX = (float)sumX / waterCount;
      var waterZ = (float)sumZ / waterCount;
      var waterHeight = w.Height(waterX, waterZ);
      var trees = new List<Tree>();
      foreach (var cell in w.Trees) {
        trees.AddRange(cell);
      }

      float best = float.MinValue;
      (Vector2 At, float Yaw, float Pitch)? pick = null;
      for (var z = 20; z < size - 20; z += 3) {
        for (var x = 20; x < size - 20; x += 3) {
          if (!w.OnBareRock(x, z)) {
            continue;
          }

          var above = w.Height(x, z) - waterHeight;
          var dx = waterX - x;
          var dz = waterZ - z;
          var distance = Mathf.Sqrt(dx * dx + dz * dz);
          // The spot must be at least 6 m above that height, 60 to 240 m from it horizontally, and
          // have no tree within 3 m.
          if (above < 6f || distance < 60f || distance > 240f) {
            continue;
          }

          if (trees.Exists(t => (t.X - x) * (t.X - x) + (t.Y - z) * (t.Y - z) < 9)) {
            continue;
          }

          var canopy = 0;
          var eye = w.Height(x, z) + EyeHeight;
          foreach (var t in trees) {
            // along is the tree's position projected onto the sight line as a fraction of it. Only
            // trees between 3% and 95% of the way and within 4 m of the line are tested.
            float along = ((t.X - x) * dx + (t.Y - z) * dz) / (distance * distance);
            if (along < 0.03f || along > 0.95f) {
              continue;
            }

            float sx = x + along * dx, sz = z + along * dz;
            if ((t.X - sx) * (t.X - sx) + (t.Y - sz) * (t.Y - sz) > 16f) {
              continue;
            }

            var topAt = w.Height(t.X, t.Y) + t.H;
            // A tree blocks when its top rises above the straight line from the eye down to the
            // water at that fraction.
            if (topAt > eye + (waterHeight - eye) * along) {
              canopy++;
            }
          }

          // Each blocking tree costs 0.3. Water to the east gains up to 0.8, height gains up to 1
          // (capped at 30 m), and distance costs 1 per 400 m.
          var score = -0.3f * canopy +
                      0.8f * dx / distance + Mathf.Min(above, 30f) / 30f -
                      distance / 400f;
          if (score <= best) {
            continue;
          }

          best = score;
          float raise = Mathf.Atan2(above, distance) * Mathf.Rad2Deg;
          // The view looks down 0.4 of the true angle to the water, kept between 4° and 14°: 30 m
          // above at 120 m gives atan(0.25) ≈ 14°, so the pitch is −5.6.
          pick = (new Vector2(x, z), Mathf.Atan2(dx, -dz) * Mathf.Rad2Deg, -Mathf.Clamp(raise * 0.4f, 4f, 14f));
        }
      }

      return pick;
    }

    /// <summary>
    /// Builds the preview's scene once its world is made.
    /// </summary>
    private void BuildPreview() {
      // Does nothing until the task is done, and only once per scene.
      if (this.previewWorld != null ||
          this.previewMaking == null ||
          !this.previewMaking.IsCompleted) {
        return;
      }

      if (this.previewMaking.IsFaulted) {
        Debug.LogException(this.previewMaking.Exception);
        // Stop retrying every frame.
        this.previewMaking = new TaskCompletionSource<World>().Task;
        return;
      }

      // waited is how long after the start the world and plans were ready; the build time is
      // measured separately for the log.
      this.previewWorld = this.previewMaking.Result;
      var waited = this.previewWatch.ElapsedMilliseconds;
      this.steps = "";
      var build = Stopwatch.StartNew();
      // pos must be set before Build3D, since the fine ground tiles and the plants are laid out
      // around it.
      this.pos = this.previewAt;
      this.yaw = this.previewYaw;
      this.pitch = 3f;
      this.previewTime = 0;
      this.PlaceCamera();
      this.previewChoice = null;
      this.Build3D(this.previewWorld, new Weather.State(0f, 330f, 0f, 0f));
      this.weatherView.SettleSpeed = PreviewSettle;
      Debug.Log($"GameOrient: skogen bak værsiden: terrenget {this.previewGenerateMs} ms, " +
                $"resten i bakgrunnen ferdig etter {waited} ms " +
                "(fra den ble startet; bygget da siden ble åpnet), " +
                $"3D-byggingen {build.ElapsedMilliseconds} ms:{this.steps}");
    }

    /// <summary>One frame of the view behind the menu.</summary>
    private void DrawPreview(float dt, Weather.State sky) {
      // The last argument lets the sky move on; the race passes false while the menu or a pause
      // holds it.
      this.weatherView.Show(sky, dt, true);
      this.forestSound.Set(this.previewWorld, this.pos, sky.Rain, false, 0);
      if (this.alps != null) {
        // The mountains follow the eye's height every frame and stay centred on the world's
        // origin.
        this.alps.position = new Vector3(0,
            this.cam.transform.position.y,
            0);
      }

      this.ShowGroundTiles(false);
      // The sunrise is lifted over the mountains each frame, because the eye moves and the skyline
      // seen from it changes.
      if (this.DarkSky == Weather.Kind.Sunrise &&
          !this.BackdropView) {
        this.SunOverScenery();
      }
      this.plants.Update(this.pos, false);
      this.sunBake?.Follow(RenderSettings.sun);
      this.forest.Draw(this.cam);
      this.boulders.Draw();
      this.scree.Draw(this.cam);
      this.bankStones?.Draw(this.cam);
      this.cliffs.Draw(this.cam.transform.position);
      this.things.Draw(this.cam.transform.position);
      this.powerLines?.Draw(this.cam.transform.position);
      // The plants last, so their transparent pixels composite on what has been drawn.
      this.plants.Draw();
    }

    /// <summary>
    /// The view shown while a saved run is fetched: the preview's vista, swinging slowly.
    /// </summary>
    private void Vista(float dt) {
      // Shown while a saved run's world is made; it starts the preview itself if the menu never
      // did.
      if (this.previewMaking == null) {
        this.StartPreview();
      }

      this.BuildPreview();
      if (this.previewWorld == null) {
        return;
      }

      // The replay sets the mask to 0 once its world is ready; this view turns drawing back on.
      this.cam.cullingMask = -1;
      // One-time setup on the first vista frame: dusk is turned off, the mountains are unturned
      // and forced on, and snow and night sounds are cleared.
      if (!this.vistaSet) {
        this.vistaSet = true;
        this.pos = this.vista.At;
        this.pitch = this.vista.Pitch;
        this.previewTime = 0;
        this.weatherView.SetDusk(null, this.duskShader, this.starShader);
        Mountains.SetTurn(this.alps, 0);
        if (this.alps != null) {
          this.alps.gameObject.SetActive(true);
        }

        Shader.SetGlobalFloat("_AlpsCount", this.alpsCount);
        this.weatherView.ClearSnow();
        this.forestSound.Night = false;
      }

      this.previewTime += dt;
      // Swings 15° either side of the vista's yaw over one minute.
      this.yaw = this.vista.Yaw +
                  15f * Mathf.Sin(this.previewTime * 2 * Mathf.PI /
                      PreviewSwingSeconds);
      this.PlaceCamera();
      this.DrawPreview(dt, new Weather.State(0f, 330f, 0f, 0f));
    }

    /// <summary>
    /// The scene behind the weather and backdrop pages of the menu.
    /// </summary>
    private void Preview(float dt) {
      var mountains = menus.Now == Menus.Page.Backdrops;
      // Only the weather and backdrop pages show the landscape; on the others it is made in the
      // background but not drawn.
      var shown = menus.Now == Menus.Page.Weather | mountains;
      if (this.menuSince < 0f) {
        this.menuSince = Time.unscaledTime;
      }

      if (this.previewMaking == null) {
        // PreviewEarly is 0, so the preview starts on the second menu frame at the latest, since
        // on the first frame the elapsed time is still zero.
        if (shown || Time.unscaledTime - this.menuSince > PreviewEarly) {
          this.StartPreview();
        }
      }

      // On the backdrop page the build waits for a frame in which previewWaitShown was already
      // true, so the waiting note is drawn once before the long build runs.
      if (shown && (!mountains || this.previewWaitShown)) {
        this.BuildPreview();
      }

      this.previewWaitShown = mountains && this.previewWorld == null;
      var behind = shown && this.previewWorld != null;
      menus.SceneBehind = behind;
      // A built preview that is not on show gets mask 0, so nothing is rendered behind the menu;
      // before it exists the mask stays −1.
      this.cam.cullingMask = behind || this.previewWorld == null
          ? -1
          : 0;
      if (!behind) {
        this.previewPage = null;
        return;
      }

      // Each page change restarts its view: the rock spot for the backdrop page, the preview spot
      // for weather.
      if (this.previewPage != menus.Now) {
        this.previewPage = menus.Now;
        this.previewChoice = null;  // the page's first frame replays its choices
        this.previewTime = 0;
        this.pos = mountains ? this.rock.At : this.previewAt;
        this.pitch = mountains ? this.rock.Pitch : 3f;
      }

      if (mountains) {
        if (this.previewChoice != "sceneries") {
          this.previewChoice = "sceneries";
          this.weatherView.ClearSnow();
          this.skyName = null;
          this.ShowMountains();
        } else if (this.alps != null) {
          // The mountains are reloaded when the chosen photo differs from the one shown, or when
          // their active state does not match what is wanted, but not while a switch is already
          // loading.
          if (PhotoBackdrop != this.alpsBackdrop ||
              this.alps.gameObject.activeSelf !=
              this.AlpsWanted) {
            if (this.switchingAlps == null) {
              this.ShowMountains();
            }
          }
        }

        if (this.previewTime == 0) {
          this.yaw = 45f;
        }

        this.previewTime += dt;
        this.yaw += this.SceneryDrag();
        this.pitch = this.rock.Pitch;
        this.PlaceCamera();
        this.DrawPreview(dt, new Weather.State(0f, 330f, 0f, 0f));
        return;
      }

      // A new weather choice gives a fresh Weather with the preview seed and restarts its clock,
      // so each choice always plays the same sky from its beginning.
      if (settings.WeatherChoice != this.previewChoice) {
        this.previewChoice = settings.WeatherChoice;
        this.previewWeather = new Weather(PreviewSeed, Menus.WeatherChoices[Menus.WeatherIndex(settings)]);
        this.previewClock = 0;
        this.weatherView.ClearSnow();
        this.skyName = null;
        this.ShowMountains();
      } else if (this.alps != null) {
        if (PhotoBackdrop != this.alpsBackdrop ||
            this.alps.gameObject.activeSelf != this.AlpsWanted) {
          if (this.switchingAlps == null) {
            this.ShowMountains();
          }
        }
      }

      // The weather runs 8 times faster than the view's own swing time.
      this.previewClock += dt * PreviewSpeed;
      this.previewTime += dt;
      this.yaw = this.previewYaw +
                  PreviewSwing *
                  Mathf.Sin(this.previewTime * 2 * Mathf.PI / PreviewSwingSeconds);
      this.PlaceCamera();
      this.DrawPreview(dt, this.previewWeather.At(this.previewClock));
    }

    /// <summary>
    /// Places the eye at EyeHeight over the preview world only; the race places its camera in Walk.
    /// </summary>
    private void PlaceCamera() {
      this.cam.transform.SetPositionAndRotation(
          new Vector3(this.pos.x,
              this.previewWorld.Height(this.pos.x, this.pos.y) + EyeHeight,
              -this.pos.y),
          Quaternion.Euler(-this.pitch, this.yaw, 0));
    }

    /// <summary>
    /// Drops the frame rate once nothing has moved for a while.
    /// </summary>
    private void CalmFrames(Keyboard k) {
      var mouse = Mouse.current;
      // Any held key, mouse movement, scroll or button counts as movement this frame.
      var moved = k != null && k.anyKey.isPressed
                     ? true
                     : mouse != null &&
                       (mouse.delta.ReadValue().sqrMagnitude > 0 ||
                        mouse.scroll.ReadValue().sqrMagnitude > 0 ||
                        mouse.leftButton.isPressed ||
                        mouse.rightButton.isPressed ||
                        mouse.middleButton.isPressed);
      // −1 means the platform's default rate. The calm rate needs half a second of stillness with
      // no leg animation and no drone flight.
      int wanted = Stillness.StillFor > 0.5f && !moved &&
                   !MapView.LegTurning && !this.flight.Active
          ? CalmRate
          : -1;
      if (Application.targetFrameRate != wanted) {
        Application.targetFrameRate = wanted;
      }
    }

    private void Update() {
      // When the race loop (which updates Stillness) did not run in the last frame, the menu and
      // loading rate of 60 is used.
      if (Time.frameCount - Stillness.LastFrame > 1 &&
          Application.targetFrameRate != MenuRate) {
        Application.targetFrameRate = MenuRate;
      }
      // A smoothed frame time, 5% toward each new frame.
      this.frameTime = Mathf.Lerp(this.frameTime, Time.unscaledDeltaTime, 0.05f);
      this.worstNow = Mathf.Max(this.worstNow, Time.unscaledDeltaTime);
      if (Time.unscaledTime - this.worstSince > 1) {
        this.worstShown = this.worstNow;
        this.worstNow = 0;
        this.worstSince = Time.unscaledTime;
      }

      var keys = Keyboard.current;
      Pointer.Frame();
      // In the editor, F12 takes the demo picture of a walking mode from the running scene; Tur
      // and Kompass do not take one.
      if (Application.isEditor && keys != null && keys.f12Key.wasPressedThisFrame &&
          this.DemoNumber > 0 && request?.Tur != true &&
          request?.Kompass != true && this.race != null && this.ready &&
          !this.gameMenu) {
        this.StartCoroutine(this.TakeDemoPicture(this.DemoNumber));
      }

      // While Demo.Blocked, everything else stops; only quitting and Demo.Click are handled.
      if (Demo.Blocked) {
        if (Cursor.lockState != CursorLockMode.None) {
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
        }

        // Closing the game still works from behind the message.
        if (keys != null && (keys.escapeKey.wasPressedThisFrame ||
                             keys.enterKey.wasPressedThisFrame ||
                             keys.numpadEnterKey.wasPressedThisFrame)) {
          Quit();
        }

        Demo.Click();
        return;
      }

      // While a tool box is open it takes the keys.
      var toolOpen = Dev.Frame(keys) || this.SnapshotFrame(keys);
      // Polled every frame, whatever the view, so background changes and mountain switches finish
      // even on other pages.
      MenuBackground.Poll(menus);
      this.SwitchMountains();
      // The backdrop page shows a waiting note while the preview is not built or a new photo is
      // loading.
      menus.SceneryWaiting = menus.Now == Menus.Page.Backdrops &&
                             (this.screen == View.Menu &&
                              this.previewWorld == null ||
                              this.switchingAlps != null);
      if (this.screen == View.Menu) {
        if (Cursor.lockState != CursorLockMode.None) {
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
        }

        if (keys == null) {
          return;
        }

        // With a tool box open, the preview still draws but the menu takes no keys.
        if (toolOpen) {
          this.Preview(Time.unscaledDeltaTime);
          return;
        }

        var pick = menus.MenuKeys(keys, out var numberedIndex);
        this.Preview(Time.unscaledDeltaTime);
        this.SkyClick();
        if (pick == Menus.MenuAct.Start) {
          startedFrom = menus.Now;
          request = this.NewRequest(numberedIndex);
          // Once the preview has filled this scene's fields, the run starts on a fresh scene;
          // otherwise Make runs in the current one.
          if (this.previewMaking != null) {
            this.NewCourse(request);
            return;
          }

          this.Make(request);
        } else if (pick == Menus.MenuAct.Quit) {
          Quit();
        } else if (pick == Menus.MenuAct.Again && menus.RunAgain != null) {
          startedFrom = menus.Now;
          request = AgainRequest(menus.RunAgain);
          menus.RunAgain = null;
          if (this.previewMaking != null) {
            this.NewCourse(request);
            return;
          }

          this.Make(request);
        } else if (pick == Menus.MenuAct.ShowRun && menus.RunsToShow is {
                     Count: > 0 }) {
          var first = menus.RunsToShow[0];
          // Only the first run decides the course that is made; the others are watched on the same
          // course.
          request = new Request {
              Spec = SpecOf(first),
              Seed = first.Seed,
              Course = first.Course,
              Rules = first.Rules,
              Own = OwnPoints(first),
              Runs = menus.RunsToShow,
              First = menus.RunToShow,
          };
          this.Make(request);
        }

        return;
      }

      if (this.world == null) {
        // −1 tells the loading screen that nothing is being made yet.
        LoadingScreen.Progress = this.making == null ? -1f : this.MakeProgress();
        if (!toolOpen && this.EscWhileMaking(keys)) {
          return;
        }

        if (request?.Runs != null) {
          this.Vista(Time.unscaledDeltaTime);
        } else if (this.DemoNumber == 0) {
          // The loading screen's route-choice display learns that the course is done, so it can
          // wait for the runner.
          LoadingScreen.CourseMade = this.making != null &&
                                     this.making.IsCompleted &&
                                     !this.making.IsFaulted;
          if (!toolOpen && Clicked(LoadingScreen.PauseButton)) {
            LoadingScreen.Paused = !LoadingScreen.Paused;
          }
        }

        if (this.making == null || !this.making.IsCompleted) {
          return;
        }

        // Holds the finished world on the loading screen until Enter or the ready button, except
        // for replays and modes with a demo picture, which go straight on.
        if (request?.Runs == null && !this.making.IsFaulted &&
            this.DemoNumber == 0) {
          this.status = Lang.T("Løypa er ferdig. Veivalgene vises til du er klar.",
              "The course is made. The route choices go on until you are ready.",
              "Banan är klar. Vägvalen visas tills du är redo.");
          // The map stays on the loading screen until the runner says they are ready.
          if (toolOpen ||
              !(keys != null && (keys.enterKey.wasPressedThisFrame ||
                                 keys.numpadEnterKey.wasPressedThisFrame) ||
                Clicked(LoadingScreen.ReadyButton))) {
            return;
          }
        }

        // A faulted making sets making to null, so this branch runs only once. Exceptions of these
        // two kinds go back to the menu with their message; any other stays on the loading screen
        // with the failure shown.
        if (this.making.IsFaulted) {
          var failure = this.making.Exception?.GetBaseException();
          this.making = null;
          if (failure is InvalidOperationException or
              FileNotFoundException) {
            menus.Note = failure.Message;
            request = null;
            this.screen = View.Menu;
            HoldGarbage(false);
            return;
          }

          this.status = Lang.T("Terrenget feilet: ",
              "The terrain failed: ",
              "Terrängen misslyckades: ") + failure?.Message;
          Debug.LogException(failure);
          HoldGarbage(false);
          return;
        }

        this.world = this.making.Result;
        // The times are stored as soon as the world is taken, so the next loading screen guesses
        // better even if the race is left early.
        this.KeepGuesses();
        this.BuildRace(this.world);
        if (request.Runs != null) {
          HoldGarbage(false);
          this.ShowRun(request.First);
          // A replay draws only the map, so the 3D camera renders nothing.
          this.cam.cullingMask = 0;
        }

        Debug.Log($"GameOrient: kartet klart etter {this.startWatch.ElapsedMilliseconds} ms: " +
                  $"terrenget ({this.terrainFrom}) {this.generateMs} ms " +
                  $"(lest {this.readMs}, objekter {this.placeMs}, " +
                  $"stup {this.generateMs - this.readMs - this.placeMs}), " +
                  $"løypa {this.courseMs} ms, kartet {this.mapMs} ms.");
        this.status = null;
        this.screen = View.Race;
        // A live race continues on the next frame; a replay falls through and runs its first
        // replay frame now.
        if (request.Runs == null) {
          return;
        }
      }

      // A run to watch has no clock and no controls of the race.
      this.mapView.PlaybackOn = request.Runs != null;
      if (request.Runs != null) {
        if (!toolOpen) {
          this.ReplayFrame(keys);
        }

        return;
      }

      // Until the scenery is ready the runner can already study the map, but nothing 3D exists
      // yet.
      if (!this.ready) {
        if (!toolOpen && this.EscWhileMaking(keys)) {
          return;
        }

        if (!toolOpen) {
          this.mapView.Input(Time.deltaTime, this.yaw);
        }

        if (!this.rest.IsCompleted) {
          return;
        }

        if (this.rest.IsFaulted) {
          this.status = Lang.T("Terrenget feilet: ",
              "The terrain failed: ",
              "Terrängen misslyckades: ") + this.rest.Exception?.GetBaseException().
              Message;
          Debug.LogException(this.rest.Exception);
          // Shown as failed once; retrying each frame is waste.
          this.rest = Task.Delay(-1);
          HoldGarbage(false);
          return;
        }

        // groundMs covers the time from Beside's start until its completion is seen here, so it
        // includes any frames spent waiting.
        this.groundMs = this.restWatch.ElapsedMilliseconds;
        var buildWatch = Stopwatch.StartNew();
        this.Build3D(this.world, this.race.Sky);
        this.ready = true;
        // A snapshot's place is applied only now, because plants and ground tiles exist only after
        // Build3D.
        if (goTo is { } goal) {
          this.race.Pos = this.pos = goal.At;
          this.yaw = goal.Yaw;
          this.pitch = goal.Pitch;
          this.plants.Update(this.pos, true);
          this.ShowGroundTiles(true);
          this.lastJump = "til bildets sted   ";
          goTo = null;
          this.ArriveFromSnapshot();
        }

        // A ranked race starts on its own 120 s after the scene is ready.
        this.studyEnds = Time.unscaledTime + 120f;
        HoldGarbage(false);
        var history = new List<(string Name, long Ms)>(this.jobTimes);
        history.Sort((x, y) => y.Ms.CompareTo(x.Ms));
        Debug.Log($"GameOrient: scenen bygd på {buildWatch.ElapsedMilliseconds} ms: " +
                  $"{this.forest.Trees} trær i {this.forest.Draws} tegninger.");
        Debug.Log($"GameOrient: alt klart etter {this.startWatch.ElapsedMilliseconds} ms; " +
                  $"terrenget ({this.terrainFrom}) {this.generateMs} ms; " +
                  $"resten (ved siden av og etter løype og kart) {this.groundMs} ms;{this.steps}");
        Debug.Log($"GameOrient: jobbene (ms, lengst først): " +
                  string.Join(", ",
                      history.ConvertAll(j =>
                          $"{j.Name} {j.Ms}")));
      }

      // Explore and Kompass start by themselves; Explore then shows the start panel until Enter,
      // Space or its button.
      if ((request.Explore || request.Kompass) && this.ready &&
          this.race.Now == Race.State.Idle && !this.gameMenu) {
        this.race.Start();
        this.flight.Stop();
        this.walkStartOpen = request.Explore;
      }

      // Read before this frame's keys can close the panel, so the key that closes it is not also
      // taken by RaceKeys.
      var startOpen = this.walkStartOpen;
      if (this.walkStartOpen && keys != null && !this.gameMenu) {
        if (keys.enterKey.wasPressedThisFrame ||
            keys.numpadEnterKey.wasPressedThisFrame ||
            keys.spaceKey.wasPressedThisFrame ||
            Clicked(Menus.WalkStartButton)) {
          this.walkStartOpen = false;
          Menus.WalkStartButton = default;
        }
      }

      if (Ranked.Now && this.ready && this.race.Now == Race.State.Idle &&
          Time.unscaledTime >= this.studyEnds) {
        if (this.gameMenu) {
          this.CloseMenu();
        }

        this.race.Start();
        this.flight.Stop();
      }

      // Read before F7 can open it, for the same reason: the opening key is not also a race key.
      var openingJump = TestJump.Open;
      if (keys != null && keys.f7Key.wasPressedThisFrame && Dev.On &&
          !TestJump.Open && !toolOpen && this.ready && !this.gameMenu &&
          !Ranked.Now && !this.race.Stroll &&
          (this.race.Now == Race.State.Idle ||
           this.race.Now == Race.State.Running)) {
        if (this.flight.Active) {
          this.flight.Stop();
        }

        TestJump.Show(keys);
      } else if (TestJump.Open && keys != null &&
                 (this.gameMenu || this.race.Now == Race.State.Finished)) {
        TestJump.Close();
      } else if (TestJump.Open && keys != null) {
        this.TestJumpKeys(keys);
      }

      // While anything holds the view, Walk gets zero time and the map takes no input.
      var held = this.gameMenu || this.flight.Active || TestJump.Open ||
                 Snapshots.Open || this.walkStartOpen || toolOpen;
      if (!toolOpen) {
        if (this.gameMenu) {
          if (keys != null) {
            this.MenuInRace(keys);
          }
        } else if (!startOpen && !openingJump && !TestJump.Open) {
          this.RaceKeys(keys);
        }
      }
      if (!held) {
        this.mapView.Input(Time.deltaTime, this.yaw);
      }
      // A jump asked for by the map is always taken off, but is carried out only in dev mode,
      // outside ranked races, and when the race is idle or running. Outside a stroll it marks the
      // run as a test.
      if (this.mapView.JumpWanted is { } wanted) {
        var dest = wanted.Item1;
        var heading = wanted.Item2;
        this.mapView.JumpWanted = null;
        if (Dev.On && !Ranked.Now &&
            (this.race.Now == Race.State.Running ||
             this.race.Now == Race.State.Idle)) {
          this.race.Pos = this.pos = dest;
          if (heading is { } turned) {
            this.yaw = turned;
            this.pitch = 0;
          }

          this.plants.Update(this.pos, true);
          this.ShowGroundTiles(true);
          if (!this.race.Stroll) {
            this.testFinish = true;
          }

          this.lastJump = $"til x {dest.x:0} y {dest.y:0}   ";
        }
      }

      this.Walk(held ? 0 : Time.deltaTime, held || this.mapView.LessonDesk);
      if (this.flight.Active) {
        this.flight.Place(this.cam);
      }

      if (this.gameMenu && menus.Now == Menus.Page.Backdrops) {
        this.TopView(Time.unscaledDeltaTime);
      } else {
        this.topTime = -1f;
      }

      this.mapView.Moved(Time.deltaTime);

      // resultKept makes this block run once per finished race.
      if (this.race.Now == Race.State.Finished && !this.resultKept) {
        this.resultKept = true;
        if (request.Vandring && !request.Explore &&
            !request.Kompass && !settings.VandringDone) {
          settings.VandringDone = true;
          settings.Save();
        }

        if (request.Kompass && !settings.KompassDone) {
          settings.KompassDone = true;
          settings.Save();
        }

        if (this.race.Topptur && !settings.ToppturDone) {
          settings.ToppturDone = true;
          settings.Save();
        }

        // Mastery counts only runs that were not moved on by a test key; the flags in settings are
        // set even for test runs.
        if (!this.testFinish) {
          if (request.Vandring && !request.Explore &&
              !request.Kompass) {
            Mastery.Vandring();
          }

          if (request.Kompass) {
            Mastery.Kompass();
          }

          if (this.race.Topptur) {
            Mastery.Topptur();
          }

          if (!this.race.Topptur && !this.race.Stroll && !this.race.Dnf) {
            Mastery.Finished(request.Seed,
                this.course.Spec,
                this.course.Controls.Count,
                MapView.Realistic,
                this.race.Cheats,
                this.race.TotalScores().Item1,
                request.Own != null);
          }
        }

        if (this.race.Topptur) {
          Menus.ToppturBest = Menus.ToppturRecords.Best;
          Menus.ToppturTest = this.testFinish;
          if (!this.testFinish) {
            // Topptur runs are kept in their own records instead of the results store.
            Menus.ToppturRecords.Add(new ToppturRun(DateTime.Now,
                101, 5, 31, this.race.Time, this.race.Splits.ToArray()));
          }

          Menus.ToppturCount = Menus.ToppturRecords.Count;
        } else if (!this.race.Stroll) {
          lastResult = RunResult.From(this.course.Spec,
              this.course,
              request.Seed,
              this.race.ResultTime,
              this.race.Cheats,
              this.race.ResultTotal,
              request.Course,
              this.race.ChosenPace,
              this.race.NormSplits.ToArray(),
              this.race.TimeScores(),
              this.race.Played,
              MapView.Realistic,
              this.race.Dnf,
              request.Ranked == null
                  ? Menus.RunnerName
                  : Menus.SteamName());
          // A DNF waits for the runner to answer the keep prompt; a test run is never kept.
          if (this.race.Dnf) {
            this.askKeep = true;
          } else if (!this.testFinish) {
            this.KeepResult();
          }

          if (Ranked.Now && !this.race.Dnf) {
            this.askPublish = true;
            this.publishBoard = request.Ranked.Board;
            this.publishTitle = request.Ranked.FullTitle + " · Gaming";
            this.publishTotal = this.race.ResultTotal;
            this.publishName = Menus.SteamName();
          }
        }
      }

      // The drone flight keeps a least sight of 280 so the course stays visible through weather.
      this.weatherView.LeastSight = this.flight.Active ? 280 : 0;
      this.weatherView.Show(this.race.Sky, Time.deltaTime, !this.gameMenu &&
                            this.race.Now != Race.State.Paused);
      // Footprints are laid only once the snow cover passes 5%; otherwise they get 0.
      this.footprints.Update(this.race.Pos,
          this.weatherView.SnowCover > 0.05f
              ? this.weatherView.SnowFallen
              : 0f);
      // The sound's speed reaches 1 at 1.4 times the top speed in forest.
      this.forestSound.Set(this.world,
          this.pos,
          this.race.Sky.Rain,
          this.race.Now == Race.State.Running,
          Mathf.Clamp01(this.race.SpeedNow / (Race.TopSpeed *
                                              World.Speed(Ground.Forest) * 1.4f)));
      this.ShowGroundTiles(false);
      if (this.alps != null) {
        this.alps.position = new Vector3(0,
            this.cam.transform.position.y,
            0);
      }

      if (this.DarkSky == Weather.Kind.Sunrise && !this.BackdropView) {
        this.SunOverScenery();
      }

      Stillness.View = this.race.AtView;
      Stillness.Update(this.cam.transform, Time.unscaledDeltaTime);
      this.CalmFrames(keys);
      if (this.flight.Active) {
        this.farShadows = false;
      } else if ((Stillness.ViewExtra > FineReach) != this.farShadows) {
        this.farShadows = !this.farShadows;
        Quality.ViewShadows(this.farShadows);
      }
      this.plants.Update(this.pos, false);
      var (near, far) = Quality.GroundDetail;
      // Ground detail reaches further by the same extra that Stillness gives the view.
      this.groundMat.SetFloat("_DetailNear", near + Stillness.Extra);
      this.groundMat.SetFloat("_DetailFar", far + Stillness.Extra);
      this.sunBake?.Follow(RenderSettings.sun);
      this.forest.Draw(this.cam);
      this.boulders.Draw();
      this.scree.Draw(this.cam);
      this.bankStones?.Draw(this.cam);
      this.cliffs.Draw(this.cam.transform.position);
      this.footprints.Draw();
      this.things.Draw(this.cam.transform.position);
      this.powerLines?.Draw(this.cam.transform.position);
      // The plants last, so their transparent pixels composite on what has been drawn.
      this.plants.Draw();
    }

    /// <summary>
    /// F5, or G without Ctrl: go on.
    /// </summary>
    private static bool GoKey(Keyboard k) {
      // G with Ctrl is left to the jump keys.
      return k.f5Key.wasPressedThisFrame ||
             (k.gKey.wasPressedThisFrame && !k.ctrlKey.isPressed);
    }

    /// <summary>
    /// Whether the mouse pressed a rectangle of the game's own art, in screen pixels.
    /// </summary>
    private static bool Clicked(Rect r) {
      var mouse = Mouse.current;
      // A rectangle with no width is a button not drawn this frame, since DrawScreen sets such
      // rectangles to zero before drawing. A locked cursor never clicks.
      if (r.width <= 0 || mouse == null || Cursor.lockState == CursorLockMode.Locked) {
        return false;
      }

      var p = mouse.position.ReadValue();
      // Screen pixels are turned into the art's 1080-high space, with y going down: with
      // MapView.Ui = 1, the point (1000, 400) becomes (1000, 680).
      if (!r.Contains(new Vector2(p.x / MapView.Ui, 1080 - p.y / MapView.Ui))) {
        return false;
      }

      // Hover alone is reported to Pointer, even when nothing is pressed.
      Pointer.Over();
      return mouse.leftButton.wasPressedThisFrame;
    }

    private void RaceKeys(Keyboard keys) {
      // During a drone flight its keys take over; once the race leaves Idle, the flight is
      // stopped.
      if (this.flight.Active) {
        if (this.race.Now != Race.State.Idle) {
          this.flight.Stop();
          return;
        }

        if (keys != null) {
          this.flight.Keys(keys, Time.unscaledDeltaTime);
        }

        return;
      }

      if (Clicked(MapView.KeysButton) || Clicked(MapView.KeysPanel)) {
        this.mapView.KeysOpen = !this.mapView.KeysOpen;
        return;
      }

      if (Clicked(MapView.PaniniButton)) {
        Panini.Toggle();
        return;
      }

      if (!Ranked.Now && Clicked(MapView.WeatherButton)) {
        this.OpenGameMenu(this.race.Now);
        menus.OpenQuickWeather();
        return;
      }

      if (Clicked(MapView.CompassBar)) {
        this.mapView.ToggleCompassBar();
        return;
      }

      // Whether a DNF is kept is asked once, before anything else moves.
      if (this.askKeep && this.race.Now == Race.State.Finished) {
        var yes = Clicked(Menus.KeepYes) ||
                  keys != null && (keys.enterKey.wasPressedThisFrame ||
                                   keys.numpadEnterKey.wasPressedThisFrame ||
                                   keys.jKey.wasPressedThisFrame);
        var no = Clicked(Menus.KeepNo) ||
                 keys != null && (keys.escapeKey.wasPressedThisFrame ||
                                  keys.nKey.wasPressedThisFrame);
        if (yes) {
          this.KeepResult();
        }

        if (yes || no) {
          this.askKeep = false;
        }

        if (no) {
          menus.OpenMain();
          this.NewCourse(null);
        }

        return;
      }

      // So is publishing: only when Steam knows the runner.
      if (this.askPublish && this.race.Now == Race.State.Finished) {
        var yes = Clicked(Menus.PublishYes) ||
                  keys != null && (keys.enterKey.wasPressedThisFrame ||
                                   keys.numpadEnterKey.wasPressedThisFrame ||
                                   keys.jKey.wasPressedThisFrame);
        var no = Clicked(Menus.PublishNo) ||
                 keys != null && (keys.escapeKey.wasPressedThisFrame ||
                                  keys.nKey.wasPressedThisFrame);
        // Sending needs a known runner name; a yes without one gives the same outcome as a no,
        // with a message that the time is only kept locally.
        if (yes && this.publishName != null) {
          SteamBoard.Send(this.publishBoard, this.publishTitle, this.publishTotal);
        } else if (yes || no) {
          SteamBoard.Clear();
          SteamBoard.Title = this.publishTitle;
          SteamBoard.Status = this.publishName == null
              ? Lang.T(
                  "Steam er ikke tilkoblet – tiden er bare lagret her.",
                  "Steam is not connected – the time is only kept here.",
                  "Steam är inte anslutet – tiden sparas bara här.")
              : Lang.T("Ikke publisert – tiden er bare lagret her.",
                  "Not published – the time is only kept here.",
                  "Inte publicerad – tiden sparas bara här.");
        }

        if (yes || no) {
          this.askPublish = false;
        }

        return;
      }

      // The finish talk takes all keys until it is closed.
      if (this.race.Now == Race.State.Finished &&
          Menus.TalkUp(this.race, lastResult) != null) {
        if (Clicked(Menus.TalkButton) ||
            keys != null && (keys.enterKey.wasPressedThisFrame ||
                             keys.numpadEnterKey.wasPressedThisFrame ||
                             keys.escapeKey.wasPressedThisFrame ||
                             keys.spaceKey.wasPressedThisFrame)) {
          Menus.CloseTalk(this.race);
        }

        return;
      }

      // A click on one of the game's buttons is not a look around.
      var clicked = Clicked(Menus.ReviewButton) || Clicked(Menus.ContinueButton) ||
                    Clicked(Menus.MainMenuButton) || Clicked(Menus.ResultsButton) ||
                    Clicked(Menus.RerunButton) || Clicked(Menus.ReturnButton);
      if (Clicked(Menus.TrailOffButton)) {
        this.race.SetTrail(false);
        this.mapView.Notice(Lang.T(
                "Det gule sporet tegnes ikke videre herfra, som i et ekte løp uten GPS. T viser det igjen.",
                "The yellow trail is not drawn on from here, as in a real race without GPS. T shows it again.",
                "Det gula spåret ritas inte vidare härifrån, som i ett riktigt lopp utan GPS. T visar det igen."),
            3f);
        clicked = true;
      }

      if (Clicked(Menus.GuideLink)) {
        Menus.GuideHidden = !Menus.GuideHidden;
        clicked = true;
      }

      if (Clicked(Menus.GoArrow)) {
        this.goClicked = true;
        this.mapView.SetOff();
        clicked = true;
      }

      var legClicked = this.race.Now == Race.State.Finished
          ? Array.FindIndex(Menus.ResultRows, Clicked)
          : -1;
      if (legClicked >= 0) {
        this.mapView.ShowLeg(legClicked);
        clicked = true;
      }

      if (!clicked) {
        this.Look();
      }

      if (keys == null) {
        return;
      }

      var ctrl = keys.ctrlKey.isPressed;
      // Plain R reruns or returns, because Ctrl+R is one of the jump keys.
      if (this.race.Rerunning) {
        if (!ctrl && keys.rKey.wasPressedThisFrame || Clicked(Menus.ReturnButton)) {
          this.race.EndRerun();
        }
      } else if (this.race.CanRerun) {
        if (!ctrl && keys.rKey.wasPressedThisFrame || Clicked(Menus.RerunButton)) {
          this.race.StartRerun();
          return;
        }
      }

      // While reviewing, Enter, S, Escape or the button end the review, and nothing else runs.
      if (this.race.Now == Race.State.Review) {
        if (keys.enterKey.wasPressedThisFrame ||
            keys.numpadEnterKey.wasPressedThisFrame ||
            keys.sKey.wasPressedThisFrame ||
            keys.escapeKey.wasPressedThisFrame || Clicked(Menus.ContinueButton)) {
          this.race.Review(false);
        }

        return;
      }

      if (this.race.CanReview) {
        if (keys.sKey.wasPressedThisFrame || Clicked(Menus.ReviewButton)) {
          this.race.Review(true);
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
          return;
        }
      }

      // The drone flies only before the start, on a made course.
      if (Menus.DroneFlightOn && this.race.Now == Race.State.Idle && this.ready &&
          request != null) {
        if (keys.fKey.wasPressedThisFrame || Clicked(Menus.FlyButton)) {
          MapView.DroneSeen = true;
          this.flight.TakeOff(this.course,
              (x, y) => this.world.Height(x, y));
          return;
        }
      }

      if (keys.enterKey.wasPressedThisFrame ||
          keys.numpadEnterKey.wasPressedThisFrame) {
        if (this.race.Now == Race.State.Idle) {
          this.race.Start();
          this.flight.Stop();
        }
      }

      // The flag and the mastery for Explore are set each frame once all places are found; a Tur
      // does not count.
      if (this.race.Explore && this.race.AllPlacesFound &&
          !settings.ExploreDone && !request.Tur) {
        settings.ExploreDone = true;
        settings.Save();
      }

      if (this.race.Explore && this.race.AllPlacesFound && !request.Tur) {
        Mastery.Explore();
      }

      // Leaving the lesson counts as Kompass done and goes to the demo page.
      if (this.mapView.LessonQuit) {
        this.mapView.LessonQuit = false;
        if (!settings.KompassDone) {
          settings.KompassDone = true;
          settings.Save();
        }
        Mastery.Kompass();

        menus.Open(Menus.Page.Demo);
        this.NewCourse(null);
        return;
      }

      // After all places are found, Go ends the walk and opens the page it came from.
      if (this.race.Explore && this.race.AllPlacesFound && this.race.AwaitGo) {
        if (this.goClicked || GoKey(keys)) {
          this.goClicked = false;
          menus.Open(request.Tur ? Menus.Page.Tur : Menus.Page.VandringKart);
          this.NewCourse(null);
          return;
        }
      }

      if (this.race.Now == Race.State.Finished && lastResult != null && !this.race.Stroll &&
          !this.race.Topptur) {
        if (!ctrl && keys.rKey.wasPressedThisFrame || Clicked(Menus.ResultsButton)) {
          menus.OpenResults(lastResult);
          this.NewCourse(null);
          return;
        }
      }

      if (this.race.Now == Race.State.Finished) {
        if (!ctrl && keys.mKey.wasPressedThisFrame || Clicked(Menus.MainMenuButton)) {
          menus.OpenMain();
          this.NewCourse(null);
          return;
        }
      }

      // A paused race takes its own menu keys here, unless the game menu is open.
      if (this.race.Now != Race.State.Paused) {
        Menus.PauseRow = 0;
      } else if (!this.gameMenu && this.PauseKeys(keys)) {
        return;
      }

      if (!ctrl) {
        var state = this.race.Now;
        if (keys.mKey.wasPressedThisFrame &&
            (state is Race.State.Running or Race.State.Paused or Race.State.Idle)) {
          this.OpenGameMenu(state);
          return;
        }

        // In the editor with a demo picture, F12 takes the picture instead, so it opens the jump
        // page only elsewhere.
        if (keys.f12Key.wasPressedThisFrame && Dev.On && !Ranked.Now &&
            (!Application.isEditor || this.DemoNumber <= 0) &&
            (state is Race.State.Running or Race.State.Paused or Race.State.Idle)) {
          this.OpenGameMenu(state);
          menus.Open(Menus.Page.Jump);
          return;
        }
      }

      // Outside running, pausing and roaming, a locked cursor is freed.
      if (this.race.Now != Race.State.Running &&
          this.race.Now != Race.State.Paused && !this.race.Roaming &&
          Cursor.lockState == CursorLockMode.Locked) {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
      }

      if (keys.f9Key.wasPressedThisFrame && this.ready && Dev.On) {
        // Shift with F9 sends Topptur to the summit instead of the next viewpoint.
        this.FinishTest(keys.shiftKey.isPressed);
      }

      // F3 turns the plants' shade in hollows on and off.
      if (keys != null && keys.f3Key.wasPressedThisFrame) {
        // Global for every plant shader; the default of 1 is set in Start.
        this.plantOcclusion = this.plantOcclusion > 0.5f ? 0 : 1;
        Shader.SetGlobalFloat("_PlantOcclusion", this.plantOcclusion);
        this.lastJump = this.plantOcclusion > 0.5f
            ? "planter: skygge i kroker PÅ   "
            : "planter: skygge i kroker AV   ";
      }

      if (ctrl && (keys.upArrowKey.wasPressedThisFrame ||
                   keys.downArrowKey.wasPressedThisFrame)) {
        // In ranked races the pace cannot change, so a message explains this instead.
        if (Ranked.Now) {
          this.race.Flash(Lang.T("Farten er låst på " +
                                 Race.Times(150) +
                                 " i en Steam-konkurranse. Her merker du hva et dårlig veivalg gjennom tungt terreng koster.",
                  "The speed is locked at " + Race.Times(150) +
                  " in a Steam race. Here you feel what a poor route choice through rough terrain costs.",
                  "Farten är låst på " + Race.Times(150) +
                  " i en Steam-tävling. Här känner du vad ett dåligt vägval genom tung terräng kostar."),
              6d);
        } else {
          // The race's pace is copied into settings first, so the step starts from the pace in
          // use.
          settings.PaceSeconds = this.race.PaceSeconds;
          Menus.StepPace(settings, keys.upArrowKey.wasPressedThisFrame ? 1 : -1);
          this.race.PaceSeconds = settings.PaceSeconds;
          this.paceShownAt = Time.unscaledTime;
        }
      }

      // The jumps take the runner elsewhere on the map, so there are none in a ranked race.
      for (var i = 0; ctrl && !Ranked.Now && i < JumpKeys.Length; i++) {
        if (keys[JumpKeys[i]].wasPressedThisFrame) {
          this.Jump(i);
        }
      }

      if (ctrl && !Ranked.Now && keys.mKey.wasPressedThisFrame) {
        this.Jump(JumpKeys.Length);
      }

      if (ctrl && !Ranked.Now && keys.fKey.wasPressedThisFrame) {
        // Jumps to the kind named "stryk".
        this.Jump(Array.FindIndex(this.jumps, j => j.Name == "stryk"));
      }
    }

    /// <summary>
    /// Whether the snapshot box is open this frame, taking its keys while open and its one key
    /// otherwise.
    /// </summary>
    private bool SnapshotFrame(Keyboard keys) {
      // F11 opens the box by first grabbing the screen; while it is open, its own keys are handled
      // and the race takes none.
      var open = Snapshots.Open;
      if (keys == null) {
        return open;
      }

      if (!open && keys.f11Key.wasPressedThisFrame && Dev.On &&
          !TestJump.Open && !this.takingSnapshot) {
        if (this.flight.Active) {
          this.flight.Stop();
        }
        this.StartCoroutine(this.GrabForSnapshot());
        return true;
      }

      if (open) {
        this.SnapshotKeys(keys);
      }

      return open;
    }

    /// <summary>
    /// A picture has a place only in a ready race, not in the menu, on a loading screen or in a
    /// replay.
    /// </summary>
    private bool SnapshotHasPlace => this.screen != View.Menu && this.world != null &&
                                     this.ready && this.race != null &&
                                     request != null &&
                                     request.Runs == null;

    /// <summary>
    /// The keys of the open box, and what they ask to be done.
    /// </summary>
    private void SnapshotKeys(Keyboard keys) {
      switch (Snapshots.Keys(keys)) {
        case Snapshots.Act.Take:
          this.StartCoroutine(this.TakeSnapshot(Snapshots.TakeName,
              Snapshots.TakeFile,
              Snapshots.TakeWithGui));
          break;
        case Snapshots.Act.GoTo:
          this.GoToSnapshot(Snapshots.Chosen);
          break;
      }
    }

    /// <summary>
    /// A name for the picture: the place and the map's name, cut to the card's room.
    /// </summary>
    private string SnapshotName() {
      // Without a place, the picture is named after the screen it shows.
      if (!this.SnapshotHasPlace) {
        return this.screen != View.Menu
            ? Lang.T("Lasteskjerm", "Loading screen", "Laddningsskärm")
            : Lang.T("Meny", "Menu", "Meny");
      }

      var g = this.GroundAtCentre();
      var raw = this.world.PlaceName(g.x, g.y);
      var map = request.Topptur ? "Topptur" : Maps.Name(request.Seed);
      var name = raw + ", " + map;
      // Cut to 26 characters without a trailing space or comma; for example "Nordre myr, " would
      // end as "Nordre myr".
      if (name.Length <= 26) {
        return name;
      }

      return name.Substring(0, 26).TrimEnd(' ', ',');
    }

    /// <summary>
    /// The recipe of the running map at where the eye is, as it is kept with the picture; a menu or
    /// a loading screen keeps what exists without a position.
    /// </summary>
    private Snapshot SnapshotHere(string name, string file) {
      // A picture without a place keeps only the screen, weather, backdrop and quality.
      if (!this.SnapshotHasPlace) {
        var map = this.screen == View.Menu
            ? Lang.T("Meny", "Menu", "Meny")
            : request?.Runs != null
                ? Lang.T("Visning av løp", "A run shown", "Visning av lopp")
                : Lang.T("Lasteskjerm", "Loading screen", "Laddningsskärm");
        return new Snapshot {
            Name = name,
            File = file,
            Map = map,
            NoPlace = true,
            Weather = Menus.WeatherChoiceNow(settings),
            Backdrop = menus.BackdropShown,
            Quality = (int)Quality.Now,
            When = DateTime.Now,
        };
      }

      var spec = request.Spec;
      return new Snapshot {
          Name = name,
          File = file,
          Map = request.Topptur ? "Topptur" : Maps.Name(request.Seed),
          Seed = request.Seed,
          Course = request.Course,
          Type = spec.Type.ToString(),
          Target = spec.Target,
          Controls = spec.Controls,
          Level = spec.Level.ToString(),
          Rules = request.Rules,
          Stroll = request.Stroll,
          Vandring = request.Vandring,
          NoCompass = request.NoCompass,
          Explore = request.Explore,
          Tur = request.Tur,
          Kompass = request.Kompass,
          Topptur = request.Topptur,
          X = this.pos.x,
          Y = this.pos.y,
          Ground = this.world.Height(this.pos.x, this.pos.y),
          Yaw = this.yaw,
          Pitch = this.pitch,
          Weather = request.Ranked == null
              ? Menus.WeatherChoiceNow(settings)
              : request.Ranked.Weather?.ToString() ?? "Random",
          Backdrop = menus.BackdropShown,
          Quality = (int)Quality.Now,
          When = DateTime.Now,
          MapVersion = 31,
      };
    }

    /// <summary>
    /// Takes the picture without the GUI and with it, then opens the box with both.
    /// </summary>
    private IEnumerator GrabForSnapshot() {
      // The place is recorded before the first capture, so the recipe matches the view being
      // captured.
      this.takingSnapshot = true;
      var place = this.SnapshotHere("", "");
      Texture2D plain = null;
      if (this.SnapshotHasPlace) {
        // The first capture is without the GUI. hideGui stops OnGUI, and waiting for the end of
        // the frame makes sure the frame is drawn before capturing.
        this.hideGui = true;
        yield return new WaitForEndOfFrame();
        plain = ScreenCapture.CaptureScreenshotAsTexture();
        this.hideGui = false;
        yield return null;   // one frame with the GUI back before the next capture
      }

      yield return new WaitForEndOfFrame();
      var pixels = ScreenCapture.CaptureScreenshotAsTexture();
      // Without a place there is one capture, used as both pictures.
      if (plain == null) {
        plain = pixels;
      }
      this.takingSnapshot = false;
      if (Keyboard.current != null) {
        // The box takes the textures; when there is no keyboard to hand them to, they are
        // destroyed here.
        Snapshots.ShowFresh(Keyboard.current, plain, pixels, place);
      } else {
        Destroy(plain);
        if (pixels != plain) {
          Destroy(pixels);
        }
      }
    }

    /// <summary>
    /// Saves the picture and its recipe, and tells the box how it went.
    /// </summary>
    private IEnumerator TakeSnapshot(string name, string file, bool withGui) {
      this.takingSnapshot = true;
      var fresh = withGui ? Snapshots.FreshGui : Snapshots.FreshPlain;
      // A picture already grabbed when the box opened is used with its recipe; otherwise one is
      // taken now, without the GUI unless asked.
      var shot = fresh != null && Snapshots.FreshPlace != null ? Snapshots.FreshPlace : this.SnapshotHere(name, file);
      shot.Name = name;
      shot.File = file;
      shot.WithGui = withGui;
      shot.ClassId = Snapshots.TakeClass;
      shot.Index = Snapshots.TakeIndex;
      shot.Description = Snapshots.TakeDescription;
      var image = fresh;
      if (fresh == null) {
        this.hideGui = !withGui;
        yield return new WaitForEndOfFrame();
        image = ScreenCapture.CaptureScreenshotAsTexture();
        this.hideGui = false;
      }

      string message;
      var failed = false;
      try {
        var folder = Snapshots.Folder;
        // Any failure in writing is shown in the box instead of thrown, so takingSnapshot is
        // always cleared below.
        Directory.CreateDirectory(folder);
        shot.PixelsW = image.width;
        shot.PixelsH = image.height;
        File.WriteAllBytes(shot.Png(folder), image.EncodeToPNG());
        shot.Save(folder);
        message = Lang.T("Lagret: " + name, "Saved: " + name, "Sparad: " + name);
        if (MapSymbols.Refresh(shot.File,
                Snapshots.ClassName(shot.ClassId),
                image)) {
          message += Lang.T(" – også i Kartsymboler",
              " – also in Map symbols",
              " – även i Kartsymboler");
        }
        Debug.Log($"GameOrient: reklamebilde lagret" +
                  $" ({image.width} × {image.height}): {shot.Png(folder)}");
      } catch (Exception error) {
        message = error.Message;
        failed = true;
        Debug.LogException(error);
      }

      // Only a texture captured here is destroyed; fresh ones stay owned by the box until
      // Snapshots.Forget.
      if (image != fresh) {
        Destroy(image);
      }

      Snapshots.Forget();
      this.takingSnapshot = false;
      if (Keyboard.current != null) {
        Snapshots.Taken(Keyboard.current, file, message, failed);
      }
    }

    /// <summary>
    /// Goes to the picture's place: on the running course when it is the same one, otherwise by
    /// making its course anew with the settings it was taken under.
    /// </summary>
    private void GoToSnapshot(Snapshot s) {
      // Pictures taken on a menu or loading screen carry no position.
      if (s == null || s.NoPlace) {
        return;  // a menu or loading-screen picture has no place
      }

      var oldWeather = Menus.WeatherChoiceNow(settings);
      var oldBackdrop = menus.BackdropShown;
      // The picture's weather, backdrop and quality become the settings and are saved, even if the
      // course must be made again.
      if (!string.IsNullOrEmpty(s.Weather)) {
        settings.WeatherChoice = s.Weather;
      }

      settings.Backdrop = s.Backdrop;
      settings.Save();
      var qualityChanged = s.Quality >= 0 && s.Quality != (int)Quality.Now;
      if (qualityChanged) {
        Quality.Now = (Quality.Level)s.Quality;
      }

      // The current scene can be reused only for the same map, course and mode, with unchanged
      // quality, outside a ranked race; then only the weather and the view are updated.
      if (request != null && request.Ranked == null &&
          !qualityChanged &&
          request.Topptur == s.Topptur &&
          request.Seed == s.Seed && request.Course == s.Course &&
          request.Stroll == s.Stroll &&
          request.Explore == s.Explore &&
          request.Vandring == s.Vandring) {
        if (Menus.WeatherChoiceNow(settings) != oldWeather) {
          this.race.SetWeather(this.RaceWeather());
          this.weatherView.ClearSnow();
          this.skyName = null;
          this.footprints?.Clear();
        }
        if (Menus.WeatherChoiceNow(settings) != oldWeather ||
            menus.BackdropShown != oldBackdrop) {
          this.ShowMountains();
        }

        this.pos = this.race.Pos = new Vector2(s.X, s.Y);
        this.yaw = s.Yaw;
        this.pitch = s.Pitch;
        this.plants.Update(this.pos, true);
        this.ShowGroundTiles(true);
        this.lastJump = "til «" + s.Name + "»   ";
        this.ArriveFromSnapshot();
        return;
      }

      // Names that no longer parse fall back to a middle course at the default level.
      var type = Enum.TryParse<CourseType>(s.Type, out var t) ? t : CourseType.Middle;
      var level = Enum.TryParse<Difficulty>(s.Level, out var l) ? l : Difficulty.Default;
      var spec = s.Kompass ? Menus.KompassSpec
          : s.Vandring ? Menus.VandringSpec
          : s.Topptur ? CourseSpec.Middle
          : type == CourseType.Custom
              ? CourseSpec.Custom(s.Target / 1000f, s.Controls, level)
              : CourseSpec.Preset(type, level);
      // Kept static, so Update applies it after the reload once the new scene is built.
      goTo = (new Vector2(s.X, s.Y), s.Yaw, s.Pitch);
      this.NewCourse(new Request {
          Spec = spec,
          Seed = s.Seed,
          Course = s.Course,
          Stroll = s.Stroll,
          Vandring = s.Vandring,
          NoCompass = s.NoCompass,
          Explore = s.Explore,
          Tur = s.Tur,
          Kompass = s.Kompass,
          Topptur = s.Topptur,
          Rules = s.Rules > 0 ? s.Rules : 8,
      });
    }

    /// <summary>
    /// Starts the run where the picture was taken, without waiting for Go.
    /// </summary>
    private void ArriveFromSnapshot() {
      // The run starts at once, without waiting for Go, and the map is hidden on arrival.
      if (this.race.Now == Race.State.Idle) {
        this.race.Start();
        this.flight.Stop();
      }

      this.race.AwaitGo = false;
      this.mapView.HideOnArrival();
    }

    /// <summary>
    /// Finishes the run for a test (on Topptur, the next climb); such a run is not kept.
    /// </summary>
    private void FinishTest(bool summit) {
      // On Topptur the climb moves on instead of the run finishing; both count as tests and are
      // never saved.
      if (this.race.Topptur) {
        this.race.ClimbForTest(summit);
        this.testFinish = true;
        this.lastJump = summit
            ? "til toppen (test)   "
            : "neste utsiktspunkt (test)   ";
        return;
      }

      this.race.FinishForTest();
      this.testFinish = true;
      this.lastJump = "testløp fullført   ";
    }

    /// <summary>
    /// Saves the finished run with its map and routes.
    /// </summary>
    private void KeepResult() {
      // Saved with the map picture task and each leg's routes and times, next to the course's
      // fastest routes.
      results.Add(lastResult);
      RunMaps.Save(this.runMap, results.MapFolder, lastResult);
      RunMaps.SaveRoutes(results.MapFolder,
          lastResult,
          this.race.LegRoutes,
          this.race.LegTimes,
          this.course.FastestRoutes);
    }

    /// <summary>Moves the runner to the control chosen in the test jump box.</summary>
    private void TestJumpKeys(Keyboard keys) {
      // TestJump returns −1 until a choice is made; a choice equal to the control count means the
      // finish.
      var choice =
          TestJump.Keys(keys, this.race.Next, this.course.Controls.Count);
      if (choice < 0) {
        return;
      }

      this.race.RunToForTest(choice);
      this.testFinish = true;
      this.pos = this.race.Pos;
      var pts = new List<PointF>(this.course.Points());
      if (this.race.Next + 1 < pts.Count) {
        var dx = pts[this.race.Next + 1].X - pts[this.race.Next].X;
        var dz = pts[this.race.Next + 1].Y - pts[this.race.Next].Y;
        // Faces the next leg; the +360 and % 360 keep the yaw between 0 and 360, so a leg heading
        // to map west gives atan2(−1, 0) = −90, which becomes 270.
        this.yaw = (Mathf.Atan2(dx, -dz) * Mathf.Rad2Deg + 360) % 360;
        this.pitch = 0;
      }

      this.plants.Update(this.pos, true);
      this.ShowGroundTiles(true);
      this.lastJump = choice >= this.course.Controls.Count
          ? "til mål (test)   "
          : $"til post {choice + 1} (test)   ";
    }

    /// <summary>
    /// Each name is capitalized and marked when the map has none; the last entry is the pond view,
    /// in the same order Jump uses.
    /// </summary>
    private string[] JumpKinds() {
      var kinds = new List<string>();
      foreach (var j in this.jumps) {
        kinds.Add(char.ToUpper(j.Name[0]) + j.Name.Substring(1) +
                  (j.Count == 0 ? " (ingen på dette kartet)" : ""));
      }

      kinds.Add("Matterhorn i tjern");
      return kinds.ToArray();
    }

    /// <summary>
    /// Where the eye looks at the ground; 15 m ahead when the look never meets it.
    /// </summary>
    private Vector2 GroundAtCentre() {
      var c = this.cam.transform.position;
      var fwd = this.cam.transform.forward;
      // Marches from the eye in 0.5 m steps up to FineReach (300 m) and stops at the first point
      // under the ground.
      for (var s = 1f; s < FineReach; s += 0.5f) {
        var at = c + fwd * s;
        if (at.y <= this.world.Height(at.x, -at.z)) {
          return new Vector2(at.x, -at.z);
        }
      }

      var rad = this.yaw * Mathf.Deg2Rad;
      return this.pos + new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)) * 15f;
    }

    /// <summary>
    /// Takes the runner to the next spot of the given kind; the last kind is the west shores of
    /// the ponds, looking east.
    /// </summary>
    private string Jump(int kind) {
      // The last kind steps through the pond west shores in their order, looking east and 8° down.
      if (kind == this.jumps.Length) {
        if (this.eastViews.Count == 0) {
          return this.lastJump = "ingen tjern   ";
        }

        this.eastView = (this.eastView + 1) % this.eastViews.Count;
        this.pos = this.race.Pos = this.eastViews[this.eastView];
        this.yaw = 90;
        this.pitch = -8;
        this.plants.Update(this.pos, true);
        return this.lastJump =
            $"Matterhorn i tjern {this.eastView + 1} av {this.eastViews.Count}   ";
      }

      // Each kind's Next picks its spot from the current position; a kind with no spots only
      // reports this.
      var spot = this.jumps[kind].Next(this.pos);
      if (spot == null) {
        return this.lastJump = $"ingen {this.jumps[kind].Name}   ";
      }

      this.pos = this.race.Pos = spot.Value.At;
      this.yaw = spot.Value.Yaw;
      this.pitch = spot.Value.Pitch;
      this.plants.Update(this.pos, true);
      return this.lastJump =
          $"{this.jumps[kind].Name} {this.jumps[kind].Seen} av {this.jumps[kind].Count}   ";
    }

    /// <summary>
    /// What the menu chose, as a request.
    /// </summary>
    private Request NewRequest(int seed) {
      // Checked in this order: Topptur, Kompass, the two Vandring pages, the free stroll, then a
      // race, which is an own course, an ordinary course or a ranked one. seed is the number
      // chosen on the menu.
      if (menus.Now == Menus.Page.Topptur) {
        return new Request {
            Spec = CourseSpec.Middle,
            Seed = seed,
            Course = DemoCourse,
            Topptur = true,
        };
      }

      if (menus.Now == Menus.Page.Kompass) {
        return new Request {
            Spec = Menus.KompassSpec,
            Seed = seed,
            Course = 2,
            Stroll = true,
            Vandring = true,
            Kompass = true,
        };
      }

      if (menus.Now == Menus.Page.Vandring ||
          menus.Now == Menus.Page.VandringKart) {
        return new Request {
            Spec = Menus.VandringSpec,
            Seed = seed,
            Course = DemoCourse,
            Stroll = true,
            Vandring = true,
            NoCompass = menus.Now == Menus.Page.VandringKart,
            Explore = menus.Now == Menus.Page.VandringKart,
        };
      }

      if (menus.Stroll) {
        return new Request {
            Spec = Menus.VandringSpec,
            Seed = seed,
            Course = DemoCourse,
            Stroll = true,
            Vandring = true,
            NoCompass = true,
            Explore = true,
            Tur = true,
        };
      }

      var ranked = menus.RankedChoice;
      // Without a ranked choice, a dragged course wins over the chosen kind; a ranked choice
      // brings its own map and course.
      if (ranked == null) {
        var picked = menus.PickedOwn;
        // A course dragged on the map.
        if (picked != null) {
          return new Request {
              Spec = CourseSpec.Own(picked),
              Seed = seed,
              Course = Course.OwnNumber(picked),
              Own = new List<PointF>(picked),
          };
        }

        return new Request {
            Spec = menus.Spec,
            Seed = seed,
            Course = SharedCourse(seed, menus.Spec),
            Stroll = menus.Stroll,
        };
      }

      return new Request {
          Spec = ranked.Spec,
          Seed = ranked.Seed,
          Course = ranked.Course,
          Ranked = ranked,
      };
    }

    /// <summary>
    /// The same run again: its own map, course and rules.
    /// </summary>
    private static Request AgainRequest(RunResult x) {
      return new Request {
          Spec = SpecOf(x),
          Seed = x.Seed,
          Course = x.Course,
          Rules = x.Rules,
          Own = OwnPoints(x),
      };
    }

    /// <summary>
    /// The course number of a map and course kind, shared by the runners on this machine until one
    /// of them runs it a second time.
    /// </summary>
    private static int SharedCourse(int seed, CourseSpec spec) {
      // PlayerPrefs holds one entry of three lines: map and kind, course number, and the
      // tab-separated runners who have got it.
      var key = $"{seed}|{spec}";
      var runner = Menus.RunnerName ?? "";
      var saved = PlayerPrefs.GetString("GameOrient.DeltLoype", "").
          Split('\n');
      // For example "7|Middle\n42\nAnna" gives Bert course 42 and adds him; Anna asking again, or
      // another map or kind, gets a new number.
      if (saved.Length >= 3 && saved[0] == key && int.TryParse(saved[1], out var course)) {
        var runners = new List<string>(saved[2].Split('\t'));
        if (!runners.Contains(runner)) {
          runners.Add(runner);
          PlayerPrefs.SetString("GameOrient.DeltLoype",
              key + "\n" + course + "\n" + string.Join("\t", runners));
          PlayerPrefs.Save();
          return course;
        }
      }

      // A new map, or a runner who has run it: a new course number.
      var number = NewCourseNumber();
      PlayerPrefs.SetString("GameOrient.DeltLoype", key + "\n" + number + "\n" + runner);
      PlayerPrefs.Save();
      return number;
    }

    private static int NewCourseNumber() {
      // A negative stored value starts again from 1.
      settings.LastNewCourse = Math.Max(0, settings.LastNewCourse) + 1;
      settings.Save();
      return settings.LastNewCourse;
    }

    /// <summary>
    /// Restarts the scene with the next request, or with the menu when there is none.
    /// </summary>
    private void NewCourse(Request next) {
      // Leaving Kompass for something else sets a note for the menu.
      if (request?.Kompass == true && next?.Kompass != true) {
        Menus.KompassNote = true;
      }

      request = next;
      // Races turn off the Topptur sky; Topptur and Vandring set their own in Make.
      if (next?.Topptur != true && next?.Vandring != true) {
        Menus.ToppturStart(false, Weather.Kind.Sunrise, 3);
      }

      Ranked.Now = false;
      SteamBoard.Clear();
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
      // The scene reload destroys this instance (OnDestroy frees its scene objects), and Start
      // then reads request.
      SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// The menu opened during a race, and what its choices do to the race.
    /// </summary>
    private void MenuInRace(Keyboard keys) {
      // Values read before MenuKeys, so changes made by the menu this frame can be applied to the
      // running race.
      var pace = settings.PaceSeconds;
      var height = settings.ScreenHeightCm;
      var scale = settings.MapScale;
      var oldWeather = Menus.WeatherChoiceNow(settings);
      var oldBackdrop = menus.BackdropShown;
      var pick = menus.MenuKeys(keys, out var numberedIndex);
      this.SkyClick();
      // In ranked races the pace and weather are kept; the mountains still follow a backdrop
      // change.
      if (settings.PaceSeconds != pace && !Ranked.Now) {
        this.race.PaceSeconds = settings.PaceSeconds;
      }

      if (Menus.WeatherChoiceNow(settings) != oldWeather && !Ranked.Now) {
        this.race.SetWeather(this.RaceWeather());
        this.weatherView.ClearSnow();
        this.skyName = null;
        this.footprints?.Clear();
      }

      if (Menus.WeatherChoiceNow(settings) != oldWeather ||
          menus.BackdropShown != oldBackdrop) {
        this.ShowMountains();
      }

      // A changed screen height or map scale rescales the map.
      if (settings.ScreenHeightCm != height || settings.MapScale != scale) {
        this.mapView?.ToScale();
      }

      switch (pick) {
        case Menus.MenuAct.Close:
          this.CloseMenu();
          break;
        case Menus.MenuAct.Start:
          this.NewCourse(this.NewRequest(numberedIndex));
          break;
        case Menus.MenuAct.Jump:
          var where = this.Jump(menus.JumpKind);
          menus.JumpNote = "Sist: " + where.Trim();
          this.CloseMenu();
          break;
        case Menus.MenuAct.Quit:
          Quit();
          break;
        case Menus.MenuAct.EndRace:
          // Giving up keeps the race as a DNF; where the race cannot break, the main menu opens on
          // a fresh scene.
          if (menus.RaceCanBreak) {
            this.race.GiveUp();
            this.CloseMenu();
          } else {
            menus.OpenMain();
            this.NewCourse(null);
          }

          break;
        case Menus.MenuAct.Again when menus.RunAgain != null:
          var again = AgainRequest(menus.RunAgain);
          menus.RunAgain = null;
          startedFrom = Menus.Page.Results;
          this.NewCourse(again);
          break;
        case Menus.MenuAct.ShowRun when menus.RunsToShow is { Count: > 0 }:
          var shown = menus.RunsToShow[0];
          this.NewCourse(new Request {
              Spec = SpecOf(shown),
              Seed = shown.Seed,
              Course = shown.Course,
              Rules = shown.Rules,
              Runs = menus.RunsToShow,
              First = menus.RunToShow,
          });
          break;
      }
    }

    /// <summary>
    /// The pause menu while the race is being made: Escape or M opens and closes it.
    /// </summary>
    private bool EscWhileMaking(Keyboard keys) {
      if (keys == null) {
        return this.makingMenu;
      }

      // Ctrl+M is a jump key, so only a plain M opens the menu.
      var mKey = keys.mKey.wasPressedThisFrame && !keys.ctrlKey.isPressed;
      if (keys.escapeKey.wasPressedThisFrame || mKey) {
        this.makingMenu = !this.makingMenu;
        Menus.PauseRow = 0;
        return true;
      }

      if (!this.makingMenu) {
        return false;
      }

      // Items 1 and 2 both go back to the menu page the race started from.
      switch (PauseTake(keys)) {
        case 0:
          this.makingMenu = false;
          break;
        case 1:
          this.BackToMenu();
          break;
        case 2:
          this.BackToMenu();
          break;
      }

      return true;
    }

    /// <summary>Back to the menu page the race was started from.</summary>
    private void BackToMenu() {
      // Reloads with no request, so the scene opens on that page.
      menus.Open(startedFrom);
      this.NewCourse(null);
    }

    /// <summary>The up, down and Enter of the pause menu — the number of the item taken, otherwise -1.</summary>
    private static int PauseTake(Keyboard keys) {
      if (keys.upArrowKey.wasPressedThisFrame || keys.wKey.wasPressedThisFrame) {
        // Three rows that wrap: up from row 0 goes to row 2.
        Menus.PauseRow = ((Menus.PauseRow + 3) - 1) % 3;
      }

      if (keys.downArrowKey.wasPressedThisFrame ||
          keys.sKey.wasPressedThisFrame) {
        Menus.PauseRow = (Menus.PauseRow + 1) % 3;
      }

      var mouse = Mouse.current;
      var item = Menus.PauseUnderMouse();
      // The mouse moves the selection only when it moves, so a still cursor over a row does not
      // undo arrow keys.
      if (item >= 0 && mouse != null &&
          mouse.delta.ReadValue().sqrMagnitude > 0) {
        Menus.PauseRow = item;
      }

      var clicked = -1;
      if (item >= 0 && mouse != null && mouse.leftButton.wasPressedThisFrame) {
        clicked = item;
      }

      if (keys.enterKey.wasPressedThisFrame ||
          keys.numpadEnterKey.wasPressedThisFrame) {
        clicked = Menus.PauseRow;
      }

      return clicked;
    }

    /// <summary>
    /// Opens the game menu during a run; the clock stops while it is open.
    /// </summary>
    private void OpenGameMenu(Race.State now) {
      this.gameMenu = true;
      // Whether the race was going, so CloseMenu resumes it; an idle race stays idle.
      this.gameMenuWasRunning = now != Race.State.Idle;
      // A paused race is resumed first, so it is then held by the same Pause(true) as a running
      // one.
      if (now == Race.State.Paused) {
        this.race.Pause(false);
      }

      this.race.Pause(true);
      menus.InRace = true;
      menus.RaceStroll = this.race.Stroll;
      // Only a race that has started can be given up; strolls and Topptur cannot.
      menus.RaceCanBreak =
          !this.race.Stroll && !this.race.Topptur && now != Race.State.Idle;
      menus.JumpKinds = Ranked.Now ? new string[0] : this.JumpKinds();
      menus.OpenMain();
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
    }

    /// <summary>
    /// The pause screen's choices: go on, back to the menu, or give up.
    /// </summary>
    private bool PauseKeys(Keyboard keys) {
      switch (PauseTake(keys)) {
        case 0:
          this.race.Pause(false);
          return true;
        case 1:
          this.BackToMenu();
          return true;
        case 2:
          // Strolls and Topptur cannot be given up, so this row leaves them for the main menu.
          if (!this.race.Stroll && !this.race.Topptur) {
            this.race.GiveUp();
          } else {
            menus.OpenMain();
            this.NewCourse(null);
          }

          return true;
      }

      return false;
    }

    private void CloseMenu() {
      this.gameMenu = false;
      menus.OpenMain();
      if (this.gameMenuWasRunning) {
        this.race.Pause(false);
      }
    }

    private static void Quit() {
      // UsageLog sends its log first and then calls Application.Quit.
      UsageLog.SendThenQuit(Application.Quit);
    }

    /// <summary>
    /// Shows or hides the mountains and sets the dark sky to match the weather.
    /// </summary>
    private void ShowMountains() {
      // A different photo starts loading in the background, and the old mountains stay until
      // SwitchMountains puts the new ones in.
      var wanted = this.AlpsWanted;
      if (wanted && this.alps != null && PhotoBackdrop != this.alpsBackdrop &&
          this.switchingAlps == null) {
        this.switchingTo = PhotoBackdrop;
        this.switchingAlps = Mountains.Prepare(this.alpsSize, this.switchingTo);
      }

      if (this.alps != null) {
        this.alps.gameObject.SetActive(wanted);
      }

      // 0 turns the mountains off in every shader that reads it.
      Shader.SetGlobalFloat("_AlpsCount", wanted ? this.alpsCount : 0f);
      // The backdrop page shows no dusk so the photo is seen plainly.
      var dark = this.BackdropView ? null : this.DarkSky;
      this.weatherView?.SetDusk(dark,
          this.duskShader != null ? this.duskShader : Shader.Find("GameOrient/DuskSky"),
          this.starShader != null ? this.starShader : Shader.Find("GameOrient/Stars"));
      // The race's note of the sky's time and the night sounds follow the dark sky too.
      this.TurnMountains(dark);
      if (this.race != null) {
        this.race.SkyNote = SkyClock(dark);
      }

      if (this.forestSound != null) {
        this.forestSound.Night = dark == Weather.Kind.Night;
      }
    }

    /// <summary>
    /// Whether the mountains are shown: always with a chosen backdrop, otherwise only at sunrise
    /// outside the backdrop page.
    /// </summary>
    private bool AlpsWanted => Backdrop == 0 ? !this.BackdropView && this.DarkSky == Weather.Kind.Sunrise
        : true;

    /// <summary>
    /// At sunrise the mountains are turned so that a stretch found by Mountains.LowestStretch ends
    /// up at angle 0; other skies leave them unturned.
    /// </summary>
    private void TurnMountains(Weather.Kind? dark) {
      var turn = 0f;
      if (dark == Weather.Kind.Sunrise) {
        var lowest = Mountains.LowestStretch(this.alps, 0.03317994f);
        if (lowest is { } floor) {
          turn = -floor;
        }
      }

      if (this.alps != null) {
        Mountains.SetTurn(this.alps, turn);
      }

      if (dark == Weather.Kind.Sunrise) {
        this.SunOverScenery();
      }
    }

    /// <summary>
    /// Puts the sunrise just above the mountains' skyline as seen from the eye.
    /// </summary>
    private void SunOverScenery() {
      if (this.weatherView == null ||
          this.cam == null) {
        return;
      }

      // The sun is put the mountains' skyline plus these two margins up, in radians, and never
      // lower than 1.5°.
      const float Turn = 0.007f;
      const float PeakDrop = 0.3f * Mathf.Deg2Rad;
      var from = new Vector2(this.cam.transform.position.x,
          this.cam.transform.position.z);
      var peaks = this.alps != null && this.alps.gameObject.activeSelf
          ? Mountains.SkylineFrom(this.alps, from, 0f, Turn + PeakDrop)
          : null;
      this.weatherView.SetSunriseUp(Mathf.Max(1.5f * Mathf.Deg2Rad,
          (peaks ?? 0) + Turn + PeakDrop));
    }

    /// <summary>
    /// The backdrop photograph to use: the chosen one, or the first when none is chosen.
    /// </summary>
    private static int PhotoBackdrop => Backdrop != 0 ? Backdrop : 1;

    /// <summary>
    /// 0 means no backdrop chosen.
    /// </summary>
    private static int Backdrop => menus.BackdropShown;

    /// <summary>
    /// Whether the menu's backdrop page is showing.
    /// </summary>
    private bool BackdropView => this.screen == View.Menu &&
                                 menus.Now == Menus.Page.Backdrops;

    /// <summary>
    /// Puts in the newly loaded backdrop once it is ready, if it is still the one wanted.
    /// </summary>
    private void SwitchMountains() {
      // Waits for the load, then takes it only if that photo is still wanted; otherwise it is
      // dropped, and ShowMountains may start the one wanted now.
      if (this.switchingAlps is not { IsCompleted: true }) {
        return;
      }

      var loading = this.switchingAlps;
      this.switchingAlps = null;
      if (this.switchingTo == PhotoBackdrop && this.alps != null && !loading.IsFaulted) {
        // The old mountains are removed only when the new ones were made.
        var made = Mountains.Add(loading,
            this.MountainShader,
            this.alpsSize,
            this.switchingTo);
        if (made != null) {
          Mountains.Remove(this.alps);
          this.alps = made;
          this.alpsBackdrop = this.switchingTo;
          this.alps.position = new Vector3(0,
              this.cam.transform.position.y,
              0);
          this.alpsCount = Shader.GetGlobalFloat("_AlpsCount");
        }
      } else if (loading.IsFaulted) {
        Debug.LogException(loading.Exception);
      }

      this.ShowMountains();
    }

    private Shader MountainShader => this.mountainShader != null
        ? this.mountainShader
        : Shader.Find("GameOrient/Mountains");

    /// <summary>The race's weather choice.</summary>
    private Weather.Kind? RaceKind => request?.Ranked == null
        ? Menus.WeatherChoices[Menus.WeatherIndex(settings)]
        : request.Ranked.Weather;

    /// <summary>
    /// The weather when it is one of the dark skies; null otherwise.
    /// </summary>
    private Weather.Kind? DarkSky {
      // Only dusk, night and sunrise count as dark skies.
      get {
        var kind = this.RaceKind;
        return kind is Weather.Kind.Dusk or Weather.Kind.Night or Weather.Kind.Sunrise
            ? kind
            : null;
      }
    }

    /// <summary>The clock time of a dark sky, as the race shows it.</summary>
    private static string SkyClock(Weather.Kind? dark) {
      return dark == Weather.Kind.Dusk
          ? Lang.T(" kl. ", " at ", " kl. ") + DuskSky.Clock()
          : dark == Weather.Kind.Night
              ? Lang.T(" kl. ", " at ", " kl. ") + DuskSky.NightClock()
              : dark == Weather.Kind.Sunrise
                  ? Lang.T(" kl. ", " at ", " kl. ") + DuskSky.SunriseClock()
                  : "";
    }

    /// <summary>A race's weather, seeded by its own course.</summary>
    private Weather RaceWeather() {
      // Seeded by the course, so the same course always gets the same weather.
      return new Weather(request.CourseSeed, this.RaceKind);
    }

    private static void LimitPool() {
      // Pool threads are capped at the core count, while the I/O limit is left as it was.
      ThreadPool.GetMaxThreads(out _, out var io);
      ThreadPool.SetMaxThreads(Environment.ProcessorCount, io);
    }

    /// <summary>Whether garbage collection is held off while a map is made.</summary>
    internal static bool Holding => holding;

    private static void HoldGarbage(bool hold) {
      // The editor always collects; repeated calls with the same value do nothing.
      if (Application.isEditor || hold == holding) {
        return;
      }

      holding = hold;
      GarbageCollector.GCMode = hold ? GarbageCollector.Mode.Manual
          : GarbageCollector.Mode.Enabled;
      if (!hold) {
        // A collection after the making clears what built up while collection was off.
        GC.Collect();
      }
    }

    private void OnDestroy() {
      // Runs on every scene reload; garbage collection is restored and each part frees what it
      // holds.
      HoldGarbage(false);
      this.forest?.Dispose();
      this.sunBake?.Dispose();
      this.boulders?.Dispose();
      this.scree?.Dispose();
      this.bankStones?.Dispose();
      this.cliffs?.Dispose();
      this.things?.Dispose();
      this.powerLines?.Dispose();
      this.footprints?.Dispose();
      this.plants?.Dispose();
    }

    /// <summary>
    /// Looks around with the mouse: a held left button turns the view once the mouse has moved,
    /// a short click names what is in the sky, Escape pauses.
    /// </summary>
    private void Look() {
      // A press starts a look only when a race is being watched, the cursor is free, and the press
      // is not over the map, the lesson desk or the pause menu.
      var mouse = Mouse.current;
      var keys = Keyboard.current;
      // After a locked drag, the cursor returns to where the press began.
      if (this.warpBack && mouse != null && Cursor.lockState == CursorLockMode.None) {
        mouse.WarpCursorPosition(this.pressAt);
      }

      this.warpBack = false;
      var watching = this.race.Now is Race.State.Running or Race.State.Paused ||
                     this.race.Roaming;
      if (mouse != null && mouse.leftButton.wasPressedThisFrame && watching &&
          Cursor.lockState != CursorLockMode.Locked && !this.mapView.UnderMouse() &&
          !this.mapView.LessonDesk &&
          (this.race.Now != Race.State.Paused || this.gameMenu ||
           !Menus.MouseOverPause)) {
        this.pressAt = mouse.position.ReadValue();
        this.pressName = this.SkyAt(this.pressAt, out this.pressDir);
        this.pressTime = Time.unscaledTime;
        this.pressFrame = Time.frameCount;
        this.lookHeld = true;
        // A press resumes a paused race.
        this.race.Pause(false);
      } else if (this.lookHeld && (mouse == null || !mouse.leftButton.isPressed)) {
        this.lookHeld = false;
        if (Cursor.lockState == CursorLockMode.Locked) {
          // The cursor comes back where it was pressed.
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
          this.warpBack = true;
        } else if (Time.unscaledTime - this.pressTime < 0.4f) {
          this.skyName = this.pressName;
          this.skyDir = this.pressDir;
          this.skyUntil = Time.unscaledTime + SkyNameSeconds;
        }
      } else if (keys != null && keys.escapeKey.wasPressedThisFrame) {
        if (this.race.Now == Race.State.Paused) {
          this.race.Pause(false);
        } else {
          this.race.Pause(true);
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
        }
      }

      if (mouse == null) {
        return;
      }

      this.FigureKey(keys);

      // Hover names and figures work only when no drag is going on and the mouse is over the view.
      if (watching && !this.lookHeld &&
          Cursor.lockState == CursorLockMode.None &&
          !this.mapView.UnderMouse() && !this.mapView.LessonDesk &&
          (this.race.Now != Race.State.Paused || (!this.gameMenu &&
                                                  !Menus.MouseOverPause))) {
        this.SkyHover(mouse);
      }

      if (this.lookHeld && Cursor.lockState != CursorLockMode.Locked) {
        // Moving 8 UI pixels from the press locks the cursor and starts turning.
        if ((mouse.position.ReadValue() - this.pressAt).magnitude >= 8f * MapView.Ui) {
          Cursor.lockState = CursorLockMode.Locked;
          Cursor.visible = false;
          this.pressFrame = Time.frameCount;
        }

        // The frame that locked the cursor is skipped, so its jump in delta does not turn the
        // view.
        if (Time.frameCount > this.pressFrame) {
          this.Turn(-mouse.delta.ReadValue());
        }
      } else if (Cursor.lockState == CursorLockMode.Locked) {
        if (!this.lookHeld || Time.frameCount > this.pressFrame + 2) {
          this.Turn(-mouse.delta.ReadValue());
        }
      }
    }

    /// <summary>
    /// Turns the view by a mouse movement, at the mouse settings' speed and direction.
    /// </summary>
    private void Turn(Vector2 d) {
      // At speed 100, 1 pixel turns 0.17°, so 50 pixels turn 8.5°.
      d *= MouseSettings.Speed / 100f;
      if (MouseSettings.Steer) {
        d = -d;
      }

      this.yaw += d.x * 0.17f;
      // Limits pitch so that pitch plus the slope tilt stays within ±80°.
      this.pitch = Mathf.Clamp(this.pitch + d.y * 0.17f,
          -80f - this.lookPitch,
          80f - this.lookPitch);
    }

    /// <summary>
    /// The named thing in the sky nearest a screen point, or the constellation there; null when
    /// the ground or the mountains are in the way.
    /// </summary>
    private string SkyAt(Vector2 at, out Vector3 way) {
      string chosen = null;
      way = Vector3.up;
      if (this.weatherView == null) {
        return null;
      }

      // A named object is picked when it is within 40 UI pixels, nearest first, in front of the
      // eye and not hidden by the ground or the mountains.
      var best = 40f * MapView.Ui;
      foreach (var (name, dir) in this.weatherView.Named) {
        var p = Panini.WorldToScreenPoint(this.cam,
            this.cam.transform.position + dir * 5000f);
        if (p.z <= 0) {
          continue;
        }

        var d =
            Vector2.Distance(new Vector2(p.x, p.y), at);
        if (d >= best || this.HitsGround(this.cam.transform.position, dir) ||
            this.BehindAlps(dir)) {
          continue;
        }

        best = d;
        chosen = name;
        way = dir;
      }

      if (chosen != null) {
        return chosen;
      }

      // Otherwise the direction under the point names a constellation, if it is above the horizon
      // and in view.
      var ray = Panini.ScreenPointToRay(this.cam, at);
      var sky = ray.direction;
      if (sky.y <= 0 || this.HitsGround(this.cam.transform.position, sky) ||
          this.BehindAlps(sky)) {
        return null;
      }

      way = sky;
      return this.weatherView.ConstellationAt(sky);
    }

    /// <summary>
    /// Whether a direction in the sky is hidden behind the mountains.
    /// </summary>
    private bool BehindAlps(Vector3 dir) {
      if (this.alps == null || !this.alps.gameObject.activeSelf || this.cam == null) {
        return false;
      }

      var from = new Vector2(this.cam.transform.position.x,
          this.cam.transform.position.z);
      // The azimuth uses the same x and minus-z convention as Mountains.SkylineFrom's caller in
      // SunOverScenery; a direction is hidden when its elevation is below the skyline there.
      var azimuth = Mathf.Atan2(-dir.z, dir.x);
      var skyline = Mountains.SkylineFrom(this.alps, from, azimuth, 0f);
      if (skyline is { } edge) {
        return Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) < edge;
      }

      return false;
    }

    /// <summary>
    /// Whether the ray from the eye strikes the ground.
    /// </summary>
    private bool HitsGround(Vector3 from, Vector3 dir) {
      // Works on whichever world exists, race or preview; with none, nothing is hidden.
      var world = this.world ?? this.previewWorld;
      if (world == null) {
        return false;
      }

      // Steps of 2 m plus 2% of the distance so far: 2, 4.04, 6.12 and on, about 180 steps to 3000
      // m.
      for (float t = 2f; t < 3000f; t += 2f + t * 0.02f) {
        var p = from + dir * t;
        if (p.y < world.Height(p.x, -p.z)) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Hovering and clicking the sky while a menu page shows it.
    /// </summary>
    private void SkyClick() {
      var mouse = Mouse.current;
      // Only on pages where the sky can be clicked, and not over the weather panel or during a
      // press.
      if (menus.SkyClickable && mouse != null &&
          !menus.MouseOverWeatherPanel &&
          !mouse.leftButton.isPressed) {
        this.SkyHover(mouse);
      }

      if (menus.SkyClickable) {
        this.FigureKey(Keyboard.current);
      }

      // A click names for the full SkyNameSeconds.
      if (!menus.SkyClickable || mouse == null ||
          !mouse.leftButton.wasPressedThisFrame ||
          menus.MouseOverWeatherPanel) {
        return;
      }

      this.skyName = this.SkyAt(mouse.position.ReadValue(), out this.skyDir);
      this.skyUntil = Time.unscaledTime + SkyNameSeconds;
    }

    /// <summary>
    /// Names what is in the sky under the mouse, a few times a second.
    /// </summary>
    private void SkyHover(Mouse mouse) {
      if (this.weatherView == null ||
          this.weatherView.Named.Count == 0 ||
          Time.unscaledTime < this.hoverNext) {
        return;
      }

      // At most ten lookups a second, and none off the screen.
      this.hoverNext = Time.unscaledTime + 0.1f;
      var at = mouse.position.ReadValue();
      if (at.x < 0 || at.y < 0 || at.x > Screen.width || at.y > Screen.height) {
        return;
      }

      this.FocusConstellation(at);
      var chosen = this.SkyAt(at, out var way);
      if (chosen == null) {
        return;
      }

      // A hover sets a short time, but never shortens the time of the same name clicked before.
      if (chosen != this.skyName || this.skyUntil - Time.unscaledTime < HoverSeconds) {
        this.skyName = chosen;
        this.skyDir = way;
        this.skyUntil = Time.unscaledTime + HoverSeconds;
      } else {
        this.skyDir = way;
      }
    }

    /// <summary>
    /// Whether the constellation figures are drawn; kept between sessions.
    /// </summary>
    private static bool FiguresOn {
      // On by default; saved at once on each change.
      get => PlayerPrefs.GetInt("GameOrient.Stjernebilder", 1) != 0;
      set {
        PlayerPrefs.SetInt("GameOrient.Stjernebilder", value ? 1 : 0);
        PlayerPrefs.Save();
      }
    }

    /// <summary>B turns the constellation figures on and off.</summary>
    private void FigureKey(Keyboard k) {
      if (k == null) {
        return;
      }

      // B with Ctrl is a jump key; B does nothing when the sky has no named objects.
      if (k.bKey.wasPressedThisFrame && !k.ctrlKey.isPressed &&
          this.weatherView != null && this.weatherView.Named.Count != 0) {
        FiguresOn = !FiguresOn;
        this.figureNoteUntil = Time.unscaledTime + 2.5f;
      }
    }

    /// <summary>
    /// Chooses the constellation under the mouse for its figure to be drawn.
    /// </summary>
    private void FocusConstellation(Vector2 at) {
      // Picks the constellation whose area contains the visible direction under the mouse.
      if (!FiguresOn || this.cam == null) {
        return;
      }

      var ray = Panini.ScreenPointToRay(this.cam, at);
      var dir = ray.direction;
      if (dir.y <= 0 || this.HitsGround(this.cam.transform.position, dir) ||
          this.BehindAlps(dir)) {
        return;
      }

      var id = this.weatherView.ConstellationIdAt(dir);
      if (id == null) {
        return;
      }

      // A new constellation, or one whose time ran out, restarts its fade-in and forces its lines
      // to be worked out again.
      if (id != this.figureId || this.figureUntil < Time.unscaledTime) {
        this.figureId = id;
        this.figureSince = Time.unscaledTime;
        this.figureMade = -10f;
      }
      this.figureUntil = Time.unscaledTime + HoverSeconds;
    }

    /// <summary>
    /// The lines of the chosen constellation as sky directions, each marked whether it is in view;
    /// made again every two seconds or when the eye has moved.
    /// </summary>
    private void MakeFigure() {
      var eye = this.cam.transform.position;
      // Rebuilt every two seconds, or when the eye moves 10 m (100 is 10²).
      if (Time.unscaledTime - this.figureMade < 2f &&
          (eye - this.figureMadeAt).sqrMagnitude < 100f) {
        return;
      }

      this.figureMade = Time.unscaledTime;
      this.figureMadeAt = eye;
      this.figure.Clear();
      foreach (var (id, lines) in ConstellationLines.All) {
        if (id != this.figureId) {
          continue;
        }

        foreach (var run in lines) {
          // Each run is a row of star coordinates, two values per star; consecutive stars give one
          // line each.
          for (var i = 0; i + 3 < run.Length; i += 2) {
            var from = this.weatherView.SkyDir(run[i], run[i + 1]);
            var to = this.weatherView.SkyDir(run[i + 2], run[i + 3]);
            var span = Vector3.Angle(from, to);
            if (span < 0.05f) {
              continue;
            }

            // The line stops short of the stars at both ends.
            var end = Mathf.Min(0.7f, span * 0.2f);
            // About one point per degree: a 10° line loses 0.7° at each end and gets ceil(8.6) = 9
            // steps.
            var steps = Mathf.Max(1,
                Mathf.CeilToInt((span - 2 * end) / 1f));
            var points =
                new List<(Vector3 Dir, bool Up)>();
            for (var s = 0; s <= steps; s++) {
              var p = Vector3.Slerp(from, to, (end + (span - 2 * end) * s / steps) / span);
              // Each point is marked in view when it is above the horizon and hidden by neither
              // the ground nor the mountains.
              points.Add((p,
                  p.y > 0 && !this.HitsGround(eye, p) &&
                  !this.BehindAlps(p)));
            }

            this.figure.Add(points);
          }
        }
      }
    }

    /// <summary>
    /// Draws the note of the B key and the chosen constellation's figure.
    /// </summary>
    private void DrawFigure() {
      if (this.weatherView == null ||
          this.weatherView.Named.Count == 0 ||
          this.cam == null) {
        return;
      }

      // The note of the B key fades out over its last second.
      if (Time.unscaledTime < this.figureNoteUntil) {
        var aw =
            Mathf.Clamp01(this.figureNoteUntil - Time.unscaledTime);
        var text = FiguresOn ? Lang.T("Stjernebilder: på (B slår av)",
                       "Constellation figures: on (B turns them off)",
                       "Stjärnbilder: på (B stänger av)")
                   : Lang.T("Stjernebilder: av (B slår på)",
                       "Constellation figures: off (B turns them on)",
                       "Stjärnbilder: av (B slår på)");
        Gfx.Label(new Rect(0, 90f, MapView.Width, 30f),
            text,
            18f,
            new Color(0.72f, 0.74f, 0.78f, 0.7f * aw),
            false,
            TextAnchor.MiddleCenter,
            false,
            false,
            false);
      }

      if (!FiguresOn || this.figureId == null) {
        return;
      }

      // The figure fades in over SkyNameRise and out during its last second; when its time is up,
      // it is cleared.
      var left = this.figureUntil - Time.unscaledTime;
      if (left <= 0) {
        this.figureId = null;
        return;
      }

      this.MakeFigure();
      var up = Mathf.SmoothStep(0f,
          1f,
          Mathf.Clamp01((Time.unscaledTime - this.figureSince) /
                        SkyNameRise));
      var col = new Color(0.72f, 0.74f, 0.78f, 0.22f * Mathf.Clamp01(left) * up);
      var ui = MapView.Ui;
      Gfx.Begin(this.shapeMat);
      foreach (var run in this.figure) {
        Vector2? last = null;
        foreach (var (dir, inView) in run) {
          var p = Panini.WorldToScreenPoint(this.cam, this.cam.transform.position + dir * 5000f);
          // A hidden point breaks the line, so no segment crosses the ground or the mountains.
          if (!inView || p.z <= 0) {
            last = null;
            continue;
          }

          var at = new Vector2(p.x / ui, 1080f - p.y / ui);
          if (last is { } from) {
            Gfx.Line(null, from, at, 1.3f, col);
          }

          last = at;
        }
      }

      Gfx.End();
    }

    /// <summary>
    /// Draws the figure and the name of what was pointed at in the sky, fading in and out.
    /// </summary>
    private void DrawSkyName() {
      this.DrawFigure();
      // The figure is drawn even when no name is shown.
      if (this.skyName == null || this.weatherView == null ||
          this.weatherView.Named.Count == 0) {
        return;
      }

      var left =
          this.skyUntil - Time.unscaledTime;
      if (left <= 0) {
        this.skyName = null;
        return;
      }

      var p = Panini.WorldToScreenPoint(this.cam,
          this.cam.transform.position + this.skyDir * 5000f);
      if (p.z <= 0) {
        return;
      }

      // A new name restarts the fade-in.
      if (this.skyName != this.skyNameDrawn) {
        this.skyNameDrawn = this.skyName;
        this.skyNameSince = Time.unscaledTime;
      }

      var up =
          Mathf.SmoothStep(0f,
              1f,
              Mathf.Clamp01((Time.unscaledTime - this.skyNameSince) /
                            SkyNameRise));
      var ui = MapView.Ui;
      // The shadow is a pixel down and right, weaker than the text.
      var fade = Mathf.Clamp01(left) * up;
      var at = new Vector2(p.x / ui, 1080f - p.y / ui);
      var box = new Rect(at.x + 22f, at.y - 15f, 700f, 30f);
      Gfx.Label(new Rect(box.x + 1f, box.y + 1f, box.width, box.height),
          this.skyName,
          18f,
          new Color(0f, 0f, 0f, 0.21f * fade),
          false,
          TextAnchor.MiddleLeft,
          false,
          false,
          false);
      Gfx.Label(box,
          this.skyName,
          18f,
          new Color(0.72f, 0.74f, 0.78f, 0.42f * fade),
          false,
          TextAnchor.MiddleLeft,
          false,
          false,
          false);
    }

    private static bool MouseTurns => MouseSettings.Turns;

    /// <summary>
    /// A sideways mouse movement as a turn key, held for a moment after the movement.
    /// </summary>
    private float MouseAsArrows() {
      var mouse = Mouse.current;
      // Only while running with a free cursor, no open map and no drag.
      if (mouse == null || this.race.Now != Race.State.Running ||
          this.mapView.Open ||
          this.lookHeld || Cursor.lockState == CursorLockMode.Locked) {
        return 0;
      }

      var delta = mouse.delta.ReadValue();
      // A move of at least 1 pixel that is more sideways than up or down sets the direction and
      // holds it for MouseTurnHold.
      if (Mathf.Abs(delta.x) >= 1f &&
          Mathf.Abs(delta.x) >= Mathf.Abs(delta.y)) {
        this.mouseTurnDir = Mathf.Sign(delta.x);
        this.mouseTurnUntil = Time.time + MouseTurnHold;
      }

      if (Time.time >= this.mouseTurnUntil) {
        return 0;
      }

      return this.mouseTurnDir * MouseTurnPower;
    }

    /// <summary>
    /// The runner's walk: turning and stepping from the keys and the mouse, then the eye placed
    /// over the ground.
    /// </summary>
    private void Walk(float dt, bool still) {
      var keys = Keyboard.current;
      var turn = 0f;
      var step = 0f;
      var side = 0f;
      // No movement with Ctrl held, so the jump and pace keys do not also move.
      if (keys != null && !keys.ctrlKey.isPressed && !still) {
        var free = !this.mapView.Scrolling;
        if (free && !this.mapView.TurningMap) {
          turn = Arrows.Turn(keys);
        }

        // The mouse is used only when the keys give no turn.
        if (MouseTurns && turn == 0f) {
          turn = this.MouseAsArrows();
        }

        var rightHeld = Mouse.current != null && Mouse.current.rightButton.isPressed;
        // A held right button walks forward, like the up key.
        var forward = (free && Arrows.Up(keys)) | rightHeld ? 1 : 0;
        var back = free && Arrows.Down(keys) ? 1 : 0;
        step = forward - back;
      }

      // Waiting for Go: the runner does not move until it is given.
      if (this.race.AwaitGo && this.race.Now == Race.State.Running) {
        if (step > 0f && keys != null &&
            (Arrows.UpNow(keys) || (Mouse.current?.rightButton.wasPressedThisFrame ?? false))) {
          this.mapView.Notice(this.race.Kompass
                  ? Lang.T("Snu deg først med ← → til kompassnåla ligger inne i kompasshusets nordpil.",
                      "First turn with ← → until the needle lies inside the housing's north arrow.",
                      "Vänd dig först med ← → tills kompassnålen ligger inne i kompasshusets nordpil.")
                  : Lang.T("Klikk på den grønne pila eller trykk G for å gå videre.",
                      "Click the green arrow or press G to go on.",
                      "Klicka på den gröna pilen eller tryck G för att gå vidare."),
              3f);
        }

        step = 0f;
        if (!still && keys != null && GoKey(keys) && !MapView.LegTurning) {
          this.goClicked = true;
          this.mapView.SetOff();
        }

        if (this.goClicked && !still) {
          this.race.AwaitGo = false;
        }
      }

      // One frame's step that sets the runner off.
      if (this.goClicked && !still) {
        step = 1f;
        this.goClicked = false;
      }

      this.turnNow = still || this.race.Now == Race.State.Paused
          ? 0
          : Mathf.MoveTowards(this.turnNow, turn, dt / TurnEase);
      if (this.race.Now != Race.State.Paused) {
        // A full turn of 1 is 38.7° a second.
        this.yaw += this.turnNow * 38.7f * dt;
      }

      // The race moves the runner and may add a twist of its own to the yaw.
      this.race.Tick(dt, step, side, this.yaw, this.mapView.Factor);
      this.yaw += this.race.TakeTwist(dt);
      this.pos = this.race.Pos;
      if (this.freeMouse) {
        this.freeMouse = false;
        if (this.race.CanReview) {
          Cursor.lockState = CursorLockMode.None;
          Cursor.visible = true;
        }
      }

      // At top speed the phase grows 9.6 radians a second, about 1.5 bobs; the sine below moves
      // the eye 4 cm.
      this.bob += this.race.SpeedNow / Race.TopSpeed * dt * 9.6f;

      this.LookAlongSlope(dt);
      // The eye follows the walk height, and the slope tilt is added to the pitch with the sum
      // kept within ±80°.
      this.cam.transform.SetPositionAndRotation(new Vector3(this.pos.x,
              this.world.WalkHeight(this.pos.x, this.pos.y) + EyeHeight +
              Mathf.Sin(this.bob) * 0.04f,
              -this.pos.y),
          Quaternion.Euler(-Mathf.Clamp(this.pitch + this.lookPitch, -80f, 80f),
              this.yaw,
              0));
    }

    /// <summary>
    /// Tilts the eye up or down along the slope ahead while the runner moves.
    /// </summary>
    private void LookAlongSlope(float dt) {
      // The tilt changes only while moving, so it stays when the runner stops.
      if (this.race.SpeedNow <= 0) {
        return;
      }

      var rad = this.yaw * Mathf.Deg2Rad;
      float fx = Mathf.Sin(rad), fz = -Mathf.Cos(rad);
      var here = this.world.Height(this.pos.x, this.pos.y);
      float slope = 0;
      // The mean slope to points 4, 8, 12 and 16 m ahead.
      for (var step = 4; step <= 16; step += 4) {
        slope += (this.world.Height(this.pos.x + fx * step, this.pos.y + fz * step) -
                  here) /
                 step /
                 4f;
      }

      // 70% of the slope angle, at most 23°: a rise of 0.2 gives atan(0.14) ≈ 8°. It moves three
      // times dt of the way each frame.
      var target = Mathf.Clamp(Mathf.Atan(0.7f * slope) * Mathf.Rad2Deg,
          -23f,
          23f);
      this.lookPitch += (target - this.lookPitch) * Mathf.Min(1, dt * 3);
    }

    /// <summary>
    /// Pauses the race when the game loses focus.
    /// </summary>
    private void OnApplicationFocus(bool focus) {
      // Losing focus pauses a race that is not already held.
      if (!focus && this.race != null && !this.race.Held) {
        this.race.Pause(true);
      }
    }

    /// <summary>
    /// Takes the loading screen's demo picture from the running scene, without the GUI.
    /// </summary>
    private IEnumerator TakeDemoPicture(int n) {
      // The GUI is hidden for one end-of-frame capture.
      this.hideGui = true;
      yield return new WaitForEndOfFrame();
      var shot = ScreenCapture.CaptureScreenshotAsTexture();
      this.hideGui = false;
      try {
        DemoPictures.Save(n, shot);
        this.lastJump = $"demobilde {n} tatt   ";
      } catch (Exception error) {
        Debug.LogWarning("GameOrient: demobildet ble ikke lagret (" +
                         error.Message + ").");
      }

      // The capture is destroyed whether saving worked or not.
      Destroy(shot);
    }

    private void OnGUI() {
      // All drawing is done only on Repaint events.
      if (Event.current.type != EventType.Repaint) {
        return;
      }

      if (this.hideGui) {
        return;
      }

      if (Demo.Blocked) {
        Demo.DrawExpired(this.shapeMat);
        return;
      }

      this.DrawScreen();
      // The walk start panel is drawn only in a ready race without the menu.
      if (this.walkStartOpen && this.ready && !this.gameMenu && this.screen != View.Menu) {
        Menus.DrawWalkStart(this.shapeMat);
      }

      if (this.makingMenu && request != null) {
        // The pause menu while making says walk or race, by mode.
        var walk = request.Stroll || request.Topptur;
        Menus.DrawPauseMenu(this.shapeMat,
            walk,
            walk
                ? Lang.T("Turen gjøres klar …", "The walk is being made ready …", "Promenaden görs i ordning …")
                : Lang.T("Løpet gjøres klart …", "The race is being made ready …", "Loppet görs i ordning …"),
            false);
      }

      // The top line during a race shows the race line, plus the real map's credit on seed 111.
      var racing = this.screen != View.Menu && this.world != null && this.race != null &&
                   request?.Runs == null && this.ready && !this.gameMenu &&
                   (this.race.Now == Race.State.Running || this.race.Now == Race.State.Paused);
      if (racing) {
        Shadowed(new Rect(12f, 8f, 1200f, 26f),
            Demo.RaceLine + (request?.Seed == 111 ? "  ·  " + RealMap.Credit : ""),
            15f,
            false,
            TextAnchor.UpperLeft);
      } else {
        Shadowed(new Rect(12f, 8f, 900f, 26f), Demo.Line, 15f, false, TextAnchor.UpperLeft);
      }

      Snapshots.Draw(this.shapeMat);
      Dev.Draw(this.shapeMat);
    }

    private void DrawScreen() {
      if (Event.current.type != EventType.Repaint) {
        return;
      }

      var ui = MapView.Ui;
      // The menu draws its sky name under the menu.
      if (this.screen == View.Menu) {
        if (menus.SkyClickable) {
          this.DrawSkyName();
        }

        menus.DrawMenu(this.shapeMat, results, lastResult);
        return;
      }

      // Before the world exists: the replay's fetching page, a demo picture, or the loading
      // screen.
      if (this.world == null) {
        if (request?.Runs != null) {
          Menus.DrawFetching(this.shapeMat, request.Name, this.previewWorld != null);
          return;
        }

        var picture = this.DemoPicture;
        if (picture != null) {
          LoadingScreen.DrawPicture(this.shapeMat, picture, this.status);
          return;
        }

        LoadingScreen.Draw(this.shapeMat, menus.Background, this.status);
        return;
      }

      if (request?.Runs != null && this.race != null) {
        this.mapView.Draw();
        var run = request.Runs[this.replayIndex];
        var title = Lang.T("Løp ", "Run ", "Lopp ") + $"{this.replayIndex + 1} " +
                    Lang.T("av", "of", "av") +
                    $" {request.Runs.Count} · {run.When:dd.MM.yy HH:mm}" +
                    (request.Runs.Count > 1
                        ? Lang.T("   ←→ neste/forrige løper",
                            "   ←→ next/previous runner",
                            "   ←→ nästa/föregående löpare")
                        : "");
        Menus.DrawResults(this.shapeMat, this.race, results, run, this.mapView.FinishLeg, title);
        return;
      }

      // A ranked race shows no map until all is ready, since its study time starts then.
      if (!this.ready && Ranked.Now) {
        Menus.DrawLoading(this.shapeMat,
            Lang.T("Gjør klar terrenget …\n\nKartet med løypa vises når alt er klart. Da har du " +
                   Race.Fmt(120d) + " til å studere det før klokka starter.",
                "Getting the terrain ready …\n\nThe map with the course shows when all is ready. You then have " +
                Race.Fmt(120d) + " to study it before the clock starts.",
                "Gör i ordning terrängen …\n\nKartan med banan visas när allt är klart. Då har du " +
                Race.Fmt(120d) + " på dig att studera den innan klockan startar."));
        return;
      }

      if (!this.ready) {
        var picture = this.DemoPicture;
        if (picture != null) {
          LoadingScreen.DrawPicture(this.shapeMat,
              picture,
              this.status ?? Lang.T("Gjør klar terrenget …", "Getting the terrain ready …", "Gör i ordning terrängen …"));
          return;
        }
      }

      if (!this.ready) {
        this.mapView.Draw();
        Menus.DrawBriefing(this.shapeMat, this.race, false, -1d);
        if (this.status != null) {
          Menus.DrawLoading(this.shapeMat, this.status);
        }

        return;
      }

      if (this.race == null || this.course == null || this.mapView == null) {
        return;
      }

      var now = this.race.Now;
      // Control flags get labels only while running, paused or roaming.
      if ((now == Race.State.Running || now == Race.State.Paused || this.race.Roaming) &&
          !this.gameMenu) {
        foreach (var (at, label) in Flags.Labels(this.world, this.course, this.cam)) {
          Shadowed(new Rect(at.x / ui - 60f, at.y / ui - 30f, 120f, 28f),
              label,
              20f,
              true,
              TextAnchor.MiddleCenter);
        }

        this.DrawSkyName();
      }

      if (now == Race.State.Paused && !this.gameMenu) {
        Menus.DrawPause(this.shapeMat, this.race);
        return;
      }

      if (now == Race.State.Idle && this.flight.Active && !this.gameMenu) {
        this.flight.Draw(this.shapeMat, this.cam);
        return;
      }

      // While the game menu covers a running race, the map is not drawn, and the weather and
      // backdrop pages never draw it.
      if (!this.gameMenu || !this.gameMenuWasRunning) {
        if (!this.gameMenu ||
            menus.Now != Menus.Page.Weather && menus.Now != Menus.Page.Backdrops) {
          this.mapView.Draw();
        }
      }

      if (now == Race.State.Idle) {
        Menus.DrawBriefing(this.shapeMat,
            this.race,
            true,
            Ranked.Now ? Math.Max(0f, this.studyEnds - Time.unscaledTime) : -1f);
      }

      // Button rectangles are cleared before the parts that draw them, so Clicked ignores buttons
      // not drawn this frame.
      Menus.MainMenuButton = Menus.ResultsButton = Rect.zero;
      if (now == Race.State.Finished) {
        Menus.DrawResults(this.shapeMat, this.race, results, lastResult, this.mapView.FinishLeg, null);
        SteamBoard.Draw(this.shapeMat, 710f, 24f);
      }

      Menus.PublishYes = Menus.PublishNo = Rect.zero;
      if (now == Race.State.Finished && this.askPublish && !this.gameMenu) {
        Menus.DrawPublish(this.shapeMat, this.publishName, this.publishTotal, this.publishTitle);
      }

      Menus.KeepYes = Menus.KeepNo = Rect.zero;
      if (now == Race.State.Finished && this.askKeep && !this.gameMenu) {
        Menus.DrawKeepDnf(this.shapeMat);
      }

      Menus.TalkButton = Rect.zero;
      if (now == Race.State.Finished && !this.gameMenu && !this.askKeep && !this.askPublish) {
        var talk = Menus.TalkUp(this.race, lastResult);
        if (talk != null) {
          Menus.DrawFinishTalk(this.shapeMat, talk, FinishTalk.Stars(this.race));
        }
      }

      Menus.ReturnButton = Menus.RerunButton = Menus.ContinueButton = Rect.zero;
      if (now == Race.State.Review) {
        Menus.DrawReview(this.shapeMat, this.race, this.mapView.MessageCentre);
      } else if (this.race.Rerunning) {
        Menus.DrawRerun(this.shapeMat, this.race, this.mapView.MessageCentre);
      } else if (this.mapView.LessonHidesMessages || this.mapView.FullMap) {
        Menus.RerunButton = Menus.ReviewButton = Menus.GuideLink = Menus.GoArrow = Rect.zero;
      } else {
        Menus.DrawMessage(this.shapeMat, this.race, this.mapView.MessageCentre);
      }

      Menus.DrawHelpTip(this.shapeMat);
      if (!this.gameMenu &&
          (now == Race.State.Running || now == Race.State.Finished) &&
          !this.mapView.FullMap) {
        EmiTag.Draw(this.shapeMat);
      }

      this.DrawPace();
      if (!this.gameMenu) {
        this.mapView.DrawKeysOnTop();
      }

      if (this.gameMenu) {
        if (menus.SkyClickable) {
          this.DrawSkyName();
        }

        menus.DrawMenu(this.shapeMat, results, lastResult);
      }

      TestJump.Draw(this.shapeMat, this.course, this.race.Next);
    }

    /// <summary>The pace, shown large for a moment after it is changed.</summary>
    private void DrawPace() {
      // Full for one second, then fading out over half a second; paceShownAt starts 10 s in the
      // past, so nothing shows at first.
      var since = Time.unscaledTime - this.paceShownAt;
      var fade = since < 1f ? 1f : 1f - (since - 1f) / 0.5f;
      if (fade <= 0f) {
        return;
      }

      var box = new Rect(0f, 324f, MapView.Width, 80f);
      var text = Race.Times(settings.PaceSeconds);
      Gfx.Label(new Rect(box.x + 2f, box.y + 2f, box.width, box.height),
          text,
          56f,
          new Color(0f, 0f, 0f, 0.7f * fade),
          true,
          TextAnchor.MiddleCenter,
          false,
          false,
          false);
      Gfx.Label(box, text, 56f, new Color(1f, 1f, 1f, fade), true, TextAnchor.MiddleCenter, false, false, false);
    }

    /// <summary>
    /// A black shadow one pixel down and right, then white text.
    /// </summary>
    private static void Shadowed(Rect r, string s, float px, bool bold, TextAnchor anchor) {
      Gfx.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height),
          s,
          px,
          new Color(0f, 0f, 0f, 0.7f),
          bold,
          anchor,
          false,
          false,
          false);
      Gfx.Label(r, s, px, Color.white, bold, anchor, false, false, false);
    }

    /// <summary>The race on the made world, and the map view over it.</summary>
    private void BuildRace(World w) {
      // Replays are never ranked, even of a ranked run.
      Ranked.Now = request.Ranked != null && request.Runs == null;
      this.race = new Race(w,
          this.course,
          request.Name,
          Ranked.Now ? 150 : request.Explore ? ExplorePace : settings.PaceSeconds,
          request.Stroll,
          this.RaceWeather(),
          request.Topptur) {
          Vandring = request.Vandring,
          NoCompass = request.NoCompass,
          Explore = request.Explore,
          Tur = request.Tur,
      };
      if (request.Explore && this.explorePlaces != null) {
        this.race.SetPlaces(this.explorePlaces);
      }

      // Sounds and tags react to the race's events; a control that is not the finish frees the
      // cursor in Walk.
      this.race.PlaceReached = last => this.forestSound.PlaceFound(last);
      this.race.SkyNote = SkyClock(this.DarkSky);
      this.pos = this.race.Pos;
      this.race.Wrong = visited => {
        this.forestSound.Alarm();
        EmiTag.Show(EmiTag.Kind.Wrong,
            visited
                ? Lang.T("Denne posten er allerede besøkt", "Already visited", "Den här kontrollen är redan besökt")
                : Lang.T("Feil post", "Wrong control", "Fel kontroll"));
      };
      this.race.Found = finish => {
        this.forestSound.Found(finish);
        EmiTag.Show(finish ? EmiTag.Kind.Finish : EmiTag.Kind.Found,
            finish ? null : Lang.T("Post ", "Control ", "Kontroll ") + $"{this.race.Next + 1}");
        this.freeMouse = !finish;
      };
      EmiTag.Reset();
      // Explore faces the yaw found by ExploreStart, and other modes face 0.
      this.yaw = request.Explore ? exploreYaw : 0f;
      this.pitch = 0f;
      // Vandring faces the first control; Kompass turns 110° away from it, so the walker must turn
      // with the compass first.
      if (request.Vandring && !request.Explore && this.course.Controls.Count > 0) {
        var first = this.course.Controls[0].Pos;
        this.yaw = Mathf.Atan2(first.X - this.course.Start.X, -(first.Y - this.course.Start.Y)) * Mathf.Rad2Deg;
        if (request.Kompass) {
          this.yaw += 110f;
        }
      }

      this.race.Kompass = request.Kompass;
      this.mapView = new MapView(this.race,
          settings,
          this.mapPx,
          this.mapShader != null ? this.mapShader : Shader.Find("GameOrient/Map")) {
          Under = request.Explore ? null : this.mapUnder,
      };
      // The map's layers pass to the MapView, and the pixels are let go.
      this.mapUnder = null;
      this.runMap = request.Stroll || request.Runs != null ? null : RunMaps.Cut(this.mapPx, this.course);
      this.mapPx = null;
    }

    /// <summary>Builds the 3D scene from the prepared plans, timing each part.</summary>
    private void Build3D(World w, Weather.State sky) {
      // Lap adds each part's time to steps and restarts the clock.
      var watch = Stopwatch.StartNew();

      void Lap(string name) {
        this.steps += $" {name} {watch.ElapsedMilliseconds} ms;";
        watch.Restart();
      }

      var material = this.GroundMaterial(w);
      Lap("bakketeksturer");
      this.groundParent = new GameObject("Bakke").transform;
      this.groundMat = material;
      // Each square gets its coarse renderer now; a fine mesh made near the start waits in
      // FineData until ShowGroundTiles puts it in.
      foreach (var (x, y, fine, coarse) in this.groundPlan) {
        this.squares.Add(new Square {
            Area = new Rect(x, y, Tile, Tile),
            FineData = fine,
            Coarse = this.PutGround(coarse),
        });
      }

      this.groundPlan = null;
      // All fine tiles near the eye are put in at once, so the first frame shows no coarse ground.
      this.ShowGroundTiles(true);
      Lap("bakke");
      this.forest = new Forest(this.forestPlan, this.instancedShader, this.cullShader);
      Lap("skog");
      this.sunBake?.Dispose();
      // Baked shadows need the compute shader, support for it, and shade from the forest plan.
      this.sunBake = this.sunBakeShader != null && SystemInfo.supportsComputeShaders &&
                     this.forestPlan.Shade != null
          ? new SunBake(w, this.forestPlan.Shade, this.sunBakeShader)
          : null;
      Lap("bakte skygger");
      this.boulders = new Boulders(this.boulderPlan, this.instancedShader);
      this.scree = new Scree(this.screePlan, this.instancedShader);
      this.screePlan = null;
      this.bankStones = this.bankPlan != null ? new Scree(this.bankPlan, this.instancedShader) : null;
      this.bankPlan = null;
      this.cliffs = new Cliffs(this.cliffPlan, this.groundMat);
      this.things = new Things(this.thingPlan, this.instancedShader);
      this.powerLines = this.powerPlan != null ? new PowerLines(this.powerPlan, this.instancedShader) : null;
      this.powerPlan = null;
      Water.Add(new GameObject("Vann").transform, this.waterPlan, this.waterShader);
      var exploring = request != null && request.Explore;
      var flag = this.flagShader != null ? this.flagShader : Shader.Find("GameOrient/Flag");
      if (this.course != null && !exploring) {
        // A course gets control flags; Explore gets flags at its places instead.
        Flags.Add(new GameObject("Poster").transform, w, this.course, flag);
      }

      if (exploring && this.explorePlaces != null) {
        Flags.AddAt(new GameObject("Steder").transform,
            w,
            this.explorePlaces.ConvertAll(p => p.At),
            flag);
      }

      Lap("steiner, vann og poster");
      this.plants = new Plants(w, this.plantPlan, this.instancedShader);
      this.plantPlan = null;
      this.plants.Update(this.pos, true);
      Lap("planter");
      // The mountains are sized to this world, and _AlpsCount is read after Mountains.Add.
      this.alps = Mountains.Add(this.makingAlps, this.MountainShader, this.alpsSize = w.Size, this.alpsBackdrop);
      this.alpsCount = Shader.GetGlobalFloat("_AlpsCount");
      this.weatherView = new WeatherView(this.cam,
          this.deckShader != null ? this.deckShader : Shader.Find("GameOrient/SkyDeck"),
          this.particleShader != null ? this.particleShader : Shader.Find("Universal Render Pipeline/Particles/Unlit"),
          this.snowShader != null ? this.snowShader : Shader.Find("GameOrient/Snow"),
          Water.Materials);
      // ShowMountains needs the weatherView made just above.
      this.ShowMountains();
      this.weatherView.Show(sky, 0f, true);
      this.footprints = new Footprints(w,
          this.footprintShader != null ? this.footprintShader : Shader.Find("GameOrient/Footprints"),
          (x, y) => GroundMeshHeight(w, x, y, Fine));
      Lap("Alpene");
    }

    /// <summary>
    /// A spot a little west of each pond, ordered by how little the trees beyond it rise over the
    /// eye when looking east.
    /// </summary>
    private static List<Vector2> PondWestShores(World w) {
      var size = w.Size;
      var trees = new List<Tree>();
      foreach (var cell in w.Trees) {
        trees.AddRange(cell);
      }

      var shores = new List<(Vector2 At, float Rise)>();
      foreach (var (middleX, middleY) in PondMiddles(w)) {
        var x = middleX;
        // Walks west along the middle row to the pond's edge and stands 3 m further west.
        while (x > 0 && w.G[middleY * size + x - 1] == Ground.Water) {
          x--;
        }

        var at = new Vector2(Math.Max(0, x - 3), middleY + 0.5f);
        var eye = w.Height(at.x, at.y) + EyeHeight;
        var rise = 0f;
        foreach (var t in trees) {
          var dx = t.X - at.x;
          var dy = t.Y - at.y;
          var d = Mathf.Sqrt(dx * dx + dy * dy);
          // Trees east of the spot within 2 to 600 m, and within about 3° of due east (|dy| at
          // most 5% of d).
          if (d < 2f || d > 600f || Math.Abs(dy) > d * 0.05f || dx < 0f) {
            continue;
          }

          // The steepest rise of a tree top above the eye, as height over distance.
          rise = Math.Max(rise, (w.Height(t.X, t.Y) + t.H - eye) / d);
        }

        shores.Add((at, rise));
      }

      // Lowest rise first, so the first east view has the freest horizon.
      shores.Sort((a, b) => a.Rise.CompareTo(b.Rise));
      return shores.ConvertAll(s => s.At);
    }

    /// <summary>The middle cell of each pond.</summary>
    private static List<(int, int)> PondMiddles(World w) {
      var size = w.Size;
      // Flood-fills each pond of water cells with four neighbours and takes the mean of its cells.
      var seen = new bool[size * size];
      var middles = new List<(int, int)>();
      var stack = new Stack<int>();
      for (var i = 0; i < size * size; i++) {
        if (w.G[i] != Ground.Water || seen[i]) {
          continue;
        }

        long sumX = 0;
        long sumY = 0;
        var count = 0;
        stack.Push(i);
        seen[i] = true;
        while (stack.Count > 0) {
          var cell = stack.Pop();
          var cx = cell % size;
          sumX += cx;
          sumY += cell / size;
          count++;
          foreach (var n in new[] { cell - 1, cell + 1, cell - size, cell + size }) {
            // The column check stops a left or right neighbour from wrapping to the row before or
            // after.
            if (n >= 0 && n < size * size && Math.Abs(n % size - cx) <= 1 && !seen[n] &&
                w.G[n] == Ground.Water) {
              seen[n] = true;
              stack.Push(n);
            }
          }
        }

        // The mean cell, which can lie outside a curved pond.
        middles.Add(((int)(sumX / count), (int)(sumY / count)));
      }

      return middles;
    }

    /// <summary>A spot just south of each pond, nearest to <paramref name="from"/> first.</summary>
    private static List<Vector2> PondShores(World w, Vector2 from) {
      var size = w.Size;
      var shores = new List<Vector2>();
      foreach (var (x, y) in PondMiddles(w)) {
        var row = y;
        // Walks south from the middle past the water, then 5 m further, within the map.
        while (row < size - 1 && (row == y || w.G[row * size + x] == Ground.Water)) {
          row++;
        }

        shores.Add(new Vector2(x + 0.5f, Math.Min(size - 1, row + 5)));
      }

      // Nearest first from the start.
      shores.Sort((a, b) => (a - from).sqrMagnitude.CompareTo((b - from).sqrMagnitude));
      return shores;
    }

    private Material GroundMaterial(World w) {
      var size = w.Size;
      var material = new Material(this.groundShader) { name = "Bakke" };
      // The macro and kind pictures are full-size textures; paths, streams and slope have their
      // own makers.
      material.SetTexture("_Macro", Draw.Texture(this.macroPx, size, size, true, false, "Bakkefarger"));
      material.SetTexture("_Paths", GroundTextures.PathTexture(this.pathPx, size, "Stier"));
      material.SetTexture("_Streams", GroundTextures.PathTexture(this.streamPx, size, "Bekker"));
      material.SetTexture("_Kinds", Draw.Texture(this.kindPx, size, size, false, false, "Slags bakke"));
      material.SetTexture("_Slope", GroundTextures.SlopeTexture(this.slopePx, size));
      material.SetFloat("_HasSlope", 1f);
      var forestPhoto = GroundTextures.Photo("skogbunn");
      // A photo replaces the made detail where one exists, and the metres set how large it tiles;
      // for example, forest floor tiles at 1.5 m with a photo and 4 m without.
      material.SetTexture("_Forest", forestPhoto ?? GroundTextures.Detail(this.forestPx, "Skogbunn"));
      material.SetFloat("_ForestMetres", forestPhoto != null ? 1.5f : 4f);
      var rockPhoto = GroundTextures.Photo("fjellgrunn");
      material.SetTexture("_RockMask", GroundTextures.RockMask(w));
      material.SetTexture("_RockTex",
          rockPhoto != null ? rockPhoto : Draw.Texture(new byte[] { 128, 128, 128, 255 }, 1, 1, false, true, "Grått"));
      material.SetFloat("_RockMetres", 2f);
      var trailPhoto = GroundTextures.Photo("sti");
      if (trailPhoto != null) {
        material.SetTexture("_Trail", trailPhoto);
      }

      // Without a trail photo the trail layer gets size 0.
      material.SetFloat("_TrailMetres", trailPhoto != null ? 0.7f : 0f);
      var grassPhoto = GroundTextures.Photo("gress");
      material.SetTexture("_Heather", grassPhoto ?? GroundTextures.Detail(this.heatherPx, "Lyng"));
      material.SetFloat("_HeatherMetres", grassPhoto != null ? 1.3f : 0f);
      material.SetTexture("_Marsh", GroundTextures.Detail(this.marshPx, "Myr"));
      material.SetTexture("_Bare", GroundTextures.Detail(this.barePx, "Bar jord"));
      material.SetFloat("_WorldSize", size);
      return material;
    }

    private MeshRenderer PutGround(MeshData m) {
      var tile = new GameObject(m.Name);
      // Kept under the ground parent with the shared material.
      tile.transform.SetParent(this.groundParent, false);
      tile.AddComponent<MeshFilter>().sharedMesh = m.ToMesh();
      var renderer = tile.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = this.groundMat;
      return renderer;
    }

    /// <summary>
    /// Shows the fine tiles near the eye and the coarse ones elsewhere; fine tiles are made in the
    /// background as the eye comes near, and put in at most two a frame unless all are wanted.
    /// </summary>
    private void ShowGroundTiles(bool all = false) {
      var put = 0;
      foreach (var square in this.squares) {
        // The distance from the eye to the nearest point of the square, 0 when inside it.
        var dx = Math.Max(0f, Math.Max(square.Area.xMin - this.pos.x, this.pos.x - square.Area.xMax));
        var dy = Math.Max(0f, Math.Max(square.Area.yMin - this.pos.y, this.pos.y - square.Area.yMax));
        var distance2 = dx * dx + dy * dy;
        var near = distance2 < FineReach * FineReach;
        if (square.Fine == null && square.FineData == null) {
          // A fine mesh is made in the background within 450 m (202500 is 450²), ahead of being
          // shown within 300 m.
          if (square.FineMaking == null && distance2 < 202500f) {
            var w = this.world ?? this.previewWorld;
            var x0 = square.Area.x;
            var y0 = square.Area.y;
            square.FineMaking = Task.Run(() => GroundTile(w, x0, y0, Fine));
          }

          // A failed fine mesh is logged, and the square then starts a new task on a later frame.
          if (square.FineMaking != null && square.FineMaking.IsCompleted) {
            if (square.FineMaking.IsFaulted) {
              Debug.LogException(square.FineMaking.Exception);
            } else {
              square.FineData = square.FineMaking.Result;
            }

            square.FineMaking = null;
          }
        }

        // At most two new fine tiles a frame, unless all are asked for, so walking into new ground
        // does not stall a frame.
        if (near && square.Fine == null && square.FineData != null && (all || put++ < 2)) {
          square.Fine = this.PutGround(square.FineData);
          square.FineData = null;
        }

        if (square.Fine != null) {
          square.Fine.enabled = near;
        }

        // The coarse tile shows away from the eye, and also near it until the fine one is in.
        square.Coarse.enabled = !near || square.Fine == null;
      }
    }

    /// <summary>The height of the drawn ground mesh of the given step at a point.</summary>
    private static float GroundMeshHeight(World w, float x, float y, float step) {
      // Splits each cell along the diagonal from (x0 + step, y0) to (x0, y0 + step), as
      // GroundTile's triangles do. For example, at fx = 0.2 and fy = 0.3 the lower triangle gives
      // h00 + 0.2 (h10 − h00) + 0.3 (h01 − h00).
      var x0 = Mathf.Floor(x / step) * step;
      var y0 = Mathf.Floor(y / step) * step;
      var fx = (x - x0) / step;
      var fy = (y - y0) / step;
      var h00 = DrawnGround(w, x0, y0);
      var h10 = DrawnGround(w, x0 + step, y0);
      var h01 = DrawnGround(w, x0, y0 + step);
      var h11 = DrawnGround(w, x0 + step, y0 + step);
      if (fx + fy <= 1f) {
        return h00 + (h10 - h00) * fx + (h01 - h00) * fy;
      }

      return h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fy);
    }

    /// <summary>
    /// The tiles of the ground, each with its coarse mesh and, near the start, its fine one.
    /// </summary>
    private static List<(float, float, MeshData, MeshData)> GroundTiles(World w, Vector2 start) {
      var corners = new List<(float, float)>();
      // Tiles start every 128 m up to the map's last cell.
      for (float y = 0f; y < w.Size - 1; y += Tile) {
        for (float x = 0f; x < w.Size - 1; x += Tile) {
          corners.Add((x, y));
        }
      }

      var tiles = new (float, float, MeshData, MeshData)[corners.Count];
      Parallel.For(0, corners.Count, t => {
        var (x, y) = corners[t];
        var dx = Math.Max(0f, Math.Max(x - start.x, start.x - (x + Tile)));
        var dy = Math.Max(0f, Math.Max(y - start.y, start.y - (y + Tile)));
        var near = dx * dx + dy * dy < FineReach * FineReach;
        // Only squares within FineReach of the start get a fine mesh now; the rest wait for
        // ShowGroundTiles.
        tiles[t] = (x, y, near ? GroundTile(w, x, y, Fine) : null, GroundTile(w, x, y, Coarse));
      });
      return new List<(float, float, MeshData, MeshData)>(tiles);
    }

    /// <summary>
    /// The ground as drawn: lowered under the edges of ponds and in the beds of streams.
    /// </summary>
    private static float DrawnGround(World w, float x, float y) {
      var height = w.Height(x, y);
      var size = w.Size;
      var cell = Mathf.Clamp((int)y, 0, size - 1) * size + Mathf.Clamp((int)x, 0, size - 1);
      var wet = w.WetAt(x, y);
      // Ground near a pond is lowered 2 cm under the pond's level, and up to 72 cm more as wetness
      // rises from 0.4 to 0.9: wetness 0.65 lowers it 0.37 m below the level.
      if (wet > 0.12f) {
        var level = PondLevelNear(w, x, y);
        if (level is { } pond) {
          height = Mathf.Min(height, pond - 0.02f - 0.7f * Mathf.Clamp01((wet - 0.4f) / 0.5f));
        }
      }

      // Cells with a StreamD value above 60 skip the stream work entirely.
      if (w.StreamD[cell] > 60) {
        return height;
      }

      var stream = w.StreamAt(x, y);
      // half is 1.15 times the second item plus 8 cm, at least 17 cm, and bank adds 25 cm: a
      // second item of 0.5 gives half 0.655 and bank 0.905.
      var half = Mathf.Max(stream.Item2 * 1.15f + 0.08f, 0.17f);
      var bank = half + 0.25f;
      if (stream.Item5 >= 1f) {
        return height;
      }

      // Between the bank and half + 1.1 the ground is capped on a slope of 30 cm per metre from 6
      // cm under the sixth item.
      if (stream.Item1 >= bank) {
        if (stream.Item1 > half + 1.1f) {
          return height;
        }

        return Mathf.Min(height, stream.Item6 - 0.06f + 0.3f * (stream.Item1 - half));
      }

      // Inside the bank, the lowest sixth item of this point and of its neighbours half a metre
      // away (those also inside their own bank) is used, so the bed is level across.
      var water = stream.Item6;
      for (var i = 0; i < 4; i++) {
        var dx = i == 0 ? 0.5f : i == 1 ? -0.5f : 0f;
        var dy = i == 2 ? 0.5f : i == 3 ? -0.5f : 0f;
        var next = w.StreamAt(x + dx, y + dy);
        if (next.Item1 < Mathf.Max(next.Item2 * 1.15f + 0.08f, 0.17f) + 0.25f && next.Item5 < 1f) {
          water = Mathf.Min(water, next.Item6);
        }
      }

      return Mathf.Min(height, water - 0.06f);
    }

    /// <summary>The water level of the nearest pond cell within four cells; null when there is none.</summary>
    private static float? PondLevelNear(World w, float x, float y) {
      var size = w.Size;
      // A 9 × 9 window of cells around the point; the nearest water cell by its centre gives its H
      // value.
      var cx = (int)x;
      var cy = (int)y;
      var best = float.MaxValue;
      var level = 0f;
      for (var dy = -4; dy <= 4; dy++) {
        for (var dx = -4; dx <= 4; dx++) {
          var px = cx + dx;
          var py = cy + dy;
          if (px < 0 || py < 0 || px >= size || py >= size) {
            continue;
          }

          var i = py * size + px;
          if (w.G[i] != Ground.Water) {
            continue;
          }

          var d = (px + 0.5f - x) * (px + 0.5f - x) + (py + 0.5f - y) * (py + 0.5f - y);
          if (d < best) {
            best = d;
            level = w.H[i];
          }
        }
      }

      return best < float.MaxValue ? level : (float?)null;
    }

    /// <summary>
    /// One ground tile's mesh, with a skirt hanging 2 m down its edges so no gap shows between
    /// tiles of different steps.
    /// </summary>
    private static MeshData GroundTile(World w, float x0, float y0, float step) {
      // Vertices per side: a full square of the fine step has 128 / 1 + 1 = 129; squares at the
      // map's end are shorter.
      var nx = (int)(Math.Min(Tile, w.Size - 1 - x0) / step) + 1;
      var ny = (int)(Math.Min(Tile, w.Size - 1 - y0) / step) + 1;
      var mesh = new MeshData { Name = step == Fine ? "Rute nær" : "Rute" };
      for (var j = 0; j < ny; j++) {
        for (var i = 0; i < nx; i++) {
          var x = x0 + i * step;
          var y = y0 + j * step;
          mesh.Verts.Add(new Vector3(x, DrawnGround(w, x, y), -y));
          // Normals come from the height one metre either side, whatever the step.
          var sx = w.Height(x + 1f, y) - w.Height(x - 1f, y);
          var sy = w.Height(x, y + 1f) - w.Height(x, y - 1f);
          mesh.Normals.Add(new Vector3(-sx, 2f, sy).normalized);
        }
      }

      // Capacity for the surface's two triangles per cell plus the skirt.
      var tris = new List<int>((nx - 1) * (ny - 1) * 6 + (nx + ny) * 12);
      for (var j = 0; j < ny - 1; j++) {
        for (var i = 0; i < nx - 1; i++) {
          var a = j * nx + i;
          var b = a + 1;
          var c = a + nx;
          var d = c + 1;
          tris.Add(a);
          tris.Add(b);
          tris.Add(c);
          tris.Add(b);
          tris.Add(d);
          tris.Add(c);
        }
      }

      // The edge indices go round the square in one loop: along the first row, down the last
      // column, back along the last row, and up the first column.
      var edge = new List<int>();
      for (var i = 0; i < nx; i++) {
        edge.Add(i);
      }

      for (var j = 1; j < ny; j++) {
        edge.Add(j * nx + nx - 1);
      }

      for (var i = nx - 2; i >= 0; i--) {
        edge.Add((ny - 1) * nx + i);
      }

      for (var j = ny - 2; j >= 0; j--) {
        edge.Add(j * nx);
      }

      var skirt = mesh.Verts.Count;
      foreach (var e in edge) {
        // The skirt hangs 2 m straight down from each edge vertex, keeping its normal.
        mesh.Verts.Add(mesh.Verts[e] - new Vector3(0f, 2f, 0f));
        mesh.Normals.Add(mesh.Normals[e]);
      }

      // Two triangles join each pair of edge vertices to their hanging copies.
      for (var k = 0; k < edge.Count - 1; k++) {
        var top0 = edge[k];
        var top1 = edge[k + 1];
        var low0 = skirt + k;
        var low1 = skirt + k + 1;
        tris.Add(top0);
        tris.Add(low0);
        tris.Add(top1);
        tris.Add(top1);
        tris.Add(low0);
        tris.Add(low1);
      }

      mesh.Subs.Add(tris.ToArray());
      return mesh;
    }
  }
}

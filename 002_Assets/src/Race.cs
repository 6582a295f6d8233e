/*
 * Simulates one run over an orienteering course and keeps its clock, trail and results. Each
 * frame's input goes into Tick, which advances the game clock and moves the runner through Move
 * and Step. Free decides what blocks a step. After each sub-step, Move checks for a punched
 * control (Touch and Punch), the finish, an explore place (CheckPlaces) or the end of a rerun leg
 * (TouchRerun). Punches append to Splits, PlayedSplits and NormSplits, close the leg's route from
 * the trail, score the leg and build the LegNote that the caller shows at the control. Replay and
 * the ForTest helpers fill the same lists without running, so every result view reads one shared
 * set of state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GameOrient
{
    internal sealed class Race
    {
        /// <summary>
        /// Reach passed as the third argument to World.SpeedAt every time a movement speed is
        /// looked up.
        /// </summary>
        public const float PathReach = 1.3f;

        /// <summary>
        /// Chosen pace in seconds per kilometre. ClockRate divides RealPace by it, and Warp scales
        /// ground covered by it. Changing it mid-leg is what makes the normalised times differ from
        /// the raw ones.
        /// </summary>
        public int PaceSeconds;
        /// <summary>Teller fart §87 – hele sporet, ikke strekket du er på.</summary>
        private double chosenSeconds, chosenKm;
        // Faren og distansen på strekket du holder på med akkurat nå (§87).
        private double legRun, legKm, runTotal;
        /// <summary>
        /// A control counts as touched once the runner is within this distance of it. Touch and
        /// TouchRerun both use it.
        /// </summary>
        const float PunchDist = 4f;
        /// <summary>
        /// The finish is reached within this distance of Course.Finish, but Move only tests it once
        /// Next has passed the last control.
        /// </summary>
        const float FinishDist = 6f;

        public readonly World World;
        public readonly Course Course;
        public readonly string Number;
        /// <summary>
        /// A stroll disables drift, reruns, giving up and cheat counting, and it drops the cheat
        /// line from the leg note.
        /// </summary>
        public readonly bool Stroll;
        /// <summary>
        /// Viewpoint mode. Punches always hold the clock, legs are not scored, and after the finish
        /// the runner roams freely (Roaming, TickFree).
        /// </summary>
        public readonly bool Topptur;
        public bool Vandring;
        public bool NoCompass;

        /// <summary>
        /// Idle and Setup share Briefing's value, so a test against any of the three names matches
        /// the same state.
        /// </summary>
        public enum State { Briefing, Running, Paused, Review, Finished, Idle = Briefing, Setup = Briefing }
        public State Now { get; private set; } = State.Briefing;

        /// <summary>
        /// Game clock in seconds. Tick adds dt times ClockRate divided by MapCostNow while the
        /// runner moves and plain dt while standing. Ticks that return early for Held or stopped
        /// add nothing.
        /// </summary>
        public double Time { get; private set; }

        /// <summary>
        /// Real seconds played. Counting starts after the first real step and runs in Running or
        /// Review, but never during a rerun.
        /// </summary>
        public double Played { get; private set; }

        /// <summary>True from when you press start until you take your first step off the control.</summary>
        public bool Held { get; private set; }

        /// <summary>
        /// Set by the first tick that actually moves the runner, or by the test jumps. Until then
        /// Played does not count.
        /// </summary>
        public bool SetOff { get; private set; }

        /// <summary>
        /// Turns true on the first forward input of a leg. Showing a new leg note resets it.
        /// </summary>
        public bool LegUnderway { get; private set; }

        /// <summary>
        /// Straight-line progress along the course in world units. The completed legs' length is
        /// added to how much closer to the next point the runner is than the leg start. Example:
        /// with legs of 300 and 200, Next = 1 and the runner 50 from the leg's end, the result is
        /// 300 + (200 - 50) = 450. Being farther away than the start counts as 0 progress. Once
        /// past the last leg, the full course length is returned.
        /// </summary>
        public float AirRun
        {
            get
            {
                if (Next >= legPts.Count - 1) return legsDone[legsDone.Length - 1];
                var a = legPts[Next]; var b = legPts[Next + 1];
                var dist = (new UnityEngine.Vector2(b.X, b.Y) - Pos).magnitude;
                return legsDone[Next] + Math.Max(0f, World.Dist(a, b) - dist);
            }
        }
        /// <summary>
        /// Persisted preference that holds the clock at the start and at controls. It defaults to
        /// on and always reads false in ranked mode. The setter saves PlayerPrefs at once.
        /// </summary>
        public static bool HoldClock
        {
            get => !Ranked.Now && UnityEngine.PlayerPrefs.GetInt("GameOrient.StoppKlokka", 1) != 0;
            set { UnityEngine.PlayerPrefs.SetInt("GameOrient.StoppKlokka", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Game seconds per real moving second. Example: RealPace 300 and PaceSeconds 150 give 2.
        /// </summary>
        public float ClockRate => (float)RealPace / PaceSeconds;

        /// <summary>
        /// Reference pace. Ranked mode always uses World.TrackPace. Otherwise the stored preference
        /// is used, clamped to 210..600 on every read; the setter stores the value unclamped.
        /// </summary>
        public static int RealPace
        {
            get => Ranked.Now ? World.TrackPace
                 : UnityEngine.Mathf.Clamp(UnityEngine.PlayerPrefs.GetInt("GameOrient.Referansefart", World.TrackPace),
                                           RealPaceMin, RealPaceMax);
            set { UnityEngine.PlayerPrefs.SetInt("GameOrient.Referansefart", value); UnityEngine.PlayerPrefs.Save(); }
        }
        /// <summary>
        /// During a rerun, the leg being rerun is reported instead of the real next control, so
        /// leg-based views follow the rerun. The setter always writes the real index.
        /// </summary>
        public int Next { get => Rerunning ? rerunLeg : next; private set => next = value; }
        int next;

        public float SpeedNow { get; private set; }
        public float Grade { get; private set; }

        public Vector2 Pos;
        /// <summary>
        /// Re-prices the moving part of a leg at the current RealPace and keeps standing time as it
        /// was. legRun is moving game time and legKm is moving time divided by PaceSeconds. If the
        /// pace never changed during the leg, the two terms cancel and the leg comes back
        /// unchanged.
        /// </summary>
        public double NormalisedLeg(double leg) => leg - legRun + legKm * RealPace;
        /// <summary>
        /// The same re-pricing as NormalisedLeg, applied to the whole race using runTotal and
        /// chosenKm.
        /// </summary>
        public double NormalisedSoFar => Time - runTotal + chosenKm * RealPace;
        /// <summary>
        /// Text before the first comma of Number, or the whole string when there is no comma.
        /// </summary>
        public string MapName => Number.Split(',')[0];
        /// <summary>
        /// The course's point sequence from Course.Points(). legsDone[i] holds the cumulative
        /// distance up to legPts[i], so legsDone[0] is 0.
        /// </summary>
        readonly List<PointF> legPts;
        readonly float[] legsDone;
        public const int RealPaceMin = 210, RealPaceMax = 600;

        /// <summary>
        /// Wrong gets true when the touched control was already visited and false when it lies
        /// ahead. Found gets true at the finish and false at a control.
        /// </summary>
        public Action<bool> Wrong, Found;
        /// <summary>
        /// Set after a punch, a found place, leaving review or ending a rerun. Tick then ignores
        /// input until a frame with no input arrives, so a held key does not carry the runner past
        /// the control.
        /// </summary>
        bool stopped;

        /// <summary>
        /// Set by Replay. ResultTime then uses the saved Time as it is, not a re-normalised one.
        /// </summary>
        bool replayed;

        /// <summary>Fired when a place is reached; the bool is true when it was the last one.</summary>
        public Action<bool> PlaceReached;
        /// <summary>
        /// PlacesFor stops adding places at this count.
        /// </summary>
        public const int PlaceCount = 5;
        int rerunLeg;
        /// <summary>
        /// Keeps the first rerun tick from counting time until the player gives input. The tuple
        /// that follows is the snapshot StartRerun takes and EndRerun restores.
        /// </summary>
        bool rerunHeld;
        (Vector2 pos, int near, bool held, bool underway, bool awaitGo, string message, bool calm,
         double until, bool waits, LegNote note, float sideRate, System.Random sideRandom) saved;
        /// <summary>
        /// Trail index where the current leg began. AddLeg copies from here, so each leg route
        /// starts on the previous leg's last point.
        /// </summary>
        int legTrail;
        /// <summary>
        /// Value of clock at which Message is cleared. double.MaxValue keeps a note up until
        /// forward input starts its fade.
        /// </summary>
        double messageUntil;
        /// <summary>
        /// When true, the next forward input replaces the open-ended message time with a 0.8 s
        /// fade.
        /// </summary>
        bool messageWaits;
        /// <summary>
        /// Real seconds since construction, pauses included. Message timing is measured against it,
        /// not against Time.
        /// </summary>
        double clock;

        /// <summary>
        /// Distance from a passed viewpoint, or from the finish, within which AtView reports true.
        /// </summary>
        const float ViewDist = 60f;
        /// <summary>
        /// Tree trunk hit by the last Free test. It is cleared at the start of every Step.
        /// </summary>
        Vector2? trunk;
        /// <summary>
        /// Trunk that last added a twist, so sliding along one trunk over several steps twists only
        /// once.
        /// </summary>
        Vector2? twistedBy;
        /// <summary>
        /// Turn still owed to the caller. TakeTwist releases it at no more than TwistRate per
        /// second.
        /// </summary>
        float twist;
        const float TwistMin = 3f, TwistMax = 10f, TwistRate = 40f;

        /// <summary>
        /// While false, Drift returns at once, so twist comes only from trunks.
        /// </summary>
        public static readonly bool DriftOn = false;

        /// <summary>
        /// Distance over which a drift rate loses its memory. The decay factor per step is min(1,
        /// metres / 120).
        /// </summary>
        const float DriftLength = 120f;
        float driftRate;
        System.Random driftRandom;
        const float DriftSigma = 0.12f;

        /// <summary>
        /// Enables SideDrift, which moves the runner sideways off paths in a normal race.
        /// </summary>
        public static readonly bool SideDriftOn = true;
        const float SideSigma = 0.06f;
        float sideRate;
        System.Random sideRandom;

        /// <summary>
        /// Set when a leg note is shown. While it is set and at least one split exists, each tick
        /// adds to ReadAtControls.
        /// </summary>
        public bool AwaitGo;
        /// <summary>
        /// Extra seconds that FakeLegs spreads over missed legs across a whole course, scaled down
        /// by the share of legs being faked.
        /// </summary>
        const double MissPerCourse = 420d;

        /// <summary>
        /// Metres per real second at the track pace. Example: TrackPace 300 gives about 3.33.
        /// </summary>
        public static readonly float TopSpeed = 1000f / World.TrackPace;
        public static readonly float[] SpeedSteps = { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.25f, 2.5f, 2.75f, 3f };

        /// <summary>
        /// Paces for each speed step at the current RealPace. Example: RealPace 300 gives 300, 240,
        /// 200, 171, 150, 133, 120, 109, 100.
        /// </summary>
        public static int[] PaceSteps
            => (from f in SpeedSteps select PaceFor(f)).ToArray();

        // From running speed to pace number.
        public static int PaceFor(float times) => UnityEngine.Mathf.RoundToInt(RealPace / times);

        /// <summary>The pace, in the way you would say it: "1×", "1,25×", "1,5×"… up to "3×" — the quarters as nominal, and in between how many "×" you are running at.</summary>
        public static string Times(int paceSeconds) => Times(paceSeconds, RealPace);

        /// <summary>
        /// Snaps the speed multiple to the nearest quarter when within 0.03 of it, and otherwise
        /// rounds it to hundredths. The decimal point is localised. Examples: 300 / 171 = 1.754 is
        /// 0.004 from 1.75, so the result is "1.75×" (with a comma in Norwegian and Swedish). 300 /
        /// 190 = 1.579 is 0.079 from 1.5, so it becomes "1.58×".
        /// </summary>
        public static string Times(int paceSeconds, int realPace)
        {
            float raw = realPace / (float)paceSeconds;
            float step = UnityEngine.Mathf.Round(raw * 4f) / 4f;
            float v = UnityEngine.Mathf.Abs(raw - step) < 0.03f ? step : UnityEngine.Mathf.Round(raw * 100f) / 100f;
            return v.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", Lang.T(",", ".", ",")) + "×";
        }
        /// <summary>
        /// Multiplier on ground covered per real second. Since TopSpeed is 1000 / TrackPace, it
        /// equals TrackPace / PaceSeconds. Example: 300 / 150 = 2 covers twice the ground.
        /// </summary>
        public float Warp => 1000f / (PaceSeconds * TopSpeed);

        /// <summary>What the pace came to: the game seconds banked over the kilometres run on them.</summary>
        public double ChosenPace => chosenKm > 0 ? chosenSeconds / chosenKm : PaceSeconds;
        /// <summary>
        /// Cumulative game Time at each punch and at the finish, one entry per completed leg.
        /// </summary>
        public readonly List<double> Splits = new List<double>();
        /// <summary>
        /// Cumulative real Played seconds, kept in step with Splits.
        /// </summary>
        public readonly List<double> PlayedSplits = new List<double>();

        /// <summary>
        /// Cumulative NormalisedSoFar, kept in step with Splits. Replay fills it with the raw
        /// splits.
        /// </summary>
        public readonly List<double> NormSplits = new List<double>();
        /// <summary>
        /// Appends to all three split lists together so they stay index-aligned by leg.
        /// </summary>
        void AddSplit()
        {
            Splits.Add(Time); PlayedSplits.Add(Played); NormSplits.Add(NormalisedSoFar);
        }

        /// <summary>
        /// A live race reports the normalised total and a replay reports the saved Time.
        /// </summary>
        public double ResultTime => replayed ? Time : NormalisedSoFar;
        public double ResultTotal => ResultTime;

        /// <summary>
        /// A leg is the difference of cumulative splits, so leg 0 starts from 0. Legs not yet
        /// recorded give 0.
        /// </summary>
        public double ResultLeg(int i) =>
            i >= NormSplits.Count ? 0d : NormSplits[i] - (i > 0 ? NormSplits[i - 1] : 0d);

        /// <summary>
        /// Real seconds spent on leg i, taken from the cumulative PlayedSplits in the same way.
        /// </summary>
        public double PlayedLeg(int i) =>
            i >= PlayedSplits.Count ? 0d : PlayedSplits[i] - (i > 0 ? PlayedSplits[i - 1] : 0d);

        /// <summary>
        /// trail and trailTimes are parallel lists. Each point is stamped with the normalised race
        /// time when it is added.
        /// </summary>
        void AddTrail(PointF p)
        {
            trail.Add(p);
            trailTimes.Add(NormalisedSoFar);
        }

        /// <summary>
        /// Bulk form used for faked and replayed legs. The caller supplies one time per point.
        /// </summary>
        void AddTrail(List<PointF> pts, List<double> times)
        {
            trail.AddRange(pts);
            trailTimes.AddRange(times);
        }

        void ClearTrail()
        {
            trail.Clear();
            trailTimes.Clear();
        }

        /// <summary>
        /// Copies the trail from index from to its end, with the matching times, as one leg route.
        /// </summary>
        void AddLeg(int from)
        {
            LegRoutes.Add(trail.GetRange(from, trail.Count - from));
            LegTimes.Add(trailTimes.GetRange(from, trail.Count - from));
        }

        /// <summary>
        /// n times spread evenly from t0 to t1, both ends included. Example: n = 3 over 0..10 gives
        /// 0, 5, 10. n = 1 gives only t0, and n = 0 gives an empty list.
        /// </summary>
        static List<double> Even(int n, double t0, double t1)
        {
            var times = new List<double>(n);
            for (int i = 0; i < n; i++) times.Add(t0 + (t1 - t0) * i / Math.Max(1, n - 1));
            return times;
        }

        public IReadOnlyList<PointF> Trail => trail;
        /// <summary>
        /// Reads as (Vandring and not Explore) or Topptur.
        /// </summary>
        public bool TrailCanHide => Vandring && !Explore || Topptur;
        public int PlacesFound => Places.Count(p => p.Found);
        public bool AllPlacesFound => Places.Count > 0 && Places.All(p => p.Found);

        /// <summary>
        /// Minimum height above its 50-unit surroundings for a peak to be picked ahead of the
        /// others in PlacesFor.
        /// </summary>
        const float ClearTop = 6f;
        /// <summary>
        /// A place counts as found within this distance of its spot.
        /// </summary>
        const float PlaceReach = 5f;
        /// <summary>
        /// Splits.Count for which legRun and legKm were last zeroed. The reset happens on the first
        /// moving tick of each leg.
        /// </summary>
        int legOf = -1;
        /// <summary>
        /// Index of the control currently within PunchDist, or -1. Touch only punches when this
        /// changes, so standing on a control punches it once.
        /// </summary>
        int near = -1;
        /// <summary>
        /// Map-reading cost for the current tick. It divides clock growth, so 1 means no extra
        /// cost.
        /// </summary>
        public float MapCostNow { get; private set; } = 1f;
        /// <summary>
        /// Per scored leg: fastest time converted to game seconds, the course's fastest value, and
        /// the value Grid.Along gives for the route actually run. Item1 is compared with leg times;
        /// Item2 and Item3 give the route score.
        /// </summary>
        public readonly List<ValueTuple<double, float, float>> LegScores = new List<ValueTuple<double, float, float>>();
        readonly List<PointF> trail = new List<PointF>();
        readonly List<double> trailTimes = new List<double>();
        public readonly List<List<double>> LegTimes = new List<List<double>>();
        public readonly List<Place> Places = new List<Place>();
        public sealed class Place { public Feature F; public Vector2 At; public bool Found; }
        /// <summary>
        /// Places lie between 50 and 400 units from the start and at least 50 units apart.
        /// </summary>
        const float PlaceNear = 50f, PlaceFar = 400f, PlaceApart = 50f;
        public bool TrailShown { get; private set; } = true;
        /// <summary>
        /// Inclusive trail index ranges hidden by SetTrail.
        /// </summary>
        public readonly List<ValueTuple<int, int>> TrailHidden = new List<ValueTuple<int, int>>();
        /// <summary>
        /// Start of the hidden range still open, or -1 while the trail is shown.
        /// </summary>
        int hiddenFrom = -1;
        /// <summary>
        /// How many more leg notes may offer hiding the trail. Hiding it sets this to 0.
        /// </summary>
        int trailOffers = 2;
        /// <summary>
        /// One point list per leg, with the matching per-point times in LegTimes.
        /// </summary>
        public readonly List<List<PointF>> LegRoutes = new List<List<PointF>>();
        public string SkyNote = "";
        /// <summary>
        /// Content of the panel shown at the start, at a control or at a found place.
        /// </summary>
        public sealed class LegNote
        {
            public string Title;
            public string[][] Summary; // header row, value rows
            public bool TrailOffer;
            public int[][] SummaryScores; // per row: score for time and route choice, in percent
            public string Heading;
            public Feature PlaceFeature; // described feature, to point it out on the map
            public string Clock;
            public string Advice;
            public string[] Steps;
            public string[] RealisticSteps;
            public bool AtStart;
            public List<ValueTuple<string, string, int?>> Found = new List<ValueTuple<string, string, int?>>();
            public List<ValueTuple<string, string>> Leg = new List<ValueTuple<string, string>>();
            /// <summary>
            /// Index into Leg of the distance row, or -1 when there is none. PlaceRow works the
            /// same way for the placing row.
            /// </summary>
            public int DistanceRow = -1;
            public int PlaceRow = -1;
        }

        /// <summary>
        /// SetWeather runs while Time is still 0, so the starting weather kind is the one at time
        /// 0. legsDone is summed here once, because AirRun reads it every frame.
        /// </summary>
        public Race(World w, Course c, string number, int paceSeconds, bool stroll, Weather weather, bool topptur = false)
        {
            World = w;
            Course = c;
            Number = number;
            PaceSeconds = paceSeconds;
            Stroll = stroll;
            Topptur = topptur;
            SetWeather(weather);
            Pos = new Vector2(c.Start.X, c.Start.Y);
            AddTrail(c.Start);
            legPts = new List<PointF>(c.Points());
            legsDone = new float[legPts.Count];
            for (int i = 1; i < legPts.Count; i++)
                legsDone[i] = legsDone[i - 1] + World.Dist(legPts[i - 1], legPts[i]);
        }

        /// <summary>
        /// Dry means not on water and more than 2 units from a stream.
        /// </summary>
        static bool Dry(World w, float x, float y) => w.GroundAt(x, y) != Ground.Water && w.StreamDistAt(x, y) > 2f;

        /// <summary>
        /// Scans a 4-unit grid in the 50..400 ring around from, skipping a 20-unit border. A point
        /// is kept when it lies on covered or open ground, has marsh 4 units away in one of eight
        /// directions, and at least a quarter of a 12-unit disc around it is marsh. The disc has 49
        /// samples, so 13 marsh samples are needed, since 13 × 4 = 52 ≥ 49 while 12 × 4 = 48 is
        /// not.
        /// </summary>
        static List<Feature> MarshEdges(World w, Vector2 from)
        {
            bool Marsh(float x, float y) => w.GroundAt(x, y) == Ground.Marsh;
            var p = new List<Feature>();
            for (float y = from.y - PlaceFar; y <= from.y + PlaceFar; y += 4f)
                for (float x = from.x - PlaceFar; x <= from.x + PlaceFar; x += 4f)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), from);
                    if (dist < PlaceNear || dist > PlaceFar) continue;
                    if (x < 20f || y < 20f || x > w.Size - 20 || y > w.Size - 20) continue;
                    var g = w.GroundAt(x, y);
                    if (g != Ground.Covered && g != Ground.Open) continue;
                    bool near = false;
                    for (int i = 0; i < 8 && !near; i++)
                    { float a = i * Mathf.PI / 4f; near = Marsh(x + Mathf.Cos(a) * 4f, y + Mathf.Sin(a) * 4f); }
                    if (!near) continue;
                    int inm = 0, tot = 0;
                    for (float dy = -12f; dy <= 12f; dy += 3f)
                        for (float dx = -12f; dx <= 12f; dx += 3f)
                        {
                            if (dx * dx + dy * dy > 144f) continue;
                            tot++; if (Marsh(x + dx, y + dy)) inm++;
                        }
                    if (inm * 4 < tot) continue;
                    p.Add(new Feature { Kind = FeatureKind.Marsh, X = x, Y = y, FlagX = x, FlagY = y, Where = "kanten" });
                }
            return p;
        }

        /// <summary>
        /// Picks up to PlaceCount places near start. Candidates are sorted nearest first. Each kind
        /// in list order contributes its first candidate that is at least PlaceApart from those
        /// already taken. Because the list has six kinds and the limit is five, junctions only get
        /// a turn when an earlier kind had none. Leftover slots are then filled with any non-marsh
        /// candidate not yet used.
        /// </summary>
        public static List<Place> PlacesFor(World w, PointF start, Vector2? marshNear = null)
        {
            var places = new List<Place>();
            FeatureKind[] kinds = { FeatureKind.Peak, FeatureKind.Water, FeatureKind.Boulder,
                                    FeatureKind.Cliff, FeatureKind.Marsh, FeatureKind.Junction };
            Vector2 from = new Vector2(start.X, start.Y);
            // Distances are measured from the spot Flags.Spot gives for a post on the feature.
            // Both that spot and the feature's flag must be dry.
            var candidates = w.Features.Concat(w.Junctions).Concat(MarshEdges(w, from))
                .Where(f => kinds.Contains(f.Kind))
                .Select(f => { var p = Flags.Spot(new Post { Feature = f });
                               return (f, at: new Vector2(p.X, p.Y)); })
                .Where(t => { float d = Vector2.Distance(t.at, from); return d >= PlaceNear && d <= PlaceFar; })
                .Where(t => Dry(w, t.f.FlagX, t.f.FlagY) && Dry(w, t.at.x, t.at.y))
                .OrderBy(t => Vector2.Distance(t.at, from)).ToList();
            foreach (var kind in kinds)
            {
                if (places.Count == PlaceCount) break;
                var inKind = candidates.Where(t => t.f.Kind == kind);
                // Peaks standing at least ClearTop above their ring come first, nearest first. All
                // peaks by descending height follow as a fallback.
                if (kind == FeatureKind.Peak)
                    inKind = inKind.Where(t => Height(t.f) >= ClearTop)
                                   .Concat(inKind.OrderByDescending(t => Height(t.f)));
                // With marshNear given, the marsh edge closest to that point wins instead of the
                // one closest to the start.
                if (kind == FeatureKind.Marsh && marshNear != null)
                {
                    var m = marshNear.Value;
                    inKind = inKind.OrderBy(t => Vector2.Distance(t.at, m));
                }
                foreach (var t in inKind)
                {
                    if (!Admissible(t.at)) continue;
                    Adopt(t);
                    break;
                }
            }
            foreach (var t in candidates)
            {
                if (places.Count == PlaceCount) break;
                if (t.f.Kind != FeatureKind.Marsh && !places.Any(p => p.F == t.f) && Admissible(t.at))
                    Adopt(t);
            }
            bool Admissible(Vector2 at) => places.All(p => Vector2.Distance(p.At, at) >= PlaceApart);
            void Adopt((Feature f, Vector2 at) t) => places.Add(new Place { F = t.f, At = t.at });
            // Height over the mean of 16 samples on a 50-unit ring. Example: a top at 120 with a
            // ring mean of 112 gives 8, which passes ClearTop.
            float Height(Feature f)
            {
                float ring = 0f;
                for (int i = 0; i < 16; i++) { float a = i * Mathf.PI / 8f;
                    ring += w.Height(f.X + Mathf.Cos(a) * 50f, f.Y + Mathf.Sin(a) * 50f) / 16f; }
                return w.Height(f.X, f.Y) - ring;
            }
            return places;
        }

        /// <summary>
        /// Copies each place into a new object, so Found starts false and the caller's list is not
        /// changed later.
        /// </summary>
        public void SetPlaces(IEnumerable<Place> places)
        {
            Places.Clear();
            Places.AddRange(places.Select(p => new Place { F = p.F, At = p.At }));
        }
        static string PlaceName(Feature f)
        {
            switch (f.Kind)
            {
                case FeatureKind.Peak: return Lang.T("toppen", "the top", "toppen");
                case FeatureKind.Water: return Post.WaterThe(f.Size);
                case FeatureKind.Boulder: return Lang.T("steinen", "the boulder", "stenen");
                case FeatureKind.Cliff: return Lang.T("stupet", "the cliff", "stupet");
                case FeatureKind.Pit: return Lang.T("gropa", "the depression", "gropen");
                case FeatureKind.Marsh: return Lang.T("myrkanten", "the edge of the marsh", "myrkanten");
                default: return Lang.T("stikrysset", "the path junction", "stigkorsningen");
            }
        }

        /// <summary>
        /// Upper-cases the first character. An empty string comes back unchanged.
        /// </summary>
        static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);
        static string PlaceLesson(Feature f)
        {
            switch (f.Kind)
            {
                case FeatureKind.Peak: return Lang.T("En topp er brune høydekurver som lukker seg rundt den. Jo tettere kurvene ligger, jo brattere er det.",
                    "A top is brown contour lines closing round it. The closer the lines, the steeper the slope.", "En topp är bruna höjdkurvor som sluter sig runt den. Ju tätare kurvorna ligger, desto brantare är det.");
                case FeatureKind.Water: return Lang.T("Blått er vann. " + Cap(Post.WaterA(f.Size)) + " er en blå flekk – du kommer ikke over, bare rundt.",
                    "Blue is water. " + Cap(Post.WaterA(f.Size)) + " is a blue patch – you can't cross it, only go round.", "Blått är vatten. " + Cap(Post.WaterA(f.Size)) + " är en blå fläck – du kommer inte över, bara runt.");
                case FeatureKind.Boulder: return Lang.T("En stor stein er en liten svart prikk på kartet.",
                    "A big boulder is a small black dot on the map.", "En stor sten är en liten svart prick på kartan.");
                case FeatureKind.Cliff: return Lang.T("Et stup er en tykk svart strek. Der kommer du ikke ned – gå rundt.",
                    "A cliff is a thick black line. You can't get down there – go round.", "Ett stup är ett tjockt svart streck. Där kommer du inte ner – gå runt.");
                case FeatureKind.Marsh: return Lang.T("Myr er blå vannrette streker på kartet. Der går det tyngre, og kanten av myra er et godt holdepunkt.",
                    "Marsh is blue horizontal lines on the map. It is heavier going there, and the edge of the marsh is a good point to go by.", "Myr är blå vågräta streck på kartan. Där går det tyngre, och myrkanten är en bra hållpunkt.");
                case FeatureKind.Pit: return Lang.T("En grop er en brun ring med små streker som peker innover – ned i gropa.",
                    "A depression is a brown ring with small ticks pointing in – down into it.", "En grop är en brun ring med små streck som pekar inåt – ner i gropen.");
                default: return Lang.T("Stier er svarte stiplede streker. Der to stier møtes, er det et kryss.",
                    "Paths are black dashed lines. Where two meet, there is a junction.", "Stigar är svarta streckade linjer. Där två stigar möts är det en korsning.");
            }
        }

        /// <summary>
        /// Marks at most one place per call: the first unfound one within PlaceReach. PlaceReached
        /// fires before the note is built. The runner is then halted the same way as at a control:
        /// the note stays up until forward input, stopped and AwaitGo are set, and LegUnderway is
        /// cleared. In Tur mode the final note leaves out the pointer to the next demo.
        /// </summary>
        void CheckPlaces()
        {
            foreach (var p in Places)
            {
                if (p.Found || Vector2.Distance(Pos, p.At) > PlaceReach) continue;
                p.Found = true;
                int n = PlacesFound;
                bool last = n == Places.Count;
                PlaceReached?.Invoke(last);
                string name = PlaceName(p.F);
                var note = new LegNote
                {
                    Title = last ? Lang.T("Du fant alle stedene!", "You found all the places!", "Du hittade alla platserna!") : Lang.T("Du fant " + name + "! (" + n + " av " + Places.Count + ")", "You found " + name + "! (" + n + " of " + Places.Count + ")", "Du hittade " + name + "! (" + n + " av " + Places.Count + ")"),
                    Steps = last && Tur ? new[] { PlaceLesson(p.F), Lang.T("Du fant alle " + Places.Count + " på " + Fmt(Time) + ".", "You found all " + Places.Count + " in " + Fmt(Time) + ".", "Du hittade alla " + Places.Count + " på " + Fmt(Time) + ".") }
                        : last ? new[]{PlaceLesson(p.F), Lang.T("Du fant alle " + Places.Count + " på " + Fmt(Time) + ".", "You found all " + Places.Count + " in " + Fmt(Time) + ".", "Du hittade alla " + Places.Count + " på " + Fmt(Time) + "."), Lang.T("Neste steg: «Lær å bruke kompass» i demomenyen.", "Next step: «Learn to use the compass» in the demo menu.", "Nästa steg: «Lär dig använda kompassen» i demomenyn.")}
                        : new[] { PlaceLesson(p.F) },
                };
                Note = note;
                Message = note.Title;
                MessageSmileys = null;
                messageWaits = MessageCalm = true; messageUntil = double.MaxValue; stopped = true; AwaitGo = true; LegUnderway = false;
                return;
            }
        }

        /// <summary>
        /// Trail points from this index on belong to a hidden stretch still open, so drawing stops
        /// there.
        /// </summary>
        public int TrailDrawnTo => hiddenFrom >= 0 ? hiddenFrom : trail.Count;

        /// <summary>
        /// Only acts when hiding is allowed and the state really changes. Both directions first add
        /// the current position, so the visible line ends and resumes exactly where the runner
        /// stood. Example: with 10 points, hiding adds index 10 and hides from 11. Showing again
        /// when 20 points exist adds index 20 and records the range (11, 20).
        /// </summary>
        public void SetTrail(bool on)
        {
            if (!TrailCanHide || on == TrailShown) return;
            if (!on)
            {
                AddTrail(new PointF(Pos.x, Pos.y));
                hiddenFrom = trail.Count; trailOffers = 0;
            }
            else
            {
                AddTrail(new PointF(Pos.x, Pos.y));
                TrailHidden.Add((hiddenFrom, trail.Count - 1)); hiddenFrom = -1;
            }
            TrailShown = on;
        }
        /// <summary>
        /// A point is hidden if it lies in any closed range, or at or after the start of the open
        /// one.
        /// </summary>
        public bool TrailPieceHidden(int i)
        {
            foreach (var r in TrailHidden) if (i >= r.Item1 && i <= r.Item2) return true;
            return hiddenFrom >= 0 && i >= hiddenFrom;
        }
        /// <summary>
        /// Uses up one offer. It returns false once hiding is not possible, the trail is already
        /// hidden, or the offers are gone.
        /// </summary>
        bool TrailOffer()
        {
            if (!TrailCanHide || !TrailShown || trailOffers <= 0) return false;
            trailOffers--; return true;
        }

        public int Cheats { get; private set; }

        /// <summary>
        /// Real seconds spent at controls after the first split, either while a note awaits go or
        /// while held or stopped with no input.
        /// </summary>
        public double ReadAtControls { get; private set; }

        public List<PointF> LastLegRoute { get; private set; }

        /// <summary>
        /// Index of the last completed leg, or -1 before the first punch.
        /// </summary>
        public int LastLeg => Splits.Count - 1;

        /// <summary>
        /// Review is only open while running normally, with a calm note up and at least one
        /// recorded leg route.
        /// </summary>
        public bool CanReview => !Rerunning && Now == State.Running && MessageCalm && Message != null && Splits.Count > 0 && LastLegRoute != null;

        public bool Rerunning { get; private set; }

        public bool RerunDone { get; private set; }
        public double RerunTime { get; private set; }
        public IReadOnlyList<PointF> RerunTrail => rerunTrail;
        public int Reruns { get; private set; }
        readonly List<PointF> rerunTrail = new List<PointF>();

        public bool CanRerun => !Stroll && !Topptur && !Explore && !Vandring && !Tur && Now == State.Review;

        /// <summary>
        /// Snapshots the live race, then puts the runner back at the start of the last completed
        /// leg with an empty rerun trail and a fresh side-drift generator. The seed is taken before
        /// Reruns is incremented, so the first rerun uses count 0 and each rerun of a leg draws a
        /// different but repeatable drift. Flash runs last because it replaces Message and clears
        /// Note.
        /// </summary>
        public void StartRerun()
        {
            if (!CanRerun) return;
            if (Now == State.Review) Now = State.Running;
            saved = (Pos, near, Held, LegUnderway, AwaitGo, Message, MessageCalm, messageUntil, messageWaits, Note, sideRate, sideRandom);
            rerunLeg = LastLeg;
            PointF from = rerunLeg == 0 ? Course.Start : Course.Controls[rerunLeg - 1].Pos;
            Pos = new Vector2(from.X, from.Y);
            rerunTrail.Clear();
            rerunTrail.Add(from);
            RerunTime = 0;
            RerunDone = false;
            rerunHeld = true;
            near = rerunLeg == 0 ? -1 : rerunLeg - 1;
            stopped = false;
            twist = 0f;
            sideRandom = new System.Random(Reruns * 7919 + rerunLeg * 31 + 5);
            sideRate = 0f;
            Rerunning = true;
            Reruns++;
            AwaitGo = false;
            Note = null;
            LegUnderway = false;
            Message = null;
            messageWaits = false;
            Flash(Lang.T("Nytt løp av strekket – teller ikke i konkurransen", "The leg run again – it does not count in the race", "Sträckan igen – räknas inte i tävlingen"), 4d);
            LegsShown++;
        }

        /// <summary>
        /// Restores the snapshot. sideRandom gets its saved instance back, so the main race's drift
        /// sequence continues where it stopped. stopped makes the player release input before the
        /// race moves on.
        /// </summary>
        public void EndRerun()
        {
            if (!Rerunning) return;
            Rerunning = false;
            RerunDone = false;
            var s = saved;
            Pos = s.pos;
            near = s.near;
            Held = s.held;
            LegUnderway = s.underway;
            AwaitGo = s.awaitGo;
            Message = s.message;
            MessageCalm = s.calm;
            messageUntil = s.until;
            messageWaits = s.waits;
            Note = s.note;
            sideRate = s.sideRate;
            sideRandom = s.sideRandom;
            stopped = true;
            twist = 0f;
            SpeedNow = 0f;
            Grade = 0f;
            LegsShown++;
        }

        /// <summary>
        /// Once the first input arrives, standing still adds raw dt. Moving adds dt × ClockRate /
        /// MapCostNow, as in Tick, but Splits and Time are not touched. A trail point is added
        /// every 3 units, and also when the control is reached, so the route ends on it.
        /// </summary>
        void TickRerun(float dt, float fwd, float side, float yaw, float mapFactor)
        {
            SpeedNow = 0; Grade = 0;
            if (RerunDone) return;
            if (rerunHeld)
            {
                if (fwd == 0f && side == 0f) return;
                rerunHeld = false;
            }
            MapCostNow = 1f;
            if (fwd == 0f && side == 0f) { RerunTime += dt; return; }
            float a = yaw * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * fwd + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * side;
            dir.Normalize();
            float speed = World.Squeeze(Mathf.Min(1f, World.SpeedAt(Pos.x, Pos.y, PathReach)) * Slope(dir)
                        * (fwd < 0 ? World.BackwardsFactor : 1f));
            float v = TopSpeed * speed;
            MapCostNow = World.MapCost(mapFactor, speed);
            RerunTime += dt * ClockRate / MapCostNow;
            SpeedNow = v;
            Move(dir * (v * Warp * dt));
            if (fwd > 0 && !RerunDone) SideDrift(dir, v * Warp * dt);
            var last = rerunTrail[rerunTrail.Count - 1];
            if ((new Vector2(last.X, last.Y) - Pos).magnitude > 3f || RerunDone)
                rerunTrail.Add(new PointF(Pos.x, Pos.y));
        }

        /// <summary>
        /// Only the control ending the rerun leg counts. The message compares the rerun time with
        /// the recorded leg.
        /// </summary>
        bool TouchRerun()
        {
            if (Dist(Course.Controls[rerunLeg].Pos) > PunchDist) return false;
            RerunDone = true;
            Found?.Invoke(false);
            Flash(Lang.T("Post " + (rerunLeg + 1) + " nådd på " + Fmt(RerunTime) + " – første gang " + Fmt(LegTime(rerunLeg)),
                "Control " + (rerunLeg + 1) + " reached in " + Fmt(RerunTime) + " – the first time " + Fmt(LegTime(rerunLeg)),
                "Kontroll " + (rerunLeg + 1) + " nådd på " + Fmt(RerunTime) + " – första gången " + Fmt(LegTime(rerunLeg))), 4d);
            return true;
        }

        public double LegTime(int i) =>
            i >= Splits.Count ? 0d : Splits[i] - (i > 0 ? Splits[i - 1] : 0d);

        /// <summary>
        /// The clock to display: the rerun clock during a rerun, otherwise Time.
        /// </summary>
        public double ShownTime => Rerunning ? RerunTime : Time;

        /// <summary>
        /// Incremented whenever a different leg or note is put up, so a caller can notice the
        /// change.
        /// </summary>
        public int LegsShown { get; private set; }

        public string Message { get; private set; }
        public bool MessageCalm { get; private set; }
        public (int, int)[] MessageSmileys { get; private set; }
        public LegNote Note { get; private set; }
        /// <summary>
        /// Stays at 1 until the last 0.8 s before messageUntil, then falls linearly and goes below
        /// 0 once expired. Example: 0.4 s left gives 0.5.
        /// </summary>
        public float MessageFade => (float)Math.Min(1d, (messageUntil - clock) / 0.8);

        /// <summary>
        /// Describes the leg from course point Next to Next + 1. Next equal to the control count
        /// means the leg to the finish.
        /// </summary>
        void AddNextLeg(LegNote note)
        {
            var pts = new List<PointF>(Course.Points());
            var a = pts[Next];
            var b = pts[Next + 1];
            // Bearing with north as -y: atan2(dx, -dy) in degrees, shifted into 0..360. Example: a
            // point straight above gives 0 and one straight to the right gives 90.
            float bearing = (Mathf.Atan2(b.X - a.X, -(b.Y - a.Y)) * Mathf.Rad2Deg + 360f) % 360f;
            // Rounded to the nearest 10. Example: 347 becomes 350.
            int dist = Mathf.RoundToInt(World.Dist(a, b) / 10f) * 10;
            bool finish = Next == Course.Controls.Count;
            Direction(bearing);

            note.Heading = finish ? Lang.T("Mål", "Finish", "Mål") : Lang.T("Neste post: " + (Next + 1), "Next control: " + (Next + 1), "Nästa kontroll: " + (Next + 1));
            note.DistanceRow = note.Leg.Count;
            note.Leg.Add((Lang.T("Avstand", "Distance", "Avstånd"), dist + " " + Lang.T("meter", "metres", "meter")));
            note.PlaceRow = note.Leg.Count;
            note.PlaceFeature = finish ? null : Course.Controls[Next].Feature;
            note.Leg.Add((Lang.T("Plassering", "Placing", "Placering"), finish ? Lang.T("På stien", "On the path", "På stigen") : Course.Controls[Next].Description));
            bool afterStart = Splits.Count > 0;
            if (Held)
                note.Clock = Lang.T("Klokka står stille når du er " + (afterStart ? "på posten" : "på start") + ". Den starter når du begynner å bevege deg.",
                    "The clock stands still while you are " + (afterStart ? "at the control" : "at the start") + ". It starts when you begin to move.", "Klockan står still när du är " + (afterStart ? "vid kontrollen" : "vid start") + ". Den startar när du börjar röra dig.");
            string toward = finish ? Lang.T("målet", "the finish", "målet") : Lang.T("posten", "the control", "kontrollen");
            string keys = Lang.T("Naviger med piltaster eller ASWD", "Move with the arrow keys or ASWD", "Navigera med piltangenterna eller ASWD");
            string mid = Lang.T("Anbefales: Når du er godt i gang med strekket flytter du tommelen ved å klikke der du tror du er på kartet.\nDet settes da en ny kompasskurs inn mot " + toward + ".", "Recommended: when you are well into the leg, move your thumb by clicking where you think you are on the map.\nA new compass bearing to " + toward + " is then set.", "Rekommenderas: när du har kommit en bit på sträckan flyttar du tummen genom att klicka där du tror att du är på kartan.\nDå ställs en ny kompasskurs mot " + toward + " in.");
            string compasslines = Lang.T("Anbefales: Når du er godt i gang med strekket flytter du tommelen ved å klikke der du tror du er på kartet.", "Recommended: once you are well into the leg, move your thumb by clicking where you think you are on the map.", "Rekommenderas: när du har kommit en bit på sträckan flyttar du tummen genom att klicka där du tror att du är på kartan.");
            string cheatline = Lang.T("Dersom du gir opp kan du trykke 'j' for å jukse og se hvor du er, men hver gang øker juksetallet ditt, og i resultatene slår færre juks alltid flere. Prøv heller å ta deg inn igjen, og finn heller ut hvor du er på egenhånd.",
                "If you give up, you can press 'j' to cheat and see where you are, but each time raises your cheat count, and in the results fewer cheats always beat more. Better to find your way back and work out where you are on your own.", "Om du ger upp kan du trycka 'j' för att fuska och se var du är, men varje gång ökar ditt fusktal, och i resultaten slår färre fusk alltid fler. Försök hellre att hitta tillbaka och ta reda på var du är på egen hand.");
            string showcompass = Lang.T("Trykk 'K' for å skru kompasset på/av", "Press 'K' to turn the compass on/off", "Tryck 'K' för att slå på/av kompassen");
            // Without a compass only two lines are shown. A stroll adds the bearing and compass
            // lines, and a race also adds the cheat line. RealisticSteps always holds three lines.
            note.Steps = NoCompass
                ? new[] { keys, compasslines } // uten kompass
                : Stroll ? new[] { keys, mid, showcompass } : new[] { keys, mid, showcompass, cheatline };
            note.RealisticSteps = new[] { keys, mid, showcompass };
            note.Advice = null;
        }

        /// <summary>
        /// Splits the circle into eight 45-degree sectors by rounding. Example: 350 / 45 = 7.78
        /// rounds to 8, which wraps to north, and 100 gives east. The bearing must not be negative.
        /// </summary>
        public static string Direction(float bearing) =>
        (Lang.English ? new[] { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" }
         : Lang.Swedish ? new[] { "norr", "nordost", "öster", "sydost", "söder", "sydväst", "väster", "nordväst" }
         : new[] { "nord", "nordøst", "øst", "sørøst", "sør", "sørvest", "vest", "nordvest" })[
            Mathf.RoundToInt(bearing / 45f) % 8];

        /// <summary>
        /// Start splits each intro on line breaks to make the note's steps.
        /// </summary>
        public const string ExploreIntroNo =
            "En rolig tur i terrenget hvor du med piltaster kan vandre i terrenget.\n"+
            "Du vil samtidig se at det tegnes en gul stripe på kartet som markerer hvor du går.\n"+
            "Finn de 5 stedene som er merket med blå ring på kartet.";
        public const string ExploreIntroEn =
            "A quiet walk where you wander through the terrain with the arrow keys.\n"+
            "At the same time you will see a yellow line drawn on the map, marking where you walk.\n"+
            "Find the 5 places marked with a blue ring on the map.";
        public const string ExploreIntroSv =
            "En lugn tur där du vandrar i terrängen med piltangenterna.\n"+
            "Samtidigt ser du att en gul linje ritas på kartan som visar var du går.\n"+
            "Hitta de 5 platserna som är markerade med blå ring på kartan.";
        public bool Explore;
        public bool Tur;
        public bool Kompass;
        Weather weather;
        Weather.Kind weatherKind;

        public Weather.State Sky => weather.At(Time);

        /// <summary>
        /// Also resets weatherKind to the kind at the current time, so swapping the weather does
        /// not flash a change on the next tick.
        /// </summary>
        public void SetWeather(Weather w)
        {
            weather = w;
            weatherKind = w.KindAt(Time);
        }

        /// <summary>
        /// Only acts from Briefing. The clock starts held in viewpoint and explore modes and
        /// whenever HoldClock is on. Explore shows its intro note with no leg data; every other
        /// mode shows the first leg.
        /// </summary>
        public void Start()
        {
            if (Now != State.Briefing) return;
            Now = State.Running;
            Time = 0;
            Held = Topptur || HoldClock || Explore;
            if (Explore)
            {
                AwaitGo = false;
                Note = new LegNote
                {
                    Title = Lang.T("Bli kjent med kart og terreng", "Get to know map and terrain", "Lär känna karta och terräng"),
                    AtStart = true,
                    Steps = Lang.T(ExploreIntroNo, ExploreIntroEn, ExploreIntroSv).Split('\n'),
                };
                Flash(Note.Title);
                LegUnderway = false;
                messageWaits = MessageCalm = true; messageUntil = double.MaxValue;
                LegsShown++; return;
            }
            ShowNextLeg(new LegNote { Title = Stroll ? Lang.T("God tur!", "Enjoy your walk!", "Trevlig promenad!") : Lang.T("Klar til start", "Ready to start", "Redo att starta"), AtStart = true });
        }

        /// <summary>
        /// Leaving review sets stopped, so the key that closed it does not start running.
        /// </summary>
        public void Review(bool on)
        {
            if (on && CanReview) Now = State.Review;
            else if (!on && Now == State.Review)
            {
                Now = State.Running;
                stopped = true;
            }
        }

        public void Pause(bool on)
        {
            if (on && Now == State.Running) Now = State.Paused;
            else if (!on && Now == State.Paused) Now = State.Running;
        }

        /// <summary>
        /// Order matters. clock, Played and message expiry are updated before any early return, so
        /// messages fade and play time counts even while stopped or reviewing. The stopped hold
        /// clears only on a tick with no input, and that tick still does not move. A held clock is
        /// released by the first input and the runner moves on that same tick. Example for moving
        /// time: ClockRate 2 and MapCostNow 1.25 turn 0.1 s into 0.16 game seconds.
        /// </summary>
        public void Tick(float dt, float fwd, float side, float yaw, float mapFactor)
        {
            clock += dt;
            if (SetOff && !Rerunning && (Now == State.Running || Now == State.Review)) Played += dt;
            if (Message != null && clock > messageUntil) Message = null;

            if (Roaming) { TickFree(dt, fwd, side, yaw); return; }
            if (Now != State.Running) { SpeedNow = 0; return; }
            if (Rerunning) { TickRerun(dt, fwd, side, yaw, mapFactor); return; }
            if (Splits.Count > 0 && (AwaitGo || ((Held || stopped) && fwd == 0f && side == 0f))) ReadAtControls += dt;

            if (stopped)
            {
                if (fwd == 0f && side == 0f) stopped = false;
                SpeedNow = 0; Grade = 0; return;
            }

            if (Held)
            {
                if (fwd == 0f && side == 0f) { SpeedNow = 0; Grade = 0; return; }
                Held = false; // first step off: the clock starts
            }
            // Zeroes the per-leg pace counters on the first moving tick after a split. Summary,
            // which runs right after a punch, still sees the finished leg's values.
            if (legOf != Splits.Count) { legOf = Splits.Count; legRun = legKm = 0; }

            bool moving = fwd != 0f || side != 0f;
            Vector2 dir = Vector2.zero;
            float v = 0;
            MapCostNow = 1f;
            if (moving)
            {
                float a = yaw * Mathf.Deg2Rad;
                // With yaw 0, forward is -y (north) and sideways is +x. The sum is normalised, so
                // diagonal input is not faster.
                dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * fwd + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * side;
                dir.Normalize();
                float speed = World.Squeeze(
                    Mathf.Min(1f, World.SpeedAt(Pos.x, Pos.y, PathReach)) * Slope(dir)
                    * (fwd < 0 ? World.BackwardsFactor : 1f));
                v = TopSpeed * speed;
                MapCostNow = World.MapCost(mapFactor, speed);
            }
            float stretch = 1f / MapCostNow;
            if (moving)
            {
                Time += dt * ClockRate * stretch;
                chosenSeconds += dt * stretch; chosenKm += dt * stretch / PaceSeconds;
                legRun += dt * ClockRate * stretch; legKm += dt * stretch / PaceSeconds;
                runTotal += dt * ClockRate * stretch;
            }
            else Time += dt;
            // A change of weather kind flashes a notice and replaces any message on screen.
            var kind = weather.KindAt(Time);
            if (kind != weatherKind) { Flash(Weather.Change(weatherKind, kind), 3.0); weatherKind = kind; }
            if (messageWaits && fwd > 0) { messageWaits = false; messageUntil = clock + 0.8; }

            if (fwd > 0) LegUnderway = true;
            if (!moving) { SpeedNow = 0; Grade = 0; return; }
            SetOff = true;
            SpeedNow = v;
            Move(dir * (v * Warp * dt));

            // Drift and side drift only act on forward movement, so stepping back or sideways
            // never adds drift.
            if (fwd > 0) Drift(v * Warp * dt);
            if (fwd > 0) SideDrift(dir, v * Warp * dt);

            // A trail point is added only after moving more than 3 units from the last one.
            var last = trail[trail.Count - 1];
            if ((new Vector2(last.X, last.Y) - Pos).magnitude > 3f)
                AddTrail(new PointF(Pos.x, Pos.y));
        }

        /// <summary>
        /// After the finish in viewpoint mode, the runner keeps walking with no clock or controls.
        /// </summary>
        public bool Roaming => Topptur && Now == State.Finished;

        /// <summary>
        /// While running, the runner must be near a viewpoint already reached (index below Next).
        /// After the finish, near the finish.
        /// </summary>
        public bool AtView => Topptur && (Now == State.Running || Now == State.Finished)
            && (Now == State.Finished ? Dist(Course.Finish) < ViewDist
                : Enumerable.Range(0, Next).Any(i => i < Course.Controls.Count
                    && Dist(Course.Controls[i].Pos) < ViewDist));

        /// <summary>
        /// Moves with the same speed rules and 0.4-unit sub-steps, but checks no controls and
        /// changes no clock or trail.
        /// </summary>
        void TickFree(float dt, float fwd, float side, float yaw)
        {
            if (fwd == 0f && side == 0f) { SpeedNow = 0; Grade = 0; return; }
            float a = yaw * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * fwd
                        + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * side;
            dir.Normalize();
            float speed = Mathf.Min(1f, World.SpeedAt(Pos.x, Pos.y, PathReach)) * Slope(dir)
                        * (fwd < 0 ? World.BackwardsFactor : 1f);
            float v = TopSpeed * World.Squeeze(speed);
            SpeedNow = v;
            Vector2 m = dir * (v * Warp * dt);
            int steps = Math.Max(1, Mathf.CeilToInt(m.magnitude / 0.4f));
            for (int i = 0; i < steps; i++) Step(m / steps);
        }

        /// <summary>
        /// Grade is rise over the 10 units centred on the runner in the direction of travel.
        /// Example: 100 behind and 101 ahead give 0.1. World.HillFactor turns it into a speed
        /// factor.
        /// </summary>
        float Slope(Vector2 d)
        {
            float behind = World.Height(Pos.x - d.x * 5f, Pos.y - d.y * 5f);
            float ahead = World.Height(Pos.x + d.x * 5f, Pos.y + d.y * 5f);
            Grade = (ahead - behind) / 10f;
            return World.HillFactor(Grade);
        }

        /// <summary>
        /// Example: a move of length 1.0 becomes three steps of about 0.33. Movement stops early at
        /// the sub-step that finds a place, ends a rerun, reaches the finish or punches a control
        /// that halts the runner.
        /// </summary>
        void Move(Vector2 m)
        {
            // Short sub-steps so a control is reached when the runner steps on it, not past it.
            int steps = Math.Max(1, Mathf.CeilToInt(m.magnitude / 0.4f));
            for (int i = 0; i < steps; i++)
            {
                Step(m / steps);
                if (Explore)
                {
                    bool was = stopped;
                    CheckPlaces();
                    if (stopped && !was) return;
                }
                else if (Rerunning)
                {
                    if (TouchRerun()) return;
                }
                else
                {
                    if (Next == Course.Controls.Count && Dist(Course.Finish) < FinishDist) { Finish(); return; }
                    if (Touch()) return;
                }
            }
        }

        /// <summary>
        /// Tries the full step first. Against a trunk it slides by removing the part of the step
        /// that points at the trunk's centre, and the first contact with each new trunk adds a
        /// random 3..10 twist either way. Failing that, it tries the x part and then the y part
        /// alone, applying at most one of them.
        /// </summary>
        void Step(Vector2 m)
        {
            trunk = null;
            if (Free(Pos + m)) { Pos += m; return; }
            if (trunk is Vector2 t)
            {
                if (twistedBy != t) { twistedBy = t; twist += (UnityEngine.Random.value < .5f ? -1 : 1) * UnityEngine.Random.Range(TwistMin, TwistMax); }
                var rel = Pos - t; var nrm = rel.normalized;
                var along = m - nrm * Vector2.Dot(m, nrm);
                if (along.sqrMagnitude > 1e-8f && Free(Pos + along)) { Pos += along; return; }
            }
            if (Free(Pos + new Vector2(m.x, 0))) { Pos.x += m.x; return; }
            if (Free(Pos + new Vector2(0, m.y))) Pos.y += m.y;
        }

        /// <summary>
        /// The drift rate follows a decaying random walk. Each step keeps (1 - corr) of the old
        /// rate and adds Gaussian noise scaled by sqrt(2·corr), which holds its spread near
        /// DriftSigma for short steps. It acts only off paths. Boulders (2) and marsh (1.5) raise
        /// it, open ground (0.8) lowers it, and a steep grade doubles it from |Grade| of 1/3 up.
        /// The generator is seeded from the start point, so a course drifts the same way every
        /// time.
        /// </summary>
        void Drift(float metres)
        {
            if (!DriftOn || Stroll || Explore || Vandring || Tur || Topptur || metres <= 0) return;
            if (World.PathKindAt(Pos.x, Pos.y) != PathKind.None) return;
            if (driftRandom == null)
                driftRandom = new System.Random((int)(Course.Start.X * 31 + Course.Start.Y * 17) + 13);
            double ua = 1 - driftRandom.NextDouble(), ub = driftRandom.NextDouble();
            float normal = (float)(System.Math.Sqrt(-2 * System.Math.Log(ua)) * System.Math.Cos(2 * System.Math.PI * ub));
            float corr = System.Math.Min(1f, metres / DriftLength);
            driftRate += -driftRate * corr + DriftSigma * Mathf.Sqrt(2 * corr) * normal;
            float legibility = World.GroundAt(Pos.x, Pos.y) switch { Ground.Boulders => 2f, Ground.Marsh => 1.5f, Ground.Open => 0.8f, _ => 1f };
            float difficult = 1f + Mathf.Min(1f, Mathf.Abs(Grade) * 3f);
            twist += driftRate * metres * legibility * difficult;
        }

        /// <summary>
        /// Same random walk as Drift, but the result shifts the runner sideways through Move, so
        /// the shift is blocked by obstacles and can punch controls. The first rate is drawn from
        /// the walk's own spread rather than 0. Example: rate 0.06 over 1 unit on open flat ground
        /// moves the runner 0.048 to one side.
        /// </summary>
        void SideDrift(Vector2 dir, float metres)
        {
            if (!SideDriftOn || Stroll || Explore || Vandring || Tur || Topptur || metres <= 0
                || Now != State.Running || stopped) return;
            if (World.PathKindAt(Pos.x, Pos.y) != PathKind.None) return;
            if (sideRandom == null)
            {
                sideRandom = new System.Random((int)(Course.Start.X * 37 + Course.Start.Y * 11) + 29);
                sideRate = SideSigma * Gauss(sideRandom);   // stasjonær start
            }
            float corr = System.Math.Min(1f, metres / DriftLength);
            sideRate += -sideRate * corr + SideSigma * Mathf.Sqrt(2 * corr) * Gauss(sideRandom);
            float legibility = World.GroundAt(Pos.x, Pos.y) switch { Ground.Boulders => 2f, Ground.Marsh => 1.5f, Ground.Open => 0.8f, _ => 1f };
            float difficult = 1f + Mathf.Min(1f, Mathf.Abs(Grade) * 3f);
            var perp = new Vector2(-dir.y, dir.x);
            Move(perp * (sideRate * metres * legibility * difficult));
        }

        /// <summary>
        /// Box–Muller standard normal. ua is 1 minus NextDouble, which lies in (0, 1], so the
        /// logarithm stays finite.
        /// </summary>
        static float Gauss(System.Random r)
        {
            double ua = 1 - r.NextDouble(), ub = r.NextDouble();
            return (float)(System.Math.Sqrt(-2 * System.Math.Log(ua)) * System.Math.Cos(2 * System.Math.PI * ub));
        }
        /// <summary>
        /// Example: twist 10 with dt 0.1 releases 4 and leaves 6 for later frames.
        /// </summary>
        public float TakeTwist(float dt)
        {
            float t = Mathf.Clamp(twist, -TwistRate * dt, TwistRate * dt);
            twist -= t; return t;
        }

        /// <summary>
        /// Searches the 32-unit tree buckets overlapping a ±1.2 box around p and skips trees of
        /// type 2. A trunk's radius is 0.3 + 0.01·H, so H = 20 gives 0.5. A step is refused only if
        /// it ends inside a trunk and closer to its centre than the runner already is, so a runner
        /// caught inside one can still move out.
        /// </summary>
        bool IntoTrunk(Vector2 p)
        {
            var w = World;
            int bx0 = Math.Max(0, (int)((p.x - 1.2f) / 32f)), bx1 = Math.Min(w.Buckets - 1, (int)((p.x + 1.2f) / 32f));
            int by0 = Math.Max(0, (int)((p.y - 1.2f) / 32f)), by1 = Math.Min(w.Buckets - 1, (int)((p.y + 1.2f) / 32f));
            for (int gy = by0; gy <= by1; gy++)
                for (int gx = bx0; gx <= bx1; gx++)
                    foreach (var t in w.Trees[gy * w.Buckets + gx])
                    {
                        if (t.Type == 2) continue;
                        float r = 0.3f + 0.01f * t.H, r2 = r * r;
                        float dxn = p.x - t.X, dyn = p.y - t.Y;
                        float nd = dxn * dxn + dyn * dyn;
                        if (nd >= r2) continue;
                        float dxo = Pos.x - t.X, dyo = Pos.y - t.Y;
                        if (nd >= dxo * dxo + dyo * dyo) continue;
                        trunk = new Vector2(t.X, t.Y);
                        return true;
                    }
            return false;
        }

        /// <summary>
        /// Refuses the map border, water, slopes steeper than 1.7 height per unit of step, trunks
        /// and boulders, whose radius is 0.75 × size + 0.3. Cliff walls, things and power lines
        /// only block a step that enters them, so a runner already inside can leave.
        /// </summary>
        bool Free(Vector2 p)
        {
            var w = World;
            if (p.x < 3 || p.y < 3 || p.x > w.Size - 4 || p.y > w.Size - 4) return false;
            if (w.GroundAt(p.x, p.y) == Ground.Water) return false;
            float dist = (p - Pos).magnitude;
            if (dist > 0.0001f && Math.Abs(w.Height(p.x, p.y) - w.Height(Pos.x, Pos.y)) / dist > 1.7f) return false;
            if (Cliffs.InWall(w, p.x, p.y) && !Cliffs.InWall(w, Pos.x, Pos.y)) return false;
            if (Things.Blocks(p.x, p.y) && !Things.Blocks(Pos.x, Pos.y)) return false;
            if (PowerLines.Blocks(p.x, p.y) && !PowerLines.Blocks(Pos.x, Pos.y)) return false;
            if (IntoTrunk(p)) return false;
            foreach (var b in w.Boulders)
            {
                float br = b.Size * 0.75f + 0.3f;
                if (((b.X - p.x) * (b.X - p.x) + (b.Y - p.y) * (b.Y - p.y)) < br * br) return false;
            }
            return true;
        }

        float Dist(PointF p) => (new Vector2(p.X, p.Y) - Pos).magnitude;

        /// <summary>True if a control was just touched and the race stopped for it.</summary>
        bool Touch()
        {
            // Only the lowest-numbered control within reach is considered. Leaving every control
            // resets near to -1, so walking back onto one punches it again.
            var course = Course;
            int hit = -1;
            for (int i = 0; i < course.Controls.Count && hit < 0; i++)
                if (Dist(course.Controls[i].Pos) <= PunchDist) hit = i;
            if (hit == near) return false;
            near = hit;
            if (hit < 0) return false;
            Punch(hit);
            return stopped;
        }

        /// <summary>
        /// Any rerun is ended first so the live state is restored. The route run since the last
        /// control is kept as a final leg when it has more than one point.
        /// </summary>
        public void GiveUp()
        {
            if (Stroll || Topptur || (Now != State.Running && Now != State.Paused && Now != State.Review)) return;
            EndRerun();
            AddTrail(new PointF(Pos.x, Pos.y));
            if (trail.Count - legTrail > 1) AddLeg(legTrail);
            legTrail = trail.Count - 1;
            Dnf = true;
            Now = State.Finished;
            Message = null;
            Note = null;
            messageWaits = false;
            Flash(Lang.T("Brutt (DNF)", "Did not finish (DNF)", "Bröt (DNF)"), 3d);
        }

        /// <summary>
        /// The right control adds a split, closes and scores the leg, advances Next and shows the
        /// next leg. A viewpoint always holds the clock and is not scored. A race control holds it
        /// only when HoldClock is on. Any other control only flashes its code, and Wrong tells
        /// whether it was already visited.
        /// </summary>
        void Punch(int i)
        {
            var course = Course;
            if (i == Next)
            {
                Found?.Invoke(false);
                stopped = true;
                AddSplit();
                if (Topptur)
                {
                    var note = new LegNote { Title = Lang.T("Utsiktspunkt " + (Next + 1) + " av " + course.Controls.Count + ". Snu deg og se!",
                        "Viewpoint " + (Next + 1) + " of " + course.Controls.Count + ". Turn round and look!", "Utsiktspunkt " + (Next + 1) + " av " + course.Controls.Count + ". Vänd dig om och titta!") };
                    RecordLeg();
                    Summary(note, Next, Splits[Next] - (Next > 0 ? Splits[Next - 1] : 0), 0, 0);
                    note.TrailOffer = TrailOffer();
                    Next++;
                    Held = true;
                    ShowNextLeg(note);
                    return;
                }
                var (leg, best, promille, choice) = ScoreLeg();
                var note2 = new LegNote { Title = Lang.T("Du fant post nummer " + (Next + 1) + " på " + Fmt(leg),
                    "You found control " + (Next + 1) + " in " + Fmt(leg),
                    "Du hittade kontroll nummer " + (Next + 1) + " på " + Fmt(leg)) };
                Summary(note2, Next, leg, promille, choice);
                note2.TrailOffer = TrailOffer();
                Next++;
                Held = Topptur || HoldClock;
                ShowNextLeg(note2);
                return;
            }
            Wrong?.Invoke(i < Next);
            if (i < Next) Flash(Lang.T("Kode " + course.Controls[i].Code + " – denne posten er allerede besøkt", "Code " + course.Controls[i].Code + " – you have already visited this control", "Kod " + course.Controls[i].Code + " – den här kontrollen är redan besökt"));
            else Flash(Lang.T("Kode " + course.Controls[i].Code + " – det er ikke din neste post", "Code " + course.Controls[i].Code + " – this is not your next control", "Kod " + course.Controls[i].Code + " – det är inte din nästa kontroll"));
        }

        /// <summary>
        /// Builds a header row, a row for leg i and, from the second leg on, a "race so far" row.
        /// Example: with legs of 400, 300 and 300 and i = 1, flown is 700 of 1000, so the header
        /// says 70 % and the cumulative distance is 700 m. Percentage columns exist only for scored
        /// legs, and SummaryScores carries the same numbers per row, with null where there are
        /// none.
        /// </summary>
        void Summary(LegNote note, int i, double leg, int score = 0, int choice = 0)
        {
            var course = Course;
            var pts = new List<PointF>(course.Points());
            float flown = 0, total = 0;
            for (int j = 0; j + 1 < pts.Count; j++)
            {
                float d = World.Dist(pts[j], pts[j + 1]);
                total += d;
                if (j <= i) flown += d;
            }
            int distThis = Mathf.RoundToInt(World.Dist(pts[i], pts[i + 1]) / 10f) * 10;
            int distSum = Mathf.RoundToInt(flown / 10f) * 10;
            int doneAll = total > 0 ? Mathf.RoundToInt(100f * flown / total) : 0;
            bool scored = !Topptur;
            string legName = Topptur ? (i == 0 ? Lang.T("Start → Utsiktspunkt 1", "Start → Viewpoint 1", "Start → Utsiktspunkt 1") : Lang.T("Utsiktspunkt " + i + " → " + (i + 1), "Viewpoint " + i + " → " + (i + 1), "Utsiktspunkt " + i + " → " + (i + 1))) : (i == 0 ? Lang.T("Start → Post 1", "Start → Control 1", "Start → Kontroll 1") : Lang.T("Post " + i + " → " + (i + 1), "Control " + i + " → " + (i + 1), "Kontroll " + i + " → " + (i + 1)));
            var rows = new List<string> { Lang.T(doneAll + " % fullført", doneAll + " % done", doneAll + " % klart"), Lang.T("Avstand", "Distance", "Avstånd"), Lang.T("Spilletid", "Game time", "Speltid"), Lang.T("Konkurransetid", "Race time", "Tävlingstid"), Lang.T("Km-tid", "Pace", "Km-tid") };
            var now = new List<string> { legName, distThis + " m", Fmt(Math.Round(PlayedLeg(i))), Fmt(NormalisedLeg(leg)), KmPace(NormalisedLeg(leg), LegKmAir(i)) };
            if (scored)
            {
                rows.Add(Lang.T("Tid", "Time", "Tid")); rows.Add(Lang.T("Veivalg", "Route", "Vägval"));
                now.Add(score + " %"); now.Add(choice + " %");
            }
            var summary = new List<string[]> { rows.ToArray(), now.ToArray() };
            var scores = new List<int[]> { null, scored ? new[] { score, choice } : null };
            if (i > 0)
            {
                var overall = new List<string> { Lang.T("Løp til nå", "Race so far", "Loppet hittills"), distSum + " m", Fmt(Math.Round(Played)), Fmt(NormalisedSoFar), KmPace(NormalisedSoFar, flown / 1000) };
                int[] overallScores = null;
                if (scored)
                {
                    var (totalTim, totalRoute) = TotalScores();
                    overall.Add(totalTim + " %"); overall.Add(totalRoute + " %");
                    overallScores = new[] { totalTim, totalRoute };
                }
                summary.Add(overall.ToArray());
                scores.Add(overallScores);
            }
            note.Summary = summary.ToArray();
            note.SummaryScores = scores.ToArray();
        }

        /// <summary>The straight line between two controls, in kilometres.</summary>
        public float LegKmAir(int i)
        {
            // Gives 0 for an index with no following point.
            var pts = new List<PointF>(Course.Points());
            if (i < 0 || i + 1 >= pts.Count) return 0;
            return World.Dist(pts[i], pts[i + 1]) / 1000f;
        }

        /// <summary>
        /// Below 20 m a dash is shown. Example: 300 s over 0.5 km gives 10.0 min/km.
        /// </summary>
        public static string KmPace(double seconds, float km) =>
            km < .02f ? "–" : (seconds / km / 60).ToString("0.0", CultureInfo.InvariantCulture).Replace(".", Lang.T(",", ".", ",")) + " min/km";

        /// <summary>
        /// Flash clears Note and marks the message as timed, so the note, its wait on input and the
        /// open-ended time are set after it.
        /// </summary>
        void ShowNextLeg(LegNote note)
        {
            AwaitGo = true;
            AddNextLeg(note);
            Flash(note.Title, 2.5);
            Note = note;
            LegUnderway = false;
            messageWaits = MessageCalm = true; messageUntil = double.MaxValue;
            LegsShown++;
        }

        (double leg, double fastest, int scoreTime, int scoreRoute) ScoreLeg()
        {
            // The course's fastest value for the leg is turned into game seconds with the same
            // factors that turn real movement into game time. Both scores use Percent. Example: a
            // fastest 100 against 125 run gives 80.
            var course = Course;
            int i = Splits.Count - 1;
            double leg = Splits[i] - (i > 0 ? Splits[i - 1] : 0);
            double fastest = course.FastestTimes[i] / (TopSpeed * Warp) * ClockRate;
            RecordLeg();
            float chosen = course.Grid.Along(LastLegRoute);
            // Item1 feeds the time score and Item2 against Item3 the route score in TotalScores
            // and TimeScores.
            LegScores.Add((fastest, course.FastestTimes[i], chosen));
            return (leg, fastest, Percent(fastest, leg), Percent(course.FastestTimes[i], chosen));
        }

        /// <summary>
        /// The current position is added first, so the leg ends exactly where it was punched and
        /// the next leg starts from that point.
        /// </summary>
        void RecordLeg()
        {
            AddTrail(new PointF(Pos.x, Pos.y));
            AddLeg(legTrail);
            LastLegRoute = LegRoutes[LegRoutes.Count - 1];
            legTrail = trail.Count - 1;
        }

        /// <summary>
        /// 12 min/km or faster scores 100, 16 scores 50 and 20 or slower scores 0, linear in
        /// between. Example: 840 s/km is 14 min/km and scores 75.
        /// </summary>
        public static int PaceScore(double secondsPerKm)
        {
            float diff = (float)secondsPerKm / 60f;
            return Mathf.RoundToInt(diff <= 16f ? Mathf.Lerp(100f, 50f, Mathf.InverseLerp(12f, 16f, diff))
                                               : Mathf.Lerp(50f, 0f, Mathf.InverseLerp(16f, 20f, diff)));
        }
        /// <summary>
        /// Clamped to 0..100. yours is floored at 0.1, so a zero time cannot divide by zero.
        /// </summary>
        public static int Percent(double best, double yours) =>
            (int)Math.Max(0, Math.Min(100, Math.Round(100 * best / Math.Max(yours, 0.1))));

        /// <summary>
        /// The time score compares the summed fastest times with the cumulative time at the last
        /// split. The route score compares the summed best route values with those actually run.
        /// With no legs, both come out 0.
        /// </summary>
        public (int time, int route) TotalScores()
        {
            double fastest = 0; float best = 0, chosen = 0;
            foreach (var l in LegScores) { fastest += l.Item1; best += l.Item2; chosen += l.Item3; }
            return (Percent(fastest, Splits.Count > 0 ? Splits[Splits.Count - 1] : 0d),
                    Percent(best, chosen));
        }

        /// <summary>The time score for each leg in isolation, for showing which legs cost the most.</summary>
        public int[] TimeScores()
        {
            // Only legs with both a split and a score entry are covered.
            int n = Math.Min(Splits.Count, LegScores.Count);
            var scores = new int[n];
            for (int i = 0; i < n; i++)
                scores[i] = Percent(LegScores[i].Item1, Splits[i] - (i > 0 ? Splits[i - 1] : 0d));
            return scores;
        }

        public bool Dnf { get; private set; }

        /// <summary>
        /// The finish adds the last split and closes the final leg: scored in a race, only recorded
        /// in viewpoint mode.
        /// </summary>
        void Finish()
        {
            AddSplit();
            if (!Topptur) ScoreLeg();
            else RecordLeg();
            Now = State.Finished;
            messageWaits = false;
            Found?.Invoke(true);
            string peak = "Kvitnuten";
            Flash(Topptur ? Lang.T("Du er på toppen av " + peak + "!", "You're at the summit of " + peak + "!", "Du är på toppen av " + peak + "!")
                          : Lang.T("Mål!", "Finish!", "Mål!"), 3d);
        }

        /// <summary>
        /// Fakes every leg from Next through the leg into the finish, then puts the runner on the
        /// finish line.
        /// </summary>
        public void FinishForTest()
        {
            if (Topptur) { ClimbForTest(false); return; }
            if (Stroll) return;
            if (Now == State.Briefing) Start();
            if (Now != State.Running) return;
            var course = Course;
            var rnd = new System.Random();
            FakeLegs(Next, course.Controls.Count, rnd);
            Next = course.Controls.Count;
            Pos = new Vector2(course.Finish.X, course.Finish.Y);
            Now = State.Finished;
            messageWaits = false;
            Found?.Invoke(true);
            Flash(Lang.T("Mål! (test)", "Finish! (test)", "Mål! (test)"), 3d);
        }

        /// <summary>
        /// legs counts from..to inclusive and n is the course's total number of legs. Example: 10
        /// controls faked from 0 to 10 give legs = n = 11, a 420 s budget and round(3) = 3 missed
        /// legs, each getting 140 × (0.7..1.3) extra seconds. The missed legs are distinct random
        /// indices in the range.
        /// </summary>
        void FakeLegs(int from, int to, System.Random rnd)
        {
            int legs = to - from + 1, n = Course.Controls.Count + 1;
            if (legs <= 0) return;
            double missedBudget = MissPerCourse * legs / n;
            int missed = Math.Min(legs, Math.Max(1, (int)System.Math.Round(legs * 3.0 / n)));
            var which = new HashSet<int>();
            while (which.Count < missed) which.Add(from + rnd.Next(legs));
            for (int i = from; i <= to; i++)
                FakeLeg(i, rnd, which.Contains(i) ? missedBudget / missed * (0.7 + 0.6 * rnd.NextDouble()) : 0);
        }

        /// <summary>
        /// A leg takes its fastest time times 1..1.5 plus any miss. Played adds the real-time
        /// equivalent plus 5..15 s spent at the control. The route is the smoothed fastest one,
        /// bent up to ±30 units sideways along a sine arch that is zero at both ends.
        /// </summary>
        void FakeLeg(int i, System.Random rnd, double miss)
        {
            var course = Course;
            double fastest = course.FastestTimes[i] / (TopSpeed * Warp) * ClockRate;
            double leg = fastest * (1 + 0.5 * rnd.NextDouble()) + miss;
            Time += leg;
            Played += leg / ClockRate + 5 + 10 * rnd.NextDouble();
            AddSplit();
            LegScores.Add((fastest, course.FastestTimes[i], course.FastestTimes[i] * (float)(1 + 0.3 * rnd.NextDouble())));
            var route = SmoothRoute(course.FastestRoutes[i]);
            float bend = (float)(rnd.NextDouble() * 60 - 30);
            var pts = new List<PointF>();
            for (int j = 0; j < route.Count; j++)
            {
                var a = route[Math.Max(0, j - 3)];
                var b = route[Math.Min(route.Count - 1, j + 3)];
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float len = Math.Max(0.01f, (float)Math.Sqrt(dx * dx + dy * dy));
                float off = bend * (float)Math.Sin(Math.PI * j / Math.Max(1, route.Count - 1));
                pts.Add(new PointF(route[j].X - dy / len * off, route[j].Y + dx / len * off));
            }
            // A missed leg gets a loop from about 85 % of the way: three points beside and past
            // the control at a radius of miss × 0.4, clamped to 35..90, and then back to it.
            if (miss > 0 && pts.Count > 8)
            {
                int turn = Math.Max(1, (int)(pts.Count * 0.85));
                var s = pts[turn];
                var end = pts[pts.Count - 1];
                float ux = end.X - s.X, uy = end.Y - s.Y;
                float length = (float)Math.Sqrt(ux * ux + uy * uy);
                if (length > 1f)
                {
                    ux /= length; uy /= length;
                    float sign = rnd.Next(2) == 0 ? 1 : -1;
                    float px = -uy * sign, py = ux * sign;
                    float r = Mathf.Clamp((float)miss * 0.4f, 35f, 90f);
                    pts = SmoothRoute(new List<PointF>(pts.GetRange(0, turn + 1))
                    {
                        new PointF(end.X + ux * r * 0.5f + px * r * 0.7f, end.Y + uy * r * 0.5f + py * r * 0.7f),
                        new PointF(end.X + ux * r * 0.1f + px * r * 1.1f, end.Y + uy * r * 0.1f + py * r * 1.1f),
                        new PointF(end.X - ux * r * 0.4f + px * r * 0.6f, end.Y - uy * r * 0.4f + py * r * 0.6f),
                        end
                    });
                }
            }
            // Point times are spread evenly between the previous and the new normalised split.
            var times = Even(pts.Count, NormSplits.Count > 1 ? NormSplits[NormSplits.Count - 2] : 0d, NormSplits[NormSplits.Count - 1]);
            LegRoutes.Add(pts);
            LegTimes.Add(times);
            AddTrail(pts, times);
            LastLegRoute = pts;
        }

        /// <summary>
        /// Three Chaikin rounds, resampling every 3 units, then a moving average of up to 7 points.
        /// The window shrinks near the ends, so the first and last points stay exactly in place.
        /// Fewer than 5 resampled points are returned without averaging.
        /// </summary>
        public static List<PointF> SmoothRoute(List<PointF> route)
        {
            var pts = Resample(Chaikin(route, 3), 3f);
            if (pts.Count < 5) return pts;
            var smooth = new List<PointF>(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                int k = Math.Min(3, Math.Min(i, pts.Count - 1 - i));
                float x = 0f, y = 0f;
                for (int j = i - k; j <= i + k; j++) { x += pts[j].X; y += pts[j].Y; }
                smooth.Add(new PointF(x / (2 * k + 1), y / (2 * k + 1)));
            }
            return smooth;
        }

        /// <summary>
        /// Each round replaces interior corners with quarter points and keeps both endpoints.
        /// Example: A, B, C becomes A, 0.25A + 0.75B, 0.75B + 0.25C, C. Two or fewer points are
        /// returned as copied.
        /// </summary>
        static List<PointF> Chaikin(List<PointF> route, int rounds)
        {
            var pts = new List<PointF>(route);
            for (int r = 0; r < rounds && pts.Count > 2; r++)
            {
                var refined = new List<PointF>(pts.Count * 2) { pts[0] };
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = pts[i]; var b = pts[i + 1];
                    if (i > 0) refined.Add(new PointF(a.X * 0.75f + b.X * 0.25f, a.Y * 0.75f + b.Y * 0.25f));
                    if (i + 2 < pts.Count) refined.Add(new PointF(a.X * 0.25f + b.X * 0.75f, a.Y * 0.25f + b.Y * 0.75f));
                }
                refined.Add(pts[pts.Count - 1]);
                pts = refined;
            }
            return pts;
        }

        /// <summary>
        /// Places points every step along the polyline and carries the leftover distance across
        /// corners. Example: two 5-unit segments with step 3 give points at 0, 3, 6 and 9, then the
        /// end at 10 is added because it was not hit exactly.
        /// </summary>
        static List<PointF> Resample(List<PointF> pts, float step)
        {
            if (pts.Count < 2) return new List<PointF>(pts);
            var res = new List<PointF> { pts[0] };
            float carried = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                float s = step - carried;
                for (; s <= len; s += step)
                    res.Add(new PointF(a.X + dx * s / len, a.Y + dy * s / len));
                carried = len - (s - step);
            }
            var last = pts[pts.Count - 1];
            if (res[res.Count - 1] != last) res.Add(last);
            return res;
        }

        /// <summary>
        /// Jumps the race to just after punching control index, faking the legs on the way and
        /// leaving the runner stopped on the control with its note. index equal to the control
        /// count finishes instead, and indexes behind Next are ignored.
        /// </summary>
        public void RunToForTest(int index)
        {
            var course = Course;
            if (Stroll || index < Next || index > course.Controls.Count) return;
            if (Topptur)
            {
                if (index == course.Controls.Count) { ClimbForTest(true); return; }
                while (Next <= index && Now != State.Finished) ClimbForTest(false);
                return;
            }
            if (index == course.Controls.Count) { FinishForTest(); return; }
            if (Now == State.Briefing) Start();
            if (Now != State.Running) return;
            var rnd = new System.Random();
            FakeLegs(Next, index, rnd);
            PointF at = course.Controls[index].Pos;
            Pos = new Vector2(at.X, at.Y);
            AddTrail(at);
            legTrail = trail.Count - 1;
            near = index;
            Next = index + 1;
            stopped = true;
            SetOff = true;
            Held = HoldClock;
            Found?.Invoke(false);
            var scores = LegScores[LegScores.Count - 1];
            double leg = Splits[Splits.Count - 1] - (Splits.Count > 1 ? Splits[Splits.Count - 2] : 0d);
            var note = new LegNote { Title = Lang.T("Post nummer " + (index + 1) + " (test, simulert løp)",
                "Control " + (index + 1) + " (test, simulated run)", "Kontroll nummer " + (index + 1) + " (test, simulerat lopp)") };
            note.Found.Add((Lang.T("Tid på strekket", "Time on the leg", "Tid på sträckan"), Fmt(leg), null));
            note.Found.Add((Lang.T("Score for tid", "Score for time", "Poäng för tid"), Percent(scores.Item1, leg) + " %", Percent(scores.Item1, leg)));
            note.Found.Add((Lang.T("Score for veivalg", "Score for route choice", "Poäng för vägval"), Percent(scores.Item2, scores.Item3) + " %", Percent(scores.Item2, scores.Item3)));
            ShowNextLeg(note);
        }

        /// <summary>
        /// JumpTo advances the clocks as if the straight line were run at top speed. A single step
        /// punches the next viewpoint normally, with near set first. Going to the summit gives all
        /// remaining viewpoints silent splits and then finishes.
        /// </summary>
        public void ClimbForTest(bool toSummit)
        {
            void JumpTo(PointF p)
            {
                var to = new Vector2(p.X, p.Y);
                double legTime = (to - Pos).magnitude / (TopSpeed * Warp) * ClockRate;
                Time += legTime; Played += legTime / ClockRate;
                Pos = to;
                AddTrail(new PointF(Pos.x, Pos.y));
                SetOff = true;
            }
            if (!Topptur) return;
            if (Now == State.Briefing) Start();
            if (Now != State.Running) return;
            var course = Course;
            if (!toSummit && Next < course.Controls.Count)
            {
                JumpTo(course.Controls[Next].Pos);
                near = Next; Punch(Next); return;
            }
            while (Next < course.Controls.Count)
            { JumpTo(course.Controls[Next].Pos); AddSplit(); Next++; }
            JumpTo(course.Finish);
            Finish();
        }

        /// <summary>
        /// Saved times are used only when their count matches the route's point count. Otherwise
        /// null makes the caller spread times evenly.
        /// </summary>
        static List<double> Kept(List<List<float>> times, int i, int n)
        {
            if (times == null || i >= times.Count || times[i].Count != n) return null;
            return times[i].ConvertAll(t => (double)t);
        }

        /// <summary>
        /// Rebuilds finished-race state from a saved result. No more splits than the course has
        /// legs are taken. Item1 is rebuilt as leg × score / 100, so Percent gives the saved time
        /// score back. Example: leg 200 with score 80 stores 160, and Percent(160, 200) = 80. A leg
        /// without a route uses the fastest value, so its route score is 100.
        /// </summary>
        public void Replay(RunResult run, List<List<Vector2>> ran, List<List<float>> times = null)
        {
            var course = Course;
            Splits.Clear();
            NormSplits.Clear();
            LegScores.Clear();
            LegRoutes.Clear();
            LegTimes.Clear();
            ClearTrail();
            replayed = true;
            AddTrail(course.Start);
            Time = run.Time;
            Cheats = run.Cheats;
            Played = run.Played;
            // chosenKm of 1 makes ChosenPace return the saved value as it is.
            chosenKm = run.ChosenPace > 0 ? 1 : 0;
            chosenSeconds = run.ChosenPace;
            double[] splits = run.Splits ?? new double[0];
            for (int i = 0; i < splits.Length && i < course.FastestTimes.Count; i++)
            {
                Splits.Add(splits[i]);
                NormSplits.Add(splits[i]);
                double leg = splits[i] - (i > 0 ? splits[i - 1] : 0d);
                int score = run.TimeScores != null && i < run.TimeScores.Length ? run.TimeScores[i] : 100;
                var route = ran != null && i < ran.Count && ran[i].Count > 1
                    ? ran[i].ConvertAll(p => new PointF(p.x, p.y)) : new List<PointF>();
                float fastest = course.FastestTimes[i];
                float chosen = route.Count > 1 && course.Grid != null ? course.Grid.Along(route) : fastest;
                LegScores.Add((leg * score / 100d, fastest, chosen));
                var legTimes = Kept(times, i, route.Count) ?? Even(route.Count, i > 0 ? splits[i - 1] : 0d, splits[i]);
                LegRoutes.Add(route);
                LegTimes.Add(legTimes);
                AddTrail(route, legTimes);
            }
            Dnf = run.Dnf;
            // For a DNF, a route run after the last split is kept as a last partial leg ending at
            // the saved total time, and the runner is placed at its end.
            if (Dnf && ran != null && splits.Length < ran.Count && ran[splits.Length].Count > 1)
            {
                var route = ran[splits.Length].ConvertAll(p => new PointF(p.x, p.y));
                var legTimes = Kept(times, splits.Length, route.Count)
                    ?? Even(route.Count, splits.Length != 0 ? splits[splits.Length - 1] : 0d, run.Time);
                LegRoutes.Add(route);
                LegTimes.Add(legTimes);
                AddTrail(route, legTimes);
            }
            LastLegRoute = LegRoutes.Count > 0 ? LegRoutes[LegRoutes.Count - 1] : null;
            Next = course.Controls.Count;
            Pos = new Vector2(course.Finish.X, course.Finish.Y);
            if (Dnf)
            {
                var last = trail[trail.Count - 1];
                Pos = new Vector2(last.X, last.Y);
            }
            Now = State.Finished;
            Message = null;
            Note = null;
            messageWaits = false;
        }

        /// <summary>
        /// Counts only in a running race. In a rerun or a stroll the position is shown free of
        /// charge.
        /// </summary>
        public void Cheat()
        {
            if (Now != State.Running) return;
            if (Rerunning || Stroll)
            {
                Flash(Lang.T("Her er du", "You are here", "Här är du"));
                return;
            }
            Cheats++;
            Flash(Lang.T("Juks registrert – juksetall " + Cheats, "Cheat recorded – cheat count " + Cheats, "Fusk registrerat – fusktal " + Cheats));
        }

        public double Total => Time;

        /// <summary>
        /// Sums every trail segment, including hidden stretches and faked or replayed routes.
        /// </summary>
        public float Walked()
        {
            float sum = 0f;
            for (int i = 1; i < trail.Count; i++) sum += World.Dist(trail[i - 1], trail[i]);
            return sum;
        }

        /// <summary>
        /// Clears Note and the wait on input. Callers that want a note on screen set it after
        /// calling this.
        /// </summary>
        public void Flash(string text, double seconds = 2.5)
        {
            Message = text;
            messageUntil = clock + seconds;
            messageWaits = MessageCalm = false;
            MessageSmileys = null;
            Note = null;
        }

        /// <summary>
        /// Under an hour the format is m:ss, otherwise h:mm:ss. Example: 75 gives "1:15" and 3725
        /// gives "1:02:05".
        /// </summary>
        public static string Fmt(double s)
        {
            var t = TimeSpan.FromSeconds(s);
            return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        }
    }
}

/*
 * Turns course features into control-description rows and paints those rows' symbols with
 * immediate-mode GUI calls. Of maps a GameOrient.Feature to a Row. Explain, Empty, ExplainStart
 * and ExplainFinish give the localised text for each cell from that Row. The drawing methods share
 * the static box, ink and pen fields, which Begin sets and every later stroke reads until the next
 * Begin. So each public drawing method calls Begin before drawing, and DrawCells depends on each
 * nested Draw call resetting that state for its own cell. MousePoint converts the Input System
 * mouse position into the reference GUI space used for hit-testing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    // The control-description symbols and their explanations. Each symbol is drawn as
    // strokes in normalized coordinates over the rect it is given, so the same code serves
    // every place a description is shown: Draw(rect, f) for a feature (columns D and E),
    // Draw(rect, g, way) for where at the feature the control is (column G), DrawCells for a whole row.
    internal static class ControlSymbols
    {
        // The features drawn in columns D and E.
        public enum Feature
        {
            None, ReEntrant, Hill, Knoll, SmallDepression, Cliff, Boulder, Pond, Marsh,
            Path, Wall, Fence, Ruin, ShootingPlatform, Cairn, Special
        }

        // The places drawn in column G.
        public enum Place { None, Side, Edge, Part, End, UpperPart, LowerPart, Foot }

        // One control-description row: the features in columns D and E, column F's height,
        // the path junction flag, and column G's place (with its direction where there is one).
        public struct Row
        {
            public Feature D, E;
            /// <summary>
            /// Height text in metres; the empty string means no height, and both Empty and Explain
            /// test against "".
            /// </summary>
            public string F;
            public bool Junction;
            public Place G;
            /// <summary>
            /// Direction with y growing downwards, so north is (0,-1); zero means no direction, and
            /// the column G drawing then points north.
            /// </summary>
            public Vector2 Way;
        }

        /// <summary>
        /// Drawing state set by Begin and read by P, Stroke, Curve, Ring and Dot.
        /// </summary>
        static Rect box;
        static Color ink;
        static float pen;

        // The symbol of a course feature, from the control description (OL-Kontrollbeskrivelser).
        public static Row Of(GameOrient.Feature f)
        {
            // Rounds to the nearest half metre and prints with a dot separator whatever the
            // culture: 2.3 becomes 4.6, rounds to 5, halves to 2.5 and prints "2.5"; 3.0 prints
            // "3".
            string Height(float m) => (Mathf.Round(m * 2f) / 2f).ToString("0.#", CultureInfo.InvariantCulture);
            // F starts as "" so rows without a height count as empty in column F; the other fields
            // default to None, false and zero.
            var r = new Row { F = "" };
            // A kind with no case here returns a row with D left as None.
            switch (f.Kind)
            {
                case FeatureKind.Hill:
                    // A hill with Size under 4 becomes a knoll and shows its height; Size 4 or
                    // more becomes a Hill with column F left empty.
                    if (f.Size < 4f) { r.D = Feature.Knoll; r.F = Height(f.Size); }
                    else r.D = Feature.Hill;
                    break;
                case FeatureKind.Pit: r.D = Feature.SmallDepression; break;
                case FeatureKind.ReEntrant:
                    r.D = Feature.ReEntrant;
                    // Only these two exact Where strings give a place; any other value leaves G as
                    // None.
                    r.G = f.Where == "øvre del" ? Place.UpperPart : f.Where == "nedre del" ? Place.LowerPart : Place.None;
                    break;
                case FeatureKind.Boulder:
                    r.D = Feature.Boulder;
                    r.F = Height(f.Size);
                    r.Way = CardinalOf(f.Where);
                    // G is set to Side only when CardinalOf recognised the Where word.
                    r.G = r.Way == Vector2.zero ? Place.None : Place.Side;
                    break;
                case FeatureKind.Cliff: r.D = Feature.Cliff; r.F = Height(f.Size); break;
                case FeatureKind.Pond:
                    r.D = Feature.Pond;
                    r.Way = CardinalOf(f.Where);
                    r.G = r.Way == Vector2.zero ? Place.None : Place.Edge;
                    break;
                case FeatureKind.Marsh:
                    r.D = Feature.Marsh;
                    r.Way = CardinalOf(f.Where);
                    r.G = r.Way == Vector2.zero ? Place.None : Place.Edge;
                    break;
                case FeatureKind.Path:
                    // A path control fills both D and E and sets the junction flag, so columns D,
                    // E and F all carry symbols.
                    r.D = Feature.Path; r.E = Feature.Path; r.Junction = true;
                    break;
                case FeatureKind.Fence:
                {
                    // Vector from the feature's position to its flag, used only to aim the end
                    // symbol.
                    Vector2 toFlag = new Vector2(f.FlagX - f.X, f.FlagY - f.Y);
                    r.Way = CardinalOf(f.Where);
                    r.G = r.Way == Vector2.zero ? Place.None : Place.Side;
                    // ThingNo picks the symbol. The two end cases override the Where-based Way and
                    // G with the flag direction snapped to 45 degrees. Unknown names become
                    // Special but keep the side taken from Where.
                    switch (f.ThingNo)
                    {
                        case "Ruin": r.D = Feature.Ruin; break;
                        case "Jakttårn": r.D = Feature.ShootingPlatform; break;
                        case "Varde": r.D = Feature.Cairn; break;
                        case "Skigard, enden": r.D = Feature.Fence; r.G = Place.End; r.Way = Eighth(toFlag); break;
                        case "Steingjerde, enden": r.D = Feature.Wall; r.G = Place.End; r.Way = Eighth(toFlag); break;
                        default: r.D = Feature.Special; break;
                    }
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Snaps a vector to the nearest of eight unit directions. For example, (3,1) has angle
        /// 0.32 rad, which is 0.41 eighths and rounds to 0, giving (1,0); (1,1) gives
        /// (0.707,0.707). A near-zero vector returns zero, so the end symbol then points north and
        /// its text has no direction word.
        /// </summary>
        static Vector2 Eighth(Vector2 v)
        {
            if (v.sqrMagnitude < 1e-6f) return Vector2.zero;
            float h = Mathf.Round(Mathf.Atan2(v.y, v.x) / (Mathf.PI / 4f)) * (Mathf.PI / 4f);
            return new Vector2(Mathf.Cos(h), Mathf.Sin(h));
        }

        // The mouse position in the 1080-high reference GUI space, with the origin at the
        // top left, or null when there is no mouse or the cursor is locked.
        public static Vector2? MousePoint()
        {
            var m = Mouse.current;
            // A locked cursor is reported as no position.
            if (m == null || Cursor.lockState == CursorLockMode.Locked) return null;
            Vector2 p = m.position.ReadValue();
            // Input System positions count y up from the bottom, so subtracting from 1080 after
            // scaling moves the origin to the top left.
            return new Vector2(p.x / MapView.Ui, 1080f - p.y / MapView.Ui);
        }

        /// <summary>
        /// Passes the Norwegian, English and Swedish texts to Lang.T in that order.
        /// </summary>
        static string T(string no, string en, string sv) => Lang.T(no, en, sv);

        // The localised name of a feature.
        public static string Name(Feature f)
        {
            switch (f)
            {
                case Feature.ReEntrant: return T("Søkk", "Re-entrant", "Svacka");
                case Feature.Hill: return T("Høyde (stor kolle)", "Hill (a big knoll)", "Höjd (stor kulle)");
                case Feature.Knoll: return T("Kolle", "Knoll", "Kulle");
                case Feature.SmallDepression: return T("Grop (liten forsenkning)", "Small depression", "Grop (liten sänka)");
                case Feature.Cliff: return T("Stup", "Cliff", "Stup");
                case Feature.Boulder: return T("Stein", "Boulder", "Sten");
                case Feature.Pond: return T("Vann (pytt, tjern, innsjø)", "Water (puddle, tarn, lake)", "Vatten (pöl, tjärn, sjö)");
                case Feature.Marsh: return T("Myr", "Marsh", "Myr");
                case Feature.Path: return T("Sti", "Path", "Stig");
                case Feature.Wall: return T("Steingjerde", "Stone wall", "Stengärdsgård");
                case Feature.Fence: return T("Skigard", "Rail fence", "Gärdesgård");
                case Feature.Ruin: return T("Ruin", "Ruin", "Ruin");
                case Feature.ShootingPlatform: return T("Jakttårn", "Hunting tower", "Jakttorn");
                case Feature.Cairn: return T("Varde", "Cairn", "Röse");
                case Feature.Special: return T("Spesielt objekt", "Special object", "Särskilt föremål");
                // None gives an empty name, so column D or E text ends after its label.
                default: return "";
            }
        }

        // The eight points of the compass, starting north and going clockwise.
        static string WayWord(Vector2 d)
        {
            // atan2(x, -y) measures the angle clockwise from north in y-down space. East (1,0)
            // gives π/2, which is 2 eighths, so "east". West gives -2, and the double modulo turns
            // that into 6, keeping the index within 0 to 7.
            int dir = (((int)Mathf.Round(Mathf.Atan2(d.x, -d.y) / (Mathf.PI / 4f))) % 8 + 8) % 8;
            string[] no = { "nord", "nordøst", "øst", "sørøst", "sør", "sørvest", "vest", "nordvest" };
            string[] en = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            string[] sv = { "norr", "nordost", "öster", "sydost", "söder", "sydväst", "väster", "nordväst" };
            return T(no[dir], en[dir], sv[dir]);
        }

        // Column G's words for a place, with its direction where there is one.
        static string PlaceWords(Row row)
        {
            // With no Way the direction word is empty.
            string dir = row.Way.sqrMagnitude > 0f ? WayWord(row.Way) : "";
            switch (row.G)
            {
                // Norwegian and Swedish join the direction to the noun as one compound word, for
                // example "nord" + "siden"; English places it between "the" and the noun.
                case Place.Side: return T(dir + "siden", "the " + dir + " side", dir + "sidan");
                case Place.Edge: return T(dir + "kanten", "the " + dir + " edge", dir + "kanten");
                case Place.Part: return T(dir + "lige del", "the " + dir + " part", dir + "liga delen");
                case Place.End: return T("enden mot " + dir, "the " + dir + " end", "änden mot " + dir);
                case Place.UpperPart: return T("øvre del", "the upper part", "övre delen");
                case Place.LowerPart: return T("nedre del", "the lower part", "nedre delen");
                case Place.Foot: return T("foten", "the foot", "foten");
                // Place.None lands here, and cliffs get the "at the foot" wording instead of the
                // generic middle text.
                default:
                    return row.D == Feature.Cliff
                        ? T("ved foten, midt på (ingen symbol trengs)", "at the foot, in the middle (no symbol needed)", "vid foten, mitt på (ingen symbol behövs)")
                        : T("midt på objektet (ingen symbol trengs)", "in the middle of the feature (no symbol needed)", "mitt på föremålet (ingen symbol behövs)");
            }
        }

        // What one control cell says; any column past G gets column H's text.
        public static string Explain(Row row, int column, int number, int code)
        {
            // Columns 0 to 6 are A to G; any other value, negative ones included, falls to the H
            // text.
            switch (column)
            {
                case 0: return T("A – Postnummer: " + number, "A – Control number: " + number, "A – Kontrollnummer: " + number);
                case 1: return T("B – Kode: " + code, "B – Code: " + code, "B – Kod: " + code);
                case 2: return T("C – Hvilket av flere like objekter (ikke brukt)", "C – Which of several similar features (not used)", "C – Vilket av flera lika föremål (används inte)");
                case 3: return T("D – Objekt: ", "D – Feature: ", "D – Föremål: ") + Name(row.D);
                case 4: return row.E == Feature.None
                    ? T("E – Utseende (ikke brukt)", "E – Appearance (not used)", "E – Utseende (används inte)")
                    : T("E – Det andre objektet: ", "E – The second feature: ", "E – Det andra föremålet: ") + Name(row.E);
                // The junction flag takes precedence over a height; the else branches use the same
                // test as Empty.
                case 5: return row.Junction
                    ? T("F – Kryss: der to stier møtes", "F – Junction: where two paths meet", "F – Korsning: där två stigar möts")
                    : row.F != "" ? T("F – Høyde: " + row.F + " m", "F – Height: " + row.F + " m", "F – Höjd: " + row.F + " m")
                    : T("F – Størrelse (ikke brukt)", "F – Size (not used)", "F – Storlek (används inte)");
                case 6:
                {
                    string place = PlaceWords(row);
                    // Upper-cases only the first character, so "the north side" becomes "The north
                    // side".
                    return T("G – Plassering: ", "G – Placing: ", "G – Placering: ") + char.ToUpper(place[0]) + place.Substring(1);
                }
                default: return T("H – Annen informasjon (ikke brukt)", "H – Other information (not used)", "H – Annan information (används inte)");
            }
        }

        // Whether a cell carries no information in this control, so the printed sheet
        // can leave it blank (columns C and H are never used; E only some times).
        public static bool Empty(Row row, int column)
        {
            // Columns A, B and D, and any column above 7, fall through to false.
            switch (column)
            {
                case 2: case 7: return true;
                case 4: return row.E == Feature.None;
                // Same test as Explain's column F branch.
                case 5: return !row.Junction && row.F == "";
                case 6: return row.G == Place.None;
            }
            return false;
        }

        // What a cell of the start row says; column D tells when the start is on a path.
        public static string ExplainStart(int column, bool onPath)
        {
            if (column == 0) return T("A – Start", "A – Start", "A – Start");
            if (column == 3 && onPath) return T("D – Starten er på en sti", "D – The start is on a path", "D – Starten är på en stig");
            // Every column other than A and an on-path D gets the plain word.
            return T("Start", "Start", "Start");
        }

        public static string ExplainFinish()
            => T("Fra siste post: finn selv veien til mål (ingen merket løype)",
                 "From the last control: find your own way to the finish (no taped route)",
                 "Från sista kontrollen: hitta själv vägen till mål (ingen markerad väg)");

        /// <summary>
        /// Maps normalised 0–1 coordinates into the current box, scaling x and y separately. For a
        /// box at (100,50) sized 40×40, P(0.5,0.25) gives (120,60).
        /// </summary>
        static Vector2 P(float x, float y) => new Vector2(box.x + x * box.width, box.y + y * box.height);
        static Vector2 P(Vector2 u) => P(u.x, u.y);

        // Strokes get round ends: a disc of the pen's width at each end, so corners and joins come out cleanly.
        static void Stroke(Vector2 a, Vector2 b)
        {
            Vector2 pa = P(a), pb = P(b);
            Gfx.Line(null, pa, pb, pen, ink);
            // Discs of half the pen width give round caps at both ends.
            Gfx.Disc(pa, pen / 2f, ink);
            Gfx.Disc(pb, pen / 2f, ink);
        }
        static void Stroke(float ax, float ay, float bx, float by) => Stroke(new Vector2(ax, ay), new Vector2(bx, by));

        static void Curve(List<Vector2> pts)
        {
            // Joins consecutive points; the disc at every point fills the gaps where segments meet
            // at a bend.
            for (int i = 1; i < pts.Count; i++) Gfx.Line(null, P(pts[i - 1]), P(pts[i]), pen, ink);
            foreach (var p in pts) Gfx.Disc(P(p), pen / 2f, ink);
        }

        /// <summary>
        /// Samples steps+1 points on an ellipse from a0 to a1 radians. Because y grows downwards,
        /// angles between 0 and π lie on the lower half.
        /// </summary>
        static void Arc(float cx, float cy, float rx, float ry, float a0, float a1, int steps = 24)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                float th = a0 + (a1 - a0) * i / steps;
                pts.Add(new Vector2(cx + rx * Mathf.Cos(th), cy + ry * Mathf.Sin(th)));
            }
            Curve(pts);
        }

        /// <summary>
        /// The radius scales by width only, so rings stay circular even when the rect is not
        /// square.
        /// </summary>
        static void Ring(float cx, float cy, float r) => Gfx.Ring(P(cx, cy), r * box.width, pen, ink);
        static void Dot(float cx, float cy, float r) => Gfx.Disc(P(cx, cy), r * box.width, ink);

        /// <summary>
        /// The pen is 6.5% of the cell width with a 1 px floor: a 40 px cell gives 2.6 px, a 10 px
        /// cell gives 1 px.
        /// </summary>
        static void Begin(Rect r, Color col) { box = r; ink = col; pen = Mathf.Max(1f, r.width * 0.065f); }

        public static void Draw(Rect r, Feature f, Color col)
        {
            // Begin has to come first because every stroke helper reads box, ink and pen.
            Begin(r, col);
            switch (f)
            {
                case Feature.ReEntrant:
                {
                    var pts = new List<Vector2>();
                    for (int i = 0; i <= 32; i++)
                    {
                        float xx = 0.26f + 0.48f * i / 32f;
                        float z = (xx - 0.5f) / 0.115f;
                        // A Gaussian bump on a baseline at 0.75. At the centre z is 0 and y
                        // reaches 0.25; at the ends z is about ±2.09, exp(-0.8·z²) is about 0.03,
                        // and y is about 0.735, so the line rises sharply to a narrow peak.
                        pts.Add(new Vector2(xx, 0.75f - 0.5f * Mathf.Exp(-z * z / 2f * 1.6f)));
                    }
                    Curve(pts);
                    break;
                }
                // An ellipse wider (0.25) than it is tall (0.15).
                case Feature.Hill: Arc(0.5f, 0.5f, 0.25f, 0.15f, 0f, 2f * Mathf.PI, 40); break;
                case Feature.Knoll: Dot(0.5f, 0.5f, 0.12f); break;
                // Running from -0.15 to π+0.15 with y down draws a bowl open at the top, with its
                // tips turned slightly inward.
                case Feature.SmallDepression: Arc(0.5f, 0.44f, 0.19f, 0.19f, -0.15f, Mathf.PI + 0.15f); break;
                case Feature.Cliff:
                    Stroke(0.26f, 0.43f, 0.74f, 0.43f);
                    // Four ticks hang 0.13 down from the top line.
                    foreach (float x in new[] { 0.26f, 0.42f, 0.58f, 0.74f }) Stroke(x, 0.43f, x, 0.56f);
                    break;
                // A filled triangle, not a stroked outline.
                case Feature.Boulder: Gfx.Tri(P(0.5f, 0.29f), P(0.29f, 0.68f), P(0.71f, 0.68f), ink); break;
                case Feature.Pond:
                {
                    var pts = new List<Vector2>();
                    for (int i = 0; i <= 36; i++)
                    {
                        float xx = i / 36f;
                        // Wavy water line with three full cosine cycles over 0.46 of the width and
                        // amplitude 0.045; below it, a bowl arc.
                        pts.Add(new Vector2(0.27f + 0.46f * xx, 0.31f + 0.045f * Mathf.Cos(xx * 3f * 2f * Mathf.PI)));
                    }
                    Curve(pts);
                    Arc(0.5f, 0.53f, 0.15f, 0.15f, -0.2f, Mathf.PI + 0.2f);
                    break;
                }
                case Feature.Marsh:
                {
                    float[] halves = { 0.11f, 0.15f, 0.21f, 0.15f, 0.11f };
                    for (int i = 0; i < halves.Length; i++)
                        Stroke(0.5f - halves[i], 0.33f + 0.085f * i, 0.5f + halves[i], 0.33f + 0.085f * i);
                    break;
                }
                case Feature.Path:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three dashes along the lower-left to upper-right diagonal, covering
                        // 0.03–0.22, 0.36–0.55 and 0.70–0.89 of its length.
                        float u0 = i / 3f + 0.03f, u1 = i / 3f + 0.22f;
                        Stroke(Vector2.Lerp(new Vector2(0.25f, 0.75f), new Vector2(0.75f, 0.25f), u0),
                               Vector2.Lerp(new Vector2(0.25f, 0.75f), new Vector2(0.75f, 0.25f), u1));
                    }
                    break;
                case Feature.Wall:
                    Stroke(0.27f, 0.73f, 0.73f, 0.27f);
                    // Dots at 30%, 50% and 70% along the wall line.
                    foreach (float s in new[] { 0.3f, 0.5f, 0.7f }) Dot(0.27f + 0.46f * s, 0.73f - 0.46f * s, 0.065f);
                    break;
                case Feature.Fence:
                    Stroke(0.33f, 0.6f, 0.68f, 0.29f);
                    for (int i = 0; i < 4; i++)
                    {
                        // Four posts evenly along the rail at s = 0, 1/3, 2/3 and 1, each hanging
                        // 0.14 down.
                        float s = i / 3f, xx = 0.33f + 0.35f * s, yy = 0.6f - 0.31f * s;
                        Stroke(xx, yy, xx, yy + 0.14f);
                    }
                    break;
                case Feature.Ruin:
                    // Four corner brackets of a square, open at the middle of each side.
                    Stroke(0.3f, 0.3f, 0.43f, 0.3f); Stroke(0.3f, 0.3f, 0.3f, 0.43f);
                    Stroke(0.7f, 0.3f, 0.57f, 0.3f); Stroke(0.7f, 0.3f, 0.7f, 0.43f);
                    Stroke(0.3f, 0.7f, 0.43f, 0.7f); Stroke(0.3f, 0.7f, 0.3f, 0.57f);
                    Stroke(0.7f, 0.7f, 0.57f, 0.7f); Stroke(0.7f, 0.7f, 0.7f, 0.57f);
                    break;
                case Feature.ShootingPlatform:
                    // An upright with a short arm out to the right at the top.
                    Stroke(0.4f, 0.73f, 0.4f, 0.28f); Stroke(0.4f, 0.28f, 0.62f, 0.28f);
                    break;
                case Feature.Cairn:
                    Ring(0.5f, 0.5f, 0.19f);
                    Dot(0.5f, 0.5f, 0.065f);
                    break;
                case Feature.Special:
                    // An X across the cell.
                    Stroke(0.31f, 0.31f, 0.69f, 0.69f); Stroke(0.69f, 0.31f, 0.31f, 0.69f);
                    break;
            }
        }

        // The path junction symbol (column F): two crossing lines.
        public static void DrawJunction(Rect r, Color col)
        {
            Begin(r, col);
            Stroke(0.7f, 0.27f, 0.32f, 0.73f);
            // The second stroke ends on the first line: at y 0.5 the first stroke is at x 0.51, so
            // the two meet there.
            Stroke(0.32f, 0.27f, 0.51f, 0.5f);
        }

        // A place symbol (column G). The direction (y down) turns the side, edge, part
        // and end symbols; without one they point north.
        public static void Draw(Rect r, Place g, Vector2 way, Color col)
        {
            Begin(r, col);
            // A non-zero Way is normalised, so diagonals from Eighth or other lengths all place
            // the symbol at the same distance.
            Vector2 d = way.sqrMagnitude > 0f ? way.normalized : new Vector2(0f, -1f);
            switch (g)
            {
                case Place.Side:
                {
                    // The ring shifts 0.06 against the direction and the dot sits 0.29 from its
                    // centre, 0.12 outside the 0.17 radius. For north, the ring centre is
                    // (0.5,0.56) and the dot is at (0.5,0.27).
                    Vector2 c = new Vector2(0.5f, 0.5f) - d * 0.06f;
                    Ring(c.x, c.y, 0.17f);
                    Vector2 s = c + d * 0.29f;
                    Dot(s.x, s.y, 0.045f);
                    break;
                }
                case Place.Edge:
                {
                    Vector2 c = new Vector2(0.5f, 0.5f);
                    Ring(c.x, c.y, 0.18f);
                    // The tick runs from 0.1 to 0.28 from the centre, crossing the 0.18 ring.
                    Stroke(c + d * 0.1f, c + d * 0.28f);
                    break;
                }
                case Place.Part:
                {
                    Vector2 c = new Vector2(0.5f, 0.5f);
                    Ring(c.x, c.y, 0.2f);
                    // The dot stays inside the ring, 0.1 toward the direction.
                    Vector2 s = c + d * 0.1f;
                    Dot(s.x, s.y, 0.045f);
                    break;
                }
                case Place.End:
                {
                    // A shaft through the centre from -0.2 to +0.2 along d, capped by a crossbar
                    // 0.18 long; n is d turned a quarter.
                    Vector2 c = new Vector2(0.5f, 0.5f), tip = c + d * 0.2f, n = new Vector2(-d.y, d.x) * 0.09f;
                    Stroke(c - d * 0.2f, tip);
                    Stroke(tip - n, tip + n);
                    break;
                }
                case Place.UpperPart:
                    // Two uprights with a dot near the top; LowerPart moves the dot near the
                    // bottom.
                    Stroke(0.38f, 0.3f, 0.38f, 0.72f); Stroke(0.62f, 0.3f, 0.62f, 0.72f);
                    Dot(0.5f, 0.33f, 0.045f);
                    break;
                case Place.LowerPart:
                    Stroke(0.38f, 0.3f, 0.38f, 0.72f); Stroke(0.62f, 0.3f, 0.62f, 0.72f);
                    Dot(0.5f, 0.69f, 0.045f);
                    break;
                case Place.Foot:
                {
                    // An L shape with a dot inside its corner.
                    Stroke(0.4f, 0.3f, 0.4f, 0.7f);
                    Stroke(0.4f, 0.7f, 0.62f, 0.7f);
                    Dot(0.52f, 0.6f, 0.045f);
                    break;
                }
            }
        }

        // Five framed cells in a row, with the feature, second feature, junction and place
        // symbols in cells 1 to 4.
        public static void DrawCells(Vector2 at, float cell, Row row, Color col)
        {
            // C(k) is the k-th square cell to the right of the given point.
            Rect C(int k) => new Rect(at.x + k * cell, at.y, cell, cell);
            float line = Mathf.Max(1f, cell * 0.04f);
            // All five cells are framed; cell 0 gets no symbol. Cell 1 is drawn even when D is
            // None, and then only Begin runs.
            for (int i = 0; i < 5; i++) Gfx.Outline(new Rect(at.x + i * cell, at.y, cell, cell), line, col);
            Draw(C(1), row.D, col);
            if (row.E != Feature.None) Draw(C(2), row.E, col);
            if (row.Junction) DrawJunction(C(3), col);
            if (row.G != Place.None) Draw(C(4), row.G, row.Way, col);
        }

        // The start symbol: a triangle pointing right.
        public static void DrawStart(Rect r, Color col)
        {
            Begin(r, col);
            Vector2 tl = new Vector2(0.27f, 0.26f), bl = new Vector2(0.27f, 0.74f), rt = new Vector2(0.73f, 0.5f);
            Stroke(tl, bl); Stroke(bl, rt); Stroke(rt, tl);
        }

        // The finish row: a ring with an arrowhead in a square cell at the left, and the
        // double finish ring in a square cell at the right.
        public static void DrawFinishLine(Rect r, Color col)
        {
            // Both symbols use square cells as tall as r, one at each end; the space between them
            // is not drawn.
            float s = r.height;
            Begin(new Rect(r.x, r.y, s, s), col);
            Ring(0.45f, 0.5f, 0.2f);
            // A chevron pointing left toward the ring, whose right edge is at 0.65.
            Stroke(0.85f, 0.32f, 0.68f, 0.5f);
            Stroke(0.68f, 0.5f, 0.85f, 0.68f);
            Begin(new Rect(r.xMax - s, r.y, s, s), col);
            Ring(0.5f, 0.5f, 0.22f);
            Ring(0.5f, 0.5f, 0.12f);
        }

        // The direction a side or edge word names (y down), or zero when it names none.
        internal static Vector2 CardinalOf(string where)
        {
            // Only these eight exact, case-sensitive Norwegian words give a direction. Anything
            // else returns zero, which Of reads as no place.
            switch (where)
            {
                case "nordsiden": case "nordkanten": return new Vector2(0f, -1f);
                case "sørkanten": case "sørsiden": return new Vector2(0f, 1f);
                case "østkanten": case "østsiden": return new Vector2(1f, 0f);
                case "vestsiden": case "vestkanten": return new Vector2(-1f, 0f);
                default: return Vector2.zero;
            }
        }
    }
}

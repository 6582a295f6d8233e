using System.Collections.Generic;

namespace GameOrient
{
    /// <summary>What a course is: its length band, how many controls, and how long the legs may be.</summary>
    public sealed record CourseSpec(CourseType Type, float MinLength, float MaxLength, int Controls,
                                    float MinLeg, float MaxLeg, float LongLeg, Difficulty Level, int ShortLegs = 0, float ShortLeg = 0)
    {
        /// <summary>A sprint: about 2 km over 12 controls with short legs.</summary>
        public static CourseSpec Sprint { get; } = new(CourseType.Sprint, 1900, 2100, 12, 80, 300, 220, Difficulty.Medium, 0, 0);
        /// <summary>A middle course: about 2.5 km over 12 controls, carrying three short legs of 200 m.</summary>
        public static CourseSpec Middle { get; } = new(CourseType.Middle, 2400, 2600, 12, 100, 400, 300, Difficulty.Medium, 3, 200);
        /// <summary>A long course: 7–8 km over 15 controls.</summary>
        public static CourseSpec Long { get; } = new(CourseType.Long, 7000, 8000, 15, 300, 1200, 900, Difficulty.Medium, 0, 0);

        /// <summary>Bounds for a custom course's length, in km.</summary>
        public const float MinCustomKm = 1.5f, MaxCustomKm = 10f;

        /// <summary>Bounds for a custom course's number of controls.</summary>
        public const int MinCustomControls = 4, MaxCustomControls = 20;

        /// <summary>The middle of the length band, in metres.</summary>
        public float Target => (MinLength + MaxLength) / 2f;

        /// <summary>Side of the playing area in metres: larger for long courses.</summary>
        public int AreaSize => Type == CourseType.Long || Target > 5000f ? 3600 : 2400;

        /// <summary>A custom course: the length is clamped to the custom bounds, the controls to what that length fits
        /// (at most one leg per 800 m fewer, at least 150 m per leg), and the legs are sized around the mean leg.</summary>
        public static CourseSpec Custom(float km, int controls, Difficulty level)
        {
            // The length is clamped first, so the control bounds below are always worked out from
            // a length between 1500 and 10000 m.
            float target = System.Math.Clamp(km, MinCustomKm, MaxCustomKm) * 1000f;
            // A course has controls + 1 legs. Worked example at 2500 m: the floor is max(4,
            // ceil(3.125) − 1) = 4 and the cap is min(20, 16 − 1) = 15. Even at 1500 m the floor
            // of 4 is below the cap of 9, so Math.Clamp never gets min > max.
            controls = System.Math.Clamp(controls, System.Math.Max(4, (int)System.MathF.Ceiling(target / 800f) - 1), System.Math.Min(MaxCustomControls, (int)(target / 150) - 1));
            // Example: 2500 m over 12 controls gives 2500 / 13 ≈ 192 m.
            float mean = target / (controls + 1);                 // the mean leg length
            // The band is ±5 % of the target. With a 192 m mean, the legs are 77 to 365 m and a
            // long leg is 269 m.
            return new CourseSpec(CourseType.Custom, target * 0.95f, target * 1.05f, controls,
                                  System.Math.Max(60, mean * 0.4f), System.Math.Min(1500, mean * 1.9f), mean * 1.4f, level);
        }

        /// <summary>A preset at the given difficulty: the sprint, long or (otherwise) middle preset with its <see cref="Level"/> replaced.</summary>
        public static CourseSpec Preset(CourseType t, Difficulty level = Difficulty.Medium) =>
            (t == CourseType.Sprint ? Sprint : t == CourseType.Long ? Long : Middle) with { Level = level };

        /// <summary>
        /// "Sprint" reads the same in every language. Custom and any other type fall to the last
        /// arm.
        /// </summary>
        public static string Name(CourseType t) => t switch { CourseType.Sprint => "Sprint", CourseType.Middle => Lang.T("Mellom", "Middle", "Medel"),
            CourseType.Long => Lang.T("Lang", "Long", "Lång"), CourseType.Own => Lang.T("Egen løype", "Own course", "Egen bana"), _ => Lang.T("Egendefinert", "Custom", "Egen") };

        /// <summary>The spec of a student's own course: its realised length as both ends of the band, and the points between start and finish as controls.</summary>
        public static CourseSpec Own(IReadOnlyList<System.Drawing.PointF> pts)
        {
            // Zero or one point gives a length of 0.
            float length = 0;
            // The length runs along the polyline in point order, not straight from start to
            // finish.
            for (int i = 1; i < pts.Count; i++) length += World.Dist(pts[i - 1], pts[i]);
            // The first and last points are start and finish, so they are not counted as controls.
            // The count is floored at 0 for fewer than two points. Leg limits are 0 because an own
            // course has no leg rules.
            return new CourseSpec(CourseType.Own, length, length, System.Math.Max(0, pts.Count - 2), 0, 0, 0, Difficulty.Medium);
        }

        /// <summary>Display name of a difficulty.</summary>
        public static string Name(Difficulty d) => d switch { Difficulty.Easy => Lang.T("Enkelt", "Easy", "Lätt"), Difficulty.Hard => Lang.T("Vanskelig", "Hard", "Svår"), _ => Lang.T("Middels", "Medium", "Medel") };

        /// <summary>The title of a course: its type name, with the difficulty in parentheses for custom courses or a difficulty other than Medium.</summary>
        public static string TitleOf(CourseType t, Difficulty d) => t == CourseType.Custom || d != Difficulty.Medium ? Name(t) + " (" + Name(d).ToLowerInvariant() + ")" : Name(t);

        /// <summary><see cref="TitleOf"/> applied to the spec itself.</summary>
        public string Title => TitleOf(Type, Level);
    }
}

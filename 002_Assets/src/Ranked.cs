using System;
using System.Globalization;
using System.Linq;

namespace GameOrient
{
    /// <summary>
    /// En Steam-konkurranse: samme løype og vær for alle på ett av de fem faste kartene, med
    /// sin egen toppliste på Steam. Løypene skiftes hver fredag kl. 09:00 norsk tid.
    /// </summary>
    public sealed class RankedCourse
    {
        public string Title;          // det løpet heter i resultatene
        public string FullTitle;      // med løypetype og år, over topplista
        public string Board;          // navnet på topplista på Steam, likt på alle språk
        public Weather.Kind? Weather;
        public CourseSpec Spec;
        public int Seed;              // kartet
        public int Course;            // løypa på kartet; 1 000 000 og over er Steam-løyper
    }

    /// <summary>Steam-konkurransene: ukas løype på hvert av de faste kartene, og om en kjøres nå.</summary>
    public static class Ranked
    {
        /// <summary>Et Steam-løp kjøres: farten er låst, og ingen hopp eller juks.</summary>
        public static bool Now { get; set; }

        /// <summary>Løpene med nummer herfra og opp er Steam-løyper (se resultatlista).</summary>
        const int FirstCourse = 1_000_000;

        /// <summary>Den første runden begynte fredag 5. januar 2024 kl. 09:00 norsk tid.</summary>
        static readonly DateTime FirstFriday = new DateTime(2024, 1, 5);

        /// <summary>2,3-2,7 km, middels poster.</summary>
        static readonly CourseSpec RankedSpec = CourseSpec.Middle with { MinLength = 2300, MaxLength = 2700 };

        static TimeZoneInfo norway;

        /// <summary>Ukas løype på kartet, eller null når kartet ikke er et av de faste.</summary>
        public static RankedCourse Find(int mapSeed)
        {
            MapInfo map = Maps.Fixed.FirstOrDefault(m => m.Seed == mapSeed);
            if (map == null) return null;

            // Runden skifter fredag kl. 09:00: ni timer tilbake, og dagene telles fra den første fredagen.
            int days = (int)Math.Floor((NorwegianNow().AddHours(-9).Date - FirstFriday).TotalDays);
            int round = (int)Math.Floor(days / 7.0);
            DateTime friday = FirstFriday.AddDays(7 * round);
            int week = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(friday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

            string title = Lang.T(map.Name + ", Steam-løype uke " + week, map.Name + ", Steam course week " + week, map.Name + ", Steam-bana vecka " + week);
            return new RankedCourse
            {
                Title = title,
                FullTitle = map.Name + " – " + RankedSpec.Title + " – " + Lang.T("uke ", "week ", "vecka ") + week + ", " + friday.Year,
                Board = map.Name + " " + friday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Weather = WeatherOf(round * 7919 + mapSeed),
                Spec = RankedSpec,
                Seed = mapSeed,
                Course = FirstCourse + round,
            };
        }

        /// <summary>Været i løpet, med små bokstaver.</summary>
        public static string WeatherName(Weather.Kind? kind) =>
            kind == null ? Lang.T("tilfeldig vær", "random weather", "slumpmässigt väder") : Weather.Name(kind.Value);

        /// <summary>Været for en runde på et kart, trukket like ofte som været et vanlig løp begynner med.</summary>
        static Weather.Kind WeatherOf(int seed)
        {
            double x = new Random(seed).NextDouble();
            return x < 0.5 ? Weather.Kind.Clear : x < 0.65 ? Weather.Kind.Overcast : x < 0.8 ? Weather.Kind.Mist
                 : x < 0.9 ? Weather.Kind.Fog : x < 0.95 ? Weather.Kind.Drizzle : Weather.Kind.Rain;
        }

        /// <summary>Klokka i Norge, sommertid med.</summary>
        static DateTime NorwegianNow()
        {
            if (norway == null)
            {
                foreach (string id in new[] { "Europe/Oslo", "W. Europe Standard Time" })
                {
                    try { norway = TimeZoneInfo.FindSystemTimeZoneById(id); break; }
                    catch (Exception e) when (e is TimeZoneNotFoundException || e is InvalidTimeZoneException) { }
                }
            }
            return norway == null ? DateTime.UtcNow.AddHours(1) : TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, norway);
        }
    }
}

/*
 * Computes a game sky as unit direction vectors in a local horizon frame (y up, z north, x east):
 * the sun, the moon, catalogue stars and planets, plus clock strings for dusk, sunrise and a
 * best-viewing night moment. Each position starts from a day count (Days), goes through an
 * ecliptic orbit model, then Equatorial to RA/dec, then Direction to altitude and azimuth at the
 * site chosen by the static Oslo flag. The time searches force Oslo to a fixed value and restore
 * it in finally blocks, so callers see the flag unchanged afterwards. All trig helpers take
 * degrees. Constellation lookup runs the chain backwards, from a direction to a boundary table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal static partial class DuskSky
    {
        /// <summary>
        /// Indexed by star number, which is Catalogue offset / 4. Catalogue entries past its length
        /// get a null name.
        /// </summary>
        private static readonly string[] StarNames;

        /// <summary>
        /// Four strings per constellation: [4c] is the id returned by ConstellationIdAt, [4c+1] the
        /// Latin name and [4c+3] the local name. [4c+2] is not read here.
        /// </summary>
        private static readonly string[] Constellations;

        /// <summary>
        /// Rows of four floats: lower a (hours), upper a (exclusive), lower b (degrees) and the
        /// constellation index. ConstellationOf returns the first row that matches, so row order
        /// decides overlaps.
        /// </summary>
        private static readonly float[] Boundaries;

        /// <summary>
        /// Local date for which nightAt holds the cached NightMoment result.
        /// </summary>
        private static System.DateTime nightFor;

        private static System.DateTime nightAt;
        /// <summary>
        /// Fixed RA/dec in degrees that NightMoment tracks to find the highest point of the
        /// evening.
        /// </summary>
        private const double OrionRa = 84.0534, OrionDec = -1.2019;

        private const double EarthRadiusKm = 6378.14;
        private const double MoonRadiusKm = 1737.4;
        private const double AuKm = 1.495978707E+08;
        /// <summary>
        /// Degrees to radians (π/180).
        /// </summary>
        private const double Rad = 0.017453292519943295;

        private static readonly Orbit[] Planets;
        /// <summary>
        /// Stride of four floats per star: RA in degrees, dec in degrees, magnitude and B−V colour
        /// index.
        /// </summary>
        private static readonly float[] Catalogue;

        /// <summary>
        /// Obliquity in degrees, reduced slightly for each day past the Days epoch.
        /// </summary>
        private static double Obliquity(double d) { return 23.4393 - 3.563E-7 * d; }

        /// <summary>
        /// Selects the observer site read by Lat/Lon, and so by Direction and every altitude
        /// result.
        /// </summary>
        public static bool Oslo;

        public static double Lat { get { return Oslo ? OsloLat : InnsbruckLat; } }
        public static double Lon { get { return Oslo ? OsloLon : InnsbruckLon; } }
        public const double InnsbruckLat = 47.2692, InnsbruckLon = 11.4041;
        public const double OsloLat = 59.9139, OsloLon = 10.7522;
        /// <summary>
        /// Sun altitude in degrees that marks dusk in MomentOverOslo.
        /// </summary>
        public const double SunDepth = -6;

        /// <summary>
        /// Sun altitude in degrees that marks sunrise in SunriseOverInnsbruck.
        /// </summary>
        public const double SunriseDepth = 3;
        public static System.DateTime Moment()
        { return MomentOn(System.DateTime.Now.Date); }

        public static Vector3 SkyDir(double ra, double dec, System.DateTime utc)
        { double alt; return Direction(ra, dec, Days(utc), out alt); }
        /// <summary>
        /// Searches 21:00 to 02:00 local time for the time when OrionRa/OrionDec stands highest
        /// over Oslo, and caches the result per local date.
        /// </summary>
        public static System.DateTime NightMoment()
        {
            System.DateTime date = System.DateTime.Now.Date;
            if (date == nightFor)
                return nightAt;
            // The UTC offset is measured at noon UTC with Local. In summer Local adds 2, so offset
            // is 2 and cet becomes 19:00 UTC, which is 21:00 local.
            System.DateTime noon = new System.DateTime(date.Year, date.Month, date.Day, 12, 0, 0, System.DateTimeKind.Utc);
            int offset = (int)System.Math.Round((Local(noon) - noon).TotalHours);
            System.DateTime cet = new System.DateTime(date.Year, date.Month, date.Day, 21, 0, 0, System.DateTimeKind.Utc)
                .AddHours(-offset);
            bool was = Oslo;
            Oslo = true;
            System.DateTime best = cet;
            double high = double.MinValue;
            try
            {
                // 31 samples at 10-minute steps over 300 minutes. A new sample must beat the best
                // by 1E-6 degrees, so on near-ties the earliest time is kept.
                for (int minutes = 0; minutes <= 300; minutes += 10)
                {
                    System.DateTime when = cet.AddMinutes(minutes);
                    double altitude;
                    Direction(OrionRa, OrionDec, Days(when), out altitude);
                    if (altitude > high + 1E-6)
                    {
                        high = altitude;
                        best = when;
                    }
                }
            }
            finally { Oslo = was; }
            nightFor = date;
            nightAt = best;
            return best;
        }

        public static string NightClock() { return Local(NightMoment()).ToString("HH:mm"); }
        /// <summary>
        /// Dusk on the given date over Oslo. Only Year, Month and Day of date are used, and they
        /// are rebuilt as UTC.
        /// </summary>
        public static System.DateTime MomentOn(System.DateTime date)
        {
            bool was = Oslo;
            Oslo = true;
            try { return MomentOverOslo(date); }
            finally { Oslo = was; }
        }

        /// <summary>
        /// Bisection between 11:00 and 23:15 UTC. Times where the sun is still above SunDepth move
        /// the lower bound, so the result is the last moment above −6°. This assumes one descending
        /// crossing in that window. 30 halvings of 12.25 hours leave about 41 µs.
        /// </summary>
        private static System.DateTime MomentOverOslo(System.DateTime date)
        {
            System.DateTime before = new System.DateTime(date.Year, date.Month, date.Day, 11, 0, 0, System.DateTimeKind.Utc);
            System.DateTime after = before.AddHours(12.25);

            for (int i = 0; i < 30; i++)
            {
                System.DateTime mid = before + System.TimeSpan.FromTicks((after - before).Ticks / 2);
                if (SunAltitude(mid) > SunDepth)
                    before = mid;
                else
                    after = mid;
            }
            return before;
        }

        /// <summary>
        /// Fixed offset of +1 hour, or +2 between 01:00 UTC on the last Sunday of March and 01:00
        /// UTC on the last Sunday of October. Both bounds use the year of utc.
        /// </summary>
        public static System.DateTime Local(System.DateTime utc)
        {
            int year = utc.Year;
            System.DateTime LastSunday(int month)
            {
                // Starts at 01:00 UTC on the last day of the month and steps back one day at a
                // time until it reaches a Sunday.
                System.DateTime day = new System.DateTime(year, month, System.DateTime.DaysInMonth(year, month), 1, 0, 0, System.DateTimeKind.Utc);
                while (day.DayOfWeek != System.DayOfWeek.Sunday)
                    day = day.AddDays(-1);
                return day;
            }

            bool dst = utc >= LastSunday(3) && utc < LastSunday(10);
            return utc.AddHours(dst ? 2 : 1);
        }

        public static string Clock() { return Local(Moment()).ToString("HH:mm"); }

        public static System.DateTime SunriseMoment()
        {
            bool was = Oslo;
            Oslo = false;
            try { return SunriseOverInnsbruck(); }
            finally { Oslo = was; }
        }

        /// <summary>
        /// Bisection from 00:00 to 11:00 UTC today. Times with the sun below SunriseDepth move the
        /// lower bound, and the upper bound is returned, so the result is the first moment at or
        /// above 3°. 30 halvings of 11 hours leave about 37 µs.
        /// </summary>
        private static System.DateTime SunriseOverInnsbruck()
        {
            System.DateTime date = System.DateTime.Now.Date;
            System.DateTime before = new System.DateTime(date.Year, date.Month, date.Day, 0, 0, 0, System.DateTimeKind.Utc);
            System.DateTime after = before.AddHours(11.0);

            for (int i = 0; i < 30; i++)
            {
                System.DateTime mid = before + System.TimeSpan.FromTicks((after - before).Ticks / 2);
                if (SunAltitude(mid) < SunriseDepth)
                    before = mid;
                else
                    after = mid;
            }
            return after;
        }

        public static string SunriseClock() { return Local(SunriseMoment()).ToString("HH:mm"); }
        /// <summary>
        /// Same chain as SunAltitude, but returns the direction instead of the altitude.
        /// </summary>
        public static Vector3 SunAt(System.DateTime utc)
        {
            double d = Days(utc);
            double ls, r;
            SunEcliptic(d, out ls, out r);
            double ra, dec;
            Equatorial(r * Cos(ls), r * Sin(ls), 0, d, out ra, out dec);
            double alt;
            return Direction(ra, dec, d, out alt);
        }

        /// <summary>
        /// Returns the sun direction, every star and planet as a light sorted by ascending
        /// magnitude (brightest first), and the moon as seen from the site.
        /// </summary>
        public static System.ValueTuple<Vector3, System.Collections.Generic.List<Light>, MoonSeen> Sky(System.DateTime utc)
        {
            double d = Days(utc);

            double ls, r;
            SunEcliptic(d, out ls, out r);
            // The sun's geocentric ecliptic position in AU, with latitude taken as zero. Planet
            // adds it to heliocentric coordinates to get geocentric ones.
            double sx = r * Cos(ls), sy = r * Sin(ls);
            double ra, dec;
            Equatorial(sx, sy, 0, d, out ra, out dec);
            double alt;
            Vector3 sun = Direction(ra, dec, d, out alt);

            var lights = new System.Collections.Generic.List<Light>();
            var scope = new SkyScope { day = d, lights = lights };

            // Each star is precessed from the catalogue frame to date, and its B−V index is turned
            // into a tint.
            for (int i = 0; i < Catalogue.Length; i += 4)
            {
                double pra, pdec;
                Precessed(Catalogue[i], Catalogue[i + 1], d, out pra, out pdec);
                AddLight(i / 4 < StarNames.Length ? StarNames[i / 4] : null, pra, pdec, Catalogue[i + 2],
                    StarColour(Catalogue[i + 3]), ref scope);
            }

            foreach (var p in Planets)
            {
                double ar, adec, mag;
                Planet(p, d, sx, sy, r, out ar, out adec, out mag);
                int c = ConstellationOf(ar, adec, d);
                // A planet's label is its localized name, a localized connector, and the name of
                // the constellation it lies in at this date.
                AddLight(Lang.T(p.No, p.En) + Lang.T(", i ", ", in ", ", i ") + ConstellationName(c, false),
                    ar, adec, mag, p.Colour, ref scope);
            }

            lights.Sort((a, b) => a.Mag.CompareTo(b.Mag));
            return (sun, lights, Moon(d, sun, r));
        }

        /// <summary>
        /// The moon's position uses orbital elements in Earth radii (a = 60.2666). Eccentric
        /// anomaly comes from Kepler's equation, then fixed periodic terms correct longitude,
        /// latitude and distance. The geocentric result is then shifted to an observer standing one
        /// Earth radius above the centre.
        /// </summary>
        static MoonSeen Moon(double d, Vector3 sunDir, double sunR)
        {
            const double e = 0.0549, a = 60.2666;
            double node = 125.1228 - 0.0529538083 * d, incl = 5.1454, peri = 318.0634 + 0.1643573223 * d;
            double m = Rev(115.3654 + 13.0649929509 * d);
            // Start value plus six Newton steps on E − e·sin E = M. e / Rad converts the sine term
            // to degrees so that E stays in degrees.
            double E = m + e / Rad * Sin(m) * (1 + e * Cos(m));
            for (int k = 0; k < 6; k++)
                E -= (E - e / Rad * Sin(E) - m) / (1 - e * Cos(E));
            double xv = a * (Cos(E) - e), yv = a * System.Math.Sqrt(1 - e * e) * Sin(E);
            double v = System.Math.Atan2(yv, xv) / Rad, r = System.Math.Sqrt(xv * xv + yv * yv);
            double x = r * (Cos(node) * Cos(v + peri) - Sin(node) * Sin(v + peri) * Cos(incl));
            double y = r * (Sin(node) * Cos(v + peri) + Cos(node) * Sin(v + peri) * Cos(incl));
            double z = r * Sin(v + peri) * Sin(incl);
            double lon = System.Math.Atan2(y, x) / Rad, lat = System.Math.Atan2(z, System.Math.Sqrt(x * x + y * y)) / Rad;

            // ms and ls are the sun's mean anomaly and mean longitude, as in SunEcliptic. elong is
            // the mean elongation and arg the argument of latitude, both used by the correction
            // series below.
            double ms = Rev(356.047 + 0.9856002585 * d), ls = ms + 282.9404 + 4.70935E-5 * d;
            double lm = m + peri + node, elong = lm - ls, arg = lm - node;
            lon += -1.274 * Sin(m - 2 * elong) + 0.658 * Sin(2 * elong) - 0.186 * Sin(ms)
                 - 0.059 * Sin(2 * m - 2 * elong) - 0.057 * Sin(m - 2 * elong + ms)
                 + 0.053 * Sin(m + 2 * elong) + 0.046 * Sin(2 * elong - ms) + 0.041 * Sin(m - ms)
                 - 0.035 * Sin(elong) - 0.031 * Sin(m + ms) - 0.015 * Sin(2 * arg - 2 * elong)
                 + 0.011 * Sin(m - 4 * elong);
            lat += -0.173 * Sin(arg - 2 * elong) - 0.055 * Sin(m - arg - 2 * elong)
                 - 0.046 * Sin(m + arg - 2 * elong) + 0.033 * Sin(arg + 2 * elong) + 0.017 * Sin(2 * m + arg);
            r += -0.58 * Cos(m - 2 * elong) - 0.46 * Cos(2 * elong);

            double ra, dec;
            Equatorial(Cos(lat) * Cos(lon), Cos(lat) * Sin(lon), Sin(lat), d, out ra, out dec);
            double alt;
            Vector3 geo = Direction(ra, dec, d, out alt);
            // Scales the unit geocentric direction by r (Earth radii) and subtracts the observer's
            // offset of one radius along local up (y). This gives the topocentric vector, so the
            // moon sits lower near the horizon.
            Vector3 away = new Vector3((float)(geo.x * r), (float)(geo.y * r - 1), (float)(geo.z * r));
            float dist = away.magnitude;
            Vector3 toward = away / dist;
            // Sun position in Earth radii minus the moon position gives the direction from the
            // moon to the sun.
            Vector3 lit = (sunDir * (float)(sunR * AuKm / EarthRadiusKm) - away).normalized;
            // Radius is the angular radius in radians. Phase is 1 when the lit side faces the
            // viewer (lit equals −toward) and 0 when it faces away. Altitude is in degrees.
            return new MoonSeen
            {
                Dir = toward,
                Lit = lit,
                Radius = (float)System.Math.Asin(MoonRadiusKm / (dist * EarthRadiusKm)),
                Phase = (1 + Vector3.Dot(lit, -toward)) / 2,
                Altitude = Mathf.Asin(Mathf.Clamp(toward.y, -1, 1)) * Mathf.Rad2Deg,
            };
        }

        /// <summary>
        /// Unit vector to the celestial pole, north along z and raised by the site latitude.
        /// </summary>
        public static Vector3 CelestialNorth { get { return new Vector3(0, (float)Sin(Lat), (float)Cos(Lat)); } }
        static double Sin(double deg) { return System.Math.Sin(deg * Rad); }
        static double Cos(double deg) { return System.Math.Cos(deg * Rad); }
        /// <summary>
        /// Wraps an angle into [0, 360). For example, −30 gives 330 and 725 gives 5.
        /// </summary>
        static double Rev(double deg) { return deg - System.Math.Floor(deg / 360) * 360; }
        /// <summary>
        /// Fractional days since the fixed UTC epoch. All orbit formulas here take this value as d.
        /// </summary>
        static double Days(System.DateTime utc) { return (utc - new System.DateTime(1999, 12, 31, 0, 0, 0, System.DateTimeKind.Utc)).TotalDays; }

        static double SunAltitude(System.DateTime utc)
        {
            double d = Days(utc);
            double ls, r;
            SunEcliptic(d, out ls, out r);
            double ra, dec;
            Equatorial(r * Cos(ls), r * Sin(ls), 0, d, out ra, out dec);
            double alt;
            Direction(ra, dec, d, out alt);
            return alt;
        }

        /// <summary>
        /// Sun's ecliptic longitude ls in degrees and distance r in AU, from a Kepler orbit. A
        /// single first-order step for the eccentric anomaly is enough at this small eccentricity.
        /// </summary>
        static void SunEcliptic(double d, out double ls, out double r)
        {
            double w = 282.9404 + 4.70935E-5 * d;
            double e = 0.016709 - 1.151E-9 * d;
            double m = Rev(356.047 + 0.9856002585 * d);
            double me = m + e / Rad * Sin(m) * (1 + e * Cos(m));
            double x = Cos(me) - e, y = System.Math.Sqrt(1 - e * e) * Sin(me);
            ls = Rev(System.Math.Atan2(y, x) / Rad + w);
            r = System.Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Rotates ecliptic x, y, z about the x axis by the obliquity, then reads RA in [0, 360)
        /// and dec in degrees. The input vector need not be unit length.
        /// </summary>
        static void Equatorial(double x, double y, double z, double d, out double ra, out double dec)
        {
            double pe = Obliquity(d), my = y * Cos(pe) - z * Sin(pe), mz = y * Sin(pe) + z * Cos(pe);
            ra = Rev(System.Math.Atan2(my, x) / Rad);
            dec = System.Math.Atan2(mz, System.Math.Sqrt(x * x + my * my)) / Rad;
        }

        /// <summary>
        /// Converts catalogue RA/dec to ecliptic coordinates with the fixed 23.4393° tilt and adds
        /// a per-day drift to the ecliptic longitude. It then returns to equatorial coordinates
        /// with the date's obliquity.
        /// </summary>
        static void Precessed(double ra, double dec, double d, out double pra, out double pdec)
        {
            double px = Cos(dec) * Cos(ra), me = Cos(dec) * Sin(ra), pz = Sin(dec);
            double ex = me * Cos(23.4393) + pz * Sin(23.4393), ey = -me * Sin(23.4393) + pz * Cos(23.4393);
            double qra = System.Math.Atan2(ex, px) / Rad + 3.82394E-5 * d;
            double q = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, ey))) / Rad;
            Equatorial(Cos(q) * Cos(qra), Cos(q) * Sin(qra), Sin(q), d, out pra, out pdec);
        }

        /// <summary>
        /// t is the hour angle: a sidereal angle from d and Lon, minus ra. Azimuth is measured from
        /// north toward east, so the result has x east, y up (sin alt) and z north. alt is returned
        /// in degrees.
        /// </summary>
        static Vector3 Direction(double ra, double dec, double d, out double alt)
        {
            double t = Rev(280.46061837 + 360.98564736629 * (d - 1.5) + Lon) - ra;
            double sinAlt = Sin(Lat) * Sin(dec) + Cos(Lat) * Cos(dec) * Cos(t);
            alt = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, sinAlt))) / Rad;
            double az = System.Math.Atan2(-Sin(t) * Cos(dec), Cos(Lat) * Sin(dec) - Sin(Lat) * Cos(dec) * Cos(t));
            double c = Cos(alt);
            return new Vector3((float)(c * System.Math.Sin(az)), (float)sinAlt, (float)(c * System.Math.Cos(az)));
        }

        public static string ConstellationAt(Vector3 dir, System.DateTime utc)
        { return ConstellationName(ConstellationIndexAt(dir, utc), true); }

        public static string ConstellationIdAt(Vector3 dir, System.DateTime utc)
        { return Constellations[4 * ConstellationIndexAt(dir, utc)]; }

        /// <summary>
        /// Recovers dec and azimuth from the horizon vector using Lat. The azimuth is subtracted
        /// from the same sidereal angle Direction uses, and the wrapped result is passed as the RA
        /// argument.
        /// </summary>
        static int ConstellationIndexAt(Vector3 dir, System.DateTime utc)
        {
            double d = Days(utc);
            double sinAlt = dir.y, cosDec = dir.z;
            double dec = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, Sin(Lat) * sinAlt + Cos(Lat) * cosDec))) / Rad;
            double az = System.Math.Atan2(-dir.x, Cos(Lat) * sinAlt - Sin(Lat) * cosDec) / Rad;
            double ha = Rev(280.46061837 + 360.98564736629 * (d - 1.5) + Lon) - az;
            return ConstellationOf(Rev(ha), dec, d);
        }

        /// <summary>
        /// Passes the local name, with " (Latin)" appended when latinToo is set and the two names
        /// differ, as the first argument of Lang.T. The Latin name is the second argument.
        /// </summary>
        static string ConstellationName(int c, bool latinToo)
        {
            string latin = Constellations[4 * c + 1], local = Constellations[4 * c + 3];
            return Lang.T(local == latin || !latinToo ? local : local + " (" + latin + ")", latin);
        }

        /// <summary>
        /// Reverses Precessed (drift removed, fixed 23.4393° tilt) to reach the catalogue frame. It
        /// then rotates by the constants lx, ly, lz to get a in hours (0–24) and b in degrees, and
        /// matches them against Boundaries. Index 57 is returned when no row matches.
        /// </summary>
        static int ConstellationOf(double ra, double dec, double d)
        {
            double pe = Obliquity(d);
            double ex = Cos(dec) * Cos(ra), ey = Cos(dec) * Sin(ra), ez = Sin(dec);
            double my = ey * Cos(pe) + ez * Sin(pe), mz = -ey * Sin(pe) + ez * Cos(pe);
            double mra = System.Math.Atan2(my, ex) / Rad - 3.82394E-5 * d;
            double mdec = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, mz))) / Rad;
            ex = Cos(mdec) * Cos(mra); ey = Cos(mdec) * Sin(mra); ez = Sin(mdec);
            double oy = ey * Cos(23.4393) - ez * Sin(23.4393), oz = ey * Sin(23.4393) + ez * Cos(23.4393);
            double go = System.Math.Atan2(oy, ex) / Rad, fs = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, oz))) / Rad;
            double lx = -0.8006399969133031, ly = -0.8002960185725192, lz = -0.6960960115826803;
            double vx = Cos(fs) * Sin(go + lx), wy = Cos(lz) * Cos(fs) * Cos(go + lx) - Sin(lz) * Sin(fs),
                   wz = Sin(lz) * Cos(fs) * Cos(go + lx) + Cos(lz) * Sin(fs);
            double a = Rev(System.Math.Atan2(vx, wy) / Rad + ly) / 15.0, b = System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, wz))) / Rad;
            for (int i = 0; i < Boundaries.Length; i += 4)
                if (b >= Boundaries[i + 2] && a >= Boundaries[i] && a < Boundaries[i + 1])
                    return (int)Boundaries[i + 3];
            return 57;
        }

        /// <summary>
        /// Heliocentric ecliptic position from the orbit p at day d, with the same Kepler solution
        /// as Moon. Jupiter and Saturn get longitude and latitude corrections, and the sun's
        /// geocentric xs, ys are added to make the result geocentric.
        /// </summary>
        static void Planet(Orbit p, double d, double xs, double ys, double sunR,
            out double ra, out double dec, out double mag)
        {
            double N = p.N0 + p.N1 * d, i = p.I0 + p.I1 * d, w = p.W0 + p.W1 * d, a = p.A, e = p.E0 + p.E1 * d;
            double m = Rev(p.M0 + p.M1 * d);
            double E = m + e / Rad * Sin(m) * (1 + e * Cos(m));
            for (int k = 0; k < 6; k++)
                E -= (E - e / Rad * Sin(E) - m) / (1 - e * Cos(E));
            double xo = a * (Cos(E) - e), yo = a * System.Math.Sqrt(1 - e * e) * Sin(E);
            double v = System.Math.Atan2(yo, xo) / Rad, rr = System.Math.Sqrt(xo * xo + yo * yo);
            double x = rr * (Cos(N) * Cos(v + w) - Sin(N) * Sin(v + w) * Cos(i));
            double y = rr * (Sin(N) * Cos(v + w) + Cos(N) * Sin(v + w) * Cos(i));
            double z = rr * Sin(v + w) * Sin(i);
            if (p.En == "Jupiter" || p.En == "Saturn")
            {
                double mj = Rev(19.895 + 0.0830853001 * d), ms = Rev(316.967 + 0.0334442282 * d);
                double lon = System.Math.Atan2(y, x) / Rad, lat = System.Math.Atan2(z, System.Math.Sqrt(x * x + y * y)) / Rad;
                if (p.En == "Jupiter")
                {
                    lon += -0.332 * Sin(2 * mj - 5 * ms - 67.6) - 0.056 * Sin(2 * mj - 2 * ms + 21)
                         + 0.042 * Sin(3 * mj - 5 * ms + 21) - 0.036 * Sin(mj - 2 * ms)
                         + 0.022 * Cos(mj - ms) + 0.023 * Sin(2 * mj - 3 * ms + 52)
                         - 0.016 * Sin(mj - 5 * ms - 69);
                }
                else
                {
                    lon += 0.812 * Sin(2 * mj - 5 * ms - 67.6) - 0.229 * Cos(2 * mj - 4 * ms - 2)
                         + 0.119 * Sin(mj - 2 * ms - 3) + 0.046 * Sin(2 * mj - 6 * ms - 69)
                         + 0.014 * Sin(mj - 3 * ms + 32);
                    lat += -0.020 * Cos(2 * mj - 4 * ms - 2) + 0.018 * Sin(2 * mj - 6 * ms - 49);
                }
                x = rr * Cos(lon) * Cos(lat); y = rr * Sin(lon) * Cos(lat); z = rr * Sin(lat);
            }
            double px = x + xs, py = y + ys, pz = z;
            double range = System.Math.Sqrt(px * px + py * py + pz * pz);
            Equatorial(px, py, pz, d, out ra, out dec);
            // Phase angle at the planet by the law of cosines, with sides rr (sun–planet), range
            // (earth–planet) and sunR (earth–sun). The cosine is clamped before Acos. When sunR² =
            // rr² + range², the angle is 90°.
            double phase = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1,
                (rr * rr + range * range - sunR * sunR) / (2 * rr * range)))) / Rad;
            // Base magnitude plus distance dimming 5·log10(rr·range) and a linear phase term. The
            // name checks below add extra terms for some planets.
            mag = p.Mag0 + 5 * System.Math.Log10(rr * range) + p.MagPhase * phase;
            if (p.En == "Mercury")
                mag += 2.2E-13 * System.Math.Pow(phase, 6);
            if (p.En == "Venus")
                mag += 4.2E-7 * phase * phase * phase;
            if (p.En == "Saturn")
            {
                double lon = System.Math.Atan2(py, px) / Rad, lat = System.Math.Atan2(pz, System.Math.Sqrt(px * px + py * py)) / Rad;
                // ir is the ring tilt toward Earth in radians, from the planet's geocentric
                // ecliptic longitude and latitude. The brightness term is symmetric in the sign of
                // the tilt.
                double ir = System.Math.Asin(Sin(lat) * Cos(28.06) - Cos(lat) * Sin(28.06) * Sin(lon - 169.51 - 3.82E-5 * d));
                mag += -2.6 * System.Math.Abs(System.Math.Sin(ir)) + 1.2 * System.Math.Sin(ir) * System.Math.Sin(ir);
            }
        }
        /// <summary>
        /// Piecewise-linear colour over B−V, clamped at both ends. For example, bv = 0.15 lies
        /// halfway between 0.0 and 0.3, which gives (0.9, 0.935, 1.0).
        /// </summary>
        static UnityEngine.Color StarColour(float bv)
        {
            float[] bvs = { -0.3f, 0.0f, 0.3f, 0.65f, 1.0f, 1.4f, 1.8f };
            UnityEngine.Color[] cs =
            {
                new UnityEngine.Color(0.66f, 0.75f, 1.0f), new UnityEngine.Color(0.8f, 0.87f, 1.0f),
                new UnityEngine.Color(1.0f, 1.0f, 1.0f), new UnityEngine.Color(1.0f, 0.94f, 0.82f),
                new UnityEngine.Color(1.0f, 0.85f, 0.66f), new UnityEngine.Color(1.0f, 0.74f, 0.5f),
                new UnityEngine.Color(1.0f, 0.65f, 0.4f),
            };
            if (bv <= bvs[0])
                return cs[0];
            for (int i = 1; i < bvs.Length; i++)
                if (bv <= bvs[i])
                    return UnityEngine.Color.Lerp(cs[i - 1], cs[i], (bv - bvs[i - 1]) / (bvs[i] - bvs[i - 1]));
            return cs[cs.Length - 1];
        }
    }
}

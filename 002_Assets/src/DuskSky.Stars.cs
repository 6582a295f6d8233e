/*
 * Holds the sky's value types and AddLight, which turns a right ascension and declination at
 * scope.day into a direction and appends a Light to scope.lights, dimmed near the horizon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal static partial class DuskSky
    {
        public struct Light
        {
            public string Name;
            public Vector3 Dir;
            public float Mag;
            public Color Colour;
        }

        // adds a light at its right ascension/declination when it stands above the horizon, dimmed towards it
        private static void AddLight(string name, double ra, double dec, double mag, Color colour, ref SkyScope scope)
        {
            var dsky = Direction(ra, dec, scope.day, out var alt);
            // Below -0.5 the light is dropped; between -0.5 and 0 the clamp below gives c = 0.
            if (alt < -0.5) return;
            double c = Math.Max(0, Math.Sin(alt * Rad));
            // bx stays near 1 high up and reaches 40 at c = 0, adding 0.25 × 39 = 9.75 magnitudes
            // at the horizon; at c = 0.5, bx ≈ 2 and adds 0.25.
            double bx = 1 / (c + 0.025 * Math.Exp(-11 * c));
            scope.lights.Add(new Light { Name = name, Dir = dsky, Mag = (float)(mag + 0.25 * (bx - 1)), Colour = colour });
        }

        private sealed class Orbit
        {
            public string No, En;
            public double N0, N1;
            public double I0, I1;
            public double W0, W1;
            public double A;
            public double E0, E1;
            public double M0, M1;
            public double Mag0;
            public double MagPhase;
            public Color Colour;
        }

        private struct YearScope
        {
            public int year;
        }

        private struct SkyScope
        {
            public double day;
            /// <summary>
            /// Must be non-null before AddLight appends to it.
            /// </summary>
            public List<Light> lights;
        }

        public struct MoonSeen
        {
            public Vector3 Dir;
            public Vector3 Lit;
            public float Radius;
            public float Phase;
            public float Altitude;
        }
    }
}

#nullable enable
using System;
using System.Collections.Generic;

namespace GameOrient
{
    /// <summary>Settings that drive map generation: terrain shares in percent, heights and feature levels.</summary>
    public sealed class MapRecipe
    {
        public const int None = 0;
        public const int Few = 1;
        public const int Medium = 2;
        public const int Many = 3;

        public const int MaxOpen = 100;
        public const int MaxDense = 40;
        public const int MaxMarsh = 35;
        public const int MaxRock = 100;
        public const int MaxPonds = 40;
        public const int MinHeight = 20;
        public const int MaxHeight = 500;
        public const int MinForest = 0;

        public int Open = 9;
        public int Dense = 7;
        public int Marsh = 22;
        public int Rock = 4;
        public int Ponds = 22;
        public int Height = 140;
        public int Cliffs = Medium;
        public int Scree = Medium;
        public int Things = Medium;
        public int Hilly = 100;
        public int DenseLight = -1;
        public int Paths = Medium;
        public int Boulders = Medium;
        public int Streams = Medium;
        public int Pits = Medium;
        public int Fences = Medium;
        public int PowerLines = -1;

        /// <summary>Scales a medium count by a level: half for few, the given factor for many, at least one.</summary>
        public static int ByLevel(int medium, int level, float many)
        {
            if (level == Medium)
                return medium;
            float factor = level == Many ? many : level == Few ? 0.5F : 1F;
            return Math.Max(1, (int)Math.Round((double)(medium * factor)));
        }

        public int LightPart
        {
            get
            {
                if (DenseLight >= 0)
                    return Math.Min(DenseLight, Dense);
                return Dense - Dense / 2;
            }
        }

        public int DarkPart => Dense - LightPart;

        public float DarkShare
        {
            get
            {
                if (DenseLight < 0)
                    return -1F;
                return Dense > 0 ? (float)DarkPart / Dense : 0.5F;
            }
        }

        public int Forest => 100 - Open - Dense - Marsh - Rock;

        public MapRecipe Copy() => (MapRecipe)MemberwiseClone();

        public bool Same(MapRecipe o)
        {
            return o.Open == Open && o.Dense == Dense && o.Marsh == Marsh && o.Rock == Rock && o.Ponds == Ponds
                && o.Height == Height && o.Cliffs == Cliffs && o.Scree == Scree && o.Things == Things && o.Hilly == Hilly
                && o.DenseLight == DenseLight && o.Paths == Paths && o.Boulders == Boulders && o.Streams == Streams
                && o.Pits == Pits && o.Fences == Fences && o.PowerLines == PowerLines;
        }

        public int[] Values
        {
            get
            {
                var list = new List<int> { Open, Dense, Marsh, Rock, Ponds, Height, 100 + Cliffs, 200 + Scree, 300 + Things, 1000 + Hilly };
                if (DenseLight >= 0) list.Add(2000 + DenseLight);
                if (Paths != Medium) list.Add(3000 + Paths);
                if (Boulders != Medium) list.Add(4000 + Boulders);
                if (Streams != Medium) list.Add(5000 + Streams);
                if (Pits != Medium) list.Add(6000 + Pits);
                if (Fences != Medium) list.Add(7000 + Fences);
                return list.ToArray();
            }
        }
    }

    /// <summary>Measured shares and figures of a generated map.</summary>
    public sealed class MapFigures
    {
        public float Forest;
        public float Open;
        public float Dense;
        public float Marsh;
        public float Water;
        public float Rock;
        public float Height;
        public float Slope;
        public int Ponds;
    }
}

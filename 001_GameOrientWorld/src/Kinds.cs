using System.Drawing;

namespace GameOrient
{
    // Where one thing goes by two names, the other name is an alias declared after the fullest one:
    // what one file writes, the other reads. Enum.GetValues and Enum.GetName in Polyfill.cs skip the aliases.

    /// <summary>What covers the ground of one world cell (World.G). Forest is 0, what an unset cell reads as.</summary>
    public enum Ground
    {
        Forest,
        Open,
        Path,
        Marsh,
        Green,
        Water,
        /// <summary>A building; the real map's buildings are laid as open ground, so a world never holds it.</summary>
        Building,
        /// <summary>A boulder field; no world lays it.</summary>
        Boulders,

        LightForest = Forest, Covered = Forest, White = Forest,
        OpenLand = Open, Grass = Open, Glade = Open, Soil = Open, Rough = Open,
        Dirt = Path,
        Bog = Marsh, Sand = Marsh,
        Woodland = Green, Dense = Green, Thicket = Green, Yard = Green, Slow = Green,
        TvannPone = Water, Rock = Water, Blocked = Water,
    }

    /// <summary>The kind of a path; its byte is World.PathK, where 0 means no path.</summary>
    public enum PathKind
    {
        None = 0,
        Track = 1,
        Footpath = 2,
        Trail = 3,
        /// <summary>A forest road, drawn wider than a track; no world lays it.</summary>
        Forest = 4,

        VehicleTrack = Track, SmallPath = Trail,
    }

    /// <summary>What a feature is. The values run 0..count-1: a course counts its picks per kind in an array.</summary>
    public enum FeatureKind
    {
        Knoll,
        Depression,
        Cliff,
        Boulder,
        Pond,
        Reentrant,
        Junction,
        Thing,
        Marsh,
        Notch,
        Indent,

        Peak = Knoll, Hill = Knoll, Mark = Knoll,
        Pit = Depression, Crag = Depression,
        Tree = Boulder,
        Water = Pond,
        ReEntrant = Reentrant, Gully = Reentrant,
        Path = Junction,
        Memory = Thing, Fence = Thing,
    }

    /// <summary>The kind of course; the first three in the order of the course menu. Results store it by name.</summary>
    public enum CourseType
    {
        Sprint,
        Middle,
        Long,
        Custom,
        Own,
        /// <summary>A lesson of the training, which counts for no level.</summary>
        Lesson,

        Rebus = Middle, OrdLoype = Custom, OwnOnline = Own,
    }

    /// <summary>How hard the controls are, in the order of the menu. Results store it by name.</summary>
    public enum Difficulty
    {
        Easy,
        Medium,
        Hard,

        Default = Medium, Simple = Medium,
    }

    /// <summary>The ground kinds of a real map, as the bytes of its .ekte file; any byte not named here is forest.</summary>
    public enum RealGround
    {
        Forest = 0,
        Water = 1,
        Marsh = 2,
        Green = 3,
        Open = 4,
        Settled = 5,
        Paved = 6,
        Building = 7,
    }

    /// <summary>One tree or bush: where it stands, how tall, and its kind (0 spruce, 1 pine, 2 young growth,
    /// 3 bush, 4 birch). By a path, <see cref="Clear"/> is the headroom kept under its crown and
    /// (<see cref="PathDx"/>, <see cref="PathDy"/>) the unit direction towards the path.</summary>
    public struct Tree
    {
        public float X, Y, H;
        public byte Type;
        public float Clear, PathDx, PathDy;
    }

    public sealed partial class World
    {
        /// <summary>A bridge where a way crosses a stream, from bank <see cref="A"/> to bank <see cref="B"/>, with its
        /// deck height at each end (<see cref="HA"/>, <see cref="HB"/>) and the seed that varies its look.</summary>
        public sealed class Bridge
        {
            public PointF A, B;
            public float Width, HA, HB;
            public int Seed;
        }
    }

    /// <summary>Hashing of grid cells, for looks that vary from cell to cell and stay the same every run.</summary>
    public static class Px
    {
        /// <summary>A well-mixed 32-bit hash of a cell.</summary>
        public static uint Hash(int x, int y) => Mix((uint)x ^ Mix((uint)y + 0x9E3779B9u));

        // The lowbias32 finaliser: every input bit moves about half of the output bits.
        static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x7FEB352Du;
            h ^= h >> 15; h *= 0x846CA68Bu;
            return h ^ (h >> 16);
        }
    }

    /// <summary>Told when World.Generate has made the world it is filling in, so a progress screen can show it.</summary>
    public interface IWorldProgress
    {
        void Begun(World w);
    }
}

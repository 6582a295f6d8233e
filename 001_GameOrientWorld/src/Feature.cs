#nullable enable

namespace GameOrient
{
    /// <summary>A single placed map feature with its position, shape and descriptions.</summary>
    public sealed class Feature
    {
        public FeatureKind Kind;
        public float X;
        public float Y;
        public float Size;
        public float Radius;
        public float Angle;
        public float Length;
        public float FlagX;
        public float FlagY;
        public float Lean;
        public int Seed;
        public string Where = "";
        public string ThingNo = "";
        public string ThingEn = "";
        public string AtNo = "";
        public string AtEn = "";
    }
}

using System.Drawing;

namespace GameOrient
{
    /// <summary>A marked terrain feature. <see cref="Description"/> is a standalone phrase ("Kolle"), for lists.
    /// <see cref="Placement"/> is the same control phrased as where it sits — "På toppen av kollen", "I bunnen av gropa".</summary>
    public sealed class Post
    {
        public required Feature Feature;
        public int Code;
        /// <summary>
        /// The position is built from the feature's flag coordinates on every read, so it follows
        /// any change to them.
        /// </summary>
        public PointF Pos => new(Feature.FlagX, Feature.FlagY);

        /// <summary>A standalone phrase naming the feature, followed by its location qualifier if it has one.</summary>
        public string Description => (Feature.Kind == FeatureKind.Thing ? Lang.T(Feature.ThingNo, Feature.ThingEn) // already a noun phrase
            : (Feature.Kind == FeatureKind.Pond ? Water(Feature.Size)      // named by size
            : Kind(Feature.Kind)) + (Feature.Where == "" ? "" : ", " + Lang.Where(Feature.Where)));

        /// <summary>The same control phrased as where it sits — "På toppen av kollen", "I bunnen av gropa".</summary>
        public string Placement
        {
            get
            {
                // This is looked up once. Knoll, depression, cliff and junction ignore it.
                string w = Lang.Where(Feature.Where);
                switch (Feature.Kind)
                {
                    case FeatureKind.Knoll:       return Lang.T("På toppen av kollen", "On top of the knoll", "På toppen av kullen");
                    case FeatureKind.Depression:  return Lang.T("I bunnen av gropa", "In the bottom of the depression", "I botten av gropen");
                    case FeatureKind.Cliff:       return Lang.T("Ved foten av stupet", "At the foot of the cliff", "Vid foten av stupet");
                    // Without a location qualifier the phrase stays generic; with one, the
                    // qualifier sits between preposition and object.
                    case FeatureKind.Boulder:     return w == "" ? Lang.T("Ved steinen", "At the boulder", "Vid stenen") : Lang.T("På " + w + " av steinen", "On the " + w + " of the boulder", "På " + w + " av stenen");
                    // WaterThe picks puddle, tarn or lake by size, and an unknown size of 0 or
                    // less reads as a tarn.
                    case FeatureKind.Pond:        return w == "" ? Lang.T("Ved ", "By ", "Vid ") + WaterThe(Feature.Size) : Lang.T("På " + w + " av ", "On the " + w + " of ", "På " + w + " av ") + WaterThe(Feature.Size);
                    case FeatureKind.Reentrant:   return w == "" ? Lang.T("I søkket", "In the re-entrant", "I svackan") : Lang.T("I " + w + " av søkket", "In the " + w + " of the re-entrant", "I " + w + " av svackan");
                    case FeatureKind.Junction:    return Lang.T("I stikrysset", "At the path junction", "I stigkorsningen");
                    // A thing carries its own phrasing, given in two forms only.
                    case FeatureKind.Thing:       return Lang.T(Feature.AtNo, Feature.AtEn);
                    case FeatureKind.Marsh:       return Lang.T("På " + w + " av myra", "On the " + w + " of the marsh", "På " + w + " av myren");
                    // Any kind not listed above reuses the standalone phrase, including its
                    // qualifier.
                    default:                      return Description;
                }
            }
        }

        /// <summary>Size class of a body of water by how big it is across, in metres.</summary>
        private static int WaterSize(float across) => across <= 0 ? 1       // unknown size counts as a tarn
            : across < 5 ? 0 : across < 30 ? 1 : 2;

        /// <summary>A standalone noun for the water by its size: puddle, tarn or lake.</summary>
        public static string Water(float across) => WaterSize(across) switch { 0 => Lang.T("Pytt", "Puddle", "Pöl"), 1 => Lang.T("Tjern", "Tarn", "Tjärn"), _ => Lang.T("Innsjø", "Lake", "Sjö") };
        /// <summary>The definite form ("tjernet"), for phrases that need it.</summary>
        public static string WaterThe(float across) => WaterSize(across) switch { 0 => Lang.T("pytten", "the puddle", "pölen"), 1 => Lang.T("tjernet", "the tarn", "tjärnen"),
            _ => Lang.T("innsjøen", "the lake", "sjön") };
        /// <summary>The indefinite form ("et tjern").</summary>
        public static string WaterA(float across) => WaterSize(across) switch { 0 => Lang.T("en pytt", "a puddle", "en pöl"), 1 => Lang.T("et tjern", "a tarn", "en tjärn"),
            _ => Lang.T("en innsjø", "a lake", "en sjö") };

        /// <summary>
        /// Pond and any unlisted kind take the last arm. Description never reaches it for ponds,
        /// since those go through Water.
        /// </summary>
        public static string Kind(FeatureKind k) => k switch
        {
            FeatureKind.Knoll => Lang.T("Kolle", "Knoll", "Kulle"), FeatureKind.Depression => Lang.T("Grop", "Depression", "Grop"),
            FeatureKind.Reentrant => Lang.T("Søkk", "Re-entrant", "Svacka"), FeatureKind.Boulder => Lang.T("Stein", "Boulder", "Sten"),
            FeatureKind.Cliff => Lang.T("Stup", "Cliff", "Stup"), FeatureKind.Junction => Lang.T("Stikryss", "Path junction", "Stigkorsning"),
            FeatureKind.Thing => Lang.T("Spesielt objekt", "Special object", "Särskilt föremål"), FeatureKind.Marsh => Lang.T("Myr", "Marsh", "Myr"), _ => Lang.T("Pytt", "Pond", "Vattenhål") };
    }
}

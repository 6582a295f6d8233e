using System.Collections.Generic;

namespace GameOrient
{
    /// <summary>The language of the texts: Norwegian ("no", the game's own), English ("en") or Swedish ("sv").</summary>
    public static class Lang
    {
        /// <summary>The chosen language's code; any other code than "en" or "sv" reads as Norwegian.</summary>
        public static string Code { get; set; } = "no";

        public static bool English => Code == "en";
        public static bool Swedish => Code == "sv";

        /// <summary>The text in the chosen language.</summary>
        public static string T(string no, string en, string sv) => English ? en : Swedish ? sv : no;

        /// <summary>The text in the chosen language; Swedish reads the Norwegian, its nearest neighbour.</summary>
        public static string T(string no, string en) => English ? en : no;

        // The Norwegian place words of a feature's Where, in English and Swedish, worded to stand in
        // "På {w} av steinen", "On the {w} of the boulder", "På {w} av stenen".
        static readonly Dictionary<string, (string En, string Sv)> places = new Dictionary<string, (string, string)>
        {
            ["nordsiden"] = ("north side", "norra sidan"), ["sørsiden"] = ("south side", "södra sidan"),
            ["østsiden"] = ("east side", "östra sidan"), ["vestsiden"] = ("west side", "västra sidan"),
            ["nordkanten"] = ("north edge", "norra kanten"), ["sørkanten"] = ("south edge", "södra kanten"),
            ["østkanten"] = ("east edge", "östra kanten"), ["vestkanten"] = ("west edge", "västra kanten"),
            ["kanten"] = ("edge", "kanten"), ["toppen"] = ("top", "toppen"), ["bunnen"] = ("bottom", "botten"),
            ["foten"] = ("foot", "foten"), ["øvre del"] = ("upper part", "övre delen"), ["nedre del"] = ("lower part", "nedre delen"),
        };

        /// <summary>A feature's place word (<c>Feature.Where</c>, in Norwegian) in the chosen language; an unknown word stays as it is.</summary>
        public static string Where(string where)
            => places.TryGetValue(where, out var w) ? T(where, w.En, w.Sv) : where;
    }
}

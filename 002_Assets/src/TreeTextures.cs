using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GameOrient
{
    /// <summary>Byggmester for teksturene til trærne: grankvist, furudusk, bark, lauv og bjørkebark, og fotoene
    /// som tar plassen deres der de ligger ved spillet.</summary>
    public static class TreeTextures
    {
        /// <summary>Mappa fotoene ligger i, under StreamingAssets.</summary>
        const string Folder = "Trær";

        /// <summary>Fotoene lastes første gang de trengs og sitter igjen til spillet lukkes; null der det ikke er noe foto.</summary>
        static readonly Dictionary<string, Texture2D> photos = new Dictionary<string, Texture2D>();

        /// <summary>En grankvist: en stilk opp midt i bildet, sideskudd til begge sider og tette, korte nåler,
        /// lysere ytterst der de nye skuddene er.</summary>
        internal static Pixels SpruceBranch()
        {
            Canvas c = new Canvas(256, 256, new Color(0.13f, 0.20f, 0.08f), 51);
            Color twig = new Color(0.30f, 0.22f, 0.14f);
            void Needles(Vector2 a, Vector2 b, float len)
            {
                Vector2 d = (b - a).normalized, side = new Vector2(-d.y, d.x);
                float length = (b - a).magnitude;
                for (float s = 0; s < length; s += 2.2f)
                {
                    float t = s / length;
                    Vector2 at = Draw.Lerp(a, b, t);
                    foreach (int k in new[] { -1, 1 })
                    {
                        float l = len * c.R(0.8f, 1.2f) * (1f - 0.35f * t);
                        Vector2 tip = at + (side * k * 0.8f + d * 0.6f).normalized * l;
                        Color col = Draw.Lerp(new Color(0.10f, 0.19f, 0.07f), new Color(0.18f, 0.28f, 0.10f), c.R(0, 1));
                        if (t > 0.75f && c.R(0, 1) < 0.7f) col = Draw.Lerp(col, new Color(0.36f, 0.50f, 0.16f), c.R(0.3f, 0.8f));
                        c.Line(at, tip, 1.7f, col);
                    }
                }
            }
            Vector2 foot = new Vector2(128, 254), top = new Vector2(128 + c.R(-6f, 6f), 6);
            c.Line(foot, top, 4f, twig);
            for (float t = 0.08f; t < 0.92f; t += c.R(0.05f, 0.08f))
            {
                Vector2 at = Draw.Lerp(foot, top, t);
                float side = c.R(0, 1) < 0.5f ? -1 : 1;
                float len = 110f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, 0.25f + t * 0.8f)) * c.R(0.75f, 1f);
                Vector2 end = at + new Vector2(side * len * 0.8f, -len * 0.6f);
                c.Line(at, end, 2.2f, twig);
                Needles(at, end, 11f);
            }
            Needles(foot, top, 14f);
            return c.ToPixels("Grangren");
        }

        /// <summary>En furudusk: lange, parvise nåler som stråler ut fra en knopp nederst.</summary>
        internal static Pixels PineTuft()
        {
            Canvas c = new Canvas(128, 256, new Color(0.20f, 0.28f, 0.13f), 52);
            Vector2 root = new Vector2(64, 250);
            for (int i = 0; i < 90; i++)
            {
                float lean = c.R(-0.75f, 0.75f), len = c.R(120f, 235f), curve = c.R(-0.15f, 0.15f);
                Color col = Draw.Lerp(new Color(0.18f, 0.27f, 0.12f), new Color(0.30f, 0.40f, 0.18f), c.R(0, 1));
                Vector2 p = root + new Vector2(c.R(-4f, 4f), 0);
                for (int k = 1; k <= 5; k++)
                {
                    float t = k / 5f, a = lean * (0.6f + 0.4f * t) + curve * t * t;
                    Vector2 n = root + new Vector2(Mathf.Sin(a) * len * t, -Mathf.Cos(a) * len * t);
                    c.Line(p, n, 2.4f * (1f - 0.4f * t), col);
                    p = n;
                }
            }
            c.Oval(root + new Vector2(0, -6), 6f, 9f, 0f, new Color(0.42f, 0.30f, 0.18f));
            return c.ToPixels("Furudusk");
        }

        /// <summary>Barken på gran og furu: grå-brune flak i lange loddrette rader med mørke sprekker mellom,
        /// sømløs sideveis så den går rundt stammen.</summary>
        internal static Pixels Bark()
        {
            Canvas c = new Canvas(256, 256, new Color(0.27f, 0.22f, 0.18f), 53, true);
            for (int i = 0; i < 260; i++)
            {
                Vector2 at = new Vector2(c.R(0f, 256f), c.R(0f, 256f));
                float shade = c.R(0.8f, 1.25f);
                c.Oval(at, c.R(5f, 9f), c.R(10f, 22f), c.R(-0.15f, 0.15f),
                    new Color(0.33f * shade, 0.27f * shade, 0.22f * shade));
            }
            for (int i = 0; i < 70; i++)
            {
                Vector2 p = new Vector2(c.R(0f, 256f), c.R(-20f, 256f));
                for (int k = 0; k < 6; k++)
                {
                    Vector2 n = p + new Vector2(c.R(-4f, 4f), c.R(8f, 20f));
                    c.Line(p, n, c.R(1.2f, 2.6f), new Color(0.10f, 0.08f, 0.07f), 0.85f);
                    p = n;
                }
            }
            return c.ToPixels("Bark");
        }

        /// <summary>Lauv: tynne kvister som greiner seg fra bunnen, tett besatt med små, spisse blad.</summary>
        internal static Pixels LeafSpray()
        {
            Canvas c = new Canvas(256, 256, new Color(0.30f, 0.42f, 0.14f), 54);
            var spots = new List<(Vector2 at, float a)>();
            void Twig(Vector2 from, float a, float len, int depth)
            {
                Vector2 to = from + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * len;
                c.Line(from, to, 1.2f + depth * 0.6f, new Color(0.28f, 0.22f, 0.16f));
                for (int k = 0; k < 6; k++) spots.Add((Draw.Lerp(from, to, c.R(0.3f, 1f)), a + c.R(-1.4f, 1.4f)));
                if (depth == 0) return;
                for (int k = 0; k < 2; k++)
                    Twig(Draw.Lerp(from, to, c.R(0.4f, 0.9f)), a + (k == 0 ? -1 : 1) * c.R(0.4f, 0.8f), len * c.R(0.5f, 0.7f), depth - 1);
            }
            for (int i = 0; i < 3; i++) Twig(new Vector2(128f + c.R(-20f, 20f), 254f), c.R(-0.5f, 0.5f), c.R(110f, 150f), 2);
            foreach (var (at, a) in spots)
            {
                Color leaf = Draw.Lerp(new Color(0.26f, 0.42f, 0.12f), new Color(0.44f, 0.58f, 0.18f), c.R(0, 1));
                if (c.R(0, 1) < 0.3f) leaf = Draw.Darkened(leaf, 0.25f);
                Vector2 mid = at + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * 7f;
                c.Oval(mid, c.R(6f, 9f), c.R(3.5f, 5.5f), a - Mathf.PI / 2, leaf);
                c.Line(at, mid, 0.8f, Draw.Darkened(leaf, 0.2f));
            }
            return c.ToPixels("Lauv");
        }

        /// <summary>Bjørkebark: kvit med vannrette, mørke porer og svarte flekker, sømløs sideveis.</summary>
        internal static Pixels BirchBark()
        {
            Canvas c = new Canvas(256, 256, new Color(0.86f, 0.85f, 0.80f), 55, true);
            for (int i = 0; i < 60; i++)
            {
                Vector2 at = new Vector2(c.R(0f, 256f), c.R(0f, 256f));
                c.Line(at, at + new Vector2(c.R(-3f, 3f), c.R(20f, 60f)), c.R(6f, 14f),
                    Draw.Lerp(new Color(0.78f, 0.77f, 0.73f), new Color(0.92f, 0.90f, 0.86f), c.R(0, 1)), 0.35f);
            }
            for (int i = 0; i < 110; i++)
            {
                Vector2 at = new Vector2(c.R(0f, 256f), c.R(2f, 254f));
                c.Line(at, at + new Vector2(c.R(8f, 40f), c.R(-1f, 1f)), c.R(1.2f, 2.6f), new Color(0.16f, 0.14f, 0.13f), 0.9f);
            }
            for (int i = 0; i < 14; i++)
            {
                Vector2 at = new Vector2(c.R(0f, 256f), c.R(8f, 248f));
                c.Oval(at, c.R(6f, 16f), c.R(3f, 7f), c.R(-0.2f, 0.2f), new Color(0.10f, 0.09f, 0.09f));
            }
            return c.ToPixels("Bjørkebark");
        }

        /// <summary>Et barkfoto (<paramref name="name"/>.png i StreamingAssets/Trær), eller null når det ikke er med.</summary>
        public static Texture2D BarkPhoto(string name) => Photo(name, name + " (foto)", -1f);

        /// <summary>Fotoet av en grankvist, forsiden eller baksiden, eller null når det ikke er med.
        /// Forsiden heter «Grangren (foto)», så skogen ser at baksiden kan hentes.</summary>
        public static Texture2D SprucePhoto(bool back) =>
            back ? Photo("grangren_bak", "Grangren bak (foto)", 0.35f) : Photo("grangren", "Grangren (foto)", 0.35f);

        /// <summary>Leser et foto som tekstur. Med en cutoff beholder mipmapene dekningen hans, ellers gjentar det seg.</summary>
        static Texture2D Photo(string file, string name, float cutoff)
        {
            lock (photos)
            {
                if (photos.TryGetValue(file, out var hit)) return hit;
                hit = null;
                string path = Path.Combine(Application.streamingAssetsPath, Folder, file + ".png");
                try
                {
                    var raw = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (File.Exists(path) && raw.LoadImage(File.ReadAllBytes(path)))
                    {
                        var px = raw.GetPixels32();
                        var bytes = new byte[px.Length * 4];
                        for (int i = 0; i < px.Length; i++)
                        {
                            bytes[4 * i] = px[i].r; bytes[4 * i + 1] = px[i].g;
                            bytes[4 * i + 2] = px[i].b; bytes[4 * i + 3] = px[i].a;
                        }
                        hit = cutoff >= 0f
                            ? Draw.TextureKeepingCover(bytes, raw.width, raw.height, cutoff, name)
                            : Draw.Texture(bytes, raw.width, raw.height, true, true, name);
                    }
                    UnityEngine.Object.Destroy(raw);
                }
                catch (IOException) { hit = null; }
                photos[file] = hit;
                return hit;
            }
        }
    }
}

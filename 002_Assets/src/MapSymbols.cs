/*
 * Defines the game's fixed table of map symbols and loads the photos that go with them. Each entry
 * pairs a picture key with names and explanations in three languages and a delegate that draws the
 * symbol into a rectangle. Swatch runs one of those delegates between Gfx.Begin and Gfx.End.
 * Picture and BigPicture load JPG files from the streaming assets folder Kartsymboler and keep the
 * loaded textures in static caches. Refresh works only in the editor: it writes a new screenshot
 * to disk for one symbol and drops that symbol's cached textures, so the next Picture or
 * BigPicture call reads the new file.
 */
using System.Collections.Generic;
using System.IO;
using System;
using UnityEngine;

namespace GameOrient
{
    // Kartsymbolene i spillet, med navn og forklaring på norsk, engelsk og svensk.
    internal static class MapSymbols
    {
        /// <summary>
        /// One map symbol. Picture is both the file name without ".jpg" and the key for the texture
        /// cache, and Refresh looks entries up by it. Name and Text are passed through Lang.T on
        /// every read rather than stored.
        /// </summary>
        public sealed class Sym
        {
            public string Picture;
            public string No, En, Sv;
            public string TextNo, TextEn, TextSv;
            public Action<Rect> Draw;
            public string Name => Lang.T(No, En, Sv);
            public string Text => Lang.T(TextNo, TextEn, TextSv);
        }

        /// <summary>
        /// The lambdas use fixed pixel offsets from the rectangle's center. The widest, the special
        /// feature, reaches from 62 left to about 55 right, so a swatch needs to be at least about
        /// 124 wide to hold them. The color fields are declared after this array, but the lambdas
        /// read them only when Draw runs, after all static initializers have finished.
        /// </summary>
        public static readonly Sym[] All =
        {
            S("lettlopt-skog", "Lettløpt skog", "Easy forest", "Lättlöpt skog", "Orienteringsløpere liker seg i slikt terreng.", "Orienteers like this kind of terrain.", "Orienterare trivs i sådan terräng.", r =>
            {
                Gfx.Fill(r, White);
            }),
            S("apent-terreng", "Åpent terreng", "Open land", "Öppen mark", "Her er det lettløpt og oversiktlig.", "Here it is easy to run and easy to see.", "Här är det lättlöpt och överskådligt.", r =>
            {
                Gfx.Fill(r, Open);
            }),
            S("litt-tett-skog", "Litt tett skog", "Slightly dense forest", "Lite tät skog", "Tungt terreng. Bør unngås.", "Heavy going. Best avoided.", "Tung terräng. Bör undvikas.", r =>
            {
                Gfx.Fill(r, Light);
            }),
            S("tett-skog", "Tett skog", "Dense forest", "Tät skog", "Tett skog og kratt. Du bør unngå slikt terreng. Her taper man mye tid.", "Dense forest and thicket. You should avoid such terrain. You lose a lot of time here.", "Tät skog och snår. Du bör undvika sådan terräng. Här förlorar man mycket tid.", r =>
            {
                Gfx.Fill(r, Dark);
            }),
            S("myr", "Myr", "Marsh", "Myr", "Det kan være tungt å løpe i en myr, men til gjengjeld er det oversiktlig.", "A marsh can be heavy to run in, but on the other hand you can see far.", "Det kan vara tungt att springa i en myr, men å andra sidan är det överskådligt.", r =>
            {
                for (float y = r.y + 8; y < r.yMax - 4; y += 7)
                    Gfx.Line(null, new Vector2(r.x + 6, y), new Vector2(r.xMax - 6, y), 1.6f, Hatch);
            }),
            S("bart-fjell", "Bart fjell", "Bare rock", "Kalt berg", "Oversiktlig og lettløpt, og ikke minst flott utsikt.", "Easy to see and easy to run, and not least a fine view.", "Överskådligt och lättlöpt, och inte minst fin utsikt.", r =>
            {
                Gfx.Fill(r, Rock);
            }),
            S("kolle", "Kolle", "Knoll", "Kulle", "En liten topp i terrenget.", "A small top in the terrain.", "En liten topp i terrängen.", r =>
            {
                var c = r.center;
                Ellipse(c + new Vector2(-22, 0), 20, 12, Brown, 2.2f);
                Gfx.Disc(c + new Vector2(28, 0), 4.5f, Brown);
            }),
            S("grop", "Grop", "Depression", "Grop", "En forsenkning i terrenget.", "A hollow in the terrain.", "En sänka i terrängen.", r =>
            {
                // An arc from 20 to 160 degrees, which Arc splits into 14 segments.
                Arc(r.center + new Vector2(0, -5), 11, 20, 160, Brown, 3);
            }),
            S("tjern-eller-vann", "Tjern eller vann", "Pond or lake", "Tjärn eller sjö", "Idylliske vann forbedrer spillopplevelsen. Det er dessverre ikke mulig å bade.", "Idyllic lakes make the game nicer. Sadly you can't swim.", "Idylliska sjöar gör spelupplevelsen bättre. Tyvärr går det inte att bada.", r =>
            {
                // Inset by 8 on each side, so the width and height shrink by 16.
                var f = new Rect(r.x + 8, r.y + 8, r.width - 16, r.height - 16);
                Gfx.Fill(f, Water);
                Gfx.Outline(f, 2.5f, Shore);
            }),
            S("hoydekurver", "Høydekurver", "Contours", "Höjdkurvor", "Hver brune linje angir 5 meter høydeforskjell. Dette kalles ekvidistanse. En god orienteringsløper lærer seg å oversette høydekurver til en mental 3D-modell.", "Each brown line means 5 metres of height. This is called the contour interval. A good orienteer learns to turn contours into a 3D model in the head.", "Varje brun linje betyder 5 meters höjdskillnad. Det kallas ekvidistans. En bra orienterare lär sig att översätta höjdkurvor till en mental 3D-modell.", r =>
            {
                Wave(r, -12, Brown, 2);
                Wave(r, 0, Brown, 2);
                Wave(r, 12, Brown, 2);
            }),
            S("sokk", "Søkk", "Re-entrant", "Svacka", "En fordypning i terrenget i oppoverbakke.", "A hollow running up a slope.", "En fördjupning i terrängen i uppförsbacke.", r =>
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three chevrons with apexes at offsets -14, -2 and 10. Each arm runs from 50
                    // out to the side and 9 down to the apex.
                    var a = r.center + new Vector2(0, -14 + i * 12);
                    Gfx.Line(null, a + new Vector2(-50, 9), a, 2, Brown);
                    Gfx.Line(null, a, a + new Vector2(50, 9), 2, Brown);
                }
            }),
            S("stup", "Stup", "Cliff", "Stup", "Bratt fjellvegg, så bratt at det ikke er lurt å prøve å forsere den.", "A steep rock wall, so steep that it is not wise to try to get over it.", "Brant bergvägg, så brant att det inte är klokt att försöka ta sig över den.", r =>
            {
                var c = r.center;
                Gfx.Line(null, c + new Vector2(-50, -6), c + new Vector2(50, -6), 4, Black);
                for (int i = 0; i < 7; i++)
                {
                    // Seven ticks at x = -45, -30 and so on up to 45, each hanging from the bar at
                    // -6 down to 7.
                    float x = -45 + i * 15;
                    Gfx.Line(null, c + new Vector2(x, -6), c + new Vector2(x, 7), 2, Black);
                }
            }),
            S("steinur", "Steinur", "Boulder field", "Stenfält", "Svært tungt terreng. Du bør helst løpe rundt.", "Very heavy going. Best run round it.", "Mycket tung terräng. Du bör helst springa runt.", r =>
            {
                // The seed is fixed, so the 40 dots land in the same places on every draw instead
                // of moving from frame to frame. Each dot stays at least 8 inside the rectangle's
                // edges.
                var rnd = new System.Random(7);
                for (int i = 0; i < 40; i++)
                    Gfx.Disc(new Vector2(r.x + 8 + (float)rnd.NextDouble() * (r.width - 16), r.y + 8 + (float)rnd.NextDouble() * (r.height - 16)), 1.8f, Black);
            }),
            S("spesielt-objekt", "Spesielt objekt", "Special feature", "Särskilt föremål", "Menneskeskapte objekter. Ruin, jakttårn, varde eller annet.", "Things people have made. A ruin, a hunting tower, a cairn or something else.", "Människoskapade föremål. Ruin, jakttorn, röse eller annat.", r =>
            {
                var c = r.center;
                // A dashed box from 62 to 26 left of center, 26 high, followed by a ring with a
                // dot and a smaller ring to its right.
                var b = new Rect(c.x - 62, c.y - 13, 36, 26);
                Gfx.Dashed(r, new Vector2(b.xMin, b.yMin), new Vector2(b.xMax, b.yMin), 2, Black, 6, 3);
                Gfx.Dashed(r, new Vector2(b.xMax, b.yMin), new Vector2(b.xMax, b.yMax), 2, Black, 6, 3);
                Gfx.Dashed(r, new Vector2(b.xMax, b.yMax), new Vector2(b.xMin, b.yMax), 2, Black, 6, 3);
                Gfx.Dashed(r, new Vector2(b.xMin, b.yMax), new Vector2(b.xMin, b.yMin), 2, Black, 6, 3);
                Gfx.Ring(c + new Vector2(6, 0), 10, 2, Black);
                Gfx.Disc(c + new Vector2(6, 0), 3.2f, Black);
                Gfx.Ring(c + new Vector2(48, 0), 7, 2.4f, Black);
            }),
            S("stein", "Stein", "Boulder", "Sten", "En enkelt stein i terrenget.", "A single boulder in the terrain.", "En enskild sten i terrängen.", r =>
            {
                Gfx.Disc(r.center, 6, Black);
            }),
            S("grop", "Groper", "Depressions", "Gropar", "Flere forsenkninger i terrenget.", "Several hollows in the terrain.", "Flera sänkor i terrängen.", r =>
            {
                // Three smaller depression arcs, spaced 40 apart.
                foreach (float ox in new[] { -40f, 0f, 40f })
                    Arc(r.center + new Vector2(ox, -5), 9, 20, 160, Brown, 2.6f);
            }),
            S("bekk", "Bekk", "Stream", "Bäck", "Vannføring som ofte ender ut i et vann.", "Running water that often ends in a lake.", "Vattendrag som ofta mynnar ut i en sjö.", r =>
            {
                Wave(r, 0, Blue, 1.8f);
            }),
            S("sti", "Sti", "Path", "Stig", "Det finnes traktorveier, tydelige stier og mindre stier.", "There are vehicle tracks, clear paths and smaller paths.", "Det finns traktorvägar, tydliga stigar och mindre stigar.", r =>
            {
                float y = r.center.y;
                Gfx.Dashed(r, new Vector2(r.x + 8, y - 14), new Vector2(r.xMax - 8, y - 14), 3.4f, Black, 14, 4);
                Gfx.Dashed(r, new Vector2(r.x + 8, y), new Vector2(r.xMax - 8, y), 2.4f, Black, 14, 4);
                Gfx.Dashed(r, new Vector2(r.x + 8, y + 14), new Vector2(r.xMax - 8, y + 14), 1.6f, Black, 6, 3);
            }),
            S("gjerde", "Gjerde", "Fence", "Stängsel", "Gjerder kan ikke forseres, med mindre du finner et hull.", "Fences can't be crossed, unless you find a gap.", "Stängsel kan inte forceras, om du inte hittar ett hål.", r =>
            {
                var c = r.center;
                Gfx.Line(null, c + new Vector2(-55, 0), c + new Vector2(55, 0), 1.6f, Black);
                for (int i = 0; i < 8; i++)
                {
                    // Eight posts at x = -49, -35 and so on up to 49, inside the 110-wide wire.
                    float x = -49 + i * 14;
                    Gfx.Line(null, c + new Vector2(x, 0), c + new Vector2(x, 7), 1.6f, Black);
                }
            }),
        };

        /// <summary>
        /// These colors are read only inside the Draw lambdas, at draw time. A color used directly
        /// in All's initializer would still be unset at that point, because this field is
        /// initialized after All.
        /// </summary>
        private static readonly Color32 Brown = new Color32(206, 116, 36, 255);
        private static readonly Color32 Black = new Color32(25, 25, 25, 255);
        private static readonly Color32 Blue = new Color32(0, 128, 200, 255);
        private static readonly Color32 Rock = new Color32(190, 190, 190, 255);
        private static readonly Color32 Open = new Color32(255, 141, 20, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Light = new Color32(208, 240, 194, 255);
        private static readonly Color32 Dark = new Color32(112, 196, 88, 255);
        private static readonly Color32 Water = new Color32(96, 192, 236, 255);
        private static readonly Color32 Shore = new Color32(0, 110, 180, 255);
        private static readonly Color32 Hatch = new Color32(0, 140, 210, 255);

        /// <summary>
        /// Sets the fields from the arguments in the order they are listed: picture key, three
        /// names, three texts, then the draw delegate.
        /// </summary>
        private static Sym S(string picture, string no, string en, string sv, string tno, string ten, string tsv, Action<Rect> draw)
        {
            return new Sym
            {
                Picture = picture, No = no, En = en, Sv = sv,
                TextNo = tno, TextEn = ten, TextSv = tsv, Draw = draw
            };
        }

        // Symbolet som en rute: hvit bunn, selve symbolet og en ramme rundt.
        public static void Swatch(Material shapes, Rect r, Sym s)
        {
            // Every Draw delegate in All is called here, between Begin and End. Its strokes land
            // on top of the white fill and under the frame.
            Gfx.Begin(shapes);
            Gfx.Fill(r, new Color32(255, 255, 255, 255));
            s.Draw(r);
            Gfx.Outline(r, 1.5f, new Color32(120, 110, 90, 255));
            Gfx.End();
        }

        // Bildene hentes fra fil første gang de trengs, og sitter igjen til spillet lukkes.
        // Teksturene har wrapMode=Clamp.
        private static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Returns false, and writes nothing, when not running in the editor, when className is
        /// null or does not start with "Karttema", or when no symbol has this picture key.
        /// Otherwise it writes two files and returns true.
        /// </summary>
        public static bool Refresh(string file, string className, Texture2D shot)
        {
            if (!Application.isEditor || className == null || !className.StartsWith("Karttema"))
                return false;
            if (Array.Find(All, s => s.Picture == file) == null) return false;
            const int w = 1600, h = 900;
            var dir = Path.Combine(Application.streamingAssetsPath, "Kartsymboler");
            Directory.CreateDirectory(Path.Combine(dir, "stor"));
            // The screenshot is saved at its own size in the "stor" subfolder, which BigPicture
            // reads from.
            File.WriteAllBytes(Path.Combine(dir, "stor", file + ".jpg"), shot.EncodeToJPG(85));

            // For the regular picture, Blit scales the shot into a 1600x900 render texture, and
            // ReadPixels copies the pixels back from it. ReadPixels reads from the active render
            // texture, so rt is made active for the copy, and the previous one is put back
            // afterwards.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var saved = RenderTexture.active;
            Graphics.Blit(shot, rt);
            RenderTexture.active = rt;
            var bmp = new Texture2D(w, h, TextureFormat.RGB24, false);
            bmp.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            bmp.Apply();
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(Path.Combine(dir, file + ".jpg"), bmp.EncodeToJPG(85));
            UnityEngine.Object.Destroy(bmp);
            // Picture also caches null for a missing file, so removing the key is what makes the
            // next call reload from disk.
            if (pictures.TryGetValue(file, out var old) && old != null) UnityEngine.Object.Destroy(old);
            pictures.Remove(file);
            // Clears the big-picture slot only when it holds this symbol, so the next BigPicture
            // call loads the new file.
            if (bigName == file)
            {
                if (big != null) UnityEngine.Object.Destroy(big);
                big = null;
                bigName = null;
            }
            return true;
        }

        public static Texture2D Picture(Sym s)
        {
            // A cached null means an earlier load found no file or could not decode it, and it is
            // returned without trying the disk again.
            if (pictures.TryGetValue(s.Picture, out var hit)) return hit;
            hit = null;
            var path = System.IO.Path.Combine(Application.streamingAssetsPath, "Kartsymboler", s.Picture + ".jpg");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // The 2x2 size is a placeholder; LoadImage replaces it with the image's own
                    // size.
                    hit = new Texture2D(2, 2, TextureFormat.RGB24, true)
                    {
                        name = "Kartsymbol " + s.Picture,
                        wrapMode = TextureWrapMode.Clamp, anisoLevel = 4
                    };
                    if (!hit.LoadImage(System.IO.File.ReadAllBytes(path)))
                        hit = null;
                }
            }
            catch (IOException) { hit = null; }
            // Stores the result even when it is null. Only IOException is caught, so any other
            // exception propagates and leaves nothing cached.
            pictures[s.Picture] = hit;
            return hit;
        }

        // Det store bildet holdes bare for ett symbol om gangen.
        private static Texture2D big;
        private static string bigName;

        /// <summary>
        /// Keeps only one big texture at a time: asking for another symbol destroys the one held
        /// before. Because the result can be the texture shared with Picture's cache, callers
        /// should not destroy what this returns.
        /// </summary>
        public static Texture2D BigPicture(Sym s)
        {
            if (bigName == s.Picture && big != null) return big;
            if (big != null) UnityEngine.Object.Destroy(big);
            big = null;
            // bigName is set before the load, so after a failed load the slot holds this name with
            // a null texture.
            bigName = s.Picture;
            var path = System.IO.Path.Combine(Application.streamingAssetsPath, "Kartsymboler", "stor", s.Picture + ".jpg");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    big = new Texture2D(2, 2, TextureFormat.RGB24, true)
                    {
                        name = "Kartsymbol stor " + s.Picture,
                        wrapMode = TextureWrapMode.Clamp, anisoLevel = 4
                    };
                    if (!big.LoadImage(System.IO.File.ReadAllBytes(path)))
                    { UnityEngine.Object.Destroy(big); big = null; }
                }
            }
            catch (IOException) { big = null; }
            // Falls back to the regular, cached picture, which may itself be null.
            return big ?? Picture(s);
        }

        /// <summary>
        /// Draws one full sine period of amplitude 7 across the rectangle, inset 8 at each side,
        /// moved up or down by shift from the center line.
        /// </summary>
        private static void Wave(Rect r, float shift, Color col, float width, bool dashed = false)
        {
            const int n = 32;
            Vector2 prev = default;
            for (int i = 0; i <= n; i++)
            {
                // Example: with r.x = 0 and width 200, step 0 is at x = 8, step 16 at 100 and step
                // 32 at 192.
                float x = r.x + 8 + (r.width - 16) * i / n;
                var p = new Vector2(x, r.center.y + shift + Mathf.Sin(i / (float)n * Mathf.PI * 2) * 7);
                // With dashed set, segment i is drawn only when i / 2 is even: segment 1 is drawn,
                // 2 and 3 are skipped, 4 and 5 are drawn, and so on.
                if (i > 0 && (!dashed || (i / 2) % 2 == 0))
                    Gfx.Line(null, prev, p, width, col);
                prev = p;
            }
        }

        private static void Arc(Vector2 c, float rad, float from, float to, Color col, float width)
        {
            // About one segment per 10 degrees, with at least 6. Example: 20 to 160 degrees gives
            // 140 / 10 = 14 segments.
            int n = Mathf.Max(6, (int)((to - from) / 10));
            Vector2 prev = default;
            for (int i = 0; i <= n; i++)
            {
                float a = (from + (to - from) * i / n) * Mathf.Deg2Rad;
                var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                if (i > 0) Gfx.Line(null, prev, p, width, col);
                prev = p;
            }
        }

        private static void Ellipse(Vector2 c, float rx, float ry, Color col, float width)
        {
            int n = 36;
            Vector2 prev = default;
            for (int i = 0; i <= n; i++)
            {
                // 36 steps of 10 degrees; the last step, at 360 degrees, meets the first point and
                // closes the outline.
                float a = i * 10 * Mathf.Deg2Rad;
                var p = c + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
                if (i > 0) Gfx.Line(null, prev, p, width, col);
                prev = p;
            }
        }
    }
}

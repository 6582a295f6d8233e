/*
 * Generates map terrain and menu pictures on a worker task and shows its progress, and runs the
 * map maker page where a map's name and recipe are edited. MakeAllMissing starts the task, which
 * writes the current map's name, index and seed and fills makerProgress. Each frame, MakingShare
 * turns that progress into a share of the whole job, DrawMaking draws the box, and GrowingMap
 * draws the world still being built. In the maker, OpenMaker loads a slot into the draft fields
 * (makerName, makerLayout, makerRecipe). MakerKeys then reads keys, clicks and the letters that
 * OnText gathers in typed, moves through the rows with Slider and SetSlider, and calls MakeMap or
 * DeleteMap. MakingMap blocks new making and most maker input while the task runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        // A picture of the map being made, redrawn from its current state at most twice a second.
        private Texture2D GrowingMap()
        {
            // Building is the world that the task is filling in. The continuation in
            // MakeAllMissing clears it when the task ends, and from then on no picture is
            // returned.
            World w = makerProgress.Building;
            if (w == null) return null;
            // Throttled by unscaled time, so a paused game still refreshes. The first call always
            // draws, because there is no texture yet.
            if (growTex != null && Time.unscaledTime - growAt < 0.5f) return growTex;
            growAt = Time.unscaledTime;
            if (growTex == null)
            {
                // The texture and its pixel buffer are made once and reused by every later redraw.
                growTex = new Texture2D(GrowSide, GrowSide, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                growPix = new Color32[GrowSide * GrowSide];
            }
            int n = w.Size;
            // Map cells per picture pixel. With a 2000-cell map and a 500-pixel side, step is 4,
            // so picture pixel 10 samples cell 40.
            float step = n / (float)GrowSide;
            float[] H = w.H;
            float lowest = float.MaxValue, highest = float.MinValue;
            // Checks only every 997th height to estimate the range cheaply. A range of 10 or less
            // counts as unshaped terrain, so no contours are drawn.
            for (int i = 0; i < H.Length; i += 997) { lowest = Math.Min(lowest, H[i]); highest = Math.Max(highest, H[i]); }
            bool contours = highest - lowest > 10;
            Color32[] pix = growPix;
            // Rows run in parallel. Each row writes only its own pixels of the shared buffer, so
            // the writes never overlap.
            Parallel.For(0, GrowSide, py =>
            {
                // Clamping to n - 1 keeps the last pixels inside the grid. nextRow and nextCol are
                // the samples of the neighbouring pixel, used for the contour test.
                int row = Math.Min(n - 1, (int)(py * step));
                int nextRow = Math.Min(n - 1, (int)((py + 1) * step));
                for (int px = 0; px < GrowSide; px++)
                {
                    int col = Math.Min(n - 1, (int)(px * step));
                    int nextCol = Math.Min(n - 1, (int)((px + 1) * step));
                    int at = row * n + col;
                    Color32 c;
                    switch (w.G[at])
                    {
                        case Ground.Open: c = new Color32(255, 214, 120, 255); break;
                        case Ground.Dense: c = new Color32(120, 196, 80, 255); break;
                        case Ground.Water: c = new Color32(120, 200, 240, 255); break;
                        // Hatching: every third picture row is blue and the rows between are
                        // white.
                        case Ground.Marsh: c = py % 3 == 0 ? new Color32(40, 140, 220, 255) : new Color32(255, 255, 255, 255); break;
                        case Ground.Building: c = new Color32(30, 30, 30, 255); break;
                        default: c = new Color32(255, 255, 255, 255); break;
                    }
                    // Rock above 150 greys out any ground except water.
                    if (w.G[at] != Ground.Water && w.Rock[at] > 150) c = new Color32(200, 200, 200, 255);
                    if (contours && w.G[at] != Ground.Water)
                    {
                        // Heights are cut into 5-unit bands. A band change toward the right or
                        // lower sample draws a contour, and a band index divisible by 5 draws the
                        // darker line. Example: heights 24.9 here and 25.1 to the right give bands
                        // 4 and 5, and the maximum 5 gives the dark colour.
                        int here = (int)Math.Floor(H[at] / 5f);
                        int right = (int)Math.Floor(H[row * n + nextCol] / 5f);
                        int below = (int)Math.Floor(H[nextRow * n + col] / 5f);
                        if (here != right || here != below)
                            c = Math.Max(here, Math.Max(right, below)) % 5 == 0 ? new Color32(150, 80, 20, 255) : new Color32(205, 130, 60, 255);
                    }
                    // Takes the smallest stream and path distance over a 3×3 set of cells spaced 2
                    // apart, so thin lines still show when many cells share one pixel. Streams
                    // take priority over paths.
                    int stream = 255, path = 255;
                    for (int u = 0; u < 3; u++)
                        for (int v = 0; v < 3; v++)
                        {
                            int near = Math.Min(n - 1, row + u * 2) * n + Math.Min(n - 1, col + v * 2);
                            stream = Math.Min(stream, (int)w.StreamD[near]);
                            path = Math.Min(path, (int)w.PathD[near]);
                        }
                    if (stream < 30) c = new Color32(20, 120, 210, 255);
                    else if (path < 30) c = new Color32(30, 30, 30, 255);
                    // Picture row py is written from the bottom, because Unity's texture rows
                    // start at the bottom edge.
                    pix[(GrowSide - 1 - py) * GrowSide + px] = c;
                }
            });
            growTex.SetPixels32(pix);
            // Uploads the pixels to the GPU. Without this, SetPixels32 would not show.
            growTex.Apply(false);
            return growTex;
        }

        /// <summary>
        /// A faulted or cancelled task also counts as completed, so making can be started again
        /// after a failure.
        /// </summary>
        public bool MakingMap => makerTask != null && !makerTask.IsCompleted;

        // How far along the making is, from the shares of the finished steps and the time spent on the current one.
        private float MakingShare()
        {
            // The progress object is read once into a local, so every value below comes from the
            // same object.
            MakerProgress progress = makerProgress;
            int current = progress.Step;
            // A negative step means no step has begun, so the bar starts empty.
            if (current < 0) return 0f;
            double[] shares = StepTimes();
            double done = 0;
            double firstBegan = -1;
            // Only earlier steps that actually began (Began >= 0) add their share. firstBegan is
            // the start time of the earliest of them.
            for (int s = 0; s < current; s++)
            {
                if (progress.Began[s] >= 0)
                {
                    done += shares[s];
                    if (firstBegan < 0) firstBegan = progress.Began[s];
                }
            }
            double began = progress.Began[current];
            // Seconds per unit of share, measured from the run so far. Until more than 2% is done,
            // it falls back to 60 seconds per whole share.
            double secondsPerShare = done > 0.02 && firstBegan >= 0 ? (began - firstBegan) / done : 60;
            // Example: 0.3 done, with the first step begun at 2 s and the current one at 32 s,
            // gives 100 s per share. The current share 0.2 is then expected to take 20 s, and 10 s
            // into it adds 0.1, for 0.4 in all. Capping at 95% of the step keeps the bar short of
            // the step's end, and the 0.001 floor avoids dividing by zero.
            double partly = Math.Min(0.95, (progress.Seconds - began) / Math.Max(0.001, shares[current] * secondsPerShare)) * shares[current];
            return (float)Math.Min(1, done + partly);
        }

        // The box shown while maps are being made: what is made, the step, a bar and the time taken.
        private void DrawMaking(Material shapes, Rect box)
        {
            float share = MakingShare();
            float now = Time.unscaledTime;
            // The bar lies 18 px in from the sides, 32 px above the box's bottom.
            Rect bar = new Rect(box.x + 18, box.yMax - 32, box.width - 36, 16);
            Gfx.Begin(shapes);
            Gfx.Fill(box, new Color32(255, 246, 220, 255)); Gfx.Outline(box, 2, new Color32(205, 150, 40, 255));
            Gfx.Fill(bar, new Color32(226, 218, 198, 255));
            float filled = Mathf.Max(bar.width * 0.03f, bar.width * share); // never empty: work is on the way
            Gfx.Fill(new Rect(bar.x, bar.y, filled, bar.height), Gfx.Purple);
            // The glint sweeps across the filled part once every 1/0.7 ≈ 1.43 s and is at most 40
            // px wide.
            float moving = now * 0.7f % 1f; float glint = Mathf.Min(40, filled);
            Gfx.Fill(new Rect(bar.x + (filled - glint) * moving, bar.y, glint, bar.height), new Color(1, 1, 1, 0.35f));
            Gfx.End();
            // One to three dots, changing twice a second.
            string dots = new string('.', 1 + (int)(now * 2) % 3); // alive, so it is not mistaken for frozen
            // The "area i of n" wording is used only when more than one map is queued. makingIndex
            // is zero-based, hence the + 1.
            string made = makingCount > 1
                ? Lang.T($"Lager kartområde {makingIndex + 1} av {makingCount}: «{makingName}»", $"Making map area {makingIndex + 1} of {makingCount}: «{makingName}»", $"Skapar kartområde {makingIndex + 1} av {makingCount}: «{makingName}»")
                : Lang.T("Lager kartet «" + makingName + "»", "Making the map «" + makingName + "»", "Skapar kartan «" + makingName + "»");
            Gfx.Label(new Rect(box.x + 18, box.y + 10, box.width - 36, 26), made + " " + dots, 17, new Color32(120, 70, 10, 255), true, TextAnchor.UpperLeft);
            // Now is the step text reported by the worker, and it may not be set yet.
            string passage = makerProgress.Now ?? "";
            Gfx.Label(new Rect(box.x + 18, box.y + 38, box.width - 36, 22), passage, 14, Gfx.Ink, false, TextAnchor.UpperLeft);
            // The percentage is placed just after the measured width of the step text.
            Gfx.Label(new Rect(box.x + 18 + Gfx.Measure(passage, 14).x + 12, box.y + 38, 80, 22), $"{Mathf.RoundToInt(share * 100)} %", 14, Gfx.Purple, true, TextAnchor.UpperLeft);
            // Elapsed time as minutes and zero-padded seconds, e.g. 75 s shows as 1:15.
            int took = (int)(now - makerStarted);
            Gfx.Label(new Rect(box.x + 18, box.y + 60, box.width - 36, 30),
                $"{took / 60}:{took % 60:00}  ·  " + Lang.T("Det tar et minutt eller mer. Du kan gå tilbake imens, men ikke lage andre kart før dette er ferdig.", "It takes a minute or more. You can go back meanwhile, but not make other maps until this is done.", "Det tar en minut eller mer. Du kan gå tillbaka under tiden, men inte skapa andra kartor innan den här är klar."),
                12.5f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
        }

        // A button that cannot be pressed: a grey block with pale type.
        private static void DeadButton(Material shapes, Rect r, string text, float size = 20)
        {
            // The block is filled inside the shape batch, and the label is drawn after End.
            Gfx.Begin(shapes);
            Gfx.Fill(r, new Color32(178, 173, 166, 255));
            Gfx.End();
            Gfx.Label(r, text, size, new Color32(238, 235, 230, 255), true, TextAnchor.MiddleCenter);
        }

        // Makes the terrain and the menu picture of every map that lacks either, one after the other on a
        // worker thread.
        private void MakeAllMissing()
        {
            // Only one making task may run at a time.
            if (MakingMap) return;
            string forUs = TerrainDir;
            // A map is queued if either its cached terrain or its menu picture is missing for this
            // terrain folder. The folder is captured once, so the worker uses the same one
            // throughout.
            var todo = Maps.All.Where(m => !WorldCache.Has(m.Seed, Maps.Size, forUs) || !MenuBackground.Ready(forUs, m.Seed)).ToList();
            if (todo.Count == 0) { devNote = Lang.T("Alle kartområdene er laget.", "All the map areas are made.", "Alla kartområden är skapade."); return; }
            // The fields for the first map are set before the task starts, so the box shows the
            // right name on the next frame.
            devNote = null; makingCount = todo.Count; makingIndex = 0; makingSlot = -1; makingName = todo[0].Name;
            makerSeed = todo[0].Seed; makerStarted = Time.unscaledTime; makerProgress.Reset();
            // For each map, the worker resets progress and publishes its name, seed and index. It
            // then gets the world from WorldCache while reporting progress, draws the menu picture
            // and marks progress done. These fields are written on the worker thread and read by
            // the drawing code each frame.
            makerTask = Task.Run(() => { for (int i = 0; i < todo.Count; i++) { var m = todo[i]; makerProgress.Reset(); makingName = m.Name; makerSeed = m.Seed; makingIndex = i; World made = WorldCache.Get(m.Seed, Maps.Size, forUs, out _, makerProgress); makerProgress.Report(Lang.T("Tegner kartet …", "Drawing the map …", "Ritar kartan …")); MenuBackground.Prepare(made, m.Seed, forUs); makerProgress.Done(); } });
            // Errors are only logged. The next continuation still runs and clears Building.
            makerTask.ContinueWith(t => UnityEngine.Debug.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // Runs whatever the outcome, so GrowingMap stops drawing once the task ends.
            makerTask.ContinueWith(_ => { makerProgress.Building = null; });
            // The finished note appears only when every map was made without an error.
            makerTask.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) devNote = Lang.T("Ferdig: alle kartområdene er laget.", "Done: all the map areas are made.", "Klart: alla kartområden är skapade."); });
        }

        // Opens the map maker for an own map slot; an empty slot starts from a new layout and the default recipe.
        private void OpenMaker(int slot)
        {
            makerSlot = slot;
            MapInfo from = Maps.Own[slot];
            makerName = from?.Name ?? "";
            makerLayout = from?.Layout ?? Maps.NewLayout();
            makerRecipe = from?.Recipe.Copy() ?? new MapRecipe();
            // The name row (row 0) is selected first, and any pending question and notes are
            // cleared.
            makerRow = 0;
            asking = Ask.None;
            makerNote = null;
            Note = null;
            Open(Page.MapMaker);
        }

        // The saved map in the slot being edited, and the seed the draft would give.
        private MapInfo Saved => Maps.Own[makerSlot];
        /// <summary>
        /// The seed follows from the layout and the recipe. A draft counts as Changed only when
        /// this seed differs from the saved map's seed. An empty slot (Saved null) is never Changed
        /// and never NothingToSave.
        /// </summary>
        private int DraftSeed => Maps.SeedOf(makerLayout, makerRecipe);
        private bool Changed => Saved != null && Saved.Seed != DraftSeed;
        // Same seed, same power lines and the same name: there is nothing to save.
        private bool NothingToSave => Saved != null && !Changed && !LinesChanged && makerName.Trim() == Saved.Name;
        // The power lines are compared within their slider's range on both sides.
        private bool LinesChanged => Saved != null && Math.Clamp(Saved.Recipe.PowerLines, 0, 2) != Math.Clamp(makerRecipe.PowerLines, 0, 2);

        // A slider row of the map maker: its label, value, range, default, step and unit.
        private (string Name, int Value, int Lo, int Hi, int Own, int Step, string Unit) Slider(int row)
        {
            MapRecipe r = makerRecipe;
            // The percent left for one area once the other areas are taken. Example: Open 30,
            // Dense 20, Marsh 10 and Rock 5 leave 100 - (65 - 30) = 65 for Open. This can drop
            // below the slider's low end, which MakerKeys guards against.
            int Room(int own) => 100 - (r.Open + r.Dense + r.Marsh + r.Rock - own); // what this area may keep
            MapRecipe defaults = new MapRecipe();
            switch (row)
            {
                case 1: return (Lang.T("Åpen mark", "Open land", "Öppen mark"), r.Open, 0, Math.Min(100, Room(r.Open)), defaults.Open, 1, "%");
                // The light and dark forest parts share a cap of 40 together, and each is also
                // limited by the room left.
                case 2: return (Lang.T("Litt tett skog", "Slightly dense forest", "Lite tät skog"), r.LightPart, 0, Math.Min(40 - r.DarkPart, Room(r.LightPart)), defaults.LightPart, 1, "%");
                case 3: return (Lang.T("Tett skog", "Dense forest", "Tät skog"), r.DarkPart, 0, Math.Min(40 - r.LightPart, Room(r.DarkPart)), defaults.DarkPart, 1, "%");
                case 4: return (Lang.T("Myr", "Marsh", "Myr"), r.Marsh, 0, Math.Min(35, Room(r.Marsh)), defaults.Marsh, 1, "%");
                case 5: return (Lang.T("Bart fjell", "Bare rock", "Kalt berg"), r.Rock, 0, Math.Min(100, Room(r.Rock)), defaults.Rock, 1, "%");
                case 6: return (Lang.T("Tjern", "Ponds", "Tjärnar"), r.Ponds, 0, 40, defaults.Ponds, 1, "");
                case 7: return (Lang.T("Høydeforskjell", "Height difference", "Höjdskillnad"), r.Height, 20, 500, defaults.Height, 10, " m");
                case 8: return (Lang.T("Småkupering i terrenget", "Small-scale hilliness", "Småkuperad terräng"), r.Hilly, 0, 100, defaults.Hilly, 5, "%");
                case 9: return (Lang.T("Stup", "Cliffs", "Stup"), r.Cliffs, 0, 3, defaults.Cliffs, 1, "");
                case 10: return (Lang.T("Steinur", "Scree", "Stenur"), r.Scree, 0, 3, defaults.Scree, 1, "");
                case 15: return (Lang.T("Stier", "Paths", "Stigar"), r.Paths, 1, 3, defaults.Paths, 1, "");
                case 12: return (Lang.T("Steiner", "Boulders", "Stenar"), r.Boulders, 1, 3, defaults.Boulders, 1, "");
                case 13: return (Lang.T("Groper", "Pits", "Gropar"), r.Pits, 1, 3, defaults.Pits, 1, "");
                case 14: return (Lang.T("Bekker", "Streams", "Bäckar"), r.Streams, 1, 3, defaults.Streams, 1, "");
                case 16: return (Lang.T("Gjerder", "Fences", "Stängsel"), r.Fences, 1, 3, defaults.Fences, 1, "");
                // Power lines are shown clamped to 0..2, with 0 as the default.
                case PowerRow: return (Lang.T("Kraftlinjer", "Power lines", "Kraftledningar"), Math.Clamp(r.PowerLines, 0, 2), 0, 2, 0, 1, "");
                // Every row without its own case, including row 11, is the special-objects slider.
                default: return (Lang.T("Spesielle objekter", "Special objects", "Särskilda objekt"), r.Things, 0, 3, defaults.Things, 1, "");
            }
        }

        // The help text for a row of the map maker.
        private static string MakerHelp(int row)
        {
            switch (row)
            {
                case 0: return Lang.T("Navnet på kartet, slik det står i kartlisten. Skriv med tastaturet; Backspace sletter.", "The map's name, as it stands in the list of maps. Type it on the keyboard; Backspace deletes.", "Kartans namn, som det står i kartlistan. Skriv med tangentbordet; Backsteg raderar.");
                case 1: return Lang.T("Hvor mye av kartet som er åpen mark: hogstflater og enger uten skog (gult på kartet). Lett å løpe i, og du ser langt.", "How much of the map is open land: clearings and meadows without forest (yellow on the map). Easy to run, and you see far.", "Hur mycket av kartan som är öppen mark: hyggen och ängar utan skog (gult på kartan). Lätt att springa i, och du ser långt.");
                case 2: return Lang.T("Skog som er litt tung å løpe i (lys grønt på kartet): sakte løp, men du ser greit gjennom den.", "Forest a little slow to run in (light green on the map): slow running, but you see through it well enough.", "Skog som är lite tung att springa i (ljusgrönt på kartan): långsam löpning, men du ser igenom den hyggligt.");
                case 3: return Lang.T("Skog som er tung å løpe i og vanskelig å se gjennom (mørk grønt på kartet). Mer tett skog gir flere veivalg rundt.", "Forest that is slow to run in and hard to see through (dark green on the map). More of it gives more route choices round it.", "Skog som är tung att springa i och svår att se igenom (mörkgrönt på kartan). Mer tät skog ger fler vägval runt den.");
                case 4: return Lang.T("Myr er tung og våt å løpe i (blå skravur på kartet). Små myrer er også gode poststeder.", "Marsh is slow and wet to run in (blue hatching on the map). Small marshes are also good control sites.", "Myr är tung och blöt att springa i (blå raster på kartan). Små myrar är också bra kontrollplatser.");
                case 5: return Lang.T("Fjell i dagen uten skog (grått på kartet): lett å løpe på og godt å se fra.", "Bare rock without forest (grey on the map): easy to run on, and good to see from.", "Berg i dagen utan skog (grått på kartan): lätt att springa på och bra att se ifrån.");
                case 6: return Lang.T("Hvor mange tjern kartet får. Tjern må løpes rundt.", "How many ponds the map gets. Ponds must be run round.", "Hur många tjärnar kartan får. Tjärnar måste rundas.");
                case 7: return Lang.T("Fra det laveste til det høyeste punktet på kartet. Sier hvor store de store formene er: åser og daler. Mer høydeforskjell gir brattere lier og flere høydekurver.", "From the lowest to the highest point of the map. It says how big the big shapes are: hills and valleys. More of it gives steeper slopes and more contours.", "Från den lägsta till den högsta punkten på kartan. Säger hur stora de stora formerna är: höjder och dalar. Mer höjdskillnad ger brantare sluttningar och fler höjdkurvor.");
                case 8: return Lang.T("Hvor oppbrutt bakken er mellom de store formene: rygger, knauser og småkoller. 0 % gir store, jevne åssider. 100 % er like småkupert som Nordmarka, med nesten ikke noe flatt terreng utenom myrene. Høydeforskjellen er den samme.", "How broken up the ground is between the big shapes: ridges, knobs and small knolls. 0 % gives big, smooth hillsides. 100 % is as broken up as Nordmarka, with hardly any flat ground outside the marshes. The height difference stays the same.", "Hur uppbruten marken är mellan de stora formerna: ryggar, hällar och småkullar. 0 % ger stora, jämna sluttningar. 100 % är lika småkuperat som Nordmarka, med nästan ingen flack terräng utanför myrarna. Höjdskillnaden är densamma.");
                case 9: return Lang.T("Hvor mange stup og bergvegger kartet får. Stup må løpes rundt, og er gode poststeder og ledelinjer.", "How many cliffs the map gets. Cliffs must be run round, and are good control sites and handrails.", "Hur många stup och bergväggar kartan får. Stup måste rundas, och är bra kontrollplatser och ledstänger.");
                case 10: return Lang.T("Steinur i bratte lier uten skog (små svarte prikker på kartet). Like tregt som å vade.", "Scree on steep slopes without forest (small black dots on the map). As slow as wading.", "Stenur i branta sluttningar utan skog (små svarta prickar på kartan). Lika långsamt som att vada.");
                case 12: return Lang.T("Hvor mange steinblokker kartet får (svarte prikker). Steiner er gode poststeder og holdepunkter; mange steiner gir et mer teknisk kart.", "How many boulders the map gets (black dots). Boulders are good control sites and points to check against; many of them make a more technical map.", "Hur många stenblock kartan får (svarta prickar). Stenar är bra kontrollplatser och hållpunkter; många stenar ger en mer teknisk karta.");
                case 13: return Lang.T("Hvor mange groper kartet får (brune v-er og små lukkede kurver). Gode poststeder i flatt terreng, og vanskelige å finne.", "How many pits and small depressions the map gets (brown v's and small closed contours). Good control sites on flat ground, and hard to find.", "Hur många gropar kartan får (bruna v:n och små slutna kurvor). Bra kontrollplatser i flack terräng, och svåra att hitta.");
                case 14: return Lang.T("Hvor mange bekker kartet får (blå streker). Bekker er gode ledelinjer, men våte å krysse.", "How many streams the map gets (blue lines). Streams are good handrails, but wet to cross.", "Hur många bäckar kartan får (blå linjer). Bäckar är bra ledstänger, men blöta att korsa.");
                case 15: return Lang.T("Hvor mange stier og traktorveier kartet får. Stier er raske å løpe på og gode ledelinjer, så flere stier gir flere veivalg.", "How many paths and tractor roads the map gets. Paths are fast to run on and good handrails, so more of them give more route choices.", "Hur många stigar och traktorvägar kartan får. Stigar är snabba att springa på och bra ledstänger, så fler stigar ger fler vägval.");
                case 16: return Lang.T("Hvor mange skigarder kartet får (svart strek med små tagger). Hele skigarder må løpes rundt, men noen ganger finner du et hull eller en grind.", "How many rail fences the map gets (a black line with small ticks). A fence standing whole must be run round, but sometimes you find a gap or a gate.", "Hur många gärdesgårdar kartan får (svart linje med små taggar). Hela gärdesgårdar måste rundas, men ibland hittar du ett hål eller en grind.");
                case PowerRow: return Lang.T("Hvor mange kraftlinjer som går tvers over kartet (svart strek med tverrstreker ved stolpene). Linjegata under er ryddet for store trær og er en god ledelinje.", "How many power lines run across the map (a black line with short bars at the poles). The cleared gate under them is a good handrail.", "Hur många kraftledningar som går tvärs över kartan (svart linje med tvärstreck vid stolparna). Ledningsgatan under är röjd från stora träd och är en bra ledstång.");
                default: return Lang.T("Ting folk har laget: jakttårn, ruiner, varder og steingjerder. Skigardene har sin egen linje, «Gjerder».", "Things people have made: hunting towers, ruins, cairns and stone walls. The rail fences have their own line, «Fences».", "Saker som människor har byggt: jakttorn, ruiner, rösen och stenmurar. Gärdesgårdarna har en egen rad, «Stängsel».");
            }
        }

        // The name of a level 0..3 of the counted things.
        private static string LevelName(int v)
        {
            switch (v)
            {
                case 0: return Lang.T("Ingen", "None", "Inga");
                case 1: return Lang.T("Få", "Few", "Få");
                case 3: return Lang.T("Mange", "Many", "Många");
                default: return Lang.T("Middels", "Medium", "Mellan");
            }
        }

        /// <summary>
        /// Writes a slider's new value back into the draft recipe, with row numbers matching
        /// Slider.
        /// </summary>
        private void SetSlider(int row, int v)
        {
            switch (row)
            {
                case 1: makerRecipe.Open = v; break;
                // Dense is kept as the sum of the light and dark parts, so changing the light part
                // keeps the earlier dark part. Example: light 10 and dark 15, with light set to
                // 12, give DenseLight 12 and Dense 27.
                case 2: int fellBefore = makerRecipe.DarkPart; makerRecipe.DenseLight = v; makerRecipe.Dense = v + fellBefore; break;
                // Likewise, changing the dark part keeps the light part and makes Dense their new
                // sum.
                case 3: int tatt = makerRecipe.LightPart; makerRecipe.DenseLight = tatt; makerRecipe.Dense = tatt + v; break;
                case 4: makerRecipe.Marsh = v; break;
                case 5: makerRecipe.Rock = v; break;
                case 6: makerRecipe.Ponds = v; break;
                case 7: makerRecipe.Height = v; break;
                case 8: makerRecipe.Hilly = v; break;
                case 9: makerRecipe.Cliffs = v; break;
                case 10: makerRecipe.Scree = v; break;
                case 11: makerRecipe.Things = v; break;
                case 12: makerRecipe.Boulders = v; break;
                case 13: makerRecipe.Pits = v; break;
                case 14: makerRecipe.Streams = v; break;
                case 15: makerRecipe.Paths = v; break;
                case 16: makerRecipe.Fences = v; break;
                case PowerRow: makerRecipe.PowerLines = v; break;
            }
        }

        // The geometry of the maker's rows: the name row first, then the sliders.
        private Rect MakerPanel() => CoursePanel();
        /// <summary>
        /// Slider rows are 31 px apart below the panel's header. Row 0 is the name box.
        /// </summary>
        private Rect MakerRow(int i) { Rect p = MakerPanel(); if (i == 0) return MakerNameRect(); return new Rect(p.x + 14, p.y + 124 + i * 31 - 4, 672, 29); }
        private Rect MakerNameRect() { Rect p = MakerPanel(); return new Rect(p.x + 76 + 10, p.y + 72, 380, 36); }

        // The maker's delete and new-layout buttons.
        private Rect MakerDelete() { Rect p = MakerPanel(); return new Rect(p.x + 28 + 256, p.yMax - 72, 240, 50); }
        private Rect MakerNew() { Rect p = MakerPanel(); return new Rect(p.x + 28 + 512, p.yMax - 72, 340, 50); }

        private void OnText(char c)
        {
            if (Now == Page.About) { AboutChar(c); return; } // the letters go to the email
            // Only these characters are allowed in names.
            bool letter = char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '\'' || c == '.';
            // The letters are buffered in typed, and MakerKeys reads and clears it each frame.
            if (Now == Page.MapMaker && makerRow == 0 && !MakingMap && letter) { typed.Append(c); return; }
            if (runnersOpen && letter) { typed.Append(c); return; }
            if (Now == Page.OwnPlan && ownNameFocus && letter) { typed.Append(c); return; }
            // A typed plus on the course page is only flagged here and handled elsewhere.
            if (Now == Page.Course && !runnersOpen && c == '+') plusTyped = true;
        }

        private void MakerKeys(Keyboard k)
        {
            // The typing flag keeps the text handler from being subscribed more than once.
            if (!typing) { k.onTextInput += OnText; typing = true; }
            string newLetters = typed.ToString();
            typed.Clear();

            Rect p = MakerPanel();
            // During DroneKeys the preview takes the letter keys except on the name row, and it
            // does not take the arrow keys, which move between rows. Both flags are set back to
            // true afterwards.
            previewLetters = makerRow != 0; // the letter keys go to the preview except on the name row
            previewMapArrows = false;
            bool moreOfIt = DroneKeys(k, PreviewRect(p));
            previewLetters = previewMapArrows = true;
            // When the preview used the keys this frame, the maker ignores them.
            if (moreOfIt) return;
            if (Pressed(k.escapeKey) || Clicked(BackButton(p, true)))
            {
                // Escape first closes an open question, and only a second press leaves the page.
                if (asking != Ask.None) { asking = Ask.None; return; } // first drop the question
                // A changed name is saved on leaving even if the map is not made again.
                if (Saved != null && makerName.Trim() != "" && makerName.Trim() != Saved.Name) // a rename not yet saved
                { Saved.Name = makerName.Trim(); Maps.SaveOwn(); }
                OpenWorkshop(makerSlot);
                return;
            }
            // The preview shows the saved map only while the draft still gives its seed. Otherwise
            // it gets 0.
            PreviewMouse(PreviewRect(p), Saved != null && !Changed ? Saved.Seed : 0);

            // While making runs, rows, sliders, deleting and making are all blocked, though the
            // preview and leaving still work.
            if (MakingMap) { return; } // while a map is being made, nothing else can be pressed

            if (makerRow == 0)
            {
                // New letters are appended and the name is cut to NameMax characters.
                if (newLetters != "") { makerName += newLetters; if (makerName.Length > NameMax) makerName = makerName.Substring(0, NameMax); asking = Ask.None; }
                if (Pressed(k.backspaceKey) && makerName.Length > 0) makerName = makerName.Substring(0, makerName.Length - 1);
            }
            if (Pressed(k.upArrowKey)) { makerRow = Math.Max(0, makerRow - 1); asking = Ask.None; }
            // Rows run from 0 (the name) to PowerRow.
            if (Pressed(k.downArrowKey)) { makerRow = Math.Min(PowerRow, makerRow + 1); asking = Ask.None; }
            int turn = Pressed(k.rightArrowKey) ? 1 : Pressed(k.leftArrowKey) ? -1 : 0;
            Vector2 mouseNow = MouseNow();
            // Clicking a row selects it. A click left of the value's middle lowers the value and a
            // click right of it raises it, and the name row never changes a value.
            for (int i = 0; i < MakerRows; i++) if (Clicked(MakerRow(i)))
            { makerRow = i; turn = i == 0 ? 0 : mouseNow.x < MakerValueMid(i) ? -1 : 1; asking = Ask.None; }
            if (turn != 0 && makerRow > 0)
            {
                var (_, v, lo, hi, _, step, _) = Slider(makerRow);
                // Holding Shift moves five steps at once. For height, with its step of 10, that is
                // 50 m per press.
                int by = step * (k.shiftKey.isPressed ? 5 : 1);
                // Math.Max(lo, hi) keeps the range valid when little room is left and hi would
                // fall below lo.
                SetSlider(makerRow, Mathf.Clamp(v + turn * by, lo, Math.Max(lo, hi)));
                asking = Ask.None; makerNote = null;
            }

            // The Delete key deletes only off the name row, and only a saved map can be deleted.
            if (Saved != null && (Clicked(MakerDelete()) || (makerRow > 0 && Pressed(k.deleteKey)))) { DeleteMap(); return; }
            if (Saved != null && makerName.Trim() != "" && Clicked(MakerNew()))
            {
                // Needs a saved map with a non-empty name. It makes the map at once with a fresh
                // layout.
                makerLayout = Maps.NewLayout(); // a whole new network, the parameters kept
                MakeMap();
                return;
            }

            // Enter or Start makes the map unless there is nothing to save. An open question lets
            // the press through anyway.
            if ((Pressed(k.enterKey, k.numpadEnterKey) || Clicked(StartButton(p))) && (!NothingToSave || asking != Ask.None)) MakeMap();
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GameOrient
{
    /// <summary>
    /// Terrengene som er laget, lagret på disk per kart og størrelse: et kart lages første gang det brukes,
    /// siden leses det fra disk. Terreng laget av eldre terrengkode (World.MapVersion, World.LooksVersion)
    /// lages på nytt.
    /// </summary>
    public static class WorldCache
    {
        private const int Magic = 0x57564F47; // "GOVW"
        private const int Format = 1;

        // Én lås per fil, så to tråder som ber om samme terreng lager det én gang.
        private static readonly ConcurrentDictionary<string, object> gates = new ConcurrentDictionary<string, object>();

        /// <summary>Mappa der terrengene og bildene av dem lagres.</summary>
        public static string Folder() => Path.Combine(GameData.Local, "Terreng");

        /// <summary>Fila i mappa; finnes den bare blant filene spillet leveres med (StreamingAssets/Terreng), den.</summary>
        public static string Existing(string dir, string name)
        {
            string own = Path.Combine(dir, name);
            if (File.Exists(own)) return own;
            string shipped = Path.Combine(Application.streamingAssetsPath, "Terreng", name);
            return File.Exists(shipped) ? shipped : own;
        }

        private static string Name(string key) =>
            $"{key}-v{World.MapVersion}-l{World.LooksVersion}-{(World.LightInTex ? "lys" : "ulys")}.verden";

        /// <summary>Om kartet er laget av dagens terrengkode og ligger på disk.</summary>
        public static bool Has(int seed, int size, string dir) => File.Exists(Existing(dir, Name(seed + "-" + size)));

        public static bool HasTopptur(string dir) => File.Exists(Existing(dir, Name(Topptur.Key)));

        /// <summary>Kartet med kartets egen oppskrift: fra disk, ellers laget og lagret.</summary>
        public static World Get(int seed, int size, string dir, out bool hit, IProgress<string> p = null)
        {
            MapInfo map = Maps.Find(seed);
            return Kept(dir, seed + "-" + size, p, out hit,
                () => World.Generate(map?.Layout ?? seed, size, p, map?.Recipe));
        }

        /// <summary>Det ekte kartet fra fila fra EkteKart; lages på nytt når fila er nyere enn det lagrede.</summary>
        public static World GetReal(string file, string dir, out bool hit, IProgress<string> p = null) =>
            Kept(dir, "ekte-" + Path.GetFileNameWithoutExtension(file), p, out hit, () => RealMap.Load(file, p),
                file != null && File.Exists(file) ? File.GetLastWriteTimeUtc(file) : (DateTime?)null);

        /// <summary>Toppturens terreng og løypa opp til Kvitnuten; Topptur.LastTiming sier hva det kostet å lage dem.</summary>
        public static World GetTopptur(string dir, out Course c, out bool hit)
        {
            var watch = Stopwatch.StartNew();
            long made = 0;
            World w = Kept(dir, Topptur.Key, null, out hit, () =>
            {
                World m = Topptur.Make();
                made = watch.ElapsedMilliseconds;
                return m;
            });
            long kept = watch.ElapsedMilliseconds;
            c = Topptur.Climb(w);
            if (!hit)
                Topptur.LastTiming = $"terrenget {made} ms, lagret {kept - made} ms, løypa {watch.ElapsedMilliseconds - kept} ms";
            return w;
        }

        /// <summary>Et terreng som ikke er et kart (bakgrunnen i menyen), under sin egen nøkkel.</summary>
        public static World GetPreview(string dir, string key, Func<World> make) =>
            Kept(dir, "bakgrunn-" + key, null, out _, make);

        private static World Kept(string dir, string key, IProgress<string> p, out bool hit, Func<World> make,
            DateTime? source = null)
        {
            string name = Name(key);
            lock (gates.GetOrAdd(Path.Combine(dir, name), _ => new object()))
            {
                string path = Existing(dir, name);
                World w = File.Exists(path) ? Read(path, source, p) : null;
                hit = w != null;
                if (hit) return w;
                w = make();
                Write(dir, key, w, p);
                return w;
            }
        }

        private static World Read(string path, DateTime? source, IProgress<string> p)
        {
            if (source > File.GetLastWriteTimeUtc(path)) return null;
            try
            {
                p?.Report(Lang.T("Leser terrenget fra disk …", "Reading the terrain from disk …", "Läser terrängen från disk …"));
                using var br = new BinaryReader(new GZipStream(new BufferedStream(File.OpenRead(path), 1 << 20),
                    CompressionMode.Decompress));
                return Load(br);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                Debug.LogWarning($"GameOrient: kunne ikke lese det lagrede terrenget ({e.Message}); lager det på nytt.");
                return null;
            }
        }

        private static void Write(string dir, string key, World w, IProgress<string> p)
        {
            try
            {
                p?.Report(Lang.T("Lagrer terrenget …", "Saving the terrain …", "Sparar terrängen …"));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, Name(key));
                using (var bw = new BinaryWriter(new GZipStream(new BufferedStream(File.Create(path + ".tmp"), 1 << 20),
                           CompressionLevel.Fastest)))
                    Save(bw, w);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
                // Terreng fra eldre terrengkode ryddes bort.
                foreach (string stale in Directory.GetFiles(dir, key + "-v*.verden"))
                    if (!string.Equals(Path.GetFileName(stale), Name(key), StringComparison.OrdinalIgnoreCase))
                        File.Delete(stale);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"GameOrient: kunne ikke lagre terrenget ({e.Message}).");
            }
        }

        // --- Formatet: rutenettene rett fra minnet, så listene; alt gzip-pakket ---------------------------

        private static void Save(BinaryWriter bw, World w)
        {
            foreach (int v in new[] { Magic, Format, World.MapVersion, World.LooksVersion, w.Size }) bw.Write(v);
            Put(bw, w.H); Put(bw, w.G); Put(bw, w.Rock); Put(bw, w.Damp); Put(bw, w.Tussock); Put(bw, w.Scree);
            Put(bw, w.WetD); Put(bw, w.Sun); Put(bw, w.Sky); Put(bw, w.PathD); Put(bw, w.PathK); Put(bw, w.PathSeg);
            Put(bw, w.JunctionD); Put(bw, w.StreamD); Put(bw, w.StreamCut); Put(bw, w.StreamSeg); Put(bw, w.Ford);
            bw.Write(w.Tex.Length);
            Put(bw, w.Tex);
            bw.Write(w.Start.X); bw.Write(w.Start.Y); bw.Write(w.FixedStart);
            bw.Write(w.MinH); bw.Write(w.MaxH); bw.Write(w.DarkShare);

            // Samme forekomst i flere lister (steinene står også blant Features) lagres én gang.
            var table = new List<Feature>();
            var ids = new Dictionary<Feature, int>();
            List<int> Ids(IEnumerable<Feature> list)
            {
                var r = new List<int>();
                foreach (Feature f in list)
                {
                    if (!ids.TryGetValue(f, out int i))
                    {
                        ids[f] = i = table.Count;
                        table.Add(f);
                    }
                    r.Add(i);
                }
                return r;
            }
            var lists = new[] { Ids(w.Features), Ids(w.Junctions), Ids(w.Boulders) };
            bw.Write(table.Count);
            foreach (Feature f in table)
            {
                bw.Write((int)f.Kind);
                foreach (float v in new[] { f.X, f.Y, f.Size, f.Radius, f.Angle, f.Length, f.FlagX, f.FlagY, f.Lean }) bw.Write(v);
                bw.Write(f.Seed);
                foreach (string s in new[] { f.Where, f.ThingNo, f.ThingEn, f.AtNo, f.AtEn }) bw.Write(s ?? "");
            }
            foreach (List<int> l in lists)
            {
                bw.Write(l.Count);
                foreach (int i in l) bw.Write(i);
            }

            bw.Write(w.Paths.Count);
            foreach (List<PointF> l in w.Paths) PutLine(bw, l);
            bw.Write(w.PathKinds.Count);
            foreach (PathKind k in w.PathKinds) bw.Write((int)k);
            bw.Write(w.Streams.Count);
            foreach (List<PointF> l in w.Streams) PutLine(bw, l);
            bw.Write(w.Flow.Count);
            foreach (PointF[] l in w.Flow) PutLine(bw, l);
            bw.Write(w.FlowInfo.Count);
            foreach (var l in w.FlowInfo)
            {
                bw.Write(l.Length);
                foreach (var (edge, level, slope, flow, fill) in l)
                    foreach (float v in new[] { edge, level, slope, flow, fill }) bw.Write(v);
            }
            bw.Write(w.Falls.Count);
            foreach (var (a, b, c, d) in w.Falls) { bw.Write(a); bw.Write(b); bw.Write(c); bw.Write(d); }
            bw.Write(w.Mouths.Count);
            foreach (var (a, b, c, d) in w.Mouths) { bw.Write(a); bw.Write(b); bw.Write(c); bw.Write(d); }
            bw.Write(w.Trees.Length);
            foreach (Tree[] bucket in w.Trees)
            {
                bw.Write(bucket.Length);
                foreach (Tree t in bucket)
                {
                    bw.Write(t.X); bw.Write(t.Y); bw.Write(t.H); bw.Write(t.Type);
                    bw.Write(t.Clear); bw.Write(t.PathDx); bw.Write(t.PathDy);
                }
            }
        }

        private static World Load(BinaryReader br)
        {
            foreach (int v in new[] { Magic, Format, World.MapVersion, World.LooksVersion })
                if (br.ReadInt32() != v) throw new InvalidDataException("annen versjon");
            var w = new World(br.ReadInt32());
            Take(br, w.H); Take(br, w.G); Take(br, w.Rock); Take(br, w.Damp); Take(br, w.Tussock); Take(br, w.Scree);
            Take(br, w.WetD); Take(br, w.Sun); Take(br, w.Sky); Take(br, w.PathD); Take(br, w.PathK); Take(br, w.PathSeg);
            Take(br, w.JunctionD); Take(br, w.StreamD); Take(br, w.StreamCut); Take(br, w.StreamSeg); Take(br, w.Ford);
            w.Tex = new int[br.ReadInt32()];
            Take(br, w.Tex);
            w.Start = new PointF(br.ReadSingle(), br.ReadSingle());
            w.FixedStart = br.ReadBoolean();
            w.MinH = br.ReadSingle();
            w.MaxH = br.ReadSingle();
            w.DarkShare = br.ReadSingle();

            var table = new Feature[br.ReadInt32()];
            for (int i = 0; i < table.Length; i++)
            {
                var f = new Feature { Kind = (FeatureKind)br.ReadInt32() };
                f.X = br.ReadSingle(); f.Y = br.ReadSingle(); f.Size = br.ReadSingle(); f.Radius = br.ReadSingle();
                f.Angle = br.ReadSingle(); f.Length = br.ReadSingle(); f.FlagX = br.ReadSingle(); f.FlagY = br.ReadSingle();
                f.Lean = br.ReadSingle(); f.Seed = br.ReadInt32();
                f.Where = br.ReadString(); f.ThingNo = br.ReadString(); f.ThingEn = br.ReadString();
                f.AtNo = br.ReadString(); f.AtEn = br.ReadString();
                table[i] = f;
            }
            List<Feature> Features()
            {
                var l = new List<Feature>();
                for (int n = br.ReadInt32(); n > 0; n--) l.Add(table[br.ReadInt32()]);
                return l;
            }
            w.Features.AddRange(Features());
            w.Junctions.AddRange(Features());
            w.Boulders = Features().ToArray();

            for (int n = br.ReadInt32(); n > 0; n--) w.Paths.Add(new List<PointF>(TakeLine(br)));
            for (int n = br.ReadInt32(); n > 0; n--) w.PathKinds.Add((PathKind)br.ReadInt32());
            for (int n = br.ReadInt32(); n > 0; n--) w.Streams.Add(new List<PointF>(TakeLine(br)));
            for (int n = br.ReadInt32(); n > 0; n--) w.Flow.Add(TakeLine(br));
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                var l = new (float, float, float, float, float)[br.ReadInt32()];
                for (int i = 0; i < l.Length; i++)
                    l[i] = (br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                w.FlowInfo.Add(l);
            }
            for (int n = br.ReadInt32(); n > 0; n--) w.Falls.Add((br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
            for (int n = br.ReadInt32(); n > 0; n--) w.Mouths.Add((br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
            w.Trees = new Tree[br.ReadInt32()][];
            for (int b = 0; b < w.Trees.Length; b++)
            {
                var bucket = new Tree[br.ReadInt32()];
                for (int i = 0; i < bucket.Length; i++)
                    bucket[i] = new Tree
                    {
                        X = br.ReadSingle(), Y = br.ReadSingle(), H = br.ReadSingle(), Type = br.ReadByte(),
                        Clear = br.ReadSingle(), PathDx = br.ReadSingle(), PathDy = br.ReadSingle(),
                    };
                w.Trees[b] = bucket;
            }
            return w;
        }

        private static void Put<T>(BinaryWriter bw, T[] a) where T : struct => bw.Write(MemoryMarshal.AsBytes(a.AsSpan()));

        private static void Take<T>(BinaryReader br, T[] a) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(a.AsSpan());
            while (bytes.Length > 0)
            {
                int got = br.Read(bytes);
                if (got == 0) throw new EndOfStreamException();
                bytes = bytes.Slice(got);
            }
        }

        private static void PutLine(BinaryWriter bw, IList<PointF> line)
        {
            bw.Write(line.Count);
            foreach (PointF q in line) { bw.Write(q.X); bw.Write(q.Y); }
        }

        private static PointF[] TakeLine(BinaryReader br)
        {
            var line = new PointF[br.ReadInt32()];
            for (int i = 0; i < line.Length; i++) line[i] = new PointF(br.ReadSingle(), br.ReadSingle());
            return line;
        }
    }
}

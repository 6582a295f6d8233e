/*
 * Saves six ground byte arrays for one terrain key in a binary file and loads them back. Write
 * stores a version and size header, then each array as a length-prefixed block. It writes to a
 * .tmp file first, swaps it in, and then deletes other files for the same key. Read returns null
 * on any mismatch or read failure, which tells the caller to rebuild the pictures.
 */
using System;
using System.IO;
using UnityEngine;

namespace GameOrient
{
    public static class GroundCache
    {
        public sealed class Pictures
        {
            public byte[] Macro, Kinds, Forest, Heather, Marsh, Bare;
        }

        public const int Version = 1;

        /// <summary>
        /// The name includes the menu tag and the lighting flag, so toggling World.LightInTex
        /// points to a different file.
        /// </summary>
        private static string Name(string key) =>
            $"{Maps.MenuTag}bakke-{(World.LightInTex ? "lys" : "ulys")}-l6-c1-{key}.bin";

        public static Pictures Read(string dir, string key, int size)
        {
            string path = WorldCache.Existing(dir, Name(key));
            if (!File.Exists(path)) return null;
            try
            {
                using var br = new BinaryReader(new BufferedStream(File.OpenRead(path), 1 << 20));
                // A short read means the file is truncated, so it throws EndOfStreamException, an
                // IOException that the catch below turns into null.
                byte[] Next()
                {
                    int n = br.ReadInt32();
                    byte[] a = br.ReadBytes(n);
                    if (a.Length != n) throw new EndOfStreamException();
                    return a;
                }
                // With a different size, for example 512 stored when 1024 is requested, the file
                // is ignored.
                if (br.ReadInt32() != Version || br.ReadInt32() != size) return null;
                var p = new Pictures { Macro = Next(), Kinds = Next(), Forest = Next(), Heather = Next(), Marsh = Next(), Bare = Next() };
                // With size 256, Macro and Kinds must each be 256*256*4 = 262144 bytes.
                return p.Macro.Length == size * size * 4 && p.Kinds.Length == size * size * 4 ? p : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"GameOrient: kunne ikke lese de lagrede bakkebildene ({e.Message}); lager dem på nytt.");
                return null;
            }
        }

        public static void Write(string dir, string key, int size, Pictures p)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, Name(key));
                // Writing to .tmp first leaves the previous file untouched if the write fails.
                using (var bw = new BinaryWriter(new BufferedStream(File.Create(path + ".tmp"), 1 << 20)))
                {
                    bw.Write(Version);
                    bw.Write(size);
                    foreach (byte[] a in new[] { p.Macro, p.Kinds, p.Forest, p.Heather, p.Marsh, p.Bare })
                    {
                        bw.Write(a.Length);
                        bw.Write(a);
                    }
                }
                // File.Move throws if the target exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
                // Ta gamle inndelinger bort fra samme terreng.
                foreach (string stale in Directory.GetFiles(dir, "*bakke-*-" + key + ".bin"))
                    if (!string.Equals(Path.GetFileName(stale), Name(key), StringComparison.OrdinalIgnoreCase))
                        File.Delete(stale);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"GameOrient: kunne ikke lagre bakkebildene ({e.Message}).");
            }
        }
    }
}

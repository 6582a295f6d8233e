using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GameOrient
{
  /// <summary>
  /// Demo pictures, kept as JPEG files in the world cache and loaded once.
  /// </summary>
  public static class DemoPictures
  {
    public const int Width = 16, Height = 9;
    static readonly Dictionary<int, Texture2D> loaded = new Dictionary<int, Texture2D>();

    static string Name(int n) { return string.Format("demo-{0}.jpg", n); }

    public static string File(int n) => System.IO.Path.Combine(WorldCache.Folder(), Name(n));
    public static bool Has(int n) => System.IO.File.Exists(WorldCache.Existing(WorldCache.Folder(), Name(n)));

    public static Texture2D Get(int n)
    {
      // The null test catches a texture already destroyed, for example by Save.
      if (loaded.TryGetValue(n, out Texture2D text) && text != null) return text;
      string where = WorldCache.Existing(WorldCache.Folder(), Name(n));
      if (!System.IO.File.Exists(where)) return null;
      try
      {
        // The 2 × 2 size is replaced by the picture's own size when it loads.
        text = new Texture2D(2, 2, TextureFormat.RGB24, true)
        { name = "Demobilde " + n, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
        if (!ImageConversion.LoadImage(text, System.IO.File.ReadAllBytes(where))) return null;
        loaded[n] = text;
        return text;
      }
      catch (IOException) { return null; }
    }

    // The old one is destroyed and dropped from the cache, so the next Get loads the
    // picture saved here.
    public static void Save(int n, Texture2D screen)
    {
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File(n)));
      System.IO.File.WriteAllBytes(File(n), ImageConversion.EncodeToJPG(screen, 92));
      // Destroyed here so that replacing a picture does not keep the old texture in memory.
      if (loaded.TryGetValue(n, out Texture2D old) && old != null) Object.Destroy(old);
      loaded.Remove(n);
      Debug.Log(string.Format("GameOrient: demobilde {0} tatt ({1} × {2}): {3}", n, screen.width, screen.height, File(n)));
    }
  }
}

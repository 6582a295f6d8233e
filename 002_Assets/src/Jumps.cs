using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient {
  /// <summary>
  /// The developer's jumps to one kind of map feature: a spot to stand at by each feature of the
  /// kind, looking at it, handed out nearest first among those not visited yet.
  /// </summary>
  public sealed class Jumps {
    private const float EyeHeight = 1.75f;

    private readonly List<(Vector2 At, float Yaw, float Pitch)> spots;
    private readonly bool[] visited;

    private Jumps(string name, List<(Vector2 At, float Yaw, float Pitch)> spots) {
      this.Name = name;
      this.spots = spots;
      this.visited = new bool[spots.Count];
    }

    /// <summary>What the kind is called, in lower case.</summary>
    public string Name { get; }

    /// <summary>How many of the kind the map has.</summary>
    public int Count => this.spots.Count;

    /// <summary>How many of them have been jumped to in this round.</summary>
    public int Seen { get; private set; }

    /// <summary>
    /// The spot nearest <paramref name="from"/> not visited yet, now counted as visited; when all
    /// are visited, a new round begins. Null when the map has none of the kind.
    /// </summary>
    public (Vector2 At, float Yaw, float Pitch)? Next(Vector2 from) {
      if (this.spots.Count == 0) {
        return null;
      }

      if (this.Seen == this.spots.Count) {
        Array.Clear(this.visited, 0, this.visited.Length);
        this.Seen = 0;
      }

      var best = -1;
      var bestDistance = float.MaxValue;
      for (var i = 0; i < this.spots.Count; i++) {
        var distance = (this.spots[i].At - from).sqrMagnitude;
        if (!this.visited[i] && distance < bestDistance) {
          best = i;
          bestDistance = distance;
        }
      }

      this.visited[best] = true;
      this.Seen++;
      return this.spots[best];
    }

    /// <summary>
    /// The kinds in the order of the Ctrl keys (S, V, T, K, O, R, B, Y), then the stretches of
    /// rapids (Ctrl+F) and the kinds reached from the menu only. <paramref name="pondShores"/> are
    /// spots just south of each pond.
    /// </summary>
    public static Jumps[] Make(World w, List<Vector2> pondShores) {
      var ponds = new List<(Vector2, float, float)>();
      foreach (var shore in pondShores) {
        ponds.Add(Look(w, shore, shore + new Vector2(0f, -25f)));
      }

      return new[] {
          Around(w, "stup", Features(w, FeatureKind.Cliff, 12f)),
          Around(w, "veikryss", Junctions(w)),
          new Jumps("tjern", ponds),
          Around(w, "kolle", Features(w, FeatureKind.Knoll, 20f)),
          Around(w, "søkk", Features(w, FeatureKind.Reentrant, 20f)),
          Around(w, "steinur", Patches(w, i => w.Scree[i] > 127, 50)),
          Around(w, "bru", Bridges(w)),
          Around(w, "myr", Patches(w, i => w.G[i] == Ground.Marsh, 100)),
          Around(w, "stryk", Rapids(w)),
          Around(w, "stein", Features(w, FeatureKind.Boulder, 8f)),
          Around(w, "grop", Features(w, FeatureKind.Depression, 15f)),
          Around(w, "bart fjell", Patches(w, i => w.Rock[i] > 85, 100)),
      };
    }

    /// <summary>
    /// The spots for the targets: each stands the given reach from its target on the given side,
    /// or further out or on another side where that is in water; a target with no dry spot near
    /// it is left out.
    /// </summary>
    private static Jumps Around(World w, string name,
        IEnumerable<(Vector2 Target, Vector2 Side, float Reach, float Lift)> targets) {
      var spots = new List<(Vector2, float, float)>();
      foreach (var (target, side, reach, lift) in targets) {
        var stand = Dry(w, target, side, reach);
        if (stand != null) {
          spots.Add(Look(w, stand.Value, target, lift));
        }
      }

      return new Jumps(name, spots);
    }

    private static Vector2? Dry(World w, Vector2 target, Vector2 side, float reach) {
      for (var turn = 0; turn < 4; turn++) {
        for (var far = reach; far <= reach + 40f; far += 5f) {
          var at = target + side * far;
          if (at.x >= 2f && at.y >= 2f && at.x <= w.Size - 3f && at.y <= w.Size - 3f &&
              !w.IsWater(at.x, at.y)) {
            return at;
          }
        }

        side = new Vector2(-side.y, side.x);
      }

      return null;
    }

    /// <summary>
    /// Standing at <paramref name="stand"/> with the eye turned on <paramref name="target"/>,
    /// <paramref name="lift"/> metres over the ground there.
    /// </summary>
    private static (Vector2, float, float) Look(World w, Vector2 stand, Vector2 target, float lift = 0f) {
      var dx = target.x - stand.x;
      var dy = target.y - stand.y;
      var yaw = (Mathf.Atan2(dx, -dy) * Mathf.Rad2Deg + 360f) % 360f;
      var rise = w.Height(target.x, target.y) + lift - (w.Height(stand.x, stand.y) + EyeHeight);
      var pitch = Mathf.Clamp(Mathf.Atan2(rise, Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy))) *
                              Mathf.Rad2Deg, -35f, 35f);
      return (stand, yaw, pitch);
    }

    /// <summary>The side a flag sits on, else the south.</summary>
    private static Vector2 Side(float x, float y, float flagX, float flagY) {
      var side = new Vector2(flagX - x, flagY - y);
      return side.sqrMagnitude > 0.25f ? side.normalized : new Vector2(0f, 1f);
    }

    private static IEnumerable<(Vector2, Vector2, float, float)> Features(World w, FeatureKind kind, float reach) {
      foreach (var f in w.Features) {
        if (f.Kind == kind) {
          yield return (new Vector2(f.X, f.Y), Side(f.X, f.Y, f.FlagX, f.FlagY), reach + f.Radius, 0f);
        }
      }
    }

    private static IEnumerable<(Vector2, Vector2, float, float)> Junctions(World w) {
      foreach (var j in w.Junctions) {
        yield return (new Vector2(j.X, j.Y), new Vector2(0f, 1f), 10f, 0f);
      }
    }

    /// <summary>Each bridge seen along its way, from 10 m before its first end, looking at its deck.</summary>
    private static IEnumerable<(Vector2, Vector2, float, float)> Bridges(World w) {
      foreach (var b in w.Bridges) {
        var a = new Vector2(b.A.X, b.A.Y);
        var along = new Vector2(b.B.X, b.B.Y) - a;
        var middle = a + along * 0.5f;
        yield return (middle, -along.normalized, along.magnitude * 0.5f + 10f,
            (b.HA + b.HB) * 0.5f - w.Height(middle.x, middle.y));
      }
    }

    /// <summary>Each stretch of rapids seen from the bank, across the fall of the ground.</summary>
    private static IEnumerable<(Vector2, Vector2, float, float)> Rapids(World w) {
      foreach (var (x, y, _, width) in w.Falls) {
        var down = new Vector2(w.Height(x - 3f, y) - w.Height(x + 3f, y),
            w.Height(x, y - 3f) - w.Height(x, y + 3f));
        var across = down.sqrMagnitude > 0f ? new Vector2(-down.y, down.x).normalized : new Vector2(0f, 1f);
        yield return (new Vector2(x, y), across, width * 0.5f + 8f, 0f);
      }
    }

    /// <summary>
    /// The middle of each patch of at least <paramref name="least"/> cells where
    /// <paramref name="inside"/> holds, seen from beyond its south edge.
    /// </summary>
    private static IEnumerable<(Vector2, Vector2, float, float)> Patches(World w, Func<int, bool> inside,
        int least) {
      var size = w.Size;
      var found = new bool[size * size];
      var stack = new Stack<int>();
      var patches = new List<(Vector2, Vector2, float, float)>();
      for (var i = 0; i < size * size; i++) {
        if (found[i] || !inside(i)) {
          continue;
        }

        long sumX = 0;
        long sumY = 0;
        var count = 0;
        found[i] = true;
        stack.Push(i);
        while (stack.Count > 0) {
          var cell = stack.Pop();
          var cx = cell % size;
          sumX += cx;
          sumY += cell / size;
          count++;
          foreach (var n in new[] { cell - 1, cell + 1, cell - size, cell + size }) {
            if (n >= 0 && n < size * size && Math.Abs(n % size - cx) <= 1 && !found[n] && inside(n)) {
              found[n] = true;
              stack.Push(n);
            }
          }
        }

        if (count >= least) {
          patches.Add((new Vector2(sumX / (float)count + 0.5f, sumY / (float)count + 0.5f),
              new Vector2(0f, 1f), Mathf.Sqrt(count / Mathf.PI) + 5f, 0f));
        }
      }

      return patches;
    }
  }
}

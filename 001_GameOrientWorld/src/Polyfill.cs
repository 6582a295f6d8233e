// Conveniences and compiler attributes that plain netstandard2.1 lacks, consolidated in one file so the
// rest of the code reads naturally.
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GameOrient
{
    /// <summary>Static convenience wrapper around System.MathF.</summary>
    internal static class MathF
    {
        public const float PI = 3.1415926535897931F;
        public const float Tau = 6.2831853071795862F;

        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Abs(float x) => System.MathF.Abs(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Atan(float x) => System.MathF.Atan(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Atan2(float y, float x) => System.MathF.Atan2(y, x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Ceiling(float x) => System.MathF.Ceiling(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Cos(float x) => System.MathF.Cos(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Exp(float x) => System.MathF.Exp(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Floor(float x) => System.MathF.Floor(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float IEEERemainder(float x, float y) => System.MathF.IEEERemainder(x, y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Log(float x) => System.MathF.Log(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Log(float x, float b) => System.MathF.Log(x, b);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Max(float a, float b) => System.MathF.Max(a, b);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Min(float a, float b) => System.MathF.Min(a, b);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Pow(float x, float y) => System.MathF.Pow(x, y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Round(float x) => System.MathF.Round(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Sin(float x) => System.MathF.Sin(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Sqrt(float x) => System.MathF.Sqrt(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Tan(float x) => System.MathF.Tan(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static int Sign(float x) => System.MathF.Sign(x);
    }

    /// <summary>Helpers missing from the simpler array overloads.</summary>
    internal static class Array
    {
        public static int IndexOf<T>(T[] a, T value) => System.Array.IndexOf(a, value);

        public static T[] Empty<T>() => System.Array.Empty<T>();

        public static void Clear<T>(T[] a) => System.Array.Clear(a, 0, a.Length);
        public static void Fill<T>(T[] a, T value) => System.Array.Fill(a, value);
        public static void Fill<T>(T[] a, T value, int start, int count) => System.Array.Fill(a, value, start, count);

        public static void Sort<T>(T[] a) => System.Array.Sort(a);
    }

    /// <summary>Minimal slice of System.Enum with a typed GetValues. An alias (<c>ReEntrant = Reentrant</c>) is no value
    /// of its own: GetValues holds each value once, and GetName gives the name declared first, never the alias after it.</summary>
    internal static class Enum
    {
        public static T[] GetValues<T>() where T : struct, System.Enum => ((T[])System.Enum.GetValues(typeof(T))).Distinct().ToArray();

        public static string GetName<T>(T value) where T : struct, System.Enum
        {
            foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken))
                if (value.Equals(f.GetValue(null))) return f.Name;
            return value.ToString();
        }
    }

    /// <summary>A 4-ary min-heap priority queue.</summary>
    internal sealed class PriorityQueue<TElement, TPriority>
    {
        private const int Arity = 4, Log2Arity = 2;
        private (TElement Element, TPriority Priority)[] nodes = new (TElement, TPriority)[16];
        readonly System.Collections.Generic.Comparer<TPriority> comparer = System.Collections.Generic.Comparer<TPriority>.Default;

        public int Count { get { return size; } }
        int size;

        public void Enqueue(TElement element, TPriority priority)
        {
            if (size == nodes.Length)
                System.Array.Resize(ref nodes, nodes.Length * 2);
            MoveUp((element, priority), size++);
        }

        public bool TryDequeue(out TElement element, out TPriority priority)
        {
            if (size == 0)
            {
                element = default!; priority = default!;
                return false;
            }
            var root = nodes[0];
            element = root.Element; priority = root.Priority;
            if (--size > 0)
                MoveDown(nodes[size], 0);
            nodes[size] = default;
            return true;
        }

        public TElement Dequeue()
        {
            TElement e; TPriority p;
            if (!TryDequeue(out e, out p))
                throw new System.InvalidOperationException("The queue is empty.");
            return e;
        }

        public void Clear()
        {
            System.Array.Clear(nodes, 0, size);
            size = 0;
        }

        void MoveUp((TElement Element, TPriority Priority) node, int index)
        {
            int o;
            while (index > 0)
            {
                o = (index - 1) >> Log2Arity;
                var p = nodes[o];
                if (comparer.Compare(node.Priority, p.Priority) >= 0) break;
                nodes[index] = p; index = o;
            }
            nodes[index] = node;
        }

        void MoveDown((TElement Element, TPriority Priority) node, int index)
        {
            int ci;
            while ((ci = (index << Log2Arity) + 1) < size)
            {
                var smallest = nodes[ci]; int si = ci, lim = Math.Min(ci + Arity, size);
                while (++ci < lim)
                {
                    var c = nodes[ci];
                    if (comparer.Compare(c.Priority, smallest.Priority) < 0) { smallest = c; si = ci; }
                }
                if (comparer.Compare(node.Priority, smallest.Priority) <= 0) break;
                nodes[index] = smallest; index = si;
            }
            nodes[index] = node;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks init-only setters, for records and <c>init</c>; netstandard2.1 lacks it.</summary>
    internal static class IsExternalInit { }
    /// <summary>Local copies of the compiler attributes for required members, which netstandard2.1 lacks.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Struct, Inherited=false)]
    internal sealed class RequiredMemberAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All, Inherited=false, AllowMultiple=true)]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        public CompilerFeatureRequiredAttribute(string featureName) => FeatureName = featureName;
        public string FeatureName { get; }
        public bool IsOptional { get; init; }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Constructor, Inherited=false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute { }
}

// Stand-in for Unity's rendering types (Camera, Light, RenderSettings, Renderer, MeshRenderer, MeshFilter, Mesh,
// Material, MaterialPropertyBlock, Shader, ComputeShader, ComputeBuffer, Graphics, GL, SystemInfo, FrameTiming,
// GarbageCollector, DynamicGI, LightProbeProxyVolume), written from the game's call sites. There is no graphics
// card here: these keep what is set and draw nothing. The camera's screen mapping is plain perspective.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }

        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        float? setAspect;

        public Camera() => all.Add(this);

        /// <summary>The first camera that is still there and enabled.</summary>
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                return all.FirstOrDefault(c => c.isActiveAndEnabled);
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>Width over height: the screen's unless set.</summary>
        public float aspect
        {
            get => setAspect ?? pixelWidth / (float)pixelHeight;
            set => setAspect = value;
        }

        public static float VerticalToHorizontalFieldOfView(float v, float a) =>
            2f * Mathf.Atan(Mathf.Tan(v * 0.5f * Mathf.Deg2Rad) * a) * Mathf.Rad2Deg;

        /// <summary>Pixels from the bottom left, and z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Quaternion r = transform.rotation;
            Vector3 d = p - transform.position;
            float z = Vector3.Dot(d, r * new Vector3(0f, 0f, 1f));
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = Vector3.Dot(d, r * Vector3.right) / (z * t * aspect);
            float y = Vector3.Dot(d, r * Vector3.up) / (z * t);
            return new Vector3((x * 0.5f + 0.5f) * pixelWidth, (y * 0.5f + 0.5f) * pixelHeight, z);
        }

        /// <summary>The ray from the near plane through a screen point.</summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            Quaternion r = transform.rotation;
            Vector3 forward = r * new Vector3(0f, 0f, 1f);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 through = forward + r * Vector3.right * ((p.x / pixelWidth * 2f - 1f) * t * aspect)
                                      + r * Vector3.up * ((p.y / pixelHeight * 2f - 1f) * t);
            return new Ray(transform.position + through * nearClipPlane, through.normalized);
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>The first of the shared materials.</summary>
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A mesh that keeps its vertices, attributes and sub-meshes as set.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[][] subs = { new int[0] };
        internal readonly Dictionary<int, Array> uvs = new Dictionary<int, Array>();
        internal Vector3[] normals;
        internal Vector4[] tangents;

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Color[] colors { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => verts = (Vector3[])value.Clone();
        }

        /// <summary>The indices of all sub-meshes; set, it makes one sub-mesh.</summary>
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set => subs = new[] { (int[])value.Clone() };
        }

        public Vector2[] uv
        {
            get => uvs.TryGetValue(0, out Array a) ? (Vector2[])a : new Vector2[0];
            set => uvs[0] = (Vector2[])value.Clone();
        }

        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                int had = subs.Length;
                Array.Resize(ref subs, value);
                for (int i = had; i < value; i++) subs[i] = new int[0];
            }
        }

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetVertices(Vector3[] v) => verts = (Vector3[])v.Clone();
        public void SetUVs(int ch, List<Vector2> u) => uvs[ch] = u.ToArray();
        public void SetUVs(int ch, Vector4[] u) => uvs[ch] = (Vector4[])u.Clone();
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true);

        public void SetTriangles(int[] t, int sub, bool calc)
        {
            subs[sub] = (int[])t.Clone();
            if (calc) RecalculateBounds();
        }

        public uint GetIndexCount(int s) => (uint)subs[s].Length;
        public uint GetIndexStart(int s) => (uint)subs.Take(s).Sum(x => x.Length);
        public uint GetBaseVertex(int s) => 0;

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            float x0 = float.MaxValue, y0 = float.MaxValue, z0 = float.MaxValue;
            float x1 = float.MinValue, y1 = float.MinValue, z1 = float.MinValue;
            foreach (Vector3 v in verts)
            {
                x0 = Math.Min(x0, v.x); y0 = Math.Min(y0, v.y); z0 = Math.Min(z0, v.z);
                x1 = Math.Max(x1, v.x); y1 = Math.Max(y1, v.y); z1 = Math.Max(z1, v.z);
            }
            bounds = new Bounds(new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, y1 - y0, z1 - z0));
        }
    }

    /// <summary>A shader by name; nothing compiles or runs here.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        /// <summary>The shader of that name, made the first time it is asked for; never null.</summary>
        public static Shader Find(string n)
        {
            if (!found.TryGetValue(n, out Shader s)) found[n] = s = new Shader { name = n };
            return s;
        }

        /// <summary>The same id for the same name, as long as the program runs.</summary>
        public static int PropertyToID(string n)
        {
            if (!ids.TryGetValue(n, out int id)) ids[n] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(string n, float v) => globals[PropertyToID(n)] = v;
        public static float GetGlobalFloat(string n) => globals.TryGetValue(PropertyToID(n), out object v) && v is float f ? f : 0f;
        public static void SetGlobalVector(int n, Vector4 v) => globals[n] = v;
        public static void SetGlobalVector(string n, Vector4 v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalVectorArray(string n, Vector4[] v) => globals[PropertyToID(n)] = (Vector4[])v.Clone();
        public static void SetGlobalBuffer(string n, ComputeBuffer b) => globals[PropertyToID(n)] = b;
        public static void SetGlobalTexture(int n, Texture v) => globals[n] = v;
        public static void SetGlobalTexture(string n, Texture v) => globals[PropertyToID(n)] = v;
    }

    /// <summary>A material: its shader and the properties set on it.</summary>
    public class Material : Object
    {
        internal Shader shader;
        readonly Dictionary<string, object> props;
        internal readonly HashSet<string> keywords;
        internal readonly Dictionary<string, string> tags;

        public Material(Shader s)
        {
            shader = s;
            props = new Dictionary<string, object>();
            keywords = new HashSet<string>();
            tags = new Dictionary<string, string>();
        }

        public Material(Material m)
        {
            shader = m.shader;
            name = m.name;
            props = new Dictionary<string, object>(m.props);
            keywords = new HashSet<string>(m.keywords);
            tags = new Dictionary<string, string>(m.tags);
            renderQueue = m.renderQueue;
            enableInstancing = m.enableInstancing;
        }

        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        /// <summary>The texture "_MainTex".</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public void SetFloat(string n, float v) => props[n] = v;
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => props[n] = (Vector4[])v.Clone();
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => props.TryGetValue(n, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void SetOverrideTag(string t, string v) => tags[t] = v;

        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (KeyValuePair<string, object> p in m.props) props[p.Key] = p.Value;
        }

        /// <summary>Readies the pass for GL drawing, which draws nothing here.</summary>
        public bool SetPass(int p) => true;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public void SetFloat(string n, float v) => props[n] = v;
        public void SetBuffer(string n, ComputeBuffer v) => props[n] = v;
    }

    public class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public int FindKernel(string n)
        {
            if (!kernels.Contains(n)) kernels.Add(n);
            return kernels.IndexOf(n);
        }

        public void SetInt(string n, int v) => props[n] = v;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => props[n] = (Vector4[])v.Clone();
        public void SetBuffer(int k, string n, ComputeBuffer b) => props[k + "/" + n] = b;
        public void SetTexture(int k, string n, Texture t) => props[k + "/" + n] = t;

        /// <summary>Runs nothing: there is no graphics card.</summary>
        public void Dispatch(int k, int x, int y, int z) { }
    }

    public enum ComputeBufferType { Default, IndirectArguments }

    /// <summary>A buffer of count elements of stride bytes; keeps the last data given to it.</summary>
    public class ComputeBuffer
    {
        internal readonly int count, stride;
        internal readonly ComputeBufferType type;
        internal object data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType t)
        {
            this.count = count;
            this.stride = stride;
            type = t;
        }

        public void SetData(Array d) => data = d.Clone();
        public void SetData<T>(List<T> d) => data = d.ToArray();

        /// <summary>Copies c elements from the array's element a to the buffer's element b.</summary>
        public void SetData(Array d, int a, int b, int c)
        {
            if (!(data is Array held) || held.Length < b + c) data = held = Array.CreateInstance(d.GetType().GetElementType(), Math.Max(count, b + c));
            Array.Copy(d, a, held, b, c);
        }

        public void Release() => data = null;
    }

    public class LightProbeProxyVolume : Behaviour { }

    /// <summary>Draws nothing: there is no graphics card.</summary>
    public static class Graphics
    {
        public static void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int layer) { }

        public static void DrawMeshInstancedProcedural(Mesh m, int sub, Material mat, Bounds b, int count, MaterialPropertyBlock p = null,
            ShadowCastingMode c = ShadowCastingMode.On, bool r = true, int layer = 0, Camera cam = null,
            LightProbeUsage lpu = LightProbeUsage.BlendProbes, LightProbeProxyVolume lppv = null) { }

        public static void DrawMeshInstancedIndirect(Mesh m, int sub, Material mat, Bounds b, ComputeBuffer args, int argsOffset = 0,
            MaterialPropertyBlock p = null, ShadowCastingMode c = ShadowCastingMode.On, bool r = true, int layer = 0, Camera cam = null,
            LightProbeUsage lpu = LightProbeUsage.BlendProbes, LightProbeProxyVolume lppv = null) { }

        public static void Blit(Texture s, RenderTexture d) { }
    }

    /// <summary>Immediate-mode drawing; draws nothing here.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void Begin(int m) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void LoadPixelMatrix(float l, float r, float b, float t) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    /// <summary>The machine as the game sees it: no graphics card.</summary>
    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static int graphicsMemorySize => 0;
        public static int maxTextureSize => 16384;
        public static string graphicsDeviceName => "None";
        public static string graphicsDeviceVendor => "None";
    }

    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    /// <summary>No graphics card, so no GPU timings: none are ever ready.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint n, FrameTiming[] t) => 0;
    }

    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }
}

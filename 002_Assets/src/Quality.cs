/*
 * Keeps three fixed graphics presets and applies the chosen one to the active URP asset, the sun
 * and the camera. Now reads the level from PlayerPrefs once, falling back to a suggestion based on
 * the GPU, and caches it. The first Apply saves the asset's own values so Restore can put them
 * back when the application quits. Flying and ViewShadows widen the shadow distance for a while,
 * and turning them off calls Apply(null), which reuses the last camera. All of this runs only
 * after Apply has been called at least once.
 */
namespace GameOrient
{
    using System;
    using System.Text.RegularExpressions;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;

    /// <summary>
    /// Grafikk på tre nivåer, med forslag ut fra skjermkortet.
    /// Nivået styrer oppløsning, skygger, skygge i kroker, speiling i vannet, krattet og plantene og trærne.
    /// </summary>
    public static partial class Quality
    {
        public const Level Default = Level.Medium;

        /// <summary>
        /// The numeric values serve as indices into Sets and Names and as the stored preference, so
        /// Low, Medium and High must keep the order 0 to 2.
        /// </summary>
        public enum Level
        {
            Low = 0,
            Medium = 1,
            High = 2,
        }

        /// <summary>
        /// A value of -1 means the level has not yet been read from PlayerPrefs.
        /// </summary>
        private static int now = -1;
        /// <summary>
        /// A value of -1 means the GPU has not been checked yet, 1 means weak and 0 means not weak.
        /// </summary>
        private static int weak = -1;
        /// <summary>
        /// Holds the asset's original MSAA sample count once Apply has saved it, for Restore.
        /// </summary>
        private static int msaa = 1;

        /// <summary>Det som hører til, av ordnede tall og bryttere.</summary>
        public readonly struct Set
        {
            /// <summary>
            /// ShadowDistance and Cascades are copied straight onto the URP asset, and RenderScale
            /// below 1 also switches on FSR upscaling in Apply.
            /// </summary>
            public readonly float RenderScale, ShadowDistance;
            public readonly int Cascades, ShadowMap;
            public readonly bool SoftShadows, Ssao, Mirror;
            /// <summary>
            /// Bushes and Plants are shares between 0.4 and 1, matching the percentages that Help
            /// shows for each level.
            /// </summary>
            public readonly float TreeNear, TreeMid, Bushes;
            public readonly bool BushShadows;
            public readonly float Plants, PlantReach;

            public Set(
                float renderScale, float shadowDistance, int cascades, int shadowMap,
                bool soft, bool ssao, bool mirror, float treeNear, float treeMid,
                float bushes, bool bushShadows, float plants, float plantReach)
            {
                RenderScale = renderScale;     ShadowDistance = shadowDistance;
                Cascades = cascades;           ShadowMap = shadowMap;
                SoftShadows = soft;            Ssao = ssao;
                Mirror = mirror;
                TreeNear = treeNear;           TreeMid = treeMid;
                Bushes = bushes;               BushShadows = bushShadows;
                Plants = plants;
                PlantReach = plantReach;
            }
        }

        /// <summary>
        /// Indexed by (int)Level. Only Medium and High enable SSAO, water mirroring and bush
        /// shadows, and only High gets soft shadows and four cascades.
        /// </summary>
        private static readonly Set[] Sets =
        {
            //  oppl  lang skygg hjul soft ao    speil  nær   midt kratt kskygg plant rekkv.
            new Set(0.6f,  50f, 2, 1024, false, false, false, 60f,  250f, 0.4f, false, 0.4f, 35f),
            new Set(0.8f,  80f, 2, 2048, false, true,  true,  100f, 400f, 0.7f, true,  0.7f, 90f),
            new Set(1f,   110f, 4, 2048, true,  true,  true,  140f, 550f, 1f,   true,  1f,   130f),
        };

        /// <summary>
        /// Builds a new array on every call, in the same order as Level, and falls back to
        /// Norwegian when neither English nor Swedish is set.
        /// </summary>
        public static string[] Names => Lang.English ? new[] { "Low", "Medium", "High" }
            : Lang.Swedish ? new[] { "Låg", "Medel", "Hög" } : new[] { "Lav", "Middels", "Høy" };

        /// <summary>Om skjermkortet er svakt: integrert grafikk, programvaregjengivelse eller lite minne.</summary>
        public static bool WeakGpu
        {
            get
            {
                // The result is cached in weak after the first check, so SystemInfo is read only
                // once per run.
                if (weak >= 0) return weak == 1;
                string vendor = (SystemInfo.graphicsDeviceVendor ?? "").ToLowerInvariant();
                string name = (SystemInfo.graphicsDeviceName ?? "").ToLowerInvariant();
                bool intel = vendor.Contains("intel") || name.Contains("intel");
                // Matches Intel Arc discrete names: "intel(r) arc(tm) a770" matches at "arc(tm)
                // a7", so that card is not counted as weak Intel graphics.
                bool discrete = Regex.IsMatch(name, @"arc(\(tm\))?\s+[ab]\d");
                bool iGPU = name.Contains("radeon(tm) graphics") || name.Contains("radeon graphics")
                         || (name.Contains("vega") && !name.Contains("rx") && !name.Contains("frontier"));
                bool soft = name.Contains("basic render") || name.Contains("llvmpipe") || name.Contains("swiftshader");
                // Zero or a negative value is treated as unknown and does not count as low memory.
                int mem = SystemInfo.graphicsMemorySize; // megabyte
                // && binds tighter than ||, so Intel counts as weak only when it is not Arc. A
                // 1024 MB card is weak whatever its vendor.
                weak = (intel && !discrete || iGPU
                    || soft || (mem > 0 && mem < 1500)) ? 1 : 0;
                return weak == 1;
            }
        }

        /// <summary>Forslag ut fra maskinen.</summary>
        public static Level Suggested => WeakGpu ? Level.Low : Level.Medium;

        /// <summary>Det valgte, lagret i PlayerPrefs.</summary>
        public static Level Now
        {
            get
            {
                // On first read, the stored value or the suggestion is clamped to 0..2, so a
                // stored 5 becomes High.
                if (now < 0) now = Mathf.Clamp(PlayerPrefs.GetInt(Key, (int)Suggested), (int)Level.Low, (int)Level.High);
                return (Level)now;
            }
            // Stores and saves at once but does not call Apply, so a caller must apply the change
            // itself.
            set { now = (int)value; PlayerPrefs.SetInt(Key, now); PlayerPrefs.Save(); }
        }

        public static Set Current => Sets[(int)Now];

        /// <summary>Terrenget i meter, ut fra nivået.</summary>
        public static (float near, float radius) GroundDetail
        {
            // Returns a near and outer radius pair for each level, with High as the fallback arm.
            get => Now switch
            {
                Level.Low => (35f, 140f),
                Level.Medium => (60f, 200f),
                _ => (80f, 300f),
            };
        }

        /// <summary>Sidekanten i piksler på dronebildet.</summary>
        public static int DroneSide => Now switch { Level.Low => 450, Level.Medium => 600, _ => 760 };

        /// <summary>Setningen under glidebryteren.</summary>
        public static string Help(Level l) => l switch
        {
            Level.High => Lang.T("Alt fullt ut, som spillet er laget: for et kraftig skjermkort.", "Everything in full, as the game is made: for a powerful graphics card.", "Allt fullt ut, som spelet är gjort: för ett kraftfullt grafikkort."),
            Level.Medium => Lang.T("80 % oppløsning skalert opp, kortere og harde skygger, 70 % av krattet og plantene, enklere trær litt nærmere, dronebildet i kartmenyen litt mindre.", "80 % resolution scaled up, shorter and hard shadows, 70 % of the bushes and plants, simpler trees a little closer, the drone view in the map menu a little smaller.", "80 % upplösning uppskalad, kortare och hårda skuggor, 70 % av snåren och växterna, enklare träd lite närmare, drönarbilden i kartmenyn lite mindre."),
            _ => Lang.T("60 % oppløsning skalert opp, korte skygger, ingen skygge i kroker eller speiling i vannet, 40 % av krattet og plantene, enklere trær nær, dronebildet i kartmenyen mindre. For eldre og bærbare maskiner.", "60 % resolution scaled up, short shadows, no shading in corners or reflections in the water, 40 % of the bushes and plants, simpler trees close by, the drone view in the map menu smaller. For older computers and laptops.", "60 % upplösning uppskalad, korta skuggor, ingen skugga i hörn eller spegling i vattnet, 40 % av snåren och växterna, enklare träd nära, drönarbilden i kartmenyn mindre. För äldre och bärbara datorer."),
        };

        /// <summary>
        /// Runs at startup before scenes load and clears the cached level and the saved flag. The
        /// next Apply then reads the preference again and takes a fresh snapshot of the asset.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { saved = false; now = -1; }

        private static UniversalRenderPipelineAsset Pipeline => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        private static bool saved;
        private static float renderScale, shadowDistance, border;
        private static int cascades, shadowMap;
        private static UpscalingFilterSelection upscaling;
        private static bool ssaoWas;
        private static Camera lastCam;

        /// <summary>Setter nivået på renderpipelinen, solen og kameraet.</summary>
        public static void Apply(Camera cam)
        {
            // A null camera reuses the last one given, which lets Flying and ViewShadows restore
            // the level through Apply(null).
            if (cam != null) lastCam = cam; else cam = lastCam;
            Set s = Current;
            UniversalRenderPipelineAsset asset = Pipeline;
            if (asset != null)
            {
                ScriptableRendererFeature ao = Ssao(asset);
                // Snapshots the asset's own values only on the first call, so later Apply, Flying
                // or ViewShadows changes never overwrite what Restore puts back.
                if (!saved)
                {
                    saved = true;
                    renderScale = asset.renderScale;  upscaling = asset.upscalingFilter;
                    shadowDistance = asset.shadowDistance;  cascades = asset.shadowCascadeCount;
                    border = asset.cascadeBorder;
                    msaa = asset.msaaSampleCount;
                    // With no SSAO feature found, ssaoWas stays true.
                    shadowMap = asset.mainLightShadowmapResolution;  ssaoWas = ao == null || ao.isActive;
                    Application.quitting += Restore;
                }
                // FSR is chosen only when scaling down: Low at 0.6 gets FSR, while High at 1 gets
                // the asset's original filter back.
                asset.renderScale = s.RenderScale;  asset.upscalingFilter = s.RenderScale < 1f ? UpscalingFilterSelection.FSR : upscaling;
                asset.shadowDistance = s.ShadowDistance;  asset.shadowCascadeCount = s.Cascades;
                // The cascade border is the same 0.25 at every level.
                asset.cascadeBorder = 0.25f;
                asset.mainLightShadowmapResolution = s.ShadowMap;
                ao?.SetActive(s.Ssao);
                // MSAA comes from Now, not from the Set: 4 on High, 2 on Medium and 1 on Low.
                asset.msaaSampleCount = Now == Level.High ? 4 : (Now == Level.Medium ? 2 : 1);
            }
            // Set to 1 only on Medium and High, and only when a URP asset is active.
            Shader.SetGlobalFloat("_A2C", Now != Level.Low && asset != null ? 1f : 0f);
            Light sun = RenderSettings.sun;
            // Switches only between soft and hard shadows, so a sun with shadows turned off stays
            // off.
            if (sun != null && sun.shadows != LightShadows.None)
                sun.shadows = s.SoftShadows ? LightShadows.Soft : LightShadows.Hard;
            // The color texture is requested only when mirroring is on, and _NoMirror gives
            // shaders the inverse flag.
            if (cam != null)
                cam.GetUniversalAdditionalCameraData().requiresColorTexture = s.Mirror;
            Shader.SetGlobalFloat("_NoMirror", s.Mirror ? 0f : 1f);
        }

        // Lengre skygger mens man flyr; av igjen gir nivåets egne.
        public static void Flying(bool on)
        {
            var asset = Pipeline;
            // Does nothing until Apply has saved the asset values. Turning it off reapplies every
            // setting of the level.
            if (asset == null || !saved) return;
            if (!on) { Apply(null); return; }
            // While flying, distance is 500, 900 or 1400 by level, and Low keeps two cascades.
            asset.shadowDistance = Now == Level.Low ? 500f : (Now == Level.Medium ? 900f : 1400f);
            asset.shadowCascadeCount = Now == Level.Low ? 2 : 4;
        }

        // Minst denne skyggevidden i utsikten; av igjen gir nivåets egne.
        public static void ViewShadows(bool on)
        {
            var asset = Pipeline;
            if (asset == null || !saved) return;
            if (!on) { Apply(null); return; }
            // Takes the larger value: on Low, max(50, 150) gives 150, and on High, max(110, 600)
            // gives 600.
            asset.shadowDistance = Mathf.Max(Current.ShadowDistance, Now == Level.Low ? 150f : (Now == Level.Medium ? 350f : 600f));
        }

        private static void Restore()
        {
            // Unsubscribes first so the handler runs only once per subscription.
            Application.quitting -= Restore;
            var asset = Pipeline;
            if (!saved || asset == null) return;
            asset.renderScale = renderScale;  asset.shadowDistance = shadowDistance;
            asset.shadowCascadeCount = cascades;
            asset.mainLightShadowmapResolution = shadowMap;
            asset.upscalingFilter = upscaling;  asset.msaaSampleCount = msaa;
            asset.cascadeBorder = border;
            Ssao(asset)?.SetActive(ssaoWas);
            // Clearing the flag lets a later Apply take a new snapshot.
            saved = false;
        }

        /// <summary>
        /// Skygge i kroker: SSAO-trinnet i pipelinens renderere, eller null når ingen har det.
        /// Listen over renderere er ikke offentlig i URP, så den leses med refleksjon.
        /// </summary>
        private static ScriptableRendererFeature Ssao(UniversalRenderPipelineAsset asset)
        {
            const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reads the private renderer list by reflection and returns null when the field is
            // missing or not enumerable.
            if (!(typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList", Hidden)?.GetValue(asset) is System.Collections.IEnumerable renderers))
                return null;
            foreach (object data in renderers)
            {
                // Skips null entries and renderer data without a readable rendererFeatures list.
                if (data?.GetType().GetProperty("rendererFeatures")?.GetValue(data) is not System.Collections.IEnumerable features) continue;
                foreach (object f in features)
                    if (f is ScriptableRendererFeature feature && f.GetType().Name == "ScreenSpaceAmbientOcclusion") return feature;
            }
            return null;
        }

        /// <summary>
        /// PlayerPrefs key under which the level is stored as an int.
        /// </summary>
        private const string Key = "GameOrient.Grafikk";
    }
}

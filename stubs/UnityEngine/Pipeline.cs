// Stand-in for Unity's render pipeline types: UnityEngine.Rendering (GraphicsSettings, IndexFormat, LightProbeUsage,
// ShadowCastingMode, Volume, VolumeComponent, VolumeParameter, VolumeProfile) and UnityEngine.Rendering.Universal
// (URP: CameraExtensions, ColorAdjustments, PaniniProjection, ScriptableRendererFeature, UniversalAdditionalCameraData,
// UniversalRenderPipelineAsset, UpscalingFilterSelection), written from the game's call sites. They keep what is set.
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum LightProbeUsage { Off, BlendProbes }

    public enum ShadowCastingMode { Off, On }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The game is made for URP: its asset, with URP's settings until the game changes them.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    public class VolumeParameter<T>
    {
        internal T value;
        internal bool overrideState;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float> { }

    public class ClampedFloatParameter : FloatParameter { }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T c) where T : VolumeComponent
        {
            c = components.Find(x => x is T) as T;
            return c != null;
        }
    }

    public class Volume : Behaviour
    {
        VolumeProfile own;

        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>The volume's own profile if one was set, else the shared one.</summary>
        public VolumeProfile profile
        {
            get => own != null ? own : sharedProfile;
            set => own = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        public float cascadeBorder { get; set; } = 0.2f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int msaaSampleCount { get; set; } = 1;
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool a) => isActive = a;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderPostProcessing { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added the first time it is asked for.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c)
        {
            var d = c.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : c.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class PaniniProjection : VolumeComponent
    {
        public ClampedFloatParameter distance = new ClampedFloatParameter();
        public ClampedFloatParameter cropToFit = new ClampedFloatParameter();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter();
        public ClampedFloatParameter contrast = new ClampedFloatParameter();
        public ClampedFloatParameter saturation = new ClampedFloatParameter();
    }
}

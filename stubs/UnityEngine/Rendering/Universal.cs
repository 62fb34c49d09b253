// Stand-in for URP (UnityEngine.Rendering.Universal): post-processing overrides, the pipeline asset and camera data hold their settings; nothing is rendered.
using System;

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None = 0, ACES = 2 }
    public enum FilmGrainLookup { Thin1 }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { High = 2 }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        internal TonemappingModeParameter(TonemappingMode value) : base(value) { }
    }

    public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        internal FilmGrainLookupParameter(FilmGrainLookup value) : base(value) { }
    }

    // Parameter ranges and defaults are those URP gives each effect.
    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(new Color(0.5f, 0.5f, 0.5f, 1f));
        public ColorParameter highlights = new ColorParameter(new Color(0.5f, 0.5f, 0.5f, 1f));
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    /// <summary>The game only switches it on and off.</summary>
    public sealed class LiftGammaGain : VolumeComponent { }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float scale = 1f, distance = 50f;
        int cascades = 1, msaa = 1;

        public float renderScale { get => scale; set => scale = Math.Clamp(value, 0.1f, 2f); }
        public float shadowDistance { get => distance; set => distance = Math.Max(0f, value); }
        public int shadowCascadeCount { get => cascades; set => cascades = Math.Clamp(value, 1, 4); }
        /// <summary>1, 2, 4 or 8; other counts round down to one of those.</summary>
        public int msaaSampleCount { get => msaa; set => msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data component, added to its GameObject on first use as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

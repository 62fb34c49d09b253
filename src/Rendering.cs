/*
 * Builds one global post-processing volume, a directional light and a skybox material at runtime,
 * then rewrites them from an Atmosphere and from per-frame gameplay state. Init creates everything
 * once and the other entry points call it first, except Tick, which does nothing until Init has
 * run. SetAtmosphere stores the atmosphere as Current, and Tick rebuilds vignette, saturation and
 * chromatic aberration each frame from Current plus decaying hurt and flash pulses. ApplyPreset
 * toggles which effects run and pushes camera settings onto the main camera.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Talsaro
{
    /// <summary>Per-region atmosphere. Each region sets one of these on load.</summary>
    public class Atmosphere
    {
        public Color skyTop = new Color(0.05f, 0.09f, 0.25f);
        public Color skyHorizon = new Color(0.25f, 0.45f, 0.75f);
        public Color skyGround = new Color(0.02f, 0.02f, 0.04f);
        public Color seaGlow = new Color(0.3f, 0.75f, 1.0f);
        public Color fog = new Color(0.12f, 0.2f, 0.38f);
        public float fogDensity = 0.012f;
        public Color sun = new Color(0.75f, 0.82f, 1.0f);        // moonlight
        public float sunIntensity = 1.1f;
        public Vector3 sunEuler = new Vector3(38f, -30f, 0f);
        public Color ambientSky = new Color(0.35f, 0.42f, 0.65f);
        public Color ambientEquator = new Color(0.25f, 0.22f, 0.3f);
        public Color ambientGround = new Color(0.06f, 0.05f, 0.07f);
        public float exposure = 0.15f;
        public float saturation = 12f;
        public float contrast = 12f;
        public float bloom = 0.9f;
        public float vignette = 0.28f;
        public Color shadowsTint = new Color(0.85f, 0.9f, 1.15f);
        public Color highlightsTint = new Color(1.1f, 1f, 0.88f);
        /// <summary>
        /// These two only reach the sky material and have no effect when the sky shader was not
        /// found.
        /// </summary>
        public float seaCeiling = 1f;
        public float stars = 1f;
    }

    /// <summary>
    /// Owns the global URP post stack + environment. One Volume drives everything:
    /// HDR + ACES + bloom + grading.
    /// </summary>
    public static class Rendering
    {
        /// <summary>
        /// Also serves as the initialized marker: Init returns early and Tick does nothing while it
        /// is null.
        /// </summary>
        static Volume volume;
        static VolumeProfile profile;

        static Bloom bloom;
        static Tonemapping tonemap;
        static ColorAdjustments color;
        static Vignette vignette;
        static SplitToning split;
        static ChromaticAberration chroma;
        static FilmGrain grain;
        static LiftGammaGain lgg;

        public static Light Sun { get; private set; }
        static Material sky;

        /// <summary>
        /// Both stay in 0..1: Hurt and Flash add and clamp, and Tick decays them toward zero.
        /// </summary>
        static float hurtPulse, flashPulse;

        public static void Init()
        {
            if (volume != null) return;

            // Volume
            var go = new GameObject("PostVolume");
            Object.DontDestroyOnLoad(go);
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 10;
            // The profile is created in memory and assigned as sharedProfile, so the overrides
            // below change it directly.
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;

            // Passing true turns on the override for every parameter of the component, so
            // untouched parameters also apply their default values.
            tonemap = profile.Add<Tonemapping>(true);
            tonemap.mode.Override(TonemappingMode.ACES);

            bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(1.05f);
            bloom.intensity.Override(0.9f);
            bloom.scatter.Override(0.68f);
            bloom.highQualityFiltering.Override(false);

            color = profile.Add<ColorAdjustments>(true);
            vignette = profile.Add<Vignette>(true);
            vignette.smoothness.Override(0.45f);
            split = profile.Add<SplitToning>(true);
            lgg = profile.Add<LiftGammaGain>(true);

            chroma = profile.Add<ChromaticAberration>(true);
            // Starts at zero and is driven only by Tick from the hurt and flash pulses.
            chroma.intensity.Override(0f);
            grain = profile.Add<FilmGrain>(true);
            grain.type.Override(FilmGrainLookup.Thin1);
            grain.intensity.Override(0.12f);

            // Sun
            var sunGo = new GameObject("Moonlight");
            Object.DontDestroyOnLoad(sunGo);
            Sun = sunGo.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.shadows = LightShadows.Soft;
            Sun.shadowStrength = 0.85f;
            Sun.shadowBias = 0.04f;
            Sun.shadowNormalBias = 0.5f;

            // Sky
            var shader = Shader.Find("Talsaro/OvertideSky");
            // When the shader is missing the skybox is set to null and every later sky update is
            // skipped.
            if (shader != null) sky = new Material(shader);
            RenderSettings.skybox = sky;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.ambientMode = AmbientMode.Trilight;
        }

        public static void SetAtmosphere(Atmosphere a)
        {
            Init();
            // Stored before any override so Tick, which reads Current each frame, starts from the
            // new values.
            Current = a;
            // env
            RenderSettings.fogColor = a.fog;
            RenderSettings.fogDensity = a.fogDensity;
            RenderSettings.ambientSkyColor = a.ambientSky;
            RenderSettings.ambientEquatorColor = a.ambientEquator;
            RenderSettings.ambientGroundColor = a.ambientGround;
            Sun.color = a.sun;
            Sun.intensity = a.sunIntensity;
            Sun.transform.rotation = Quaternion.Euler(a.sunEuler);
            RenderSettings.sun = Sun;
            if (sky != null)
            {
                sky.SetColor("_Top", a.skyTop);
                sky.SetColor("_Horizon", a.skyHorizon);
                sky.SetColor("_Ground", a.skyGround);
                sky.SetColor("_SeaGlow", a.seaGlow);
                sky.SetFloat("_SeaCeiling", a.seaCeiling);
                sky.SetFloat("_Stars", a.stars);
                // The shader receives the direction pointing toward the light, the reverse of the
                // light's forward.
                sky.SetVector("_SunDir", -Sun.transform.forward);
            }
            // post
            color.postExposure.Override(a.exposure);
            color.saturation.Override(a.saturation);
            color.contrast.Override(a.contrast);
            // Tints are halved, so the default shadows tint (0.85, 0.9, 1.15) arrives as (0.425,
            // 0.45, 0.575).
            split.shadows.Override(a.shadowsTint * 0.5f);
            split.highlights.Override(a.highlightsTint * 0.5f);
            split.balance.Override(-10f);
            vignette.intensity.Override(a.vignette);
            // With reduceFlashes on, a bloom of 0.9 becomes 0.54.
            bloom.intensity.Override(a.bloom * (GameSettings.Current.reduceFlashes ? 0.6f : 1f));
            // Re-integrate ambient probe.
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>Apply the Low–High graphics preset: which post effects run.</summary>
        public static void ApplyPreset(GfxPreset p)
        {
            Init();
            // Low disables bloom; Medium adds split toning and lift-gamma-gain; High adds film
            // grain and high-quality bloom filtering.
            bloom.active = p != GfxPreset.Low;
            bloom.highQualityFiltering.Override(p >= GfxPreset.High);
            split.active = p >= GfxPreset.Medium;
            grain.active = p >= GfxPreset.High;
            lgg.active = p >= GfxPreset.Medium;
            // Only Camera.main is updated here, and a missing main camera is ignored.
            ApplyCamera(Camera.main);
        }

        public static void ApplyCamera(Camera cam)
        {
            if (cam == null) return;
            var u = cam.GetUniversalAdditionalCameraData();
            u.renderPostProcessing = true;
            var p = (GfxPreset)GameSettings.Current.preset;
            // Low and Medium both use FXAA; High and any other value use SMAA.
            u.antialiasing = p == GfxPreset.Low ? AntialiasingMode.FastApproximateAntialiasing
                : p == GfxPreset.Medium ? AntialiasingMode.FastApproximateAntialiasing
                : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            u.antialiasingQuality = AntialiasingQuality.High;
            u.renderShadows = true;
            cam.allowHDR = true;
        }

        /// <summary>Per-frame post effects: vigor-low desaturation, hurt/flash pulses.</summary>
        public static void Tick(float dt, float vigorFrac)
        {
            if (volume == null) return;
            // A full pulse of 1 fades in 0.4 s for hurt and 0.25 s for flash.
            hurtPulse = Mathf.MoveTowards(hurtPulse, 0f, dt * 2.5f);
            flashPulse = Mathf.MoveTowards(flashPulse, 0f, dt * 4f);

            // Tension rises as vigor drops below 30%: at vigorFrac 0.15 it is 0.5, adding 0.075 to
            // vignette intensity and taking 20 from saturation; at 0.3 or above it is 0.
            float tension = Mathf.Clamp01(1f - vigorFrac / 0.3f);
            // The vignette tints toward red by whichever is larger, the hurt pulse or 80% of
            // tension.
            vignette.color.Override(Color.Lerp(Color.black, new Color(0.55f, 0.02f, 0.08f), Mathf.Max(hurtPulse, tension * 0.8f)));
            // Recomputed from Current every frame, so this replaces the value SetAtmosphere wrote
            // rather than adding to it.
            vignette.intensity.Override(Current.vignette + hurtPulse * 0.20f + tension * 0.15f);
            // Chromatic aberration comes only from the pulses and is cut to 30% when reduceFlashes
            // is on.
            chroma.intensity.Override(Mathf.Clamp01(hurtPulse * 0.6f + flashPulse * 0.4f)
                * (GameSettings.Current.reduceFlashes ? 0.3f : 1f));
            color.saturation.Override(Current.saturation - tension * 40f);

            // Sky drift (subtle clouds crawling).
            if (sky != null) sky.SetFloat("_TimeOfs", Time.time);
        }

        /// <summary>
        /// Repeated hits stack up to 1, so two Hurt(0.6) calls in one frame give a pulse of 1.
        /// </summary>
        public static void Hurt(float amount) => hurtPulse = Mathf.Clamp01(hurtPulse + amount);
        public static void Flash(float amount) => flashPulse = Mathf.Clamp01(flashPulse + amount);

        public static Atmosphere Current { get; private set; } = new Atmosphere();
    }
}

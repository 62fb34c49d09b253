// Stand-in for Unity's render pipeline settings and volumes (UnityEngine.Rendering): they hold the values set on them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;

        /// <summary>The project renders with URP, so this is a URP asset (one per run, created on first use).</summary>
        public static RenderPipelineAsset currentRenderPipeline =>
            pipeline ? pipeline : pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    public abstract class VolumeParameter
    {
        internal bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T current;

        internal VolumeParameter(T value) { current = value; }

        internal virtual T value { get => current; set => current = value; }

        /// <summary>Sets the value and marks it as overriding, as the game does for every effect setting.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        internal FloatParameter(float value) : base(value) { }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        readonly float min;

        internal MinFloatParameter(float value, float min) : base(Math.Max(value, min)) { this.min = min; }
        internal override float value { get => base.value; set => base.value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        readonly float min, max;

        internal ClampedFloatParameter(float value, float min, float max) : base(Math.Clamp(value, min, max)) { this.min = min; this.max = max; }
        internal override float value { get => base.value; set => base.value = Math.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        internal ColorParameter(Color value) : base(value) { }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        internal BoolParameter(bool value) : base(value) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        /// <summary>Marks every parameter field of the component as overriding or not.</summary>
        internal void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T; overrides marks all its parameters as overriding. A second one of a type is refused, as in Unity.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

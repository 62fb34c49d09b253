// Stand-in for Unity's render pipeline settings and volumes (UnityEngine.Rendering): they hold the values set on them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5,
        OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }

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
        public bool overrideState { get; set; }
        internal abstract void CopyFrom(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T current;

        public VolumeParameter() { }
        protected VolumeParameter(T value, bool overrideState) { current = value; this.overrideState = overrideState; }

        public virtual T value { get => current; set => current = value; }

        /// <summary>Sets the value and marks it as overriding, as the game does for every effect setting.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void CopyFrom(VolumeParameter other)
        {
            overrideState = other.overrideState;
            current = ((VolumeParameter<T>)other).current;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(Math.Max(value, min), overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
            : base(Math.Clamp(value, min, max), overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Math.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        /// <summary>hdr, showAlpha and showEyeDropper only shape Unity's inspector.</summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false)
            : base(value, overrideState) { }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        List<VolumeParameter> all;

        public bool active { get; set; } = true;

        /// <summary>The component's parameter fields, in declaration order.</summary>
        public IReadOnlyList<VolumeParameter> parameters => all ??= Collect();

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }

        List<VolumeParameter> Collect()
        {
            var list = new List<VolumeParameter>();
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
            return list;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T; overrides marks all its parameters as overriding. A second one of a type is refused, as in Unity.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + " (Instance)";
            foreach (var c in components)
            {
                var clone = (VolumeComponent)Activator.CreateInstance(c.GetType());
                clone.active = c.active;
                for (int i = 0; i < c.parameters.Count; i++) clone.parameters[i].CopyFrom(c.parameters[i]);
                copy.components.Add(clone);
            }
            return copy;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        VolumeProfile instance;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own copy of the shared profile, made on first access as Unity does.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance) return instance;
                return instance = sharedProfile ? sharedProfile.Copy() : ScriptableObject.CreateInstance<VolumeProfile>();
            }
            set => instance = value;
        }
    }
}

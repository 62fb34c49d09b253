// Stand-in for Unity's AnimationCurve and Gradient: they hold their keys; nothing evaluates them here.
using System;

namespace UnityEngine
{
    public class AnimationCurve
    {
        /// <summary>The keys as (time, value).</summary>
        internal readonly (float time, float value)[] keys;

        AnimationCurve(params (float, float)[] keys) { this.keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve((timeStart, valueStart), (timeEnd, valueEnd));

        /// <summary>
        /// This stores the same two keys as Linear. The flat tangents that make Unity's curve ease
        /// in and out are not kept.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve((timeStart, valueStart), (timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>A copy of the keys, sorted by time; assigning replaces them.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colors.Clone();
            set { colors = value != null ? (GradientColorKey[])value.Clone() : new GradientColorKey[0]; Array.Sort(colors, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphas.Clone();
            set { alphas = value != null ? (GradientAlphaKey[])value.Clone() : new GradientAlphaKey[0]; Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time)); }
        }
    }
}

// Stand-in for Unity's AnimationCurve and Gradient: plain keyed curves that evaluate as Unity's do (Hermite curves, linear gradients).
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        Keyframe[] points;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>A copy of the keys, sorted by time.</summary>
        public Keyframe[] keys
        {
            get => (Keyframe[])points.Clone();
            set
            {
                points = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
                Array.Sort(points, (a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => points.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        /// <summary>Hermite between neighbouring keys; clamped to the first and last key outside them.</summary>
        public float Evaluate(float time)
        {
            if (points.Length == 0) return 0f;
            if (time <= points[0].time) return points[0].value;
            var last = points[points.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (points[i].time < time) i++;
            Keyframe a = points[i - 1], b = points[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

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

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>Blends linearly between keys (Unity's Blend mode).</summary>
        public Color Evaluate(float time)
        {
            float r = 1f, g = 1f, b = 1f, a = 1f;
            if (colors.Length > 0)
            {
                int i = Span(colors.Length, k => colors[k].time, time, out float s);
                Color c0 = colors[i].color, c1 = colors[Math.Min(i + 1, colors.Length - 1)].color;
                r = c0.r + (c1.r - c0.r) * s; g = c0.g + (c1.g - c0.g) * s; b = c0.b + (c1.b - c0.b) * s;
            }
            if (alphas.Length > 0)
            {
                int i = Span(alphas.Length, k => alphas[k].time, time, out float s);
                float a0 = alphas[i].alpha, a1 = alphas[Math.Min(i + 1, alphas.Length - 1)].alpha;
                a = a0 + (a1 - a0) * s;
            }
            return new Color(r, g, b, a);
        }

        /// <summary>The key at or before time and the fraction towards the next one.</summary>
        static int Span(int count, Func<int, float> timeOf, float time, out float s)
        {
            s = 0f;
            if (time <= timeOf(0)) return 0;
            if (time >= timeOf(count - 1)) return count - 1;
            int i = 0;
            while (timeOf(i + 1) < time) i++;
            float dt = timeOf(i + 1) - timeOf(i);
            s = dt > 0f ? (time - timeOf(i)) / dt : 1f;
            return i;
        }
    }
}

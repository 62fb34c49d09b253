/*
 * Plays a one-shot fade over life seconds for a line renderer, a light or a growing ring, then
 * deactivates its GameObject instead of destroying it. Begin must run before the first Update, and
 * the GameObject must carry the component matching the chosen mode.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>One-shot visual that fades and recycles itself. Used everywhere effects need to spawn & die.</summary>
    public class Fader : MonoBehaviour
    {
        public enum Mode { Line, Light, Ring }
        public Color color = Color.white;
        Mode mode;
        float life, t, size;
        float startIntensity;
        LineRenderer lr;
        Light lt;
        Material ringMat;
        Color startA, startB;

        public void Begin(float life, Mode mode, float size = 1)
        {
            // life is floored at 0.01 s so t / life never divides by zero.
            this.life = Mathf.Max(0.01f, life); this.mode = mode; this.size = size; t = 0;
            lr = lr ? lr : GetComponent<LineRenderer>();
            lt = lt ? lt : GetComponent<Light>();
            if (mode == Mode.Line) { startA = lr.startColor; startB = lr.endColor; }
            if (mode == Mode.Light) startIntensity = lt.intensity;
            if (mode == Mode.Ring) { ringMat ??= GetComponent<MeshRenderer>().material; ringMat.SetColor("_Color", color); transform.localScale = Vector3.one * size * 0.2f; }
        }

        void Update()
        {
            t += Time.deltaTime;
            float a = Mathf.Clamp01(t / life);
            switch (mode)
            {
                case Mode.Line:
                    lr.startColor = startA * (1 - a); lr.endColor = startB * (1 - a); break;
                case Mode.Light:
                    // Intensity falls with the square of the remaining fraction, so halfway
                    // through it is a quarter of its start.
                    lt.intensity = startIntensity * (1 - a) * (1 - a); break;
                case Mode.Ring:
                    // Ease-out growth from 0.2×size to size. At a = 0.5 the lerp factor is 0.75,
                    // giving 0.8×size.
                    transform.localScale = Vector3.one * Mathf.Lerp(size * 0.2f, size, 1 - (1 - a) * (1 - a));
                    ringMat.SetColor("_Color", color * (1 - a));
                    break;
            }
            if (a >= 1) gameObject.SetActive(false);
        }
    }
}

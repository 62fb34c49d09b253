// Stand-in for Unity's Canvas, CanvasGroup, CanvasScaler and GraphicRaycaster: they hold their settings; the scaler's factor feeds the canvas root rect size. Nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        internal float ScaleFactor
        {
            get
            {
                var s = GetComponent<UnityEngine.UI.CanvasScaler>();
                return s != null && s.enabled ? s.ScaleFactor : 1f;
            }
        }

        internal override void OnStandInAdded() { UnityEngine.UI.UIUtil.EnsureRect(this); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float a = 1f;
        public float alpha { get => a; set => a = Math.Clamp(value, 0f, 1f); }
    }
}

namespace UnityEngine.UI
{
    static class UIUtil
    {
        /// <summary>UI components require a RectTransform; Unity adds one in place of the Transform.</summary>
        internal static void EnsureRect(Component c)
        {
            if (!(c.transform is RectTransform)) c.gameObject.AddComponent<RectTransform>();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        internal float scaleFactor { get; set; } = 1f;

        internal float ScaleFactor
        {
            get
            {
                switch (uiScaleMode)
                {
                    case ScaleMode.ScaleWithScreenSize:
                        var r = referenceResolution;
                        if (r.x <= 0f || r.y <= 0f || Screen.width <= 0 || Screen.height <= 0) return 1f;
                        double lw = Math.Log2(Screen.width / (double)r.x), lh = Math.Log2(Screen.height / (double)r.y);
                        double m = Math.Clamp(matchWidthOrHeight, 0f, 1f);
                        return (float)Math.Pow(2, lw + (lh - lw) * m);
                    case ScaleMode.ConstantPixelSize:
                        return scaleFactor > 0f ? scaleFactor : 1f;
                    default:
                        return 1f;
                }
            }
        }

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }

    public class GraphicRaycaster : UIBehaviour { }
}

// Stand-in for Unity's uGUI graphics (Graphic, Image, RawImage) and mesh effects (Shadow, Outline), plus RectMask2D: they hold the values the game sets; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Radial360 = 4 }

        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Math.Clamp(value, 0f, 1f); }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        /// <summary>
        /// This stub takes any effectDistance, while Unity's Shadow clamps each axis to ±600.
        /// </summary>
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}

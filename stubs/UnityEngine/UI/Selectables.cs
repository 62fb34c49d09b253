// Stand-in for Unity's uGUI selectables (Button, Slider, InputField) and ScrollRect: values are kept as Unity keeps them and their events fire as in Unity; nothing is drawn or navigated.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub raises onClick on a pointer click or submit, while Unity's Button
        /// invokes it on either when the button is active and interactable.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float min, max = 1f, val;
        RectTransform fill, handle;

        public RectTransform fillRect { get => fill; set { fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => handle; set { handle = value; UpdateVisuals(); } }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get => min; set { if (min != value) { min = value; Set(val); } } }
        public float maxValue { get => max; set { if (max != value) { max = value; Set(val); } } }
        public float value { get => val; set => Set(value); }
        public bool wholeNumbers { get => whole; set { whole = value; Set(val); } }
        bool whole;

        float Clamp(float v)
        {
            // Lower bound first, as Mathf.Clamp does: with min above max the value sits at min.
            v = v < min ? min : v > max ? max : v;
            return whole ? Mathf.Round(v) : v;
        }

        // Fires onValueChanged only when the stored value actually changes.
        void Set(float input)
        {
            float v = Clamp(input);
            if (v == val) return;
            val = v;
            UpdateVisuals();
            onValueChanged.Invoke(v);
        }

        void UpdateVisuals()
        {
            float n = max == min ? 0f : Math.Clamp((val - min) / (max - min), 0f, 1f);
            if (fill != null) { var lo = fill.anchorMin; var hi = fill.anchorMax; fill.anchorMin = new Vector2(0f, lo.y); fill.anchorMax = new Vector2(n, hi.y); }
            if (handle != null)
            {
                var lo = handle.anchorMin; var hi = handle.anchorMax;
                handle.anchorMin = new Vector2(n, lo.y); handle.anchorMax = new Vector2(n, hi.y);
            }
        }

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string txt = "";
        int limit;

        public Text textComponent { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => txt; set => SetText(value); }

        /// <summary>0 means no limit; a lower limit cuts the current text.</summary>
        public int characterLimit
        {
            get => limit;
            set { limit = Math.Max(0, value); SetText(txt); }
        }

        void SetText(string value)
        {
            value ??= "";
            if (limit > 0 && value.Length > limit) value = value.Substring(0, limit);
            if (value == txt) return;
            txt = value;
            if (textComponent != null) textComponent.text = txt;
            onValueChanged.Invoke(txt);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// No scroll or drag input ever moves content in this stub, and there is no vertical flag;
        /// Unity's ScrollRect moves content by the scroll delta times this sensitivity.
        /// </summary>
        public float scrollSensitivity { get; set; } = 1f;

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }
}

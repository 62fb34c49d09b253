// Stand-in for the Input System's controls: each holds its live state and, for frame queries, the state seen at the start of this frame and of the previous one (see InputSystem.OnFrameStarted).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();

        internal string name { get; set; }
        internal InputControl parent { get; set; }
        internal string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(T child, string childName) where T : InputControl
        {
            child.name = childName; child.parent = this;
            children.Add(child);
            return child;
        }

        /// <summary>A control below this one by '/'-separated names (case-insensitive), or null.</summary>
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            // A null or empty path gives null in this stub, while the Input System throws
            // ArgumentNullException for it.
            if (string.IsNullOrEmpty(path)) return null;
            InputControl c = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                InputControl next = null;
                foreach (var ch in c.children)
                    if (string.Equals(ch.name, part, StringComparison.OrdinalIgnoreCase)) { next = ch; break; }
                if (next == null) return null;
                c = next;
            }
            if (c == this) return null;
            if (c is TControl t) return t;
            throw new InvalidOperationException($"Control '{c.path}' is a {c.GetType().Name}, not a {typeof(TControl).Name}");
        }

        internal abstract void WriteValue(object value);
        internal virtual void OnFrameStarted() { }

        internal IEnumerable<InputControl> SelfAndDescendants()
        {
            yield return this;
            foreach (var ch in children)
                foreach (var d in ch.SelfAndDescendants()) yield return d;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        const float PressPoint = 0.5f;
        float live;
        bool nowFrame, prevFrame;
        public bool isPressed => live >= PressPoint;
        public bool wasPressedThisFrame => nowFrame && !prevFrame;
        public bool wasReleasedThisFrame => !nowFrame && prevFrame;

        internal override void WriteValue(object value)
        {
            switch (value)
            {
                case bool b: live = b ? 1f : 0f; break;
                case IConvertible c: live = Convert.ToSingle(c); break;
                default: throw new ArgumentException($"A button takes a number or bool, not {value?.GetType().Name ?? "null"}");
            }
        }

        internal override void OnFrameStarted() { prevFrame = nowFrame; nowFrame = isPressed; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 live = new Vector2(0f, 0f);

        public Vector2 ReadValue() => live;

        internal override void WriteValue(object value)
        {
            if (value is Vector2 v) live = v;
            else throw new ArgumentException($"A Vector2 control takes a Vector2, not {value?.GetType().Name ?? "null"}");
        }
    }

    /// <summary>
    /// ReadValue returns the written vector unchanged here, while the Input System's gamepad sticks
    /// apply a stick deadzone processor and also have x, y, up, down, left and right child
    /// controls.
    /// </summary>
    public class StickControl : Vector2Control { }

    /// <summary>A per-frame amount: a value written between frames is read during the next frame and
    /// is back to zero at the start of the one after.</summary>
    public class DeltaControl : Vector2Control
    {
        Vector2 pending = new Vector2(0f, 0f);

        internal override void WriteValue(object value)
        {
            // A second write before the next frame replaces the first one here, while the Input
            // System adds up the delta events that arrive within one frame.
            if (value is Vector2 v) pending = v;
            else throw new ArgumentException($"A delta control takes a Vector2, not {value?.GetType().Name ?? "null"}");
        }

        internal override void OnFrameStarted() { live = pending; pending = new Vector2(0f, 0f); }
    }
}

// Stand-in for the Input System's devices: an attached keyboard and mouse with nothing pressed, and a gamepad class (none attached unless added in code).
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        protected InputDevice()
        {
            name = GetType().Name;
            device = this;
            InputSystem.Track(this);
        }

        internal T Control<T>(string controlName) where T : InputControl, new()
        {
            var c = Add(new T(), controlName);
            foreach (var d in c.SelfAndDescendants()) d.device = this;
            return c;
        }

        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
        internal override void WriteValue(object value) => throw new ArgumentException("A device has no value of its own; change one of its controls");
    }

    public class Keyboard : InputDevice
    {
        internal const int KeyCount = (int)Key.OEM5;
        static Keyboard currentKeyboard;
        readonly KeyControl[] keys = new KeyControl[KeyCount];

        public Keyboard()
        {
            for (int i = 1; i <= KeyCount; i++)
            {
                var k = Control<KeyControl>(ControlName((Key)i));
                k.keyCode = (Key)i;
                keys[i - 1] = k;
            }
        }

        // Control names as the Input System names them: "space", "leftShift", "1" for Digit1...
        static string ControlName(Key k)
        {
            if (k >= Key.Digit1 && k <= Key.Digit9) return ((int)(k - Key.Digit1) + 1).ToString();
            if (k == Key.Digit0) return "0";
            string n = k == Key.RightAlt ? "RightAlt" : k == Key.LeftMeta ? "LeftMeta" : k == Key.RightMeta ? "RightMeta" : k.ToString();
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        public static Keyboard current { get { InputSystem.Init(); return currentKeyboard; } }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key - 1;
                if (i < 0 || i >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[i];
            }
        }

        internal override void MakeCurrent() => currentKeyboard = this;
        internal override void OnRemoved() { if (currentKeyboard == this) currentKeyboard = null; }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public DeltaControl delta { get; }

        public Pointer()
        {
            position = Control<Vector2Control>("position");
            delta = Control<DeltaControl>("delta");
        }
    }

    public class Mouse : Pointer
    {
        static Mouse currentMouse;

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
        public DeltaControl scroll { get; }

        public Mouse()
        {
            scroll = Control<DeltaControl>("scroll");
            leftButton = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
            forwardButton = Control<ButtonControl>("forwardButton");
            backButton = Control<ButtonControl>("backButton");
        }

        public static Mouse current { get { InputSystem.Init(); return currentMouse; } }

        internal override void MakeCurrent() => currentMouse = this;
        internal override void OnRemoved() { if (currentMouse == this) currentMouse = null; }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad currentPad;

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public Gamepad()
        {
            Control<DpadControl>("dpad");
            foreach (var b in new[] { "buttonSouth", "buttonWest", "buttonNorth", "buttonEast", "leftStickButton", "rightStickButton",
                                      "start", "select", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger" })
                Control<ButtonControl>(b);
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
        }

        /// <summary>The gamepad added last; null while none is attached.</summary>
        public static Gamepad current { get { InputSystem.Init(); return currentPad; } }

        internal override void MakeCurrent() => currentPad = this;
        internal override void OnRemoved() { if (currentPad == this) currentPad = null; }
    }
}

// Stand-in for the Input System's devices: an attached keyboard and mouse with nothing pressed, and a gamepad that InputSystem.AddDevice attaches.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal InputDevice()
        {
            name = GetType().Name;
            InputSystem.Track(this);
        }

        internal T Control<T>(string controlName) where T : InputControl, new() => Add(new T(), controlName);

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
    }

    public class Pointer : InputDevice
    {
        public DeltaControl delta { get; }

        internal Pointer()
        {
            // The Input System's Pointer exposes position as a public property; here the position
            // control can only be reached by name through TryGetChildControl.
            Control<Vector2Control>("position");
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
    }

    public class Gamepad : InputDevice
    {
        static Gamepad currentPad;

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        // Control names as the Input System names them; the d-pad's buttons are "dpad/up" and so on.
        public Gamepad()
        {
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
            // The Input System exposes these buttons as Gamepad properties such as buttonSouth;
            // here they can only be reached by name through TryGetChildControl.
            foreach (var n in new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
                                      "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress" })
                Control<ButtonControl>(n);
            // Writing the d-pad's up, down, left and right buttons leaves this Vector2 unchanged
            // in this stub, while the Input System's DpadControl takes its value from those
            // buttons.
            var dpad = Control<Vector2Control>("dpad");
            foreach (var n in new[] { "up", "down", "left", "right" }) dpad.Add(new ButtonControl(), n);
        }

        /// <summary>The gamepad attached last, or null once it is removed.</summary>
        public static Gamepad current => currentPad;

        internal override void MakeCurrent() => currentPad = this;
        internal override void OnRemoved() { if (currentPad == this) currentPad = null; }
    }
}

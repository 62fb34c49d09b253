/*
 * Resolves each Act to a keyboard-or-mouse binding and a gamepad binding, both strings shaped
 * "Device:Control", and answers held, pressed and released queries by looking up live Input System
 * controls on every call. Held and Down also honour scripted test input. Move and Look merge keys
 * or mouse with the sticks and record in UsingPad which device moved last.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Talsaro
{
    /// <summary>Named actions → rebindable bindings. Keyboard/mouse and gamepad work interchangeably; UsingPad
    /// tracks which one was used last. Bindings serialize to a string for save/settings.</summary>
    public static class InputMap
    {
        /// <summary>
        /// An empty string means unbound, and Check never reports it pressed. Pad entries name a
        /// child control path of the current gamepad, such as "dpad/left".
        /// </summary>
        public static readonly Dictionary<Act, string> Primary = new Dictionary<Act, string>();
        public static readonly Dictionary<Act, string> Pad = new Dictionary<Act, string>();
        public static float Sensitivity = 1f, PadSensitivity = 1f; public static bool InvertY;
        static readonly Dictionary<Act, (string, string)> Defaults = new Dictionary<Act, (string, string)> {
            { Act.Forward,("Key:W","") },{ Act.Back,("Key:S","") },{ Act.Left,("Key:A","") },{ Act.Right,("Key:D","") },
            { Act.Jump,("Key:Space","Pad:buttonSouth") },{ Act.Dash,("Key:LeftShift","Pad:buttonEast") },{ Act.Sprint,("Key:LeftCtrl","Pad:leftStickPress") },
            { Act.Fire,("Mouse:Left","Pad:rightTrigger") },{ Act.Aim,("Mouse:Right","Pad:leftTrigger") },{ Act.Reload,("Key:R","Pad:buttonWest") },
            { Act.Melee,("Key:F","Pad:rightShoulder") },{ Act.Cantrip1,("Key:Q","Pad:leftShoulder") },{ Act.Cantrip2,("Key:C","Pad:dpad/left") },{ Act.Cantrip3,("Key:X","Pad:dpad/right") },
            { Act.Weapon1,("Key:Digit1","") },{ Act.Weapon2,("Key:Digit2","") },{ Act.Weapon3,("Key:Digit3","") },{ Act.NextWeapon,("Mouse:Middle","Pad:buttonNorth") },
            { Act.Interact,("Key:E","Pad:dpad/up") },{ Act.Shoulder,("Key:V","Pad:rightStickPress") },
            { Act.Codex,("Key:Tab","Pad:select") },{ Act.Map,("Key:M","Pad:dpad/down") },
            { Act.Journal,("Key:J","") },{ Act.Pause,("Key:Escape","Pad:start") },
            { Act.QuickSave,("Key:F5","") },{ Act.QuickLoad,("Key:F9","") },
        };
        static InputMap() { ResetDefaults(); }
        public static bool UsingPad { get; private set; }
        /// <summary>
        /// Overwrites both maps for every action in Defaults, discarding rebinds. The static
        /// constructor runs it so that the indexers in Held, Down and Up find entries.
        /// </summary>
        public static void ResetDefaults() { foreach (var d in Defaults) { Primary[d.Key] = d.Value.Item1; Pad[d.Key] = d.Value.Item2; } }
        public static string Serialize()
        {
            var parts = new List<string>();
            // Only Primary is written, as text such as "Forward=Key:W;Jump=Key:Space".
            foreach (var kv in Primary) parts.Add($"{kv.Key}={kv.Value}");
            return string.Join(";", parts);
        }
        public static void Deserialize(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (var seg in s.Split(';'))
            {
                var kv = seg.Split('=');
                // Segments without exactly one '=' or with an unknown action name are skipped, and
                // actions absent from the text keep their binding.
                if (kv.Length == 2 && System.Enum.TryParse(kv[0], out Act a)) Primary[a] = kv[1];
            }
        }

        // Scripted input seam for tests/automation; TestPress() reports a press for one frame.
        public static readonly HashSet<Act> TestHeld = new HashSet<Act>();
        public static readonly HashSet<Act> TestDown = new HashSet<Act>();
        public static Vector2? TestMove;             // overrides Move() when set
        static int testFrame = -1;
        /// <summary>
        /// A press on frame 10 sets testFrame to 11, so Down reports it on frames 10 and 11.
        /// ExpireTest runs only inside Held and Down, so the set is cleared at the first such query
        /// on frame 12.
        /// </summary>
        public static void TestPress(Act a) { TestDown.Add(a); testFrame = Time.frameCount + 1; }
        static void ExpireTest() { if (testFrame >= 0 && Time.frameCount > testFrame) { TestDown.Clear(); testFrame = -1; } }
        public static bool Held(Act a) { ExpireTest(); return TestHeld.Contains(a) || TestDown.Contains(a) || Check(Primary[a], 0) || Check(Pad[a], 0); }
        public static bool Down(Act a) { ExpireTest(); return TestDown.Contains(a) || Check(Primary[a], 1) || Check(Pad[a], 1); }
        public static bool Up(Act a) { return Check(Primary[a], 2) || Check(Pad[a], 2); }

        static bool Check(string binding, int mode)
        {
            if (string.IsNullOrEmpty(binding)) return false;
            var c = Resolve(binding);
            if (c == null) return false;
            // Mode 0 means down now, 1 means went down this frame, and 2 means came up this frame.
            return mode == 0 ? c.isPressed : (mode == 1 ? c.wasPressedThisFrame : c.wasReleasedThisFrame);
        }
        static Gamepad cachedPad;
        static readonly Dictionary<string, ButtonControl> cache = new Dictionary<string, ButtonControl>();
        static ButtonControl Resolve(string binding)
        {
            int i = binding.IndexOf(':'); if (i < 0) return null;
            string dev = binding.Substring(0, i), btn = binding.Substring(i + 1);
            switch (dev)
            {
                case "Key":
                    var kb = Keyboard.current; if (kb == null) return null;
                    // The text after "Key:" must name a Key enum member, so "Key:Space" resolves
                    // to Key.Space.
                    if (!System.Enum.TryParse(btn, out UnityEngine.InputSystem.Key k)) return null; return kb[k];
                case "Mouse":
                    var m = Mouse.current; if (m == null) return null;
                    switch (btn) { case "Left": return m.leftButton; case "Right": return m.rightButton; case "Middle": return m.middleButton; case "Back": return m.backButton; case "Forward": return m.forwardButton; }
                    return null;
                case "Pad":
                    var gp = Gamepad.current; if (gp == null) return null;
                    // resolved controls are cached — child lookups allocate heavily and run every frame
                    if (gp != cachedPad) { cache.Clear(); cachedPad = gp; }
                    // A missing control is cached as null too, so an unknown path is not searched
                    // again until the gamepad changes.
                    if (!cache.TryGetValue(btn, out var b)) { b = gp.TryGetChildControl<ButtonControl>(btn); cache[btn] = b; }
                    return b;
            }
            return null;
        }

        public static Vector2 Move()
        {
            if (TestMove.HasValue) return TestMove.Value;
            // Holding Right and Forward gives (1, 1), which the final clamp shortens to about
            // (0.707, 0.707).
            var v = new Vector2(((Held(Act.Right) ? 1 : 0) - (Held(Act.Left) ? 1 : 0)), ((Held(Act.Forward) ? 1 : 0) - (Held(Act.Back) ? 1 : 0)));
            var pad = Gamepad.current;
            // A stick past magnitude 0.2 replaces the keyboard vector rather than adding to it.
            if (pad != null) { var s = pad.leftStick.ReadValue(); if (s.sqrMagnitude > 0.04f) { v = s; UsingPad = true; } }
            // Idle frames leave UsingPad unchanged. It turns false only on keyboard movement while
            // the stick is inside its dead zone.
            if (v.sqrMagnitude > 0.01f && (pad == null || pad.leftStick.ReadValue().sqrMagnitude < 0.04f)) UsingPad = false;
            return Vector2.ClampMagnitude(v, 1f);
        }
        public static Vector2 Look()
        {
            Vector2 v = Vector2.zero;
            var mouse = Mouse.current;
            // Mouse delta is scaled by 0.08 and Sensitivity, with no frame-time factor.
            if (mouse != null) { var d = mouse.delta.ReadValue(); if (d.sqrMagnitude > 0) UsingPad = false; v += d * 0.08f * Sensitivity; }
            var pad = Gamepad.current;
            // Axes are squared with their sign kept, so half deflection gives 55 per second at
            // PadSensitivity 1. Unscaled delta time keeps the rate independent of Time.timeScale.
            if (pad != null) { var s = pad.rightStick.ReadValue(); if (s.sqrMagnitude > 0.02f) { UsingPad = true; v += new Vector2(s.x * Mathf.Abs(s.x), s.y * Mathf.Abs(s.y)) * 220f * PadSensitivity * Time.unscaledDeltaTime; } }
            if (InvertY) v.y = -v.y;
            return v;
        }
        public static float Scroll()
        {
            var m = Mouse.current; if (m == null) return 0;
            return m.scroll.ReadValue().y;
        }
        public static string Pretty(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return "—";
            // "Key:LeftShift" becomes "L-Shift", "Key:Digit1" becomes "1" and "Pad:buttonSouth"
            // becomes "South".
            return binding.Substring(binding.IndexOf(':') + 1).Replace("Digit", "").Replace("Left", "L-").Replace("Right", "R-").Replace("button", "").Replace("L-Ctrl", "L-Ctrl");
        }

        /// <summary>Keyboard key or mouse button pressed this frame, as a binding string (for rebinding capture).</summary>
        public static string CaptureAny()
        {
            var kb = Keyboard.current; if (kb != null) { foreach (var key in kb.allKeys) if (key != null && key.wasPressedThisFrame) return $"Key:{key.keyCode}"; }
            var m = Mouse.current; if (m != null) { if (m.leftButton.wasPressedThisFrame) return "Mouse:Left"; if (m.rightButton.wasPressedThisFrame) return "Mouse:Right"; if (m.middleButton.wasPressedThisFrame) return "Mouse:Middle"; if (m.backButton.wasPressedThisFrame) return "Mouse:Back"; if (m.forwardButton.wasPressedThisFrame) return "Mouse:Forward"; }
            // Null means nothing was pressed this frame, so rebinding has to poll it. Gamepad
            // buttons are never captured.
            return null;
        }
    }
}

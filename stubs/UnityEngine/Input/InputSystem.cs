// Stand-in for the Input System's device registry, state changes (InputState.Change) and the per-frame update: at the start of every frame each control snapshots its state, so a change made between frames shows as pressed/released during the next frame only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        // Every device created, attached or not, so controls of a device built in code still update.
        static readonly List<WeakReference<InputDevice>> created = new List<WeakReference<InputDevice>>();

        static InputSystem()
        {
            UnityEngine.StandIn.Loop.FrameStarted += OnFrameStarted;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        /// <summary>Runs the static constructor: attaches the keyboard and mouse.</summary>
        internal static void Init() { }

        internal static void Track(InputDevice d) { lock (created) created.Add(new WeakReference<InputDevice>(d)); }

        /// <summary>Creates and attaches a device, which becomes the current one of its kind.</summary>
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            d.MakeCurrent();
            return d;
        }

        /// <summary>Detaches a device: it is no longer the current one of its kind.</summary>
        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            device.OnRemoved();
        }

        static void OnFrameStarted()
        {
            var live = new List<InputDevice>();
            lock (created)
            {
                created.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in created) if (w.TryGetTarget(out var d)) live.Add(d);
            }
            foreach (var d in live)
                foreach (var c in d.SelfAndDescendants()) c.OnFrameStarted();
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        /// <summary>Sets a control's state: a number or bool for a button (pressed from 0.5), a Vector2
        /// for a stick, pointer or delta control.</summary>
        public static void Change<TValue>(InputControl control, TValue value)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            InputSystem.Init();
            control.WriteValue(value);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;

        internal ReadOnlyArray(TValue[] array) { items = array; }

        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            if (items == null) yield break;
            foreach (var x in items) yield return x;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour { }
}

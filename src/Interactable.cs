/*
 * A component other code reaches through the static All list of enabled instances; it holds a
 * prompt, a radius and a callback, and can be limited to one use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class Interactable : MonoBehaviour
    {
        public static readonly List<Interactable> All = new();
        public string prompt = "Interact";
        public float radius = 2.8f;
        public Func<bool> canInteract;
        public Action<PlayerController> onInteract;
        public bool once;
        bool used;
        /// <summary>
        /// False after the first use when once is set, and whenever canInteract returns false.
        /// </summary>
        public virtual bool CanInteract => (!once || !used) && (canInteract == null || canInteract());

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        public virtual void Interact(PlayerController p)
        {
            // used is set on every call but only matters when once is true.
            used = true;
            onInteract?.Invoke(p);
        }

        public static Interactable Add(GameObject go, string prompt, Action<PlayerController> act, float radius = 2.8f, bool once = false)
        {
            var i = go.AddComponent<Interactable>();
            i.prompt = prompt; i.onInteract = act; i.radius = radius; i.once = once;
            return i;
        }
    }
}

// Stand-in for Unity's GameObject: components, hierarchy activation and primitives.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool active = true;

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        /// <summary>
        /// This is internal on GameObject here, while Unity exposes GameObject.tag publicly;
        /// scripts reach it through Component.tag.
        /// </summary>
        internal string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Loop.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type);
                replacement.Attach(this);
                transform.HandOver(replacement);
                Components[Components.IndexOf(transform)] = replacement;
                transform.IsDestroyed = true;
                transform = replacement;
                replacement.OnStandInAdded();
                return replacement;
            }
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            Components.Add(c);
            c.OnStandInAdded();
            Loop.Added(c);
            return c;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        internal Component GetComponent(Type type)
        {
            foreach (var c in Components) if (type.IsInstanceOfType(c) && !c.IsDestroyed) return c;
            return null;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components) if (c is T t && !c.IsDestroyed) found.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }
}

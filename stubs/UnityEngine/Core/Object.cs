// Stand-in for Unity's Object: names, destroyed-object null checks, destruction and scene queries.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool IsDestroyed;

        public string name { get => NameOf(); set => Rename(value); }
        internal virtual string NameOf() => objectName;
        internal virtual void Rename(string value) => objectName = value;

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.IsDestroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Loop.ScheduleDestroy(obj);
        public static void DestroyImmediate(Object obj) => Loop.DestroyNow(obj);
        /// <summary>There are no scenes to unload, so every object already lives on.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Only prefabs are instantiated, and prefabs are missing art here.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // Every non-null original throws here, while Unity clones the object together with its
            // components and children.
            throw new NotSupportedException($"Instantiate: no prefab can be cloned in the stand-in ({original.name})");
        }

        /// <summary>
        /// Unlike Unity's FindObjectsByType, this takes no sort-mode argument and only finds
        /// GameObjects and their components.
        /// </summary>
        public static T[] FindObjectsByType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All)
            {
                if (go.IsDestroyed || !go.activeInHierarchy) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (var c in go.Components) if (c is T t && !c.IsDestroyed) found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object, while Unity's CreateInstance also calls Awake and
        /// OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }
}

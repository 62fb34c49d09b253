// Stand-in for Unity's Component, Behaviour and MonoBehaviour: the script side of the object model.
using System;
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        /// <summary>
        /// Setting a tag here stores any string, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get => owner.tag; set => owner.tag = value; }
        internal override string NameOf() => owner != null ? owner.name : "";
        internal override void Rename(string value) => owner.name = value;
        internal void Attach(GameObject go) => owner = go;

        /// <summary>Called by AddComponent right after construction, before Awake.</summary>
        internal virtual void OnStandInAdded() { }
        /// <summary>Called when the component or its GameObject is destroyed.</summary>
        internal virtual void OnStandInDestroyed() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in owner.Components.ToArray())
                if (c is MonoBehaviour mb && !mb.IsDestroyed && Loop.Call(mb, methodName)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Loop.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => isEnabled && !IsDestroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal Action update, lateUpdate;

        public Coroutine StartCoroutine(IEnumerator routine) => Loop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => Loop.Invoke(this, methodName, time);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
        internal Coroutine() { }
    }
}

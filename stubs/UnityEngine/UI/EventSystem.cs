// Stand-in for Unity's EventSystem, EventTrigger and UIBehaviour: the current event system, the selected object (selection fires Select/Deselect on EventTriggers), and trigger entries.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        internal BaseEventData() { }
    }

    public enum EventTriggerType { PointerEnter = 0, Select = 9, Deselect = 10 }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        readonly List<Entry> list = new List<Entry>();
        public List<Entry> triggers => list;

        /// <summary>Runs every entry for the event, as Unity's EventTrigger handlers do.</summary>
        internal void Fire(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in list.ToArray())
                if (e != null && e.eventID == id) e.callback?.Invoke(data);
        }
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled order; the last live, active one is current.
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        public static EventSystem current
        {
            get
            {
                for (int i = systems.Count - 1; i >= 0; i--)
                {
                    var s = systems[i];
                    if (s == null) { systems.RemoveAt(i); continue; }
                    if (s.isActiveAndEnabled) return s;
                }
                return null;
            }
            set { if (value != null) { systems.Remove(value); systems.Add(value); } }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (this.selected == selected) return;
            var old = this.selected;
            this.selected = selected;
            var data = new BaseEventData();
            Send(old, EventTriggerType.Deselect, data);
            Send(selected, EventTriggerType.Select, data);
        }

        // Handler exceptions are logged and do not stop the caller, as in Unity's ExecuteEvents.
        static void Send(GameObject go, EventTriggerType id, BaseEventData data)
        {
            if (go == null) return;
            var trig = go.GetComponent<EventTrigger>();
            if (trig == null || !trig.isActiveAndEnabled) return;
            try { trig.Fire(id, data); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal override void OnStandInAdded() { current = this; }
        internal override void OnStandInDestroyed() { systems.Remove(this); }
        void OnEnable() { current = this; }
    }
}

// Stand-in for Unity's EventSystem, EventTrigger and UIBehaviour: the current event system, the selected object (selection fires Select/Deselect on EventTriggers), and trigger entries.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentEventSystem = eventSystem; }
        public EventSystem currentEventSystem { get; }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6,
        Scroll = 7, UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12,
        BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16,
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> list = new List<Entry>();
        public List<Entry> triggers { get => list; set => list = value ?? new List<Entry>(); }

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

        public GameObject currentSelectedGameObject => selected != null ? selected : null;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (this.selected == selected) return;
            var old = this.selected;
            this.selected = selected;
            var data = new BaseEventData(this);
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

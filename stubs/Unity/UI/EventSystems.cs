// Stand-in for the engine's event system (UnityEngine.EventSystems: EventTrigger, pointer event data).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    // pressEventCamera stays null, as for the engine's screen-overlay canvases.
    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Camera pressEventCamera;
    }

    /// <summary>
    /// Only the engine's first six trigger types, numbered as there; Drop, Scroll and the rest are
    /// absent.
    /// </summary>
    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5 }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        internal void Execute(EventTriggerType id, BaseEventData data)
        {
            if (!isActiveAndEnabled) return;
            foreach (var entry in triggers.ToArray())
                if (entry.eventID == id) entry.callback.Invoke(data);
        }
    }
}

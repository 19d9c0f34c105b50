// Stand-in for UnityEngine.EventSystems.PointerEventData (Unity UI events): one pointer's state as the EventSystem
// hands it to handlers (position, pointerId, useDragThreshold; the rest is kept internally).
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        readonly EventSystem m_EventSystem;

        internal PointerEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        public Vector2 position { get; set; }

        public int pointerId { get; set; }

        public bool useDragThreshold { get; set; } = true;

        internal Vector2 delta { get; set; }

        internal Vector2 pressPosition { get; set; }

        internal bool dragging { get; set; }

        internal bool eligibleForClick { get; set; }

        internal GameObject pointerEnter { get; set; }

        internal GameObject pointerPress { get; set; }

        internal GameObject rawPointerPress { get; set; }

        internal GameObject pointerDrag { get; set; }
    }
}

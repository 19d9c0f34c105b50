// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI events, with the Input System UI module's pointer
// reading folded in): each Update the current EventSystem reads the mouse and touches from the Input System and
// delivers pointer enter/exit/down/up/click, initialize-potential-drag and drag to the topmost raycast target, after
// the layout pass has placed the UI.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    [DisallowMultipleComponent]
    internal class EventSystem : MonoBehaviour
    {
        internal const int k_MousePointerId = -1;
        internal const float k_DragThresholdPixels = 10f;

        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        sealed class PointerState
        {
            internal PointerEventData data;
            internal bool wasPressed;
            internal bool hasLast;
            internal Vector2 last;
            internal readonly List<GameObject> hovered = new List<GameObject>();
        }

        // The mouse (-1) and touch slots (1, 2, ...); the primary touch has its own state, also pointerId 1.
        readonly Dictionary<int, PointerState> m_Pointers = new Dictionary<int, PointerState>();
        PointerState m_PrimaryTouch;

        static EventSystem()
        {
            EngineLoop.Reset += () => s_Systems.Clear();
        }

        internal static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                if (value != null && s_Systems.Remove(value))
                {
                    s_Systems.Insert(0, value);
                }
            }
        }

        private void OnEnable()
        {
            if (!s_Systems.Contains(this))
            {
                s_Systems.Add(this);
            }
        }

        private void OnDisable()
        {
            s_Systems.Remove(this);
            foreach (PointerState state in m_Pointers.Values)
            {
                ReleaseAll(state);
            }
            if (m_PrimaryTouch != null)
            {
                ReleaseAll(m_PrimaryTouch);
            }
            m_Pointers.Clear();
            m_PrimaryTouch = null;
        }

        private void Update()
        {
            if (current != this)
            {
                return;
            }
            ProcessInput();
        }

        // One pass over the pointers the Input System reports.
        internal void ProcessInput()
        {
            LayoutPass.Run();
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                ProcessPointer(State(k_MousePointerId), mouse.position.ReadValue(), mouse.leftButton.isPressed, true);
            }

            Touchscreen screen = Touchscreen.current;
            if (screen != null)
            {
                bool anyTouch = false;
                int slot = 0;
                foreach (var touch in screen.touches)
                {
                    slot++;
                    bool pressed = touch.press.isPressed;
                    if (!pressed && (!m_Pointers.TryGetValue(slot, out PointerState held) || !held.wasPressed))
                    {
                        continue;
                    }
                    anyTouch = true;
                    ProcessPointer(State(slot), touch.position.ReadValue(), pressed, false);
                }
                // The primary touch stands for the first finger when no touch slot reports one.
                if (!anyTouch)
                {
                    var primary = screen.primaryTouch;
                    if (m_PrimaryTouch == null)
                    {
                        m_PrimaryTouch = new PointerState { data = new PointerEventData(this) { pointerId = 1 } };
                    }
                    ProcessPointer(m_PrimaryTouch, primary.position.ReadValue(), primary.press.isPressed, false);
                }
            }
        }

        // One pointer's sample for this frame, as ProcessInput feeds it; tests may feed pointers directly. A pointer
        // that hovers while up (a mouse) gets enter and exit without a press; a touch only while pressed.
        internal void FeedPointer(int pointerId, Vector2 screenPosition, bool pressed, bool hoversWhileUp)
        {
            ProcessPointer(State(pointerId), screenPosition, pressed, hoversWhileUp);
        }

        PointerState State(int pointerId)
        {
            if (!m_Pointers.TryGetValue(pointerId, out PointerState state))
            {
                state = new PointerState { data = new PointerEventData(this) { pointerId = pointerId } };
                m_Pointers[pointerId] = state;
            }
            return state;
        }

        void ProcessPointer(PointerState state, Vector2 position, bool pressed, bool hoversWhileUp)
        {
            PointerEventData data = state.data;
            data.delta = state.hasLast ? position - state.last : Vector2.zero;
            data.position = position;
            state.last = position;
            state.hasLast = true;

            bool pressedNow = pressed && !state.wasPressed;
            bool releasedNow = !pressed && state.wasPressed;
            state.wasPressed = pressed;
            if (!pressed && !releasedNow && !hoversWhileUp)
            {
                return;
            }

            GameObject hit = RaycastTop(position);
            if (pressed || hoversWhileUp)
            {
                UpdateHover(state, hit);
            }
            if (pressedNow)
            {
                Press(data, position, hit);
            }
            else if (pressed)
            {
                Drag(data);
            }
            if (releasedNow)
            {
                Release(data, hit);
                if (!hoversWhileUp)
                {
                    UpdateHover(state, null);
                }
            }
        }

        void Press(PointerEventData data, Vector2 position, GameObject hit)
        {
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = position;

            GameObject press = ExecuteHierarchy<IPointerDownHandler>(hit, data, (h, e) => h.OnPointerDown(e));
            if (press == null)
            {
                press = GetHandler<IPointerClickHandler>(hit);
            }
            data.pointerPress = press;
            data.rawPointerPress = hit;

            data.pointerDrag = GetHandler<IDragHandler>(hit);
            if (data.pointerDrag != null)
            {
                Execute<IInitializePotentialDragHandler>(data.pointerDrag, data, (h, e) => h.OnInitializePotentialDrag(e));
            }
        }

        void Drag(PointerEventData data)
        {
            if (data.pointerDrag == null)
            {
                return;
            }
            bool moving = data.delta.sqrMagnitude > 0f;
            if (!moving)
            {
                return;
            }
            if (!data.dragging)
            {
                Vector2 travel = data.position - data.pressPosition;
                if (data.useDragThreshold && travel.sqrMagnitude < k_DragThresholdPixels * k_DragThresholdPixels)
                {
                    return;
                }
                data.dragging = true;
            }
            // A drag taken by another object than the one pressed cancels the press (and its click).
            if (data.pointerPress != null && data.pointerPress != data.pointerDrag)
            {
                Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp(e));
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            Execute<IDragHandler>(data.pointerDrag, data, (h, e) => h.OnDrag(e));
        }

        void Release(PointerEventData data, GameObject hit)
        {
            if (data.pointerPress != null)
            {
                Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp(e));
            }
            GameObject clickHandler = GetHandler<IPointerClickHandler>(hit);
            if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
            {
                Execute<IPointerClickHandler>(data.pointerPress, data, (h, e) => h.OnPointerClick(e));
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerDrag = null;
            data.dragging = false;
        }

        // Exit from the old target up to the first ancestor shared with the new one, enter from the new one up to it.
        void UpdateHover(PointerState state, GameObject target)
        {
            PointerEventData data = state.data;
            state.hovered.RemoveAll(g => g == null);
            GameObject old = data.pointerEnter;
            if (old == null)
            {
                // A destroyed target counts as none.
                old = null;
            }
            if (old == target && (target != null || state.hovered.Count == 0))
            {
                return;
            }
            if (target == null)
            {
                ReleaseHover(state);
                return;
            }

            Transform common = null;
            if (old != null)
            {
                for (Transform t = old.transform; t != null; t = t.parent)
                {
                    if (target.transform.IsChildOf(t))
                    {
                        common = t;
                        break;
                    }
                }
                for (Transform t = old.transform; t != null && t != common; t = t.parent)
                {
                    Execute<IPointerExitHandler>(t.gameObject, data, (h, e) => h.OnPointerExit(e));
                    state.hovered.Remove(t.gameObject);
                }
            }
            else
            {
                foreach (GameObject g in state.hovered.ToArray())
                {
                    if (!target.transform.IsChildOf(g.transform))
                    {
                        Execute<IPointerExitHandler>(g, data, (h, e) => h.OnPointerExit(e));
                        state.hovered.Remove(g);
                    }
                }
            }

            data.pointerEnter = target;
            var entering = new List<GameObject>();
            for (Transform t = target.transform; t != null && t != common; t = t.parent)
            {
                if (!state.hovered.Contains(t.gameObject))
                {
                    entering.Add(t.gameObject);
                }
            }
            foreach (GameObject g in entering)
            {
                state.hovered.Add(g);
                Execute<IPointerEnterHandler>(g, data, (h, e) => h.OnPointerEnter(e));
            }
        }

        void ReleaseHover(PointerState state)
        {
            PointerEventData data = state.data;
            foreach (GameObject g in state.hovered.ToArray())
            {
                if (g != null)
                {
                    Execute<IPointerExitHandler>(g, data, (h, e) => h.OnPointerExit(e));
                }
            }
            state.hovered.Clear();
            data.pointerEnter = null;
        }

        void ReleaseAll(PointerState state)
        {
            if (state.wasPressed)
            {
                Release(state.data, null);
                state.wasPressed = false;
            }
            ReleaseHover(state);
        }

        // ------------------------------------------------------------------ raycast

        // The topmost raycast target under a screen point: an active Graphic with raycastTarget, drawn by an enabled
        // canvas that has an enabled GraphicRaycaster, not blocked by a CanvasGroup, and containing the point.
        // Overlay canvases come first, then the higher root sortingOrder, then the later element in hierarchy order.
        internal static GameObject RaycastTop(Vector2 screenPoint)
        {
            Graphic best = null;
            bool bestOverlay = false;
            int bestOrder = 0;
            List<int> bestKey = null;
            foreach (Graphic g in EngineLoop.FindComponents<Graphic>(false))
            {
                if (g == null || !g.isActiveAndEnabled || !g.raycastTarget)
                {
                    continue;
                }
                RectTransform rect = g.rectTransform;
                if (rect == null)
                {
                    continue;
                }
                Canvas canvas = UiGraph.DrawingCanvas(g.transform);
                if (canvas == null || !canvas.isActiveAndEnabled)
                {
                    continue;
                }
                GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster == null || !raycaster.isActiveAndEnabled)
                {
                    continue;
                }
                if (!UiGraph.GroupsBlockRaycasts(g.transform))
                {
                    continue;
                }
                if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, canvas.EventCamera))
                {
                    continue;
                }
                bool overlay = canvas.DrawsAsOverlay;
                int order = canvas.rootCanvas.sortingOrder;
                List<int> key = UiGraph.HierarchyKey(g.transform);
                bool better;
                if (best == null)
                {
                    better = true;
                }
                else if (overlay != bestOverlay)
                {
                    better = overlay;
                }
                else if (order != bestOrder)
                {
                    better = order > bestOrder;
                }
                else
                {
                    better = UiGraph.CompareHierarchy(key, bestKey) > 0;
                }
                if (better)
                {
                    best = g;
                    bestOverlay = overlay;
                    bestOrder = order;
                    bestKey = key;
                }
            }
            return best != null ? best.gameObject : null;
        }

        // ------------------------------------------------------------------ delivery

        static bool IsLive(Component c)
        {
            if (c == null)
            {
                return false;
            }
            return !(c is Behaviour b) || b.isActiveAndEnabled;
        }

        static bool HasHandler<T>(GameObject go) where T : class
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is T && IsLive(c))
                {
                    return true;
                }
            }
            return false;
        }

        // The first object at or above go with a live handler of T.
        static GameObject GetHandler<T>(GameObject go) where T : class
        {
            if (go == null)
            {
                return null;
            }
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (HasHandler<T>(t.gameObject))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        static GameObject ExecuteHierarchy<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call) where T : class
        {
            GameObject handler = GetHandler<T>(go);
            if (handler != null)
            {
                Execute(handler, data, call);
            }
            return handler;
        }

        // Calls every live handler of T on go; an exception in one is logged and the rest still run.
        static bool Execute<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call) where T : class
        {
            if (go == null)
            {
                return false;
            }
            bool any = false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is T handler && IsLive(c))
                {
                    any = true;
                    try
                    {
                        call(handler, data);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            return any;
        }
    }
}

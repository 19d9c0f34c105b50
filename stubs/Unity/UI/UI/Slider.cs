// Stand-in for UnityEngine.UI.Slider (Unity UI): a left-to-right slider. The value is clamped to min..max, changes fire
// onValueChanged, the fill and handle rects are anchored at the normalized value, and a press or drag inside the
// handle's (or fill's) parent area sets the value from the pointer.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        RectTransform m_FillRect;
        RectTransform m_HandleRect;
        float m_MinValue;
        float m_MaxValue = 1f;
        float m_Value;
        UnityEvent<float> m_OnValueChanged = new UnityEvent<float>();

        public RectTransform fillRect
        {
            get => m_FillRect;
            set
            {
                m_FillRect = value;
                UpdateVisuals();
            }
        }

        public RectTransform handleRect
        {
            get => m_HandleRect;
            set
            {
                m_HandleRect = value;
                UpdateVisuals();
            }
        }

        public float minValue
        {
            get => m_MinValue;
            set
            {
                if (m_MinValue == value)
                {
                    return;
                }
                m_MinValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                if (m_MaxValue == value)
                {
                    return;
                }
                m_MaxValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public UnityEvent<float> onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        internal float NormalizedValue
        {
            get
            {
                if (Mathf.Approximately(m_MinValue, m_MaxValue))
                {
                    return 0f;
                }
                return Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            }
            set => Set(Mathf.Lerp(m_MinValue, m_MaxValue, value), true);
        }

        void Set(float input, bool sendCallback)
        {
            float low = m_MinValue < m_MaxValue ? m_MinValue : m_MaxValue;
            float high = m_MinValue < m_MaxValue ? m_MaxValue : m_MinValue;
            float clamped = Mathf.Clamp(input, low, high);
            if (m_Value == clamped)
            {
                return;
            }
            m_Value = clamped;
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(clamped);
            }
        }

        void UpdateVisuals()
        {
            float n = NormalizedValue;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = new Vector2(0f, 0f);
                m_FillRect.anchorMax = new Vector2(n, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, 0f);
                m_HandleRect.anchorMax = new Vector2(n, 1f);
            }
        }

        // The value under the pointer, across the handle's area (or the fill's when there is no handle).
        void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = null;
            if (m_HandleRect != null)
            {
                area = m_HandleRect.parent as RectTransform;
            }
            if (area == null && m_FillRect != null)
            {
                area = m_FillRect.parent as RectTransform;
            }
            if (area == null)
            {
                return;
            }
            Rect r = area.rect;
            if (r.width <= 0f)
            {
                return;
            }
            Canvas canvas = UiGraph.DrawingCanvas(transform);
            Camera cam = canvas != null ? canvas.EventCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, cam, out Vector2 local))
            {
                return;
            }
            NormalizedValue = Mathf.Clamp01((local.x - r.xMin) / r.width);
        }

        internal override void PointerDown(PointerEventData eventData)
        {
            base.PointerDown(eventData);
            if (AcceptsPointer())
            {
                UpdateDrag(eventData);
            }
        }

        void IDragHandler.OnDrag(PointerEventData eventData)
        {
            if (AcceptsPointer())
            {
                UpdateDrag(eventData);
            }
        }

        void IInitializePotentialDragHandler.OnInitializePotentialDrag(PointerEventData eventData)
        {
            eventData.useDragThreshold = false;
        }
    }
}

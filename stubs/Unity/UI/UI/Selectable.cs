// Stand-in for UnityEngine.UI.Selectable and UnityEngine.UI.ColorBlock (Unity UI): the base of interactive controls;
// holds transition, colours and target graphic, tracks hover and press, and answers whether it is interactable
// (itself and every CanvasGroup above it). Tints are held, not drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        Color m_HighlightedColor;
        Color m_PressedColor;

        public Color highlightedColor
        {
            get => m_HighlightedColor;
            set => m_HighlightedColor = value;
        }

        public Color pressedColor
        {
            get => m_PressedColor;
            set => m_PressedColor = value;
        }

        // Unity's defaults: a light grey tint on hover, a darker one when pressed.
        internal static ColorBlock Default => new ColorBlock
        {
            m_HighlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            m_PressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f)
        };
    }

    public class Selectable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
        }

        Transition m_Transition = Transition.ColorTint;
        ColorBlock m_Colors = ColorBlock.Default;
        Graphic m_TargetGraphic;
        internal bool m_Interactable = true;
        internal bool m_PointerInside;
        internal bool m_PointerDown;

        public Transition transition
        {
            get => m_Transition;
            set => m_Transition = value;
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set => m_Colors = value;
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set => m_TargetGraphic = value;
        }

        internal bool IsInteractable() => m_Interactable && UiGraph.GroupsInteractable(transform);

        // Pointer events are for the left button of a live, interactable control.
        internal bool AcceptsPointer() => isActiveAndEnabled && IsInteractable();

        private void Awake()
        {
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        private void OnDisable()
        {
            m_PointerInside = false;
            m_PointerDown = false;
        }

        internal virtual void PointerDown(PointerEventData eventData)
        {
            if (AcceptsPointer())
            {
                m_PointerDown = true;
            }
        }

        internal virtual void PointerUp(PointerEventData eventData)
        {
            m_PointerDown = false;
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData) => PointerDown(eventData);

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData) => PointerUp(eventData);

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) => m_PointerInside = true;

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) => m_PointerInside = false;
    }
}

// Stand-in for UnityEngine.UI.Button (Unity UI): a click from the EventSystem on a live, interactable button
// invokes onClick.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler
    {
        UnityEvent m_OnClick = new UnityEvent();

        public UnityEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (!AcceptsPointer())
            {
                return;
            }
            m_OnClick.Invoke();
        }
    }
}

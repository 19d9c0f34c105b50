// Stand-in for UnityEngine.UI.Graphic (Unity UI): the base of drawn UI elements; holds colour and raycastTarget,
// and is what the EventSystem's raycasts hit.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class Graphic : MonoBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;

        internal Graphic()
        {
        }

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }
}

// Stand-in for UnityEngine.CanvasGroup (Unity engine UI): alpha, interactable and blocksRaycasts for a subtree,
// read by the UI's raycasts, its Selectables and the screen listing.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        bool m_Interactable = true;
        bool m_BlocksRaycasts = true;

        internal CanvasGroup()
        {
        }

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }
    }
}

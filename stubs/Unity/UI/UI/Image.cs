// Stand-in for UnityEngine.UI.Image (Unity UI): holds its sprite and how it is drawn (type, fill, aspect); draws nothing.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Radial360 = 4
        }

        Sprite m_Sprite;
        Type m_Type = Type.Simple;
        bool m_PreserveAspect;
        bool m_FillCenter = true;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1f;
        float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }

        public bool fillCenter
        {
            get => m_FillCenter;
            set => m_FillCenter = value;
        }

        public FillMethod fillMethod
        {
            get => m_FillMethod;
            set => m_FillMethod = value;
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public float pixelsPerUnitMultiplier
        {
            get => m_PixelsPerUnitMultiplier;
            set => m_PixelsPerUnitMultiplier = value < 0.01f ? 0.01f : value;
        }
    }
}

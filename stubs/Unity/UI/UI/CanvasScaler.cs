// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI): holds its scale mode and reference resolution; with
// ScaleWithScreenSize the root canvas scale blends the width and height ratios in log2 space by matchWidthOrHeight.
using System;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
        }

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode
        {
            get => m_UiScaleMode;
            set => m_UiScaleMode = value;
        }

        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set => m_ReferenceResolution = value;
        }

        public float matchWidthOrHeight
        {
            get => m_MatchWidthOrHeight;
            set => m_MatchWidthOrHeight = Mathf.Clamp01(value);
        }

        internal float ComputeScaleFactor(Vector2 screen)
        {
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                return 1f;
            }
            if (m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f)
            {
                return 1f;
            }
            double logWidth = Math.Log(screen.x / m_ReferenceResolution.x, 2.0);
            double logHeight = Math.Log(screen.y / m_ReferenceResolution.y, 2.0);
            double blended = logWidth + (logHeight - logWidth) * m_MatchWidthOrHeight;
            return (float)Math.Pow(2.0, blended);
        }
    }
}

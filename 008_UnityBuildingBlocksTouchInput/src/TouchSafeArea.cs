/*
 * Stretches this RectTransform over the screen's safe area by setting its anchors to the safe
 * area's fractions of the screen and zeroing its offsets. OnEnable fits it once. After that,
 * Update compares the screen size and safe area with the values last applied and fits again only
 * when one of them changes.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Keeps a RectTransform inside the display's safe area: anchors track notches, corners and rounded
    /// screens while offsets stay zero.
    /// </summary>
    /// <remarks>
    /// Place touch controls under it to keep them clear of the screen's unsafe rim. Re-fits whenever
    /// the resolution or the safe area changes.
    /// </remarks>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Safe Area")]
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class TouchSafeArea : MonoBehaviour
    {
        /// <summary>
        /// Values from the last Apply, which Update compares against every frame.
        /// </summary>
        private Rect m_AppliedSafeArea;
        private int m_AppliedWidth;
        private int m_AppliedHeight;

        /// <summary>The safe area, in pixels, that was last applied.</summary>
        public Rect AppliedSafeArea
        {
            get { return m_AppliedSafeArea; }
        }

        /// <summary>
        /// Anchors <paramref name="rect"/> to the safe area as fractions of the screen, clamped to 0..1,
        /// with zero offsets.
        /// </summary>
        /// <remarks>
        /// Does nothing for a null rect or a screen without size.
        /// </remarks>
        public static void Fit(RectTransform rect, Rect safeArea, int screenWidth, int screenHeight)
        {
            // A zero screen size would make the divisions below meaningless, so the rect is then
            // left untouched.
            if (rect == null || screenWidth <= 0 || screenHeight <= 0)
            {
                return;
            }

            // Example: a 1000 by 2000 screen whose safe area spans the full width and y from 100
            // to 1900 gives anchors from (0, 0.05) to (1, 0.95).
            Vector2 minimum = new Vector2(safeArea.xMin / screenWidth, safeArea.yMin / screenHeight);
            Vector2 maximum = new Vector2(safeArea.xMax / screenWidth, safeArea.yMax / screenHeight);

            // Clamping keeps the anchors on screen if the reported safe area reaches beyond it.
            rect.anchorMin = new Vector2(Mathf.Clamp01(minimum.x), Mathf.Clamp01(minimum.y));
            rect.anchorMax = new Vector2(Mathf.Clamp01(maximum.x), Mathf.Clamp01(maximum.y));
            // Zero offsets place the rect's edges exactly on its anchors.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Reads the current safe area and resolution, then re-fits this control and caches what was applied.</summary>
        public void Apply()
        {
            // The screen size and safe area are read together, so the cached values match what was
            // fitted.
            m_AppliedSafeArea = Screen.safeArea;
            m_AppliedWidth = Screen.width;
            m_AppliedHeight = Screen.height;
            Fit(transform as RectTransform, m_AppliedSafeArea, m_AppliedWidth, m_AppliedHeight);
        }

        private void OnEnable()
        {
            Apply();
        }

        private void Update()
        {
            // A change in size or safe area, such as after a rotation, triggers a new fit;
            // otherwise the frame does nothing.
            if (Screen.width != m_AppliedWidth || Screen.height != m_AppliedHeight ||
                Screen.safeArea != m_AppliedSafeArea)
            {
                Apply();
            }
        }
    }
}

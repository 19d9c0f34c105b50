/*
 * Tints and scales a button's image to show whether a finger is on it. Each frame the base view
 * calls Draw, which reads the pressed state from the control beside it and then sets the colour
 * and scale for that state. When the view deactivates, the scale goes back to one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Press feedback for a <see cref="TouchButton"/>: the image gets a brighter tint and a
    /// slightly smaller scale while a finger is on it.
    /// </summary>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Button View")]
    public sealed class TouchButtonView : TouchControlView
    {
        /// <summary>The default <see cref="PressedScale"/>: a 92% shrink.</summary>
        public const float k_DefaultPressedScale = 0.92f;

        /// <summary>The default <see cref="NormalColor"/>: light, translucent white.</summary>
        public static readonly Color k_DefaultNormalColor = new Color(1f, 1f, 1f, 0.55f);

        /// <summary>The default <see cref="PressedColor"/>: nearly opaque white.</summary>
        public static readonly Color k_DefaultPressedColor = new Color(1f, 1f, 1f, 0.95f);

        [SerializeField]
        [Tooltip("The image to tint, or empty to use the Image on this GameObject.")]
        private Image m_Target;

        [SerializeField]
        [Tooltip("Tint while no finger is on the button.")]
        private Color m_NormalColor = k_DefaultNormalColor;

        [SerializeField]
        [Tooltip("Tint while a finger is on the button.")]
        private Color m_PressedColor = k_DefaultPressedColor;

        [SerializeField]
        [Range(0.5f, 1.2f)]
        [Tooltip("Image scale while pressed, where 1 turns the effect off.")]
        private float m_PressedScale = k_DefaultPressedScale;

        /// <summary>The image that gets tinted and scaled; when unset, the Image on this GameObject.</summary>
        public Image Target
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed image as unset, so the
                // lookup runs again.
                if (m_Target != null)
                {
                    return m_Target;
                }

                // The Image that is found gets cached; when the GameObject has none, the field
                // stays null and every later read searches again.
                return m_Target = GetComponent<Image>();
            }
            set { m_Target = value; }
        }

        /// <summary>Tint while no finger is on the button.</summary>
        public Color NormalColor
        {
            get { return m_NormalColor; }
            set { m_NormalColor = value; }
        }

        /// <summary>Tint while a finger is on the button.</summary>
        public Color PressedColor
        {
            get { return m_PressedColor; }
            set { m_PressedColor = value; }
        }

        /// <summary>Image scale while pressed, clamped to 0.5..1.2, where 1 turns the effect off.</summary>
        public float PressedScale
        {
            get { return m_PressedScale; }
            set { m_PressedScale = Mathf.Clamp(value, 0.5f, 1.2f); }
        }

        /// <summary>The button's state.</summary>
        public TouchButton Button
        {
            get { return Control as TouchButton; }
        }

        /// <summary>The scale the image gets: the pressed scale while pressed, otherwise one.</summary>
        public static float ScaleFor(bool pressed, float pressedScale)
        {
            // With the default 0.92, a pressed button draws at 0.92 and a released one at 1.
            return pressed ? pressedScale : 1f;
        }

        protected override void Draw()
        {
            // Draw is only reached from the base view after it has checked Control against null,
            // so Control is never null below.
            Image image = Target;
            if (image == null)
            {
                return;
            }

            bool pressed = Control.IsPressed;
            // The whole tint, alpha included, is swapped at once, with no fade between the two
            // colours.
            image.color = pressed ? m_PressedColor : m_NormalColor;

            float scale = ScaleFor(pressed, m_PressedScale);
            // Z stays at 1 so only the flat image shrinks or grows around its pivot.
            image.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        protected override void OnDeactivated()
        {
            Image image = Target;
            if (image != null)
            {
                // Only the scale is reset, so a disabled view does not leave its image shrunk; the
                // tint stays as it was last drawn.
                image.rectTransform.localScale = Vector3.one;
            }
        }
    }
}

/*
 * Holds the shared look of input prompts: sprites, text colour, font, sizes and screen offset,
 * plus one InputPromptDeviceLook row per input device. InputPrompt calls For with the current
 * device to get that row's glyph, glyph text, label and Hide flag, and passes the whole style to
 * its view. The property setters clamp sizes to at least 1, matching the inspector's minimums for
 * values set from script.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// The look of an Input Prompt: one asset shared by every prompt that
    /// should read alike. It holds no scene references.
    /// </summary>
    [CreateAssetMenu(menuName = "Building Blocks/Input Prompt Style", fileName = "InputPromptStyle")]
    public sealed class InputPromptStyle : ScriptableObject
    {
        [Header("Look")]
        [SerializeField, Tooltip("Behind the glyph. Empty draws a plain box.")]
        Sprite m_GlyphBackground;

        [SerializeField, Tooltip("Behind the label. Empty draws a plain box.")]
        Sprite m_LabelBackground;

        [SerializeField, Tooltip("The hint dot shown from far away. Empty draws a soft round dot.")]
        Sprite m_HintDot;

        [SerializeField, Tooltip("Colour of the label, the glyph text and the hint dot.")]
        Color m_TextColor = new Color32(254, 218, 170, 255);

        [SerializeField, Tooltip("Font of the label and glyph text. Empty uses Unity's built-in font.")]
        Font m_Font;

        /// <summary>
        /// Min takes a float but applies to this int field in the inspector. The FontSize setter
        /// applies the same floor of 1 for scripts.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("Label text size, in reference pixels at 1920x1080.")]
        int m_FontSize = 28;

        [SerializeField, Min(1f), Tooltip("Width and height of the glyph box, in reference pixels at 1920x1080.")]
        float m_GlyphSize = 56f;

        [SerializeField, Min(1f), Tooltip("Diameter of the hint dot, in reference pixels at 1920x1080.")]
        float m_HintDotSize = 18f;

        [SerializeField, Tooltip("Where the glyph and label sit relative to the anchor point, in reference pixels. Positive is up and right.")]
        Vector2 m_Offset = new Vector2(14f, 14f);

        [Header("Per device")]
        [SerializeField]
        InputPromptDeviceLook m_KeyboardMouse = new InputPromptDeviceLook("E");

        [SerializeField]
        InputPromptDeviceLook m_Gamepad = new InputPromptDeviceLook("A");

        [SerializeField]
        InputPromptDeviceLook m_Touch = new InputPromptDeviceLook("Tap");

        /// <summary>
        /// Starts with empty glyph text, so IsSet is false and For falls back to the Gamepad row
        /// until something here is filled in.
        /// </summary>
        [SerializeField, InspectorLabel("A-Right Gamepad"), Tooltip("Used instead of Gamepad on platforms with the A-Right layout (A on the east button). Leave empty to use Gamepad there too.")]
        InputPromptDeviceLook m_ARightGamepad = new InputPromptDeviceLook(string.Empty);

        /// <summary>
        /// The look for one device, falling back to the gamepad row when an
        /// A-Right row has been left empty.
        /// </summary>
        public InputPromptDeviceLook For(InputDeviceKind device)
        {
            // KeyboardMouse, and any value not listed, use the keyboard row through the default
            // case.
            switch (device)
            {
                case InputDeviceKind.Gamepad:
                    return m_Gamepad;

                case InputDeviceKind.Touch:
                    return m_Touch;

                case InputDeviceKind.ARightGamepad:
                    // A null row, which can come from older serialized data or a script, also
                    // falls back to Gamepad, so callers always get a non-null look as long as
                    // m_Gamepad is set.
                    return m_ARightGamepad == null || !m_ARightGamepad.IsSet ? m_Gamepad : m_ARightGamepad;

                default:
                    return m_KeyboardMouse;
            }
        }

        public InputPromptDeviceLook KeyboardMouse => m_KeyboardMouse;
        public InputPromptDeviceLook Gamepad => m_Gamepad;
        public InputPromptDeviceLook Touch => m_Touch;
        public InputPromptDeviceLook ARightGamepad => m_ARightGamepad;

        public Sprite GlyphBackground { get => m_GlyphBackground; set => m_GlyphBackground = value; }
        public Sprite LabelBackground { get => m_LabelBackground; set => m_LabelBackground = value; }
        public Sprite HintDot { get => m_HintDot; set => m_HintDot = value; }
        public Color TextColor { get => m_TextColor; set => m_TextColor = value; }
        public Font Font { get => m_Font; set => m_Font = value; }
        /// <summary>
        /// The setters clamp the same way the inspector's Min attribute does. For example, FontSize
        /// = 0 stores 1 and GlyphSize = -5 stores 1.
        /// </summary>
        public int FontSize { get => m_FontSize; set => m_FontSize = Mathf.Max(1, value); }
        public float GlyphSize { get => m_GlyphSize; set => m_GlyphSize = Mathf.Max(1f, value); }
        public float HintDotSize { get => m_HintDotSize; set => m_HintDotSize = Mathf.Max(1f, value); }
        public Vector2 Offset { get => m_Offset; set => m_Offset = value; }
    }
}

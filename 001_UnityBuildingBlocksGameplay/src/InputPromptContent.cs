/*
 * Holds, read-only, everything one on-screen prompt shows: the prompt, the transform it is placed
 * at, the device kind it was built for, the glyph as a sprite and as text, the label, and the
 * style.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public readonly struct InputPromptContent
    {
        public readonly InputPrompt Prompt;
        public readonly Transform Anchor;
        public readonly InputDeviceKind Device;
        public readonly Sprite Glyph;
        public readonly string GlyphText;
        public readonly string Label;
        public readonly InputPromptStyle Style;

        public InputPromptContent(InputPrompt prompt, Transform anchor, InputDeviceKind device, Sprite glyph, string glyphText,
            string label, InputPromptStyle style)
        {
            Prompt = prompt;
            Anchor = anchor;
            Device = device;
            Glyph = glyph;
            GlyphText = glyphText;
            Label = label;
            Style = style;
        }
    }
}

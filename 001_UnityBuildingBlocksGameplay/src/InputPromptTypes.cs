/*
 * Declares input device kinds and prompt states, the view interface a prompt drives through
 * Present, Contains and Release, and an internal gate asked whether a press is admitted.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public enum InputDeviceKind
    {
        KeyboardMouse,
        Gamepad,
        Touch,
        ARightGamepad
    }

    public enum InputPromptState
    {
        Hidden,
        Hint,
        Full
    }

    public interface IInputPromptView
    {
        void Present(InputPromptState state, in InputPromptContent content);
        bool Contains(Vector2 screenPoint);
        void Release();
    }

    internal interface IPressGate
    {
        bool AdmitsPress();
    }
}

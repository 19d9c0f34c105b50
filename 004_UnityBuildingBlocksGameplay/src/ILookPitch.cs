/*
 * Exposes a character's vertical look angle, its eye position, and a setter for that angle.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Vertical look angle and eye position of a character.
    /// </summary>
    public interface ILookPitch
    {
        float Pitch { get; }

        Vector3 EyePosition { get; }

        void SetPitch(float pitch);
    }
}

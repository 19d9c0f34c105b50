/*
 * Sets a UI Image's sprite on each run, either always to the configured sprite or, with Toggle on,
 * alternating between that sprite and whatever the image showed on the first run.
 */
using System.Collections;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Changes the sprite displayed by a UI Image component.
/// Optionally toggles back to the original sprite when executed again.
/// </summary>
[System.Serializable]
[InteractionStep("Change Sprite Image")]
public class ChangeSpriteImage : InteractionStep
{
    [SceneObject]
    [Tooltip("The Image component (or GameObject with an Image component) whose sprite will be changed.")]
    public Image Target;

    [Tooltip("The sprite to display on the Image component.")]
    public Sprite Sprite;

    [Tooltip("If true, toggles between the original sprite and the specified Sprite on each execution.")]
    public bool Toggle;

    /// <summary>
    /// Captured only once, on the first run that has a Target, so every later toggle returns to
    /// that sprite and not to an intermediate one.
    /// </summary>
    Sprite m_OriginalSprite;
    bool m_HasCapturedOriginal;

    public override IEnumerator Run(Interaction interaction)
    {
        if (Target == null)
        {
            yield break;
        }

        if (!m_HasCapturedOriginal)
        {
            m_OriginalSprite = Target.sprite;
            m_HasCapturedOriginal = true;
        }

        if (Toggle)
        {
            // The check uses the current sprite, so if something else changed it, the next run
            // sets Sprite rather than restoring.
            if (Target.sprite == Sprite)
            {
                Target.sprite = m_OriginalSprite;
            }
            else
            {
                Target.sprite = Sprite;
            }
        }
        else
        {
            Target.sprite = Sprite;
        }
    }

    public override void Stop(Interaction interaction) { }
}

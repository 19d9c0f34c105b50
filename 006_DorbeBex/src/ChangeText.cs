/*
 * Writes configured text into a TextMeshPro label on each run, and with Toggle on alternates
 * between that text and the label's text captured on the first run.
 */
using System.Collections;
using Unity.BuildingBlocks.Gameplay;
using TMPro;
using UnityEngine;

/// <summary>
/// Updates the text shown on a TextMeshPro UI label.
/// </summary>
[System.Serializable]
[InteractionStep("Change Text")]
public class ChangeText : InteractionStep
{
    [SceneObject]
    [Tooltip("The TextMeshProUGUI component whose text will be changed.")]
    public TextMeshProUGUI Target;

    [TextArea]
    [Tooltip("The text to display on the TextMeshProUGUI component.")]
    public string Text;

    [Tooltip("If true, toggles between the original text and the specified Text on each execution.")]
    public bool Toggle;

    string m_OriginalText;
    bool m_HasCapturedOriginal;

    public override IEnumerator Run(Interaction interaction)
    {
        if (Target == null)
        {
            yield break;
        }

        if (!m_HasCapturedOriginal)
        {
            m_OriginalText = Target.text;
            m_HasCapturedOriginal = true;
        }

        // A null Text is treated as empty, so neither the comparison nor the assignment below ever
        // uses null.
        var newText = Text ?? string.Empty;
        // Restores only when the label already shows newText; any other current text, including
        // the original, gets newText.
        if (Toggle && Target.text == newText)
        {
            Target.text = m_OriginalText;
        }
        else
        {
            Target.text = newText;
        }
    }
}

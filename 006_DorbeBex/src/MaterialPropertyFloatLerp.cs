/*
 * Animates one float property on a MeshRenderer's material from m_StartValue to m_EndValue over
 * m_Duration seconds, one step per frame, and Stop puts the start value back.
 */
using System.Collections;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

/// <summary>
/// Animates a float parameter on a MeshRenderer's material over a specified duration.
/// </summary>
[System.Serializable]
[InteractionStep("MaterialPropertyFloatLerp")]
public class MaterialPropertyFloatLerp : InteractionStep
{
    [SceneObject]
    public MeshRenderer Target;

    [SerializeField] string m_PropertyName;
    [SerializeField] float m_StartValue;
    [SerializeField] float m_EndValue = 1.0f;
    [SerializeField, Min(0f)] float m_Duration = 1.0f;

    int m_MaterialPropertyId;

    public override IEnumerator Run(Interaction interaction)
    {
        if (Target == null || Target.sharedMaterial == null || string.IsNullOrWhiteSpace(m_PropertyName))
        {
            yield break;
        }

        // Cache the property ID for performance
        m_MaterialPropertyId = Shader.PropertyToID(m_PropertyName);

        // Set initial value
        Target.material.SetFloat(m_MaterialPropertyId, m_StartValue);

        var elapsed = 0f;
        // Uses <= so the end value is written at least once: on the last frame elapsed passes
        // m_Duration and t clamps to 1. For example, 1 second at 0.4 s frames gives t of 0.4, 0.8,
        // then 1.
        while (elapsed <= m_Duration)
        {
            // Prefers the interaction's frame time and falls back to Time.deltaTime when there is
            // no interaction or it reports zero.
            var delta = interaction != null && interaction.DeltaTime > 0f ? interaction.DeltaTime : Time.deltaTime;
            elapsed += delta;

            var t = Mathf.Clamp01(elapsed / m_Duration);
            var currentValue = Mathf.Lerp(m_StartValue, m_EndValue, t);

            Target.material.SetFloat(m_MaterialPropertyId, currentValue);
            yield return null;
        }
    }

    public override void Stop(Interaction interaction)
    {
        if (Target == null || Target.sharedMaterial == null || string.IsNullOrWhiteSpace(m_PropertyName))
        {
            return;
        }

        m_MaterialPropertyId = Shader.PropertyToID(m_PropertyName);
        Target.material.SetFloat(m_MaterialPropertyId, m_StartValue);
    }
}

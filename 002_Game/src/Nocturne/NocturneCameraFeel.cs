/*
 * Gives the first-person camera a short kick that settles. Kick sets an amplitude; every
 * LateUpdate, after the camera rig has placed the view, the camera is tipped up and rolled by
 * that amplitude on a fast wobble, and the amplitude decays exponentially. The next Update takes
 * the tilt off again before the rig runs, so the kick never accumulates into the player's aim.
 */
using UnityEngine;

namespace Game.Nocturne
{
    /// <summary>
    /// A camera kick for the night's hard moments: the Hollow waking, being caught.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class NocturneCameraFeel : MonoBehaviour
    {
        [Tooltip("Degrees the view tips up at a kick of strength 1.")]
        [SerializeField, Min(0f)] float m_PitchDegrees = 6f;

        [Tooltip("Degrees of roll at a kick of strength 1.")]
        [SerializeField, Min(0f)] float m_RollDegrees = 2.5f;

        [Tooltip("How fast a kick settles, per second (exponential).")]
        [SerializeField, Min(0.1f)] float m_Settle = 6f;

        [SerializeField] Camera m_Camera;

        float m_Amplitude;
        float m_Age;
        Quaternion m_Applied = Quaternion.identity;

        /// <summary>Kicks the camera; 1 is the hardest hit. A weaker kick never cuts a stronger one short.</summary>
        public void Kick(float strength)
        {
            if (strength < m_Amplitude) return;
            m_Amplitude = strength;
            m_Age = 0f;
        }

        void Update()
        {
            if (m_Camera != null) m_Camera.transform.localRotation *= Quaternion.Inverse(m_Applied);
            m_Applied = Quaternion.identity;
        }

        void LateUpdate()
        {
            if (m_Amplitude <= 0.001f) { m_Amplitude = 0f; return; }
            if (m_Camera == null) m_Camera = Camera.main;
            if (m_Camera == null) return;
            // Unscaled, so a kick still settles while a cinematic has slowed the game.
            m_Age += Time.unscaledDeltaTime;
            m_Amplitude *= Mathf.Exp(-m_Settle * Time.unscaledDeltaTime);
            float wobble = Mathf.Cos(m_Age * 38f);
            m_Applied = Quaternion.Euler(
                -m_PitchDegrees * m_Amplitude * Mathf.Abs(wobble), 0f, m_RollDegrees * m_Amplitude * wobble);
            m_Camera.transform.localRotation *= m_Applied;
        }
    }
}

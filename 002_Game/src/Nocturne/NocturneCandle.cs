/*
 * A candle the player gathers at dusk. Bind hands it the director and the player. Update tests a
 * vertical cylinder around the candle, the same way a prism relic is collected, and on the first
 * touch reports OnCandleTaken to the director once, then hides its visuals and flame light.
 */
using UnityEngine;

namespace Game.Nocturne
{
    /// <summary>
    /// One of the night's candles: taken by walking up to it, reported to the director once.
    /// </summary>
    [DisallowMultipleComponent]
    public class NocturneCandle : MonoBehaviour
    {
        [Tooltip("Horizontal radius of the pick-up cylinder in metres.")]
        [SerializeField, Min(0.3f)] float m_TakeRadius = 1.2f;

        [Tooltip("Child holding the candle's meshes; hidden once taken. Leave empty to hide nothing but the flame.")]
        [SerializeField] Transform m_VisualRoot;

        [SerializeField] Light m_Flame;

        NocturneDirector m_Director;
        Transform m_Player;
        bool m_Taken;

        /// <summary>Called by the director's Start with the player's mover transform.</summary>
        public void Bind(NocturneDirector director, Transform player)
        {
            m_Director = director;
            m_Player = player;
        }

        void Update()
        {
            if (m_Taken || m_Player == null) return;
            // The player's feet are raised by 0.8 before comparing, as for the prism relics, so a
            // candle on a table is reached by standing beside it.
            Vector3 offset = m_Player.position + Vector3.up * 0.8f - transform.position;
            if (Mathf.Abs(offset.y) <= 1.8f
                && new Vector2(offset.x, offset.z).sqrMagnitude <= m_TakeRadius * m_TakeRadius)
                Take();
        }

        void Take()
        {
            m_Taken = true;
            if (m_VisualRoot != null && m_VisualRoot != transform) m_VisualRoot.gameObject.SetActive(false);
            if (m_Flame != null) m_Flame.enabled = false;
            if (m_Director != null) m_Director.OnCandleTaken(this);
        }
    }
}

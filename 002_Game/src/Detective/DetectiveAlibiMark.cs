/*
 * Shows a marker for one suspect's alibi claim once the game reports that claim as recorded, and
 * hands the player's interaction to the game's alibi test. Availability, the prompt and the
 * caption all key on m_ClaimId and take the suspect's first name from DetectiveCase.Suspects.
 * Refresh must be called to toggle the visual and rewrite the caption, while LateUpdate only
 * animates the orb and turns the label toward the main camera.
 */
using TMPro;
using UnityEngine;

namespace Game.Detective
{
    // A marker where a suspect's alibi claim is tested; shown once the
    // claim is recorded.
    public sealed class DetectiveAlibiMark : DetectiveTarget
    {
        [SerializeField] private string m_ClaimId;           // suspect key of the claim
        [SerializeField] private GameObject m_Visual;        // hidden until the claim is recorded
        [SerializeField] private TMP_Text m_Label;           // alibi caption
        [SerializeField] private Transform m_Orb;            // glowing orb, bobbing

        private float m_Bob;

        public string ClaimId => m_ClaimId;

        // Where the claim is sampled: the orb, or a point above the mark.
        public Vector3 SamplePoint => m_Orb != null ? m_Orb.position : transform.position + Vector3.up * 1.2f;

        /// <summary>
        /// Same HasClaim test that Refresh uses for visibility.
        /// </summary>
        public override bool Available(DetectiveGame game) { return game.HasClaim(m_ClaimId); }

        public override string Prompt(DetectiveGame game)
        {
            // Split(' ')[0] keeps the first word of the suspect's name.
            return $"Check {DetectiveCase.Suspects[m_ClaimId].Name.Split(' ')[0]}'s alibi here";
        }

        public override void Interact(DetectiveGame game) { game.TestAlibi(this); }

        public void Refresh(DetectiveGame game)
        {
            bool shown = game.HasClaim(m_ClaimId);
            // SetActive is called only when visibility actually changes.
            if (m_Visual != null && m_Visual.activeSelf != shown) m_Visual.SetActive(shown);
            if (m_Label != null && shown)
            {
                // Keep the caption unwrapped so the name and the smaller
                // status line are not broken across extra lines.
                if (m_Label.textWrappingMode != TextWrappingModes.NoWrap)
                {
                    m_Label.textWrappingMode = TextWrappingModes.NoWrap;
                    m_Label.overflowMode = TextOverflowModes.Overflow;
                }
                string who = DetectiveCase.Suspects[m_ClaimId].Name.Split(' ')[0];
                string status = game.AlibiStatus(m_ClaimId);
                // Two-line caption, with the status drawn at 70% size through a rich-text size
                // tag.
                m_Label.text = $"{who}'s alibi\n<size=70%>{status}</size>";
            }
        }

        private void LateUpdate()
        {
            // Skips all animation while the visual is hidden.
            if (m_Visual == null || !m_Visual.activeSelf) return;
            m_Bob += Time.deltaTime;
            // Bobs ±0.04 m around 1.25 m, with a period of 2π/1.6 ≈ 3.9 s.
            if (m_Orb != null) m_Orb.localPosition = new Vector3(0f, 1.25f + Mathf.Sin(m_Bob * 1.6f) * 0.04f, 0f);

            // Billboard the card at the camera: a flat slab reads as one
            // sided from any other angle.
            Camera cam = Camera.main;
            if (m_Label != null && cam != null)
            {
                // The label's forward points away from the camera, the orientation in which TMP
                // text reads unmirrored.
                m_Label.transform.rotation = Quaternion.LookRotation(m_Label.transform.position - cam.transform.position);
            }
        }
    }
}

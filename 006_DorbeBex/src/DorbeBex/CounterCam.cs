/*
 * Leans the counter view toward the customer while they talk. It sits on the shop's camera
 * anchor, the transform the first-person rig rides while seated, and keeps the anchor's pose from
 * when it was added as the rest pose. The director sets Lean to 1 while the customer speaks and
 * to 0 otherwise; each LateUpdate eases toward it, moving the anchor a little toward the
 * customer's face and turning part of the way to look at it. LateUpdate runs before the rig's own
 * (its execution order is 100), so the camera follows the anchor in the same frame.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>The counter view's lean toward a talking customer.</summary>
    public class CounterCam : MonoBehaviour
    {
        /// <summary>0 sits back, 1 leans in; the view eases between them.</summary>
        public float Lean;

        /// <summary>Where the customer's face is: the height the shop's key light aims at.</summary>
        static readonly Vector3 k_Face = ShopSet.CustomerSpot + Vector3.up * 1.55f;
        /// <summary>Metres moved toward the face at a full lean.</summary>
        const float k_Reach = 0.12f;
        /// <summary>Share of the turn from the rest view to looking straight at the face.</summary>
        const float k_Turn = 0.5f;
        /// <summary>Seconds the ease takes to close most of the gap.</summary>
        const float k_Smooth = 0.45f;

        Vector3 m_RestPos;
        Quaternion m_RestRot;
        float m_Amount;
        float m_Speed;

        void Awake()
        {
            m_RestPos = transform.localPosition;
            m_RestRot = transform.localRotation;
        }

        void LateUpdate()
        {
            m_Amount = Mathf.SmoothDamp(m_Amount, Lean, ref m_Speed, k_Smooth);
            // Worked in the parent's space, since the rest pose is local.
            var face = transform.parent ? transform.parent.InverseTransformPoint(k_Face) : k_Face;
            var toFace = face - m_RestPos;
            transform.localPosition = m_RestPos + toFace.normalized * (k_Reach * m_Amount);
            transform.localRotation = Quaternion.Slerp(m_RestRot, Quaternion.LookRotation(toFace), k_Turn * m_Amount);
        }
    }
}

/*
 * Reparents a chosen transform in one go and finishes immediately. It either keeps the object's
 * world pose or snaps it onto the new parent with a local offset and rotation. A missing target
 * does nothing. A new parent that is the target itself or inside it is refused with a warning,
 * since that would make a loop in the hierarchy.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    ///   Puts one object under another in the hierarchy: the torch into the player's hand, the key
    ///   onto the table it was taken from, anything into anything. The object keeps its world pose
    ///   unless asked otherwise, which is what picking things up needs.
    /// </summary>
    [System.Serializable]
    [InteractionStep ("Parent To")]
    public sealed class ParentToStep : InteractionStep
    {
        [SerializeField, SceneObject]
        [Tooltip("The object to move in the hierarchy. The torch.")]
        Transform m_Target;
        [SerializeField, SceneObject]
        [Tooltip("Where it goes: a socket on the hand, the table it came from. Empty puts it at the top of the scene, under nothing.")]
        Transform m_NewParent;
        [SerializeField]
        [Tooltip("Snap To Parent puts it exactly on the parent, position and rotation, so a socket you place is the pose. Keep World Pose leaves it where it is and only changes what it moves with.")]
        ParentToPlacement m_Placement = ParentToPlacement.KeepWorldPose;
        [SerializeField]
        [Tooltip("Nudge from the parent when snapping, along the parent's own axes. Moves the torch into the palm without moving the socket.")]
        Vector3 m_LocalOffset;
        [SerializeField]
        [Tooltip("Extra turn from the parent when snapping, in degrees.")]
        Vector3 m_LocalRotation;

        public Transform Target { get => m_Target; set => m_Target = value; }
        public Transform NewParent { get => m_NewParent; set => m_NewParent = value; }
        public ParentToPlacement Placement { get => m_Placement; set => m_Placement = value; }
        public Vector3 LocalOffset { get => m_LocalOffset; set => m_LocalOffset = value; }
        public Vector3 LocalRotation { get => m_LocalRotation; set => m_LocalRotation = value; }

        public override IEnumerator Run(Interaction interaction)
        {
            if (m_Target == null)
                return null;
            // IsChildOf is true for any descendant, not just direct children, so parenting an
            // object under a grandchild is refused too.
            if (m_NewParent != null && (m_NewParent == m_Target || m_NewParent.IsChildOf (m_Target)))
            {
                Debug.LogWarning ($"[Building Blocks] Parent To: '{m_Target.name}' cannot be parented under " +
                                  "itself or one of its own children.", interaction?.Interactable);
                return null;
            }
            var keep = m_Placement == ParentToPlacement.KeepWorldPose;
            // With keep true, Unity adjusts the local values so the world pose stays the same. A
            // null parent moves the object to the scene root.
            m_Target.SetParent (m_NewParent, keep);
            if (!keep)
            {
                // Snapping overwrites the local values after parenting. An offset of (0, 0, 0.1)
                // therefore sits 0.1 along the parent's forward axis, scaled by the parent's
                // scale.
                m_Target.localPosition = m_LocalOffset;
                m_Target.localRotation = Quaternion.Euler (m_LocalRotation);
            }
            // Returning null tells the host the step finished at once.
            return null;
        }
    }
}

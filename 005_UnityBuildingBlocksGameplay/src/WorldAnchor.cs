/*
 * Projects a world point onto the screen each LateUpdate and moves its own rect to that spot in
 * its parent's local space. The point is the target's position plus an offset in the target's own
 * space. The component hides itself through a CanvasGroup alpha of 0 whenever it cannot place the
 * rect or the point is behind the camera. A late default execution order and a public Track let
 * other code read a current IsInFront or snap the rect into place.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    // Keeps a RectTransform over the screen projection of a world Transform, placing it in the
    // local space of its parent rect.
    //
    // LateUpdate, not Update: the marker has to follow a head, hand or camera whose transform a
    // controller or the XR rig writes in Update (and Update order between a MonoBehaviour and
    // tracking scripts is not guaranteed). Tracking after the pose has settled is what keeps
    // the marker glued to what it marks.
    [AddComponentMenu("Building Blocks/World Anchor")]
    [RequireComponent(typeof(RectTransform))]
    [DefaultExecutionOrder(10000)]
    public sealed class WorldAnchor : MonoBehaviour
    {
        /// <summary>
        /// While this is null, the rect stays hidden.
        /// </summary>
        [SerializeField][Tooltip("The world object to follow.")]
        Transform m_Target;

        [SerializeField][Tooltip("Offset from the target, in the target's local space, in metres.")]
        Vector3 m_Offset;

        [SerializeField][Tooltip("The camera that sees the target. Empty uses the main camera.")]
        Camera m_Camera;

        RectTransform m_Rect;
        /// <summary>
        /// Found on the first Track that finds one, then cached.
        /// </summary>
        Canvas m_Canvas;
        CanvasGroup m_Group;

        public Transform Target { get => m_Target; set => m_Target = value; }
        public Vector3 Offset { get => m_Offset; set => m_Offset = value; }
        public Camera Camera { get => m_Camera; set => m_Camera = value; }

        // True while the target is in front of that camera. Behind it the screen projection is
        // mirrored, so the rect is hidden there rather than shown off to the side.
        public bool IsInFront { get; private set; }

        void Awake()
        {
            m_Rect = (RectTransform)transform;

            // For hiding without disabling the component, which would stop the tracking with
            // it.
            m_Group = GetComponent<CanvasGroup>();
            if (m_Group == null)
                m_Group = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Execution order 10000 makes this run after the LateUpdate of scripts with lower order
        /// values.
        /// </summary>
        void LateUpdate() => Track();

        // For when a world object has been teleported and the prompt should not be seen trailing
        // it.
        public void Track()
        {
            if (m_Canvas == null)
                m_Canvas = GetComponentInParent<Canvas>();

            // An unset camera falls back to Camera.main, looked up on each call, so a change of
            // main camera is followed.
            Camera cam = m_Camera != null ? m_Camera : Camera.main;
            if (m_Target == null || cam == null || m_Canvas == null)
            {
                SetInFront(false);
                return;
            }

            // The offset is in target space, so it turns and scales with the target. The z of the
            // result is the depth in front of the camera.
            Vector3 screen = cam.WorldToScreenPoint(m_Target.TransformPoint(m_Offset));

            // A negative z, such as −2, means behind the camera, where the projected x and y are
            // mirrored.
            SetInFront(screen.z > 0f);
            if (!IsInFront)
                return;

            // Where that point lies inside this rect's parent, measured with the space the
            // canvas renders in, whatever that space is.
            var parent = transform.parent as RectTransform;
            // Overlay canvases convert with a null camera; other render modes use the canvas's
            // worldCamera.
            Camera eventCamera = m_Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : m_Canvas.worldCamera;
            // If the conversion fails or there is no parent rect, the rect keeps its last
            // position.
            if (parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, eventCamera, out Vector2 local))
                m_Rect.localPosition = local;
        }

        void SetInFront(bool inFront)
        {
            IsInFront = inFront;
            if (m_Group != null)
                m_Group.alpha = inFront ? 1f : 0f;
        }
    }
}

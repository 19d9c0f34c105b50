/*
 * Makes an object movable: it records its starting pose on wake and wraps it in a single trigger
 * box fitted to its renderers. Other code moves the prop by that box's centre with
 * SetPoseByCentre, shows it as shadow only with SetGhost, and returns it with SendHome. Held and
 * TargetPose are plain properties set from outside.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.ShadowCourt
{
    /// <summary>
    /// Something set out in the courtyard that can be picked up and hung in the
    /// lamp's beam. It remembers where it stood so it can be sent home.
    /// 
    /// The trigger volume is fitted to the prop's own renderers.
    /// </summary>
    public sealed class ShadowProp : MonoBehaviour
    {
        [SerializeField] string m_DisplayName = "a prop";

        Vector3 m_HomePos;
        Quaternion m_HomeRot;
        BoxCollider m_Box;

        public string DisplayName => m_DisplayName;
        public bool Held { get; set; }
        public Vector3 Home => m_HomePos;
        public Pose? TargetPose { get; set; }

        void Awake()
        {
            // The home pose is the pose at load, captured before anything moves the prop.
            m_HomePos = transform.position;
            m_HomeRot = transform.rotation;
            // FitTrigger must run before the collider loop, because that loop keeps m_Box enabled
            // and disables every other collider on the prop and its children.
            FitTrigger();
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = ShadowCastingMode.On;
            // Only the box should catch the ray.
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c != m_Box) c.enabled = false;
        }

        void FitTrigger()
        {
            var b = new Bounds(transform.position, Vector3.zero);
            // The flag makes the bounds start from the first renderer rather than the pivot. With
            // no renderers, the bounds stay zero-sized at the pivot and the box falls back to the
            // 0.25 minimum.
            // Measure with the prop unrotated so the bounds line up with its own axes.
            var rot = transform.rotation;
            transform.rotation = Quaternion.identity;
            bool first = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
            m_Box = gameObject.AddComponent<BoxCollider>();
            m_Box.isTrigger = true;
            // A box in local space, so the prop's own rotation still carries it.
            var s = transform.lossyScale;
            // World bounds are turned into local units by dividing by lossyScale. For example, a
            // width of 2 at scale 4 gives a local width of 0.5. The 0.001 floor prevents division
            // by zero.
            m_Box.center = transform.InverseTransformPoint(b.center);
            m_Box.size = new Vector3(
                Mathf.Max(0.25f, b.size.x / Mathf.Max(0.001f, Mathf.Abs(s.x))),
                Mathf.Max(0.25f, b.size.y / Mathf.Max(0.001f, Mathf.Abs(s.y))),
                Mathf.Max(0.25f, b.size.z / Mathf.Max(0.001f, Mathf.Abs(s.z))));
            transform.rotation = rot;
        }

        /// <summary>
        /// Returns the box centre in world space, or the pivot if there is no box.
        /// </summary>
        public Vector3 Centre => m_Box != null ? transform.TransformPoint(m_Box.center) : transform.position;

        /// <summary>
        /// Rotation is set first, because the offset from the pivot to the box centre depends on
        /// it. The pivot is then shifted so the box centre lands exactly on the given centre.
        /// </summary>
        public void SetPoseByCentre(Vector3 centre, Quaternion rotation)
        {
            transform.rotation = rotation;
            var anchor = (m_Box != null ? m_Box.center : Vector3.zero);
            var offset = transform.TransformPoint(anchor) - transform.position;
            transform.position = centre - offset;
        }

        public void SetGhost(bool ghost)
        {
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = ghost ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
        }

        public void SendHome()
        {
            // Clears Held but leaves TargetPose unchanged.
            Held = false;
            transform.SetPositionAndRotation(m_HomePos, m_HomeRot);
        }
    }
}

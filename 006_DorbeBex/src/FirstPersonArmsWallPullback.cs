/*
 * Each LateUpdate, sphere casts probe the space in front of the first-person camera. This
 * transform is then moved back and down from its rest local position by the largest amount any
 * probe needs. Three sources compete: a probe along the look direction, a level probe from chest
 * height, and one probe per held renderer aimed at where it sits at rest. The target is clamped to
 * MaxPullBack and approached with SmoothDamp, using separate ease-in and ease-out times. The rest
 * position is captured in OnEnable and restored in OnDisable, so offsets never accumulate.
 */
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

/// <summary>
/// Pulls the first-person arms back (and slightly down) when the player is close to a wall, so the hands
/// and held items stop clipping through it. Several probes are checked and the largest need wins.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(UpdateOrder)]
public class FirstPersonArmsWallPullback : MonoBehaviour
{
    // Runs after the default-order scripts, so the pullback is applied last.
    private const int UpdateOrder = 110;

    [SerializeField]
    [Tooltip("Camera rig to probe from. Found automatically if empty.")]
    private FirstPersonCameraRig m_CameraRig;

    [SerializeField]
    [Tooltip("What counts as a wall. Leave out the player's own layer.")]
    private LayerMask m_WallLayers = Physics.DefaultRaycastLayers & ~(1 << 8);

    [SerializeField]
    [Min(0.05f)]
    [Tooltip("How far in front of the eyes the hands reach, in meters. A wall closer than this " +
             "pushes the arms back by the difference.")]
    private float m_Reach = 0.6f;

    [SerializeField]
    [Min(0.01f)]
    [Tooltip("Thickness of the probe, in meters.")]
    private float m_ProbeRadius = 0.12f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Height below the eyes of the second, chest-level probe, in meters.")]
    private float m_ChestDrop = 0.45f;

    [SerializeField]
    [Tooltip("Meshes held in the hands (like the torch) to keep in front of walls. " +
             "If empty, every MeshRenderer under this rig is used while it is visible.")]
    private Renderer[] m_HeldItems;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Gap to keep between a held item's far edge and the wall, in meters.")]
    private float m_HeldItemPadding = 0.05f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Most the arms move back, in meters.")]
    private float m_MaxPullBack = 0.35f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("How far the arms move down when fully pulled back, in meters.")]
    private float m_MaxDrop = 0.1f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Extra distance, in meters, over which the pull fades in before a wall reaches the hands. " +
             "Bigger is gentler. 0 is a hard start.")]
    private float m_SoftZone = 0.25f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Seconds to ease the arms back. 0 is instant.")]
    private float m_EaseIn = 0.15f;

    [SerializeField]
    [Min(0f)]
    [Tooltip("Seconds to ease the arms forward again. Slower than easing in reads as more natural.")]
    private float m_EaseOut = 0.35f;

    /// <summary>
    /// Used only while m_HeldItems is empty. GetComponentsInChildren with a list clears and refills
    /// it, so a refresh never duplicates entries.
    /// </summary>
    private readonly List<MeshRenderer> m_FoundItems = new List<MeshRenderer>();

    /// <summary>
    /// LateUpdate rebuilds localPosition from this every frame, so any other change to the local
    /// position while enabled is overwritten.
    /// </summary>
    private Vector3 m_RestLocalPosition;
    private float m_Amount;
    /// <summary>
    /// SmoothDamp's velocity state; it is reset on enable so an old pull does not carry over.
    /// </summary>
    private float m_Velocity;

    /// <summary>How far the arms are currently pulled back, in meters. 0 in the open, MaxPullBack next to a wall.</summary>
    public float Amount => m_Amount;

    private void OnEnable()
    {
        // Read before any offset is applied; on re-enable, OnDisable has already restored this
        // value.
        m_RestLocalPosition = transform.localPosition;
        m_Amount = 0f;
        m_Velocity = 0f;

        if (m_CameraRig == null)
        {
            // Falls back to any camera rig in the scene; if there are several, which one is found
            // is not defined.
            m_CameraRig = FindAnyObjectByType<FirstPersonCameraRig>();
        }

        RefreshFoundItems();
    }

    private void OnDisable()
    {
        transform.localPosition = m_RestLocalPosition;
    }

    private void OnTransformChildrenChanged()
    {
        // Re-indexes when children are added, removed or reparented.
        RefreshFoundItems();
    }

    /// <remarks>
    /// Also indexes inactive children, so a torch that is equipped later is already in the list when it appears.
    /// </remarks>
    private void RefreshFoundItems()
    {
        if (m_HeldItems != null && m_HeldItems.Length > 0)
        {
            // An explicit list takes over completely, and m_FoundItems is left as it is.
            return;
        }

        GetComponentsInChildren(true, m_FoundItems);
    }

    private void LateUpdate()
    {
        float target = ComputeTarget();

        // Ease-in applies while the target is above the current amount (pulling back); ease-out
        // applies while the target is below it.
        float ease = target > m_Amount ? m_EaseIn : m_EaseOut;
        // SmoothDamp takes the smooth time in seconds; an ease of 0 jumps straight to the target.
        m_Amount = ease > 0f ? Mathf.SmoothDamp(m_Amount, target, ref m_Velocity, ease) : target;

        // Set, not accumulated.
        float drop = m_MaxPullBack > 0f ? m_MaxDrop * m_Amount / m_MaxPullBack : 0f;
        // The drop scales linearly with the pullback: an amount of 0.175 out of 0.35 gives half of
        // MaxDrop, 0.05 m down. The pullback itself moves along local -z.
        transform.localPosition = m_RestLocalPosition + new Vector3(0f, -drop, -m_Amount);
    }

    /// <summary>How far the arms need to move back, in meters. 0 while the camera rig is missing, locked or anchored.</summary>
    private float ComputeTarget()
    {
        // While control is locked or the rig is anchored, the target is 0, so the arms ease
        // forward instead of snapping.
        if (m_CameraRig == null || m_CameraRig.IsControlLocked || m_CameraRig.IsAnchored)
        {
            return 0f;
        }

        // Eyes, probing along the look direction.
        Transform eyes = m_CameraRig.PitchTransform != null ? m_CameraRig.PitchTransform : m_CameraRig.transform;
        // Without a pitch transform, the rig's own transform is used, so the look probe then
        // follows only its orientation.
        Vector3 eyePosition = eyes.position;
        Vector3 forward = eyes.forward;

        float pullBack = NeedFor(eyePosition, forward, m_Reach);

        // Walks into a low wall the straight look ray passes over.
        Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
        // Skipped when looking nearly straight up or down; below a squared length of 0.0001
        // (length 0.01), the flattened forward is too short to normalize reliably.
        if (flatForward.sqrMagnitude > 0.0001f)
        {
            pullBack = Mathf.Max(pullBack, NeedFor(eyePosition - Vector3.up * m_ChestDrop, flatForward.normalized, m_Reach));
        }

        // Held items are probed from the eyes as well.
        pullBack = Mathf.Max(pullBack, HeldItemsNeed(eyePosition));

        // Clamping here keeps Amount within 0..MaxPullBack whatever the probes return.
        return Mathf.Clamp(pullBack, 0f, m_MaxPullBack);
    }

    /// <summary>How far a wall along <paramref name="direction"/> cuts into <paramref name="reach"/>, in meters, eased in over the soft zone.</summary>
    private float NeedFor(Vector3 origin, Vector3 direction, float reach)
    {
        // Casts out to reach plus the soft zone, so the pull can begin before a wall is within
        // reach; trigger colliders are ignored.
        if (!Physics.SphereCast(origin, m_ProbeRadius, direction, out RaycastHit hit,
                reach + m_SoftZone, m_WallLayers, QueryTriggerInteraction.Ignore))
        {
            return 0f;
        }

        // hit.distance is where the sphere's centre stops, so adding the radius gives the distance
        // to the surface. For example, reach 0.6, hit 0.3 and radius 0.12 need 0.18 m.
        float need = reach - (hit.distance + m_ProbeRadius);
        if (m_SoftZone <= 0f)
        {
            return Mathf.Max(0f, need);
        }

        // deficit grows from 0 at the far edge of the soft zone. With a soft zone of 0.25 and a
        // need of -0.1, the deficit is 0.15, giving 0.15²/1.0 = 0.0225 m. At a deficit of twice
        // the soft zone, the parabola equals need and has slope 1, so it joins the linear part
        // without a kink.
        float deficit = need + m_SoftZone;
        if (deficit <= 0f)
        {
            return 0f;
        }

        // Parabola over the soft zone, meeting the linear need where the soft zone ends.
        return deficit < 2f * m_SoftZone ? deficit * deficit / (4f * m_SoftZone) : need;
    }

    /// <summary>Most any held item needs, measured from <paramref name="eyePosition"/>.</summary>
    private float HeldItemsNeed(Vector3 eyePosition)
    {
        Transform parent = transform.parent;
        // Subtracting where the rest position lies in world space gives the current pullback
        // offset; without a parent, the rest local position already is world space.
        Vector3 currentOffset = transform.position - (parent != null
            ? parent.TransformPoint(m_RestLocalPosition)
            : m_RestLocalPosition);
        // The arms move along the parent's local z, so needs are expressed along the parent's
        // forward.
        Vector3 rigForward = parent != null ? parent.forward : transform.forward;

        float need = 0f;

        // An explicit list is used instead of the found items even when all its entries are null.
        if (m_HeldItems != null && m_HeldItems.Length > 0)
        {
            foreach (Renderer item in m_HeldItems)
            {
                need = Mathf.Max(need, HeldItemNeed(item, eyePosition, currentOffset, rigForward));
            }

            return need;
        }

        // Found items include inactive ones; HeldItemNeed skips them until they become active.
        foreach (MeshRenderer item in m_FoundItems)
        {
            need = Mathf.Max(need, HeldItemNeed(item, eyePosition, currentOffset, rigForward));
        }

        return need;
    }

    /// <summary>
    /// Distance back to keep one held item out of its wall, along <paramref name="rigForward"/>.
    /// 0 when the item is missing, disabled or inactive.
    /// </summary>
    /// <param name="currentOffset">Offset the arms are currently pulled by, removed so the item is probed at rest.</param>
    private float HeldItemNeed(Renderer item, Vector3 eyePosition, Vector3 currentOffset, Vector3 rigForward)
    {
        // Unity's null check also catches destroyed items.
        if (item == null || !item.enabled || !item.gameObject.activeInHierarchy)
        {
            return 0f;
        }

        Bounds items = item.bounds;
        // Measuring from the rest position keeps the need from shrinking as the arms move back.
        Vector3 toItem = items.center - currentOffset - eyePosition;
        float distance = toItem.magnitude;
        // An item centred at the eyes gives no direction to probe along, so it adds nothing.
        if (distance < 0.001f)
        {
            return 0f;
        }

        Vector3 direction = toItem / distance;

        // How far the box reaches along the probe line — corners included, not just the centre.
        Vector3 extents = items.extents;
        // Projects the box's half-size onto the probe direction. For example, extents (0.1, 0.05,
        // 0.2) probed straight along z give 0.2, so the probe reaches the box's far face.
        float reachHalf = Mathf.Abs(extents.x * direction.x)
                        + Mathf.Abs(extents.y * direction.y)
                        + Mathf.Abs(extents.z * direction.z);

        // Reach covers the item's far edge plus padding, so NeedFor reports how far a wall cuts
        // into that span.
        float need = NeedFor(eyePosition, direction, distance + reachHalf + m_HeldItemPadding);

        // Pullback acts along rigForward, not along this probe, so the need is scaled up;
        // the 0.7 floor (about cos 45°) caps the scaling for items far off forward.
        return need / Mathf.Max(Vector3.Dot(direction, rigForward), 0.7f);
    }
}

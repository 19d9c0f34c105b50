/*
 * Detects accepted colliders entering a box trigger and reports each one through C# events and
 * UnityEvents, switching indicator objects on while anything is reported. Physics enter and exit
 * messages run HandleEnter and HandleExit. These keep two lists per volume: m_Inside for accepted
 * colliders physically in the box, and m_Reported for the subset this volume currently announces.
 * All enabled volumes share the static s_Live list. Through it, a higher priority volume takes a
 * collider from lower ones on entry and hands it back on exit. Destroyed colliders and volumes are
 * pruned lazily on the next enter, exit or count query.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Selects which branch of Accepts filters incoming colliders; only the field belonging to the
    /// chosen mode is read.
    /// </summary>
    public enum TriggerVolumeDetect
    {
        Tag,
        Object,
        Layers
    }

    public enum TriggerVolumeFire
    {
        EveryTime,
        Once
    }

    /// <summary>
    /// Read only by MaybeApplyAfterFiring, and only when Fire is Once; Keep falls through its
    /// switch and changes nothing.
    /// </summary>
    public enum TriggerVolumeAfterFiring
    {
        Keep,
        TurnOff,
        DestroyObject
    }

    /// <summary>
    /// Reset and OnValidate put every collider on this object in trigger mode, so physics sends the
    /// enter and exit messages that drive the volume.
    /// </summary>
    [AddComponentMenu("Building Blocks/Trigger Volume")]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider))]
    public sealed class TriggerVolume : MonoBehaviour
    {
        [Header("Volume")]
        [SerializeField]
        [Tooltip("Shown in the scene view above the box. Empty shows the GameObject's name.")]
        private string m_Label = "";

        [SerializeField]
        [Tooltip("Gizmo colour in the scene view. Purely visual; use it to tell volumes apart.")]
        private Color m_Color = k_DefaultColor;

        /// <summary>
        /// Compared strictly: two volumes at 3 both report a shared collider, while a volume at 4
        /// takes it from both.
        /// </summary>
        [SerializeField]
        [Tooltip("When volumes overlap, only the highest priority reports a collider inside both. " +
                 "Equal priorities both report.")]
        private int m_Priority = 0;

        [Header("Detect")]
        [SerializeField]
        [Tooltip("What sets this volume off: anything with a tag, one specific object, or anything on " +
                 "some layers.")]
        private TriggerVolumeDetect m_Detect = TriggerVolumeDetect.Tag;

        [SerializeField]
        [Tooltip("Only GameObjects carrying this tag are reported. The sample player is tagged Player.")]
        private string m_Tag = k_DefaultTag;

        [SerializeField]
        [Tooltip("Only this GameObject, or anything under it, is reported.")]
        private GameObject m_Object;

        /// <summary>
        /// ~0 sets every bit, so by default a collider on any layer passes.
        /// </summary>
        [SerializeField]
        [Tooltip("Only colliders on these layers are reported.")]
        private LayerMask m_Layers = ~0;

        [Header("Reactions")]
        [SerializeField]
        [Tooltip("Switched on when someone enters and off when the last occupant leaves: the Press E sign, " +
                 "a glow. GameObjects, or components with an enabled checkbox.")]
        private UnityEngine.Object[] m_ActiveWhileInside = Array.Empty<UnityEngine.Object>();

        [SerializeField]
        [Tooltip("Every Time: every entry is reported. Once: only the first; later entries are ignored and " +
                 "After Firing applies when the occupant leaves.")]
        private TriggerVolumeFire m_Fire = TriggerVolumeFire.EveryTime;

        [SerializeField]
        [Tooltip("With Fire: Once, what happens to this volume once the occupant has left. Keep leaves it " +
                 "armed against nothing. Turn Off switches the component off. Destroy Object removes it.")]
        private TriggerVolumeAfterFiring m_AfterFiring = TriggerVolumeAfterFiring.Keep;

        [Header("Events")]
        [SerializeField]
        [Tooltip("Something that passes the filter entered the volume. The argument is its collider.")]
        private UnityEvent<Collider> m_OnTriggerEnter = new UnityEvent<Collider>();

        [SerializeField]
        [Tooltip("Something that had entered left the volume (or was disabled, destroyed, or this volume " +
                 "was disabled).")]
        private UnityEvent<Collider> m_OnTriggerExit = new UnityEvent<Collider>();

        public string Label
        {
            get => m_Label;
            set => m_Label = value ?? "";
        }

        public Color Color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public int Priority
        {
            get => m_Priority;
            set => m_Priority = value;
        }

        public TriggerVolumeDetect Detect
        {
            get => m_Detect;
            set => m_Detect = value;
        }

        public string Tag
        {
            get => m_Tag;
            // Null is stored as empty, and an empty tag makes Accepts pass every collider in Tag
            // mode.
            set => m_Tag = value ?? "";
        }

        public GameObject TargetObject
        {
            get => m_Object;
            set => m_Object = value;
        }

        public LayerMask Layers
        {
            get => m_Layers;
            set => m_Layers = value;
        }

        public UnityEngine.Object[] ActiveWhileInside
        {
            get => m_ActiveWhileInside;
            set
            {
                var next = value ?? Array.Empty<UnityEngine.Object>();
                // While occupied, old targets missing from the new list are switched off and the
                // new ones switched on, so indicators keep matching occupancy.
                if (m_Reported.Count > 0)
                    SwapActiveWhileInside(m_ActiveWhileInside, next, this, ref m_WarnedUnsupported);
                m_ActiveWhileInside = next;
            }
        }

        public TriggerVolumeFire Fire
        {
            get => m_Fire;
            set => m_Fire = value;
        }

        public TriggerVolumeAfterFiring AfterFiring
        {
            get => m_AfterFiring;
            set => m_AfterFiring = value;
        }

        // A volume that has fired and not been rearmed.
        public bool HasFired => m_Fire == TriggerVolumeFire.Once && m_Fired;

        // Rearms a fired volume without turning it back on.
        public void Rearm()
        {
            // The next first report sets it again while Fire is Once; a volume that After Firing
            // turned off stays off until enabled.
            m_Fired = false;
        }

        public const string k_DefaultTag = "Player";

        public static readonly Color k_DefaultColor = new Color(0.35f, 0.65f, 1f, 1f);

        private BoxCollider m_Box;
        /// <summary>
        /// Accepted colliders physically in the box, in entry order; always a superset of
        /// m_Reported, since shadowed colliders stay here unreported.
        /// </summary>
        private readonly List<Collider> m_Inside = new List<Collider>();
        /// <summary>
        /// Each entry has had one enter event and gets exactly one exit when Unreport removes it.
        /// </summary>
        private readonly List<Collider> m_Reported = new List<Collider>();
        // Every volume that is on, so overlapping volumes can settle priority between themselves.
        private static readonly List<TriggerVolume> s_Live = new List<TriggerVolume>();
        /// <summary>
        /// Set by the first report of a Fire Once volume and cleared only by Rearm.
        /// </summary>
        private bool m_Fired;
        /// <summary>
        /// Limits the missing-switch warning to one per volume.
        /// </summary>
        private bool m_WarnedUnsupported;

        // Raised together with the UnityEvents, each time this volume starts or stops reporting a collider.
        public event Action<TriggerVolume, Collider> TriggerEntered;
        public event Action<TriggerVolume, Collider> TriggerExited;

        public BoxCollider Box => m_Box != null ? m_Box : (m_Box = GetComponent<BoxCollider>());

        // Invoked for a qualifying collider entering, with that collider as the argument. Always pairs
        // with Exit.
        public UnityEvent<Collider> TriggerEnter => m_OnTriggerEnter;
        public UnityEvent<Collider> TriggerExit => m_OnTriggerExit;

        // Everything currently reported: every accepted collider inside the volume that is not inside a
        // higher priority volume. With overlaps at equal priority a collider can be reported by more
        // than one volume at once.
        public bool IsOccupied => OccupantCount > 0;

        /// <summary>
        /// Prunes first, so colliders destroyed while inside are unreported, with exit events,
        /// before counting; IsOccupied goes through here too.
        /// </summary>
        public int OccupantCount
        {
            get
            {
                Prune();
                return m_Reported.Count;
            }
        }

        /// <summary>
        /// Returns the live list without pruning, so it can hold destroyed colliders until the next
        /// prune.
        /// </summary>
        public IReadOnlyList<Collider> Occupants => m_Reported;

        public bool Contains(Collider collider) => collider != null && m_Reported.Contains(collider);

        // True while the collider is physically inside the box and passes the filter, whether or not a
        // higher priority volume holds it.
        public bool IsInside(Collider collider) => collider != null && m_Inside.Contains(collider);

        public bool Accepts(Collider collider)
        {
            if (collider == null)
                return false;

            switch (m_Detect)
            {
                case TriggerVolumeDetect.Tag:
                    // An empty tag passes every collider; otherwise the tag must match exactly,
                    // case included.
                    return string.IsNullOrEmpty(m_Tag) || string.Equals(collider.tag, m_Tag, StringComparison.Ordinal);
                case TriggerVolumeDetect.Object:
                    // IsChildOf is also true for the object itself, so the target and everything
                    // under it pass; with no object set, nothing does.
                    return m_Object != null && collider.transform.IsChildOf(m_Object.transform);
                case TriggerVolumeDetect.Layers:
                    // Shifts 1 by the layer index to get its bit: a collider on layer 8 passes
                    // only if bit 256 is set in the mask.
                    return (m_Layers.value & (1 << collider.gameObject.layer)) != 0;
                default:
                    return false;
            }
        }

        private void OnTriggerEnter(Collider other) => HandleEnter(other);

        private void OnTriggerExit(Collider other) => HandleExit(other);

        /// <summary>
        /// Registers in s_Live so other volumes see this one when they compare priorities.
        /// </summary>
        private void OnEnable() => Register();

        private void OnDisable() => Deactivate();

        /// <summary>
        /// Sends exits for everything inside, newest first, without applying After Firing, so
        /// switching a volume off never also destroys it; it then leaves s_Live.
        /// </summary>
        internal void Deactivate()
        {
            Prune();
            while (m_Inside.Count > 0)
            {
                int count = m_Inside.Count;
                // Each exit also unreports the collider and may hand it to another volume that
                // still holds it.
                HandleExit(m_Inside[m_Inside.Count - 1], false);

                // A callback that keeps the collider inside would loop forever.
                if (m_Inside.Count >= count)
                {
                    m_Inside.Clear();
                    m_Reported.Clear();
                    break;
                }
            }

            s_Live.Remove(this);
        }

        internal void HandleEnter(Collider other)
        {
            // A reported collider destroyed inside sends no exit message, so pruning it here is
            // when an emptied Once volume applies After Firing.
            if (Prune())
                MaybeApplyAfterFiring();

            // Keeps a switched-off or inactive volume from recording entries even when this is
            // reached.
            if (!enabled || !gameObject.activeInHierarchy)
                return;

            // Rejects filtered-out colliders and repeated enters for one already recorded.
            if (!Accepts(other) || m_Inside.Contains(other))
                return;

            // Once fired and empty, later entries are ignored.
            if (m_Fire == TriggerVolumeFire.Once && m_Fired && m_Inside.Count == 0)
                return;

            // While the first occupant is still inside, a fired Once volume keeps admitting and
            // reporting others.
            m_Inside.Add(other);
            // Has no extra effect if already listed; makes sure this volume is in s_Live before
            // others compare priorities with it.
            Register();

            // The collider stays in m_Inside, so HandOver can report it here once the higher
            // volume lets go.
            if (IsShadowedFor(other))
                return;

            // Reporting happens before lower volumes drop the collider, so a listener counting
            // both sees its count rise and fall rather than pass through zero.
            Report(other);

            // Lower priority volumes holding the collider stop reporting it.
            for (int i = s_Live.Count - 1; i >= 0; i--)
            {
                var volume = s_Live[i];
                // Example: a collider reported by B (priority 0) enters A (priority 2); A reports
                // it and B unreports it, firing B's exit while the collider is still in B's box.
                if (volume != null && volume != this && volume.m_Priority < m_Priority && volume.m_Reported.Contains(other))
                    volume.Unreport(other);
            }
        }

        internal void HandleExit(Collider other) => HandleExit(other, true);

        private void HandleExit(Collider other, bool applyAfterFiring)
        {
            // Removed first so the collider no longer counts as inside when Prune and After Firing
            // read m_Inside.
            bool wasInside = m_Inside.Remove(other);
            Prune();
            // Exits for colliders that were filtered out or ignored after firing stop here without
            // events.
            if (!wasInside)
                return;

            if (m_Reported.Contains(other))
            {
                // A destroyed collider is not handed on; other volumes drop it when they prune. Handing on comes
                // before letting go, so a listener counting both never sees the collider pass through zero.
                if (other != null)
                    HandOver(other);
                Unreport(other);
            }

            if (applyAfterFiring)
                MaybeApplyAfterFiring();
        }

        /// <summary>
        /// Only a strictly higher priority volume physically holding the collider shadows it,
        /// whether or not that volume reports it.
        /// </summary>
        private bool IsShadowedFor(Collider collider)
        {
            for (int i = 0; i < s_Live.Count; i++)
            {
                var volume = s_Live[i];
                if (volume != null && volume != this && volume.m_Priority > m_Priority && volume.m_Inside.Contains(collider))
                    return true;
            }

            return false;
        }

        // Passes a collider that left this volume to the highest priority volumes still holding it unreported.
        private void HandOver(Collider collider)
        {
            TriggerVolume best = null;
            for (int i = 0; i < s_Live.Count; i++)
            {
                var volume = s_Live[i];
                if (volume == null || volume == this)
                    continue;
                if (!volume.m_Inside.Contains(collider) || volume.m_Reported.Contains(collider))
                    continue;
                // Ties keep the first volume found in s_Live; the volumes tied with it report below.
                if (best == null || volume.m_Priority > best.m_Priority)
                    best = volume;
            }

            // If a still higher volume already reports the collider, the pick is shadowed and
            // nothing changes.
            if (best == null || best.IsShadowedFor(collider))
                return;

            // Every volume tied with the pick reports the collider as well.
            int priority = best.m_Priority;
            for (int i = 0; i < s_Live.Count; i++)
            {
                var volume = s_Live[i];
                if (volume != null && volume != this && volume.m_Priority == priority &&
                    volume.m_Inside.Contains(collider) && !volume.m_Reported.Contains(collider))
                    volume.Report(collider);
            }
        }

        private void Report(Collider collider)
        {
            // Added before events fire, so listeners already see the collider in Occupants.
            m_Reported.Add(collider);
            // Only the first report marks a Once volume as fired and switches indicators on; later
            // ones just raise events.
            if (m_Reported.Count == 1)
            {
                if (m_Fire == TriggerVolumeFire.Once)
                    m_Fired = true;
                SetActiveWhileInside(true);
            }

            TriggerEntered?.Invoke(this, collider);
            m_OnTriggerEnter.Invoke(collider);
        }

        private void Unreport(Collider collider)
        {
            // Colliders not reported return here, so an exit never fires without a matching enter.
            if (!m_Reported.Remove(collider))
                return;

            TriggerExited?.Invoke(this, collider);
            m_OnTriggerExit.Invoke(collider);

            // Indicators go off after the exit events, once nothing is reported.
            if (m_Reported.Count == 0)
                SetActiveWhileInside(false);
        }

        private void MaybeApplyAfterFiring()
        {
            // Acts only for a fired Once volume with nothing physically inside; a collider held
            // under a higher priority volume keeps it waiting.
            if (m_Fire != TriggerVolumeFire.Once || !m_Fired || m_Inside.Count > 0)
                return;

            switch (m_AfterFiring)
            {
                case TriggerVolumeAfterFiring.TurnOff:
                    // Disabling runs Deactivate, which here only leaves s_Live because nothing is
                    // inside.
                    enabled = false;
                    return;
                case TriggerVolumeAfterFiring.DestroyObject:
                    // Destroy is not allowed outside play mode, so edit mode removes the object
                    // immediately.
                    if (Application.isPlaying)
                        Destroy(gameObject);
                    else
                        DestroyImmediate(gameObject);
                    return;
            }
        }

        private void SetActiveWhileInside(bool on)
        {
            SetActiveWhileInside(m_ActiveWhileInside, on, this, ref m_WarnedUnsupported);
        }

        /// <summary>
        /// Old targets that are absent from next and have a switch are turned off, then every
        /// target in next is turned on.
        /// </summary>
        internal static void SwapActiveWhileInside(UnityEngine.Object[] current, UnityEngine.Object[] next,
            Component owner, ref bool warned)
        {
            if (current != null)
            {
                for (int i = 0; i < current.Length; i++)
                {
                    var target = current[i];
                    // A failed TryGetState means the target has no on/off switch, so it is left
                    // alone.
                    if (target != null && Array.IndexOf(next, target) < 0 && SetActiveStep.TryGetState(target, out _))
                        SetActiveStep.SetState(target, false);
                }
            }

            SetActiveWhileInside(next, true, owner, ref warned);
        }

        /// <summary>
        /// Shared by volumes and groups; null arrays and entries are skipped, and the warned flag
        /// the owner passes in limits the missing-switch warning to one.
        /// </summary>
        internal static void SetActiveWhileInside(UnityEngine.Object[] targets, bool on, Component owner, ref bool warned)
        {
            if (targets == null)
                return;

            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                if (target == null)
                    continue;

                if (!SetActiveStep.TryGetState(target, out _))
                {
                    if (!warned)
                    {
                        warned = true;
                        Debug.LogWarning("[Building Blocks] " + owner.name + ": Active While Inside has '" + target.name +
                                         "' (" + target.GetType().Name + "), which has no on/off switch. Drop in the " +
                                         "GameObject, or a Behaviour, Renderer or Collider on it.", owner);
                    }
                }
                else
                {
                    SetActiveStep.SetState(target, on);
                }
            }
        }

        /// <summary>
        /// Adds only once, so the calls from OnEnable and HandleEnter never list a volume twice.
        /// </summary>
        private void Register()
        {
            if (!s_Live.Contains(this))
                s_Live.Add(this);
        }

        // Drops colliders that were destroyed while inside, and volumes that were destroyed while on.
        // True when a reported collider was dropped.
        private bool Prune()
        {
            bool pruned = false;
            for (int i = m_Reported.Count - 1; i >= 0; i--)
            {
                // An exit callback may have shortened the list.
                if (i >= m_Reported.Count)
                    continue;

                var collider = m_Reported[i];
                // Unity's null check is true for destroyed objects; the exit events then carry a
                // collider that compares equal to null.
                if (collider == null)
                {
                    pruned = true;
                    m_Inside.Remove(collider);
                    Unreport(collider);
                }
            }

            // Colliders destroyed while only shadowed are dropped without events, since none were
            // raised for them.
            for (int i = m_Inside.Count - 1; i >= 0; i--)
            {
                if (m_Inside[i] == null)
                    m_Inside.RemoveAt(i);
            }

            // Destroyed volumes still in the shared list are removed here.
            for (int i = s_Live.Count - 1; i >= 0; i--)
            {
                if (s_Live[i] == null)
                    s_Live.RemoveAt(i);
            }

            return pruned;
        }

        /// <summary>
        /// An untouched box of one unit at the origin becomes 2 by 2 by 2 with its centre raised 1,
        /// so it spans 0 to 2 in height and rests on the object's pivot.
        /// </summary>
        private void Reset()
        {
            var box = Box;
            if (box != null && box.size == Vector3.one && box.center == Vector3.zero)
            {
                box.size = new Vector3(2f, 2f, 2f);
                box.center = Vector3.up;
            }

            ForceTriggers();
        }

        /// <summary>
        /// Reapplied on each validation so colliders cannot be left out of trigger mode.
        /// </summary>
        private void OnValidate() => ForceTriggers();

        private void ForceTriggers()
        {
            // Every collider on the object is forced, not only the box.
            foreach (var collider in GetComponents<Collider>())
                collider.isTrigger = true;
        }
    }
}

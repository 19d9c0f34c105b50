/*
 * Counts, per collider, how many member volumes report it, and turns those counts into group-wide
 * entry and exit events plus shared indicators. While the group is enabled it subscribes to each
 * member's TriggerEntered and TriggerExited and updates m_Membership from them. Enabling replays
 * each member's current occupants as entries. Disabling unsubscribes, counts those occupants back
 * out, and raises exits for anything still counted. AddVolume and RemoveVolume attach or detach at
 * once only while the group is live.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.BuildingBlocks.Gameplay
{
    // A compound trigger volume seen from inside. It keeps a list of ordinary TriggerVolume children and
    // answers in their protocol: EnteredAny on the first volume to hold a collider, ExitedAll on the last
    // one to let go. The volumes keep reporting among themselves underneath; this layer only counts, so a
    // boundary one volume hands to a neighbour is silent.
    [AddComponentMenu("Building Blocks/Trigger Volume Group")]
    [DisallowMultipleComponent]
    public sealed class TriggerVolumeGroup : MonoBehaviour
    {
        /// <summary>
        /// While live, this group is subscribed to the events of every listed volume.
        /// </summary>
        [SerializeField]
        [Tooltip("The volumes that make up this group. Reset collects every Trigger Volume in the children.")]
        private List<TriggerVolume> m_Volumes = new List<TriggerVolume>();

        public System.Collections.Generic.IReadOnlyList<TriggerVolume> Volumes => m_Volumes;

        [Header("Reactions")]
        [SerializeField]
        [Tooltip("Switched on when someone enters any member and off when the last occupant has left them " +
                 "all: the Press E sign, a glow. GameObjects, or components with an enabled checkbox.")]
        private UnityEngine.Object[] m_ActiveWhileInside = Array.Empty<UnityEngine.Object>();

        public UnityEngine.Object[] ActiveWhileInside
        {
            get => m_ActiveWhileInside;
            set
            {
                var next = value ?? Array.Empty<UnityEngine.Object>();
                // Swaps only while live and occupied; otherwise the new list is first used on the
                // next entry into an empty group.
                if (m_Live && m_Membership.Count > 0)
                    TriggerVolume.SwapActiveWhileInside(m_ActiveWhileInside, next, this, ref m_WarnedUnsupported);
                m_ActiveWhileInside = next;
            }
        }

        [Header("Events")]
        [SerializeField]
        [Tooltip("A collider entered the union: it was in none of the members and is now in one.")]
        private UnityEvent<Collider> m_OnEnteredAny = new UnityEvent<Collider>();

        [SerializeField]
        [Tooltip("A collider left the union: it is no longer inside any member.")]
        private UnityEvent<Collider> m_OnExitedAll = new UnityEvent<Collider>();

        // How many members currently report each collider.
        private readonly Dictionary<Collider, int> m_Membership = new Dictionary<Collider, int>();

        /// <summary>
        /// True from Activate to Deactivate; member events outside that window are ignored.
        /// </summary>
        private bool m_Live;
        private bool m_WarnedUnsupported;

        public event Action<TriggerVolumeGroup, Collider> EnteredAny;
        public event Action<TriggerVolumeGroup, Collider> ExitedAll;

        // Invoked for a collider entering the union, with that collider as the argument. Always pairs with
        // OnExitedAll.
        public UnityEvent<Collider> OnEnteredAny => m_OnEnteredAny;
        public UnityEvent<Collider> OnExitedAll => m_OnExitedAll;

        // True while anything is inside the union.
        public bool IsOccupied => m_Membership.Count > 0;

        // True between a collider entering the union and its last edge outward.
        public bool Contains(Collider collider)
            => collider != null && m_Membership.ContainsKey(collider);

        /// <summary>
        /// Ignores null and duplicates; a volume added while the group is off is attached by the
        /// next Activate.
        /// </summary>
        public void AddVolume(TriggerVolume volume)
        {
            if (volume == null || m_Volumes.Contains(volume))
                return;

            m_Volumes.Add(volume);
            if (m_Live)
                Attach(volume);
        }

        /// <summary>
        /// Detaching counts the volume's occupants out, which can raise ExitedAll for colliders no
        /// other member reports.
        /// </summary>
        public void RemoveVolume(TriggerVolume volume)
        {
            if (volume == null || !m_Volumes.Remove(volume))
                return;

            if (m_Live)
                Detach(volume);
        }

        private void OnEnable() => Activate();

        private void OnDisable() => Deactivate();

        /// <summary>
        /// Repeat calls return early. Iterates a copy because replayed entries run callbacks that
        /// may add or remove volumes; the Contains check skips those removed mid-loop.
        /// </summary>
        internal void Activate()
        {
            if (m_Live)
                return;

            m_Live = true;
            foreach (var volume in m_Volumes.ToArray())
            {
                // A callback may have turned the group off again.
                if (!m_Live)
                    return;
                if (m_Volumes.Contains(volume))
                    Attach(volume);
            }
        }

        /// <summary>
        /// Clears m_Live first so late member events are ignored, then counts occupants out through
        /// MemberExited, which skips that guard.
        /// </summary>
        internal void Deactivate()
        {
            if (!m_Live)
                return;

            m_Live = false;
            foreach (var volume in m_Volumes.ToArray())
                Detach(volume);

            // Anything still counted is cleared before its exit is raised, so callbacks already
            // see an empty group.
            if (m_Membership.Count == 0)
                return;

            var remaining = new List<Collider>(m_Membership.Keys);
            m_Membership.Clear();
            foreach (var collider in remaining)
            {
                ExitedAll?.Invoke(this, collider);
                m_OnExitedAll.Invoke(collider);
            }

            SetActiveWhileInside(false);
        }

        /// <summary>
        /// Subscribes, then replays the volume's current occupants as entries so a group enabled
        /// over occupied members catches up.
        /// </summary>
        private void Attach(TriggerVolume volume)
        {
            if (volume == null)
                return;

            volume.TriggerEntered += OnMemberEntered;
            volume.TriggerExited += OnMemberExited;

            var occupants = volume.Occupants;
            for (int i = 0; i < occupants.Count; i++)
                OnMemberEntered(volume, occupants[i]);
        }

        private void Detach(TriggerVolume volume)
        {
            if (volume == null)
                return;

            volume.TriggerEntered -= OnMemberEntered;
            volume.TriggerExited -= OnMemberExited;

            // Copied because exit callbacks may change the volume's list; each occupant is counted
            // out once.
            var occupants = new List<Collider>(volume.Occupants);
            for (int i = occupants.Count - 1; i >= 0; i--)
                MemberExited(volume, occupants[i]);
        }

        /// <summary>
        /// Unity's null check skips destroyed colliders. Only the step from 0 to 1 raises
        /// EnteredAny: reported by two overlapping members, a collider counts 1 then 2, and the
        /// second report is silent.
        /// </summary>
        private void OnMemberEntered(TriggerVolume volume, Collider collider)
        {
            if (!m_Live || collider == null)
                return;

            m_Membership.TryGetValue(collider, out int count);
            m_Membership[collider] = count + 1;
            if (count != 0)
                return;

            // Indicators turn on only for the first collider in an empty group.
            if (m_Membership.Count == 1)
                SetActiveWhileInside(true);

            EnteredAny?.Invoke(this, collider);
            m_OnEnteredAny.Invoke(collider);
        }

        /// <summary>
        /// The live guard keeps late events from detached members out.
        /// </summary>
        private void OnMemberExited(TriggerVolume volume, Collider collider)
        {
            if (m_Live)
                MemberExited(volume, collider);
        }

        private void MemberExited(TriggerVolume volume, Collider collider)
        {
            // The is null test checks only the reference, so a destroyed collider that members
            // still report is counted out, not skipped.
            if (collider is null || !m_Membership.TryGetValue(collider, out int count))
                return;

            // Example: counted 2, leaving one member drops it to 1 silently; leaving the last
            // brings it to 0 and raises ExitedAll.
            count--;
            if (count > 0)
            {
                m_Membership[collider] = count;
                return;
            }

            m_Membership.Remove(collider);
            ExitedAll?.Invoke(this, collider);
            m_OnExitedAll.Invoke(collider);

            if (m_Membership.Count == 0)
                SetActiveWhileInside(false);
        }

        private void SetActiveWhileInside(bool on)
        {
            TriggerVolume.SetActiveWhileInside(m_ActiveWhileInside, on, this, ref m_WarnedUnsupported);
        }

        /// <summary>
        /// Collects TriggerVolumes on this object and its children, inactive ones included.
        /// </summary>
        private void Reset()
        {
            m_Volumes.Clear();
            GetComponentsInChildren(true, m_Volumes);
        }
    }
}

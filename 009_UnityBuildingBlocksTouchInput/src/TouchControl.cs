/*
 * Base for every touch control: it tracks which finger owns the control, filters incoming samples
 * by phase and owner, passes accepted ones to the subclass handlers, and raises Changed
 * afterwards. Cancel forces the control back to idle without a pointer event, and notifies only if
 * the subclass reports it was not at rest. Enable and disable register and deregister the control
 * with the nearest TouchRig above it. Renaming or destroying a control asks that rig to raise
 * ControlsChanged.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Contract of a concrete touch control: the part that turns pointer samples into gameplay state,
    /// without knowing anything about how it is drawn. TouchJoystick and TouchButton are TouchControls.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Subclasses get Began, Moved and Ended for the finger this control has claimed, already as PointerSamples in the rig's
    /// own screen space (Y up from the rig's lower-left corner), and never see another finger's samples.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    public abstract class TouchControl : MonoBehaviour
    {
        /// <summary>PointerId value meaning no finger owns the control.</summary>
        public const int NoPointer = int.MinValue;

        [SerializeField]
        [Tooltip("Unique name within the rig that gameplay uses to find this control, such as \"Move\".")]
        string m_ActionId = "";

        /// <summary>
        /// Holds NoPointer while idle; only Accept, Cancel and SetOwner change it.
        /// </summary>
        int m_OwnerPointerId = NoPointer;

        /// <summary>
        /// Set between Activate and Deactivate; it keeps both from running twice and limits rename
        /// notifications to registered controls.
        /// </summary>
        bool m_Live;

        TouchRig m_Rig;

        /// <summary>
        /// Unique name within the rig, which is how gameplay finds this control. May be renamed at runtime; the
        /// rig is notified when it is.
        /// </summary>
        public string ActionId
        {
            get => m_ActionId;
            set
            {
                // Null is stored as an empty string, and an ordinally equal name returns early so
                // the rig is not notified for a rename that changes nothing.
                string id = value ?? "";
                if (string.Equals(id, m_ActionId, StringComparison.Ordinal))
                    return;

                m_ActionId = id;
                // A rename while disabled only updates the stored name, because the rig is
                // notified when the control registers again.
                if (m_Live && m_Rig != null)
                    m_Rig.NotifyControlsChanged();
            }
        }

        /// <summary>Fired after a fed sample has been applied, or after a cancel from a state that was not at rest.</summary>
        public event Action<TouchControl> Changed;

        /// <summary>Pointer currently driving the control, NoPointer when idle.</summary>
        public int OwnerPointerId => m_OwnerPointerId;

        /// <summary>True while a finger owns this control.</summary>
        public virtual bool IsPressed => m_OwnerPointerId != NoPointer;

        /// <summary>The rig this control reports to, resolved on enable.</summary>
        public TouchRig Rig => m_Rig;

        /// <summary>
        /// Offers the control one move of one pointer. Returns true if this control claimed or advanced on it, in which
        /// case Changed has been raised.
        /// </summary>
        public bool Feed(in PointerSample sample)
        {
            // Changed is raised only for accepted samples, so foreign fingers and a second Began
            // produce no event.
            if (!Accept(in sample))
                return false;
            Changed?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Releases the control without an end event from the pointer (eviction, disable). Restores the control to its idle
        /// state and notifies Changed, so a consumer sees the zero it missed, but only if the control was not already at rest.
        /// </summary>
        public void Cancel()
        {
            // Both flags are read before the owner is cleared, because IsPressed and IsAtRest
            // depend on it; read afterwards, they would always report an idle control.
            bool wasPressed = IsPressed;
            bool wasAtRest = IsAtRest;
            m_OwnerPointerId = NoPointer;
            OnCancel(wasPressed);
            if (!wasAtRest)
                Changed?.Invoke(this);
        }

        /// <summary>True once the control has nothing to restore; false while a Cancel still needs to notify. Override to match.</summary>
        protected virtual bool IsAtRest => !IsPressed;

        /// <summary>
        /// Applies one sample to the ownership state machine and forwards it to the matching handler. Returns false for
        /// samples of a pointer this control does not own, or a Began while already owned.
        /// </summary>
        protected virtual bool Accept(in PointerSample sample)
        {
            // Example: finger 4 begins on an idle control and claims it. A Began from finger 7 is
            // then refused, and finger 7's moves are ignored until finger 4 ends or is cancelled.
            switch (sample.Phase)
            {
                case PointerPhase.Began:
                    if (m_OwnerPointerId != NoPointer)
                        return false;
                    m_OwnerPointerId = sample.PointerId;
                    OnBegan(in sample);
                    return true;
                case PointerPhase.Moved:
                    if (sample.PointerId != m_OwnerPointerId)
                        return false;
                    OnMoved(in sample);
                    return true;
                case PointerPhase.Ended:
                case PointerPhase.Canceled:
                    if (sample.PointerId != m_OwnerPointerId)
                        return false;
                    m_OwnerPointerId = NoPointer; // released before any notification, so the rest state is already visible inside it
                    OnEnded(in sample, sample.Phase == PointerPhase.Canceled);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Lets a subclass set the owning pointer directly.</summary>
        protected void SetOwner(int pointerId) => m_OwnerPointerId = pointerId;

        /// <summary>Called once when the finger lands and this control claims it.</summary>
        protected abstract void OnBegan(in PointerSample sample);

        /// <summary>Called for each move of the owning finger.</summary>
        protected abstract void OnMoved(in PointerSample sample);

        /// <summary>Called once when the finger lifts; canceled distinguishes a canceled pointer from a release.</summary>
        protected abstract void OnEnded(in PointerSample sample, bool canceled);

        /// <summary>Called by Cancel with the state it was released from, so a pressed button can still report its release.</summary>
        protected abstract void OnCancel(bool wasPressed);

        void OnEnable() => Activate();

        void OnDisable() => Deactivate();

        void OnDestroy()
        {
            // The rig is looked up afresh, including on inactive parents, because Deactivate
            // clears the cached reference.
            TouchRig rig = GetComponentInParent<TouchRig>(true);
            if (rig != null)
                rig.NotifyControlsChanged();
        }

        /// <summary>Registers with the enclosing rig. Idempotent.</summary>
        internal void Activate()
        {
            if (m_Live)
                return;
            m_Live = true;
            // The true argument lets a rig on an inactive parent be found too.
            m_Rig = GetComponentInParent<TouchRig>(true);
            if (m_Rig != null)
                m_Rig.Register(this);
        }

        /// <summary>Releases any held pointer through Cancel, then deregisters from the rig.</summary>
        internal void Deactivate()
        {
            if (!m_Live)
                return;
            m_Live = false;
            // Cancel runs while the control is still registered, so a held finger is released and
            // Changed fires before the control leaves the rig's list.
            Cancel();
            if (m_Rig != null)
                m_Rig.Unregister(this);
            m_Rig = null;
        }
    }
}

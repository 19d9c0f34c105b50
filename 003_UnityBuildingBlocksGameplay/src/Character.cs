/*
 * Each physics tick this component gets one command from an optional source. It keeps the mover's
 * registered processors in step with the enabled entries of the serialized list, then runs
 * Mover.Simulate between the interpolator's BeginTick and EndTick. Two mirror arrays let it spot
 * changes without allocating: m_Registered records what is registered with the mover, and m_Bound
 * records what had its inputs bound to the current source. Lock switches off this component, the
 * source, the interpolator and the listed behaviours, and records which were on so that Unlock
 * restores only those. Component lookups happen once, lazily, through Resolve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Drives a <see cref="KinematicMover"/> from a command source. Each FixedUpdate it asks the command
    /// source for one MoveCommand and calls Mover.Simulate with the active processors registered in order.
    /// The source is optional; a character with no source is still simulated with an empty command.
    /// When a Move Interpolator sits on the same GameObject it is fed the state before and after each tick.
    /// </summary>
    [AddComponentMenu("Building Blocks/Character")]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(KinematicMover))]
    public sealed class Character : MonoBehaviour, IControlLock
    {
        /// <summary>
        /// Raised just before the matching UnityEvent, after all enabled states have been changed.
        /// </summary>
        public event Action Locked;
        public event Action Unlocked;
        /// <summary>
        /// Entries come from SerializeReference, so a slot can be null; every loop below treats a
        /// null entry as inactive and unbound.
        /// </summary>
        [Header("Processors")]
        [SerializeReference]
        [Tooltip("What moves this character, top to bottom: walking and gravity, a jump, facing. " +
            "Order is run order; an unticked processor keeps its place and does not run.")]
        List<MoveProcessor> m_Processors = new List<MoveProcessor>();

        [Header("Lock")]
        [SerializeField]
        [Tooltip("Extra behaviours to switch off while control is locked and restore on unlock " +
            "(a HUD, an ability). The command source and the Move Interpolator on this GameObject are " +
            "always handled and do not need listing.")]
        Behaviour[] m_AlsoDisableWhenLocked = Array.Empty<Behaviour>();

        [Header("Events")]
        [SerializeField]
        [Tooltip("Control was taken away.")]
        UnityEvent m_OnLocked = new UnityEvent();
        [SerializeField]
        [Tooltip("Control was given back.")]
        UnityEvent m_OnUnlocked = new UnityEvent();

        KinematicMover m_Mover;
        MoveInterpolator m_Interpolator;
        IMoveCommandSource m_Source;

        /// <summary>
        /// Slot i holds m_Processors[i] if it was registered with the mover, otherwise null; it
        /// only grows, so m_RegisteredCount gives its meaningful length.
        /// </summary>
        MoveProcessor[] m_Registered = Array.Empty<MoveProcessor>();
        /// <summary>
        /// The list as it stood at the last input bind, with m_BoundCount and m_BoundSource; it
        /// only grows, and InputsChangedSinceBound compares against it.
        /// </summary>
        MoveProcessor[] m_Bound = Array.Empty<MoveProcessor>();
        /// <summary>
        /// Starts true because an empty list with a null source would otherwise equal the default
        /// bound state, and the first bind would be skipped.
        /// </summary>
        bool m_InputsDirty = true;
        /// <summary>
        /// Once set, later calls never look up components again, so a component added afterwards is
        /// not picked up.
        /// </summary>
        bool m_Resolved;
        int m_RegisteredCount;
        int m_BoundCount;
        IMoveCommandSource m_BoundSource;
        bool m_Locked;
        /// <summary>
        /// The enabled states recorded by Lock, so that Unlock turns back on only what was on.
        /// </summary>
        bool m_HostWasEnabled;
        bool m_SourceWasEnabled;
        bool m_InterpolatorWasEnabled;
        /// <summary>
        /// One entry per AlsoDisableWhenLocked item as the array stood when Lock ran.
        /// </summary>
        bool[] m_AlsoWasEnabled = Array.Empty<bool>();

        /// <summary>The mover this character drives. Resolved from this GameObject on first access.</summary>
        public KinematicMover Mover { get { Resolve(); return m_Mover; } }

        /// <summary>The interpolator, or null.</summary>
        public MoveInterpolator Interpolator { get { Resolve(); return m_Interpolator; } }

        /// <summary>
        /// Who drives this character, or null for an undriven one that is simulated regardless. Setting it
        /// rebinds the processors' inputs to the new source.
        /// </summary>
        public IMoveCommandSource Source
        {
            get { Resolve(); return m_Source; }
            // BindInputs compares against m_BoundSource, so assigning the source already bound
            // does no work.
            set { Resolve(); m_Source = value; BindInputs(); }
        }

        /// <summary>True while control is locked.</summary>
        public bool IsLocked { get { return m_Locked; } }

        /// <summary>Extra behaviours switched off with the lock.</summary>
        public Behaviour[] AlsoDisableWhenLocked
        {
            get { return m_AlsoDisableWhenLocked; }
            // Null becomes an empty array, so Lock and Unlock can loop without a null check.
            set { m_AlsoDisableWhenLocked = value != null ? value : Array.Empty<Behaviour>(); }
        }

        /// <summary>Invoked when control is taken away (also a C# event: <see cref="Locked"/>).</summary>
        public UnityEvent OnLocked { get { return m_OnLocked; } }
        /// <summary>Invoked when control is given back.</summary>
        public UnityEvent OnUnlocked { get { return m_OnUnlocked; } }
        /// <summary>
        /// Takes control away: switches off this component (so FixedUpdate stops consuming commands), the
        /// command source, the Move Interpolator, and anything listed in
        /// <see cref="AlsoDisableWhenLocked"/>. Idempotent; remembers what was on.
        /// </summary>
        public void Lock()
        {
            // A second Lock returns here, so the flags from the first call are not overwritten
            // with the already-off states.
            if (m_Locked) return;
            Resolve();
            // Disabling this component runs OnDisable, which unregisters every processor from the
            // mover.
            m_HostWasEnabled = Switch(this, false);
            // A source that is not a Behaviour yields null; Switch then returns false, so it is
            // never re-enabled.
            m_SourceWasEnabled = Switch(m_Source as Behaviour, false);
            m_InterpolatorWasEnabled = Switch(m_Interpolator, false);
            // Reallocated only when the length differs; the loop overwrites every entry anyway.
            if (m_AlsoWasEnabled.Length != m_AlsoDisableWhenLocked.Length)
                m_AlsoWasEnabled = new bool[m_AlsoDisableWhenLocked.Length];
            for (int i = 0; i < m_AlsoDisableWhenLocked.Length; i++)
                m_AlsoWasEnabled[i] = Switch(m_AlsoDisableWhenLocked[i], false);
            m_Locked = true;
            Locked?.Invoke();
            m_OnLocked.Invoke();
        }
        /// <summary>
        /// Gives control back, first snapping the interpolator to the current state so the rendered pose is
        /// right now rather than a few ticks behind. Idempotent.
        /// </summary>
        public void Unlock()
        {
            if (!m_Locked) return;
            // Snap the interpolator to the current state so unlock is glitch-free: the first rendered
            // pose is right there rather than a few ticks behind.
            if (m_Mover != null && m_Interpolator != null)
            {
                // The same state is passed as both ends of one tick before Interpolate(1f) runs.
                var s = m_Mover.GetState();
                m_Interpolator.BeginTick(ref s);
                m_Interpolator.EndTick(ref s);
                m_Interpolator.Interpolate(1f);
            }
            // A behaviour that was already off when Lock ran stays off.
            if (m_SourceWasEnabled) Switch(m_Source as Behaviour, true);
            if (m_InterpolatorWasEnabled) Switch(m_Interpolator, true);
            // Bounded by both lengths because the array can be replaced through
            // AlsoDisableWhenLocked while locked; entries beyond the recorded ones are left as
            // they are.
            for (int i = 0; i < m_AlsoDisableWhenLocked.Length && i < m_AlsoWasEnabled.Length; i++)
                if (m_AlsoWasEnabled[i]) Switch(m_AlsoDisableWhenLocked[i], true);
            // Cleared before this component is re-enabled, so its OnEnable, which re-registers
            // processors, already sees IsLocked as false.
            m_Locked = false;
            if (m_HostWasEnabled) Switch(this, true);
            Unlocked?.Invoke();
            m_OnUnlocked.Invoke();
        }

        /// <summary>The pipeline, in run order. The same list the inspector edits.</summary>
        public List<MoveProcessor> Processors { get { return m_Processors; } }

        /// <summary>The first processor of type <typeparamref name="T"/>, or null if there is none.</summary>
        public T GetProcessor<T>() where T : class
        {
            for (int i = 0; i < m_Processors.Count; i++)
            {
                // The first match in list order, whether or not it is enabled.
                if (m_Processors[i] is T match) return match;
            }
            return null;
        }

        /// <summary>
        /// Switches every processor of type <typeparamref name="T"/> on or off. Returns true if at least one
        /// was found. Takes effect from the next FixedUpdate: the character re-registers its processors then.
        /// </summary>
        public bool SetProcessorEnabled<T>(bool enabled) where T : class
        {
            bool found = false;
            for (int i = 0; i < m_Processors.Count; i++)
            {
                if (m_Processors[i] is T)
                {
                    // Only the flag changes; registration catches up when SyncProcessors runs in
                    // the next FixedUpdate.
                    m_Processors[i].Enabled = enabled;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Enables a processor by the name it is shown under, which is its type name without the word
        /// Processor, with spaces in or out (Jump, Jump Processor, and JumpProcessor are the same). Takes
        /// effect from the next FixedUpdate.
        /// </summary>
        public void EnableProcessor(string processorName)
        {
            SetProcessorEnabled(processorName, true);
        }

        /// <summary>Disables a processor by the name it is shown under. Takes effect from the next FixedUpdate.</summary>
        public void DisableProcessor(string processorName)
        {
            SetProcessorEnabled(processorName, false);
        }

        void SetProcessorEnabled(string processorName, bool enabled)
        {
            bool found = false;
            for (int i = 0; i < m_Processors.Count; i++)
            {
                MoveProcessor processor = m_Processors[i];
                if (processor != null && NameMatches(processor.GetType(), processorName))
                {
                    processor.Enabled = enabled;
                    found = true;
                }
            }
            // Every matching processor is changed; the warning fires only when none matched.
            if (!found)
                UnityEngine.Debug.LogWarning(name + ": no processor called '" + processorName + "' to " +
                    (enabled ? "enable" : "disable") + ".", this);
        }

        /// <summary>
        /// For JumpProcessor, "Jump Processor" loses its space and equals the full name, and "jump"
        /// equals the bare name "Jump" ignoring case. The length check keeps a type named exactly
        /// Processor from stripping down to nothing. Only space characters are removed.
        /// </summary>
        internal static bool NameMatches(Type type, string processorName)
        {
            if (type == null || string.IsNullOrEmpty(processorName)) return false;
            string wanted = processorName.Replace(" ", string.Empty);
            string full = type.Name;
            string bare = full.EndsWith("Processor", StringComparison.Ordinal) && full.Length > "Processor".Length
                ? full.Substring(0, full.Length - "Processor".Length) : full;
            return string.Equals(wanted, full, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(wanted, bare, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-reads which processors are active and registers with the mover those that are, in order.
        /// Called automatically in OnEnable and whenever FixedUpdate spots a change. Call it by hand when you
        /// change <see cref="Processors"/> or an item's <c>Enabled</c> between OnEnable and the first
        /// FixedUpdate.
        /// </summary>
        public void RefreshProcessors()
        {
            Resolve();
            // Runs before the mover check, so inputs are rebound even when no mover exists.
            BindInputs();
            if (m_Mover == null) return;
            // Clearing and re-registering the whole set keeps the registration order identical to
            // the list order.
            UnregisterAll();
            RegisterActive();
        }

        /// <summary>
        /// Binds every processor's inputs to the command source again, even when neither the source nor the
        /// processor list changed.
        /// </summary>
        public void RebindInputs()
        {
            Resolve();
            // Forcing dirty skips the change comparison, so every processor is bound again.
            m_InputsDirty = true;
            BindInputs();
        }

        void BindInputs()
        {
            // Skipped when the source and every slot still match the last bind.
            if (!m_InputsDirty && !InputsChangedSinceBound()) return;
            m_InputsDirty = false;
            int count = m_Processors.Count;
            // Grows only; the tail is cleared below.
            if (m_Bound.Length < count) m_Bound = new MoveProcessor[count];
            for (int i = 0; i < count; i++)
            {
                MoveProcessor processor = m_Processors[i];
                m_Bound[i] = processor;
                // A null entry is recorded in m_Bound but has nothing to bind.
                if (processor != null) InputSlotBinder.BindToSource(processor, m_Source, this);
            }
            // Releases entries left from a longer earlier list.
            for (int i = count; i < m_BoundCount; i++) m_Bound[i] = null;
            m_BoundCount = count;
            m_BoundSource = m_Source;
        }

        bool InputsChangedSinceBound()
        {
            if (m_Source != m_BoundSource || m_Processors.Count != m_BoundCount) return true;
            // Slots are compared by reference, so a reorder or a replaced item counts as a change.
            for (int i = 0; i < m_BoundCount; i++) if (m_Processors[i] != m_Bound[i]) return true;
            return false;
        }

        /// <summary>
        /// Cheap guard against the inspector changing the set while Play Mode is running: rebuilds only when
        /// the count or the identity or <c>Enabled</c> of any active processor differs from what is
        /// registered. No alloc in the steady state.
        /// </summary>
        public void SyncProcessors()
        {
            if (m_Mover == null) return;
            // A length change always forces a full refresh.
            if (m_Processors.Count != m_RegisteredCount) { RefreshProcessors(); return; }
            for (int i = 0; i < m_Processors.Count; i++)
            {
                MoveProcessor processor = m_Processors[i];
                // Example: a processor unticked in the inspector gives null here, while
                // m_Registered still holds it, so the set is rebuilt.
                MoveProcessor active = IsActive(processor) ? processor : null;
                if (active != m_Registered[i]) { RefreshProcessors(); return; }
            }
        }

        void RegisterActive()
        {
            int count = m_Processors.Count;
            if (m_Registered.Length < count) m_Registered = new MoveProcessor[count];
            for (int i = 0; i < count; i++)
            {
                MoveProcessor processor = m_Processors[i];
                bool active = IsActive(processor);
                m_Registered[i] = active ? processor : null;
                // Inactive slots are recorded as null, which is what SyncProcessors compares
                // against.
                if (active) m_Mover.RegisterProcessor(processor);
            }
            m_RegisteredCount = count;
        }

        void UnregisterAll()
        {
            // Walks the whole array, not just m_RegisteredCount, so no stale reference survives.
            for (int i = 0; i < m_Registered.Length; i++)
            {
                if (m_Registered[i] != null) m_Mover.UnregisterProcessor(m_Registered[i]);
                m_Registered[i] = null;
            }
            m_RegisteredCount = 0;
        }

        static bool IsActive(MoveProcessor processor) { return processor != null && processor.Enabled; }

        void Resolve()
        {
            if (m_Resolved) return;
            m_Resolved = true;
            m_Mover = GetComponent<KinematicMover>();
            m_Interpolator = GetComponent<MoveInterpolator>();
            // A lookup by interface type returns any component that implements it; with none, the
            // character runs with an empty command.
            m_Source = GetComponent<IMoveCommandSource>();
        }

        void Awake()
        {
            Resolve();
        }

        void OnEnable()
        {
            RefreshProcessors();
        }

        /// <summary>
        /// Processor Enabled flags are untouched, so OnEnable registers the same set again.
        /// </summary>
        void OnDisable()
        {
            if (m_Mover == null) return;
            UnregisterAll();
        }

        void OnDestroy()
        {
            // Restores whatever a Lock switched off and raises the unlock events; it returns at
            // once when not locked.
            Unlock();
        }

        /// <summary>
        /// Runs only while this component is enabled, which is how Lock stops command consumption.
        /// </summary>
        void FixedUpdate()
        {
            if (m_Mover == null) return;
            // Picks up inspector edits to the list before the tick uses it.
            SyncProcessors();

            float delta = Time.fixedDeltaTime;
            // With no source, a default MoveCommand is simulated.
            MoveCommand command = m_Source != null ? m_Source.ReadCommand(delta) : new MoveCommand();

            // Assigned and read only inside the interpolator branches.
            MoveState state;
            if (m_Interpolator != null)
            {
                state = m_Mover.GetState();
                m_Interpolator.BeginTick(ref state);
            }

            m_Mover.Simulate(ref command, delta);

            if (m_Interpolator != null)
            {
                // Read again after Simulate so EndTick receives the post-tick state.
                state = m_Mover.GetState();
                m_Interpolator.EndTick(ref state);
            }
        }

        /// <summary>
        /// Returns the previous state; a null behaviour returns false, so Unlock never tries to
        /// re-enable it.
        /// </summary>
        static bool Switch(Behaviour behaviour, bool enabled)
        {
            if (behaviour == null) return false;
            bool was = behaviour.enabled;
            behaviour.enabled = enabled;
            return was;
        }
    }
}

/*
 * Carries one run's player and clock between the host and its steps. The host calls Begin when a
 * run starts, Advance once per frame with that frame's time, and End when the run finishes. Steps
 * only read the properties, or wait through Wait, which counts the run's own time rather than real
 * time.
 */
using System.Collections;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    ///   What a run of an <see cref="Interactable"/> shares between its steps: the player, and how
    ///   long this run has been going.
    /// </summary>
    public sealed class Interaction
    {
        /// <summary>The interactable this run belongs to.</summary>
        public Interactable Interactable { get; }

        /// <summary>
        ///   The character the interactable reaches: set when the run begins and cleared when it
        ///   ends.
        /// </summary>
        public KinematicMover Player { get; private set; }

        /// <summary>Seconds since the group started, as this step sees it.</summary>
        public float Elapsed { get; private set; }

        /// <summary>Seconds the group's host gave this frame, the clock a step should ease by.</summary>
        public float DeltaTime { get; private set; }

        internal Interaction(Interactable interactable) => Interactable = interactable;

        /// <summary>Waits this many seconds of the group's life, however long frames take.</summary>
        public IEnumerator Wait(float seconds)
        {
            // The deadline is fixed when the call is made. For example, at Elapsed 1.2 with
            // seconds 0.5, it waits until Elapsed reaches 1.7. Zero or negative seconds never
            // yield.
            var until = Elapsed + seconds;
            while (Elapsed < until)
                yield return null;
        }

        internal void Begin(KinematicMover player)
        {
            Player = player;
            // Zeroing the clock here lets the same Interaction serve another run after End.
            Elapsed = 0f;
            DeltaTime = 0f;
        }

        internal void Advance(float deltaTime)
        {
            DeltaTime = deltaTime;
            Elapsed += deltaTime;
        }

        internal void End()
        {
            Player = null;
            // Elapsed is left as it was. The next Begin zeroes it.
            DeltaTime = 0f;
        }
    }
}

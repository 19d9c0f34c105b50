/*
 * Holds the immutable outcome of applying a custom mapping: whether it succeeded, how many
 * bindings changed, and notes on skipped keys. Clean combines these into a single check, and
 * ToString gives a one-line summary.
 */
using System.Collections.Generic;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Result of <see cref="TouchRebinding.ApplyToSource"/>: what was written, and any
    /// mapping keys that could not be used.
    /// </summary>
    public sealed class TouchRebindResult
    {
        /// <summary>
        /// Shared empty array, so Problems is never null and holds no allocation when nothing was
        /// skipped.
        /// </summary>
        static readonly string[] k_None = new string[0];

        /// <summary>Whether the mapping was applied.</summary>
        public bool Succeeded { get; }

        /// <summary>How many binding overrides were actually added, or 0.</summary>
        public int BindingsChanged { get; }

        /// <summary>
        /// Human-readable notes on what was skipped. Empty when the whole mapping was
        /// used.
        /// </summary>
        public string[] Problems { get; }

        /// <summary>Whether the whole mapping was used: it succeeded with no problems.</summary>
        public bool Clean => Succeeded && Problems.Length == 0;

        internal TouchRebindResult(bool succeeded, int bindingsChanged, List<string> problems)
        {
            Succeeded = succeeded;
            BindingsChanged = bindingsChanged;
            // Copies the list into a new array, so later changes to the caller's list do not alter
            // the result.
            Problems = problems == null || problems.Count == 0 ? k_None : problems.ToArray();
        }

        /// <summary>A one-line summary, with the problems if there were any.</summary>
        public override string ToString()
        {
            // Example: a success with 3 changes and problems "A." and "B." gives "Changed 3
            // binding(s): A. B.". With no problems it gives "Changed 3 binding(s).", and a failure
            // with none gives "Nothing changed.".
            string summary = Succeeded ? $"Changed {BindingsChanged} binding(s)" : "Nothing changed";
            return Problems.Length == 0 ? summary + "." : summary + ": "
                + string.Join(" ", Problems);
        }
    }
}

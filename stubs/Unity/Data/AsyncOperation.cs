// Stand-in for UnityEngine.AsyncOperation (Unity engine async work): an operation
// is done when the part of the stand-in doing the work calls Complete(); coroutines wait on it until then.
namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;

        public bool isDone
        {
            get { return m_IsDone; }
        }

        // Marks the work finished and tells whoever listens (internally) once.
        internal void Complete()
        {
            if (m_IsDone)
            {
                return;
            }
            m_IsDone = true;
            System.Action listeners = Completed;
            Completed = null;
            listeners?.Invoke();
        }

        // Internal listeners for completion (Unity's public `completed` event is not used by the project).
        internal event System.Action Completed;
    }
}

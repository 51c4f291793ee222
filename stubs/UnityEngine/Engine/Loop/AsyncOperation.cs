// Stands in for the Unity engine: AsyncOperation, work finishing in the background; a coroutine that
// yields it resumes on the first frame after it is done.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool m_IsDone;

        public bool isDone { get { return m_IsDone; } }

        internal void Complete()
        {
            m_IsDone = true;
        }
    }
}

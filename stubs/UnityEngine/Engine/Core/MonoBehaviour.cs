// Stands in for the Unity engine: MonoBehaviour, the base of the scripts. The frame loop
// (PlayerLoopHost) sends its messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy,
// OnApplicationQuit) and runs its coroutines and Invoke calls.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;

        /// <summary>Runs the routine up to its first yield at once; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if ((object)m_GameObject != null && !m_GameObject.activeInHierarchy)
            {
                Debug.LogError(string.Format("Coroutine couldn't be started because the the game object '{0}' is inactive!", name));
                return null;
            }
            return PlayerLoopHost.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            PlayerLoopHost.StopCoroutines(this);
        }

        /// <summary>Calls the method of that name after time seconds of game time.</summary>
        public void Invoke(string methodName, float time)
        {
            PlayerLoopHost.AddInvoke(this, methodName, time);
        }

        public void CancelInvoke()
        {
            PlayerLoopHost.CancelInvokes(this);
        }

        public bool IsInvoking()
        {
            return PlayerLoopHost.IsInvoking(this);
        }
    }
}

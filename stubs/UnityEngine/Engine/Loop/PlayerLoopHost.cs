// Stands in for the Unity engine's player loop: the host (stubs/UnityPlayer) and the tests run the
// program one frame at a time through this class. Not a Unity API; it is the engine's part of the
// host, kept here because the engine owns the objects, coroutines and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Runs the frame loop of the engine stand-in. A host calls <see cref="Configure"/> once, then
    /// <see cref="RunFrame"/> until <see cref="QuitRequested"/> is true; tests call <see cref="Reset"/>
    /// between tests to drop every object.
    /// </summary>
    public static class PlayerLoopHost
    {
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        private static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();
        private static readonly Queue<Action> s_MainThreadQueue = new Queue<Action>();

        internal static int s_FrameCount;
        internal static float s_Time;
        internal static float s_UnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_FrameSeconds = 1f / 60f;
        internal static int s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static bool s_InFrame;
        private static bool s_QuitHandled;

        /// <summary>
        /// Sets what the engine reads from its surroundings. dataPath is the project folder whose
        /// Resources/ subfolder Resources.Load reads (e.g. 003_SytaRen); persistentDataPath is where
        /// the program keeps its files; the screen has the given fixed size; "-batchmode" among the
        /// command-line arguments makes Application.isBatchMode true; each frame advances the game
        /// time by frameSeconds.
        /// </summary>
        public static void Configure(string dataPath, string persistentDataPath, int screenWidth = 1920, int screenHeight = 1080,
            string[] commandLineArgs = null, float frameSeconds = 1f / 60f)
        {
            Application.s_DataPath = Path.GetFullPath(dataPath).Replace('\\', '/');
            Application.s_PersistentDataPath = Path.GetFullPath(persistentDataPath).Replace('\\', '/');
            Application.s_IsBatchMode = commandLineArgs != null && Array.IndexOf(commandLineArgs, "-batchmode") >= 0;
            Screen.SetSize(screenWidth, screenHeight);
            s_FrameSeconds = frameSeconds;
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>True once Application.Quit was called; the quit (OnApplicationQuit to every behaviour, then every object destroyed) is carried out at the end of that frame, or at once if called between frames.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>
        /// Runs one frame: advances time, calls Start on behaviours that have not started, Update on
        /// the active ones, due Invoke calls, resumes waiting coroutines, then the WaitForEndOfFrame
        /// ones, destroys what Destroy scheduled, and carries out a requested quit.
        /// </summary>
        public static void RunFrame()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_InFrame = true;
            try
            {
                s_FrameCount++;
                s_DeltaTime = s_FrameSeconds * Time.timeScale;
                s_Time += s_DeltaTime;
                s_UnscaledTime += s_FrameSeconds;
                RunMainThreadQueue();

                foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                {
                    if (!behaviour.m_Started && behaviour.m_Awoken && behaviour.isActiveAndEnabled)
                    {
                        behaviour.m_Started = true;
                        Lifecycle.SendMessage(behaviour, "Start");
                    }
                }
                foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                {
                    if (behaviour.m_Started && behaviour.isActiveAndEnabled)
                    {
                        Lifecycle.SendMessage(behaviour, "Update");
                    }
                }
                RunInvokes();
                RunCoroutines(false);
                RunCoroutines(true);
                RunDestroys();
            }
            finally
            {
                s_InFrame = false;
            }
            if (QuitRequested)
            {
                HandleQuit();
            }
        }

        /// <summary>
        /// Drops every object, coroutine, Invoke and scheduled destroy without sending messages (the
        /// dropped objects compare equal to null), clears the log and scene-loaded listeners, and sets
        /// time, frame count and the quit flag back to their start.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                foreach (Component component in go.m_Components)
                {
                    component.m_Destroyed = true;
                }
                go.m_Destroyed = true;
            }
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Destroys.Clear();
            lock (s_MainThreadQueue)
            {
                s_MainThreadQueue.Clear();
            }
            s_FrameCount = 0;
            s_Time = 0f;
            s_UnscaledTime = 0f;
            s_DeltaTime = 0f;
            Time.timeScale = 1f;
            Screen.SetSize(Screen.currentResolution.width, Screen.currentResolution.height);
            QuitRequested = false;
            s_QuitHandled = false;
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            Application.ClearListeners();
            SceneManagement.SceneManager.ClearListeners();
        }

        internal static bool IsMainThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == s_MainThreadId; }
        }

        /// <summary>Queues an action for the main thread; it runs at the start of the next frame.</summary>
        internal static void RunOnMainThread(Action action)
        {
            lock (s_MainThreadQueue)
            {
                s_MainThreadQueue.Enqueue(action);
            }
        }

        internal static void RequestQuit()
        {
            QuitRequested = true;
            if (!s_InFrame)
            {
                HandleQuit();
            }
        }

        internal static void Register(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static void Unregister(GameObject go)
        {
            s_GameObjects.Remove(go);
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            s_Behaviours.Add(behaviour);
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            s_Behaviours.Remove(behaviour);
            StopCoroutines(behaviour);
            CancelInvokes(behaviour);
        }

        internal static T FindFirst<T>(Predicate<T> match) where T : Component
        {
            foreach (GameObject go in s_GameObjects)
            {
                foreach (Component component in go.m_Components)
                {
                    T found = component as T;
                    if ((object)found != null && !found.m_Destroyed && match(found))
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            coroutine.Step();
            if (coroutine.m_Finished)
            {
                s_Coroutines.Remove(coroutine);
            }
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                if (ReferenceEquals(coroutine.m_Owner, owner))
                {
                    coroutine.Stop();
                    s_Coroutines.Remove(coroutine);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time)
        {
            s_Invokes.Add(new PendingInvoke { Owner = owner, MethodName = methodName, Due = s_Time + time });
        }

        internal static void CancelInvokes(MonoBehaviour owner)
        {
            s_Invokes.RemoveAll(i => ReferenceEquals(i.Owner, owner));
        }

        internal static bool IsInvoking(MonoBehaviour owner)
        {
            return s_Invokes.Exists(i => ReferenceEquals(i.Owner, owner));
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending)
            {
                return;
            }
            obj.m_DestroyPending = true;
            s_Destroys.Add(new PendingDestroy { Target = obj, Due = s_Time + delay });
        }

        private static void RunMainThreadQueue()
        {
            while (true)
            {
                Action action;
                lock (s_MainThreadQueue)
                {
                    if (s_MainThreadQueue.Count == 0)
                    {
                        return;
                    }
                    action = s_MainThreadQueue.Dequeue();
                }
                action();
            }
        }

        private static void RunInvokes()
        {
            foreach (PendingInvoke invoke in s_Invokes.ToArray())
            {
                if (invoke.Due <= s_Time && s_Invokes.Remove(invoke) && !invoke.Owner.m_Destroyed)
                {
                    Lifecycle.SendMessage(invoke.Owner, invoke.MethodName);
                }
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                if (!coroutine.m_Finished && coroutine.IsReady(endOfFrame))
                {
                    coroutine.Step();
                }
                if (coroutine.m_Finished)
                {
                    s_Coroutines.Remove(coroutine);
                }
            }
        }

        private static void RunDestroys()
        {
            foreach (PendingDestroy pending in s_Destroys.ToArray())
            {
                if (pending.Due <= s_Time)
                {
                    s_Destroys.Remove(pending);
                    pending.Target.m_DestroyPending = false;
                    Lifecycle.DestroyNow(pending.Target);
                }
            }
        }

        private static void HandleQuit()
        {
            if (s_QuitHandled)
            {
                return;
            }
            s_QuitHandled = true;
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Awoken && !behaviour.m_Destroyed)
                {
                    Lifecycle.SendMessage(behaviour, "OnApplicationQuit");
                }
            }
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && (object)go.transform.m_Parent == null)
                {
                    Lifecycle.DestroyNow(go);
                }
            }
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Owner;
            public string MethodName;
            public float Due;
        }

        private sealed class PendingDestroy
        {
            public Object Target;
            public float Due;
        }
    }
}

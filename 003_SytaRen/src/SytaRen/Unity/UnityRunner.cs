/*
 * Runs work on Unity's main thread for callers on any thread. One-shot and delayed actions go into
 * a locked queue, and repeating actions go into a locked list. Each Update drains the queue:
 * delayed entries start a coroutine, and immediate ones run after the lock is released. It then
 * runs a copy of the repeating list. The collections are created in Awake, so nothing can be
 * scheduled before that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SytaRen.Unity
{
    public class UnityRunner : MonoBehaviour, IUnityRunner
    {
        private Queue<Tuple<Action, float>> invokeOnMainThread;
        private List<Action> invokeInUpdate;

        void Awake()
        {
            invokeOnMainThread = new Queue<Tuple<Action, float>>();
            invokeInUpdate = new List<Action>();
        }

        // Update is called once per frame
        void Update()
        {
            List<Action> toInvoke = new List<Action>();
            // Actions are collected here and run only after the lock is released, so an action
            // that schedules more work, such as RunEverySeconds, is queued for the next frame
            // instead of being drained in this loop.
            lock (invokeOnMainThread)
            {
                while (invokeOnMainThread.Count > 0)
                {
                    Tuple<Action, float> workTuple = invokeOnMainThread.Dequeue();
                    Action work = workTuple.Item1;
                    float seconds = workTuple.Item2;
                    if (seconds > 0)
                    {
                        StartCoroutine(ExecuteAfterTime(work, seconds));
                    }
                    else
                    {
                        toInvoke.Add(work);
                    }
                }
            }
            foreach (Action a in toInvoke)
            {
                a.Invoke();
            }


            List<Action> repeating;
            lock (invokeInUpdate)
            {
                // Working on a copy lets an action call RemoveTask or RunEveryUpdate while the
                // list is being run.
                repeating = new List<Action>(invokeInUpdate);
            }
            // Repeating actions run every frame, from a copy taken under the lock, until removed with RemoveTask.
            repeating.ForEach(a => a.Invoke());
        }

        public MonoBehaviour GetMono()
        {
            return this;
        }

        public void RunOnMain(Action action)
        {
            lock (invokeOnMainThread)
            {
                invokeOnMainThread.Enqueue(new Tuple<Action, float>(action, 0));
            }
        }
        public void RunEveryUpdate(Action action)
        {
            lock (invokeInUpdate)
            {
                invokeInUpdate.Add(action);
            }
        }
        public void RemoveTask(Action toRemove)
        {
            lock (invokeInUpdate)
            {
                // Removes one equal entry, so an action added twice keeps running until it is
                // removed twice.
                invokeInUpdate.Remove(toRemove);
            }
        }
        public void RunInSeconds(Action action, float seconds)
        {
            lock (invokeOnMainThread)
            {
                invokeOnMainThread.Enqueue(new Tuple<Action, float>(action, seconds));
            }
        }
        /// <summary>
        /// Runs first on the next Update and then reschedules itself every intervalSeconds. The
        /// variable is declared before it is assigned so the lambda can refer to itself.
        /// </summary>
        public void RunEverySeconds(Action toRun, float intervalSeconds)
        {
            Action refreshingAction = null;
            refreshingAction = new Action(() =>
            {
                toRun.Invoke();
                RunInSeconds(refreshingAction, intervalSeconds);
            });
            RunOnMain(refreshingAction);
        }
        public void RunTimesInSeconds(Action toRun, int repetitions, float duration)
        {
            StartCoroutine(EnumRunTimesInSeconds(toRun, repetitions, duration));
        }

        private IEnumerator EnumRunTimesInSeconds(Action toRun, int repetitions, float duration)
        {
            // Spreads the calls evenly, with the first at the start and the last at duration. For
            // example, 3 repetitions over 2 seconds run at 0, 1 and 2. With 1 or 0 repetitions,
            // the loop is skipped and toRun still runs once.
            float interval = duration / (repetitions - 1);

            toRun.Invoke();
            for (int i = 1; i < repetitions; i++)
            {
                yield return new WaitForSeconds(interval);
                toRun.Invoke();
            }
        }

        private IEnumerator ExecuteAfterTime(Action action, float seconds)
        {
            // WaitForSeconds uses scaled time, so Time.timeScale stretches or pauses delays.
            yield return new WaitForSeconds(seconds);
            action.Invoke();
        }
    }
}

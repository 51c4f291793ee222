using System;
using UnityEngine;

namespace SytaRen.Unity
{
    /// <summary>
    /// Runs work on the main thread: at once, after a delay, repeatedly, or every frame.
    /// </summary>
    public interface IUnityRunner
    {
        MonoBehaviour GetMono();

        void RunOnMain(Action action);

        void RunEveryUpdate(Action action);

        void RunInSeconds(Action action, float seconds);

        void RunEverySeconds(Action toRun, float intervalSeconds);
    }
}

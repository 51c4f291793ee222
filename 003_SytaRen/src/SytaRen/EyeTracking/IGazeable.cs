using System;
using UnityEngine;

namespace SytaRen.EyeTracking
{
    /// <summary>
    /// A UI element that reacts to the gaze resting on it.
    /// </summary>
    public interface IGazeable
    {
        void OnGazeHoverStart(DateTime timestamp);

        void OnGazeHover(DateTime timestamp);

        void OnGazeFixation(Vector3 screenPoint);

        void OnGazeHoverExit();
    }
}

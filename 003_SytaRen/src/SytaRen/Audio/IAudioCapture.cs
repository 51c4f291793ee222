using System;
using UnityEngine;

namespace SytaRen.Audio
{
    /// <summary>
    /// Records the microphone during a session.
    /// </summary>
    public interface IAudioCapture
    {
        void StartRecording();

        void StopRecording();

        DateTimeOffset? GetStartTime();

        DateTimeOffset? GetEndTime();

        AudioClip TryGetAudioClip();

        string GetAudioRecorder();

        string GetLog();
    }
}

using UnityEngine;
using Zenject;
using System.Collections;
using SytaRen;
using NAudio.Wave;
using SytaRen.Audio;
namespace SytaRen.Unity
{
    // Quickly rerecord some silence and forget it,
    // to warm up the OS and USB, so that
    // later, when the test needs the microphone, 
    // it works faster and without excess permission request dialogs.
    public class MicrophoneWarmer : MonoBehaviour
    {
        [Inject]
        private DRASATORRaygun DRASATORRaygun = default;
        private const int TIME = 5;
        private AudioClip clip;
        private WaveIn NAudioRecording;
        void Start()
        {
            // The error count is compared after the start call to detect a failure of the Unity
            // microphone, since Microphone.Start reports it through the log rather than by
            // throwing.
            int lastErrorCount = DRASATORRaygun.LogErrorCount;
            // Suppresses the error logging of the expected Unity microphone failure while the
            // start is attempted; it is reset to 0 right after.
            DRASATORRaygun.HideLogError = 2;
            clip = Microphone.Start(null, false, TIME, UnityAudioCapture.MAX_FREQUENCY);
            DRASATORRaygun.HideLogError = 0;
            if (DRASATORRaygun.LogErrorCount != lastErrorCount)
            {
                // Unity Microphone object failed, use NAudio library instead.
                NAudioRecording = new WaveIn()
                {
                    WaveFormat = new WaveFormat(UnityAudioCapture.MAX_FREQUENCY, 1)
                };
                // Empty handlers are attached so NAudio has listeners for its events; the recorded
                // data is thrown away.
                NAudioRecording.DataAvailable += WaveSource_DataAvailable;
                NAudioRecording.RecordingStopped += WaveSource_RecordingStopped;
                NAudioRecording.StartRecording();
            }
            // Both recordings are released after the clip length, whichever path was taken.
            StartCoroutine(ForgetClip());
        }
        private void OnDestroy()
        {
            // Stops an NAudio recording still running if the object is destroyed before ForgetClip
            // finishes.
            if (NAudioRecording != null)
            {
                NAudioRecording.StopRecording();
                NAudioRecording = null;
            }
        }

        void WaveSource_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Needed for NAudio
        }

        void WaveSource_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Needed for NAudio
        }
        private IEnumerator ForgetClip()
        {
            // Waits one second past the clip length so the non-looping recording has finished
            // before the clip is destroyed.
            yield return new WaitForSecondsRealtime(TIME + 1);
            Destroy(clip);
            clip = null;
            if (NAudioRecording != null)
            {
                NAudioRecording.StopRecording();
                NAudioRecording = null;
            }
        }
    }
}

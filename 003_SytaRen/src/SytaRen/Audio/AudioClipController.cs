/*
 * Wraps one AudioSource so a caller can play a clip and get a callback once it has finished.
 * PlayClip stops anything already playing, then schedules RunOnComplete with Invoke for the clip
 * length plus an extra delay. The pending callback is the shared state: StopPlaying cancels it,
 * and RunOnComplete clears it before running it.
 */
using System;
using UnityEngine;

namespace SytaRen.Audio
{
    /// <summary>
    /// Simplified and Delegate-friendly version of AudioSource.
    /// </summary>
    public class AudioClipController : MonoBehaviour
    {
        [SerializeField]
        AudioSource player = null;

        Action onComplete = null;

        public float Volume
        {
            get => player.volume;
            set => player.volume = value;
        }

        public AudioSource AudioSource => player;

        void Start()
        {

        }

        void Update()
        {

        }

        /// <summary>
        /// Example: a 2.5 s clip with delayAfter 0.5 calls onComplete after 3 s. A null clip counts
        /// as length 0, so the callback fires after delayAfter alone.
        /// </summary>
        public void PlayClip(AudioClip clip, Action onComplete = null, float delayAfter = 0) 
        {
            if (IsPlaying()) {
                StopPlaying();
            }
            
            // The clip length comes from the clip itself, not from the AudioSource, because the
            // source may still hold an older clip.
            float clipLength = 0;
            player.clip = clip;
            if (clip != null) {
                clipLength = clip.length;
            }

            // With no callback, nothing is scheduled and any stored callback is cleared, so a
            // later RunOnComplete has nothing to call.
            if (onComplete != null) {
                this.onComplete = onComplete;
                //when it's finished call RunOnComplete. when it's interrupted call StopPlaying.
                Invoke("RunOnComplete", clipLength+ delayAfter);
            } else {
                this.onComplete = null;
            }
            player.Play();
        }

        public void StopPlaying()
        {
            player.Stop();
            // CancelInvoke with no arguments cancels every pending Invoke on this component, not
            // only RunOnComplete.
            CancelInvoke();
            onComplete = null;
        }

        public bool IsPlaying()
        {
            // This stays true during the delayAfter gap after the audio stops, because the
            // callback is still pending.
            return IsInvoking() || player.isPlaying;
        }

        void RunOnComplete()
        {
            player.clip = null; //remove clip reference so it can be GCed
            if (onComplete != null) {
                // The field is cleared before the call so the callback can start a new clip and
                // store its own callback without losing it.
                var tempOnComplete = onComplete;
                onComplete = null;
                tempOnComplete();
            }
        }
    }
}

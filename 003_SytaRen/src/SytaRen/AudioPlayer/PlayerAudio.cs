/*
 * Wraps a single AudioClip on an AudioSource that may be shared, keeping its own PlayState and a
 * stored time for the periods when it is not playing. GetTime reads either the stored time or the
 * source's live time, SetTime clamps the time and seeks, and Update detects the end of the clip.
 * OnPlayChanged fires only on real state transitions.
 */
using UnityEngine;

namespace SytaRen.AudioPlayer
{
    public class PlayerAudio : IPlayer
    {
        private AudioSource player;
        private AudioClip clip;

        private PlayState curState = PlayState.Stopped;
        private float? stoppedTime = null; // time set when the player was not playing

        /// <summary>
        /// Creates a version normalized audio player from AudioPlayerUI
        /// </summary>
        public PlayerAudio(AudioClip clip, AudioSource player)
        {
            this.player = player;
            this.clip = clip;
            OnPlayChanged = new AudioPlayerEvent();
        }

        public void Update()
        {
            // The source having stopped with its time back at 0, while the state is still Playing,
            // is treated as the clip having finished.
            if (GetTime() == 0 && !player.isPlaying && curState == PlayState.Playing)
            {
                // we ended
                UpdateState(PlayState.Ended);
            }
        }
        
        public PlayState CurrentState
        {
            get { var state = this.curState; return state; }
        }

        public AudioPlayerEvent OnPlayChanged { get; private set; }

        public float GetLength()
        {
            return clip.length;
        }

        public float GetTime()
        {
            if (curState == PlayState.Ended)
            {
                // we end at the end...
                return GetLength();
            }
            else if (stoppedTime.HasValue)
            {
                // if we have any stored time, return that
                return stoppedTime.Value;
            }
            return player.time;
        }

        public void Pause()
        {
            // calculate paused time
            player.Pause();
            // The time is stored only when leaving Playing, so a position that SetTime set while
            // paused is not overwritten by a second Pause.
            if (CurrentState == PlayState.Playing)
            {
                stoppedTime = player.time;
            }

            UpdateState(PlayState.Paused);
        }

        public void Play()
        {
            // Play does not assign the clip; only SetTime points the source at this clip, so on a
            // shared source Play plays whatever clip was last assigned.
            player.Play();
            stoppedTime = null; // remove stopped time

            UpdateState(PlayState.Playing);
        }

        public void SetTime(float time)
        {
            // Clamps the time to 0..length. Example: for a 30 s clip, 45 becomes 30 and, when not
            // playing, the state becomes Ended, while 10 gives Paused. While playing, only the
            // live position changes.
            if (time < 0)
            {
                Debug.LogWarningFormat("PlayerAudio.SetTime(time = {0}) is outside the clip of length {1}. Setting time to 0.", time, clip.length);
                time = 0;
            }
            else if (time > clip.length)
            {
                Debug.LogWarningFormat("PlayerAudio.SetTime(time = {0}) is outside the clip of length {1}. Setting time to max.", time, clip.length);
                time = clip.length;
            }

            if (player.clip != clip)
            {
                player.clip = clip;
            }

            if (CurrentState != PlayState.Playing)
            {
                stoppedTime = time;
            }

            player.time = time;

            if (CurrentState != PlayState.Playing)
            {
                if (time < clip.length)
                {
                    UpdateState(PlayState.Paused);
                }
                else
                {
                    UpdateState(PlayState.Ended);
                }
            }
        }

        public void Stop()
        {
            player.Stop();
            UpdateState(PlayState.Stopped);
        }

        public bool HasData()
        {
            return clip != null;
        }

        
        // State

        private void UpdateState(PlayState newState)
        {
            // Skips repeat notifications, so listeners see each transition only once.
            if (curState != newState)
            {
                curState = newState;
                OnPlayChanged.Invoke(this, newState);
            }
        }

    }
}

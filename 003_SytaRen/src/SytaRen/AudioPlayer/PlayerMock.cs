/*
 * Stands in for a player when no audio exists: it derives a position from `Time.unscaledTime`
 * elapsed since playback started, capped at a fixed length. State changes fire `OnPlayChanged`
 * only when the state actually changes. The end of playback is detected only when `Update` is
 * polled.
 */
using UnityEngine;

namespace SytaRen.AudioPlayer {
    /// <summary>
    /// This player can play any interface and is used to play song that does not have the audio provided.
    /// </summary>
    public class PlayerMock : IPlayer {
        /// <summary>
        /// The unscaled clock reading taken at the last `Play` or `SetTime`.
        /// </summary>
        private float realTimeStarted;
        /// <summary>
        /// The position held at that moment. Elapsed real time is added to it while playing.
        /// </summary>
        private float startedAtTime;
        private float length;

        private AudioPlayerEvent _listeners = new AudioPlayerEvent();

        private PlayState curState = PlayState.Stopped;

        public PlayerMock(float length) {
            this.length = length;
            Stop();
        }

        public void Update() {
            if (curState == PlayState.Playing && GetTime() >= GetLength()) {
                // The position is frozen at the length before switching to Ended, so `GetTime`
                // keeps returning the end.
                startedAtTime = GetLength();
                UpdateState(PlayState.Ended);
            }
        }

        public AudioPlayerEvent OnPlayChanged {
            get {
                return _listeners;
            }
        }

        public PlayState CurrentState {
            get { return curState; }
        }

        public float GetLength() {
            return length;
        }

        public float GetTime() {
            float now = Time.unscaledTime;

            // Worked example: startedAtTime 2 and 1.5 s of unscaled time since `Play` give 3.5,
            // clamped to the range 0 to length. When not playing, the stored position is returned.
            return curState == PlayState.Playing ?
                Mathf.Clamp(startedAtTime + (now - realTimeStarted), 0, GetLength()) : startedAtTime;
        }

        public void Pause() {
            // The running position is captured before leaving Playing, because `GetTime` stops
            // adding elapsed time once paused.
            this.startedAtTime = GetTime();
            UpdateState(PlayState.Paused);
        }

        public void Play() {
            this.realTimeStarted = Time.unscaledTime;
            UpdateState(PlayState.Playing);
        }

        public void SetTime(float time) {
            this.startedAtTime = time;
            this.realTimeStarted = UnityEngine.Time.unscaledTime;

            // Seeking to the length or beyond puts the player straight into Ended. An earlier time
            // leaves it Paused, even if it was playing.
            if (time < GetLength()) {
                UpdateState(PlayState.Paused);
            }
            else {
                UpdateState(PlayState.Ended);
            }
        }

        public void Stop() {
            this.startedAtTime = 0;
            UpdateState(PlayState.Stopped);
        }

        public bool HasData() {
            return false;
        }

        private void UpdateState(PlayState newState) {
            // Repeated calls with the same state raise no duplicate events.
            if (curState != newState) {
                curState = newState;
                OnPlayChanged.Invoke(this, newState);
            }
        }
    }
}

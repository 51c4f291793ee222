/*
 * Drives a playback widget in which a play/pause button and a progress slider control a
 * PlayerComposite built from timed clips, while a second source plays short event sounds looked up
 * by name at their session times. Each frame, Update advances the composite, moves the slider to
 * the current time and, while playing with the event source idle, starts any event sound that
 * overlaps the current time at the matching offset. Seeks from the slider or SetTime stop the
 * event sound and restart it only while playing. The programClick flag separates slider changes
 * made by code from user drags, and delayedJump holds a seek that the next Play applies. SetAudio
 * must run with at least one clip before Play, SetAudioClip or HasData, because those use the
 * composite without a null check.
 */
using SytaRen.Audio;
using SytaRen.TransferModel.Session;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using System;
using System.Collections.Generic;
using SytaRen.Extensions;
using SytaRen.Utilities;

namespace SytaRen.AudioPlayer{
    /// <summary>
    /// Carries the sending player and its new state; AudioPlayerUI re-raises child changes with
    /// itself as the sender.
    /// </summary>
    public class AudioPlayerEvent : UnityEvent<IPlayer, PlayState> { }

    public class AudioPlayerUI : MonoBehaviour, IPlayer
    {
        public AudioPlayerEvent OnPlayChanged { get { return _playerEvent; } }
        private static readonly float EVENT_VOLUME = 0.25f; // per cent volume 0..1

        [Inject] public IAudioClipLibrary AudioClipLibrary { private get; set; }

        [SerializeField] private Slider progressSlider = null;
        [SerializeField] private ImageButton buttonPlay = null;

        [SerializeField] private AudioSource source = null;
        [SerializeField] private AudioClipController eventPlayer = null;
        
        /// <summary>
        /// Session events whose Time in seconds and string value, used as the library key, decide
        /// which event sound plays and from where; SetAudio never leaves this null.
        /// </summary>
        private List<SessionData.SessionEvent> events;

        /// <summary>
        /// Null until SetAudio receives at least one clip; CurrentState, GetTime, Pause and Stop
        /// treat null as stopped at time 0.
        /// </summary>
        private PlayerComposite activePlayer = null;
        
        /// <summary>
        /// Total length in seconds, used to map slider fractions to seconds and back.
        /// </summary>
        private float length = 0;

        private bool isStarted = false;
        /// <summary>
        /// Set just before code writes the slider value, so the onValueChanged callback that
        /// follows is not taken as a user seek.
        /// </summary>
        private bool programClick = false;

        private float delayedJump = 0; // number > 0 to jump when started playing

        private AudioPlayerEvent _playerEvent = new AudioPlayerEvent();



        private void Start()
        {
            // Play, Pause and Stop also call Start, possibly before Unity does, and this flag
            // keeps the listeners from being added twice.
            if (!isStarted)
            {
                buttonPlay.onClick.AddListener(OnButtonClicked);
                progressSlider.onValueChanged.AddListener(OnProgressChanged);

                isStarted = true;
            }
        }

        public void Update()
        {
            if (activePlayer != null)
            {
                activePlayer.Update();
            }

            UpdateProgress();

            // Picks up event sounds whose start time passes during playback: once the event source
            // is idle, any event still overlapping the current time starts part-way through.
            if (CurrentState == PlayState.Playing && !eventPlayer.AudioSource.isPlaying)
            {
                TryPlayEvent(GetTime());
            }
        }
        
        
        public PlayState CurrentState
        {
            get
            {
                if (activePlayer != null)
                {
                    return activePlayer.CurrentState;
                }
                return PlayState.Stopped;
            }
        }
        
        public Rect GetSliderPosition()
        {
            return progressSlider.GetGUIPosition();
        }



        #region API

        /// <summary>
        /// A null or empty clip list keeps the previous composite. A null event list becomes empty
        /// so GetEventAt can always query it. The method ends with Stop, so new audio starts from a
        /// stopped state.
        /// </summary>
        public void SetAudio(List<Tuple<Vector2, AudioClip>> clips, float length, List<SessionData.SessionEvent> events)
        {
            if (clips != null && clips.Count > 0)
            {
                activePlayer = new PlayerComposite(clips, source);
                activePlayer.OnPlayChanged.AddListener(OnChildPlayChanged);
            }

            if (events != null)
            {
                this.events = events;
            }
            else
            {
                this.events = new List<SessionData.SessionEvent>();
            }
            this.eventPlayer.Volume = EVENT_VOLUME;

            this.length = length;
            Stop();
        }

        public void SetAudioClip(int index, AudioClip clip, float fromTime, float toTime)
        {
            // Requires SetAudio to have created the composite first.
            activePlayer.SetAudioSnippet(index, clip, fromTime, toTime);
        }
            
        public bool HasData()
        {
            return activePlayer.HasData();
        }

        /// <summary>
        /// Set time in seconds in the player.
        /// </summary>
        public void SetTime(float time)
        {
            SetTimePrivate(time);
        }

        public float GetTime()
        {
            if (activePlayer == null)
            {
                return 0;
            }
            return activePlayer.GetTime();
        }
        
        /// <summary>
        /// Stored only while not playing and consumed by the next Play; a value of 0 means no
        /// pending jump, so a jump to 0 cannot be queued.
        /// </summary>
        public void GoToTimeWhenPlay(float relativeSeconds)
        {
            if (CurrentState != PlayState.Playing)
            {
                delayedJump = relativeSeconds;
            }
        }

        public void CancelJump()
        {
            delayedJump = 0;
        }

        public void Play()
        {
            Start();

            // The jump is applied before playback starts, so SetTimePrivate only stops the event
            // sound, and the event is started once, after Play. Example: GoToTimeWhenPlay(12)
            // while paused, then Play, seeks to 12 s and starts there.
            if (!Mathf.Approximately(delayedJump, 0))
            {
                SetTime(delayedJump);
                delayedJump = 0;
            }

            activePlayer.Play();

            TryPlayEvent(GetTime());
        }

        public void Pause()
        {
            Start();

            if (activePlayer != null)
            {
                activePlayer.Pause();
            }
            // The event sound is stopped rather than paused, because TryPlayEvent recomputes its
            // offset from the player time when playback resumes.
            eventPlayer.AudioSource.Stop();
        }

        public void Stop()
        {
            Start();

            if (activePlayer != null)
            {
                activePlayer.Stop();
            }
        }

        #endregion



        #region Events

        private SessionData.SessionEvent GetEventAt(float time)
        {
            // Takes the last event in list order whose Time is strictly before the given time;
            // that is the most recent event only if the list is sorted by Time.
            var evt = events.LastOrDefault(e => e.Time < time);
            if (evt != null)
            {
                var clip = GetEventClip(evt);
                // The event counts only while its clip is still sounding. Example: an event at 10
                // s with a 3 s clip is returned at 11.5 s, giving an offset of 1.5 s, but not at
                // 13.2 s. Events that have no library clip never play.
                if (clip != null && evt.Time + clip.length > time)
                {
                    return evt;
                }
            }
            return null;
        }

        private AudioClip GetEventClip(SessionData.SessionEvent e)
        {
            // The event's string value is the key for its sound in the library.
            return AudioClipLibrary.GetSoundClip(e.GetValue<string>());
        }

        private void TryPlayEvent(float time)
        {
            SessionData.SessionEvent evt = GetEventAt(time);
            if (evt != null)
            {
                // math
                var secondsSince = time - evt.Time;

                // set
                eventPlayer.AudioSource.clip = GetEventClip(evt);
                // Starting the clip part-way keeps the event sound aligned with the main audio
                // after a seek or a late start.
                eventPlayer.AudioSource.time = secondsSince;
                eventPlayer.AudioSource.Play();
            }
        }

        #endregion



        #region Listen_Child

        private void OnChildPlayChanged(IPlayer player, PlayState state)
        {
            if (state == PlayState.Playing)
            {
                // The button shows pause while playing and play for every other state, including
                // Ended.
                buttonPlay.SetState("pause");
            }
            else
            {
                buttonPlay.SetState("play");
            }

            OnPlayChanged.Invoke(this, state);
        }

        #endregion
        

        #region Logic

        private void SetTimePrivate(float relativeSeconds)
        {
            if (relativeSeconds < 0)
            {
                Debug.LogWarningFormat("AudioPlayer time less than zero given ({0})", relativeSeconds);
                relativeSeconds = 0;
            }

            if (activePlayer != null)
            {
                activePlayer.SetTime(relativeSeconds);
            }

            // A seek always stops the event sound and restarts it at the new position only while
            // playing.
            eventPlayer.AudioSource.Stop();
            if (CurrentState == PlayState.Playing)
            {
                TryPlayEvent(relativeSeconds);
            }
        }
        
        private float FractionToSeconds(float value)
        {
            // Example: a length of 120 s and a slider value of 0.25 give 30 s.
            return GetLength() * value;
        }

        private float SecondsToFraction(float seconds)
        {
            var normal = seconds / GetLength();
            return normal;
        }

        public float GetLength()
        {
            return length;
        }

        #endregion

        #region Progress
    
        private void UpdateProgress()
        {
            var newSeconds = GetTime();
            // The value is clamped so that a time outside 0..length still maps into the slider
            // range. The approximate-equality check skips rewriting the slider, and so skips
            // firing onValueChanged, on frames where nothing moved.
            float normalized = Mathf.Clamp01(SecondsToFraction(newSeconds));

            if (Mathf.Approximately(normalized, progressSlider.value))
                return;

            SetProgressValue(normalized);
        }

        private void SetProgressValue(float normalized)
        {
            programClick = true;
            progressSlider.value = Mathf.Clamp01(normalized);
        }

        #endregion
    
        #region OnClick

        private void OnButtonClicked()
        {
            if (CurrentState == PlayState.Playing)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        private void OnProgressChanged(float newValue)
        {
            if (!programClick)
            {
                // A user drag overrides any queued jump and seeks at once; a code-driven change
                // only clears the flag.
                CancelJump();
            }

            float seconds = FractionToSeconds(newValue);
            
            if (!programClick)
            {
                SetTimePrivate(seconds);
            }

            programClick = false;
        }

        #endregion
    
    }
}

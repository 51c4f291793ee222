/*
 * Runs a countdown alarm shown as minutes and two-digit seconds. The digits are hidden unless
 * hovered (by gaze, when eye tracking is on), paused, or under five seconds remain. The countdown
 * stores a wall-clock end time. Pausing keeps the remaining seconds instead, and resuming restarts
 * from them with a new end time. Headbox warning events pause the countdown, and restore or
 * dismiss events resume it. When the countdown reaches zero, ended is set and OnComplete is
 * invoked.
 */
using System;
using SytaRen.EyeTracking;
using SytaRen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

namespace SytaRen
{
    public class GuiBookAlarm : MonoBehaviour, IGazeable
    {
        [SerializeField]
        private TMP_Text minLabel = null;
        [SerializeField]
        private TMP_Text sepLabel = null;
        [SerializeField]
        private TMP_Text secLabel = null;

        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public Configuration Configuration { private get; set; }
        [Inject]
        public ISessionRecorder SessionRecorder { private get; set; }

        /// <summary>
        /// IsStarted needs a value here as well as started. Reset and StopTimer clear it to null.
        /// </summary>
        private DateTime? end = DateTime.MinValue;
        private bool visible = true;

        private bool started = false;
        private bool ended = false;
        /// <summary>
        /// Negative means nothing is paused; IsPaused needs a value above zero.
        /// </summary>
        private float pausedTimeLeft = -1;

        public OnAlarmCompleteEvent OnComplete { get; } = new OnAlarmCompleteEvent();

        public class OnAlarmCompleteEvent : UnityEvent { }

        public void Start()
        {
            this.OnHover(false);
            EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxWarning, PauseTimer);
            EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxRestored, ResumeTimer);
            EventManager.SubscribeTo(global::EventManager.Event.OnHeadboxDismissed, ResumeTimer);
        }
        
        public void OnEnable()
        {
            this.OnHover(false);
        }

        public void OnDisable()
        {
            this.Reset();
        }

        private void Update()
        {
            if (Configuration.DEBUG && Input.GetKeyUp(KeyCode.P))
            {
                if (IsPaused())
                    ResumeTimer();
                else
                    PauseTimer();
            }

            // This also stops anything from running again after OnComplete has fired, until Reset
            // clears ended.
            if (!IsStarted() || HasEnded())
                return;
            
            // For 125.4 seconds left, this rounds to 125, which is shown as 2 and 05.
            int timeleft = Mathf.RoundToInt(GetTimeLeft());

            if(visible)
            {
                int minutes = timeleft / 60;
                int seconds = timeleft % 60;
                minLabel.text = $"{minutes}";
                secLabel.text = $"{seconds:00}";
            }

            // When fewer than six rounded seconds remain, the digits are forced visible even
            // without hover.
            if(!visible && timeleft <= 5)
                this.OnHover(true);

            if(timeleft <= 0)
                this.OnTimeFinished();
        }

        public void Reset()
        {
            this.started = false;
            this.ended = false;
            this.end = null;
            this.pausedTimeLeft = -1;
        }

        public void StartTimer(float timeLeft)
        {
            this.SetTime(timeLeft);
            this.StartTimer();
        }

        public void StartTimer()
        {
            this.started = true;
            this.ended = false;
        }

        public void StopTimer()
        {
            this.Reset();
        }

        public void SetTime(float secondsLeft)
        {
            this.end = DateTime.Now.AddSeconds(secondsLeft);
        }

        /// <summary>
        /// The remaining time must be read before StopTimer, because StopTimer clears end and
        /// GetTimeLeft would then return 0. If the countdown is paused with nothing left,
        /// pausedTimeLeft stays 0, so IsPaused stays false and ResumeTimer does nothing.
        /// </summary>
        public void PauseTimer()
        {
            if(!this.HasEnded() && !this.IsPaused())
            {
                var timeleft = this.GetTimeLeft();
                this.StopTimer();
                this.pausedTimeLeft = timeleft;
                this.OnHover(true);
            }
        }

        public void ResumeTimer()
        {
            if(this.IsPaused())
            {
                this.StartTimer(this.pausedTimeLeft);
                this.OnHover(false);
            }
        }

        public bool HasEnded()
        {
            // This returns false while the object is inactive, even after the countdown finished.
            return this.gameObject.activeInHierarchy && ended;
        }

        public bool IsPaused()
        {
            return !started && pausedTimeLeft > 0;
        }

        public bool IsStarted()
        {
            return this.end.HasValue && started;
        }

        /// <summary>
        /// While paused, this returns the frozen value. Otherwise it returns seconds until end,
        /// floored at 0.
        /// </summary>
        public float GetTimeLeft()
        {
            if (this.IsPaused())
                return this.pausedTimeLeft;

            if (!this.end.HasValue)
                return 0;
            var diff = Convert.ToSingle((this.end.Value - DateTime.Now).TotalSeconds);
            return Math.Max(0.0f, diff);
        }

        public void OnHover(bool isHover)
        {
            // Hover-off requests are overridden while paused or near the end, so the digits never
            // hide then.
            if (this.IsPaused() || this.GetTimeLeft() < 5)
                isHover = true;

            // The labels are toggled only when visibility actually changes.
            if(visible != isHover)
            {
                visible = isHover;
                sepLabel.gameObject.SetActive(isHover);
                minLabel.gameObject.SetActive(isHover);
                secLabel.gameObject.SetActive(isHover);
            }
        }

        public void OnGazeHoverStart(DateTime timestamp)
        {
            // Gaze hover is ignored unless the session records with eye tracking.
            if (this.SessionRecorder.UseEyeTracking)
                this.OnHover(true);
        }
        
        public void OnGazeHover(DateTime timestamp){}

        public void OnGazeHoverExit()
        {
            if (this.SessionRecorder.UseEyeTracking)
                this.OnHover(false);
        }

        public void OnGazeFixation(Vector3 screenPoint){}

        private void OnTimeFinished()
        {
            this.ended = true;
            this.OnComplete.Invoke();
        }
    }
}

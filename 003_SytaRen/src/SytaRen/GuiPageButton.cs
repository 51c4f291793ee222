/*
 * Runs a page-turn button that responds to mouse hover and to eye-tracker gaze. A hover shows the
 * flap, swaps the icon sprite and lets Update fade both in over mouseHoverTime or gazeHoverTime. A
 * gaze that lasts the full gazeHoverTime clicks the button, and gaze samples that stop for longer
 * than gazeTimeout end the hover. Button clicks reach onClick through SafeInvoke, and every
 * OnPrePageChange event clears the hover.
 */
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Services;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;

namespace SytaRen
{
    [RequireComponent(typeof(Button))]
    public class GuiPageButton : MonoBehaviour, IGazeable
    {
        [SerializeField]
        Image flap = null;
        [SerializeField]
        Image icon = null;
        [SerializeField]
        Sprite activeSprite = null;
        [SerializeField]
        Sprite pressedSprite = null;
        [SerializeField]
        Sprite lastActiveSprite = null;
        [SerializeField]
        Sprite lastPressedSprite = null;

        [SerializeField]
        float mouseHoverTime = 0.5f;

        [SerializeField]
        float gazeHoverTime = 1.5f;
        /// <summary>
        /// Gaze hover ends once no gaze sample has arrived for more than this many seconds.
        /// </summary>
        readonly float gazeTimeout = 0.2f;


        private Button.ButtonClickedEvent _onClick = null;
        private Button button;
        private bool allowGaze = true;
        private bool isLast = false;

        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public ISessionRecorder SessionRecorder { private get; set; }

        private bool hovering = false;
        private bool isGazeHover = false;
        private float deltaTime = 0.0f;
        private DateTime lastGaze = DateTime.MinValue;

        public Button.ButtonClickedEvent onClick
        {
            get { return _onClick; }
        }

        public void Awake()
        {
            _onClick = new Button.ButtonClickedEvent();
            button = GetComponent<Button>();
            button.onClick.AddListener(SafeInvoke(_onClick));
        }

        public void Start()
        {
            // Any hover is dropped before a page change.
            EventManager.SubscribeTo(EventManager.Event.OnPrePageChange, OnHoverExit);
            OnHoverExit();
        }

        public void Update()
        {
            if (hovering)
            {
                if (isGazeHover && TimeSinceGaze() > gazeTimeout)
                {
                    OnHoverModal(false, true);
                }
                else
                {
                    deltaTime += Time.deltaTime;
                    // Example: with mouseHoverTime 0.5, after 0.25 s alpha is 0.5, and from 0.5 s
                    // on it is clamped to 1.
                    float alpha = deltaTime / (isGazeHover ? gazeHoverTime : mouseHoverTime);
                    SetAlpha(Mathf.Clamp(alpha, 0, 1));
                    // After a 1.5 s gaze dwell the click fires and the timer restarts, so the fade
                    // begins again from 0 and a continuing gaze hover clicks again after another
                    // full dwell.
                    if (isGazeHover && deltaTime >= gazeHoverTime)
                    {
                        deltaTime = 0.0f;
                        button.onClick.Invoke();
                    }
                }
            }
        }

        double TimeSinceGaze()
        {
            return (DateTime.Now - lastGaze).TotalSeconds;
        }

        public void OnHoverEnter()
        {
            OnHoverModal(true, false);
        }

        public void OnHoverExit()
        {
            OnHoverModal(false, false);
        }

        public void Show(bool value, bool allowGaze)
        {
            if (value)
            {
                this.allowGaze = allowGaze;
                gameObject.SetActive(true);
                OnHoverExit();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        public void SetLast(bool value)
        {
            isLast = value;
            icon.SetSprite(GetSprite(hovering));
        }

        public void OnGazeHoverStart(DateTime timestamp)
        {
            OnGazeHover(timestamp);
        }

        public void OnGazeHover(DateTime timestamp)
        {
            // A gaze hover starts only with eye tracking on and gaze allowed, but lastGaze is
            // always refreshed, which keeps an existing gaze hover from timing out.
            if (!hovering && SessionRecorder.UseEyeTracking && allowGaze)
            {
                OnHoverModal(true, true);
            }
            lastGaze = timestamp;
        }

        public void OnGazeHoverExit()
        {

        }

        public void OnGazeFixation(Vector3 screenPoint)
        {

        }

        UnityAction SafeInvoke(Button.ButtonClickedEvent onClick)
        {
            return () => { 
                // The button is not interactable while handlers run; afterwards, if this object is
                // still the top UI element under the mouse, the mouse hover starts again.
                button.interactable = false;
                onClick.Invoke();
                button.interactable = true;
                if (gameObject == DRASATORUtils.GetTopUI(Input.mousePosition))
                {
                    OnHoverEnter();
                }
            };
        }

        void SetAlpha(float alpha)
        {
            Color color = new Color(1.0f, 1.0f, 1.0f, alpha);
            flap.color = color;
            icon.color = color;
        }

        void OnHoverModal(bool isHover, bool isGazeHover)
        {
            // A gaze request is ignored during a mouse hover, so the mouse takes precedence; e.g.
            // hovering true, this.isGazeHover false and isGazeHover true leave the state
            // untouched.
            if (hovering && !this.isGazeHover & isGazeHover)
            {
            }
            else
            {
                // Full alpha and a zero timer are restored only from idle; during a hover Update
                // recomputes alpha each frame.
                if (!hovering)
                {
                    SetAlpha(1.0f);
                    deltaTime = 0.0f;
                }
                hovering = isHover;
                this.isGazeHover = isGazeHover;
                flap.gameObject.SetActive(isHover);
                icon.SetSprite(GetSprite(isHover));
            }
        }

        Sprite GetSprite(bool isHover)
        {
            // The last page uses its own sprite pair.
            if (isLast)                 return isHover ? lastPressedSprite : lastActiveSprite;
            else if (isHover)           return pressedSprite;
            else                        return activeSprite;
        }
    }
}

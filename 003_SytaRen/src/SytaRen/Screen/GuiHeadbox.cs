/*
 * Guides the user's eyes into the tracker's acceptable headbox region and fades away as tracking
 * recovers. Show runs only while CanAppear holds. It caches the background rect and the target
 * rect, then starts a fade. While IsShowing, Update places one marker per eye from the gaze
 * handler and draws a golden frame scaled by the current eye distance. It also sets the canvas
 * alpha from restore progress, and once that alpha reaches zero Hide runs. Releasing the dismiss
 * key clears CanAppear until the next OnBeginBook event.
 */
using System;
using System.Collections;
using DG.Tweening;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Services;
using SytaRen.TransferModel.Session;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using Zenject;

namespace SytaRen.Screen
{
    /// <summary>
    /// Shows a GUI that helps position the eyes inside the eye tracker's headbox.
    /// </summary>
    public class GuiHeadbox : MonoBehaviour
    {
        /// <summary>
        /// Gates Show. It is set in Awake and on every OnBeginBook event, and cleared by the
        /// dismiss key, so a dismissal lasts until the next book begins.
        /// </summary>
        public bool CanAppear { get; set; }

        [SerializeField] private EyeVisualizer leftEye = null;
        [SerializeField] private EyeVisualizer rightEye = null;

        [SerializeField] private Image background = null;
        [SerializeField] private Image backgroundTarget = null;

        [SerializeField] private TMP_Text hideHint = null;
        [SerializeField] private TMP_Text hideKeyName = null;

        [SerializeField] private AnimationCurve fadeIn = null;
        [SerializeField] private AnimationCurve fadeOut = null;
        /// <summary>
        /// If this is zero or less, the fade loop never runs, so alpha stays unchanged and only the
        /// completion callback fires.
        /// </summary>
        [SerializeField] private float fadeInTime = 0.25f;

        [SerializeField] private KeyCode dismissKey = KeyCode.Escape;

        /// <summary>
        /// Frame drawn around the target area to show eye distance. It is redrawn every frame and
        /// cleared when no calibration or distance is available.
        /// </summary>
        private VectorLine distanceLine = null;
        /// <summary>
        /// Both rects are cached in Show, so the per-frame updates reuse the screen positions of
        /// the two images.
        /// </summary>
        private Rect bgRect;
        private Rect bgTargetRect;

        private CanvasGroup group;

        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject] public EyeTracking.GazeHandler GazeHandler { private get; set; }
        [Inject] public TrackingQuality TrackingQuality { private get; set; }
        [Inject] public Configuration Configuration { private get; set; }
        [Inject] public ISessionRecorder SessionRecorder { private get; set; }


        private void Awake()
        {
            CanAppear = true;
            group = GetComponent<CanvasGroup>();
        }

        private void Start()
        {
            EventManager.SubscribeTo(EventManager.Event.OnBeginBook, () => CanAppear = true);
            hideHint.SetTextSafe(LanguageManager.Instance.GetTextValue("headbox.deactivate"));
            // The key name is lowercased into a localization key, so KeyCode.Escape looks up
            // key.escape.
            hideKeyName.SetTextSafe(LanguageManager.Instance.GetTextValue($"key.{dismissKey.ToString().ToLower()}"));
        }

        private void Update()
        {
            if (IsShowing())
            {
                Eye? leftEye = GazeHandler.LastLeftEye();
                Eye? rightEye = GazeHandler.LastRightEye();
                float angle = GazeHandler.GetLastEyeAngle();

                UpdatePosition(leftEye, this.leftEye, angle);
                UpdatePosition(rightEye, this.rightEye, angle);
                UpdateDistance(GazeHandler.GetLastEyeDistance());
                SetRestored(TrackingQuality.GetRestoreProgress());

                if (Input.GetKeyUp(dismissKey))
                {
                    CanAppear = false;
                    EventManager.TriggerEvent(EventManager.Event.OnHeadboxDismissed);
                }
            }
        }

        public bool IsShowing()
        {
            // The overlay counts as hidden when the canvas alpha is approximately zero, even if
            // the object is still active.
            return gameObject.activeInHierarchy && !Mathf.Approximately(group.alpha, 0f);
        }

        public void Show()
        {
            if (CanAppear)
            {
                gameObject.SetActive(true);
                bgRect = background.GetGUIPosition();
                // Anchors stretch the target image over the configured acceptable region before
                // its position is read, so bgTargetRect reflects those anchors.
                Rect accept = Configuration.HEADBOX_ACCEPTABLE;
                backgroundTarget.rectTransform.anchorMin = accept.min;
                backgroundTarget.rectTransform.anchorMax = accept.max;
                bgTargetRect = backgroundTarget.GetGUIPosition();
                Fade(fadeInTime, fadeIn, null);
            }
            else
            {
                Debug.Log("Headbox.Show - But Disabled");
            }
        }

        public void Hide()
        {
            // SetRestored also reaches this method once alpha hits zero; the distance frame is
            // cleared along with the object.
            VectrosityUtils.Clear(distanceLine);
            gameObject.SetActive(false);
        }

        private void UpdateDistance(float curDist)
        {
            CalibrationResult calibrationResult = SessionRecorder.Calibration;
            float recentMeters = GazeHandler.GetLastEyeDistance();

            if (calibrationResult == null || recentMeters <= 0)
            {
                VectrosityUtils.Clear(distanceLine);
            }
            else
            {
                // The ratio is current distance over calibrated distance. For example, 0.72 over
                // 0.6 gives 1.2, a frame larger than the target; a ratio of 1 matches the target
                // exactly.
                float distantFactor = recentMeters / calibrationResult.EyeDistance;
                Rect rectLine = EnlargeRect(bgTargetRect, distantFactor);

                VectrosityUtils.DrawRect(ref distanceLine, rectLine, DRASATORConstants.COLOR_GOLDEN, 2);
            }
        }

        private Rect EnlargeRect(Rect rect, float factor)
        {
            // The rect is scaled about its center: a 100x50 rect centered at (200, 100) with
            // factor 1.2 becomes 120x60 at x 140, y 70.
            Vector2 size = rect.size * factor;
            return new Rect(rect.center.x - size.x / 2, rect.center.y - size.y / 2, size.x, size.y);
        }

        private void SetRestored(float fraction)
        {
            // Alpha follows the fadeOut curve over restore progress, so the overlay fades as
            // tracking improves.
            group.alpha = fadeOut.Evaluate(fraction);
            if (Mathf.Approximately(group.alpha, 0f))
            {
                Hide();
            }
        }

        private void UpdatePosition(Eye? eye, EyeVisualizer vis, float angle)
        {
            if (eye.HasValue)
            {
                vis.gameObject.SetActive(true);
                // Normalized eye coordinates are mapped inside the cached background rect, and
                // both eyes take the same angle as a Z rotation.
                Vector3 guiPos = bgRect.RelativeInside(eye.Value.Normalized);
                vis.SetSmoothPosition(guiPos);
                vis.transform.eulerAngles = new Vector3(0, 0, angle);
            }
            else
            {
                vis.gameObject.SetActive(false);
            }
        }

        public void Fade(float fadeTime, AnimationCurve fadeCurve, Action onComplete)
        {
            StartCoroutine(DoFadeIn(fadeTime, fadeCurve, onComplete));
        }

        private IEnumerator DoFadeIn(float fadeTime, AnimationCurve fadeCurve, Action onComplete)
        {
            float fTimer = 0f;
            while (fTimer < fadeTime)
            {
                fTimer += Time.deltaTime;
                // Elapsed time is added before evaluating, so the last step can pass a value above
                // 1 to the curve.
                group.alpha = fadeCurve.Evaluate(fTimer / fadeTime);
                yield return null;
            }

            onComplete?.Invoke();
        }
    }
}

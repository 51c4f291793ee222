/*
 * Calibration screen that wires localized texts and button actions once, resets to the welcome
 * state and animates the guide boxes on Show, and switches between the guide menu, a loading
 * spinner and a rating result as it is driven from outside. Each time it is enabled, it checks
 * after five seconds whether the eye tracker is delivering recent data. If not, it logs a warning
 * and listens to gaze events until tracking recovers, then logs that once. Show also pushes the
 * tracker-position screen unless exactly two tracker positions are configured. While it is shown,
 * the vector-line canvas is sorted behind the GUI. Hide and ShowResult put it back in front.
 */
using DG.Tweening;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using Zenject;

namespace SytaRen.Screen
{
    public class GuiCalibration : GuiScreen
    {
        /// <summary>
        /// Used both as the scale-in duration of each guide box and as the step of their staggered
        /// delays in AnimateIn.
        /// </summary>
        public static readonly float ANIMATION_TIME_PER_GUIDE = 0.5f;
        public static readonly float ANIMATION_LOADING_APPEAR = 0.5f;
        public static readonly float ANIMATION_LOADING_ROTATE = 1f;

        [Inject] public GazeHandler GazeHandler { private get; set; }
        [Inject] public IToast Toast { private get; set; }
        [Inject] public IErrorLogger ExceptionLogger { private get; set; }
        [Inject] public GuiMenu GuiMenu { private get; set; }
        [Inject] public Configuration Configuration { get; set; }

        [SerializeField] private CalibrationController calibCamera = null;
        [SerializeField] private GuiTeacherHeader header = null;
        [SerializeField] private GameObject menu = null;
        [SerializeField] private Button buttonStartCalibration = null;
        [SerializeField] private TMP_Text[] guideLabels = null;
        [SerializeField] private GameObject result = null;
        [SerializeField] private Button buttonAccept = null;
        [SerializeField] private Button buttonReCalibration = null;
        [SerializeField] private Button buttonDecline = null;
        [SerializeField] private TMP_Text labelResultHeader = null;
        [SerializeField] private TMP_Text labelResultText = null;
        [SerializeField] private Image[] ratingSprite = null;
        [SerializeField] private Image loadingSprite = null;
        [SerializeField] private TMP_Text labelLoading = null;
        /// <summary>
        /// Non-null only while the spinner rotation runs. HideLoading uses it to decide whether
        /// there is anything to animate out.
        /// </summary>
        private Tweener loadingTweener = null;
        /// <summary>
        /// Set when the delayed check fails and cleared on the first good check afterwards, so the
        /// resolved message is logged once per warning.
        /// </summary>
        private bool noEyesPending = false;
        [SerializeField] private RectTransform markerLeft = null;
        [SerializeField] private RectTransform markerRight = null;

        private void Start()
        {
            // Recalibrate has two listeners. The calibration is started first, and then menu,
            // result and main menu are hidden.
            buttonReCalibration.onClick.AddListener(this.StartCalibration);
            buttonReCalibration.onClick.AddListener(this.HideAllGui);

            buttonReCalibration.GetComponentInChildren<TMP_Text>().text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.recalibrate");
            buttonStartCalibration.onClick.AddListener(this.StartCalibration);
            buttonStartCalibration.GetComponentInChildren<TMP_Text>().text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.start");
            buttonAccept.onClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnAcceptCalibration));
            buttonAccept.GetComponentInChildren<TMP_Text>().text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.accept");
            buttonDecline.onClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnDeclineCalibration));
            buttonDecline.GetComponentInChildren<TMP_Text>().text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.decline");
            header.SetTitle(SmartLocalization.LanguageManager.Instance.GetTextValue("calib.header"));

            labelLoading.text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.processing");

            string[] texts = SmartLocalization.LanguageManager.Instance.GetTextArray("calib.guide");
            // Fills the labels by index from the localized array, so the array needs at least as
            // many entries as there are labels, or the lookup throws.
            guideLabels.ForEach((i, l) => l.text = texts[i]);
        }

        private void StartCalibration()
        {
            if (GazeHandler.IsReady())
            {
                calibCamera.StartCalibration();
            }
            else
            {
                Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.tracker.notfound"), true);
            }
        }

        private void Update()
        {
        }

        private void OnEnable()
        {
            // Runs on every activation, including the one in Show, so each visit gets its own
            // delayed check.
            StartCoroutine(ValidateEyes());
        }

        private IEnumerator ValidateEyes()
        {
            // The wait gives the tracker time to deliver samples before their absence counts as a
            // problem.
            yield return new WaitForSeconds(5f);
            if (!IsTrackingStatusGood(out string description))
            {
                Debug.LogWarning("CalibrationNoEyes: " + description);
                ExceptionLogger.LogError("CalibrationNoEyes", description, LogType.Warning, false, true);
                // A repeated subscription is skipped by EventManager; the resolved message is logged
                // once per warning.
                noEyesPending = true;
                EventManager.SubscribeTo(EventManager.Event.OnGazeData, OnGazeDataReceived);
            }
        }

        private void OnGazeDataReceived(MonoBehaviour source, object gazeData)
        {
            // The gaze payload itself is not read. The event only triggers a fresh status check
            // through the handler.
            if (gazeData is Gaze gaze)
            {
                if (noEyesPending && IsTrackingStatusGood(out string description))
                {
                    noEyesPending = false;
                    Debug.LogWarning("CalibrationNoEyesResolved: " + description);
                    ExceptionLogger.LogError("CalibrationNoEyesResolved", description, LogType.Log, false, true);
                }
            }
        }

        /// <summary>
        /// While a calibration is running, the status counts as good no matter what. Otherwise it
        /// needs both tracker and controller, plus eye data from the last five seconds. The
        /// diagnostic text is built in every case.
        /// </summary>
        private bool IsTrackingStatusGood(out string message)
        {
            bool good = true;
            IEyeTracker eyeTracker = GazeHandler.GetEyeTracker();
            ICalibrationController calibController = GazeHandler.GetCalibrationController();
            Eye? lastLeftData = GazeHandler.LastLeftEye();
            Eye? lastRightData = GazeHandler.LastRightEye();
            // A null controller enters this branch and fails, because the inner check requires
            // both objects.
            if (calibController == null || !calibController.IsCalibrating)
            {
                if (eyeTracker == null || calibController == null)
                {
                    good = false;
                }
                else if (!ValidData(lastLeftData, lastRightData))
                {
                    good = false;
                }
            }
            string description = $"eyeTracker?={eyeTracker != null}\ncalibController?={calibController != null}\neyeTracker.IsReady?={(eyeTracker != null ? eyeTracker.HasTracker() : false)}\neyeTracker.SerialNumber={(eyeTracker != null ? eyeTracker.GetSerialNumber() : string.Empty)}\nlastLeftData={(lastLeftData.HasValue ? lastLeftData.Value.TimeStamp.ToString() : string.Empty)}\nlastRightData={(lastRightData.HasValue ? lastRightData.Value.TimeStamp.ToString() : string.Empty)}\n";
            message = description;
            return good;
        }

        /// <summary>
        /// Finds the newest eye timestamp, with a floor of one minute ago, and requires it to be
        /// less than five seconds old. With the left eye at now−3 s and no right eye, the result is
        /// true. With the left eye at now−7 s, it is false.
        /// </summary>
        private bool ValidData(Eye? lastLeft, Eye? lastRight)
        {
            if (!lastLeft.HasValue && !lastRight.HasValue)
            {
                return false;
            }
            DateTime timestamp = DateTime.Now.AddMinutes(-1);
            if (lastLeft.HasValue && lastLeft.Value.TimeStamp > timestamp)
            {
                timestamp = lastLeft.Value.TimeStamp;
            }
            if (lastRight.HasValue && lastRight.Value.TimeStamp > timestamp)
            {
                timestamp = lastRight.Value.TimeStamp;
            }
            // The comparison is strict, so a sample exactly five seconds old already fails.
            return DateTime.Now.AddSeconds(-5) < timestamp;
        }

        public override float Show(bool reset, bool refresh, System.Collections.Generic.IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);
            header.EnableBack(Controller);
            // Puts the calibration lines behind the GUI while the screen is shown. Hide and
            // ShowResult raise the order back to 1.
            VectorLine.canvas.sortingOrder = -1;
            if (reset)
            {
                calibCamera.State = CalibrationController.CalibrationState.welcomeState;
                result.SetActive(false);
                menu.SetActive(true);
                // Hides the spinner container at once. HideLoading only animates when a rotation
                // is active, so it would not hide a stale container.
                loadingSprite.transform.parent.gameObject.SetActive(false);
                HideLoading();
                
                AnimateIn();
                Cursor.visible = true;
            }
            // If no tracker connected initially, show error
            if (!GazeHandler.IsReady())
            {
                Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.tracker.notfound"), true);
            }
            // If there is a predefined tracker position, use it. Otherwise, allow the user to configure it.
            if (Configuration.TRACKER_POSITION != null)
            {
                // The left and right markers are placed from the first two configured entries.
                markerLeft.SetAnchorX(Configuration.TRACKER_POSITION[0]);
                markerRight.SetAnchorX(Configuration.TRACKER_POSITION[1]);
            }
            // A missing position, or any count other than two, sends the user to the
            // tracker-position screen so it can be set up.
            if (Configuration.TRACKER_POSITION == null || Configuration.TRACKER_POSITION.Length != 2)
            {
                EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, ScreenTransition.CreatePushTransition<GuiTrackerPosition>());
            }
            return 0f;
        }

        /// <summary>
        /// Returns the controller to the welcome state, discards the collected accuracy points and
        /// sends the user to reposition the tracker.
        /// </summary>
        private void OnTrackerConnectionLost()
        {
            calibCamera.State = CalibrationController.CalibrationState.welcomeState;
            calibCamera.ClearAccuracyPoints();
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, ScreenTransition.CreatePushTransition<GuiTrackerPosition>());
            Cursor.visible = true;
        }

        public bool ShowingResults()
        {
            return result.activeSelf;
        }

        public override float Hide(bool immediately = false)
        {
            gameObject.SetActive(false);
            VectorLine.canvas.sortingOrder = 1;
            return 0f;
        }

        public override string GetScreenNameKey()
        {
            return "screen.calib";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new[]
            {
                GuiMenu.MenuOption.DisplayArea, GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit
            };
        }

        /// <summary>
        /// Shows the first rating images and hides the rest. With a rating of 2 and three images,
        /// two are shown. The header and text keys get the number appended, for example
        /// calib.result.header2.
        /// </summary>
        public void ShowResult(int rating)
        {
            menu.SetActive(false);
            result.SetActive(true);
            GuiMenu.Show(false);
            VectorLine.canvas.sortingOrder = 1;
            for (int i = 0; i < ratingSprite.Length; ++i)
            {
                ratingSprite[i].enabled = (i < rating);
            }
            labelResultHeader.text = SmartLocalization.LanguageManager.Instance.GetTextValue("calib.result.header" + rating);
            labelResultText.text = SmartLocalization.LanguageManager.Instance.GetTextValueFormatted("calib.result.text" + rating);
        }

        public void HideAllGui()
        {
            menu.SetActive(false);
            result.SetActive(false);
            GuiMenu.Hide();
        }

        public void ShowLoading()
        {
            loadingSprite.transform.parent.gameObject.SetActive(true);
            // Starts from zero scale and a transparent label so that both grow and fade in over
            // the same duration.
            loadingSprite.rectTransform.localScale = Vector3.zero;
            loadingSprite.rectTransform.DOScale(1f, ANIMATION_LOADING_APPEAR).SetEase(Ease.InCubic);
            labelLoading.SetColorAlpha(0f);
            labelLoading.DOColorAlpha(1f, ANIMATION_LOADING_APPEAR).SetEase(Ease.InCubic);
            loadingTweener = AnimationUtils.StartRotateAnimation(loadingSprite.rectTransform, ANIMATION_LOADING_ROTATE, Ease.InCubic);
        }

        public void HideLoading()
        {
            if (loadingTweener != null)
            {
                // Disappearing takes half the appear time, 0.25 s.
                float animDuration = ANIMATION_LOADING_APPEAR / 2f;
                // Killing with completion ends the rotation before the shrink starts.
                loadingTweener.Kill(true);
                // The container is deactivated only after the shrink finishes, so the animation
                // stays visible.
                loadingSprite.rectTransform.DOScale(0f, animDuration).SetEase(Ease.InCubic).OnComplete(() => loadingSprite.transform.parent.gameObject.SetActive(false));
                labelLoading.DOColorAlpha(0f, animDuration).SetEase(Ease.InCubic);
                loadingTweener = null;
            }
        }

        private void AnimateIn()
        {
            RectTransform[] contentBoxes = guideLabels.Select(l => l.transform.parent.GetComponent<RectTransform>()).ToArray();
            contentBoxes.ForEach(rt => rt.localScale = Vector3.zero);
            for (int i = 0; i < contentBoxes.Length; ++i)
            {
                // Each box waits two steps plus its index. Box 0 starts at 1 s and box 1 at 1.5 s,
                // and each takes 0.5 s to grow.
                contentBoxes[i].DOScale(1f, ANIMATION_TIME_PER_GUIDE).SetEase(Ease.OutBounce).SetDelay((i + 2) * ANIMATION_TIME_PER_GUIDE);
            }
        }

        /// <summary>
        /// Discards the collected accuracy points before raising the back event.
        /// </summary>
        private void OnBack()
        {
            calibCamera.ClearAccuracyPoints();
            EventManager.TriggerEvent(EventManager.Event.OnBack);
        }
    }
}

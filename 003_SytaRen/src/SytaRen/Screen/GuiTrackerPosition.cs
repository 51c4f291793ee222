/*
 * Lets the user drag two markers along the horizontal axis to record where the eye tracker sits.
 * Show raises OnTrackerNotFound when no tracker is present but still opens, hides the menu and
 * loads the stored pair from Configuration.TRACKER_POSITION or falls back to defaults. Confirm
 * publishes the sorted pair with OnTrackerMeasured and goes back, then pushes calibration when a
 * user is logged in; skip only goes back.
 */
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SmartLocalization;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen
{
    public class GuiTrackerPosition : GuiScreen
    {
        /// <summary>
        /// Optional, so the screen also works without a menu; Show hides it when one is injected.
        /// </summary>
        [InjectOptional]
        public GuiMenu menu = null;

        [Inject]
        public Configuration Configuration { get; set; }

        [Inject]
        public ILoginManager Login { private get; set; }

        [Inject]
        public GazeHandler GazeHandler { private get; set; }

        [SerializeField]
        private TMP_Text instructions = null;

        [SerializeField]
        private Button confirm = null;

        [SerializeField]
        private Button skip = null;

        [SerializeField]
        private TrackerPositionDragger left = null;

        [SerializeField]
        private TrackerPositionDragger right = null;

        // -------

        public void Start()
        {
            confirm.onClick.AddListener(OnConfirmClicked);
            skip.onClick.AddListener(OnSkipClicked);

            confirm.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("main.save");
            skip.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("main.back");
            instructions.text = LanguageManager.Instance.GetTextValue("trackermeasure.instructions");
        }

        // -------

        public override string GetScreenNameKey()
        {
            return "screen.trackermeasure";
        }

        public override float Hide(bool immediately)
        {
            // A non-immediate hide fades over one second and returns that duration so the caller
            // can wait for it.
            if (immediately)
            {
                gameObject.SetActive(false);
                return 0.0f;
            }
            else
            {
                this.DOFadeOut(1.0f);
                return 1.0f;
            }
        }

        public override bool IsOverlay()
        {
            return true;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            if (!GazeHandler.GetEyeTracker().HasTracker())
            {
                EventManager.TriggerEvent(global::EventManager.Event.OnTrackerNotFound);
            }

            UnityDebug.LogMethod(reset);

            gameObject.SetActive(true);

            menu?.Hide();

            // Index 0 feeds the left marker and index 1 the right; with no stored pair they start
            // at a third and two thirds of the width.
            if (Configuration.TRACKER_POSITION != null)
            {
                left.SetNormalizedX(Configuration.TRACKER_POSITION[0]);
                right.SetNormalizedX(Configuration.TRACKER_POSITION[1]);
            }
            else
            {
                left.SetNormalizedX(0.33f);
                right.SetNormalizedX(0.67f);
            }

            return 0.0f;
        }

        // -------

        private void OnConfirmClicked()
        {
            // Without a tracker nothing is saved; the not-found event fires again and the screen
            // stays open.
            if (!GazeHandler.GetEyeTracker().HasTracker())
            {
                EventManager.TriggerEvent(global::EventManager.Event.OnTrackerNotFound);
            }
            else
            {
                // save new values
                float[] newVal = new float[] { left.GetNormalizedX(), right.GetNormalizedX() }
                    .OrderBy((f) => f).ToArray();

                // The pair is sorted before it is published, so it is ascending whichever marker
                // ends further right: left at 0.8 and right at 0.2 give [0.2, 0.8].
                EventManager.TriggerEvent(global::EventManager.Event.OnTrackerMeasured, this, newVal);
                EventManager.TriggerEvent(global::EventManager.Event.OnBack);

                // if we have a user - start calibration afterwards!
                if (Login.CurrentUser != null)
                {
                    // Triggered after OnBack, and only with a logged-in user, so calibration
                    // follows the measurement just saved.
                    EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, null,
                        ScreenTransition.CreatePushTransition<GuiCalibration>());
                }
            }
        }

        private void OnSkipClicked()
        {
            EventManager.TriggerEvent(global::EventManager.Event.OnBack);
        }
    }
}

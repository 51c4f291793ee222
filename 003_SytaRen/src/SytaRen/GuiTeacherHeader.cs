/*
 * Drives a screen header made of a back button, a title with an optional edit button, a subtitle,
 * a help toggle and a feedback box. Start does one-time setup behind the isStarted flag, and every
 * public setter calls Start first. Other code can therefore configure the header before Unity runs
 * Start, and the defaults will not later overwrite those values. A click on the back button
 * becomes an OnBack event on the injected event manager.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;
using SytaRen.Screen.Controller;
using SytaRen.Services;
using SmartLocalization;
using Zenject;
using Image = UnityEngine.UI.Image;

namespace SytaRen {

    public class GuiTeacherHeader : MonoBehaviour {
        [SerializeField] Button btnBack = null;
        [SerializeField] TMP_Text labelTitle = null;
        [SerializeField] Button btnEditTitle = null;
        [SerializeField] TMP_Text labelSubtitle = null;
        [SerializeField] Image btnHelp = null;
        [SerializeField] Image btnFeedback = null;
        [SerializeField] FeedbackBox feedbackBox = null;

        private bool isStarted = false;

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        public UIHelpManager Help { private get; set; }

        private void Awake()
        {
        }

        // Use this for initialization
        void Start() {
            // This guard makes setup run once. Without it, a setter's call followed by Unity's own
            // Start would add each listener twice and reset the back button and subtitle that were
            // already set.
            if (!isStarted) {
                isStarted = true;

                btnBack.GetComponent<Button>().onClick.AddListener(OnBackClicked);
                btnHelp.GetComponent<Button>().onClick.AddListener(Help.ToggleShowUIHelp);
                btnFeedback.GetComponent<Button>().onClick.AddListener(feedbackBox.Toggle);

                // Default state: feedback box hidden, no subtitle, back button hidden.
                feedbackBox.Hide(true);
                SetSubtitle(null);
                DisableBack();
            }
        }

        // Update is called once per frame
        void Update() {
        }

        public bool IsSelected() {
            return feedbackBox.IsSelected();
        }

        /// <summary>
        /// Sends the call on to EnableBack(info) or DisableBack.
        /// </summary>
        public void ToggleBack(IScreenInfo info, bool isEnabled) {
            if (isEnabled) {
                EnableBack(info);
            } else {
                DisableBack();
            }
        }

        public void EnableBack(string text) {
            Start();
            btnBack.gameObject.SetActive(true);
            btnBack.GetComponentInChildren<TMP_Text>().SetText(text, true);
        }

        public void EnableBack(IScreenInfo info) {
            Start();
            btnBack.gameObject.SetActive(true);
            // The caption is the localized "student.back" pattern, formatted with the previous
            // screen's localized name.
            btnBack.GetComponentInChildren<TMP_Text>().SetTextSafe(LanguageManager.Instance.GetTextValueFormatted("student.back", info.GetPreviousScreen().GetLocalizedName()));
        }

        public void DisableBack() {
            Start();
            btnBack.gameObject.SetActive(false);
        }

        public void SetTitle(string text) {
            Start();
            labelTitle.SetTextSafe(text);
            // The one-argument overload always hides the edit button. The three-argument overload
            // turns it back on afterwards.
            btnEditTitle.gameObject.SetActive(false);
        }

        public void SetTitle(string text, string editText, Action onEditClicked) {
            SetTitle(text);
            btnEditTitle.GetComponentInChildren<TMP_Text>().SetTextSafe(editText);
            btnEditTitle.gameObject.SetActive(true);
            Button b = btnEditTitle.GetComponent<Button>();
            // Clearing the listeners first makes repeated calls replace the edit action instead of
            // stacking handlers.
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(onEditClicked.Invoke);
        }

        public void SetSubtitle(string text) {
            Start();
            labelSubtitle.SetTextSafe(text);
        }

        private void OnBackClicked() {
            EventManager.TriggerEvent(global::EventManager.Event.OnBack);
        }
    }
}

/*
 * Steps through a list of highlights during a session replay. For each highlight it moves playback
 * to that highlight's time through a callback and shows its title. Show stores the highlights, the
 * session data and the seek callback, and sets the index to 0. The previous, next and title
 * buttons then call GoToHighlight with an index relative to curHighlight. Hide clears the stored
 * state so stale highlights are not reused.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using SytaRen.TransferModel.Session;
using System;
using static SytaRen.Screen.GuiReplay;
using SytaRen.Extensions;
using static SytaRen.Screen.GuiReplay.ReplayArguments;

namespace SytaRen {
    public class HighlightControl : MonoBehaviour {

        [SerializeField] private Button btnHighlightPrev = null;
        [SerializeField] private Button btnHighlightNext = null;
        [SerializeField] private TMP_Text highlightTitle = null;

        /// <summary>
        /// -1 means no highlight is current, and Reset restores it.
        /// </summary>
        private int curHighlight = -1;
        private Action<float> gotoTime = null;
        private bool isStarted = false;

        private ISessionData data = null;
        private List<Highlight> highlights = null;

        // Use this for initialization
        void Start() {
            if (!isStarted) {
                highlightTitle.color = DRASATORConstants.COLOR_BLUE_HIGHLIGHT;
                // The lambdas read curHighlight when clicked, so each step is relative to the
                // current index. Out-of-range requests are rejected by GoToHighlight with a
                // warning.
                btnHighlightPrev.onClick.AddListener(() => GoToHighlight(curHighlight - 1));
                btnHighlightNext.onClick.AddListener(() => GoToHighlight(curHighlight + 1));
                highlightTitle.GetComponent<Button>().onClick.AddListener(() => GoToHighlight(curHighlight));

                Reset();

                isStarted = true;
            }
        }

        // Update is called once per frame
        void Update() {
        }

        public void Show(List<Highlight> highlights, ISessionData data, Action<float> goToTime) {
            Start();
            this.gotoTime = goToTime;
            this.data = data;
            this.highlights = highlights;
            // Show only sets the index. It does not seek or update the title or buttons until
            // GoToHighlight is called.
            curHighlight = 0;

            gameObject.SetActive(true);
        }

        public void Hide() {
            Reset();
            gameObject.SetActive(false);
        }

        public void GoToHighlight(int index) {
            // Accepts only 0 <= index < Count. For example, with 3 highlights, Next from index 2
            // requests index 3 and only logs a warning.
            if(highlights != null && index >= 0 && highlights.Count > index) {
                curHighlight = index;
                Highlight cur = highlights[index];
                // The target time comes from the highlight's selector applied to the stored
                // session data.
                float time = cur.TimeSelector(data);
                gotoTime(time);
                highlightTitle.text = cur.Title;
                UpdateHighlightButtons();
            } else {
                Debug.LogWarningFormat("Ordered to go to invalid highlight (index={0}). Highlights?={1} Count={2}", index, highlights != null, highlights != null ? highlights.Count : -1);
            }
        }

        public Highlight GetCurrentHighlight() {
            // Returns null when no list is stored or the index is out of range, as after Hide.
            return highlights != null && curHighlight >= 0 && curHighlight < highlights.Count ? highlights[curHighlight] : null;
        }

        private void Reset() {
            data = null;
            highlights = null;
            curHighlight = -1;
        }

        private void UpdateHighlightButtons() {
            // Prev is shown only past the first highlight and Next only before the last. With 3
            // highlights, both are shown at index 1 and only Prev at index 2.
            btnHighlightPrev.interactable = curHighlight > 0;
            btnHighlightNext.interactable = highlights.Count > curHighlight + 1;
            btnHighlightPrev.gameObject.SetActive(curHighlight > 0);
            btnHighlightNext.gameObject.SetActive(highlights.Count > curHighlight + 1);
        }
    }
}

/*
 * Shows an add-component dropdown between report components: it fades in after the pointer hovers
 * over the spacer, and fades out once the pointer leaves and the dropdown is closed. Picking a
 * type raises an add-component event. Start fills the dropdown and hides the spacer at once. Each
 * frame, Update reads the hover time that OnHover records and calls Show or Hide. When ResizeSelf
 * is on, the LayoutElement's preferred height is tweened along with the fade.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Linq;
using System.Collections.Generic;
using Zenject;
using SytaRen.Extensions;
using SytaRen.TransferModel.Report;
using SmartLocalization;

namespace SytaRen.Reports {
    public class ReportAddComponentSpacer : MonoBehaviour
    {
        #region Inspector
        [SerializeField]
        private CanvasGroup container = null;
        [SerializeField]
        private TMP_Text label = null;
        [SerializeField]
        private TMP_Dropdown ddSelectType = null;
        #endregion

        #region Properties
        [Inject] public EventManager EventManager { private get; set; }
        #endregion

        #region Vars & Props
        /// <summary>
        /// Resizes layout-element of contained gameobject if true
        /// </summary>
        [SerializeField]
        private bool resizeSelf = true;
        public bool ResizeSelf
        {
            get { return resizeSelf; }
            set
            {
                resizeSelf = value;
                GetComponent<LayoutElement>().preferredHeight = value ? PREF_HEIGHT_HIDDEN : PREF_HEIGHT_EXPANDED;
            }
        }

        /// <summary>
        /// The order-index of the last component before this spacer
        /// </summary>
        public int BeforeIndex { get; set; }

        /// <summary>
        /// Time the pointer entered the spacer; null if not hovered
        /// </summary>
        private float? hoverEntered = null;

        /// <summary>
        /// Any alpha above zero counts, so a spacer that is partly faded is still treated as
        /// showing.
        /// </summary>
        public bool IsShowing { get { return container.alpha > 0; } }
        #endregion

        #region Static consts
        private static readonly float PREF_HEIGHT_EXPANDED = 25f;
        private static readonly float PREF_HEIGHT_HIDDEN = 10f;
        private static readonly float TIME_BEFORE_SHOW = 0.005f;
        private static readonly float TIME_SHOW = 0.4f;
        private static readonly float TIME_HIDE = 0.4f;
        #endregion

        private void Start()
        {
            label.SetText(LanguageManager.Instance.GetTextValue("report.addcomponent"));

            if (ddSelectType != null)
            {
                ddSelectType.SetOptions(CreateComponentOptions());
                ddSelectType.onValueChanged.AddListener(OnAddComponentSelected);
            }

            Hide(true);
        }

        private void Update()
        {
            // pointer is hover since TIME_BEFORE_SHOW and not showing => show
            if (!IsShowing && hoverEntered != null && TimeSince(hoverEntered.Value) >= TIME_BEFORE_SHOW)
                Show();
            // spacer is shown but there is no hover, neither dropdown opened => hide
            else if (IsShowing && hoverEntered == null && !ddSelectType.IsExpanded)
                Hide(false);
        }

        public void OnHover(bool isHover)
        {
            // Only a hover start with no recorded time stores Time.time; every other call,
            // including a repeated hover start, clears it.
            if (isHover && !hoverEntered.HasValue) hoverEntered = Time.time;
            else hoverEntered = null;
        }

        private void Show()
        {
            // Alpha is reset to zero first so every show fades in from fully transparent over
            // TIME_SHOW (0.4 s).
            container.alpha = 0;
            container.DOFade(1, TIME_SHOW);
            if (ResizeSelf) GetComponent<LayoutElement>().DOPreferredHeight(PREF_HEIGHT_EXPANDED, TIME_SHOW);
        }

        private void Hide(bool immediately)
        {
            // Start uses the immediate path so the spacer begins invisible and collapsed without a
            // visible fade.
            if (immediately)
            {
                container.alpha = 0;
                if (ResizeSelf) GetComponent<LayoutElement>().preferredHeight = PREF_HEIGHT_HIDDEN;
            }
            else
            {
                container.DOFade(0, TIME_HIDE);
                if (ResizeSelf) GetComponent<LayoutElement>().DOPreferredHeight(PREF_HEIGHT_HIDDEN, TIME_HIDE);
            }
        }

        private float TimeSince(float time)
        {
            return Time.time - time;
        }

        private IEnumerable<Tuple<string, object>> CreateComponentOptions()
        {
            // Each ComponentType becomes a pair of its localized name and the matching
            // ReportComponentType, and the pairs are sorted alphabetically by name.
            var options = ComponentType.GetAll().Values
                .Select(t => new Tuple<string, object>(t.GetLocalizedName(), BasicUtils.GetEnumMember<ReportComponentType>((int)t.Id)))
                .OrderBy(t => t.Item1).ToArray();

            // Index 0 holds a prompt entry with a null tag, so real types take indexes 1 to n; for
            // example, three types give a four-entry array.
            var ret = new Tuple<string, object>[options.Length + 1];
            ret[0] = new Tuple<string, object>("- " + LanguageManager.Instance.GetTextValue("report.addcomponent"), null);
            for (int i = 0; i < options.Length; ++i) ret[i + 1] = options[i];
            return ret;
        }

        private void OnAddComponentSelected(int index)
        {
            // The prompt entry is skipped, which also makes the reset to 0 below a no-op instead
            // of a second event.
            if (index == 0) return;

            var type = (ReportComponentType)ddSelectType.GetTag(index);
            EventManager.TriggerEvent(EventManager.Event.OnAddReportComponent, this, type);
            // Returning to the prompt entry lets the same type be picked again later.
            ddSelectType.value = 0;
        }
    }
}

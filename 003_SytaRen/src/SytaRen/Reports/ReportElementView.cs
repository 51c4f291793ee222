/*
 * Base for one element inside a report component and the layout element its parent measures.
 * Subclasses supply the data, config and preferred sizes, while min and flexible sizes default to
 * 0. Start, run lazily, adds a hide button along the element's right edge. The button is shown
 * only in edit mode, while hovered or while hidden. A click toggles hidden and raises
 * OnReportDataChanged; ReportComponentView reads IsHidden to deactivate the element outside edit
 * mode.
 */
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Reports
{
    public abstract class ReportElementView : MonoBehaviour, ILayoutElement
    {
        /// <summary>
        /// The full name, including any numeric suffix; ReportComponentView finds elements by it.
        /// </summary>
        [SerializeField] public string Name = string.Empty;

        private GuiReportHideButton hideButton = null;

        /// <summary>
        /// Edit mode starts on until the parent calls SetEditMode.
        /// </summary>
        private bool isEditMode = true;
        private bool isHideable = true;
        private bool isHidden = false;
        private bool isStarted = false;

        public ComponentType.PlacedElement Source
        {
            set;
            get;
        }

        /// <summary>
        /// Looked up with GetComponent on every access.
        /// </summary>
        public RectTransform rectTransform
        {
            get
            {
                return GetComponent<RectTransform>();
            }
        }

        public virtual float minWidth
        {
            get
            {
                return 0;
            }
        }

        public virtual float flexibleWidth
        {
            get
            {
                return 0;
            }
        }

        public virtual float minHeight
        {
            get
            {
                return 0;
            }
        }

        public virtual float flexibleHeight
        {
            get
            {
                return 0;
            }
        }

        public virtual int layoutPriority
        {
            get
            {
                return 0;
            }
        }

        public abstract float preferredWidth
        {
            get;
        }

        public abstract float preferredHeight
        {
            get;
        }

        [Inject] public EventManager EventManager { set; private get; }

        public abstract object GetData();

        public abstract void SetData(object obj);

        public abstract void SetConfig(object obj);

        /// <summary>
        /// Guarded so that SetHidden can run it before Unity does without creating a second button.
        /// </summary>
        protected virtual void Start()
        {
            if (!isStarted)
            {
                isStarted = true;

                hideButton = this.InstantiatePrefab<GuiReportHideButton>("Instantiate/Report/HideButton");
                hideButton.transform.SetParent(transform, false);

                RectTransform hbRT = hideButton.GetComponent<RectTransform>();

                // Anchor to the right edge
                hbRT.anchorMin = new Vector2(1, 0);
                hbRT.anchorMax = Vector2.one;
                // Keep the horizontal pivot, but center vertically
                hbRT.pivot = new Vector2(hbRT.pivot.x, 0.5f);
                // No additional offsets
                hbRT.offsetMin = Vector2.zero;
                hbRT.offsetMax = Vector2.zero;
                // Set the width to 50
                hbRT.sizeDelta = new Vector2(50, 0);

                hideButton.OnClick.AddListener(HideButtonClicked);
                UpdateHideButton();
                this.CreateOnHoverTrigger(SetHideable);
                // The button starts out hidden and appears on hover.
                SetHideable(false);
            }
        }

        /// <summary>
        /// The flag is set before Start so that, on a first call, the icon built inside Start
        /// already reflects it.
        /// </summary>
        public virtual void SetHidden(bool isHidden)
        {
            this.isHidden = isHidden;
            Start();
            UpdateHideButton();
        }

        public virtual bool IsHidden()
        {
            return isHidden;
        }

        /// <summary>
        /// The flag is stored even before the button exists; UpdateHideButton applies it again
        /// later.
        /// </summary>
        public virtual void SetHideable(bool canHide)
        {
            isHideable = canHide;
            if (hideButton != null)
            {
                bool toShow = IsEditMode() && (canHide || IsHidden());
                hideButton.gameObject.SetActive(toShow);
            }
        }

        /// <summary>
        /// The hide button is not refreshed here; it changes on the next hover or SetHidden call.
        /// </summary>
        public virtual void SetEditMode(bool isEdit)
        {
            isEditMode = isEdit;
        }

        protected bool IsEditMode()
        {
            return isEditMode;
        }

        protected void NotifyDataChanged()
        {
            EventManager.TriggerEvent(EventManager.Event.OnReportDataChanged);
        }

        /// <summary>
        /// Left empty because the sizes come directly from the properties above.
        /// </summary>
        public void CalculateLayoutInputHorizontal()
        {
        }

        public void CalculateLayoutInputVertical()
        {
        }

        #region Events and Triggers

        private void UpdateHideButton()
        {
            hideButton.SetIconSprite(isHidden ? "unhide" : "hide");
            hideButton.SetIconColor(isHidden ? DRASATORConstants.COLOR_REPORT_HIDDEN : DRASATORConstants.COLOR_REPORT_UNHIDDEN);
            SetHideable(isHideable);
        }

        private void HideButtonClicked()
        {
            SetHidden(!IsHidden());
            NotifyDataChanged();
        }

        #endregion
    }
}

/*
 * Shows one text field of a report. An input field is used in edit mode and a read-only label
 * otherwise, and the label mirrors the input. Each finished edit copies the new text to the label
 * and reports a data change, except while SetData is filling both fields. Preferred width is zero.
 * Preferred height is the label text wrapped at its current width, and in editable edit mode it is
 * at least the source's configured height.
 */
using SytaRen.Extensions;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Reports
{
    public class TextREV : ReportElementView
    {
        public override float preferredWidth => 0f;
        public override float preferredHeight => GetPreferredHeight();

        /// <summary>
        /// Returns null when the label has no Button.
        /// </summary>
        public Button.ButtonClickedEvent onClick
        {
            get
            {
                var button = label.GetComponent<Button>();
                return button != null ? button.onClick : null;
            }
        }

        [SerializeField] private TMP_InputField input = null;
        [SerializeField] private TMP_Text label = null;

        /// <summary>
        /// SetData clears this flag so that programmatic updates do not report a data change.
        /// </summary>
        private bool notifyChanges = true;

        protected override void Start()
        {
            base.Start();
            SetEditMode(IsEditMode());

            input.onEndEdit.AddListener(InputFieldChanged);
        }

        public override object GetData()
        {
            // An empty or null input is reported as null, not as an empty string.
            return (input.text != null && input.text.Length > 0)
                ? input.text
                : null;
        }

        /// <summary>
        /// A null value leaves both texts unchanged. A value of any non-string type is logged and
        /// ignored.
        /// </summary>
        public override void SetData(object obj)
        {
            notifyChanges = false;
            if (obj is string)
            {
                var str = obj as string;
                input.text = str;
                label.text = str;
            }
            else if (obj != null)
            {
                Debug.LogWarningFormat("TextREV unable to set data = {0}", obj.ToString());
            }
            notifyChanges = true;
        }

        public override void SetEditMode(bool isEdit)
        {
            base.SetEditMode(isEdit);

            // A source that is not editable always shows the label. The base class still receives
            // the requested mode.
            if (!Source.IsEditable)
            {
                isEdit = false;
            }

            input.gameObject.SetActive(isEdit);
            label.gameObject.SetActive(!isEdit);
        }

        public override void SetHidden(bool isHidden)
        {
            base.SetHidden(isHidden);

            input.interactable = !isHidden;

            // Both the input text and the label get the same disabled or enabled colour.
            var color = isHidden
                ? DRASATORConstants.COLOR_REPORT_TEXT_DISABLED
                : DRASATORConstants.COLOR_REPORT_TEXT_ENABLED;

            input.textComponent.color = color;
            label.color = color;
        }

        public override void SetConfig(object obj)
        {
            if (obj is string)
            {
                input.SetPlaceholder(LanguageManager.Instance.GetTextValue(obj as string));
            }
            else if (obj != null)
            {
                Debug.LogWarningFormat("TextREV unable to set config (placeholder text) = {0}", obj.ToString());
            }
        }

        private void InputFieldChanged(string newValue)
        {
            // Comparing against the label skips end-edit events that did not change the text.
            if (!label.text.Equals(newValue))
            {
                label.text = newValue;

                if (notifyChanges)
                {
                    NotifyDataChanged();
                }
            }
        }

        private float GetPreferredHeight()
        {
            if (IsEditMode() && Source != null && Source.IsEditable)
            {
                // In this case the height is the larger of the wrapped text height and the
                // source's configured height.
                return Mathf.Max(GetTextHeight(), Source.Size.Y);
            }
            else
            {
                return GetTextHeight();
            }
        }

        private float GetTextHeight()
        {
            var rectSize = label.GetComponent<RectTransform>().Size();
            // The height is unbounded so the wrapped text reports its full height at the label's
            // current width.
            return label.GetPreferredValues(rectSize.x, float.MaxValue).y;
        }
    }
}

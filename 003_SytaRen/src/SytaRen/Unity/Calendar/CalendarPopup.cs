/*
 * Pairs a label and a button with a CalendarPicker shown as a popup. The button toggles the
 * picker. When a date is picked, the label shows it in the picker culture's short date pattern and
 * the popup closes. Each frame, Update closes the popup once the EventSystem selection is empty or
 * lies outside this object's hierarchy. Update also applies the mode when it is changed, for
 * example in the inspector.
 */
using System;
using System.Globalization;
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SytaRen.Unity.Calendar
{
    public class CalendarPopup : MonoBehaviour
    {
        public enum Mode
        {
            Default,
            From,
            To,
            Range
        }

        [SerializeField]
        private TMP_Text label = null;
        [SerializeField]
        private ImageButton button = null;
        [SerializeField]
        private CalendarPicker picker = null;
        [SerializeField]
        private Mode mode = Mode.Default;
        /// <summary>
        /// Compared in Update to detect changes to mode. Because both start as Default, SetMode is
        /// not called until mode becomes something else.
        /// </summary>
        private Mode prevMode = Mode.Default;

        public CalendarPicker.OnSelectionChangedEvent OnSelectionChanged
        {
            get
            {
                return picker.OnSelectionChanged;
            }
        }

        private bool _isShowing = false;

        private void Start()
        {
            button.onClick.AddListener(() => ToggleDatePicker(!picker.gameObject.activeSelf));

            picker.OnSelectionChanged.AddListener(OnDateChanged);
        }

        private void Update()
        {
            if (_isShowing)
            {
                GameObject selection = EventSystem.current.currentSelectedGameObject;
                if (selection == null || (selection.transform != transform && !selection.transform.IsDescendantOf(transform)))
                {
                    ToggleDatePicker(false);
                }
            }
            if (prevMode != mode)
            {
                SetMode(mode);
                prevMode = mode;
            }
        }

        public void SetMode(Mode mode)
        {
            this.mode = mode;
            // The button state key is the lowercase mode name, for example Mode.Range gives
            // "range".
            button.SetState(mode.ToString().ToLower());
        }

        public void SetCulture(CultureInfo culture)
        {
            picker.Culture = culture;
        }

        public void SetDate(DateTime date)
        {
            // This raises OnSelectionChanged, which calls SetDate again with the same value. The
            // SelectedDate setter then returns early, so there is no loop.
            picker.SelectedDate = date;
            label.text = GetDate().ToString("d", picker.Culture);
        }

        public DateTime GetDate()
        {
            // Falls back to today while nothing is selected.
            return picker.SelectedDate ?? DateTime.Today;
        }

        private void OnDateChanged(DateTime? newDate)
        {
            // A cleared selection, such as clicking the selected date again, leaves the label
            // unchanged and the popup open.
            if (newDate.HasValue)
            {
                SetDate(newDate.Value);
                ToggleDatePicker(false);
            }
        }

        private void ToggleDatePicker(bool toShow)
        {
            picker.gameObject.SetActive(toShow);
            // On opening, the displayed month jumps to the selected date's month.
            if (toShow && picker.SelectedDate.HasValue)
            {
                picker.Month = picker.SelectedDate.Value;
            }
            _isShowing = toShow;
        }
    }
}

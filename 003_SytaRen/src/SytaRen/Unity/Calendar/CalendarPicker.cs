/*
 * Shows a month as a grid of weekday headers followed by whole weeks, and lets the user select or
 * clear one date. The Culture, Month and SelectedDate setters and the navigation buttons only mark
 * the picker dirty. The next Update, or OnEnable, rebuilds the grid once from that state, so
 * several changes in one frame cost one rebuild. Rebuilding reuses grid children by index and
 * creates new ones from the prefab only when too few exist. Clicking a cell goes back through the
 * SelectedDate setter, which raises the month and selection events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SytaRen.Extensions;
using TMPro;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using SytaRen.Unity.Calendar;

namespace SytaRen.Unity.Calendar
{
    /// <summary>
    /// ExecuteInEditMode makes Update and OnEnable run in the editor as well, so the grid is also
    /// rebuilt outside play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class CalendarPicker : MonoBehaviour
    {
        public class OnMonthChangedEvent : UnityEvent<DateTime> { }
        public class OnSelectionChangedEvent : UnityEvent<DateTime?> { }
        public OnMonthChangedEvent OnMonthChanged { get; } = new OnMonthChangedEvent();
        public OnSelectionChangedEvent OnSelectionChanged { get; } = new OnSelectionChangedEvent();

        [SerializeField]
        private ImageButton btnToday = null;
        [SerializeField]
        private Button btnBackMonth = null, btnBackYear = null, btnForwardMonth = null, btnForwardYear = null;
        [SerializeField]
        private TMP_Text labelHeader = null;
        [SerializeField]
        private GridLayoutGroup grid = null;
        [SerializeField]
        private CalendarDate gridDatePrefab = null;
        [SerializeField]
        private Color colorDate, colorSelectedDate, colorOtherMonth, colorWeekDays;
        [SerializeField]
        private DateTime curMonth = DateTime.Now;
        /// <summary>
        /// Starts with the current time included; IsSelectedDate compares only year, month and day,
        /// so the time part does not affect highlighting.
        /// </summary>
        private DateTime? selectedDate = DateTime.Now;
        /// <summary>
        /// Starts true so the first Update builds the grid.
        /// </summary>
        private bool isDirty = true;

        private CultureInfo _culture = CultureInfo.CurrentCulture;

        // properties
        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                _culture = value;
                SetDirty();
            }
        }
        public DateTime Month
        {
            get => curMonth;
            set
            {
                // Only year and month are compared. If Month is 5 March and is set to 20 March,
                // nothing happens and the stored day stays 5.
                if (value.Year == curMonth.Year && value.Month == curMonth.Month) return;
                curMonth = value.Date;
                SetDirty();
                OnMonthChanged.Invoke(Month);
            }
        }
        public DateTime? SelectedDate
        {
            get => selectedDate;
            set
            {
                // Nullable equality also compares the time of day, so the same date with a
                // different time counts as a change.
                if (value == selectedDate) return;
                // The displayed month moves first, so OnMonthChanged fires before
                // OnSelectionChanged.
                if (value.HasValue)
                    Month = value.Value;
                selectedDate = value;
                SetDirty();
                OnSelectionChanged.Invoke(SelectedDate);
            }
        }
        private void Start()
        {
            btnBackMonth.onClick.AddListener(PreviousMonth);
            btnBackYear.onClick.AddListener(PreviousYear);
            btnForwardMonth.onClick.AddListener(NextMonth);
            btnForwardYear.onClick.AddListener(NextYear);

            // The Today button is optional, and it changes only the displayed month, not the
            // selection.
            if (btnToday != null) 
                btnToday.onClick.AddListener(() => Month = DateTime.Today);

            const int COLUMNS = 7;
            float gridFullSize = this.GetComponent<RectTransform>().Size().x;
            // Fits seven square cells across this object's horizontal size. For example, width
            // 350, padding 10 and 10, and spacing 5 give (350 - 20 - 30) / 7 ≈ 42.86.
            float cellSize = (gridFullSize - grid.padding.left - grid.padding.right - (COLUMNS - 1) * grid.spacing.x) / COLUMNS;
            grid.cellSize = new Vector2(cellSize, cellSize);
        }

        private void Update()
        {
            if (isDirty)
            {
                UpdateGrid();
                isDirty = false;
            }
        }
        private void OnEnable()
        {
            // Lets a re-enabled picker rebuild at once instead of waiting for the next frame.
            Update();
        }

        private void NextMonth()
        {
            Month = Month.AddMonths(1);
        }
        private void PreviousMonth()
        {
            Month = Month.AddMonths(-1);
        }
        private void NextYear()
        {
            Month = Month.AddYears(1);
        }
        private void PreviousYear()
        {
            Month = Month.AddYears(-1);
        }

        private void SetDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// Cells are laid out by index: 0 to 6 are weekday headers and 7 onward are the days from
        /// the start of the first week to the end of the last week, so 7 + 7 × weeks cells are
        /// shown. Cells left over from a longer month stay hidden.
        /// </summary>
        private void UpdateGrid()
        {
            // Clear all object on grid
            grid.GetChildren<CalendarDate>().ForEach(d => d.gameObject.SetActive(false));

            // set current month and year
            labelHeader.text = Month.ToString("MMMM\nyyyy", Culture);

            // create day header
            List<DayOfWeek> daysOrdered = GetOrderedDayOfWeek();

            // AbbreviatedDayNames is indexed by the DayOfWeek value, with Sunday at 0, so each
            // header is looked up by enum value and not by position.
            string[] dayNames = Culture.DateTimeFormat.AbbreviatedDayNames;

            for (int i = 0; i < daysOrdered.Count; i++)
            {
                CalendarDate gridElement = GetGridElementAtIndex(i);  // grid already has 7 elements (one per weekday)
                gridElement.gameObject.SetActive(true);          // activate because grid elements are hidden at start
                gridElement.SetBold(false);
                gridElement.SetColor(colorWeekDays);

                int day = (int)daysOrdered[i];
                gridElement.SetText(dayNames[day].Substring(0, 1).ToUpper());

                // clear all listeners from previous month
                gridElement.OnClick.RemoveAllListeners();
            }

            // create calendar days
            DateTime firstDay = Month.StartOfMonth();
            // Both ends are aligned to the culture's first weekday, so the grid starts and ends on
            // full weeks and may include days of the neighbouring months.
            DateTime startOfFirstWeek = firstDay.StartOfWeek(daysOrdered[0]);
            DateTime endOfLastWeek = Month.EndOfMonth().EndOfWeek(daysOrdered[0]);

            int curDayOfWeek = 0;
            while (startOfFirstWeek <= endOfLastWeek)
            {
                // A fresh local variable on each pass gives every click lambda its own date.
                // Capturing the loop variable instead would make every cell report the date the
                // loop ended on.
                DateTime curDate = startOfFirstWeek;
                CalendarDate gridElement = GetGridElementAtIndex(daysOrdered.Count + curDayOfWeek);
                gridElement.gameObject.SetActive(true);

                // set colors
                bool isSelectedDate = IsSelectedDate(curDate);
                // Comparing the month number alone is enough because the range reaches at most
                // into the adjacent months.
                bool isInCurMonth = curDate.Month == Month.Month;
                if (isSelectedDate)
                {
                    gridElement.SetColor(colorSelectedDate);
                }
                else
                {
                    gridElement.SetColor(isInCurMonth ? colorDate : colorOtherMonth);
                }

                // high light current day and set bold
                gridElement.SetBold(IsToday(curDate));

                // set text
                gridElement.SetText(curDate.Day);

                // clear all listeners from previous month
                gridElement.OnClick.RemoveAllListeners();

                // register events
                gridElement.OnClick.AddListener(() => OnDateClicked(curDate));

                //go to next day
                startOfFirstWeek = curDate.AddDays(1);
                curDayOfWeek++;
            }
        }

        /// <summary>
        /// If index is at or past the child count, enough prefabs are created to make index the
        /// last child, and the last one created is returned. For example, with 7 children and index
        /// 9, three cells are added and the third is child 9. This relies on SetParent appending
        /// each new child at the end.
        /// </summary>
        private CalendarDate GetGridElementAtIndex(int index)
        {
            var gridElements = grid.GetChildren<CalendarDate>();
            int indexOutOfBound = (index + 1) - gridElements.Count();

            if (indexOutOfBound > 0)
            {
                CalendarDate added = null;
                for (int i = 0; i < indexOutOfBound; i++)
                {
                    added = Instantiate(gridDatePrefab);
                    PlaceInGrid(added);
                }

                return added;
            }
            else
            {
                return gridElements.ElementAt(index);
            }

        }

        private void OnDateClicked(DateTime date)
        {
            // Clicking the selected date clears the selection, and clicking any other date selects
            // it. Only the Date part of the current selection is compared.
            SelectedDate = (SelectedDate?.Date != date) ? date : (DateTime?)null;
        }

        private bool IsSelectedDate(DateTime date)
        {
            if (!selectedDate.HasValue)
            {
                return false;
            }

            DateTime val = selectedDate.Value;
            return val.Year == date.Year && val.Month == date.Month && val.Day == date.Day;
        }

        private bool IsToday(DateTime date)
        {
            // Both dates are normalized with StartOfDay before comparing, so the time of day is
            // ignored.
            return date.StartOfDay() == DateTime.Now.StartOfDay();
        }

        private void PlaceInGrid(CalendarDate date)
        {
            // Passing false keeps the prefab's local values, and the GridLayoutGroup then
            // positions the cell.
            date.transform.SetParent(grid.transform, false);
        }

        private List<DayOfWeek> GetOrderedDayOfWeek()
        {
            IEnumerable<DayOfWeek> enumerable = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>();
            DayOfWeek firstDayOfWeek = Culture.DateTimeFormat.FirstDayOfWeek;
            // Each day is keyed by its distance from the culture's first weekday, with +7 keeping
            // the key non-negative. With Monday (1) first, Sunday gets (0 - 1 + 7) % 7 = 6, so the
            // order is Monday to Sunday.
            return enumerable.OrderBy((DayOfWeek x) => ((int)x - (int)firstDayOfWeek + 7) % 7).ToList();
        }
    }
}

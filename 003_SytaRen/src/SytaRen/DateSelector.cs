/*
 * Drives three dropdowns that together pick a year, month and day, and raises OnDateChanged with
 * the combined date. Start fills in the default options and attaches the dropdown listeners once.
 * Each setter calls Start first, so a date can be set before Unity runs it. Whenever the month or
 * year changes, the day list is rebuilt to that month's length and the selected day is clamped to
 * fit, which keeps GetDate from building an impossible date. Month names come from the culture in
 * the injected configuration.
 */
using System;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities;
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using Zenject;
using SytaRen.Services;
using SytaRen.Utilities.Extensions;

namespace SytaRen
{
    /// <summary>
    /// MonoScript for the date selector GUI object, which is a row with three dropdowns for selecting year, month and day.
    /// Monitors for edit changes from user, and fires OnDateChanged event when anything changes.
    /// This is used for our implementation of the PSearch dates fields, and not our own organic use anywhere in the app.
    /// </summary>
    public class DateSelector : MonoBehaviour
    {
        /// <summary>
        /// Also used as a fixed year when formatting month names, where any year gives the same
        /// name.
        /// </summary>
        private const int DEFAULT_YEAR_START = 2017;

        [Inject]
        public Configuration Configuration { private get; set; }

        [SerializeField]
        private TMP_Text label = null;

        [SerializeField]
        private TMP_Dropdown ddDay = null;

        [SerializeField]
        private TMP_Dropdown ddMonth = null;

        [SerializeField]
        private TMP_Dropdown ddYear = null;

        /// <summary>
        /// started makes Start act only once, whether Unity or a setter calls it first;
        /// hasSetOptions lets an earlier SetYearRange call replace the default options.
        /// </summary>
        private bool started = false;
        private bool hasSetOptions = false;

        public OnDateChangedEvent OnDateChanged { get; } = new OnDateChangedEvent();

        private void Start()
        {
            if (!started)
            {
                started = true;
                if (!hasSetOptions)
                {
                    // Runs only when no caller has already set the year range.
                    SetYearRange(DEFAULT_YEAR_START, DateTime.Now.Year + 1);
                    // Index 0 is January; this trims the day list to fit the selected month and
                    // year.
                    OnMonthChanged(0);

                    hasSetOptions = true;
                }

                // Listeners are attached only after the defaults are filled in.
                ddDay.onValueChanged.AddListener(OnDayChanged);
                ddMonth.onValueChanged.AddListener(OnMonthChanged);
                ddYear.onValueChanged.AddListener(OnYearChanged);
            }
        }  

        private void Update()
        {
        }

        public void SetYearRange(int yearMin, int yearMax)
        {
            ddYear.SetOptions(PrimitiveUtils.Range(yearMin, yearMax), i => i.ToString(), true);
            // The month and day options are reset too; days stay fixed at 1 to 28 until the next
            // month change trims or extends them.
            ddMonth.SetOptions(PrimitiveUtils.Range(1, 12), MonthToString, true);
            ddDay.SetOptions(PrimitiveUtils.Range(1, 28), i => i.ToString(), true);
            hasSetOptions = true;
        }

        public void SetLabel(string text)
        {
            label.SetTextSafe(text);
        }

        public DateTime GetDate()
        {
            // The constructor throws if the three values do not form a real date.
            var date = new DateTime(GetYear(), GetMonth(), GetDay());
            return date;
        }

        public void SetDate(int day, int month, int year)
        {
            // Year and month are set before the day.
            SetYear(year);
            SetMonth(month);
            SetDay(day);
        }

        public void SetDate(DateTime date)
        {
            SetDate(date.Day, date.Month, date.Year);
        }

        public int GetDay()
        {
            // Each option carries its number as a tag, so this reads the day number rather than
            // the dropdown index; months and years work the same way.
            return (int)ddDay.GetTag();
        }

        public void SetDay(int day)
        {
            Start();
            ddDay.SetValueByTag(day);
        }

        public int GetMonth()
        {
            return (int)ddMonth.GetTag();
        }

        public void SetMonth(int month)
        {
            Start();
            ddMonth.SetValueByTag(month);
        }

        public int GetYear()
        {
            return (int)ddYear.GetTag();
        }

        public void SetYear(int year)
        {
            Start();
            ddYear.SetValueByTag(year);
        }

        private void OnDayChanged(int day)
        {
            NotifyListeners();
        }

        private void OnMonthChanged(int month)
        {
            var day = GetDay();
            // month is a zero-based dropdown index, hence the +1.
            var daysInCurMonth = DateTime.DaysInMonth(GetYear(), month + 1);
            ddDay.SetOptions(PrimitiveUtils.Range(1, daysInCurMonth), i => i.ToString(), true);
            // Example: with day 31 selected and February 2023 picked, DaysInMonth gives 28, the
            // list becomes 1 to 28, and day 28 is selected.
            SetDay(daysInCurMonth < day ? daysInCurMonth : day);
        }

        private void OnYearChanged(int year)
        {
            // Converts the month back to an index to reuse the day trimming; for example, 29
            // February 2024 becomes 28 February when 2023 is picked.
            OnMonthChanged(GetMonth() - 1);
            NotifyListeners();
        }

        private void NotifyListeners()
        {
            OnDateChanged.Invoke(GetDate());
        }

        private string MonthToString(int index)
        {
            var lang = Configuration.LANGUAGE_CULTURE;
            // index here is the month number 1 to 12 taken from the option tags, shown as the full
            // month name in the configured culture.
            return new DateTime(DEFAULT_YEAR_START, index, 1).ToString("MMMM", lang).ToPascalCase();
        }

        /// <summary>
        /// Event representing change in the date.
        /// </summary>
        public class OnDateChangedEvent : UnityEvent<DateTime> { }
    }
}

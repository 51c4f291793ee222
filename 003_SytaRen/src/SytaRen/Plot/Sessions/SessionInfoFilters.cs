/*
 * Builds a filter chain over session infos from UI controls: two calendars bound the session start
 * time, and there are a lix dropdown, a book dropdown and a corrected toggle. GetFilters calls
 * Start itself, so the chain can be built before Unity runs Start. Initialize then fills the
 * filters from the sessions and sets the date range. The names and areas toggles are exposed for
 * display and do not filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SytaRen.Extensions;
using SytaRen.Plot.Filter;
using SytaRen.Unity.Calendar;
using SytaRen.Utilities.Extensions;
using Zenject;
using SmartLocalization;
using System.Globalization;

namespace SytaRen.Plot.Sessions
{ 
	public class SessionInfoFilters : MonoBehaviour
	{
		[SerializeField]
		private CalendarPopup calFrom = null;
		[SerializeField]
		private CalendarPopup calTo = null;
		[SerializeField]
		private TMP_Dropdown ddLix = null;
		[SerializeField]
		private TMP_Dropdown ddBook = null;
		[SerializeField]
		private Toggle toggleCorrected = null;
		[SerializeField]
		private Toggle toggleShowNames = null;
		[SerializeField]
		private Toggle toggleShowAreas = null;

		private FilterChain<TransferModel.Session.SessionInfo> filters = new FilterChain<TransferModel.Session.SessionInfo>();

		private bool isStarted = false;
		private bool inListeners = false;

		[Inject]
		public CultureInfo Culture { private get; set; }

		public Toggle.ToggleEvent OnShowNamesToggled
		{
			get
			{
				return this.toggleShowNames.onValueChanged;
			}
		}

		public Toggle.ToggleEvent OnShowAreasToggled
		{
			get
			{
				return this.toggleShowAreas.onValueChanged;
			}
		}

		private void Start()
		{
			// Start can run both from GetFilters and from Unity, so this guard stops filters and
			// listeners from being added twice.
			if(isStarted)
			{
				return;
			}
			isStarted = true;

			CreateSessionInfoFilters();

			calFrom.SetCulture(Culture);
			calTo.SetCulture(Culture);

			ddLix.onValueChanged.AddListener(_ => ResetDropdown(ddBook));
			ddBook.onValueChanged.AddListener(_ => ResetDropdown(ddLix));
		}

		private void Update()
		{

		}

		public FilterChain<TransferModel.Session.SessionInfo> GetFilters()
		{
			Start();
			return filters;
		}

		public Dictionary<string, object> GetSettings()
		{
			return this.filters.GetSettings();
		}

		public void Initialize(IEnumerable<TransferModel.Session.SessionInfo> sessions)
		{
			this.GetFilters().InitializeAll(sessions);
			// The start date is the earliest session start, or today when sessions is null.
			calFrom.SetDate(sessions?.Min(s => s.GlobalStartTime, DateTime.Today).LocalDateTime ?? DateTime.Today);
			calTo.SetDate(DateTime.Today);
		}

		public bool IsShowingNames()
		{
			return this.toggleShowNames.isOn;
		}

		public bool IsShowingAreas()
		{
			return this.toggleShowAreas.isOn;
		}

		private void CreateSessionInfoFilters()
		{
			// The predicate reads the calendar on every evaluation, so a later date change applies
			// without rebuilding the filter.
			IPlotFilter<TransferModel.Session.SessionInfo> current = new PredicateFilter<TransferModel.Session.SessionInfo>("timestart", (s, a) => s.GlobalStartTime > calFrom.GetDate().StartOfDay(), () => calFrom.GetDate(), o => SetSettings(calFrom, o), Urgency.Normal);
			// A date change raises the filter's change event, so the chain is evaluated again.
			calFrom.OnSelectionChanged.AddListener(_ => current.OnFilterChanged.Invoke());
			filters.AddFilter(current);

			IPlotFilter<TransferModel.Session.SessionInfo> currentEnd = new PredicateFilter<TransferModel.Session.SessionInfo>("timeend", (s, a) => s.GlobalStartTime < calTo.GetDate().EndOfDay(), () => calTo.GetDate(), o => SetSettings(calTo, o), Urgency.Normal);
			calTo.OnSelectionChanged.AddListener(_ => currentEnd.OnFilterChanged.Invoke());
			filters.AddFilter(currentEnd);

			filters.AddFilter(new DropdownRangeFilter<TransferModel.Session.SessionInfo>("lix", ddLix, s => s.Book.GetLixInt(), LanguageManager.Instance.GetTextValue("teacher.analysis.alllix"), 5, Urgency.Normal));
			filters.AddFilter(new DropdownContainsFilter<TransferModel.Session.SessionInfo, TransferModel.Book.BookInfo>("book", ddBook, s => s.Book, b => b.Metadata.Title, LanguageManager.Instance.GetTextValue("teacher.analysis.allbooks"), b => b.Metadata.Title, Urgency.Normal));
			// While the toggle's bool argument is false every session passes; when it is true,
			// only corrected sessions pass.
			filters.AddFilter(new ToggleFilter<TransferModel.Session.SessionInfo>("corrected", (t, a, b) => !b || t.IsCorrected, toggleCorrected, Urgency.Normal));
		}

		private void SetSettings(CalendarPopup calendar, object obj)
		{
			// Values that are not a DateTime are ignored, and the calendar keeps its date.
			if(obj is DateTime)
			{
				calendar.SetDate((DateTime)obj);
			}
		}

		private void ResetDropdown(TMP_Dropdown dropdown)
		{
			// Setting the value fires the other dropdown's listener, which would reset this one.
			// For example, picking book 3 resets lix to 0; lix's listener then calls back, sees
			// the flag, and leaves the book at 3.
			if(!inListeners)
			{
				inListeners = true;

				dropdown.value = 0;

				inListeners = false;
			}
		}
	}
}

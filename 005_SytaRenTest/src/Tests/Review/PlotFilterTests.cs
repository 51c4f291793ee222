/*
 * Tests the session plot, the filter panel and the generic filter classes against three fixed
 * sessions. Prefab parts are components on GameObjects under an inactive root, and private fields
 * are set and read by name through reflection. One test wires a PlotController to a date legend,
 * the panel's filter chain and the first generated scenario. It then checks point coordinates and
 * hiding by legend bin. Others check the panel's narrowing and restored settings, urgency order in
 * FilterChain, a ContainsFilter's value choice, the scenario mappings, and how legend bin width
 * grows with the date span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SytaRen.Plot;
using SytaRen.Plot.Dynamic;
using SytaRen.Plot.Filter;
using SytaRen.Plot.Sessions;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Session;
using SytaRen.Unity.Calendar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SytaRen.Test.Tests.Review
{
	/// <summary>A student's sessions plotted through the program's filter chains, legend bins and scenarios.</summary>
	public class PlotFilterTests
	{
		/// <summary>
		/// Midnight today, local time; sessions sit at noon some whole days earlier, well inside
		/// any day-based range.
		/// </summary>
		static readonly DateTime Day = DateTime.Today;

		/// <summary>
		/// 10 days ago: 5% misread at 90 WPM, corrected, LIX 12; 5 days ago: no gaze, LIX 20;
		/// 2 days ago: 2% misread at 130 WPM, LIX 31.
		/// </summary>
		static SessionInfo[] Sessions()
		{
			// The misread percent a scenario reads is misread over presented words: 5 of 100 gives
			// 5, 1 of 50 gives 2.
			SessionInfo Session(int id, int daysAgo, float seenWpm, int presented, int misread, bool corrected, float lix, string title)
			{
				var info = new SessionInfo { Id = id, GlobalStartTime = Day.AddDays(-daysAgo).AddHours(12), SeenWPM = seenWpm,
					PresentedWordsCount = presented, IsCorrected = corrected,
					Book = new BookInfo { Id = id, Metadata = new ZipBookMeta { Title = title, Lix = lix } } };
				// Fills keys 0 to misread-1, so the collection's count equals the misread
				// argument.
				for (int i = 0; i < misread; i++) info.MisreadWords[i] = "ord";
				return info;
			}
			// Session 2 has a seen WPM of 0, the case of a session without gaze.
			return new[] { Session(1, 10, 90, 100, 5, true, 12, "Alfa"), Session(2, 5, 0, 80, 0, false, 20, "Beta"),
				Session(3, 2, 130, 50, 1, false, 31, "Gamma") };
		}

		/// <summary>A part of a prefab, under a root that stays inactive so nothing of its own starts.</summary>
		static T Part<T>(GameObject root) where T : Component
		{
			// The new object is parented under the inactive root at once, so it is inactive in the
			// hierarchy and Unity runs no Awake on the component added to it.
			var go = new GameObject(typeof(T).Name);
			go.transform.SetParent(root.transform, false);
			return go.AddComponent<T>();
		}

		static GameObject Root()
		{
			var root = new GameObject("Prefab");
			// Deactivated before any part is attached, so every part below starts inactive.
			root.SetActive(false);
			return root;
		}

		/// <summary>
		/// GetField returns null for a wrong name, so a misspelled field throws
		/// NullReferenceException here.
		/// </summary>
		static void Set(object target, string field, object value) =>
			target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

		/// <summary>The filter panel with the parts its chain reads: two calendars, two dropdowns, a toggle.</summary>
		static SessionInfoFilters Filters(TestProgram program, GameObject root)
		{
			var panel = new GameObject("Filters");
			panel.transform.SetParent(root.transform, false);
			// Created through the program's container rather than AddComponent.
			var filters = program.Container.InstantiateComponent<SessionInfoFilters>(panel);
			// Each calendar popup gets its own picker and label before it is stored in the panel
			// field of that name.
			foreach (var name in new[] { "calFrom", "calTo" })
			{
				var calendar = Part<CalendarPopup>(root);
				Set(calendar, "picker", Part<CalendarPicker>(root));
				Set(calendar, "label", Part<TextMeshProUGUI>(root));
				Set(filters, name, calendar);
			}
			Set(filters, "ddLix", Part<TMP_Dropdown>(root));
			Set(filters, "ddBook", Part<TMP_Dropdown>(root));
			Set(filters, "toggleCorrected", Part<Toggle>(root));
			return filters;
		}

		/// <summary>
		/// Reads back a private field set by Set, or by the component itself.
		/// </summary>
		static T Field<T>(object target, string field) =>
			(T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

		[Fact]
		public void SessionsArePlottedAtTheirScenarioValuesAndLegendBinsHideThem()
		{
			using var program = new TestProgram();
			var root = Root();
			var filters = Filters(program, root);
			var bins = new List<(DateTime From, DateTime To, Toggle Toggle)>();
			var plot = new PlotController<SessionInfo>(program.Resolve<SytaRen.Unity.IUnityRunner>(), Part<PlotLayout>(root),
				r => Part<TextPlotArea>(root), s => Part<PlotPoint>(root));
			// The legend makes 5 bins by local start time; its factory records each bin's range
			// and toggle so the test can switch one off.
			plot.SetLegend(new PlotDateLegend<SessionInfo>(Part<HorizontalLayoutGroup>(root), s => s.GlobalStartTime.LocalDateTime, 5,
				(from, to, data) => { var toggle = Part<Toggle>(root); bins.Add((from, to, toggle)); return toggle; }));
			plot.AddFilters(filters.GetFilters());
			// "Hastighed og fejlprocent": misread percent across, seen WPM up.
			plot.SetScenario(Part<ScenarioController>(root).GenerateScenarios<SessionInfo>(s => new[] { s }).First());
			var sessions = Sessions();

			plot.SetData(sessions);
			filters.Initialize(sessions);
			// Gives the runner 100 frames to lay out the plot and apply the filters.
			program.Frames(100);

			// The session without gaze has no seen WPM, so it gets no point.
			Assert.Equal(new[] { sessions[0], sessions[2] }, plot.GetVisibleData());
			Assert.Null(plot.GetDataPoint(sessions[1]));
			// Session 1: 5 misread of 100 words gives x 5, with seen WPM 90 as y; session 3 gives
			// 1/50 = 2 and 130.
			Assert.Equal(new Vector2(5, 90), plot.GetDataPoint(sessions[0]).Coordinates);
			Assert.Equal(new Vector2(2, 130), plot.GetDataPoint(sessions[2]).Coordinates);

			var latest = sessions[2].GlobalStartTime.LocalDateTime;
			// Last picks the later bin should the session's time lie on a shared bin edge.
			bins.Last(b => b.From <= latest && latest <= b.To).Toggle.isOn = false;
			program.Frames(100);

			Assert.Equal(new[] { sessions[0] }, plot.GetVisibleData());
			// The hidden session keeps its point, but the point is deactivated.
			Assert.False(plot.GetDataPoint(sessions[2]).gameObject.activeSelf);
		}

		[Fact]
		public void TheFilterPanelNarrowsByDaysLevelBookAndCorrectionAndRestoresItsSettings()
		{
			using var program = new TestProgram();
			var filters = Filters(program, Root());
			var sessions = Sessions();
			var chain = filters.GetFilters();
			filters.Initialize(sessions);
			var ddLix = Field<TMP_Dropdown>(filters, "ddLix");
			var ddBook = Field<TMP_Dropdown>(filters, "ddBook");
			var corrected = Field<Toggle>(filters, "toggleCorrected");

			// With the panel at its defaults, every session passes.
			Assert.Equal(sessions, chain.Evaluate(sessions));
			// Three LIX values give three ranges, whole numbers from the lowest up.
			Assert.Equal(new[] { "teacher.analysis.alllix", "12 - 18", "19 - 24", "25 - 32" }, ddLix.options.Select(o => o.text));
			Assert.Equal(new[] { "teacher.analysis.allbooks", "Alfa", "Beta", "Gamma" }, ddBook.options.Select(o => o.text));

			// Index 2 is the "19 - 24" range, which holds only session 2's LIX of 20.
			ddLix.value = 2;
			Assert.Equal(new[] { sessions[1] }, chain.Evaluate(sessions));
			// Level and book exclude each other: picking a book sets the level back to all.
			ddBook.value = 3;
			Assert.Equal(0, ddLix.value);
			// Book index 3 is "Gamma", session 3.
			Assert.Equal(new[] { sessions[2] }, chain.Evaluate(sessions));
			ddBook.value = 0;
			// An end date 3 days ago drops session 3, which is 2 days old.
			Field<CalendarPopup>(filters, "calTo").SetDate(Day.AddDays(-3));
			Assert.Equal(new[] { sessions[0], sessions[1] }, chain.Evaluate(sessions));
			corrected.isOn = true;
			Assert.Equal(new[] { sessions[0] }, chain.Evaluate(sessions));

			// Captured with the corrected toggle on and both dropdowns at 0; the changes below are
			// then undone by SetSettings.
			var settings = chain.GetSettings();
			corrected.isOn = false;
			ddLix.value = 3;
			Field<CalendarPopup>(filters, "calTo").SetDate(Day);
			chain.SetSettings(settings);
			Assert.Equal((true, 0), (corrected.isOn, ddLix.value));
			Assert.Equal(new[] { sessions[0] }, chain.Evaluate(sessions));
		}

		[Fact]
		public void FiltersRunByUrgencyAndEachSeesOnlyWhatIsLeft()
		{
			var chain = new FilterChain<int>();
			var changes = 0;
			chain.OnFilterChanged.AddListener(() => changes++);
			var asked = 0;
			// Matches only the largest value among those still left; its Value of 1 below switches
			// it on.
			var pick = new MultiFilter<int>("pick", Urgency.Normal, (t, all) => true, (t, all) => t == all.Max());
			chain.AddFilter(pick);
			chain.AddFilter(new PredicateFilter<int>("even", (t, all) => t % 2 == 0, urgency: Urgency.Highest));
			// Counts how often it is asked; it has the default urgency, so it runs after the other
			// two.
			chain.AddFilter(new PredicateFilter<int>("count", (t, all) => ++asked > 0));

			// This is the one change the chain's listener counts.
			pick.Value = 1;
			// "even" runs first although added later, so the largest left is 4, not 5.
			Assert.Equal(new[] { 4 }, chain.Evaluate(new[] { 1, 4, 5 }));
			// Once a filter leaves nothing, the rest are not asked.
			Assert.Empty(chain.Evaluate(new[] { 1, 3 }));
			Assert.Empty(chain.Evaluate(null));
			// The counter ran once, for 4, the only value the first two filters left; with { 1, 3
			// } "even" leaves nothing, and null input returns empty without asking.
			Assert.Equal((1, 1), (asked, changes));
			// Settings follow run order, not add order: "even" (null), "pick" (1), "count" (null).
			Assert.Equal(new object[] { null, 1, null }, chain.GetSettings().Values);
		}

		[Fact]
		public void AContainsFilterOffersEachValueAfterAllAndKeepsItsChoiceByValue()
		{
			// With firstIsAll, Value 0 means all and Value n picks the n-th distinct value.
			var filter = new ContainsFilter<string[], string>("tags", t => t, null, firstIsAll: true);
			var data = new[] { new[] { "b" }, new[] { "a", "b" }, new[] { "c" } };
			filter.Initialize(data);

			// The distinct values, sorted: "b" appears twice but is offered once.
			Assert.Equal(new[] { "a", "b", "c" }, filter.GetValues());
			Assert.Null(filter.GetSettings());
			filter.Value = 2;
			// Value 2 is "b", one past its index because 0 is all.
			Assert.Equal("b", filter.GetSettings());
			Assert.Equal(new[] { data[0], data[1] }, data.Where(t => filter.Matches(t, data)));
			// Settings are matched by value, so "c" selects index 3.
			filter.SetSettings("c");
			Assert.Equal(3, filter.Value);
			// An unknown value and a value of another type leave the choice at 3.
			filter.SetSettings("z");
			filter.SetSettings(1);
			Assert.Equal(3, filter.Value);
		}

		[Fact]
		public void AScenarioLeavesOutWhatWasNotMeasured()
		{
			using var program = new TestProgram();
			var scenarios = Part<ScenarioController>(Root()).GenerateScenarios<IEnumerable<SessionInfo>>(l => l).ToList();
			var misread = scenarios[0].PropertyX.Mapping;
			var seenWpm = scenarios[0].PropertyY.Mapping;
			var sessions = Sessions();

			// Empty input gives null, one blank session gives 0, and sessions 1 and 3 average
			// their percents: (5 + 2) / 2 = 3.5.
			Assert.Equal(new float?[] { null, 0, 3.5f }, new[] {
				misread(new SessionInfo[0]), misread(new[] { new SessionInfo() }), misread(new[] { sessions[0], sessions[2] }) });
			// Sessions without gaze do not lower the seen speed.
			Assert.Equal(new float?[] { null, 110 }, new[] { seenWpm(new[] { sessions[1] }), seenWpm(sessions) });
			// The other scenario has the books' LIX across.
			Assert.Equal(new float?[] { 16 }, new[] { scenarios[1].PropertyX.Mapping(sessions.Take(2)) });
		}

		[Theory]
		[InlineData(0, 1, 0, 0)]
		[InlineData(8, 2, 0, 0)]
		[InlineData(99, 21, 0, 0)]
		[InlineData(499, 0, 4, 0)]
		[InlineData(1999, 0, 0, 2)]
		public void LegendBinsGrowFromDaysToYearsWithTheSpan(int spanDays, int days, int months, int years)
		{
			using var program = new TestProgram();
			var root = Root();
			// A fixed noon start keeps the bin edges independent of today.
			var first = new DateTime(2020, 1, 10, 12, 0, 0);
			var bins = new List<(DateTime From, DateTime To)>();
			var legend = new PlotDateLegend<DateTime>(Part<HorizontalLayoutGroup>(root), d => d, 5,
				(from, to, data) => { bins.Add((from, to)); return Part<Toggle>(root); });

			legend.Initialize(new[] { first, first.AddDays(spanDays) });

			// The first bin starts at midnight of the earliest date.
			var start = first.Date;
			var step = start.AddDays(days).AddMonths(months).AddYears(years);
			// The bin count stays at 5 for every span; only the step between bin starts changes.
			Assert.Equal(5, bins.Count);
			Assert.Equal((start, step), bins[0]);
			Assert.Equal(step, bins[1].From);
		}
	}
}

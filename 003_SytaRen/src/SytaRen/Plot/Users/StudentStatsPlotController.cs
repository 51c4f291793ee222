/*
 * Draws a scatter plot with one dot per visible student of the selected institution, placed by the
 * current scenario's X and Y properties and coloured by class. SetStudents resets the state and
 * marks it dirty. Update then calls UpdatePlot, which starts a loading task for the students'
 * session infos and the institution's reading groups when no readings are held, and
 * OnSessionInfosLoaded builds the UserReadings list and hands it to the plot. Filter, dropdown,
 * legend and scenario changes all go through SetDirty, and isLoadingReadings holds back redraws
 * while a load runs. Hovering a dot spawns sub-dots for its sessions, and clicking opens the
 * student analysis screen.
 */
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Plot.Dynamic;
using SytaRen.Plot.Filter;
using SytaRen.Plot.Sessions;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Zenject;
using DG.Tweening;
using System;
using TMPro;

namespace SytaRen.Plot.Users
{

	public class StudentStatsPlotController : MonoBehaviour
	{

		[SerializeField] TMP_Dropdown ddLevel = null;
		[SerializeField] TMP_Dropdown ddReadingGroup = null;
		[SerializeField] ScenarioController scenarioController = null;
		[SerializeField] SessionInfoFilters filters = null;
		[SerializeField] PlotLayout layout = null;
		[SerializeField] LayoutGroup plotLegendLayout = null;
		[SerializeField] ColorPlotPoint dotPrefab = null;
		[SerializeField] GameObject subDotPrefab = null;
		[SerializeField] DRASATORPlotLegend legendPrefab = null;
		[SerializeField] HoverBox hoverBox = null;

		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public IUnityRunner Runner { private get; set; }
		[Inject] public ILoginManager Login { private get; set; }
		[Inject] public LoadingTask.Factory TaskFactory { private get; set; }

		bool isStarted = false;
		bool isDirty = false;
		bool isLoadingReadings = false;
		bool inListener = false;
		/// <summary>
		/// Created lazily in Start, so every public entry point calls Start first to ensure it
		/// exists.
		/// </summary>
		PlotController<UserReadings> plot = null;
		List<UserStats> users = null;
		/// <summary>
		/// Null means the session infos must be fetched again; UpdatePlot uses that to decide
		/// between reloading and just redrawing.
		/// </summary>
		List<UserReadings> userReadings = null;
		IEnumerable<ReadingGroup> readingGroups = null;
		SytaRen.Plot.Filter.DropdownContainsFilter<UserReadings, int> filterLevel;
		/// <summary>
		/// Maps institution group id to dot colour; key -1 holds the help colour, see
		/// GenerateClassColors.
		/// </summary>
		Dictionary<long, Color> classColors = new Dictionary<long, Color>();
		/// <summary>
		/// Sub-dots of the hovered student, kept so they can be destroyed when the hover ends.
		/// </summary>
		List<IPlotElement> _hoverDots = new List<IPlotElement>();

		void Awake()
		{
		}

		void Start()
		{
			// The guard makes Start idempotent, because SetStudents calls it and may run before
			// Unity does.
			if (isStarted) return;
			isStarted = true;

			// Instantiate and setup
			plot = new PlotController<UserReadings>(Runner, layout,
				r => scenarioController.InstantiateArea(r, filters.IsShowingAreas()),
				InstantiatePoint);

			// Legend
			plot.SetLegend(new PlotLegend<UserReadings, InstitutionGroup>(plotLegendLayout, GetUserInstGroups, InstantiateLegendElement,
				null, g => g.LevelInt));
			plot.AddFilters(GetPlotFilters());
			// Session-level filter: drops sessions that lack a value for an axis that is plotted
			// per session, see HasScenarioProperty.
			filters.GetFilters().AddFilter(new PredicateFilter<SessionInfo>("properties", HasScenarioProperty));
			filters.GetFilters().OnFilterChanged.AddListener(SetDirty);
			filters.OnShowNamesToggled.AddListener(OnShowNamesToggled);
			filters.OnShowAreasToggled.AddListener(OnShowAreasToggled);
			ddLevel.onValueChanged.AddListener(OnLevelChanged);
			ddReadingGroup.onValueChanged.AddListener(OnReadingGroupChanged);

			// Scenario
			var scenarios = scenarioController.GenerateScenarios<UserReadings>(GetFilteredSessions);
			scenarioController.SetScenarios(scenarios);
			// The listener maps the dropdown index back to the scenario list generated above.
			scenarioController.OnScenarioChanged.AddListener((i) => OnScenarioChanged(scenarios.ElementAt(i)));
			OnScenarioChanged(scenarioController.GetCurrentScenario<UserReadings>());

			// Hides the hover box and clears its text at startup.
			OnHoverBox(false);
		}

		void Update()
		{
			// The flag is cleared every frame even when the update is skipped, so a dirty request
			// raised while disabled or loading is not kept; OnEnable marks the plot dirty again.
			if (isDirty && isActiveAndEnabled && !isLoadingReadings)
				UpdatePlot();
			isDirty = false;
		}

		void OnEnable()
		{
			SetDirty();
		}

		public void Clear()
		{
			SetStudents(null);
		}

		public void SetStudents(IEnumerable<UserStats> stats)
		{
			// Null is treated as no students, which is how Clear empties the plot.
			stats = stats ?? new UserStats[] { };

			Start();
			// Hidden students are dropped before colours and loading use the list.
			users = stats.Where(u => u.IsVisible).ToList();
			// Forces the next UpdatePlot to load session infos for the new student list instead of
			// redrawing old data.
			userReadings = null;
			plot.SetData(null, true);
			filters.Initialize(null);
			GenerateClassColors();

			SetDirty();
		}

		IEnumerable<InstitutionGroup> GetUserInstGroups(UserReadings user)
		{
			// This method is horribly inefficient.
			// But as we are dealing with at most 10-50 institution we actually barely notice...

			Institution inst = Login.SelectedInstitution;
			// Only groups of the currently selected institution are returned, so the legend shows
			// no groups from other institutions.
			return user.User.InstitutionGroups
				.Where(g => g.InstitutionId == inst.Id);
		}

		IEnumerable<IPlotFilter<UserReadings>> GetPlotFilters()
		{
			var filters = new List<IPlotFilter<UserReadings>>();
			// The level and reading-group dropdowns are kept mutually exclusive by OnLevelChanged
			// and OnReadingGroupChanged.
			filterLevel = new DropdownContainsFilter<UserReadings, int>("level", ddLevel,
					(u) => u.User.InstitutionGroups.Select((g) => g.LevelInt), LevelToString, SmartLocalization.LanguageManager.Instance.GetTextValue("teacher.analysis.allyears"));
			filters.Add(filterLevel);
			// Group membership is read from readingGroups, which is only filled by
			// OnSessionInfosLoaded.
			filters.Add(new DropdownContainsFilter<UserReadings, ReadingGroup>("group", ddReadingGroup,
					(u) => readingGroups.Where((g) => g.Members.Contains(u.User.Id)),
					(g) => string.Format("\"{0}\"", g.Title), SmartLocalization.LanguageManager.Instance.GetTextValue("teacher.analysis.allgroups"),
					(g) => g.Title));
			// Hides students whose sessions are all removed by the session filters.
			filters.Add(new PredicateFilter<UserReadings>("hasSessions", AnyUserSessionsLeft));
			return filters;
		}

		bool AnyUserSessionsLeft(UserReadings user, IEnumerable<UserReadings> otherUsers)
		{
			IEnumerable<SessionInfo> sessions = GetFilteredSessions(user);
			return sessions.Any();
		}

		/// <summary>
		/// Drops the loaded readings and hides the dots; the reload happens on the next dirty
		/// update.
		/// </summary>
		public void Refresh()
		{
			userReadings = null;
			foreach (var p in plot.GetDataPoints()) p.gameObject.SetActive(false);
		}

		PlotPoint InstantiatePoint(UserReadings user)
		{
			ColorPlotPoint point = Instantiate(dotPrefab);
			if (user.User.InstitutionGroups.Count > 0)
			{
				// Picks the first colour entry, in dictionary order, whose key matches any of the
				// student's groups; if none matches, for example when all groups belong to another
				// institution, the default colour of an empty KeyValuePair is used.
				point.Color = classColors.FirstOrDefault(kv => user.User.InstitutionGroups.Any(g => g.Id == kv.Key)).Value;
			}
			else
			{
				Debug.LogWarning(string.Format("Student (id={0}) without groups", user.User.Id));
			}
			point.SetHoverText(user.User.FullName);
			// The closure keeps this point so the hover handler can leave it unfaded.
			point.OnHover.AddListener(b => OnStudentHovered(b, user, point));
			point.OnClick.AddListener(() => OnStudentClicked(user.UserStats.User));
			// New points take the current show-names state; OnShowNamesToggled only updates points
			// that already exist.
			point.AlwaysShowLabel = filters.IsShowingNames();
			return point;
		}

		Toggle InstantiateLegendElement(InstitutionGroup g)
		{
			DRASATORPlotLegend el = Instantiate(legendPrefab);
			el.PlotPoint.SetHoverText(string.Empty);
			// Indexing throws if the group has no colour; GenerateClassColors fills it from the
			// same institution filter that GetUserInstGroups applies.
			el.PlotPoint.Color = GetClassColor(g);
			string name = g.Name;
			if (string.IsNullOrEmpty(name))
			{
				name = SmartLocalization.LanguageManager.Instance.GetTextValue("institution.group.noname");
			}
			el.Label.SetTextSafe(name);
			el.IsOn = true;
			// Toggling a legend entry only marks the plot dirty; the plot reads the toggle states
			// when it redraws.
			el.OnToggleChanged.AddListener(_ => SetDirty());
			return el.Toggle;
		}

		IEnumerable<SessionInfo> GetFilteredSessions(UserReadings u)
		{
			return filters.GetFilters().Evaluate(u.SessionInfos);
		}

		void OnReadingGroupChanged(int index)
		{
			// Setting the other dropdown's value raises its own change event; inListener stops
			// that handler from resetting this dropdown back. Example: choosing group 2 resets
			// level to 0, OnLevelChanged runs with inListener true and only marks dirty, so group
			// 2 stays selected.
			if (!inListener) { inListener = true; ResetDropdown(ddLevel); inListener = false; }
			SetDirty();
		}

		void OnLevelChanged(int index)
		{
			if (!inListener) { inListener = true; ResetDropdown(ddReadingGroup); inListener = false; }
			SetDirty();
		}

		void OnScenarioChanged(PlotScenario<UserReadings> scenario)
		{
			// Almost sure a bug in DOTween, which animates an already
			// known destination vector if DOMove(p) is called twice
			// in a very short time span.
			// Hack by reseting destination.between calls to DOMove
			foreach (var p in plot.GetDataPoints())
				p.Coordinates = Vector2.zero;

			// Now set the scenario with animation
			plot.SetScenario(scenario);
		}

		void OnShowAreasToggled(bool isOn)
		{
			// Only areas that exist now are updated; new areas get the flag from
			// filters.IsShowingAreas() when the scenario creates them.
			layout.GetPlotElements<TextPlotArea>().ForEach(a => a.AlwaysShowLabel = isOn);
		}

		void OnShowNamesToggled(bool isOn)
		{
			plot.GetPlotElements<ColorPlotPoint>().ForEach(p => p.AlwaysShowLabel = isOn);
		}

		void ResetDropdown(TMP_Dropdown dropdown)
		{
			dropdown.value = 0;
		}

		void SetDirty()
		{
			isDirty = true;
		}

		void UpdatePlot()
		{
			// No readings means a load is needed; otherwise the data is current and only the plot
			// redraw is requested.
			if (userReadings == null)
			{
				if (users == null)
				{
					// With no student list at all, this resets to an empty list.
					SetStudents(null);
				}
				else
				{
					// The id is captured before the task runs, so a later institution switch does
					// not change this request.
					long instId = Login.SelectedInstitution.Id;
					LoadingTask loading = TaskFactory.Create("StudentStatsPlotController.UpdatePlot")
					.AddConditionalJob("GetSessionInfosForUsers", "stats", t =>
						t.Server.GetSessionInfosForUsers(t.GetCarry().GetValue<List<UserStats>>("stats").Select(u => u.Id), instId, false,
							null, (r, s) => t.MarkJobComplete("infos", r, s)))
					.AddJob("GetReadingGroupsForInstitutions", t =>
						t.Server.GetReadingGroupsForInstitutions(new long[] { instId },
							(r, s) => t.MarkJobComplete("groups", r, s), (e, s) => t.MarkJobFailed()))
					.SetOnComplete(OnSessionInfosLoaded);
					// The stats list is put in the carry only when there are students to query.
					if (users != null && !users.IsEmpty())
					{
						loading.GetCarry().SetValue("stats", users);
					}
					// This holds back further updates until the load completes. On failure
					// OnSessionInfosLoaded clears the flag and returns early.
					isLoadingReadings = true;
					EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, loading);
				}
			}
			else
			{
				plot.SetDirty();
			}
		}

		/// <summary>
		/// Runs when the loading task ends; on success it rebuilds everything from the carry values
		/// "stats", "infos" and "groups".
		/// </summary>
		void OnSessionInfosLoaded(LoadingCarry carry, bool success)
		{
			if (!success)
			{
				isLoadingReadings = false;
				return;
			}

			// Must come before userReadings is assigned, since SetStudents sets it back to null;
			// it also marks the plot dirty so the next Update redraws.
			SetStudents(carry.GetValue<List<UserStats>>("stats"));
			var allSessions = carry.GetValue<List<SessionInfo>>("infos");
			// Each student's sessions are a lazy filter over allSessions that excludes hidden
			// sessions and is re-evaluated on every enumeration.
			userReadings = users
				.Select(u => new UserReadings
				{
					UserStats = u,
					SessionInfos = allSessions.Where(s => !s.Hidden && s.UserId == u.Id),
				}).ToList();
			readingGroups = carry.GetValue<List<ReadingGroup>>("groups")
				.Where(g => !g.IsHidden).ToList();
			// The session filters are initialised from every loaded session, hidden ones included.
			filters.Initialize(allSessions);
			plot.SetData(userReadings, true);

			isLoadingReadings = false;
		}

		void OnStudentClicked(User user)
		{
			// Collects plot filter, session filter and scenario settings so the analysis screen
			// can start with the same view.
			Dictionary<string, object> plotSettings = plot.GetFilterSettings();
			plotSettings.AddRange(filters.GetSettings());
			// Dictionary.Add throws if the filter settings already hold a "scenario" key.
			plotSettings.Add("scenario", scenarioController.GetCurrentScenario<UserReadings>().Title);
			EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
				TransitionStudentAnalysis(user, plotSettings));
		}

		void OnStudentHovered(bool isHover, UserReadings user, ColorPlotPoint userPoint)
		{
			var sessions = GetFilteredSessions(user);
			hoverBox.Show(isHover);
			if (isHover)
			{
				hoverBox.SetHeader(user.User.FullName);
				// Shows filtered session count over total, e.g. 3 of 10 readings after filtering.
				hoverBox.SetBody(string.Format("Læsninger: {0} (af {1})", sessions.Count(), user.SessionInfos.Count()));
			}

			// Create hover helper dots
			if (isHover)
			{
				// Create sub-points (animate in)
				this.StartCoroutines(sessions, (l) => CreateSessionDot(l, userPoint, DRASATORConstants.PLOT_HOVER_DOT_ANIMATE), 25);

				// Fade out regular dots
				plot.GetDataPointsFiltered().Except(userPoint).ForEach(p => p.GetComponent<CanvasGroup>().DOFade(DRASATORConstants.PLOT_HOVER_FADE_FRACTION, DRASATORConstants.PLOT_HOVER_FADE_TIME));
			}
			else
			{
				// Destroy sub-points
				StopAllCoroutines();
				// Coroutines are stopped first so no further sub-dots are created after the
				// destroy.
				layout.DestroyElements(_hoverDots);
				_hoverDots.Clear();

				// Restore fade value of regular dots
				plot.GetDataPointsFiltered().ForEach(p => p.GetComponent<CanvasGroup>().DOFade(1f, DRASATORConstants.PLOT_HOVER_FADE_TIME));
			}
		}

		/// <summary>
		/// Each sub-dot starts at the student's dot and moves to the coordinates of its own single
		/// session on both axes.
		/// </summary>
		void CreateSessionDot(IEnumerable<SessionInfo> sessions, PlotPoint parent, float animateTime)
		{
			foreach (var sessionInfo in sessions)
			{
				// Instantiate
				GameObject subDot = Instantiate(subDotPrefab);

				// Visual position and target position
				float x = parent.X;
				float y = parent.Y;
				// Both axes must be plotted per session here; a null value makes .Value throw.
				float targetX = GetScenarioPropertyValue(RectTransform.Axis.Horizontal, sessionInfo).Value;
				float targetY = GetScenarioPropertyValue(RectTransform.Axis.Vertical, sessionInfo).Value;

				// Position and target position
				PlotPoint point = layout.AddPoint(x, y, subDot);
				// Keeps the temporary sub-dots from changing the plot bounds.
				point.IgnoreForBounds = true;
				point.DOMovePoint(new Vector2(targetX, targetY), animateTime);

				// Fade
				var lineRenderers = subDot.GetComponentsInChildren<UILineRenderer>();
				foreach (var lr in lineRenderers)
				{
					// The tween reads its start colour when it begins playing, so setting alpha to
					// 0 straight after makes the lines fade in from transparent.
					lr.DOColor(lr.color.WithAlpha(1f), animateTime);
					lr.color = lr.color.WithAlpha(0f);
				}

				// Save
				_hoverDots.Add(point);
			}
		}

		/// <summary>
		/// Gives each group of the selected institution a colour that is reproducible across runs.
		/// </summary>
		void GenerateClassColors()
		{
			Institution curInst = Login.SelectedInstitution;
			IEnumerable<InstitutionGroup> groups = (users ?? new List<UserStats>())
					.SelectMany(u => u.User.InstitutionGroups)
					.Where(g => g.InstitutionId == curInst.Id)
					.Distinct()
					.OrderBy(g => g.Name);

			Dictionary<long, Color> colors = new Dictionary<long, Color>();

			// First null class color: help color
			colors.Add(-1L, DRASATORConstants.COLOR_BACKGROUND_HELP);

			// Groups
			foreach (var g in groups)
			{
				// Generate random color
				UnityEngine.Random.InitState((int)g.Id);
				Color randomColor = UnityEngine.Random.ColorHSV();
				// Redraws up to 100 times while the colour is too close to one already taken;
				// after that the last draw is kept even if similar.
				for (int i = 0; i < 100 && colors.Values.Any(c => SimilarColor(c, randomColor, .1f)); i++)
				{
					randomColor = UnityEngine.Random.ColorHSV();
				}

				// Finally
				colors.Add(g.Id, randomColor);
			}

			// Done
			classColors = colors;
		}

		Color GetClassColor(InstitutionGroup group)
		{
			// Throws KeyNotFoundException for a group not seen by GenerateClassColors.
			return classColors[group.Id];
		}

		bool SimilarColor(Color c1, Color c2, float maxAvgDist)
		{
			// Mean absolute RGB difference, alpha ignored. Example: (0.5,0.5,0.5) vs
			// (0.55,0.45,0.6) gives (0.05+0.05+0.1)/3 ≈ 0.067, which counts as similar at 0.1.
			float dist = (Math.Abs(c1.r - c2.r) + Math.Abs(c1.g - c2.g) + Math.Abs(c1.b - c2.b)) / 3f;
			return dist <= maxAvgDist;
		}

		void OnHoverBox(bool isHover, string header = null, string text = null)
		{
			hoverBox.Show(isHover);
			hoverBox.SetHeader(header);
			hoverBox.SetBody(text);
		}

		string LevelToString(int level)
		{
			// Levels above zero get the formatted year text; zero or below get the empty-year
			// text.
			return (level > 0) ? SmartLocalization.LanguageManager.Instance.GetTextValueFormatted("teacher.analysis.year", level) :
				SmartLocalization.LanguageManager.Instance.GetTextValue("teacher.analysis.year.empty");
		}

		bool HasScenarioProperty(SessionInfo s, IEnumerable<SessionInfo> l)
		{
			// An axis that is not plotted per session always passes; a per-session axis passes
			// only if this session yields a value.
			bool x = !IsSessionInfoProperty(RectTransform.Axis.Horizontal) || GetScenarioPropertyValue(RectTransform.Axis.Horizontal, s).HasValue;
			bool y = !IsSessionInfoProperty(RectTransform.Axis.Vertical) || GetScenarioPropertyValue(RectTransform.Axis.Vertical, s).HasValue;
			return x && y;
		}

		bool IsSessionInfoProperty(RectTransform.Axis axis)
		{
			PlotProperty<UserReadings> p = (axis == RectTransform.Axis.Horizontal) ? plot.GetScenario().PropertyX : plot.GetScenario().PropertyY;
			return p is PlotSubProperty<UserReadings, IEnumerable<SessionInfo>>;
		}

		float? GetScenarioPropertyValue(RectTransform.Axis axis, SessionInfo info)
		{
			PlotProperty<UserReadings> p = (axis == RectTransform.Axis.Horizontal) ? plot.GetScenario().PropertyX : plot.GetScenario().PropertyY;
			if (p is PlotSubProperty<UserReadings, IEnumerable<SessionInfo>>)
			{
				PlotSubProperty<UserReadings, IEnumerable<SessionInfo>> pSub = (PlotSubProperty<UserReadings, IEnumerable<SessionInfo>>)p;
				// The session is wrapped in a one-element array so the collection mapper yields
				// that single session's value.
				return pSub.SubMapper(new SessionInfo[] { info });
			}
			return null;
		}

		/// <summary>
		/// Pairs a student's stats with that student's sessions; User is a shortcut into UserStats.
		/// </summary>
		public struct UserReadings
		{
			public UserStats UserStats { get; set; }
			public IEnumerable<SessionInfo> SessionInfos { get; set; }

			public User User => UserStats.User;
		}

		[ScreenTransition]
		public static ScreenTransition TransitionStudentAnalysis(User student, Dictionary<string, object> plotSettings)
		{
			// Pushes the student screen for this student and applies the plot settings before it
			// is shown.
			return ScreenTransition.CreateCustomTransition<GuiStudent>(c => c.PushTabScreen<GuiStudent, User>(student,
					beforeShow: s => s.SetPlotSettings(plotSettings)));
		}
	}
}

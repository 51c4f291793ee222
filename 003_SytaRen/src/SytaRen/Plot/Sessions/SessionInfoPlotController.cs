/*
 * Shows a user's sessions, or a supplied set, as coloured points on a plot with a date legend,
 * filters and selectable scenarios. Setting a user empties the data, and Update then downloads
 * that user's sessions once, guarded by isDownloading. Clearing, disabling or refreshing sets the
 * sessions to null, which makes Update fetch again while a user is set. Legend entries record date
 * ranges with their colours in legendColors, and new points look up their colour there by start
 * date. Hovering a point fills a hover box and, when an arrow prefab is assigned, links it to its
 * chronological neighbours and dims the rest; clicking opens the session's replay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Plot.Dynamic;
using SytaRen.Plot.Filter;
using SytaRen.Plot.Users;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Screen.Wizard;
using static SytaRen.Screen.Wizard.GuiWizard;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;

namespace SytaRen.Plot.Sessions
{
    public class SessionInfoPlotController : MonoBehaviour
    {
        private PlotController<SessionInfo> plot; 
        
        [SerializeField]
        private PlotLayout layout = null;
        [SerializeField]
        private SessionInfoFilters filters = null;
        [SerializeField]
        private ScenarioController scenarioController = null;
        [SerializeField]
        private ColorPlotPoint pointPrefab = null;
        [SerializeField]
        private LayoutGroup plotLegendLayout = null;
        [SerializeField]
        private DRASATORPlotLegend legendPrefab = null;
        [SerializeField]
        private HoverBox hoverBox = null;
        /// <summary>
        /// Point color at start date of plot
        /// </summary>
        [SerializeField]
        private Color colorLegendFrom = Color.white;
        /// <summary>
        /// Point color at end date of plot
        /// </summary>
        [SerializeField]
        private Color colorLegendTo = Color.black;
        [SerializeField]
        private AnimationCurve legendColorCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField]
        private ArrowArea arrowPrefab = null;
        
        /// <summary>
        /// Each entry is a legend date range, inclusive at both ends, with the colour drawn for it.
        /// Entries are added as legend entries are created and cleared on each SetSessions.
        /// </summary>
        private List<Tuple<DateTime, DateTime, Color>> legendColors;

        private User _user;
        private IEnumerable<SessionInfo> _sessions;
        /// <summary>
        /// Filter settings saved on disable, reapplied after the next non-null data set.
        /// </summary>
        private Dictionary<string, object> _filterSettings = null;
        /// <summary>
        /// Set while a download is in flight so Update does not start another one every frame.
        /// </summary>
        private bool isDownloading = false;
        
        [ScreenTransitionAttribute]
        public static ScreenTransition TransitionShowSession(long sessionId) => 
            ScreenTransition.CreatePushTransition<GuiReplay, GuiReplay.ReplayArguments>(
                new GuiReplay.ReplayArguments(sessionId));

        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public CultureInfo Culture { private get; set; }
        [Inject]
        public IUnityRunner Runner { private get; set; }
        [Inject]
        public ILoginManager Login { private get; set; }
        [Inject]
        public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject]
        public WizardComponentFactory WizFactory { private get; set; }
        
        private bool isStarted;

        /// <summary>
        /// Guarded by isStarted because SetSessions also calls Start, possibly before Unity does.
        /// </summary>
        void Start()
        {
            if (isStarted)
                return;
            isStarted = true;
            
            legendColors = new List<Tuple<DateTime, DateTime, Color>>();
            
            // Areas are created with the filters' current Show Areas state; points come from
            // InstantiatePoint.
            plot = new PlotController<SessionInfo>(Runner, layout,
                r => scenarioController.InstantiateArea(r, filters.IsShowingAreas()),
                InstantiatePoint);
            plot.SetLegend(new PlotDateLegend<SessionInfo>(plotLegendLayout,
                s => s.GlobalStartTime.LocalDateTime, 5, InstantiateLegend));
            plot.AddFilters(filters.GetFilters());
            
            filters.OnShowAreasToggled.AddListener(OnShowAreasToggled);
            filters.OnShowNamesToggled.AddListener(OnShowNamesToggled);
            scenarioController.OnScenarioChanged.AddListener(OnScenarioChanged);
            // Scenarios are generated with a mapping that turns each session into a one-element
            // array.
            scenarioController.SetScenarios(scenarioController.GenerateScenarios<SessionInfo>(
                s => new[] {s}));

            OnScenarioChanged(0);
        }
        
        /// <summary>
        /// The index is ignored and the scenario controller's current scenario is read instead;
        /// every point's coordinates are zeroed first through ForceRedraw.
        /// </summary>
        private void OnScenarioChanged(int index)
        {
            ForceRedraw();
            plot.SetScenario(scenarioController.GetCurrentScenario<SessionInfo>());
        }

        void Update()
        {
            // Null sessions with a user set is the signal to fetch; Clear, OnDisable, Refresh and
            // SetUser all produce it.
            if (_sessions == null && _user != null && !isDownloading)
                DownloadSessions(_user);
        }
        
        void OnDisable()
        {
            _sessions = null;
            // Saving the plot's filter settings here lets SetSessions restore them once data is
            // reloaded.
            SetFilterSettings(plot.GetFilterSettings());
        }

        /// <summary>
        /// Clear the plot completely.
        /// </summary>
        public void Clear()
        {
            _sessions = null;
            plot.Clear();
        }

        /// <summary>
        /// Set the plot to display all sessions for this user.
        /// </summary>
        public void SetUser(User user)
        {
            // Emptying first also resets the plot, the filters and the legend colours; the null
            // sessions then make Update download for the new user.
            SetSessions(null);
            _user = user;
        }

        /// <summary>
        /// Set the sessions to this collection.
        /// </summary>
        /// <param name="sessions">The sessions to display.</param>
        /// <param name="clear">Whether to clear previous sessions</param>
        public void SetSessions(IEnumerable<SessionInfo> sessions, bool clear = true)
        {
            // Start runs here so that a call arriving before Unity's Start still finds the plot
            // and the legend list created.
            Start();
            legendColors.Clear();
            
            // Hidden sessions are left out. The result is a deferred query, so every later use of
            // _sessions re-filters the source collection.
            _sessions = sessions?.Where(s => !s.Hidden);
            
            plot.SetData(_sessions, clear);
            filters.Initialize(_sessions);
            
            // Saved settings are applied only when there is data for the filters to match.
            if (_filterSettings != null && _sessions != null)
                plot.SetFilterSettings(_filterSettings);
        }

        public void SetFilterSettings(Dictionary<string, object> settings)
        {
            _filterSettings = settings;

            // Only the scenario is chosen here, by title; an unknown title keeps the current
            // scenario, and the other entries wait for SetSessions.
            if (settings.ContainsKey("scenario") && settings["scenario"] is string selected)
            {
                PlotScenario<SessionInfo> selectedScenario = scenarioController.GetScenarios<SessionInfo>()
                    .FirstOrDefault(s => s.Title.Equals(selected));
                if (selectedScenario != null)
                {
                    scenarioController.SetCurrentScenario(selectedScenario);
                }
            }
        }

        private void DownloadSessions(User user)
        {
            isDownloading = true;

            Institution inst = Login.SelectedInstitution;
            
            // The job asks the server for this single user's session infos at the selected
            // institution and stores the result under "sessions", which OnSessionDownloadComplete
            // reads.
            LoadingTask task = TaskFactory.Create("StudentPlotSessions")
                .AddJob("GetUserSessionInfo", t => t.Server.GetSessionInfosForUsers(new[] {user.Id}, inst.Id,
                    false, null, (r, s) => t.MarkJobComplete("sessions", r, s)))
                .SetOnComplete((carry, success) =>
                {
                    // A result for a user that is no longer selected is dropped, so Update fetches
                    // the sessions of the current user.
                    if (user == _user)
                        OnSessionDownloadComplete(carry, success);
                    else
                        isDownloading = false;
                });
            // The loading task is handed off through the event manager rather than run here.
            this.EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
        }

        private void OnSessionDownloadComplete(LoadingCarry carry, bool success)
        {
            // clear is false, so the plot's existing data is not cleared before the downloaded
            // sessions are set; isDownloading is released only afterwards.
            SetSessions(carry.GetValue<List<SessionInfo>>("sessions"), false);
            isDownloading = false;
        }

        private PlotPoint InstantiatePoint(SessionInfo s)
        {
            ColorPlotPoint point = Instantiate(pointPrefab);
            // The colour comes from the legend range that contains the session's local start date.
            point.Color = GetClosestLegendColor(s.GlobalStartTime.LocalDateTime);
            point.SetHoverText(s.GlobalStartTime.LocalDateTime.ToString("d", Culture));

            point.OnHover.AddListener(b => OnSessionHovered(b, s, point));
            point.OnClick.AddListener(() => OnSessionClicked(s));
            
            return point;
        }

        private Color GetClosestLegendColor(DateTime date)
        {
            // Find returns the first range with from <= date <= to, so a date on a boundary shared
            // by two ranges takes the colour of the one added first.
            return legendColors.Find(t => t.Item1 <= date && t.Item2 >= date).Item3;
        }

        public void Refresh()
        {
            // Nulling the sessions makes Update download again, and the existing points are
            // deactivated meanwhile.
            _sessions = null;
            ForceRedraw();
            foreach (PlotPoint point in plot.GetDataPoints())
                point.gameObject.SetActive(false);
        }

        private void ForceRedraw()
        {
            foreach (PlotPoint point in plot.GetDataPoints())
                point.Coordinates = new Vector2();
        }
        
        private Toggle InstantiateLegend(DateTime from, DateTime to, IEnumerable<SessionInfo> dataset)
        {
            DRASATORPlotLegend legend = Instantiate(legendPrefab);
            // Midpoint of the range in ticks: from day 1 to day 11 at the same time of day gives
            // day 6.
            DateTime middle = from.AddTicks((to.Ticks - from.Ticks) / 2);
            Color middleColor = GetColorForDate(middle);
            legend.PlotPoint.Color = middleColor;
            // The label shows the start date in the injected culture, then the range length in
            // 12-size text.
            legend.Label.SetText(from.ToString("d", Culture) + "\n(+" 
                                                      + DRASATORUtils.GetTextWithSize(GetStringDiff(from, to), 12) 
                                                      + ")", true);
            
            // Recording the range lets InstantiatePoint give points the colour of this legend
            // entry.
            legendColors.Add(new Tuple<DateTime, DateTime, Color>(from, to, middleColor));
            
            return legend.Toggle;
        }

        private string GetStringDiff(DateTime from, DateTime to)
        {
            StringBuilder builder = new StringBuilder();

            // Whole months are split into years and months, and the days left after adding those
            // months are split into weeks and days. For 14 months and 10 days the result is 1
            // year, 2 months, 1 week and 3 days.
            int months = from.MonthsUntil(to);
            int mSplit = months % 12;
            int ySplit = months / 12;

            int days = (int) (to - from.AddMonths(months)).TotalDays;
            int weekSplit = days / 7;
            int dSplit = days % 7;

            // Zero parts are skipped and each part uses a singular or plural localized unit;
            // TrimEnd drops the trailing space, so a span under one day gives an empty string.
            if (ySplit > 0)
            {
                builder.Append(ySplit);
                builder.Append(' ');
                builder.Append(LanguageManager.Instance.GetTextValue(ySplit == 1 ? "main.time.year" : "main.time.years"));
                builder.Append(' ');
            }

            if (mSplit > 0)
            {
                builder.Append(mSplit);
                builder.Append(' ');
                builder.Append(LanguageManager.Instance.GetTextValue(mSplit == 1 ? "main.time.month" : "main.time.months"));
                builder.Append(' ');
            }
            
            if (weekSplit > 0)
            {
                builder.Append(weekSplit);
                builder.Append(' ');
                builder.Append(LanguageManager.Instance.GetTextValue(weekSplit == 1 ? "main.time.week" : "main.time.weeks"));
                builder.Append(' ');
            }
            
            if (dSplit > 0)
            {
                builder.Append(dSplit);
                builder.Append(' ');
                builder.Append(LanguageManager.Instance.GetTextValue(dSplit == 1 ? "main.time.day" : "main.time.days"));
                builder.Append(' ');
            }

            return builder.ToString().TrimEnd();
        }

        private Color GetColorForDate(DateTime date)
        {
            // Needs at least one session, since Min and Max throw on an empty sequence.
            long smallestDate = _sessions.Min(d => d.GlobalStartTime).Ticks;
            long biggestDate = _sessions.Max(d => d.GlobalStartTime).Ticks;

            // If all sessions start at the same instant there is no span to interpolate over, so
            // the end colour is used.
            if (smallestDate == biggestDate)
                return colorLegendTo;
            
            double diff = biggestDate - smallestDate;
            double offset = date.Ticks - smallestDate;
            
            // Position of the date between the earliest and latest start: 25 ticks into a 100-tick
            // span gives 0.25, which the curve reshapes before blending, and Color.Lerp clamps the
            // blend to the two endpoint colours.
            double timeLerp = offset / diff;
            float legendLerp = legendColorCurve.Evaluate((float) timeLerp);
            
            return Color.Lerp(colorLegendFrom, colorLegendTo, legendLerp);
        }
        
        /// <summary>
        /// Called when the filter "Show Areas" has been toggled.
        /// </summary>
        /// <param name="isOn">Whether the filter has been toggled on.</param>
        private void OnShowAreasToggled(bool isOn)
        {
            // Only areas already in the layout change; new areas take their state from the filters
            // when the area factory set up in Start creates them.
            layout.GetPlotElements<TextPlotArea>().ForEach(a => a.AlwaysShowLabel = isOn);
        }

        /// <summary>
        /// Called when the filter "Show Names" has been toggled.
        /// </summary>
        /// <param name="isOn">Whether the filter has been toggled on.</param>
        private void OnShowNamesToggled(bool isOn)
        {
            plot.GetPlotElements<ColorPlotPoint>().ForEach(p => p.AlwaysShowLabel = isOn);
        }

        private void OnSessionClicked(SessionInfo s)
        {
            UnityDebug.LogMethod(s.Id);
            // The click opens the session by raising the replay transition as an event.
            this.EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowSession(s.Id));
        }

        private void OnSessionHovered(bool toShow, SessionInfo session, ColorPlotPoint point)
        {
            hoverBox.Show(toShow);
            if (toShow)
            {
                hoverBox.SetHeader(session.GlobalStartTime.LocalDateTime.ToString("d", Culture));
                
                // A new book info panel is built each time the box is shown and handed to the
                // hover box as its body.
                BookInfoPanel info = WizFactory.Create(WizComponentType.BookInfo).GetComponent<BookInfoPanel>();
                info.SetBook(session.Book);
                hoverBox.SetBody(info.gameObject);
            }

            // Without an arrow prefab there are no neighbour arrows and no dimming.
            if (arrowPrefab != null)
            {
                Color color = DRASATORConstants.COLOR_GRAY_PLOT_ARROW;
                List<PlotPoint> toDim = new List<PlotPoint> { point };
                List<ArrowArea> arrows = new List<ArrowArea>();
            
                // Arrows from the previous hover are removed both when a hover starts and when it
                // ends.
                layout.DestroyElements<ArrowArea>();

                if (toShow)
                {
                    // Neighbours are the visible sessions just before and after the hovered one by
                    // start time.
                    List<SessionInfo> dataPoints = plot.GetVisibleData().OrderBy(s => s.GlobalStartTime).ToList();
                    
                    int index = dataPoints.IndexOf(s => session.Equals(s));
                    // The first session gets no incoming arrow and the last no outgoing one; each
                    // arrowed neighbour joins toDim so it stays at full opacity.
                    if (index > 0)
                    {
                        ColorPlotPoint previous = plot.GetDataPoint<ColorPlotPoint>(dataPoints.ElementAt(index-1));
                        toDim.Add(previous);
                        arrows.Add(PlaceArrow(previous.Coordinates, point.Coordinates, color));
                    }

                    if (index + 1 < dataPoints.Count())
                    {
                        ColorPlotPoint next = plot.GetDataPoint<ColorPlotPoint>(dataPoints.ElementAt(index+1));
                        toDim.Add(next);
                        arrows.Add(PlaceArrow(point.Coordinates, next.Coordinates, color));
                    }

                    // Arrows fade in one after another, each over the fade time divided by their
                    // count, so two arrows take half each and the whole sequence lasts one fade
                    // time.
                    Sequence arrowSequence = DOTween.Sequence();
                    foreach (ArrowArea arrow in arrows)
                    {
                        var line = arrow.GetLine();
                        line.color = line.color.WithAlpha(0);
                        arrowSequence.Append(line.DOColor(line.color.WithAlpha(1), 
                            DRASATORConstants.PLOT_HOVER_FADE_TIME / arrows.Count));
                    }
                }

                // The other filtered points fade to the dim fraction on hover and back to full
                // opacity when the hover ends.
                plot.GetDataPointsFiltered()
                    .Except(toDim)
                    .ForEach(p => p.GetComponent<CanvasGroup>().DOFade(toShow ? DRASATORConstants.PLOT_HOVER_FADE_FRACTION : 1,
                        DRASATORConstants.PLOT_HOVER_FADE_TIME));
            }
        }

        private ArrowArea PlaceArrow(Vector2 from, Vector2 to, Color color)
        {
            ArrowArea area = Instantiate(arrowPrefab);
            area.SetEnds(from, to);
            area.SetColor(color);
            // Adding the arrow to the layout lets DestroyElements<ArrowArea> remove it on the next
            // hover change.
            layout.AddElement(area);
            return area;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Plot.Filter;
using SytaRen.Unity;
using SytaRen.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static System.Convert;
using static SytaRen.Utilities.Extensions.CollectionsExtensions;

namespace SytaRen.Plot.Dynamic
{
    /// <summary>
    /// Wrapper class for various plot parameters and functionality.
    /// </summary>
    /// <typeparam name="T">UI Plot point to display</typeparam>
    public class PlotController<T>
    {
        /// <summary>
        /// Delegate to create new PlotArea.
        /// </summary>
        public delegate PlotArea PlotAreaInstantiator(PlotRegion region);

        /// <summary>
        /// Delegate to create new PlotPoint.
        /// </summary>
        public delegate PlotPoint PlotPointInstantiator(T t);

        /// <summary>
        /// Fade time is shorter than the move time, so a point is hidden or shown before it
        /// finishes moving.
        /// </summary>
        private const float TIME_FADE = .5f;
        private const float TIME_ANIMATE = 1.5f;
        private const Ease EASE_ANIMATE = Ease.OutQuart;

        private PlotScenario<T> _scenario;
        private PlotAreaInstantiator _areaInit = null;
        private PlotPointInstantiator _pointInit = null;
        private PlotLayout _plot = null;
        private IPlotLegend<T> _plotLegend = null;
        private FilterChain<T> _filters = new FilterChain<T>();
        private IEnumerable<T> _data = null;


        private Dictionary<T, PlotPoint> elements = new Dictionary<T, PlotPoint>();

        /// <summary>
        /// Bounds reached by the previous update; the tracer starts here and moves to the new
        /// bounds.
        /// </summary>
        private float[] prevBounds = new float[2];
        private bool isDirty = false;

        /// <param name="runner">IUnityRunner via Zenject</param>
        /// <param name="layout">Serves as area for positioning points.</param>
        /// <param name="area">Used to create PlotRegion</param>
        /// <param name="point">Used to create PlotPoint</param>
        public PlotController(IUnityRunner runner, PlotLayout layout, PlotAreaInstantiator area,
            PlotPointInstantiator point)
        {
            _plot = layout;
            _areaInit = area;
            _pointInit = point;
            // Update runs every frame but only rebuilds the plot when SetDirty was called.
            runner.RunEveryUpdate(Update);

            _plot.SetAxisTitle(RectTransform.Axis.Horizontal, string.Empty);
            _plot.SetAxisTitle(RectTransform.Axis.Vertical, string.Empty);

            // Base filter which excludes null values from plot 
            _filters.AddFilter(new PredicateFilter<T>("PlotController.HasScenarioProperties",
                (t, _) => _scenario.PropertyX.Mapping(t).HasValue && _scenario.PropertyY.Mapping(t).HasValue));
            // Any filter change marks the plot dirty instead of redrawing at once, so several
            // changes in one frame cause one redraw.
            _filters.OnFilterChanged.AddListener(OnFiltersChanged);
        }

        /// <summary>
        /// Used for costfree updates.
        /// </summary>
        private void Update()
        {
            if (isDirty)
            {
                UpdatePlot();
                // Runs after UpdatePlot, which is where points for the current data were created.
                EvaluateLegendShowing();
                isDirty = false;
            }
        }

        /// <summary>
        /// Sets scenario.
        /// </summary>
        public void SetScenario(PlotScenario<T> scenario)
        {
            _scenario = scenario;
            SetDirty();
        }

        /// <summary>
        /// Returns scenario.
        /// </summary>
        public PlotScenario<T> GetScenario() => _scenario;

        /// <summary>
        /// Sets data to be plotted.
        /// </summary>
        /// <param name="dataPoints">Data to plot</param>
        /// <param name="clear">If 'true' clears all elements from the layout and fields.</param>
        public void SetData(IEnumerable<T> dataPoints, bool clear = true)
        {
            // Null becomes an empty list so the filters and the legend always receive a sequence.
            dataPoints = dataPoints ?? new List<T>();
            if (clear)
            {
                Clear();
            }

            _data = dataPoints;
            _filters.InitializeAll(dataPoints);
            // SetLegend must have been called before SetData.
            _plotLegend.Initialize(dataPoints);
            SetDirty();
        }

        /// <summary>
        /// Set legend for the plot.
        /// </summary>
        public void SetLegend(IPlotLegend<T> legend)
        {
            _plotLegend = legend;
            // The legend is also a filter in the chain, so its selection narrows the plotted data.
            AddFilter(legend);
        }

        /// <summary>
        /// Clear all fields.
        /// </summary>
        public void Clear()
        {
            _data = new List<T>();
            // Dropping the element map means the next update creates fresh points for all data.
            elements.Clear();
            _plot.Clear<PlotPoint>();
            _plotLegend?.Clear();
        }

        /// <summary>
        /// Trigger update on next Update cycle.
        /// </summary>
        public void SetDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// Add filters to the chain.
        /// </summary>
        public void AddFilters(IEnumerable<IPlotFilter<T>> filters)
        {
            _filters.AddFilters(filters);
            SetDirty();
        }

        /// <summary>
        /// Add a single filter to the chain.
        /// </summary>
        public void AddFilter(IPlotFilter<T> filter)
        {
            AddFilters(new List<IPlotFilter<T>> {filter});
        }

        /// <summary>
        /// Add filters from another chain.
        /// </summary>
        public void AddFilters(FilterChain<T> chain)
        {
            AddFilters(chain.GetFilters());
        }

        /// <summary>
        /// Retrieve settings keyed by filter ids.
        /// </summary>
        public Dictionary<string, object> GetFilterSettings() => _filters.GetSettings();

        /// <summary>
        /// Set settings keyed by filter ids.
        /// </summary>
        public void SetFilterSettings(Dictionary<string, object> settings)
        {
            _filters.SetSettings(settings);
        }

        /// <summary>
        /// Apply filters on data.
        /// </summary>
        public IEnumerable<T> GetFilteredData()
        {
            // Result depends on the current scenario through the base filter, so a scenario is
            // needed before calling this.
            return _filters.Evaluate(_data);
        }

        /// <summary>
        /// Retrieves all visible elements.
        /// </summary>
        public IEnumerable<T> GetVisibleData() =>
            GetFilteredData().Where(t => elements.ContainsKey(t) && elements[t].gameObject.activeSelf);


        /// <summary>
        /// Returns element of specifiy type for given data of type T.
        /// </summary>
        public TPlotElement GetDataPoint<TPlotElement>(T t) where TPlotElement : PlotPoint => GetDataPoint(t) as TPlotElement;

        /// <summary>
        /// Return corresponding PlotPoint for given data.
        /// </summary>
        public PlotPoint GetDataPoint(T t) => elements.TryGetWithDefault(t);

        /// <summary>
        /// Return all elements maintained in the fields.
        /// </summary>
        public IEnumerable<PlotPoint> GetDataPoints() => elements.Values;

        /// <summary>
        /// Returns a specific type of PlotPoints.
        /// </summary>
        public IEnumerable<TPlotElement> GetPlotElements<TPlotElement>() where TPlotElement : PlotPoint =>
            elements.Values.OfType<TPlotElement>();

        /// <summary>
        /// Return all elements which are currently not excluded by the FilterChain.
        /// </summary>
        public IEnumerable<PlotPoint> GetDataPointsFiltered()
        {
            var filtered = GetFilteredData();
            // Contains on the filtered list scans it for each element, so cost grows with both
            // counts.
            return elements.Where(kv => filtered.Contains(kv.Key)).Select(kv => kv.Value);
        }


        // At least one filter changed. 
        private void OnFiltersChanged()
        {
            SetDirty();
        }

        // Update all plot elements.
        private void UpdatePlot()
        {
            // Without a scenario neither the base filter nor the axis mappings can run.
            if (_scenario == null)
            {
                Debug.LogWarning("Can not update plot without having a Scenario set.");
                return;
            }

            if (_data == null)
            {
                Debug.LogWarning("Starting plot without data.");
                return;
            }

            var filteredData = GetFilteredData();
            _plot.SetAxisTitle(RectTransform.Axis.Horizontal, _scenario.PropertyX.Text);
            _plot.SetAxisTitle(RectTransform.Axis.Vertical, _scenario.PropertyY.Text);
            AddThresholdsPlotAreas(_scenario);
            // Maximum x and y over the points shown in this update; starts at 0, so bounds never
            // go below 0.
            var maxBounds = new float[2]; // Bounds currently supported by the filters 
            // Includes existing points whose data is no longer present, so those fade out as well.
            foreach (var t in _data.Union(elements.Keys))
            {
                var exists = elements.TryGetValue(t, out var point);
                var toShow = filteredData.Contains(t);

                var propX = _scenario.PropertyX.Mapping(t);
                var propY = _scenario.PropertyY.Mapping(t);
                // Points lacking either coordinate are never shown, whatever the filters say.
                if (propX == null || propY == null)
                {
                    toShow = false;
                }

                // Elements that are hidden and never created need no point.
                if (!toShow && !exists)
                {
                    continue;
                }

                if (!exists)
                {
                    point = _pointInit(t);
                    elements.Add(t, point);
                    // New points start at the origin and animate to their target position.
                    _plot.AddPoint(0f, 0f, point.gameObject);
                }

                // Activated up front so the fade-in is visible; hidden points are deactivated
                // again when their fade completes.
                point.gameObject.SetActive(toShow);
                if (toShow)
                {
                    var wasCountedForBounds = !point.IgnoreForBounds;
                    maxBounds[0] = Math.Max(maxBounds[0], (float) propX);
                    maxBounds[1] = Math.Max(maxBounds[1], (float) propY);
                    point.IgnoreForBounds = toShow && !wasCountedForBounds;
                }
                else
                {
                    point.IgnoreForBounds = true;
                }

                // Animation
                point.DOMovePoint(new Vector2(propX ?? default, propY ?? default), TIME_ANIMATE)
                    .SetEase(EASE_ANIMATE).OnComplete(() => { point.IgnoreForBounds = !toShow; }).Play();

                // ToSingle turns true into 1 and false into 0, giving the target alpha.
                point.SecureComponent<CanvasGroup>().DOFade(ToSingle(toShow), TIME_FADE)
                    .SetEase(EASE_ANIMATE).OnComplete(() => point.gameObject.SetActive(toShow)).Play();
            }

            // Invisible helper point moving from the old to the new maximum bounds, then
            // destroyed.
            var tracer = new GameObject("Tracer").SecureComponent<LayoutElement>().SecureComponent<PlotPoint>();
            _plot.AddPoint(prevBounds[0], prevBounds[1], tracer.gameObject);
            tracer.DOMovePoint(new Vector2(maxBounds[0], maxBounds[1]), TIME_ANIMATE)
                .SetEase(EASE_ANIMATE).OnComplete(() => _plot.DestroyElement(tracer)).Play();
            prevBounds[0] = maxBounds[0];
            prevBounds[1] = maxBounds[1];
        }

        // Add static plot areas for thresholds.
        private void AddThresholdsPlotAreas(PlotScenario<T> scenario)
        {
            // Old threshold areas are removed first so a scenario change does not stack regions.
            _plot.Clear<PlotArea>();
            foreach (var region in scenario.Regions)
            {
                var area = _areaInit(region);
                _plot.AddElement(area);
                // First sibling draws the areas behind the points.
                area.transform.SetAsFirstSibling();
            }
        }

        // Show legend entries but not the once which are hidden by the filters.
        private void EvaluateLegendShowing()
        {
            // The legend itself is left out of this chain, so its own selection does not hide its
            // entries.
            var chain = new FilterChain<T>(_filters.GetFilters().Except(new[] {_plotLegend}));
            _plotLegend.ShowOnly(chain.Evaluate(_data));
            SetDirty();
        }
    }
}

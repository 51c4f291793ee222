/*
 * Draws a combined bar-and-dot chart in which each added point becomes one column, with a main
 * bar, a fraction bar and one dot per plot, plus a clickable legend that shows or hides each
 * series. Point data is stored by index in pointsData, and a column object is made from it either
 * at once in AddPoint or on demand by an attached Paginator through InstantiateDataPoint.
 * Visibility for all series lives in the activated list: index 0 is the bar, 1 the fraction bar
 * and 2 onward the dots. Every toggle is pushed to all columns and then to the legend icons. After
 * dot changes, UpdateMaximum rescales every column to the visible maxima, and UpdateLines redraws
 * the connecting lines one frame later. Clear must run before points are added or toggled, because
 * it is the only place that creates the points dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using TMPro;
using SytaRen.Extensions;
using SytaRen.Table;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SytaRen.Utilities.Extensions;
using Point = SytaRen.TransferModel.Report.GraphData.Point;

namespace SytaRen
{
    public class MultiGraph : MonoBehaviour
    {
        /// <summary>
        /// Indexed by plot (dot) position. The same entry colours that plot's dots, its legend text
        /// and icon, and its connecting lines, so a series keeps one colour everywhere. It has four
        /// entries.
        /// </summary>
        private static readonly Color[] PLOT_COLORS = new[]
        {
            DRASATORConstants.COLOR_PLOT_SEEN_WPM,
            DRASATORConstants.COLOR_PLOT_PRESENTED_WPM, //Wpm Color
            new Color(0f, 191f/255f, 1f),
            Color.black
        };

        [Inject]
        public MultiGraphPoint.Factory PointFactory { private get; set; }

        [SerializeField]
        private HorizontalLayoutGroup plotArea = null;
        [SerializeField]
        private RectTransform lineArea = null;
        [SerializeField]
        private TMP_Text legendBarLabel = null;
        [SerializeField]
        private Image legendBarIcon = null;
        [SerializeField]
        private TMP_Text legendBarFractionLabel = null;
        [SerializeField]
        private Image legendBarFractionIcon = null;
        [SerializeField]
        private Sprite dotOn = null;
        [SerializeField]
        private Sprite dotOff = null;

        /// <summary>
        /// Taken from plotArea in Start. When it is present, columns are not created in AddPoint;
        /// the paginator asks for them through InstantiateDataPoint.
        /// </summary>
        private Paginator paginator = null;

        /// <summary>
        /// Data and click action per point index. It is kept apart from the created columns so that
        /// a column can be created later, or again, from the same data.
        /// </summary>
        private Dictionary<int, Tuple<Point, Action>> pointsData;
        /// <summary>
        /// Created columns by index. It is assigned only in Clear, so Clear has to run before any
        /// column is instantiated, toggled or measured.
        /// </summary>
        private Dictionary<int, MultiGraphPoint> points;
        /// <summary>
        /// Visibility per series in global layout: 0 is the bar, 1 the fraction bar and 2 + n is
        /// dot plot n. SetLegends pads it with true up to the legend count, and it is never
        /// shortened.
        /// </summary>
        private List<bool> activated = new List<bool>();
        private List<Tuple<Image, TMP_Text>> dotLegends = new List<Tuple<Image, TMP_Text>>();

        /// <summary>
        /// Clear sets both to 1, and they are handed to each new column before UpdateMaximum
        /// replaces them on the columns with the measured maxima.
        /// </summary>
        private float barMax = 0;
        private float dotMax = 0;

        private bool isAwake = false;
        private bool isStarted = false;
        private bool isLegendsClickable = true;
        /// <summary>
        /// Set while a line redraw is already scheduled, so many toggles in one frame cause a
        /// single UpdateLines. It is cleared when UpdateLines runs and on disable.
        /// </summary>
        private bool isUpdatingLines = false;

        private ToggleChangedEvent _onToggleChanged = new ToggleChangedEvent();
        public ToggleChangedEvent onToggleChanged { get { return _onToggleChanged; } }

        #region Unity Methods

        /// <summary>
        /// Guarded so that AddPoint, which can be called before Unity's own Awake, creates
        /// pointsData exactly once.
        /// </summary>
        public void Awake()
        {
            if (!isAwake)
            {
                pointsData = new Dictionary<int, Tuple<Point, Action>>();
                isAwake = true;
            }
        }

        /// <summary>
        /// Public methods call this first, so setup happens on first use whatever the Unity call
        /// order is; isStarted keeps the listeners from being added twice. Legend slots 0 and 1 map
        /// to the bar and fraction series.
        /// </summary>
        public void Start()
        {
            if (!isStarted)
            {
                Awake();
                TryAddListener(legendBarLabel, () => LegendClicked(0));
                TryAddListener(legendBarIcon, () => LegendClicked(0));
                TryAddListener(legendBarFractionLabel, () => LegendClicked(1));
                TryAddListener(legendBarFractionIcon, () => LegendClicked(1));
                legendBarIcon.color = DRASATORConstants.COLOR_PROFILE_NUMBER;
                legendBarIcon.preserveAspect = true;
                legendBarFractionIcon.preserveAspect = true;
                paginator = plotArea.GetComponent<Paginator>();
                if (paginator != null)
                {
                    // A page change swaps which columns are active, and lines join only active
                    // columns, so they must be redrawn.
                    paginator.OnPageChanged.AddListener(p => UpdateLinesNextFrame());
                    paginator.SetLazyElementResolver(InstantiateDataPoint);
                }
                isStarted = true;
            }
        }

        public void Update()
        {
        }

        public void OnEnable()
        {
            UpdateLinesNextFrame();
        }

        /// <summary>
        /// Clearing the flag lets UpdateLinesNextFrame schedule again after re-enabling, since a
        /// pending redraw may not run while the object is inactive.
        /// </summary>
        public void OnDisable()
        {
            isUpdatingLines = false;
            ClearLines();
        }

        #endregion Unity Methods

        #region General Methods

        /// <summary>
        /// Resets maxima, columns, stored data, lines and paginator, leaving the activated toggles
        /// and legends as they were.
        /// </summary>
        public void Clear()
        {
            Start();

            this.barMax = 1f;
            this.dotMax = 1f;
            this.plotArea.ClearLayouted(false);
            this.points = new Dictionary<int, MultiGraphPoint>();
            this.pointsData.Clear();
            this.ClearLines();
            if (paginator != null) paginator.Clear();
        }

        /// <summary>
        /// The legend text arguments fix the series count: two bar legends plus one per dot text.
        /// Toggle states already in activated are reused, so hidden series stay hidden when the
        /// legends are rebuilt.
        /// </summary>
        public void SetLegends(string barLegendText, string barLegendFractionText, params string[] dotLegendText)
        {
            Start();

            //Activated adding
            while (activated.Count < 2 + dotLegendText.Length)
            {
                activated.Add(true);
            }

            //Bar legend set
            this.legendBarLabel.text = barLegendText;
            this.legendBarFractionLabel.text = barLegendFractionText;
            ToggleLegend(activated.TryGet(0, true), legendBarIcon);
            ToggleLegend(activated.TryGet(1, true), legendBarFractionIcon);

            //Dot legend set
            foreach (var l in dotLegends)
            {
                // Old dot legend objects are destroyed at once, before new clones are put under
                // the same parent.
                DestroyImmediate(l.Item1.gameObject);
                DestroyImmediate(l.Item2.gameObject);
            }
            dotLegends.Clear();
            for (int i = 0; i < dotLegendText.Length; i++)
            {
                // Each dot legend is a clone of the bar legend label and icon, so it copies their
                // layout and components before being recoloured.
                TMP_Text text = Instantiate(legendBarLabel);
                Image icon = Instantiate(legendBarIcon);
                icon.transform.SetParent(legendBarLabel.transform.parent, false);
                text.transform.SetParent(legendBarLabel.transform.parent, false);
                dotLegends.Set(i, new Tuple<Image, TMP_Text>(icon, text));
                // Rows 0 and 1 belong to the bar legends, so dot legend i goes on row i + 2.
                text.GetComponent<TableLayoutElement>().row = i + 2;
                icon.GetComponent<TableLayoutElement>().row = i + 2;
                text.text = dotLegendText[i];
                text.color = PLOT_COLORS[i];
                icon.color = PLOT_COLORS[i];
                // A per-iteration copy, so that each lambda captures its own index and not the
                // shared loop variable.
                int finalI = i;
                TryAddListener(text, () => LegendClicked(2 + finalI));
                TryAddListener(icon, () => LegendClicked(2 + finalI));
                var toggled = activated.TryGet(2 + i, true);
                ToggleLegend(toggled, icon);
            }

        }

        public void SetLegendsClickable(bool isClickable)
        {
            this.isLegendsClickable = isClickable;
        }

        public bool IsLegendsClickable()
        {
            return isLegendsClickable;
        }

        public void AddPoint(string text, float barValue, float[] dotValues, float barFraction = 0,
            Action onClick = null)
        {
            Awake();
            // The next free index is one past the largest key. For example, keys {0, 1, 5} give 6,
            // and an empty graph starts at 0.
            int index = pointsData.IsEmpty() ? 0 : pointsData.Keys.Max() + 1;
            AddPoint(index, text, barValue, dotValues, barFraction, onClick);
        }

        public void AddPoint(int index, string text, float barValue, float[] dotValues, float barFraction = 0,
            Action onClick = null)
        {
            Start();

            // A duplicate index keeps the first data and only logs a warning.
            if (!pointsData.ContainsKey(index))
            {
                // The bar value is truncated to an int when stored, so 12.7 becomes 12.
                var point = new Point(text, (int)barValue, barFraction, dotValues);
                pointsData.Add(index, new Tuple<Point, Action>(point, onClick));
            }
            else
            {
                Debug.LogWarningFormat("MultiGraph: Point already added for index = {0}.", index);
            }

            // If there's no paginator, add the points on creation
            if (paginator == null)
            {
                // Without a paginator every column is created and parented to the plot area as
                // soon as it is added.
                var pointObj = InstantiateDataPoint(index);
                pointObj.transform.SetParent(plotArea.transform, false);
            }
        }

        /// <summary>
        /// Flips the current state, taking true when no state is recorded yet. The index is the
        /// global one, 0 or 1 for bars.
        /// </summary>
        public void ToggleBar(int index)
        {
            this.ToggleBar(index, !this.activated.TryGet(index, true));
        }

        public void ToggleBar(int index, bool isToggled)
        {
            // The state is recorded first so that columns created later by InstantiateDataPoint
            // take it over.
            activated.Set(index, isToggled);
            points.Values.ForEach(p => p.ToggleBar(index, isToggled));
            if (index == 0)
            {
                ToggleLegend(isToggled, legendBarIcon);
            }
            else if (index == 1)
            {
                ToggleLegend(isToggled, legendBarFractionIcon);
            }
            // Listeners receive the global series index.
            onToggleChanged.Invoke(index, isToggled);
        }

        public void ToggleDot(int index)
        {
            this.ToggleDot(index, !this.activated.TryGet(2 + index, true));
        }

        public void ToggleDot(int index, bool isToggled)
        {
            // Dot n is stored at global index 2 + n in activated, and listeners get that global
            // index.
            var realIndex = 2 + index;
            activated.Set(realIndex, isToggled);
            points.Values.ForEach(p => p.ToggleDot(index, isToggled));
            // Only visible dots count toward the dot maximum, so hiding or showing one rescales
            // every column.
            UpdateMaximum();
            var legend = dotLegends.TryGet(index, null);
            if (legend != null) ToggleLegend(isToggled, legend.Item1);

            UpdateLinesNextFrame();
            onToggleChanged.Invoke(realIndex, isToggled);
        }

        public void ToggleGlobal(int index)
        {
            this.ToggleGlobal(index, !this.activated.TryGet(index, true));
        }

        /// <summary>
        /// Splits a global index into bar or dot. For example, global 4 is dot 2, while 0 and 1 go
        /// to ToggleBar.
        /// </summary>
        public void ToggleGlobal(int index, bool isToggled)
        {
            {
                if (index < 2)
                {
                    ToggleBar(index, isToggled);
                }
                else
                {
                    ToggleDot(index - 2, isToggled);
                }
            }
        }

        public void ShowLegend(bool toShow)
        {
            // Dot legends are placed under the same parent as the bar label, so this shows or
            // hides the whole legend block.
            legendBarLabel.transform.parent.gameObject.SetActive(toShow);
        }

        #endregion General Methods

        #region Utility Methods

        /// <summary>
        /// Builds a column from the stored data for an index and registers it in points. An unknown
        /// index returns null. This is also the paginator's lazy resolver.
        /// </summary>
        private GameObject InstantiateDataPoint(int index)
        {
            if (pointsData.ContainsKey(index))
            {
                var data = pointsData[index];
                var point = PointFactory.Create();
                if (paginator != null)
                {
                    // With a paginator the new column starts inactive, and the paginator's page
                    // change decides what is shown.
                    point.gameObject.SetActive(false);
                }
                points[index] = point;
                point.SetTitle(data.Item1.Text);
                point.SetBarValue(data.Item1.ColumnValue);
                point.SetBarFraction(data.Item1.ColumnFraction);
                if (data.Item1.PlotValues != null)
                {
                    // Dot i gets PLOT_COLORS[i], matching its legend entry.
                    data.Item1.PlotValues.ForEach((i, d) => point.SetDotValue(i, d, PLOT_COLORS[i]));
                }
                point.SetBarMax(barMax);
                point.SetDotMax(dotMax);
                point.SetOnClickTitle(data.Item2);
                // The current toggle states are applied so that a column created on a new page
                // matches the legend.
                point.ToggleBar(0, activated.TryGet(0, true));
                point.ToggleBar(1, activated.TryGet(1, true));
                if (data.Item1.PlotValues != null)
                {
                    data.Item1.PlotValues.ForEach((i, d) => point.ToggleDot(i, activated.TryGet(2 + i, true)));
                }
                // Rescales every existing column each time one is added, so maxima cover all
                // created columns.
                UpdateMaximum();

                return point.gameObject;
            }
            else return null;
        }

        /// <summary>
        /// Update lines during next frame.
        /// </summary>
        private void UpdateLinesNextFrame()
        {
            // Also indicate start of frame update to optimize
            // calls to this method.
            if (gameObject.activeInHierarchy && !isUpdatingLines)
            {
                isUpdatingLines = true;
                this.StartNextFrame(UpdateLines);
            }
        }

        /// <summary>
        /// The bar maximum is taken over every column, visible or not; the dot maximum only over
        /// dots whose series is switched on.
        /// </summary>
        private void UpdateMaximum()
        {
            float maxBarValue = points.Values.Max(p => p.GetBarValue(), 0);
            // Skipping the two bar entries turns global indexes into dot indexes. For example,
            // activated [true, true, true, false, true] gives dots 0 and 2.
            IEnumerable<int> activatedIndices = activated.Skip(2)
                .IndexesOf(b => b);
            float maxDotValue = points.Values.Max(
                p => activatedIndices.Max(
                    i => p.GetDotValue(i), 0), 0);
            foreach (var p in points.Values)
            {
                p.SetBarMax(maxBarValue);
                p.SetDotMax(maxDotValue);
            }
            UpdateLinesNextFrame();
        }

        private void LegendClicked(int index)
        {
            if (IsLegendsClickable())
            {
                ToggleGlobal(index);
            }
        }

        /// <summary>
        /// Shows the on or off sprite on a legend icon to reflect the series state.
        /// </summary>
        private void ToggleLegend(bool value, Image icon)
        {
            icon.SetSprite(value ? dotOn : dotOff, false);
        }

        /// <summary>
        /// Joins same-plot dots of consecutive active columns, in key order, with line segments
        /// drawn in lineArea.
        /// </summary>
        public void UpdateLines()
        {
            isUpdatingLines = false;
            // A line needs at least two columns.
            if (points == null || points.Count <= 1) return;
            ClearLines();
            var activePoints = points.Where(kv => kv.Value.gameObject.activeSelf)
                .OrderBy(kv => kv.Key).Select(kv => kv.Value);
            if (activePoints.IsEmpty()) return;
            // The first column sets both the plot count and which plots are toggled. ToggleDot
            // applies the same state to all columns.
            int plotCount = points.First().Value.GetDotCount();
            for (int plot = 0; plot < plotCount; plot++)
            {
                if (!points.First().Value.IsDotToggled(plot)) continue;
                RectTransform[] rects = activePoints.Select(p => p.GetDotRect(plot)).ToArray();
                // Each end is pulled in by 40% of the dot width along the segment direction, so
                // lines stop short of the dots and do not cover them.
                float lineMargin = rects[0].sizeDelta.x * 0.4f;
                for (int i = 0; i < rects.Length - 1; i++)
                {
                    Vector3 position1 = rects[i].position;
                    Vector3 position2 = rects[i + 1].position;
                    float angle = DRASATORUtils.AngleBetween(position1, position2);
                    float angle2 = angle + Mathf.PI;
                    Vector2 realPosition1 = new Vector2(
                        position1.x + Mathf.Cos(angle) * lineMargin,
                        position1.y + Mathf.Sin(angle) * lineMargin);
                    Vector2 realPosition2 = new Vector2(
                        position2.x + Mathf.Cos(angle2) * lineMargin,
                        position2.y + Mathf.Sin(angle2) * lineMargin);
                    Vector2 localPosition1;
                    // With a null camera the world positions are treated as screen points and
                    // converted into lineArea's local space.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(lineArea, realPosition1, null, out localPosition1);
                    Vector2 localPosition2;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(lineArea, realPosition2, null, out localPosition2);
                    // Each segment is 1 unit wide and uses the plot's colour.
                    DRASATORUtils.CreateLineBetween(localPosition1, localPosition2, lineArea, 1f, PLOT_COLORS[plot]);
                }
            }
        }

        private void ClearLines()
        {
            lineArea.transform.Clear(false);
        }

        /// <summary>
        /// Clicks are wired only when the legend object has a Button; without one, nothing happens.
        /// </summary>
        private void TryAddListener(MonoBehaviour legendText, Action action)
        {
            Button button = legendText.GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(action.Invoke);
            }
        }

        #endregion Utility Methods
        public class ToggleChangedEvent : UnityEvent<int, bool> { }
    }
}

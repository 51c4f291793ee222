/*
 * Lays out a 2D plot by turning data coordinates into pixel positions inside its own rect.
 * CalculateLayoutInputHorizontal derives the axis limits from the children or from the override
 * fields. It then caches the padding and working area and rebuilds the axis ticks.
 * SetLayoutHorizontal later uses those cached values to place the axes, ticks, points, lines and
 * areas for both dimensions, so the calculate step must run first. Ticks are pooled: surplus ones
 * are hidden and reused rather than destroyed. Their ignoreLayout flag keeps them out of the data
 * children used for bounds and for Clear.
 */
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI.Extensions;
using System;

namespace SytaRen.Plot
{
    public class PlotLayout : LayoutGroup
    {
        /// <summary>
        /// Candidate tick spacings in ascending order. The first one whose tick count fits the
        /// budget is used, which gives the finest spacing that fits.
        /// </summary>
        private static readonly float[] AXIS_INTERVALS = new[] { 0.01f, 0.02f, 0.05f, 0.1f, 0.2f, 0.5f, 1f, 2f, 5f, 10f, 20f, 50f, 100f, 200f, 500f, 1000f, 2000f, 5000f, 10000f, 20000f, 50000f };
        /// <summary>
        /// When the tick count is automatic, a 400 px wide working area allows floor(400/75) = 5
        /// ticks.
        /// </summary>
        private const float MIN_PIXELS_PER_TICK = 75f;

        /// <summary>
        /// Drawn limits are scaled by this factor. For example, a max_x of 10 is drawn up to 11 and
        /// a min of -5 down to -5.5, while a limit of 0 stays at the edge.
        /// </summary>
        private const float EXTRA_PLOT_FACTOR = 1.1f;

        /// <summary>
        /// These are set in CalculateLayoutInputHorizontal. They are unscaled; GetLimitsX and
        /// GetLimitsY apply EXTRA_PLOT_FACTOR.
        /// </summary>
        private float min_x, max_x, min_y, max_y; //Limits of the graph

        [SerializeField] private RectTransform axisX = null;
        [SerializeField] private TMP_Text axisXLabel = null;
        [SerializeField] private RectTransform axisY = null;
        [SerializeField] private TMP_Text axisYLabel = null;

        [Header("Axis Ticks")]
        [SerializeField] private PlotTick tickXPrefab = null;
        [SerializeField] private PlotTick tickYPrefab = null;

        /// <summary>
        /// A value of zero or less means the count is derived from the axis length. The prev fields
        /// let Update rebuild ticks only when an inspector value changes.
        /// </summary>
        [SerializeField] private int maxTickX = 0;
        private int prevMaxTickX = 0;
        [SerializeField] private int maxTickY = 0;
        private int prevMaxTickY = 0;
        /// <summary>
        /// When this is false and there are no data elements, every tick is hidden.
        /// </summary>
        [SerializeField] private bool showTickWhenEmpty = true;

        [Header("Axis bounds")]
        [SerializeField] private ToggleFloat minX = null;
        [SerializeField] private ToggleFloat maxX = null;
        [SerializeField] private ToggleFloat minY = null;
        [SerializeField] private ToggleFloat maxY = null;

        [Header("Plot lines")]
        [SerializeField] private PlotLine plotLinePrefab = null;

        //Layout params
        private float paddingLeft; //How much to leave for the axis title/ticks
        private float paddingBottom; //^^
        private float workingWidth; //The area of the actual plot itself
        private float workingHeight; //^^

        [Serializable]
        private class ToggleFloat
        {
            [SerializeField] public bool Override = false;
            [SerializeField] public float Value = 0f;
        }

        /// <summary>
        /// Removes any data children present at start. Ticks are not data children, so they
        /// survive.
        /// </summary>
        private void Start()
        {
            Clear();
        }

        /// <summary>
        /// Polls the inspector tick budgets and rebuilds only the axis whose budget changed. The
        /// prev value is stored before the rebuild.
        /// </summary>
        private void Update()
        {
            if (!prevMaxTickX.Equals(maxTickX) && tickXPrefab != null)
            {
                prevMaxTickX = maxTickX;
                UpdateTicksX();
            }

            if (!prevMaxTickY.Equals(maxTickY) && tickYPrefab != null)
            {
                prevMaxTickY = maxTickY;
                UpdateTicksY();
            }
        }

        //Update/reinstatiate ticks based on axis's title widths
        private void UpdateTicks()
        {
            UpdateTicksX();
            UpdateTicksY();
        }

        private void UpdateTicksX()
        {
            UpdateTicks(RectTransform.Axis.Horizontal, maxTickX, tickXPrefab, min_x, max_x, (PlotPoint e, float v) => e.X = v);
        }

        private void UpdateTicksY()
        {
            UpdateTicks(RectTransform.Axis.Vertical, maxTickY, tickYPrefab, min_y, max_y, (PlotPoint e, float v) => e.Y = v);
        }

        /// <summary>
        /// The steps are: work out the tick budget, pick spacing values, hide the surplus shown
        /// ticks, show or create enough ticks, then assign each tick a value. A missing prefab
        /// leaves the ticks untouched.
        /// </summary>
        private void UpdateTicks(RectTransform.Axis axis, float maxCount, PlotTick prefab, float minValue, float maxValue, Action<PlotPoint, float> setPos)
        {
            if (prefab == null)
                return;

            if (maxCount <= 0)
            {
                var wsize = GetWorkingArea();
                var wlength = axis == RectTransform.Axis.Horizontal ? wsize[0] : wsize[1];
                //Max ticks for this axis until we exceed the minimum size
                maxCount = Mathf.FloorToInt(wlength / MIN_PIXELS_PER_TICK);
            }

            if(!showTickWhenEmpty)
            {
                if(GetDataElements().IsEmpty())
                {
                    maxCount = 0;
                }
            }

            var allTicks = GetTicks(axis).ToList();
            var shownTicks = allTicks.Where(t => !t.IsHidden).ToList();

            //Calculate tick intervals
            var intervalVals = AXIS_INTERVALS
                .Select(i => GetValuesBetween(minValue, maxValue, i))
                .SkipWhile(v => v.Count() > maxCount)
                .FirstOrDefault()
                ?.ToList() ?? new List<float>();

            //Remove/hide older ticks
            while (shownTicks.Count > intervalVals.Count)
            {
                var toHide = shownTicks.First();
                toHide.Hide();
                shownTicks.Remove(toHide);
            }

            if (intervalVals.Count == 0)
                return;

            //Setup/show new ticks if needed
            while (shownTicks.Count < intervalVals.Count)
            {
                PlotTick tick;

                //Use hidden ticks if possible before instantiating more
                if (shownTicks.Count < allTicks.Count())
                {
                    tick = allTicks.First(t => t.IsHidden);
                }
                else
                {
                    // A new tick ignores layout so it never enters rectChildren or the data
                    // bounds. It is placed first among the siblings so it renders behind later
                    // children.
                    tick = Instantiate(prefab);

                    tick.Axis = axis;
                    tick.SecureComponent<LayoutElement>().ignoreLayout = true;

                    tick.transform.SetParent(transform, false);
                    tick.transform.SetAsFirstSibling();
                }

                tick.Show();
                shownTicks.Add(tick);
            }

            //Update tick positions to match interval values
            for (int i = 0; i < shownTicks.Count; i++)
            {
                // Values arrive largest first, so the first shown tick gets the maximum value.
                setPos(shownTicks[i], intervalVals[i]);
            }
        }

        //Get vals from <max to min> for every interval increment
        private IEnumerable<float> GetValuesBetween(float min, float max, float interval)
        {
            // Yields nothing for a spacing of zero or less, which the candidate table never
            // contains.
            if (interval > 0)
            {
                // Starts at max rounded down to a multiple of the spacing. For max 10.5 and
                // spacing 2, 10.5 % 2 = 0.5, so the start is 10. The first value is yielded before
                // the test against min.
                var value = max - (max % interval);

                do
                {
                    yield return value;
                    value -= interval;
                }
                while (value > min);
            }
        }

        public override void CalculateLayoutInputHorizontal()
        {
            // The base call rebuilds rectChildren from the active, non-ignored children, which
            // GetDataElements reads.
            base.CalculateLayoutInputHorizontal();

            var validDataElements = GetDataElements().Where(c => !c.IgnoreForBounds);

            if (validDataElements.Count() > 0)
            {
                // Min and Max over nullable values skip nulls and return null when all are null.
                // In that case the limit falls back to 0.
                min_x = minX.Override ? minX.Value : (validDataElements.Min(c => c.XMin) ?? 0f);
                max_x = maxX.Override ? maxX.Value : (validDataElements.Max(c => c.XMax) ?? 0f);
                min_y = minY.Override ? minY.Value : (validDataElements.Min(c => c.YMin) ?? 0f);
                max_y = maxY.Override ? maxY.Value : (validDataElements.Max(c => c.YMax) ?? 0f);

                // A data-derived maximum of zero becomes 1 so the axis has some length.
                if(!maxX.Override && Mathf.Approximately(0f, max_x))
                {
                    max_x = 1f;
                }

                if (!maxY.Override && Mathf.Approximately(0f, max_y))
                {
                    max_y = 1f;
                }
                // The minimums are clamped to zero or below even when they come from overrides, so
                // both axes always include the origin. X data spanning 3 to 8 gives min_x 0.
                min_x = Math.Min(0f, min_x);
                min_y = Math.Min(0f, min_y);
            }
            else
            {
                min_x = minX.Override ? minX.Value : 0f;
                max_x = maxX.Override ? maxX.Value : 1f;
                min_y = minY.Override ? minY.Value : 0f;
                max_y = maxY.Override ? maxY.Value : 1f;
            }

            // These values are cached for GetLocalX and GetLocalY during SetLayoutHorizontal.
            var padding = GetPadding();
            var area = GetWorkingArea();

            paddingLeft = padding[0];
            paddingBottom = padding[3];
            workingWidth = area.x;
            workingHeight = area.y;

            UpdateTicks();
        }

        //left, top, right, bottom
        private Vector4 GetPadding()
        {
            // The left padding grows to fit the Y axis title's preferred width, and the bottom
            // padding grows to fit the X axis title's preferred height.
            var left = Math.Max(padding.left, LayoutUtility.GetPreferredWidth(axisYLabel.rectTransform));
            var bottom = Math.Max(padding.bottom, LayoutUtility.GetPreferredHeight(axisXLabel.rectTransform));
            return new Vector4(left, padding.top, padding.right, bottom);
        }

        //work.x = width, work.y = height
        private Vector2 GetWorkingArea()
        {
            var padding = GetPadding();
            //Height
            var height = (rectTransform.rect.height - padding[1] - padding[3]);
            // Padding indices follow GetPadding's order: 1 is top, 3 is bottom, 0 is left and 2 is
            // right.
            var width = (rectTransform.rect.width - padding[0] - padding[2]);

            return new Vector2(width, height);
        }

        public override void CalculateLayoutInputVertical()
        {
        }

        /// <summary>
        /// Sets positions for both dimensions, so SetLayoutVertical is empty. In layout space,
        /// positions are measured from the top-left corner.
        /// </summary>
        public override void SetLayoutHorizontal()
        {
            //Position axis
            SetChildAlongAxis(axisX, 0, GetLocalX(GetLimitsX()[0]));
            SetChildAlongAxis(axisX, 1, GetLocalY(0f));
            SetChildAlongAxis(axisY, 0, GetLocalX(0f));
            SetChildAlongAxis(axisY, 1, GetLocalY(GetLimitsY()[1]));

            //Position ticks
            foreach (var tick in GetTicks())
            {
                SetPlotElementPos(tick.GetComponent<PlotPoint>());
            }

            foreach (var element in GetDataElements())
            {
                // Children marked to ignore layout are left where they are.
                if (element.gameObject == null || element.gameObject.GetComponent<LayoutElement>()?.ignoreLayout == true)
                    continue;

                var rt = element.gameObject.GetComponent<RectTransform>();

                switch (element)
                {
                    // A horizontal line starts at min_x and is shifted by its pivot so it centres
                    // on Value. A vertical line starts at the top of the data range, max_y.
                    case PlotPoint pp:
                        SetPlotElementPos(pp);
                        break;
                    case PlotLine pl:
                        if (pl.Axis == RectTransform.Axis.Horizontal)
                        {
                            var height = LayoutUtility.GetPreferredHeight(rt);
                            SetChildAlongAxis(rt, 0, GetLocalX(min_x));
                            SetChildAlongAxis(rt, 1, GetLocalY(pl.Value) - rt.pivot.y * height);
                        }
                        else if (pl.Axis == RectTransform.Axis.Vertical)
                        {
                            var width = LayoutUtility.GetPreferredWidth(rt);
                            SetChildAlongAxis(rt, 0, GetLocalX(pl.Value) - rt.pivot.x * width);
                            SetChildAlongAxis(rt, 1, GetLocalY(max_y));
                        }
                        break;
                    // An area is clipped at the upper limits only, and the subclass is told when
                    // clipping happens. With an upper x limit of 11 and XMax 15,
                    // SetLimitedRight(true) is called and the width ends at GetLocalX(11).
                    case PlotArea pa:
                        var limitsX = GetLimitsX();
                        var limitsY = GetLimitsY();

                        pa.SetLimitedRight(pa.XMax.Value > limitsX[1]);
                        pa.SetLimitedTop(pa.YMax.Value > limitsY[1]);

                        var areaLeft = GetLocalX(pa.XMin.Value);
                        // Y grows downward in layout space, so the top edge areaTop is the start and
                        // areaHeight runs down to YMin.
                        var areaWidth = GetLocalX(Math.Min(limitsX[1], pa.XMax.Value)) - areaLeft;
                        var areaTop = GetLocalY(Math.Min(limitsY[1], pa.YMax.Value));
                        var areaHeight = GetLocalY(pa.YMin.Value) - areaTop;

                        SetChildAlongAxis(rt, 0, areaLeft, areaWidth);
                        SetChildAlongAxis(rt, 1, areaTop, areaHeight);

                        break;
                }
            }
        }

        /// <summary>
        /// Shifts the rect so its pivot lands on the coordinate. With pivot (0.5, 0.5) and width
        /// 20, the left edge sits 10 px left of the point. Y uses 1 - pivot because layout y counts
        /// down from the top.
        /// </summary>
        private void SetPlotElementPos(PlotPoint e)
        {
            var rt = e.RectTransform;
            var width = LayoutUtility.GetPreferredWidth(rt);
            var height = LayoutUtility.GetPreferredHeight(rt);
            SetChildAlongAxis(rt, 0, GetLocalX(e.Coordinates.x) - rt.pivot.x * width, width);
            SetChildAlongAxis(rt, 1, GetLocalY(e.Coordinates.y) - (1 - rt.pivot.y) * height, height);
        }

        public override void SetLayoutVertical()
        {
        }

        //
        // Public utility methods
        //

        public void RefreshPositions()
        {
            // Marks the layout for rebuild, so the calculate and set passes run again on the next
            // layout update.
            SetDirty();
        }

        public void SetAxisTitle(RectTransform.Axis axis, string text)
        {
            TMP_Text axisText = axis == RectTransform.Axis.Horizontal ? axisXLabel : axisYLabel;
            axisText.SetTextSafe(text);
        }

        /// <summary>
        /// Passing null turns off the override so the limit comes from the data again. The stored
        /// Value becomes 0.
        /// </summary>
        public void SetAxisMin(RectTransform.Axis axis, float? value)
        {
            var limit = axis == RectTransform.Axis.Horizontal ? minX : minY;
            limit.Override = value != null;
            limit.Value = value.GetValueOrDefault();
        }

        public void SetAxisMax(RectTransform.Axis axis, float? value)
        {
            var limit = axis == RectTransform.Axis.Horizontal ? maxX : maxY;
            limit.Override = value != null;
            limit.Value = value.GetValueOrDefault();
        }

        public Vector4 GetLimits()
        {
            return new Vector4(min_x, min_y, max_x, max_y);
        }

        public void Clear()
        {
            // Destroys the objects immediately, which also works in edit mode, so a later
            // GetDataElements in the same frame no longer sees them.
            GetDataElements().ForEach(e => DestroyImmediate(e.gameObject));
        }

        public void Clear<T>() where T : IPlotElement
        {
            GetDataElements().OfType<T>().ForEach(e => DestroyImmediate(e.gameObject));
        }

        public PlotPoint AddPoint(float x, float y, GameObject go)
        {
            var pp = go.SecureComponent<PlotPoint>();
            pp.Coordinates = new Vector2(x, y);

            AddElement(pp);

            return pp;
        }

        public PlotLine AddLine(RectTransform.Axis axis, float value, Color lineColor, string textBelow, string textAbove)
        {
            // The line is parented before its properties are set. It is positioned on the next
            // layout pass.
            var pl = Instantiate(plotLinePrefab);

            AddElement(pl);

            pl.Axis = axis;
            pl.Value = value;
            pl.TextAbove = textAbove;
            pl.TextBelow = textBelow;
            pl.SecureComponent<UILineRenderer>().color = lineColor;

            return pl;
        }

        public void AddElement(IPlotElement e)
        {
            // Passing false keeps the child's local values rather than its world position. The
            // next layout pass positions it.
            e.gameObject.transform.SetParent(transform, false);
        }

        public IEnumerable<T> GetPlotElements<T>() where T : IPlotElement
        {
            return GetDataElements().OfType<T>();
        }

        public void DestroyElement(IPlotElement e)
        {
            if(e != null && e.gameObject != null)
            {
                // Destroy is deferred to the end of the frame, unlike the immediate destruction in
                // Clear.
                Destroy(e.gameObject);
            }
        }

        public void DestroyElements(IEnumerable<IPlotElement> elements)
        {
            foreach(var e in elements)
            {
                DestroyElement(e);
            }
        }

        public void DestroyElements<T>() where T : IPlotElement
        {
            DestroyElements(GetPlotElements<T>().Cast<IPlotElement>());
        }

        //
        // Private utility methods
        //

        private Vector2 GetLimitsX()
        {
            return new Vector2(min_x * EXTRA_PLOT_FACTOR, max_x * EXTRA_PLOT_FACTOR);
        }

        private float GetLocalX(float x)
        {
            var lim = GetLimitsX();
            // Example: limits 0 to 11, paddingLeft 40, workingWidth 500. Then x 5.5 maps to 0.5,
            // which gives 40 + 250 = 290.
            var valBetweenZeroAndMax = (x - lim[0]) / (lim[1] - lim[0]);
            return paddingLeft + (valBetweenZeroAndMax * workingWidth);
        }

        private Vector2 GetLimitsY()
        {
            return new Vector2(min_y * EXTRA_PLOT_FACTOR, max_y * EXTRA_PLOT_FACTOR);
        }

        private float GetLocalY(float y)
        {
            var lim = GetLimitsY();
            var valBetweenZeroAndMax = (y - lim[0]) / (lim[1] - lim[0]);
            // The result is inverted because layout y grows downward. With a rect height of 300,
            // paddingBottom 30 and workingHeight 250, the top limit maps to 300 - 30 - 250 = 20.
            return rectTransform.rect.height - paddingBottom - (valBetweenZeroAndMax * workingHeight);
        }

        private IEnumerable<IPlotElement> GetDataElements()
        {
            // The result is materialized as a list so callers can destroy elements while
            // iterating. Ticks are absent because they ignore layout.
            return rectChildren
                .Where(rt => rt != null && rt.gameObject != null)
                .Select(r => r.gameObject.GetSubclassComponent<IPlotElement>())
                .Where(c => c != null)
                .ToList();
        }

        private IEnumerable<PlotTick> GetTicks()
        {
            // Returns every child tick, hidden ones included, which serves as the reuse pool.
            return transform.GetChildren<PlotTick>().ToList();
        }

        private IEnumerable<PlotTick> GetTicks(RectTransform.Axis axis)
        {
            return GetTicks().Where(t => t.Axis == axis);
        }
    }
}

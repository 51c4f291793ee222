/*
 * Keeps an arrow line inside a plot area. SetEnds stores the bounding box of two data points as
 * the area's Min and Max. It then puts the line's two points on opposite corners of a unit box, so
 * the line runs from the back end to the front end.
 */
using System;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace SytaRen.Plot
{
    public class ArrowArea : PlotArea
    {
        [SerializeField] private UILineRenderer line;

        /// <summary>
        /// The getter reads only the left inset, which matches the other three sides only when the
        /// value was set through this property.
        /// </summary>
        public float Padding
        {
            get
            {
                return line.rectTransform.offsetMin.x;
            }
            set
            {
                // The line rect is inset by the same amount on all four sides, so a padding of 5
                // shrinks it by 10 in each dimension.
                line.rectTransform.offsetMin = new Vector2(value, value);
                line.rectTransform.offsetMax = new Vector2(-value, -value);
            }
        }

        private void Start()
        {
        }

        private void Update()
        {
        }

        public void SetColor(Color color)
        {
            line.color = color;
        }

        public UILineRenderer GetLine()
        {
            return line;
        }

        /// <summary>
        /// The two ends may come in any order on either axis. Min takes the smaller coordinate on
        /// each axis and Max the larger. The line's Points list needs at least two entries.
        /// </summary>
        public void SetEnds(Vector2 back, Vector2 front)
        {
            Min = new Vector2(Mathf.Min(back.x, front.x), Mathf.Min(back.y, front.y));
            Max = new Vector2(Mathf.Max(back.x, front.x), Mathf.Max(back.y, front.y));

            var xIsAscending = front.x > back.x;
            var yIsAscending = front.y > back.y;

            // For back (2,5) and front (4,1), x ascends and y does not. So Points[0] is (0,1) and
            // Points[1] is (1,0), a line from top-left to bottom-right. When the ends are equal on
            // an axis, both points get 0 on that axis.
            line.Points[0] = new Vector2(Convert.ToSingle(!xIsAscending), Convert.ToSingle(!yIsAscending));
            line.Points[1] = new Vector2(Convert.ToSingle(xIsAscending), Convert.ToSingle(yIsAscending));
        }

        public override void SetLimitedRight(bool isLimited)
        {
        }

        public override void SetLimitedTop(bool isLimited)
        {
        }
    }
}

/*
 * Represents one graph column: a title, a main bar with its value label, a fraction bar and a list
 * of dots, one per plot. Columns are created through the nested factory from a prefab resource via
 * the DI container, which also injects the Culture used to format labels. Each value or maximum
 * setter reruns UpdateGraphLabels. That method sizes the bars as fractions of their maximum,
 * places every dot at value over dot maximum, and picks label alignment from the available height.
 * Maxima come from outside, because MultiGraph works them out across all columns.
 */
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenject;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
    public class MultiGraphPoint : MonoBehaviour
    {
        private static readonly string dotPrefab = "Instantiate/General/MultiGraphDot";

        public class Factory : PlaceholderFactory<MultiGraphPoint>
        {
            /// <summary>
            /// Loads the column prefab through the container, so injected members such as Culture
            /// are filled in.
            /// </summary>
            public class Custom : IFactory<MultiGraphPoint>
            {
                [Inject]
                public DiContainer Container { private get; set; }

                public MultiGraphPoint Create()
                {
                    return Container.InstantiatePrefabResourceForComponent<MultiGraphPoint>("Instantiate/General/MultiGraphPoint");
                }
            }
        }

        [SerializeField]
        private TMP_Text title = null;
        [SerializeField]
        private RectTransform plotArea = null;
        [SerializeField]
        private Image barImage = null;
        [SerializeField]
        private TMP_Text barLabel = null;
        [SerializeField]
        private Image barFractionImage = null;
        [SerializeField]
        private TMP_Text barFractionLabel = null;

        /// <summary>
        /// The share of the fraction bar, used directly as its anchor height. See SetBarFraction
        /// for when it shows.
        /// </summary>
        private float barFraction = 0;
        private float barFloat;
        private float barMax;
        private float dotMax;
        private List<MultiGraphDot> dots;

        [Inject]
        public CultureInfo Culture { private get; set; }

        /// <summary>
        /// Resets the fraction before any setter runs. barMax and dotMax start at 0, so no layout
        /// happens until a maximum above zero is set.
        /// </summary>
        private void Awake()
        {
            dots = new List<MultiGraphDot>();
            SetBarFraction(0);
        }

        public float GetBarValue()
        {
            return barFloat;
        }

        public void SetBarValue(float value)
        {
            barFloat = value;
            UpdateGraphLabels();
        }

        /// <summary>
        /// A missing dot is created with the given colour. For an existing dot the colour argument
        /// is ignored and only the value changes.
        /// </summary>
        public void SetDotValue(int index, float value, Color color)
        {
            if (dots.Count <= index) CreateDot(index, color);
            dots[index].SetValue(value, Culture);
            UpdateGraphLabels();
        }

        /// <summary>
        /// Returns 0 for an index past the last dot, so a maximum taken over plots this column
        /// lacks still works.
        /// </summary>
        public float GetDotValue(int index)
        {
            if (dots.Count > index)
            {
                return dots[index].GetValue();
            }
            else return 0;
        }

        public IEnumerable<float> GetDotValues()
        {
            return dots.Select(d => d.GetValue());
        }

        public void SetBarMax(float barMax)
        {
            this.barMax = barMax;
            UpdateGraphLabels();
        }

        public void SetDotMax(float dotMax)
        {
            this.dotMax = dotMax;
            UpdateGraphLabels();
        }

        public void SetTitle(string text)
        {
            title.text = text;
        }

        /// <summary>
        /// A null action is ignored. Each call adds another listener, and a title without a Button
        /// only logs a warning.
        /// </summary>
        public void SetOnClickTitle(Action onClick)
        {
            if (onClick != null)
            {
                Button button = title.GetComponent<Button>();
                if (button == null)
                {
                    Debug.LogWarningFormat("Tried to set onClick on component without a Button");
                    return;
                }
                button.onClick.AddListener(onClick.Invoke);
            }
        }

        /// <summary>
        /// The index must exist, or the list indexer throws.
        /// </summary>
        public RectTransform GetDotRect(int index)
        {
            return dots[index].GetComponent<RectTransform>();
        }

        /// <summary>
        /// 0 is the main bar and 1 the fraction bar. The label is hidden along with each bar.
        /// </summary>
        public void ToggleBar(int index, bool newValue)
        {
            if (index == 0)
            {
                barImage.gameObject.SetActive(newValue);
                barLabel.gameObject.SetActive(newValue);
            }
            else if (index == 1)
            {
                barFractionImage.gameObject.SetActive(newValue);
                barFractionLabel.gameObject.SetActive(newValue);
            }
        }

        public void ToggleDot(int index, bool newValue)
        {
            dots[index].gameObject.SetActive(newValue);
        }

        public bool IsBarToggled(int index)
        {
            if (index == 0)
            {
                return barImage.gameObject.activeSelf;
            }
            else if (index == 1)
            {
                return barFractionImage.gameObject.activeSelf;
            }
            else return false;
        }

        public bool IsDotToggled(int index)
        {
            return dots[index].gameObject.activeSelf;
        }

        public int GetDotCount()
        {
            return dots.Count;
        }

        /// <summary>
        /// Only stores the value. It appears when another setter runs UpdateGraphLabels, as
        /// SetBarMax does right after it in InstantiateDataPoint.
        /// </summary>
        public void SetBarFraction(float fraction)
        {
            this.barFraction = fraction;
        }

        private void CreateDot(int index, Color color)
        {
            // Each dot is a fresh copy of the resource prefab, placed under this column's plot
            // area.
            var newDot = Instantiate(Resources.Load<MultiGraphDot>(dotPrefab));
            newDot.transform.SetParent(plotArea.transform, false);
            newDot.SetColorTint(color);
            dots.Set(index, newDot);
        }

        private void UpdateGraphLabels()
        {
            if (barMax > 0)
            {
                RectTransform barTransform = barImage.GetComponent<RectTransform>();
                // The ratio becomes the bar's top anchor. For example, 30 with a maximum of 60
                // gives 0.5, and with a parent 200 high the bar is 100 tall.
                float newMax = barFloat / barMax;
                float barHeight = barTransform.transform.parent.gameObject.Size().y * newMax;
                float barLabelHeight = barLabel.MeasureText("X", true).Height;
                float barFractionLabelHeight = barFractionLabel.MeasureText("X", true).Height;
                barTransform.anchorMax = new Vector2(barTransform.anchorMax.x, newMax);
                barLabel.text = barFloat.ToLocalString(1, Culture, true);
                // The value label sits at the top, inside the bar, when the bar is taller than one
                // line of text measured with "X"; otherwise it drops to the bottom.
                if (barHeight > barLabelHeight)
                {
                    barLabel.alignment = TextAlignmentOptions.Top;
                }
                else
                {
                    barLabel.alignment = TextAlignmentOptions.Bottom;
                }
                RectTransform fractionBarTransform = barFractionImage.GetComponent<RectTransform>();
                fractionBarTransform.anchorMax = new Vector2(fractionBarTransform.anchorMax.x, barFraction);
                // A percentage rounded to whole numbers: 0.25 shows "25%". A fraction that rounds
                // to "0" shows no label.
                string fractionString = (barFraction * 100).ToLocalString(0, Culture, false);
                if (fractionString != "0")
                {
                    barFractionLabel.text = string.Format("{0}%", fractionString);
                }
                else
                {
                    barFractionLabel.text = string.Empty;
                }
                // When the bar cannot hold both labels, the fraction label is anchored at x 1 and
                // aligned bottom-left. Otherwise it fills its parent and sits at the bottom.
                if (barHeight < barLabelHeight + barFractionLabelHeight)
                {
                    barFractionLabel.rectTransform.SetAnchorX(1);
                    barFractionLabel.alignment = TextAlignmentOptions.BottomLeft;
                }
                else
                {
                    barFractionLabel.rectTransform.anchorMin = Vector2.zero;
                    barFractionLabel.rectTransform.anchorMax = Vector2.one;
                    barFractionLabel.alignment = TextAlignmentOptions.Bottom;
                }
            }

            if (dotMax > 0)
            {
                foreach (MultiGraphDot dot in dots)
                {
                    RectTransform transform = dot.GetComponent<RectTransform>();
                    // Both vertical anchors take the same ratio, pinning the dot's height. For
                    // example, 45 with a dot maximum of 90 puts it halfway up. Hidden dots are
                    // positioned too.
                    transform.anchorMin = new Vector2(transform.anchorMin.x, dot.GetValue() / dotMax);
                    transform.anchorMax = new Vector2(
                            transform.anchorMax.x,
                            dot.GetValue() / dotMax);
                }
            }
        }
    }
}

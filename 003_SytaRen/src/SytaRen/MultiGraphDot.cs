/*
 * Holds one plotted value for a graph column, shows it on a label with one decimal place, and
 * tints both the dot and its label in the series colour.
 */
using SytaRen.Extensions;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
    public class MultiGraphDot : MonoBehaviour
    {
        [SerializeField]
        private Image dot = null;
        [SerializeField]
        private TMP_Text label = null;

        private float value = 0;

        private void Start()
        {

        }

        private void Update()
        {

        }

        public float GetValue()
        {
            return this.value;
        }

        /// <summary>
        /// The label is formatted with the supplied culture. The parent column positions the dot
        /// from GetValue.
        /// </summary>
        public void SetValue(float value, CultureInfo culture)
        {
            this.value = value;
            this.label.text = value.ToLocalString(1, culture, false);
        }

        public void SetColorTint(Color color)
        {
            this.dot.color = color;
            this.label.color = color;
        }

        public Color GetColorTint()
        {
            return this.dot.color;
        }

        public TMP_Text GetLabel()
        {
            return this.label;
        }
    }
}

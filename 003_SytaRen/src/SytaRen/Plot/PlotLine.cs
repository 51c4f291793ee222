/*
 * Draws a straight marker at one value along either the horizontal or vertical axis, with two
 * optional labels placed on opposite sides of it. Each Update compares Value and Axis with cached
 * copies and, when either differs, asks the parent PlotLayout to refresh positions. The Axis
 * setter and OnEnable re-anchor both labels for the current orientation. For bounds, a horizontal
 * line reports only a Y extent and a vertical line only an X extent.
 */
using UnityEngine;
using SytaRen.Extensions;

namespace SytaRen.Plot
{
	[ExecuteInEditMode]
	public class PlotLine : MonoBehaviour, IPlotElement
	{
		[SerializeField]
		private TMPro.TMP_Text labelBelow = null;
		[SerializeField]
		private TMPro.TMP_Text labelAbove = null;

		public	TMPro.TMP_Text	LabelBelow	=> labelBelow;
		public	TMPro.TMP_Text	LabelAbove	=> labelAbove;

		[SerializeField]
		private RectTransform.Axis axis = RectTransform.Axis.Horizontal;

		public	RectTransform.Axis Axis
		{
			get => axis;
			set
			{
				axis = value;
				UpdateLabelPos(value);
			}
		}

		/// <summary>
		/// Starts equal to the axis field default, so a line serialized as Horizontal causes no
		/// refresh until its axis changes.
		/// </summary>
		private RectTransform.Axis prevAxis = RectTransform.Axis.Horizontal;

		[SerializeField]
		private float value = 1;

		public	float	Value
		{
			get => this.value;
			set => this.value = value;
		}

		/// <summary>
		/// Starts at 1 like value, so a serialized value of, say, 3 differs and triggers a refresh
		/// on the first Update.
		/// </summary>
		private float prevValue = 1;

		public	string	TextBelow
		{
			// Returns null when no label is assigned, and the setter then does nothing.
			get => labelBelow?.text;
			set => labelBelow?.SetTextSafe(value);
		}

		public	string	TextAbove
		{
			get => labelAbove?.text;
			set => labelAbove?.SetTextSafe(value);
		}
	
		//////////////////////////////////////////

		private void Update()
		{
			// Exact float comparison, so any change at all, however small, counts.
			if (!value.Equals(prevValue) || !prevAxis.Equals(axis))
			{
				PlotLayout plotLayout = GetComponentInParent<PlotLayout>();

				if (plotLayout != null)
				{
					plotLayout.RefreshPositions();

					// The caches are only updated once a layout was found, so without a PlotLayout
					// ancestor the check repeats every frame.
					prevAxis = axis;

					prevValue = value;
				}
			}
		}
		
		//////////////////////////////////////////

		void OnEnable()
		{
			UpdateLabelPos(Axis);
		}

		//////////////////////////////////////////

		public	float?	XMin		=> Axis == RectTransform.Axis.Vertical ? (float?)Value : null;
		/// <summary>
		/// With XMin, YMin and YMax: a horizontal line at Value 2 reports YMin = YMax = 2 and null
		/// X bounds, so it only widens the Y range.
		/// </summary>
		public	float?	XMax		=> Axis == RectTransform.Axis.Vertical ? (float?)Value : null;
		public	float?	YMin		=> Axis == RectTransform.Axis.Horizontal ? (float?)Value : null;
		public	float?	YMax		=> Axis == RectTransform.Axis.Horizontal ? (float?)Value : null;

		public	bool	IgnoreForBounds { get; set; }

		//////////////////////////////////////////

		private	void	UpdateLabelPos(RectTransform.Axis newAxis)
		{
			if (labelBelow != null)
			{
				// Horizontal: the label stretches along the bottom edge with its pivot at its top,
				// so it hangs below, with 5 units of left and top margin.
				if (newAxis == RectTransform.Axis.Horizontal)
				{
					labelBelow.rectTransform.anchorMin = new Vector2(0f, 0f);
					labelBelow.rectTransform.anchorMax = new Vector2(1f, 0f);
					labelBelow.rectTransform.pivot = new Vector2(.5f, 1f);
					labelBelow.alignment = TMPro.TextAlignmentOptions.TopLeft;
					labelBelow.margin = new Vector4(5, 5, 0, 0);
				}
				else
				{
					// Vertical: the label stretches up the left edge with a top-right pivot, so
					// its right-aligned text sits left of the line.
					labelBelow.rectTransform.anchorMin = new Vector2(0f, 0f);
					labelBelow.rectTransform.anchorMax = new Vector2(0f, 1f);
					labelBelow.rectTransform.pivot = new Vector2(1f, 1f);
					labelBelow.alignment = TMPro.TextAlignmentOptions.TopRight;
					labelBelow.margin = new Vector4(0, 5, 5, 0);
				}

				labelBelow.enableWordWrapping = false;
				// Only the lower-left offset is zeroed; offsetMax keeps whatever it had.
				labelBelow.rectTransform.offsetMin = Vector2.zero;
			}

			if (labelAbove != null)
			{
				labelAbove.overflowMode = TMPro.TextOverflowModes.Overflow;

				// Horizontal: anchored to the top edge with a bottom pivot, so the text sits above
				// the line.
				if (newAxis == RectTransform.Axis.Horizontal)
				{
					labelAbove.rectTransform.anchorMin = new Vector2(0f, 1f);
					labelAbove.rectTransform.anchorMax = new Vector2(1f, 1f);
					labelAbove.rectTransform.pivot = new Vector2(.5f, 0f);
					labelAbove.alignment = TMPro.TextAlignmentOptions.BottomLeft;
					labelAbove.margin = new Vector4(5, 0, 0, 5);
				}
				else
				{
					// Vertical: anchored to the right edge with a top-left pivot, so the text sits
					// to the right of the line.
					labelAbove.rectTransform.anchorMin = new Vector2(1f, 0f);
					labelAbove.rectTransform.anchorMax = new Vector2(1f, 1f);
					labelAbove.rectTransform.pivot = new Vector2(0f, 1f);
					labelAbove.alignment = TMPro.TextAlignmentOptions.TopLeft;
					labelAbove.margin = new Vector4(5, 5, 0, 0);
				}

				labelAbove.enableWordWrapping = false;
				labelAbove.rectTransform.offsetMin = Vector2.zero;
			}
		}
	}
}

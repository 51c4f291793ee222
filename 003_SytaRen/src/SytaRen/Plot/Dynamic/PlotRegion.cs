/*
 * A labelled rectangle in plot space with get-only properties, given by corners Min and Max, plus
 * a description and an IgnoreBounds flag; the float constructor packs x and y limits into those
 * vectors.
 */
using UnityEngine;

namespace SytaRen.Plot.Dynamic
{
	public struct PlotRegion
	{
		public Vector2 Min { get; }

		public Vector2 Max { get; }

		public bool IgnoreBounds { get; }

		public string Text { get; }

		public string Description { get; }

		public PlotRegion(float xMin, float xMax, float yMin, float yMax, string text, string desc, bool ignoreBounds = false)
			: this(text, desc, new Vector2(xMin, yMin), new Vector2(xMax, yMax), ignoreBounds)
		{
		}

		public PlotRegion(string text, string desc, Vector2 min, Vector2 max, bool ignoreBounds = false)
		{
			Text = text;
			Description = desc;
			Min = min;
			Max = max;
			IgnoreBounds = ignoreBounds;
		}
	}
}

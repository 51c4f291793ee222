/*
 * Bundles a titled, described plot setup: the properties for the x and y axes and regions copied
 * from the params array into a new list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Plot.Dynamic
{
	public class PlotScenario<T>
	{
		public string Title { get; set; }

		public string Description { get; set; }

		public PlotProperty<T> PropertyX { get; set; }

		public PlotProperty<T> PropertyY { get; set; }

		public List<PlotRegion> Regions { get; set; }

		public PlotScenario(string title, string desc, PlotProperty<T> propX, PlotProperty<T> propY, params PlotRegion[] regions)
		{
			Title = title;
			Description = desc;
			PropertyX = propX;
			PropertyY = propY;
			Regions = regions.ToList();
		}
	}
}

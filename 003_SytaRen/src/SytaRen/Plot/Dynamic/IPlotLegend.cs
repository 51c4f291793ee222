using SytaRen.Plot.Filter;
using System.Collections.Generic;

namespace SytaRen.Plot.Dynamic
{
	/// <summary>
	/// The legend of a plot: a filter that also shows which of its entries are in the plotted data.
	/// </summary>
	public interface IPlotLegend<T> : IPlotFilter<T>
	{
		void Clear();

		void ShowOnly(IEnumerable<T> data);
	}
}

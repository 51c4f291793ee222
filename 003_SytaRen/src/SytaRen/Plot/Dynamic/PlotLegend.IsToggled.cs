using System.Linq;

namespace SytaRen.Plot.Dynamic
{
	public partial class PlotLegend<T, V>
	{
		/// <summary>
		/// A record is toggled when any of its values is toggled, as in GetToggledData.
		/// </summary>
		public bool IsToggled(T t)
		{
			return _mapping(t).Any(v => IsToggled(v));
		}
	}
}

using System;

namespace SytaRen.Plot.Dynamic
{
	public partial class PlotSubProperty<T, V>
	{
		/// <summary>
		/// A record is mapped by selecting its sub-value and mapping that: subMapper(selector(t)).
		/// </summary>
		public PlotSubProperty(string text, Func<T, V> selector, Func<V, float?> subMapper)
			: base(text, t => subMapper(selector(t)))
		{
			SubMapper = subMapper;
		}
	}
}

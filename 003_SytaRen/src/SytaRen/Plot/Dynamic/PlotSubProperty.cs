/*
 * Adds to a plot property a get-only mapper from V to float?.
 */
using System;

namespace SytaRen.Plot.Dynamic
{
	public partial class PlotSubProperty<T, V> : PlotProperty<T>
	{
		public Func<V, float?> SubMapper { get; }
	}
}

namespace SytaRen.Plot.Dynamic
{
	/// <summary>
	/// A legend whose entries are values of type V taken from the plotted elements.
	/// </summary>
	public interface IPlotSubLegend<T, V> : IPlotLegend<T>
	{
	}
}

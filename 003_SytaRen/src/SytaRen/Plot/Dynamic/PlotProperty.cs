/*
 * Pairs a label with a function mapping an item to an optional float.
 */
namespace SytaRen.Plot.Dynamic
{
	public class PlotProperty<T>
	{
		public delegate float? PropertyMapper(T t);

		public string Text { get; private set; }

		public PropertyMapper Mapping { get; private set; }

		public PlotProperty(string text, PropertyMapper func)
		{
			Text = text;
			Mapping = func;
		}
	}
}

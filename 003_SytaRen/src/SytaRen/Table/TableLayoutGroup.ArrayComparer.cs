using System.Collections.Generic;

namespace SytaRen.Table
{
	public partial class TableLayoutGroup
	{
		public partial class ArrayComparer<T>
		{
			/// <summary>
			/// Arrays are equal when they have the same length and equal elements at each index,
			/// so two cells with the same row and column find the same entry.
			/// </summary>
			public bool Equals(T[] x, T[] y)
			{
				if (x.Length != y.Length)
				{
					return false;
				}
				for (int i = 0; i < x.Length; i++)
				{
					if (!EqualityComparer<T>.Default.Equals(x[i], y[i]))
					{
						return false;
					}
				}
				return true;
			}
		}
	}
}

/*
 * Stores curValue into field, or the generator's value when curValue is null, and returns what was
 * stored.
 */
using System;

namespace SytaRen.Utilities
{
	public static class MetaUtils
	{
		public static T LazyIn<T>(T curValue, out T field, Func<T> generator)
		{
			if (curValue == null)
				field = generator();
			else
				field = curValue;
			return field;
		}
	}
}

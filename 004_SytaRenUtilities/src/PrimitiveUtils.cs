/*
 * Primitive helpers for splitting a trailing integer off text, lenient number and enum parsing,
 * inclusive integer ranges, dividing a span into bins, and rendering a second count as text such
 * as "1 hour 5 minutes". The time formatter splits the seconds with DivRem into four parts. It
 * then decides which day, hour, minute and second parts to show, adjusts that choice to the
 * minParts and maxParts limits, and joins the labelled parts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities
{
	public static class PrimitiveUtils
	{
		/// <summary>
		/// An empty string throws on the last-character check. For example "Item12" reversed is
		/// "21metI", the first non-digit sits at 2, and the result is text "Item" with number 12.
		/// </summary>
		public static KeyValuePair<string, int?> SeparateTrailingInt(string str)
		{
			if (!char.IsDigit(str[str.Length - 1])) return new KeyValuePair<string, int?>(str, null);

			int trailingIndex = str.Reverse().ToCharArray().IndexOf(c => !char.IsDigit(c));
			string text;
			int? number = null;
			if (trailingIndex > 0)
			{
				text = str.Substring(0, str.Length - trailingIndex);
				var numberStr = str.Substring(str.Length - trailingIndex);
				number = int.Parse(numberStr);
			}
			else text = str;
			return new KeyValuePair<string, int?>(text, number);
		}

		/// <summary>
		/// Empty input, an unparsable piece or an overflowing number all give an empty array. Empty
		/// pieces, such as the middle of "1,,2", are skipped.
		/// </summary>
		public static long[] StringToLongArray(string value, char separator)
		{
			try
			{
				if (string.IsNullOrEmpty(value))
					return new long[0];
				return value.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries)
							.Select((s) => long.Parse(s)).ToArray();
			}
			catch (Exception)
			{
				return new long[0];
			}
		}
		/// <summary>
		/// Only ASCII letters and digits pass. An empty string returns true.
		/// </summary>
		public static bool IsAlphaNumeric(this string value)
		{
			foreach (char c in value)
			{
				if ((c >= 'a' && c <= 'z')
					|| (c >= 'A' && c <= 'Z')
					|| (c >= '0' && c <= '9'))
					continue;
				return false;
			}
			return true;
		}

		public static int ParseInt(string str, int defaultValue)
		{
			int result;
			if (int.TryParse(str, out result))
				return result;
			else
				return defaultValue;
		}

		/// <summary>
		/// Returns the latest of all the given dates, and first wins a tie.
		/// </summary>
		public static DateTime Max(DateTime first, params DateTime[] other)
		{
			DateTime? max = null;
			if (other.Length > 0)
			{
				max = other.Max();
				if (max > first)
					return max.Value;
			}
			return first;
		}
		/// <summary>
		/// Both ends are inclusive, so 3.Range(5) gives {3,4,5}. A last value below first gives an
		/// empty array.
		/// </summary>
		public static int[] Range(this int first, int last)
		{
			return Range((long)first, last).Select(l => (int)l).ToArray();
		}
		public static long[] Range(long first, long last)
		{
			if (last < first)
				return new long[0];

			long[] result = new long[last - first + 1];
			for (long i = 0; i < result.Length; i++)
			{
				result[i] = first + i;
			}
			return result;
		}
		/// <summary>
		/// Splits min to max into touching integer ranges. For min 0, max 10 and 2 bins the
		/// interval is 5, giving {0,5} and {6,11}, because the last end is raised by one.
		/// </summary>
		public static IEnumerable<int[]> Bin(float min, float max, int bins)
		{
			float interval = (max - min) / bins;
			for (int i = 0; i < bins; i++)
			{
				int binStart = (int)Math.Floor(min + i * interval) + 1;
				int binEnd = (int)Math.Floor(min + (i + 1) * interval);
				if (i == 0)
					binStart = (int)Math.Floor(min);
				if (i == bins - 1)
					binEnd++;
				yield return new int[] { binStart, binEnd };
			}
		}
		/// <summary>
		/// Uses the same scheme with integer division of the interval. For example 0 to 10 in 3
		/// bins uses interval 3 and gives {0,3}, {4,6} and {7,10}.
		/// </summary>
		public static IEnumerable<long[]> Bin(long min, long max, int bins)
		{
			var interval = (max - min) / bins;
			for (int i = 0; i < bins; i++)
			{
				var binStart = min + i * interval + 1;
				var binEnd = min + (i + 1) * interval;
				if (i == 0)
					binStart = min;
				if (i == bins - 1)
					binEnd++;
				yield return new long[] { binStart, binEnd };
			}
		}
		public static string TimeToText(int seconds, int maxParts = 4, int minParts = 1, bool includeTrailing = false, string delimiter = " ", string numberFormat = "0")
		{
			var labels = new[] { " day", " hour", " minute", " second" };
			return TimeToText(seconds, labels, "s", maxParts, minParts, includeTrailing, delimiter, numberFormat);
		}
		public static string TimeToText(int seconds, string[] labels, string pluralEnding = null, int maxParts = 4, int minParts = 1, bool includeTrailing = false, string delimiter = " ", string numberFormat = "0")
		{
			var values = new int[4];
			// Splits out days, hours, minutes and then seconds, each step leaving the remainder in
			// seconds. For example 90061 gives 1, 1, 1 and 1.
			values[0] = DivRem(seconds, 3600 * 24, out seconds);
			values[1] = DivRem(seconds, 3600, out seconds);
			values[2] = DivRem(seconds, 60, out seconds);
			values[3] = seconds;

			var selectedParts = values.Select((n) => n > 0).ToArray();
			// Also selects every part after the largest non-zero one, so zero minutes between
			// hours and seconds still show.
			if (includeTrailing)
			{
				int firstNonZeroPart = selectedParts.IndexOf(b => b);
				if (firstNonZeroPart >= 0)
				{
					Range(firstNonZeroPart, selectedParts.Length - 1).ForEach((i) =>
								  {
									  selectedParts[i] = true;
								  });
				}
			}

			// Unselected parts are added from the seconds end until minParts is reached, and
			// selected parts are dropped from the smallest end until maxParts holds. Zero seconds
			// with minParts 1 therefore gives "0 seconds".
			while (selectedParts.Count(b => b) < minParts)
			{
				var selectedJ = selectedParts.LastIndexOf(b => !b);
				selectedParts[selectedJ] = true;
			}
			while (selectedParts.Count(b => b) > maxParts)
			{
				var selectedJ = selectedParts.LastIndexOf(b => b);
				selectedParts[selectedJ] = false;
			}


			var texts = new List<string>();
			for (int i = 0; i < values.Length; i++)
			{
				if (!selectedParts[i]) continue;
				// The plural ending goes on every value except 1, and is left off entirely when
				// pluralEnding is null.
				var text = string.Format("{0:" + numberFormat + "}{1}{2}", values[i], labels[i], values[i] == 1 || pluralEnding == null ? string.Empty : pluralEnding);
				texts.Add(text);
			}
			return texts.BuildString(delimiter);
		}

		/// <summary>
		/// Truncates toward zero like C# / and %, so a negative dividend gives a negative
		/// remainder.
		/// </summary>
		public static int DivRem(int dividend, int divisor, out int remainder)
		{
			remainder = dividend % divisor;
			return dividend / divisor;
		}
		public static bool Approx(float first, float second, float threshold)
		{
			return Math.Abs(first - second) <= threshold;
		}
		/// <summary>
		/// Returns null for strings Enum.Parse rejects. A null string throws ArgumentNullException,
		/// which derives from ArgumentException, so it also gives null.
		/// </summary>
		public static T? ParseEnum<T>(string stringValue) where T : struct
		{
			try
			{
				return (T)Enum.Parse(typeof(T), stringValue);
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
		/// <summary>
		/// Numbers that match no member are still converted, not rejected.
		/// </summary>
		public static T ParseEnum<T>(int number) where T : struct
		{
			return (T)Enum.ToObject(typeof(T), number);
		}
		public static IEnumerable<T> ParseEnums<T>(IEnumerable<int> numbers) where T : struct
		{
			return numbers.Select(ParseEnum<T>);
		}
	}
}

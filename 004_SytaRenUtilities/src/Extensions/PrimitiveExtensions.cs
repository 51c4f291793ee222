using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Utilities.Extensions
{
	public static class PrimitiveExtensions
    {
        public static bool IsConsonant(this char @char)
        {
            // Matching uses the current culture ignoring case, so results can vary by thread
            // culture.
            return "bcćdfghjklmnpqrstvwxzð".IndexOf(@char.ToString(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static bool IsVowel(this char @char)
        {
            return "aäáéeiíoóöuüúyýæøå".IndexOf(@char.ToString(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static bool IsLetter(this char @char)
        {
            return @char.IsVowel() || @char.IsConsonant();
        }

		public static string TrimStart( this string target, string trimString )
		{
			string result = target;
			// Removes repeated prefixes: "abab x" trimmed by "ab" gives " x". An empty trimString
			// would loop forever, so it is skipped.
			while( !string.IsNullOrEmpty( trimString ) && result.StartsWith( trimString ) )
				result = result.Substring( trimString.Length );

			return result;
		}

		public static string TrimEnd( this string target, string trimString )
		{
			string result = target;
			while( !string.IsNullOrEmpty( trimString ) && result.EndsWith( trimString ) )
				result = result.Substring(0, result.Length - trimString.Length );

			return result;
		}

		public static bool StartsWithAny( this string str, params string[] beginnings ){
			return beginnings != null && beginnings.Any( e => str.StartsWith( e ));
		}

		public static bool EndsWithAny( this string str, params string[] endings ){
			return endings != null && endings.Any( e => str.EndsWith( e ));
		}

		public static string RemoveWhitespace( this string str ){
			return Regex.Replace( str, @"\s+", "");
		}

		public static string Truncate( this string str, int maxLength ){
			if( str == null ){
				return null;
			}
			if( str.Length <= maxLength ){
				return str;
			}
			return str.Substring(0,maxLength);
		}

		public static string ToPascalCase( this string str ){
			return str.ToTitleCase().Replace(" ","");
		}

		public static string ToTitleCase( this string str ){
			// Uppercases the first character of the string and every character that follows
			// whitespace; other letters keep their case.
			MatchCollection matches = Regex.Matches(str, @"^\w|\s\w");
			foreach( Match m in matches ){
				// The match either is the first char or is whitespace plus a char; the last
				// position is always the char to uppercase.
				var index = m.Index+m.Length-1;
				str = str.Replace(index,char.ToUpper(str[index]));
			}
			return str;
		}

		public static string Replace( this string str, int index, char newChar )
		{
			var builder = new StringBuilder(str);
			builder.Remove(index,1);
			builder.Insert(index,newChar);
			return builder.ToString();
		}

		public static string Replace( this string str, Func<char,char> mapper )
		{
			var builder = new StringBuilder();
			foreach( var t in str ) {
				builder.Append(mapper(t));
			}
			return builder.ToString();
		}

		public static string Replace( this string str, Func<char,IEnumerable<char>> mapper )
		{
			var builder = new StringBuilder();
			foreach( var t in str ) {
				foreach( var c in mapper(t) )builder.Append(c);
			}
			return builder.ToString();
		}

		public static string Remove( this string str, Predicate<char> charsToRemove )
		{
			var builder = new StringBuilder();
			foreach( var t in str ) {
				if( !charsToRemove(t) ) builder.Append(t);
			}
			return builder.ToString();
		}

		public static bool IsInteger( this string str )
		{
			int i;
			return int.TryParse( str, out i );
		}

		/// <summary>
		/// Each index marks the last char of a piece. Example: "abcde" split after {1,3} gives
		/// "ab","cd","e". Indexes must be ascending and in range; empty pieces are dropped.
		/// </summary>
		public static string[] SplitAfter( this string str, IEnumerable<int> sequence )
		{
			var seq = sequence.ToArray();
			var list = new List<string>();
			var last = -1;
			for(int i=0; i<seq.Length; i++)
			{
				list.Add( str.Substring(last+1, seq[i]-last) );
				last = seq[i];
			}
			list.Add( str.Substring(last+1, str.Length-1-last) );
			return list.Where( s=> !s.Equals(string.Empty) ).ToArray();
		}

		public static string[] SplitAfter( this string str, Func<char,bool> predicate )
		{
			return str.SplitAfter( str.ToCharArray().IndexesOf(predicate) );
		}

		/// <summary>
		/// Clamps rather than throws when length runs past the end; startIndex at or past the end
		/// gives "".
		/// </summary>
		public static string SubstringSafe( this string str, int startIndex, int length )
		{
			if( str.Length >= startIndex + length )
			{
				return str.Substring(startIndex, length);
			}

			if( str.Length > startIndex )
			{
				return str.Substring(startIndex);
			}

			return string.Empty;
		}

		public static string Reverse( this string str )
		{
			var chars = str.ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}

		/// <summary>
		/// An empty split result yields nothing; a piece that cannot be converted to T throws
		/// during enumeration.
		/// </summary>
		public static IEnumerable<T> SplitAndConvert<T>( this string str, string splitAt )
		{
			var splitted = str.Split( new string[]{splitAt}, StringSplitOptions.RemoveEmptyEntries );
			for( int i=0; i<splitted.Length; i++ )
			{
				yield return (T)Convert.ChangeType( splitted[i], typeof(T) );
			}
		}

		public static int GetPlaceholderCount( this string str )
		{
			return Regex.Matches( str, @"{\d+}" ).Count;
		}

		public static bool HasPlaceholder( this string str )
		{
			return str.GetPlaceholderCount() > 0;
		}

		public static string ToString( this float @float, int maxDecimalDigits, IFormatProvider culture )
		{
			return ((double)@float).ToString(maxDecimalDigits,culture);
		}

		public static string ToString( this double @double, int maxDecimalDigits, IFormatProvider culture )
		{
			// Zeros are trimmed only when a decimal mark exists, so "100" keeps its zeros.
			// Example: 2.50 with 2 digits gives "2.5" and 3.00 gives "3".
			var numStr = @double.ToString("F"+maxDecimalDigits, culture);
			if( numStr.Contains(".") || numStr.Contains(",") ){
				numStr = numStr.TrimEnd('0');
			}
			return numStr.TrimEnd('.',',');
		}

		public static T[] SubArray<T>(this T[] data, int index, int length)
		{
		    T[] result = new T[length];
		    Array.Copy(data, index, result, 0, length);
		    return result;
		}

        /// <summary>
        /// Returns the given date with 'time' set to 00:00:00.000.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the start of the day.</param>
        /// <returns>DateTime with the given date with it's 'time' set to 00:00:00.000.</returns>
        public static DateTime StartOfDay( this DateTime date )
        {
            return new DateTime( date.Year, date.Month, date.Day );
        }

        /// <summary>
        /// Returns the given date with 'time' set to 23:59:59.999.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the end of the day.</param>
        /// <returns>DateTime with the given date with it's 'time' set to 23:59:59.999.</returns>
        public static DateTime EndOfDay( this DateTime date )
        {
            return new DateTime( date.Year, date.Month, date.Day, 23, 59, 59, 999 );
        }

        /// <summary>
        /// Returns the given date with 'time' set to 00:00:00.000 on the specified start of the week.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the start of the week.</param>
        /// <returns>DateTime with the first day of the specified week, with the 'time' set to 00:00:00.000.</returns>
        /// <example>
        /// If you were to use Monday as the start of the week, then the given date 1968-04-16 12:03:33 (which
        /// was a Tuesday), will result in the date: 1968-04-15 00:00:00.000.
        /// </example>
        public static DateTime StartOfWeek( this DateTime date, DayOfWeek startOfWeek )
        {
            // Adding 7 keeps the modulo non-negative when the day comes before startOfWeek in the
            // enum.
            int diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.AddDays( -1 * diff ).Date;
        }

        /// <summary>
        /// Returns the last day of the specified week, with 'time' set to 00:00:00.000.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the end of the week.</param>
        /// <returns>DateTime with the last day of the specified week, with the 'time' set to 00:00:00.000.</returns>
        /// <example>
        /// If you were to use Monday as the start of the week, and thus Sunday as the end of the week, then 
        /// the given date 1968-04-16 12:03:33 (which was a Tuesday), will result in the date: 1968-04-21 00:00:00.000.
        /// </example>
        public static DateTime EndOfWeek( this DateTime date, DayOfWeek startOfWeek )
        {
            // diff is the 1-based position of the day in its week, so 7-diff is how many days are
            // left until the week's last day.
            int diff = 1 + (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.AddDays( 7 - diff ).Date;
        }

        /// <summary>
        /// Returns the given date with 'time' set to 00:00:00.000 on the first day of the month.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the start of the month.</param>
        /// <returns>DateTime with the first day of the given date's month, with the 'time' set to 00:00:00.000.</returns>
        public static DateTime StartOfMonth( this DateTime date )
        {
            return new DateTime(date.Year,date.Month,1);
        }


        /// <summary>
        /// Returns the last day of the given date's month, with 'time' set to 00:00:00.000.
        /// </summary>
        /// <param name="date">The DateTime for which to calculate the end of the month.</param>
        /// <returns>DateTime with the last day of the given date's month, with the 'time' set to 00:00:00.000.</returns>
        public static DateTime EndOfMonth( this DateTime date )
        {
            var returnVal = date.StartOfMonth();
            returnVal = returnVal.AddMonths(1);
            return returnVal.AddDays(-1);
        }

        /// <summary>
        /// Returns the number of months that have passed between the dates.
        /// </summary>
        /// <param name="date">The base date, the return value will be the number of months relative to this date.</param>
        /// <param name="future">The future date, the return value will be the number of months relative to the base date.</param>
        /// <returns>The number of months that have passed between the dates.</returns>
        public static int MonthsUntil( this DateTime date, DateTime future )
        {
            // A month counts only once the day-of-month is reached again. Example: Jan 15 to Mar
            // 14 gives 1.
            int monthCount = (future.Year - date.Year) * 12 + future.Month - date.Month - ( future.Day < date.Day ? 1 : 0 );
            // Starting on a month's last day, a shorter target month still counts as full: Jan 31
            // to Feb 28 gives 1.
            if( DateTime.DaysInMonth( date.Year, date.Month ) == date.Day && date.Day > future.Day
                && DateTime.DaysInMonth( future.Year, future.Month ) == future.Day )
                monthCount++;
            return monthCount;
        }

        /// <summary>
        /// Returns the number of years that have passed between the dates.
        /// </summary>
        /// <param name="date">The date to calculate the number of years from.</param>
        /// <param name="future">The date to calculate the number of years to.</param>
        /// <returns>The number of years that have passed between the dates.</returns>
        public static int YearsUntil( this DateTime date, DateTime future )
        {
            return date.MonthsUntil(future)/12;
        }
    }
}

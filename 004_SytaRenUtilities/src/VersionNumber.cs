/*
 * Holds a version as a list of integer levels split on a separator, reading unparsable pieces as
 * 0. It orders versions level by level up to the longer of the two lengths. The named properties
 * are levels 0 to 3 reached through the indexer.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities
{
	public class VersionNumber : IComparable<VersionNumber>, IComparable
	{
		List<int> data;
		char separator;
		public int MajorRelease {
			get { return this[0]; }
			set { this[0] = value; }
		}
		public int MajorFeature {
			get { return this[1]; }
			set { this[1] = value; }
		}
		public int MinorFeature {
			get { return this[2]; }
			set { this[2] = value; }
		}
		public int Revision {
			get { return this[3]; }
			set { this[3] = value; }
		}
		public int this[int level] {
			get { return data.TryGet(level, 0); }
			set { data.Set(level, value); }
		}
		public VersionNumber(string asText)
			: this(asText, '.')
		{

		}
		public VersionNumber(string asText, char separator)
		{
			this.separator = separator;
			// For example "2.x.5" parses to 2, 0, 5, since ParseInt falls back to 0.
			data = asText.Split(separator).Select(s => PrimitiveUtils.ParseInt(s, 0)).ToList();
		}
		public override bool Equals(object obj)
		{
			// Equality compares the stored levels; "1.0" and "1" compare as equal with CompareTo.
			var other = obj as VersionNumber;
			return other != null && data.SequenceEqual(other.data);
		}
		public override int GetHashCode()
		{
			// Hashes the stored levels in order, matching Equals, which compares them exactly.
			return data.Aggregate(17, (h, i) => unchecked(h * 31 + i));
		}
		public override string ToString()
		{
			return ToString(true);
		}
		public string ToString(bool trailZeros)
		{
			// With trailZeros false and a '.' separator, levels 1, 2, 0, 0 print as "1.2". Inner
			// zeros are kept.
			var vals = (trailZeros ? data : data.AsEnumerable().Reverse().SkipWhile(i => i == 0).Reverse());
			return vals.BuildString(string.Empty + separator);
		}
		/// <summary>
		/// The first differing level decides, so 1.10 is greater than 1.9 because 10 &gt; 9, unlike
		/// a text comparison.
		/// </summary>
		public int CompareTo(VersionNumber other)
		{
			var maxLength = Math.Max(this.data.Count, other.data.Count);
			for (int i = 0; i < maxLength; i++)
			{
				var levelCompare = this[i].CompareTo(other[i]);
				if (levelCompare != 0)
					return levelCompare;
			}
			return 0;
		}

		public int CompareTo(object otherObj)
		{
			// This instance sorts before any object that is not a VersionNumber, null included.
			if (!(otherObj is VersionNumber))
				return -1;
			return CompareTo(otherObj as VersionNumber);
		}
		public static bool operator >(VersionNumber v1, VersionNumber v2)
		{
			return v1.CompareTo(v2) > 0;
		}
		public static bool operator <(VersionNumber v1, VersionNumber v2)
		{
			return v1.CompareTo(v2) < 0;
		}
		public static bool operator >=(VersionNumber v1, VersionNumber v2)
		{
			return v1.CompareTo(v2) >= 0;
		}
		public static bool operator <=(VersionNumber v1, VersionNumber v2)
		{
			return v1.CompareTo(v2) <= 0;
		}
		public static implicit operator string(VersionNumber input)
		{
			return input.ToString();
		}
	}
}

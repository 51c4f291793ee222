/*
 * Checks several small utilities by their results. These are version numbers compared level by
 * level and printed with or without trailing zero levels, a float range split into bins, a
 * duration written out in words, a five-field crontab string, and per-publisher rules for chapter
 * files and style classes.
 */
using SytaRen.Utilities;
using SytaRen.Utilities.CrontTab;
using SytaRen.Utilities.Ejrbook;
using Xunit;

namespace SytaRen.Test.Tests.Utilities
{
	public class SmallUtilitiesTests
	{
		/// <summary>
		/// "1.10.0" is greater than "1.9" because the second level compares 10 against 9 as
		/// numbers. A missing level counts as 0, and "x" compares equal to 0 in these cases.
		/// </summary>
		[Theory]
		[InlineData("1.10.0", "1.9", 1)]
		[InlineData("1.2", "1.2.0", 0)]
		[InlineData("1.x", "1.0", 0)]
		[InlineData("2.0.1", "2.1", -1)]
		public void VersionNumbersCompareLevelByLevel(string first, string second, int expected)
		{
			Assert.Equal(expected, new VersionNumber(first).CompareTo(new VersionNumber(second)));
		}

		[Fact]
		public void VersionNumberPrintsAndOrders()
		{
			var version = new VersionNumber("1.2.0.0");
			Assert.Equal(("1.2.0.0", "1.2"), (version.ToString(), version.ToString(false)));
			Assert.True(new VersionNumber("1.3") > version);
			// Compared with the string "1.2" passed as an object, the result is -1, not the 0 that
			// the version "1.2" gives.
			Assert.Equal(-1, version.CompareTo((object)"1.2"));
		}

		[Fact]
		public void FloatBinsDoNotShareTheirBoundaries()
		{
			// Splitting 0 to 10 into two bins gives 0-5 and 6-11, so no value lies in both bins.
			Assert.Equal(new[] { new[] { 0, 5 }, new[] { 6, 11 } }, PrimitiveUtils.Bin(0f, 10f, 2));
		}

		[Fact]
		public void TrailingUnitsAfterADayShowTheirZeros()
		{
			Assert.Equal("1 day 0 hours 0 minutes 5 seconds", PrimitiveUtils.TimeToText(86405, includeTrailing: true));
		}

		[Fact]
		public void CrontabBuildsFiveFields()
		{
			var crontab = new Crontab(dayOfWeek: null).SetValues(Crontab.Field.Minute, 0, 30).SetRange(Crontab.Field.Hour, 8, 16);
			Assert.Equal("0,30 8-16 * * *", crontab.ToString());
		}

		[Fact]
		public void PublisherRulesSortChaptersAndClasses()
		{
			var tellerup = PublisherSettings.GetSettings("Tellerup");
			Assert.True(tellerup.IsRealChapter("chapter12.xhtml"));
			Assert.False(tellerup.IsRealChapter("cover.xhtml"));
			Assert.True(tellerup.IsHeaderClass("p overskrift2"));
			Assert.True(tellerup.IsTextClass("anything"));
			Assert.False(tellerup.IsBoldClass("bold"));

			var gyldendal = PublisherSettings.GetSettings("GYLDENDAL");
			Assert.True(gyldendal.IsRealChapter("cover.xhtml"));
			Assert.True(gyldendal.IsTextClass("x brød_tekst"));
			Assert.False(gyldendal.IsTextClass("Overskrift"));
			Assert.True(gyldendal.IsItalicClass("italic"));

			Assert.Null(PublisherSettings.GetSettings("unknown press"));
		}
	}
}

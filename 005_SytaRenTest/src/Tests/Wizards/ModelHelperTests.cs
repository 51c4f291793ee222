/*
 * Checks helper methods of the transfer models: calibration score and stars, the start page of a
 * planned reading, title and possessive name text, which reading settings a NextReadingBundle
 * uses, and the basis and range texts of a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    public class ModelHelperTests
    {
        [Theory]
        [InlineData(new float[0], 1)]
        [InlineData(new[] { 1.5f }, 5)]
        [InlineData(new[] { 2f, 3f }, 4)]
        [InlineData(new[] { 3.5f }, 3)]
        [InlineData(new[] { 4.9f }, 2)]
        [InlineData(new[] { 5f }, 1)]
        public void CalibrationScoreIsTheMeanAccuracyRatedInStars(float[] accuracies, int stars)
        {
            // The score is the mean accuracy and lower rates higher: a mean of 1.5 gives 5 stars,
            // 2.5 (from 2 and 3) gives 4, 3.5 gives 3, 4.9 gives 2 and 5 gives 1. Without points
            // the score is float.MaxValue and the rating 1 star.
            var result = new CalibrationResult { PointAccuracies = accuracies.Select(a => new CalibrationResult.Point(null, a)).ToArray() };
            result.RecalculateScore();
            Assert.Equal((accuracies.Length == 0 ? float.MaxValue : accuracies.Average(), stars), (result.Score, result.Stars));
        }

        [Theory]
        [InlineData(ReadingSettings.FromRule.Page, 4, 4)]
        [InlineData(ReadingSettings.FromRule.Page, null, 0)]
        [InlineData(ReadingSettings.FromRule.Beginning, 9, 0)]
        [InlineData(ReadingSettings.FromRule.Continue, 3, 0)]
        public void PlannedReadingStartsAtItsPageOnlyUnderThePageRule(ReadingSettings.FromRule rule, int? value, int page)
        {
            var reading = new PlannedReading { Settings = new ReadingSettings { StartRule = rule, StartValue = value } };
            // Under the Page rule StartValue is the start page, and null gives 0; Beginning and
            // Continue give 0 whatever the value.
            Assert.Equal(page, reading.GetStartPage(1));
        }

        [Fact]
        public void EmptyTitlesFallBackToThePlaceholder()
        {
            Assert.Equal("reading.title.empty", new PlannedReading { Title = "" }.GetTitle());
            Assert.Equal("Uge 5", new PlannedReading { Title = "Uge 5" }.GetTitle());
            Assert.Equal("reading.title.empty", new ReadingGroup { Title = null }.GetTitle());
        }

        [Theory]
        [InlineData("Thomas", "Thomas'")]
        [InlineData("LARS", "LARS'")]
        [InlineData("Anna", "Annas")]
        [InlineData(null, "")]
        public void PossessiveAddsOnlyAnApostropheAfterAnS(string name, string possessive)
        {
            // A name ending in s, in either case, gets only an apostrophe, others get "s", and
            // null gives an empty string.
            Assert.Equal(possessive, new User { FullName = name }.GetNamePossessive());
        }

        [Fact]
        public void NextReadingSettingsComeFromThePlanThenTheUserThenLegacyDefaults()
        {
            var bundle = new NextReadingBundle { BookOptions = new List<BookInfo> { TestData.Get<BookInfo>(1) }, BookProgress = new Dictionary<long, int> { { 1, 3 }, { 2, 0 } } };
            // With neither a plan nor user settings, legacy defaults apply: the ids of
            // BookOptions, every help type but None, a free start, no termination, and the
            // Quicksand font at size 50.
            var legacy = bundle.GetReadingSettings();
            Assert.Equal(new long[] { 1 }, legacy.BookOptions);
            Assert.Equal(Enum.GetValues<ReadingHelpType>().Where(h => h != ReadingHelpType.None), legacy.AllowedHelp.OrderBy(h => h));
            Assert.Equal((ReadingSettings.FromRule.Free, ReadingSettings.TerminationRule.None, "Quicksand", (short)50),
                (legacy.StartRule, legacy.EndRule, legacy.Font, legacy.FontSize));

            bundle.UserSettings = new UserSettings { DefaultReading = new ReadingSettings() };
            // The user's defaults come back as the same instance, and a planned reading's settings
            // take over from them.
            Assert.Same(bundle.UserSettings.DefaultReading, bundle.GetReadingSettings());
            bundle.PlannedReading = new PlannedReading { Settings = new ReadingSettings() };
            Assert.Same(bundle.PlannedReading.Settings, bundle.GetReadingSettings());

            // Book 1 has progress 3, book 2 has progress 0 and book 3 has no entry, and of these
            // only book 1 counts as being read.
            Assert.Equal((true, false, false), (bundle.IsReading(1), bundle.IsReading(2), bundle.IsReading(3)));
        }

        [Fact]
        public void ReportBasisNamesTheGroupOrTheUsersFirstNamesWithTheirRange()
        {
            var group = new ReportInfo(1, 7);
            Assert.Equal("report.basis.group", group.GetBasisText());
            // A group report has no range text.
            Assert.Null(group.GetRangeText(CultureInfo.InvariantCulture));

            var users = new ReportInfo(2, new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 4, 9, 12, 0, 0, TimeSpan.Zero), 1, 2);
            users.InclUsers.Add(new User { FullName = "Anna Berg" });
            users.InclUsers.Add(new User { FullName = "Bo" });
            // Each user gives the first part of the full name, and the names are joined with ", ".
            Assert.Equal("Anna, Bo", users.GetBasisText());
            // Under the invariant culture each end shows the month name, a two-digit day and a
            // two-digit year, and the two ends are joined by " - ".
            Assert.Equal("March 05 24 - April 09 24", users.GetRangeText(CultureInfo.InvariantCulture));
            Assert.Null(new ReportInfo().GetBasisText());
        }
    }
}

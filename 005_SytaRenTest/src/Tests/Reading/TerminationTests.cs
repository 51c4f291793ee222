using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Planning;
using Xunit;
using static SytaRen.TransferModel.Planning.ReadingSettings;

namespace SytaRen.Test.Tests.Reading
{
    /// <summary>
    /// The book screen paging through its book (see ReadingScreen for the pages).
    /// </summary>
    public class TerminationTests
    {
        [Fact]
        public void ReadingEndsOnThePageWhereTheWordQuotaFromTheStartPageIsReached()
        {
            using var reading = new ReadingScreen(new ReadingSettings { EndRule = TerminationRule.Words, EndValue = 100 }, 1);

            reading.Book.SetPage(1);
            while (reading.Ended == null && reading.Book.GetPage() < 10)
            {
                reading.Book.NextPage();
            }

            // The quota ends at word 99, on page 4.
            Assert.Equal((SessionTermination.BookLimit, 4), (reading.Ended, reading.Book.GetPage()));
        }

        /// <summary>
        /// Paging on from a page either shows the next page or ends the book. A word quota counts
        /// from the start page's first word, or, from an empty start page, from after the last
        /// word before it.
        /// </summary>
        [Theory]
        [InlineData(TerminationRule.Words, 3, 1, 1, SessionTermination.BookLimit)]
        [InlineData(TerminationRule.Words, 4, 1, 1, 2)]
        [InlineData(TerminationRule.Words, 3, 0, 1, SessionTermination.BookLimit)]
        [InlineData(TerminationRule.Words, 1, 2, 1, 2)]
        [InlineData(TerminationRule.Words, 1, 2, 3, SessionTermination.BookLimit)]
        [InlineData(TerminationRule.Words, 79, 3, 3, 4)]
        [InlineData(TerminationRule.Page, 3, 1, 2, 3)]
        [InlineData(TerminationRule.Page, 3, 1, 3, SessionTermination.BookLimit)]
        [InlineData(TerminationRule.None, 0, 1, 3, 4)]
        [InlineData(TerminationRule.None, 0, 1, 4, SessionTermination.EndOfBook)]
        [InlineData(TerminationRule.Words, 1000, 1, 4, SessionTermination.EndOfBook)]
        public void NextPageShowsTheNextPageOrEndsTheBook(TerminationRule rule, int endValue, int startPage, int fromPage, object expected)
        {
            using var reading = new ReadingScreen(new ReadingSettings { EndRule = rule, EndValue = endValue }, startPage);

            reading.Book.SetPage(fromPage);
            reading.Book.NextPage();

            if (expected is int page)
            {
                Assert.Equal((null, page), (reading.Ended, reading.Book.GetPage()));
            }
            else
            {
                Assert.Equal(((SessionTermination?)expected, fromPage), (reading.Ended, reading.Book.GetPage()));
            }
        }

        /// <summary>
        /// Ending by hand before a time limit or an unmet word quota terminates the session;
        /// otherwise the book ends as done by hand.
        /// </summary>
        [Theory]
        [InlineData(TerminationRule.Minutes, 5, null)]
        [InlineData(TerminationRule.Words, 100, null)]
        [InlineData(TerminationRule.Words, 3, SessionTermination.Manually)]
        [InlineData(TerminationRule.None, 0, SessionTermination.Manually)]
        public void EndingByHandTerminatesOnlyUnfinishedLimits(TerminationRule rule, int endValue, SessionTermination? expected)
        {
            using var reading = new ReadingScreen(new ReadingSettings { EndRule = rule, EndValue = endValue }, 1);

            reading.Book.SetPage(1);
            reading.Program.Resolve<EventManager>().TriggerEvent(EventManager.Event.TerminateBook);

            Assert.Equal((expected, expected == null), (reading.Ended, reading.Terminated));
        }
    }
}

/*
 * Checks the text helpers of DRASATORUtils and one chain-title extension by comparing their output
 * with exact strings. Localised parts show up as their raw keys, such as "reading.columns2" or
 * "main.and". Each test builds its inputs in memory and calls the helpers directly, with no
 * program or container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Help;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using UnityEngine;
using Xunit;
using static SytaRen.TransferModel.Planning.ReadingSettings;

namespace SytaRen.Test.Tests.Reading
{
    /// <summary>
    /// The texts the reports, wizards and lists show (LanguageManager answers a key with itself).
    /// </summary>
    public class DRASATORUtilsTests
    {
        /// <summary>
        /// Sets only the fields the helpers under test read here: the id, the title and the Lix
        /// value.
        /// </summary>
        private static BookInfo Book(long id, string title, float lix) => new BookInfo { Id = id, Metadata = new ZipBookMeta { Title = title, Lix = lix } };

        [Fact]
        public void MarkupAndNamesAreBuiltFromTheirParts()
        {
            // Each colour channel is scaled to 0–255 and written in hex, so 1 becomes FF, 0.5
            // becomes 80 and 0 becomes 00.
            Assert.Equal("<color=#FF8000>Hej</color>", DRASATORUtils.GetColoredText("Hej", new Color(1f, 0.5f, 0f)));
            Assert.Equal("<size=16> (som elev)</size>", DRASATORUtils.GetTextWithSize(" (som elev)", 16));
            // Takes the first n of three words. Zero words give an empty string, one word stands
            // alone, two are joined by the conjunction, and three get commas plus the conjunction
            // before the last.
            Assert.Equal(new[] { "", "a", "a og b", "a, b og c" },
                new[] { 0, 1, 2, 3 }.Select(n => DRASATORUtils.EnumerateNaturalSentence(new[] { "a", "b", "c" }.Take(n), "og")));
            // A missing dot after the @, a space, a doubled @ and null are all rejected, and the
            // null case returns false rather than throwing.
            Assert.Equal(new[] { true, false, false, false, false },
                new[] { "laerer@skole.dk", "laerer@skole", "lae rer@skole.dk", "a@@skole.dk", null }.Select(DRASATORUtils.IsEmail));
            // Trailing digits are split off as an int; a name without digits gets a null number.
            Assert.Equal(Tuple.Create("Graph", (int?)12), DRASATORUtils.SeparateNumber("Graph12"));
            Assert.Equal(Tuple.Create("Text", (int?)null), DRASATORUtils.SeparateNumber("Text"));
            // A BookInfo without metadata still takes its place in the comma list as an empty
            // title.
            Assert.Equal("Ræven, , Abe", DRASATORUtils.GetBooksTitle(new[] { Book(1, "Ræven", 0), new BookInfo(), Book(2, "Abe", 0) }));
            // ChainIndex counts from zero, so index 1 of 3 reads "2/3".
            Assert.Equal("Eventyr (2/3)", new PlannedReadingChain.ChainInfo { Title = "Eventyr", ChainIndex = 1, ChainLength = 3 }.GetReadingChainTitle());
            // A chain with no title falls back to the "reading.title.empty" key.
            Assert.Equal("reading.title.empty (1/2)", new PlannedReadingChain.ChainInfo { ChainIndex = 0, ChainLength = 2 }.GetReadingChainTitle());
        }

        [Fact]
        public void ReadingSettingsSummaryCountsChosenBooksAndNamesAllowedHelps()
        {
            // BookOptions holds ids 1 and 9, but only book 1 is among the books passed in, so the
            // summary counts 1.
            var settings = new ReadingSettings
            {
                BookOptions = new HashSet<long> { 1, 9 }, StartRule = FromRule.Page, StartValue = 4,
                AllowedHelp = new HashSet<ReadingHelpType> { ReadingHelpType.Audio, ReadingHelpType.Morphemes }, EndRule = TerminationRule.Words, EndValue = 100,
            };
            // EnhanceHelp is passed but not allowed, so it is left out of the list of allowed
            // helps.
            var helps = new ReadingHelp[] { new EnhanceHelp(), new AudioHelp(), new MorphemeHelp() };

            var text = DRASATORUtils.GetReadingSettingsText(settings, new[] { Book(1, "a", 0), Book(2, "b", 0) }, helps);

            Assert.Equal("reading.columns2: 1\nreading.columns3: enum.fromrule.page 4\n"
                + "reading.columns4: readinghelp.audio main.and readinghelp.morphemes\nreading.columns5: 100 book.words", text);
            // With no allowed helps the line shows "-", and the minutes rule swaps the unit key;
            // passing null books still builds the text.
            settings.AllowedHelp = null;
            settings.EndRule = TerminationRule.Minutes;
            Assert.EndsWith("reading.columns4: -\nreading.columns5: 100 main.time.minute.short", DRASATORUtils.GetReadingSettingsText(settings, null, helps));
        }

        [Fact]
        public void StarsAndSurveyAnswersBecomeSprites()
        {
            // The on and off codes are the sprite markup each star becomes.
            string on = DRASATORConstants.STAR_ON_CODE, off = DRASATORConstants.STAR_OFF_CODE;
            // Three stars with the flag on are padded with off stars up to five.
            Assert.Equal(on + on + on + off + off, DRASATORUtils.BuildStarString(new CalibrationResult { Stars = 3 }, true));
            // Seven stars give only five on stars.
            Assert.Equal(string.Concat(Enumerable.Repeat(on, 5)), DRASATORUtils.BuildStarString(new CalibrationResult { Stars = 7 }, false));
            // A null result gives an empty string.
            Assert.Equal("", DRASATORUtils.BuildStarString(null, true));

            // Answers as they come back from the server: smileys as numbers, thumbs as booleans.
            var answers = new[] { new SurveyAnswer(1, 2, "q", 3L, 1f), new SurveyAnswer(1, 1, "q", true, 1f), new SurveyAnswer(1, 9, "q", "ja", 1f) };
            // The number 3 becomes the smiley sprite shown, true becomes a thumbs-up sprite, and a
            // string answer passes through unchanged; the parts are joined by single spaces.
            Assert.Equal("<sprite=\"Icon_Smiley_04\" index=0> <sprite=\"thumbs_up_large\" index=0> ja", DRASATORUtils.BuildSurveyAnswerString(answers));
        }

        [Fact]
        public void BooksSortByTitleOrByLixThenTitle()
        {
            // Book 4 has no metadata, so it has no title and no Lix value.
            var books = new List<BookInfo> { Book(1, "ræven", 20), Book(2, "Abe", 30), Book(3, "bog", 20), new BookInfo { Id = 4 } };

            // The book without metadata sorts first, followed by "Abe", "bog" and "ræven".
            books.Sort(new DRASATORUtils.BookInfoTitleComparer());
            Assert.Equal(new long[] { 4, 2, 3, 1 }, books.Select(b => b.Id));
            // Book 4 comes first again. The two Lix 20 books are then ordered by title ("bog"
            // before "ræven"), and "Abe" with Lix 30 comes last.
            books.Sort(new DRASATORUtils.BookInfoLixComparer());
            Assert.Equal(new long[] { 4, 3, 1, 2 }, books.Select(b => b.Id));
        }
    }
}

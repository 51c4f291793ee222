/*
 * Lays out short BBCode books through a real PageLoader and checks the BookLayout it records. The
 * checks cover word rectangles, where each page breaks, formatting carried across a break, image
 * pages that split text from caption, and list bullets. Entry 0 of the layout data is a cover
 * page, and text pages follow from 1. Every test builds its own program through Layout, so no
 * state is shared between tests.
 */
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.BBCode;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    /// <summary>
    /// Pages laid out by the page loader's WordLayoutGroup on a 1920x1080 screen (a 1647x873 page)
    /// with a BookWord measurer: at font size 50 a character is 35 wide and a line 98 high.
    /// </summary>
    public class PageLayoutTests
    {
        /// <summary>
        /// Binds the page parts, builds the loader and requests lastPage, which makes the pages up
        /// to it get laid out. It then returns the recorded measures.
        /// </summary>
        private static BookLayout Layout(string text, int lastPage)
        {
            using var program = new TestProgram();
            ReadingParts.BindPageParts(program);
            var loader = ReadingParts.Loader(program, text);
            // A null page here means the text did not reach lastPage.
            Assert.NotNull(loader.GetPage(lastPage));
            return loader.GetLayoutMeasures();
        }

        [Fact]
        public void EachPageStartsWhereThePreviousEndedAndCarriesItsOpenBold()
        {
            var sentences = string.Join(" ", Enumerable.Repeat("Den var meget sulten i dag.", 20));
            // The [br] tag ends the first line. The bold run of twenty sentences is long enough to
            // spill onto page 2.
            var layout = Layout("Ræven løb hjem. [br] [b] " + sentences + " [/b]", 2);
            PageLayout cover = layout.data[0], first = layout.data[1], second = layout.data[2];

            // The cover spans tokens 0 to 2 and holds no words, so "Ræven" is token 3 but word 0.
            Assert.Equal(("[cover]", 0, 2), (cover.ImageKey, cover.TokenBounds.First, cover.TokenBounds.Second));
            Assert.Empty(cover.Words);
            WordMeasure raeven = first.Words[0], lob = first.Words[1], den = first.Words[3];
            Assert.Equal(("Ræven", 0, 3), (raeven.Word, raeven.WordIndex, raeven.TokenIndex));
            // "løb" starts at the right edge of "Ræven" on the same line.
            Assert.Equal((raeven.Rect.XMax, raeven.Rect.Y), (lob.Rect.X, lob.Rect.Y));
            // The [br] puts "Den" at the start of the next line.
            Assert.Equal((raeven.Rect.X, raeven.Rect.Y - 98), (den.Rect.X, den.Rect.Y));
            // Without an image the text is widened from the left half to the whole page.
            Assert.Contains(first.Words, w => w.Rect.XMax > 1647 / 2f);
            Assert.All(first.Words, w => Assert.True(w.Rect.XMax <= 1647));
            // The page ends at the last complete sentence; the next one starts on page 2, still bold.
            Assert.Equal("dag.", first.Words.Last().WordRaw);
            // EndTokens is a bit mask of the formatting still open at the page end.
            Assert.Equal(BBToken.Tokens.Bold, (BBToken.Tokens)first.EndTokens & BBToken.Tokens.Bold);
            // Token ranges of consecutive pages touch without a gap.
            Assert.Equal(first.TokenBounds.Second + 1, second.TokenBounds.First);
            Assert.Equal((first.Words.Last().WordIndex + 1, "Den", true), (second.Words[0].WordIndex, second.Words[0].Word, second.Words[0].IsBold));
            Assert.True(second.IsLastPage);
            var words = layout.data.Values.SelectMany(p => p.Words).Select(w => w.WordRaw);
            // Once tokens are stripped, the words of all pages together are exactly the plain text
            // split at spaces, so nothing is lost or repeated at the break.
            Assert.Equal(("Ræven løb hjem. " + sentences).Split(' '), words);
        }

        [Fact]
        public void AListLongerThanAnImagePageGoesOnOnTheNextPage()
        {
            // An image page with twelve list points cannot hold them all, so page 2 opens with a
            // bullet.
            var layout = Layout("[img=\"pic.png\"] [/img] [list] " + string.Join(" ", Enumerable.Repeat("[*]", 12)) + " [/list] Slut.", 2);

            Assert.Equal("•", layout.data[2].Words[0].WordRaw);
        }

        [Fact]
        public void ImagePageKeepsTheTextLeftAndTheCaptionRightAndASecondImageStartsANewPage()
        {
            // The [right] text is the caption, and the second [img] forces a page break.
            var layout = Layout("[img=\"pic.png\"] [/img] Ræven løb hjem. [right] Et billede [/right] [img=\"to.png\"] [/img] Slut.", 2);
            PageLayout first = layout.data[1];

            Assert.Equal(("pic.png", "to.png"), (first.ImageKey, layout.data[2].ImageKey));
            // The body text is at font size 50 and the caption at 32, which separates them.
            var body = first.Words.Where(w => w.FontSize == 50).ToList();
            var caption = first.Words.Where(w => w.FontSize == 32).Select(w => w.Word);
            Assert.Equal(new[] { "Ræven", "løb", "hjem" }, body.Select(w => w.Word));
            Assert.All(body, w => Assert.True(w.Rect.XMax <= 1647 * 0.5f));
            Assert.Equal(new[] { "Et", "billede" }, caption);
            // The caption starts at or after 53.75 % of the page width.
            Assert.All(first.Words.Where(w => w.FontSize == 32), w => Assert.True(w.Rect.X >= 1647 * 0.5375f));
            Assert.Equal("Slut.", layout.data[2].Words.Single().WordRaw);
        }

        [Fact]
        public void ASentenceLongerThanAPageIsCutAtTheWordThatDoesNotFit()
        {
            // All 120 words form a single sentence, so there is no sentence end at which to break
            // the page.
            var layout = Layout(string.Join(" ", Enumerable.Repeat("ord", 120)) + ".", 2);
            PageLayout first = layout.data[1], second = layout.data[2];

            // Eight lines of eleven words fill the page.
            Assert.Equal(8, first.Words.Select(w => w.Rect.Y).Distinct().Count());
            Assert.Equal(88, first.Words.Count);
            // Page 2 resumes at word 88, right after the last word of page 1.
            Assert.Equal((88, first.TokenBounds.Second + 1), (second.Words[0].WordIndex, second.TokenBounds.First));
            Assert.Equal(120 - 88, second.Words.Count);
        }

        [Fact]
        public void ListPointsStartLinesWithBulletsThatHaveNoWordIndex()
        {
            var words = Layout("Ræven [list] [*] en [*] to [/list] slut.", 1).data[1].Words;

            Assert.Equal(new[] { "Ræven", "•", "en", "•", "to", "slut." }, words.Select(w => w.WordRaw));
            // Bullets get word index -1 and do not use up an index, so "slut." is word 3.
            Assert.Equal(new[] { 0, -1, 1, -1, 2, 3 }, words.Select(w => w.WordIndex));
            // The four lines are "Ræven", each list point and "slut.".
            Assert.Equal(4, words.Select(w => w.Rect.Y).Distinct().Count());
            // Each bullet starts at the left edge of its line.
            Assert.All(words.Where(w => w.WordIndex == -1), w => Assert.Equal(0, w.Rect.X));
        }
    }
}

/*
 * Builds a two-page BookLayout from hand-placed word rectangles and checks its answers by word
 * index, page, line, point and segment, and how one word maps an x position to a character.
 * Missing words and pages give null, -1 or an exception. Layout() and Word() are shared with the
 * fixation and JSON tests, so changing a word or a coordinate changes their expected values too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using Xunit;

namespace SytaRen.Test.Tests.TransferModel
{
	public class BookLayoutTests
	{
		/// <summary>
		/// Each word is 20 high, so a line at y 500 has its center at 510 and one at 470 has it at
		/// 480.
		/// </summary>
		internal static WordMeasure Word(int index, string word, float x, float y, float width, string raw = null, List<float> widths = null)
		{
			return new WordMeasure(word, raw ?? word, index, index, 20, false, false, new JsonRect(x, y, width, 20), widths);
		}

		/// <summary>
		/// Page 0 has two lines (y 500 and, below it, y 470); page 1 one word. Word 1 reads "(med),".
		/// </summary>
		internal static BookLayout Layout()
		{
			var layout = new BookLayout();
			var page0 = new PageLayout();
			page0.Words.AddRange(new[] {
				Word(0, "Hej", 10, 500, 30),
				Word(1, "med", 50, 500, 45, "(med),", new List<float> { 5, 10, 10, 10, 5, 5 }),
				Word(2, "dig", 10, 470, 40),
				Word(3, "nu", 60, 470, 40) });
			var page1 = new PageLayout();
			page1.Words.Add(Word(4, "Slut", 10, 500, 30));
			layout.AddPageMeasures(0, page0);
			layout.AddPageMeasures(1, page1);
			return layout;
		}

		[Fact]
		public void WordsArePlacedOnPagesAndLines()
		{
			var layout = Layout();

			Assert.Equal("nu", layout.GetWord(3).Word);
			Assert.Equal((1, 1), (layout.GetPage(4), layout.GetLastPage()));
			Assert.Equal(new[] { 1, 1 }, layout.GetLine(3));
			Assert.Equal(new[] { 510f, 480f }, layout.GetLineCenters(0));

			var word = layout.GetWordLayout(2);
			Assert.Equal(("dig", 0, 1, 0), (word.Measure.Word, word.PageIndex, word.LineIndex, word.LinePos));

			var lookup = layout.Lookup;
			Assert.Equal(3, lookup.Lines.Count);
			Assert.Equal((2, 3, 480f), (lookup.Lines[1].firstWord, lookup.Lines[1].lastWord, lookup.Lines[1].centerY));
			Assert.Equal((1, 2, 0), (lookup.Words[4].page, lookup.Words[4].line, lookup.Words[4].lineIndex));
		}

		[Fact]
		public void PointsAndSegmentsFindWordsAndCharacters()
		{
			var layout = Layout();

			Assert.Equal("nu", layout.GetWord(new JsonVector2(70, 475), 0).Word);
			Assert.Equal("dig", layout.GetWord(new JsonVector2(0, 460), 0).Word);
			// x is 50 plus half of the width 45, and y is 500 plus half of the height 20.
			Assert.Equal(new JsonVector2(72.5f, 510), layout.GetCoordinate(1, new JsonVector2(0.5f, 0.5f)));

			// The line y = 510 crosses both words of the first line; a segment ending inside word 0 is left out.
			var crossed = layout.GetIndicesCrossed(0, new JsonVector2(0, 510), new JsonVector2(200, 510));
			Assert.Equal(new[] { 0, 1 }, crossed.Select(c => c.First));
			Assert.Empty(layout.GetIndicesCrossed(0, new JsonVector2(0, 510), new JsonVector2(20, 510)));

			var med = layout.GetWord(1);
			// Word 1 spans x 50 to 95, with widths 5,10,10,10,5,5 for "(med),". Offsets 5 and 6
			// fall in characters 0 and 1, so a boundary belongs to the character on its left, and
			// points outside the span give -1.
			Assert.Equal(new[] { -1, 0, 1, 5, -1 }, new[] { 49f, 55f, 56f, 95f, 96f }.Select(x => med.GetCharacterIndex(x)));
			// 5 is the width of "(" and 30 is 10 + 10 + 10 for the three letters; word 0 has no
			// widths and gives other values.
			Assert.Equal((5f, 30f), (med.GetCleanOffset(2), med.GetCleanWidth(2, 3)));
			Assert.Equal((2f, 25f), (layout.GetWord(0).GetCleanOffset(2), layout.GetWord(0).GetCleanWidth(2, 3)));
		}

		[Fact]
		public void MissingWordsAndPagesGiveEmptyAnswers()
		{
			var layout = Layout();

			Assert.Null(layout.GetWord(99));
			Assert.Equal(-1, layout.GetPage(99));
			Assert.Null(layout.GetPageLayout(7));
			Assert.Equal(-1, new BookLayout().GetLastPage());
			// Getting -1 on a null layout means GetLastPage is an extension method.
			Assert.Equal(-1, ((BookLayout)null).GetLastPage());
			Assert.Null(new BookLayout { data = { [0] = new PageLayout() } }.GetWord(JsonVector2.Zero, 0));
			Assert.Equal(-1, Word(0, "x", 0, 0, 10).GetCharacterIndex(5));
			Assert.Throws<IndexOutOfRangeException>(() => layout.GetLineCenter(0, 2));
			Assert.Throws<IndexOutOfRangeException>(() => layout.GetLineCenter(0, -1));
		}
	}
}

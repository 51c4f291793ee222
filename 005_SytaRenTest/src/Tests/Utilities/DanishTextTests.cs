using System.Linq;
using SytaRen.Utilities.Text;
using Xunit;

namespace SytaRen.Test.Tests.Utilities
{
	public class DanishTextTests
	{
		[Fact]
		public void LixCountsWordsSentencesAndLongWords()
		{
			// 7 words in 2 sentences; long (over six letters): "drengen" and 21 spelled "enogtyve".
			// Tags are not words and the hyphen is not a letter ("iskage" is short).
			float lix = new LixCalculatorDanish().CalculateLix("[b]Drengen[/b] spiser is-kage. Han er 21 år.");
			Assert.Equal(7f / 2 + 2 * 100f / 7, lix, 3);
		}

		[Theory]
		[InlineData("")]
		[InlineData("[b] [/b]")]
		[InlineData("... !")]
		public void LixOfTextWithoutWordsIsZero(string text)
		{
			Assert.Equal(0f, new LixCalculatorDanish().CalculateLix(text));
		}

		[Theory]
		[InlineData(0, "nul")]
		[InlineData(15, "femten")]
		[InlineData(21, "enogtyve")]
		[InlineData(90, "halvfems")]
		[InlineData(1234, "ettusindtohundredefireogtredive")]
		public void NumbersAreSpelledInDanish(int number, string expected)
		{
			Assert.Equal(expected, new NumberSpellerDanish().NumberToWords(number).Single());
		}
	}
}

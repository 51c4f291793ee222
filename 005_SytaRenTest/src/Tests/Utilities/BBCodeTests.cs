/*
 * Checks how BBToken parses tags into a name, a value and a closed state, and how ApplyToken turns
 * open and close tags into style flags. It then checks how DrasatorBookUtils splits book text into
 * tokens, text and sentences, and how TextUtilities cleans words.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities.BBCode;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Text;
using Xunit;

namespace SytaRen.Test.Tests.Utilities
{
	public class BBCodeTests
	{
		[Fact]
		public void TokensParseAndApplyAsStyleFlags()
		{
			// The quotes around the value are stripped.
			var image = BBToken.Parse("[img=\"cat.png\"]");
			Assert.Equal(("img", "cat.png", false), (image.Name, image.Value, image.IsClosed));
			var close = BBToken.Parse("[/b]");
			Assert.Equal(("b", true), (close.Name, close.IsClosed));

			var tokens = BBToken.ApplyToken(BBToken.Tokens.None, "b", false);
			tokens = BBToken.ApplyToken(tokens, "i", false);
			tokens = BBToken.ApplyToken(tokens, "unknown", false);
			Assert.Equal(BBToken.Tokens.Bold | BBToken.Tokens.Italic, tokens);
			// An unknown name leaves the flags unchanged, and a closing tag clears only its own
			// flag.
			Assert.Equal(BBToken.Tokens.Italic, BBToken.ApplyToken(tokens, close.Name, close.IsClosed));
		}

		[Fact]
		public void RightSideTagMarksTheCaptionWords()
		{
			// As WordLayoutGroup reads a page: each tag updates the flags in force for the words after it.
			var flags = BBToken.Tokens.None;
			var captionWords = new List<string>();
			// "[right]Foto:" splits into the tag and the word, so the flag is on before "Foto:";
			// "Tekst" follows "[/right]" and is not collected.
			foreach (var token in DrasatorBookUtils.StringToTokens("[img=\"a.png\"] [/img] [right]Foto: Ib[/right] Tekst"))
			{
				var tag = BBToken.Parse(token);
				if (tag != null)
					flags = BBToken.ApplyToken(flags, tag.Name, tag.IsClosed);
				else if ((flags & BBToken.Tokens.RightSide) == BBToken.Tokens.RightSide)
					captionWords.Add(token);
			}
			Assert.Equal(new[] { "Foto:", "Ib" }, captionWords);
			Assert.Equal(BBToken.Tokens.None, flags);

			// A scope still open at a page end is carried to the next page by name.
			Assert.Contains(BBToken.RIGHT_SIDE, BBToken.GetAllTokenNames());
			Assert.Equal(BBToken.Tokens.RightSide | BBToken.Tokens.Bold, BBToken.ApplyToken(BBToken.ApplyToken(BBToken.Tokens.None, "right"), "b"));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("[]")]
		[InlineData("word")]
		[InlineData("[b")]
		public void NonTokensParseToNull(string text)
		{
			// Null, an empty tag, plain text and an unclosed bracket are not tags.
			Assert.Null(BBToken.Parse(text));
		}

		[Fact]
		public void BookTextSplitsIntoTokensAndSentences()
		{
			var tokens = DrasatorBookUtils.StringToTokens("[b]Hej[/b]  med\ndig. [img=\"a b\"] [/img] Han løb. Hun gik").ToList();
			// Runs of spaces and the newline only separate tokens; the space inside the quoted
			// image value does not split its tag.
			Assert.Equal(new[] { "[b]", "Hej", "[/b]", "med", "dig.", "[img=\"a b\"]", "[/img]", "Han", "løb.", "Hun", "gik" }, tokens);
			Assert.Equal("Hej med dig.", string.Join(" ", DrasatorBookUtils.GetTextOnly(tokens.Take(5))));

			// The image tags split the text, and each text part splits into sentences.
			var sentences = DrasatorBookUtils.SeparateSentencesBBCode(tokens).Select(s => string.Join(" ", s));
			Assert.Equal(new[] { "Hej med dig.", "Han løb.", "Hun gik" }, sentences);

			// The page token is followed by a newline, and the tokens are joined with a space.
			Assert.Equal("[page]\n Hej", DrasatorBookUtils.TokensToString(new[] { DrasatorBookUtils.TOKEN_PAGE, "Hej" }));
			// The key is trimmed and quoted, and a closing tag follows it.
			Assert.Equal(new[] { "[img=\"key\"]", "[/img]" }, DrasatorBookUtils.GetImageToken(" key "));
		}

		[Theory]
		// A quoted end closes the sentence only before a capital or a non-letter.
		[InlineData("\"Stop!\" sagde han. Så gik", "\"Stop!\" sagde han.|Så gik")]
		[InlineData("\"Stop!\" Han gik", "\"Stop!\"|Han gik")]
		[InlineData("Ja? Nej; 1 2", "Ja?|Nej;|1 2")]
		[InlineData("", "")]
		public void SentencesEndAtTerminalMarks(string text, string expected)
		{
			// A semicolon also ends a sentence, and "" gives no words and no sentences, so the
			// joined result is empty.
			var words = text.Split(' ').Where(w => w.Length > 0);
			var sentences = TextUtilities.SeparateSentences(words).Select(s => string.Join(" ", s));
			Assert.Equal(expected, string.Join("|", sentences));
		}

		[Fact]
		public void WordsAreCleaned()
		{
			// CleanWord trims, drops the quotes and the comma, and lowercases, but keeps the final
			// period; OnlyWord keeps an inner hyphen.
			Assert.Equal("hej.", " \"Hej,\". ".CleanWord());
			Assert.Equal("ice-cream", TextUtilities.OnlyWord("(ice-cream),"));
			Assert.Equal(string.Empty, TextUtilities.OnlyWord("..."));
		}
	}
}

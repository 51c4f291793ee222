/*
 * Checks how WordLetterSounds reads a bracketed letter-to-sound mapping in which parentheses group
 * letters, and the default and inferred mappings from TextUtilities.
 */
using System;
using System.Linq;
using SytaRen.Utilities.Text;
using Xunit;

namespace SytaRen.Test.Tests.Utilities
{
	public class WordLetterSoundsTests
	{
		[Fact]
		public void MappingMergesGroupsAndMapsCharactersToSounds()
		{
			// s and h share a group, so character 2 (h) gives character indexes 1 and 2 and sound
			// index 1, the group's first sound; character 3 gives 3, and 4 lies past the four
			// letters.
			var sounds = new WordLetterSounds("[a -> A, (s -> S, h -> H), e -> _SIL_]");

			Assert.Equal("ashe", sounds.Word);
			Assert.Equal(new[] { "A", "S", "H", "_SIL_" }, sounds.Sounds);
			Assert.Equal(new[] { "a", "sh", "e" }, sounds.GetMergedParanthesis().Select(m => m.Letter));
			Assert.Equal(new[] { 1, 2 }, sounds.GetCharIndexes(2));
			Assert.Equal(1, sounds.GetSoundIndex(2));
			Assert.Equal(3, sounds.GetSoundIndex(3));
			Assert.Equal(-1, sounds.GetSoundIndex(4));
			Assert.Equal("[a -> A, (s -> S, h -> H), e -> _SIL_]", sounds.ToString());

			// A new word keeps the sounds and replaces the letters one for one, so it must have
			// four letters, and "osh" throws.
			sounds.Word = "oshe";
			Assert.Equal("[o -> A, (s -> S, h -> H), e -> _SIL_]", sounds.ToString());
			Assert.Throws<ArgumentOutOfRangeException>(() => sounds.Word = "osh");
		}

		[Fact]
		public void NullMappingIsAnEmptyWord()
		{
			var sounds = new WordLetterSounds(null);
			Assert.Equal((string.Empty, 0), (sounds.Word, sounds.Count));
		}

		[Fact]
		public void DefaultSoundsGiveEachLetterItsOwnSound()
		{
			// Only letters count, as in the character indexes the help plays sounds by.
			var sounds = "Is-kage!".GetDefaultWordSounds();
			Assert.Equal("[I -> i, s -> s, k -> k, a -> a, g -> g, e -> e]", sounds.ToString());
			Assert.Equal(("Iskage", 2), (sounds.Word, sounds.GetSoundIndex(2)));
			Assert.Equal(new[] { 2 }, sounds.GetCharIndexes(2));
			Assert.Equal(0, string.Empty.GetDefaultWordSounds().Count);
		}

		[Fact]
		public void InferredSoundsTakeTheMostProbableSplit()
		{
			// "sh" -> "S" splits as sh->S (0.9) or s->S then a silent h (0.5 * 0.4).
			string csv = "s;S;0.5\nsh;S;0.9\nh;;0.4";
			var result = TextUtilities.InferLetterSounds("sh", "S", csv, ';');
			// 0.5 × 0.4 = 0.2 is below 0.9, and ValidCount counts both splits.
			Assert.Equal((0.9f, 2), (result.Probability, result.ValidCount));
			Assert.Equal("sh", result.Mappings.Single().FromLetters);

			var none = TextUtilities.InferLetterSounds("x", "S", csv, ';');
			Assert.Equal((0f, 0), (none.Probability, none.ValidCount));
		}
	}
}

/*
 * Text helpers for sentence splitting, word cleaning and letter-to-sound work. InferLetterSounds
 * searches recursively for the most probable chain of mappings that uses up a word and its sound
 * string together. It reports how many complete chains exist.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities.Text
{
	public static class TextUtilities
	{
		static Regex cleanWord = new Regex("[^\\w\\.\\?\\!\\:\\;]");
		static Regex onlyWord = new Regex(@"\w+(-*\w+)*");
		static char[] terminalChars = new[] { '.', '!', '?', ';', '…' };
		static readonly char[] quoteChars = new[] { '\'', '"', '‘', '’', '“', '”' };


		/// <summary>
		/// A token ends a sentence when, after trimming quotes, it ends in . ! ? ; or …. The
		/// exception is a token that closes a quote and is followed by a lower-case word. The final
		/// token is never tested.
		/// </summary>
		public static IEnumerable<IEnumerable<string>> SeparateSentences(IEnumerable<string> wordTokens)
		{
			string[] tokArray = wordTokens.ToArray();
			HashSet<int> lastWords = new HashSet<int>();
			for (int i = 0; i < tokArray.Length - 1; i++)
			{
				var dirtyText = tokArray[i].Trim();
				string text = dirtyText.Trim(quoteChars);
				if (text.Length > 0 && terminalChars.Contains(text[text.Length - 1]))
				{
					if (!quoteChars.Contains(dirtyText[dirtyText.Length - 1]) || !char.IsLetter(tokArray[i + 1][0]) || char.IsUpper(tokArray[i + 1][0]))
						lastWords.Add(i);
				}
			}
			return wordTokens.BatchAfter((i, w) => lastWords.Contains(i));
		}


		/// <summary>
		/// Lower-cases and trims the word, then strips everything but word characters and . ? ! :
		/// ;. For example "Hello," becomes "hello".
		/// </summary>
		public static string CleanWord(this string word)
		{
			return cleanWord.Replace(word.Trim().ToLower(), "");
		}

		/// <summary>
		/// Each letter of the word is its own sound, the lower-case letter, written in the mapping
		/// format WordLetterSounds reads; for use when no mapping can be had for the word.
		/// </summary>
		public static WordLetterSounds GetDefaultWordSounds(this string word)
		{
			return new WordLetterSounds(word.Where(c => c.IsLetter()).BuildString(c => string.Format("{0} -> {1}", c, char.ToLower(c)), ", "));
		}

		/// <summary>
		/// Returns the first run of word characters, allowing inner hyphens, so "(well-known)"
		/// gives "well-known".
		/// </summary>
		public static string OnlyWord(string word)
		{
			Match match = onlyWord.Match(word);
			return match.Success ? match.Value : string.Empty;
		}
		public class LetterSoundMappingResult
		{
			public float Probability { get; set; }
			public int ValidCount { get; set; }
			public List<LetterSoundMapping> Mappings { get; set; } = new List<LetterSoundMapping>();
		}
		/// <summary>
		/// Each non-blank line is from-letters, to-sounds and probability, with the probability
		/// read in the invariant culture. The mapping query is lazy, so the lines are re-parsed
		/// whenever the recursion enumerates them.
		/// </summary>
		public static LetterSoundMappingResult InferLetterSounds(string cleanWord, string mapsTo, string csv, char separator)
		{
			var allMappings = csv.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split(separator))
				.Select(l => new LetterSoundMapping()
				{
					FromLetters = l[0],
					ToLetters = l[1],
					Probability = float.Parse(l[2], NumberStyles.Any, CultureInfo.InvariantCulture)
				});
			return InferLetterSounds(cleanWord, mapsTo, allMappings);
		}

		public static LetterSoundMappingResult InferLetterSounds(string cleanWord, string mapsTo, IEnumerable<LetterSoundMapping> allMappings)
		{
			// Both strings used up together is a complete match with probability 1, the base case.
			if(string.IsNullOrEmpty(cleanWord) && string.IsNullOrEmpty(mapsTo))
			{
				return new LetterSoundMappingResult() { Probability = 1, ValidCount = 1 };
			}
			// Keeps only mappings whose letters and sounds both prefix what remains. The
			// comparison is ordinal.
			var validMappings = allMappings.Where(m => cleanWord.StartsWith(m.FromLetters, StringComparison.Ordinal) && mapsTo.StartsWith(m.ToLetters, StringComparison.Ordinal)).ToList();
			if (validMappings.IsEmpty())
			{
				return new LetterSoundMappingResult() { Probability = 0, ValidCount = 0 };
			}
			var nestedMappings = new List<LetterSoundMappingResult>();
			foreach (var valid in validMappings)
			{
				string restClean = cleanWord.Substring(valid.FromLetters.Length);
				string restSound = mapsTo.Substring(valid.ToLetters.Length);
				var other = InferLetterSounds(restClean, restSound, allMappings);
				// Branches that cannot finish are dropped. A kept branch multiplies probabilities
				// along its chain, e.g. 0.9 then 0.5 gives 0.45.
				if (other.ValidCount > 0)
				{
					var thisResult = valid.Probability * other.Probability;
					var allMaps = new[] { valid }.Concat(other.Mappings).ToList();
					nestedMappings.Add(new LetterSoundMappingResult(){Mappings = allMaps, Probability = thisResult, ValidCount = other.ValidCount});
				}
			}
			if(nestedMappings.Count > 0)
			{
				// The most probable branch wins, and its ValidCount becomes the number of complete
				// parses summed over all branches.
				var best = nestedMappings.MaxBy(r => r.Probability);
				best.ValidCount = nestedMappings.Sum(r => r.ValidCount);
				return best;
			}
			else
			{
				return new LetterSoundMappingResult(){Probability = 0, ValidCount = 0};
			}
		}
		public struct LetterSoundMapping
		{
			public string FromLetters { get; set; }
			public string ToLetters { get; set; }
			public float Probability { get; set; }
		}
	}
}

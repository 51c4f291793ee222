/*
 * Computes the Danish LIX readability score. Tokens from DrasatorBookUtils lose their control
 * tokens, then the words are cleaned and integer tokens are replaced by their spelled-out Danish
 * words. LIX is words per sentence plus the percentage of words longer than six letters.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SytaRen.Utilities.Ejrbook;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities.Text {
	public class LixCalculatorDanish : ILixCalculator {
		static Regex containsWord = new Regex("[\\w]");

		public string LanguageCode { get { return "da"; } }

		public float CalculateLix(string text) {
			var wordsAndCommands = DrasatorBookUtils.StringToTokens(text);

			if (wordsAndCommands.Count() == 0)
				return 0;

			// Keeps only cleaned tokens that still contain a word character, so pure punctuation
			// is not counted as a word.
			var words = wordsAndCommands.Where(w => !DrasatorBookUtils.IsControlToken(w))
										.Select(TextUtilities.CleanWord)
										.Where(w => w.Length > 0 && containsWord.IsMatch(w))
										.ToArray();


			var expandedWords = ExpandNumbers(words);
			var expandedNoHyphons = expandedWords.Select(TextUtilities.OnlyWord).Select(w => w.Replace("-", string.Empty)).ToArray();

			float wordCount = expandedWords.Count();

			var sentences = DrasatorBookUtils.SeparateSentencesBBCode(wordsAndCommands);
			var sentenceCount = sentences.Count();

			// Hyphens are removed before measuring, so a hyphenated compound counts as one word.
			// For example 100 words, 10 sentences and 30 long words give 10 + 30 = 40.
			float longWords = expandedNoHyphons.Count(w => w.Length > 6);

			// Checked after cleaning, because text made only of control tokens or punctuation
			// leaves no words.
			if (wordCount == 0)
				return 0;

			float meanSentenceLength = wordCount / sentenceCount;
			float longWordRatio = longWords * 100 / wordCount;

			float lix = meanSentenceLength + longWordRatio;

			Debug.WriteLine(string.Format("\tO = {0}, P = {1}, L = {2} MI = {3} Lo = {4} LIX = {5}", wordCount, sentenceCount, longWords, meanSentenceLength, longWordRatio, lix));

			return lix;
		}

		static IEnumerable<string> ExpandNumbers(IEnumerable<string> seq) {
			var spell = new NumberSpellerDanish();

			// an empty sequence has no first node to start from
			if (seq.Count() == 0)
				return seq;

			// Number nodes are collected in a first pass and replaced afterwards, so the walk
			// never steps from a node that has already been removed.
			LinkedList<string> list = new LinkedList<string>(seq);
			LinkedListNode<string> currentNode = list.First;
			List<LinkedListNode<string>> nodeToSpell = new List<LinkedListNode<string>>();
			while (currentNode != null) {
				if (currentNode.Value.IsInteger()) {
					nodeToSpell.Add(currentNode);
				}
				currentNode = currentNode.Next;
			}

			foreach (var node in nodeToSpell) {
				var number = int.Parse(node.Value);
				var words = spell.NumberToWords(number);
				list.AddAfter(node, words);
				list.Remove(node);
			}

			return list;
		}
	}
}

// Stands in for the program's back end: the answers of its words service, built from the word
// asked, whose parts always join back into that word.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.ServerStandIn {
    public static class Words {
        private const string VOWELS = "aeiouyæøåäáéíóöüúý";

        private static bool IsVowel(char letter) => VOWELS.IndexOf(char.ToLowerInvariant(letter)) >= 0;

        /// <summary>
        /// A new syllable starts at each consonant that is followed by a vowel, once the syllable
        /// before it has a vowel ("kattene" gives kat, te, ne).
        /// </summary>
        public static List<string> Syllables(string word) {
            var syllables = new List<string>();
            var start = 0;
            for (var i = 1; i + 1 < word.Length; i++) {
                if (!IsVowel(word[i]) && IsVowel(word[i + 1]) && word[start..i].Any(IsVowel)) {
                    syllables.Add(word[start..i]);
                    start = i;
                }
            }
            syllables.Add(word[start..]);
            return syllables;
        }

        /// <summary>
        /// Stem and the longest of the language's suffixes that leaves a stem of two letters or
        /// more ("husene" gives hus, ene); the word whole when none fits.
        /// </summary>
        public static List<string> Morphemes(string word, IEnumerable<string> suffixes) {
            var suffix = suffixes
                .Where(s => word.Length - s.Length >= 2 && word.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Length)
                .FirstOrDefault();
            if (suffix == null)
                return new List<string> { word };
            return new List<string> { word[..^suffix.Length], word[^suffix.Length..] };
        }

        /// <summary>
        /// One "letter -> sound" part per letter, the sound being the letter itself in lower case
        /// ("Bob" gives [B -> b, o -> o, b -> b]).
        /// </summary>
        public static string Sounds(string word) {
            return "[" + string.Join(", ", word.Where(char.IsLetter).Select(c => $"{c} -> {char.ToLowerInvariant(c)}")) + "]";
        }
    }
}

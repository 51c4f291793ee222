/*
 * Spells a non-negative integer in Danish by splitting it into thousands, hundreds, tens and
 * units. It recurses for the thousands and hundreds counts and, from twenty up, places the units
 * before the tens, joined by "og".
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities.Text {
	public class NumberSpellerDanish : INumberSpeller {
		public string LanguageCode { get { return "da"; } }
		static string[] numberWordsDA = new string[] {
			"nul", // 0
			"en",
			"to",
			"tre",
			"fire",
			"fem",
			"seks",
			"syv",
			"otte",
			"ni", // 9
			"ti", // 10
			"elleve",
			"tolv",
			"tretten",
			"fjorten",
			"femten",
			"seksten",
			"sytten",
			"atten",
			"nitten",
			"tyve" // 20
		};

		static string[] numberWordsTensDA = new string[] {
			"ti", // 10
			"tyve", // 20
			"tredive",
			"fyrre",
			"halvtreds",
			"tres",
			"halvfjerds",
			"firs",
			"halvfems" // 90
		};

		static string numberWordsHundredDA = "hundrede";
		static string numberWordsThousandDA = "tusind";

		public IEnumerable<string> NumberToWords(int value) {
			if (value == 0) {
				return new[] { numberWordsDA[0] };
			}

			List<string> numberWords = new List<string>();
			int curValue = value;

			// Thousands
			int thous = curValue / 1000;
			curValue = curValue % 1000;

			// Hundreds
			int hund = curValue / 100;
			curValue = curValue % 100;

			// Tens
			int tens = curValue / 10;
			curValue = curValue % 10;

			// A count of one before tusind or hundrede is written "et" instead of "en". For
			// example 1100 gives et, tusind, et, hundrede before joining.
			if (thous > 0) {
				numberWords.AddRange(Replace(NumberToWords(thous), "en", "et"));
				numberWords.Add(numberWordsThousandDA);
			}

			if (hund > 0) {
				numberWords.AddRange(Replace(NumberToWords(hund), "en", "et"));
				numberWords.Add(numberWordsHundredDA);
			}

			// From 20 up the units come first, so 47 gives syv, og, fyrre. Values 1 to 19 come
			// straight from numberWordsDA at index tens * 10 + units.
			if (tens > 1) {
				if (curValue > 0) {
					numberWords.AddRange(NumberToWords(curValue));
					numberWords.Add("og");
				}
				numberWords.Add(numberWordsTensDA[tens - 1]);
			} else if (tens > 0 || curValue > 0) {
				numberWords.Add(numberWordsDA[tens * 10 + curValue]);
			}

			// All words are joined into one string, so callers get a one-element sequence.
			return new[] { numberWords.BuildString() };
		}

		private IEnumerable<string> Replace(IEnumerable<string> seq, string from, string to) { return seq.Select(s => s == from ? to : s); }


	}
}

/*
 * Contracts for language-specific number spelling and LIX readability scoring, each naming its
 * language.
 */
using System.Collections.Generic;

namespace SytaRen.Utilities.Text {
	public interface INumberSpeller {
		string LanguageCode { get; }
		IEnumerable<string> NumberToWords(int number);
	}
	
	public interface ILixCalculator {
		string LanguageCode { get; }
		float CalculateLix(string text);
	}
	
}

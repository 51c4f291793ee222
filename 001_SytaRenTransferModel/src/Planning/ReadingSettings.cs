/*
 * Options for one reading: which books are allowed, where reading starts and stops, and the font
 * and size. It also lists which help types are permitted. Each start or end rule can carry an
 * optional numeric value.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Planning
{
    public class ReadingSettings
    {
		[JsonProperty(PropertyName = "book_options")]
		public HashSet<long> BookOptions { get; set; }

		[JsonProperty(PropertyName = "start_rule")]
		public FromRule StartRule { get; set; }

		/// <summary>
		/// Nullable, so a value is present only where the chosen StartRule needs one. The same
		/// applies to EndValue with EndRule.
		/// </summary>
		[JsonProperty(PropertyName = "start_value")]
		public int? StartValue { get; set; }

		[JsonProperty(PropertyName = "end_rule")]
		public TerminationRule EndRule { get; set; }

		[JsonProperty(PropertyName = "end_value")]
		public int? EndValue { get; set; }

		[JsonProperty(PropertyName = "font")]
		public string Font { get; set; }

		[JsonProperty(PropertyName = "font_size")]
		public short FontSize { get; set; }

		[JsonProperty(PropertyName = "help")]
		public HashSet<ReadingHelpType> AllowedHelp { get; set; }

		/// <summary>
		/// BookOptions and AllowedHelp start as null, not empty, so readers must check for null.
		/// FontSize starts at Large, cast to short (50). EndRule stays at its default, None.
		/// </summary>
		public ReadingSettings()
		{
			BookOptions = null;
			StartRule = FromRule.None;
			Font = null;
			FontSize = (short)TextSizeOptions.Large;
			AllowedHelp = null;
		}

		/// <summary>
		/// The "location" in the book that reading should start from, i.e. FromWhere.
		/// </summary>
		public enum FromRule
		{
			None = 0,
			Free = 1,
			Beginning = 2,
			Continue = 3,
			Page = 4,
		}

		/// <summary>
		/// When reading should end.
		/// </summary>
		public enum TerminationRule
		{
			None = 0,
			Words = 1,
			Minutes = 2,
			Page = 3
		}

		/// <summary>
		/// Values are the font sizes themselves and are stored in FontSize as shorts.
		/// </summary>
		public enum TextSizeOptions
		{
			Small = 30,
			Medium = 40,
			Large = 50
		}
	}
}

/*
 * Settings for a repeated reading chain: shared reading options plus a repeat amount and start
 * page.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Planning
{
	/// <summary>
	/// JSON-model: Repeated reading chain settings
	/// </summary>
	public class RepeatedRCSettings : PlannedReadingChain.IPRCSettings
	{
		[JsonProperty(PropertyName = "reading")]
		public ReadingSettings ReadingSettings { get; set; }

		/// <summary>
		/// GetDefaultSettings fills this with 3 and StartPage with 1.
		/// </summary>
		[JsonProperty(PropertyName = "amount")]
		public int Amount { get; set; }

		[JsonProperty(PropertyName = "page")]
		public int StartPage { get; set; }
	}
}

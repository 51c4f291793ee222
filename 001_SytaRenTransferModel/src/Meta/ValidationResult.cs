/*
 * JSON result of a validation: a success flag with an optional description.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Meta
{
	/// <summary>
	/// JSON-model: ValidationResult
	/// </summary>
	public class ValidationResult
	{
		[JsonProperty(PropertyName = "result")]
		public bool Result { get; set; }

		[JsonProperty(PropertyName = "desc")]
		public string Description { get; set; }
	}
}

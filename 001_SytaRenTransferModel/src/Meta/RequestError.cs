/*
 * Error payload with a typed code plus text, serialized under the names code, error and
 * error_description.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Meta
{
	/// <summary>
	/// JSON-model: RequestError
	/// </summary>
	public class RequestError
	{
		[JsonProperty(PropertyName = "code")]
		public ErrorType Code { get; set; }

		[JsonProperty(PropertyName = "error")]
		public string Text { get; set; }

		[JsonProperty(PropertyName = "error_description")]
		public string Description { get; set; }

		/// <summary>
		/// The parameterless constructor marks the error as Unknown.
		/// </summary>
		public RequestError()
		{
			Code = ErrorType.Unknown;
		}

		public RequestError(ErrorType error)
		{
			Code = error;
		}

		public enum ErrorType
		{
			Unknown = 0,
			/// <summary>
			/// Members after Unknown take consecutive values 1 to 10, so inserting one mid-list
			/// renumbers every later member.
			/// </summary>
			InvalidUser,
			InvalidInstitution,
			InvalidPassword,
			InvalidEmail,
			InvalidAuthentication,
			InvalidAuthorization,
			InvalidName,
			ResponseParsing,
			UsedEmail,
			InvalidClientVersion
		}
	}
}

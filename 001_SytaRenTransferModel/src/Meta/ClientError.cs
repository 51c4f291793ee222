/*
 * Error report a client submits, serialized with Json.NET under the snake-case names in its
 * attributes. It records when the error happened, its severity, name and details, and the client
 * platform, version, tracker and user.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SytaRen.TransferModel.Meta
{
	/// <summary>
	/// Version of class for storing errors from clients, which want to submit them to the server
	/// </summary>
	public class ClientError
	{
		[JsonProperty(PropertyName = "timestamp")]
		public DateTimeOffset Timestamp { get; set; }

		[JsonProperty(PropertyName = "level")]
		public ErrorLevel Level { get; set; }

		[JsonProperty(PropertyName = "error")]
		public string ErrorName { get; set; }

		[JsonProperty(PropertyName = "details")]
		public string Details { get; set; }

		[JsonProperty(PropertyName = "ip")]
		public string IpAddress { get; set; }

		[JsonProperty(PropertyName = "platform")]
		public string Platform { get; set; }

		[JsonProperty(PropertyName = "client")]
		public string Client { get; set; }

		[JsonProperty(PropertyName = "client_version")]
		public string ClientVersion { get; set; }

		[JsonProperty(PropertyName = "tracker")]
		public string TrackerId { get; set; }

		[JsonProperty(PropertyName = "user_id")]
		public long? UserId { get; set; }

		/// <summary>
		/// The explicit numbers fix each level's integer value. A new ClientError holds Undefined
		/// (0) until Level is set.
		/// </summary>
		public enum ErrorLevel
		{
			Undefined = 0,
			Debug = 1,
			Warning = 2,
			Critical = 3
		}
	}
}

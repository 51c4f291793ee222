using Newtonsoft.Json;

namespace SytaRen.TransferModel.External
{
	/// <summary>
	/// Class for holding an external object which represent an object in another system.
	/// An external object should retain the key that identifies it in that system.
	/// Values supplied in requests regarding a specific system
	/// are not to be trusted as is, but rather be identified as the key in that system
	/// from which to obtain the actual object.
	/// </summary>
	public class ExternalObject
	{
		/// <summary>
		/// Type according to enumeration (-1 <= type <= 127) defined in the Common project.
		/// </summary>
		[JsonProperty(PropertyName = "type")]
		public virtual sbyte ExternalType { get; set; }

		/// <summary>
		/// Key which identifies the object in an external system.
		/// </summary>
		[JsonProperty(PropertyName = "key")]
		public virtual string Key { get; set; }

		/// <summary>
		/// The type is an sbyte, so only values from -128 to 127 fit.
		/// </summary>
		public ExternalObject(sbyte externalType, string externalKey)
		{
			ExternalType = externalType;
			Key = externalKey;
		}

		/// <summary>
		/// Leaves Key null and ExternalType 0 until deserialization fills them.
		/// </summary>
		public ExternalObject()
		{
			
		}
	}
}

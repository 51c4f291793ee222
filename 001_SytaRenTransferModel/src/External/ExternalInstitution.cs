using Newtonsoft.Json;

namespace SytaRen.TransferModel.External
{
	/// <summary>
	/// Holds info regarding an institution in the external system we are connecting to, 
	/// which in this case is the Næring- og fiskeridepartementet Addressebasert Forvaltningsfuntkjonalitet.
	/// Contains the same info as an Institution, though we for security reasons minimize the amount of trust we give
	/// information sent by Feide/SAML/Kalix.
	/// </summary>
	public class ExternalInstitution : ExternalObject
	{
        /// <summary>
		/// From varsel.zip (Addr.feat.)
		/// Corresponds to the instName-attribute in SAML/Feide.
		/// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

		/// <summary>
		/// Advance-adresse.
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "address")]
		public string Address { get; set; }

		/// <summary>
		/// Advance-postnr.
		/// From varselzip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "zip")]
		public string ZipCode { get; set; }

		/// <summary>
		/// Advance-poststed.
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "city")]
		public string City { get; set; }

		/// <summary>
		/// Advance-land.
		/// From 'varsel.zip' (Addr.feat.)
		/// And should therefore be the norwegian country codes, for instance '578' (Norway), 
		/// '752' (Sweden) and '208' (Denemark).
		/// </summary>
		[JsonProperty(PropertyName = "country")]
		public string Country { get; set; }

		/// <summary>
		/// Tmil-telefon.
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "phone")]
		public string PhoneNumber { get; set; }

		/// <summary>
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "email")]
		public string Email { get; set; }

		/// <summary>
		/// URL with main information page about institution.
		/// 
		/// From varsel.zip (Addr.feat.).
		/// </summary>
		[JsonProperty(PropertyName = "web")]
		public string WebAddress { get; set; }

		/// <summary>
		/// Corresponds to the orgNumber-attribute in SAML/Feide. 
		/// 5 or 6 characters, though we can only expect 6 digit
		/// codes in the long term, since 5 digit codes are being
		/// phased out.
		/// </summary>
		[JsonProperty(PropertyName = "mun_key")]
		public string MunincipalityKey { get; set; }

		/// <summary>
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "mun_name")]
		public string MunincipalityName { get; set; }

		/// <summary>
		/// Corresponds to instType in SAML/Feide. 1-digit codes.
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "reg_key")]
		public string RegionKey { get; set; }

		/// <summary>
		/// From varsel.zip (Addr.feat.)
		/// </summary>
		[JsonProperty(PropertyName = "reg_name")]
		public string RegionName { get; set; }

		/// <summary>
		/// The external type and key pick out the institution in its own system; the other fields
		/// are only descriptive.
		/// </summary>
		public ExternalInstitution(sbyte externalType, string externalKey) : base(externalType, externalKey)
		{

		}

		/// <summary>
		/// Parameterless form for deserialization; no fields are set here.
		/// </summary>
		public ExternalInstitution() : base()
		{

		}
	}
}

using Newtonsoft.Json;
using System.Linq;

namespace SytaRen.TransferModel.External
{
	/// <summary>
	/// A group at which a user is a member,
	/// i.e. a level or group in variable 'klass' in a SAML-assertion from Feide.
	/// 
	/// ExternalGroup's do not affect which actions a user can perform, 
	/// and is purely used to add users to the corresponding native groups
	/// of that institution.
	/// </summary>
	public class ExternalGroup : ExternalObject
	{
		/// <summary>
		/// Valgrepn (Addr. feat.) feide id.
		/// </summary>
		[JsonProperty(PropertyName = "inst_key")]
		public string InstitutionKey { get; set; }

		/// <summary>
		/// Valgrepns (Addr. feat.) comprehensive name of the group, for instance '1Ki7' and 'Kontaktlærer'.
		/// </summary>
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Valgrepn (Addr. feat.) feide defined group type, for instance 'trinn', 'klasse' og 'basisgruppe'.
		/// </summary>
		[JsonProperty(PropertyName = "grp_type")]
		public string GroupType { get; set; }

		/// <summary>
		/// Gradering (eierforhold) from Foide, i.e 'MGS', 'VGS', 'KVO'.
		/// </summary>
		[JsonProperty(PropertyName = "level")]
		public string Level { get; set; }

		/// <summary>
		/// Keeps the key that identifies the group in the external system.
		/// </summary>
		public ExternalGroup(sbyte externalType, string externalKey) : base(externalType, externalKey)
		{

		}

		/// <summary>
		/// Parameterless form for deserialization; type and key then come from the "type" and "key"
		/// fields.
		/// </summary>
		public ExternalGroup() : base()
		{

		}
	}
}

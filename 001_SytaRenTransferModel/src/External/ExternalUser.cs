using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace SytaRen.TransferModel.External
{
	/// <summary>
	/// Holds info regarding a user in the external system we are connecting to, 
	/// which in this case is the Næring- og fiskeridepartementet Addressebasert Forvaltningsfuntkjonalitet.
	/// Contains the same info as a user, though we for security reasons minimize the amount of trust we give
	/// information sent by Feide/SAML/Kalix.
	/// </summary>
	public class ExternalUser : ExternalObject
	{
		/// <summary>
		/// Feide: displayName
		/// </summary>
		[JsonProperty(PropertyName = "name")]
		public virtual string GivenName { get; set; }

		/// <summary>
		/// A user can have multiple roles that affect which actions a user can take at an institution.
		/// 
		/// This is the list of institutions and roles at those institutions for which a user is registered as an employee.
		/// </summary>
		[JsonProperty(PropertyName = "employee")]
		public virtual List<InstitutionRole> EmployeeAt { get; set; }

		/// <summary>
		/// A user can have multiple roles that affect which actions a user can take at an institution.
		/// 
		/// This is the list of institutions and roles at those institutions for which a user is registered as a student.
		/// </summary>
		[JsonProperty(PropertyName = "student")]
		public virtual List<StudentRole> StudentAt { get; set; }

		/// <summary>
		/// A user can have multiple roles that affect which actions a user can take at an institution.
		/// 
		/// This is the list of institutions and roles at those institutions for which a user is registered as an external contact.
		/// </summary>
		[JsonProperty(PropertyName = "external")]
		public virtual List<InstitutionRole> ExternalAt { get; set; }


		public ExternalUser(sbyte externalType, string externalKey) : base(externalType, externalKey)
		{
			// Only this constructor creates the role lists; when JSON lacks those fields they stay
			// null after the parameterless constructor runs.
			EmployeeAt = new List<InstitutionRole>();
			StudentAt = new List<StudentRole>();
			ExternalAt = new List<InstitutionRole>();
		}

		/// <summary>
		/// The role lists remain null here, and ToString calls BuildString on them, so they must be
		/// set first.
		/// </summary>
		public ExternalUser() : base()
		{

		}

		public override string ToString()
		{
			// Produces "ExternalUser[name=..., EmployeeAt=... StudentAt=... ExternalAt=...]";
			// there is no comma before StudentAt or ExternalAt.
			return "ExternalUser[name=" + GivenName + ", EmployeeAt=" + EmployeeAt.BuildString(",")
				+ " StudentAt=" + StudentAt.BuildString(",")
				+ " ExternalAt=" + ExternalAt.BuildString(",") + "]";
		}

		/// <summary>
		/// The role of a user at an institution within our system (mostly autorization). 
		/// </summary>
		public class InstitutionRole
		{
			/// <summary>
			/// Feide: schacHomeOrganization
			/// </summary>
			[JsonProperty(PropertyName = "inst_key")]
			public string InstitutionKey { get; set; }

			/// <summary>
			/// Role of the user.
			/// 
			/// Feide: EduPersonAffilliation
			/// </summary>
			[JsonProperty(PropertyName = "role")]
			public string Role { get; set; }

			/// <summary>
			/// Group(s) to which this use belongs.
			/// 
			/// Corresponds to 'klass' field in SAML.
			/// </summary>
			[JsonProperty(PropertyName = "grp_keys")]
			public List<string> InstGroupKeys { get; set; }

			/// <summary>
			/// Feide: eduPersonOrgDN
			/// </summary>
			[JsonProperty(PropertyName = "active")]
			public bool IsActive { get; set; }

			/// <summary>
			/// Chains to the parameterless constructor so that InstGroupKeys is never null.
			/// </summary>
			public InstitutionRole(string instKey, string role, bool isActive) : this()
			{
				InstitutionKey = instKey;
				Role = role;
				IsActive = isActive;
			}

			public InstitutionRole() : base()
			{
				// Starts empty so group keys can be added without a null check.
				InstGroupKeys = new List<string>();
			}

			public override string ToString()
			{
				// Gives, for example, key -> "role".
				return InstitutionKey + " -> \"" + Role + "\"";
			}
		}

		/// <summary>
		/// The role of a student at an institution within our system (mostly autorization). 
		/// </summary>
		public class StudentRole : InstitutionRole
		{
			/// <summary>
			/// Corresponds to 'klass' field in SAML.
			/// </summary>
			[JsonProperty(PropertyName = "grp_key")]
			public string InstGroupKey { get; set; }

			/// <summary>
			/// Corresponds to 'eduordn' within the 'klass' field in SAML.
			/// </summary>
			[JsonProperty(PropertyName = "grp_name")]
			public string InstGroupName { get; set; }

			/// <summary>
			/// Goes through the base constructor, so the inherited InstGroupKeys list is created as
			/// well.
			/// </summary>
			public StudentRole(string instKey, string role, string groupKey, string groupName, bool isActive) : base(instKey, role, isActive)
			{
				InstGroupKey = groupKey;
				InstGroupName = groupName;
			}

			public StudentRole() : base()
			{

			}

			public override string ToString()
			{
				// Includes the group key and name, unlike the base form.
				return "(" + InstitutionKey + "," + InstGroupKey + "," + InstGroupName + ") -> \"" + Role + "\"";
			}
		}
	}
}

/*
 * Group of members, stored as numeric ids, created by a user within an institution. It can be
 * hidden. Equality uses IdentityEquals, and the hash comes from Id alone.
 */
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Planning
{
    /// <summary>
    /// Class for instances in collection reading_groups
    /// </summary>
    public class ReadingGroup : IIdentity
    {
		[JsonProperty(PropertyName = "id")]
		public long Id { get; set; }

		[JsonProperty(PropertyName = "creation_time")]
		public DateTimeOffset CreationTime { get; set; }

		[JsonProperty(PropertyName = "institution_id")]
		public long InstitutionId { get; set; }

		[JsonProperty(PropertyName = "creator_id")]
		public long CreatorId { get; set; }

		[JsonProperty(PropertyName = "title")]
		public string Title { get; set; }

		[JsonProperty(PropertyName = "description")]
		public string Description { get; set; }

		/// <summary>
		/// Holds member ids, not user objects. The List allows the same id to appear twice.
		/// </summary>
		[JsonProperty(PropertyName = "members")]
		public List<long> Members { get; set; }

		[JsonProperty(PropertyName = "hidden")]
		public bool IsHidden { get; set; }

		/// <summary>
		/// A new group starts with Id -1, an empty member list and visible state. Because hashing
		/// uses Id, every group still at -1 gets the same hash.
		/// </summary>
		public ReadingGroup()
		{
			Id = -1;
			IsHidden = false;
			Members = new List<long>();
		}

		public override bool Equals(object obj)
		{
			return this.IdentityEquals(obj);
		}

		public override int GetHashCode()
		{
			// Hashes the full long Id, so any Id value yields a hash.
			return Id.GetHashCode();
		}
    }
}

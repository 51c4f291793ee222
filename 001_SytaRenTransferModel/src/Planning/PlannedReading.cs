/*
 * Describes a planned reading as a JSON record. It holds its own id, an institution id, creation
 * time, an optional group, included and excluded user id lists, chain info, creator, title,
 * settings, a hidden flag and a long-to-long map under "has_performed". Equality goes through
 * IdentityEquals, and the hash uses only Id.
 */
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Planning
{
    public class PlannedReading : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        [JsonProperty(PropertyName = "inst_id")]
        public long InstitutionId { get; set; }
        [JsonProperty(PropertyName = "creation_time")]
        public DateTimeOffset CreationTime { get; set; }
        [JsonProperty(PropertyName = "group")]
        public long? GroupId { get; set; }
        [JsonProperty(PropertyName = "users")]
        public List<long> Users { get; set; }
        [JsonProperty(PropertyName = "chain")]
        public PlannedReadingChain.ChainInfo Chain { get; set; }
        [JsonProperty(PropertyName = "creator")]
        public long CreatorId { get; set; }
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "settings")]
        public ReadingSettings Settings { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool IsHidden { get; set; }
        [JsonProperty(PropertyName = "excluded")]
        public List<long> UsersExcluded { get; set; }
        [JsonProperty(PropertyName ="has_performed")]
        public Dictionary<long, long> MemberPerformed { get; set; }

        /// <summary>
        /// Id starts at -1, and Settings gets a fresh ReadingSettings with StartRule set to Free.
        /// Both user lists start empty, but Chain and MemberPerformed stay null until they are
        /// assigned or read from JSON.
        /// </summary>
        public PlannedReading()
        {
            Id = -1;
            GroupId = null;
            Title = null;
            Settings = new ReadingSettings();
            Settings.StartRule = ReadingSettings.FromRule.Free;
            Users = new List<long>();
            UsersExcluded = new List<long>();
        }

        public override bool Equals(object obj) => this.IdentityEquals(obj);

        /// <summary>
        /// The hash depends only on Id, so changing Id while the object sits in a hashed collection
        /// leaves it in the wrong bucket.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }
}

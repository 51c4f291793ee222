/*
 * Carries a district as JSON: its source and source key, its name, the ids of its institutions,
 * its plan and an optional active flag. Institutions are held by id only, while Institution points
 * back to a full District object, so the two types do not nest inside each other when serialized.
 * Equality and hashing use Id alone.
 */
using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Customer
{
    public class District : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "source")]
        public DataSource DataSource
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "source_key")]
        public String SourceKey
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "name")]
        public String Name
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "inst")]
        public List<long> Institutions
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "plan")]
        public CustomerPlan Plan
        {
            get;
            set;
        }

        /// <summary>
        /// A null IsActive leaves the "is_active" key out of the JSON entirely.
        /// </summary>
        [JsonProperty(PropertyName = "is_active", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsActive
        {
            get;
            set;
        }

        public District()
        {
            Id = -1;
            Institutions = new List<long>();
        }

        public override bool Equals(Object obj)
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

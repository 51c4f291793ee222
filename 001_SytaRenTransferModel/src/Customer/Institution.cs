/*
 * Carries an institution as JSON with its source, name, owning District object, plan, optional
 * active and first-user flags, and a non-null experimental flag under "exp". A new instance starts
 * with Id -1 and InExperimental false. Equality and hashing use Id alone, so two institutions that
 * both still have Id -1 compare equal.
 */
using System;
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Customer
{
    public class Institution : IIdentity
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
        public string SourceKey
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "dist")]
        public District District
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

        [JsonProperty(PropertyName = "is_active")]
        public bool? IsActive
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "allow_first_user")]
        public bool? AllowFirstUser
        {
            get;
            set;
        }

        /// <summary>
        /// Non-nullable, so JSON without "exp" leaves the false set here and in the constructor.
        /// </summary>
        [JsonProperty(PropertyName = "exp")]
        public bool InExperimental
        {
            get;
            set;
        } = false;

        public Institution()
        {
            // -1 is the placeholder for an institution without an id, and Equals treats all such
            // instances as the same.
            Id = -1;
            InExperimental = false;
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

/*
 * Carries a group within an institution as JSON: source, name, type string, level string, the
 * owning institution's id and the group's users. Level travels as free text, and LevelInt reads a
 * number out of it without being serialized. Equality and hashing use Id alone.
 */
using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Extensions;
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using SytaRen.TransferModel.User;

namespace SytaRen.TransferModel.Customer
{
    public class InstitutionGroup : IIdentity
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

        [JsonProperty(PropertyName = "grp_type")]
        public string GroupType
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "level")]
        public string Level
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "inst")]
        public long InstitutionId
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "users")]
        public List<User.User> Users
        {
            get;
            set;
        }

        /// <summary>
        /// The getter returns -1 without parsing when Level is null or has no digit, so "A" gives
        /// -1. Otherwise Level goes through Remove with a non-digit predicate, and int.Parse reads
        /// the result; it throws OverflowException if that text is beyond int range. The setter
        /// writes decimal text, so setting 5 stores "5", which reads back as 5.
        /// </summary>
        [JsonIgnore]
        public int LevelInt
        {
            get
            {
                return HasDigits(Level) ? int.Parse(Level.Remove(c => !char.IsDigit(c))) : -1;
            }
            set
            {
                Level = value.ToString();
            }
        }

        public override bool Equals(Object obj)
        {
            return this.IdentityEquals(obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Guard for LevelInt: stops at the first digit and gives false for null or digit-free
        /// text.
        /// </summary>
        private bool HasDigits(string str)
        {
            if(str == null) {
                return false;
            }
            foreach(char c in str) {
                if(char.IsDigit(c)) {
                    return true;
                }
            }
            return false;
        }
    }
}

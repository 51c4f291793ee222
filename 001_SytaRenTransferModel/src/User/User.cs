/*
 * Models a user account as exchanged in JSON: its origin as a data source and source key, names,
 * contact, teacher flag, creation time, institution memberships and groups, consent keys,
 * authorized institutions, notices and the institution plan. Equality depends on whether the user
 * is saved: a user whose Id is set defers to the shared identity comparison, while one still at Id
 * -1 is matched by source and source key instead.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.User
{
    public class User : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }

        [JsonProperty(PropertyName = "source")]
        public DataSource DataSource { get; set; }

        [JsonProperty(PropertyName = "source_key")]
        public string SourceKey { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "full_name")]
        public string FullName { get; set; }

        [JsonProperty(PropertyName = "e-mail")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "teacher")]
        public bool IsTeacher { get; set; }

        [JsonProperty(PropertyName = "creation_time")]
        public DateTimeOffset CreationTime { get; set; }

        [JsonProperty(PropertyName = "inst")]
        public List<Institution> Institutions { get; set; }

        [JsonProperty(PropertyName = "instgroups")]
        public List<InstitutionGroup> InstitutionGroups { get; set; }

        [JsonProperty(PropertyName = "consent")]
        public List<string> ConsentOptionKeys { get; set; }

        [JsonProperty(PropertyName = "auth_inst")]
        public List<long> AuthorizedAtInst { get; set; }

        [JsonProperty(PropertyName = "notices")]
        public List<JsonTuple<UserNotice, string>> Notices { get; set; }

        [JsonProperty(PropertyName = "plan")]
        public CustomerPlan InstitutionPlan { get; set; }

        public User()
        {
            // -1 marks a user not yet saved, and Equals uses exactly this value to pick between id
            // comparison and source-key comparison.
            Id = -1;

            // Every list starts empty, so a new user serializes with empty arrays and callers can
            // add without null checks; InstitutionPlan alone stays null.
            Institutions = new List<Institution>();

            InstitutionGroups = new List<InstitutionGroup>();

            ConsentOptionKeys = new List<string>();

            AuthorizedAtInst = new List<long>();

            Notices = new List<JsonTuple<UserNotice, string>>();
        }

        public override bool Equals(object obj)
        {
            if (this == null)
                return false;

            // Once an id is assigned, comparison goes through the IdentityEquals extension, so the
            // source fields no longer matter for a saved user.
            if (Id != -1)
                return this.IdentityEquals(obj);

            var other = obj as User;

            // An unsaved user matches another unsaved user with the same source and key.
            if (other != null)
                return other.Id == -1 && other.DataSource == DataSource && other.SourceKey == SourceKey;

            // Reached for null or any object that is not a User, which never equals an unsaved
            // user.
            return false;
        }

        /// <summary>
        /// Hashes only the id, so unsaved users all share one hash and fall back to Equals; the
        /// full long id is hashed.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}

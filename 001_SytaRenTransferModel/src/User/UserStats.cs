/*
 * Gathers reading statistics for one user: reading rates, word counts, total time, longest and
 * misread words, corrected words, and the last session with its id, plus visibility and change
 * flags. Identity is borrowed from the embedded User, whose Id is read and written through this
 * object's Id and used for equality and hashing.
 */
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.User
{
    public class UserStats : IIdentity
    {
        /// <summary>
        /// Not serialized; it reads and writes the embedded user's Id. The constructor does not
        /// create a User, so User must be assigned before Id, Equals or GetHashCode are used, or
        /// they throw.
        /// </summary>
        [JsonIgnore]
        public long Id
        {
            get
            {
                return User.Id;
            }
            set
            {
                User.Id = value;
            }
        }

        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "visible")]
        public bool IsVisible { get; set; }

        [JsonProperty(PropertyName = "changes")]
        public bool HasChanges { get; set; }

        [JsonProperty(PropertyName = "swpm")]
        public float SeenWPM { get; set; }

        [JsonProperty(PropertyName = "pwpm")]
        public float PresentedWPM { get; set; }

        [JsonProperty(PropertyName = "swords")]
        public int SeenWordsCount { get; set; }

        [JsonProperty(PropertyName = "pwords")]
        public int PresentedWordsCount { get; set; }

        [JsonProperty(PropertyName = "time")]
        public int TotalTime { get; set; }

        [JsonProperty(PropertyName = "longest_words")]
        public List<string> LongestPresentedWords { get; set; }

        [JsonProperty(PropertyName = "misread")]
        public List<string> MisreadWords { get; set; }

        [JsonProperty(PropertyName = "cor_seen")]
        public int CorrectedSeenWords { get; set; }

        [JsonProperty(PropertyName = "last_session")]
        public DateTimeOffset? LastSession { get; set; }

        [JsonProperty(PropertyName = "last_session_id")]
        public long? LastSessionId { get; set; }

        public UserStats()
        {
            // Both rates start at -1 rather than 0, so an unset rate can be told from a measured
            // rate of zero.
            SeenWPM = -1f;

            PresentedWPM = -1f;

            // The word lists start empty; LastSession and LastSessionId stay null and the counts
            // stay 0 until filled.
            MisreadWords = new List<string>();

            LongestPresentedWords = new List<string>();
        }

        public override bool Equals(object obj)
        {
            // Compares through IIdentity, whose Id here is the embedded user's id.
            return this.IdentityEquals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the full long Id, so any Id value yields a hash.
            return Id.GetHashCode();
        }
    }
}
